namespace BrasaRix.Desktop;

/// <summary>The pairing of a native peer folder: project, key, bound native project, account and working copy.</summary>
internal sealed record NativePeerBinding(string Format, string ProjectId, string? Key, string? NativeProjectId, string? AccountId, string? SourcePath, string? HeadDigest);

/// <summary>One prepared native checkpoint: its identity, inventory totals and the head it was prepared on.</summary>
internal sealed record NativePeerHeader(string Format, string Id, string ProjectId, string NativeProjectId, string Name, long Revision, string ManifestHash, long TotalBytes, long RecordCount, long FileCount, string? ParentDigest, string CreatedAt);

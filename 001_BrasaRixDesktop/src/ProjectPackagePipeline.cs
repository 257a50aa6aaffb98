/*
 * Immutable records describe a module project's manifest (identity, type, name, timestamps) and
 * its links to projects.
 */
using System.IO.Compression;
using System.Text.Json;

namespace BrasaRix.Desktop
{
    internal sealed record ModuleProjectLink(string Role, string IdentityFile, string ProjectId, string ProjectName, long RevisionAtLink, DateTimeOffset LinkedAtUtc);

    /// <summary>
    /// Record equality compares Links by list reference, not element by element.
    /// </summary>
    internal sealed record ModuleProjectManifest(string ContractVersion, string Id, string ModuleType, string Name, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc, IReadOnlyList<ModuleProjectLink> Links);
}

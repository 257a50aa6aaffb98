/*
 * Caches Overpass JSON responses as files named by a 64-hex-digit key in the shared "Overpass"
 * downloads folder, and calls BrasaRixProjectStore.InspectAsync on the project before resolving
 * any path. OpenAsync returns a read stream only for an entry at most seven days old. When the
 * shared entry is absent, it first copies a still-fresh entry from the project's own
 * cache/overpass-v1 folder. SaveAsync streams the input into a uniquely named temporary file under
 * a 256 MiB cap, then parses it to confirm it is a JSON object with an "elements" array and no
 * "remark". Only then does it move the file over the target.
 */
using System.IO;

namespace BrasaRix.Desktop;

internal static class OverpassProjectCache
{
    /// <summary>
    /// The running byte count in SaveAsync is checked against this limit, which is 268,435,456
    /// bytes.
    /// </summary>
    internal const long MaximumResponseBytes = 256L * 1024 * 1024;
    /// <summary>
    /// OpenAsync compares this against the file's UTC last write time using &lt;=, so an entry
    /// exactly seven days old is still served.
    /// </summary>
    private static readonly TimeSpan MaximumAge = TimeSpan.FromDays(7);

    private static async Task<string> ResolveFileAsync(string projectPath, string key)
    {
        // Only exactly 64 hex digits pass, in either case, so no path separator or dot can reach
        // the file name. The key is lowercased later, so keys differing only in case map to one
        // file.
        if (key.Length != 64 || key.Any(character => !Uri.IsHexDigit(character)))
            throw new InvalidDataException("The Overpass cache key is invalid.");
        // This is awaited before the path is returned, so an exception here stops both OpenAsync
        // and SaveAsync before any file is touched.
        await BrasaRixProjectStore.InspectAsync(projectPath);
        return Path.Combine(ApplicationDownloads.Folder("Overpass"), key.ToLowerInvariant() + ".json");
    }

    internal static async Task<FileStream?> OpenAsync(string projectPath, string key)
    {
        // The directory is resolved first so that the legacy path below is built from the resolved
        // project directory.
        projectPath = BrasaRixProjectStore.ResolveProjectDirectory(projectPath);
        string target = await ResolveFileAsync(projectPath, key);
        string legacy = Path.Combine(projectPath, "cache", "overpass-v1", key.ToLowerInvariant() + ".json");
        // The legacy entry is copied only when the shared entry is missing and the legacy one is
        // itself within MaximumAge. Stale legacy files are left unused.
        if (!File.Exists(target) && File.Exists(legacy) &&
            DateTime.UtcNow - File.GetLastWriteTimeUtc(legacy) <= MaximumAge)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The copy does not overwrite. If a concurrent caller created the target in between,
            // the IOException is swallowed because the target now exists; any other IOException
            // propagates.
            try { File.Copy(legacy, target); }
            catch (IOException) when (File.Exists(target)) { }
        }
        // A missing or stale entry yields null. The caller owns the returned stream, and
        // FileShare.Read lets other readers open the same entry.
        if (!File.Exists(target) || DateTime.UtcNow - File.GetLastWriteTimeUtc(target) > MaximumAge) return null;
        return new(target, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
    }

    internal static async Task SaveAsync(string projectPath, string key, Stream input, CancellationToken cancellationToken)
    {
        string target = await ResolveFileAsync(projectPath, key);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The temporary file sits beside the target, so the later move stays in one directory. The
        // GUID suffix keeps concurrent saves of the same key from colliding.
        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                byte[] buffer = new byte[1024 * 1024];
                long copied = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) != 0)
                {
                    copied += read;
                    // The count is checked before the write, so oversized data never reaches the
                    // file. Exactly 256 full 1 MiB reads is allowed; one more byte throws.
                    if (copied > MaximumResponseBytes)
                        throw new InvalidDataException("The Overpass cache piece exceeds 256 MiB; subdivide the area.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                await output.FlushAsync(cancellationToken);
            }
            // The file is reopened so that the whole written body is parsed. Truncated or
            // malformed JSON makes ParseAsync throw, and the move is then skipped.
            await using (FileStream check = File.OpenRead(temporary))
            {
                using System.Text.Json.JsonDocument document = await System.Text.Json.JsonDocument.ParseAsync(
                    check, cancellationToken: cancellationToken);
                if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
                    !document.RootElement.TryGetProperty("elements", out System.Text.Json.JsonElement elements) ||
                    elements.ValueKind != System.Text.Json.JsonValueKind.Array ||
                    document.RootElement.TryGetProperty("remark", out _))
                    throw new InvalidDataException("The Overpass response is incomplete and cannot be cached.");
            }
            // After a successful move the temporary name no longer exists, so the finally block
            // deletes a leftover only when a step above threw.
            File.Move(temporary, target, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

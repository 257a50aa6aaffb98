/*
 * Records in a marker file at the root of a working directory which project folder directly inside
 * it was opened at startup, and later reports that project only if it still matches. RememberAsync
 * validates the folder and refuses a project whose model already has rows in any of the listed
 * arrays. It then stores the project id, the revision, a SHA-256 of the model's raw JSON and a
 * SHA-256 of each file. FindAsync reads the marker back and repeats those checks. It returns a
 * null project on any mismatch or on the listed errors.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

// Startup evidence stays beside the opened work.

internal static class StartupProject
{
    /// <summary>
    /// The marker lives directly in the working directory root, not inside the project folder.
    /// </summary>
    private const string MarkerName = ".brasarix-startup.json";
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively, so a marker written by
    /// RememberAsync deserializes back here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Version must be 1 for FindAsync to accept the marker. Files maps forward-slash relative
    /// paths to uppercase hex SHA-256 digests.
    /// </summary>
    private sealed record Marker(
        int Version,
        string ProjectPath,
        string ProjectId,
        long Revision,
        string ModelHash,
        Dictionary<string, string> Files);

    /// <summary>
    /// Validation of workingDirectory runs before the try, so its exceptions reach the caller
    /// instead of becoming an empty result.
    /// </summary>
    internal static async Task<object> FindAsync(string workingDirectory)
    {
        var root = ProjectWorkingDirectory.Validate(workingDirectory);
        var markerPath = Path.Combine(root, MarkerName);
        if (!File.Exists(markerPath))
        {
            return Nothing();
        }

        try
        {
            var json = await File.ReadAllTextAsync(markerPath);
            var marker = JsonSerializer.Deserialize<Marker>(json, JsonOptions);
            // A ProjectPath that is not an immediate child of root is rejected, so the marker
            // cannot point this method at any other folder.
            if (marker is null || marker.Version != 1 || marker.Files is null || !IsChild(root, marker.ProjectPath))
            {
                return Nothing();
            }
            // The cheap identity check runs first; the full load and hashing below run only when
            // the id and revision still agree.
            var identity = await BrasaRixProjectStore.InspectAsync(marker.ProjectPath);
            if (identity.ProjectId != marker.ProjectId || identity.Revision != marker.Revision)
            {
                return Nothing();
            }
            // The id and revision are checked again on the loaded snapshot. The model hash and the
            // file map also detect edits that left the revision unchanged.
            var snapshot = await BrasaRixProjectStore.LoadAsync(marker.ProjectPath);
            if (snapshot.ProjectId != marker.ProjectId ||
                snapshot.Revision != marker.Revision ||
                HashModel(snapshot.Model) != marker.ModelHash ||
                !SameFiles(marker.Files, ReadFiles(snapshot.ProjectDirectory)))
            {
                return Nothing();
            }

            var project = new
            {
                projectId = snapshot.ProjectId,
                name = snapshot.Name,
                projectPath = snapshot.ProjectDirectory,
                revision = snapshot.Revision,
                hasRun = true,
                running = false,
            };
            return new { ok = true, project };
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException
                or InvalidOperationException or ArgumentException
                or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only the listed exception types become an empty result; any other exception reaches
            // the caller.
            Trace.TraceWarning("Startup project is unavailable: {0}", exception.Message);
            return Nothing();
        }
    }

    /// <summary>
    /// arguments must contain projectPath, expectedProjectId and expectedRevision; GetProperty
    /// throws when one is missing.
    /// </summary>
    internal static async Task<object> RememberAsync(string workingDirectory, JsonElement arguments)
    {
        var root = ProjectWorkingDirectory.Validate(workingDirectory);
        var projectPath = arguments.GetProperty("projectPath").GetString();
        if (!IsChild(root, projectPath))
        {
            throw new InvalidDataException(StudioLocalization.Text("The project folder is unavailable."));
        }
        var snapshot = await BrasaRixProjectStore.LoadAsync(projectPath);
        if (snapshot.ProjectId != arguments.GetProperty("expectedProjectId").GetString() ||
            snapshot.Revision != arguments.GetProperty("expectedRevision").GetInt64())
        {
            throw new InvalidOperationException(StudioLocalization.Text("The selected project does not match this folder."));
        }
        // A model where any of these properties is a non-empty array is refused. A missing
        // property or a non-array value passes.
        foreach (var name in new[] { "nodes", "links", "zones", "transit_routes", "buildings", "stops", "paths" })
        {
            if (snapshot.Model.TryGetProperty(name, out var rows)
                && rows.ValueKind == JsonValueKind.Array
                && rows.GetArrayLength() > 0)
            {
                throw new InvalidOperationException(StudioLocalization.Text("The selected project does not match this folder."));
            }
        }

        var marker = new Marker(
            1, snapshot.ProjectDirectory, snapshot.ProjectId, snapshot.Revision,
            HashModel(snapshot.Model), ReadFiles(snapshot.ProjectDirectory));
        // The JSON is written to a uniquely named sibling first, and the target is replaced only
        // after the whole text has been written.
        var target = Path.Combine(root, MarkerName);
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(marker, JsonOptions));
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this removes only
            // what a failed write or move left behind.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
        return new { ok = true };
    }

    /// <summary>
    /// Absence is reported as success with a null project, not as an error.
    /// </summary>
    private static object Nothing()
    {
        return new { ok = true, project = (object?)null };
    }

    /// <summary>
    /// For root C:\work, the path C:\work\p1 passes, while C:\work\p1\sub and C:\work itself fail,
    /// because the parent of the normalized path must equal root ignoring case.
    /// </summary>
    private static bool IsChild(string root, string? path)
    {
        return !string.IsNullOrWhiteSpace(path)
               && Path.IsPathFullyQualified(path)
               && string.Equals(
                   Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))),
                   root,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The raw JSON text is hashed exactly as stored, so a different formatting or property order
    /// changes the hash even when the data is equal.
    /// </summary>
    private static string HashModel(JsonElement model)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(model.GetRawText())));
    }

    /// <summary>
    /// Walks the folder recursively and keys entries case-insensitively by relative path with
    /// forward slashes, so sub\a.txt becomes sub/a.txt. Folders get no entry, so an empty folder
    /// does not affect the result.
    /// </summary>
    private static Dictionary<string, string> ReadFiles(string root)
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Visit(string folder)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
            {
                var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
                // Whole relative paths are compared, so only a top-level cache entry and the
                // top-level SQLite database and sidecar files are skipped; a nested sub/cache is
                // still hashed.
                var ignored = relative.Equals("cache", StringComparison.OrdinalIgnoreCase)
                              || relative is "project.sqlite" or "project.sqlite-wal" or "project.sqlite-shm" or "project.sqlite-journal";
                if (ignored)
                {
                    continue;
                }
                var attributes = File.GetAttributes(entry);
                // Any linked file or folder aborts the whole scan with an exception instead of
                // being followed or skipped.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Startup evidence cannot contain linked files or folders.");
                }
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    Visit(entry);
                    continue;
                }
                using var stream = File.OpenRead(entry);
                files.Add(relative, Convert.ToHexString(SHA256.HashData(stream)));
            }
        }
        Visit(root);
        return files;
    }

    /// <summary>
    /// Because the counts must be equal and every key of left must be found in right with the same
    /// hash, the two key sets must be identical.
    /// </summary>
    private static bool SameFiles(Dictionary<string, string> left, Dictionary<string, string> right)
    {
        return left.Count == right.Count
               && left.All(pair => right.TryGetValue(pair.Key, out var value) && value == pair.Value);
    }
}

/*
 * Keeps a JSON list of recently opened local projects under the app data folder. When that file
 * does not exist yet, it is seeded from legacy WebView2 local-storage files. Each method that
 * reads the catalog takes the same lock and goes through ReadOrMigrate, so the first call on a
 * fresh profile runs the migration and writes the file. Writes go to a temporary file that then
 * replaces the catalog. Entries count only while IsAvailable holds: a local native-store entry
 * whose fully qualified location contains project.sqlite.
 */
using System.Data;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>
/// Stored with the Web serializer defaults, so JSON property names are camelCase.
/// </summary>
sealed record RecentProjectDescriptor(
    string Id,
    string Name,
    string Location,
    bool NativeStore,
    bool Remote,
    string Role,
    long Revision,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? LastOpenedAt = null);

sealed class RecentProjectCatalog
{
    /// <summary>
    /// Key searched for in the raw leveldb bytes; the JSON array that follows it is read as the
    /// legacy list.
    /// </summary>
    private const string LegacyStorageKey = "brasaRix.project-library.v1";
    /// <summary>
    /// Trimming to this count happens only in List and in migration; Remember writes every entry it
    /// keeps.
    /// </summary>
    private const int MaximumProjects = 30;
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string catalogPath;
    private readonly string legacySessionsPath;
    /// <summary>
    /// Serializes catalog access within this instance only; other instances or processes get no
    /// coordination.
    /// </summary>
    private readonly object gate = new();

    internal RecentProjectCatalog(string appDataRoot, string legacySessionsPath)
    {
        catalogPath = Path.Combine(Path.GetFullPath(appDataRoot), "recent-projects.json");
        this.legacySessionsPath = Path.GetFullPath(legacySessionsPath);
    }

    internal static RecentProjectCatalog ForCurrentUser()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Moving Projects", "BrasaRix");
        return new RecentProjectCatalog(root, Path.Combine(root, "WebView2", "Sessions"));
    }

    internal IReadOnlyList<RecentProjectDescriptor> List()
    {
        // Filtering happens on the way out and the file is not rewritten, so hidden or vanished
        // entries still appear in OpeningHistory.
        lock (gate)
            return ReadOrMigrate()
                .Where(item => item.Id != "results-test" && IsAvailable(item))
                .OrderByDescending(item => item.UpdatedAt)
                .Take(MaximumProjects)
                .ToArray();
    }

    internal void Remember(string id, string name, string projectPath, long revision)
    {
        var now = DateTimeOffset.UtcNow;
        var descriptor = new RecentProjectDescriptor(id, name, Path.GetFullPath(projectPath),
            true, false, "owner", revision, now, now);
        // Validation runs before the lock. The descriptor is always local, native and "owner",
        // with both timestamps set to now.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name) || !IsAvailable(descriptor))
            throw new InvalidDataException("The recent project must be a saved local BrasaRix project.");
        // The new entry goes first. Any older entry with the same location, compared ignoring
        // case, is dropped, so each folder appears at most once.
        lock (gate)
            Write([descriptor, .. ReadOrMigrate()
                .Where(item => !string.Equals(item.Location, descriptor.Location, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.UpdatedAt)]);
    }

    internal IReadOnlyList<RecentProjectDescriptor> OpeningHistory()
    {
        lock (gate) return ReadOrMigrate().ToArray();
    }

    private List<RecentProjectDescriptor> ReadOrMigrate()
    {
        // An existing file is used as is: JSON null gives an empty list, and malformed content
        // lets JsonException escape.
        if (File.Exists(catalogPath))
            return JsonSerializer.Deserialize<List<RecentProjectDescriptor>>(
                File.ReadAllText(catalogPath), JsonOptions) ?? [];
        // Even an empty result is written, which creates the file, so migration runs at most once
        // per catalog path.
        var migrated = MigrateLegacySessions();
        Write(migrated);
        return migrated;
    }

    private void Write(IReadOnlyList<RecentProjectDescriptor> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(catalogPath)!);
        // The random temp name sits beside the catalog, so the move stays in one directory. The
        // finally block deletes it only when the move did not happen.
        var temp = catalogPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(entries, JsonOptions));
            File.Move(temp, catalogPath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private List<RecentProjectDescriptor> MigrateLegacySessions()
    {
        if (!Directory.Exists(legacySessionsPath)) return [];
        var migrated = new List<RecentProjectDescriptor>();
        foreach (var session in Directory.EnumerateDirectories(legacySessionsPath))
        {
            var local = Path.Combine(session, "EBWebView", "Default", "Local Storage", "leveldb");
            if (!Directory.Exists(local)) continue;
            foreach (var file in Directory.EnumerateFiles(local))
            {
                var extension = Path.GetExtension(file);
                // Only .log, .ldb and .sst files up to 4,000,000 bytes are read. The ReadWrite and
                // Delete sharing lets files still held open by WebView2 be read.
                if ((extension is not (".log" or ".ldb" or ".sst")) || new FileInfo(file).Length > 4_000_000)
                    continue;
                try
                {
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var bytes = new MemoryStream();
                    stream.CopyTo(bytes);
                    var text = Encoding.UTF8.GetString(bytes.ToArray());
                    // Matches the key, up to 16 characters lazily, then the shortest "[{" to "}]"
                    // run; Singleline lets dot span newlines. A capture that is not valid JSON is
                    // skipped by the JsonException catch.
                    var pattern = Regex.Escape(LegacyStorageKey) + ".{0,16}?(\\[\\{.*?\\}\\])";
                    foreach (Match match in Regex.Matches(text, pattern,
                        RegexOptions.Singleline, TimeSpan.FromMilliseconds(100)))
                    {
                        try
                        {
                            var entries = JsonSerializer.Deserialize<List<RecentProjectDescriptor>>(match.Groups[1].Value, JsonOptions);
                            if (entries is not null) migrated.AddRange(entries.Where(IsAvailable));
                        }
                        catch (JsonException) { }
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (RegexMatchTimeoutException) { }
            }
        }
        // Keeps the newest entry per location, ignoring case. For example, C:\P updated at t1 and
        // c:\p updated at t2 > t1 keep only the t2 entry, and then the newest 30 remain.
        return migrated.GroupBy(item => item.Location, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.UpdatedAt).First())
            .OrderByDescending(item => item.UpdatedAt)
            .Take(MaximumProjects).ToList();
    }

    private static bool IsAvailable(RecentProjectDescriptor item)
    {
        if (!item.NativeStore || item.Remote || string.IsNullOrWhiteSpace(item.Id)
            || string.IsNullOrWhiteSpace(item.Name) || string.IsNullOrWhiteSpace(item.Location)
            || !Path.IsPathFullyQualified(item.Location)) return false;
        // GetFullPath can throw ArgumentException or NotSupportedException on malformed paths;
        // those entries count as unavailable rather than failing the listing.
        try { return File.Exists(Path.Combine(Path.GetFullPath(item.Location), "project.sqlite")); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return false; }
    }
}

/*
 * Caches static simulation sources read for within-day use, keyed by a fingerprint of everything
 * they depend on. Fingerprint combines the project identity, the catalog entry of the chosen
 * non-stale run, a hash of project database rows, and hashes of the demand model file, matching
 * path archives and study files. File and database hashes are reused only while file size and
 * write time, or SQLite's data_version, stay unchanged. All cache access runs under one
 * SemaphoreSlim, and ReadPreparedStatic stores a result only if the fingerprint is the same before
 * and after reading.
 */
namespace BrasaRix.Desktop;

using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class MicroscopicReferenceCache
{
    /// <summary>
    /// Hits and Misses count ReadPreparedStatic lookups and change only while Gate is held.
    /// </summary>
    internal static long Hits { get; private set; }
    internal static long Misses { get; private set; }

    /// <summary>
    /// Gate serializes both entry points so the dictionaries below are not touched concurrently;
    /// SemaphoreSlim is not reentrant, so code already holding it calls Fingerprint directly rather
    /// than SourceFingerprintAsync.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly Dictionary<string, Prepared> Sources =
        new(StringComparer.Ordinal);
    private static readonly Dictionary<string, PhysicalState> PhysicalStates = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, (long Length, long Ticks, string Hash)> FileHashes =
        new(StringComparer.OrdinalIgnoreCase);

    internal static async Task<string> SourceFingerprintAsync(
        BrasaRixProjectIdentity project, string id)
    {
        await Gate.WaitAsync();
        try { return await Fingerprint(project, id); }
        finally { Gate.Release(); }
    }

    private static async Task<string> Fingerprint(BrasaRixProjectIdentity project, string id)
    {
        JsonElement catalog = await ResultsStore.DispatchLegacyAsync(project.ProjectDirectory,
            "catalog", JsonSerializer.SerializeToElement(new { }));
        // FirstOrDefault yields a default JsonElement, whose ValueKind is Undefined, when no
        // non-stale run has this id, and the check below turns that into an error.
        JsonElement run = catalog.GetProperty("runs").EnumerateArray()
            .FirstOrDefault(r => r.GetProperty("runId").GetString() == id &&
                !r.GetProperty("stale").GetBoolean());
        if (run.ValueKind != JsonValueKind.Object)
            throw WithinDayStaticSource.Error("Choose a saved static simulation for the current project revision.");
        // Every input is joined into one string with ':' and '|' separators and hashed at the end,
        // so a change in any part changes the key.
        var builder = new StringBuilder(project.ProjectDirectory)
            .Append(':').Append(project.ProjectId).Append(':')
            .Append(project.Revision).Append(':').Append(run.GetRawText());
        builder.Append(':').Append(project.SchemaVersion).Append(':').Append(CurrentPhysicalFingerprint(project, id));
        if (run.TryGetProperty("method", out JsonElement method) &&
            method.ValueKind == JsonValueKind.Object &&
            method.TryGetProperty("demandModel", out JsonElement demand))
        {
            string path = TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory,
                demand.GetProperty("path").GetString());
            builder.Append('|').Append(path).Append(':').Append(CurrentFileHash(path));
        }
        // Files are found recursively and sorted ordinally, so the same set of files always builds
        // the same string whatever order the file system lists them in.
        foreach ((string directory, string pattern) in new[]
        {
            ("reports/automatic-assignment", "rg-paths.json.gz"),
            ("studies/simulations", "study.json")
        })
        {
            string root = Path.Combine(project.ProjectDirectory, directory);
            if (!Directory.Exists(root)) continue;
            foreach (string file in Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories)
                .Order(StringComparer.Ordinal))
            {
                // A path archive counts only when HasPathArchive reports one for this run id.
                if (pattern == "rg-paths.json.gz" &&
                    !WithinDayStaticSource.HasPathArchive(file, id)) continue;
                builder.Append('|').Append(file).Append(':').Append(CurrentFileHash(file));
            }
        }
        return WithinDayStaticSource.Hash(Encoding.UTF8.GetBytes(builder.ToString()));
    }

    private static string CurrentFileHash(string path)
    {
        var info = new FileInfo(path);
        // A cached hash is reused while the file's length and last write time match what was
        // recorded with it.
        if (FileHashes.TryGetValue(path, out var cached) &&
            cached.Length == info.Length && cached.Ticks == info.LastWriteTimeUtc.Ticks)
            return cached.Hash;
        // Size and time are taken before hashing and compared after Refresh; if either moved, the
        // hash may mix old and new contents, so it throws instead of caching.
        long length = info.Length;
        long ticks = info.LastWriteTimeUtc.Ticks;
        string hash = SavedSimulationFiles.Hash(path);
        info.Refresh();
        if (info.Length != length || info.LastWriteTimeUtc.Ticks != ticks)
            throw new InvalidOperationException("The saved source changed while it was being read.");
        FileHashes[path] = (info.Length, info.LastWriteTimeUtc.Ticks, hash);
        return hash;
    }

    private sealed record PhysicalState(
        SqliteConnection Connection, string FileIdentity, Dictionary<string, (long Version, string Hash)> Fingerprints);

    private static string CurrentPhysicalFingerprint(
        BrasaRixProjectIdentity project, string id)
    {
        string key = project.DatabasePath;
        FileInfo info = new(project.DatabasePath);
        // Creation time and length identify the file; if either differs, as after the database
        // file is replaced, the old connection is disposed and the per-run cache starts empty.
        string identity = $"{info.CreationTimeUtc.Ticks}:{info.Length}";
        if (!PhysicalStates.TryGetValue(key, out PhysicalState? state) || state.FileIdentity != identity)
        {
            state?.Connection.Dispose();
            SqliteConnection connection = BrasaRixProjectStore.OpenConnection(
                project.DatabasePath, SqliteOpenMode.ReadOnly);
            connection.Open();
            state = new(connection, identity,
                new Dictionary<string, (long, string)>(StringComparer.Ordinal));
            PhysicalStates[key] = state;
        }
        using SqliteCommand command = state.Connection.CreateCommand();
        command.CommandText = "PRAGMA data_version";
        long version = Convert.ToInt64(command.ExecuteScalar(),
            System.Globalization.CultureInfo.InvariantCulture);
        if (state.Fingerprints.TryGetValue(id, out var cached) && cached.Version == version)
            return cached.Hash;
        string hash = PhysicalFingerprint(project, id);
        // data_version is read again after hashing; the hash is cached only if no commit happened
        // meanwhile, but it is returned either way.
        if (Convert.ToInt64(command.ExecuteScalar(),
            System.Globalization.CultureInfo.InvariantCulture) == version)
            state.Fingerprints[id] = (version, hash);
        return hash;
    }

    /// <summary>
    /// Hashes every column of every row from the network tables and this run's assignment arcs, in
    /// a fixed ORDER BY, over a separate connection.
    /// </summary>
    private static string PhysicalFingerprint(BrasaRixProjectIdentity project, string id)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using SqliteConnection connection = BrasaRixProjectStore.OpenConnection(
            project.DatabasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        StaticResultArchive.Use(connection, null, id);
        foreach (string sql in new[]
        {
            "SELECT * FROM links ORDER BY ordinal",
            "SELECT * FROM nodes ORDER BY ordinal",
            "SELECT * FROM ltyps ORDER BY ordinal",
            "SELECT * FROM zones ORDER BY ordinal",
            "SELECT * FROM ms_assignment_arcs WHERE run_id=$run ORDER BY link_ordinal"
        })
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            if (sql.Contains("$run", StringComparison.Ordinal)) command.Parameters.AddWithValue("$run", id);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    object value = reader.GetValue(i);
                    // Blobs are hashed raw, other values as CLR type name plus invariant-culture
                    // text, so Int64 1 and String "1" hash differently.
                    byte[] bytes = value is byte[] blob ? blob :
                        Encoding.UTF8.GetBytes(value.GetType().Name + ":" + Convert.ToString(
                            value, System.Globalization.CultureInfo.InvariantCulture));
                    // Each value is prefixed with its length so neighbouring values cannot run
                    // together: "ab","c" and "a","bc" give different hashes.
                    hash.AppendData(BitConverter.GetBytes(bytes.Length));
                    hash.AppendData(bytes);
                }
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Input is the source's Input serialized once; Fingerprint is the cache key or, for an
    /// unstable read, a one-off marker.
    /// </summary>
    internal sealed record Prepared(
        WithinDayStaticSource.Source Source, JsonElement Input, string Fingerprint);

    internal static async Task<WithinDayStaticSource.Source> ReadStatic(
        BrasaRixProjectIdentity project, string id) =>
        (await ReadPreparedStatic(project, id)).Source;

    internal static async Task<Prepared> ReadPreparedStatic(
        BrasaRixProjectIdentity project, string id)
    {
        await Gate.WaitAsync();
        try
        {
            // The gate is held across the whole read, so two callers with the same key cannot both
            // miss and read at once.
            string key = await Fingerprint(project, id);
            if (Sources.TryGetValue(key, out Prepared? cached))
            {
                Hits++;
                return cached;
            }
            Misses++;
            WithinDayStaticSource.Source source = await WithinDayStaticSource.ReadWithValidation(
                project, JsonSerializer.SerializeToElement(new { studyId = id }), key);
            // The fingerprint is taken again after reading; if anything changed, the result is
            // returned but not cached, and its Fingerprint is "unstable:" plus a fresh GUID so it
            // differs from the key computed before the read.
            string before = key;
            string current = await Fingerprint(project, id);
            bool stable = before == current;
            var prepared = new Prepared(source, JsonSerializer.SerializeToElement(source.Input),
                stable ? key : "unstable:" + Guid.NewGuid().ToString("N"));
            if (stable) Sources[key] = prepared;
            return prepared;
        }
        finally { Gate.Release(); }
    }
}

/*
 * Keeps each static assignment run's per-link flow and travel time as a checksummed compressed
 * file under the project's results/static folder, registered in a SQLite table with its relative
 * path, SHA-256 and arc count. New runs are written as zip archives with an "arcs" entry plus
 * optional extra entries. Runs whose rows still sit in the main arcs table are migrated into gzip
 * ".bin" files, after which their rows are dropped, except for the working run. Reads go through
 * Find, which keeps the path inside the project, verifies the checksum and the binary header
 * against the run record, and caches decoded snapshots. A run's arcs are then restored either into
 * a per-connection in-memory temp table or into the main table for the run recorded as the working
 * copy.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>Immutable compressed traffic state, generation-linked to the prepared OD.</summary>
internal static class StaticResultArchive
{
    /// <summary>
    /// The suffix is how IsDirect and Read tell a zip archive from a legacy gzip ".bin" file, so
    /// both formats must keep distinct endings.
    /// </summary>
    private const string DirectArchiveSuffix = ".direct.zip";
    internal const string OdCalculationEntry = "od-calculation-v1";
    /// <summary>
    /// One link's result: its ordinal, flow in vehicles per hour and travel time in seconds,
    /// matching the columns of ms_assignment_arcs.
    /// </summary>
    internal readonly record struct Arc(int Ordinal, double Flow, double Seconds);
    /// <summary>
    /// The decoded file content; Find rejects it unless run, project, revision and arc count match
    /// the database row.
    /// </summary>
    private sealed record Snapshot(string RunId, string ProjectId, long Revision, Arc[] Arcs);
    /// <summary>
    /// Per-connection record of which run the temp arcs table holds; the entry lives only as long
    /// as the connection object stays reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<SqliteConnection, Selection> Selections = new();
    private sealed class Selection { internal string RunId; }
    private static readonly object CacheLock = new();
    /// <summary>
    /// Decoded snapshots keyed by absolute path; an entry is reused only while hash, size and last
    /// write time all still match.
    /// </summary>
    private static readonly Dictionary<string, (string Hash, long Size, DateTime Modified, Snapshot Value)> Cache = new();

    /// <summary>
    /// Every statement here goes through this helper, so it joins the caller's transaction and
    /// binds $run when a run id is given.
    /// </summary>
    private static SqliteCommand Query(SqliteConnection db, SqliteTransaction tx, string sql, string runId = null)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        if (runId is not null) command.Parameters.AddWithValue("$run", runId);
        return command;
    }

    /// <summary>
    /// Probes the main schema only, so a temp table of the same name does not count.
    /// </summary>
    private static bool HasArchives(SqliteConnection db, SqliteTransaction tx)
    {
        using var command = Query(db, tx, "SELECT 1 FROM main.sqlite_master WHERE name='ms_assignment_flow_archives'");
        return command.ExecuteScalar() is not null;
    }

    private static bool HasWorkingCopy(SqliteConnection db, SqliteTransaction tx)
    {
        using var command = Query(db, tx, "SELECT 1 FROM main.sqlite_master WHERE name='ms_assignment_working_copy'");
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Records a freshly assigned run as a zip archive. The run's rows are loaded into the
    /// connection's temp table before the file is written, and the database row is inserted last
    /// with the hash of the finished file.
    /// </summary>
    internal static void PublishAssigned(SqliteConnection db, SqliteTransaction tx, string projectPath, string runId,
        string projectId, long revision, Arc[] arcs, Action<ZipArchive> writeState = null)
    {
        using (var command = Query(db, tx, """
        CREATE TABLE IF NOT EXISTS ms_assignment_flow_archives(
          run_id TEXT PRIMARY KEY,relative_path TEXT NOT NULL,sha256 TEXT NOT NULL,arc_count INTEGER NOT NULL,
          FOREIGN KEY(run_id) REFERENCES ms_assignment_runs(run_id) ON DELETE CASCADE);
        """)) command.ExecuteNonQuery();
        // The file name is the lowercase hex SHA-256 of the run id, so any run id yields a
        // fixed-length name free of path characters.
        var path = DirectArchiveRelativePath(runId);
        var destination = Contained(projectPath, path);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
        var snapshot = new Snapshot(runId, projectId, revision, arcs);
        // Loading first means the connection's queries already see this run even though it was
        // never inserted into the main arcs table.
        LoadWorkingMemory(db, tx, Selections.GetOrCreateValue(db), snapshot);
        // Writing to a unique sibling name and then moving keeps a partly written zip from ever
        // appearing under the final name.
        var writing = destination + ".writing-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var created = ZipFile.Open(writing, ZipArchiveMode.Create))
            {
                using (var stream = created.CreateEntry("arcs", CompressionLevel.Fastest).Open()) WriteArcs(stream, snapshot);
                writeState?.Invoke(created);
            }
            // Move without overwrite throws if the destination already exists, and the primary key
            // on run_id likewise rejects a second row for the run.
            System.IO.File.Move(writing, destination);
        }
        finally { if (System.IO.File.Exists(writing)) System.IO.File.Delete(writing); }
        // The hash is taken from the file as it lies on disk, so Read can verify exactly those
        // bytes later.
        using var file = System.IO.File.OpenRead(destination);
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file)).ToLowerInvariant();
        using var insert = Query(db, tx, "INSERT INTO main.ms_assignment_flow_archives VALUES($run,$path,$hash,$count)", runId);
        insert.Parameters.AddWithValue("$path", path);
        insert.Parameters.AddWithValue("$hash", hash);
        insert.Parameters.AddWithValue("$count", arcs.Length);
        insert.ExecuteNonQuery();
    }

    internal static string DirectArchivePath(string projectPath, string runId) => Contained(projectPath, DirectArchiveRelativePath(runId));

    /// <summary>
    /// While the session storage holds a checkpoint, its bytes are served as a read-only in-memory
    /// zip and the runId and path are not consulted. Otherwise this returns null when the file is
    /// absent.
    /// </summary>
    internal static ZipArchive OpenDirect(string projectPath, string runId)
    {
        if (StaticAssignmentSessionStorage.Current is { Checkpoint: { } checkpoint })
            return new ZipArchive(new MemoryStream(checkpoint.Value, writable: false), ZipArchiveMode.Read, leaveOpen: false);
        var path = DirectArchivePath(projectPath, runId);
        return System.IO.File.Exists(path) ? ZipFile.OpenRead(path) : null;
    }

    private static string DirectArchiveRelativePath(string runId)
        => "results/static/" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(runId))).ToLowerInvariant() + DirectArchiveSuffix;

    /// <summary>
    /// Runs published through PublishAssigned are direct; migrated ".bin" runs and runs without a
    /// record are not.
    /// </summary>
    internal static bool IsDirect(SqliteConnection db, SqliteTransaction tx, string runId)
    {
        if (!HasArchives(db, tx)) return false;
        using var command = Query(db, tx, "SELECT relative_path FROM main.ms_assignment_flow_archives WHERE run_id=$run", runId);
        return command.ExecuteScalar() is string path && path.EndsWith(DirectArchiveSuffix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null when the run is not direct or the zip lacks the named entry.
    /// </summary>
    internal static JsonElement? ReadDirectJson(SqliteConnection db, SqliteTransaction tx, string runId, string entry)
    {
        if (!IsDirect(db, tx, runId)) return null;
        // Called for its checks only: it throws if the archive's checksum or header does not match
        // the run before any entry is read.
        Find(db, tx, runId);
        // The project folder is taken to be the folder holding the database file, the same root
        // Find uses.
        var projectPath = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(db.DataSource));
        using var archive = ZipFile.OpenRead(DirectArchivePath(projectPath, runId));
        using var stream = archive.GetEntry(entry)?.Open();
        if (stream is null) return null;
        using var document = JsonDocument.Parse(stream);
        // Clone copies the element out of the document, which is disposed when this method
        // returns.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Throws when the run has no archive record; a mismatching file makes Find throw its own
    /// error.
    /// </summary>
    internal static void ValidateDirect(SqliteConnection db, string runId)
    {
        if (Find(db, null, runId) is null) throw new InvalidDataException("The direct assignment archive is missing.");
    }

    /// <summary>Verify and migrate legacy archives, then retain only the working run's arc rows.</summary>
    internal static void Publish(SqliteConnection db, SqliteTransaction tx, string projectPath, string currentRun)
    {
        // Publish may run before any archive exists, so it creates both tables itself;
        // working_copy's CHECK allows at most one row, id 1.
        using (var command = Query(db, tx, """
        CREATE TABLE IF NOT EXISTS ms_assignment_flow_archives(
          run_id TEXT PRIMARY KEY,relative_path TEXT NOT NULL,sha256 TEXT NOT NULL,arc_count INTEGER NOT NULL,
          FOREIGN KEY(run_id) REFERENCES ms_assignment_runs(run_id) ON DELETE CASCADE);
        CREATE TABLE IF NOT EXISTS ms_assignment_working_copy(id INTEGER PRIMARY KEY CHECK(id=1),run_id TEXT NOT NULL);
        """)) command.ExecuteNonQuery();

        // Runs that still have rows in the main arcs table but no archive record yet are the ones
        // to migrate.
        var hydratable = new List<(string Run, string Project, long Revision)>();
        using (var command = Query(db, tx, """
        SELECT r.run_id,r.project_id,r.source_revision FROM main.ms_assignment_runs r
        WHERE NOT EXISTS(SELECT 1 FROM main.ms_assignment_flow_archives a WHERE a.run_id=r.run_id)
          AND EXISTS(SELECT 1 FROM main.ms_assignment_arcs a WHERE a.run_id=r.run_id)
        """))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) hydratable.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2)));

        // Each run's rows are read in ordinal order, so the file lists arcs sorted by link
        // ordinal.
        foreach (var (run, project, revision) in hydratable)
        {
            var rows = new List<Arc>();
            using (var command = Query(db, tx, "SELECT link_ordinal,flow_vehicles_per_hour,travel_time_seconds FROM main.ms_assignment_arcs WHERE run_id=$run ORDER BY link_ordinal", run))
            using (var reader = command.ExecuteReader())
                while (reader.Read()) rows.Add(new(reader.GetInt32(0), reader.GetDouble(1), reader.GetDouble(2)));
            // Migrated runs use the ".bin" suffix, so Read later decodes them as plain gzip rather
            // than zip.
            var path = "results/static/" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(run))).ToLowerInvariant() + ".bin";
            var absolute = Contained(projectPath, path);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(absolute));
            var snapshot = new Snapshot(run, project, revision, rows.ToArray());
            Write(absolute, snapshot);
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(absolute))).ToLowerInvariant();
            // The file is read back with the hash just computed and compared arc by arc against
            // the source rows before the record is inserted.
            if (!Read(absolute, hash).Arcs.AsSpan().SequenceEqual(snapshot.Arcs)) throw new InvalidDataException("Static archive verification differs from its source.");
            using var archive = Query(db, tx, "INSERT INTO main.ms_assignment_flow_archives VALUES($run,$path,$hash,$count)", run);
            archive.Parameters.AddWithValue("$path", path);
            archive.Parameters.AddWithValue("$hash", hash);
            archive.Parameters.AddWithValue("$count", rows.Count);
            archive.ExecuteNonQuery();
        }

        // Rows of every other run leave the main table, but only once Find has verified that run's
        // archive; a run without a record is skipped, and a mismatching archive throws.
        var unused = new List<string>();
        using (var command = Query(db, tx, "SELECT DISTINCT run_id FROM main.ms_assignment_arcs WHERE run_id<>$run", currentRun))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) unused.Add(reader.GetString(0));
        foreach (var run in unused)
        {
            if (Find(db, tx, run) is null) continue;
            using var command = Query(db, tx, "DELETE FROM main.ms_assignment_arcs WHERE run_id=$run", run);
            command.ExecuteNonQuery();
        }
        // Upserts the single row id=1, so exactly one working run is recorded after Publish.
        using var working = Query(db, tx, "INSERT INTO main.ms_assignment_working_copy VALUES(1,$run) ON CONFLICT(id) DO UPDATE SET run_id=excluded.run_id", currentRun);
        working.ExecuteNonQuery();
    }

    /// <summary>
    /// Makes runId the run whose arcs sit in the main table of the project's database, publishing
    /// and restoring rows as needed.
    /// </summary>
    internal static void Activate(string projectPath, string runId)
    {
        // ReadWrite mode opens an existing database without creating one, so a missing
        // project.sqlite fails here.
        var builder = new SqliteConnectionStringBuilder { DataSource = System.IO.Path.Combine(projectPath, "project.sqlite"), Mode = SqliteOpenMode.ReadWrite };
        using var db = new SqliteConnection(builder.ToString());
        db.Open();
        // A project without runs has no run table yet: its runs are unknown too.
        using (var table = Query(db, null, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='ms_assignment_runs'"))
            if (table.ExecuteScalar() is null) throw new InvalidDataException("Unknown static assignment.");
        using (var exists = Query(db, null, "SELECT 1 FROM ms_assignment_runs WHERE run_id=$run", runId))
            if (exists.ExecuteScalar() is null) throw new InvalidDataException("Unknown static assignment.");
        // Direct runs are read from their zip and need no rows in the main table.
        if (IsDirect(db, null, runId)) return;
        if (HasArchives(db, null) && HasWorkingCopy(db, null))
        {
            // Skips all work when the working copy already names this run, it has an archive
            // record and the main table holds exactly arc_count rows for it.
            using var current = Query(db, null, "SELECT 1 FROM main.ms_assignment_working_copy w JOIN main.ms_assignment_flow_archives a ON a.run_id=w.run_id WHERE w.id=1 AND w.run_id=$run AND a.arc_count=(SELECT count(*) FROM main.ms_assignment_arcs WHERE run_id=$run)", runId);
            if (current.ExecuteScalar() is not null) return;
        }
        using var tx = db.BeginTransaction();
        Publish(db, tx, projectPath, runId);
        var archive = Find(db, tx, runId);
        // Publish leaves the main rows of the current run untouched; they are rebuilt from the
        // archive when their count differs, e.g. 0 rows against an archive of 1200 arcs.
        if (archive is not null)
        {
            using var count = Query(db, tx, "SELECT count(*) FROM main.ms_assignment_arcs WHERE run_id=$run", runId);
            if (Convert.ToInt64(count.ExecuteScalar()) != archive.Arcs.Length)
            {
                // Every run's rows are cleared, not only this run's, so afterwards the main table
                // holds just this run.
                using (var clear = Query(db, tx, "DELETE FROM main.ms_assignment_arcs")) clear.ExecuteNonQuery();
                Insert(db, tx, "main.ms_assignment_arcs", runId, archive.Arcs);
            }
        }
        tx.Commit();
    }

    /// <summary>
    /// Points the connection's unqualified ms_assignment_arcs at runId, because SQLite resolves
    /// unqualified names in temp before main.
    /// </summary>
    internal static void Use(SqliteConnection db, SqliteTransaction tx, string runId)
    {
        if (!HasArchives(db, tx)) return;
        var selection = Selections.GetOrCreateValue(db);
        // HoldsRun rechecks the table, since the recorded run can stay set after the temp rows
        // were cleared or never inserted.
        if (selection.RunId == runId && HoldsRun(db, tx, runId)) return;
        // On first use inside a transaction, a run that is already the working copy keeps reading
        // its rows from the main table and nothing is loaded.
        if (selection.RunId is null && tx is not null && HasWorkingCopy(db, tx))
        {
            using var current = Query(db, tx, "SELECT 1 FROM main.ms_assignment_working_copy WHERE id=1 AND run_id=$run", runId);
            if (current.ExecuteScalar() is not null) return;
        }
        // Runs without an archive record are left as they are.
        var archive = Find(db, tx, runId);
        if (archive is null) return;
        LoadWorkingMemory(db, tx, selection, archive);
    }

    /// <summary>
    /// True only when the temp arcs table exists and has at least one row for the run.
    /// </summary>
    private static bool HoldsRun(SqliteConnection db, SqliteTransaction tx, string runId)
    {
        using (var table = Query(db, tx, "SELECT 1 FROM temp.sqlite_master WHERE name='ms_assignment_arcs'"))
            if (table.ExecuteScalar() is null) return false;
        using var rows = Query(db, tx, "SELECT 1 FROM temp.ms_assignment_arcs WHERE run_id=$run LIMIT 1", runId);
        return rows.ExecuteScalar() is not null;
    }

    /// <summary>
    /// The temp table holds one run at a time: it is emptied before the new arcs go in.
    /// </summary>
    private static void LoadWorkingMemory(SqliteConnection db, SqliteTransaction tx, Selection selection, Snapshot archive)
    {
        // temp_store is set only on a connection's first load, so the temp table is kept in
        // memory.
        if (selection.RunId is null)
            using (var pragma = Query(db, tx, "PRAGMA temp_store=MEMORY")) pragma.ExecuteNonQuery();
        // The primary key on (run_id, link_ordinal) makes the insert fail if a snapshot repeats an
        // ordinal.
        using (var command = Query(db, tx, """
        CREATE TEMP TABLE IF NOT EXISTS ms_assignment_arcs(
          run_id TEXT NOT NULL,link_ordinal INTEGER NOT NULL,flow_vehicles_per_hour REAL NOT NULL,
          travel_time_seconds REAL NOT NULL,PRIMARY KEY(run_id,link_ordinal)) WITHOUT ROWID;
        DELETE FROM temp.ms_assignment_arcs;
        """)) command.ExecuteNonQuery();
        Insert(db, tx, "temp.ms_assignment_arcs", archive.RunId, archive.Arcs);
        // The selection is updated only after every row is in, so a failed insert never records
        // the run as loaded.
        selection.RunId = archive.RunId;
    }

    /// <summary>
    /// Returns null when the archive table is missing or the run has no record; otherwise the set
    /// of link ordinals the run covers.
    /// </summary>
    internal static HashSet<int> Ordinals(SqliteConnection db, string runId)
    {
        if (!HasArchives(db, null)) return null;
        var archive = Find(db, null, runId);
        return archive?.Arcs.Select(arc => arc.Ordinal).ToHashSet();
    }

    /// <summary>
    /// Returns null when no archive record exists; a record whose file fails the checksum or
    /// belongs to another run, project, revision or arc count throws instead.
    /// </summary>
    private static Snapshot Find(SqliteConnection db, SqliteTransaction tx, string runId)
    {
        using var command = Query(db, tx, """
        SELECT a.relative_path,a.sha256,r.project_id,r.source_revision,a.arc_count
        FROM main.ms_assignment_flow_archives a JOIN main.ms_assignment_runs r ON r.run_id=a.run_id
        WHERE a.run_id=$run
        """, runId);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // Stored paths are relative to the database's folder and pass through Contained before any
        // file is opened.
        var path = Contained(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(db.DataSource)), reader.GetString(0));
        var archive = Read(path, reader.GetString(1));
        if (archive.RunId != runId || archive.ProjectId != reader.GetString(2) || archive.Revision != reader.GetInt64(3) || archive.Arcs.Length != reader.GetInt64(4))
            throw new InvalidDataException("Static archive belongs to another assignment.");
        return archive;
    }

    /// <summary>
    /// Resolves relative against root and throws unless the result lies under root and no existing
    /// file or folder on the way is a link.
    /// </summary>
    private static string Contained(string root, string relative)
    {
        // Appending the separator keeps a sibling such as "proj2" from passing the prefix test for
        // "proj".
        var prefix = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        var absolute = System.IO.Path.GetFullPath(relative, root);
        if (System.IO.Path.IsPathRooted(relative) || !absolute.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Static archive is outside its project.");
        // Walks from the file up through its parents and stops before the root itself, whose full
        // name is one character shorter than the prefix.
        for (System.IO.FileSystemInfo item = new System.IO.FileInfo(absolute); item is not null && item.FullName.Length >= prefix.Length; item = item is System.IO.FileInfo file ? file.Directory : ((System.IO.DirectoryInfo)item).Parent)
            if (item.Exists && (item.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked static archive paths are unsupported.");
        return absolute;
    }

    /// <summary>
    /// The table name goes into the SQL text as given, while the run and arc values are bound
    /// parameters.
    /// </summary>
    internal static void Insert(SqliteConnection db, SqliteTransaction tx, string table, string runId, IReadOnlyList<Arc> arcs)
    {
        using var command = Query(db, tx, "INSERT INTO " + table + " VALUES($run,$ordinal,$flow,$seconds)", runId);
        command.Parameters.AddWithValue("$ordinal", 0);
        command.Parameters.AddWithValue("$flow", 0d);
        command.Parameters.AddWithValue("$seconds", 0d);
        // One prepared command is reused for all arcs, with only the parameter values changing per
        // row.
        command.Prepare();
        foreach (var arc in arcs)
        {
            command.Parameters["$ordinal"].Value = arc.Ordinal;
            command.Parameters["$flow"].Value = arc.Flow;
            command.Parameters["$seconds"].Value = arc.Seconds;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes the legacy gzip format through a temporary sibling file, then replaces any existing
    /// file at path.
    /// </summary>
    private static void Write(string path, Snapshot snapshot)
    {
        var tmp = path + ".writing-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var file = System.IO.File.Create(tmp))
            using (var gzip = new GZipStream(file, CompressionLevel.Fastest))
                WriteArcs(gzip, snapshot);
            System.IO.File.Move(tmp, path, true);
        }
        finally { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); }
    }

    /// <summary>
    /// Layout: an 8-byte marker, the run and project ids as length-prefixed UTF-8 strings, an Int64
    /// revision, an Int32 count, then per arc an Int32 and two doubles, 20 bytes each.
    /// </summary>
    private static void WriteArcs(System.IO.Stream stream, Snapshot snapshot)
    {
        using var buffered = new System.IO.BufferedStream(stream, 128 * 1024);
        using var writer = new BinaryWriter(buffered, System.Text.Encoding.UTF8);
        // Read rejects any file whose first 8 bytes differ from this marker.
        writer.Write(System.Text.Encoding.ASCII.GetBytes("MSFLOW01"));
        writer.Write(snapshot.RunId);
        writer.Write(snapshot.ProjectId);
        writer.Write(snapshot.Revision);
        writer.Write(snapshot.Arcs.Length);
        foreach (var arc in snapshot.Arcs)
        {
            writer.Write(arc.Ordinal);
            writer.Write(arc.Flow);
            writer.Write(arc.Seconds);
        }
    }

    /// <summary>
    /// Decodes either format after checking the whole file against the expected SHA-256.
    /// </summary>
    private static Snapshot Read(string path, string hash)
    {
        var info = new System.IO.FileInfo(path);
        // The cache is consulted before hashing, so a hit skips re-reading the file.
        lock (CacheLock) if (Cache.TryGetValue(path, out var cached) && cached.Hash == hash && cached.Size == info.Length && cached.Modified == info.LastWriteTimeUtc) return cached.Value;
        using var source = System.IO.File.OpenRead(path);
        // The comparison ignores case, so a hash stored in upper or lower hex both match.
        if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(source)).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Static result archive checksum mismatch.");
        // Hashing consumed the stream, so it is rewound before decoding.
        source.Position = 0;
        // Direct archives keep the arc state in their "arcs" entry; other files are one gzip
        // stream.
        using var archive = path.EndsWith(DirectArchiveSuffix, StringComparison.Ordinal) ? new ZipArchive(source, ZipArchiveMode.Read) : null;
        using System.IO.Stream decompress = archive is null ? new GZipStream(source, CompressionMode.Decompress, leaveOpen: false) : (archive.GetEntry("arcs") ?? throw new InvalidDataException("Static archive has no arc state.")).Open();
        using var buffered = new System.IO.BufferedStream(decompress, 128 * 1024);
        using var reader = new BinaryReader(buffered, System.Text.Encoding.UTF8);
        if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "MSFLOW01") throw new InvalidDataException("Unsupported static archive format.");
        var run = reader.ReadString();
        var project = reader.ReadString();
        var revision = reader.ReadInt64();
        var count = reader.ReadInt32();
        // A negative or oversized count is rejected before the array is allocated.
        if (count is < 0 || count > Array.MaxLength) throw new InvalidDataException("Invalid static archive length.");
        var arcs = new Arc[count];
        for (var i = 0; i < count; i++) arcs[i] = new(reader.ReadInt32(), reader.ReadDouble(), reader.ReadDouble());
        // Any byte left after the last arc makes the file invalid, so the stored count must match
        // the content exactly.
        if (reader.BaseStream.ReadByte() != -1) throw new InvalidDataException("Unexpected static archive content.");
        var snapshot = new Snapshot(run, project, revision, arcs);
        // Once four entries are cached the whole cache is emptied before the new snapshot is
        // added, which keeps it at four entries or fewer.
        lock (CacheLock) { if (Cache.Count >= 4) Cache.Clear(); Cache[path] = (hash, info.Length, info.LastWriteTimeUtc, snapshot); }
        return snapshot;
    }
}

/*
 * Keeps origin-destination matrix runs in the project database across six ms_matrix_ tables keyed
 * by run id. BeginAsync ties a staging run to the project id and revision, and every append or
 * completion rechecks both inside its own write transaction, so a block is written whole or not at
 * all. Append paths turn JSON blocks, native cells or whole native origin rows into entries or
 * rows. Version 1 runs store one cell row per entry; later versions store one raw or packed row
 * per layer and origin, merged with what is already stored. Rows rebuilds raw rows for any version
 * and feeds statistics, margins, windows and pair pages; window and pair reads and margin rebuilds
 * accept only published runs. A static record counter and LastWriterCheckpoint are shared by every
 * writer in the process.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BaseModelNumerics_GPT;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>
/// Matrix run store inside the project database. A run is begun at the project's current revision
/// (state 'staging'), filled by atomic append blocks (one origin row a layer, or legacy cells for
/// storage version 1), and published by CompleteAsync once every origin is sealed; publication
/// checks totals, writes the layer statistics and caches both axis margins in one transaction.
/// </summary>
internal static partial class MatrixStore
{
    /// <summary>
    /// Cap on the entries one append block may produce; packed groups are counted as a whole before
    /// they are expanded.
    /// </summary>
    internal const int MaximumAppendRecords = 50_000;
    /// <summary>
    /// Largest row or column count WindowAsync accepts, checked before any database work.
    /// </summary>
    internal const int MaximumWindowAxis = 128;
    /// <summary>
    /// Largest page PairsAsync returns; the whole layer is still scanned to build it.
    /// </summary>
    internal const int MaximumPairPage = 1000;
    /// <summary>
    /// Budget for the summed incoming payload lengths of one AppendNativeOriginsAsync block,
    /// measured before repacking.
    /// </summary>
    internal const long MaximumNativeBlockBytes = 4L * 1024 * 1024;
    /// <summary>
    /// Entry status of the destination -1 record that seals an origin; it lies above the cell
    /// statuses 1 to 4 and is never stored inside a row.
    /// </summary>
    private const byte Complete = 5;

    /// <summary>Result of the checkpoint run after the last acknowledged append.</summary>
    internal static MatrixStoreCheckpointDiagnostics? LastWriterCheckpoint { get; private set; }
    private static long recordsSinceCheckpoint;

    /// <summary>
    /// Layer is the layer's ordinal in RunInfo.Layers, not its id. Value is nonzero only for status
    /// 1 with a nonzero number, and 0 otherwise.
    /// </summary>
    private readonly record struct Entry(int Layer, int Origin, int Destination, byte Status, double Value);
    /// <summary>
    /// Ordinal is the position in the ordered ms_matrix_layers read, so it also indexes
    /// MatrixStoreRun.Layers, which is built in the same loop.
    /// </summary>
    private sealed record LayerInfo(int Ordinal, string Id, string ImplicitStatus);
    private sealed record RunInfo(MatrixStoreRun Run, string State, IReadOnlyList<LayerInfo> Layers);

    /// <summary>
    /// Hashes the ids in order with SHA-256, each prefixed by its UTF-8 byte length as four
    /// little-endian bytes, so ("ab","c") and ("a","bc") differ. A null id hashes like an empty
    /// one. The result is lowercase hex, compared against zone_fingerprint.
    /// </summary>
    internal static string Fingerprint(params IEnumerable<string?> ids)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> length = stackalloc byte[4];
        foreach (var id in ids)
        {
            var bytes = Encoding.UTF8.GetBytes(id ?? "");
            BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
            hash.AppendData(length);
            hash.AppendData(bytes);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    // ---------------------------------------------------------------- connections and schema

    private static string ProjectDirectory(string projectPath) =>
        File.Exists(projectPath) ? Path.GetDirectoryName(Path.GetFullPath(projectPath))! : projectPath;

    private static SqliteConnection Open(string projectPath, bool write)
    {
        // A path naming an existing file resolves to that file's directory; anything else is taken
        // as the directory itself, and project.sqlite is looked up there.
        var file = Path.Combine(ProjectDirectory(projectPath), "project.sqlite");
        // Checked first, so a missing database surfaces as FileNotFoundException carrying its
        // path.
        if (!File.Exists(file)) throw new FileNotFoundException("The project database does not exist.", file);
        // Readers open read-only; pooling is off, so each Open gets its own connection, and
        // DefaultTimeout sets a 60 second command timeout.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file, Mode = write ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadOnly,
            Pooling = false, DefaultTimeout = 60
        }.ToString());
        connection.Open();
        return connection;
    }

    internal static SqliteConnection OpenAssignmentRead(string projectPath) => Open(projectPath, false);

    /// <summary>
    /// Builds a command bound to the transaction, with null values sent as DBNull. Callers that
    /// loop create the command once with placeholder values and overwrite Parameters[name].Value on
    /// each pass.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Used before touching tables an older database may lack, so reads return empty or null
    /// instead of failing.
    /// </summary>
    private static bool TableExists(SqliteConnection c, SqliteTransaction? t, string table)
    {
        using var command = Command(c, t, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name", ("$name", table));
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    private static bool HasVersionColumn(SqliteConnection c, SqliteTransaction? t)
    {
        using var command = Command(c, t, "SELECT COUNT(*) FROM pragma_table_info('ms_matrix_runs') WHERE name='storage_version'");
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    private static void EnsureSchema(SqliteConnection c, SqliteTransaction t)
    {
        // CREATE TABLE IF NOT EXISTS leaves an existing ms_matrix_runs untouched, so the
        // storage_version column still needs the check below.
        using (var create = Command(c, t, """
            CREATE TABLE IF NOT EXISTS ms_matrix_runs(run_id TEXT NOT NULL PRIMARY KEY,project_id TEXT NOT NULL,
              source_revision INTEGER NOT NULL,created_utc TEXT NOT NULL,zone_count INTEGER NOT NULL,
              zone_fingerprint TEXT NOT NULL,state TEXT NOT NULL,report_json TEXT,storage_version INTEGER NOT NULL DEFAULT 1);
            CREATE TABLE IF NOT EXISTS ms_matrix_axes(run_id TEXT NOT NULL,ordinal INTEGER NOT NULL,zone_id TEXT NOT NULL,
              label TEXT NOT NULL,PRIMARY KEY(run_id,ordinal));
            CREATE TABLE IF NOT EXISTS ms_matrix_layers(run_id TEXT NOT NULL,layer_id TEXT NOT NULL,ordinal INTEGER NOT NULL,
              name TEXT NOT NULL,unit TEXT NOT NULL,kind TEXT NOT NULL,implicit_status TEXT NOT NULL,expected_total REAL,
              total REAL NOT NULL DEFAULT 0,stored_cells INTEGER NOT NULL DEFAULT 0,minimum REAL NOT NULL DEFAULT 0,
              maximum REAL NOT NULL DEFAULT 0,missing_cells INTEGER NOT NULL DEFAULT 0,unavailable_cells INTEGER NOT NULL DEFAULT 0,
              PRIMARY KEY(run_id,layer_id));
            CREATE TABLE IF NOT EXISTS ms_matrix_rows(run_id TEXT NOT NULL,layer_id TEXT NOT NULL,origin INTEGER NOT NULL,
              sealed INTEGER NOT NULL,stored INTEGER NOT NULL,payload BLOB NOT NULL,PRIMARY KEY(run_id,layer_id,origin));
            CREATE TABLE IF NOT EXISTS ms_matrix_cells(run_id TEXT NOT NULL,layer_id TEXT NOT NULL,origin INTEGER NOT NULL,
              destination INTEGER NOT NULL,value REAL,status TEXT NOT NULL,PRIMARY KEY(run_id,layer_id,origin,destination));
            """)) create.ExecuteNonQuery();
        EnsureMarginTable(c, t);
        if (!HasVersionColumn(c, t))
        {
            // The column is added with DEFAULT 1, so runs already stored read as legacy cell runs.
            using var migrate = Command(c, t, "ALTER TABLE ms_matrix_runs ADD COLUMN storage_version INTEGER NOT NULL DEFAULT 1");
            migrate.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Kept separate from EnsureSchema so CompleteAsync and PrepareMarginsAsync can add just this
    /// table to a database that lacks it.
    /// </summary>
    private static void EnsureMarginTable(SqliteConnection c, SqliteTransaction t)
    {
        using var create = Command(c, t, "CREATE TABLE IF NOT EXISTS ms_matrix_margins(run_id TEXT NOT NULL,layer_id TEXT NOT NULL," +
            "axis TEXT NOT NULL,ordinal INTEGER NOT NULL,total REAL NOT NULL,missing INTEGER NOT NULL,unavailable INTEGER NOT NULL," +
            "PRIMARY KEY(run_id,layer_id,axis,ordinal))");
        create.ExecuteNonQuery();
    }

    private static (string Id, long Revision) ProjectState(SqliteConnection c, SqliteTransaction? t)
    {
        // project_state holds one row; its revision is what a run's source_revision is compared
        // against.
        using var command = Command(c, t, "SELECT project_id,revision FROM project_state WHERE singleton=1");
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidDataException("The project identity is missing.");
        return (reader.GetString(0), reader.GetInt64(1));
    }

    internal static string AssignmentProjectId(SqliteConnection connection, SqliteTransaction transaction) =>
        ProjectState(connection, transaction).Id;

    private static RunInfo? ReadRun(SqliteConnection c, SqliteTransaction? t, string runId)
    {
        // Returns null both for an unknown run and when the runs table does not exist yet, leaving
        // callers to decide whether that is an error.
        if (!TableExists(c, t, "ms_matrix_runs")) return null;
        // Without the column the query selects the constant 1, so every run reads as storage
        // version 1 and reader column 7 is always present.
        string version = HasVersionColumn(c, t) ? "storage_version" : "1";
        string projectId, created, fingerprint, state; long revision; int zones, storage; string? report;
        using (var command = Command(c, t, "SELECT project_id,source_revision,created_utc,zone_count,zone_fingerprint,state,report_json," +
            version + " FROM ms_matrix_runs WHERE run_id=$run", ("$run", runId)))
        using (var reader = command.ExecuteReader())
        {
            if (!reader.Read()) return null;
            projectId = reader.GetString(0); revision = reader.GetInt64(1); created = reader.GetString(2);
            zones = reader.GetInt32(3); fingerprint = reader.GetString(4); state = reader.GetString(5);
            report = reader.IsDBNull(6) ? null : reader.GetString(6); storage = reader.GetInt32(7);
        }
        // Both lists follow ordinal order, so index i of layers and of infos describes the same
        // layer.
        var layers = new List<MatrixStoreLayer>();
        var infos = new List<LayerInfo>();
        using (var command = Command(c, t, "SELECT layer_id,name,unit,kind,implicit_status,total,stored_cells,minimum,maximum," +
            "missing_cells,unavailable_cells FROM ms_matrix_layers WHERE run_id=$run ORDER BY ordinal", ("$run", runId)))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                layers.Add(new MatrixStoreLayer(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    reader.GetString(4), reader.GetDouble(5), reader.GetInt64(6), reader.GetDouble(7), reader.GetDouble(8),
                    reader.GetInt64(9), reader.GetInt64(10)));
                infos.Add(new LayerInfo(infos.Count, reader.GetString(0), reader.GetString(4)));
            }
        // Clone copies the root so the element stays usable apart from the parsed document.
        JsonElement? parsed = report is null ? null : JsonDocument.Parse(report).RootElement.Clone();
        return new RunInfo(new MatrixStoreRun(runId, projectId, revision, created, zones, layers, fingerprint, parsed, storage), state, infos);
    }

    /// <summary>
    /// Window, pair, margin-rebuild and assignment reads go through this check.
    /// </summary>
    private static RunInfo Published(SqliteConnection c, SqliteTransaction? t, string runId) =>
        ReadRun(c, t, runId) is { State: "published" } run ? run : throw new InvalidDataException("The matrix run is not published.");

    /// <summary>A staging run whose project identity and source revision are still current.</summary>
    private static RunInfo Staging(SqliteConnection c, SqliteTransaction t, string runId)
    {
        var run = ReadRun(c, t, runId);
        if (run is not { State: "staging" }) throw new InvalidOperationException("The matrix run is not staging.");
        var state = ProjectState(c, t);
        // Any change of project revision after BeginAsync, even one unrelated to matrices,
        // invalidates the staging run for appends and completion.
        if (state.Id != run.Run.ProjectId || state.Revision != run.Run.SourceRevision)
            throw new InvalidOperationException("The project changed after the matrix run began.");
        return run;
    }

    internal static MatrixStoreRun ReadAssignmentRun(SqliteConnection connection, SqliteTransaction transaction, string runId) =>
        Published(connection, transaction, runId).Run;

    // ---------------------------------------------------------------- JSON helpers

    private static bool TryGet(JsonElement element, out JsonElement value, params string[] names)
    {
        // Property names match case-insensitively and the names are tried in the order given, so
        // the first alias in the list wins even when a later alias appears earlier in the object.
        // A non-object yields false.
        if (element.ValueKind == JsonValueKind.Object)
            foreach (var name in names)
                foreach (var property in element.EnumerateObject())
                    if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) { value = property.Value; return true; }
        value = default;
        return false;
    }

    /// <summary>
    /// Strings come back unquoted; numbers, booleans and objects come back as raw JSON text, so an
    /// id of 7 becomes "7". A null or absent property gives null.
    /// </summary>
    private static string? Text(JsonElement element, params string[] names) =>
        TryGet(element, out var value, names) && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText() : null;

    /// <summary>
    /// Each zone is either an object whose "properties" object carries its attributes, or the
    /// attribute object itself.
    /// </summary>
    private static (string Id, string Label)[] Zones(JsonElement zones)
    {
        if (zones.ValueKind != JsonValueKind.Array || zones.GetArrayLength() == 0) throw new InvalidDataException("Matrix zones must be a non-empty array.");
        var result = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var zone in zones.EnumerateArray())
        {
            var attributes = TryGet(zone, out var properties, "properties") && properties.ValueKind == JsonValueKind.Object ? properties : zone;
            // Id aliases are tried in the order id, node, label, name; a zone that is not an
            // object yields no id and is refused.
            string id = Text(attributes, "id", "node", "label", "name") ?? throw new InvalidDataException("A matrix zone has no id.");
            // Ids compare ordinally, so "A1" and "a1" are distinct zones.
            if (!seen.Add(id)) throw new InvalidDataException("Matrix zone ids must be unique.");
            // The label falls back to the id.
            result.Add((id, Text(attributes, "name", "label") ?? id));
        }
        return result.ToArray();
    }

    private static bool ValidId(string? id) => !string.IsNullOrEmpty(id);

    // ---------------------------------------------------------------- begin, abort, catalog

    internal static async Task<string> BeginAsync(string path, long expectedRevision, JsonElement zones, JsonElement layers,
        CancellationToken token = default, string? leaseProjectId = null)
    {
        // Zone and layer array shapes are checked before any database work; the layer entries
        // themselves are checked inside the transaction.
        token.ThrowIfCancellationRequested();
        var axes = Zones(zones);
        if (layers.ValueKind != JsonValueKind.Array || layers.GetArrayLength() == 0) throw new InvalidDataException("Matrix layers must be a non-empty array.");
        return await Task.Run(() =>
        {
            using var c = Open(path, true);
            using var t = c.BeginTransaction();
            EnsureSchema(c, t);
            var state = ProjectState(c, t);
            // The revision is checked in the same transaction as the insert, so the run records
            // exactly the revision that was checked.
            if (state.Revision != expectedRevision) throw new InvalidOperationException("The project revision changed.");
            // When a lease project id is given, the database must belong to that project.
            if (leaseProjectId is not null && leaseProjectId != state.Id) throw new InvalidOperationException("The matrix run belongs to another project.");
            string runId = Guid.NewGuid().ToString("N");
            // New runs start at storage version 2, one raw row per layer and origin;
            // AppendNativeOriginsAsync may later promote them to 3. The fingerprint covers the
            // zone ids in array order.
            using (var insert = Command(c, t, "INSERT INTO ms_matrix_runs(run_id,project_id,source_revision,created_utc,zone_count,zone_fingerprint," +
                "state,report_json,storage_version) VALUES($run,$project,$revision,$created,$zones,$fingerprint,'staging',NULL,2)",
                ("$run", runId), ("$project", state.Id), ("$revision", state.Revision),
                ("$created", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)), ("$zones", axes.Length),
                ("$fingerprint", Fingerprint(axes.Select(a => a.Id)))))
                insert.ExecuteNonQuery();
            // One command is reused for every axis entry; ordinals follow array order, which Axes
            // later requires to be contiguous.
            using (var axis = Command(c, t, "INSERT INTO ms_matrix_axes(run_id,ordinal,zone_id,label) VALUES($run,$ordinal,$id,$label)",
                ("$run", runId), ("$ordinal", 0), ("$id", ""), ("$label", "")))
                for (int ordinal = 0; ordinal < axes.Length; ordinal++)
                {
                    axis.Parameters["$ordinal"].Value = ordinal; axis.Parameters["$id"].Value = axes[ordinal].Id;
                    axis.Parameters["$label"].Value = axes[ordinal].Label; axis.ExecuteNonQuery();
                }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            int index = 0;
            foreach (var layer in layers.EnumerateArray())
            {
                // The id may come from several aliases; a numeric id becomes its JSON text through
                // Text.
                string? id = Text(layer, "id", "layerId", "layer", "speed_id", "class_id", "vehicleClassId");
                if (!ValidId(id) || !ids.Add(id!)) throw new InvalidDataException("Matrix layer ids must be unique non-empty strings.");
                // Kind defaults to demand; a skim layer treats unwritten cells as missing, and any
                // other kind treats them as zero.
                string kind = Text(layer, "kind", "metric", "state") ?? "demand";
                string implicitStatus = Text(layer, "implicitStatus", "missingStatus", "missing", "semantics", "zeroMeaning", "accumulation", "diagonal", "cellPolicy")
                    ?? (kind == "skim" ? "missing" : "zero");
                // An unrecognised implicit status is replaced by the kind's default rather than
                // refused; for example "none" on a skim layer becomes missing.
                if (implicitStatus is not ("zero" or "missing")) implicitStatus = kind == "skim" ? "missing" : "zero";
                // Only a JSON number becomes an expected total; a string total is ignored, leaving
                // the layer unchecked unless the report supplies one.
                double? expected = TryGet(layer, out var total, "expectedTotal", "total", "grandTotal", "totalVehicles") && total.ValueKind == JsonValueKind.Number
                    ? total.GetDouble() : null;
                using var insert = Command(c, t, "INSERT INTO ms_matrix_layers(run_id,layer_id,ordinal,name,unit,kind,implicit_status,expected_total) " +
                    "VALUES($run,$layer,$ordinal,$name,$unit,$kind,$implicit,$expected)",
                    ("$run", runId), ("$layer", id), ("$ordinal", index++), ("$name", Text(layer, "name", "label") ?? id),
                    ("$unit", Text(layer, "unit", "units", "quantity", "temporalUnit", "totalMethod", "trafficInUnits") ?? ""), ("$kind", kind), ("$implicit", implicitStatus), ("$expected", expected));
                insert.ExecuteNonQuery();
            }
            // Cancellation is checked before commit; the disposed transaction then rolls back, and
            // no run remains.
            token.ThrowIfCancellationRequested();
            t.Commit();
            return runId;
        }, token);
    }

    /// <summary>
    /// Only staging runs are removed; a published or unknown run is left as it is, without error.
    /// </summary>
    internal static Task AbortAsync(string path, string runId, CancellationToken token = default) => Task.Run(() =>
    {
        using var c = Open(path, true);
        using var t = c.BeginTransaction();
        if (ReadRun(c, t, runId) is not { State: "staging" }) return;
        // Tables missing from the database are skipped, and all deletes commit together.
        foreach (var table in new[] { "ms_matrix_rows", "ms_matrix_cells", "ms_matrix_margins", "ms_matrix_layers", "ms_matrix_axes", "ms_matrix_runs" })
        {
            if (!TableExists(c, t, table)) continue;
            using var delete = Command(c, t, "DELETE FROM " + table + " WHERE run_id=$run", ("$run", runId));
            delete.ExecuteNonQuery();
        }
        t.Commit();
    }, token);

    internal static Task<MatrixStoreCatalog> CatalogAsync(string path, CancellationToken token = default) => Task.Run(() =>
    {
        using var c = Open(path, false);
        // The read transaction keeps the id list and the per-run reads on one snapshot.
        using var t = c.BeginTransaction();
        var runs = new List<MatrixStoreRun>();
        if (!TableExists(c, t, "ms_matrix_runs")) return new MatrixStoreCatalog(runs);
        var ids = new List<string>();
        // created_utc is the round-trip "O" UTC text written by BeginAsync, so text order is
        // creation order; run_id breaks ties.
        using (var command = Command(c, t, "SELECT run_id FROM ms_matrix_runs WHERE state='published' ORDER BY created_utc,run_id"))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) ids.Add(reader.GetString(0));
        foreach (var id in ids)
        {
            token.ThrowIfCancellationRequested();
            // ReadRun cannot return null here, because the id was just read in the same
            // transaction.
            runs.Add(ReadRun(c, t, id)!.Run);
        }
        return new MatrixStoreCatalog(runs);
    }, token);

    internal static Task<bool> ValidateAxesAsync(string path, string runId, JsonElement zones, CancellationToken token = default) => Task.Run(() =>
    {
        using var c = Open(path, false);
        // An unknown run throws. A mismatch of zone count, ids or order, or an unreadable zone
        // list, returns false instead; labels play no part.
        var run = ReadRun(c, null, runId) ?? throw new InvalidDataException("Unknown matrix run.");
        if (zones.ValueKind != JsonValueKind.Array || zones.GetArrayLength() != run.Run.ZoneCount) return false;
        try { return Fingerprint(Zones(zones).Select(z => z.Id)) == run.Run.ZoneFingerprint; }
        catch (InvalidDataException) { return false; }
    }, token);

    internal static Task ValidateNativeDemandRunAsync(string path, string runId, string projectId, long revision,
        IReadOnlyList<string> zones, IReadOnlyList<string> layerIds, CancellationToken token = default) => Task.Run(() =>
    {
        using var c = Open(path, false);
        using var t = c.BeginTransaction();
        var run = ReadRun(c, t, runId);
        // The run must still be staging and match project, revision and zone fingerprint, and its
        // layer ids must equal the session's list in the same order.
        if (run is not { State: "staging" } || run.Run.ProjectId != projectId || run.Run.SourceRevision != revision ||
            run.Run.ZoneCount != zones.Count || run.Run.ZoneFingerprint != Fingerprint(zones) ||
            !run.Layers.Select(l => l.Id).SequenceEqual(layerIds))
            throw new InvalidDataException("The native demand run does not match the session.");
    }, token);

    // ---------------------------------------------------------------- append

    internal static Task AppendAsync(string path, string runId, JsonElement rows, CancellationToken token = default, string? encoding = null)
    {
        token.ThrowIfCancellationRequested();
        // The encoding is checked before the task starts, so an unsupported name throws from this
        // call rather than from the returned task; null selects the object row form.
        if (encoding is not (null or "tuple-v1" or "packed-origin-v1")) throw new ArgumentException("Unsupported matrix append encoding.");
        // Parsing runs inside Write, after the staging check and under the write transaction.
        return Task.Run(() => Write(path, runId, token, run => Parse(rows, run, encoding, token)), token);
    }

    internal static Task AppendNativeDemandAsync(string path, string runId, IEnumerable<NativeDemandCell> cells, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        return Task.Run(() => Write(path, runId, token, run =>
        {
            // Cells are enumerated inside the write transaction; the cap is checked before each
            // add, so the 50 001st cell throws and nothing of the block is written.
            var layers = LayerIndex(run);
            var entries = new List<Entry>();
            foreach (var cell in cells)
            {
                if (entries.Count == MaximumAppendRecords) throw new InvalidDataException("A matrix append block holds at most 50000 records.");
                entries.Add(Checked(layers, run.Run.ZoneCount, cell.LayerId, cell.Origin, cell.Destination, cell.Value, cell.Status));
            }
            return entries;
        }), token);
    }

    private static Dictionary<string, int> LayerIndex(RunInfo run) =>
        run.Layers.ToDictionary(l => l.Id, l => l.Ordinal, StringComparer.Ordinal);

    /// <summary>
    /// Every cell-level append path comes here: staging check, parse, then writing specific to the
    /// storage version, all in one transaction, so a failing entry anywhere rolls back the whole
    /// block.
    /// </summary>
    private static void Write(string path, string runId, CancellationToken token, Func<RunInfo, List<Entry>> parse)
    {
        using var c = Open(path, true);
        using var t = c.BeginTransaction();
        var run = Staging(c, t, runId);
        var entries = parse(run);
        token.ThrowIfCancellationRequested();
        // Runs begun at version 1 keep the cell table; versions 2 and 3 use ms_matrix_rows.
        if (run.Run.StorageVersion == 1) WriteCells(c, t, run, entries, token); else WriteRows(c, t, run, entries, token);
        token.ThrowIfCancellationRequested();
        t.Commit();
        // The checkpoint runs after commit, outside the transaction, and only for blocks that
        // committed.
        Checkpoint(c, entries.Count);
    }

    /// <summary>
    /// Runs a passive WAL checkpoint, which copies what it can without waiting on readers, and
    /// records diagnostics for LastWriterCheckpoint.
    /// </summary>
    private static void Checkpoint(SqliteConnection c, long records)
    {
        recordsSinceCheckpoint += records;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        using var command = Command(c, null, "PRAGMA wal_checkpoint(PASSIVE)");
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return;
        int result = reader.GetInt32(0), log = reader.GetInt32(1), done = reader.GetInt32(2);
        using var page = Command(c, null, "PRAGMA page_size");
        long pageSize = Convert.ToInt64(page.ExecuteScalar());
        // WAL bytes are estimated as frames times page size; 250 frames of 4096-byte pages give 1
        // 024 000.
        LastWriterCheckpoint = new MatrixStoreCheckpointDiagnostics(recordsSinceCheckpoint, Math.Max(0, log) * pageSize, result, log, done,
            watch.Elapsed.TotalMilliseconds);
        recordsSinceCheckpoint = 0;
    }

    /// <summary>
    /// Validates one parsed record against the run's layers and axes and turns its status name into
    /// a code.
    /// </summary>
    private static Entry Checked(Dictionary<string, int> layers, int zones, string? layer, int origin, int destination, double? value, string? status)
    {
        if (layer is null || !layers.TryGetValue(layer, out int index)) throw new InvalidDataException("Unknown matrix layer.");
        // The unsigned cast makes a negative origin fail the same range test; a destination may be
        // -1 for the completion record.
        if ((uint)origin >= (uint)zones || destination < -1 || destination >= zones) throw new InvalidDataException("Matrix coordinates exceed the axes.");
        if (value is { } number && !double.IsFinite(number)) throw new InvalidDataException("Matrix values must be finite.");
        // Status and value must agree: "value" needs a number, "zero" allows none or 0, and the
        // other statuses allow no value. A null status always throws.
        byte code = status switch
        {
            "value" when value is not null => 1,
            "zero" when value is null or 0 => 2,
            "missing" when value is null => 3,
            "unavailable" when value is null => 4,
            "complete" when value is null => Complete,
            _ => throw new InvalidDataException("Invalid matrix cell status or value.")
        };
        // Completion and destination -1 go together; a completion elsewhere, or a cell at -1, is
        // refused.
        if ((code == Complete) != (destination == -1)) throw new InvalidDataException("Only destination -1 completes an origin.");
        // A value record of 0 or -0.0 stores 0, and every non-value status stores 0, so ("value",
        // -0.0) gives status 1 with Value 0.
        return new Entry(index, origin, destination, code, code == 1 && value != 0 ? value!.Value : 0);
    }

    /// <summary>
    /// Turns one JSON append block into entries in document order; order matters later, since a
    /// completion must follow its origin's cells within the block.
    /// </summary>
    private static List<Entry> Parse(JsonElement rows, RunInfo run, string? encoding, CancellationToken token)
    {
        if (rows.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Matrix rows must be an array.");
        var layers = LayerIndex(run);
        int zones = run.Run.ZoneCount;
        var entries = new List<Entry>();
        foreach (var row in rows.EnumerateArray())
        {
            // Cancellation is polled whenever the entry count is a multiple of 1024, including
            // before the first row.
            if ((entries.Count & 1023) == 0) token.ThrowIfCancellationRequested();
            // Packed groups enforce their own cap before expanding, so the per-row cap below
            // applies to the other encodings.
            if (encoding == "packed-origin-v1") { Packed(row, layers, zones, entries); continue; }
            if (entries.Count >= MaximumAppendRecords) throw new InvalidDataException("A matrix append block holds at most 50000 records.");
            if (encoding == "tuple-v1")
            {
                // Tuple form [layer, origin, destination, value, status]: layer and status must be
                // strings and value a number or null; ["trips",0,-1,null,"complete"] seals origin
                // 0.
                if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() != 5 || row[0].ValueKind != JsonValueKind.String ||
                    row[4].ValueKind != JsonValueKind.String || row[3].ValueKind is not (JsonValueKind.Null or JsonValueKind.Number))
                    throw new InvalidDataException("A tuple row is [layer, origin, destination, value, status].");
                entries.Add(Checked(layers, zones, row[0].GetString(), Integer(row[1]), Integer(row[2]), Number(row[3]), row[4].GetString()));
                continue;
            }
            if (row.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Matrix rows must be objects.");
            // Object form: a layer given as a non-string reads as null and is then refused as
            // unknown in Checked.
            string? layer = TryGet(row, out var l, "layerId", "layer", "speed_id", "class_id", "vehicleClassId") && l.ValueKind == JsonValueKind.String ? l.GetString() : null;
            int origin = TryGet(row, out var o, "origin", "originIndex", "row", "o", "i") ? Integer(o) : throw new InvalidDataException("A matrix row needs an origin.");
            int destination = TryGet(row, out var d, "destination", "destinationIndex", "column", "d", "j") ? Integer(d) : throw new InvalidDataException("A matrix row needs a destination.");
            double? value = null; string? status = null;
            // A string value is read as a status, so {"value":"missing"} describes a missing cell.
            if (TryGet(row, out var v, "value", "v"))
            {
                if (v.ValueKind == JsonValueKind.String) status = v.GetString();
                else if (v.ValueKind is JsonValueKind.Number) value = Number(v);
                else if (v.ValueKind != JsonValueKind.Null) throw new InvalidDataException("Matrix values must be numbers.");
            }
            // An explicit non-null status overrides one taken from a string value.
            if (TryGet(row, out var s, "status", "state", "sparse", "cellState", "availability") && s.ValueKind != JsonValueKind.Null)
                status = s.ValueKind == JsonValueKind.String ? s.GetString() : throw new InvalidDataException("Matrix statuses must be strings.");
            // Without a status, a number implies "value", while an absent or null value leaves no
            // status, which Checked refuses.
            entries.Add(Checked(layers, zones, layer, origin, destination, value, status ?? (value is null ? null : "value")));
        }
        return entries;
    }

    /// <summary>
    /// Requires a JSON number that fits Int32 exactly, so 1.5 or 3e10 are refused.
    /// </summary>
    private static int Integer(JsonElement element) =>
        element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out int value) ? value : throw new InvalidDataException("Matrix coordinates must be 32-bit integers.");

    /// <summary>
    /// Null maps to no value; anything else must be a finite number.
    /// </summary>
    private static double? Number(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Null) return null;
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out double value) || !double.IsFinite(value))
            throw new InvalidDataException("Matrix values must be finite numbers.");
        return value;
    }

    /// <summary>One packed group: [layer, origin, base64 of 14-byte little-endian cells].</summary>
    private static void Packed(JsonElement group, Dictionary<string, int> layers, int zones, List<Entry> entries)
    {
        if (group.ValueKind != JsonValueKind.Array || group.GetArrayLength() != 3 || group[0].ValueKind != JsonValueKind.String ||
            group[2].ValueKind != JsonValueKind.String)
            throw new InvalidDataException("A packed group is [layer, origin, cells].");
        string layer = group[0].GetString()!;
        int origin = Integer(group[1]);
        string text = group[2].GetString()!;
        byte[] data;
        try { data = Convert.FromBase64String(text); }
        catch (FormatException) { throw new InvalidDataException("Packed cells are not Base64."); }
        // Re-encoding must reproduce the text exactly, which refuses non-canonical padding and
        // whitespace, and the data must be whole 14-byte records.
        if (data.Length == 0 || data.Length % 14 != 0 || Convert.ToBase64String(data) != text)
            throw new InvalidDataException("Packed cells must be canonical Base64 of 14-byte records.");
        // The whole group is counted against the cap before any record is expanded.
        if (entries.Count + data.Length / 14 > MaximumAppendRecords) throw new InvalidDataException("A matrix append block holds at most 50000 cells.");
        for (int offset = 0; offset < data.Length; offset += 14)
        {
            var span = data.AsSpan(offset, 14);
            // Record layout: destination as Int32 at offset 0, status at 4, presence at 5, value
            // bits as Int64 at 6.
            int destination = BinaryPrimitives.ReadInt32LittleEndian(span);
            byte status = span[4], presence = span[5];
            long bits = BinaryPrimitives.ReadInt64LittleEndian(span[6..]);
            // Presence is 0 or 1, an absent value must have all-zero bits, and only status 1
            // carries a value; a zero cell is therefore status 2 with presence 0.
            if (presence > 1 || (presence == 0 && bits != 0) || (status == 1) != (presence == 1))
                throw new InvalidDataException("Packed cell presence is invalid.");
            string name = status switch
            {
                1 => "value", 2 => "zero", 3 => "missing", 4 => "unavailable", 5 => "complete",
                _ => throw new InvalidDataException("Packed cell status is invalid.")
            };
            // Status names pass through Checked like the other encodings, so destination -1 must
            // still pair with status 5.
            entries.Add(Checked(layers, zones, layer, origin, destination, presence == 1 ? BitConverter.Int64BitsToDouble(bits) : null, name));
        }
    }

    /// <summary>
    /// Applies entries to raw rows, keeping one buffer per layer and origin touched in the block,
    /// and writes each buffer once at the end.
    /// </summary>
    private static void WriteRows(SqliteConnection c, SqliteTransaction t, RunInfo run, List<Entry> entries, CancellationToken token)
    {
        int zones = run.Run.ZoneCount;
        var touched = new Dictionary<(int Layer, int Origin), (byte[] Row, bool Sealed)>();
        // One prepared SELECT is reused for the first visit to each row.
        using var select = Command(c, t, "SELECT sealed,payload FROM ms_matrix_rows WHERE run_id=$run AND layer_id=$layer AND origin=$origin",
            ("$run", run.Run.RunId), ("$layer", ""), ("$origin", 0));
        for (int index = 0; index < entries.Count; index++)
        {
            if ((index & 1023) == 0) token.ThrowIfCancellationRequested();
            var entry = entries[index];
            var key = (entry.Layer, entry.Origin);
            // A row is loaded from the database only on its first entry in the block; later
            // entries update the cached buffer.
            if (!touched.TryGetValue(key, out var state))
            {
                select.Parameters["$layer"].Value = run.Layers[entry.Layer].Id;
                select.Parameters["$origin"].Value = entry.Origin;
                using var reader = select.ExecuteReader();
                if (reader.Read())
                {
                    // A sealed stored row takes no further entries, not even another completion.
                    if (reader.GetInt32(0) != 0) throw new InvalidOperationException("The matrix origin is already complete.");
                    // A stored row is decoded under the run's storage version and validated before
                    // it is extended; a row loaded here always starts unsealed.
                    state = (MatrixRowEnvelope.DecodeForValidation((byte[])reader.GetValue(1), zones, run.Run.StorageVersion, token), false);
                }
                else state = (MatrixRowCodec.Create(zones), false);
            }
            // Catches entries that follow a completion earlier in the same block.
            if (state.Sealed) throw new InvalidOperationException("The matrix origin is already complete.");
            if (entry.Status == Complete) state.Sealed = true;
            else
            {
                // Each cell may be written once across all blocks, since the stored row keeps
                // earlier statuses.
                if (MatrixRowCodec.Status(state.Row, entry.Destination) != 0) throw new InvalidOperationException("The matrix cell was already written.");
                MatrixRowCodec.SetCell(state.Row, entry.Destination, entry.Status is 1 ? entry.Value : null, MatrixRowCodec.StatusName(entry.Status));
            }
            // The state tuple is a copy, so it is stored back after every change.
            touched[key] = state;
        }
        // Rows are replaced whole and stay raw here; only AppendNativeOriginsAsync writes packed
        // payloads.
        using var write = Command(c, t, "INSERT OR REPLACE INTO ms_matrix_rows(run_id,layer_id,origin,sealed,stored,payload) " +
            "VALUES($run,$layer,$origin,$sealed,$stored,$payload)", ("$run", run.Run.RunId), ("$layer", ""), ("$origin", 0),
            ("$sealed", 0), ("$stored", 0), ("$payload", Array.Empty<byte>()));
        foreach (var ((layer, origin), state) in touched)
        {
            token.ThrowIfCancellationRequested();
            write.Parameters["$layer"].Value = run.Layers[layer].Id; write.Parameters["$origin"].Value = origin;
            write.Parameters["$sealed"].Value = state.Sealed ? 1 : 0;
            // The stored count comes from Validate, which also rechecks the buffer before it is
            // written.
            write.Parameters["$stored"].Value = MatrixRowCodec.Validate(state.Row, zones).Stored;
            write.Parameters["$payload"].Value = state.Row;
            write.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Path for version 1 runs: one ms_matrix_cells row per entry, with completion stored as a
    /// destination -1 row.
    /// </summary>
    private static void WriteCells(SqliteConnection c, SqliteTransaction t, RunInfo run, List<Entry> entries, CancellationToken token)
    {
        var sealedOrigins = new Dictionary<(int, int), bool>();
        var written = new HashSet<(int, int, int)>();
        // Probes whether an earlier block already completed the origin.
        using var probe = Command(c, t, "SELECT COUNT(*) FROM ms_matrix_cells WHERE run_id=$run AND layer_id=$layer AND origin=$origin AND destination=-1",
            ("$run", run.Run.RunId), ("$layer", ""), ("$origin", 0));
        using var insert = Command(c, t, "INSERT INTO ms_matrix_cells(run_id,layer_id,origin,destination,value,status) VALUES($run,$layer,$origin,$destination,$value,$status)",
            ("$run", run.Run.RunId), ("$layer", ""), ("$origin", 0), ("$destination", 0), ("$value", null), ("$status", ""));
        for (int index = 0; index < entries.Count; index++)
        {
            if ((index & 1023) == 0) token.ThrowIfCancellationRequested();
            var entry = entries[index];
            string layer = run.Layers[entry.Layer].Id;
            // The database probe runs once per layer and origin in this block; after that the map
            // holds whether the latest entry completed it.
            if (!sealedOrigins.TryGetValue((entry.Layer, entry.Origin), out bool done))
            {
                probe.Parameters["$layer"].Value = layer; probe.Parameters["$origin"].Value = entry.Origin;
                done = Convert.ToInt64(probe.ExecuteScalar()) > 0;
            }
            // Refuses entries after a completion and repeats within the block; a cell repeated
            // from an earlier block fails on the table's primary key instead.
            if (done || !written.Add((entry.Layer, entry.Origin, entry.Destination))) throw new InvalidOperationException("The matrix cell or origin is already written.");
            sealedOrigins[(entry.Layer, entry.Origin)] = entry.Status == Complete;
            insert.Parameters["$layer"].Value = layer; insert.Parameters["$origin"].Value = entry.Origin;
            insert.Parameters["$destination"].Value = entry.Destination;
            // The value column gets the number for status 1, 0 for zero cells and NULL otherwise.
            insert.Parameters["$value"].Value = entry.Status switch { 1 => entry.Value, 2 => 0d, _ => DBNull.Value };
            insert.Parameters["$status"].Value = entry.Status == Complete ? "complete" : MatrixRowCodec.StatusName(entry.Status);
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>Appends whole sealed origin rows; the first accepted block promotes the run to storage version 3.</summary>
    internal static Task AppendNativeOriginsAsync(string path, string runId, IReadOnlyList<NativeDemandOrigin> rows, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            using var c = Open(path, true);
            using var t = c.BeginTransaction();
            var run = Staging(c, t, runId);
            // Version 1 runs keep cells in ms_matrix_cells and cannot take rows.
            if (run.Run.StorageVersion == 1) throw new InvalidOperationException("Legacy cell runs take no origin rows.");
            var layers = LayerIndex(run);
            int zones = run.Run.ZoneCount;
            var seen = new HashSet<(string, int)>();
            long bytes = 0;
            // A first pass checks every row before any insert: known layer, origin in range,
            // payload present, no origin twice, block within 4 MiB, and a payload that decodes
            // under version 3 to a valid raw row.
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                if (row.LayerId is null || !layers.ContainsKey(row.LayerId) || (uint)row.Origin >= (uint)zones || row.Payload is null)
                    throw new InvalidDataException("A native origin names an unknown layer or origin.");
                if (!seen.Add((row.LayerId, row.Origin))) throw new InvalidDataException("A native block repeats an origin.");
                // The budget sums the incoming payload sizes, packed or raw.
                bytes += row.Payload.Length;
                if (bytes > MaximumNativeBlockBytes) throw new InvalidDataException("A native block exceeds 4 MiB.");
                MatrixRowCodec.Validate(MatrixRowEnvelope.Decode(row.Payload, zones, 3, token), zones);
            }
            using var exists = Command(c, t, "SELECT COUNT(*) FROM ms_matrix_rows WHERE run_id=$run AND layer_id=$layer AND origin=$origin",
                ("$run", runId), ("$layer", ""), ("$origin", 0));
            // Rows inserted here are sealed at once.
            using var insert = Command(c, t, "INSERT INTO ms_matrix_rows(run_id,layer_id,origin,sealed,stored,payload) VALUES($run,$layer,$origin,1,$stored,$payload)",
                ("$run", runId), ("$layer", ""), ("$origin", 0), ("$stored", 0), ("$payload", Array.Empty<byte>()));
            int count = 0;
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                exists.Parameters["$layer"].Value = row.LayerId; exists.Parameters["$origin"].Value = row.Origin;
                // Any stored row for the origin, sealed or partial, blocks the insert, so an
                // origin begun cell by cell cannot be finished here.
                if (Convert.ToInt64(exists.ExecuteScalar()) > 0) throw new InvalidOperationException("The matrix origin already holds data.");
                // Decoded again for repacking; Encode keeps the raw bytes when packing is not
                // smaller or a value is zero.
                var raw = MatrixRowEnvelope.Decode(row.Payload, zones, 3, token);
                insert.Parameters["$layer"].Value = row.LayerId; insert.Parameters["$origin"].Value = row.Origin;
                insert.Parameters["$stored"].Value = MatrixRowCodec.Validate(raw, zones).Stored;
                insert.Parameters["$payload"].Value = MatrixRowEnvelope.Encode(raw, zones, token);
                insert.ExecuteNonQuery();
                count++;
            }
            // Promotion to version 3 lets later reads decode packed payloads, which Decode refuses
            // under version 2; an empty block leaves the version unchanged.
            if (count > 0)
            {
                using var promote = Command(c, t, "UPDATE ms_matrix_runs SET storage_version=3 WHERE run_id=$run", ("$run", runId));
                promote.ExecuteNonQuery();
            }
            token.ThrowIfCancellationRequested();
            t.Commit();
            // The checkpoint counts inserted rows, not cells.
            Checkpoint(c, count);
        }, token);
    }

    // ---------------------------------------------------------------- reading rows and statistics

    /// <summary>Raw rows of one layer in origin order; a null entry is an origin with nothing stored.</summary>
    private static IEnumerable<(int Origin, byte[]? Row, bool Sealed)> Rows(SqliteConnection c, SqliteTransaction? t, MatrixStoreRun run, string layer,
        CancellationToken token, IReadOnlyCollection<int>? only = null)
    {
        // Yields one tuple per origin from 0 to ZoneCount - 1, or just those in only, lazily, so
        // the command and reader stay open until the caller finishes enumerating.
        int zones = run.ZoneCount;
        // Legacy runs load every cell of the layer into raw rows first; destination -1 rows only
        // mark their origin complete.
        if (run.StorageVersion == 1)
        {
            var rows = new Dictionary<int, byte[]>(); var complete = new HashSet<int>();
            using var command = Command(c, t, "SELECT origin,destination,value,status FROM ms_matrix_cells WHERE run_id=$run AND layer_id=$layer",
                ("$run", run.RunId), ("$layer", layer));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                int origin = reader.GetInt32(0), destination = reader.GetInt32(1);
                string status = reader.GetString(3);
                if ((uint)origin >= (uint)zones || destination < -1 || destination >= zones) throw new InvalidDataException("Matrix cell exceeds the axes.");
                if (destination < 0) { complete.Add(origin); continue; }
                if (!rows.TryGetValue(origin, out var row)) rows[origin] = row = MatrixRowCodec.Create(zones);
                // Only status "value" passes a number; other statuses are stored by name with no
                // value.
                MatrixRowCodec.SetCell(row, destination, status == "value" ? reader.GetDouble(2) : null, status);
            }
            for (int origin = 0; origin < zones; origin++)
                if (only is null || only.Contains(origin)) yield return (origin, rows.GetValueOrDefault(origin), complete.Contains(origin));
            yield break;
        }
        // Compact runs merge the ordered query with the origin loop: the reader skips past lower
        // origins, and an origin with no row yields null and unsealed.
        using var select = Command(c, t, "SELECT origin,sealed,payload FROM ms_matrix_rows WHERE run_id=$run AND layer_id=$layer ORDER BY origin",
            ("$run", run.RunId), ("$layer", layer));
        using var rowsReader = select.ExecuteReader();
        bool more = rowsReader.Read();
        for (int origin = 0; origin < zones; origin++)
        {
            token.ThrowIfCancellationRequested();
            while (more && rowsReader.GetInt32(0) < origin) more = rowsReader.Read();
            // Origins outside only are skipped before their payloads are decoded.
            if (only is not null && !only.Contains(origin)) continue;
            // Each payload is decoded under the run's version and validated, so a corrupt row
            // stops the enumeration with InvalidDataException.
            if (more && rowsReader.GetInt32(0) == origin)
                yield return (origin, MatrixRowEnvelope.DecodeForValidation((byte[])rowsReader.GetValue(2), zones, run.StorageVersion, token), rowsReader.GetInt32(1) != 0);
            else yield return (origin, null, false);
        }
    }

    /// <summary>
    /// Accumulators for one layer: row margins are filled per origin, column totals and counts per
    /// destination.
    /// </summary>
    private sealed class LayerStatistics(int zones)
    {
        /// <summary>
        /// Minimum and Maximum start at the infinities, so the first counted cell sets both.
        /// </summary>
        internal double Total, Minimum = double.PositiveInfinity, Maximum = double.NegativeInfinity;
        internal long Stored, Missing, Unavailable;
        internal readonly MatrixStoreMargin[] RowMargins = new MatrixStoreMargin[zones];
        internal readonly double[] ColumnTotals = new double[zones];
        internal readonly long[] ColumnMissing = new long[zones], ColumnUnavailable = new long[zones];
        internal MatrixStoreMargin Column(int ordinal) => new(ordinal, ColumnTotals[ordinal], ColumnMissing[ordinal], ColumnUnavailable[ordinal]);
    }

    /// <summary>
    /// Scans every cell of every origin in the layer. Missing and unavailable cells add only to
    /// their counts. Value and zero cells, and unset cells of an implicit-zero layer, add to the
    /// totals and to the minimum and maximum.
    /// </summary>
    private static LayerStatistics Statistics(SqliteConnection c, SqliteTransaction? t, MatrixStoreRun run, LayerInfo layer, bool requireSealed, CancellationToken token)
    {
        int zones = run.ZoneCount;
        var statistics = new LayerStatistics(zones);
        bool implicitMissing = layer.ImplicitStatus == "missing";
        foreach (var (origin, row, isSealed) in Rows(c, t, run, layer.Id, token))
        {
            // Publication needs every origin sealed, including origins with no stored row, which
            // Rows reports as unsealed.
            if (requireSealed && !isSealed) throw new InvalidOperationException("Every matrix origin must be complete before publication.");
            double rowTotal = 0; long rowMissing = 0, rowUnavailable = 0;
            for (int destination = 0; destination < zones; destination++)
            {
                byte status = row is null ? (byte)0 : MatrixRowCodec.Status(row, destination);
                double value = status == 1 ? MatrixRowCodec.ReadCell(row!, destination).Value!.Value : 0;
                // Stored counts written cells of any status.
                if (status != 0) statistics.Stored++;
                // An unset cell counts as missing only in an implicit-missing layer; otherwise it
                // is a zero. With implicit zero and cells [value 3, unset, unavailable], the row
                // total is 3, minimum 0, maximum 3, stored 2 and unavailable 1.
                bool missing = status == 3 || (status == 0 && implicitMissing);
                if (missing) { rowMissing++; statistics.ColumnMissing[destination]++; continue; }
                if (status == 4) { rowUnavailable++; statistics.ColumnUnavailable[destination]++; continue; }
                rowTotal += value; statistics.ColumnTotals[destination] += value; statistics.Total += value;
                statistics.Minimum = Math.Min(statistics.Minimum, value); statistics.Maximum = Math.Max(statistics.Maximum, value);
            }
            statistics.RowMargins[origin] = new MatrixStoreMargin(origin, rowTotal, rowMissing, rowUnavailable);
            statistics.Missing += rowMissing; statistics.Unavailable += rowUnavailable;
        }
        // When no cell was counted, as in a layer of only missing cells, both minimum and maximum
        // report 0.
        if (double.IsInfinity(statistics.Minimum)) statistics.Minimum = statistics.Maximum = 0;
        // Finite values can still sum to infinity, and that total is refused rather than stored.
        if (!double.IsFinite(statistics.Total)) throw new InvalidDataException("The matrix total overflowed.");
        return statistics;
    }

    /// <summary>
    /// Writes ZoneCount origin margins, then ZoneCount destination margins, for the layer; INSERT
    /// OR REPLACE lets a rebuild overwrite earlier rows.
    /// </summary>
    private static void WriteMargins(SqliteConnection c, SqliteTransaction t, string runId, string layer, LayerStatistics statistics, CancellationToken token)
    {
        using var insert = Command(c, t, "INSERT OR REPLACE INTO ms_matrix_margins(run_id,layer_id,axis,ordinal,total,missing,unavailable) " +
            "VALUES($run,$layer,$axis,$ordinal,$total,$missing,$unavailable)", ("$run", runId), ("$layer", layer), ("$axis", ""),
            ("$ordinal", 0), ("$total", 0d), ("$missing", 0L), ("$unavailable", 0L));
        foreach (var axis in new[] { "origin", "destination" })
            for (int ordinal = 0; ordinal < statistics.RowMargins.Length; ordinal++)
            {
                if ((ordinal & 255) == 0) token.ThrowIfCancellationRequested();
                var margin = axis == "origin" ? statistics.RowMargins[ordinal] : statistics.Column(ordinal);
                insert.Parameters["$axis"].Value = axis; insert.Parameters["$ordinal"].Value = ordinal;
                insert.Parameters["$total"].Value = margin.Total; insert.Parameters["$missing"].Value = margin.Missing;
                insert.Parameters["$unavailable"].Value = margin.Unavailable;
                insert.ExecuteNonQuery();
            }
    }

    // ---------------------------------------------------------------- complete and margins

    internal static Task<MatrixStoreRun> CompleteAsync(string path, string runId, JsonElement? report = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            using var c = Open(path, true);
            using var t = c.BeginTransaction();
            // Checks, statistics, margins and the state change share one transaction, so a failure
            // leaves the run staging with nothing kept from this call.
            var run = Staging(c, t, runId);
            // Creates the margin table if this database lacks it.
            EnsureMarginTable(c, t);
            // Expected totals are gathered before any statistics, so a contradictory report fails
            // early.
            var expected = ExpectedTotals(c, t, run, report);
            foreach (var layer in run.Layers)
            {
                var statistics = Statistics(c, t, run.Run, layer, true, token);
                // Relative tolerance of 1e-8 with a floor of 1: an expected total of 1000 allows a
                // difference of 1e-5, and 0.5 allows 1e-8.
                if (expected.TryGetValue(layer.Id, out double total) && Math.Abs(statistics.Total - total) > 1e-8 * Math.Max(1, Math.Abs(total)))
                    throw new InvalidDataException($"Matrix layer {layer.Id} does not conserve its expected total.");
                WriteMargins(c, t, runId, layer.Id, statistics, token);
                using var update = Command(c, t, "UPDATE ms_matrix_layers SET total=$total,stored_cells=$stored,minimum=$minimum,maximum=$maximum," +
                    "missing_cells=$missing,unavailable_cells=$unavailable WHERE run_id=$run AND layer_id=$layer",
                    ("$total", statistics.Total), ("$stored", statistics.Stored), ("$minimum", statistics.Minimum), ("$maximum", statistics.Maximum),
                    ("$missing", statistics.Missing), ("$unavailable", statistics.Unavailable), ("$run", runId), ("$layer", layer.Id));
                update.ExecuteNonQuery();
            }
            // A null or undefined report stores NULL; any other JSON value is stored as its raw
            // text.
            using (var publish = Command(c, t, "UPDATE ms_matrix_runs SET state='published',report_json=$report WHERE run_id=$run",
                ("$report", report is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } r ? r.GetRawText() : null), ("$run", runId)))
                publish.ExecuteNonQuery();
            // Read back inside the transaction, so the returned run carries the statistics just
            // written.
            var published = ReadRun(c, t, runId)!.Run;
            token.ThrowIfCancellationRequested();
            t.Commit();
            return published;
        }, token);
    }

    /// <summary>
    /// Expected totals from the layer definitions and the report: "layers" [{id, expectedTotal}],
    /// or a "matrix_totals"/"totals" map (a number or {total} a layer) that must name every layer.
    /// </summary>
    private static Dictionary<string, double> ExpectedTotals(SqliteConnection c, SqliteTransaction t, RunInfo run, JsonElement? report)
    {
        // Starts from the numeric expected_total values of the layer definitions.
        var expected = new Dictionary<string, double>(StringComparer.Ordinal);
        using (var command = Command(c, t, "SELECT layer_id,expected_total FROM ms_matrix_layers WHERE run_id=$run AND expected_total IS NOT NULL", ("$run", run.Run.RunId)))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) expected[reader.GetString(0)] = reader.GetDouble(1);
        // A report that is absent or not an object adds nothing.
        if (report is not { ValueKind: JsonValueKind.Object } value) return expected;
        var known = run.Layers.Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        // Adds one claimed total. An unknown layer is refused, and so is a claim that differs from
        // an earlier one by more than CompleteAsync's tolerance; otherwise the new claim replaces
        // the old.
        void Claim(string layer, double total)
        {
            if (!known.Contains(layer)) throw new InvalidDataException("The report names an unknown matrix layer.");
            if (expected.TryGetValue(layer, out double prior) && Math.Abs(prior - total) > 1e-8 * Math.Max(1, Math.Abs(total)))
                throw new InvalidDataException("The report contradicts a layer's expected total.");
            expected[layer] = total;
        }
        // Property names here match exactly, unlike TryGet; layer entries without a numeric total
        // are skipped.
        if (value.TryGetProperty("layers", out var layers) && layers.ValueKind == JsonValueKind.Array)
            foreach (var layer in layers.EnumerateArray())
                if (Text(layer, "id", "layerId") is { } id && TryGet(layer, out var total, "expectedTotal", "total") && total.ValueKind == JsonValueKind.Number)
                    Claim(id, total.GetDouble());
        // Each totals map that is present must be an object, must give every layer a number or
        // {total: number}, and must name no other layer; {"a":10,"b":{"total":4}} fits layers a
        // and b.
        foreach (var name in new[] { "matrix_totals", "totals", "peakSpecific" })
        {
            if (!value.TryGetProperty(name, out var totals)) continue;
            if (totals.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Report totals must be an object.");
            var named = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in totals.EnumerateObject())
            {
                var number = item.Value.ValueKind == JsonValueKind.Object && item.Value.TryGetProperty("total", out var inner) ? inner : item.Value;
                if (number.ValueKind != JsonValueKind.Number) throw new InvalidDataException("Report totals must be numbers.");
                Claim(item.Name, number.GetDouble());
                named.Add(item.Name);
            }
            // Because the known ids must equal the named set, a partial map fails even when the
            // totals it gives are right.
            if (!known.SetEquals(named)) throw new InvalidDataException("Report totals must cover every matrix layer.");
        }
        return expected;
    }

    /// <summary>
    /// Rebuilds the cached margins of a published run from its rows without requiring sealed
    /// origins, and returns the number of margin rows written; 3 layers of 10 zones give 60.
    /// </summary>
    internal static Task<int> PrepareMarginsAsync(string path, string runId, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            using var c = Open(path, true);
            using var t = c.BeginTransaction();
            var run = Published(c, t, runId);
            EnsureMarginTable(c, t);
            // Old margins are deleted first, so a rebuild leaves only fresh rows.
            using (var delete = Command(c, t, "DELETE FROM ms_matrix_margins WHERE run_id=$run", ("$run", runId))) delete.ExecuteNonQuery();
            foreach (var layer in run.Layers) WriteMargins(c, t, runId, layer.Id, Statistics(c, t, run.Run, layer, false, token), token);
            token.ThrowIfCancellationRequested();
            t.Commit();
            return run.Layers.Count * run.Run.ZoneCount * 2;
        }, token);
    }

    // ---------------------------------------------------------------- windows and pairs

    private static (string Id, string Label)[] Axes(SqliteConnection c, SqliteTransaction? t, MatrixStoreRun run)
    {
        // Reads zone ids and labels in ordinal order; the ordinals must run 0, 1, 2 and so on
        // without gaps and cover ZoneCount exactly.
        var axes = new (string, string)[run.ZoneCount];
        using var command = Command(c, t, "SELECT ordinal,zone_id,label FROM ms_matrix_axes WHERE run_id=$run ORDER BY ordinal", ("$run", run.RunId));
        using var reader = command.ExecuteReader();
        int count = 0;
        while (reader.Read())
        {
            int ordinal = reader.GetInt32(0);
            if (ordinal != count || ordinal >= axes.Length) throw new InvalidDataException("Matrix axes are not contiguous.");
            axes[count++] = (reader.GetString(1), reader.GetString(2));
        }
        if (count != axes.Length) throw new InvalidDataException("Matrix axes are incomplete.");
        return axes;
    }

    /// <summary>
    /// A blank search matches everything; otherwise the trimmed text must occur in the id or the
    /// label, ignoring case.
    /// </summary>
    private static bool Matches((string Id, string Label) zone, string? search) => string.IsNullOrWhiteSpace(search) ||
        zone.Id.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) || zone.Label.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase);

    private static LayerInfo Layer(RunInfo run, string layerId) =>
        run.Layers.FirstOrDefault(l => l.Id == layerId) ?? throw new InvalidDataException("Unknown matrix layer.");

    internal static Task<MatrixStoreWindow> WindowAsync(string path, string runId, string layerId, int rowStart, int rowCount, int colStart, int colCount,
        string? search = null, CancellationToken token = default)
    {
        // Arguments are checked before the task starts, so a bad range throws from this call.
        if (rowStart < 0 || colStart < 0 || rowCount < 0 || colCount < 0 || rowCount > MaximumWindowAxis || colCount > MaximumWindowAxis)
            throw new ArgumentOutOfRangeException(nameof(rowCount), "Matrix windows hold at most 128 rows and columns.");
        return Task.Run(() =>
        {
            using var c = Open(path, false);
            using var t = c.BeginTransaction();
            var info = Published(c, t, runId);
            var run = info.Run;
            var layer = Layer(info, layerId);
            // Layer totals and counts come from the published statistics, found by the layer's
            // ordinal.
            var stats = run.Layers[layer.Ordinal];
            var axes = Axes(c, t, run);
            // The search filters both axes the same way, and rowStart and colStart index this
            // filtered list, not zone ordinals: with matches at zones 2, 5 and 7, rowStart 1 and
            // rowCount 2 give rows 5 and 7.
            var filtered = Enumerable.Range(0, axes.Length).Where(i => Matches(axes[i], search)).ToArray();
            int[] rows = filtered.Skip(rowStart).Take(rowCount).ToArray(), columns = filtered.Skip(colStart).Take(colCount).ToArray();
            var rowMargins = new Dictionary<int, MatrixStoreMargin>(); var columnMargins = new Dictionary<int, MatrixStoreMargin>();
            if (TableExists(c, t, "ms_matrix_margins"))
            {
                using var command = Command(c, t, "SELECT axis,ordinal,total,missing,unavailable FROM ms_matrix_margins WHERE run_id=$run AND layer_id=$layer",
                    ("$run", runId), ("$layer", layerId));
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    (reader.GetString(0) == "origin" ? rowMargins : columnMargins)[reader.GetInt32(1)] =
                        new MatrixStoreMargin(reader.GetInt32(1), reader.GetDouble(2), reader.GetInt64(3), reader.GetInt64(4));
            }
            // If the cache lacks any needed margin, the whole layer's statistics are recomputed
            // for this call and are not stored.
            if (!rows.All(rowMargins.ContainsKey) || !columns.All(columnMargins.ContainsKey))
            {
                var statistics = Statistics(c, t, run, layer, false, token);
                foreach (int row in rows) rowMargins[row] = statistics.RowMargins[row];
                foreach (int column in columns) columnMargins[column] = statistics.Column(column);
            }
            var cells = new List<MatrixStoreCell>(rows.Length * columns.Length);
            // Only the rows in view are decoded.
            var loaded = Rows(c, t, run, layerId, token, rows.ToHashSet()).ToDictionary(r => r.Origin, r => r.Row);
            foreach (int row in rows)
                foreach (int column in columns)
                {
                    var raw = loaded.GetValueOrDefault(row);
                    var cell = raw is null ? new MatrixRowCodec.RowCell(null, MatrixRowCodec.Unset) : MatrixRowCodec.ReadCell(raw, column);
                    // Unwritten cells take the layer's implicit status: value 0 for zero layers,
                    // no value for missing layers.
                    cells.Add(cell.Status == MatrixRowCodec.Unset
                        ? new MatrixStoreCell(row, column, layer.ImplicitStatus == "zero" ? 0 : null, layer.ImplicitStatus)
                        : new MatrixStoreCell(row, column, cell.Value, cell.Status));
                }
            MatrixStoreAxis Axis(int i) => new(i, axes[i].Id, axes[i].Label);
            // filtered.Length is the number of zones matching the search, for paging.
            return new MatrixStoreWindow(runId, layerId, run.ZoneCount, rowStart, colStart, rows.Select(Axis).ToArray(), columns.Select(Axis).ToArray(),
                cells, rows.Select(r => rowMargins[r]).ToArray(), columns.Select(col => columnMargins[col]).ToArray(), stats.Total, layer.ImplicitStatus,
                stats.Minimum, stats.Maximum, filtered.Length, stats.MissingCells, stats.UnavailableCells);
        }, token);
    }

    /// <summary>Stored pairs only; compact runs page in origin order, legacy cell runs may also sort by destination or value.</summary>
    internal static Task<MatrixStorePairPage> PairsAsync(string path, string runId, string layerId, int start, int length, string? search,
        string sort, bool descending, CancellationToken token = default)
    {
        // Checked before the task starts, so a bad range throws from this call.
        if (start < 0 || length < 0 || length > MaximumPairPage) throw new ArgumentOutOfRangeException(nameof(length), "Pair pages hold at most 1000 rows.");
        return Task.Run(() =>
        {
            using var c = Open(path, false);
            using var t = c.BeginTransaction();
            var info = Published(c, t, runId);
            var run = info.Run;
            Layer(info, layerId);
            // Compact runs accept only origin order; legacy runs may also sort by destination or
            // by value.
            if (sort != "origin" && (run.StorageVersion != 1 || sort is not ("destination" or "value")))
                throw new ArgumentException("Compact matrix runs page pairs in origin order only.");
            var axes = Axes(c, t, run);
            var all = new List<MatrixStorePair>();
            long total = 0;
            // Every stored cell of the layer is visited and collected before paging, whatever
            // start and length are.
            foreach (var (origin, row, _) in Rows(c, t, run, layerId, token))
            {
                if (row is null) continue;
                for (int destination = 0; destination < axes.Length; destination++)
                {
                    var cell = MatrixRowCodec.ReadCell(row, destination);
                    if (cell.Status == MatrixRowCodec.Unset) continue;
                    // total counts stored cells before the search filter, and the page reports it
                    // beside the filtered count.
                    total++;
                    // A pair matches when its origin zone or its destination zone matches.
                    if (!Matches(axes[origin], search) && !Matches(axes[destination], search)) continue;
                    // The pair key is origin-destination in invariant digits, such as "3-12".
                    all.Add(new MatrixStorePair(origin.ToString(CultureInfo.InvariantCulture) + "-" + destination.ToString(CultureInfo.InvariantCulture),
                        origin, destination, axes[origin].Id, axes[destination].Id, axes[origin].Label, axes[destination].Label, cell.Value, cell.Status));
                }
            }
            // Origin order is the scan order itself. By value, cells without a number sort as
            // negative infinity and so come first in ascending order.
            IEnumerable<MatrixStorePair> ordered = sort switch
            {
                "destination" => all.OrderBy(p => p.Destination).ThenBy(p => p.Origin),
                "value" => all.OrderBy(p => p.Value ?? double.NegativeInfinity).ThenBy(p => p.Origin).ThenBy(p => p.Destination),
                _ => all
            };
            // Descending reverses the whole sorted sequence, tie-breaks included.
            if (descending) ordered = ordered.Reverse();
            return new MatrixStorePairPage(total, all.Count, start, ordered.Skip(start).Take(length).ToArray());
        }, token);
    }

    // ---------------------------------------------------------------- native demand rows

    /// <summary>
    /// Packs one origin of a native demand computation into one raw sealed row a layer. The row's
    /// records cover the purpose's layers PurposeIndex × layerCount onwards, each closed by exactly
    /// one Complete record at destination -1 after its cells.
    /// </summary>
    internal static NativeDemandOrigin[] PackNativeDemandOrigin(DemandRow_GPT row, int zoneCount, int layerCount, IReadOnlyList<string> layerIds,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // checked makes an overflowing PurposeIndex × layerCount throw; PurposeIndex 2 with
        // layerCount 3 covers layerIds 6, 7 and 8.
        int first = checked(row.PurposeIndex * layerCount);
        // Refuses an empty record list, a purpose range outside layerIds, or an origin outside the
        // axis.
        if (row.Records is not { Count: > 0 } || layerCount <= 0 || first < 0 || first + layerCount > layerIds.Count || (uint)row.Origin >= (uint)zoneCount)
            throw new InvalidDataException("A native demand row must cover its purpose's layers.");
        var rows = new byte[layerCount][];
        var complete = new bool[layerCount];
        foreach (var record in row.Records)
        {
            int layer = record.LayerIndex - first;
            // Records must belong to the row's origin and must arrive before their layer's
            // completion.
            if ((uint)layer >= (uint)layerCount || record.Origin != row.Origin || complete[layer])
                throw new InvalidDataException("A native demand record lies outside its open origin row.");
            if (record.State == DemandCellState_GPT.Complete)
            {
                if (record.Destination != -1) throw new InvalidDataException("Only destination -1 completes a native origin.");
                complete[layer] = true;
                continue;
            }
            // Cell records need a destination on the axis and a finite value; the completion case
            // above bypasses these checks.
            if ((uint)record.Destination >= (uint)zoneCount || !double.IsFinite(record.Value))
                throw new InvalidDataException("A native demand cell is out of range or not finite.");
            // A layer's buffer is created on its first cell.
            var target = rows[layer] ??= MatrixRowCodec.Create(zoneCount);
            if (MatrixRowCodec.Status(target, record.Destination) != 0) throw new InvalidDataException("A native demand cell repeats.");
            switch (record.State)
            {
                // A Value record of 0 stores a value cell of zero, which later makes
                // MatrixRowEnvelope.Encode keep that row raw.
                case DemandCellState_GPT.Value: MatrixRowCodec.SetCell(target, record.Destination, record.Value); break;
                // A Zero state with a nonzero value falls through to the default case and is
                // refused, as is any state not listed here.
                case DemandCellState_GPT.Zero when record.Value == 0: MatrixRowCodec.SetCell(target, record.Destination, null, "zero"); break;
                case DemandCellState_GPT.Unavailable: MatrixRowCodec.SetCell(target, record.Destination, null, "unavailable"); break;
                default: throw new InvalidDataException("Invalid native demand cell state.");
            }
        }
        // Every layer in the range needs its completion record, even a layer without cells.
        if (complete.Any(done => !done)) throw new InvalidDataException("Every layer of a native origin must be completed.");
        // A layer with no cells gets an empty raw row; packing happens later, in
        // AppendNativeOriginsAsync.
        return Enumerable.Range(0, layerCount).Select(layer =>
            new NativeDemandOrigin(layerIds[first + layer], row.Origin, rows[layer] ?? MatrixRowCodec.Create(zoneCount))).ToArray();
    }

    // ---------------------------------------------------------------- memory plan

    internal static MatrixStoreMemoryPlan Plan(string path, int zoneCount, int layerCount) => AdaptiveMemoryPlan(path, zoneCount, layerCount, null);

    /// <summary>
    /// Blocks of origins that fit a quarter of the available memory (24 bytes a cell while
    /// building), a writer cache of an eighth, and the disk the raw rows would take.
    /// </summary>
    internal static MatrixStoreMemoryPlan AdaptiveMemoryPlan(string path, int zoneCount, int layerCount, long? availableMemoryBytes = null)
    {
        // Without a given figure, the GC's total available memory is used.
        long available = availableMemoryBytes ?? GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // Zero or negative counts are treated as 1, so the divisions below never divide by zero.
        long zones = Math.Max(1, zoneCount), layers = Math.Max(1, layerCount);
        long working = Math.Max(1024, available / 4);
        // Origins per block are a quarter of memory divided by 24 bytes a cell across one origin
        // of every layer, kept between 1 and the zone count. For example 8 GiB gives 2 147 483 648
        // bytes; 5000 zones and 4 layers need 480 000 bytes an origin, giving 4473 origins.
        long blocks = Math.Clamp(working / (zones * layers * 24), 1, zones);
        // Raw row size summed over every layer and origin, without packing.
        long disk = zones * layers * (MatrixRowCodec.HeaderBytes + MatrixRowCodec.CellBytes * zones);
        long freeDisk;
        // Free space on the drive root of the path, or -1 when it cannot be read.
        try { freeDisk = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)) ?? "/").AvailableFreeSpace; }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException) { freeDisk = -1; }
        long cache = Math.Max(1024, available / 8);
        // Records per block are capped at MaximumAppendRecords; in the example above 4473 × 5000 ×
        // 4 exceeds the cap, giving 50 000. The last figure is the working and cache budgets
        // combined.
        return new MatrixStoreMemoryPlan(available, working, (int)blocks, (int)Math.Min(MaximumAppendRecords, blocks * zones * layers),
            disk, freeDisk, cache, working + cache);
    }
}

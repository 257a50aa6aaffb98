/*
 * Persists the origin-destination result rows of an assignment run in two forms. The first is a
 * Brotli-compressed binary archive, written by WriteTo and read back and checked by ReadFrom. The
 * second is a pair of SQLite tables, filled by Write inside the caller's transaction; Exists
 * reports whether the catalog table is present. Both writers look up zone names in a zones table
 * when one exists, and those names take precedence over the names carried on each row. Infinite or
 * NaN indicators are rejected, and a missing indicator is stored as NaN in the archive or as SQL
 * NULL in the tables.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.IO.Compression;

namespace BrasaRix.Desktop;

internal static class AssignmentOdStore
{
    /// <summary>
    /// The order must match the values array built in Write, because the i-th value is bound to the
    /// parameter named after the i-th column. Each name also becomes a $parameter, and every name
    /// except origin gets its own index.
    /// </summary>
    internal static readonly string[] Columns = ["origin", "destination", "origin_name", "destination_name", "demand",
        "served", "unserved", "status", "minimum_seconds", "mean_seconds", "free_flow_seconds", "minimum_distance_km",
        "mean_distance_km", "minimum_cost", "mean_cost", "delay_seconds", "congestion_ratio",
        "delay_vehicle_hours_per_hour", "path_count", "largest_path_share", "reference_cost", "cost_increase"];

    /// <summary>
    /// Holds the rows and the scope text that ReadFrom recovers; the run id is checked during
    /// reading but not returned.
    /// </summary>
    internal sealed record Archive(AssignmentOdRow[] Rows, string Scope);

    /// <summary>
    /// Fixed leading int written first by WriteTo; ReadFrom rejects any stream that does not start
    /// with it.
    /// </summary>
    private const int Signature = unchecked((int)0x31444F4D);

    internal static bool Exists(SqliteConnection db, SqliteTransaction? tx = null)
    {
        // The optional transaction lets this check run on a connection that already has a
        // transaction open.
        using var command = db.CreateCommand(); command.Transaction = tx;
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE name='ms_assignment_od_catalog'";
        // ExecuteScalar yields null when no row matches, so a non-null result means the catalog
        // table exists.
        return command.ExecuteScalar() is not null;
    }

    internal static void WriteTo(Stream output, SqliteConnection db, string runId, IReadOnlyList<AssignmentOdRow> rows, string scope)
    {
        // Zone names keyed by element id as text; a row whose id matches a named zone is written
        // with that name instead of its own.
        Dictionary<string, string> names = new(StringComparer.Ordinal);
        using (var command = db.CreateCommand()) { command.CommandText = "SELECT 1 FROM sqlite_master WHERE name='zones'";
            if (command.ExecuteScalar() is not null) { command.CommandText = "SELECT CAST(element_id AS TEXT),name FROM zones";
            // Zones with a NULL name are skipped, so their rows keep the names they carry, and a
            // later duplicate id overwrites an earlier one.
            using var reader = command.ExecuteReader(); while (reader.Read()) if (!reader.IsDBNull(1)) names[reader.GetString(0)] = reader.GetString(1); } }
        // leaveOpen is true, so the caller's stream stays open. Disposal runs in reverse order
        // (writer, then buffer, then compressor), which flushes buffered bytes before the
        // compressed stream is finished.
        using var brotli = new BrotliStream(output, CompressionLevel.Fastest, true);
        using var buffered = new BufferedStream(brotli, 64 * 1024);
        using var writer = new BinaryWriter(buffered);
        // A null indicator is written as NaN, while a real NaN or infinity throws. NaN in the
        // archive therefore always means null, which ReadFrom relies on.
        void Number(double? value) { if (value is { } x && !double.IsFinite(x)) throw new InvalidDataException("Invalid OD indicator."); writer.Write(value ?? double.NaN); }
        // Header layout: signature, run id, scope, row count; the strings carry BinaryWriter's
        // length prefix.
        writer.Write(Signature); writer.Write(runId); writer.Write(scope); writer.Write(rows.Count);
        foreach (var h in rows) { writer.Write(h.Origin); writer.Write(h.Destination);
            writer.Write(names.GetValueOrDefault(h.Origin, h.OriginName)); writer.Write(names.GetValueOrDefault(h.Destination, h.DestinationName)); writer.Write(h.Status);
            // A null path count is stored as -1. Exactly these twelve doubles follow in this fixed
            // order, which ReadFrom mirrors one for one; delay, congestion and cost-increase
            // values are not written to the archive.
            writer.Write(h.PathCount ?? -1); Number(h.Demand); Number(h.Served); Number(h.Unserved); Number(h.MinimumSeconds); Number(h.MeanSeconds);
            Number(h.FreeFlowSeconds); Number(h.MinimumDistanceKm); Number(h.MeanDistanceKm); Number(h.MinimumCost); Number(h.MeanCost);
            Number(h.LargestPathShare); Number(h.ReferenceCost); }
    }

    internal static Archive ReadFrom(Stream input, string runId)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        // leaveOpen is true, so the caller still owns the input stream.
        using var brotli = new BrotliStream(input, CompressionMode.Decompress, true); using var buffered = new BufferedStream(brotli, 64 * 1024);
        using var reader = new BinaryReader(buffered);
        // Interns strings, so repeated ids, names and status values share one instance across all
        // rows. The first occurrence of each value is stored, and every later equal string returns
        // that stored instance.
        string Text() {
            var id = reader.ReadString(); if (names.TryGetValue(id, out var name)) return name;
            names.Add(id, id);
            return id;
        }
        double? Number() {
            var value = reader.ReadDouble();
            // NaN decodes to null. Infinity can never come from WriteTo, so it is treated as
            // corrupt data.
            return double.IsNaN(value) ? null : double.IsFinite(value) ? value : throw new InvalidDataException("Invalid OD indicator.");
        }
        // Ties the archive to the run that wrote it; a mismatch throws before any rows are read.
        if (reader.ReadInt32() != Signature || reader.ReadString() != runId) throw new InvalidDataException("OD archive ownership mismatch.");
        var scope = reader.ReadString(); var count = reader.ReadInt32();
        // Bounds the array allocation, so a corrupt count cannot request a negative or enormous
        // array.
        if (count is < 0 or > 10_000_000) throw new InvalidDataException("Invalid OD archive row count.");
        AssignmentOdRow[] rows = new AssignmentOdRow[count];
        for (var i = 0; i < count; i++) {
            var origin = Text();
            var destination = Text();
            var originName = Text();
            var destinationName = Text();
            var status = Text();
            // Field order here must stay identical to the write order in WriteTo.
            int paths = reader.ReadInt32();
            // WriteTo accepts a null demand, but reading it back fails here, so only rows with a
            // demand round-trip.
            var demand = Number() ?? throw new InvalidDataException("Missing OD demand."); var served = Number();
            var unserved = Number(); var minimumSeconds = Number(); var meanSeconds = Number(); var freeFlowSeconds = Number();
            var minimumDistanceKm = Number(); var meanDistanceKm = Number(); var minimumCost = Number(); var meanCost = Number();
            var largestPathShare = Number(); var referenceCost = Number();
            // Any negative path count, such as the -1 that stands for null, becomes null.
            rows[i] = new AssignmentOdRow(origin, destination, originName, destinationName, demand, served, unserved, status,
                minimumSeconds, meanSeconds, freeFlowSeconds, minimumDistanceKm, meanDistanceKm, minimumCost, meanCost,
                paths >= 0 ? paths : null, largestPathShare, referenceCost);
        }
        // A byte remaining after the last declared row means the stream holds more than one
        // archive of this shape, and it is rejected.
        if (buffered.ReadByte() != -1) throw new InvalidDataException("Unexpected trailing OD archive data.");
        return new Archive(rows, scope);
    }

    /// <summary>
    /// Runs entirely inside tx. The tables are created on first use, so later calls only add data.
    /// </summary>
    internal static void Write(SqliteConnection db, SqliteTransaction tx, string runId, IReadOnlyList<AssignmentOdRow> rows, string scope)
    {
        using (var schema = db.CreateCommand()) {
            schema.Transaction = tx;
            // The primary keys make a second Write of the same run fail: the catalog allows one
            // row per run_id, and the OD table one row per origin-destination pair of a run. When
            // SQLite enforces foreign keys, rows are deleted along with their ms_assignment_runs
            // entry.
            schema.CommandText = """
CREATE TABLE IF NOT EXISTS ms_assignment_od_catalog(
  run_id TEXT PRIMARY KEY, row_count INTEGER NOT NULL, scope TEXT NOT NULL,
  FOREIGN KEY(run_id) REFERENCES ms_assignment_runs(run_id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS ms_assignment_od(
  run_id TEXT NOT NULL, origin TEXT NOT NULL, destination TEXT NOT NULL,
  origin_name TEXT NOT NULL, destination_name TEXT NOT NULL,
  demand REAL NOT NULL, served REAL, unserved REAL, status TEXT NOT NULL,
  minimum_seconds REAL, mean_seconds REAL, free_flow_seconds REAL,
  minimum_distance_km REAL, mean_distance_km REAL, minimum_cost REAL, mean_cost REAL,
  delay_seconds REAL, congestion_ratio REAL, delay_vehicle_hours_per_hour REAL,
  path_count INTEGER, largest_path_share REAL, reference_cost REAL, cost_increase REAL,
  PRIMARY KEY(run_id,origin,destination),
  FOREIGN KEY(run_id) REFERENCES ms_assignment_runs(run_id) ON DELETE CASCADE) WITHOUT ROWID;
""";
            schema.ExecuteNonQuery();
        }
        // Same zone-name lookup as in WriteTo, but run inside tx.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var command = db.CreateCommand()) {
            command.Transaction = tx;
            command.CommandText = "SELECT 1 FROM sqlite_master WHERE name='zones'";
            if (command.ExecuteScalar() is not null) {
                command.CommandText = "SELECT CAST(element_id AS TEXT),name FROM zones";
                using var reader = command.ExecuteReader();
                while (reader.Read()) if (!reader.IsDBNull(1)) names[reader.GetString(0)] = reader.GetString(1);
            }
        }
        using var insert = db.CreateCommand(); insert.Transaction = tx;
        // Produces INSERT INTO ms_assignment_od(run_id,origin,...,cost_increase)
        // VALUES($run,$origin,...,$cost_increase).
        insert.CommandText = "INSERT INTO ms_assignment_od(run_id," + string.Join(',', Columns) + ") VALUES($run," +
            string.Join(',', Columns.Select(c => "$" + c)) + ")";
        insert.Parameters.AddWithValue("$run", runId);
        // Placeholder values let the command be prepared once and reused; only the values change
        // for each row.
        foreach (var c in Columns) insert.Parameters.AddWithValue("$" + c, DBNull.Value);
        insert.Prepare();
        foreach (var row in rows) {
            object?[] values = [row.Origin, row.Destination, names.GetValueOrDefault(row.Origin, row.OriginName), names.GetValueOrDefault(row.Destination, row.DestinationName),
                row.Demand, row.Served, row.Unserved, row.Status, row.MinimumSeconds, row.MeanSeconds, row.FreeFlowSeconds,
                row.MinimumDistanceKm, row.MeanDistanceKm, row.MinimumCost, row.MeanCost, row.DelaySeconds, row.CongestionRatio,
                row.DelayVehicleHoursPerHour, row.PathCount, row.LargestPathShare, row.ReferenceCost, row.CostIncrease];
            // Only double values are range-checked, so one non-finite indicator aborts the whole
            // write. A null value is bound as DBNull and stored as NULL.
            for (var i = 0; i < Columns.Length; i++) { if (values[i] is double number && !double.IsFinite(number)) throw new InvalidDataException("Invalid OD indicator."); insert.Parameters["$" + Columns[i]].Value = values[i] ?? DBNull.Value; }
            insert.ExecuteNonQuery();
        }
        // Skip(1) leaves out origin, which already sits right after run_id in the primary key. For
        // example, the served index is (run_id,served,origin,destination), which serves sorting
        // one run by that column.
        foreach (var key in Columns.Skip(1)) {
            using var index = db.CreateCommand(); index.Transaction = tx;
            index.CommandText = $"CREATE INDEX IF NOT EXISTS ms_assignment_od_{key} ON ms_assignment_od(run_id,{key},origin,destination)";
            index.ExecuteNonQuery();
        }
        // The catalog row goes in last, so it records the number of rows passed in together with
        // the scope.
        using var catalog = db.CreateCommand(); catalog.Transaction = tx;
        catalog.CommandText = "INSERT INTO ms_assignment_od_catalog VALUES($run,$count,$scope)";
        catalog.Parameters.AddWithValue("$run", runId);
        catalog.Parameters.AddWithValue("$count", rows.Count);
        catalog.Parameters.AddWithValue("$scope", scope);
        catalog.ExecuteNonQuery();
    }
}

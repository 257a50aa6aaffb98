/*
 * Checks that writing packed origin rows through MatrixStore gives the same stored data as writing
 * per-cell demand, and times both paths on saved data. RunAsync builds a throwaway five-zone,
 * two-layer project and writes identical demand into two runs, one per path. It then compares the
 * decoded payloads and the published statistics of the two runs, and confirms that malformed,
 * duplicate, cancelled, stale-identity and oversized blocks leave no rows in their run.
 * BenchmarkAsync replays rows from an existing project through both paths and records timings.
 * ReadIdentity and SetIdentity edit the project_state singleton directly, while CountRows and
 * EqualRows inspect the database read-only.
 */
using System.Data;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Text.Json;
using BaseModelNumerics_GPT;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class MatrixNativeOriginTests
{
    /// <summary>
    /// Each call gets its own GUID-named project folder under parent, so repeated runs never share
    /// a store; the first failed assertion throws and no result file is written.
    /// </summary>
    internal static async Task RunAsync(string parent)
    {
        var path = Path.Combine(parent, "native-origins-" + Guid.NewGuid().ToString("N"));
        // Zone ids run z0 to z4, and zones.Length (5) serves both as the packing zone count and as
        // the first out-of-range origin below.
        var zones = Enumerable.Range(0, 5).Select(static i => new IdentityRecord<string>("z" + i.ToString())).ToArray();
        var project = await BrasaRixProjectStore.CreateAsync(path, "native-origins", "Native origin tests",
            Json(new ZonesOnlyModel<IdentityRecord<string>[]>(zones)));
        var layers = new[] { new IdentityRecord<string>("a"), new IdentityRecord<string>("b") };
        var checks = 0;
        // Counts only passing assertions; that total is what the result file reports.
        void Check(bool success, string message)
        {
            if (!success) throw new InvalidOperationException(message);
            ++checks;
        }
        // Passes only when the action throws one of the listed types; any other exception
        // propagates unchanged, and normal completion is turned into a failure.
        async Task ExpectRejected(Func<Task> action)
        {
            try { await action(); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
                InvalidDataException or SqliteException or OperationCanceledException) { ++checks; return; }
            throw new InvalidOperationException("Invalid origin block was accepted.");
        }
        // Two runs with identical zones and layers: legacy receives expanded cells, optimized
        // receives packed origin rows.
        var legacy = await MatrixStore.BeginAsync(path, project.Revision, Json(zones), Json(layers));
        var optimized = await MatrixStore.BeginAsync(path, project.Revision, Json(zones), Json(layers));
        var legacyRows = new List<NativeDemandCell>();
        var rows = new List<NativeDemandOrigin>();
        for (var origin = 0; origin < zones.Length; ++origin)
        {
            var records = new List<DemandRecord_GPT>();
            // For each origin and layer five records are built: destination 0 holds 1/(origin+3)
            // (origin 2 gives 0.2), destination 1 a negative zero in Zero state, destination 2
            // Unavailable, destination 3 the smallest positive double, and destination -1 the
            // Complete marker; destination 4 stays unset.
            for (var layer = 0; layer < layers.Length; ++layer)
                foreach (var (destination, value, state) in new[] {
                    (0, 1d / (origin + 3), DemandCellState_GPT.Value), (1, -0d, DemandCellState_GPT.Zero),
                    (2, 0d, DemandCellState_GPT.Unavailable), (3, double.Epsilon, DemandCellState_GPT.Value),
                    (-1, 0d, DemandCellState_GPT.Complete) })
                {
                    records.Add(new DemandRecord_GPT(layer, origin, destination, value, state));
                    // The cell form mirrors the record state, and it carries a value only for
                    // Value and Zero cells, with null otherwise.
                    var status = state switch { DemandCellState_GPT.Value => "value",
                        DemandCellState_GPT.Zero => "zero", DemandCellState_GPT.Unavailable => "unavailable", _ => "complete" };
                    legacyRows.Add(new NativeDemandCell(layers[layer].id, origin, destination,
                        state is DemandCellState_GPT.Value or DemandCellState_GPT.Zero ? value : null, status));
                }
            // The layer names passed here must follow the order of the layers array, because
            // records refer to layers by index.
            rows.AddRange(MatrixStore.PackNativeDemandOrigin(new DemandRow_GPT(0, origin, records),
                zones.Length, layers.Length, ["a", "b"]));
        }
        await MatrixStore.AppendNativeDemandAsync(path, legacy, legacyRows);
        await MatrixStore.AppendNativeOriginsAsync(path, optimized, rows);
        // EqualRows returns -1 on any mismatch, so a count equal to rows.Count means every packed
        // row has a matching legacy row.
        Check(await EqualRows(path, legacy, optimized) == rows.Count, "Complete origin payloads differ from legacy cells.");
        var legacyRun = await MatrixStore.CompleteAsync(path, legacy);
        var optimizedRun = await MatrixStore.CompleteAsync(path, optimized);
        // Statistics are compared as JSON trees, so the two published layer summaries must match
        // structurally.
        Check(JsonElement.DeepEquals(Json(legacyRun.Layers), Json(optimizedRun.Layers)), "Published matrix statistics differ.");
        // Rows already appended to a completed run must not be accepted a second time.
        await ExpectRejected(() => MatrixStore.AppendNativeOriginsAsync(path, optimized, rows));
        // All negative cases below share this staging run, and each case has to leave it empty.
        var staging = await MatrixStore.BeginAsync(path, project.Revision, Json(zones), Json(layers));
        var foreignPayload = rows[1];
        // The payload copy has its first byte overwritten with zero, so it no longer matches what
        // was packed.
        var foreignPayloadBytes = foreignPayload.Payload.ToArray(); foreignPayloadBytes[0] = 0;
        // In each bad block a valid row comes first, so rejection must also roll back that row: a
        // foreign layer id, an origin one past the last zone, an altered payload, a duplicate
        // within the block, and a lone payload of 4194305 bytes, one byte over 4194304.
        foreach (var block in new[] {
            new[] { rows[0], rows[1] with { LayerId = "foreign" } },
            new[] { rows[0], rows[1] with { Origin = zones.Length } },
            new[] { rows[0], rows[1] with { Payload = foreignPayloadBytes } },
            new[] { rows[0], rows[0] },
            [rows[0] with { Payload = new byte[4194305] }] })
        {
            await ExpectRejected(() => MatrixStore.AppendNativeOriginsAsync(path, staging, block));
            Check(await CountRows(path, staging) == 0, "Rejected batch retained a prefix.");
        }
        using (var cancellation = new CancellationTokenSource())
        {
            // The token is already cancelled before the call, so nothing may be written.
            cancellation.Cancel();
            await ExpectRejected(() => MatrixStore.AppendNativeOriginsAsync(path, staging, rows, cancellation.Token));
            Check(await CountRows(path, staging) == 0, "Cancelled batch changed the store.");
        }
        using (var cancellation = new CancellationTokenSource())
        {
            var reachedInsertedPrefix = false;
            // The wrapper cancels while the second row is being enumerated on the second pass,
            // after the first row has been handed over, so cancellation lands inside a partly
            // written block.
            var cancelAfterFirstInsert = new CancelAfterFirstInsert([rows[0], rows[1]], () =>
            {
                reachedInsertedPrefix = true;
                cancellation.Cancel();
            });
            await ExpectRejected(() => MatrixStore.AppendNativeOriginsAsync(path, staging, cancelAfterFirstInsert, cancellation.Token));
            // This flag proves the second enumeration happened; otherwise the zero count below
            // would prove nothing about rollback.
            Check(reachedInsertedPrefix, "Cancellation did not reach the transaction's inserted prefix.");
            Check(await CountRows(path, staging) == 0, "Mid-block cancellation retained an inserted prefix.");
        }
        // The real identity is saved so it can be restored after each forged case.
        var identity = ReadIdentity(path);
        // One forge raises the revision by one, the other keeps the revision but changes the id.
        foreach (var forged in new[] {
            (Revision: identity.Revision + 1, Id: identity.Id),
            (Revision: identity.Revision, Id: identity.Id + "-foreign") })
        {
            // The run is begun before the identity is changed, so it refers to the real source
            // identity.
            var stale = await MatrixStore.BeginAsync(path, project.Revision, Json(zones), Json(layers));
            // Any failure is held until the identity has been restored and the stale run aborted,
            // then rethrown with its original stack trace.
            Exception? captured = null;
            try
            {
                SetIdentity(path, forged.Id, forged.Revision);
                await ExpectRejected(() => MatrixStore.AppendNativeOriginsAsync(path, stale, rows[..1]));
                Check(await CountRows(path, stale) == 0, "Stale source identity/revision retained a row.");
            }
            catch (Exception ex) { captured = ex; }
            SetIdentity(path, identity.Id, identity.Revision);
            await MatrixStore.AbortAsync(path, stale);
            if (captured is not null) ExceptionDispatchInfo.Capture(captured).Throw();
        }

        // One committed row, followed by a block whose second row duplicates it: the count must
        // stay 1, which shows rows[1] was rolled back and the existing row was left alone.
        await MatrixStore.AppendNativeOriginsAsync(path, staging, [rows[0]]);
        await ExpectRejected(() => MatrixStore.AppendNativeOriginsAsync(path, staging, [rows[1], rows[0]]));
        Check(await CountRows(path, staging) == 1, "Duplicate append changed an existing row or retained a prefix.");
        // This run holds one cell for layer a, origin 0, with no completion marker; a packed row
        // for the same origin must not replace that partial data.
        var incomplete = await MatrixStore.BeginAsync(path, project.Revision, Json(zones), Json(layers));
        await MatrixStore.AppendNativeDemandAsync(path, incomplete,
            [new NativeDemandCell("a", 0, 0, 2, "value")]);
        await ExpectRejected(() => MatrixStore.AppendNativeOriginsAsync(path, incomplete, rows[..1]));
        Check(await CountRows(path, incomplete) == 1, "Complete-row append replaced partial existing data.");
        // PackNativeDemandOrigin must reject each of these: an empty list, a value with no
        // completion marker, a record for origin 1 in a row for origin 0, a Complete marker at
        // destination 0, a completion before a value, and a NaN value. The synchronous call is
        // wrapped in a completed task to fit ExpectRejected.
        foreach (var records in new DemandRecord_GPT[][] { [], [new(0, 0, 0, 1, DemandCellState_GPT.Value)],
            [new(0, 1, -1, 0, DemandCellState_GPT.Complete)], [new(0, 0, 0, 0, DemandCellState_GPT.Complete)],
            [new(0, 0, -1, 0, DemandCellState_GPT.Complete), new(0, 0, 0, 1, DemandCellState_GPT.Value)],
            [new(0, 0, 0, double.NaN, DemandCellState_GPT.Value)] })
            await ExpectRejected(() => { MatrixStore.PackNativeDemandOrigin(new DemandRow_GPT(0, 0, records), 5, 2, ["a", "b"]); return Task.CompletedTask; });
        // Aborting must also remove the row committed earlier to staging and the partial cell in
        // incomplete.
        await MatrixStore.AbortAsync(path, staging);
        await MatrixStore.AbortAsync(path, incomplete);
        Check(await CountRows(path, staging) == 0 && await CountRows(path, incomplete) == 0,
            "Abort retained unpublished rows from previously acknowledged blocks.");
        // Exactly the two completed runs must remain in the catalog; aborted runs must not appear.
        var catalog = await MatrixStore.CatalogAsync(path);
        Check(catalog.Runs.Count == 2 && catalog.Runs.Any(run => run.RunId == legacy) &&
              catalog.Runs.Any(run => run.RunId == optimized), "Abort changed previously published runs.");
        Check(await EqualRows(path, legacy, optimized) == rows.Count, "Failure/abort changed previously published payloads.");
        Check(JsonElement.DeepEquals(Json(legacyRun.Layers), Json(catalog.Runs.Single(run => run.RunId == legacy).Layers)) &&
              JsonElement.DeepEquals(Json(optimizedRun.Layers), Json(catalog.Runs.Single(run => run.RunId == optimized).Layers)),
            "Failure/abort changed previously published statistics.");
        // Written only after every check above has passed.
        await File.WriteAllTextAsync(Path.Combine(parent, "native-origin-tests.json"),
            JsonSerializer.Serialize(new { pass = true, checks }));
    }

    /// <summary>
    /// Read-only list wrapper that counts GetEnumerator calls. On the second enumeration it calls
    /// cancel just before yielding index 1; Count and the indexer never trigger it.
    /// </summary>
    private sealed class CancelAfterFirstInsert(NativeDemandOrigin[] rows,
        Action cancel) : IReadOnlyList<NativeDemandOrigin>
    {
        private int enumerations;
        public int Count => rows.Length;
        public NativeDemandOrigin this[int index] => rows[index];
        public IEnumerator<NativeDemandOrigin> GetEnumerator()
        {
            var writing = ++enumerations == 2;
            for (var index = 0; index < rows.Length; index++)
            {
                if (writing && index == 1) cancel();
                yield return rows[index];
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Reads through the read-only connection and requires the singleton row to exist.
    /// </summary>
    private static (string Id, long Revision) ReadIdentity(string path)
    {
        using var database = Open(path);
        using var command = database.CreateCommand();
        command.CommandText = "SELECT project_id,revision FROM project_state WHERE singleton=1";
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidDataException("Missing test project identity.");
        return (reader.GetString(0), reader.GetInt64(1));
    }

    /// <summary>
    /// Uses its own read-write connection with pooling off, so the file is released on dispose;
    /// exactly one row must change.
    /// </summary>
    private static void SetIdentity(string path, string id, long revision)
    {
        using var database = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(path, "project.sqlite"),
            Mode = SqliteOpenMode.ReadWrite, Pooling = false
        }.ToString());
        database.Open();
        using var command = database.CreateCommand();
        command.CommandText = "UPDATE project_state SET project_id=$id,revision=$revision WHERE singleton=1";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$revision", revision);
        if (command.ExecuteNonQuery() != 1) throw new InvalidDataException("Test identity update failed.");
    }

    /// <summary>
    /// Takes the first published storage_version 2 run from the source project and opens it
    /// read-only. Zones are rebuilt from zone_count and layers from the distinct layer ids of the
    /// copied rows.
    /// </summary>
    internal static async Task BenchmarkAsync(string sourceProject, string parent)
    {
        Directory.CreateDirectory(parent);
        using var source = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(sourceProject, "project.sqlite"),
            Mode = SqliteOpenMode.ReadOnly
        }.ToString());
        source.Open();
        using var selectRun = source.CreateCommand();
        selectRun.CommandText = "SELECT run_id,zone_count FROM ms_matrix_runs WHERE state='published' AND storage_version=2 LIMIT 1";
        string sourceRun; int zoneCount;
        using (var reader = selectRun.ExecuteReader())
        {
            if (!reader.Read()) throw new InvalidDataException("Missing saved compact matrix run.");
            sourceRun = reader.GetString(0); zoneCount = reader.GetInt32(1);
        }
        using var selectRows = source.CreateCommand();
        // Only origins below 128 are replayed, ordered by layer and origin, which keeps the replay
        // bounded.
        selectRows.CommandText = "SELECT layer_id,origin,payload FROM ms_matrix_rows WHERE run_id=$run AND origin<128 ORDER BY layer_id,origin";
        selectRows.Parameters.AddWithValue("$run", sourceRun);
        var rows = new List<NativeDemandOrigin>();
        using (var reader = selectRows.ExecuteReader())
            while (reader.Read()) rows.Add(new NativeDemandOrigin(reader.GetString(0),
                reader.GetInt32(1), (byte[])reader.GetValue(2)));
        var zones = Enumerable.Range(0, zoneCount).Select(static i => new IdentityRecord<string>("z" + i.ToString())).ToArray();
        var layers = rows.Select(static row => row.LayerId).Distinct().Select(static id => new IdentityRecord<string>(id)).ToArray();
        var path = Path.Combine(parent, "replay-" + Guid.NewGuid().ToString("N"));
        var project = await BrasaRixProjectStore.CreateAsync(path, "row-replay", "Row replay", Json(new ZonesOnlyModel<IdentityRecord<string>[]>(zones)));
        var measurements = new List<object>();
        string? legacy = null;
        // The order is cell, packed, packed, cell; the first run becomes the reference for every
        // later comparison, including itself.
        foreach (var compact in new[] { false, true, true, false })
        {
            var run = await MatrixStore.BeginAsync(path, project.Revision, Json(zones), Json(layers));
            var watch = System.Diagnostics.Stopwatch.StartNew();
            if (compact)
            {
                var block = new List<NativeDemandOrigin>();
                var bytes = 0;
                foreach (var row in rows)
                {
                    // A block is flushed before a row would push it past 4194304 bytes. With 1.5
                    // MB rows, two fit (3 MB) and the third starts a new block. A single row
                    // larger than the limit still goes out alone.
                    if (bytes + row.Payload.Length > 4194304)
                    {
                        await MatrixStore.AppendNativeOriginsAsync(path, run, block);
                        block.Clear(); bytes = 0;
                    }
                    block.Add(row); bytes += row.Payload.Length;
                }
                if (block.Count > 0) await MatrixStore.AppendNativeOriginsAsync(path, run, block);
            }
            else
            {
                var block = new List<NativeDemandCell>();
                foreach (var row in rows)
                {
                    for (var destination = 0; destination < zoneCount; destination++)
                    {
                        // The cell path expands each payload one destination at a time, skips
                        // unset cells, adds a -1 completion marker for each row, and flushes every
                        // 50000 cells.
                        var cell = MatrixRowCodec.ReadCell(row.Payload, destination);
                        if (cell.Status == "unset") continue;
                        block.Add(new NativeDemandCell(row.LayerId, row.Origin, destination, cell.Value,
                            cell.Status));
                        if (block.Count == 50000) { await MatrixStore.AppendNativeDemandAsync(path, run, block); block.Clear(); }
                    }
                    block.Add(new NativeDemandCell(row.LayerId, row.Origin, -1, null, "complete"));
                    if (block.Count == 50000) { await MatrixStore.AppendNativeDemandAsync(path, run, block); block.Clear(); }
                }
                if (block.Count > 0) await MatrixStore.AppendNativeDemandAsync(path, run, block);
            }
            watch.Stop();
            legacy ??= run;
            // Every replay must decode to the same payloads as the first run, so the timings
            // compare equal work.
            if (await EqualRows(path, legacy, run) != rows.Count) throw new InvalidOperationException("Replay payloads differ.");
            measurements.Add(new { compact, seconds = watch.Elapsed.TotalSeconds });
        }
        var all = Path.Combine(parent, "origin-replay.json");
        var arc = JsonSerializer.Serialize(new
        {
            measured = true,
            sourceProject, rows = rows.Count, zones = zoneCount, measurements,
            scope = "Bounded saved-row replay including old cell expansion; excludes numerical production, final publication and geometry"
        }, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(all, arc);
    }

    /// <summary>
    /// Counts every row stored under the run, whatever its state.
    /// </summary>
    private static async Task<long> CountRows(string path, string run)
    {
        using var db = Open(path);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM ms_matrix_rows WHERE run_id=$run";
        cmd.Parameters.AddWithValue("$run", run);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// Joins the two runs on layer and origin. It returns -1 if sealed, stored or zone_count
    /// differ, or if the decoded bytes differ. Each side is decoded with its own storage version,
    /// so the formats may differ. Rows present in only one run are not counted, so callers compare
    /// the result with the expected total.
    /// </summary>
    private static async Task<long> EqualRows(string path, string a, string b)
    {
        using var db = Open(path); using var cmd = db.CreateCommand();
        cmd.CommandText = """
SELECT a.payload,b.payload,a.sealed,b.sealed,a.stored,b.stored,
  ar.zone_count,br.zone_count,ar.storage_version,br.storage_version
FROM ms_matrix_rows a JOIN ms_matrix_rows b ON a.layer_id=b.layer_id AND a.origin=b.origin
JOIN ms_matrix_runs ar ON ar.run_id=a.run_id JOIN ms_matrix_runs br ON br.run_id=b.run_id
WHERE a.run_id=$a AND b.run_id=$b
""";
        cmd.Parameters.AddWithValue("$a", a); cmd.Parameters.AddWithValue("$b", b);
        using var reader = await cmd.ExecuteReaderAsync();
        long count = 0;
        while (await reader.ReadAsync())
        {
            if (reader.GetInt32(2) != reader.GetInt32(3) || reader.GetInt32(4) != reader.GetInt32(5) ||
                reader.GetInt32(6) != reader.GetInt32(7)) return -1;
            var left = MatrixRowEnvelope.Decode((byte[])reader.GetValue(0), reader.GetInt32(6), reader.GetInt32(8));
            var right = MatrixRowEnvelope.Decode((byte[])reader.GetValue(1), reader.GetInt32(7), reader.GetInt32(9));
            if (!left.AsSpan().SequenceEqual(right)) return -1;
            ++count;
        }
        return count;
    }

    private static SqliteConnection Open(string path)
    {
        // Read-only connection string for the project database in path, shared by all inspection
        // helpers.
        var db = new SqliteConnection("Data Source=" + Path.Combine(path, "project.sqlite") + ";Mode=ReadOnly");
        db.Open(); return db;
    }

    /// <summary>
    /// Default serializer options turn values into JSON elements, used both as store inputs and for
    /// DeepEquals comparisons.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
}

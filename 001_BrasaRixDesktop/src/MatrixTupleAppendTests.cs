/*
 * Checks matrix appends end to end against a new project created under the given parent directory.
 * Each pairing of storage version (2, then 1) with row encoding (object or "tuple-v1") stages a
 * run and appends the same twelve rows through the native command. It then checks row counts after
 * the ACK, completes the run and compares the read window with the first pairing's window. A
 * single pending run is then fed malformed blocks, bad encodings, oversized and cancelled batches,
 * and must hold no rows until a valid retry reproduces that window. A 300-zone run finally checks
 * cancellation and abort.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class MatrixTupleAppendTests
{
    internal static async Task RunAsync(string parent)
    {
        // A GUID suffix gives every run its own project directory, so earlier fixtures never
        // collide.
        var path = Path.Combine(Path.GetFullPath(parent), "matrix-tuples-" + Guid.NewGuid().ToString("N"));
        // Three zones make indices 0 to 2 valid, so destination 3 later falls out of range.
        var zones = JsonSerializer.SerializeToElement(new[] { new { id = "a" }, new { id = "b" }, new { id = "c" } });
        var snapshot = await BrasaRixProjectStore.CreateAsync(path, "tuple-test", "Tuple test", JsonSerializer.SerializeToElement(new { zones }), null);
        var metric = JsonSerializer.SerializeToElement(new[] { new { id = "test", missingStatus = "missing" } });
        // Tuples are layerId, origin, destination, value, status. Nine cover the 3x3 cells,
        // including -0.0, the smallest subnormal and double.MaxValue. The last three are
        // destination -1 "complete" markers, one per origin.
        var tupleRows = JsonSerializer.Deserialize<JsonElement>("""
                                                                [["test",0,0,0,"value"],["test",1,1,2.5,"value"],["test",0,1,-1.5,"value"],["test",2,2,null,"unavailable"],["test",0,2,null,"missing"],["test",1,0,null,"zero"],["test",1,2,-0.0,"value"],["test",2,0,5e-324,"value"],["test",2,1,1.7976931348623157e308,"value"],["test",0,-1,null,"complete"],["test",1,-1,null,"complete"],["test",2,-1,null,"complete"]]
                                                                """);
        // The same rows are rebuilt as objects, keeping null values as null, so both encodings
        // carry identical data.
        var objectRows = JsonSerializer.SerializeToElement(tupleRows.EnumerateArray().Select(row => new { layerId = row[0].GetString(), origin = row[1].GetInt32(), destination = row[2].GetInt32(), value = row[3].ValueKind == JsonValueKind.Null ? (double?)null : row[3].GetDouble(), status = row[4].GetString() }).ToArray());
        // The first pairing's window and row payloads become the baselines that later pairings
        // must match.
        MatrixStoreWindow? expected = null;
        string? expectedRows = null;
        foreach (var storageVersion in new[] { 2, 1 })
        {
            foreach (var encoding in new string?[] { null, "tuple-v1" })
            {
                var staged = await MatrixStore.BeginAsync(path, snapshot.Revision, zones, metric);
                // The staged run is set to storage_version 1 before appending, so that pairing
                // exercises the ms_matrix_cells table instead of ms_matrix_rows.
                if (storageVersion == 1) Query("UPDATE ms_matrix_runs SET storage_version=1 WHERE run_id=$runId", staged);
                Dictionary<string, object?> request = new() { ["projectPath"] = path, ["runId"] = staged, ["rows"] = encoding is null ? objectRows : tupleRows };
                if (encoding is not null) request["encoding"] = encoding;
                var ack = await MatrixNativeCommands.DispatchAsync("matrix_append", JsonSerializer.SerializeToElement(request));
                Check(ack.GetProperty("ok").GetBoolean(), "Actual native append ACK required.");
                // The count is read right after the ACK and before CompleteAsync. Version 2
                // expects one row per origin (3), while version 1 expects one per tuple (12,
                // markers included).
                Check(Query($"SELECT COUNT(*) FROM {(storageVersion == 2 ? "ms_matrix_rows" : "ms_matrix_cells")} WHERE run_id=$runId", staged) == (storageVersion == 2 ? "3" : "12"), "ACK follows durable transaction commit.");
                var run = await MatrixStore.CompleteAsync(path, staged);
                // StoredCells must be 9, the 3x3 cells without the three completion markers.
                Check(run.StorageVersion == storageVersion && run.Layers[0].StoredCells == 9, "Storage representation and cell counts retained.");
                // RunId is overwritten because every pairing uses a different run and would
                // otherwise never compare equal.
                var window = (await MatrixStore.WindowAsync(path, staged, "test", 0, 3, 0, 3, null)) with { RunId = "normalized" };
                double value = window.Cells.Single(c => c.Origin == 1 && c.Destination == 2).Value!.Value;
                // Bits 0 mean +0.0, so the -0.0 input must come back with its sign bit cleared.
                Check(BitConverter.DoubleToInt64Bits(value) == 0, "Negative zero retains existing canonical positive-zero semantics.");
                value = window.Cells.Single(c => c.Origin == 2 && c.Destination == 0).Value!.Value;
                // Bit pattern 1 is the smallest positive subnormal, the value 5e-324 parses to.
                Check(BitConverter.DoubleToInt64Bits(value) == 1, "Smallest binary64 subnormal is retained exactly.");
                value = window.Cells.Single(c => c.Origin == 2 && c.Destination == 1).Value!.Value;
                Check(BitConverter.DoubleToInt64Bits(value) == BitConverter.DoubleToInt64Bits(double.MaxValue), "Largest finite binary64 is retained exactly.");
                if (expected is null) expected = window; else Check(JsonElement.DeepEquals(JsonSerializer.SerializeToElement(expected), JsonSerializer.SerializeToElement(window)), "Tuple/object and legacy/current values, statuses and margins match exactly.");
                if (storageVersion == 2)
                {
                    // Payloads are hex-encoded and joined with '|' in layer and origin order. The
                    // object-encoded version 2 pairing sets the baseline that the tuple pairing
                    // must equal byte for byte.
                    var physical = Query("SELECT group_concat(hex(payload),'|') FROM (SELECT payload FROM ms_matrix_rows WHERE run_id=$runId ORDER BY layer_id,origin)", staged);
                    if (expectedRows is null) expectedRows = physical; else Check(physical == expectedRows, "Tuple/object persisted row payloads are byte-identical.");
                }
            }
        }
        // Every rejection case below targets this one pending run, which must stay empty until the
        // valid retry.
        var pending = await MatrixStore.BeginAsync(path, snapshot.Revision, zones, metric);
        // Each block must be refused. The cases are wrong arity, a numeric layer, a fractional or
        // int-overflowing index, a string value, 1e999, a null status, values conflicting with
        // status, a valued or real-destination "complete", an unknown layer, destination 3, a
        // duplicate cell, and a cell after its origin's marker.
        var invalidTuples = new[]
        {
            "[[\"test\",0,0,1]]",
            "[[\"test\",0,0,1,\"value\",0]]",
            "[[1,0,0,1,\"value\"]]",
            "[[\"test\",0.5,0,1,\"value\"]]",
            "[[\"test\",0,2147483648,1,\"value\"]]",
            "[[\"test\",0,0,\"1\",\"value\"]]",
            "[[\"test\",0,0,1e999,\"value\"]]",
            "[[\"test\",0,0,null,null]]",
            "[[\"test\",0,0,null,\"value\"]]",
            "[[\"test\",0,0,1,\"zero\"]]",
            "[[\"test\",0,0,1,\"missing\"]]",
            "[[\"test\",0,0,1,\"unavailable\"]]",
            "[[\"test\",0,-1,1,\"complete\"]]",
            "[[\"test\",0,0,null,\"complete\"]]",
            "[[\"unknown\",0,0,1,\"value\"]]",
            "[[\"test\",0,0,1,\"value\"],[\"test\",1,3,1,\"value\"]]",
            "[[\"test\",0,0,1,\"value\"],[\"test\",0,0,1,\"value\"]]",
            "[[\"test\",0,-1,null,\"complete\"],[\"test\",0,0,1,\"value\"]]"
        };
        foreach (var invalid in invalidTuples)
        {
            await Reject(() => AppendJson(invalid));
            // The two-row blocks begin with a valid tuple, so a zero count shows that tuple was
            // not kept either.
            Check(Query("SELECT COUNT(*) FROM ms_matrix_rows WHERE run_id=$runId", pending) == "0", "Invalid tuple block must roll back all earlier origin writes.");
        }
        // The cases are tuple rows without an encoding, object rows labelled "tuple-v1", and an
        // unknown encoding name.
        await Reject(() => MatrixStore.AppendAsync(path, pending, tupleRows));
        await Reject(() => MatrixStore.AppendAsync(path, pending, objectRows, default, "tuple-v1"));
        await Reject(() => MatrixStore.AppendAsync(path, pending, tupleRows, default, "future"));
        object?[] badFormats = [null, 1, "future"];
        // The native command must reject an encoding field that is null, numeric or an unknown
        // string.
        foreach (var format in badFormats) await Reject(() => MatrixNativeCommands.DispatchAsync("matrix_append", JsonSerializer.SerializeToElement(new { projectPath = path, runId = pending, rows = tupleRows, encoding = format })));
        // 50,001 identical tuples under "tuple-v1" must be refused.
        var oversized = JsonSerializer.SerializeToElement(Enumerable.Repeat<object[]>(["test", 0, 0, 1, "value"], 50_001));
        await Reject(() => MatrixStore.AppendAsync(path, pending, oversized, default, "tuple-v1"));
        // The token is cancelled before the call, so the append must fail at once.
        using (var cancelled = new CancellationTokenSource()) { cancelled.Cancel(); await Reject(() => MatrixStore.AppendAsync(path, pending, tupleRows, cancelled.Token, "tuple-v1")); }
        await AppendJson("""[["test",0,0,0,"value"],["test",1,1,2.5,"value"],["test",0,1,-1.5,"value"],["test",2,2,null,"unavailable"],["test",0,2,null,"missing"],["test",1,0,null,"zero"],["test",1,2,-0.0,"value"],["test",2,0,5e-324,"value"],["test",2,1,1.7976931348623157e308,"value"],["test",0,-1,null,"complete"],["test",1,-1,null,"complete"],["test",2,-1,null,"complete"]]""");
        // Origin 0 already has its completion marker from the block above, so a further cell for
        // it is refused.
        await Reject(() => AppendJson("[[\"test\",0,1,1,\"value\"]]"));
        await MatrixStore.CompleteAsync(path, pending);
        var exactBefore = JsonSerializer.SerializeToElement(expected!);
        var afterFailures = await MatrixStore.WindowAsync(path, pending, "test", 0, 3, 0, 3, null);
        // The result after all the failures must serialize identically to the baseline from the
        // first loop.
        Check(JsonElement.DeepEquals(exactBefore, JsonSerializer.SerializeToElement(afterFailures with { RunId = "normalized" })), "Valid retry after rejected/cancelled blocks preserves exact result.");
        exactBefore = default;
        // With 300 zones, i / 300 and i % 300 give 50,000 distinct in-range cells, so only the 1
        // ms cancellation can stop this append.
        var zonesElement = JsonSerializer.SerializeToElement(Enumerable.Range(0, 300).Select(i => new { id = i.ToString() }));
        var cancelledRun = await MatrixStore.BeginAsync(path, snapshot.Revision, zonesElement, metric);
        var many = JsonSerializer.SerializeToElement(Enumerable.Range(0, 50_000).Select(i => new object[] { "test", i / 300, i % 300, 1.0, "value" }));
        using (var cancel = new CancellationTokenSource())
        {
            cancel.CancelAfter(1);
            await Reject(() => MatrixStore.AppendAsync(path, cancelledRun, many, cancel.Token, "tuple-v1"));
        }
        Check(Query("SELECT COUNT(*) FROM ms_matrix_rows WHERE run_id=$runId", cancelledRun) == "0", "Cancelled tuple append leaves no partial row writes.");
        // A small append still succeeds after the cancellation, so the abort below has staged rows
        // to remove.
        await MatrixStore.AppendAsync(path, cancelledRun, JsonSerializer.Deserialize<JsonElement>("""[["test",0,0,1,"value"]]"""), default, "tuple-v1");
        await MatrixStore.AbortAsync(path, cancelledRun);
        Check(Query("SELECT COUNT(*) FROM ms_matrix_rows WHERE run_id=$runId", cancelledRun) == "0", "Abort removes only the owned staging rows.");
        // The fixture directory stays on disk, and its path is printed.
        Console.WriteLine("Matrix tuple append checks passed. Fixture: " + path);

        // The helper always appends to the pending run with "tuple-v1" encoding.
        Task AppendJson(string json) => MatrixStore.AppendAsync(path, pending, JsonSerializer.Deserialize<JsonElement>(json), default, "tuple-v1");

        // Each call opens a fresh unpooled connection to project.sqlite, binds $runId, and returns
        // the scalar as an invariant-culture string, or empty when it is null.
        string Query(string sql, string runId)
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = Path.Combine(path, "project.sqlite"), Pooling = false };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$runId", runId);
            return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
        }
    }

    private static void Check(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }

    /// <summary>
    /// This passes only when one of the listed exception types is thrown. A call that completes
    /// makes it throw, and any other exception type propagates unchanged.
    /// </summary>
    private static async Task Reject(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InvalidDataException or OperationCanceledException or SqliteException) { return; }
        throw new InvalidOperationException("Invalid tuple matrix append was accepted.");
    }
}

/*
 * Runs the matrix store end to end against a fresh project directory. A staging run receives its
 * five origin rows through five different append paths. Its stored payloads, totals, windows, pair
 * pages and assignment flows are then compared with a second run built only from per-cell demand
 * appends. Rejected appends, including one cancelled partway through a batch, must leave the run
 * at storage version 2 with no rows, while the first accepted native origin append moves it to
 * version 3. Each passing Require and each expected rejection adds to a counter, which is written
 * to result.json with the run ids at the end.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class MatrixRowEnvelopeStoreTests
{
    /// <summary>
    /// Hands rows over as an IReadOnlyList, so the store can enumerate the same batch more than
    /// once. The first enumeration yields the rows untouched. Only the second one calls the
    /// callback, just before yielding the second row, so cancellation arrives after one row of that
    /// pass has already gone through.
    /// </summary>
    private sealed class CancelAfterPrefix(NativeDemandOrigin[] rows, Action cancel)
        : IReadOnlyList<NativeDemandOrigin>
    {
        private int enumerations;
        public int Count => rows.Length;
        public NativeDemandOrigin this[int index] => rows[index];
        public IEnumerator<NativeDemandOrigin> GetEnumerator()
        {
            // The counter starts from one, so writing is true on exactly the second enumeration; a
            // third or later pass never cancels.
            bool writing = ++enumerations == 2;
            for (int index = 0; index < rows.Length; index++)
                {
                if (writing && index == 1)
                    {
                    cancel();
                    }
                yield return rows[index];
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal static async Task RunAsync(string parent)
    {
        int checks = 0;
        // Throws when the condition is false and counts each condition that holds.
        void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new Exception(message);
            }
            checks++;
        }
        // Counts a rejection only for the listed exception types; any other exception propagates
        // unchanged, and a call that succeeds fails the test.
        async Task Reject(Func<Task> action)
        {
            try { await action(); }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or InvalidDataException or SqliteException or OperationCanceledException) { checks++; return; }
            throw new Exception("Invalid operation succeeded");
        }
        Directory.CreateDirectory(parent);
        // A new Guid for each run keeps repeated runs under the same parent from sharing a
        // project.
        string path = Path.Combine(parent, $"store-{Guid.NewGuid():N}");
        var zones = Json(Enumerable.Select(Enumerable.Range(0, 5), i => new { id = "z" + i }));
        BrasaRixProjectSnapshot project = await BrasaRixProjectStore.CreateAsync(path, "packed-row", "Packed row tests", Json(new { zones }));
        var layers = Json(new[] { new { id = "a", quantity = "person/day", zeroMeaning = "zero" } });
        // Overwrites the counter with the envelope unit tests' count, so the total in result.json
        // covers both suites; nothing has been counted before this point.
        checks = MatrixRowEnvelopeTests.Run();
        // Origin i carries OriginPayload(i), so every later path that writes origin i must
        // reproduce that exact byte array.
        NativeDemandOrigin[] input = Enumerable.Select(Enumerable.Range(0, 5), i => new NativeDemandOrigin("a", i, OriginPayload(i))).ToArray();
        string staging = await MatrixStore.BeginAsync(path, project.Revision, zones, layers);
        Require(StorageVersion(staging) == 2, "New runs must remain legacy v2 until packed persistence");
        NativeDemandOrigin[][] badAppends =
            [new[] { input[0], input[0] }, new[] { input[0], input[1] with { LayerId = "foreign" } }, new[] { input[0], input[1] with { Payload = new byte[77] } }];
        foreach (NativeDemandOrigin[] bad in badAppends)
        {
            await Reject(() => MatrixStore.AppendNativeOriginsAsync(path, staging, bad));
            Require(StorageVersion(staging) == 2 && RowCount(staging) == 0, "Failed prefix retained version promotion or rows");
        }
        using (var cancellation = new CancellationTokenSource())
        {
            bool reachedPrefix = false;
            // reachedPrefix is set only if the store enumerates the batch a second time and gets
            // as far as row 1, so the check below also proves that cancellation struck mid-batch
            // and not before it.
            var rows = new CancelAfterPrefix([input[0], input[1]], () => { reachedPrefix = true; cancellation.Cancel(); });
            await Reject(() => MatrixStore.AppendNativeOriginsAsync(path, staging, rows, cancellation.Token));
            Require(reachedPrefix && StorageVersion(staging) == 2 && RowCount(staging) == 0, "Mid-block cancellation must undo version and rows");
        }
        await MatrixStore.AppendNativeOriginsAsync(path, staging, new[] { input[0] });
        Require(StorageVersion(staging) == 3 && RowCount(staging) == 1, "Packed row must atomically promote run");
        // Origin 1 is assembled cell by cell: its value cell goes in here, then the zero,
        // unavailable and destination -1 complete entries go in through the JSON append below.
        await MatrixStore.AppendNativeDemandAsync(path, staging, new[] { new NativeDemandCell("a", 1, 0, 1.25, "value") });
        await MatrixStore.AppendAsync(path, staging, Json(new object[] { new { layerId = "a", origin = 1, destination = 1, value = 0, status = "zero" }, new { layerId = "a", origin = 1, destination = 2, status = "unavailable" }, new { layerId = "a", origin = 1, destination = -1, status = "complete" } }));
        // Origin 2 arrives as tuple-v1 rows of layer, origin, destination, value and status
        // through the command dispatcher; null! lets the unavailable and complete tuples carry no
        // value.
        var rowTuples = Json(new object[][] { new object[] { "a", 2, 0, 2.25, "value" }, new object[] { "a", 2, 1, 0, "zero" }, new object[] { "a", 2, 2, null!, "unavailable" }, new object[] { "a", 2, -1, null!, "complete" } });
        await MatrixNativeCommands.DispatchAsync("matrix_append", Json(new { projectPath = path, runId = staging, encoding = "tuple-v1", rows = rowTuples }));
        // Holds four 14-byte records for origin 3, each a little-endian int32 destination, a
        // status byte, a presence byte and a little-endian double: 4 x 14 = 56 bytes.
        byte[] packedWire = new byte[56];
        void Write(int index, int destination, byte status, byte presence, double value)
        {
            var span = packedWire.AsSpan(index * 14, 14);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span, destination);
            span[4] = status;
            span[5] = presence;
            System.Buffers.Binary.BinaryPrimitives.WriteDoubleLittleEndian(span[6..], value);
        }
        // The records cover destinations 0, 1, 2 and -1, as the tuple rows do. Only the first
        // record sets presence, and it carries 3.25, which is origin 3's value cell (3 + 0.25).
        Write(0, 0, 1, 1, 3.25);
        Write(1, 1, 2, 0, 0);
        Write(2, 2, 4, 0, 0);
        Write(3, -1, 5, 0, 0);
        // The packed row travels base64-encoded inside a single layer, origin, data triple.
        await MatrixNativeCommands.DispatchAsync("matrix_append", Json(new { projectPath = path, runId = staging, encoding = "packed-origin-v1", rows = new object[][] { new object[] { "a", 3, Convert.ToBase64String(packedWire) } } }));
        // Origin 4 goes through the native path again after the other encodings, which shows that
        // later appends keep a version 3 run at version 3.
        await MatrixStore.AppendNativeOriginsAsync(path, staging, [input[4]]);
        Require(StorageVersion(staging) == 3 && RowCount(staging) == 5, "Every append path must retain v3");
        using (var connection = Open(path))
        using (var command = connection.CreateCommand())
        {
            // Reads the stored payloads straight from the database, so the check sees exactly what
            // each append path persisted.
            command.CommandText = "SELECT origin,payload FROM ms_matrix_rows WHERE run_id=$run ORDER BY origin";
            command.Parameters.AddWithValue("$run", staging);
            using var reader = command.ExecuteReader();
            int packed = 0;
            while (reader.Read())
            {
                int origin = reader.GetInt32(0);
                byte[] payload = (byte[])reader.GetValue(1);
                if (MatrixRowEnvelope.IsPacked(payload))
                {
                    packed++;
                }
                // Every stored row, whichever path wrote it, must decode byte-for-byte to
                // OriginPayload, including its zero cell, held as positive zero.
                Require(MatrixRowEnvelope.Decode(payload, 5, 3).SequenceEqual(input[origin].Payload), "Exact raw row reconstruction");
            }
            // Exactly two of the five rows must be packed, so both packed and raw storage feed the
            // comparisons that follow.
            Require(packed == 2, "Fixture must contain both packed and raw rows");
        }
        MatrixStoreRun published = await MatrixStore.CompleteAsync(path, staging);
        Require(published.StorageVersion == 3, "Published version3");
        // The comparison run gets the same values as the staging run, but only through per-cell
        // demand appends, and so it stays at version 2.
        string derivedRun = await MatrixStore.BeginAsync(path, project.Revision, zones, layers);
        for (int origin = 0; origin < 5; origin++)
        {
            await MatrixStore.AppendNativeDemandAsync(path, derivedRun, new[] {
                new NativeDemandCell("a", origin, 0, origin + 0.25, "value"), new NativeDemandCell("a", origin, 1, 0, "zero"),
                new NativeDemandCell("a", origin, 2, null, "unavailable"), new NativeDemandCell("a", origin, -1, null, "complete") });
        }
        MatrixStoreRun legacyRun = await MatrixStore.CompleteAsync(path, derivedRun);
        Require(legacyRun.StorageVersion == 2 && JsonElement.DeepEquals(Json(legacyRun.Layers), Json(published.Layers)), "Exact totals and margins");
        // Both windows span all five origins and all five destinations, so every cell of the two
        // runs is compared.
        MatrixStoreWindow legacyWindow = await MatrixStore.WindowAsync(path, derivedRun, "a", 0, 5, 0, 5);
        MatrixStoreWindow packedWindow = await MatrixStore.WindowAsync(path, staging, "a", 0, 5, 0, 5);
        Require(JsonElement.DeepEquals(Json(legacyWindow.Cells), Json(packedWindow.Cells)), "Window exact values/statuses");
        // A page of 25 covers all 5 x 5 pairs in one call.
        MatrixStorePairPage legacyPairs = await MatrixStore.PairsAsync(path, derivedRun, "a", 0, 25, null, "origin", false);
        MatrixStorePairPage packedPairs = await MatrixStore.PairsAsync(path, staging, "a", 0, 25, null, "origin", false);
        Require(Json(legacyPairs.Rows.Select(x => new { x.Origin, x.Destination, x.Value, x.Status })).GetRawText() == Json(packedPairs.Rows.Select(x => new { x.Origin, x.Destination, x.Value, x.Status })).GetRawText(), "Pairs/export exact content");
        var flowsA = new List<(int, int, long)>(); var flowsB = new List<(int, int, long)>();
        // Flows are recorded as raw double bits, so even a difference in the sign of zero or in
        // rounding between the two runs fails the comparison.
        var legacyAssignment = await PeakAssignmentDemand.StreamAsync(path, derivedRun, ["a"], new(.1, 1.2, 1), (o, d, v) => flowsA.Add((o, d, BitConverter.DoubleToInt64Bits(v))));
        var packedAssignment = await PeakAssignmentDemand.StreamAsync(path, staging, ["a"], new(.1, 1.2, 1), (o, d, v) => flowsB.Add((o, d, BitConverter.DoubleToInt64Bits(v))));
        Require(flowsA.SequenceEqual(flowsB) && JsonElement.DeepEquals(Json(legacyAssignment), Json(packedAssignment)), "Assignment exact bits");
        // A completed run no longer accepts appends.
        await Reject(() => MatrixStore.AppendNativeOriginsAsync(path, staging, [input[0]]));
        string abortedRun = await MatrixStore.BeginAsync(path, project.Revision, zones, layers);
        await MatrixStore.AppendNativeOriginsAsync(path, abortedRun, [input[0]]);
        await MatrixStore.AbortAsync(path, abortedRun);
        // Only the completed staging run and the comparison run remain in the catalog, and the
        // aborted run keeps none of its rows.
        Require(RowCount(abortedRun) == 0 && (await MatrixStore.CatalogAsync(path)).Runs.Count == 2, "Abort preserves prior published runs");
        await File.WriteAllTextAsync(Path.Combine(parent, "result.json"), JsonSerializer.Serialize(new { implemented = true, checks, path, run = derivedRun, staging }));
        // Opens a new read-only connection for each query and binds the run id to $run, so every
        // check reads the state committed at that moment.
        long Query(string sql, string run)
        {
            using var connection = Open(path);
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$run", run);
            return Convert.ToInt64(command.ExecuteScalar());
        }
        int StorageVersion(string run) => (int)Query("SELECT storage_version FROM ms_matrix_runs WHERE run_id=$run", run);
        long RowCount(string run) => Query("SELECT COUNT(*) FROM ms_matrix_rows WHERE run_id=$run", run);
    }
    /// <summary>
    /// Read-only mode keeps the checks from changing the store, and with pooling off each disposed
    /// connection closes instead of going back to a pool.
    /// </summary>
    private static SqliteConnection Open(string path)
    {
        var connection = new SqliteConnection($"Data Source={Path.Combine(path, "project.sqlite")};Mode=ReadOnly;Pooling=False");
        connection.Open();
        return connection;
    }
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// Builds the five-cell reference row: cell 0 holds origin + 0.25 (1.25 for origin 1), cell 1
    /// is zero, cell 2 is unavailable, and cells 3 and 4 stay as Create leaves them.
    /// </summary>
    internal static byte[] OriginPayload(int origin)
    {
        var payload = MatrixRowCodec.Create(5);
        MatrixRowCodec.SetCell(payload, 0, origin + 0.25, "value");
        // The zero cell is passed as negative zero, but SetCell stores every zero cell as positive
        // zero, so the byte and bit comparisons above see positive zero.
        MatrixRowCodec.SetCell(payload, 1, -0.0, "zero");
        MatrixRowCodec.SetCell(payload, 2, null, "unavailable");
        return payload;
    }
}

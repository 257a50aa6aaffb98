/*
 * Runs end-to-end checks of the packed-origin-v1 matrix append path against a new project
 * database. It creates a project with seven zones and writes one matrix through object, tuple and
 * packed transports under storage versions 2 and 1, then requires identical windows, layer totals
 * and persisted payload bytes. A single pending run then receives many malformed blocks, and each
 * one must leave zero rows. Later steps cover argument-size limits, split and retried appends,
 * stale revisions, cancellation, and a 224-zone run at the 50,000-cell boundary. Pack turns Wire
 * records into base64 groups, Execute reads the SQLite file on its own connection, and Check and
 * Reject throw InvalidOperationException to fail the run.
 */
namespace BrasaRix.Desktop;

using Microsoft.Data.Sqlite;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

internal static class MatrixPackedAppendTests
{
    /// <summary>
    /// Non-ASCII layer id, including a character stored as a UTF-16 surrogate pair. Every block and
    /// query in the run uses it, so non-ASCII ids go through JSON, SQLite and window lookups.
    /// </summary>
    private const string Layer = "目的🚲";
    /// <summary>
    /// End-of-origin marker: destination -1, status 5 ("complete" in Status), no presence, zero
    /// bits. Every origin's cell list in these fixtures ends with it, and later cells for that
    /// origin are expected to be rejected.
    /// </summary>
    private static readonly Wire Complete = new(-1, 5, 0, 0);

    /// <summary>
    /// Pack(golden) must reproduce this exact base64 text. A truncated copy with different padding
    /// is also used as a malformed payload.
    /// </summary>
    internal const string GoldenBase64 = "AAAAAAEBAAAAAAAA+L8BAAAAAgAAAAAAAAAAAAIAAAADAAAAAAAAAAAAAwAAAAQAAAAAAAAAAAAEAAAAAQEAAAAAAAAAgAUAAAABAQEAAAAAAAAABgAAAAEB////////73//////BQAAAAAAAAAAAA==";

    internal static async Task RunAsync(string parent)
    {
        // A GUID suffix gives each run a fresh project directory, so earlier fixtures cannot
        // affect the counts checked below.
        var path = Path.Combine(Path.GetFullPath(parent), "matrix-packed-" + Guid.NewGuid().ToString("N"));
        var zones = JsonSerializer.SerializeToElement(Enumerable.Range(0, 7).Select(i => new { label = i.ToString() }));
        var boundary = JsonSerializer.SerializeToElement(new { zones });
        var project = await BrasaRixProjectStore.CreateAsync(path, "packed-test", "Packed test", boundary);
        var layers = JsonSerializer.SerializeToElement(new[] { new { layerId = Layer, label = "missing" } });
        // Origin-0 cells for destinations 0..6 cover statuses 1..4, -1.5, long.MinValue (the bit
        // pattern of -0.0), bits 1 (the smallest subnormal) and double.MaxValue, followed by
        // Complete.
        var golden = new[] { new Wire(0, 1, 1, BitConverter.DoubleToInt64Bits(-1.5)), new Wire(1, 2), new Wire(2, 3), new Wire(3, 4), new Wire(4, 1, 1, long.MinValue), new Wire(5, 1, 1, 1), new Wire(6, 1, 1, BitConverter.DoubleToInt64Bits(double.MaxValue)), Complete };
        Check(Pack(golden) == GoldenBase64, "Exact cross-language binary vector.");
        // Worked vector: destination 3 becomes 03000000, status 01, presence 01, and 1.5
        // (0x3FF8000000000000) written little-endian becomes 000000000000f83f, giving 14 bytes.
        Check(Convert.ToHexString(Convert.FromBase64String(Pack(new Wire(3, 1, 1, BitConverter.DoubleToInt64Bits(1.5))))).ToLowerInvariant()
              == "030000000101000000000000f83f", "Independent browser1.5 vector matches native little-endian encoding.");
        // 8 entries for origin 0 (seven cells plus Complete) and one Complete for each of origins
        // 1..6, giving 14 tuples in all.
        var tuple = golden.Select(cell => (0, cell)).Concat(Enumerable.Range(1, 6).Select(i => (i, Complete))).ToArray();
        var tuples = JsonSerializer.SerializeToElement(tuple.Select(x => new object[] { Layer, x.Item1, x.Item2.Destination, Value(x.Item2) as object, Status(x.Item2.Status) }));
        var objects = JsonSerializer.SerializeToElement(tuple.Select(x => new { layerId = Layer, origin = x.Item1, destination = x.Item2.Destination, value = Value(x.Item2), status = Status(x.Item2.Status) }));
        // Origin 0 is split across two groups with origin 1 between them, so the packed block must
        // accept one origin arriving in pieces within a single block.
        var packedGroups = new List<object[]> { Group(0, golden[..3]), Group(1, Complete), Group(0, golden[3..]) };
        packedGroups.AddRange(Enumerable.Range(2, 5).Select(i => Group(i, Complete)));
        var packed = JsonSerializer.SerializeToElement(packedGroups);

        var counts = await MatrixNativeCommands.DispatchAsync("matrix_memory_plan", JsonSerializer.SerializeToElement(new { projectPath = path, sourceRevision = 7, zoneIoCount = 1 }));
        var encodings = counts.GetProperty("appendEncodings");
        // The advertised list must be exactly these two names, in this order.
        Check(encodings.EnumerateArray().Select(x => x.GetString()).SequenceEqual(["tuple-v1", "packed-origin-v1"]), "Packed transport must be explicitly advertised.");
        Check(counts.TryGetProperty("plan", out encodings), "Existing memory plan remains available.");

        MatrixStoreWindow? baseline = null;
        string? baselinePayload = null;
        JsonElement? baselineLayers = null;
        // Each of the six runs (two storage versions times three transports) is compared with the
        // first run's window, layer totals and, for version 2, payload bytes.
        foreach (var version in new[] { 2, 1 })
        {
            foreach (var encoding in new[] { (string?)null, "tuple-v1", "packed-origin-v1" })
            {
                var run = await MatrixStore.BeginAsync(path, project.Revision, zones, layers);
                // Version 1 is forced by editing the run row directly, before any append, so the
                // same append code has to write the older layout.
                if (version == 1) Execute(path, "UPDATE ms_matrix_runs SET storage_version=1 WHERE run_id=$run", run);
                var rows = encoding is null ? objects : encoding == "tuple-v1" ? tuples : packed;
                var args = new Dictionary<string, object> { ["projectPath"] = path, ["runId"] = run, ["rows"] = rows };
                if (encoding is not null) args["encoding"] = encoding;
                var ack = await MatrixNativeCommands.DispatchAsync("matrix_append", JsonSerializer.SerializeToElement(args));
                Check(ack.GetProperty("ok").GetBoolean(), "Actual native append ACK required.");
                // The counts are 7 in the version-2 rows table, matching the seven origins, and 14
                // in the version-1 cells table, matching the 14 tuples sent.
                Check(Execute(path, $"SELECT COUNT(*) FROM {(version == 2 ? "ms_matrix_rows" : "ms_matrix_cells")} WHERE run_id=$run", run) == (version == 2 ? "7" : "14"),
                    "Separate connection sees the committed ACK prefix.");
                var complete = await MatrixStore.CompleteAsync(path, run);
                Check(complete.StorageVersion == version && complete.Layers.Single().StoredCells == 7, "Existing v1/v2 storage and count semantics retained.");
                var layerTotals = JsonSerializer.SerializeToElement(complete.Layers);
                if (baselineLayers is null) baselineLayers = layerTotals; else Check(JsonElement.DeepEquals(baselineLayers.Value, layerTotals), "Published totals/layer statistics match object transport.");
                // RunId is overwritten so that windows from different runs can be compared by
                // their serialized JSON.
                var window = await MatrixStore.WindowAsync(path, run, Layer, 0, 7, 0, 7) with { RunId = "normalized" };
                // The value sent as long.MinValue (-0.0) must come back with bits 0, that is +0.0.
                Check(BitConverter.DoubleToInt64Bits(window.Cells.Single(c => c.Origin == 0 && c.Destination == 4).Value!.Value) == 0, "Existing negative-zero canonicalization is retained.");
                Check(BitConverter.DoubleToInt64Bits(window.Cells.Single(c => c.Origin == 0 && c.Destination == 5).Value!.Value) == 1, "Subnormal bit pattern retained.");
                Check(BitConverter.DoubleToInt64Bits(window.Cells.Single(c => c.Origin == 0 && c.Destination == 6).Value!.Value) == BitConverter.DoubleToInt64Bits(double.MaxValue), "Largest finite binary64 retained.");
                if (baseline is null) baseline = window;
                else Check(JsonElement.DeepEquals(JsonSerializer.SerializeToElement(baseline), JsonSerializer.SerializeToElement(window)),
                    "All values/statuses/margins match object/tuple/packed and v1/v2.");
                if (version == 2)
                {
                    // Only version 2 stores a payload column, so byte identity is compared only
                    // for those runs.
                    var id = PayloadIdentity(path, run);
                    if (baselinePayload is null) baselinePayload = id; else Check(id == baselinePayload, "Persisted origin payload bytes are identical across transports.");
                }
                await Reject(() => Append(path, run, JsonSerializer.SerializeToElement(new[] { Group(0, Complete) })), "Published run must remain immutable.");
            }
        }

        var pending = await MatrixStore.BeginAsync(path, project.Revision, zones, layers);
        var valid = Pack(new Wire(0, 1, 1, BitConverter.DoubleToInt64Bits(1)));
        // Malformed block shapes: null, a number, an object, an array holding null, rows with 2 or
        // 4 entries, a non-string or empty layer, origins that are negative, fractional or 2^31,
        // and a null or numeric payload.
        object?[] badBlocks = [null, 1, new { value = "not-array" }, new object?[1], new object[][] { new object[] { Layer, 0 } }, new object[][] { new object[] { Layer, 0, valid, 1 } },
            new object[][] { new object[] { 1, 0, valid } }, new object[][] { new object[] { "", 0, valid } }, new object[][] { new object[] { Layer, -1, valid } },
            new object[][] { new object[] { Layer, 0.5, valid } }, new object[][] { new object[] { Layer, 2147483648L, valid } }, new object?[][] { new object?[] { Layer, 0, null } }, new object[][] { new object[] { Layer, 0, 1 } }];
        foreach (var block in badBlocks) await RejectBlock(path, pending, JsonSerializer.SerializeToElement(block));
        // Bad base64 text includes empty input, lengths that are not a multiple of 14 bytes,
        // misplaced or extra padding, foreign or space characters, and altered trailing
        // characters. The last entry is 700,014 bytes, which is 50,001 cells.
        string[] bad = ["", "AAAA", valid[..^1], valid + "=", valid.Replace('A', '-'), " " + valid, valid.Replace('A', ' '), valid[..^2] + "B=", GoldenBase64[..^3] + "B==",
            valid[..3] + "=" + valid[4..], Convert.ToBase64String(new byte[13]), Convert.ToBase64String(new byte[15]), Convert.ToBase64String(new byte[700014])];
        foreach (var payload in bad) await RejectBlock(path, pending, JsonSerializer.SerializeToElement(new object[][] { new object[] { Layer, 0, payload } }));
        // Each bad cell sits in origin 1 after a valid origin-0 group, so rejection must also undo
        // origin 0. The cases break these rules: status 1 needs presence and a finite value,
        // statuses 2..4 carry no value, Complete uses destination -1 with no presence, and
        // destinations stay in 0..6.
        foreach (var invalid in new Wire[] { new(-2, 1, 1), new(0, 0), new(0, 6), new(0, 255), new(0, 1, 2), new(0, 1, 255), new(0, 3, 0, 1), new(0, 3, 0, long.MinValue), new(0, 1, 1, BitConverter.DoubleToInt64Bits(double.PositiveInfinity)),
            new(0, 1, 1, BitConverter.DoubleToInt64Bits(double.NegativeInfinity)), new(0, 1, 1, BitConverter.DoubleToInt64Bits(double.NaN)), new(0, 1, 0), new(0, 2, 1, BitConverter.DoubleToInt64Bits(1)), new(0, 3, 1),
            new(0, 4, 1), new(-1, 5, 1), new(0, 5), new(-1, 1, 1), new(7, 1, 1) })
            await RejectBlock(path, pending, JsonSerializer.SerializeToElement(new[] { Group(0, new Wire(0, 1, 1)), Group(1, invalid) }));
        // Rejected block-level cases: an unknown layer, origin 7 past the seven zones, cells after
        // an origin's Complete in the same block, a second Complete, and the same destination sent
        // twice.
        await RejectBlock(path, pending, JsonSerializer.SerializeToElement(new[] { new object[] { "unknown", 0, valid } }));
        await RejectBlock(path, pending, JsonSerializer.SerializeToElement(new[] { new object[] { Layer, 7, valid } }));
        await RejectBlock(path, pending, JsonSerializer.SerializeToElement(new[] { Group(0, Complete), new object[] { Layer, 0, valid } }));
        await RejectBlock(path, pending, JsonSerializer.SerializeToElement(new[] { Group(0, Complete), Group(0, Complete) }));
        await RejectBlock(path, pending, JsonSerializer.SerializeToElement(new object[][] { new object[] { Layer, 0, valid }, new object[] { Layer, 0, valid } }));
        // Two groups of 25,001 cells make 50,002 cells in one block, just over the 50,000 accepted
        // later.
        var tooMany = Pack(Enumerable.Repeat(new Wire(0, 1, 1), 25001).ToArray());
        await RejectBlock(path, pending, JsonSerializer.SerializeToElement(new[] { new object[] { Layer, 0, tooMany }, new object[] { Layer, 1, tooMany } }));
        await Reject(() => MatrixStore.AppendAsync(path, pending, packed, default), "Packed arrays require an explicit encoding.");
        await Reject(() => MatrixStore.AppendAsync(path, pending, objects, default, "packed-origin-v1"), "Object rows are not packed groups.");
        // The token is cancelled before the call, so the append must fail before it writes
        // anything.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await Reject(() => MatrixStore.AppendAsync(path, pending, packed, cancelled.Token, "packed-origin-v1"), "Cancelled append rejected.");
        Check(Execute(path, "SELECT COUNT(*) FROM ms_matrix_rows WHERE run_id=$run", pending) == "0", "Rejected/cancelled blocks have no durable cells.");

        var empty = JsonSerializer.SerializeToElement(Array.Empty<object>());
        // The full JSON arguments are built to exactly 1,048,575 and 1,048,576 UTF-8 bytes, and
        // both must be accepted with empty rows.
        foreach (var size in new[] { 1_048_575, 1_048_576 })
        {
            var args = SizedArguments(path, pending, empty, "packed-origin-v1", size);
            var ack = await MatrixNativeCommands.DispatchAsync("matrix_append", args);
            Check(ack.GetProperty("ok").GetBoolean(), "At-limit packed argument bytes accepted.");
        }
        await Reject(() => MatrixNativeCommands.DispatchAsync("matrix_append", SizedArguments(path, pending, empty, "packed-origin-v1", 1_048_577)), "Over-limit packed arguments rejected.");
        // The same 1,048,577-byte size that packed rejects must still pass with tuple-v1.
        var tupleAck = await MatrixNativeCommands.DispatchAsync("matrix_append", SizedArguments(path, pending, empty, "tuple-v1", 1_048_577));
        Check(tupleAck.GetProperty("ok").GetBoolean(), "Existing tuple argument-size behavior remains unchanged.");
        // Commits origin 0's first two cells as the acknowledged prefix used below.
        await Append(path, pending, JsonSerializer.SerializeToElement(new[] { Group(0, golden[..2]) }));
        var prefix = PayloadIdentity(path, pending);
        // The block writes origin 1 first and then repeats golden[0] for origin 0. The failure
        // must undo the origin-1 write as well, which the prefix comparison confirms.
        await Reject(() => Append(path, pending, JsonSerializer.SerializeToElement(new[] { Group(1, new Wire(0, 1, 1)), Group(0, golden[0]) })), "Duplicate in a later group rolls back earlier writes in this block.");
        Check(PayloadIdentity(path, pending) == prefix, "Previously acknowledged prefix unchanged after failure.");
        await Reject(() => MatrixStore.CompleteAsync(path, pending), "Incomplete origins cannot publish.");
        var remaining = new List<object[]> { Group(0, golden[2..]) };
        remaining.AddRange(Enumerable.Range(1, 6).Select(i => Group(i, Complete)));
        await Append(path, pending, JsonSerializer.SerializeToElement(remaining));
        await Reject(() => Append(path, pending, JsonSerializer.SerializeToElement(new[] { Group(0, new Wire(0, 1, 1)) })), "Sealed origin rejects later cells.");
        // A run filled in two appends must persist the same bytes as the single-block version-2
        // baseline.
        await MatrixStore.CompleteAsync(path, pending); Check(PayloadIdentity(path, pending) == baselinePayload, "Split/retried packed append has identical persisted bytes.");

        var stale = await MatrixStore.BeginAsync(path, project.Revision, zones, layers);
        // Raising the project revision after BeginAsync makes the run's source revision stale. The
        // finally block restores it so later runs begin at the original revision.
        Execute(path, "UPDATE project_state SET revision=revision+1 WHERE singleton=1");
        try { await Reject(() => Append(path, stale, packed), "Stale source revision rejected."); }
        finally { Execute(path, "UPDATE project_state SET revision=revision-1 WHERE singleton=1"); }
        Check(Execute(path, "SELECT COUNT(*) FROM ms_matrix_rows WHERE run_id=$run", stale) == "0", "Stale run has no appended cells.");
        await MatrixStore.AbortAsync(path, stale);

        var wideZones = JsonSerializer.SerializeToElement(Enumerable.Range(0, 224).Select(i => new { label = i.ToString() }));
        var wide = await MatrixStore.BeginAsync(path, project.Revision, wideZones, layers);
        // 223 full origins of 224 cells plus 48 cells for origin 223 gives 223 × 224 + 48 = 50,000
        // cells.
        var wideRows = JsonSerializer.SerializeToElement(Enumerable.Range(0, 224).Select(origin => Group(origin,
            Enumerable.Range(0, origin == 223 ? 48 : 224).Select(destination => new Wire(destination, 1, 1, BitConverter.DoubleToInt64Bits(1))).ToArray())).ToArray());
        using (var cancel = new CancellationTokenSource())
        {
            // Cancels after 1 ms, while the large append may be running. Either way, the call must
            // throw and leave no rows.
            cancel.CancelAfter(1);
            await Reject(() => MatrixStore.AppendAsync(path, wide, wideRows, cancel.Token, "packed-origin-v1"), "In-flight bounded append cancellation rejected.");
        }
        Check(Execute(path, "SELECT COUNT(*) FROM ms_matrix_rows WHERE run_id=$run", wide) == "0", "Cancelled bounded append has no partial origin writes.");
        var native = await MatrixNativeCommands.DispatchAsync("matrix_append", JsonSerializer.SerializeToElement(new { projectPath = path, runId = wide, encoding = "packed-origin-v1", rows = wideRows }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        Check(native.GetProperty("ok").GetBoolean(), "Actual native command accepts a bounded50000-cell packed message.");
        Check(Execute(path, "SELECT SUM(stored) FROM ms_matrix_rows WHERE run_id=$run", wide) == "50000", "Exact native50000-cell boundary accepted.");
        // Only the Complete markers are still missing after the native append, so this seals all
        // 224 origins.
        await Append(path, wide, JsonSerializer.SerializeToElement(Enumerable.Range(0, 224).Select(i => Group(i, Complete))));
        Check((await MatrixStore.CompleteAsync(path, wide)).Layers.Single().Total == 50000, "Full bounded append completion preserves totals.");
        Console.WriteLine("Matrix packed append checks passed (transport parity, v1/v2, golden bits, malformed, rollback, cancellation, size boundaries). Fixture: " + path);
    }

    /// <summary>
    /// Builds one packed row in the layer/origin/base64 form the packed encoding expects.
    /// </summary>
    private static object[] Group(int origin, params Wire[] cells) => [Layer, origin, Pack(cells)];
    /// <summary>
    /// Presence 0 maps to null, so value-less statuses and Complete serialize without a number.
    /// </summary>
    private static double? Value(Wire cell) => cell.Presence == 0 ? null : BitConverter.Int64BitsToDouble(cell.Bits);
    /// <summary>
    /// Only statuses 1..5 occur in the fixtures passed here, and any other value throws.
    /// </summary>
    private static string Status(byte status) => status switch { 1 => "value", 2 => "zero", 3 => "missing", 4 => "unavailable", 5 => "complete", _ => throw new InvalidOperationException() };
    private static string Pack(params Wire[] cells)
    {
        // Each cell takes 14 bytes: a 4-byte destination, a status byte, a presence byte and 8
        // value bytes. The checked multiply throws if the array length would overflow.
        byte[] data = new byte[checked(cells.Length * 14)];
        for (var i = 0; i < cells.Length; i++)
        {
            var span = data.AsSpan(i * 14, 14);
            var cell = cells[i];
            BinaryPrimitives.WriteInt32LittleEndian(span, cell.Destination);
            span[4] = cell.Status;
            span[5] = cell.Presence;
            BinaryPrimitives.WriteInt64LittleEndian(span[6..], cell.Bits);
        }
        return Convert.ToBase64String(data);
    }
    /// <summary>
    /// Returns arguments whose UTF-8 JSON text is exactly the requested number of bytes.
    /// </summary>
    private static JsonElement SizedArguments(string path, string run, JsonElement rows, string encoding, int bytes)
    {
        // The label holds multibyte characters, so size has to be measured in bytes rather than
        // string length.
        string With(string padding) => JsonSerializer.Serialize(new { projectPath = path, runId = run, encoding, rows, label = "é🚲", padding }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        var skeleton = With("");
        // Each 'a' adds one byte. For example, a 300-byte skeleton and a 1,048,576 target need
        // 1,048,276 padding characters.
        var padding = bytes - Encoding.UTF8.GetByteCount(skeleton);
        Check(padding >= 0, "Sized fixture must fit metadata.");
        var text = With(new string('a', padding));
        Check(Encoding.UTF8.GetByteCount(text) == bytes, "Exact full-arguments UTF-8 fixture size.");
        // The exact-size text is parsed back so the dispatcher receives the same bytes that were
        // counted.
        return JsonSerializer.Deserialize<JsonElement>(text);
    }
    private static Task Append(string path, string run, JsonElement rows) => MatrixStore.AppendAsync(path, run, rows, default, "packed-origin-v1");
    /// <summary>
    /// Every rejected block must leave the pending run with no rows at all, which also proves that
    /// earlier failures were rolled back.
    /// </summary>
    private static async Task RejectBlock(string path, string pending, JsonElement rows)
    {
        await Reject(() => Append(path, pending, rows), "Malformed packed block rejected.");
        Check(Execute(path, "SELECT COUNT(*) FROM ms_matrix_rows WHERE run_id=$run", pending) == "0", "Failed block is atomic across origins.");
    }
    private static string PayloadIdentity(string path, string run) =>
        Execute(path, "SELECT group_concat(hex(payload),'|') FROM (SELECT payload FROM ms_matrix_rows WHERE run_id=$run ORDER BY layer_id,origin)", run);
    private static string Execute(string path, string sql, string? run = null)
    {
        // Pooling is off, so each call opens a new connection to the database file, which shows
        // only committed data and keeps no handle open afterwards.
        var builder = new SqliteConnectionStringBuilder { DataSource = Path.Combine(path, "project.sqlite"), Pooling = false };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        if (run is not null) command.Parameters.AddWithValue("$run", run);
        // A null scalar becomes an empty string, and numbers use invariant formatting so counts
        // compare as plain digits.
        return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
    }
    private static void Check(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }
    private static async Task Reject(Func<Task> action, string message)
    {
        try { await action(); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OperationCanceledException or SqliteException or InvalidDataException) { return; }
        throw new InvalidOperationException(message);
    }
    /// <summary>
    /// One packed cell. Presence tells whether Bits holds a value, and Bits is the raw IEEE 754
    /// binary64 pattern.
    /// </summary>
    private readonly record struct Wire(int Destination, byte Status, byte Presence = 0, long Bits = 0);
}

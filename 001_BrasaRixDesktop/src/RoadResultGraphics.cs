/*
 * Turns a run's road results into per-tile binary files and per-tile node lists under the project
 * cache, keyed by a 64-character hex identity. FromDatabaseAsync pages result features out of
 * ResultsStore and derives that identity. Prepare either returns the stored index.json for the
 * identity or builds a fresh set in a temporary folder and moves it into place. Build streams each
 * feature into per-tile spool files through a Spool that caps open writers, then Pack rewrites
 * each spool into a columnar .bin file. A process-wide semaphore serializes Prepare, so only one
 * build runs at a time within the process.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class RoadResultGraphics
{
    /// <summary>
    /// Zoom range handed to AddLine and looped over for node files; 9 to 14 gives six levels.
    /// </summary>
    internal const int MinZoom = 9;
    internal const int MaxZoom = 14;
    internal static string Root(string projectPath)
        => Path.Combine(projectPath, "cache", "road-result-graphics-v2");

    /// <summary>
    /// Single-slot gate, held from the cache check through the folder move, so two callers in this
    /// process never build the same identity at once.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Serialized as index.json. Extent is west, south, east, north in unprojected input
    /// coordinates, or empty when no feature was kept; Files holds names relative to the identity
    /// folder.
    /// </summary>
    internal sealed record Manifest(string Key, int Count, int Skipped, double[] Extent, string[] Files);

    internal static Manifest Prepare(
        string projectPath,
        string hash,
        Func<IEnumerable<ArraySegment<byte>>> source,
        Func<int> skipped)
    {
        // Lowercasing lets the uppercase hex from Convert.ToHexString map to the same folder; only
        // 64 hex digits pass, so the key can't carry path separators.
        var key = hash.ToLowerInvariant();
        if (key.Length != 64 || !key.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid result identity.");
        var root = Root(projectPath);
        var folder = Path.Combine(root, key);
        var manifest = Path.Combine(folder, "index.json");
        Gate.Wait();
        try
        {
            foreach (var path in new[] { projectPath, Path.Combine(projectPath, "cache"), root, folder, manifest })
            {
                // Each level from the project down to the manifest is checked; a reparse point at
                // any of them aborts before anything is read or written.
                if (Path.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("Result graphics must stay in the project cache.");
            }
            // A finished folder is reused as is; source and skipped are never invoked in that
            // case.
            if (File.Exists(manifest))
                return JsonSerializer.Deserialize<Manifest>(File.ReadAllBytes(manifest))!;
            Directory.CreateDirectory(root);
            // Building under a unique name beside the final folder means a half-written result
            // never appears under the key.
            var temporary = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            Directory.CreateDirectory(temporary);
            try
            {
                var result = Build(temporary, key, source(), skipped);
                File.WriteAllBytes(Path.Combine(temporary, "index.json"), JsonSerializer.SerializeToUtf8Bytes(result));
                // If the move fails but the manifest now exists, another writer finished the same
                // key first; this call still returns its own freshly built result.
                try { Directory.Move(temporary, folder); }
                catch (IOException) when (File.Exists(manifest)) { }
                return result;
            }
            finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
        }
        finally { Gate.Release(); }
    }

    internal sealed record DatabaseResult(string Project, long Revision, string Run, Manifest Manifest);

    internal static async Task<DatabaseResult> FromDatabaseAsync(string path, JsonElement args)
    {
        // Paging below always begins with this first page; any later start would leave rows out of
        // the cached graphics.
        if (args.GetProperty("afterOrdinal").GetInt32() != -1)
            throw new InvalidDataException("The graphic source must start at the first result row.");
        var skipped = 0;
        var first = await ResultsStore.DispatchLegacyAsync(path, "map", args);
        var run = first.GetProperty("runId").GetString()!;
        var project = first.GetProperty("projectId").GetString()!;
        var revision = first.GetProperty("revision").GetInt64();
        // The identity covers project, source revision and run only, so those three values reuse
        // one cache folder whatever the other args are.
        var materialised = JsonSerializer.Serialize(new { project, sourceRevision = first.GetProperty("sourceRevision").GetInt64(), run });
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(materialised)));
        // Lazy iterator: pages after the first are fetched only while Build enumerates it, by
        // blocking on the async dispatch, and skipped keeps growing until the last page is read.
        IEnumerable<ArraySegment<byte>> Rows()
        {
            var page = first; int after = -1;
            while (true)
            {
                skipped += page.GetProperty("skipped").GetInt32();
                foreach (var feature in page.GetProperty("features").EnumerateArray())
                    yield return new ArraySegment<byte>(Encoding.UTF8.GetBytes(feature.GetRawText()));
                if (!page.GetProperty("hasMore").GetBoolean()) break;
                var next = page.GetProperty("nextOrdinal").GetInt32();
                // The cursor must strictly increase; after a page ending at 4999, a nextOrdinal of
                // 4999 or less throws instead of looping forever.
                if (next <= after)
                    throw new InvalidDataException("Result cursor did not advance.");
                after = next;
                var request = JsonNode.Parse(args.GetRawText())!.AsObject();
                // Later requests copy the caller's args and override only the cursor and a page
                // size of 5000.
                request["afterOrdinal"] = after; request["limit"] = 5000;
                page = ResultsStore.DispatchLegacyAsync(path, "map", JsonSerializer.SerializeToElement(request)).GetAwaiter().GetResult();
            }
        }
        // skipped is passed as a delegate because its value is final only after Rows has been
        // fully enumerated inside Build.
        var manifest = Prepare(path, key, Rows, () => skipped);
        return new DatabaseResult(project, revision, run, manifest);
    }

    private static Manifest Build(string folder, string key, IEnumerable<ArraySegment<byte>> rows, Func<int> skipped)
    {
        // Bounds start inverted so the first point sets them; they track unprojected x and y.
        double west = 180, south = 90, east = -180, north = -90; int count = 0;
        using var spool = new Spool(folder);
        var nodes = new Dictionary<string, (double X, double Y)>();
        foreach (var row in rows)
        {
            using var document = JsonDocument.Parse(row.AsMemory());
            var root = document.RootElement;
            var properties = root.GetProperty("properties");
            var coordinates = root.GetProperty("geometry").GetProperty("coordinates");
            // Features with fewer than two positions are dropped and not counted.
            if (coordinates.GetArrayLength() < 2)
                continue;
            var points = new (double X, double Y)[coordinates.GetArrayLength()];
            int index = 0;
            foreach (var coordinate in coordinates.EnumerateArray())
            {
                var x = coordinate[0].GetDouble(); var y = coordinate[1].GetDouble();
                points[index++] = BrasaRixRenderCache.Project(x, y);
                west = Math.Min(west, x); east = Math.Max(east, x);
                south = Math.Min(south, y); north = Math.Max(north, y);
            }
            var ordinal = properties.GetProperty("ordinal").GetInt32();
            string roadName = properties.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString() ?? "" : "";
            // Missing or non-numeric properties become NaN, which is written through unchanged.
            double Number(string name) => properties.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : double.NaN;
            bool Known(string name) => properties.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
            // The first position seen for a node id wins; later features sharing that id don't
            // move it.
            void Remember(string name, JsonElement position) { if (properties.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number) nodes.TryAdd(value.ToString(), (position[0].GetDouble(), position[1].GetDouble())); }
            var flow = Number("flow"); var speed = Number("speedKph"); var time = Number("timeSeconds"); var length = Number("lengthMetres");
            // Metres per second times 3.6 gives km/h: 1000 m over 60 s yields 60.
            var actual = time > 0 && length > 0 ? length / time * 3.6 : double.NaN;
            // Value 1 for directionKnown, 2 for oneWay; both true gives 3.
            var flags = (Known("directionKnown") ? 1 : 0) | (Known("oneWay") ? 2 : 0);
            Remember("tail", coordinates[0]);
            Remember("head", coordinates[points.Length - 1]);
            // Each callback call appends one record to the spool named by zoom, column and row;
            // this field order must match the read order in Pack.
            BrasaRixRenderCache.AddLine(points, "links:result", (z, x, y, a, path) =>
            {
                var writer = spool.Get($"{z}-{x}-{y}");
                writer.Write(ordinal); writer.Write(flags);
                writer.Write(flow); writer.Write(speed); writer.Write(actual); writer.Write(length); writer.Write(time); writer.Write(roadName);
                writer.Write(path.Points.Length); foreach (var point in path.Points) { writer.Write(point.Longitude); writer.Write(point.Latitude); }
            }, MinZoom, MaxZoom);
            count++;
        }
        // Closes every writer so the .tmp files are complete before Pack reads them; the using
        // disposal later finds nothing left open.
        spool.Dispose();
        var files = new List<string>();
        foreach (var tile in spool.Keys) { Pack(folder, tile); files.Add(tile + ".bin"); }
        for (int z = MinZoom; z <= MaxZoom; z++)
        {
            int size = 1 << z;
            // Nodes are bucketed per zoom by scaling the projected point by the tile count and
            // clamping; at zoom 9 a projected X of 0.5 lands in column 256.
            foreach (var group in nodes.GroupBy(entry => { var point = BrasaRixRenderCache.Project(entry.Value.X,entry.Value.Y); return $"{z}-{Math.Clamp((int)(point.X*size),0,size-1)}-{Math.Clamp((int)(point.Y*size),0,size-1)}-n.json"; }))
            {
                using (var output = File.Create(Path.Combine(folder, group.Key)))
                using (var writer = new Utf8JsonWriter(output))
                {
                    writer.WriteStartArray();
                    foreach (var entry in group)
                    {
                        // Each node is written as [id, x, y] using its unprojected coordinates.
                        writer.WriteStartArray(); writer.WriteStringValue(entry.Key); writer.WriteNumberValue(entry.Value.X); writer.WriteNumberValue(entry.Value.Y); writer.WriteEndArray();
                    }
                    writer.WriteEndArray();
                }
                files.Add(group.Key);
            }
        }
        // skipped is read only now, after the rows are exhausted.
        return new Manifest(key, count, skipped(), count > 0 ? [west, south, east, north] : [], files.ToArray());
    }

    /// <summary>
    /// Converts one append-only record spool into column arrays, deleting the spool afterwards.
    /// </summary>
    private static void Pack(string folder, string tile)
    {
        var temporary = Path.Combine(folder, tile + ".tmp");
        using (var reader = new BinaryReader(File.OpenRead(temporary)))
        using (var output = new BinaryWriter(File.Create(Path.Combine(folder, tile + ".bin"))))
        {
            var ordinals = new List<int>(); var flags = new List<int>();
            var flows = new List<double>(); var speeds = new List<double>(); var actuals = new List<double>(); var lengths = new List<double>();
            var offsets = new List<int> { 0 }; var points = new List<double>(); var times = new List<double>(); var names = new List<int>();
            var strings = new Dictionary<string, int>(StringComparer.Ordinal);
            using var table = new MemoryStream();
            using var tableWriter = new BinaryWriter(table, Encoding.UTF8, true);
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                ordinals.Add(reader.ReadInt32()); flags.Add(reader.ReadInt32());
                flows.Add(reader.ReadDouble()); speeds.Add(reader.ReadDouble()); actuals.Add(reader.ReadDouble()); lengths.Add(reader.ReadDouble()); times.Add(reader.ReadDouble());
                var name = reader.ReadString();
                // Names are deduplicated: each distinct name is stored once in the table as an
                // int32 byte length plus UTF-8 bytes, and records keep its byte offset.
                if (!strings.TryGetValue(name, out var offset))
                {
                    offset = checked((int)table.Position);
                    strings.Add(name, offset);
                    var bytes = Encoding.UTF8.GetBytes(name);
                    tableWriter.Write(bytes.Length); tableWriter.Write(bytes);
                }
                names.Add(offset);
                var pointCount = reader.ReadInt32();
                for (int i = 0; i < pointCount; i++) { points.Add(reader.ReadDouble()); points.Add(reader.ReadDouble()); }
                // offsets is a running point count starting at 0, so record i uses points
                // offsets[i] up to offsets[i+1]; it has one more entry than there are records.
                offsets.Add(points.Count / 2);
            }
            // Header: a fixed marker, record count, point count and string table length, followed
            // by the columns in this fixed order, which readers depend on.
            output.Write(0x3254524D);
            output.Write(ordinals.Count);
            output.Write(points.Count / 2);
            output.Write(checked((int)table.Length));
            foreach (var value in flows) output.Write(value);
            foreach (var value in speeds) output.Write(value);
            foreach (var value in actuals) output.Write(value);
            foreach (var value in lengths) output.Write(value);
            foreach (var value in times) output.Write(value);
            foreach (var value in points) output.Write(value);
            foreach (var value in ordinals) output.Write(value);
            foreach (var value in flags) output.Write(value);
            foreach (var value in offsets) output.Write(value);
            foreach (var value in names) output.Write(value);
            table.WriteTo(output.BaseStream);
        }
        File.Delete(temporary);
    }

    /// <summary>
    /// Keeps at most 48 spool files open at once; Keys remembers every tile ever opened so all of
    /// them get packed.
    /// </summary>
    private sealed class Spool(string folder) : IDisposable
    {
        private readonly Dictionary<string, BinaryWriter> open = new();
        private readonly Queue<string> order = new();
        internal readonly HashSet<string> Keys = [];
        internal BinaryWriter Get(string key)
        {
            if (open.TryGetValue(key, out var writer)) return writer;
            // Eviction follows opening order, not recent use; reopening an evicted tile appends,
            // so its earlier records stay intact.
            if (open.Count == 48) { var oldest = order.Dequeue(); open[oldest].Dispose(); open.Remove(oldest); }
            Keys.Add(key); order.Enqueue(key);
            return open[key] = new BinaryWriter(new FileStream(Path.Combine(folder, key + ".tmp"), FileMode.Append, FileAccess.Write, FileShare.None, 32768));
        }
        public void Dispose() { foreach (var writer in open.Values) writer.Dispose(); open.Clear(); }
    }
}

/*
 * Exercises the import side of the desktop application through its public entry points: the OSM
 * modal access policy, a PBF reader fed by hand-built protobuf bytes, multipart file upload
 * streaming, automatic zoning, the regional PBF study-area cut, the Overpass response cache, road
 * import into a project and the road and turn catalogues. Proto, Packed, WriteTinyPbf and PbfBlock
 * assemble real PBF files byte by byte, and several tests then read those files back through
 * different importers. Tests that change BRASARIX_TRANSIT_NODE or BRASARIX_DOWNLOAD_DIRECTORY set
 * the variable before the call and restore the previous value in a finally block. Temp gives each
 * test its own folder, so file output never crosses between tests.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using BrasaRix.Desktop;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace BrasaRix.Tests;

// Shares BRASARIX_TRANSIT_NODE and BRASARIX_GUIDED_CONSTRUCTION_ROOT with TransitTests, so the two never run side by side.
[Collection("transit-node")]
public sealed class ImportTests
{
    /// <summary>
    /// Passes as long as Run returns without throwing; the assertions themselves live in
    /// NamedRoadReentryTests.
    /// </summary>
    [Fact]
    public void NamedRoadReentrySelfTestPasses() => NamedRoadReentryTests.Run();

    /// <summary>
    /// Walks properties["modal_traversal"][mode][side] by casting each level to a dictionary; a
    /// missing key throws KeyNotFoundException and a wrong shape throws InvalidCastException, so
    /// the test fails instead of asserting on a default.
    /// </summary>
    private static Dictionary<string, object?> Traversal(Dictionary<string, object?> properties, string mode, string side) =>
        (Dictionary<string, object?>)((Dictionary<string, object?>)((Dictionary<string, object?>)properties["modal_traversal"]!)[mode]!)[side]!;

    /// <summary>
    /// Runs the policy on a fresh property bag for a two-node way whose second node carries the
    /// given node tags; country defaults to IT, which keeps right, and direction to the way's
    /// drawing direction.
    /// </summary>
    private static Dictionary<string, object?> Apply(Dictionary<string, string> tags, Dictionary<string, string>? node = null, string? country = "IT", string direction = "forward")
    {
        var properties = new Dictionary<string, object?>();
        // The first node always has no tags, so any node control in these tests sits on the second
        // node of the way.
        OsmModalPolicy.Apply(properties, tags, [new(), node ?? new()], country, direction);
        return properties;
    }

    [Fact]
    public void ModalPolicyFollowsTheAccessHierarchyPerSourceDirection()
    {
        // bicycle:forward opens only the way's drawing direction; access=no closes the rest.
        var bike = Apply(new() { ["highway"] = "residential", ["access"] = "no", ["bicycle:forward"] = "yes" });
        Assert.True((bool)Traversal(bike, "bike", "forward")["allowed"]!);
        Assert.False((bool)Traversal(bike, "bike", "backward")["allowed"]!);
        // With no car-specific tag, access=no still governs cars in the forward direction.
        Assert.False((bool)Traversal(bike, "car", "forward")["allowed"]!);
        // motorcar=no closes cars only, and a closed direction has no mean car speed.
        var car = Apply(new() { ["highway"] = "residential", ["motorcar"] = "no", ["motorcycle"] = "yes" }, direction: "backward");
        // The indexer throws when a key is absent, so this also checks that the policy writes velo
        // with a null value rather than leaving it out.
        Assert.Null(car["velo"]);
        // motorcycle=yes keeps motorcycles open backward, at an expected 25 km/h on a residential
        // road.
        Assert.Equal(25.0, Traversal(car, "motorcycle", "backward")["navigation_speed_kmh"]);
        // A oneway road closes the reverse direction to cars but not to pedestrians.
        var oneway = Apply(new() { ["highway"] = "residential", ["oneway"] = "yes" });
        Assert.False((bool)Traversal(oneway, "car", "backward")["allowed"]!);
        Assert.True((bool)Traversal(oneway, "walk", "backward")["allowed"]!);
    }

    [Fact]
    public void ModalPolicyAppliesNodeControlsAndCycleInfrastructureBySide()
    {
        // A dismount node makes cyclists push, which needs pedestrian access of the way.
        var closed = Apply(new() { ["highway"] = "residential", ["foot"] = "no" }, new() { ["bicycle"] = "dismount" });
        Assert.Equal("push", Traversal(closed, "bike", "forward")["travel_mode"]);
        // The way still reports push mode even though foot=no leaves it closed.
        Assert.False((bool)Traversal(closed, "bike", "forward")["allowed"]!);
        var pushed = Apply(new() { ["highway"] = "residential" }, new() { ["bicycle"] = "dismount" });
        // With foot access open, cyclists are pushed at 4.5 km/h.
        Assert.Equal(4.5, Traversal(pushed, "bike", "forward")["navigation_speed_kmh"]);
        // A left cycle lane serves the forward direction where traffic keeps left, the reverse one elsewhere.
        var lane = new Dictionary<string, string> { ["highway"] = "residential", ["cycleway:left"] = "lane" };
        // The side served by the lane gets .65 and the other side stays at 1.0; GB keeps left, so
        // the left lane lies on the forward side.
        Assert.Equal(.65, Traversal(Apply(lane, country: "GB"), "bike", "forward")["choice_factor"]);
        Assert.Equal(1.0, Traversal(Apply(lane, country: "IT"), "bike", "forward")["choice_factor"]);
        Assert.Equal(.65, Traversal(Apply(lane, country: "IT"), "bike", "backward")["choice_factor"]);
        // Signals and access tags split the way; a plain node does not.
        Assert.True(OsmModalPolicy.IsControlNode(new Dictionary<string, string> { ["highway"] = "traffic_signals" }));
        Assert.True(OsmModalPolicy.IsControlNode(new Dictionary<string, string> { ["foot"] = "no" }));
        Assert.False(OsmModalPolicy.IsControlNode(new Dictionary<string, string> { ["highway"] = "bus_stop" }));
    }

    /// <summary>Protobuf fields as the PBF format packs them: varints, length-delimited bytes, zigzag deltas.</summary>
    private static byte[] Proto(params (int Field, object Value)[] fields)
    {
        var stream = new MemoryStream();
        // Writes seven bits per byte, low bits first, with the high bit set on every byte but the
        // last; for example 300 becomes 0xAC 0x02.
        void Varint(ulong value) { for (; value >= 0x80; value >>= 7) stream.WriteByte((byte)(value | 0x80)); stream.WriteByte((byte)value); }
        foreach (var (field, value) in fields)
        {
            // Only a boxed ulong is written as a varint with wire type 0, so every numeric field
            // needs the UL suffix; an int would reach the switch below and throw
            // ArgumentException.
            if (value is ulong number) { Varint((ulong)field << 3); Varint(number); continue; }
            // Byte arrays and strings are length-delimited, and strings are written as UTF-8; any
            // other value throws.
            var bytes = value switch { byte[] raw => raw, string text => Encoding.UTF8.GetBytes(text), _ => throw new ArgumentException() };
            // Key is field << 3 | 2, then the byte length, then the payload; nested messages are
            // passed in as byte[] built by an inner Proto call.
            Varint((ulong)(field << 3 | 2)); Varint((ulong)bytes.Length); stream.Write(bytes);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Encodes a packed repeated varint field; with zigzagDeltas each value is stored as the zigzag
    /// of its difference from the previous one, as the PBF format does for ids, coordinates and
    /// member ids.
    /// </summary>
    private static byte[] Packed(IEnumerable<long> values, bool zigzagDeltas)
    {
        long previous = 0;
        var stream = new MemoryStream();
        foreach (var value in values)
        {
            // Zigzag maps a signed delta d to (d << 1) ^ (d >> 63), so -1 becomes 1, 1 becomes 2
            // and 2 becomes 4; without zigzag the value is cast as is, and a negative value would
            // take ten bytes.
            ulong encoded = zigzagDeltas ? (ulong)(((value - previous) << 1) ^ ((value - previous) >> 63)) : (ulong)value;
            // previous always follows the absolute value, so [1, 2, 3] yields deltas 1, 1, 1 and
            // the bytes 02 02 02.
            previous = value;
            for (; encoded >= 0x80; encoded >>= 7) stream.WriteByte((byte)(encoded | 0x80));
            stream.WriteByte((byte)encoded);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// One zlib-compressed OSMData block: strings "", highway, traffic_signals, residential,
    /// restriction, no_left_turn, from, via, to, type; nodes 1-3 (node 2 a signal), way 10 over
    /// 1-2-3 and restriction relation 100 (from way 10, via node 2, to way 10).
    /// </summary>
    private static void WriteTinyPbf(string path, int? declaredSize = null)
    {
        // Keys and values below are indexes into this table, so highway is 1, traffic_signals 2,
        // residential 3 and type 9; entry 0 is the empty string.
        string[] strings = ["", "highway", "traffic_signals", "residential", "restriction", "no_left_turn", "from", "via", "to", "type"];
        // StringTable field 1 repeats once per string, in array order.
        var table = Proto(strings.Select(text => (1, (object)text)).ToArray());
        // DenseNodes: field 1 holds ids 1-3, fields 8 and 9 hold latitude and longitude in units
        // of 100 nanodegrees (41.9 and 12.4 to 12.6), and field 10 holds keys_vals, where node 1
        // has only a 0 terminator, node 2 has key 1 = value 2 and then 0, and node 3 has 0.
        var dense = Proto((1, Packed([1, 2, 3], true)), (8, Packed([419000000, 419000000, 419000000], true)), (9, Packed([124000000, 125000000, 126000000], true)),
            (10, Packed([0, 1, 2, 0, 0], false)));
        // Way 10 with highway=residential, its refs 1, 2, 3 delta-coded as 1, 1, 1.
        var way = Proto((1, 10UL), (2, Packed([1], false)), (3, Packed([3], false)), (8, Packed([1, 2, 3], true)));
        // Relation 100: keys 9 and 4 with values 4 and 5 give type=restriction and
        // restriction=no_left_turn; role strings 6-8 are from, via and to; member ids 10, 2, 10 go
        // out as deltas 10, -8, 8; member types 1, 0, 1 are way, node and way.
        var relation = Proto((1, 100UL), (2, Packed([9, 4], false)), (3, Packed([4, 5], false)), (8, Packed([6, 7, 8], false)), (9, Packed([10, 2, 10], true)), (10, Packed([1, 0, 1], false)));
        // PrimitiveBlock: string table in field 1, then one primitive group per kind (dense nodes,
        // ways, relations), and granularity 100 in field 17.
        var block = Proto((1, table), (2, Proto((2, dense))), (2, Proto((3, way))), (2, Proto((4, relation))), (17, 100UL));
        var compressed = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable, and the using block must end before ToArray,
        // because the zlib stream writes its final bytes on dispose.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, true)) zlib.Write(block);
        // Blob field 2 is raw_size and field 3 is zlib_data; declaredSize replaces the true block
        // length so a test can declare a size that does not match.
        var blob = Proto((2, (ulong)(declaredSize ?? block.Length)), (3, compressed.ToArray()));
        // BlobHeader: type "OSMData" in field 1 and the blob length in field 3.
        var header = Proto((1, "OSMData"), (3, (ulong)blob.Length));
        using var output = File.Create(path);
        Span<byte> length = stackalloc byte[4];
        // A PBF file block starts with the header length as four big-endian bytes, followed by the
        // header and then the blob.
        BinaryPrimitives.WriteInt32BigEndian(length, header.Length);
        output.Write(length); output.Write(header); output.Write(blob);
    }

    [Fact]
    public void OsmPbfReaderDecodesNodesWaysAndRelationsAndIndexesReferences()
    {
        // A random suffix keeps parallel runs from sharing the file.
        var path = Path.Combine(Path.GetTempPath(), "brasarix-import-" + Guid.NewGuid().ToString("N") + ".osm.pbf");
        try
        {
            WriteTinyPbf(path);
            var nodes = new List<OsmPbfNode>(); var ways = new List<OsmPbfWay>(); var relations = new List<OsmPbfRelation>();
            // The filter passes nodes 2 and 3 only, as the import reads referenced nodes.
            OsmPbfReader.Read(path, ways.Add, nodes.Add, id => id > 1, null!, CancellationToken.None, relations.Add);
            // Node 1 fails the id filter; the other two arrive in file order.
            Assert.Equal([2L, 3L], nodes.Select(node => node.Id));
            // Node 2 decodes from 125000000 and 419000000 times 1e-7 degrees, compared to nine
            // decimals.
            Assert.Equal(12.5, nodes[0].Longitude, 9); Assert.Equal(41.9, nodes[0].Latitude, 9);
            Assert.Equal("traffic_signals", nodes[0].Tags["highway"]);
            // Node 3 had only the terminator in keys_vals, which yields an empty tag set.
            Assert.Empty(nodes[1].Tags);
            // The way keeps its refs packed; DecodeReferenceDeltas sums the zigzag deltas 1, 1, 1
            // back to 1, 2, 3.
            var refs = OsmPbfReader.DecodeReferenceDeltas(Assert.Single(ways).PackedReferenceDeltas);
            Assert.Equal([1L, 2L, 3L], refs);
            Assert.Equal("residential", ways[0].Tags["highway"]);
            var restriction = Assert.Single(relations);
            Assert.Equal("restriction", restriction.Tags["type"]);
            // Member ids are rebuilt from the deltas 10, -8, 8, and types and roles come back from
            // their codes and string indexes.
            Assert.Equal([("way", 10L, "from"), ("node", 2L, "via"), ("way", 10L, "to")], restriction.Members.Select(m => (m.Type, m.Reference, m.Role)));
            // Endpoints count as shared at once; an interior node counts each visit, up to two.
            using var index = new CompactOsmNodeIndex();
            for (int i = 0; i < refs.Length; i++) index.RegisterReference(refs[i], i == 0 || i == refs.Length - 1);
            // Nodes 1 and 3 are ends of the way and start at 2; node 2 has one interior visit.
            Assert.Equal(2, index.GetUsage(1)); Assert.Equal(1, index.GetUsage(2)); Assert.Equal(2, index.GetUsage(3));
            // A second interior visit, as another way passing through would add, raises node 2 to
            // the shared count.
            index.RegisterReference(2, false);
            Assert.Equal(2, index.GetUsage(2));
            // A blob that decompresses to another size than it declares is refused.
            WriteTinyPbf(path, 7);
            // The same path is overwritten with the bad size; the callbacks do nothing, because
            // only the throw is under test.
            Assert.Throws<InvalidDataException>(() => OsmPbfReader.Read(path, _ => { }, _ => { }, null!, null!, CancellationToken.None));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task FileImportStreamsEachUploadedFileThroughTheImporter()
    {
        // The old value is restored in finally; setting null removes the variable when it was not
        // set before.
        var previous = Environment.GetEnvironmentVariable("BRASARIX_TRANSIT_NODE");
        Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_NODE", "node");
        try
        {
            const string boundary = "import-boundary";
            // Builds one multipart section with CRLF line endings; giving a file name turns it
            // into a file part.
            string Part(string name, string value, string? file = null) =>
                $"--{boundary}\r\nContent-Disposition: form-data; name=\"{name}\"" + (file is null ? "" : $"; filename=\"{file}\"") + $"\r\n\r\n{value}\r\n";
            // The names field lists the uploaded files in order as a JSON array, and the body ends
            // with the closing --boundary-- line.
            var body = Part("format", "auto") + Part("names", "[\"stops.csv\",\"area.geojson\"]")
                + Part("file", "name,lon,lat\nA,12.5,41.9\nB,12.6,41.8\n", "stops.csv")
                + Part("file", "{\"type\":\"Polygon\",\"coordinates\":[[[12,41],[13,41],[13,42],[12,41]]]}", "area.geojson") + $"--{boundary}--\r\n";
            var context = new DefaultHttpContext();
            context.Request.Scheme = "http"; context.Request.Host = new HostString("localhost:5000");
            // Origin matches scheme and host, so the upload counts as same-origin; the foreign
            // request below differs only in Origin.
            context.Request.Headers.Origin = "http://localhost:5000";
            context.Request.ContentType = "multipart/form-data; boundary=" + boundary;
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
            var response = new MemoryStream();
            context.Response.Body = response;
            await FileImportWorker.StreamAsync(context, ShellTests.EvteRiaRoot);
            // The response is newline-delimited JSON, so each non-empty line is parsed as its own
            // document.
            var lines = Encoding.UTF8.GetString(response.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => System.Text.Json.JsonDocument.Parse(line).RootElement).ToArray();
            // One layer event per uploaded file in upload order, then a single done event.
            Assert.Equal(["layer", "layer", "done"], lines.Select(line => line.GetProperty("type").GetString()));
            // The CSV holds two rows, A and B, under its header.
            Assert.Equal(2, lines[0].GetProperty("count").GetInt32());
            Assert.Equal("area.geojson", lines[1].GetProperty("name").GetString());
            // A cross-origin upload is refused before anything is read.
            var foreign = new DefaultHttpContext();
            foreign.Request.Scheme = "http"; foreign.Request.Host = new HostString("localhost:5000");
            foreign.Request.Headers.Origin = "http://elsewhere.example"; foreign.Request.ContentType = context.Request.ContentType;
            await FileImportWorker.StreamAsync(foreign, ShellTests.EvteRiaRoot);
            Assert.Equal(403, foreign.Response.StatusCode);
        }
        finally { Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_NODE", previous); }
    }

    /// <summary>
    /// Each call creates a new uniquely named folder under the system temp path.
    /// </summary>
    private static string Temp() => Directory.CreateTempSubdirectory("brasarix-import-").FullName;

    [Fact]
    public Task AutomaticZoningServiceSelfTestPasses() => AutomaticZoningServiceTests.RunAsync(Temp());

    [Fact]
    public Task AutomaticZoningInputStagingSelfTestPasses() => AutomaticZoningInputStagingTests.RunAsync(Temp());

    [Fact]
    public async Task StagedZoningInputRunsTheZoningWorker()
    {
        var root = Temp();
        var fixture = Path.Combine(root, "zoning-input.json");
        // A unit-square boundary with six scattered nodes and no links or buildings, asking for 2
        // coarse and 4 target zones.
        await File.WriteAllTextAsync(fixture, "{\"boundary\":{\"type\":\"Polygon\",\"coordinates\":[[[10,40],[11,40],[11,41],[10,41],[10,40]]]},\"municipalities\":{},\"separators\":{},\"settings\":{\"coarseZones\":2,\"targetZones\":4},\"buildings\":[],\"nodes\":[[10.1,40.1],[10.9,40.2],[10.5,40.9],[10.2,40.7],[10.8,40.8],[10.4,40.4]],\"links\":[]}");
        // The worker writes worker-result.json into root, which the assertions below read.
        await AutomaticZoningInputStagingTests.RunWorkerAsync(ShellTests.EvteRiaRoot, fixture, root);
        using var result = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(root, "worker-result.json")));
        // The zone count matches the targetZones setting of 4.
        Assert.Equal(4, result.RootElement.GetProperty("zones").GetProperty("features").GetArrayLength());
    }

    [Fact]
    public Task AdministrativeAreaCacheSelfTestPasses() => AdministrativeAreaCacheTests.Run(Temp());

    [Fact]
    public Task AutomaticProjectLocationSelfTestPasses() => AutomaticProjectLocationTests.RunAsync(Temp());

    /// <summary>Runs with the application download folder (shared OSM sources, LAU cache) in a temp folder.</summary>
    private static async Task WithDownloads(Func<string, Task> run)
    {
        // run receives root, while the application sees root/Download; that folder is not created
        // here.
        var previous = Environment.GetEnvironmentVariable("BRASARIX_DOWNLOAD_DIRECTORY");
        var root = Temp();
        Environment.SetEnvironmentVariable("BRASARIX_DOWNLOAD_DIRECTORY", Path.Combine(root, "Download"));
        // The previous value is restored even when run throws, so a failing test does not redirect
        // later ones.
        try { await run(root); }
        finally { Environment.SetEnvironmentVariable("BRASARIX_DOWNLOAD_DIRECTORY", previous); }
    }

    [Fact]
    public Task RegionalExtractReuseArtifactsSelfTestPasses() => RegionalExtractReuseTests.VerifyArtifactsAsync(Temp());

    /// <summary>
    /// The lambda ignores root; the reader finds the temp folder through the environment variable
    /// alone.
    /// </summary>
    [Fact]
    public Task EuropeanLauReaderSelfTestPasses() => WithDownloads(_ => EuropeanLauReaderSelfTest.RunAsync());

    [Fact]
    public void PbfSelectionPolygonSelfTestPasses() => OsmPbfProjectImporterTests.VerifySelectionEnvelopeParity();

    [Fact]
    public Task OsmPbfModalPolicySelfTestPasses() => OsmPbfProjectImporterTests.RunModalPolicyAsync(Temp(), null!);

    [Fact]
    public Task RegionalPbfStudyAreaCutTakesTheLocalSourceAndReusesItsExtract() => WithDownloads(async root =>
    {
        var project = Path.Combine(root, "project");
        Directory.CreateDirectory(project);
        // A closed ring from 12.3 to 12.7 east and 41.8 to 42.0 north; it contains every node of
        // the tiny PBF, all at 41.9 north between 12.4 and 12.6 east.
        var geometry = System.Text.Json.JsonSerializer.SerializeToElement(new { type = "Polygon", coordinates = new[] { new[] { new[] { 12.3, 41.8 }, new[] { 12.7, 41.8 }, new[] { 12.7, 42.0 }, new[] { 12.3, 42.0 }, new[] { 12.3, 41.8 } } } });
        // With no shared regional file and no local one there is nothing to cut.
        await Assert.ThrowsAsync<FileNotFoundException>(() => BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(project, "ITF1", geometry, null));
        // An unknown region code fails as invalid data before any file lookup, unlike the
        // missing-file case above.
        await Assert.ThrowsAsync<InvalidDataException>(() => BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(project, "XX00", geometry, null));
        var local = Path.Combine(root, "picked.osm.pbf");
        WriteTinyPbf(local);
        // The first cut from the local file is computed rather than served from cache.
        var fresh = System.Text.Json.JsonSerializer.SerializeToElement(await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(project, "ITF1", geometry, local));
        Assert.False(fresh.GetProperty("cached").GetBoolean());
        Assert.Equal(1, fresh.GetProperty("counts").GetProperty("links").GetInt32());
        // The local file becomes the application-wide regional source of southern Italy.
        Assert.False(File.Exists(local));
        // Region ITF1 maps to sud-latest.osm.pbf in the OSM folder of the download directory.
        Assert.Equal(Path.Combine(root, "Download", "OSM", "sud-latest.osm.pbf"), fresh.GetProperty("sourcePath").GetString());
        using (var extract = System.Text.Json.JsonDocument.Parse(BrasaRixProjectStore.OpenRegionalPbfExtract(project)))
            Assert.Equal(1, extract.RootElement.GetProperty("links").GetArrayLength());
        // With no local file given, the same region and geometry are answered from the stored
        // extract.
        var again = System.Text.Json.JsonSerializer.SerializeToElement(await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(project, "ITF1", geometry, null));
        Assert.True(again.GetProperty("cached").GetBoolean());
    });

    [Fact]
    public async Task EuropeanAreaCatalogueChecksEachLevelsParentCode()
    {
        // In these cases the parent code has no characters at level 0, two at level 2, four at
        // level 3 and five at level 4.
        Assert.True(EuropeanAreaCatalogue.IsValidQuery(0, "") && EuropeanAreaCatalogue.IsValidQuery(2, "IT") && EuropeanAreaCatalogue.IsValidQuery(3, "ITF1") && EuropeanAreaCatalogue.IsValidQuery(4, "ITF14"));
        // A parent whose length does not fit its level is refused.
        Assert.False(EuropeanAreaCatalogue.IsValidQuery(1, "I") || EuropeanAreaCatalogue.IsValidQuery(2, "ITF") || EuropeanAreaCatalogue.IsValidQuery(4, "ITF1"));
        using var bad = System.Text.Json.JsonDocument.Parse("{\"level\":3,\"parent\":\"IT\"}");
        // The JSON overload applies the same level and parent check and throws instead of
        // returning false.
        Assert.Throws<InvalidDataException>(() => EuropeanAreaCatalogue.Options(bad.RootElement));
        // An unknown province lists no municipalities, and a region the catalogue lacks has no members.
        Assert.Empty(EuropeanAreaCatalogue.Options(4, "ZZ999"));
        using var selection = System.Text.Json.JsonDocument.Parse("{\"country\":\"ZZ\",\"region\":\"ZZ99\"}");
        Assert.Throws<InvalidDataException>(() => EuropeanAreaCatalogue.Members(selection.RootElement));
        // The municipality items of a box are fetched only for a box whose minimum corner lies below its maximum one.
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopCommandRouter.DispatchAsync("fetch_european_lau_items",
            System.Text.Json.JsonSerializer.SerializeToElement(new { bbox = new[] { 13.0, 41.0, 12.0, 42.0 } }), null));
    }

    [Fact]
    public Task AdministrativeAreaResolvesACustomFootprintThroughTheDesktopRouting() => WithDownloads(async root =>
    {
        System.Text.Json.JsonElement Args(object value) => System.Text.Json.JsonSerializer.SerializeToElement(value);
        // A closed triangle used as the custom study footprint.
        var polygon = new { type = "Polygon", coordinates = new[] { new[] { new[] { 10.0, 40.0 }, new[] { 11.0, 40.0 }, new[] { 11.0, 41.0 }, new[] { 10.0, 40.0 } } } };
        var request = Args(new { selection = new { countryCode = "IT", regionCode = "ITF1" }, study = new { geometry = polygon } });
        var resolved = await DesktopCommandRouter.DispatchAsync("resolve_administrative_area", request, null);
        Assert.True(resolved.GetProperty("ok").GetBoolean());
        // The custom footprint comes back as a single municipality feature whose source is custom.
        Assert.Equal("custom", Assert.Single(resolved.GetProperty("municipalities").GetProperty("features").EnumerateArray()).GetProperty("properties").GetProperty("source").GetString());
        // The same request is answered again from the administrative area cache.
        Assert.True(System.Text.Json.JsonElement.DeepEquals(resolved, await DesktopCommandRouter.DispatchAsync("resolve_administrative_area", request, null)));
        // Codes that are not plain identifiers never reach the runtime; an area the runtime cannot resolve is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopCommandRouter.DispatchAsync("resolve_administrative_area", Args(new { selection = new { regionCode = "../IT" } }), null));
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopCommandRouter.DispatchAsync("resolve_administrative_area", Args(new { selection = new { regionCode = "ITF1" } }), null));
    });

    [Fact]
    public Task GuidedModelBuildRunsEachWorkerStepThroughTheNativeHandlers() => WithDownloads(async root =>
    {
        var previous = Environment.GetEnvironmentVariable("BRASARIX_TRANSIT_NODE");
        Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_NODE", "node");
        try
        {
            var area = Path.Combine(root, "area.geojson");
            await File.WriteAllTextAsync(area, "{\"type\":\"Polygon\",\"coordinates\":[[[12.3,41.8],[12.7,41.8],[12.7,42.0],[12.3,42.0],[12.3,41.8]]]}");
            var local = Path.Combine(root, "sud-latest.osm.pbf");
            WriteTinyPbf(local);
            var project = Path.Combine(root, "guided");
            var steps = new List<string>();
            // The zoning steps go through the desktop routing; the project is created without the user's recent-project list, and
            // the tiny source is cut by the study-area cut, since the routing's verified regional import refuses so short a file.
            async Task<object> Dispatch(string command, System.Text.Json.JsonElement arguments)
            {
                // Records every command so the step order can be checked afterwards.
                steps.Add(command);
                // Zoning commands go to the real router; the two project steps are handled here,
                // and any other command throws so that an unexpected step fails the test.
                if (AutomaticZoningService.Handles(command) || AutomaticZoningInputStaging.Handles(command)) return await DesktopCommandRouter.DispatchAsync(command, arguments, null);
                return command switch
                {
                    "create_project" => await BrasaRixProjectStore.CreateAsync(arguments.GetProperty("projectPath").GetString()!, "guided", "Guided", arguments.GetProperty("model")),
                    "prepare_regional_pbf_study_area" => await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(arguments.GetProperty("projectPath").GetString()!,
                        arguments.GetProperty("region").GetString()!, arguments.GetProperty("geometry"), arguments.GetProperty("localSourcePath").GetString()),
                    _ => throw new InvalidOperationException("Unexpected guided step " + command),
                };
            }
            // The reuse policy with a local source path sends the tiny file to the study-area cut,
            // and zoneCount 4 is checked against the result.
            var guided = System.Text.Json.JsonSerializer.SerializeToElement(new { runId = "guided-test", projectPath = project, projectName = "Guided", studyArea = new { country = "IT", region = "ITF1" },
                customStudyArea = area, pbfSourcePolicy = "reuse", localSourcePath = local, zoneCount = 4 });
            // Dispatch is the command callback through which the process issues every step.
            var result = System.Text.Json.JsonSerializer.SerializeToElement(await GuidedModelProcess.RunAsync(guided, new Uri("http://localhost:5000/"), ShellTests.EvteRiaRoot, Dispatch, null, CancellationToken.None));
            Assert.Equal("completed", result.GetProperty("job").GetProperty("status").GetString());
            Assert.Equal(4, result.GetProperty("zones").GetInt32());
            // The exact order: area resolution, project creation, the PBF cut, three zoning input
            // stages in begin, append, complete order, and then the zoning build.
            Assert.Equal(["resolve_administrative_area", "create_project", "prepare_regional_pbf_study_area", "begin_automatic_zoning_input", "append_automatic_zoning_input",
                "complete_automatic_zoning_input", "build_automatic_zoning"], steps);
            // The zoning report lands under the project's reports folder in a run folder named
            // zoning-test.
            Assert.True(File.Exists(Path.Combine(project, "reports", "automatic-zoning", "zoning-test", "result.json")));
            // A finished run can no longer be cancelled.
            var cancel = await DesktopCommandRouter.DispatchAsync("cancel_desktop_guided_model", System.Text.Json.JsonSerializer.SerializeToElement(new { runId = "guided-test" }), null);
            Assert.False(cancel.GetProperty("cancellationRequested").GetBoolean());
        }
        finally { Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_NODE", previous); }
    });

    [Fact]
    public Task OverpassCacheKeepsOnlyCompleteResponsesUnderPlainKeys() => WithDownloads(async root =>
    {
        var project = Path.Combine(root, "project");
        using (var model = System.Text.Json.JsonDocument.Parse("{\"infos\":{\"name\":\"Overpass\"}}"))
            await BrasaRixProjectStore.CreateAsync(project, "overpass", "Overpass", model.RootElement);
        Stream Text(string value) => new MemoryStream(Encoding.UTF8.GetBytes(value));
        // Three distinct 64-character keys, each made of one repeated letter.
        string key = new('a', 64), other = new('b', 64), legacy = new('c', 64);
        // A saved response goes to the shared Overpass folder under the download directory, not
        // into the project.
        await OverpassProjectCache.SaveAsync(project, key, Text("{\"elements\":[{\"id\":1}]}"), CancellationToken.None);
        // An upper-case key names the same file.
        await using (var cached = await OverpassProjectCache.OpenAsync(project, key.ToUpperInvariant()))
            Assert.Contains("\"id\":1", await new StreamReader(cached!).ReadToEndAsync());
        // A response with a remark or without elements is refused and leaves the cached one in place.
        await Assert.ThrowsAsync<InvalidDataException>(() => OverpassProjectCache.SaveAsync(project, key, Text("{\"elements\":[],\"remark\":\"timeout\"}"), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => OverpassProjectCache.SaveAsync(project, other, Text("{\"nodes\":[]}"), CancellationToken.None));
        // The refused save stored nothing under its key.
        Assert.Null(await OverpassProjectCache.OpenAsync(project, other));
        // This key is also 64 characters, but it holds path characters and is refused as invalid
        // data rather than reported as missing.
        await Assert.ThrowsAsync<InvalidDataException>(() => OverpassProjectCache.OpenAsync(project, "../" + new string('a', 61)));
        // After one accepted save and two refused ones, exactly one file exists.
        Assert.Single(Directory.GetFiles(Path.Combine(root, "Download", "Overpass")));
        // A recent response in the project's old cache folder is carried forward; an expired one is absent.
        var folder = Directory.CreateDirectory(Path.Combine(project, "cache", "overpass-v1")).FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, legacy + ".json"), "{\"elements\":[]}");
        // The old-folder file has just been written, so it is recent enough to be returned.
        await using (var carried = await OverpassProjectCache.OpenAsync(project, legacy)) Assert.NotNull(carried);
        await File.WriteAllTextAsync(Path.Combine(folder, other + ".json"), "{\"elements\":[]}");
        // Backdating by eight days puts the file past the age that the old folder is still read
        // for.
        File.SetLastWriteTimeUtc(Path.Combine(folder, other + ".json"), DateTime.UtcNow.AddDays(-8));
        Assert.Null(await OverpassProjectCache.OpenAsync(project, other));
    });

    [Fact]
    public async Task OsmPbfImportPublishesRoadsSignalsAndTurnRestrictions()
    {
        var root = Temp();
        var project = Path.Combine(root, "project");
        // A model with empty collections and a residential link type with speed 30 and capacity
        // 800.
        using var model = System.Text.Json.JsonDocument.Parse("{\"infos\":{\"name\":\"PBF\"},\"nodes\":[],\"links\":[],\"turns\":[],\"restrictions\":[],\"signals\":[],\"ltyps\":{\"residential\":{\"id\":\"residential\",\"deck\":\"links_road\",\"fund\":{\"sped\":30,\"capa\":800},\"car\":{\"routing\":1}}}}");
        var created = await BrasaRixProjectStore.CreateAsync(project, "pbf", "PBF", model.RootElement);
        var pbf = Path.Combine(root, "roads.osm.pbf");
        WriteTinyPbf(pbf);
        // The revision returned by CreateAsync is passed along with the list of PBF files.
        var result = await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(project, created.Revision, [pbf]);
        var loaded = await BrasaRixProjectStore.LoadAsync(project);
        // One way, three nodes and one signal; splitting at the signal gives two segments, each
        // imported in both directions as four links.
        Assert.Equal((1, 3, 4, 1), (result.Ways, result.Nodes, result.Links, result.Signals));
        // The signal at node 2 splits way 10 into two segments, each a link a direction.
        Assert.Equal(["1>2", "2>1", "2>3", "3>2"], loaded.Model.GetProperty("links").EnumerateArray().Select(link => link.GetProperty("properties"))
            .Select(p => p.GetProperty("tail").GetString() + ">" + p.GetProperty("head").GetString()).Order());
        // no_left_turn from way 10 to way 10 at node 2 prohibits the movements through node 2.
        Assert.Equal(["1,2,3,-1", "3,2,1,-1"], loaded.Model.GetProperty("turns").EnumerateArray()
            .Select(t => $"{t.GetProperty("from").GetString()},{t.GetProperty("via").GetString()},{t.GetProperty("to").GetString()},{t.GetProperty("delay").GetDouble()}").Order());
        // The restriction relation is turned into entries in turns and leaves the restrictions
        // array empty.
        Assert.Empty(loaded.Model.GetProperty("restrictions").EnumerateArray());
        // Reimporting publishes a new revision of the same model.
        await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(project, loaded.Revision, [pbf]);
        var again = await BrasaRixProjectStore.LoadAsync(project);
        // A second import from the loaded revision raises the revision by exactly one and produces
        // the same turns.
        Assert.Equal(loaded.Revision + 1, again.Revision);
        Assert.True(System.Text.Json.JsonElement.DeepEquals(loaded.Model.GetProperty("turns"), again.Model.GetProperty("turns")));
        // An authored turn on the same movement refuses the import and leaves the project as it was.
        var authored = Path.Combine(root, "authored");
        // Inserts a hand-written turn 1, 2, 3 with a delay of 7 into the same model text, on the
        // movement that the relation prohibits.
        using var manual = System.Text.Json.JsonDocument.Parse(model.RootElement.GetRawText().Replace("\"turns\":[]", "\"turns\":[{\"id\":\"manual\",\"from\":\"1\",\"via\":\"2\",\"to\":\"3\",\"delay\":7}]"));
        var before = await BrasaRixProjectStore.CreateAsync(authored, "authored", "Authored", manual.RootElement);
        await Assert.ThrowsAsync<InvalidDataException>(() => BrasaRixProjectStore.ImportOsmPbfRoadsAsync(authored, before.Revision, [pbf]));
        // The refused import left the authored project at its creation revision.
        Assert.Equal(before.Revision, (await BrasaRixProjectStore.LoadAsync(authored)).Revision);
    }

    /// <summary>
    /// The road catalogue self-test on a configuration this test writes where the web front end keeps its own: the shared
    /// road types (tertiary as a 1600 veh/h a lane collector) and two functional cases, a provincial road promoted by its
    /// Italian name and a private one left as it is.
    /// </summary>
    [Fact]
    public async Task OsmRoadCatalogSelfTestPasses()
    {
        var root = Temp();
        // The configuration goes under root/evteria/TransportModel/Configuration, and
        // RunCatalogAsync receives both root and the evteria folder.
        var configuration = Directory.CreateDirectory(Path.Combine(root, "evteria", "TransportModel", "Configuration")).FullName;
        object Road(string id, string deck, double speed, double capacity) => new { id, deck, fund = new { sped = speed, capa = capacity }, car = new { routing = 1 } };
        // road_types under procedure_parameters.import_network, each with its deck, speed,
        // capacity and car routing flag.
        await File.WriteAllTextAsync(Path.Combine(configuration, "settings.json"), System.Text.Json.JsonSerializer.Serialize(new { procedure_parameters = new { import_network = new { road_types = new Dictionary<string, object>
        {
            ["secondary"] = Road("secondary", "links_secondary", 50, 1800), ["secondary_link"] = Road("secondary_link", "links_secondary", 40, 1800),
            ["tertiary"] = Road("tertiary", "links_collector", 30, 1600), ["tertiary_link"] = Road("tertiary_link", "links_collector", 30, 1600),
            ["unclassified"] = Road("unclassified", "links_road", 30, 1200),
        } } } }));
        // Each case gives OSM tags, the expected type and the study country; the unclassified road
        // named as provincial expects osm_secondary_unclassified, and the private tertiary road
        // with a ref expects tertiary.
        await File.WriteAllTextAsync(Path.Combine(configuration, "osm-road-function-cases.json"), System.Text.Json.JsonSerializer.Serialize(new { cases = new object[]
        {
            new { id = "provincial-name", tags = new Dictionary<string, string> { ["highway"] = "unclassified", ["name"] = "Strada Provinciale 12" }, type = "osm_secondary_unclassified", studyCountry = "IT" },
            new { id = "private-reference", tags = new Dictionary<string, string> { ["highway"] = "tertiary", ["ref"] = "SP 3", ["access"] = "private" }, type = "tertiary", studyCountry = "IT" },
        } }));
        await OsmPbfProjectImporterTests.RunCatalogAsync(root, Path.Combine(root, "evteria"));
    }

    /// <summary>
    /// The turn self-test on cases this test writes where the web front end keeps its own: three residential roads meet at
    /// node 2. A mandatory straight-on turn prohibits the other exits and a via-way relation stays unresolved; a plain
    /// no_left_turn prohibits its one movement.
    /// </summary>
    [Fact]
    public async Task OsmTurnRestrictionSelfTestPasses()
    {
        var root = Temp();
        var cases = Directory.CreateDirectory(Path.Combine(root, "evteria", "Tests", "TransportModel")).FullName;
        var road = new { highway = "residential" };
        // Way 10 runs 1-2, way 11 runs 2-3 and way 12 runs 2-4, so node 2 joins three roads.
        object[] ways = [new { id = 10, nodes = new[] { 1, 2 }, tags = road }, new { id = 11, nodes = new[] { 2, 3 }, tags = road }, new { id = 12, nodes = new[] { 2, 4 }, tags = road }];
        // Every relation starts from way 10; @ref is needed because ref is a C# keyword.
        static object Relation(int id, string restriction, string viaType, int via, int to) => new { id, tags = new { type = "restriction", restriction },
            members = new[] { new { type = "way", @ref = 10, role = "from" }, new { type = viaType, @ref = via, role = "via" }, new { type = "way", @ref = to, role = "to" } } };
        await File.WriteAllTextAsync(Path.Combine(cases, "osm_turn_restriction_cases.json"), System.Text.Json.JsonSerializer.Serialize(new { cases = new object[]
        {
            new { id = "only_straight_on", ways, relations = new[] { Relation(100, "only_straight_on", "node", 2, 11), Relation(101, "no_left_turn", "way", 12, 11) },
                turns = new[] { new object[] { "1", "2", "3", -2 } }, reasons = new[] { "unsupported_members" }, expanded_turns = new[] { new[] { "1", "2", "1" }, new[] { "1", "2", "4" } } },
            new { id = "no_left_turn", ways, relations = new[] { Relation(100, "no_left_turn", "node", 2, 12) },
                turns = new[] { new object[] { "1", "2", "4", -1 } }, reasons = Array.Empty<string>(), expanded_turns = new[] { new[] { "1", "2", "4" } } },
        } }));
        await OsmPbfProjectImporterTests.RunTurnRestrictionsAsync(root, Path.Combine(root, "evteria"));
    }

    [Fact]
    public Task VerifiedRegionalExtractRefusesUnfitLocalSources() => WithDownloads(async root =>
    {
        var project = Directory.CreateDirectory(Path.Combine(root, "project")).FullName;
        // A closed triangle over the same corner points as the other study areas.
        var geometry = System.Text.Json.JsonSerializer.SerializeToElement(new { type = "Polygon", coordinates = new[] { new[] { new[] { 12.3, 41.8 }, new[] { 12.7, 41.8 }, new[] { 12.7, 42.0 }, new[] { 12.3, 41.8 } } } });
        // The page's prepare_regional_pbf_study_area reaches the verified regional import through the desktop routing.
        Task Import(string region, string source) => DesktopCommandRouter.DispatchAsync("prepare_regional_pbf_study_area",
            System.Text.Json.JsonSerializer.SerializeToElement(new { projectPath = project, region, geometry, localSourcePath = source }), null);
        var sud = Path.Combine(root, "sud-latest.osm.pbf");
        WriteTinyPbf(sud);
        // A region no extract covers, another region's file, a missing file and a file too short to be a regional extract.
        await Assert.ThrowsAsync<InvalidDataException>(() => Import("ES70", sud));
        await Assert.ThrowsAsync<InvalidDataException>(() => Import("ITC1", sud));
        await Assert.ThrowsAsync<FileNotFoundException>(() => Import("ITF1", Path.Combine(root, "OSM", "sud-latest.osm.pbf")));
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => Import("ITF1", sud));
        // The too-short file is refused with a message naming it incomplete.
        Assert.Contains("incomplete", refused.Message);
        // No study-area extract is written when the import is refused.
        Assert.False(File.Exists(Path.Combine(project, "cache", "regional-pbf", "study-area-osm.json")));
    });

    /// <summary>One raw OSMData block holding a single primitive group.</summary>
    private static byte[] PbfBlock(string[] strings, byte[] group)
    {
        // Unlike WriteTinyPbf, the blob carries the block uncompressed in field 1, with its raw
        // size in field 2.
        var block = Proto((1, Proto(strings.Select(text => (1, (object)text)).ToArray())), (2, group), (17, 100UL));
        var blob = Proto((1, block), (2, (ulong)block.Length));
        var header = Proto((1, "OSMData"), (3, (ulong)blob.Length));
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, header.Length);
        // Each call yields a full file block with its own length, header and blob, so several
        // blocks can be concatenated into one file.
        return [.. length, .. header, .. blob];
    }

    [Fact]
    public Task RegionalPbfCutKeepsTheRoadsThatReachTheStudyAreaWithTheirTurnRestrictions() => WithDownloads(async root =>
    {
        var project = Directory.CreateDirectory(Path.Combine(root, "project")).FullName;
        var geometry = System.Text.Json.JsonSerializer.SerializeToElement(new { type = "Polygon", coordinates = new[] { new[] { new[] { 12.3, 41.8 }, new[] { 12.7, 41.8 }, new[] { 12.7, 42.0 }, new[] { 12.3, 42.0 }, new[] { 12.3, 41.8 } } } });
        // Nodes 1, 2, 7 lie inside; 9 and 17 about 100 and 200 m north of the border; 3, 4, 5, 6, 8 kilometres away; 1000-1249 the rest of the region.
        (long Id, double Lon, double Lat)[] nodes = [(1, 12.5, 41.9), (2, 12.52, 41.9), (3, 12.5, 42.05), (4, 12.5, 42.1), (5, 12.9, 41.9), (6, 13.0, 41.9), (7, 12.51, 41.91), (8, 12.52, 42.1), (9, 12.5, 42.001), (17, 12.502, 42.002),
            .. Enumerable.Range(0, 250).Select(i => (1000L + i, 13.5 + i * .001, 41.0))];
        // Indexes used below: highway 1, residential 2, primary 3, service 4, building 5, house 6,
        // H 7, the string 2 at index 8, type 9, restriction 10, no_left_turn 11, from 12, via 13,
        // to 14, platform 15.
        string[] strings = ["", "highway", "residential", "primary", "service", "building", "house", "H", "2", "type", "restriction", "no_left_turn", "from", "via", "to", "platform"];
        // Builds a Way message with its keys, values and delta-coded refs.
        byte[] Way(long id, long[] keys, long[] values, long[] refs) => Proto((1, (ulong)id), (2, Packed(keys, false)), (3, Packed(values, false)), (8, Packed(refs, true)));
        // Coordinates are scaled by 1e7 and rounded, which is the inverse of granularity 100.
        var dense = Proto((1, Packed(nodes.Select(n => n.Id), true)), (8, Packed(nodes.Select(n => (long)Math.Round(n.Lat * 1e7)), true)),
            (9, Packed(nodes.Select(n => (long)Math.Round(n.Lon * 1e7)), true)), (10, Packed(nodes.Select(_ => 0L), false)));
        // Road 11 crosses the border; road 12 and platform 14 lie far outside, 12 touching 11's outer end; service road 15 joins 11 near the border.
        var ways = Proto((3, Way(10, [1], [2], [1, 2])), (3, Way(11, [1], [3], [2, 9, 3, 4])), (3, Way(12, [1], [2], [4, 8])),
            (3, Way(13, [5, 7], [6, 8], [1, 7, 2, 1])), (3, Way(14, [1], [15], [5, 6])), (3, Way(15, [1], [4], [9, 17])));
        // Relation 100 is type=restriction with no_left_turn, from way 10 via node 2 to way 11;
        // the ids are passed as absolute values and Packed delta-codes them.
        var relation = Proto((1, 100UL), (2, Packed([9, 10], false)), (3, Packed([10, 11], false)), (8, Packed([12, 13, 14], false)), (9, Packed([10, 2, 11], true)), (10, Packed([1, 0, 1], false)));
        var sud = Path.Combine(root, "sud-latest.osm.pbf");
        // The file holds three uncompressed blocks in order: nodes, ways and then the relation.
        await File.WriteAllBytesAsync(sud, [.. PbfBlock(strings, Proto((2, dense))), .. PbfBlock(strings, ways), .. PbfBlock(strings, Proto((4, relation)))]);
        await DesktopCommandRouter.DispatchAsync("prepare_regional_pbf_study_area",
            System.Text.Json.JsonSerializer.SerializeToElement(new { projectPath = project, region = "ITF1", geometry, localSourcePath = sud }), null);
        using var extract = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(project, "cache", "regional-pbf", "study-area-osm.json")));
        var exported = extract.RootElement.GetProperty("ways").EnumerateArray().ToDictionary(way => way.GetProperty("id").GetInt64());
        // Ways 12 and 14, which lie wholly outside, are dropped; the building ring 13 inside is
        // kept.
        Assert.Equal([10L, 11L, 13L, 15L], exported.Keys.Order());
        // The service road joining near the border is kept only as road context.
        Assert.True(exported[15].GetProperty("roadContextOnly").GetBoolean());
        // The restriction survives because its from and to ways are both kept.
        Assert.Equal([100L], extract.RootElement.GetProperty("relations").EnumerateArray().Select(r => r.GetProperty("id").GetInt64()));
    });
}

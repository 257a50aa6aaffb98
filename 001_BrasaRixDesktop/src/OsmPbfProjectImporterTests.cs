/*
 * Runs the native OSM PBF import and regional extraction paths end to end. Each scenario writes a
 * small PBF fixture, imports it into a new project through BrasaRixProjectStore, reopens the
 * stored model and throws InvalidOperationException or InvalidDataException at the first mismatch.
 * The fixture writers build protobuf messages from the inside out with Message and ProtoWriter, so
 * each child's byte length is known before its parent is written. Most scenarios run several
 * imports on one project, and each import must receive the revision from the load just before it.
 * Selection checks compare the indexed PBF polygon against the plain ray-casting helpers
 * RingContains and ShapesContain.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class OsmPbfProjectImporterTests {
    /// <summary>
    /// Imports each case's way tags as a new single-way PBF into one shared project, passing IT as
    /// the study country, and checks the per-mode traversal stored on every link after reopening.
    /// Mode picks which modal_traversal entry is read, Travel and Factor are the expected
    /// travel_mode and choice_factor, and Speed is compared only when Expected is true. The 0 given
    /// for closed cases is therefore never read.
    /// </summary>
    internal static async Task RunModalPolicyAsync(string parentPath, string evteRiaRoot) {
        (string Id, Dictionary<string, string> Tags, string Mode, bool Expected, string Travel, double Speed, double Factor)[] cases = {
            ("custom-free-flow", new() { ["highway"]="residential" }, "car", true, "car", 25, 1),
            ("car-closed", new() { ["highway"]="residential", ["motorcar"]="no", ["motorcycle"]="yes" }, "car", false, "car", 0, 1),
            ("motorcycle-exception", new() { ["highway"]="residential", ["motorcar"]="no", ["motorcycle"]="yes" }, "motorcycle", true, "motorcycle", 25, 1),
            ("directional-bike-exception", new() { ["highway"]="residential", ["access"]="no", ["bicycle:forward"]="yes" }, "bike", true, "bike", 16, 1),
            ("bike-push", new() { ["highway"]="pedestrian", ["bicycle"]="dismount", ["foot"]="yes" }, "bike", true, "push", 4.5, 1),
            ("cycle-reward", new() { ["highway"]="cycleway" }, "bike", true, "bike", 16, .65),
            ("destination-only", new() { ["highway"]="residential", ["motorcar"]="destination" }, "car", true, "car", 25, 1),
            ("node-dismount-foot-closed", new() { ["highway"]="residential", ["foot"]="no" }, "bike", false, "push", 0, 1),
            ("isolated-node-dismount", new() { ["highway"]="residential" }, "bike", true, "push", 4.5, 1),
            ("isolated-node-foot-closed", new() { ["highway"]="residential" }, "walk", false, "walk", 0, 1),
            ("source-country-over-study", new() { ["highway"]="residential", ["addr:country"]="GB", ["cycleway:left"]="lane" }, "bike", true, "bike", 16, .65)
        };
        // The GUID is formatted with "N" (32 hex digits, no separators), so repeated runs under
        // the same parent folder each get a new project directory.
        Directory.CreateDirectory(parentPath);
        string project = Path.Combine(parentPath,"native-modal-policy-project-"+Guid.NewGuid().ToString("N"));
        // The residential type has a custom fund of sped 47 and capa 888. The custom-free-flow
        // case later checks that both values survive the import unchanged. Every other collection
        // starts empty.
        using var initial = JsonDocument.Parse("""
            {"infos":{"name":"Modal production parity"},"nodes":[],"links":[],"zones":[],"paths":[],"turns":[],"cells":[],"buildings":[],"stops":[],
             "transit_routes":[],"line_segments":[],"lanes":[],"signals":[],"restrictions":[],"connectors":[],
             "ltyps":{"residential":{"id":"residential","deck":"links_road","fund":{"sped":47,"capa":888},"car":{"routing":1},"walk":{"routing":1},"bike":{"routing":1}}},
             "users":{},"odmxs":{},"tpros":{},"tsys":{},"modes":{}}
            """);
        // The revision is carried through the loop, because every import must name the revision
        // that is currently published.
        long revision=(await BrasaRixProjectStore.CreateAsync(project,"modal-policy","Modal production parity",initial.RootElement)).Revision;
        var report = new JsonArray();
        foreach (var item in cases) {
            string path=Path.Combine(parentPath,item.Id+".osm.pbf");
            // Node 2 carries control tags chosen by case id. Both dismount cases add
            // bicycle=dismount. The isolated-node cases drop highway=traffic_signals, so the node
            // holds only bicycle=dismount or foot=no. All other cases get traffic_signals alone.
            WriteModalPolicyFixture(path,item.Tags,item.Id is "node-dismount-foot-closed" or "isolated-node-dismount", item.Id.StartsWith("isolated-node", StringComparison.Ordinal));
            // "IT" is the study-country fallback. Only the source-country case overrides it,
            // through its own addr:country tag.
            var imported=await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(project,revision,[path],null,CancellationToken.None,evteRiaRoot,"IT");
            var ids=await BrasaRixProjectStore.LoadAsync(project);
            revision=ids.Revision;
            // The revision reported by the import must equal the one read back from storage, which
            // shows the reopened model is the one that was published.
            if(revision!=imported.Project.Revision) throw new InvalidOperationException("Modal import publication/reopen revision mismatch.");
            var links=ids.Model.GetProperty("links").EnumerateArray().ToArray();
            // The fixture way is split at its middle node into two segments. A bidirectional link
            // counts 2 and a single-direction link counts 1, so two bidirectional links or four
            // directed links both give 4. Any other total means the modal tags changed
            // segmentation or direction splitting.
            if(links.Sum(link => link.GetProperty("properties").TryGetProperty("bidirectional",out var bidirectional)&&bidirectional.GetBoolean()?2:1)!=4)
                throw new InvalidOperationException("Modal import changed shared control-node segmentation/directions: "+item.Id);
            foreach(var link in links) {
                var p=link.GetProperty("properties");
                // Every link must record the policy version and keep the highway tag taken from
                // the source way.
                if(p.GetProperty("unified_modal_policy").GetString()!=OsmModalPolicy.Version||p.GetProperty("osm").GetProperty("highway").GetString()!=item.Tags["highway"])
                    throw new InvalidOperationException("Modal policy/source provenance missing after native reopen: "+item.Id);
                // Only the source-country case carries addr:country=GB on the way. Every other
                // case must fall back to the IT study country passed to the import.
                if(p.GetProperty("unified_modal_country").GetString()!=(item.Id=="source-country-over-study"?"GB":"IT"))
                    throw new InvalidOperationException("Native modal country did not resolve source evidence before study fallback.");
                // For the isolated-node cases the control node has no highway tag, so it must
                // still be listed under node_controls as one with a bicycle or foot tag and no
                // highway tag.
                if(item.Id.StartsWith("isolated-node", StringComparison.Ordinal)&&!p.GetProperty("osm").GetProperty("node_controls").EnumerateArray()
                   .Any(control=>!control.GetProperty("tags").TryGetProperty("highway",out _)&&(control.GetProperty("tags").TryGetProperty("bicycle",out _)||control.GetProperty("tags").TryGetProperty("foot",out _))))
                    throw new InvalidOperationException("An isolated mode-control node disappeared during native physical segmentation.");
                // Only the forward direction of the case's mode is compared here; the backward
                // direction is checked separately for the directional bicycle case.
                var t=p.GetProperty("modal_traversal").GetProperty(item.Mode).GetProperty("forward");
                // choice_factor is compared with exact equality, so the expected .65 for the
                // cycleway and cycle lane cases must be stored exactly as that double.
                if(t.GetProperty("allowed").GetBoolean()!=item.Expected||t.GetProperty("travel_mode").GetString()!=item.Travel
                   ||t.GetProperty("choice_factor").GetDouble()!=item.Factor||(item.Expected&&t.GetProperty("navigation_speed_kmh").GetDouble()!=item.Speed))
                    throw new InvalidOperationException("Native imported modal rule mismatch: "+item.Id);
                // sped and capa must still equal the 47 and 888 from the project's residential
                // fund, not a value derived from the modal policy.
                if(item.Id=="custom-free-flow"&&(p.GetProperty("sped").GetDouble()!=47||p.GetProperty("capa").GetDouble()!=888))
                    throw new InvalidOperationException("Navigation policy overwrote custom simulation assumptions.");
                // velo is the 25 km/h navigation speed, stored both on the link and in the
                // traversal. It must stay apart from the free-flow sped of 47.
                if(item.Id=="custom-free-flow"&&(p.GetProperty("velo").GetDouble()!=25||t.GetProperty("velo").GetDouble()!=25))
                    throw new InvalidOperationException("Native mean speed velo did not survive database reopen independently of free-flow sped.");
                // With motorcar=no the link must store a JSON null velo rather than a number.
                if(item.Id=="car-closed"&&p.GetProperty("velo").ValueKind!=JsonValueKind.Null)
                    throw new InvalidOperationException("A car-prohibited link must not advertise an available mean car speed.");
                // bicycle:forward=yes with access=no must allow bikes forward only. An allowed
                // backward traversal means the exception was applied in both directions.
                if(item.Id=="directional-bike-exception"&&p.GetProperty("modal_traversal").GetProperty("bike").GetProperty("backward").GetProperty("allowed").GetBoolean())
                    throw new InvalidOperationException("Native source-relative directional exception leaked to reverse direction.");
                if(item.Id=="destination-only"&&!t.GetProperty("destination_only").GetBoolean())
                    throw new InvalidOperationException("Native source lost endpoint-only access qualification.");
            }
            // Each case adds a report row recording its link count and the revision it produced.
            report.Add(new JsonObject { ["id"]=item.Id,["links"]=links.Length,["revision"]=revision });
        }
        string map=Path.Combine(parentPath,"native-modal-policy-import.json");
        // The summary records the policy version and its SHA-256 together with every case row, and
        // it is only written after all cases have passed.
        string msa=new JsonObject { ["ok"]=true,["policy"]=OsmModalPolicy.Version,["policy_sha256"]=OsmModalPolicy.Sha256,["project"]=project,["cases"]=report }.ToJsonString(new JsonSerializerOptions{WriteIndented=true});
        await File.WriteAllTextAsync(map,msa);
        Console.WriteLine($"Native PBF/database modal policy: {cases.Length} cases; custom free-flow, source directions and reopen pass.");
    }

    /// <summary>
    /// Writes a minimal OSMData file: three dense nodes and one way (id 10) over them, with the
    /// given way tags and, on node 2 only, control tags. dismountNode adds bicycle=dismount.
    /// isolatedControl drops the traffic_signals tag and, unless dismountNode is set, adds foot=no
    /// instead.
    /// </summary>
    private static void WriteModalPolicyFixture(string path,Dictionary<string,string> tags,bool dismountNode=false,bool isolatedControl=false) {
        var nodeTags=new Dictionary<string,string>();
        if(!isolatedControl) nodeTags["highway"]="traffic_signals";
        if(dismountNode) nodeTags["bicycle"]="dismount";
        else if(isolatedControl) nodeTags["foot"]="no";
        // Entry 0 of the string table stays empty because the dense keys_vals list uses index 0 as
        // the end of each node's tags. Distinct means a string repeated in keys and values gets
        // one entry, and IndexOf finds that entry.
        string[] strings=new[]{"" }.Concat(tags.Keys).Concat(tags.Values).Concat(nodeTags.Keys).Concat(nodeTags.Values).Distinct().ToArray();
        byte[] table=Message(w=>{foreach(string s in strings) w.Bytes(1,Encoding.UTF8.GetBytes(s));});
        // Dense node fields follow the PBF layout: ids (field 1), latitudes (8) and longitudes (9)
        // are delta-coded, so ids {1,1,1} decode to 1, 2 and 3. All three nodes share one
        // latitude, and each step east is 10000 units.
        byte[] dense=Message(w=>{
            w.PackedSInt64(1,new long[]{1,1,1});w.PackedSInt64(8,new long[]{419000000,0,0});w.PackedSInt64(9,new long[]{125000000,10000,10000});
            // keys_vals holds one 0-terminated run per node: node 1 gets only the 0, node 2 gets
            // its key/value index pairs followed by the 0 at the start of the tail, and node 3
            // gets the last 0. For example, with one node tag at indexes 5 and 6 the list is
            // 0,5,6,0,0.
            w.PackedUInt64(10,new ulong[]{0}.Concat(nodeTags.SelectMany(pair=>new[]{(ulong)Array.IndexOf(strings,pair.Key),(ulong)Array.IndexOf(strings,pair.Value)})).Concat(new ulong[]{0,0}).ToArray());});
        // Way keys (field 2) and values (field 3) are parallel index lists in dictionary order.
        // The delta refs {1,1,1} (field 8) decode to nodes 1, 2 and 3.
        byte[] way=Message(w=>{w.Varint(1,10);w.PackedUInt64(2,tags.Keys.Select(key=>(ulong)Array.IndexOf(strings,key)).ToArray());
            w.PackedUInt64(3,tags.Values.Select(value=>(ulong)Array.IndexOf(strings,value)).ToArray());w.PackedSInt64(8,new long[]{1,1,1});});
        byte[] group=Message(w=>{w.Bytes(2,dense);w.Bytes(3,way);});
        // Field 17 sets a granularity of 100 nanodegrees, so a longitude step of 10000 units is
        // 0.001 degrees.
        byte[] block=Message(w=>{w.Bytes(1,table);w.Bytes(2,group);w.Varint(17,100);});
        // The blob stores the block uncompressed in field 1, with its length in raw_size (field
        // 2).
        byte[] blob=Message(w=>{w.Bytes(1,block);w.Varint(2,(ulong)block.Length);});
        // The blob header names the block type and gives the blob's length in datasize (field 3),
        // so the reader knows how many bytes follow.
        byte[] header=Message(w=>{w.Bytes(1,Encoding.UTF8.GetBytes("OSMData"));w.Varint(3,(ulong)blob.Length);});
        // The file is the 4-byte big-endian header length, then the header, then the blob. No
        // OSMHeader block is written.
        using var output=File.Create(path);Span<byte> length=stackalloc byte[4];BinaryPrimitives.WriteInt32BigEndian(length,header.Length);
        output.Write(length);output.Write(header);output.Write(blob);
    }

    /// <summary>
    /// Checks functional road classification and lane handling in one project. The synchronous
    /// helper checks run first, then imports run one after another, each given the revision from
    /// the load before it: an existing secondary type, a new tertiary type, directional lanes, the
    /// shared configuration cases, and a final study-country import.
    /// </summary>
    internal static async Task RunCatalogAsync(string parentPath, string evteRiaRoot) {
        VerifyFunctionalTypeOverrides();
        VerifyDirectionalLaneCounts();
        Directory.CreateDirectory(parentPath);
        string projectPath = Path.Combine(parentPath,"native-osm-catalog-"+Guid.NewGuid().ToString("N"));
        string pbfPath = Path.Combine(projectPath,"roads.osm.pbf");
        Directory.CreateDirectory(projectPath);
        using var initial = JsonDocument.Parse("""
            {"infos":{"name":"OSM hierarchy catalog"},"nodes":[],"links":[],"zones":[],"paths":[],"turns":[],"cells":[],"buildings":[],"stops":[],
             "transit_routes":[],"line_segments":[],"lanes":[],"signals":[],"restrictions":[],"connectors":[],
             "ltyps":{"secondary":{"id":"secondary","deck":"links_major","fund":{"sped":55,"capa":1000},"car":{"routing":1}}},
             "users":{},"odmxs":{},"tpros":{},"tsys":{},"modes":{}}
            """);
        // The project starts with only a secondary type, with sped 55, so the first import must
        // add tertiary and realign the deck of the existing secondary type.
        var created=await BrasaRixProjectStore.CreateAsync(projectPath,"native-osm-catalog","OSM hierarchy catalog",initial.RootElement);
        // After the oneway argument, the remaining WriteFixture arguments appear to control a loop
        // flag, a junction tag, a foot oneway tag and extra way tags, judging by how they are
        // checked in RunAsync.
        WriteFixture(pbfPath,1,"secondary","no");
        await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,created.Revision,[pbfPath],null,CancellationToken.None,evteRiaRoot);
        var loaded=await BrasaRixProjectStore.LoadAsync(projectPath);
        var types=loaded.Model.GetProperty("ltyps");
        // The deck must be rewritten to the shared hierarchy (links_secondary, links_collector)
        // while the existing sped of 55 is kept.
        if(types.GetProperty("secondary").GetProperty("deck").GetString()!="links_secondary"
           || types.GetProperty("tertiary").GetProperty("deck").GetString()!="links_collector"
           || types.GetProperty("secondary").GetProperty("fund").GetProperty("sped").GetDouble()!=55
           || loaded.Model.GetProperty("links")[0].GetProperty("properties").GetProperty("ltyp").GetString()!="secondary")
            throw new InvalidOperationException("Native OSM import did not align the shared hierarchy while retaining an existing speed assumption.");

        WriteFixture(pbfPath,1,"tertiary","no");
        await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,loaded.Revision,[pbfPath],null,CancellationToken.None,evteRiaRoot);
        loaded=await BrasaRixProjectStore.LoadAsync(projectPath);
        var newTertiary=loaded.Model.GetProperty("links")[0].GetProperty("properties");
        // A tertiary type created by the import must use the shared collector defaults: 30 km/h,
        // one lane and a capacity of 1600.
        if(newTertiary.GetProperty("ltyp").GetString()!="tertiary" || newTertiary.GetProperty("sped").GetDouble()!=30
           || newTertiary.GetProperty("nlan").GetDouble()!=1 || newTertiary.GetProperty("capa").GetDouble()!=1600)
            throw new InvalidOperationException("Native OSM import did not use the shared tertiary collector defaults.");

        // The directional lane tags give 2 lanes forward, 1 backward and 1 shared, out of 4 in
        // total.
        WriteFixture(pbfPath,1,"tertiary","no",false,null,null,new Dictionary<string,string> {
            ["lanes"]="4",["lanes:forward"]="2",["lanes:backward"]="1",["lanes:both_ways"]="1" });
        await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,loaded.Revision,[pbfPath],null,CancellationToken.None,evteRiaRoot);
        loaded=await BrasaRixProjectStore.LoadAsync(projectPath);
        var directionalLinks=loaded.Model.GetProperty("links").EnumerateArray()
            .Select(feature => feature.GetProperty("properties")).ToArray();
        // The links must fall into exactly two directions. Capacity scales per lane, so forward
        // needs nlan 2 and capa 3200, and backward needs nlan 1 and capa 1600.
        if(directionalLinks.Select(row => row.GetProperty("osm").GetProperty("direction").GetString()).Distinct().Count()!=2
           || directionalLinks.Any(row=>{int expected=row.GetProperty("osm").GetProperty("direction").GetString()=="forward"?2:1;
               return row.GetProperty("nlan").GetDouble()!=expected || row.GetProperty("capa").GetDouble()!=1600*expected;}))
            throw new InvalidOperationException("Native OSM import lost directional lane counts or capacities.");

        using var cases=JsonDocument.Parse(File.ReadAllText(Path.Combine(evteRiaRoot,"TransportModel","Configuration","osm-road-function-cases.json")));
        var report=new List<object>();
        foreach(JsonElement c in cases.RootElement.GetProperty("cases").EnumerateArray()) {
            var tags=JsonSerializer.Deserialize<Dictionary<string,string>>(c.GetProperty("tags"))!;
            string expectedType=c.GetProperty("type").GetString()!;
            // Cases that do not set access get access=yes, so the classification under test is not
            // changed by a missing access tag.
            tags.TryAdd("access","yes");
            // The study country is written straight into the infos row with json_set. A case
            // without studyCountry writes SQL NULL, which json_set stores as JSON null.
            // Pooling=False closes the file handle when the block ends, before the import opens
            // the database.
            using(var metadata=new SqliteConnection("Data Source="+Path.Combine(projectPath,"project.sqlite")+";Pooling=False")) {
                metadata.Open();using var command=metadata.CreateCommand();
                command.CommandText="UPDATE project_fields SET json=json_set(json, '$.study_area.country', $country) WHERE name='infos';";
                command.Parameters.AddWithValue("$country",c.TryGetProperty("studyCountry",out var studyCountry)?studyCountry.GetString():(object)DBNull.Value);
                command.ExecuteNonQuery();
            }
            // The oneway argument comes from the case's own tags, and the full tag set is also
            // passed as way tags.
            WriteFixture(pbfPath,1,tags["highway"],tags.GetValueOrDefault("oneway"),false,null,null,tags);
            await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,loaded.Revision,[pbfPath],null,CancellationToken.None,evteRiaRoot);
            loaded=await BrasaRixProjectStore.LoadAsync(projectPath);
            var properties=loaded.Model.GetProperty("links").EnumerateArray().Select(feature => feature.GetProperty("properties")).ToArray();
            foreach(var p in properties) {
                if(p.GetProperty("ltyp").GetString()!=expectedType || p.GetProperty("osm").GetProperty("highway").GetString()!=tags["highway"])
                    throw new InvalidOperationException("Functional class or source tag mismatch: "+c.GetProperty("id").GetString());
                // A promoted osm_secondary_* type must get the secondary deck, keep exactly the
                // fund of the source highway's type, and record that highway as sourceType on the
                // link.
                if(expectedType.StartsWith("osm_secondary_", StringComparison.Ordinal)) {
                    var promoted=loaded.Model.GetProperty("ltyps").GetProperty(expectedType);
                    if(promoted.GetProperty("deck").GetString()!="links_secondary" || !JsonElement.DeepEquals(promoted.GetProperty("fund"),
                       loaded.Model.GetProperty("ltyps").GetProperty(tags["highway"]).GetProperty("fund"))
                       || p.GetProperty("osm_functional_classification").GetProperty("sourceType").GetString()!=tags["highway"])
                        throw new InvalidOperationException("Functional promotion changed physical assumptions or lost provenance.");
                }
            }
            // A report row records the resulting deck and, for each link, its direction, capacity,
            // speed, lanes and bidirectional flag.
            report.Add(new {
                id=c.GetProperty("id").GetString(), type=expectedType,
                deck=loaded.Model.GetProperty("ltyps").GetProperty(expectedType).GetProperty("deck").GetString(),
                observed=properties.Select(properties=>new {
                    direction=properties.GetProperty("osm").GetProperty("direction").GetString(),
                    capa=properties.GetProperty("capa").GetDouble(),
                    sped=properties.GetProperty("sped").GetDouble(),
                    lanes=properties.GetProperty("nlan").GetDouble(),
                    bidirectional=properties.TryGetProperty("bidirectional",out var both)&&both.GetBoolean()
                }).ToArray()
            });
        }
        // An unclassified road with ref "SP 45" and no study country set in the fixture tags. The
        // import is given "IT" directly, and the test requires the promoted type
        // osm_secondary_unclassified.
        WriteFixture(pbfPath,1,"unclassified","no",false,null,null,new Dictionary<string,string> { ["ref"]="SP 45",["access"]="yes" });
        await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,loaded.Revision,[pbfPath],null,CancellationToken.None,evteRiaRoot,"IT");
        loaded=await BrasaRixProjectStore.LoadAsync(projectPath);
        var promotedCount=loaded.Model.GetProperty("links").EnumerateArray().First().GetProperty("properties").GetProperty("ltyp").GetString();
        if(promotedCount!="osm_secondary_unclassified") throw new InvalidOperationException("Native import did not use the selected study country.");
        await File.WriteAllTextAsync(Path.Combine(parentPath,"native-road-method-report.json"),JsonSerializer.Serialize(report));
        Console.WriteLine($"Native OSM road methods: {report.Count} common cases passed; {projectPath}");
    }

    /// <summary>
    /// Each call gives the tags, the expected forward and backward lane counts, whether the
    /// directions are separate links, and whether the way is reversed. With 5 lanes, 3 forward and
    /// 1 shared, the expected backward count is the remaining 1. Totals that cannot be split evenly
    /// (3), and non-finite or fractional values, are expected to give 1 each.
    /// </summary>
    private static void VerifyDirectionalLaneCounts() {
        Lanes(new(),1,1);
        Lanes(new() { ["lanes"]="4" },2,2);
        Lanes(new() { ["lanes"]="3" },1,1);
        Lanes(new() { ["lanes"]="1" },1,1);
        Lanes(new() { ["lanes"]="5",["lanes:forward"]="3",["lanes:both_ways"]="1" },3,1);
        Lanes(new() { ["lanes:forward"]="1",["lanes:backward"]="2" },1,2);
        // Not separate and reversed: the expected counts are 0 forward and the backward value of
        // 2.
        Lanes(new() { ["lanes"]="4",["lanes:backward"]="2" },0,2,false,true);
        // Not separate and not reversed: the expected counts are the full total of 4 forward and 0
        // backward, even though a backward count is tagged.
        Lanes(new() { ["lanes"]="4",["lanes:backward"]="3" },4,0,false);
        Lanes(new() { ["lanes"]="Infinity",["lanes:forward"]="2.5" },1,1);
    }

    /// <summary>
    /// Derives a child type from a parent, edits both, then derives again with the edited child
    /// passed in. Edits made on the child (walk routing 9, sped 25, bike removed) must survive. A
    /// parent change to a field the child never touched (capa 500) must come through. A parent
    /// closure (car set to null) must also come through, and the bike entry now added to the parent
    /// must not return.
    /// </summary>
    private static void VerifyFunctionalTypeOverrides() {
        var parent = JsonNode.Parse("{\"id\":\"unclassified\",\"deck\":\"links_road\",\"fund\":{\"sped\":30,\"capa\":1500},\"car\":{\"routing\":1},\"walk\":{\"routing\":1},\"bike\":null}")!.AsObject();
        var child = OsmRoadFunction.DeriveType(parent,null,"unclassified")!;
        child["walk"]!["routing"] = 9;
        child["fund"]!["sped"] = 25;
        child.Remove("bike");
        parent["car"] = null;
        parent["fund"]!["capa"] = 500;
        parent["bike"] = JsonNode.Parse("{\"routing\":1}");
        var regenerated = OsmRoadFunction.DeriveType(parent,child,"unclassified")!;
        if(regenerated["car"] is not null || regenerated["fund"]!["capa"]!.GetValue<int>()!=500 || regenerated["fund"]!["sped"]!.GetValue<int>()!=25 ||
           regenerated["walk"]!["routing"]!.GetValue<int>()!=9 || regenerated.ContainsKey("bike"))
            throw new InvalidOperationException("Functional road inheritance lost a closure or a deliberate override.");
    }

    /// <summary>
    /// Runs the helper checks first, then the main fixture project: the first import and its
    /// reported phases, counts and published collections, then an exact repeat, a cancelled import,
    /// Unicode search, a stale revision, 600 ways, and direction tables. The imports run in
    /// sequence, and each takes the revision from the load just before it.
    /// </summary>
    internal static async Task RunAsync(string parentPath) {
        NamedRoadReentryTests.Run();
        VerifyCompactNodeIndexGrowth();
        VerifySelectionEnvelopeParity(Path.Combine(parentPath,"pbf-selection-area.json"));
        VerifySharedRegionalPbfDirectory(parentPath);
        await VerifyRegionalSeparatorAndRelationExtractionAsync(parentPath);
        await VerifyNestedRelationQuarantineAsync(parentPath);
        await VerifyIncompleteRelationQuarantineAsync(parentPath);
        string projectPath = Path.Combine(parentPath,"native-osm-project");
        string pbfPath = Path.Combine(parentPath,"native-osm-fixture.osm.pbf");
        // The unrelated zone is later checked to prove that imports replace only road data. The
        // footway type's 5 km/h speed differs from the 30 that imported links are expected to
        // carry.
        using var initial = JsonDocument.Parse("""
            {
              "infos":{"name":"Native OSM fixture"},
              "nodes":[],"links":[],"zones":[{"type":"Feature","geometry":{"type":"Point","coordinates":[0,0]},"properties":{"id":"unrelated-zone"}}],"paths":[],"turns":[],"cells":[],"buildings":[],"stops":[],
              "transit_routes":[],"line_segments":[],"lanes":[],"signals":[],"restrictions":[],"connectors":[],
              "ltyps":{
                "footway":{"id":"footway","deck":"links_walk","fund":{"sped":5,"capa":1000},"walk":{"routing":1}},
                "osm":{"id":"osm","deck":"links_road","fund":{"sped":30,"capa":500},"car":{"routing":1}}
              },
              "users":{},"odmxs":{},"tpros":{},"tsys":{},"modes":{}
            }
            """);
        var created=await BrasaRixProjectStore.CreateAsync(projectPath,"native-osm-1","Native OSM fixture",initial.RootElement);
        // One footway way without oneway, expected to give 3 nodes, 2 links and 1 signal from the
        // traffic_signals node.
        WriteFixture(pbfPath,1,"footway","no");
        // Phases are collected through InlineProgress, which calls the callback synchronously
        // inside the import, so every phase has been recorded by the time the await completes.
        var phases=new HashSet<string>(StringComparer.Ordinal);
        var result=await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(
            projectPath,created.Revision,[pbfPath],new InlineProgress(value=>phases.Add(value.Phase)));
        string[] expectedPhases={ "write-timing","identity-indexes","statistics","checkpointing","verifying","publishing" };
        if(expectedPhases.Any(phase=>!phases.Contains(phase))) throw new InvalidOperationException("Native import must report each potentially long publication phase.");
        // The way is split at its signal node into two segments. As a footway it stays
        // bidirectional, so two links and not four.
        if(result.Ways!=1 || result.Nodes!=3 || result.Links!=2 || result.Signals!=1 || result.Stops!=0)
            throw new InvalidOperationException("Native OSM PBF import produced unexpected network counts.");

        var loaded=await BrasaRixProjectStore.LoadAsync(projectPath);
        if(loaded.Model.GetProperty("nodes").GetArrayLength()!=3 ||
           loaded.Model.GetProperty("links").GetArrayLength()!=2 ||
           loaded.Model.GetProperty("signals").GetArrayLength()!=1)
            throw new InvalidOperationException("Native OSM PBF import did not publish its schema-3 collections.");
        // Opening for rendering must present the project as a version 1
        // evteria_transport_model_package manifest with model definition transit-routes-1.
        var rendering=await BrasaRixProjectStore.OpenForRenderingAsync(projectPath);
        if(!rendering.Model.TryGetProperty("manifest",out var sourceManifest)
           || sourceManifest.GetProperty("format").GetString()!="evteria_transport_model_package"
           || sourceManifest.GetProperty("version").GetInt32()!=1
           || rendering.Model.GetProperty("model_definition_version").GetString()!="transit-routes-1")
            throw new InvalidOperationException("Native rendering metadata must be presented as a current transport-model package.");
        var links=loaded.Model.GetProperty("links").EnumerateArray().ToArray();
        // Every link must keep the footway type and a sped within 1e-9 of 30, and the two links
        // must have different ids.
        if(links.Any(link=>link.GetProperty("properties").GetProperty("ltyp").GetString()!="footway") ||
           links.Any(link=>Math.Abs(link.GetProperty("properties").GetProperty("sped").GetDouble()-30)>1e-9) ||
           links.Select(link=>link.GetProperty("properties").GetProperty("id").GetString()).Distinct().Count()!=2)
            throw new InvalidOperationException("Native OSM PBF import lost road type, speed or stable segment identity.");
        // Rows are flattened five columns at a time, so index 4 is the hex of the first link's
        // name stored as a blob.
        var firstRows=ReadEncodedLinks(projectPath);
        // The name contains an embedded NUL. Comparing hex of the raw UTF-8 bytes shows the "tail"
        // after it was stored and not cut off.
        if(firstRows[4]!=Convert.ToHexString(Encoding.UTF8.GetBytes("Karl-Straße ÀÉ\0tail")))
            throw new InvalidOperationException("Native scalar storage must preserve the bytes after an embedded NUL.");
        // Reimporting the same file must advance the revision by exactly one while leaving the
        // model, the raw stored rows and the zone unchanged.
        result=await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,loaded.Revision,[pbfPath]);
        var reloaded=await BrasaRixProjectStore.LoadAsync(projectPath);
        if(reloaded.Revision!=loaded.Revision+1 || !JsonElement.DeepEquals(reloaded.Model,loaded.Model) ||
           !firstRows.AsSpan().SequenceEqual(ReadEncodedLinks(projectPath)) ||
           reloaded.Model.GetProperty("zones")[0].GetProperty("properties").GetProperty("id").GetString()!="unrelated-zone")
            throw new InvalidOperationException("Repeated native import must preserve exact rows and unrelated collections.");
        loaded=reloaded;

        // Cancelling from inside the identity-indexes progress report stops the import partway
        // through publication.
        using(var cancellation=new CancellationTokenSource()) {
            bool cancelled=false;
            try {
                await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,loaded.Revision,[pbfPath],
                    new InlineProgress(value=>{if(value.Phase=="identity-indexes") cancellation.Cancel();}),cancellation.Token);
            } catch(OperationCanceledException) { cancelled=true; }
            var afterCancellation=await BrasaRixProjectStore.LoadAsync(projectPath);
            // After cancellation the published revision and model must be unchanged, and no
            // osm-*.sqlite* scratch files may remain in the project cache.
            if(!cancelled || afterCancellation.Revision!=loaded.Revision || !JsonElement.DeepEquals(afterCancellation.Model,loaded.Model)
               || Directory.EnumerateFiles(Path.Combine(projectPath,"cache"),"osm-*.sqlite*").Any())
                throw new InvalidOperationException("Cancelled index construction must preserve the published model and remove private scratch files.");
        }
        // The render cache is prepared before querying, since the table query is given the
        // published revision.
        await BrasaRixRenderCache.PrepareAsync(projectPath);
        // Lower-case, upper-case and accented forms of the name must each match both links.
        foreach(string needle in new[] { "straße","STRAßE","àé","ÀÉ" })
            if((await BrasaRixProjectStore.QueryTableAsync(projectPath,new BrasaRixTableQuery("links",0,25,needle,Array.Empty<BrasaRixTableColumnQuery>(),"name",false,null,null),1,result.Project.Revision)).RecordsFiltered!=2)
                throw new InvalidOperationException("Native imported road names must support case-insensitive Unicode search.");
        // created.Revision is older than the published one, so this import must throw
        // InvalidOperationException and publish nothing.
        bool staleRejected=false;
        try { await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,created.Revision,[pbfPath]); }
        catch(InvalidOperationException) { staleRejected=true; }
        var afterStale=await BrasaRixProjectStore.LoadAsync(projectPath);
        if(!staleRejected || afterStale.Revision!=loaded.Revision || !JsonElement.DeepEquals(afterStale.Model,loaded.Model))
            throw new InvalidOperationException("A stale native import must leave the accepted project unchanged.");
        // 600 ways, apparently numbered from 10, each split into two bidirectional footway links:
        // 1200 links, with the first and last ids showing that source order is kept.
        WriteFixture(pbfPath,600,"footway","no");
        await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,loaded.Revision,[pbfPath]);
        var maxLoaded=await BrasaRixProjectStore.LoadAsync(projectPath);
        var maxLinks=maxLoaded.Model.GetProperty("links");
        if(maxLinks.GetArrayLength()!=1200 ||
           maxLinks[0].GetProperty("properties").GetProperty("id").GetString()!="osm:10:0:1:f" ||
           maxLinks[1199].GetProperty("properties").GetProperty("id").GetString()!="osm:609:1:2:f")
            throw new InvalidOperationException("Native encoding must preserve every way and its source order.");

        long revision=maxLoaded.Revision;
        // The third tuple field is passed as the loop flag to WriteFixture, as the failure message
        // shows. A loop is expected to give three segments instead of two.
        foreach((string highway,string oneway,bool cancelled) in new[]{
            ("footway","no",false),("footway","yes",false),("footway","-1",false),("cycleway","no",false),
            ("residential","no",false),("residential","-1",false),("residential","yes",false),
            ("residential","no",true)}) {
            WriteFixture(pbfPath,1,highway,oneway,cancelled);
            await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,revision,[pbfPath]);
            var imported=await BrasaRixProjectStore.LoadAsync(projectPath);
            revision=imported.Revision;
            var importedLinks=imported.Model.GetProperty("links");
            // Worked counts: a loop gives 6 links (3 segments, 2 directions). A footway or any
            // oneway value other than "no" gives 2 links. A two-way residential road gives 4.
            int expected=cancelled?6:highway=="footway" || oneway!="no"?2:4;
            if(importedLinks.GetArrayLength()!=expected)
                throw new InvalidOperationException($"Unexpected link count for {highway}/{oneway}/loop={cancelled}.");
            foreach (var feature in importedLinks.EnumerateArray()) {
                var p = feature.GetProperty("properties");
                // A footway link must stay bidirectional under every oneway value, because oneway
                // here restricts vehicles and not pedestrians.
                if (highway == "footway" &&
                    (!p.TryGetProperty("bidirectional", out var bidirectional) || !bidirectional.GetBoolean()))
                    throw new InvalidOperationException($"A vehicle one-way tag must not remove the pedestrian return direction ({highway}/{oneway}): {p.GetRawText()}");
                // Backward links must show the fixture's bike infrastructure as track and a -5%
                // incline, and forward links as lane and +5%.
                string expectedDirection=p.GetProperty("osm").GetProperty("direction").GetString()=="backward"?"track":"lane";
                if(p.GetProperty("osm").GetProperty("id").GetString()!="10" ||
                   p.GetProperty("osm").GetProperty("node_controls")[0].GetProperty("id").GetString()!="2" ||
                   p.GetProperty("infrastructure").GetProperty("bike").GetProperty("left").GetString()!=expectedDirection ||
                   p.GetProperty("physical_infrastructure").GetProperty("incline_percent").GetDouble()!=(p.GetProperty("osm").GetProperty("direction").GetString()=="backward"?-5:5) ||
                   (oneway=="-1" && p.GetProperty("osm").GetProperty("direction").GetString()!="backward") ||
                   (oneway=="yes" && p.GetProperty("osm").GetProperty("direction").GetString()=="backward") ||
                   p.GetProperty("osm").GetProperty("name").GetString()!="Karl-Straße ÀÉ\0tail")
                    throw new InvalidOperationException($"Native direction, endpoint controls or Unicode metadata changed for {highway}/{oneway}: {p.GetRawText()}");
            }
        }
        // Foot oneway -1 on a vehicle-oneway footway. The link must stay physically bidirectional
        // and keep the raw oneway:foot tag.
        WriteFixture(pbfPath,1,"footway","yes",false,null,"-1");
        await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,revision,[pbfPath]);
        var foot = await BrasaRixProjectStore.LoadAsync(projectPath);
        revision = foot.Revision;
        foreach (var feature in foot.Model.GetProperty("links").EnumerateArray()) {
            var p = feature.GetProperty("properties");
            if (!p.GetProperty("bidirectional").GetBoolean() || p.GetProperty("osm").GetProperty("oneway:foot").GetString() != "-1")
                throw new InvalidOperationException("Foot-specific direction must survive physical bidirectional import.");
        }
        // The expected directions are listed per segment in order. Roundabouts and motorways imply
        // one-way forward unless oneway is no or false, oneway=-1 reverses that, junction=circular
        // implies nothing, and a plain residential road stays two-way.
        foreach ((string highway, string? oneway, string? junction, bool cancelled, string[] expected) in new[] {
            ("residential",null,"roundabout",false,new[]{"forward"}),
            ("residential","yes","roundabout",false,new[]{"forward"}),
            ("residential","-1","roundabout",false,new[]{"backward"}),
            ("residential","no","roundabout",false,new[]{"forward","backward"}),
            ("residential","false","roundabout",false,new[]{"forward","backward"}),
            ("residential",null,"roundabout",true,new[]{"forward"}),
            ("residential",null,"circular",false,new[]{"forward","backward"}),
            ("motorway",null,null,false,new[]{"forward"}),
            ("motorway","no",null,false,new[]{"forward","backward"}),
            ("motorway","-1",null,false,new[]{"backward"}),
            ("residential",null,null,false,new[]{"forward","backward"}) }) {
            WriteFixture(pbfPath,1,highway,oneway,cancelled,junction);
            await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,revision,[pbfPath]);
            var imported=await BrasaRixProjectStore.LoadAsync(projectPath);
            revision=imported.Revision;
            var importedLinks=imported.Model.GetProperty("links").EnumerateArray().ToArray();
            // A loop adds a third segment, so the expected link count is segments times the number
            // of directions in the row.
            int expectedSegments=cancelled?3:2;
            if(importedLinks.Length!=expectedSegments*expected.Length)
                throw new InvalidOperationException($"Native implied oneway count differs for {highway}/{oneway}/{junction}/loop={cancelled}.");
            // Grouping by the source segment checks each segment's directions in their stored
            // order, forward before backward.
            foreach(var segment in importedLinks.GroupBy(link=>link.GetProperty("properties").GetProperty("osm").GetProperty("segment").GetString()!)) {
                string[] actual=segment.Select(link=>link.GetProperty("properties").GetProperty("osm").GetProperty("direction").GetString()!).ToArray();
                if(!actual.SequenceEqual(expected)) throw new InvalidOperationException($"Native implied oneway direction differs for {highway}/{oneway}/{junction}: {string.Join(',',actual)}.");
                foreach(var feature in segment) {
                    var p=feature.GetProperty("properties");var coordinates=feature.GetProperty("geometry").GetProperty("coordinates");
                    // The fixture appears to place node n at longitude 12.3 + n/10. The first
                    // coordinate must match the tail node and the last must match the head node,
                    // so a backward link's geometry runs from its own tail.
                    long tail=long.Parse(p.GetProperty("tail").GetString()!,System.Globalization.CultureInfo.InvariantCulture),head=long.Parse(p.GetProperty("head").GetString()!,System.Globalization.CultureInfo.InvariantCulture);
                    if(Math.Abs(coordinates[0][0].GetDouble()-(12.3+tail/10d))>1e-9 || Math.Abs(coordinates[coordinates.GetArrayLength()-1][0].GetDouble()-(12.3+head/10d))>1e-9
                       || p.GetProperty("capa").GetDouble()<=0)
                        throw new InvalidOperationException("Native one-way geometry, endpoints or capacity changed.");
                }
            }
        }
    }
    /// <summary>
    /// Compares PbfSelectionPolygon.Contains with the ShapesContain reference on points at and
    /// right beside every vertex and edge midpoint, and on 5000 random points. It tests both ring
    /// orientations as MultiPolygon and as single Polygon, then times a detailed circle and an
    /// optional area file.
    /// </summary>
    internal static void VerifySelectionEnvelopeParity(string? detailedAreaPath=null) {
        // The shapes are an L-shaped outer ring with a square hole, a square with a smaller hole,
        // and a separate square, so holes, concave corners and multipart selection are all
        // covered.
        var shapes=new[] {
            new[] { Ring((0,0),(10,0),(10,4),(6,4),(6,10),(0,10),(0,0)),Ring((1,1),(3,1),(3,3),(1,3),(1,1)) },
            new[] { Ring((20,20),(24,20),(24,24),(20,24),(20,20)),Ring((21,21),(22,21),(22,22),(21,22),(21,21)) },
            new[] { Ring((-15,-15),(-10,-15),(-10,-10),(-15,-10),(-15,-15)) }
        };
        var probes=new List<(double X,double Y)>();
        // Each ring adds its vertices and the midpoints of consecutive vertices. Each point then
        // adds the neighbouring doubles one ulp lower and higher in x and y, giving 9 probes per
        // point, the cases where boundary rounding decides inside or outside.
        foreach(double[][] rings in shapes.SelectMany(polygon=>polygon))
            foreach(double[] edge in rings.Concat(rings.Zip(rings.Skip(1),(a,b)=>new[] { (a[0]+b[0])/2,(a[1]+b[1])/2 })))
                foreach(double x in new[] { edge[0],Math.BitDecrement(edge[0]),Math.BitIncrement(edge[0]) })
                    foreach(double y in new[] { edge[1],Math.BitDecrement(edge[1]),Math.BitIncrement(edge[1]) }) probes.Add((x,y));
        // A fixed seed makes the random probes the same in every run. They cover [-25,35) on both
        // axes, which encloses all three shapes.
        var random=new Random(7919); for(int i=0;i<5000;i++) probes.Add((random.NextDouble()*60-25,random.NextDouble()*60-25));
        int pointChecks=0;
        // The second set reverses every ring, so the result must not depend on winding direction.
        foreach(double[][][][] parsed in new[] { shapes,shapes.Select(rings=>rings.Select(ring=>ring.Reverse().ToArray()).ToArray()).ToArray() })
        foreach(bool multi in new[] { true,false }) {
        using var document = JsonDocument.Parse(multi
            ? JsonSerializer.Serialize(new { type="MultiPolygon",coordinates=parsed })
            : JsonSerializer.Serialize(new { type="Polygon",coordinates=parsed[0] }));
        var selected = BrasaRixProjectStore.PbfSelectionPolygon.Parse(document.RootElement);
        foreach((double x,double y) in probes) {
            // In Polygon mode only the first shape is serialized, so the reference is given only
            // that shape too.
            if(selected.Contains(x,y)!=ShapesContain(multi?parsed:new[] { parsed[0] },x,y))
                throw new InvalidOperationException($"PBF envelope rejection changed point inclusion at {(x,y)}.");
            pointChecks++;
        }
        }
        // 8193 points on a circle of radius 0.1 around (12,43). i%8192 makes the last point equal
        // the first, closing the ring with 8192 edges.
        double[][] exterior=Enumerable.Range(0,8193).Select(i=>{double a=2*Math.PI*(i%8192)/8192;return new[]{12+Math.Cos(a)*.1,43+Math.Sin(a)*.1};}).ToArray();
        // Checks one geometry against the reference on points near sampled vertices and on 512
        // seeded random points inside the outer rings' bounding box, for both orientations. Parse
        // time, reference time and indexed time are printed.
        void VerifyDetailed(double[][][][] shapes,string name) {
            double[][] cap=shapes.SelectMany(polygon=>polygon[0]).ToArray();
            double minLon=cap.Min(car=>car[0]),maxLon=cap.Max(cmd=>cmd[0]),minLat=cap.Min(csv=>csv[1]),maxLat=cap.Max(cwd=>cwd[1]);
            var probes=new List<(double X,double Y)>();
            // The step of ring.Length/32, at least 1, samples about 32 vertices per ring, so large
            // rings do not flood the probe list.
            foreach(double[][] ring in shapes.SelectMany(polygon=>polygon)) for(int i=0;i<ring.Length;i+=Math.Max(1,ring.Length/32)) {
                double[] P=ring[i];
                foreach(double x in new[] { P[0],Math.BitDecrement(P[0]),Math.BitIncrement(P[0]) })
                    foreach(double y in new[] { P[1],Math.BitDecrement(P[1]),Math.BitIncrement(P[1]) }) probes.Add((x,y));
            }
            var random=new Random(20261004);
            for(int i=0;i<512;i++) probes.Add((minLon+random.NextDouble()*(maxLon-minLon),minLat+random.NextDouble()*(maxLat-minLat)));
            var checks=new List<object>();
            foreach(bool reversed in new[] { false,true }) {
                double[][][][] rings=reversed?shapes.Select(day=>day.Select(dnl=>dnl.Reverse().ToArray()).ToArray()).ToArray():shapes;
                var total=Stopwatch.StartNew();
                var geometry=new { type="MultiPolygon",coordinates=rings };
                using var document=JsonDocument.Parse(JsonSerializer.Serialize(geometry));
                var indexed=BrasaRixProjectStore.PbfSelectionPolygon.Parse(document.RootElement);
                double build=total.Elapsed.TotalMilliseconds;
                // One call to each method before timing, so first-call costs are not included in
                // the measured times.
                ShapesContain(rings,probes[0].X,probes[0].Y);
                indexed.Contains(probes[0].X,probes[0].Y);
                total.Restart();
                bool[] expected=probes.Select(doc=>ShapesContain(rings,doc.X,doc.Y)).ToArray();
                double referenceMs=total.Elapsed.TotalMilliseconds;
                total.Restart();
                bool[] actual=probes.Select(end=>indexed.Contains(end.X,end.Y)).ToArray();
                double indexedMs=total.Elapsed.TotalMilliseconds;
                // On a mismatch the first differing probe is reported, so the failing point can be
                // reproduced.
                if(!expected.AsSpan().SequenceEqual(actual)) {
                    int bus=Enumerable.Range(0,probes.Count).First(i=>expected[i]!=actual[i]);
                    throw new InvalidOperationException($"Indexed PBF ray test differs for {name}, reversed={reversed}, point={probes[bus]}.");
                }
                checks.Add(new { reversed,points=probes.Count,buildMs=build,referenceMs,indexedMs,inside=actual.Count(ext=>ext) });
            }
            Console.WriteLine("PBF edge-index parity: "+JsonSerializer.Serialize(new { name,edges=shapes.Sum(@for=>@for.Sum(gap=>gap.Length)),checks }));
        }
        var benchmark = BrasaRixProjectStore.PbfSelectionPolygon.Parse(JsonSerializer.SerializeToElement(
            new { type="Polygon",coordinates=new[] { exterior } }));
        // Queries span x 10–10.099 and y 40–40.09, which lies entirely outside the circle around
        // (12,43). Both counts must therefore be 0, and the loop times how fast points outside are
        // rejected.
        var sw=Stopwatch.StartNew(); int oldInside=0,newInside=0; const int queries=10000;
        for(int i=0;i<queries;i++) if(RingContains(exterior,10+i%100*.001,40+i%91*.001)) oldInside++;
        double oldMs=sw.Elapsed.TotalMilliseconds;
        sw.Restart(); for(int i=0;i<queries;i++) if(benchmark.Contains(10+i%100*.001,40+i%91*.001)) newInside++;
        double newMs=sw.Elapsed.TotalMilliseconds;
        if(oldInside!=0 || newInside!=oldInside) throw new InvalidOperationException("Detailed PBF envelope benchmark changed the selection.");
        Console.WriteLine($"PBF envelope parity: {pointChecks} polygon/hole/multipart/boundary checks; bounded exterior sample {queries} x {exterior.Length} edges: reference {oldMs:F2}ms, envelope {newMs:F2}ms (not a province throughput claim).");
        VerifyDetailed(new[] { new[] { exterior } }, "synthetic-detailed");
        // The optional area file may be a bare geometry, or an object with a boundary and/or
        // geometry wrapper, each unwrapped in that order. A Polygon is wrapped to match the
        // MultiPolygon shape the check expects.
        if(detailedAreaPath!=null && File.Exists(detailedAreaPath)) {
            using var detailed=JsonDocument.Parse(File.ReadAllText(detailedAreaPath));
            JsonElement geometry=detailed.RootElement;
            if(geometry.TryGetProperty("boundary",out var boundary)) geometry=boundary;
            if(geometry.TryGetProperty("geometry",out var polygon)) geometry=polygon;
            var coordinates=geometry.GetProperty("coordinates");
            var detailedShapes=geometry.GetProperty("type").GetString()=="Polygon"
                ? new[] { JsonSerializer.Deserialize<double[][][]>(coordinates)! }
                : JsonSerializer.Deserialize<double[][][][]>(coordinates)!;
            VerifyDetailed(detailedShapes,Path.GetFileName(detailedAreaPath));
        }
    }
    /// <summary>
    /// Two different project paths and regions must resolve to the same folder named OSM.
    /// </summary>
    private static void VerifySharedRegionalPbfDirectory(string parentPath) {
        string first = BrasaRixProjectStore.SharedRegionalPbfDirectory(Path.Combine(parentPath,"one"), "sud");
        string second = BrasaRixProjectStore.SharedRegionalPbfDirectory(Path.Combine(parentPath,"nested","two"), "centro");
        if(first!=second || Path.GetFileName(first)!="OSM")
            throw new InvalidOperationException("Every project and region must use the application-wide OSM download folder.");
    }

    /// <summary>
    /// Decodes relations straight from a regional fixture, then checks the extract made for a small
    /// polygon: listed ways must appear, member ways must not inherit relation tags, the building
    /// and lake relations must keep inner rings, and every referenced node must be present. It then
    /// checks cache reuse, and that a rebuild happens once extractVersion is lowered.
    /// </summary>
    private static async Task VerifyRegionalSeparatorAndRelationExtractionAsync(string parentPath) {
        string project=Path.Combine(parentPath,"regional-evidence-project");
        Directory.CreateDirectory(project);
        string pbf=Path.Combine(parentPath,"regional-evidence.osm.pbf");
        WriteRegionalEvidenceFixture(pbf,false,null,false,false);
        var decodedRelations=new List<OsmPbfRelation>();
        OsmPbfReader.Read(pbf,null,null,null,null,CancellationToken.None,relation=>decodedRelations.Add(relation));
        // Relation 100 must come back with 4 members, the last an inner way with reference 14.
        // That proves the member reference deltas and roles were decoded.
        if(decodedRelations.Count!=2 || decodedRelations[0].Id!=100 || decodedRelations[0].Members.Length!=4 ||
           decodedRelations[0].Members[^1] is not {Type:"way",Role:"inner",Reference:14})
            throw new InvalidOperationException("Native PBF relation decoding lost its identity, member deltas or ring roles.");
        JsonElement geometry=JsonSerializer.SerializeToElement(new {type="Polygon",coordinates=new[]{new[]{
            new[]{12.4085,41.7995},new[]{12.4105,41.7995},new[]{12.4105,41.8005},new[]{12.4085,41.8005},new[]{12.4085,41.7995}}}});
        var fresh=JsonSerializer.SerializeToElement(await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(project,"ITF1",geometry,pbf));
        if(!fresh.GetProperty("ok").GetBoolean() || fresh.GetProperty("reused").GetBoolean())
            throw new InvalidOperationException("Regional evidence fixture was not freshly extracted.");
        using var extractStream=BrasaRixProjectStore.OpenRegionalPbfExtract(project);
        using var extract=JsonDocument.Parse(extractStream);
        // The stream is disposed straight after parsing, so the extract file is no longer held
        // open when it is prepared again.
        extractStream.Dispose();
        var ways=extract.RootElement.GetProperty("ways").EnumerateArray().ToDictionary(way=>way.GetProperty("id").GetInt64());
        foreach(long expected in new[]{10,11,12,13,14,21,22,31,32,33,34,35})
            if(!ways.ContainsKey(expected)) throw new InvalidOperationException($"Regional extraction dropped separator or multipolygon member way {expected}.");
        if(ways[13].GetProperty("tags").EnumerateObject().Any() || ways[14].GetProperty("tags").EnumerateObject().Any())
            throw new InvalidOperationException("Relation tags must not be copied onto outer/inner member ways.");
        var relations=extract.RootElement.GetProperty("relations").EnumerateArray().ToArray();
        if(relations.Length!=2 || relations[0].GetProperty("id").GetInt64()!=100 || relations[0].GetProperty("tags").GetProperty("building").GetString()!="yes" ||
           relations[1].GetProperty("tags").GetProperty("water").GetString()!="lake" ||
           relations.Any(relation=>!relation.GetProperty("members").EnumerateArray().Any(member=>member.GetProperty("role").GetString()=="inner")))
            throw new InvalidOperationException("Building/lake multipolygons must preserve relation identity and courtyard/island rings.");
        var nodeIds=extract.RootElement.GetProperty("nodes").EnumerateArray().Select(node=>node.GetProperty("id").GetInt64()).ToHashSet();
        // 16 distinct nodes, and every node referenced by a kept way must be present, including
        // member geometry that lies outside the clipping polygon.
        if(nodeIds.Count!=16 || ways.Values.Any(way=>way.GetProperty("nodes").EnumerateArray().Any(node=>!nodeIds.Contains(node.GetInt64()))))
            throw new InvalidOperationException("Selected multipolygons must include complete member geometry outside the clipping polygon.");

        JsonElement reused=JsonSerializer.SerializeToElement(await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(project,"ITF1",geometry,pbf));
        if(!reused.GetProperty("reused").GetBoolean()) throw new InvalidOperationException("Unchanged regional source should reuse the relation-complete extract.");
        string metadataPath=Path.Combine(project,"cache","regional-pbf","study-area-osm.meta.json");
        var metadata=JsonNode.Parse(await File.ReadAllTextAsync(metadataPath))!;
        // Setting extractVersion to 1 marks the cache as older than the current format. The next
        // prepare must then report reused false.
        metadata["extractVersion"]=1;await File.WriteAllTextAsync(metadataPath,metadata.ToJsonString());
        JsonElement rebuilt=JsonSerializer.SerializeToElement(await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(project,"ITF1",geometry,pbf));
        if(rebuilt.GetProperty("reused").GetBoolean())
            throw new InvalidOperationException("Pre-separator caches must be rebuilt instead of silently reused.");
    }

    /// <summary>
    /// Extracts the same area from a plain fixture and a nested-relation fixture. The nodes, ways
    /// and relations in both extracts must be identical, so the nested extras appear only as
    /// quarantine rows. The rows must list roots 500–504 with the exact original members and tags,
    /// and the diagnostics must match the sidecar file and still be reported on a cached run.
    /// </summary>
    internal static async Task VerifyNestedRelationQuarantineAsync(string parentPath) {
        JsonElement geometry=JsonSerializer.SerializeToElement(new {type="Polygon",coordinates=new[]{new[]{
            new[]{12.4085,41.7995},new[]{12.4105,41.7995},new[]{12.4105,41.8005},new[]{12.4085,41.8005},new[]{12.4085,41.7995}}}});
        string plainProject=Path.Combine(parentPath,"direct-relation-parity");
        string nestedProject=Path.Combine(parentPath,"nested-relation-quarantine");
        Directory.CreateDirectory(plainProject);Directory.CreateDirectory(nestedProject);
        string plain=Path.Combine(parentPath,"direct-evidence.osm.pbf"),nested=Path.Combine(parentPath,"nested-evidence.osm.pbf");
        WriteRegionalEvidenceFixture(plain,false,null,false,false);
        WriteRegionalEvidenceFixture(nested,true,null,false,false);
        await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(plainProject,"ITF1",geometry,plain);
        var nestedResult=JsonSerializer.SerializeToElement(await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(nestedProject,"ITF1",geometry,nested));
        using(var directStream=BrasaRixProjectStore.OpenRegionalPbfExtract(plainProject))
        using(var resultStream=BrasaRixProjectStore.OpenRegionalPbfExtract(nestedProject))
        using(var direct=JsonDocument.Parse(directStream))
        using(var result=JsonDocument.Parse(resultStream)) {
            foreach(string element in new[]{"nodes","ways","relations"}) {
                if(!JsonElement.DeepEquals(direct.RootElement.GetProperty(element),result.RootElement.GetProperty(element)))
                    throw new InvalidOperationException("Nested quarantine changed independently valid source evidence: "+element);
            }
            var evidence=result.RootElement.GetProperty("nativeOsmGeometryDiagnostics");
            var quarantined=evidence.GetProperty("quarantined").EnumerateArray().ToDictionary(row=>row.GetProperty("osmId").GetInt64());
            if(!quarantined.Keys.ToHashSet().SetEquals(new long[]{500,501,502,503,504}) || nestedResult.GetProperty("quarantinedFeatures").GetInt32()!=5)
                throw new InvalidOperationException("Nested roots selected through descendants were not completely diagnosed.");
            // Each diagnosed root must name its specific fault: relation 502 a missing nested
            // relation/999, 503 a cycle, and 504 an unknown role.
            if(!quarantined[502].GetProperty("details").ToString().Contains("Missing nested relation/999") || !quarantined[503].GetProperty("details").ToString().Contains("Cyclic") ||
               !quarantined[504].GetProperty("details").ToString().Contains("unknown role"))
                throw new InvalidOperationException("Missing/cyclic/unknown nested membership lost explicit diagnostics.");
            // Relations are re-read from the source file so the quarantine rows can be compared
            // with the undecoded members as type, Ref and Role.
            var original=new Dictionary<long,OsmPbfRelation>();
            OsmPbfReader.Read(nested,null,null,null,null,CancellationToken.None,relation=>original[relation.Id]=relation);
            foreach(var (id,row) in quarantined) {
                if(!JsonElement.DeepEquals(JsonSerializer.SerializeToElement(original[id].Members.Select(m=>new{m.Type,Ref=m.Reference,m.Role}).ToArray()),row.GetProperty("members")) ||
                   !JsonElement.DeepEquals(JsonSerializer.SerializeToElement(original[id].Tags),row.GetProperty("tags")))
                    throw new InvalidOperationException("Quarantine must retain the exact original relation members and tags.");
            }
            string sidecarPath=nestedResult.GetProperty("diagnosticsPath").GetString()!;
            using var sidecar=JsonDocument.Parse(File.ReadAllText(sidecarPath));
            // sourceBytes must equal the nested source file's length, as provenance for the
            // quarantined rows.
            if(!JsonElement.DeepEquals(evidence,sidecar.RootElement) || evidence.GetProperty("sourceBytes").GetInt64()!=new FileInfo(nested).Length)
                throw new InvalidOperationException("Native quarantine sidecar/source provenance differs from the extract.");
            var cached=JsonSerializer.SerializeToElement(await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(nestedProject,"ITF1",geometry,nested));
            if(!cached.GetProperty("reused").GetBoolean() || cached.GetProperty("quarantinedFeatures").GetInt32()!=5)
                throw new InvalidOperationException("Cached extraction lost quarantine evidence.");
            Console.WriteLine("Nested PBF quarantine parity PASS: direct evidence unchanged,5 selected roots, valid child/roads retained, sidecar exact, cached evidence retained.");
        }
    }

    /// <summary>
    /// Runs four scenarios: outer way 13 missing, inner way 14 missing, shared members with
    /// nesting, and complete. It checks that valid relations and ways survive unchanged, the
    /// quarantine count for each, exact missing-way lists, byte-identical cache reuse, a rebuild
    /// when the cache version is old, and an untouched source. A final case expects a missing node
    /// under a retained relation to abort the extract.
    /// </summary>
    internal static async Task VerifyIncompleteRelationQuarantineAsync(string parentPath) {
        JsonElement geometry=JsonSerializer.SerializeToElement(new {type="Polygon",coordinates=new[]{new[]{
            new[]{12.4085,41.7995},new[]{12.4105,41.7995},new[]{12.4105,41.8005},new[]{12.4085,41.8005},new[]{12.4085,41.7995}}}});
        foreach(string scenario in new[]{"missing-outer","missing-inner","shared-member-and-nested","complete" }) {
            string project=Path.Combine(parentPath,"incomplete-"+scenario);Directory.CreateDirectory(project);
            string pbf=Path.Combine(parentPath,"incomplete-"+scenario+".osm.pbf");
            // Only the missing-outer and missing-inner scenarios omit a way. The shared scenario
            // sets both the nested and shared-member fixture flags.
            long[] omitted=scenario=="missing-outer"?new[]{13L}:scenario=="missing-inner"?new[]{14L}:Array.Empty<long>();
            bool shared=scenario=="shared-member-and-nested";
            WriteRegionalEvidenceFixture(pbf,shared,omitted,shared,false);
            // The source hash is taken before extraction, so the end of the scenario can prove the
            // source file was never rewritten.
            byte[] sourceHash=SHA256.HashData(await File.ReadAllBytesAsync(pbf));
            var sourceRelations=new Dictionary<long,OsmPbfRelation>();var sourceWays=new Dictionary<long,OsmPbfWay>();
            OsmPbfReader.Read(pbf,way=>sourceWays[way.Id]=way,null,null,null,CancellationToken.None,relation=>sourceRelations[relation.Id]=relation);
            var result=JsonSerializer.SerializeToElement(await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(project,"ITF1",geometry,pbf));
            string extractPath=Path.Combine(project,"cache","regional-pbf","study-area-osm.json");
            string extractText=await File.ReadAllTextAsync(extractPath);
            using(var extract=JsonDocument.Parse(extractText)) {
                var root=extract.RootElement;var ways=root.GetProperty("ways").EnumerateArray().ToDictionary(way=>way.GetProperty("id").GetInt64());
                var relationIds=root.GetProperty("relations").EnumerateArray().Select(relation=>relation.GetProperty("id").GetInt64()).ToHashSet();
                // When a way is omitted, relation 100 is quarantined and only 200 remains. The
                // shared scenario still keeps both, since its extra faults belong to other
                // relations.
                long[] expectedRelations=omitted.Length!=0?new[]{200L}:new[]{100L,200L};
                if(!relationIds.SetEquals(expectedRelations)) throw new InvalidOperationException("Incomplete quarantine changed valid relation identity: "+scenario);
                // Every available way, including 36, must keep its source tags and its node list
                // decoded from the original delta refs.
                foreach(long id in new long[]{10,11,12,13,14,21,22,31,32,33,34,35,36}.Except(omitted)) {
                    if(!ways.TryGetValue(id,out var way)) throw new InvalidOperationException("Available independent road/member lost: "+id);
                    // Quarantine is deliberately per-relation. A separate nested fixture can malform one parent;
                    // this fixture checks that missing/complete incomplete membership retains every valid way.
                    if(!JsonElement.DeepEquals(way.GetProperty("tags"),JsonSerializer.SerializeToElement(sourceWays[id].Tags)) ||
                       !way.GetProperty("nodes").EnumerateArray().Select(n=>n.GetInt64()).SequenceEqual(OsmPbfReader.DecodeReferenceDeltas(sourceWays[id].PackedReferenceDeltas)))
                        throw new InvalidOperationException("Quarantine rewrote available source way "+id);
                }
                if(ways.Count!=ways.Keys.Distinct().Count()) throw new InvalidOperationException("Duplicated source ways.");
                string sidecarText=await File.ReadAllTextAsync(result.GetProperty("diagnosticsPath").GetString()!);
                using var sidecar=JsonDocument.Parse(sidecarText);
                var rows=sidecar.RootElement.GetProperty("quarantined").EnumerateArray().ToDictionary(row=>row.GetProperty("osmId").GetInt64());
                // Expected quarantine: 6 relations for the shared scenario, 1 when a way is
                // omitted, otherwise 0.
                int expectedQuarantine=shared?6:omitted.Length!=0?1:0;
                if(rows.Count!=expectedQuarantine || result.GetProperty("quarantinedFeatures").GetInt32()!=expectedQuarantine)
                    throw new InvalidOperationException("Incomplete/nested ledger accounting differs.");
                // With nothing quarantined, the extract must carry no diagnostics section.
                if(expectedQuarantine==0) { if(root.TryGetProperty("nativeOsmGeometryDiagnostics",out _)) throw new InvalidOperationException("Zero-quarantine raw payload changed."); }
                else {
                    if(!JsonElement.DeepEquals(root.GetProperty("nativeOsmGeometryDiagnostics"),sidecar.RootElement))
                        throw new InvalidOperationException("Sidecar differs from raw diagnostics.");
                    // The shared scenario reports relation 700 with missing ways 9997 and 9998.
                    // Otherwise relation 100 reports exactly the omitted way, in sorted order.
                    long key=shared?700:100;var row=rows[key];long[] expectedMissing=shared?new[]{9997L,9998L}:omitted;
                    if(!row.GetProperty("missingWayIds").EnumerateArray().Select(x=>x.GetInt64()).SequenceEqual(expectedMissing))
                        throw new InvalidOperationException("Missing IDs must be exact, unique, sorted.");
                    if(!row.GetProperty("reason").GetString()!.Contains("no parent geometry was inferred"))
                        throw new InvalidOperationException("Missing explicit unsupported geometry reason.");
                    foreach(var (id,p) in rows) {var original=sourceRelations[id];
                        if(!JsonElement.DeepEquals(p.GetProperty("tags"),JsonSerializer.SerializeToElement(original.Tags)) ||
                           !JsonElement.DeepEquals(p.GetProperty("members"),JsonSerializer.SerializeToElement(original.Members.Select(m=>new{m.Type,Ref=m.Reference,m.Role}).ToArray())))
                            throw new InvalidOperationException("Incomplete relation provenance changed original tags/members.");}
                }
                // The extract bytes are read before and after a cached prepare. They must be
                // identical and the quarantine count unchanged.
                byte[] before=await File.ReadAllBytesAsync(extractPath);
                var cached=JsonSerializer.SerializeToElement(await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(project,"ITF1",geometry,pbf));
                byte[] after=await File.ReadAllBytesAsync(extractPath);
                if(!cached.GetProperty("reused").GetBoolean() || cached.GetProperty("quarantinedFeatures").GetInt32()!=expectedQuarantine || !before.AsSpan().SequenceEqual(after))
                    throw new InvalidOperationException("Cached ledger/extract changed.");
                string metadataPath=Path.Combine(project,"cache","regional-pbf","study-area-osm.meta.json");
                var metadata=JsonNode.Parse(await File.ReadAllTextAsync(metadataPath))!;
                // Every extract made in these scenarios must be at version 5 or higher. Rewriting
                // the version to 4 must force the next prepare to rebuild.
                if(metadata["extractVersion"]!.GetValue<int>()<5) throw new InvalidOperationException("Incomplete-relation cache version was not advanced.");
                metadata["extractVersion"]=4;await File.WriteAllTextAsync(metadataPath,metadata.ToJsonString());
                var rebuilt=JsonSerializer.SerializeToElement(await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(project,"ITF1",geometry,pbf));
                if(rebuilt.GetProperty("reused").GetBoolean()) throw new InvalidOperationException("Old v4 cache must rebuild.");
                byte[] sourceAfter=await File.ReadAllBytesAsync(pbf);if(!sourceHash.AsSpan().SequenceEqual(SHA256.HashData(sourceAfter)))throw new InvalidOperationException("Source PBF changed.");
                Console.WriteLine("Incomplete PBF fixture PASS: "+scenario);
            }
        }
        // Missing node evidence outside quarantined subtrees is accepted; missing node evidence reachable through
        // a retained parent remains a source error rather than being hidden as quarantine.
        string missingNodeProject=Path.Combine(parentPath,"retained-parent-missing-node");Directory.CreateDirectory(missingNodeProject);
        string missingNodeSource=Path.Combine(parentPath,"retained-parent-missing-node.osm.pbf");
        // The fifth fixture flag drops a node referenced through a relation that is kept.
        // Preparing must then throw InvalidDataException mentioning missing referenced OSM nodes.
        WriteRegionalEvidenceFixture(missingNodeSource,false,null,false,true);
        try { await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(missingNodeProject,"ITF1",geometry,missingNodeSource);
            throw new InvalidOperationException("A retained parent's missing node must reject the extract."); }
        catch(InvalidDataException e) when(e.Message.Contains("missing referenced OSM nodes")) { }
        string regionalPath=Path.Combine(missingNodeProject,"cache","regional-pbf");
        // Neither the final extract nor its .partial staging file may remain after the rejection.
        if(File.Exists(Path.Combine(regionalPath,"study-area-osm.json")) || File.Exists(Path.Combine(regionalPath,"study-area-osm.json.partial")))
            throw new InvalidOperationException("Incomplete retained node extract was published or left staged.");
        Console.WriteLine("Incomplete PBF fixture PASS: missing quarantined-parent node ignored; missing retained-parent node rejected.");
    }

    /// <summary>
    /// Reads the links table read-only in ordinal order and flattens five columns per row. Row r,
    /// column c lands at index r*5+c, so column 4 of the first row is at index 4.
    /// </summary>
    private static string[] ReadEncodedLinks(string projectPath) {
        var builder=new SqliteConnectionStringBuilder { DataSource=Path.Combine(projectPath,"project.sqlite"),
            Mode=SqliteOpenMode.ReadOnly,Pooling=false };
        using var connection=new SqliteConnection(builder.ToString());connection.Open();
        using var command=connection.CreateCommand();
        // The name column is cast to BLOB before hex(), so the hex holds the stored bytes,
        // including any after an embedded NUL.
        command.CommandText="SELECT json,field_layout,search_text,hex(geometry),hex(CAST(name AS BLOB)) FROM links ORDER BY ordinal;";
        using var reader=command.ExecuteReader();var result=new List<string>();
        while(reader.Read()) for(int i=0;i<5;i++) result.Add(reader.GetString(i));
        return result.ToArray();
    }

    /// <summary>
    /// Registers 1,250,000 node ids, registering every fifth id twice, then sets coordinates for
    /// all of them and tags only the last id. It then checks that nothing was lost as the index
    /// grew.
    /// </summary>
    private static void VerifyCompactNodeIndexGrowth() {
        using var index=new CompactOsmNodeIndex();
        const int count=1_250_000;
        for(int id=1;id<=count;id++) {
            index.RegisterReference(id,id==1 || id==count);
            if(id%5==0) index.RegisterReference(id,false);
        }
        for(int id=1;id<=count;id++)
            index.SetCoordinates(id,8d+id/1_000_000d,45d+id/1_000_000d,id==count?"{\"highway\":\"traffic_signals\"}":null);
        // Id 1 is registered once with the second argument true, and its Usage is expected to be
        // 2. The last id must keep its traffic_signals tags JSON.
        if(index.AvailableCount!=count || !index.HasCoordinates(count) || index.Get(1).Usage!=(byte)2 || index.Get(count).TagsJson==null)
            throw new InvalidOperationException("The compact OSM node index lost a reference, coordinate, usage count or tag while growing.");
    }

    /// <summary>
    /// Forwards each report synchronously. Progress&lt;T&gt; would post to a captured
    /// synchronization context, so phases might be recorded or a cancel issued after the import had
    /// moved on.
    /// </summary>
    private sealed class InlineProgress(Action<BrasaRixProjectWriteProgress> report) : IProgress<BrasaRixProjectWriteProgress> {
        public void Report(BrasaRixProjectWriteProgress value)=>report(value);
    }
    /// <summary>
    /// Builds one protobuf message into a separate buffer and returns its bytes, so a caller can
    /// write it with a length prefix inside its parent.
    /// </summary>
    private static byte[] Message(Action<ProtoWriter> write) { using var stream=new MemoryStream();write(new(stream));return stream.ToArray(); }
    private sealed class ProtoWriter(Stream stream) {
        /// <summary>
        /// The tag is the field number shifted left by 3 with wire type 0 (varint) in the low bits.
        /// </summary>
        internal void Varint(int field,ulong value){WriteVarint((ulong)field<<3);WriteVarint(value);}
        /// <summary>
        /// Wire type 2 (length-delimited): the tag, then the byte length as a varint, then the
        /// bytes themselves.
        /// </summary>
        internal void Bytes(int field,byte[] value){WriteVarint((ulong)(field<<3|2));WriteVarint((ulong)value.Length);stream.Write(value);}
        /// <summary>
        /// Packed repeated values are written as one length-delimited field whose body is the
        /// values as back-to-back varints.
        /// </summary>
        internal void PackedUInt64(int field,ulong[] values)=>Bytes(field,Message(writer=>{foreach(ulong value in values) writer.WriteVarint(value);}));
        /// <summary>
        /// ZigZag coding maps signed values so small magnitudes stay short: 0→0, -1→1, 1→2, -2→3.
        /// The arithmetic shift by 63 supplies all ones for negative values.
        /// </summary>
        internal void PackedSInt64(int field,long[] values)=>Bytes(field,Message(writer=>{foreach(long value in values) writer.WriteVarint((ulong)((value<<1)^(value>>63)));}));
        /// <summary>
        /// Writes the low 7 bits per byte, with the high bit set while more bytes follow. For
        /// example 300 is written as 0xAC then 0x02.
        /// </summary>
        private void WriteVarint(ulong value){while(value>=0x80){stream.WriteByte((byte)(value|0x80));value>>=7;}stream.WriteByte((byte)value);}
    }
    /// <summary>
    /// Compares OsmDirectionalLaneCounts with exact equality against the expected forward and
    /// backward counts, reporting the tags on a mismatch.
    /// </summary>
    internal static void Lanes(Dictionary<string,string> tags,double forward,double backward,bool separate=true,bool reversed=false) {
        var actual=BrasaRixProjectStore.OsmDirectionalLaneCounts(tags,separate,reversed);
        double expectedForward=forward,expectedBackward=backward;
        if(actual.Forward!=expectedForward || actual.Reverse!=expectedBackward)
            throw new InvalidOperationException("Unexpected OSM directional lane counts: "+JsonSerializer.Serialize(tags));
    }
    internal static double[][] Ring(params (double X,double Y)[] points) =>
        points.Select(point=>new[] { point.X,point.Y }).ToArray();
    /// <summary>
    /// Even-odd ray cast to the right of (x,y). An edge counts only when its end latitudes lie on
    /// opposite sides of y, one at or below and one above. That rule also makes the division
    /// non-zero. For the square (0,0)–(10,10) and point (5,5), only the edge at x=10 crosses to the
    /// right, so the result is inside.
    /// </summary>
    internal static bool RingContains(double[][] ring,double x,double y) {
        bool inside=false;for(int i=0,j=ring.Length-1;i<ring.Length;j=i++) {
            var a=ring[i];var b=ring[j];
            if((a[1]>y)!=(b[1]>y) && x<(b[0]-a[0])*(y-a[1])/(b[1]-a[1])+a[0]) inside=!inside;
        }
        return inside;
    }
    /// <summary>
    /// The first ring of each polygon is its outer ring and the rest are holes. A point counts if
    /// it is inside any polygon's outer ring and inside none of that polygon's holes.
    /// </summary>
    internal static bool ShapesContain(double[][][][] shapes,double x,double y) =>
        shapes.Any(rings => RingContains(rings[0], x, y) && !rings.Skip(1).Any(ring => RingContains(ring, x, y)));
    /// <summary>
    /// Turns absolute values into differences from the previous value, starting from 0. For example
    /// [10,12,11] gives [10,2,-1].
    /// </summary>
    internal static long[] DeltaEncode(IEnumerable<long> values) { long previous=0;
        return values.Select(value => { long delta=value-previous;previous=value;return delta; }).ToArray(); }
    /// <summary>
    /// Joins from, via, to and delay with commas, the same form as the fixture's expected turn
    /// lists.
    /// </summary>
    internal static string FormatTurn(BrasaRix.Transport.RoadTurnRule t) => $"{t.From},{t.Via},{t.To},{t.Delay}";
    internal static long[] DeltaEncodeIds(IEnumerable<long> values) { long previous=0;
        return values.Select(value => { long delta=value-previous;previous=value;return delta; }).ToArray(); }

    /// <summary>
    /// Imports a given PBF into a new project with IT as both the stored and the passed study
    /// country, and writes the reopened model to native-model.json for outside comparison.
    /// </summary>
    internal static async Task RunRealModalSubsetAsync(string parentPath, string evteRiaRoot, string sourcePbf) {
        Directory.CreateDirectory(parentPath);
        string project=Path.Combine(parentPath,"real-modal-subset-"+Guid.NewGuid().ToString("N"));
        using var initial=JsonDocument.Parse("""
            {"infos":{"name":"Frozen Rome modal subset","study_area":{"country":"IT"}},"nodes":[],"links":[],"zones":[],"paths":[],"turns":[],"cells":[],"buildings":[],"stops":[],
             "transit_routes":[],"line_segments":[],"lanes":[],"signals":[],"restrictions":[],"connectors":[],"ltyps":{},"users":{},"odmxs":{},"tpros":{},"tsys":{},"modes":{}}
            """);
        var created=await BrasaRixProjectStore.CreateAsync(project,"real-modal-subset","Frozen Rome modal subset",initial.RootElement);
        await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(project,created.Revision,[Path.GetFullPath(sourcePbf)],
            null,CancellationToken.None,evteRiaRoot,"IT");
        var loaded=await BrasaRixProjectStore.LoadAsync(project);
        string path=Path.Combine(parentPath,"native-model.json");
        await File.WriteAllTextAsync(path,loaded.Model.GetRawText());
        Console.WriteLine($"Native real frozen PBF subset: {loaded.Model.GetProperty("links").GetArrayLength()} source rows; exported after database reopen.");
    }

    /// <summary>
    /// For each shared turn-restriction case: imports the fixture, compares the resulting turns and
    /// unresolved reasons with the expected lists, and checks the expanded movements and the
    /// per-movement lookup against them. A repeat import must change nothing. The no_right_turn
    /// case also checks authored turns, conflict rejection and regional extraction.
    /// </summary>
    internal static async Task RunTurnRestrictionsAsync(string parentPath, string evteRiaRoot) {
        string output=Path.Combine(parentPath,"turn-import");Directory.CreateDirectory(output);
        using var fixtures=JsonDocument.Parse(File.ReadAllText(Path.Combine(evteRiaRoot,"Tests","TransportModel","osm_turn_restriction_cases.json")));
        var report=new List<object>();
        foreach(JsonElement item in fixtures.RootElement.GetProperty("cases").EnumerateArray()) {
            string id=item.GetProperty("id").GetString()!,projectPath=Path.Combine(output,id),pbf=Path.Combine(output,id+".osm.pbf");
            using var initial=JsonDocument.Parse("""
                {"infos":{"name":"Turn import fixture"},"nodes":[],"links":[],"zones":[],"paths":[],"turns":[],"cells":[],"buildings":[],"stops":[],
                "transit_routes":[],"line_segments":[],"lanes":[],"signals":[],"restrictions":[],"connectors":[],
                "ltyps":{"residential":{"id":"residential","deck":"links_road","fund":{"sped":30,"capa":1000},"car":{"routing":1}}},
                "users":{},"odmxs":{},"tpros":{},"tsys":{},"modes":{}}
                """);
            var document=JsonNode.Parse(initial.RootElement.GetRawText())!;
            // no_right_turn starts with an authored turn from 3 via 2 to 4 with a delay of 7. The
            // import must keep it, and a conflicting restriction must be rejected.
            if(id=="no_right_turn") document["turns"]=JsonNode.Parse("""[{"id":"manual","from":"3","via":"2","to":"4","delay":7}]""");
            var created=await BrasaRixProjectStore.CreateAsync(projectPath,"turn-"+id,id,JsonSerializer.SerializeToElement(document));
            WriteTurnFixture(pbf,item);await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,created.Revision,[pbf]);
            var model=await BrasaRixProjectStore.LoadAsync(projectPath);
            // The authored turn is left out so only imported turns are compared. Each turn becomes
            // the same RoadTurnRule type that FormatTurn prints.
            var turns=model.Model.GetProperty("turns").EnumerateArray().Where(t=>t.GetProperty("id").GetString()!="manual").Select(t=>new BrasaRix.Transport.RoadTurnRule(
                t.GetProperty("from").ToString(),t.GetProperty("via").ToString(),t.GetProperty("to").ToString(),t.GetProperty("delay").GetDouble())).ToArray();
            var expectedTurns=item.GetProperty("turns").EnumerateArray().Select(t=>string.Join(",",t.EnumerateArray().Select(v=>v.ToString()))).Order().ToArray();
            if(!turns.Select(FormatTurn).Order().SequenceEqual(expectedTurns)) throw new InvalidDataException("Native turn mismatch: "+id);
            var restrictionReasons=model.Model.GetProperty("restrictions").EnumerateArray().Select(r=>r.GetProperty("tags").GetProperty("reason")
                .GetString()).Order().ToArray();
            var reasons=item.GetProperty("reasons").EnumerateArray().Select(r=>r.GetString()).Order().ToArray();
            if(!restrictionReasons.SequenceEqual(reasons)) throw new InvalidDataException("Native unresolved restriction mismatch: "+id);
            // Each link is reduced to its tail and head node ids, the input RoadTurnRules needs to
            // expand movements.
            var feature=model.Model.GetProperty("links").EnumerateArray().Select(l=>l.GetProperty("properties")).Select(p=>
                new ValueTuple<string,string>(p.GetProperty("tail").ToString(),p.GetProperty("head").ToString())).ToArray();
            var rules=new BrasaRix.Transport.RoadTurnRules(turns);
            // Only movements given a negative delay are compared, and they must equal the case's
            // expanded_turns set.
            var modelMovements=rules.Expand(feature).Where(t=>t.Delay<0).Select(t=>$"{t.From},{t.Via},{t.To}").Order().ToArray();
            var expandedMovements=item.GetProperty("expanded_turns").EnumerateArray().Select(t=>string.Join(",",t.EnumerateArray().Select(v=>v.ToString()))).Order().ToArray();
            if(!modelMovements.AsSpan().SequenceEqual(expandedMovements))
                throw new InvalidDataException("Native only expansion mismatch: "+id);
            // For every pair of consecutive links, where one link's head is the next one's tail,
            // the lookup must give a negative delay exactly when that movement is listed in
            // expanded_turns.
            foreach(var left in feature)foreach(var right in feature.Where(b=>b.Item1==left.Item2))
                if((rules.Delay(left.Item1,left.Item2,right.Item2)<0)!=expandedMovements.Contains($"{left.Item1},{left.Item2},{right.Item2}"))
                    throw new InvalidDataException("Native movement lookup mismatch: "+id);
            await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,model.Revision,[pbf]);
            var repeated=await BrasaRixProjectStore.LoadAsync(projectPath);
            if(!JsonElement.DeepEquals(model.Model,repeated.Model)) throw new InvalidDataException("Repeated turn import changed the model: "+id);
            if(id=="no_right_turn") {
                if(!repeated.Model.GetProperty("turns").EnumerateArray().Any(t=>t.GetProperty("id").GetString()=="manual" && t.GetProperty("delay").GetInt32()==7))
                    throw new InvalidDataException("Native import removed an authored turn.");
                // Moving the restriction's first and third member references to ways 11 and 12
                // makes it conflict with the authored turn. The import must then fail with an
                // authored-turn error, leaving revision and model unchanged.
                var conflict=JsonNode.Parse(item.GetRawText())!;conflict["relations"]![0]!["members"]![0]!["ref"]=11;conflict["relations"]![0]!["members"]![2]!["ref"]=12;
                WriteTurnFixture(pbf,JsonSerializer.SerializeToElement(conflict));
                bool rejected=false;
                try { await BrasaRixProjectStore.ImportOsmPbfRoadsAsync(projectPath,repeated.Revision,[pbf]); }
                catch(InvalidDataException e) { rejected=e.Message.Contains("authored turn"); }
                var afterRejectedImport=await BrasaRixProjectStore.LoadAsync(projectPath);
                if(!rejected || afterRejectedImport.Revision!=repeated.Revision || !JsonElement.DeepEquals(afterRejectedImport.Model,repeated.Model))
                    throw new InvalidDataException("Conflicting authored turns must leave the entire native project unchanged.");
                // The original fixture is written back before the regional step, so later runs
                // reuse the unmodified case file.
                WriteTurnFixture(pbf,item);
                var regional=JsonNode.Parse(item.GetRawText())!;
                // The regional fixture differs only by an amenity tag on the first way. The
                // restriction relation 100 must still come through extraction for the small
                // polygon with its no_right_turn tag.
                regional["ways"]![0]!["tags"]!["amenity"]="school";
                string regionalPbf=Path.Combine(output,"regional-turn.osm.pbf");WriteTurnFixture(regionalPbf,JsonSerializer.SerializeToElement(regional));
                JsonElement selectedArea=JsonSerializer.SerializeToElement(new{type="Polygon",coordinates=new[]{new[]{
                    new[]{12.398,41.798},new[]{12.402,41.798},new[]{12.402,41.802},new[]{12.398,41.802},new[]{12.398,41.798}}}});
                await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(projectPath,"ITF1",selectedArea,regionalPbf);
                using(var extractStream=BrasaRixProjectStore.OpenRegionalPbfExtract(projectPath))
                using(var extract=JsonDocument.Parse(extractStream)) {
                    var relation=extract.RootElement.GetProperty("relations").EnumerateArray().Single(r=>r.GetProperty("id").GetInt64()==100);
                    if(relation.GetProperty("tags").GetProperty("restriction").GetString()!="no_right_turn")
                        throw new InvalidDataException("Guided regional extraction dropped the road restriction.");
                }
            }
            // A report row records each case's imported turns as from, via, to and delay, together
            // with its unresolved reasons.
            report.Add(new{id,turns=turns.Select(t=>new object[]{t.From,t.Via,t.To,t.Delay}).ToArray(),
                reasons=restrictionReasons});
        }
        await File.WriteAllTextAsync(Path.Combine(output,"native-turn-report.json"),JsonSerializer.Serialize(report));
        Console.WriteLine($"Native OSM turn import: {report.Count} shared PBF/database/reimport cases passed.");
    }

}

/*
 * Checks the streaming writers against a small inline project and measures them on an existing
 * one. RunAsync creates a project and checks three things: that the streamed support equals
 * SavedTransitInfrastructure.Create over the whole model, that the streamed walking model equals
 * the model's infos, ltyps, nodes, links and zones with only modal_traversal removed, and that
 * metadata carrying a wrong archive hash is rejected. Read rebuilds a streamed payload by
 * appending the chunk files its manifest lists. InspectAsync runs both writers against a given
 * project and records timing and memory.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class AutomaticTransitPayloadTests
{
    internal static async Task RunAsync(string parent)
    {
        // This string has the 64-character length of a hex SHA-256 digest. It is also stored as
        // the model's archive_sha256, so source validation sees matching values.
        string hash = new string('a', 64);
        var model = JsonNode.Parse("""
{"nodes":[{"type":"Feature","geometry":{"type":"Point","coordinates":[12,42]},"properties":{"id":"a"}},
          {"type":"Feature","geometry":{"type":"Point","coordinates":[12.01,42]},"properties":{"id":"b"}}],
 "links":[{"type":"Feature","geometry":{"type":"LineString","coordinates":[[12,42],[12.01,42]]},
   "properties":{"id":"road","tail":"a","head":"b","leng":800,"sped":30,"capa":1000,"nlan":1,"ltyp":"residential",
     "access":{"walk":true},"access_rules":{"walk":{"allowed":true,"forward":{"allowed":true},"backward":{"allowed":false}}},
     "modal_traversal":{"unusedDiagnostic":{"padding":"retained in source"}},"osm":{"highway":"residential","oneway:foot":"yes"}}}],
 "zones":[{"type":"Feature","geometry":{"type":"Point","coordinates":[12,42]},"properties":{"id":"z","osm_demand_access":{"walk":{"node":"a","forward":0,"backward":0}}}}],
 "ltyps":{"residential":{"car":{"routing":1},"walk":{"routing":1},"bike":{"routing":1},"sped":30,"capa":1000}},
 "infos":{"params":{},"public_transport":{}},"odmxs":{},
 "transit_routes":[{"type":"Feature","geometry":null,"properties":{"id":"route","segments":["segment"],"stops":["s1","s2"],"trip_ids":["t"]}}],
 "line_segments":[{"type":"Feature","geometry":{"type":"LineString","coordinates":[[12,42],[12.01,42]]},
   "properties":{"id":"segment","supportPath":{"links":[{"id":"road","from":0,"to":1}]}}}]}
""")!.AsObject();
        model["infos"]!["public_transport"]!["archive_sha256"] = hash;
        // A GUID suffix gives each run its own project folder.
        string path = Path.Combine(parent, "transit-streaming-" + Guid.NewGuid().ToString("N"));
        await BrasaRixProjectStore.CreateAsync(path, "streaming", "Streaming input",
            System.Text.Json.JsonSerializer.SerializeToElement(model));
        var p = await BrasaRixProjectStore.InspectAsync(path, default);
        // The metadata is expected to omit the physical network, which the next check enforces.
        var metadata = await BrasaRixProjectStore.ReadAutomaticTransitModelAsync(p, default, false, false);
        if (metadata.ContainsKey("nodes") || metadata.ContainsKey("links")) throw new Exception("Metadata loaded the physical network");
        var supportFile = Path.Combine(path, "support.json");
        // The empty collection expression gives an empty request object, so the payload holds only
        // the streamed support.
        await AutomaticTransitPayload.WriteSupportAsync(p, metadata, [], hash, supportFile, default);
        var wholeSupport = SavedTransitInfrastructure.Create(model, p.ProjectId, p.Revision, hash);
        if (!JsonNode.DeepEquals(Read(supportFile)["savedInfrastructureSupport"], wholeSupport))
            throw new Exception("Streaming changed saved transit support");
        var request = new JsonObject { ["runtimeRoot"] = AppContext.BaseDirectory, ["zoneIds"] = new JsonArray("z"),
            ["stops"] = JsonNode.Parse("[{\"id\":\"s1\",\"lon\":12.01,\"lat\":42}]") };
        // The full in-memory walking payload is written beside the streamed one; the test does not
        // read it back.
        var originalPayload = request.DeepClone().AsObject(); originalPayload["model"] = model.DeepClone();
        await File.WriteAllTextAsync(Path.Combine(path, "walking-original.json"), originalPayload.ToJsonString());
        var walkingFile = Path.Combine(path, "walking-streamed.json");
        await AutomaticTransitPayload.WriteWalkingAsync(p, metadata, request, walkingFile, default);
        var expected = new JsonObject();
        foreach (var name in new[] { "infos", "ltyps", "nodes", "links", "zones" }) expected[name] = model[name]!.DeepClone();
        // This mirrors the json_remove applied to links in walking mode, and the link's other
        // properties must arrive unchanged.
        expected["links"]![0]!["properties"]!.AsObject().Remove("modal_traversal");
        if (!JsonNode.DeepEquals(Read(walkingFile)["model"], expected))
            throw new Exception("Streaming changed walking geometry, rules or demand anchors");
        // Only the metadata hash is corrupted while the hash argument stays correct.
        // InvalidDataException is the sole accepted outcome, and the "Unverified source accepted"
        // exception escapes the catch.
        var corrupt = metadata.DeepClone().AsObject(); corrupt["infos"]!["public_transport"]!["archive_sha256"] = "wrong";
        try { await AutomaticTransitPayload.WriteSupportAsync(p, corrupt, [], hash, Path.Combine(path, "rejected.json"), default); throw new Exception("Unverified source accepted"); }
        catch (InvalidDataException) { }
        Console.WriteLine("PASS streamed native walking/support inputs and source guards: " + path);
    }
    /// <summary>
    /// The manifest lists arrays split into part files stored next to the payload. Each part's
    /// items are appended to the target array, and the combined count must match the manifest.
    /// </summary>
    private static JsonObject Read(string file)
    {
        var payload = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        foreach (JsonNode? manifest in payload["__brasaRixJsonChunks"]!["arrays"]!.AsArray())
        {
            // A manifest path has exactly two names, an object key and then an array key, for
            // example ["model","links"].
            var target = payload[manifest!["path"]![0]!.ToString()]![manifest["path"]![1]!.ToString()]!.AsArray();
            foreach (var part in manifest["parts"]!.AsArray())
                foreach (var item in JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(file)!,
                    part!["file"]!.ToString())))!.AsArray()) target.Add(item?.DeepClone());
            if (target.Count != manifest["count"]!.GetValue<int>()) throw new Exception("Chunk count changed");
        }
        // The manifest is removed so the result can be compared directly with unstreamed JSON.
        payload.Remove("__brasaRixJsonChunks"); return payload;
    }
    internal static async Task InspectAsync(string project, string output)
    {
        Directory.CreateDirectory(output);
        var timer = Stopwatch.StartNew();
        var p = await BrasaRixProjectStore.InspectAsync(project, default);
        var metadata = await BrasaRixProjectStore.ReadAutomaticTransitModelAsync(p, default, false, false);
        // The hash comes from the project's own metadata, so validation checks internal
        // consistency rather than an external digest.
        string hash = metadata["infos"]!["public_transport"]!["archive_sha256"]!.ToString();
        await AutomaticTransitPayload.WriteSupportAsync(p, metadata, [], hash, Path.Combine(output, "support.json"), default);
        // This figure covers inspection, the metadata read and the support write.
        double supportSeconds = timer.Elapsed.TotalSeconds;
        await AutomaticTransitPayload.WriteWalkingAsync(p, metadata, new JsonObject { ["runtimeRoot"] = AppContext.BaseDirectory, ["zoneIds"] = new JsonArray(),
            ["stops"] = new JsonArray() }, Path.Combine(output, "walking-streamed.json"), default);
        // GC.GetTotalMemory(false) reports managed heap size without forcing a collection,
        // alongside the process peak working set.
        var receipt = System.Text.Json.JsonSerializer.Serialize(new { p.ProjectId, p.Revision, supportSeconds,
            totalSeconds = timer.Elapsed.TotalSeconds, peakWorkingSet = Process.GetCurrentProcess().PeakWorkingSet64,
            managedMemory = GC.GetTotalMemory(false), output }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(Path.Combine(output, "memory.json"), receipt);
        Console.WriteLine(receipt);
    }
}

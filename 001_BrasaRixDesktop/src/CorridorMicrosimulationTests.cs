/*
 * Checks the corridor microsimulation end to end, throwing on the first failed expectation. Run
 * blocks on an async sequence. It first tests approach-control lookup, boundary extraction,
 * discrete simulation and polygon selection against a small three-node fixture. It then writes
 * that fixture into a project made by ResultsStoreTests and drives the store's corridor_select,
 * corridor_save, corridor_prepare, corridor_run, micro_map and catalog commands in that order. If
 * an environment variable names a real project, RunProjectAsync repeats prepare, run and map
 * against that saved data.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static class CorridorMicrosimulationTests
{
    /// <summary>
    /// Entry point that blocks until both phases finish. Any failure is written to standard error
    /// and rethrown, so the caller still sees it.
    /// </summary>
    internal static void Run(string parent)
    {
        try
        {
            // GetAwaiter().GetResult() rethrows the original exception instead of wrapping it in
            // an AggregateException. The real-project phase runs only after the synthetic checks
            // pass.
            Task.Run(async () =>
                {
                    await RunAsync(parent);
                    var real = Environment.GetEnvironmentVariable("BRASARIX_CORRIDOR_PROJECT");
                    if (!string.IsNullOrEmpty(real)) await RunProjectAsync(real);
                })
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception failure)
        {
            Console.Error.WriteLine(failure); throw;
        }
    }

    /// <summary>
    /// Optional acceptance run against a saved project. It reads the members from
    /// BRASARIX_CORRIDOR_MEMBERS and the GeoJSON polygon file from BRASARIX_CORRIDOR_POLYGON.
    /// </summary>
    private static async Task RunProjectAsync(string path)
    {
        var project = await BrasaRixProjectStore.InspectAsync(path);
        // The list is comma-separated and defaults to link ordinal 0. int.Parse throws on an empty
        // or non-numeric item, which aborts the run.
        var members = (Environment.GetEnvironmentVariable("BRASARIX_CORRIDOR_MEMBERS") ?? "0")
            .Split(',').Select(int.Parse).ToArray();
        var args = new JsonObject
        {
            ["expectedProjectId"] = project.ProjectId,
            ["expectedRevision"] = project.Revision,
            ["members"] = new JsonArray(members.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray())
        };
        if (Environment.GetEnvironmentVariable("BRASARIX_CORRIDOR_POLYGON") is { Length: > 0 } poly)
            args["polygon"] = JsonNode.Parse(File.ReadAllText(poly));
        // corridor_run requires the fingerprint returned by corridor_prepare, so prepare must run
        // first and the same arguments must be reused.
        var prepared = await ResultsStore.DispatchAsync(
            path, "corridor_prepare", JsonSerializer.SerializeToElement(args));
        args["fingerprint"] = prepared.GetProperty("fingerprint").GetString();
        var result = await ResultsStore.DispatchAsync(
            path, "corridor_run", JsonSerializer.SerializeToElement(args));
        var corridorRoot = result.GetProperty("summary");
        var scheduled = corridorRoot.GetProperty("scheduledVehicles").GetInt32();
        var ended = corridorRoot.GetProperty("completedVehicles").GetInt32()
            + corridorRoot.GetProperty("remainingVehicles").GetInt32();
        // Conservation rule: every scheduled vehicle has completed, is still on the corridor, or
        // is still waiting to enter.
        Check(scheduled == ended + corridorRoot.GetProperty("waitingVehicles").GetInt32(),
            "Real corridor discrete demand must be conserved.");
        var map = await ResultsStore.DispatchAsync(path, "micro_map", JsonSerializer.SerializeToElement(args));
        Check(map.GetProperty("available").GetBoolean(), "Real corridor playback must reopen.");
        // The raw run result is written into the project directory as corridor-acceptance.json for
        // later inspection.
        File.WriteAllText(Path.Combine(path, "corridor-acceptance.json"), result.GetRawText());
        Console.WriteLine("PASS real saved TRE/GLTM corridor, preserved boundary demand and reopened microscopic playback: " + corridorRoot.GetRawText());
    }

    /// <summary>
    /// Synthetic phase. The fixture has links a (1→2), b (2→3) and c (2→1). Each has two 10-second
    /// intervals, and half of a's traffic turns into b.
    /// </summary>
    private static async Task RunAsync(string parent)
    {
        // A signal tagged for the backward direction applies when queried at node 2, the
        // downstream end of a backward approach. Queried at node 1, the same approach gets no
        // control.
        Check(SavedSimulationPlayback.MicroscopicApproachControl(
            """{"direction":"backward","node_controls":[{"id":"2","tags":{"highway":"traffic_signals","traffic_signals:direction":"backward"}}]}""", "2") == "signal",
            "The approach must retain its observed signal.");
        Check(SavedSimulationPlayback.MicroscopicApproachControl(
            """{"direction":"backward","node_controls":[{"id":"2","tags":{"highway":"traffic_signals","traffic_signals:direction":"backward"}}]}""", "1") == null,
            "A control belongs to the downstream endpoint.");
        // A stop tagged backward does not apply to a forward approach, even at the matching node.
        Check(SavedSimulationPlayback.MicroscopicApproachControl(
            """{"direction":"forward","node_controls":[{"id":"2","tags":{"highway":"stop","direction":"backward"}}]}""", "2") == null,
            "A directional stop applies only to the matching approach.");
        var path = await ResultsStoreTests.RunAsync(parent);
        Console.WriteLine("Corridor fixture identity: " + path);
        var project = await BrasaRixProjectStore.InspectAsync(path);
        Console.WriteLine("Corridor fixture identity ready.");
        var input = JsonNode.Parse("""
        {"sourceRevision":1,"sourceOrdinals":[0,1,2],"network":{"nodes":[
        {"id":"1","lon":14,"lat":42},{"id":"2","lon":14.01,"lat":42},{"id":"3","lon":14.02,"lat":42.01}],
        "links":[{"id":"a","tail":"1","head":"2","leng":1000,"sped":36},
        {"id":"b","tail":"2","head":"3","leng":1000,"sped":36},
        {"id":"c","tail":"2","head":"1","leng":1000,"sped":36}]}}
        """)!;
        var output = JsonNode.Parse("""
        {"sourceRevision":1,"intervalBoundariesSeconds":[0,10,20],"arcResults":[
        {"linkIndex":0,"entryVolumes":[2,2],"exitVolumes":[1,2],"meanTravelTimeSeconds":[100,100]},
        {"linkIndex":1,"entryVolumes":[3,2],"exitVolumes":[1,1],"meanTravelTimeSeconds":[100,100]},
        {"linkIndex":2,"entryVolumes":[0,0],"exitVolumes":[0,0],"meanTravelTimeSeconds":[100,100]}],
        "animation":{"turns":[{"incoming":"a","choices":[[{"arc":"b","share":0.5}],[{"arc":"b","share":0.5}]]},
        {"incoming":"b","choices":[[],[]]},{"incoming":"c","choices":[[],[]]}]}}
        """)!;
        // Both documents are stamped with the project's current revision so that stored copies
        // pass the store's revision check.
        input["sourceRevision"] = project.Revision;
        output["sourceRevision"] = project.Revision;
        var extracted = CorridorMicrosimulation.Extract(pbf(input), pbf(output), new[] { 0, 1 });
        Console.WriteLine("Corridor boundary fixture extracted.");
        // 7.5 is a's entries (2+2) plus b's entries (3+2), less 0.5 × a's exits (1+2) that pass
        // internally into b. In the first interval b therefore keeps 3 − 0.5 × 1 = 2.5 as external
        // demand.
        Check(Math.Abs(extracted["boundaryVehicles"]!.GetValue<double>() - 7.5) < 1e-10, "Do not count internal transfers as new corridor demand.");
        Check(extracted["boundaryVolumes"]![1]![0]!.GetValue<double>() == 2.5, "Preserve external demand at intermediate entries.");
        Check(extracted["flows"]![0]!["continuation"]![1]!.GetValue<double>() == 0.5, "Retain source turning shares.");
        // The result must be byte-identical for reversed member order. Duplicate members must
        // raise InvalidDataException.
        Check(CorridorMicrosimulation.Extract(pbf(input), pbf(output), new[] { 1, 0 }).ToJsonString() == extracted.ToJsonString(), "Area extraction is independent of road selection order.");
        Reject(() => CorridorMicrosimulation.Extract(pbf(input), pbf(output), new[] { 0, 0 }));
        var inconsistent = output.DeepClone();
        // Dropping b's first entry to 0.1 leaves less than the 0.5 arriving from a. Extraction
        // must reject this.
        inconsistent["arcResults"]![1]!["entryVolumes"]![0] = 0.1;
        Reject(() => CorridorMicrosimulation.Extract(pbf(input), pbf(inconsistent), new[] { 0, 1 }));
        var simulation = CorridorMicrosimulation.Simulate(extracted);
        // The fractional 7.5 must become a whole number of vehicles, and all of them must finish.
        Check(simulation["summary"]!["scheduledVehicles"]!.GetValue<int>() == 7, "Round cumulative boundary demand, with an explicit residual.");
        Check(simulation["summary"]!["complete"]!.GetValue<bool>(), "Synthetic corridor vehicles must complete.");
        Check(simulation["summary"]!["completedVehicles"]!.GetValue<int>() == 7, "Conserve discrete vehicles.");
        var branching = output.DeepClone();
        branching["animation"]!["turns"]![0]!["choices"]![0]!.AsArray().Add(
            new JsonObject { ["arc"] = "c", ["share"] = 0.25 });
        branching["animation"]!["turns"]![0]!["choices"]![1]!.AsArray().Add(
            new JsonObject { ["arc"] = "c", ["share"] = 0.25 });
        // The branching case sends a quarter of a's traffic into c and gives c one entering
        // vehicle per interval. For c's first interval, 1 − 0.25 × 1 = 0.75.
        branching["arcResults"]![2]!["entryVolumes"] = new JsonArray(1.0, 1.0);
        var extractedBranching = CorridorMicrosimulation.Extract(pbf(input), pbf(branching), new[] { 2, 0, 1 });
        Check(extractedBranching["boundaryVolumes"]![2]![0]!.GetValue<double>() == 0.75, "Subtract internal flow into every branch.");
        Check(extractedBranching["turns"]![0]![0]!.AsArray().Count == 2, "Preserve multiple outgoing turns.");
        Check(CorridorMicrosimulation.Simulate(extractedBranching)["summary"]!["completedVehicles"]!.GetValue<int>() == 8,
            "Branching microscopic routes conserve admitted vehicles.");
        // The merge case reverses c to run 3→2 and sends all of it into b. b's boundary becomes 3
        // − 0.5 × 1 − 1 × 1 = 1.5 in the first interval and 2 − 0.5 × 2 − 1 × 1 = 0 in the second.
        var mergedInput = input.DeepClone();
        mergedInput["network"]!["links"]![2]!["tail"] = "3";
        mergedInput["network"]!["links"]![2]!["head"] = "2";
        var merged = output.DeepClone();
        merged["arcResults"]![2]!["entryVolumes"] = new JsonArray(1.0, 1.0);
        merged["arcResults"]![2]!["exitVolumes"] = new JsonArray(1.0, 1.0);
        merged["animation"]!["turns"]![2]!["choices"] = new JsonArray(
            new JsonArray(new JsonObject { ["arc"] = "b", ["share"] = 1.0 }),
            new JsonArray(new JsonObject { ["arc"] = "b", ["share"] = 1.0 }));
        var extractedMerged = CorridorMicrosimulation.Extract(pbf(mergedInput), pbf(merged), new[] { 0, 1, 2 });
        Check(extractedMerged["boundaryVolumes"]![1]![0]!.GetValue<double>() == 1.5
            && extractedMerged["boundaryVolumes"]![1]![1]!.GetValue<double>() == 0,
            "Subtract all internal merge predecessors.");
        // The box spans longitudes 13.99–14.03 and latitudes 41.99–42.02, which encloses all three
        // fixture nodes.
        var polygon = JsonNode.Parse("""
        {"type":"Polygon","coordinates":[[[13.99,41.99],[14.03,41.99],[14.03,42.02],[13.99,42.02],[13.99,41.99]]]}
        """)!;
        var reading = CorridorMicrosimulation.ReadPolygon(pbf(polygon));
        // This segment runs along latitude 42 from 13.98 to 14.04, so it crosses the box although
        // neither end lies inside.
        Check(CorridorMicrosimulation.Intersects(reading, new[] { new[] { 13.98, 42.0 }, new[] { 14.04, 42.0 } }),
            "Select crossing roads even when both ends are outside.");
        Check(!CorridorMicrosimulation.Intersects(reading, new[] { new[] { 15.0, 43.0 }, new[] { 16.0, 44.0 } }),
            "Exclude roads outside the polygon.");
        // The ring's edges cross each other in a bow tie, so the polygon must be refused as
        // invalid.
        Reject(() => CorridorMicrosimulation.ReadPolygon(pbf(JsonNode.Parse("""
        {"type":"Polygon","coordinates":[[[0,0],[2,2],[0,2],[2,0],[0,0]]]}
        """)!)));
        // The fixture is saved as a dynamic playback source, and the manifest references it by
        // relative path and hash. At this point the manifest holds exactly one entry.
        var sourceRoot = Path.Combine(path, "reports", "test-corridor-source");
        Directory.CreateDirectory(sourceRoot);
        var inputFile = Path.Combine(sourceRoot, "input.json");
        var outputFile = Path.Combine(sourceRoot, "output.json");
        await File.WriteAllTextAsync(inputFile, input.ToJsonString());
        await File.WriteAllTextAsync(outputFile, output.ToJsonString());
        var manifest = new JsonObject { ["schema"] = "brasarix.simulation-playback/1", ["sourceRevision"] = project.Revision };
        manifest["entries"] = new JsonArray(new JsonObject
        {
            ["id"] = "corridor-fixture", ["kind"] = "dynamic", ["name"] = "Fixture",
            ["scope"] = "synthetic test",
            ["input"] = SourceFile(path, inputFile), ["output"] = SourceFile(path, outputFile),
            ["linkOrdinals"] = new JsonArray(0, 1, 2)
        });
        var manifestPath = Path.Combine(path, "reports", "simulation-playback", "manifest.json");
        Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);
        await File.WriteAllTextAsync(manifestPath, manifest.ToJsonString());

        var request = new JsonObject { ["expectedProjectId"] = project.ProjectId, ["expectedRevision"] = project.Revision };
        request["members"] = new JsonArray(0, 1);
        request["polygon"] = polygon.DeepClone();
        // Only a and b are requested, but c also lies inside the polygon, so selection must return
        // three members.
        var selected = await ResultsStore.DispatchAsync(path, "corridor_select", pbf(request));
        Check(selected.GetProperty("members").GetArrayLength() == 3,
            "Polygon must select the full intersecting road subnetwork.");
        request["name"] = "Polygon area";
        var desired = await ResultsStore.DispatchAsync(path, "corridor_save", pbf(request));
        Check(desired.GetProperty("polygon").GetProperty("type").GetString() == "Polygon",
            "Save the area geometry with its members.");
        var prepared = await ResultsStore.DispatchAsync(path, "corridor_prepare", pbf(request));
        request["fingerprint"] = prepared.GetProperty("fingerprint").GetString();
        // Seven completed vehicles match the in-memory simulation of the same extraction.
        var run = await ResultsStore.DispatchAsync(path, "corridor_run", pbf(request));
        Check(run.GetProperty("summary").GetProperty("completedVehicles").GetInt32() == 7,
            "Native store must run and persist the corridor.");

        var map = await ResultsStore.DispatchAsync(path, "micro_map", pbf(request));
        Check(map.GetProperty("available").GetBoolean() && map.GetProperty("frames").GetArrayLength() > 2,
            "Saved corridor must reopen through ordinary micro playback.");
        Check(map.GetProperty("features").EnumerateArray().All(feature =>
            feature.GetProperty("properties").GetProperty("lanes").GetInt32() > 0),
            "Playback must expose lane counts from the saved corridor input.");
        // Running the corridor must append its own entry to the manifest, giving two, rather than
        // replace the source entry.
        Check(JsonNode.Parse(await File.ReadAllTextAsync(manifestPath))!["entries"]!.AsArray().Count == 2,
            "Preserve the source GLTM entry when appending microsimulation.");

        var catalog = await ResultsStore.DispatchAsync(path, "catalog", pbf(request));
        Check(catalog.GetProperty("corridors").EnumerateArray().Any(c =>
            c.TryGetProperty("polygon", out _)), "Reopen the saved polygon area.");
        // With a fingerprint that no longer matches, corridor_run must fail with
        // InvalidOperationException. The plain Exception thrown inside the try is not caught by
        // that handler, so acceptance of the changed fingerprint fails the test.
        request["fingerprint"] = "changed";
        try { await ResultsStore.DispatchAsync(path, "corridor_run", pbf(request)); throw new Exception("Changed source was accepted."); }
        catch (InvalidOperationException) { }
        Console.WriteLine("PASS macro-to-micro boundary extraction, discrete conservation, source guards, native save and reopened playback: " + path);
    }

    private static void Check(bool value, string message)
    { if (!value) throw new InvalidOperationException(message); }

    /// <summary>
    /// Passes only when the action throws InvalidDataException. Other exception types propagate
    /// unchanged.
    /// </summary>
    private static void Reject(Action action)
    {
        try { action(); }
        catch (InvalidDataException) { return; }
        throw new Exception("Invalid corridor source was accepted.");
    }

    /// <summary>
    /// Converts a mutable JsonNode into the JsonElement form taken by the store and extractor.
    /// </summary>
    internal static JsonElement pbf(JsonNode node)
        => JsonSerializer.SerializeToElement(node);

    /// <summary>
    /// Builds a manifest source reference: a path relative to the project root and an uppercase
    /// hexadecimal SHA-256 of the file's current bytes. Because of this, the files must be written
    /// before their reference is built.
    /// </summary>
    private static JsonObject SourceFile(string root, string file)
        => new(){["path"] = Path.GetRelativePath(root, file),
            ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)))};
}

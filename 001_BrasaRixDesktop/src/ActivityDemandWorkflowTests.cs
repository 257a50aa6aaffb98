/*
 * Builds a small synthetic road project and drives the activity-demand workflow through it end to
 * end, checking every step. `RunPackagedAsync` refuses development overrides, writes the fixture
 * into a fresh folder and then runs `RunAsync` with the full-network expectation and the command
 * tests. `RunAsync` prepares a scenario, runs the outer loop on the suggested bounding box and
 * compares catalog run counts and the project revision before and after. It then runs the loop on
 * the full network, which must either publish or hit the declared budget guard. Last, it cancels a
 * queued preparation while holding the shared computation gate and prints a JSON summary that
 * includes the static `checks` counter.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using BrasaRix.Result;
using BrasaRix.TransitOperations;
using StaticMultimodal.Equilibrium;

namespace BrasaRix.Desktop;

static class ActivityDemandWorkflowTests
{
    /// <summary>
    /// Counts passed assertions, both from `Check` and from the expected-exception catches; it is
    /// static and never reset, so repeated runs in one process keep adding to it.
    /// </summary>
    static int checks;

    internal static async Task RunPackagedAsync(string parent)
    {
        // Any non-empty value among these variables aborts the run before any file is created.
        foreach (var name in new[] { "BRASARIX_ACTIVITY_PYTHON", "BRASARIX_ACTIVITY_NODE", "BRASARIX_ACTIVITY_MACRO_WORKER", "BRASARIX_RESEARCH_ROOT" })
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                throw new InvalidOperationException("Packaged ABM acceptance refuses development overrides: " + name);
        // The GUID suffix gives every run its own project folder under `parent`.
        var root = Path.Combine(Path.GetFullPath(parent), "packaged-abm-" + Guid.NewGuid().ToString("N"));
        var features = new List<object>();
        // Makes a two-way chain over n0..n3: for i = 0, f0 runs n0→n1 and b0 runs n1→n0, and so on
        // up to f2/b2 between n2 and n3.
        for (var i = 0; i < 3; i++)
        {
            features.Add(Road($"f{i}", i, i + 1));
            features.Add(Road($"b{i}", i + 1, i));
        }
        // A self-loop on n200, which no chain link reaches; the full-network run in `RunAsync`
        // must still converge with it present.
        features.Add(Road("remote-loop", 200, 200));
        // Four point zones z0..z3, each tied to node n0..n3 with the same walk, bike and car
        // access to its own node and a population of 1 in every category.
        var zones = Enumerable.Range(0, 4).Select(i => new
        {
            type = "Feature",
            properties = new { zone = "z" + i, node = "n" + i, access_nodes = new[] { "walk", "bike", "car" }.ToDictionary(m => m, m => new { node = "n" + i, distance_km = 0.1, time_h = 0.2 }), population = new { residents = 1, workers = 1, students = 1, jobs = 1, households = 1 } },
            geometry = new { type = "Point", coordinates = new[] { 13.0 + i * .001, 45.0 } }
        });
        // Node longitudes follow 13 + i·0.001, so n3 sits at 13.003 while n200 lies apart at 13.2;
        // the single turn covers n0→n1→n2.
        var json = ActivityDemandService.Json(new
        {
            nodes = Enumerable.Range(0, 4).Select(i => Node("n" + i, 13 + i * .001)).Append(Node("n200", 13.2)),
            turns = new[] { new { type = "Feature", properties = new { id = "turn", from_node = "n0", via_node = "n1", to_node = "n2", penalty = 60 } } },
            links = features,
            zones,
            schema = new { road = new { table = "links_road", lanes = new { min = 1, max = 1 }, speed = new { min = 1, max = 1 }, capacity = new { min = 1, max = 1 } } }
        });
        await BrasaRixProjectStore.CreateAsync(root, "packaged-abm-fixture", "Synthetic packaged ABM acceptance", json);
        // Passing true makes `RunAsync` expect the full-network run to publish rather than fail on
        // the budget guard.
        await RunAsync(root, Path.Combine(AppContext.BaseDirectory, "EvteRiaRoot"), true);
        await ActivityDemandCommandTests.RunAsync(root, Path.Combine(AppContext.BaseDirectory, "EvteRiaRoot"));
    }

    internal static async Task RunAsync(string projectPath, string evteRiaRoot, bool expectFullNetwork = false)
    {
        // Revision and run count are captured first so later checks can show one publication and
        // an untouched source project.
        var before = await BrasaRixProjectStore.InspectAsync(projectPath);
        var oldRuns = (await MatrixStore.CatalogAsync(projectPath)).Runs.Count;
        var scenario = await ActivityDemandWorkflow.PrepareAsync(projectPath, evteRiaRoot, new(8, 1, 0));
        Check(scenario.Persons > 0 && scenario.Zones >= 4 && File.Exists(scenario.InputPath), "prepared scenario");
        // The generated input must name this project's id as supply provenance and use external
        // skims for travel times.
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(scenario.InputPath));
        Check(document.RootElement.GetProperty("supply_provenance").GetProperty("project_id").GetString() == before.ProjectId, "network identity");
        Check(document.RootElement.GetProperty("travel_time_source").GetString() == "external_skims", "network skims");
        var outcome = await ActivityDemandWorkflow.RunLoopAsync(projectPath, evteRiaRoot, scenario.InputPath, scenario.SuggestedBbox, new(3, .5, 42));
        Check(outcome.Status == "Converged" && outcome.Run is not null, "real-network convergence and publication");
        var payload = outcome.Run.Report!.Value.GetProperty("activityDemand").GetProperty("outerLoop").GetProperty("summary");
        Check(payload.GetProperty("converged").GetBoolean(), "persisted loop provenance");
        Check((await MatrixStore.CatalogAsync(projectPath)).Runs.Count == oldRuns + 1, "single publication");
        // An unchanged revision shows that preparing and publishing do not modify the source
        // project.
        Check((await BrasaRixProjectStore.InspectAsync(projectPath)).Revision == before.Revision, "source revision unchanged");
        var expectedRuns = oldRuns + 1;
        if (expectFullNetwork)
        {
            // A null bounding box requests the whole network.
            var full = await ActivityDemandWorkflow.RunLoopAsync(projectPath, evteRiaRoot, scenario.InputPath, null, new(3, .5, 42));
            Check(full.Status == "Converged" && full.Run is not null, "full network retains physical loops and publishes");
            expectedRuns++;
        }
        else
        {
            // When the full network is not expected to fit, only an `InvalidDataException` whose
            // message contains "exceeds declared budget" counts as a pass; a normal return throws,
            // and any other exception propagates.
            try { await ActivityDemandWorkflow.RunLoopAsync(projectPath, evteRiaRoot, scenario.InputPath, null, new(2, .5, 42)); throw new Exception("Expected the explicit full provincial resource guard"); }
            catch (InvalidDataException error) when (error.Message.Contains("exceeds declared budget", StringComparison.Ordinal)) { checks++; }
        }
        Check((await MatrixStore.CatalogAsync(projectPath)).Runs.Count == expectedRuns, "full-network publication accounting");
        using var cancelled = new CancellationTokenSource();
        // Holding the gate first keeps `PrepareAsync` queued, so the cancellation is observed
        // while waiting; `finally` releases the gate even if the assertion throws.
        await ActivityDemandService.ComputationGate.WaitAsync();
        try
        {
            var pending = ActivityDemandWorkflow.PrepareAsync(projectPath, evteRiaRoot, new(8, 1, 0), cancelled.Token);
            cancelled.Cancel();
            try { await pending; throw new Exception("Queued cancellation ignored"); }
            catch (OperationCanceledException) { checks++; }
        }
        finally { ActivityDemandService.ComputationGate.Release(); }
        Check((await MatrixStore.CatalogAsync(projectPath)).Runs.Count == expectedRuns, "cancel does not publish");
        // Reuses `payload` for the printed summary, including the total from `checks`.
        payload = ActivityDemandService.Json(new { ok = true, checks, scenario, status = outcome.Status, iterations = outcome.Iterations, outcome.Artifacts, runId = outcome.Run.RunId });
        Console.WriteLine(payload.GetRawText());
    }
    static void Check(bool condition, string message) { checks++; if (!condition) throw new Exception(message); }
    /// <summary>
    /// Builds a GeoJSON point feature at latitude 45 with the given id and longitude.
    /// </summary>
    internal static object Node(string id, double x) => new { type = "Feature", properties = new { id, Longitude = x, Latitude = 45.0 }, geometry = new { type = "Point", coordinates = new double[] { x, 45 } } };
    /// <summary>
    /// Builds a GeoJSON line feature from node "n"+a to "n"+b; the endpoint longitudes use the same
    /// 13 + i·0.001 rule as `Node`.
    /// </summary>
    internal static object Road(string id, int a, int b) => new { type = "Feature", properties = new { road_network_mapping_link_id = id, from_node_id = "n" + a, to_node_id = "n" + b, road_type = "road", speed = 100, lane = 36, capacity = 900, class_id = 1, turn_influence_link_path = new { guid = id, link_id = id, deleted = "yes", dir = "forward" } }, geometry = new { type = "LineString", coordinates = new[] { new[] { 13 + a * .001, 45.0 }, new[] { 13 + b * .001, 45.0 } } } };
}

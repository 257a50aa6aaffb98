/*
 * Drives transport-method runs through the static Route helper from RoutingJobTests on a newly
 * created empty project, passing the project directory, id and revision with each call. RunAsync
 * is the shared path: prepare returns the input's SHA-256, start is sent that hash back, and the
 * job is polled until it leaves "running" or a minute passes. One test saves a one-way transit
 * design with demand in both directions and expects the transit run to fail. The other edits the
 * packaged example to add a crosswalk, runs freight, publishes matrices and checks totals, row
 * order and zone splits.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Desktop;
using Xunit;
using static BrasaRix.Tests.RoutingJobTests;

namespace BrasaRix.Tests;

/// <summary>
/// Transport-method runs on the engine stand-ins, through the main window's routing on a project
/// made with create_project. The workers are set as LabsTests sets them, so these run in its collection.
/// </summary>
[Collection("transit-node")]
public sealed class EngineStandInJobTests
{
    /// <summary>
    /// The project starts with no nodes, zones or links; the tests supply everything they route
    /// over.
    /// </summary>
    static Task<BrasaRixProjectSnapshot> CreateAsync() => RoutingJobTests.CreateAsync(new { nodes = Array.Empty<object>(), zones = Array.Empty<object>(), links = Array.Empty<object>() });

    /// <summary>Prepares and starts a method on a project input, and waits for the run to end.</summary>
    static async Task<(string RunId, JsonElement Status)> RunAsync(BrasaRixProjectSnapshot project, string method, string inputPath)
    {
        JsonElement Args(object more)
        {
            // Turns the anonymous arguments into a JSON object and adds the project path, id and
            // revision, so every routed call in one run names the same project.
            var args = JsonSerializer.SerializeToNode(more)!.AsObject();
            (args["projectPath"], args["expectedProjectId"], args["expectedRevision"]) = (project.ProjectDirectory, project.ProjectId, project.Revision);
            return JsonSerializer.SerializeToElement(args);
        }
        // Start is given the hash that prepare returned as expectedInputSha256, so prepare must
        // run first on the same input file.
        string hash = (await Route("transport_methods_prepare", Args(new { method, inputPath }))).GetProperty("inputSha256").GetString()!;
        string runId = (await Route("transport_methods_start", Args(new { method, inputPath, expectedInputSha256 = hash }))).GetProperty("runId").GetString()!;
        // The loop has no exit condition of its own; it waits 50 ms between polls and ends only
        // through the return below.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(50))
        {
            var job = await Route("transport_methods_job", Args(new { runId }));
            // Returns when the state is anything but "running" or the deadline has passed, so a
            // run still going after 60 seconds comes back with state "running" and the caller's
            // assertions fail on it.
            if (job.GetProperty("status").GetProperty("state").GetString() != "running" || DateTime.UtcNow > deadline) return (runId, job.GetProperty("status"));
        }
    }

    [Fact]
    public async Task StaticTransitWithUnreachableTripsIsNotConverged()
    {
        var project = await CreateAsync();
        string path = project.ProjectDirectory;
        static JsonElement Feature(object properties, string type, object coordinates) => JsonSerializer.SerializeToElement(new { type = "Feature", properties, geometry = new { type, coordinates } });
        // One line from west to east: nobody can ride it back.
        string[] stops = ["design:line:a", "design:line:b"];
        // Stop i sits at longitude 12.0 + i × 0.01, latitude 42.0: stop a at 12.0 and stop b at
        // 12.01, matching the single segment's endpoints.
        var drawing = new TransitDesignGeometry(stops.Select((id, i) => Feature(new { id, name = id }, "Point", new[] { 12.0 + i * 0.01, 42.0 })).ToArray(),
            [Feature(new { id = "design:line:ab", tail = stops[0], head = stops[1], leng = 800.0 }, "LineString", new[] { new[] { 12.0, 42.0 }, new[] { 12.01, 42.0 } })]);
        var pattern = new TransitDesignPattern("line", "Line", null!, stops, ["design:line:ab"], "bus", null!, null, 5, "reviewed", "Synthetic", new() { ["peak"] = 6 }, drawing);
        var plan = new TransitDesignPlan("One way", "weekday", "Synthetic", [new("peak", 420, 540)], [new("bus", "Bus", 60, 4)], [pattern], []);
        var saved = await Route("transit_design_save", TransitDesignModel.Json(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, plan }));
        // Reloaded so that the request and the run use the id and revision as stored after the
        // save, not the snapshot taken before it.
        var current = await BrasaRixProjectStore.LoadAsync(path);
        File.WriteAllText(Path.Combine(path, "request.json"), JsonSerializer.Serialize(new
        {
            source = new
            {
                projectPath = path, expectedProjectId = current.ProjectId, expectedRevision = current.Revision,
                versionId = saved.GetProperty("document").GetProperty("versionId").GetString(), periodId = "peak", waitingAssumption = "exponential",
                times = new[] { new { patternId = "line", segmentSeconds = new[] { 120.0 }, evidence = "Synthetic timing" } },
                access = new[] { new { zone = "west", stop = stops[0], accessSeconds = 60, egressSeconds = 60 }, new { zone = "east", stop = stops[1], accessSeconds = 60, egressSeconds = 60 } },
                walks = Array.Empty<object>(), alightSeconds = 0
            },
            demand = new[] { new { origin = "west", destination = "east", passengersPerHour = 120.0 }, new { origin = "east", destination = "west", passengersPerHour = 40.0 } }
        }));
        var (_, status) = await RunAsync(current, "transit", "request.json");
        Assert.Equal("failed", status.GetProperty("state").GetString());
        Assert.Contains("did not converge", status.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task MrioFreightWithACrosswalkIsPublishedToMatrixStudio()
    {
        var project = await CreateAsync();
        string path = project.ProjectDirectory;
        // The packaged example without feedback, its regions P, A and B split over zones; P's first zone weighs three times its second.
        string input = (await Route("transport_methods_example", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, example = "mrio-feedback" })).GetProperty("inputPath").GetString()!;
        var scenario = JsonNode.Parse(File.ReadAllText(Path.Combine(path, input)))!;
        scenario["operation"] = "mrio";
        scenario["mrio"]!["crosswalk"] = JsonSerializer.SerializeToNode(new { P = new { P1 = 3.0, P2 = 1.0 }, A = new { A1 = 1.0 }, B = new { B1 = 1.0 } });
        File.WriteAllText(Path.Combine(path, input), scenario.ToJsonString());
        var (runId, status) = await RunAsync(project, "freight", input);
        Assert.True(status.GetProperty("published").GetBoolean(), status.GetRawText());
        var published = await Route("transport_methods_publish_matrices", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, runId });
        // 300 t of food at 12 t and 200 t of building material at 20 t a vehicle, loaded there and back empty.
        Assert.Equal(70, published.GetProperty("totalTrips").GetDouble(), 9);
        // Fetches one layer's window from the matrix run that publishing created.
        async Task<JsonElement> Window(string layerId) => (await Route("matrix_window", new { projectPath = path, runId = published.GetProperty("matrixRunId").GetString(), layerId })).GetProperty("window");
        // Rows come out in crosswalk order, so in Cell below index 0 is P1, 1 is P2, 2 is A1 and 3
        // is B1.
        Assert.Equal(["P1", "P2", "A1", "B1"], (await Window("total")).GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("id").GetString()));
        // The loaded food leaves P's zones three to one, more of it to A, two minutes nearer on the example's roads than B.
        var food = await Window("part-0001");
        // Sums every cell for the origin and destination pair and counts non-number values as 0,
        // so a pair with no cell yields 0.
        double Cell(int o, int d) => food.GetProperty("cells").EnumerateArray().Where(c => c.GetProperty("origin").GetInt32() == o && c.GetProperty("destination").GetInt32() == d).Sum(c => c.GetProperty("value") is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : 0);
        // P1 to A1 must equal three times P2 to A1, which follows from the 3 : 1 crosswalk weights
        // on P.
        Assert.Equal(3 * Cell(1, 2), Cell(0, 2), 9);
        // P1 to A1 must exceed P1 to B1, because A is nearer than B.
        Assert.True(Cell(0, 2) > Cell(0, 3), food.GetRawText());
    }
}

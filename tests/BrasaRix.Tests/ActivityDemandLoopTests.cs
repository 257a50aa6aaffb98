/*
 * Builds a five-node road network with four zones, creates a project from it through the desktop
 * command router, and then runs the activity-demand preparation and loop as background jobs that
 * are polled until they finish. Each job call carries the project id and revision returned by
 * create_project. After the loop reports that it converged and was published, the test reads two
 * things back: the assignment request files the loop wrote for each iteration, and the published
 * matrix layer. Together they show that car demand from z0 to z3 is absent at the first loading
 * and appears once the loaded link times are known.
 */
using System.Text.Json;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

/// <summary>The activity-demand feedback loop through the main window's routing.</summary>
[Collection("alone")]
public sealed class ActivityDemandLoopTests
{
    /// <summary>
    /// Serializes the anonymous test objects into the JsonElement form the router takes as command
    /// arguments.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Each call gets a new StartTests.RecordingShell, so calls never share a shell instance.
    /// </summary>
    private static Task<JsonElement> Route(string command, object arguments) =>
        DesktopCommandRouter.DispatchAgentAsync(command, Json(arguments), new StartTests.RecordingShell());

    [Fact]
    public Task LoopLoadsTheDemandWithTheMacroWorkerAndPublishesTheDemandItConvergedTo() => DemandSelfTests.WithActivityRuntime(async () =>
    {
        // Zone z0's workers first choose z2, past the link of 300 vehicles an hour from the hub h
        // into n2; once the macro worker loads that link, part of the demand moves to z3.
        var points = new Dictionary<string, double[]> { ["n0"] = [13.0, 45.0], ["h"] = [13.01, 45.0], ["n1"] = [13.01, 45.01], ["n2"] = [13.02, 45.0], ["n3"] = [13.01, 45.025] };
        // Nodes become GeoJSON Point features whose id is the dictionary key, with coordinates in
        // longitude, latitude order.
        var nodes = points.Select(p => new { type = "Feature", properties = new { id = p.Key }, geometry = new { type = "Point", coordinates = p.Value } });
        // Each road is listed once and expanded into both directions with the same capacity,
        // giving eight directed links. For example, ("h", "n2", 300) yields h to n2 and n2 to h,
        // both at 300.
        var links = new[] { ("n0", "h", 2000), ("n1", "h", 2000), ("h", "n2", 300), ("n1", "n3", 2000) }
            .SelectMany(r => new[] { (r.Item1, r.Item2, r.Item3), (r.Item2, r.Item1, r.Item3) })
            .Select(r => new { type = "Feature", properties = new { from_node_id = r.Item1, to_node_id = r.Item2, speed = 50, capacity = r.Item3 },
                geometry = new { type = "LineString", coordinates = new[] { points[r.Item1], points[r.Item2] } } });
        // Each zone sits on one node and carries a population. z2 has 3000 and z3 has 1500, so z2
        // is the larger draw until its access link is loaded.
        var zones = new[] { ("z0", "n0", 2000), ("z1", "n1", 100), ("z2", "n2", 3000), ("z3", "n3", 1500) }
            .Select(z => new { type = "Feature", properties = new { id = z.Item1, node = z.Item2, population = z.Item3 }, geometry = new { type = "Point", coordinates = points[z.Item2] } });
        // The GUID in "N" format makes each run's folder unique. The project itself lives in a
        // subfolder of it.
        string path = Path.Combine(Path.GetTempPath(), "brasarix-activity-" + Guid.NewGuid().ToString("N"), "project");
        var project = await Route("create_project", new { projectPath = path, model = new { nodes, links, zones } });
        // Every later routed call repeats this id and revision so that it acts on exactly the
        // project created above.
        var identity = new { projectPath = path, expectedProjectId = project.GetProperty("projectId").GetString(), expectedRevision = project.GetProperty("revision").GetInt64() };
        // Starts the command, takes its jobId, and polls activity_demand_job until the state is no
        // longer "running". Any final state other than "completed" fails the test with the raw
        // status text; otherwise the status's result is returned.
        async Task<JsonElement> Job(string command, object arguments)
        {
            string id = (await Route(command, arguments)).GetProperty("jobId").GetString()!;
            // The deadline is fixed once, three minutes ahead. The 50 ms delay runs only after a
            // check that still finds the job running.
            for (var deadline = DateTime.UtcNow.AddMinutes(3); DateTime.UtcNow < deadline; await Task.Delay(50))
                if (await Route("activity_demand_job", new { identity.projectPath, identity.expectedProjectId, identity.expectedRevision, jobId = id }) is var status
                    && status.GetProperty("state").GetString() != "running")
                {
                    Assert.True(status.GetProperty("state").GetString() == "completed", status.GetRawText());
                    return status.GetProperty("result");
                }
            // Reached only when the job is still running at the deadline; the exception names the
            // command that hung.
            throw new TimeoutException(command);
        }
        // zoneCount matches the four zones in the model.
        var prepared = await Job("activity_demand_prepare", new { identity.projectPath, identity.expectedProjectId, identity.expectedRevision, zoneCount = 4 });
        // The loop reads the input the preparation job wrote, allowing at most 30 iterations with
        // a relaxation of 0.5.
        var loop = await Job("activity_demand_loop", new { identity.projectPath, identity.expectedProjectId, identity.expectedRevision,
            inputPath = prepared.GetProperty("inputPath").GetString(), maxIterations = 30, relaxation = .5 });
        Assert.Equal("Converged", loop.GetProperty("status").GetString());
        Assert.True(loop.GetProperty("published").GetBoolean());

        // The car trips z0 -> z3 handed to the macro worker grow from none once the first loading
        // is known, and the published morning demand keeps them.
        string artifacts = Path.Combine(path, loop.GetProperty("artifacts").GetString()!);
        // Opens request.json in the three-digit iteration folder (iteration 1 reads
        // assignment_001) and sums the vehicles of every demand row from z0 to z3.
        double Loaded(int iteration) => JsonDocument.Parse(File.ReadAllText(Path.Combine(artifacts, "loop", $"assignment_{iteration:000}", "request.json")))
            .RootElement.GetProperty("demand").EnumerateArray()
            .Where(r => r.GetProperty("origin").GetString() == "z0" && r.GetProperty("destination").GetString() == "z3").Sum(r => r.GetProperty("vehicles").GetDouble());
        // The first assignment runs before any loading is known, so z0's workers still all choose
        // z2.
        Assert.Equal(0, Loaded(1));
        Assert.True(Loaded(2) > 0 && loop.GetProperty("iterations").GetInt32() > 2);
        // Reads the published layer of the loop's run by its layer id and checks that it keeps a
        // positive z0 to z3 row.
        var pairs = await Route("matrix_pairs", new { projectPath = path, runId = loop.GetProperty("runId").GetString(), layerId = "abm:car:0450" });
        Assert.Contains(pairs.GetProperty("page").GetProperty("rows").EnumerateArray(),
            r => r.GetProperty("originId").GetString() == "z0" && r.GetProperty("destinationId").GetString() == "z3" && r.GetProperty("value").GetDouble() > 0);
    });
}

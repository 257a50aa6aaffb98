/*
 * Runs the program's demand self-test suites, each on a fresh folder under the system temp path,
 * along with one test that drives the matrix commands through the desktop router. The activity
 * tests run inside WithActivityRuntime, which points an environment variable at a node executable
 * found on PATH and restores the previous value afterwards. Tests in the "alone" collection never
 * run alongside other tests.
 */
using System.Text.Json;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

/// <summary>The program's own demand self-tests, each on a project it makes in a temporary folder.</summary>
[Collection("alone")]
public sealed class DemandSelfTests
{
    /// <summary>
    /// A GUID in the name keeps folders from colliding between tests; the folders are left in
    /// place.
    /// </summary>
    private static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "brasarix-demand-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Each self-test suite receives only a fresh folder and builds what it needs there.
    /// </summary>
    [Fact]
    public Task MatrixStoreSelfTestPasses() => MatrixStoreTests.RunAsync(Folder());

    [Fact]
    public Task MatrixPackedAppendSelfTestPasses() => MatrixPackedAppendTests.RunAsync(Folder());

    [Fact]
    public Task MatrixNativeOriginSelfTestPasses() => MatrixNativeOriginTests.RunAsync(Folder());

    [Fact]
    public Task ModelDemandSelfTestPasses() => ModelDemandTests.RunAsync(Folder());

    [Fact]
    public Task ModelDemandRoadPreparationSelfTestPasses() => ModelDemandRoadPreparationTests.RunAsync(Folder());

    [Fact]
    public Task DemandComponentRoutingReviewSelfTestPasses() => DemandComponentRoutingReviewTests.RunAsync(Folder());

    /// <summary>
    /// Looks for a file named node in each PATH directory in order; First throws
    /// InvalidOperationException if there is none. The old values are restored in finally, and a
    /// variable that was unset before is removed again by setting it to null.
    /// </summary>
    internal static async Task WithActivityRuntime(Func<Task> run)
    {
        var settings = new Dictionary<string, string?>
        {
            ["BRASARIX_ACTIVITY_NODE"] = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(d => Path.Combine(d, "node")).First(File.Exists),
        };
        // Captured before anything is set, so the restore puts back the original values.
        var previous = settings.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        try
        {
            foreach (var (key, value) in settings) Environment.SetEnvironmentVariable(key, value);
            await run();
        }
        finally { foreach (var (key, value) in previous) Environment.SetEnvironmentVariable(key, value); }
    }

    // Four zones on the nodes n0..n3, 80 m apart.
    private static IEnumerable<object> ActivityZones() => Enumerable.Range(0, 4).Select(i => new { type = "Feature", properties = new { id = "z" + i, node = "n" + i,
        population = new { residents = 1, workers = 1, students = 1, jobs = 1, households = 1 } },
        geometry = new { type = "Point", coordinates = new[] { 13.0 + i * .001, 45.0 } } });

    [Fact]
    public Task ActivityDemandCommandsSelfTestPasses() => WithActivityRuntime(async () =>
    {
        var path = Path.Combine(Folder(), "project");
        await BrasaRixProjectStore.CreateAsync(path, "activity-commands", "Activity commands", Json(new { zones = ActivityZones() }));
        // The activity command suite gets the project and the EvteRiaRoot folder copied beside the
        // test binaries.
        await ActivityDemandCommandTests.RunAsync(path, Path.Combine(AppContext.BaseDirectory, "EvteRiaRoot"));
    });

    [Fact]
    public Task ActivityDemandWorkflowSelfTestPasses() => WithActivityRuntime(async () =>
    {
        // Four zones on a road chain, and a remote two-way chain of 1400 links that only the
        // full-network loop loads, past the macro engine's declared budget.
        var links = Enumerable.Range(0, 3).SelectMany(i => new[] { ActivityDemandWorkflowTests.Road($"f{i}", i, i + 1), ActivityDemandWorkflowTests.Road($"b{i}", i + 1, i) })
            .Concat(Enumerable.Range(200, 700).SelectMany(i => new[] { ActivityDemandWorkflowTests.Road($"r{i}", i, i + 1), ActivityDemandWorkflowTests.Road($"s{i}", i + 1, i) }));
        // Nodes n0 to n3 for the zone chain, and n200 to n900 for the 700 link pairs r/s200 to
        // r/s899, spaced 0.001 degrees of longitude apart.
        var nodes = Enumerable.Range(0, 4).Concat(Enumerable.Range(200, 701)).Select(i => ActivityDemandWorkflowTests.Node("n" + i, 13 + i * .001));
        var path = Path.Combine(Folder(), "project");
        await BrasaRixProjectStore.CreateAsync(path, "activity-workflow", "Activity workflow", Json(new { nodes, links, zones = ActivityZones() }));
        await ActivityDemandWorkflowTests.RunAsync(path, Path.Combine(AppContext.BaseDirectory, "EvteRiaRoot"));
    });

    [Fact]
    public Task ActivityDemandGenerationSelfTestPasses() => WithActivityRuntime(async () =>
    {
        var path = Path.Combine(Folder(), "project");
        await BrasaRixProjectStore.CreateAsync(path, "activity-generation", "Activity generation", Json(new { zones = ActivityZones() }));
        // The prepared scenario's input file is what the generation suite reads.
        var scenario = await ActivityDemandWorkflow.PrepareAsync(path, Path.Combine(AppContext.BaseDirectory, "EvteRiaRoot"), new(4, 1, 0));
        // python3 is found on PATH the same way as node, and an absence also throws.
        string python = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(d => Path.Combine(d, "python3")).First(File.Exists);
        await ActivityDemandTests.RunAsync(Folder(), python, scenario.InputPath);
    });

    [Fact]
    public Task InterviewReportSelfTestPasses() => InterviewReportTests.RunAsync(Folder());

    [Fact]
    public async Task MatrixCommandsListReadAndPreviewAPublishedRun()
    {
        var path = Path.Combine(Folder(), "project");
        // Uses DispatchAsync, unlike the agent dispatch in the calendar tests.
        Task<JsonElement> Route(string command, JsonElement arguments) => DesktopCommandRouter.DispatchAsync(command, arguments, null);
        var zones = new[] { new { properties = new { id = "a", name = "Alpha" } }, new { properties = new { id = "b", name = "Beta" } } };
        var project = await BrasaRixProjectStore.CreateAsync(path, "matrix-commands", "Matrix commands", Json(new { zones }));
        // Both runs are begun at the project's creation revision with the same zones and layer.
        var begun = await Route("matrix_begin", Json(new { projectPath = path, expectedRevision = project.Revision, zones,
            layers = new[] { new { id = "cars", unit = "persons/day" } } }));
        string run = begun.GetProperty("runId").GetString()!;
        // A second run aborted while staging can no longer be completed.
        string aborted = (await Route("matrix_begin", Json(new { projectPath = path, expectedRevision = project.Revision, zones,
            layers = new[] { new { id = "cars", unit = "persons/day" } } }))).GetProperty("runId").GetString()!;
        await Route("matrix_abort", Json(new { projectPath = path, runId = aborted }));
        // Completing a run after it has been aborted throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Route("matrix_complete", Json(new { projectPath = path, runId = aborted })));
        // A tuple-v1 row holds the layer, origin index, destination index, value and status. A
        // destination of -1 with "complete" closes that origin, so only a→b = 500 carries a value.
        await Route("matrix_append", Json(new { projectPath = path, runId = run, encoding = "tuple-v1",
            rows = new object[][] { ["cars", 0, 1, 500.0, "value"], ["cars", 0, -1, null!, "complete"], ["cars", 1, -1, null!, "complete"] } }));
        await Route("matrix_complete", Json(new { projectPath = path, runId = run }));
        var source = await Route("matrix_read_source", Json(new { projectPath = path, expectedRevision = project.Revision }));
        Assert.Equal(2, source.GetProperty("model").GetProperty("zones").GetArrayLength());
        // A revision that does not match the project is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Route("matrix_read_source", Json(new { projectPath = path, expectedRevision = project.Revision + 1 })));
        var catalog = await Route("matrix_catalog", Json(new { projectPath = path }));
        // The layer total is the one stored value, 500.
        Assert.Equal(500, catalog.GetProperty("runs").GetProperty("runs")[0].GetProperty("layers")[0].GetProperty("total").GetDouble());
        var window = await Route("matrix_window", Json(new { projectPath = path, runId = run, layerId = "cars", search = "Beta" }));
        // The search matches zone names, so only Beta passes the filter.
        Assert.Equal(1, window.GetProperty("window").GetProperty("filteredZoneCount").GetInt32());
        var pairs = await Route("matrix_pairs", Json(new { projectPath = path, runId = run, layerId = "cars" }));
        // The only pair with a value is a→b.
        Assert.Equal("b", pairs.GetProperty("page").GetProperty("rows")[0].GetProperty("destinationId").GetString());
        var preview = await Route("assignment_demand_preview", Json(new { projectPath = path, runId = run,
            layerIds = new[] { "cars" }, dailyPeakShare = 0.1, personsPerCar = 1.25, periodHours = 2.0 }));
        // 500 persons × 0.1 peak share = 50 persons, / 1.25 persons a car = 40 cars, / 2 h = 20
        // vehicles an hour.
        Assert.Equal(20, preview.GetProperty("summary").GetProperty("hourlyVehicleRate").GetDouble(), 9);
        // Without projectPath the arguments are rejected with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => Route("matrix_window", Json(new { runId = run, layerId = "cars" })));
    }
}

/// <summary>The matrix self-test cancels a large append after 1 ms; it runs with no other test
/// holding the thread pool, so the cancellation lands while the block is written.</summary>
[CollectionDefinition("alone", DisableParallelization = true)]
public sealed class AloneCollection;

/*
 * Drives the desktop lab and planning services end to end through their dispatchers, using
 * temporary module folders and small synthetic projects. Most tests start a background job with
 * one operation, then poll a matching job operation every 20 ms until it leaves the running state,
 * and assert that it completed. External runtimes are found on PATH (python3 and node) and handed
 * to the services through environment variables, which With sets for a test body and restores
 * afterwards. Helpers build projects and write assignment runs straight into the project database,
 * so features that need a road reference have one to read.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Calendar;
using BrasaRix.Desktop;
using BrasaRix.SignalSupply_GPT;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BrasaRix.Tests;

// Sets the calendar worker and civil node settings that TransitTests also sets, so it runs in their collection.
[Collection("transit-node")]
public sealed class LabsTests
{
    /// <summary>
    /// Creates a fresh module folder under the system temp directory holding a module.msmodule
    /// manifest of the given type, with a random id, no links and current timestamps; dispatchers
    /// take its path as moduleProjectPath.
    /// </summary>
    static string Module(string type)
    {
        string path = Path.Combine(Path.GetTempPath(), "brasarix-labs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, "module.msmodule"), JsonSerializer.Serialize(new { contractVersion = "1", id = Guid.NewGuid().ToString("N"), moduleType = type, name = "Test", createdAtUtc = DateTimeOffset.UtcNow, updatedAtUtc = DateTimeOffset.UtcNow, links = Array.Empty<object>() }));
        return path;
    }

    /// <summary>
    /// Starts a job through dispatch, then polls the job operation, "job" unless a caller names
    /// another such as "day-job", with the returned jobId. Polling stops once the state is no
    /// longer "running" or after 60 seconds; a job still running at the deadline fails the
    /// completed assertion instead of hanging the test. The final reply is returned so callers can
    /// read its result.
    /// </summary>
    static async Task<JsonElement> Completed(Func<JsonElement, Task<JsonElement>> dispatch, object start, string path, string job = "job")
    {
        var started = await dispatch(JsonSerializer.SerializeToElement(start));
        // The start reply must carry jobId; GetProperty throws if it is missing.
        string id = started.GetProperty("jobId").GetString()!;
        var until = DateTime.UtcNow.AddSeconds(60);
        JsonElement reply;
        // The delay comes before each poll, so even a job that finishes at once is first read 20
        // ms after starting.
        do { await Task.Delay(20); reply = await dispatch(JsonSerializer.SerializeToElement(new { operation = job, moduleProjectPath = path, jobId = id })); }
        while (reply.GetProperty("state").GetString() == "running" && DateTime.UtcNow < until);
        Assert.Equal("completed", reply.GetProperty("state").GetString());
        return reply;
    }

    [Fact]
    public async Task SignalLabEvaluatesAndOptimisesThroughTheDispatcher()
    {
        string path = Module("signal_design");
        // The example study comes from the service itself, so save, evaluate, optimise and micro
        // all work on the same data.
        var example = await SignalLabService.DispatchAsync(JsonSerializer.SerializeToElement(new { operation = "example" }));
        var saved = await SignalLabService.DispatchAsync(JsonSerializer.SerializeToElement(new { operation = "save", moduleProjectPath = path, study = example }));
        var evaluated = await Completed(SignalLabService.DispatchAsync, new { operation = "evaluate", moduleProjectPath = path, study = example }, path);
        // Flow conservation: the residual between what enters and what leaves must stay within
        // 1e-6.
        Assert.True(Math.Abs(evaluated.GetProperty("result").GetProperty("conservationResidual").GetDouble()) < 1e-6);
        var optimised = await Completed(SignalLabService.DispatchAsync, new { operation = "optimize", moduleProjectPath = path, study = example }, path);
        var result = optimised.GetProperty("result");
        // Optimisation must never end with more delay than the baseline timing it starts from.
        Assert.True(result.GetProperty("bestDelayVehicleHours").GetDouble() <= result.GetProperty("baselineDelayVehicleHours").GetDouble());
        // The microscopic check of the same study is a third saved run.
        var micro = await Completed(SignalLabService.DispatchAsync, new { operation = "micro", moduleProjectPath = path, study = example }, path);
        Assert.True(Math.Abs(micro.GetProperty("result").GetProperty("conservationResidual").GetDouble()) < 1e-6);
        // Evaluate, optimise and micro each leave one file in signal-runs, hence three.
        Assert.Equal(3, Directory.GetFiles(Path.Combine(path, "signal-runs")).Length);
        // Saving with an expected hash of "stale" is refused, since it does not match the stored
        // version.
        Assert.Throws<InvalidDataException>(() => SignalLabService.Save(path, JsonSerializer.Deserialize<SignalDesign_GPT.Study_GPT>(example, SignalLabService.JsonOptions)!, "stale"));
        Assert.Equal(64, saved.GetProperty("hash").GetString()!.Length);
    }

    [Fact]
    public async Task SignalLabValidationReportsTimingAndServiceIssues()
    {
        var study = SignalDesign_GPT.Design_GPT.Example_GPT(false);
        // The first junction is cut to a single phase with a 100 s cycle, so its phase times no
        // longer match the cycle and some movement loses its phase.
        var broken = study with { Junctions = [study.Junctions[0] with { CycleSeconds = 100, Phases = [study.Junctions[0].Phases[0]] }] };
        // Serialised with the service's own JsonOptions so the record's property names match what
        // the dispatcher reads.
        var reply = await SignalLabService.DispatchAsync(JsonSerializer.SerializeToElement(new { operation = "validate", study = broken }, SignalLabService.JsonOptions));
        var issues = reply.GetProperty("issues").EnumerateArray().Select(i => i.GetString()!).ToArray();
        Assert.Contains(issues, i => i.Contains("must equal the cycle"));
        Assert.Contains(issues, i => i.Contains("served by no phase"));
        // The unmodified example has no issues, so the issues found above come from the edits.
        Assert.Empty(SignalDesign_GPT.Engine_GPT.Validate_GPT(study));
    }

    [Fact]
    public void SignalSupplyHashGuardsStaleSettingsAndRuns()
    {
        string path = Module("signal_design");
        // A module with no supply file reads as an empty plan that still has a hash.
        var empty = SignalSupplyStore_GPT.Read_GPT(path);
        Assert.Empty(empty.Plan.Intersections);
        // The hash from Read_GPT is current; any other value, here "stale", throws
        // InvalidOperationException.
        SignalSupplyStore_GPT.RequireCurrent_GPT(path, empty.Hash);
        Assert.Throws<InvalidOperationException>(() => SignalSupplyStore_GPT.RequireCurrent_GPT(path, "stale"));
        // An in-memory SQLite connection and transaction are enough here, as no run needs to be
        // looked up.
        using (var db = new SqliteConnection("Data Source=:memory:"))
        {
            db.Open();
            using var tx = db.BeginTransaction();
            // An unrecorded run is acceptable while no intersection is configured.
            SignalSupplyStore_GPT.RequireRunCurrent_GPT(db, tx, path, "run");
        }
        // A supply file holding JSON null is refused as invalid data instead of being read as
        // empty.
        File.WriteAllText(Path.Combine(path, SignalSupplyStore_GPT.FileName_GPT), "null");
        Assert.Throws<InvalidDataException>(() => SignalSupplyStore_GPT.Read_GPT(path));
    }

    /// <summary>
    /// Returns the first PATH folder that holds a file named python3; First throws
    /// InvalidOperationException when none does, which fails the test at once.
    /// </summary>
    internal static string Python() => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
        .Select(d => Path.Combine(d, "python3")).First(File.Exists);

    [Fact]
    public async Task TerrainWorkerRelaysRepliesAndRefusesUnknownScripts()
    {
        // Set directly rather than through With, so the value stays set for the rest of the
        // process.
        Environment.SetEnvironmentVariable("BRASARIX_TERRAIN_PYTHON", Python());
        // Only the worker's own script may be named; any other is refused when the worker is
        // constructed.
        Assert.Throws<InvalidDataException>(() => new TerrainWorker("other.py"));
        string root = Module("terrain");
        Directory.CreateDirectory(Path.Combine(root, "source"));
        // A 2 by 2 ESRI ASCII grid with its lower-left corner at 12, 42 and 0.01-degree cells;
        // rows are listed from the top, and both rows read 10 12.
        File.WriteAllText(Path.Combine(root, "source", "ground.asc"), "ncols 2\nnrows 2\nxllcorner 12\nyllcorner 42\ncellsize 0.01\nNODATA_value -9999\n10 12\n10 12\n");
        await using var worker = new TerrainWorker();
        // The bounds 12.0 to 12.02 and 42.0 to 42.02 span the whole grid, so all 4 cells are
        // built.
        var built = await worker.RequestAsync(new { command = "build", sourceDirectory = Path.Combine(root, "source"), outputPath = Path.Combine(root, "run"), bounds = new[] { 12.0, 42.0, 12.02, 42.02 } });
        Assert.Equal(4, built.GetProperty("cells").GetInt32());
        // A worker error reply surfaces as InvalidDataException and leaves the worker usable.
        await Assert.ThrowsAsync<InvalidDataException>(() => worker.RequestAsync(new { command = "unknown", terrainPath = Path.Combine(root, "run") }));
        // The point 12.005, 42.005 lies in the lower-left cell, whose value is 10.
        var sampled = await worker.RequestAsync(new { command = "sample", terrainPath = Path.Combine(root, "run"), points = new[] { new[] { 12.005, 42.005 } } });
        Assert.Equal(10, sampled.GetProperty("samples")[0].GetDouble());
    }

    static string Temp()
    {
        string path = Path.Combine(Path.GetTempPath(), "brasarix-labs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// The same PATH search as Python, for a file named node.
    /// </summary>
    static string Node() => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
        .Select(d => Path.Combine(d, "node")).First(File.Exists);

    /// <summary>
    /// Remembers each named variable's current value, sets the new ones, runs body, and restores
    /// the old values even when body throws. A variable that was unset is remembered as null, and
    /// setting null removes it again.
    /// </summary>
    internal static async Task With(Dictionary<string, string> settings, Func<Task> body)
    {
        var previous = settings.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        foreach (var (k, v) in settings) Environment.SetEnvironmentVariable(k, v);
        try { await body(); }
        finally { foreach (var (k, v) in previous) Environment.SetEnvironmentVariable(k, v); }
    }

    /// <summary>
    /// Each self-test gets its own empty temp folder to work in.
    /// </summary>
    [Fact] public Task ParkingLabSelfTest() => ParkingLabTests.RunAsync(Temp());

    [Fact] public Task ParkingProjectImportSelfTest() => ParkingProjectTests.RunAsync(Temp());

    [Fact] public Task LutiProjectSelfTest() => LutiProjectTests.RunAsync(Temp());

    [Fact] public Task SignalLabSelfTest() => SignalLabTests.RunAsync(Temp());

    /// <summary>
    /// The hydraulic self-test needs node from PATH and the HydraulicRuntime folder laid out beside
    /// the test binaries.
    /// </summary>
    [Fact]
    public Task HydraulicSelfTest() =>
        With(new() { ["BRASARIX_HYDRAULIC_NODE"] = Node(), ["BRASARIX_HYDRAULIC_RUNTIME"] = Path.Combine(AppContext.BaseDirectory, "HydraulicRuntime") },
            () => HydraulicTests.RunAsync(Temp()));
    [Fact]
    public async Task ParkingLabIsRoutedByTheAgentDispatcher()
    {
        // Built with null; the parking tool is still routed.
        var agent = new BrasaRixNativeAgentService(null);
        var example = await agent.TryDispatchAsync("parking_lab", JsonSerializer.SerializeToElement(new { operation = "example" }));
        Assert.True(example.Handled);
        // The example returned by the first call is validated through the same tool name, and the
        // reply must say it is valid.
        var valid = await agent.TryDispatchAsync("parking_lab", JsonSerializer.SerializeToElement(new { operation = "validate", study = example.Result }));
        Assert.True(valid.Result.GetProperty("valid").GetBoolean());
    }

    [Fact]
    public async Task ParkingDayStudyIsSavedEvaluatedAndListedThroughTheLabDispatcher()
    {
        string path = Module("parking_design");
        Task<JsonElement> Parking(object args) => ParkingLabService.DispatchAsync(JsonSerializer.SerializeToElement(args));
        var example = await Parking(new { operation = "day-example" });
        // This first save names no expected hash, which is accepted only while nothing is stored.
        string hash = (await Parking(new { operation = "day-save", moduleProjectPath = path, study = example })).GetProperty("hash").GetString()!;
        // A save must name the stored version it replaces.
        await Assert.ThrowsAsync<InvalidDataException>(() => Parking(new { operation = "day-save", moduleProjectPath = path, study = example }));
        // The stored hash read back is the one the save returned.
        var read = await Parking(new { operation = "day-read", moduleProjectPath = path });
        Assert.Equal(hash, read.GetProperty("hash").GetString());
        var done = await Completed(ParkingLabService.DispatchAsync, new { operation = "day-evaluate", moduleProjectPath = path, study = example }, path, "day-job");
        // The example day study conserves vehicles exactly, so conservationError is 0.
        Assert.Equal(0, done.GetProperty("result").GetProperty("conservationError").GetInt32());
        // The study's run list holds exactly the job just completed.
        Assert.Equal([done.GetProperty("jobId").GetString()], (await Parking(new { operation = "day-read", moduleProjectPath = path })).GetProperty("runs").EnumerateArray().Select(r => r.GetString()));
        // A job id that climbs out of the runs folder, such as ../runs, is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Parking(new { operation = "day-job", moduleProjectPath = path, jobId = "../runs" }));
    }

    [Fact]
    public async Task ParkingCurbPlansAreComparedWithinTheirLimitsThroughTheLabDispatcher()
    {
        string path = Module("parking_design");
        Task<JsonElement> Parking(object args) => ParkingLabService.DispatchAsync(JsonSerializer.SerializeToElement(args));
        var plan = await Parking(new { operation = "city-example" });
        // The curb plan is saved first, so its hash can be compared with the one read back.
        string hash = (await Parking(new { operation = "city-save", moduleProjectPath = path, study = plan })).GetProperty("hash").GetString()!;
        Assert.Equal(hash, (await Parking(new { operation = "city-read", moduleProjectPath = path })).GetProperty("hash").GetString());
        // A comparison runs the same seeds on every plan, at most twenty of them.
        await Assert.ThrowsAsync<InvalidDataException>(() => Parking(new { operation = "city-compare", moduleProjectPath = path, study = plan, plans = new[] { plan }, seeds = Enumerable.Range(1, 21) }));
        // Enumerable.Range(1, 21) above yields 21 seeds, one over the limit, so that compare is
        // refused before any job starts. Here two identical plans run with seeds 1 and 2: each
        // plan gets two runs, and as the same seeds run on the same plan, their mean unserved
        // values match exactly.
        var compared = await Completed(ParkingLabService.DispatchAsync, new { operation = "city-compare", moduleProjectPath = path, study = plan, plans = new[] { plan, plan }, seeds = new[] { 1, 2 } }, path, "city-job");
        var plans = compared.GetProperty("result").GetProperty("comparison");
        Assert.Equal(2, plans[0].GetProperty("runs").GetArrayLength());
        Assert.Equal(plans[0].GetProperty("meanUnserved").GetDouble(), plans[1].GetProperty("meanUnserved").GetDouble());
        // The whole comparison is saved as one run of the city study.
        Assert.Single((await Parking(new { operation = "city-read", moduleProjectPath = path })).GetProperty("runs").EnumerateArray());
    }

    [Fact]
    public async Task ParkingInventoryProposalIsReviewedAdoptedAndAppliedToTheCurbPlan()
    {
        string path = Module("parking_design");
        Task<JsonElement> Parking(object args) => ParkingLabService.DispatchAsync(JsonSerializer.SerializeToElement(args));
        string city = (await Parking(new { operation = "city-save", moduleProjectPath = path, study = await Parking(new { operation = "city-example" }) })).GetProperty("hash").GetString()!;
        // An inventory is tied to a saved curb plan, so the plan is saved first and its hash
        // passed as cityHash; init returns the first version.
        string version = (await Parking(new { operation = "inventory-init", moduleProjectPath = path, cityHash = city })).GetProperty("version").GetString()!;
        // The inventory is created once; every change names the version it replaces.
        await Assert.ThrowsAsync<InvalidDataException>(() => Parking(new { operation = "inventory-init", moduleProjectPath = path, expectedHash = version, cityHash = city }));
        // A stale expectedHash, sent with an empty geometry, is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Parking(new { operation = "inventory-geometry", moduleProjectPath = path, expectedHash = "stale", geometry = new { } }));
        // The 100 m frontage of Blue-A less a 30 m driveway, in parallel bays.
        var measured = await Parking(new { operation = "inventory-geometry", moduleProjectPath = path, expectedHash = version, geometry = new { assetId = "Blue-A", layout = "parallel", exclusions = new[] { new { startMetres = 20, endMetres = 50, reason = "Driveway" } }, uncertaintyMetres = 1, assumptions = "Surveyed frontage" } });
        var batch = measured.GetProperty("batch");
        // The proposed bay count is kept to check against the curb plan once the proposal is
        // applied.
        int spaces = batch.GetProperty("proposals")[0].GetProperty("spaces").GetInt32();
        // Each inventory change returns a new version, which the next change must name as
        // expectedHash.
        version = (await Parking(new { operation = "inventory-import", moduleProjectPath = path, expectedHash = version, batch })).GetProperty("version").GetString()!;
        // Adoption names the proposal by id and records a reviewer and rationale.
        version = (await Parking(new { operation = "inventory-adopt", moduleProjectPath = path, expectedHash = version, proposalId = batch.GetProperty("proposals")[0].GetProperty("id").GetString(), reviewer = "Engineer", rationale = "Frontage checked" })).GetProperty("version").GetString()!;
        await Parking(new { operation = "inventory-apply", moduleProjectPath = path, expectedHash = version, cityHash = city });
        var plan = (await Parking(new { operation = "city-read", moduleProjectPath = path })).GetProperty("study");
        // After apply, pool Blue-A of the saved curb plan carries exactly the adopted bay count.
        Assert.Equal(spaces, plan.GetProperty("pools").EnumerateArray().Single(p => p.GetProperty("poolId").GetString() == "Blue-A").GetProperty("spaces").GetInt32());
    }

    [Fact]
    public async Task ModuleProjectLinksStopAtThirtyTwoAndTheModuleStillOpens()
    {
        string root = Temp(), path = Path.Combine(root, "calibration");
        var project = await SourceProject();
        var store = new ModuleProjectStore(Path.Combine(root, "modules"), Path.Combine(root, "module-projects.json"));
        await store.CreateAsync(path, ModuleProjectStore.DemandCalibrationModule, "Calibration");
        // The same project database is linked 32 times under distinct run names, run-0 to run-31.
        for (int i = 0; i < 32; i++) await store.LinkAsync(path, project.DatabasePath, "run-" + i);
        // A 33rd link is refused rather than written into a manifest that no longer opens.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.LinkAsync(path, project.DatabasePath, "run-32"));
        // Reopening still reads 32 links, so the refused link left the manifest unchanged.
        Assert.Equal(32, (await store.OpenAsync(path)).Manifest.Links.Count);
    }

    // Two nodes (one a shop) joined by one located link, one zone and one building; the source lists the zone and both candidates.
    static async Task<BrasaRixProjectSnapshot> SourceProject() => await BrasaRixProjectStore.CreateAsync(Path.Combine(Temp(), "project"), "labs-source", "Labs source",
        JsonSerializer.SerializeToElement(new
        {
            nodes = new object[] { new { properties = new { id = "n0" } }, new { properties = new { id = "n1", shop = "bakery" } } },
            links = new object[] { new { type = "Feature", properties = new { id = "l0", tail = "n0", head = "n1" }, geometry = new { type = "LineString", coordinates = new[] { new[] { 12.005, 42.005 }, new[] { 12.015, 42.015 } } } } },
            zones = new object[] { new { properties = new { id = "z0", name = "Centre", node = "n0" } } },
            buildings = new object[] { new { properties = new { id = "b1" } } }
        }), null);

    [Fact]
    public async Task FreightSourceListsZonesAndCandidatesOfTheCurrentRevision()
    {
        var project = await SourceProject();
        string path = project.ProjectDirectory;
        var catalog = await FreightService.DispatchAsync("freight_catalog", JsonSerializer.SerializeToElement(new { projectPath = path }));
        Assert.Empty(catalog.GetProperty("runs").EnumerateArray());
        // The source is read only at the revision the caller names; one past the current revision
        // is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => FreightService.DispatchAsync("freight_source",
            JsonSerializer.SerializeToElement(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision + 1 })));
        var source = await FreightService.DispatchAsync("freight_source", JsonSerializer.SerializeToElement(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision }));
        Assert.Equal("n0", source.GetProperty("zones")[0].GetProperty("node").GetString());
        // Only n1 carries a shop tag, so the candidates are building b1 and node n1, each prefixed
        // by its collection; Order sorts them so the check does not depend on output order.
        Assert.Equal(["buildings:b1", "nodes:n1"], source.GetProperty("candidates").EnumerateArray().Select(c => c.GetProperty("id").GetString()).Order());
    }

    [Fact]
    public async Task LutiAndTransportMethodCataloguesStartEmpty()
    {
        var project = await SourceProject();
        var luti = await LutiService.DispatchAsync("luti_catalog", JsonSerializer.SerializeToElement(new { projectPath = project.ProjectDirectory }));
        Assert.Empty(luti.GetProperty("runs").EnumerateArray());
        // The transport methods catalogue, unlike the LUTI one, is read against the project id and
        // revision.
        var methods = await TransportMethodsService.DispatchAsync("transport_methods_catalog",
            JsonSerializer.SerializeToElement(new { projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision }));
        Assert.Empty(methods.GetProperty("runs").EnumerateArray());
        // The freight method must report its worker as ready before any run exists.
        Assert.True(methods.GetProperty("methods").EnumerateArray().Single(m => m.GetProperty("id").GetString() == "freight").GetProperty("workerReady").GetBoolean());
    }

    // The workers where the program lays them out, which the self-test names in its settings.
    static string FreightWorker => Path.Combine(AppContext.BaseDirectory, "FreightWorker", "BrasaRix.FreightWorker.exe");
    static string StaticTransitWorker => Path.Combine(AppContext.BaseDirectory, "StaticTransitWorker", "BrasaRix.StaticTransitWorker.exe");
    static string CalendarWorker => Path.Combine(AppContext.BaseDirectory, "CalendarWorker", "BrasaRix.CalendarWorker.exe");

    // The self-test reads request.json in the project: a transit design saved through its store, with the reviewed times, access and demand of its peak.
    [Fact]
    public async Task TransportMethodsSelfTest()
    {
        var project = await SourceProject();
        string path = project.ProjectDirectory;
        // Wraps properties and a geometry of the given type and coordinates as a GeoJSON Feature.
        static JsonElement Feature(object properties, string type, object coordinates) => JsonSerializer.SerializeToElement(new { type = "Feature", properties, geometry = new { type, coordinates } });
        string[] stops = ["design:line:a", "design:line:b", "design:line:c"];
        // Three stops 0.01 degrees of longitude apart on latitude 42, joined by segments ab and bc
        // of 800 m each.
        var drawing = new TransitDesignGeometry(stops.Select((id, i) => Feature(new { id, name = id }, "Point", new[] { 12.0 + i * 0.01, 42.0 })).ToArray(),
            [Feature(new { id = "design:line:ab", tail = stops[0], head = stops[1], leng = 800.0 }, "LineString", new[] { new[] { 12.0, 42.0 }, new[] { 12.01, 42.0 } }),
             Feature(new { id = "design:line:bc", tail = stops[1], head = stops[2], leng = 800.0 }, "LineString", new[] { new[] { 12.01, 42.0 }, new[] { 12.02, 42.0 } })]);
        var pattern = new TransitDesignPattern("line", "Line", null!, stops, ["design:line:ab", "design:line:bc"], "bus", null!, null, 5, "reviewed", "Synthetic", new() { ["peak"] = 6 }, drawing);
        // A weekday plan with one period, peak, one bus mode and the single pattern.
        var plan = new TransitDesignPlan("Methods line", "weekday", "Synthetic", [new("peak", 420, 540)], [new("bus", "Bus", 60, 4)], [pattern], []);
        var saved = await TransitDesignService.DispatchAsync("transit_design_save", TransitDesignModel.Json(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, plan }));
        // The project is inspected again after the save, so request.json names the revision as it
        // stands after the save.
        var current = await BrasaRixProjectStore.InspectAsync(path);
        // Segment times of 120 s each, one minute of access at west and of egress at east, and 120
        // passengers an hour from west to east.
        File.WriteAllText(Path.Combine(path, "request.json"), JsonSerializer.Serialize(new
        {
            source = new
            {
                projectPath = path, expectedProjectId = current.ProjectId, expectedRevision = current.Revision,
                versionId = saved.GetProperty("document").GetProperty("versionId").GetString(), periodId = "peak", waitingAssumption = "exponential",
                times = new[] { new { patternId = "line", segmentSeconds = new[] { 120.0, 120.0 }, evidence = "Synthetic timing" } },
                access = new[] { new { zone = "west", stop = stops[0], accessSeconds = 60, egressSeconds = 60 }, new { zone = "east", stop = stops[2], accessSeconds = 60, egressSeconds = 60 } },
                walks = Array.Empty<object>(), alightSeconds = 0
            },
            demand = new[] { new { origin = "west", destination = "east", passengersPerHour = 120.0 } }
        }));
        // The worker paths are set as environment variables for the services and also passed to
        // the self-test directly.
        await With(new() { ["BRASARIX_FREIGHT_WORKER"] = FreightWorker, ["BRASARIX_STATICTRANSIT_WORKER"] = StaticTransitWorker, ["BRASARIX_CALENDAR_WORKER"] = CalendarWorker },
            () => TransportMethodsTests.RunAsync(path, FreightWorker, StaticTransitWorker, CalendarWorker));
    }

    [Fact]
    public async Task TerrainIsBuiltMeasuredListedAndSampledThroughTheDispatcher()
    {
        var project = await SourceProject();
        string source = Path.Combine(Temp(), "source");
        Directory.CreateDirectory(source);
        // The same grid as before, except that the bottom row starts with -9999, its NODATA value,
        // so the lower-left cell has no data.
        File.WriteAllText(Path.Combine(source, "ground.asc"), "ncols 2\nnrows 2\nxllcorner 12\nyllcorner 42\ncellsize 0.01\nNODATA_value -9999\n10 12\n-9999 12\n");
        await With(new() { ["BRASARIX_TERRAIN_PYTHON"] = Python() }, async () =>
        {
            Task<JsonElement> Terrain(string command, object args) => TerrainService.DispatchAsync(command, JsonSerializer.SerializeToElement(args));
            // Starting a job is refused for a stale project; the job itself reports to the desktop activity bar.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Terrain("start_terrain_build", new { projectPath = project.ProjectDirectory, expectedProjectId = "other", expectedRevision = project.Revision }));
            // Without bounds the build covers the saved network extent.
            string job = (await Terrain("start_terrain_build", new { projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, sourceDirectory = source })).GetProperty("jobId").GetString()!;
            // This job reports a status field rather than state, and this loop has no deadline.
            JsonElement state;
            do { await Task.Delay(20); state = await Terrain("terrain_job", new { projectPath = project.ProjectDirectory, jobId = job }); }
            while (state.GetProperty("status").GetString() == "running");
            Assert.Equal("completed", state.GetProperty("status").GetString());
            // The lower-left cell has no data: the link's first vertex lies there, its second on a measured cell.
            var coverage = await Terrain("terrain_coverage", new { projectPath = project.ProjectDirectory, runId = job });
            // Three of the four cells are measured, so raster coverage is 3 / 4 = 0.75.
            Assert.Equal(0.75, coverage.GetProperty("rasterCoverage").GetDouble());
            // The lowest measured value is 10; the -9999 cell is not counted as a height.
            Assert.Equal(10, coverage.GetProperty("minElevation").GetDouble());
            var links = coverage.GetProperty("collections").EnumerateArray().Single(c => c.GetProperty("collection").GetString() == "links");
            // 12.005, 42.005 falls in the unmeasured lower-left cell and 12.015, 42.015 in the
            // upper-right cell, so one vertex is covered and one missing.
            Assert.Equal((2, 1, 1), (links.GetProperty("vertices").GetInt32(), links.GetProperty("covered").GetInt32(), links.GetProperty("missing").GetInt32()));
            var catalog = await Terrain("terrain_catalog", new { projectPath = project.ProjectDirectory });
            Assert.Single(catalog.GetProperty("runs").EnumerateArray());
            var sampled = await Terrain("terrain_sample", new { projectPath = project.ProjectDirectory, runId = job, points = new[] { new[] { 12.015, 42.005 } } });
            // 12.015, 42.005 lies in the lower-right cell, measured at 12.
            Assert.Equal(12, sampled.GetProperty("samples")[0].GetDouble());
            // The view reports the measured range of the saved grid.
            var view = await Terrain("terrain_view", new { projectPath = project.ProjectDirectory, runId = job });
            Assert.Equal((10, 12), (view.GetProperty("minElevation").GetDouble(), view.GetProperty("maxElevation").GetDouble()));
            // A run id that climbs out of the terrain folder is refused as invalid data.
            await Assert.ThrowsAsync<InvalidDataException>(() => Terrain("terrain_sample", new { projectPath = project.ProjectDirectory, runId = "../other" }));
        });
    }

    // Terrain enrichment of a project without a manifest: restoring it gives back the very model it was created with.
    [Fact]
    public Task TerrainProjectSelfTest() => With(new() { ["BRASARIX_TERRAIN_PYTHON"] = Python() }, () =>
    {
        // The parent folder holds the grid, three points inside it and the build bounds, all of
        // which the self-test reads from there.
        string parent = Temp();
        Directory.CreateDirectory(Path.Combine(parent, "source"));
        File.WriteAllText(Path.Combine(parent, "source", "ground.asc"), "ncols 2\nnrows 2\nxllcorner 12\nyllcorner 42\ncellsize 0.01\nNODATA_value -9999\n10 12\n10 12\n");
        File.WriteAllText(Path.Combine(parent, "points.json"), "[[12.005,42.005],[12.015,42.005],[12.015,42.015]]");
        File.WriteAllText(Path.Combine(parent, "bounds.json"), "[12.0,42.0,12.02,42.02]");
        return TerrainProjectTests.RunAsync(parent);
    });

    [Fact]
    public async Task LutiPreparationBuildsTheScenarioFromTheProjectZonesAndCarNetwork()
    {
        // Points sit on latitude 42 at the given longitude; all links share one geometry, so their
        // lengths come from leng.
        object Point(string id, double x) => new { type = "Feature", properties = new { id }, geometry = new { type = "Point", coordinates = new[] { x, 42.0 } } };
        // Car roads at 60 km/h, usable both ways; leng is in metres, as the minutes checked below
        // show.
        object Link(string id, string tail, string head, double leng) => new { type = "Feature", properties = new { id, tail, head, ltyp = "road", leng, sped = 60, capa = 900, bidirectional = true }, geometry = new { type = "LineString", coordinates = new[] { new[] { 12.0, 42.0 }, new[] { 12.02, 42.0 } } } };
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(Temp(), "project"), "luti-prepare", "LUTI preparation", JsonSerializer.SerializeToElement(new
        {
            ltyps = new { road = new { car = new { routing = 1 } } },
            nodes = new[] { Point("n0", 12.0), Point("n1", 12.01), Point("n2", 12.02) },
            links = new[] { Link("l01", "n0", "n1", 1000), Link("l12", "n1", "n2", 2000) },
            zones = new object[] { new { properties = new { id = "z0", name = "West", node = "n0", lon = 12.0, lat = 42.0, habitants_total = 250, employees_total = 40 } },
                new { properties = new { id = "z1", name = "East", node = "n2", lon = 12.02, lat = 42.0, habitants_total = 100, employees_total = 200 } } }
        }), null);
        string path = project.ProjectDirectory;
        var options = new Dictionary<string, object> { ["name"] = "Prepared", ["year"] = 2026, ["years"] = 3, ["mode"] = "car", ["householdSize"] = 2.5, ["vacancyRate"] = .2, ["annualCongestion"] = true, ["demand"] = new { tripsPerUnit = 2, carShare = .6, occupancy = 1.2, peakHours = 2, destinationDecay = .05 }, ["istatRegions"] = Array.Empty<int>(), ["includeEmployment"] = false };
        File.WriteAllText(Path.Combine(path, "options.json"), JsonSerializer.Serialize(options));
        // The same options with one extra key are saved as invalid.json, for preparation to
        // reject.
        options["unknownControl"] = true;
        File.WriteAllText(Path.Combine(path, "invalid.json"), JsonSerializer.Serialize(options));
        Task<JsonElement> Luti(string command, object args) => LutiService.DispatchAsync(command, JsonSerializer.SerializeToElement(args));
        // Polls luti_job every 20 ms until its state leaves running and returns it without
        // asserting, so callers can check both completed and failed jobs.
        async Task<JsonElement> Finished(JsonElement started)
        {
            JsonElement job;
            do { await Task.Delay(20); job = await Luti("luti_job", new { projectPath = path, jobId = started.GetProperty("jobId").GetString() }); }
            while (job.GetProperty("state").GetString() == "running");
            return job;
        }
        // The page reads the project's zones and network at the revision it names.
        var source = await Luti("luti_project_source", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision });
        Assert.Equal(2, source.GetProperty("source").GetProperty("zones").GetArrayLength());
        await Assert.ThrowsAsync<InvalidOperationException>(() => Luti("luti_project_source", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision + 1 }));
        await With(new() { ["BRASARIX_LUTI_NODE"] = Node(), ["BRASARIX_LUTI_SHARED_ROOT"] = ShellTests.EvteRiaRoot }, async () =>
        {
            // Preparation reads options.json relative to the project folder and reports the
            // prepared file's path, also relative to it.
            var job = await Finished(await Luti("luti_prepare", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, optionsPath = "options.json" }));
            Assert.True(job.GetProperty("completed").GetBoolean(), job.GetRawText());
            string source = job.GetProperty("sourcePath").GetString()!;
            var prepared = JsonNode.Parse(File.ReadAllText(Path.Combine(path, source)))!;
            // Three free-flow minutes between the zones over both links; each zone's own minutes are half that.
            Assert.Equal(3, prepared["scenario"]!["transport"]![0]!["minutes"]![0]![1]!.GetValue<double>(), 6);
            // 1000 m and 2000 m at 60 km/h take 1 and 2 minutes, 3 in all from z0 to z1; row 1,
            // column 1 is z1 to itself.
            Assert.Equal(1.5, prepared["scenario"]!["transport"]![0]!["minutes"]![1]![1]!.GetValue<double>(), 6);
            // 250 residents in households of 2.5 with 20% vacancy.
            Assert.Equal(125, prepared["scenario"]!["markets"]![0]!["capacity"]![0]!.GetValue<double>(), 6);
            // 250 residents in households of 2.5 make 100 households, and 100 / (1 - 0.2) gives
            // the 125 capacity asserted above; provenance ties the scenario to its project.
            Assert.Equal(project.ProjectId, prepared["provenance"]!["projectId"]!.GetValue<string>());
            var run = await Finished(await Luti("luti_start", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, sourcePath = source }));
            Assert.True(run.GetProperty("completed").GetBoolean(), run.GetRawText());
            // The invalid options do not throw at the call: the job starts and ends in the failed
            // state.
            var rejected = await Finished(await Luti("luti_prepare", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, optionsPath = "invalid.json" }));
            Assert.Equal("failed", rejected.GetProperty("state").GetString());
        });
    }

    [Fact]
    public async Task TerrainElevationIsAssignedAndRestoredThroughTheDispatcher()
    {
        var project = await SourceProject();
        // The terrain run id is chosen here so the build can write straight into the project's
        // terrain folder.
        string path = project.ProjectDirectory, source = Path.Combine(Temp(), "source"), run = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(source);
        File.WriteAllText(Path.Combine(source, "ground.asc"), "ncols 2\nnrows 2\nxllcorner 12\nyllcorner 42\ncellsize 0.01\nNODATA_value -9999\n10 12\n-9999 12\n");
        await With(new() { ["BRASARIX_TERRAIN_PYTHON"] = Python() }, async () =>
        {
            Task<JsonElement> Terrain(string command, object args) => TerrainService.DispatchAsync(command, JsonSerializer.SerializeToElement(args));
            await using (var worker = new TerrainWorker())
                await worker.RequestAsync(new { command = "build", sourceDirectory = source, outputPath = Path.Combine(path, "terrain", run), bounds = new[] { 12.0, 42.0, 12.02, 42.02 }, projectId = project.ProjectId, sourceRevision = project.Revision });
            string job = (await Terrain("start_terrain_elevation", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, runId = run })).GetProperty("jobId").GetString()!;
            JsonElement state;
            do { await Task.Delay(20); state = await Terrain("terrain_job", new { projectPath = path, jobId = job }); }
            while (state.GetProperty("status").GetString() == "running");
            Assert.True("completed" == state.GetProperty("status").GetString(), state.GetRawText());
            // The link's first vertex lies on the cell without data and keeps two coordinates; the second takes the ground height.
            var link = (await BrasaRixProjectStore.LoadAsync(path)).Model.GetProperty("links")[0].GetProperty("geometry").GetProperty("coordinates");
            // The first vertex, in the unmeasured cell, keeps two coordinates; the second, at
            // 12.015, 42.015 in the upper-right cell, gains a height of 12.
            Assert.Equal((2, 12.0), (link[0].GetArrayLength(), link[1][2].GetDouble()));
            var assigned = await BrasaRixProjectStore.InspectAsync(path);
            // Assigning elevation saves the model once, raising the revision by one.
            Assert.Equal(project.Revision + 1, assigned.Revision);
            // Restore names the new revision and the changeId that the elevation job reported.
            var restored = await Terrain("terrain_restore", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = assigned.Revision, runId = run, changeId = state.GetProperty("result").GetProperty("changeId").GetString() });
            Assert.True(restored.GetProperty("restored").GetBoolean());
            // After the restore the second vertex is back to two coordinates.
            Assert.Equal(2, (await BrasaRixProjectStore.LoadAsync(path)).Model.GetProperty("links")[0].GetProperty("geometry").GetProperty("coordinates")[1].GetArrayLength());
        });
    }

    // Environmental commands as the desktop routing hands them to the service, bound to the project.
    static Task<JsonElement> Externalities(BrasaRixProjectSnapshot project, string command, object args)
    {
        // Copies the arguments into a JSON object and sets the project path, id and revision,
        // overwriting any the caller gave.
        var request = JsonSerializer.SerializeToNode(args)!.AsObject();
        request["projectPath"] = project.ProjectDirectory; request["expectedProjectId"] = project.ProjectId; request["expectedRevision"] = project.Revision;
        return DesktopCommandRouter.DispatchAsync(command, JsonSerializer.SerializeToElement(request), null);
    }

    /// <summary>
    /// Polls every 20 ms, with no deadline, until state leaves running, then asserts completed and
    /// shows the raw reply on failure.
    /// </summary>
    internal static async Task<JsonElement> Finished(Func<Task<JsonElement>> poll)
    {
        JsonElement state;
        do { await Task.Delay(20); state = await poll(); }
        while (state.GetProperty("state").GetString() == "running");
        Assert.True(state.GetProperty("state").GetString() == "completed", state.GetRawText());
        return state;
    }

    // A measured ground under the source project, then its urban geometry; returns the geometry run.
    internal static async Task<string> UrbanGeometry(BrasaRixProjectSnapshot project)
    {
        string source = Path.Combine(Temp(), "source"), terrain = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(source);
        File.WriteAllText(Path.Combine(source, "ground.asc"), "ncols 2\nnrows 2\nxllcorner 12\nyllcorner 42\ncellsize 0.01\nNODATA_value -9999\n10 12\n10 12\n");
        // Urban geometry needs a prepared ground first.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Externalities(project, "start_externalities_geometry", new { }));
        // The ground is built into the project's terrain folder under a fresh run id, stamped with
        // the project id and revision.
        await using (var worker = new TerrainWorker())
            await worker.RequestAsync(new { command = "build", sourceDirectory = source, outputPath = Path.Combine(project.ProjectDirectory, "terrain", terrain), bounds = new[] { 12.0, 42.0, 12.02, 42.02 }, projectId = project.ProjectId, sourceRevision = project.Revision });
        // The geometry job's id is also the geometry run id that later commands name.
        string run = (await Externalities(project, "start_externalities_geometry", new { terrainRunId = terrain })).GetProperty("jobId").GetString()!;
        await Finished(() => Externalities(project, "externalities_job", new { jobId = run }));
        return run;
    }

    [Fact]
    public async Task ExternalitiesGeometryIsPreparedAndEmissionsAccountedThroughTheDispatcher()
    {
        var project = await SourceProject();
        string path = project.ProjectDirectory;
        await With(new() { ["BRASARIX_TERRAIN_PYTHON"] = Python() }, async () =>
        {
            string run = await UrbanGeometry(project);
            Assert.Single((await Externalities(project, "externalities_catalog", new { })).GetProperty("runs").EnumerateArray());
            string activity = Path.Combine(path, "activity.json");
            // One record: 100 vehicle-km of NOx at 0.5 g per vehicle-km, so 50 g in all.
            File.WriteAllText(activity, JsonSerializer.Serialize(new { records = new[] { new { linkId = "l0", pollutant = "NOx", vehicleKm = 100, gramsPerVehicleKm = .5 } } }));
            // activityPath is absolute here; the next test passes one relative to the project
            // folder.
            var emissions = await Externalities(project, "compute_externalities_emissions", new { runId = run, activityPath = activity });
            Assert.Equal(50, emissions.GetProperty("totalMassGrams").GetProperty("NOx").GetDouble(), 9);
            // Exactly one traffic source: a saved assignment and explicit activity together are refused.
            await Assert.ThrowsAsync<InvalidDataException>(() => Externalities(project, "compute_externalities_emissions", new { runId = run, activityPath = activity, assignmentRunId = "acceptance" }));
            // The environmental workspace lists the saved ledger under its geometry run.
            var ledger = (await EnvironmentalWorkspace.CatalogAsync(path)).GetProperty("ledgers").EnumerateArray().Single();
            // The ledger names the geometry run it was computed on, and it is not stale, as the
            // project has not changed since.
            Assert.Equal((run, false), (ledger.GetProperty("geometryRunId").GetString(), ledger.GetProperty("stale").GetBoolean()));
        });
    }

    [Fact]
    public async Task ExternalitiesDispersionReferenceServesATrafficAnalysisAndItsComparison()
    {
        var project = await SourceProject();
        string path = project.ProjectDirectory;
        // The road reference's saved morning-peak assignment.
        SeedAssignmentRun(project.DatabasePath, project.ProjectId, project.Revision, "peak", "09:00", 2, 800);
        await With(new() { ["BRASARIX_TERRAIN_PYTHON"] = Python() }, async () =>
        {
            string run = await UrbanGeometry(project);
            File.WriteAllText(Path.Combine(path, "activity.json"), JsonSerializer.Serialize(new { records = new[] { new { linkId = "l0", pollutant = "NOx", vehicleKm = 100, gramsPerVehicleKm = .5 } } }));
            // The ledger path comes back as the output; dispersion below is given it relative to
            // the project folder.
            string ledger = (await Externalities(project, "compute_externalities_emissions", new { runId = run, activityPath = "activity.json" })).GetProperty("output").GetString()!;
            // Without a planning reference the analysis is not offered yet.
            Assert.False((await Externalities(project, "externalities_analysis_options", new { })).GetProperty("ready").GetBoolean());
            File.WriteAllText(Path.Combine(path, "scenario.json"), JsonSerializer.Serialize(new { method = "street_network_planning_reference", pollutant = "NOx" }));
            // The planning reference dispersion runs on the geometry run and the ledger just
            // computed.
            string reference = (await Externalities(project, "start_externalities_dispersion", new { runId = run, emissionPath = Path.GetRelativePath(path, ledger), scenarioPath = "scenario.json" })).GetProperty("jobId").GetString()!;
            await Finished(() => Externalities(project, "externalities_job", new { jobId = reference }));
            var view = await Externalities(project, "externalities_dispersion_view", new { runId = run, dispersionRunId = reference });
            Assert.False(view.GetProperty("stale").GetBoolean());
            var options = await Externalities(project, "externalities_analysis_options", new { });
            Assert.True(options.GetProperty("ready").GetBoolean(), options.GetRawText());
            // The analysis offers the seeded assignment run peak as its traffic scenario and the
            // reference dispersion as its template.
            Assert.Equal(("peak", reference), (options.GetProperty("trafficScenarios")[0].GetProperty("runId").GetString(), options.GetProperty("dispersionRuns")[0].GetProperty("runId").GetString()));
            string analysis = (await Externalities(project, "start_externalities_analysis", new { runId = run, templateRunId = reference, assignmentRunId = "peak", label = "Peak traffic" })).GetProperty("jobId").GetString()!;
            var done = await Finished(() => Externalities(project, "externalities_analysis_job", new { jobId = analysis }));
            // The analysis job publishes a new dispersion run, whose id its result carries.
            string published = done.GetProperty("result").GetProperty("runId").GetString()!;
            var comparison = await Externalities(project, "externalities_comparison_view", new { runId = run, dispersionRunId = reference, comparisonGeometryRunId = run, comparisonRunId = published });
            // The source project has one link, l0, so the comparison has one row.
            Assert.Equal(["l0"], comparison.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("linkId").GetString()));
            Assert.False(comparison.GetProperty("stale").GetBoolean());
            // Result ids are checked before any folder is read.
            await Assert.ThrowsAsync<InvalidDataException>(() => Externalities(project, "externalities_comparison_view", new { runId = run, dispersionRunId = "..", comparisonGeometryRunId = run, comparisonRunId = published }));
        });
    }

    static JsonElement Civil(BrasaRixProjectSnapshot project, object extra)
    {
        // Serialises with the calendar JSON options and adds the expected project id and revision;
        // the flood dispatcher takes the project path as a separate argument.
        var request = JsonSerializer.SerializeToNode(extra, CalendarFiles.Json)!.AsObject();
        request["expectedProjectId"] = project.ProjectId;
        request["expectedRevision"] = project.Revision;
        return CivilScenarioStore.Json(request);
    }

    [Fact]
    public async Task DrainageRunoffIsStoredAndReadBackThroughTheFloodDispatcher()
    {
        var project = await SourceProject();
        string path = project.ProjectDirectory;
        // A runoff scenario: 2 ha at 60% impervious, with four rainfall intervals of 15 minutes.
        var drainage = await FloodScenarioService.DispatchAsync(path, "drainage_runoff", Civil(project, new { name = "Storm", areaHa = 2, imperviousPercent = 60, widthM = 150, slopePercent = 1, infiltrationMmHour = 5, roughness = .015, storageMm = 2, rainfall = new[] { 0, 40, 20, 0 }, intervalMinutes = 15 }));
        Assert.Contains("Runoff Quantity Continuity", drainage.GetProperty("report").GetString());
        // Reading by the manifest's runId returns the same report text.
        var read = await FloodScenarioService.DispatchAsync(path, "drainage_read", Civil(project, new { runId = drainage.GetProperty("manifest").GetProperty("runId").GetString() }));
        Assert.Equal(drainage.GetProperty("report").GetString(), read.GetProperty("report").GetString());
        // A runoff run counts as drainage, so only the drainage catalogue lists it.
        Assert.Empty((await FloodScenarioService.DispatchAsync(path, "flood_catalog", Civil(project, new { }))).GetProperty("flood").EnumerateArray());
        Assert.Single((await FloodScenarioService.DispatchAsync(path, "drainage_catalog", Civil(project, new { }))).GetProperty("drainage").EnumerateArray());
    }

    [Fact]
    public async Task DrainageRunsAStandaloneSwmmModelAndRefusesExternalFiles()
    {
        var project = await SourceProject();
        string path = project.ProjectDirectory, folder = Temp();
        // RunoffInput turns the runoff parameters into model text, which is then written to a file
        // outside the project.
        string model = DrainageService.RunoffInput(JsonSerializer.SerializeToElement(new { areaHa = 1, imperviousPercent = 50, widthM = 100, slopePercent = 1, infiltrationMmHour = 5, roughness = .015, storageMm = 2, rainfall = new[] { 30, 0 }, intervalMinutes = 30 }));
        string Model(string name, string text) { string file = Path.Combine(folder, name); File.WriteAllText(file, text); return file; }
        Task<JsonElement> Run(string file) => FloodScenarioService.DispatchAsync(path, "drainage_run", Civil(project, new { name = "Catchment", sourcePath = file }));
        var run = await Run(Model("catchment.inp", model));
        Assert.Contains("Runoff Quantity Continuity", run.GetProperty("report").GetString());
        // The manifest keeps the source file name and marks the run as not built from runoff
        // parameters.
        Assert.Equal(("catchment.inp", false), (run.GetProperty("manifest").GetProperty("sourceFileName").GetString(), run.GetProperty("manifest").GetProperty("rainfallRunoff").GetBoolean()));
        // Rainfall read from an outside file, and a file that is no SWMM model, are refused before the solver starts.
        await Assert.ThrowsAsync<InvalidDataException>(() => Run(Model("files.inp", model + "\n[FILES]\nUSE RAINFALL rain.dat")));
        await Assert.ThrowsAsync<InvalidDataException>(() => Run(Model("plain.inp", "[TITLE]\nNo options")));
        // Neither refused file left a run: the catalogue still holds only the first.
        Assert.Single((await FloodScenarioService.DispatchAsync(path, "drainage_catalog", Civil(project, new { }))).GetProperty("drainage").EnumerateArray());
    }

    [Fact]
    public async Task WorksitePlansAreSavedListedReadAndScheduledByPhaseDependencies()
    {
        var project = await SourceProject();
        string path = project.ProjectDirectory;
        var scenario = new CalendarScenario("Works", "reference", new(2028, 1, 1), new(2028, 1, 6), .5, .2, 0,
            [new("first", "Closure", new(2028, 1, 2), new(2028, 1, 3), "closure", "l0", 1), new("second", "Partial reopening", new(2028, 1, 3), new(2028, 1, 5), "capacity", "l0", .5)]);
        // Each phase names the events it covers and its own id; the reinstatement phase depends on
        // dig.
        WorksitePhase[] phases = [new("Water main", "Excavation", ["first"], "dig"), new("Water main", "Reinstatement", ["second"], "restore", ["dig"], 1)];
        // The calendar's road reference: a saved assignment of this project revision.
        SeedAssignmentRun(project.DatabasePath, project.ProjectId, project.Revision, "reference", "08:00", 1, 100);
        string flood = Path.Combine(Temp(), "flood.geojson");
        // One flooded square 0.002 degrees across around 12.005, 42.005, where the link's first
        // vertex lies, at 0.4 m depth.
        File.WriteAllText(flood, """{"type":"FeatureCollection","features":[{"type":"Feature","properties":{"depth_m":0.4},"geometry":{"type":"Polygon","coordinates":[[[12.004,42.004],[12.006,42.004],[12.006,42.006],[12.004,42.006],[12.004,42.004]]]}}]}""");
        await With(new() { ["BRASARIX_CIVIL_NODE"] = Node() }, async () =>
        {
            // Importing the flood screens the links against the polygon and finds l0.
            var screened = await FloodScenarioService.DispatchAsync(path, "flood_import", Civil(project, new { name = "Storm flood", sourceRunId = "reference", sourcePath = flood, sourceCrs = "EPSG:4326" }));
            Assert.Equal(["l0"], screened.GetProperty("result").GetProperty("candidates").EnumerateArray().Select(c => c.GetProperty("linkId").GetString()));
            // The reviewed road becomes one closure of the calendar from the flood until the recovery day (exclusive).
            string study = screened.GetProperty("manifest").GetProperty("studyId").GetString()!;
            var calendar = new CalendarScenario("Flood", "reference", new(2028, 1, 1), new(2028, 1, 6), .5, .2, 0, []);
            // The draft turns reviewed l0 into a closure that starts on the given start day.
            var draft = await FloodScenarioService.DispatchAsync(path, "flood_calendar_draft", Civil(project, new { studyId = study, reviewedLinkIds = new[] { "l0" }, reviewEvidence = "Site visit", start = "2028-01-02", end = "2028-01-04", scenario = calendar }));
            var closure = JsonSerializer.Deserialize<CalendarScenario>(draft.GetProperty("scenario"), CalendarFiles.Json)!.Events.Single();
            Assert.Equal(("closure", "l0", new DateOnly(2028, 1, 2)), (closure.Kind, closure.LinkId, closure.Start));
            // A draft whose end lies past the calendar scenario's own end is refused.
            await Assert.ThrowsAsync<InvalidDataException>(() => FloodScenarioService.DispatchAsync(path, "flood_calendar_draft", Civil(project, new { studyId = study, reviewedLinkIds = new[] { "l0" }, reviewEvidence = "Site visit", start = "2028-01-02", end = "2028-01-09", scenario = calendar })));
        });
    }

    // A portal and two shops on a line of two 1 km roads at 60 km/h, both ways.
    static Task<BrasaRixProjectSnapshot> FreightProject()
    {
        object Point(string id, double x) => new { type = "Feature", properties = new { id }, geometry = new { type = "Point", coordinates = new[] { x, 45.0 } } };
        // Each road is 1000 m at 60 km/h, one minute of travel, in both directions.
        object Road(string id, string tail, string head) => new { type = "Feature", properties = new { id, tail, head, ltyp = "road", leng = 1000, sped = 60, capa = 1000, bidirectional = true }, geometry = new { type = "LineString", coordinates = new[] { new[] { 13.0, 45.0 }, new[] { 13.01, 45.0 } } } };
        object Zone(string id, string node) => new { properties = new { id, name = id, node } };
        return BrasaRixProjectStore.CreateAsync(Path.Combine(Temp(), "project"), "freight-run", "Freight run", JsonSerializer.SerializeToElement(new
        {
            ltyps = new { road = new { car = new { routing = 1 } } },
            nodes = new[] { Point("n0", 13), Point("n1", 13.01), Point("n2", 13.02) },
            links = new[] { Road("01", "n0", "n1"), Road("12", "n1", "n2") },
            zones = new[] { Zone("portal", "n0"), Zone("shop1", "n1"), Zone("shop2", "n2") }
        }), null);
    }

    // Two shops of 4 and 2 employees at two movements an employee: 12 movements a day from the portal.
    static readonly FreightScenario Retail = new("Retail", "retail", "day", 8,
        [new("a", "shop1", "shop", 4, "employees", "synthetic"), new("b", "shop2", "shop", 2, "employees", "synthetic")],
        [new("shop", "retail", "day", "employees", 2, "synthetic rate")], new() { { "shop", null! } },
        [new("portal", "n0", .1, .2, .05, 1, .1, 1, "synthetic access"), new("shop1", "n1", .1, .2, .05, 1, .1, 0, "synthetic access"), new("shop2", "n2", .1, .2, .05, 1, .1, 0, "synthetic access")],
        new("light_goods", 1.5, 3.5, 2, 2.5, 2.1, 6, 90), "M2", 2, [0, 1], .05, 10, "Synthetic fixture; not calibrated.");

    [Fact]
    public async Task FreightNetworkAppliesTurnsBackgroundAndVehicleRestrictions()
    {
        var project = await FreightProject();
        var source = await BrasaRixProjectStore.ReadFreightSourceAsync(project.ProjectDirectory, project.Revision);
        string revision = project.Revision.ToString();
        // Reads the skim's travel minutes from the first zone, portal, to the third, shop2.
        double Minutes(FreightNetwork n, double[] costs) => n.Adapter.Skim_GPT(costs).TravelMinutes[0, 2];
        // Copies the source model and adds one turn from n0 via n1 to n2 with the given delay.
        JsonElement WithTurn(double delay)
        {
            var model = JsonNode.Parse(source.GetRawText())!;
            model["turns"] = new JsonArray(new JsonObject { ["from"] = "n0", ["via"] = "n1", ["to"] = "n2", ["delay"] = delay });
            return JsonSerializer.SerializeToElement(model);
        }
        // Two 1 km roads at 60 km/h plus 0.1 min out of the portal and 0.2 min into the shop.
        var plain = FreightNetwork.Build(source, Retail, revision);
        Assert.Equal(2.3, Minutes(plain, plain.Supply.FreeTime), 9);
        // A turn's delay is in seconds; a negative delay forbids it, and here no other way remains.
        var turning = FreightNetwork.Build(WithTurn(60), Retail, revision);
        // 60 s of turn delay adds one minute, 2.3 + 1 = 3.3, and the build reports one applied
        // turn.
        Assert.Equal((3.3, 1), (Math.Round(Minutes(turning, turning.Supply.FreeTime), 9), turning.AppliedTurns));
        var forbidden = FreightNetwork.Build(WithTurn(-1), Retail, revision);
        // With the only way through n1 forbidden, shop2 cannot be reached and the skim holds
        // positive infinity.
        Assert.True(double.IsPositiveInfinity(Minutes(forbidden, forbidden.Supply.FreeTime)));
        // A fixed background of this project and revision slows the loaded road; it must name known
        // directed roads, match the revision and say what its omitted roads mean.
        var background = new FreightBackground(project.ProjectId, project.Revision, "day", "pcu/hour", new() { ["01:forward"] = 1200 }, true, "Synthetic background");
        var loaded = FreightNetwork.Build(source, Retail with { Background = background }, revision, project.ProjectId);
        // Costs are taken for an all-zero flow array as long as FreeTime, so the 1200 pcu/hour
        // background alone lifts the time above 2.3.
        Assert.True(Minutes(loaded, loaded.Adapter.Costs_GPT(new double[loaded.Supply.FreeTime.Length])) > 2.3);
        // A background made for the next revision is refused.
        Assert.Throws<InvalidDataException>(() => FreightNetwork.Build(source, Retail with { Background = background with { SourceRevision = project.Revision + 1 } }, revision, project.ProjectId));
        // A background that does not say omitted roads carry zero is refused.
        Assert.Throws<InvalidDataException>(() => FreightNetwork.Build(source, Retail with { Background = background with { MissingLinksAreZero = false } }, revision, project.ProjectId));
        // A background naming a road the network lacks is refused.
        Assert.Throws<InvalidDataException>(() => FreightNetwork.Build(source, Retail with { Background = background with { LinkPcuPerHour = new() { ["unknown:forward"] = 5 } } }, revision, project.ProjectId));
        // Tags: a lower clearance, an unread conditional rule and a closure to motor vehicles exclude
        // the road; a goods permission outranks a general closure.
        JsonElement Tags(object tags) => JsonSerializer.SerializeToElement(tags);
        // A 2.0 m height limit excludes this vehicle, while the 2.5 m limit in the last check does
        // not.
        Assert.NotNull(FreightNetwork.Restriction(Tags(new { maxheight = "2.0" }), Retail.Vehicle));
        Assert.NotNull(FreightNetwork.Restriction(Tags(new Dictionary<string, string> { ["goods:conditional"] = "yes @ (08:00-10:00)" }), Retail.Vehicle));
        Assert.NotNull(FreightNetwork.Restriction(Tags(new { motor_vehicle = "no", access = "yes" }), Retail.Vehicle));
        Assert.Null(FreightNetwork.Restriction(Tags(new { goods = "yes", access = "no", maxheight = "2.5" }), Retail.Vehicle));
        // An establishment needs its size, and a zone is selected once.
        Assert.Throws<InvalidDataException>(() => FreightService.Validate(Retail with { Establishments = [Retail.Establishments[0] with { Size = null }] }));
        // The same zone selected twice is refused.
        Assert.Throws<InvalidDataException>(() => FreightService.Validate(Retail with { Zones = [Retail.Zones[0], Retail.Zones[0]] }));
    }

    [Fact]
    public async Task FreightRunGeneratesToursAndPublishesTheirMatrices()
    {
        var project = await FreightProject();
        string path = project.ProjectDirectory;
        var scenario = Retail;
        Task<JsonElement> Freight(string command, object args) => FreightService.DispatchAsync(command, JsonSerializer.SerializeToElement(args, FreightService.Options));
        var prepared = await Freight("freight_prepare", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, scenario });
        // 4 and 2 employees at 2 movements each give 12 activity trips.
        Assert.Equal(12, prepared.GetProperty("activityTrips").GetDouble());
        string job = (await Freight("freight_start", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, scenario })).GetProperty("jobId").GetString()!;
        JsonElement state;
        do { await Task.Delay(20); state = await Freight("freight_job", new { projectPath = path, jobId = job }); }
        while (state.GetProperty("state").GetString() == "running");
        Assert.True(state.GetProperty("completed").GetBoolean(), state.GetRawText());
        string run = state.GetProperty("runId").GetString()!;
        var result = await Freight("freight_result", new { projectPath = path, runId = run, limit = 2 });
        Assert.False(result.GetProperty("stale").GetBoolean());
        // Each channel costs what its own legs cost: the service legs between the shops differ from the portal's.
        var costs = result.GetProperty("coordinator").GetProperty("iterations").EnumerateArray().Last().GetProperty("costs").EnumerateArray().Select(c => c.GetDouble()).ToArray();
        // The last coordinator iteration must hold at least two different channel costs.
        Assert.True(costs.Distinct().Count() > 1, string.Join(", ", costs));
        Assert.Single((await Freight("freight_catalog", new { projectPath = path })).GetProperty("runs").EnumerateArray());
        // A run waiting for the computation is cancelled before it computes and publishes nothing.
        await FreightService.ComputationGate.WaitAsync();
        // The gate is taken just before this block, so the new run stays queued and is cancelled
        // before it computes; finally releases the gate, so later freight runs are not blocked if
        // an assertion here fails.
        try
        {
            string queued = (await Freight("freight_start", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, scenario })).GetProperty("jobId").GetString()!;
            await Freight("freight_cancel", new { projectPath = path, jobId = queued });
            do { await Task.Delay(20); state = await Freight("freight_job", new { projectPath = path, jobId = queued }); }
            while (state.GetProperty("state").GetString() == "running");
            Assert.Equal("cancelled", state.GetProperty("state").GetString());
        }
        finally { FreightService.ComputationGate.Release(); }
        // Still one run: the cancelled job published nothing.
        Assert.Single((await Freight("freight_catalog", new { projectPath = path })).GetProperty("runs").EnumerateArray());
        // The published first legs are one a tour; the matrix page reads them back.
        Assert.Equal(result.GetProperty("summary").GetProperty("vehiclesOneWay").GetDouble(), (await Freight("freight_matrix", new { projectPath = path, runId = run, layerId = "first" })).GetProperty("total").GetDouble(), 6);
    }

    /// <summary>A saved road assignment run of the source project: every link carries the flow, 36 s each.</summary>
    private static void SeedAssignmentRun(string databasePath, string projectId, long revision, string runId, string periodEnd, int periodHours, int flow)
    {
        // Opens the project's own database for writing.
        using var db = BrasaRixProjectStore.OpenConnection(databasePath, SqliteOpenMode.ReadWrite);
        db.Open();
        using var seed = db.CreateCommand();
        // Creates the assignment run and arc tables, inserts one run from 07:00 to the given end,
        // and copies every row of links into an arc with the given flow and 36 s. As the tables
        // are created here, each project database is seeded once.
        seed.CommandText = "CREATE TABLE ms_assignment_runs(run_id TEXT PRIMARY KEY,project_id TEXT,source_revision INTEGER,matrix_run_id TEXT,created_utc TEXT,period_start TEXT,period_end TEXT,layer_ids_json TEXT,daily_peak_share REAL,persons_per_car REAL,period_hours REAL,daily_person_trips REAL,peak_vehicle_rate REAL,intrazonal_vehicle_rate REAL,served_vehicle_rate REAL,unserved_vehicle_rate REAL,relative_gap REAL,iterations INTEGER,elapsed_seconds REAL,graph_nodes INTEGER,graph_arcs INTEGER,road_arcs INTEGER); CREATE TABLE ms_assignment_arcs(run_id TEXT,link_ordinal INTEGER,flow_vehicles_per_hour REAL,travel_time_seconds REAL,PRIMARY KEY(run_id,link_ordinal)) WITHOUT ROWID; INSERT INTO ms_assignment_runs VALUES($run,$project,$revision,'m','2028-01-01T00:00:00Z','07:00',$end,'[\"car\"]',.1,1.2,$hours,1000,100,0,100,0,.001,5,1,2,1,1); INSERT INTO ms_assignment_arcs SELECT $run,ordinal,$flow,36 FROM links";
        seed.Parameters.AddWithValue("$project", projectId); seed.Parameters.AddWithValue("$revision", revision);
        seed.Parameters.AddWithValue("$run", runId); seed.Parameters.AddWithValue("$end", periodEnd);
        seed.Parameters.AddWithValue("$hours", periodHours); seed.Parameters.AddWithValue("$flow", flow);
        seed.ExecuteNonQuery();
    }
}

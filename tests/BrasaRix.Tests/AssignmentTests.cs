/*
 * Drives the static assignment stack end to end: method settings and the operational gate, the
 * method catalogue, peak runs through the worker, OD pages, CSV export, matrix-built automatic
 * runs, saved static studies run as sessions, within-day demand, coupled static-dynamic rounds,
 * report evidence, signal supply plans and native base-model sessions. Most tests build a fresh
 * two-route project in a temporary folder through InTwoRouteProject, run the default luce peak
 * assignment through PeakRunAsync, and read the result back through the dispatch entry points.
 * Guarded commands repeat the project id and revision from the latest snapshot, and studies,
 * supply plans and reports also compare a fingerprint, hash or revision, so a caller holding an
 * older view is refused. Tests in the assignment-worker collection run one at a time under xUnit.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.AssignmentContract_GPT;
using BrasaRix.Desktop;
using BrasaRix.SignalSupply_GPT;
using SignalAssignment_GPT;
using Xunit;

namespace BrasaRix.Tests;

[Collection("assignment-worker")]
public sealed class AssignmentTests
{
    /// <summary>
    /// Every command here takes its arguments as a JsonElement; anonymous objects serialize with
    /// their member names as written, so the camelCase and snake_case names below reach the
    /// commands unchanged.
    /// </summary>
    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public void StaticPeriodsComeFromClockTimesOrTheLegacyMorningHours()
    {
        // Explicit clock times: 07:00 to 09:30 spans 2.5 hours, which agrees with periodHours, so
        // all three values are read back as given.
        var period = StaticAssignmentPeriod.Read(Json(new { periodHours = 2.5, periodStart = "07:00", periodEnd = "09:30" }));
        Assert.Equal(("07:00", "09:30", 2.5), (period.Start, period.End, period.Hours));
        // With only periodHours the end is derived from the hours alone: three hours gives 10:00.
        Assert.Equal("10:00", StaticAssignmentPeriod.Read(Json(new { periodHours = 3 })).End);
        // Two hours contradict the 2.5 hours between 07:00 and 09:30, so the period is refused as
        // bad data rather than one value winning.
        Assert.Throws<InvalidDataException>(() => StaticAssignmentPeriod.Read(Json(new { periodHours = 2, periodStart = "07:00", periodEnd = "09:30" })));
        // A start without an end is refused, not completed from the hours.
        Assert.Throws<InvalidDataException>(() => StaticAssignmentPeriod.Read(Json(new { periodHours = 2, periodStart = "07:00" })));
        // The hours-only form bounds the hours it accepts: 3 passes above, 4 is refused as an
        // argument error.
        Assert.Throws<ArgumentException>(() => StaticAssignmentPeriod.Read(Json(new { periodHours = 4 })));
    }

    [Fact]
    public void OperationalGateRefusesRetiredMethodsAndAcceptsThePrimaryOnes()
    {
        // Each retired method fails with the same shared operational message, so callers can match
        // on that one text.
        foreach (var retired in new[] { "msa", "vc_pbcd", "tapas_bisection", "itapas" })
            Assert.Equal(AssignmentMethods_GPT.OperationalMessage_GPT,
                Assert.Throws<ArgumentException>(() => AssignmentMethods_GPT.RequireOperational_GPT(Json(new { algorithm = retired }))).Message);
        // No exception means the gate accepts luce with no further options.
        AssignmentMethods_GPT.RequireOperational_GPT(Json(new { algorithm = "luce" }));
        // rg passes with an explicit path representation and nothing else.
        AssignmentMethods_GPT.RequireOperational_GPT(Json(new { algorithm = "rg", pathRepresentation = "explicit" }));
        // Adding maximumPaths to the otherwise accepted rg settings is refused.
        Assert.Throws<ArgumentException>(() => AssignmentMethods_GPT.RequireOperational_GPT(Json(new { algorithm = "rg", pathRepresentation = "explicit", maximumPaths = 3 })));
        // luce accepts no algorithmOptions; a batchSize is refused rather than ignored.
        Assert.Throws<ArgumentException>(() => AssignmentMethods_GPT.RequireOperational_GPT(Json(new { algorithm = "luce", algorithmOptions = new { batchSize = 4 } })));
    }

    [Fact]
    public void SettingsReadDefaultsBoundsAndTheElasticDemandLaw()
    {
        // Defaults filled in for a bare luce request: sparse profile, 8 workers, 10000 iterations
        // and a gap tolerance of 1e-8.
        var luce = AssignmentMethods_GPT.Read_GPT(Json(new { algorithm = "luce" }));
        Assert.Equal(("sparse", 8, 10000, 1e-8), (luce.Profile, luce.Workers, luce.MaximumIterations, luce.GapTolerance));
        // Zero workers falls outside the accepted bounds.
        Assert.Throws<ArgumentException>(() => AssignmentMethods_GPT.Read_GPT(Json(new { algorithm = "luce", workers = 0 })));
        // Method ids are matched case-sensitively, so LUCE is not luce.
        Assert.Throws<ArgumentException>(() => AssignmentMethods_GPT.Read_GPT(Json(new { algorithm = "LUCE" })));
        // A linear elastic demand law given by its cost at full demand and its cost at zero
        // demand.
        var law = new { fullDemandCost = 600.0, zeroDemandCost = 1800.0, function = "linear" };
        // rigid_capacity takes the demand law and keeps its zero-demand cost of 1800.
        Assert.Equal(1800, AssignmentMethods_GPT.Read_GPT(Json(new { algorithm = "rigid_capacity", demandLaw = law })).DemandLaw.ZeroDemandCost);
        // The same law is refused for luce.
        Assert.Throws<ArgumentException>(() => AssignmentMethods_GPT.Read_GPT(Json(new { algorithm = "luce", demandLaw = law })));
        // The cast keeps the member typed so it serializes as JSON null; an explicit null law
        // reads as no law.
        Assert.Null(AssignmentMethods_GPT.Read_GPT(Json(new { algorithm = "luce", demandLaw = (object?)null })).DemandLaw);
    }

    [Fact]
    public async Task MethodCatalogueListsEveryOperationalMethodWithTheRecommendedDefaults()
    {
        // Handles tells whether the command name belongs to this dispatcher before any call is
        // made.
        Assert.True(AssignmentNativeCommands.Handles("assignment_methods"));
        // The catalogue needs no arguments; an empty object is enough.
        var catalog = (await AssignmentNativeCommands.DispatchAsync("assignment_methods", Json(new { }))).GetProperty("catalog");
        var ids = catalog.GetProperty("methods").EnumerateArray().Select(method => method.GetProperty("id").GetString()!).ToArray();
        // Fourteen operational methods are listed, and the retired ids asserted below are left
        // out.
        Assert.Equal(14, ids.Length);
        Assert.Contains("luce", ids);
        Assert.DoesNotContain("msa", ids);
        Assert.DoesNotContain("vc_pbcd", ids);
        // The catalogue's defaults name luce as the recommended algorithm.
        Assert.Equal("luce", catalog.GetProperty("defaults").GetProperty("algorithm").GetString());
        // The stochastic part under the names the assignment dialog and the stochastic checks read.
        Assert.Equal(("managed_path", "managed_link", 7), (catalog.GetProperty("managedAssignment").GetProperty("path").GetString(),
            catalog.GetProperty("managedAssignment").GetProperty("link").GetString(), catalog.GetProperty("managedAssignment").GetProperty("solvers").GetArrayLength()));
        // Single both picks the torch-ad logit variant by id and fails if the id appears more or
        // less than once.
        var torchAd = catalog.GetProperty("logitSelector").EnumerateArray().Single(v => v.GetProperty("id").GetString() == "logit-torch-ad");
        // The alternatives are compared in order, not as a set.
        Assert.Equal(["torch_logit_cg", "torch_logit_lsmr"], torchAd.GetProperty("alternatives").EnumerateArray().Select(a => a.GetString()));
        // The distance-dispersion solvers are likewise compared in their listed order.
        Assert.Equal(["adaptive_contraction", "nonlinear"], catalog.GetProperty("distanceDispersion").GetProperty("solvers").EnumerateArray().Select(a => a.GetString()));
        // An unknown command name is refused with an argument error rather than an empty reply.
        await Assert.ThrowsAsync<ArgumentException>(() => AssignmentNativeCommands.DispatchAsync("assignment_unknown", Json(new { })));
    }

    /// <summary>
    /// Shorthand for the assignment dispatcher with an anonymous argument object.
    /// </summary>
    static Task<JsonElement> Dispatch(string command, object args) => AssignmentNativeCommands.DispatchAsync(command, Json(args));

    /// <summary>Two routes from a to d (a-b-d 200 m, a-c-d 400 m) and 2000 hourly cars between the zones at a and d.</summary>
    /// <summary>Runs a test on the two-route project in a temporary folder.</summary>
    static async Task InTwoRouteProject(Func<string, BrasaRixProjectSnapshot, Task> body)
    {
        // A GUID in "N" format (32 hex digits) gives each run its own folder under the temp path.
        string path = Path.Combine(Path.GetTempPath(), "brasarix-assignment-" + Guid.NewGuid().ToString("N"));
        // The project is created before the body runs, so the body gets the path and the creation
        // snapshot; the folder is removed even when the body throws, and only an IOException
        // during that removal is swallowed.
        try { await body(path, await TwoRouteProjectAsync(path)); }
        finally { try { Directory.Delete(path, true); } catch (IOException) { } }
    }

    /// <summary>The default peak run (luce) of the project's road users.</summary>
    static async Task<JsonElement> PeakRunAsync(string path, BrasaRixProjectSnapshot project)
        => (await Dispatch("run_peak_assignment", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, algorithm = "luce", componentIds = new[] { "road-user" } })).GetProperty("result");

    /// <summary>
    /// Links store leng in metres and sped 36; read as km/h that is 10 m/s, so a 100 m link takes
    /// 10 s at free flow, the 20 s the OD test expects for a-b-d.
    /// </summary>
    static async Task<BrasaRixProjectSnapshot> TwoRouteProjectAsync(string path)
    {
        // a, b and d share a latitude while c lies north of them, so a-c-d is the detour.
        var coordinates = new Dictionary<string, double[]> { ["a"] = [13, 45], ["b"] = [13.01, 45], ["c"] = [13.01, 45.005], ["d"] = [13.02, 45] };
        // Every link has the same speed and a capacity of 1000, so only the lengths (100 m against
        // 200 m) set the routes apart.
        object Link(string id, string tail, string head, double length) => new { type = "Feature", properties = new { id, tail, head, name = id, leng = length, sped = 36, capa = 1000 }, geometry = new { type = "LineString", coordinates = new[] { coordinates[tail], coordinates[head] } } };
        // A zone is tied to the node it sits on, so origin loads at a and destination at d.
        object Zone(string id, string node) => new { type = "Feature", properties = new { id, node }, geometry = new { type = "Point", coordinates = coordinates[node] } };
        // The model carries nodes, links, zones, one hourly matrix, one time profile and one road
        // user that joins the matrix to the profile.
        var model = Json(new
        {
            nodes = coordinates.Select(p => new { type = "Feature", properties = new { id = p.Key, longitude = p.Value[0], latitude = p.Value[1] }, geometry = new { type = "Point", coordinates = p.Value } }).ToArray(),
            links = new[] { Link("ab", "a", "b", 100), Link("bd", "b", "d", 100), Link("ac", "a", "c", 200), Link("cd", "c", "d", 200) },
            zones = new[] { Zone("origin", "a"), Zone("destination", "d") },
            odmxs = new { hourly = new { name = "Hourly car demand", unit = "vehicles/hour", pairs = new[] { new { orig = "origin", dest = "destination", flow = 2000 } } } },
            tpros = new { morning = new { name = "Morning", end_time = new[] { "07:00:00", "09:00:00" }, end_value = new[] { 0, 1 } } },
            users = new Dictionary<string, object> { ["road-user"] = new { name = "Road user", odmx = "hourly", tpro = "morning", tsys = "CAR", dmul = 1, pceu = 1 } }
        });
        // The snapshot returned here carries the ProjectId and Revision that later commands must
        // quote.
        return await BrasaRixProjectStore.CreateAsync(path, "assignment-test", "Assignment test", model);
    }

    [Fact]
    public Task PeakAssignmentRunsThroughTheWorkerAndJoinsTheCatalog() => InTwoRouteProject(async (path, project) =>
    {
        // The catalogue is read inside a project as well, with the same default.
        var methods = await Dispatch("assignment_methods", new { });
        Assert.Equal("luce", methods.GetProperty("catalog").GetProperty("defaults").GetProperty("algorithm").GetString());
        // PeakRunAsync runs luce for the road-user component against the creation revision.
        var run = await PeakRunAsync(path, project);
        // Passing the run's JSON as the failure message shows the whole payload when the check
        // fails.
        Assert.True(run.GetProperty("method").GetProperty("converged").GetBoolean(), run.ToString());
        Assert.True(run.GetProperty("served").GetDouble() > 0, run.ToString());
        // The last argument is the precision: all 2000 vehicles are served to six decimal places.
        Assert.Equal(2000, run.GetProperty("served").GetDouble(), 6);
        // The arcs are indexed by position, in the ab, bd, ac, cd order the model lists them, as
        // the sums below assume.
        var arcs = (await Dispatch("assignment_results", new { projectPath = path, assignmentRunId = run.GetProperty("assignmentRunId").GetString() }))
            .GetProperty("arcs").EnumerateArray().Select(a => a.GetProperty("flowVehiclesPerHour").GetDouble()).ToArray();
        // Both routes carry flow at equal cost, and each route carries the same flow on both links.
        Assert.Equal(2000, arcs[0] + arcs[2], 6);
        // ab and bd carry the same flow, as do the two links of the other route.
        Assert.Equal(arcs[0], arcs[1], 6);
        // The longer route still draws flow, but less than the shorter one.
        Assert.True(arcs[2] > 0 && arcs[0] > arcs[2]);
        // Exactly one run is saved to the project's catalogue by the peak run.
        var saved = Assert.Single((await Dispatch("assignment_catalog", new { projectPath = path })).GetProperty("runs").EnumerateArray());
        // The saved run is luce, not stale, and ends at 09:00, the last end time of the morning
        // profile.
        Assert.Equal(("luce", false, "09:00"), (saved.GetProperty("method").GetProperty("algorithm").GetString(), saved.GetProperty("stale").GetBoolean(), saved.GetProperty("periodEnd").GetString()));
    });

    /// <summary>
    /// Returns the only row of an OD page; the two-zone project has a single pair.
    /// </summary>
    static JsonElement Od(JsonElement page) => Assert.Single(page.GetProperty("data").EnumerateArray());

    [Fact]
    public Task OdPagesAndCriticalLinksOfARunWithoutStoredRowsAreDerivedFromItsLinkTimes() => InTwoRouteProject(async (path, project) =>
    {
        var run = await PeakRunAsync(path, project);
        // The OD page needs the run id and the project's id and revision; this run stored no OD
        // rows, so the page is derived from its link times.
        var page = await ResultsStore.DispatchAsync(path, "assignment_od_page", Json(new { runId = run.GetProperty("assignmentRunId").GetString(), expectedProjectId = project.ProjectId, expectedRevision = project.Revision }));
        // complete marks that the page holds every row of the run.
        Assert.True(page.GetProperty("complete").GetBoolean(), page.ToString());
        var od = Od(page);
        Assert.Equal(("origin", "destination", "served"), (od.GetProperty("origin").GetString(), od.GetProperty("destination").GetString(), od.GetProperty("status").GetString()));
        // The whole demand of the pair is served.
        Assert.Equal((2000, 2000), (od.GetProperty("demand").GetDouble(), od.GetProperty("served").GetDouble()));
        // Free flow takes the short route (2 x 10 s); the loaded routes cost more, and the delay follows.
        Assert.Equal(20, od.GetProperty("free_flow_seconds").GetDouble(), 6);
        // The loaded minimum time is above the 20 s free-flow time because flow raises the link
        // costs.
        double loaded = od.GetProperty("minimum_seconds").GetDouble();
        Assert.True(loaded > 20, od.ToString());
        // Delay is demand times the extra seconds over free flow, turned into hours per hour: a
        // loaded 38 s would give 2000 × 18 / 3600 = 10.
        Assert.Equal(2000 * (loaded - 20) / 3600, od.GetProperty("delay_vehicle_hours_per_hour").GetDouble(), 6);
        // A page length of zero is refused as bad data.
        await Assert.ThrowsAsync<InvalidDataException>(() => ResultsStore.DispatchAsync(path, "assignment_od_page", Json(new { runId = run.GetProperty("assignmentRunId").GetString(), expectedProjectId = project.ProjectId, expectedRevision = project.Revision, length = 0 })));
        // Critical links read the same derived rows: the pair crosses one of the two first links, whichever route it traces.
        string runId = run.GetProperty("assignmentRunId").GetString()!;
        // Critical-link members are named by link ordinal, so each link id is mapped to its
        // ordinal from the run's arcs.
        var ordinals = (await Dispatch("assignment_results", new { projectPath = path, assignmentRunId = runId })).GetProperty("arcs").EnumerateArray()
            .ToDictionary(a => a.GetProperty("linkId").GetString()!, a => a.GetProperty("linkOrdinal").GetInt32());
        // ab and ac form a cut between a and d, so the pair's full 2000 vehicles cross one of them
        // whichever route it uses.
        var critical = await ResultsStore.DispatchAsync(path, "critical_link_analyze", Json(new { runId, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, members = new[] { ordinals["ab"], ordinals["ac"] } }));
        Assert.Equal(2000, critical.GetProperty("vehicles").GetDouble(), 6);
        // An empty member set is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => ResultsStore.DispatchAsync(path, "critical_link_analyze", Json(new { runId, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, members = Array.Empty<int>() })));
        // The OD trace lists the served pairs towards one destination zone: the one pair into "destination", none into "origin".
        Task<JsonElement> Trace(string destination) => ResultsStore.DispatchAsync(path, "assignment_od_trace", Json(new { runId, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, destination }));
        // Single also checks that the one pair is the only one listed.
        var traced = Assert.Single((await Trace("destination")).GetProperty("odPairs").EnumerateArray());
        Assert.Equal(("origin", 2000.0), (traced.GetProperty("origin").GetString(), traced.GetProperty("vehicles").GetDouble()));
        // No pair ends at origin, so its trace is empty rather than an error.
        Assert.Empty((await Trace("origin")).GetProperty("odPairs").EnumerateArray());
    });

    [Fact]
    public Task OdCsvExportWritesTheRunsPagesWithFactorsAndRefusesUnknownColumns() => InTwoRouteProject(async (path, project) =>
    {
        var run = await PeakRunAsync(path, project);
        // Two columns: origin with a label holding quotes and factor 1, then the given column
        // scaled by .001.
        object Export(string column) => new { runId = run.GetProperty("assignmentRunId").GetString(), expectedProjectId = project.ProjectId, expectedRevision = project.Revision,
            fields = new[] { new { name = "origin", label = "From \"zone\"", factor = 1.0 }, new { name = column, label = "Served (thousands)", factor = .001 } } };
        // The CSV goes inside the project folder, so it is removed with it.
        string csv = Path.Combine(path, "od.csv");
        var result = await AssignmentOdCsv.ExportAsync(path, csv, Json(Export("served")));
        // One row is exported for the single OD pair.
        Assert.Equal((true, 1L), (result.GetProperty("exported").GetBoolean(), result.GetProperty("rows").GetInt64()));
        // Fields are separated by semicolons, labels are quoted with inner quotes doubled, and
        // values are multiplied by their factor: 2000 served × .001 is written as 2.
        Assert.Equal(["\"From \"\"zone\"\"\";\"Served (thousands)\"", "\"origin\";2"], File.ReadAllLines(csv));
        // An unknown column refuses the whole export and leaves the written file as it was.
        await Assert.ThrowsAsync<InvalidDataException>(() => AssignmentOdCsv.ExportAsync(path, csv, Json(Export("link_count"))));
        // The row written by the earlier export is still there after the refused one.
        Assert.Equal("\"origin\";2", File.ReadAllLines(csv)[1]);
    });

    /// <summary>
    /// Publishes 20000 daily car persons from origin to destination as the car layer of a matrix run, binds it to the
    /// model of a road-only construction (so the automatic suite holds the LUCE stage alone) and runs the automatic job.
    /// </summary>
    static async Task<(BrasaRixProjectSnapshot Saved, string Matrix)> AutomaticRunOnCarMatrixAsync(string path, BrasaRixProjectSnapshot project, Func<BrasaRixProjectSnapshot, Task>? beforeRun = null)
    {
        // Opens a matrix run for the project's zones at the current revision, with one car layer
        // whose declared total is 20000; the returned id names the run in the calls below.
        string matrix = await MatrixStore.BeginAsync(path, project.Revision, project.Model.GetProperty("zones"), Json(new[] { new { vehicleClassId = "car", trafficInUnits = "daily_person_trips", totalVehicles = 20000 } }));
        // Origin and destination are positions 0 and 1 in the model's zones; besides the 20000
        // cell, a row with destination -1 and value "complete" is given for each of the two
        // origins.
        await MatrixStore.AppendAsync(path, matrix, Json(new object[] { new { layerId = "car", origin = 0, destination = 1, value = 20000 },
            new { layerId = "car", origin = 0, destination = -1, value = "complete" }, new { layerId = "car", origin = 1, destination = -1, value = "complete" } }));
        // A report total that contradicts the layer's refuses the publication.
        await Assert.ThrowsAsync<InvalidDataException>(() => MatrixStore.CompleteAsync(path, matrix, Json(new { peakSpecific = new { car = 2000 } })));
        // With the report total equal to the layer's 20000, the publication goes through.
        await MatrixStore.CompleteAsync(path, matrix, Json(new { peakSpecific = new { car = 20000 } }));
        // The snapshot's model is re-parsed into a mutable node so it can be edited.
        var model = JsonNode.Parse(project.Model.GetRawText())!;
        // Adds a car matrix that points at the published layer of the matrix run instead of
        // listing its own pairs.
        model["odmxs"]!["car"] = new JsonObject { ["name"] = "Daily car persons", ["mode"] = "car", ["nativeMatrix"] = new JsonObject { ["runId"] = matrix, ["layerId"] = "car" } };
        // The road_only policy is what keeps the automatic suite to the LUCE stage alone.
        model["infos"] = new JsonObject { ["automatic_import_policy"] = new JsonObject { ["road_only"] = true } };
        // Saving needs the creation revision and returns a new snapshot; later calls quote the
        // saved revision, not the old one.
        var saved = await BrasaRixProjectStore.SaveModelAsync(path, Json(model), project.Revision);
        // The hook sees the saved snapshot and runs before the automatic job, so a test can
        // disturb the project between save and run.
        if (beforeRun is not null) await beforeRun(saved);
        // The automatic job runs against the saved project id and revision.
        await AutomaticAssignmentIntegrationTests_GPT.Run_GPT(path, saved.ProjectId, saved.Revision);
        return (saved, matrix);
    }

    [Fact]
    public Task AutomaticJobAndMatrixStudiesRunOnThePublishedCarMatrix() => InTwoRouteProject(async (path, project) =>
    {
        // The automatic run is the only run in the catalogue, so its id can be taken with Single.
        var (saved, matrix) = await AutomaticRunOnCarMatrixAsync(path, project);
        // The OD page of the matrix-built run reads the published layer back: 20000 x 0.2 / 1 over three hours.
        string runId = Assert.Single((await Dispatch("assignment_catalog", new { projectPath = path })).GetProperty("runs").EnumerateArray()).GetProperty("runId").GetString()!;
        var od = Od(await ResultsStore.DispatchAsync(path, "assignment_od_page", Json(new { runId, expectedProjectId = saved.ProjectId, expectedRevision = saved.Revision })));
        // 20000 × 0.2 = 4000 cars spread over three hours gives 4000 / 3 veh/h both demanded and
        // served.
        Assert.Equal((4000 / 3.0, 4000 / 3.0), (od.GetProperty("demand").GetDouble(), od.GetProperty("served").GetDouble()));
        // A saved study on the same matrix layer runs as a session: 20000 x 0.1 / 1 over two hours, read back on its OD page.
        var study = await ResultsStore.DispatchAsync(path, "static_study_save", Json(new { expectedProjectId = saved.ProjectId, expectedRevision = saved.Revision, name = "Matrix peak",
            settings = new { algorithm = "luce", periodHours = 2, matrixRunId = matrix, layerIds = new[] { "car" }, dailyPeakShare = .1, personsPerCar = 1 } }));
        // Running a saved study requires its current fingerprint, read from the study catalogue.
        string fingerprint = Assert.Single((await ResultsStore.DispatchAsync(path, "static_study_catalog", Json(new { expectedProjectId = saved.ProjectId, expectedRevision = saved.Revision })))
            .GetProperty("studies").EnumerateArray()).GetProperty("fingerprint").GetString()!;
        // The agent service, built here with null, routes simulation_configure to the static study
        // run.
        var reply = await new BrasaRixNativeAgentService(null).TryDispatchAsync("simulation_configure", Json(new { projectPath = path, expectedProjectId = saved.ProjectId, expectedRevision = saved.Revision,
            mode = "static", action = "run", parameters = new { studyId = study.GetProperty("id").GetString(), expectedStudyFingerprint = fingerprint } }));
        // The session's run id comes back in the reply; it is not read from the project catalogue.
        string sessionRun = reply.Result.GetProperty("run").GetProperty("assignmentRunId").GetString()!;
        od = Od(await ResultsStore.DispatchAsync(path, "assignment_od_page", Json(new { runId = sessionRun, expectedProjectId = saved.ProjectId, expectedRevision = saved.Revision })));
        // The two-hour study gives 2000 / 2 = 1000 veh/h, where the three-hour automatic run gave
        // 4000 / 3.
        Assert.Equal((1000, 1000), (od.GetProperty("demand").GetDouble(), od.GetProperty("served").GetDouble()));
    });

    [Fact]
    public Task AutomaticStartRefusedOnAnUnreadableSignalSupplyLeavesTheProjectFree() => InTwoRouteProject(async (path, project) =>
    {
        // A start that cannot read the signal supply is refused; once the supply is mended the next start runs the suite.
        string supply = Path.Combine(path, SignalSupplyStore_GPT.FileName_GPT);
        await AutomaticRunOnCarMatrixAsync(path, project, async saved =>
        {
            // "null" is valid JSON but not a supply plan, so the file can be opened but not read
            // as one.
            File.WriteAllText(supply, "null");
            // The start is refused as bad data before anything runs.
            await Assert.ThrowsAsync<InvalidDataException>(() => Dispatch("automatic_assignment_start", new { projectPath = path, expectedProjectId = saved.ProjectId, expectedRevision = saved.Revision }));
            // Deleting the broken file before the hook returns lets the automatic job that follows
            // run the suite, which shows the refused start left the project free.
            File.Delete(supply);
        });
    });

    [Fact]
    public Task AutomaticCarAssignmentIsAdoptedAsTheSelectedStaticStudyOnce() => InTwoRouteProject(async (path, project) =>
    {
        var (saved, _) = await AutomaticRunOnCarMatrixAsync(path, project);
        // Adoption turns the latest saved automatic assignment into a static study and returns its
        // study id, run ids and state.
        var adopted = await AutomaticSimulationStudy.AdoptLatestAsync(path);
        string runId = Assert.Single((await Dispatch("assignment_catalog", new { projectPath = path })).GetProperty("runs").EnumerateArray()).GetProperty("runId").GetString()!;
        // The adopted assignment is the one run in the catalogue.
        Assert.Equal(runId, adopted["assignmentRunId"]!.GetValue<string>());
        var study = Assert.Single((await ResultsStore.DispatchAsync(path, "static_study_catalog", Json(new { expectedProjectId = saved.ProjectId, expectedRevision = saved.Revision }))).GetProperty("studies").EnumerateArray());
        // The one study carries the adopted id, luce and the three hours of the automatic run.
        Assert.Equal((adopted["studyId"]!.GetValue<string>(), "luce", 3.0), (study.GetProperty("id").GetString(), study.GetProperty("settings").GetProperty("algorithm").GetString(), study.GetProperty("settings").GetProperty("periodHours").GetDouble()));
        // Adopting the same saved assignment again reuses the study's run instead of making another.
        var again = await AutomaticSimulationStudy.AdoptLatestAsync(path);
        // A second adoption reports unchanged and hands back the same run id, so no second run is
        // made.
        Assert.Equal((true, adopted["runId"]!.GetValue<string>()), (again["unchanged"]!.GetValue<bool>(), again["runId"]!.GetValue<string>()));
    });

    [Fact]
    public async Task RetiredMethodsAreRefusedBeforeAnyRerunTouchesTheStudy()
    {
        // No project is created here; the test writes a study file straight into its own temp
        // folder.
        string path = Path.Combine(Path.GetTempPath(), "brasarix-assignment-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The operational checks' own rerun case (their language loop needs WPF): a retired method is refused
            // before the study is locked, so the study folder keeps exactly its files.
            string id = Guid.NewGuid().ToString("N"), folder = Path.Combine(path, "studies", "simulations", id);
            // The study lives under studies/simulations/<id>, the layout the study runner reads.
            Directory.CreateDirectory(folder);
            // A static study whose settings name the retired msa method.
            File.WriteAllText(Path.Combine(folder, "study.json"), new JsonObject { ["schema"] = "brasarix.named-simulation/1", ["id"] = id, ["kind"] = "static",
                ["settings"] = new JsonObject { ["algorithm"] = "msa", ["pathRepresentation"] = "implicit" } }.ToJsonString());
            // Set by the first callback, so it records whether the runner got as far as running
            // anything.
            bool entered = false;
            // RunAsync gets the study id and two callbacks; only the first sets the flag.
            var refused = await Assert.ThrowsAsync<ArgumentException>(() => SimulationStudies.RunAsync(path, new JsonObject { ["studyId"] = id },
                _ => { entered = true; return Task.FromResult(new JsonObject()); }, static (_, _) => Task.FromResult(new JsonObject())));
            // The refusal carries the generic parameters message, and the first callback was never
            // entered.
            Assert.Equal(("Check the simulation parameters.", false), (refused.Message, entered));
            // The folder holds only study.json afterwards, so the refusal wrote no lock or output
            // files.
            Assert.Equal(["study.json"], Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        }
        finally { try { Directory.Delete(path, true); } catch (IOException) { } }
    }

    [Fact]
    public Task SavedStaticStudyRunsAsASessionResultThroughTheAgent() => InTwoRouteProject(async (path, project) =>
    {
        // Saves a named two-hour luce study for the road-user component; the reply carries the new
        // study's id.
        var study = await ResultsStore.DispatchAsync(path, "static_study_save", Json(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, name = "Morning peak",
            settings = new { algorithm = "luce", periodHours = 2, componentIds = new[] { "road-user" } } }));
        string studyId = study.GetProperty("id").GetString()!;
        var catalog = await ResultsStore.DispatchAsync(path, "static_study_catalog", Json(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision }));
        // The fingerprint of the one saved study, needed to run it.
        string fingerprint = Assert.Single(catalog.GetProperty("studies").EnumerateArray()).GetProperty("fingerprint").GetString()!;
        var agent = new BrasaRixNativeAgentService(null);
        var reply = await agent.TryDispatchAsync("simulation_configure", Json(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision,
            mode = "static", action = "run", parameters = new { studyId, expectedStudyFingerprint = fingerprint } }));
        // Handled shows the agent took the command; the reply text is the failure message
        // otherwise.
        Assert.True(reply.Handled, reply.Result.ToString());
        var run = reply.Result.GetProperty("run");
        // sessionOnly marks a run kept with the study and not written into the project's runs.
        Assert.True(run.GetProperty("sessionOnly").GetBoolean(), reply.Result.ToString());
        string runId = run.GetProperty("assignmentRunId").GetString()!;
        // The full 2000 vehicles are served in the session run.
        Assert.Equal(2000, reply.Result.GetProperty("response").GetProperty("result").GetProperty("served").GetDouble(), 6);
        // The session run is listed with its study but never written to the project.
        Assert.Empty((await Dispatch("assignment_catalog", new { projectPath = path })).GetProperty("runs").EnumerateArray());
        // The study catalogue is read again because the run is listed under the study.
        catalog = await ResultsStore.DispatchAsync(path, "static_study_catalog", Json(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision }));
        // The study has exactly one run, the session run just made.
        Assert.Equal(runId, Assert.Single(Assert.Single(catalog.GetProperty("studies").EnumerateArray()).GetProperty("runs").EnumerateArray()).GetProperty("assignmentRunId").GetString());
        // The session run's OD page is read by its run id like a saved run's.
        var od = Od(await ResultsStore.DispatchAsync(path, "assignment_od_page", Json(new { runId, expectedProjectId = project.ProjectId, expectedRevision = project.Revision })));
        Assert.Equal((2000, 2000), (od.GetProperty("demand").GetDouble(), od.GetProperty("served").GetDouble()));
        // The session's map pages read its link flows: every road, the two routes' first links carrying all 2000 veh/h.
        var flows = (await ResultsStore.DispatchAsync(path, "map", Json(new { runId, afterOrdinal = -1, limit = 100 }))).GetProperty("features").EnumerateArray()
            .ToDictionary(f => f.GetProperty("properties").GetProperty("id").GetString()!, f => f.GetProperty("properties").GetProperty("flow").GetDouble());
        // ab and ac together carry all 2000 veh/h leaving a.
        Assert.Equal(2000, flows["ab"] + flows["ac"], 6);
        // A stale fingerprint is refused before anything runs.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SimulationNativeTools.DispatchAsync("simulation_configure", Json(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision,
            mode = "static", action = "run", parameters = new { studyId, expectedStudyFingerprint = "changed" } })));
    });

    [Fact]
    public Task StaticStudiesAreEditedSelectedAndArchivedOnlyFromTheirCurrentFingerprint() => InTwoRouteProject(async (path, project) =>
    {
        // Adds the project id and revision to the given arguments, writing into that JsonObject,
        // and sends the command to the results store.
        Task<JsonElement> Studies(string command, JsonObject args)
        {
            args["expectedProjectId"] = project.ProjectId; args["expectedRevision"] = project.Revision;
            return ResultsStore.DispatchAsync(path, command, Json(args));
        }
        // Study settings that differ only in period hours, so edits change the fingerprint.
        JsonObject Settings(double hours) => new() { ["algorithm"] = "luce", ["periodHours"] = hours, ["componentIds"] = new JsonArray("road-user") };
        // A save without a studyId creates a new study and returns its id.
        string id = (await Studies("static_study_save", new JsonObject { ["name"] = "Morning peak", ["settings"] = Settings(2) })).GetProperty("id").GetString()!;
        // Reads the catalogue and fails unless it holds exactly one study.
        async Task<JsonElement> Study() => Assert.Single((await Studies("static_study_catalog", new JsonObject())).GetProperty("studies").EnumerateArray());
        string first = (await Study()).GetProperty("fingerprint").GetString()!;
        // An edit from the current view rewrites the study; one from the older view is refused.
        await Studies("static_study_save", new JsonObject { ["studyId"] = id, ["expectedStudyFingerprint"] = first, ["name"] = "Long peak", ["settings"] = Settings(3) });
        // The edited name and three-hour period are what the catalogue now shows.
        var edited = await Study();
        Assert.Equal(("Long peak", 3.0), (edited.GetProperty("name").GetString(), edited.GetProperty("settings").GetProperty("periodHours").GetDouble()));
        // The fingerprint after the edit; only this one is accepted below.
        string current = edited.GetProperty("fingerprint").GetString()!;
        // The pre-edit fingerprint is refused for a further edit.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Studies("static_study_save", new JsonObject { ["studyId"] = id, ["expectedStudyFingerprint"] = first, ["name"] = "Stale", ["settings"] = Settings(2) }));
        // Selecting the study needs only its id.
        await Studies("static_study_select", new JsonObject { ["studyId"] = id });
        // The catalogue reports the selected study by id.
        Assert.Equal(id, (await Studies("static_study_catalog", new JsonObject())).GetProperty("selectedStudyId").GetString());
        // Nothing builds on the study, so it is archived: the catalogue no longer lists it.
        Assert.Empty((await Studies("static_study_delete_check", new JsonObject { ["studyId"] = id, ["expectedStudyFingerprint"] = current })).GetProperty("dependentSimulations").EnumerateArray());
        // Deleting with the old fingerprint is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Studies("static_study_delete", new JsonObject { ["studyId"] = id, ["expectedStudyFingerprint"] = first }));
        // Deleting with the current fingerprint reports deleted.
        Assert.True((await Studies("static_study_delete", new JsonObject { ["studyId"] = id, ["expectedStudyFingerprint"] = current })).GetProperty("deleted").GetBoolean());
        // The archived study is no longer listed.
        Assert.Empty((await Studies("static_study_catalog", new JsonObject())).GetProperty("studies").EnumerateArray());
    });

    /// <summary>The within-day source of a saved run as its reader gives it: the run's roads (with their saved flows and times) and nodes.</summary>
    static async Task<(WithinDayStaticSource.Source Source, Dictionary<string, int> Links)> SavedSourceAsync(string path, string runId)
    {
        // The saved run's arcs give each road's ordinal, flow and travel time.
        var arcs = (await Dispatch("assignment_results", new { projectPath = path, assignmentRunId = runId })).GetProperty("arcs").EnumerateArray().ToArray();
        // Tail, head and length of each road, the same values TwoRouteProjectAsync wrote.
        var ends = new Dictionary<string, (string Tail, string Head, double Metres)> { ["ab"] = ("a", "b", 100), ["bd"] = ("b", "d", 100), ["ac"] = ("a", "c", 200), ["cd"] = ("c", "d", 200) };
        // Builds one source road from an arc: the project's geometry and capacity plus the run's
        // flow and travel time as its static values.
        JsonNode Link(JsonElement arc)
        {
            var (tail, head, metres) = ends[arc.GetProperty("linkId").GetString()!];
            return new JsonObject { ["id"] = arc.GetProperty("linkId").GetString(), ["sourceOrdinal"] = arc.GetProperty("linkOrdinal").GetInt32(), ["tail"] = tail, ["head"] = head,
                ["leng"] = metres, ["sped"] = 36, ["capa"] = 1000, ["staticVehiclesPerHour"] = arc.GetProperty("flowVehiclesPerHour").GetDouble(), ["staticTravelSeconds"] = arc.GetProperty("travelTimeSeconds").GetDouble() };
        }
        // The within-day input: the run's ordinals, its roads and four nodes placed along one
        // latitude at .005 steps.
        var input = new JsonObject
        {
            ["sourceOrdinals"] = new JsonArray(arcs.Select(a => (JsonNode)a.GetProperty("linkOrdinal").GetInt32()).ToArray()),
            ["network"] = new JsonObject { ["links"] = new JsonArray(arcs.Select(Link).ToArray()),
                ["nodes"] = new JsonArray(new[] { "a", "b", "c", "d" }.Select((id, i) => (JsonNode)new JsonObject { ["id"] = id, ["lon"] = 13 + i * .005, ["lat"] = 45 }).ToArray()) }
        };
        // One run entry describing the source run as a luce run on the model's users.
        var runs = new JsonArray(new JsonObject { ["runId"] = runId, ["matrixRunId"] = "model-users", ["method"] = new JsonObject { ["algorithm"] = "luce" } });
        // 7 * 3600 is 07:00 in seconds and 7200 is two hours; the second value returned maps road
        // ids to ordinals for choosing cuts.
        return (new WithinDayStaticSource.Source(runId, "source-" + runId, 7 * 3600, 7200, input, new JsonArray(), null!, runs),
            arcs.ToDictionary(a => a.GetProperty("linkId").GetString()!, a => a.GetProperty("linkOrdinal").GetInt32()));
    }

    [Fact]
    public Task WithinDayDemandIsPreparedFromASavedRunByTheWorker() => InTwoRouteProject(async (path, project) =>
    {
        var run = await PeakRunAsync(path, project);
        // The project identity read from disk is what the worker preparations take.
        var identity = await BrasaRixProjectStore.InspectAsync(path);
        var (source, links) = await SavedSourceAsync(path, run.GetProperty("assignmentRunId").GetString()!);
        // The whole network keeps the zones' demand at their nodes.
        var whole = await WithinDayImplicitDemand.PrepareAsync(identity, source, links.Values.ToArray());
        // One visit for the single pair.
        var visit = Assert.Single(whole["visits"]!.AsArray())!;
        // With the whole network the visit runs from node a to node d at the full 2000 veh/h.
        Assert.Equal(("a", "d", 2000.0), (visit["origin"]!.GetValue<string>(), visit["destination"]!.GetValue<string>(), visit["vehiclesPerHour"]!.GetValue<double>()));
        // A cut of the two roads from b and c: each route's share enters where it crosses the cut and both reach d.
        var cut = await WithinDayImplicitDemand.PrepareAsync(identity, source, [links["bd"], links["cd"]]);
        var visits = cut["visits"]!.AsArray().ToDictionary(v => v!["origin"]!.GetValue<string>(), v => v!["vehiclesPerHour"]!.GetValue<double>());
        // The shares entering at b and c add up to the 2000 veh/h of the pair.
        Assert.Equal(2000, visits["b"] + visits["c"], 6);
        // Every visit in the cut still ends at d.
        Assert.All(cut["visits"]!.AsArray(), v => Assert.Equal("d", v!["destination"]!.GetValue<string>()));
        // A damaged cache file is replaced by a fresh preparation.
        foreach (var file in Directory.GetFiles(Path.Combine(path, "reports", "within-day-demand"), "*.json")) File.WriteAllText(file, "{");
        // The repeat preparation gives the same JSON as before, so the damaged cache was prepared
        // afresh.
        Assert.Equal(cut.ToJsonString(), (await WithinDayImplicitDemand.PrepareAsync(identity, source, [links["bd"], links["cd"]])).ToJsonString());
    });

    [Fact]
    public Task CoupledStaticDynamicRoundsRunThroughTheWorker() => InTwoRouteProject(async (path, project) =>
    {
        var run = await PeakRunAsync(path, project);
        var identity = await BrasaRixProjectStore.InspectAsync(path);
        var (source, links) = await SavedSourceAsync(path, run.GetProperty("assignmentRunId").GetString()!);
        // Plans coupling over the bd and cd cut from 07:00 to 09:00, in seconds.
        var plan = CoupledStaticDynamic_GPT.Plan(source, [links["bd"], links["cd"]], 7 * 3600, 9 * 3600);
        // Caps the coupling at three rounds so the run stops on the limit.
        plan["couplingMaximumIterations"] = 3;
        // The plan records the revision the source was read at.
        plan["sourceRevision"] = identity.Revision;
        // The run writes its files into this folder, which must exist beforehand.
        string folder = Path.Combine(path, "coupled");
        Directory.CreateDirectory(folder);
        // No cancellation is requested.
        var result = await CoupledStaticDynamic_GPT.Run(identity, source, plan, folder, CancellationToken.None);
        // Three averaging rounds (steps 1, 1/2, 1/3) stop at the round limit; the averaged flows keep all 2000 veh/h
        // on the two roads into d, and the cut loads the two hours of demand.
        var summary = result["summary"]!.AsObject();
        // The status names the round limit as the reason the rounds stopped.
        Assert.Equal("CoupledMsaIterationLimit", summary["status"]!.GetValue<string>());
        // Round k averages with a step of 1/k: 1, then 1/2, then 1/3.
        Assert.Equal([1, .5, 1 / 3.0], summary["convergenceHistory"]!.AsArray().Select(h => h!["alpha"]!.GetValue<double>()));
        // The averaged flows are keyed by road ordinal.
        var flows = result["coupledStaticFlows"]!.AsArray().ToDictionary(f => f!["ordinal"]!.GetValue<int>(), f => f!["vehiclesPerHour"]!.GetValue<double>());
        // bd and cd together keep all 2000 veh/h into d.
        Assert.Equal(2000, flows[links["bd"]] + flows[links["cd"]], 6);
        // 2000 veh/h over the two hours from 07:00 to 09:00 gives 4000 vehicles entered.
        Assert.Equal(4000, summary["entered"]!.GetValue<double>(), 6);
    });

    [Fact]
    public Task AssignmentReportEvidenceGathersTheSavedRun() => InTwoRouteProject(async (path, project) =>
    {
        var run = await PeakRunAsync(path, project);
        string runId = run.GetProperty("assignmentRunId").GetString()!;
        // The report's evidence (the PDF itself needs the browser control): the saved run, its convergence and every mapped road.
        var report = await AssignmentReport.ReadAsync(path, Json(new { projectPath = path, runId, expectedProjectId = project.ProjectId, expectedRevision = project.Revision }));
        // The report schema and the run it cites.
        Assert.Equal(("brasarix.assignment-report.v1", runId), (report["schema"]!.GetValue<string>(), report["sources"]!["assignment"]!["runId"]!.GetValue<string>()));
        // The report's served rate matches the run's 2000 veh/h.
        Assert.Equal(2000, report["sources"]!["assignment"]!["servedVehicleRate"]!.GetValue<double>(), 6);
        // The run's convergence history is marked available.
        Assert.True(report["sources"]!["convergence"]!["available"]!.GetValue<bool>());
        // A revision one ahead of the project is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AssignmentReport.ReadAsync(path, Json(new { projectPath = path, runId, expectedProjectId = project.ProjectId, expectedRevision = project.Revision + 1 })));
    });

    [Fact]
    public Task PeakAssignmentRefusesAStaleRevisionAndRetiredMethodsWithoutSaving() => InTwoRouteProject(async (path, project) =>
    {
        // A revision one behind the project is refused as an operation error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Dispatch("run_peak_assignment", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision - 1, algorithm = "luce", componentIds = new[] { "road-user" } }));
        // The retired msa is refused as an argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => Dispatch("run_peak_assignment", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, algorithm = "msa", componentIds = new[] { "road-user" } }));
        // Neither refused run left anything in the catalogue.
        Assert.Empty((await Dispatch("assignment_catalog", new { projectPath = path })).GetProperty("runs").EnumerateArray());
    });

    [Fact]
    public Task SignalSupplyListsTheNodesApproachesAndSavesAPlanAgainstItsHash() => InTwoRouteProject(async (path, project) =>
    {
        // Fills in the path and project id; ??= keeps a revision the caller already set, which the
        // last check uses.
        Task<JsonElement> Route(string command, JsonObject args)
        {
            args["projectPath"] = path; args["expectedProjectId"] = project.ProjectId; args["expectedRevision"] ??= project.Revision;
            return DesktopCommandRouter.DispatchAsync(command, Json(args), null);
        }
        // Node d is entered by bd and cd and left by nothing.
        var approaches = await Route("assignment_supply_approaches", new JsonObject { ["nodeId"] = "d" });
        // Inbound roads of d keyed by road id, each with its ordinal.
        var inbound = approaches.GetProperty("inbound").EnumerateArray().ToDictionary(a => a.GetProperty("roadId").GetString()!, a => a.GetProperty("ordinal").GetInt32());
        // Order sorts the keys so the comparison does not depend on listing order.
        Assert.Equal(["bd", "cd"], inbound.Keys.Order());
        // Nothing leaves d.
        Assert.Empty(approaches.GetProperty("outbound").EnumerateArray());
        // Before any save the supply reads as an empty plan with its own hash.
        var empty = (await Route("assignment_supply_read", new JsonObject())).GetProperty("data");
        Assert.Empty(empty.GetProperty("plan").GetProperty("intersections").EnumerateArray());
        // One plan for node d: a 90 s cycle with 9 s lost, two 40 s stages, the given road on
        // stage A and cd on stage B, each with a saturation flow of 1800.
        JsonObject Plan(string first) => new()
        {
            ["intersections"] = new JsonArray(new JsonObject
            {
                ["nodeId"] = "d", ["cycleSeconds"] = 90, ["lostSeconds"] = 9,
                ["stages"] = new JsonArray(new JsonObject { ["id"] = "A", ["greenSeconds"] = 40 }, new JsonObject { ["id"] = "B", ["greenSeconds"] = 40 }),
                ["approaches"] = new JsonArray(
                    new JsonObject { ["linkOrdinal"] = inbound[first], ["linkId"] = first, ["saturationFlow"] = 1800, ["stageIds"] = new JsonArray("A") },
                    new JsonObject { ["linkOrdinal"] = inbound["cd"], ["linkId"] = "cd", ["saturationFlow"] = 1800, ["stageIds"] = new JsonArray("B") })
            })
        };
        // The empty plan's hash is the expected hash for the first save.
        string hash = empty.GetProperty("hash").GetString()!;
        // The save quotes the hash it loaded.
        var saved = (await Route("assignment_supply_save", new JsonObject { ["expectedHash"] = hash, ["plan"] = Plan("bd") })).GetProperty("data");
        // The saved plan gets a new hash.
        Assert.NotEqual(hash, saved.GetProperty("hash").GetString());
        var read = (await Route("assignment_supply_read", new JsonObject())).GetProperty("data");
        // Reading back returns the saved hash and one intersection at d.
        Assert.Equal((saved.GetProperty("hash").GetString(), "d"), (read.GetProperty("hash").GetString(), Assert.Single(read.GetProperty("plan").GetProperty("intersections").EnumerateArray()).GetProperty("nodeId").GetString()));
        // A save over a plan the client did not load, a road that does not enter the node, and a stale project are refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Route("assignment_supply_save", new JsonObject { ["expectedHash"] = hash, ["plan"] = Plan("bd") }));
        // ab's ordinal is taken from node b, which ab enters.
        inbound["ab"] = Assert.Single((await Route("assignment_supply_approaches", new JsonObject { ["nodeId"] = "b" })).GetProperty("inbound").EnumerateArray()).GetProperty("ordinal").GetInt32();
        // A plan putting ab on node d is refused as bad data, because ab does not enter d.
        await Assert.ThrowsAsync<InvalidDataException>(() => Route("assignment_supply_save", new JsonObject { ["expectedHash"] = read.GetProperty("hash").GetString(), ["plan"] = Plan("ab") }));
        // Reading with a revision one ahead of the project is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Route("assignment_supply_read", new JsonObject { ["expectedRevision"] = project.Revision + 1 }));
    });

    [Fact]
    public Task PeakRunAfterASavedSignalPlanRecordsAndPricesItAndResultsAcceptIt() => InTwoRouteProject(async (path, project) =>
    {
        // The first run is made while the supply is still empty.
        string before = (await PeakRunAsync(path, project)).GetProperty("assignmentRunId").GetString()!;
        // Saving the plan changes the supply after that run.
        string hash = SaveSignalPlan(path, project);
        // Requests the network performance view of a run.
        Task<JsonElement> Performance(string runId) => ResultsStore.DispatchAsync(path, "network_performance", Json(new { runId, expectedProjectId = project.ProjectId, expectedRevision = project.Revision }));
        // The run made before the save priced the empty plan, so its results are refused, as is a run against a plan the client did not load.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Performance(before));
        // A run quoting a supply hash that is not the current one is refused before it starts.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Dispatch("run_peak_assignment", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, expectedSupplyHash = "stale", algorithm = "luce", componentIds = new[] { "road-user" } }));
        // The rerun picks up the saved plan.
        var run = await PeakRunAsync(path, project);
        string runId = run.GetProperty("assignmentRunId").GetString()!;
        // The run records the supply it priced.
        var supply = run.GetProperty("method").GetProperty("signalSupply");
        // The recorded hash is the saved plan's and its one intersection is d.
        Assert.Equal((hash, "d"), (supply.GetProperty("hash").GetString(), Assert.Single(supply.GetProperty("plan").GetProperty("intersections").EnumerateArray()).GetProperty("nodeId").GetString()));
        // Each controlled road's saved time is its running time plus its signal delay.
        var arcs = (await Dispatch("assignment_results", new { projectPath = path, assignmentRunId = runId })).GetProperty("arcs").EnumerateArray().ToDictionary(a => a.GetProperty("linkOrdinal").GetInt32());
        // Each diagnostic is checked and its ordinal returned; sorted, they must be 1 and 3, the
        // bd and cd approaches.
        Assert.Equal([1, 3], supply.GetProperty("diagnostics").EnumerateArray().Select(d =>
        {
            // Each controlled road has some signal delay.
            Assert.True(d.GetProperty("signalDelaySeconds").GetDouble() > 0);
            int ordinal = d.GetProperty("linkOrdinal").GetInt32();
            // The road's saved travel time equals its running time plus its signal delay.
            Assert.Equal(arcs[ordinal].GetProperty("travelTimeSeconds").GetDouble(), d.GetProperty("runningSeconds").GetDouble() + d.GetProperty("signalDelaySeconds").GetDouble(), 6);
            return ordinal;
        }).Order());
        // With the engine's maneuver accounting beside the signals (no maneuver or authored turn
        // time), the breakdown gives the road time in seconds a vehicle and vehicle-seconds a period.
        using (var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite))
        {
            // OpenConnection returns the connection unopened, so it is opened here.
            db.Open();
            using var command = db.CreateCommand();
            // json_set adds a maneuverSupply entry with zero maneuver and turn times to the
            // metadata of the run's method row; the run id is passed as a parameter.
            command.CommandText = "UPDATE ms_assignment_method_GPT SET metadata_json=json_set(metadata_json,'$.maneuverSupply',json('{\"available\":true,\"maneuverVehicleSecondsPerHour\":0,\"authoredTurnVehicleSecondsPerHour\":0}')) WHERE run_id=$run";
            command.Parameters.AddWithValue("$run", runId);
            // Exactly one method row belongs to the run.
            Assert.Equal(1, command.ExecuteNonQuery());
        }
        // With the maneuver entry present the performance view is accepted for the new run.
        var performance = await Performance(runId);
        Assert.Equal(runId, performance.GetProperty("runId").GetString());
        var view = performance.GetProperty("view"); var time = view.GetProperty("timeAndSignalDelayBreakdown");
        // Seconds per vehicle are the mean minutes per served user × 60.
        Assert.Equal(view.GetProperty("meanMinutesPerServedUser").GetDouble() * 60, time.GetProperty("roadServiceSecondsPerVehicle").GetDouble(), 6);
        // Vehicle-seconds per period are the total vehicle hours × 3600.
        Assert.Equal(view.GetProperty("totalVehicleHours").GetDouble() * 3600, time.GetProperty("roadServiceVehicleSecondsPerPeriod").GetDouble(), 6);
    });

    /// <summary>Saves a plan giving node d two stages, one for each of its entering roads bd (ordinal 1) and cd (ordinal 3); returns its hash.</summary>
    static string SaveSignalPlan(string path, BrasaRixProjectSnapshot project) => SignalSupplyStore_GPT.Save_GPT(path, project.ProjectId, project.Revision, SignalSupplyStore_GPT.Read_GPT(path).Hash,
        new SignalPlan_GPT { Intersections = [new SignalJunction_GPT { NodeId = "d", Stages = [new() { Id = "A", GreenSeconds = 40 }, new() { Id = "B", GreenSeconds = 40 }],
            Approaches = [new() { LinkOrdinal = 1, LinkId = "bd", SaturationFlow = 1800, StageIds = ["A"] }, new() { LinkOrdinal = 3, LinkId = "cd", SaturationFlow = 1800, StageIds = ["B"] }] }] }).Hash;

    [Fact]
    public Task SessionStudyRunAfterASavedSignalPlanRecordsItAndResultsAcceptIt() => InTwoRouteProject(async (path, project) =>
    {
        // Saves a two-hour luce study before any signal plan exists.
        string studyId = (await ResultsStore.DispatchAsync(path, "static_study_save", Json(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, name = "Signals",
            settings = new { algorithm = "luce", periodHours = 2, componentIds = new[] { "road-user" } } }))).GetProperty("id").GetString()!;
        // The fingerprint is read before the plan is saved.
        string fingerprint = Assert.Single((await ResultsStore.DispatchAsync(path, "static_study_catalog", Json(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision })))
            .GetProperty("studies").EnumerateArray()).GetProperty("fingerprint").GetString()!;
        // The plan is saved after the fingerprint was taken, and the run below still goes ahead on
        // it.
        string hash = SaveSignalPlan(path, project);
        // This time the study runs through the simulation tools directly rather than the agent.
        var reply = await SimulationNativeTools.DispatchAsync("simulation_configure", Json(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision,
            mode = "static", action = "run", parameters = new { studyId, expectedStudyFingerprint = fingerprint } }));
        var result = reply.GetProperty("response").GetProperty("result");
        // The session run records the supply it priced.
        var supply = result.GetProperty("method").GetProperty("signalSupply");
        // The recorded supply is the saved plan, with a diagnostic for each of its two approaches.
        Assert.Equal((hash, 2), (supply.GetProperty("hash").GetString(), supply.GetProperty("diagnostics").GetArrayLength()));
        string runId = result.GetProperty("assignmentRunId").GetString()!;
        // The performance view accepts the session run.
        Assert.Equal(runId, (await ResultsStore.DispatchAsync(path, "network_performance", Json(new { runId, expectedProjectId = project.ProjectId, expectedRevision = project.Revision }))).GetProperty("runId").GetString());
    });

    [Fact]
    public async Task NativeBaseModelSessionsStageInOrderAndReleaseTheirBudget()
    {
        // Its own folder, separate from the two-route projects.
        string path = Path.Combine(Path.GetTempPath(), "brasarix-numerics-" + Guid.NewGuid().ToString("N"));
        var zones = new[] { new { id = "a" }, new { id = "b" }, new { id = "c" } };
        // A project holding only three zones.
        var project = await BrasaRixProjectStore.CreateAsync(path, "native-demand", "Native demand", Json(new { zones }));
        // These commands go through the desktop router, with null as its last argument.
        Task<JsonElement> Call(string command, object args) => DesktopCommandRouter.DispatchAsync(command, Json(args), null);
        // One session id ties the begin, appends and aborts together.
        string session = Guid.NewGuid().ToString("N");
        // Declares 3 nodes, 3 arcs, the three zones, one walk mode, a workspace budget of 64L <<
        // 20 = 67108864 bytes and a single worker.
        object Begin() => new { action = "begin", projectPath = path, sessionId = session, expectedProjectId = project.ProjectId, expectedRevision = project.Revision,
            nodeCount = 3, arcCount = 3, zoneIds = new[] { "a", "b", "c" }, modeIds = new[] { "walk" }, workspaceBudgetBytes = 64L << 20,
            maxWorkers = 1, maxTripMinutes = 120, intrazonalMinutes = 1, carAccessMinutes = 0 };
        try
        {
            // While the configured browser version is not the qualified one, the capability
            // reports unavailable and a begin is refused.
            NativeBaseModelNumericsService.ConfigureBrowserVersion("unqualified");
            Assert.False((await Call("native_base_model_capability", new { })).GetProperty("available").GetBoolean());
            await Assert.ThrowsAsync<InvalidOperationException>(() => Call("native_base_model_skims", Begin()));
            // Configures the qualified version the service itself names.
            NativeBaseModelNumericsService.ConfigureBrowserVersion(NativeBaseModelNumericsService.QualifiedBrowserVersion);
            // The session starts once the version is qualified.
            await Call("native_base_model_skims", Begin());
            // Chunks apply once and in order; an out-of-order chunk fails the session.
            await Call("native_base_model_skims", new { action = "append", sessionId = session, sequence = 0, kind = "arcs", offset = 0, rows = new[] { new[] { 0, 1, 60 }, new[] { 1, 2, 60 }, new[] { 2, 0, 60 } } });
            // Sequence 1 follows directly, with three rows for mode 0.
            await Call("native_base_model_skims", new { action = "append", sessionId = session, sequence = 1, kind = "anchors", modeIndex = 0, offset = 0, rows = new[] { new[] { 0, 0, 0 }, new[] { 1, 0, 0 }, new[] { 2, 0, 0 } } });
            // Sequence 5 skips the next expected number, so the chunk fails the session as bad
            // data.
            await Assert.ThrowsAsync<InvalidDataException>(() => Call("native_base_model_skims", new { action = "append", sessionId = session, sequence = 5, kind = "arcs", offset = 0, rows = new[] { new[] { 0, 1, 60 } } }));
            // Aborting the session releases what it holds.
            await Call("native_base_model_abort", new { sessionId = session });
            // No operation is left active after the abort.
            Assert.False(NativeBaseModelNumericsService.HasActiveOperations);
            // A second abort of the same session reports already_released rather than failing.
            Assert.Equal("already_released", (await Call("native_base_model_abort", new { sessionId = session })).GetProperty("state").GetString());
        }
        finally { await NativeBaseModelNumericsService.AbortAllAsync(); try { Directory.Delete(path, true); } catch (IOException) { } }
    }
}

/*
 * Drives each job through Route, the same agent dispatch the pipe uses, on a project that
 * CreateAsync builds with create_project and reloads from disk. The tests share no state: each one
 * makes its own temporary project and reads the id and revision it sends back from that snapshot.
 * The tests cover four jobs: collaboration capture after a chunked project replace, transit
 * preparation and a frequency study run, the saved results-analysis snapshot, and emissions and
 * dispersion over a peak assignment. The long jobs are polled until they leave their running
 * state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

/// <summary>
/// Jobs run as a new user runs them: the agent pipe's commands through the main window's routing,
/// on a project made with create_project. Terrain and transit workers are set as LabsTests and
/// TransitTests set them, so these run in their collection.
/// </summary>
[Collection("transit-node")]
public sealed class RoutingJobTests
{
    /// <summary>
    /// Every test call passes through here, so anonymous argument objects are serialized exactly
    /// once into the JsonElement the router receives. A shell is supplied only where a command
    /// needs the window, as results_analysis does below.
    /// </summary>
    internal static Task<JsonElement> Route(string command, object arguments, IDesktopShell? shell = null)
        => DesktopCommandRouter.DispatchAgentAsync(command, JsonSerializer.SerializeToElement(arguments), shell);

    internal static async Task<BrasaRixProjectSnapshot> CreateAsync(object model)
    {
        // Each call gets a fresh temporary folder with the project in its "project" subfolder. The
        // create_project answer is ignored and the project is loaded again, so callers hold the id
        // and revision as stored.
        string path = Path.Combine(Directory.CreateTempSubdirectory("brasarix-routing-").FullName, "project");
        await Route("create_project", new { projectPath = path, name = "Routing", model });
        return await BrasaRixProjectStore.LoadAsync(path);
    }

    /// <summary>
    /// tail and head are only node ids. The geometry comes from from and to, so a road's drawn ends
    /// and its topology are set separately; length defaults to 500 with speed 36 and capacity 1000.
    /// </summary>
    static object Road(string id, string tail, string head, double[] from, double[] to, double length = 500)
        => new { type = "Feature", properties = new { id, tail, head, name = id, leng = length, sped = 36, capa = 1000 }, geometry = new { type = "LineString", coordinates = new[] { from, to } } };

    /// <summary>Answers results_analysis as MainWindow does.</summary>
    sealed class MainWindowShell : IDesktopShell
    {
        public DesktopWorkspaces Workspaces { get; } = new();
        public Uri BaseAddress => new("http://127.0.0.1:9/");
        public string BrowserRoot => ShellTests.EvteRiaRoot;
        /// <summary>
        /// Only results_analysis is answered, by the router's live analysis. Any other command
        /// throws with its name, so an unexpected shell call shows up in the failure.
        /// </summary>
        public Task<JsonElement> ShowAsync(string command, JsonElement arguments)
            => command == "results_analysis" ? DesktopCommandRouter.LiveResultsAnalysisAsync() : throw new InvalidOperationException(command);
        public Task<JsonElement> SetInterfaceModeAsync(bool visible) => throw new InvalidOperationException();
        public Task<JsonElement> RunPageCommandAsync(string command, JsonElement arguments) => throw new InvalidOperationException(command);
        public Task<JsonElement> CloseProjectAsync(JsonElement arguments) => throw new InvalidOperationException();
    }

    [Fact]
    public async Task CollaborationTurnsOnAndCapturesAChangedRoad()
    {
        double[] a = [11, 42], b = [11.01, 42];
        var project = await CreateAsync(new { links = new[] { Road("l1", "a", "b", a, b) } });
        string folder = Directory.CreateTempSubdirectory("brasarix-peer-").FullName, path = project.ProjectDirectory;
        // native-init binds the shared folder to this project under the id shared-1. Enabling then
        // uses the owner's own account, which the test expects to succeed.
        await Route("native-init", new { folder, projectId = "shared-1", sourcePath = path });
        var enabled = await Route("native-sync-enable", new { folderPath = folder, accountId = "owner-1", ownerAccountId = "owner-1" });
        Assert.True(enabled.GetProperty("ok").GetBoolean(), enabled.GetRawText());
        // The page saves the project with the road lengthened.
        string? session = (await Route("begin_project_replace", new { projectPath = path, expectedRevision = project.Revision, totalEntities = 1 })).GetProperty("writeSessionId").GetString();
        // The single appended chunk replaces l1 with length 700 instead of the default 500. It is
        // the first and only chunk, matching totalEntities = 1 given when the session began.
        await Route("append_project_collection", new { sessionId = session, collection = "links", valueKind = "array", propertyOrdinal = 0, startOrdinal = 0, value = new[] { Road("l1", "a", "b", a, b, 700) }, firstChunk = true });
        await Route("complete_project_replace", new { sessionId = session });
        var captured = (await Route("native-sync-capture", new { folderPath = folder })).GetProperty("payload");
        // The capture must carry an id and a positive change count, which the lengthened road
        // provides.
        Assert.True(captured.GetProperty("id").GetString() is not null && captured.GetProperty("changes").GetInt32() > 0, captured.GetRawText());
        // Nothing was integrated yet, so the history is empty.
        var history = await Route("native-sync-history", new { folderPath = folder, before = 0 });
        Assert.Empty(history.GetProperty("payload").GetProperty("entries").EnumerateArray());
    }

    [Fact]
    public async Task TransitPreparationAndTheCatalogOfAStudyRun()
    {
        var project = await CreateAsync(new { nodes = Array.Empty<object>(), zones = Array.Empty<object>(), links = Array.Empty<object>() });
        string path = project.ProjectDirectory;
        object Args(string mode, string action, object parameters) => new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, mode, action, parameters };
        // Initial transit keeps its profile, then asks for the project's passenger demand.
        await Assert.ThrowsAsync<InvalidDataException>(() => Route("simulation_configure", Args("frequency", "prepare_project", new { })));
        // Checked after the refusal: the profile file must already exist, so it is written before
        // the demand check fails.
        Assert.True(File.Exists(Path.Combine(path, "reports", "automatic-assignment", "transit-profile.json")));
        // The packaged frequency example, imported as a named study, run and listed with its input.
        var study = JsonNode.Parse(TransitSimulationService_GPT.Resource_GPT("example_GPT.json"))!.AsObject();
        // Renaming the packaged example's study is what makes it an imported named study rather
        // than the untouched resource.
        study["provenance"]!["studyName"] = "Rete di prova";
        File.WriteAllText(Path.Combine(path, "study.json"), study.ToJsonString());
        string input = (await Route("transit_simulation_import", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, inputPath = "study.json" })).GetProperty("inputPath").GetString()!;
        // The hash read here is sent back as expectedInputSha256, tying the run to exactly this
        // imported input.
        string hash = (await Route("simulation_inspect", Args("frequency", "read", new { inputPath = input }))).GetProperty("inputSha256").GetString()!;
        string runId = (await Route("simulation_configure", Args("frequency", "run", new { inputPath = input, expectedInputSha256 = hash }))).GetProperty("runId").GetString()!;
        // Polls every 50 ms for at most 30 seconds until the state is no longer "running". If the
        // deadline passes, the loop just ends and the catalog assertion below decides.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(50))
            if ((await Route("transport_methods_job", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, runId })).GetProperty("status").GetProperty("state").GetString() != "running") break;
        var run = Assert.Single((await Route("simulation_inspect", Args("frequency", "catalog", new { }))).GetProperty("runs").EnumerateArray());
        // The catalogued run must echo the run id, input path and hash, and be not stale because
        // the project revision did not change.
        Assert.Equal((runId, input, hash, false), (run.GetProperty("runId").GetString(), run.GetProperty("inputPath").GetString(), run.GetProperty("inputSha256").GetString(), run.GetProperty("stale").GetBoolean()));
    }

    [Fact]
    public async Task ResultsAnalysisReturnsTheNewestSavedSnapshot()
    {
        var project = await CreateAsync(new { });
        // The snapshot is stored directly, bypassing any live page. The analysis below must
        // therefore come from storage, with source "saved" and this snapshotId.
        var saved = await ResultsStore.CaptureAnalysisAsync(project.ProjectDirectory, JsonSerializer.SerializeToElement(new { dynamicAssignment = new { arcs = new[] { new { id = "l1", flow = 10 } } } }));
        var analysis = await Route("results_analysis", new { projectPath = project.ProjectDirectory }, new MainWindowShell());
        Assert.Equal(("saved", saved.GetProperty("storage").GetProperty("snapshotId").GetString()),
            (analysis.GetProperty("storage").GetProperty("source").GetString(), analysis.GetProperty("storage").GetProperty("snapshotId").GetString()));
        Assert.Equal(10, analysis.GetProperty("dynamicAssignment").GetProperty("arcs")[0].GetProperty("flow").GetInt32());
    }

    [Fact]
    public Task EmissionsAndTrafficImpactOfASavedPeakRun() => LabsTests.With(new() { ["BRASARIX_TERRAIN_PYTHON"] = LabsTests.Python() }, async () =>
    {
        // Two routes from a to d, the morning's 2000 cars an hour on them, and the road d-a left empty.
        var at = new Dictionary<string, double[]> { ["a"] = [12.002, 42.005], ["b"] = [12.008, 42.005], ["c"] = [12.008, 42.01], ["d"] = [12.014, 42.005] };
        // The link id joins tail and head, so Link("a", "b") is "ab". These are the linkId keys
        // the emission ledger is read by below.
        object Link(string tail, string head) => Road(tail + head, tail, head, at[tail], at[head]);
        object Zone(string id, string node) => new { type = "Feature", properties = new { id, node }, geometry = new { type = "Point", coordinates = at[node] } };
        // 2000 vehicles an hour go from origin at a to destination at d over the morning profile.
        // road-user ties that matrix and profile to the CAR system with a multiplier and PCE of 1.
        var project = await CreateAsync(new
        {
            nodes = at.Select(p => new { type = "Feature", properties = new { id = p.Key }, geometry = new { type = "Point", coordinates = p.Value } }).ToArray(),
            links = new[] { Link("a", "b"), Link("b", "d"), Link("a", "c"), Link("c", "d"), Link("d", "a") },
            zones = new[] { Zone("origin", "a"), Zone("destination", "d") },
            odmxs = new { hourly = new { name = "Hourly car demand", unit = "vehicles/hour", pairs = new[] { new { orig = "origin", dest = "destination", flow = 2000 } } } },
            tpros = new { morning = new { name = "Morning", end_time = new[] { "07:00:00", "09:00:00" }, end_value = new[] { 0, 1 } } },
            users = new Dictionary<string, object> { ["road-user"] = new { name = "Road user", odmx = "hourly", tpro = "morning", tsys = "CAR", dmul = 1, pceu = 1 } }
        });
        string path = project.ProjectDirectory;
        Task<JsonElement> Call(string command, object args)
        {
            var request = JsonSerializer.SerializeToNode(args)!.AsObject();
            // Every request carries the creation-time id and revision, overwriting any such keys
            // in args.
            request["projectPath"] = path; request["expectedProjectId"] = project.ProjectId; request["expectedRevision"] = project.Revision;
            return Route(command, request);
        }
        // The assignment run id is what links the emission ledger and the impact analysis to this
        // peak run.
        string assignmentRunId = (await Call("run_peak_assignment", new { algorithm = "luce", componentIds = new[] { "road-user" } })).GetProperty("result").GetProperty("assignmentRunId").GetString()!;
        string run = await LabsTests.UrbanGeometry(project);
        File.WriteAllText(Path.Combine(path, "scenario.json"), JsonSerializer.Serialize(new { method = "street_network_planning_reference", pollutant = "NOx" }));
        var maxima = new List<double>();
        foreach (double grams in new[] { .5, 1.0 })
        {
            // Rewriting fleet.json each pass means the second ledger differs from the first only
            // in its NOx factor, 1.0 instead of 0.5.
            File.WriteAllText(Path.Combine(path, "fleet.json"), JsonSerializer.Serialize(new { gramsPerVehicleKm = new { NOx = grams } }));
            string ledger = (await Call("compute_externalities_emissions", new { runId = run, assignmentRunId, fleetProfilePath = "fleet.json" })).GetProperty("output").GetString()!;
            var byRoad = JsonNode.Parse(File.ReadAllText(ledger))!["records"]!.AsArray().ToDictionary(r => r!["linkId"]!.GetValue<string>(), r => r!["grams"]!.GetValue<double>());
            // d-a is on neither route, so it carries no flow and must emit zero grams, while both
            // legs of a-b-d emit.
            Assert.True(byRoad["ab"] > 0 && byRoad["bd"] > 0 && byRoad["da"] == 0, string.Join(", ", byRoad));
            // The ledger's reference, then the peak run's traffic impact on it.
            string reference = (await Call("start_externalities_dispersion", new { runId = run, emissionPath = Path.GetRelativePath(path, ledger), scenarioPath = "scenario.json" })).GetProperty("jobId").GetString()!;
            await LabsTests.Finished(() => Call("externalities_job", new { jobId = reference }));
            string analysis = (await Call("start_externalities_analysis", new { runId = run, templateRunId = reference, assignmentRunId, label = "Peak" })).GetProperty("jobId").GetString()!;
            // Waits for the analysis job to finish and keeps its maximum for the factor
            // comparison.
            maxima.Add((await LabsTests.Finished(() => Call("externalities_analysis_job", new { jobId = analysis }))).GetProperty("result").GetProperty("maximum").GetDouble());
        }
        // Twice the grams per vehicle-km in the chosen ledger, twice the increment.
        Assert.True(maxima[0] > 0, string.Join(", ", maxima));
        // The increment must scale linearly with the factor, to 9 decimal places. If the 0.5 g/vkm
        // maximum is m, the 1.0 g/vkm maximum must be 2m.
        Assert.Equal(2 * maxima[0], maxima[1], 9);
    });
}

/*
 * Exercises the desktop library's demand, behavioural, choice, matrix, access and day-to-day
 * features through their public entry points: a behavioural analysis service fed by a local
 * runtime implementation, the native agent's tool dispatcher, the desktop command router, the
 * matrix store and the elastic and day-to-day pages. Each test makes its own folder under the temp
 * directory, creates a project or study there, and passes the project id and expected revision
 * with almost every call. Most tests then change that revision or the input to show the call is
 * refused. Background jobs are polled every 20 ms until their status is no longer "running".
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Desktop;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BrasaRix.Tests;

public sealed class DemandTests
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call returns a new, empty folder
    /// and tests never share files.
    /// </summary>
    private static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "brasarix-demand-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A bare project database holding only the identity the matrix store checks.</summary>
    private static string BareProject(long revision = 4)
    {
        var folder = Folder();
        // Pooling=False closes the underlying SQLite file when the connection is disposed, so the
        // store under test can open the database afterwards.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(folder, "project.sqlite")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // The singleton key is fixed at 1, so the table holds one identity row; the revision goes
        // in as a bound parameter.
        command.CommandText = "CREATE TABLE project_state(singleton INTEGER PRIMARY KEY,project_id TEXT,revision INTEGER);" +
            "INSERT INTO project_state VALUES(1,'demand-test',$revision)";
        command.Parameters.AddWithValue("$revision", revision);
        command.ExecuteNonQuery();
        return folder;
    }

    /// <summary>
    /// Turns anonymous objects into the JsonElement payloads that every dispatcher and store here
    /// takes as arguments.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public void MatrixRowEnvelopeSelfTestPasses()
    {
        // Runs the row codec and envelope self-test routines; the envelope routine's returned
        // count must be above zero.
        MatrixRowCodecTests.Run();
        Assert.True(MatrixRowEnvelopeTests.Run() > 0);
    }

    [Fact]
    public void NativeMatrixModelAdmissionSelfTestPasses() => NativeMatrixModelAdmissionTests.Run();

    /// <summary>
    /// Answers the runtime calls with fixed replies so the service's job, report and profile
    /// handling can run in-process: synthetic validation reports ok, calibration always reports
    /// "rejected" and echoes the operation and the evidence's source format, and inspection returns
    /// the source unchanged.
    /// </summary>
    private sealed class EchoRuntime : IBehaviouralRuntimeRunner
    {
        public Task<JsonElement> RunSyntheticValidationAsync(string projectId, long projectRevision, CancellationToken cancellationToken) =>
            Task.FromResult(Json(new { ok = true, operation = "synthetic-conditional-logit-validation" }));
        public Task<JsonElement> RunCalibrationAsync(string projectId, long projectRevision, string operation, JsonElement evidence, string sourceFileSha256, CancellationToken cancellationToken) =>
            Task.FromResult(Json(new { contractVersion = "brasarix.behavioural.v1", operation, calibrationStatus = "rejected", sourceFormat = evidence.GetProperty("source").GetProperty("format").GetString() }));
        public Task<JsonElement> InspectTabularSourceAsync(string projectId, long projectRevision, JsonElement source, string sourceFileSha256, CancellationToken cancellationToken) =>
            Task.FromResult(source);
    }

    [Fact]
    public async Task BehaviouralCalibrationSavesAReportAndAReviewedMappingProfile()
    {
        var project = Folder();
        var guard = new BehaviouralProjectGuard("behavioural-test", 3, project);
        await using var service = new BehaviouralAnalysisService(new EchoRuntime());
        // The digest is 64 hex characters, the length of a SHA-256 digest in hex; the last
        // argument is the column mapping that is later saved as a profile.
        var evidence = new BehaviouralCalibrationEvidence(default, new string('c', 64), "sources/interviews.csv", Json(new { chosen = "mode" }));
        // A two-second limit is refused with ok false, while the same request with thirty seconds
        // starts a job below.
        Assert.False(service.StartDemandModelCalibration(guard, evidence, "calibrate-mode-choice-interviews", TimeSpan.FromSeconds(2)).GetProperty("ok").GetBoolean());
        var started = service.StartDemandModelCalibration(guard, evidence, "calibrate-mode-choice-interviews", TimeSpan.FromSeconds(30));
        string jobId = started.GetProperty("jobId").GetString()!;
        JsonElement job;
        // The loop only ends once the job leaves "running"; each pass reads the job back through
        // the same guard.
        do { await Task.Delay(20); job = service.Get(jobId, guard); } while (job.GetProperty("status").GetString() == "running");
        Assert.Equal("completed", job.GetProperty("status").GetString());
        // "csv" reaches the result through EchoRuntime, which copies source.format from the
        // evidence the service built for "sources/interviews.csv".
        Assert.Equal("csv", job.GetProperty("result").GetProperty("sourceFormat").GetString());
        // The record's with expression changes only Revision to 4, and a guard with a different
        // revision cannot read the job.
        Assert.False(service.Get(jobId, guard with { Revision = 4 }).GetProperty("ok").GetBoolean());
        var reports = await BehaviouralAnalysisService.ListSavedCalibrationReportsAsync(guard, default);
        // The saved report is found through the listing and read back by its relative path, not by
        // the job id.
        string relative = reports.GetProperty("reports")[0].GetProperty("relativePath").GetString()!;
        var read = await BehaviouralAnalysisService.ReadSavedCalibrationReportAsync(guard, relative, default);
        Assert.Equal("rejected", read.GetProperty("result").GetProperty("calibrationStatus").GetString());
        // A relative path that climbs out of the reports folder is refused rather than read.
        Assert.False((await BehaviouralAnalysisService.ReadSavedCalibrationReportAsync(guard, "../outside.json", default)).GetProperty("ok").GetBoolean());
        Assert.True((await service.SaveMappingProfileAsync(jobId, guard, "survey-2026", "Survey 2026", default)).GetProperty("ok").GetBoolean());
        var profile = await service.ReadMappingProfileAsync(guard, "survey-2026", "mode_choice", default);
        // The profile stores the evidence's mapping object, so "chosen" comes back as "mode";
        // Mapping is nullable and is filled on success.
        Assert.Equal("mode", profile.Mapping!.Value.GetProperty("chosen").GetString());
        // The profile was saved from a mode-choice job, so reading it for the gravity family
        // returns an Error instead of a mapping.
        Assert.NotNull((await service.ReadMappingProfileAsync(guard, "survey-2026", "gravity", default)).Error);
    }
    [Fact]
    public async Task BehaviouralRuntimeStandInRunsTheSyntheticValidationAndAModeChoiceFit()
    {
        // The runner is looked up next to the test assembly, so the build output has to contain
        // it.
        Assert.True(BehaviouralRuntimeRunner.IsAvailable(AppContext.BaseDirectory));
        var runner = BehaviouralRuntimeRunner.LoadFromInstallation(AppContext.BaseDirectory);
        var synthetic = await runner.RunSyntheticValidationAsync("runtime-test", 2, default);
        Assert.Equal("completed", synthetic.GetProperty("calibrationStatus").GetString());
        // Three observations, two choosing car and one bus.
        var evidence = Json(new { observations = new[] { new { chosen = "car" }, new { chosen = "car" }, new { chosen = "bus" } } });
        var fit = await runner.RunCalibrationAsync("runtime-test", 2, "calibrate-mode-choice-interviews", evidence, new string('d', 64), default);
        // The first coefficient must equal ln(1/2) ≈ −0.6931 to 12 decimals, the log of the
        // bus-to-car count ratio 1:2 in the evidence above.
        Assert.Equal(Math.Log(0.5), fit.GetProperty("model").GetProperty("coefficients")[0].GetProperty("value").GetDouble(), 12);
    }
    [Fact]
    public async Task BehaviouralCommandsRunThroughTheAgentOnAGuardedProject()
    {
        var path = Path.Combine(Folder(), "project");
        var project = await BrasaRixProjectStore.CreateAsync(path, "behavioural-agent", "Behavioural agent", Json(new { zones = new[] { new { properties = new { id = "a" } } } }));
        // The interview file lives inside the project folder, so it is a valid source; the next
        // one is written to a different folder.
        File.WriteAllText(Path.Combine(path, "interviews.csv"), "person,mode\n1,car\n2,bus\n");
        var outside = Path.Combine(Folder(), "outside.csv");
        File.WriteAllText(outside, "person,mode\n1,car\n");
        await using var agent = new BrasaRixNativeAgentService();
        // Kept as a JsonObject so it can be changed at the end and so each tool call can copy it.
        var guard = new JsonObject { ["projectPath"] = path, ["expectedProjectId"] = project.ProjectId, ["expectedRevision"] = project.Revision };
        async Task<JsonElement> Tool(string name, params (string Key, JsonNode? Value)[] extra)
        {
            // Deep-cloning keeps each call's extra keys out of the shared guard, while later edits
            // to the guard still reach every call.
            var arguments = (JsonObject)guard.DeepClone();
            foreach (var (key, value) in extra) arguments[key] = value;
            // The agent's dispatch returns a reply with a Result; refused calls come back as
            // replies carrying an error code, not as exceptions.
            return (await agent.TryDispatchAsync(name, Json(arguments))).Result;
        }
        // Throws if the reply has no error object, so it is only applied to replies that must be
        // refusals.
        string Code(JsonElement reply) => reply.GetProperty("error").GetProperty("code").GetString()!;
        var started = await Tool("start_behavioural_synthetic_validation");
        JsonElement job;
        do { await Task.Delay(20); job = await Tool("get_behavioural_analysis", ("jobId", started.GetProperty("jobId").GetString())); } while (job.GetProperty("status").GetString() == "running");
        Assert.Equal("completed", job.GetProperty("result").GetProperty("calibrationStatus").GetString());
        var inspected = await Tool("inspect_demand_model_source", ("sourcePath", Path.Combine(path, "interviews.csv")));
        // An absolute path inside the project is reported back relative to the project folder.
        Assert.Equal("interviews.csv", inspected.GetProperty("source").GetProperty("relativePath").GetString());
        Assert.Equal("invalid_demand_source_path", Code(await Tool("inspect_demand_model_source", ("sourcePath", outside))));
        // The argument checks return distinct codes: an unknown family, a known family with no
        // source, a source with no mapping, and a mapping profile id that does not exist.
        Assert.Equal("invalid_model_family", Code(await Tool("start_demand_model_calibration", ("modelFamily", "unknown"))));
        Assert.Equal("invalid_demand_source_selection", Code(await Tool("start_demand_model_calibration", ("modelFamily", "mode_choice"))));
        Assert.Equal("invalid_source_mapping_selection", Code(await Tool("start_behavioural_mode_choice_calibration", ("sourcePath", Path.Combine(path, "interviews.csv")))));
        Assert.Equal("unknown_mapping_profile", Code(await Tool("start_behavioural_mode_choice_calibration", ("sourcePath", Path.Combine(path, "interviews.csv")), ("mappingProfileId", "survey"))));
        // A revision one past the stored one makes even a read-only listing fail its precondition.
        guard["expectedRevision"] = project.Revision + 1;
        Assert.Equal("project_precondition_failed", Code(await Tool("list_demand_model_reports")));
    }

    [Fact]
    public async Task ElasticCatalogOffersOnlyCompleteFreightTotalsAndRefusesAStaleProject()
    {
        var path = Path.Combine(Folder(), "project");
        var zones = new[] { new { properties = new { id = "a" } }, new { properties = new { id = "b" } } };
        var project = await BrasaRixProjectStore.CreateAsync(path, "elastic-catalog", "Elastic catalog", Json(new { zones }));
        // Publishes one complete matrix run for the given layer and completion report and returns
        // its run id.
        async Task<string> Publish(string layer, object report)
        {
            var run = await MatrixStore.BeginAsync(path, project.Revision, Json(zones), Json(new[] { new { id = layer, unit = "vehicles/hour" } }));
            // The tuple-v1 rows give one value of 5.0 from zone index 0 to index 1, then a
            // "complete" row with index -1 for each of the two origin indexes.
            await MatrixStore.AppendAsync(path, run, Json(new object[][] { [layer, 0, 1, 5.0, "value"], [layer, 0, -1, null!, "complete"], [layer, 1, -1, null!, "complete"] }), default, "tuple-v1");
            await MatrixStore.CompleteAsync(path, run, Json(report));
            return run;
        }
        // Of the three runs, only this one has a layer named "total" and a report with a freight
        // object; the others differ in one of the two.
        var freight = await Publish("total", new { freight = new { source = "test" } });
        await Publish("total", new { source = "plain" });
        await Publish("cars", new { freight = new { source = "test" } });
        var catalog = await ElasticPage.DispatchAsync(Json(new { projectPath = path, operation = "catalog", arguments = new { } }));
        // The catalog must list exactly one freight entry, and it must be this run.
        Assert.Equal(freight, Assert.Single(catalog.GetProperty("freight").EnumerateArray()).GetProperty("runId").GetString());
        Assert.Equal(0, catalog.GetProperty("drafts").GetArrayLength());
        var stale = new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision + 1 };
        // Loading with a revision the project has not reached throws instead of returning data.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ElasticPage.DispatchAsync(Json(new { projectPath = path, operation = "load", arguments = stale })));
    }

    [Fact]
    public async Task AccessConnectorsSaveThroughTheRoutingAndEveryOtherEditIsRefused()
    {
        var path = Path.Combine(Folder(), "project");
        object Point(double x) => new { type = "Point", coordinates = new[] { x, x } };
        // Two points about 0.001 degrees apart, a zone on node z and a 150 m road from n to z; the
        // connector type allows walk routing.
        var project = await BrasaRixProjectStore.CreateAsync(path, "access-test", "Access", Json(new
        {
            nodes = new[] { new { properties = new { id = "z" }, geometry = Point(0) }, new { properties = new { id = "n" }, geometry = Point(.001) } },
            zones = new[] { new { properties = new { id = "zone", node = "z" }, geometry = Point(0) } },
            links = new[] { new { properties = new { id = "road", tail = "n", head = "z", ltyp = "road", leng = 150.0, sped = 30.0 } } },
            ltyps = new { connector = new { walk = new { routing = 1 } } }, odmxs = new { },
        }));
        var guard = new JsonObject { ["projectPath"] = path, ["expectedProjectId"] = project.ProjectId, ["expectedRevision"] = project.Revision, ["role"] = "centroid" };
        Task<JsonElement> Route(string command, JsonObject arguments) => DesktopCommandRouter.DispatchAsync(command, Json(arguments), null);
        // The access source model is read once and reparsed for every edit, so edits never pile
        // up.
        var source = (await Route("model_access_source", guard)).GetProperty("model");
        JsonObject Edited(Action<JsonObject>? change = null)
        {
            // Parsing the raw text gives a fresh mutable copy each call; JSON nodes cannot be
            // shared between two parents.
            var model = JsonNode.Parse(source.GetRawText())!.AsObject();
            // Adds a pair of walk-only connectors between z and n, forward a:f (z to n) and
            // backward a:b (n to z); after this links[0] is the road, links[1] a:f and links[2]
            // a:b.
            foreach (var forward in new[] { true, false })
                model["links"]!.AsArray().Add(JsonSerializer.SerializeToNode(new
                {
                    type = "Feature", geometry = new { type = "LineString", coordinates = new[] { new[] { 0.0, 0.0 }, new[] { .001, .001 } } },
                    properties = new { id = forward ? "a:f" : "a:b", tail = forward ? "z" : "n", head = forward ? "n" : "z", ltyp = "connector", leng = 150.0, sped = 5.0,
                        access = new { walk = true, bike = false, car = false, transit = false, car_ltz = false, truck = false, moto = false },
                        connection = new { method = "network_node_access_v1", role = "centroid", mode = "walk", element = "zone", segment = "a", direction = forward ? "forward" : "backward", forward_minutes = 2, backward_minutes = 2 } }
                }));
            // The optional change is applied after both connectors are added, so its indexes
            // follow the order above.
            change?.Invoke(model);
            return model;
        }
        JsonObject With(JsonObject model) { var arguments = (JsonObject)guard.DeepClone(); arguments["model"] = model; return arguments; }
        // Saving the unchanged source reports a no-op instead of a new revision.
        Assert.True((await Route("model_access_save", With(JsonNode.Parse(source.GetRawText())!.AsObject()))).GetProperty("noop").GetBoolean());
        // Each of these is refused: car access on the forward connector, a new speed on the
        // existing road, and removing the backward connector so only one direction is left.
        await Assert.ThrowsAsync<InvalidDataException>(() => Route("model_access_save", With(Edited(m => m["links"]![1]!["properties"]!["access"]!["car"] = true))));
        await Assert.ThrowsAsync<InvalidDataException>(() => Route("model_access_save", With(Edited(m => m["links"]![0]!["properties"]!["sped"] = 50.0))));
        await Assert.ThrowsAsync<InvalidDataException>(() => Route("model_access_save", With(Edited(m => m["links"]!.AsArray().RemoveAt(2)))));
        var saved = await Route("model_access_save", With(Edited()));
        Assert.True(saved.GetProperty("revision").GetInt64() > project.Revision);
        // The save raised the revision, so the old guard is now stale and even reading the source
        // throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Route("model_access_source", guard));
        guard["expectedRevision"] = saved.GetProperty("revision").GetInt64();
        // Three links: the original road plus the two saved connectors.
        Assert.Equal(3, (await Route("model_access_source", guard)).GetProperty("model").GetProperty("links").GetArrayLength());
    }

    [Fact]
    public async Task OdColumnSelectionSavesOnlyDistinctKnownColumns()
    {
        var file = Path.Combine(Folder(), "od-columns.json");
        // The environment variable is set for the whole process and points the preferences at this
        // test's own file.
        Environment.SetEnvironmentVariable("BRASARIX_OD_COLUMNS_SETTINGS", file);
        var shown = await AssignmentOdPreferences.DispatchAsync(Json(new { action = "get" }));
        Assert.Contains("demand", shown.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));
        var saved = await AssignmentOdPreferences.DispatchAsync(Json(new { action = "save", columns = new[] { "origin", "demand" } }));
        Assert.Equal(2, saved.GetProperty("columns").GetArrayLength());
        // The saved choice is written to the file, not only kept in memory.
        Assert.Contains("demand", File.ReadAllText(file));
        // A repeated column and a column the preferences do not know are both refused with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => AssignmentOdPreferences.DispatchAsync(Json(new { action = "save", columns = new[] { "demand", "demand" } })));
        await Assert.ThrowsAsync<InvalidDataException>(() => AssignmentOdPreferences.DispatchAsync(Json(new { action = "save", columns = new[] { "secret" } })));
    }

    [Fact]
    public async Task ChoiceToolsPrepareCompareAndExportAnImportedWideStudy()
    {
        // Each step of the study passes back the studyId and revision returned by the previous
        // step.
        var agent = new BrasaRixNativeAgentService(null);
        async Task<JsonElement> Tool(string name, object arguments) => (await agent.TryDispatchAsync(name, Json(arguments))).Result;
        var templates = await Tool("choice_templates", new { });
        // The templates offer five model families, and the revealed-preference template uses the
        // wide layout.
        Assert.Equal(5, templates.GetProperty("families").GetArrayLength());
        Assert.Equal("wide", templates.GetProperty("rp").GetProperty("layout").GetString());
        var parent = Folder();
        var root = Path.Combine(parent, "study");
        var source = Path.Combine(parent, "interviews.csv");
        // Three respondents in wide layout, one time column per alternative: two chose car and one
        // chose bus.
        File.WriteAllText(source, "person,mode,time_car,time_bus\n1,car,10,20\n2,car,12,18\n3,bus,15,9\n");
        var created = await Tool("choice_workspace", new { studyPath = root, action = "create" });
        var imported = await Tool("choice_workspace", new { studyPath = root, action = "import", studyId = created.GetProperty("studyId").GetString(), revision = created.GetProperty("revision").GetInt64(), sourcePath = source });
        var columns = imported.GetProperty("form").GetProperty("Inspection")[0].GetProperty("columns");
        // Index 1 is the second header column, "mode".
        Assert.Equal("mode", columns[1].GetProperty("name").GetString());
        // Car is the reference alternative, and one time attribute is mapped to time_car and
        // time_bus.
        var form = new ChoiceForm { Site = "Centre", Period = "am", Chosen = "mode", Respondent = "person", Reference = "car",
            Alternatives = [new() { Code = "car", Label = "Car", SourceValue = "car" }, new() { Code = "bus", Label = "Bus", SourceValue = "bus" }],
            Attributes = [new() { Name = "time", Unit = "min" }],
            Columns = [new() { Alternative = "car", Attribute = "time", Column = "time_car" }, new() { Alternative = "bus", Attribute = "time", Column = "time_bus" }] };
        var configured = await Tool("choice_workspace", new { studyPath = root, action = "configure", studyId = imported.GetProperty("studyId").GetString(), revision = imported.GetProperty("revision").GetInt64(), form });
        var guarded = new { studyPath = root, studyId = configured.GetProperty("studyId").GetString(), revision = configured.GetProperty("revision").GetInt64() };
        // The inspection counts the three data rows below the header.
        Assert.Equal(3, (await Tool("choice_inspect", guarded)).GetProperty("sheets")[0].GetProperty("rows").GetInt32());
        var prepared = await Tool("choice_prepare", guarded);
        // With car as reference, the bus constant is ln(1/2) ≈ −0.6931, from one bus choice
        // against two car choices.
        Assert.Equal(Math.Log(0.5), prepared.GetProperty("report").GetProperty("constants").GetProperty("bus").GetDouble(), 12);
        // The with expression on the anonymous object changes only the revision; revision 0 is
        // refused with an error code instead of an exception.
        var stale = await Tool("choice_prepare", guarded with { revision = 0L });
        Assert.Equal("choice_operation_rejected", stale.GetProperty("error").GetProperty("code").GetString());
        var started = await Tool("choice_start", new { guarded.studyPath, guarded.studyId, guarded.revision, operation = "compare", requestId = "compare-1" });
        JsonElement job;
        do { await Task.Delay(20); job = await Tool("choice_job", new { studyPath = root, jobId = started.GetProperty("jobId").GetString() }); } while (job.GetProperty("status").GetString() == "running");
        Assert.Equal("completed", job.GetProperty("status").GetString());
        var compared = job.GetProperty("result");
        // Comparing raised the study revision, so the export uses the revision carried in the
        // compare result.
        var exported = await Tool("choice_export", new { studyPath = root, studyId = compared.GetProperty("studyId").GetString(), revision = compared.GetProperty("revision").GetInt64(), format = "html" });
        // The export path is relative to the study folder.
        Assert.Contains("Content-Security-Policy", File.ReadAllText(Path.Combine(root, exported.GetProperty("path").GetString()!)));
        var current = guarded with { revision = compared.GetProperty("revision").GetInt64() };
        var saved = await Tool("choice_results", current);
        var result = await Tool("choice_result", current);
        Assert.Equal("compare", saved.GetProperty("results")[0].GetProperty("kind").GetString());
        Assert.Equal(Math.Log(0.5), result.GetProperty("report").GetProperty("constants").GetProperty("bus").GetDouble(), 12);
        var supply = Path.Combine(parent, "supply");
        // A separate project folder; the supply catalog reports that project's revision.
        var project = await BrasaRixProjectStore.CreateAsync(supply, "choice-supply", "Choice supply", Json(new { zones = new[] { new { properties = new { id = "a" } } } }));
        var catalog = await Tool("choice_supply_catalog", new { current.studyPath, current.studyId, current.revision, projectPath = supply });
        Assert.Equal(project.Revision, catalog.GetProperty("revision").GetInt64());
    }

    [Fact]
    public async Task LabCalendarDaysListOnlyThisProjectsRunsAndNeedASavedEquilibrium()
    {
        var path = Path.Combine(Folder(), "project");
        var project = await BrasaRixProjectStore.CreateAsync(path, "lab-days", "Lab days", Json(new { zones = new[] { new { properties = new { id = "a" } } } }));
        // Adds the project id and revision to the given object, or to a new one, and returns it.
        JsonObject Guarded(JsonObject? extra = null) { extra ??= new(); extra["expectedProjectId"] = project.ProjectId; extra["expectedRevision"] = project.Revision; return extra; }
        Task<JsonElement> Day(string operation, JsonObject arguments) => ElasticPage.DispatchAsync(Json(new { projectPath = path, operation, arguments }));
        // A new project has no days to list, so the catalog is an empty array.
        Assert.Equal(0, (await Day("day-catalog", Guarded())).GetArrayLength());
        var settings = new JsonObject { ["name"] = "Week", ["start"] = "2026-11-17", ["end"] = "2026-11-18", ["dayLearn"] = .5, ["dayChange"] = .2, ["modeLearn"] = .5, ["modeChange"] = .2, ["events"] = new JsonArray() };
        // A run id that is not in the run-id format is refused as bad data.
        await Assert.ThrowsAsync<InvalidDataException>(() => Day("day-preview", Guarded(new() { ["staticRunId"] = "not-a-run", ["settings"] = settings })));
        // DeepClone is needed because settings is already the child of the previous request, and a
        // JSON node can have only one parent; a well-formed id with no saved run fails with an
        // IOException or a subclass.
        await Assert.ThrowsAnyAsync<IOException>(() => Day("day-preview", Guarded(new() { ["staticRunId"] = Guid.NewGuid().ToString("N"), ["settings"] = settings.DeepClone() })));
    }

    [Fact]
    public async Task DayToDayPageServesTheCatalogAndRefusesAChangedProject()
    {
        var path = Path.Combine(Folder(), "project");
        var project = await BrasaRixProjectStore.CreateAsync(path, "day-to-day", "Day to day", Json(new { zones = new[] { new { properties = new { id = "a" } } } }));
        // A new project has no runs in the catalog.
        var catalog = await DayToDayPage.DispatchAsync(Json(new { projectPath = path, operation = "catalog", arguments = new { } }));
        Assert.Equal(0, catalog.GetProperty("runs").GetArrayLength());
        var guard = new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision };
        var analysis = await DayToDayPage.DispatchAsync(Json(new { projectPath = path, operation = "analysis", arguments = guard }));
        // The analysis reports the revision it was computed on.
        Assert.Equal(project.Revision, analysis.GetProperty("revision").GetInt64());
        // An unknown operation is bad data, while a stale revision below is an invalid operation.
        await Assert.ThrowsAsync<InvalidDataException>(() => DayToDayPage.DispatchAsync(Json(new { projectPath = path, operation = "unknown", arguments = guard })));
        await Assert.ThrowsAsync<InvalidOperationException>(() => DayToDayPage.DispatchAsync(Json(new { projectPath = path, operation = "analysis", arguments = guard with { expectedRevision = project.Revision + 1 } })));
    }

    [Fact]
    public async Task RoadPreparationPreviewsHourlyCarsThroughTheRoutingAndSavesNothing()
    {
        var path = Path.Combine(Folder(), "project");
        Task<JsonElement> Route(string command, object arguments) => DesktopCommandRouter.DispatchAsync(command, Json(arguments), null);
        var zones = new[] { new { properties = new { id = "A" } }, new { properties = new { id = "B" } } };
        var project = await BrasaRixProjectStore.CreateAsync(path, "road-preparation", "Road preparation", Json(new { zones }));
        // A published daily car-person matrix of 12000 trips from A to B, named in the model's demand.
        string run = (await Route("matrix_begin", new { projectPath = path, expectedRevision = project.Revision, zones, layers = new[] { new { id = "work", unit = "persons/day" } } })).GetProperty("runId").GetString()!;
        // One 12000 value from zone index 0 to index 1, then a "complete" row for each origin
        // index.
        await Route("matrix_append", new { projectPath = path, runId = run, encoding = "tuple-v1", rows = new object[][] { ["work", 0, 1, 12000.0, "value"], ["work", 0, -1, null!, "complete"], ["work", 1, -1, null!, "complete"] } });
        await Route("matrix_complete", new { projectPath = path, runId = run });
        // The model names the published run and layer as the car matrix "work", and saving it
        // raises the revision used below.
        var saved = await BrasaRixProjectStore.SaveModelAsync(path, Json(new { zones, odmxs = new { work = new { name = "work", model = new { mode = "car" }, nativeMatrix = new { runId = run, layerId = "work", zoneCount = 2 } } } }), expectedRevision: project.Revision);
        // 15 % of the day in three peak hours at 1.2 persons a car: 500 cars an hour; a preview saves nothing.
        var preview = await Route("demand_model_prepare_road", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = saved.Revision,
            sourceMatrixIds = new[] { "work" }, dailyPeakShare = 0.15, personsPerCar = 1.2, periodHours = 3 });
        // 12000 × 0.15 = 1800 persons over three hours is 600 an hour, and 600 / 1.2 = 500 cars an
        // hour.
        Assert.Equal(500, preview.GetProperty("totalHourly").GetDouble(), 6);
        // The preview is not committed and the stored revision is still the one the model save
        // returned.
        Assert.Equal((false, saved.Revision), (preview.GetProperty("committed").GetBoolean(), (await BrasaRixProjectStore.InspectAsync(path)).Revision));
    }
}

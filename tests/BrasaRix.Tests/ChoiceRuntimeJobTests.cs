/*
 * Drives choice-study and gravity-calibration commands end to end through the shared Route helper,
 * working on a study, an interview source and projects in fresh temporary folders. The first test
 * takes a study through create, import and configure, then runs design, starting, questionnaire
 * and supply jobs. Each job is polled until it leaves the running state, and the test checks each
 * report and the derived source file. The second test calls the authoring runner directly on a
 * source whose preview exceeds the reply limit. The third calibrates a gravity model on a four-row
 * trip table.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Desktop;
using Xunit;
using static BrasaRix.Tests.RoutingJobTests;

namespace BrasaRix.Tests;

/// <summary>
/// Choice-study jobs and a gravity calibration run through the routing on the authoring and
/// behavioural runtime stand-ins, on a study and projects made in temporary folders.
/// </summary>
public sealed class ChoiceRuntimeJobTests
{
    /// <summary>
    /// Serialises anonymous objects to JsonElement for the MatrixStore calls, which take elements
    /// rather than routed arguments.
    /// </summary>
    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public async Task ChoiceStartDesignsStartsAnalysesTheRecognisedQuestionnaireAndJoinsSupplyOnAnImportedStudy()
    {
        // A new temporary folder for each run keeps the study, its source and the supply project
        // apart from earlier runs.
        var parent = Directory.CreateTempSubdirectory("brasarix-choice-").FullName;
        string root = Path.Combine(parent, "study"), source = Path.Combine(parent, "interviews.csv");
        File.WriteAllText(source, "Site,Year,Origin,Destination,Mode,Company\nNorth,2026,a,b,car,Acme\nNorth,2026,a,c,car,Acme\nNorth,2026,b,a,bus,Acme\nSouth,2026,a,b,car,Beta\nNorth,2025,a,b,bus,Acme\nSouth,2026,b,c,bus,Beta\n");
        var study = await Route("choice_workspace", new { studyPath = root, action = "create" });
        // Guarded copies the request and adds the study path, id and revision. It reads the study
        // variable each time it is called, so after any call that reassigns study, later requests
        // carry the revision from the latest reply.
        JsonObject Guarded(object extra)
        {
            var arguments = JsonSerializer.SerializeToNode(extra)!.AsObject();
            arguments["studyPath"] = root; arguments["studyId"] = study.GetProperty("studyId").GetString(); arguments["revision"] = study.GetProperty("revision").GetInt64();
            return arguments;
        }
        // Reassigning study here moves the revision forward, so the inspect and configure calls
        // below send the post-import revision.
        study = await Route("choice_workspace", Guarded(new { action = "import", sourcePath = source }));
        const string survey = """{"format":"mobility_manager","company":"Acme","sites":["North","South"]}""";
        // The import recognises a questionnaire form from the columns, and the same raw JSON must
        // come back from both the study reply and choice_inspect.
        Assert.Equal(survey, study.GetProperty("form").GetProperty("Survey").GetRawText());
        Assert.Equal(survey, (await Route("choice_inspect", Guarded(new { }))).GetProperty("survey").GetRawText());
        // The filter keeps only North rows of 2026 and reads Mode as the alternative. The
        // questionnaire counts below depend on it.
        study = await Route("choice_workspace", Guarded(new { action = "configure", form = new ChoiceForm { Site = "North", Year = "2026", Layout = "long", Alternative = "Mode" } }));
        // Starts a job using the operation name as request id and polls every 20 ms while it runs.
        // It requires the completed status, stores the job result as the new study (advancing the
        // revision for later Guarded calls), then returns the report from choice_result.
        async Task<JsonElement> Start(string operation, object? specification = null)
        {
            var job = await Route("choice_start", Guarded(new { operation, requestId = operation, specification }));
            while (job.GetProperty("status").GetString() == "running")
            {
                await Task.Delay(20);
                // Polling sends only the study path and the job id, without the guarded fields.
                job = await Route("choice_job", new { studyPath = root, jobId = job.GetProperty("jobId").GetString() });
            }
            Assert.Equal("completed", job.GetProperty("status").GetString());
            study = job.GetProperty("result");
            return (await Route("choice_result", Guarded(new { }))).GetProperty("report");
        }
        // The templates supply the default design and starting specifications used by the next two
        // jobs.
        var templates = await Route("choice_templates", new { });
        var design = await Start("design", templates.GetProperty("design"));
        Assert.Equal(16, design.GetProperty("tasks").GetArrayLength());
        Assert.True(design.GetProperty("diagnostics").GetProperty("identifiable").GetBoolean());
        // The first alternative's probability is a logit share. North relative to centre is
        // 100/200 · exp(−0.04·15) = 0.5·e^−0.6 ≈ 0.274, so centre gets 1/1.274 ≈ 0.785.
        var starting = await Start("starting", templates.GetProperty("starting"));
        // centre: 15 min, attraction 200; north: 30 min, attraction 100; 0.04 per minute.
        Assert.Equal(1 / (1 + .5 * Math.Exp(-.6)), starting.GetProperty("alternatives")[0].GetProperty("probability").GetDouble(), 12);
        // The questionnaire job takes no specification. Of the six interviews only three are North
        // 2026 (a–b car, a–c car, b–a bus), which gives two car and one bus.
        var counts = (await Start("questionnaire")).GetProperty("cases")[0].GetProperty("sampleModeCounts");
        Assert.Equal((2, 1), (counts.GetProperty("car").GetInt32(), counts.GetProperty("bus").GetInt32()));

        string supply = Path.Combine(parent, "supply");
        // The supply project holds the travel-time matrix that the supply job joins onto the
        // interviews.
        await Route("create_project", new { projectPath = supply, name = "Choice supply", model = new { } });
        var zones = Json(new[] { "a", "b", "c" }.Select(id => new { properties = new { id } }));
        // The run is opened against the project's current revision, with zones a, b, c in order
        // (ordinals 0, 1, 2) and a single time skim in seconds.
        string run = await MatrixStore.BeginAsync(supply, (await BrasaRixProjectStore.InspectAsync(supply)).Revision, zones,
            Json(new[] { new { id = "time", kind = "skim", unit = "seconds" } }));
        // Only two cells are given: a→b at 600 s and a→c marked unavailable. Each of the three
        // origins then gets an entry with destination −1 and status complete.
        await MatrixStore.AppendAsync(supply, run, Json(new object[] { new { layerId = "time", origin = 0, destination = 1, value = 600 },
            new { layerId = "time", origin = 0, destination = 2, status = "unavailable" } }
            .Concat(Enumerable.Range(0, 3).Select(origin => new { layerId = "time", origin, destination = -1, status = "complete" }))));
        await MatrixStore.CompleteAsync(supply, run);
        // The catalog's project id and revision pin the supply job to this exact project state.
        var catalog = await Route("choice_supply_catalog", Guarded(new { projectPath = supply }));
        // Car rows are bound to the time layer, converted with factor 1/60, so the 600 s cell
        // becomes 10 in the ModelTime column.
        await Start("supply", new
        {
            projectPath = supply, projectId = catalog.GetProperty("projectId").GetString(), revision = catalog.GetProperty("revision").GetInt64(), runId = run,
            originColumn = "Origin", destinationColumn = "Destination", scenario = "base", period = "AM",
            bindings = new[] { new ChoiceSupplyBinding { SourceValue = "car", Layer = "time", Column = "ModelTime", TargetUnit = "min/one-way", Factor = 1d / 60 } }
        });
        // After the supply job the study's source path points at a derived file, relative to the
        // study folder.
        var derived = File.ReadAllLines(Path.Combine(root, study.GetProperty("sourcePath").GetString()!));
        // The join covers every row, not just the configured filter. Both a–b car rows get 10 with
        // status value, a–c car gets an empty value marked unavailable, and bus rows, which have
        // no binding, get two empty cells.
        Assert.Equal(["Site,Year,Origin,Destination,Mode,Company,ModelTime,ModelTime_status", "North,2026,a,b,car,Acme,10,value", "North,2026,a,c,car,Acme,,unavailable",
            "North,2026,b,a,bus,Acme,,", "South,2026,a,b,car,Beta,10,value", "North,2025,a,b,bus,Acme,,", "South,2026,b,c,bus,Beta,,"], derived);
    }

    [Fact]
    public async Task AnInspectionThatOverrunsTheReplyLimitFailsAtOnceWithTheSizeError()
    {
        string source = Path.Combine(Directory.CreateTempSubdirectory("brasarix-choice-").FullName, "interviews.csv");
        // Five rows of ten 100,000-character answers: the engine's preview of them passes 4 MiB.
        var cells = string.Join(",", Enumerable.Repeat(new string('x', 100_000), 10));
        File.WriteAllLines(source, ["a,b,c,d,e,f,g,h,i,j", .. Enumerable.Repeat(cells, 5)]);
        // The request goes straight to the runner built on the test output folder, bypassing the
        // routing.
        var request = new JsonObject { ["operation"] = "inspect", ["source"] = new JsonObject { ["path"] = source, ["format"] = "csv" } };
        // The one-minute WaitAsync turns a hang into a TimeoutException, so only an
        // InvalidDataException that arrives promptly satisfies the assertion.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new ChoiceAuthoringRunner(AppContext.BaseDirectory).RunAsync(request).WaitAsync(TimeSpan.FromMinutes(1)));
        // The exact message is the size error the runner raises for an oversized engine reply.
        Assert.Equal("Risposta del motore troppo grande.", error.Message);
    }

    [Fact]
    public async Task GravityCalibrationFitsTheDeterrenceOfAProjectTripTable()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("brasarix-gravity-").FullName, "project");
        await Route("create_project", new { projectPath = path, name = "Gravity", model = new { } });
        var project = await BrasaRixProjectStore.InspectAsync(path);
        string trips = Path.Combine(path, "trips.csv");
        // There are 80 trips. Each origin sends 30 at 10 minutes and 10 at 20 minutes, to swapped
        // destinations.
        File.WriteAllText(trips, "from,to,trips,minutes\na,x,30,10\na,y,10,20\nb,x,10,20\nb,y,30,10\n");
        // The inspection is guarded by the project id and revision read just above, and must count
        // the four data rows.
        var inspected = await Route("inspect_demand_model_source", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, sourcePath = trips });
        Assert.Equal(4, inspected.GetProperty("records").GetInt32());
        // The mapping names which CSV columns hold origin, destination, trip count and impedance.
        var job = await Route("start_demand_model_calibration", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision,
            modelFamily = "gravity", sourcePath = trips, mapping = new { origin = "from", destination = "to", trips = "trips", impedance = "minutes" } });
        // Polls the behavioural analysis job every 20 ms until it stops running, passing the same
        // project guard each time.
        while (job.GetProperty("status").GetString() == "running")
        {
            await Task.Delay(20);
            job = await Route("get_behavioural_analysis", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision,
                jobId = job.GetProperty("jobId").GetString() });
        }
        var result = job.GetProperty("result");
        // The calibration is expected to finish with warnings rather than plain completion.
        Assert.Equal("completed_with_warnings", result.GetProperty("calibrationStatus").GetString());
        // Each origin sends three quarters of its trips to the destination 10 minutes closer: exp(10 beta) = 3.
        Assert.Equal(Math.Log(3) / 10, result.GetProperty("model").GetProperty("beta").GetDouble(), 9);
        // The trip-weighted mean impedance is (30·10 + 10·20 + 10·20 + 30·10)/80 = 1000/80 = 12.5
        // minutes.
        Assert.Equal(12.5, result.GetProperty("validation").GetProperty("observedMeanImpedance").GetDouble(), 9);
    }
}

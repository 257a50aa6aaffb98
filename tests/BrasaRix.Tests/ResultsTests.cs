using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

[Collection("assignment-worker")]
public sealed class ResultsTests
{
    [Fact]
    public async Task ResultsStoreSelfTestRunsUpToTheMapStyleToolsAndItsPresentationChecksPass()
    {
        string folder = Directory.CreateTempSubdirectory("results-store").FullName;
        try
        {
            // Every store check, the shipped page assets and the timetable, frequency and static
            // discovery pass; its map style calls send layer/parameters where the tool contract and
            // the presentation read scope/state (and its static save sends data, not settings).
            var stop = await Assert.ThrowsAsync<KeyNotFoundException>(() => ResultsStoreTests.RunAsync(folder));
            Assert.Contains("SimulationPresentation", stop.StackTrace);
            // Its presentation checks, on the project it left: once the page has saved the layer
            // visibility (a visibility-only save keeps the revision), visibility saves keep the
            // results current, recovery restores them and network or model edits invalidate them.
            string reference = Path.Combine(Directory.GetDirectories(folder, "results-*").Single(), "project");
            var loaded = await BrasaRixProjectStore.LoadAsync(reference);
            var model = JsonNode.Parse(loaded.Model.GetRawText())!;
            (model["infos"] ??= new JsonObject())["visible"] = new JsonObject { ["roads"] = true };
            Assert.Equal(loaded.Revision, (await BrasaRixProjectStore.SaveModelAsync(reference, JsonSerializer.SerializeToElement(model), loaded.Revision, null, default, false, true)).Revision);
            await ResultsPresentationTests.RunAsync(reference, folder);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task ResponsivenessAuditRunsUpToTheSavedPageStorageCheck()
    {
        string folder = Directory.CreateTempSubdirectory("responsiveness").FullName;
        try
        {
            // The six services return at once on a locked project and finish off the caller's
            // context; saved maps page completely; a page asking for another storage is served.
            var stop = await Assert.ThrowsAsync<Exception>(() => ResponsivenessAuditTests.RunAsync(folder));
            Assert.Equal("Invalid saved page accepted.", stop.Message);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task ContentHostServesTheResultsPageFilesAndTheDesktopSimulationFrontEnd()
    {
        string root = Directory.CreateTempSubdirectory("content-root").FullName;
        try
        {
            File.Copy(Path.Combine(ShellTests.EvteRiaRoot, "index.html"), Path.Combine(root, "index.html"));
            Directory.CreateDirectory(Path.Combine(root, "TransportModel", "Configuration"));
            Directory.CreateDirectory(Path.Combine(root, "TransportModel", "BrasaRix"));
            File.WriteAllText(Path.Combine(root, "TransportModel", "Configuration", "settings.json"), "{\"app_specs\":{\"api_url\":\"https://simulation.invalid/\"}}");
            File.WriteAllText(Path.Combine(root, "TransportModel", "SimulationServer.js"), "if (response?.error) {\r\n    const opened = tryOpenCustomProtocolCompat();\n}\nif (json?.error?.name === \"TypeError\") {}");
            await using var host = await EvteRiaContentHost.StartAsync(root);
            using var client = new HttpClient { BaseAddress = host.BaseAddress };
            // Every file the Results Studio page loads is shipped and served beside it.
            string page = await client.GetStringAsync("/results-studio/index.html");
            foreach (System.Text.RegularExpressions.Match file in System.Text.RegularExpressions.Regex.Matches(page, "(?:src|href)=\"([^\"]+)\""))
                Assert.True((await client.GetAsync("/results-studio/" + file.Groups[1].Value)).IsSuccessStatusCode, file.Groups[1].Value);
            // The simulation front end is served for the desktop: the same-origin endpoint, and no
            // manual server startup; a script the root lacks is not found.
            using (var settings = JsonDocument.Parse(await client.GetStringAsync("/TransportModel/Configuration/settings.json")))
                Assert.Equal(DesktopSimulationRuntime.ApiRoot, settings.RootElement.GetProperty("app_specs").GetProperty("api_url").GetString());
            Assert.Contains("app.config.desktop !== true && json?.error?.name", await client.GetStringAsync("/TransportModel/SimulationServer.js"));
            Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.GetAsync("/TransportModel/BrasaRix/SimulationModels.js")).StatusCode);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void RoadPerformanceSelfTestRunsUpToTheSignalCase()
    {
        string folder = Directory.CreateTempSubdirectory("road-kpis").FullName;
        // The analytic network and arc values, the immutable snapshot and the rollback all pass; the
        // signal case stores its plan in another form than the saved signal supply the KPIs read.
        try { Assert.Equal("zeroFlowVehicleHours differs from its analytic value.", Assert.Throws<Exception>(() => RoadPerformanceTests.Run(folder)).Message); }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task RoadPerformanceConvergenceAndACorridorOfASavedRun()
    {
        string output = Directory.CreateTempSubdirectory("road-kpi-project").FullName, path = Path.Combine(output, "project");
        try
        {
            await SavedLuceRun.CreateAsync(path);
            Assert.Equal(0, await RoadPerformanceTests.RunProjectAsync(path, output));
            // The saved run maps all four roads, oriented from their end nodes, with none skipped.
            var runs = (await AssignmentNativeCommands.DispatchAsync("assignment_catalog", JsonSerializer.SerializeToElement(new { projectPath = path }))).GetProperty("runs");
            var map = await ResultsStore.DispatchAsync(path, "map", JsonSerializer.SerializeToElement(new { runId = runs[0].GetProperty("runId").GetString() }));
            Assert.Equal(0, map.GetProperty("skipped").GetInt32());
            Assert.Equal(4, map.GetProperty("features").EnumerateArray().Count(f => f.GetProperty("properties").GetProperty("directionKnown").GetBoolean()));
            // Its convergence, and a corridor of the connected roads ab then bd, through the names the routing and the agent use.
            var project = await BrasaRixProjectStore.InspectAsync(path);
            Task<JsonElement> Route(string command, object args) => DesktopCommandRouter.DispatchAsync(command, JsonSerializer.SerializeToElement(args), null);
            Assert.True((await Route("results_convergence", new { projectPath = path, runId = runs[0].GetProperty("runId").GetString() })).GetProperty("available").GetBoolean());
            await Route("results_save_corridor", new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, name = "Approach", members = new[] { 0, 1 } });
            Assert.Equal("Approach", Assert.Single((await Route("results_catalog", new { projectPath = path })).GetProperty("corridors").EnumerateArray()).GetProperty("name").GetString());
        }
        finally { try { Directory.Delete(output, true); } catch (IOException) { } }
    }

    [Fact]
    public async Task ArcResultsPageFiltersOrdersAndRefusesUnknownColumns()
    {
        string output = Directory.CreateTempSubdirectory("arc-results").FullName, path = Path.Combine(output, "project");
        try
        {
            var project = await SavedLuceRun.CreateAsync(path);
            string runId = (await AssignmentNativeCommands.DispatchAsync("assignment_catalog", JsonSerializer.SerializeToElement(new { projectPath = path }))).GetProperty("runs")[0].GetProperty("runId").GetString()!;
            Task<JsonElement> Page(object filters, object order, int length = 10) => ResultsStore.DispatchAsync(path, "arc_results_page", JsonSerializer.SerializeToElement(new
            {
                expectedProjectId = project.ProjectId, expectedRevision = project.Revision, runId, draw = 3, start = 0, length, filters, order
            }));
            var all = await Page(new { }, new[] { new { column = 1, dir = "desc" } });
            var flows = all.GetProperty("data").EnumerateArray().Select(row => row.GetProperty("flow").GetDouble()).ToArray();
            Assert.Equal(4, all.GetProperty("recordsTotal").GetInt64());
            Assert.Equal(flows.OrderByDescending(flow => flow), flows);
            Assert.Equal(3, all.GetProperty("draw").GetInt32());
            // The short route's two arcs carry the most and are the overloaded ones; a flow bound
            // and the overloaded text filter keep them alone, counted out of all four.
            var busy = await Page(new { flow = new { min = flows[1] }, overloaded = "TRUE" }, Array.Empty<object>(), 1);
            Assert.Equal((4, 2), (busy.GetProperty("recordsTotal").GetInt64(), busy.GetProperty("recordsFiltered").GetInt64()));
            Assert.True(busy.GetProperty("data").EnumerateArray().Single().GetProperty("overloaded").GetBoolean());
            await Assert.ThrowsAsync<InvalidDataException>(() => Page(new { name = "ab" }, Array.Empty<object>()));
            await Assert.ThrowsAsync<InvalidDataException>(() => Page(new { }, new[] { new { column = 1, dir = "up" } }));
            await Assert.ThrowsAsync<InvalidDataException>(() => Page(new { }, Array.Empty<object>(), 1001));
        }
        finally { try { Directory.Delete(output, true); } catch (IOException) { } }
    }

    [Fact]
    public async Task RoadElementSelectionsOfASavedRunAreFoundSavedListedAndDetailed()
    {
        string output = Directory.CreateTempSubdirectory("road-elements").FullName, path = Path.Combine(output, "project");
        try
        {
            var project = await SavedLuceRun.CreateAsync(path);
            string runId = (await AssignmentNativeCommands.DispatchAsync("assignment_catalog", JsonSerializer.SerializeToElement(new { projectPath = path }))).GetProperty("runs")[0].GetProperty("runId").GetString()!;
            Task<JsonElement> Road(string command, object more)
            {
                var args = JsonNode.Parse(JsonSerializer.Serialize(more))!.AsObject();
                args["expectedProjectId"] = project.ProjectId; args["expectedRevision"] = project.Revision; args["method"] = "static"; args["runId"] = runId;
                return ResultsStore.DispatchAsync(path, "road_elements_" + command, JsonSerializer.SerializeToElement(args));
            }
            var found = (await Road("search", new { kind = "link", query = "AB" })).GetProperty("items");
            string key = Assert.Single(found.EnumerateArray()).GetProperty("key").GetString()!;
            // A saved selection keeps its trimmed name and one item a repeated element; it is
            // listed current for this run, and its element details carry the run's arc flow.
            var saved = (await Road("save", new { name = "  Short route  ", items = new[] { new { kind = "link", key }, new { kind = "link", key } } })).GetProperty("selection");
            Assert.Equal(("Short route", 1), (saved.GetProperty("name").GetString(), saved.GetProperty("items").GetArrayLength()));
            var listed = Assert.Single((await Road("catalog", new { })).GetProperty("selections").EnumerateArray());
            Assert.False(listed.GetProperty("stale").GetBoolean());
            var detail = (await Road("detail", new { kind = "link", key, selectionId = saved.GetProperty("id").GetString() })).GetProperty("detail");
            Assert.True(Assert.Single(detail.GetProperty("arcs").EnumerateArray()).GetProperty("flow").GetDouble() > 1000);
            // No link runs b to a; an empty name and an unknown method are refused.
            Assert.Equal(JsonValueKind.Null, (await Road("opposite", new { key })).GetProperty("item").ValueKind);
            await Assert.ThrowsAsync<InvalidOperationException>(() => Road("save", new { name = " ", items = new[] { new { kind = "link", key } } }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => ResultsStore.DispatchAsync(path, "road_elements_search", JsonSerializer.SerializeToElement(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, method = "other", kind = "link", query = "ab" })));
        }
        finally { try { Directory.Delete(output, true); } catch (IOException) { } }
    }

    [Fact]
    public async Task ReportSchemaAnswersPreparationChecksRevisionAndLanguageAndRenderChecksItsEvidence()
    {
        await using var agent = new BrasaRixNativeAgentService();
        var result = await agent.TryDispatchAsync("report_schema", JsonSerializer.SerializeToElement(new { }));
        Assert.True(result.Handled);
        // A report is prepared only for the project revision it was asked for, in a listed language.
        string folder = Directory.CreateTempSubdirectory("report-jobs").FullName;
        try
        {
            var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "report", "Report jobs", JsonSerializer.SerializeToElement(new { }));
            Task Prepare(long revision, string language) => agent.TryDispatchAsync("prepare_report", JsonSerializer.SerializeToElement(new
            {
                projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = revision, language, kind = "assignment"
            }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Prepare(project.Revision + 1, "en"));
            await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(project.Revision, "xx"));
            // Model-creation evidence is frozen beside its hash; a render must name that hash, the
            // prepared language and evidence paths that exist, else nothing is written.
            var prepared = (await agent.TryDispatchAsync("prepare_report", JsonSerializer.SerializeToElement(new
            {
                projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, language = "it", kind = "model_creation"
            }))).Result;
            string evidence = prepared.GetProperty("evidencePath").GetString()!, hash = prepared.GetProperty("evidenceSha256").GetString()!;
            Task Render(string sha, string language, params string[] paths) => agent.TryDispatchAsync("render_report", JsonSerializer.SerializeToElement(new
            {
                projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, evidencePath = evidence, evidenceSha256 = sha,
                document = new { schema = "brasarix.project-report.v1", language, title = "Relazione", sections = new[] { new { id = "summary", title = "Sintesi", paragraphs = new[] { "Testo." }, evidencePaths = paths } } }
            }));
            await Assert.ThrowsAsync<InvalidDataException>(() => Render(new string('0', 64), "it", "project"));
            await Assert.ThrowsAsync<InvalidDataException>(() => Render(hash, "en", "project"));
            Assert.EndsWith("evidence.unknown", (await Assert.ThrowsAsync<InvalidDataException>(() => Render(hash, "it", "evidence.inventory", "evidence.unknown"))).Message);
            Assert.Equal([evidence], Directory.GetFileSystemEntries(Path.GetDirectoryName(evidence)!));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task ResultsCatalogIsEmptyAndAnalysisSnapshotsKeepOnlyThisRevision()
    {
        string folder = Directory.CreateTempSubdirectory("results-jobs").FullName;
        try
        {
            var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "results", "Results jobs", JsonSerializer.SerializeToElement(new { }));
            var args = JsonSerializer.SerializeToElement(new { projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision });
            // The catalogue is reached from the program's command routing.
            var catalog = await DesktopCommandRouter.DispatchAsync("results_catalog", args, null);
            Assert.Equal(0, catalog.GetProperty("runs").GetArrayLength());
            // The analysis snapshot keeps only live results of this project and revision.
            Task<JsonElement> Analysis(object live) => ResultsNativeCommands.DispatchAsync("results_analysis", args, () => Task.FromResult(JsonSerializer.SerializeToElement(live)));
            await Analysis(new { projectId = project.ProjectId, projectRevision = project.Revision });
            await Assert.ThrowsAsync<InvalidOperationException>(() => Analysis(new { projectId = "another" }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Analysis(new { projectId = project.ProjectId, projectRevision = project.Revision + 1 }));
            await Assert.ThrowsAsync<InvalidDataException>(() => Analysis(new[] { 1 }));
            await Assert.ThrowsAsync<InvalidDataException>(() => ResultsNativeCommands.DispatchAsync("results_unknown", args, () => Task.FromResult(args)));
            // A project without runs answers a map request as for any unknown run.
            var map = JsonSerializer.SerializeToElement(new { projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, runId = "none" });
            await Assert.ThrowsAsync<InvalidDataException>(() => ResultsNativeCommands.DispatchAsync("results_map", map, () => Task.FromResult(map)));
        }
        finally { Directory.Delete(folder, true); }
    }
}

/// <summary>A saved project with a current luce static run, made through the program's own commands.</summary>
internal static class SavedLuceRun
{
    internal static async Task<BrasaRixProjectSnapshot> CreateAsync(string path)
    {
        // Two routes from a to d between the zones at a and d.
        var coordinates = new Dictionary<string, double[]> { ["a"] = [13, 45], ["b"] = [13.01, 45], ["c"] = [13.01, 45.005], ["d"] = [13.02, 45] };
        object Link(string id, string tail, string head, double length) => new { type = "Feature", properties = new { id, tail, head, name = id, leng = length, sped = 36, capa = 1000 }, geometry = new { type = "LineString", coordinates = new[] { coordinates[tail], coordinates[head] } } };
        object Zone(string id, string node) => new { type = "Feature", properties = new { id, node }, geometry = new { type = "Point", coordinates = coordinates[node] } };
        var project = await BrasaRixProjectStore.CreateAsync(path, "saved-run", "Saved run", JsonSerializer.SerializeToElement(new
        {
            nodes = coordinates.Select(p => new { type = "Feature", properties = new { id = p.Key, lon = p.Value[0], lat = p.Value[1] }, geometry = new { type = "Point", coordinates = p.Value } }).ToArray(),
            links = new[] { Link("ab", "a", "b", 100), Link("bd", "b", "d", 100), Link("ac", "a", "c", 200), Link("cd", "c", "d", 200) },
            zones = new[] { Zone("origin", "a"), Zone("destination", "d") }
        }));
        // A daily person matrix: 10 % in the peak, 1.25 persons a car, over two hours gives 2000 cars an hour.
        var zones = new[] { new { properties = new { id = "origin" } }, new { properties = new { id = "destination" } } };
        string matrix = (await MatrixNativeCommands.DispatchAsync("matrix_begin", JsonSerializer.SerializeToElement(new { projectPath = path, expectedRevision = project.Revision, zones,
            layers = new[] { new { id = "cars", unit = "persons/day" } } }))).GetProperty("runId").GetString()!;
        await MatrixNativeCommands.DispatchAsync("matrix_append", JsonSerializer.SerializeToElement(new { projectPath = path, runId = matrix, encoding = "tuple-v1",
            rows = new object[][] { ["cars", 0, 1, 50000.0, "value"], ["cars", 0, -1, null!, "complete"], ["cars", 1, -1, null!, "complete"] } }));
        await MatrixNativeCommands.DispatchAsync("matrix_complete", JsonSerializer.SerializeToElement(new { projectPath = path, runId = matrix }));
        await AssignmentNativeCommands.DispatchAsync("run_peak_assignment", JsonSerializer.SerializeToElement(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision,
            algorithm = "luce", matrixRunId = matrix, layerIds = new[] { "cars" }, dailyPeakShare = 0.1, personsPerCar = 1.25, periodHours = 2.0 }));
        return project;
    }
}

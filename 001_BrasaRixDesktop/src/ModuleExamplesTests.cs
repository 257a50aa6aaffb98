/*
 * Runs every bundled module example end to end and then opens each example in its module window.
 * RunAsync creates one example project per module under the parent folder and drives that module's
 * service commands against it. It checks the expected counts and job outcomes, then writes each
 * module's project root and timing to module-examples-check.json. ModuleExamplesWindowTests.Run
 * reads that file to find each project, so it must run after RunAsync with the same parent folder.
 * It opens each module window off-screen, waits until it is ready, checks the shared header and
 * that project.sqlite is unchanged, and saves screenshots.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class ModuleExamplesTests
{
    /// <summary>
    /// When only is given, just that module is created and checked. An unknown name throws before
    /// any project is created.
    /// </summary>
    internal static async Task RunAsync(string parent, string? only = null)
    {
        var results = new List<object>();
        // This order sets the order of entries in the result file. Pedestrian has no service check
        // below, so it is only created, inspected and timed.
        var modules = new[] { "matrix", "freight", "luti", "transit-design", "transit-simulation", "choice", "abm", "results", "terrain", "externalities", "pedestrian" };
        if (only is not null && !modules.Contains(only)) throw new ArgumentException("Unknown example check.");
        foreach (var module in modules.Where(m => only is null || m == only))
        {
            // The timing covers creating the example as well as its checks.
            var clock = Stopwatch.StartNew();
            var root = await ModuleExamples.CreateAsync(module, parent);
            // The project id and revision are read once, right after creation, and every Call
            // request in this iteration reuses them.
            var project = await BrasaRixProjectStore.InspectAsync(root);
            // Input can be null. The luti branch dereferences it with input!, so that example must
            // provide an input.
            JsonElement? input = ModuleExamples.Input(root, module);
            // Call builds a request from the given object's properties plus projectPath,
            // expectedProjectId and expectedRevision. With no argument it starts from an empty
            // object, so a bare Call() sends only those three fields.
            JsonElement Call(object? value = null)
            {
                // AsObject requires the value to serialize to a JSON object, which is why
                // anonymous objects are passed.
                var node = JsonSerializer.SerializeToNode(value ?? new { })!.AsObject();
                node["projectPath"] = root;
                node["expectedProjectId"] = project.ProjectId;
                node["expectedRevision"] = project.Revision;
                return JsonSerializer.SerializeToElement(node);
            }
            if (module == "matrix")
            {
                var catalog = await MatrixStore.CatalogAsync(root);
                // Exactly one run is required, with 36 zones, and its first layer must total 42000
                // within a tolerance of 0.000001.
                if (catalog.Runs.Count != 1 || catalog.Runs[0].ZoneCount != 36 || Math.Abs(catalog.Runs[0].Layers[0].Total - 42000) > .000001) throw new Exception("Example matrix conservation.");
                // Rows 0–36 and columns 0–36 on the car-day layer cover the whole 36-zone matrix,
                // so 36 × 36 = 1296 cells are expected.
                var criteria = await MatrixStore.WindowAsync(root, catalog.Runs[0].RunId, "car-day", 0, 36, 0, 36);
                if (criteria.Cells.Count != 1296) throw new Exception("Matrix dimensions.");
            }
            // Declared outside the branches so the local WaitAsync can assign the last polled job
            // state to it.
            JsonElement job;
            if (module == "freight")
            {
                // Prepare and start receive the same input. The start response must carry a jobId,
                // which WaitAsync reads.
                await FreightService.DispatchAsync("freight_prepare", Call(new { input }));
                var start = await FreightService.DispatchAsync("freight_start", Call(new { input }));
                await WaitAsync("freight", start, FreightService.DispatchAsync);
            }
            if (module == "luti")
            {
                var start = await LutiService.DispatchAsync("luti_start", Call(new { scenario = input!.Value.GetProperty("scenario"), provenance = input.Value.GetProperty("provenance") }));
                await WaitAsync("luti", start, (command, value) => LutiService.DispatchAsync(command, value));
            }
            if (module == "transit-design")
            {
                var save = await TransitDesignService.DispatchAsync("transit_design_save", Call(new { document = input }));
                // The saved document's report must say structurallyValid is true. A missing
                // property throws as well.
                if (!save.GetProperty("document").GetProperty("report").GetProperty("structurallyValid").GetBoolean()) throw new Exception("Transit example validation.");
            }
            if (module == "choice")
            {
                var file = Path.Combine(root, "choice");
                var document = ChoiceStudyStore.Open(file);
                var form = JsonSerializer.Deserialize<ChoiceForm>(document.Form)!;
                ChoiceStudioWindow.AnalysisRequest(file, document, form, false);
                var copy = ChoiceStudyStore.Contained(file, document.SourceRelativePath);
                // The contained copy of the study's source file must have exactly 1201 lines.
                if (File.ReadAllLines(copy).Length != 1201) throw new Exception("Choice example sample size.");
                // An environment variable can point the runner at another installation. Otherwise
                // the application's own base directory is used.
                var installation = Environment.GetEnvironmentVariable("BRASARIX_EXAMPLE_TEST_INSTALLATION") ?? AppContext.BaseDirectory;
                var report = await new ChoiceAuthoringRunner(installation).RunAsync(ChoiceStudioWindow.AnalysisRequest(file, document, form, true));
                // Success needs both ok true and a report status of completed. Otherwise the whole
                // report becomes the exception message.
                if (report["ok"]?.GetValue<bool>() != true || report["report"]?["status"]?.ToString() != "completed") throw new Exception(report.ToJsonString());
            }
            if (module == "transit-simulation")
            {
                // Single throws unless the example has exactly one JSON scenario in this folder.
                var scenarioFile = Directory.EnumerateFiles(Path.Combine(root, "scenarios", "transit-simulation"), "*.json").Single();
                var args = new JsonObject { ["method"] = "transit-hyperpath", ["inputPath"] = Path.GetRelativePath(root, scenarioFile) };
                var prepared = await TransitSimulationService_GPT.Call_GPT(root, "prepare", args);
                // The same args object is reused, so start receives the method, the input path and
                // the hash returned by prepare.
                args["expectedInputSha256"] = prepared.GetProperty("inputSha256").GetString();
                var started = await TransitSimulationService_GPT.Call_GPT(root, "start", args);
                var runId = started.GetProperty("runId").GetString();
                // The run is polled every 50 ms for at most 45 seconds.
                var deadline = DateTime.UtcNow.AddSeconds(45);
                for (;;)
                {
                    var item = await TransitSimulationService_GPT.Call_GPT(root, "job", new JsonObject { ["runId"] = runId });
                    var status = item.GetProperty("status");
                    // Any state other than running ends the loop. Only completed together with
                    // published counts as success; failed or unpublished runs throw with the raw
                    // job text.
                    if (status.GetProperty("state").GetString() is not "running")
                    {
                        if (status.GetProperty("state").GetString() == "completed" && status.GetProperty("published").GetBoolean()) break;
                        throw new Exception(item.GetRawText());
                    }
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("TPL example");
                    await Task.Delay(50);
                }
                // The report must exist on disk and must not be flagged as stale.
                var (report, stale) = await TransitSimulationService_GPT.ReportPath_GPT(root, runId!);
                if (stale || !File.Exists(report)) throw new Exception("TPL example report missing or stale.");
            }
            if (module == "abm")
            {
                // The locator may come from an environment variable. The null-forgiving operator
                // means a failed lookup surfaces later, inside PrepareAbmAsync.
                var locator = EvteRiaRootLocator.Find(Environment.GetEnvironmentVariable("BRASARIX_EXAMPLE_TEST_EVTERIA"))!;
                var scenario = await ModuleExamples.PrepareAbmAsync(root, locator);
                var run = await ActivityDemandService.RunAsync(root, scenario.InputPath);
                // The demand must cover 36 zones and have a positive total summed over all layers.
                if (run.ZoneCount != 36 || run.Layers.Sum(l => l.Total) <= 0) throw new Exception("ABM example demand missing.");
            }
            if (module == "results")
            {
                var catalog = await ResultsStore.DispatchAsync(root, "catalog", ModuleExamples.Json(new { }));
                // At least two assignment runs must be in the catalog, then a dynamic map must be
                // available, then at least one visible vehicle in the captured analysis.
                if (catalog.GetProperty("runs").GetArrayLength() < 2) throw new Exception("Assignment variants missing.");
                var dynamicMap = await ResultsStore.DispatchAsync(root, "dynamic_map", ModuleExamples.Json(new { }));
                if (!dynamicMap.GetProperty("available").GetBoolean()) throw new Exception("GLTM demonstration map missing.");
                var microscopic = await ResultsStore.CaptureAnalysisAsync(root, ModuleExamples.Json(new { }));
                if (microscopic.GetProperty("microscopic").GetProperty("visibleVehicles").GetInt32() < 1) throw new Exception("Microscopic demonstration snapshot missing.");
            }
            if (module == "terrain")
            {
                var catalog = await TerrainService.DispatchAsync("terrain_catalog", Call());
                // Exactly one terrain run must be published.
                if (catalog.GetProperty("runs").GetArrayLength() != 1) throw new Exception("Terrain example not published.");
            }
            if (module == "externalities")
            {
                var catalog = await ExternalitiesService.DispatchAsync("externalities_catalog", Call());
                // Exactly one dispersion run must exist. The analysis options must then report
                // ready before a recalculation is started.
                if (catalog.GetProperty("dispersionRuns").GetArrayLength() != 1) throw new Exception("Environmental example not published.");
                var requests = await ExternalitiesService.DispatchAsync("externalities_analysis_options", Call());
                if (!requests.GetProperty("ready").GetBoolean()) throw new Exception("Environmental example cannot be recalculated from the interface.");
                // The first template and the first assignment are used. An empty templates or
                // assignments array makes the indexer throw.
                var request = requests.GetProperty("templates")[0];
                var accepted = await ExternalitiesService.DispatchAsync("start_externalities_analysis", Call(new
                {
                    geometryRunId = request.GetProperty("geometryRunId").GetString(),
                    runId = request.GetProperty("runId").GetString(),
                    assignmentRunId = requests.GetProperty("assignments")[0].GetProperty("runId").GetString(),
                    name = "Example recalculation check"
                }));
                // The accepted response must carry a jobId. Polling then uses the
                // externalities_analysis_job command.
                await WaitAsync("externalities_analysis", accepted, ExternalitiesService.DispatchAsync);
            }
            // The root recorded here is what the window test later opens for this module.
            results.Add(new { module, root, seconds = clock.Elapsed.TotalSeconds });
            // Polls prefix + "_job" with the jobId from the start response; for example, freight
            // polls freight_job. Each poll goes through Call, so it carries the same project id
            // and revision. It polls every 50 ms for up to 45 seconds, returns on completed and
            // throws on any other non-running state.
            async Task WaitAsync(string prefix, JsonElement start, Func<string, JsonElement, Task<JsonElement>> call)
            {
                var deadline = DateTime.UtcNow.AddSeconds(45);
                for (; ; )
                {
                    job = await call(prefix + "_job", Call(new { jobId = start.GetProperty("jobId").GetString() }));
                    if (job.GetProperty("state").GetString() is not "running")
                    {
                        if (job.GetProperty("state").GetString() != "completed") throw new Exception(job.GetRawText());
                        return;
                    }
                    if (DateTime.UtcNow > deadline) throw new TimeoutException(prefix + " example");
                    await Task.Delay(50);
                }
            }
        }
        // This runs after every module has passed. CreateAsync must reject the path-like name with
        // InvalidDataException. If it succeeds, the check fails, and any other exception type
        // propagates.
        try
        {
            // A malformed picker argument must not create or overwrite a project.
            await ModuleExamples.CreateAsync("../unknown", parent);
            throw new Exception("Unknown example accepted.");
        }
        catch (InvalidDataException) { }
        // The file is written only when every selected module has passed, so ok is always true in
        // it.
        var resultJson = JsonSerializer.Serialize(new { ok = true, examples = results });
        await File.WriteAllTextAsync(Path.Combine(parent, "module-examples-check.json"), resultJson);
        Console.WriteLine(resultJson);
    }
}

internal static class ModuleExamplesWindowTests
{
    /// <summary>
    /// Reads a non-public instance field by name. A missing field or a null value throws instead of
    /// returning a default.
    /// </summary>
    private static T Field<T>(System.Windows.Window window, string name) =>
        (T)window.GetType().GetField(name, System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic)!.GetValue(window)!;

    /// <summary>
    /// The window test needs the module-examples-check.json written by RunAsync in the same parent.
    /// ToDictionary maps module name to project root.
    /// </summary>
    internal static int Run(string parent, string cityRoot)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(parent, "module-examples-check.json")));
        var projects = document.RootElement.GetProperty("examples").EnumerateArray().ToDictionary(x => x.GetProperty("module").GetString()!,
            x => x.GetProperty("root").GetString()!);
        // The content host is started synchronously, and its BaseAddress is given to the web-based
        // module windows.
        var host = EvteRiaContentHost.StartAsync(cityRoot, CancellationToken.None).GetAwaiter().GetResult();
        // With explicit shutdown, closing each module window does not end the application. The
        // finally block ends it with app.Shutdown(code).
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        // Stays 1 unless the loop finishes without an exception.
        var code = 1;
        app.Startup += async (_, _) =>
        {
            (System.Windows.Window Window, Microsoft.Web.WebView2.Wpf.WebView2 Browser, string Predicate)? active = null;
            PedestrianStudioRuntime.Focus? pedestrian = null;
            try
            {
                // This order differs from RunAsync. projects[module] throws if RunAsync was run
                // with only and skipped a module that is not filtered out here.
                foreach (var module in new[] { "matrix", "choice", "abm", "transit-simulation", "freight", "luti", "transit-design", "results", "terrain", "externalities", "pedestrian" })
                {
                    // The filter is a comma-separated list of exact module names, with no trimming
                    // of spaces.
                    var filter = Environment.GetEnvironmentVariable("BRASARIX_EXAMPLE_UI_MODULES");
                    if (!string.IsNullOrEmpty(filter) && !filter.Split(',').Contains(module)) continue;
                    // Each window gets a new WebView2 user data folder with a unique name, so no
                    // browser profile state carries between modules.
                    var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,
                        Path.Combine(parent, "ui-profile-" + module + "-" + Guid.NewGuid().ToString("N")));
                    var path = projects[module];
                    if (module == "pedestrian") pedestrian = await ModuleExamples.OpenPedestrianAsync(path);
                    // Both results and externalities use ResultsStudioWindow. The environmental
                    // flag is true only for externalities.
                    System.Windows.Window window = module switch
                    {
                        "matrix" => new MatrixStudioWindow(path),
                        "choice" => new ChoiceStudioWindow(environment, Environment.GetEnvironmentVariable("BRASARIX_EXAMPLE_TEST_INSTALLATION")),
                        "abm" => new ActivityDemandWindow(path, () => { }, cityRoot),
                        "transit-simulation" => new TransitSimulationWindow_GPT(path, environment),
                        "freight" => new FreightStudioWindow(path, host.BaseAddress, environment),
                        "luti" => new LutiStudioWindow(path, host.BaseAddress, environment),
                        "transit-design" => new TransitDesignWindow(path, host.BaseAddress, environment),
                        "terrain" => new TerrainStudioWindow(path, host.BaseAddress, environment),
                        "pedestrian" => new PedestrianStudioWindow(pedestrian!, environment, true),
                        _ => new ResultsStudioWindow(path, host.BaseAddress, environment, _ => { }, environmental: module == "externalities")
                    };
                    // Placing the window far off-screen, out of the taskbar and unactivated keeps
                    // it out of the user's way while it still renders.
                    window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                    window.Left = -20000;
                    window.Top = -20000;
                    window.ShowInTaskbar = false;
                    window.ShowActivated = false;
                    // The browser is read from a private field. It is null when the window type
                    // has no such field.
                    var browserField = window.GetType().GetField("browser", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    var browser = browserField?.GetValue(window) as Microsoft.Web.WebView2.Wpf.WebView2;
                    // The default predicate serves externalities. Matrix, choice, abm and
                    // transit-simulation also fall into it, but they never evaluate it because
                    // they skip WaitAsync.
                    active = (window,
                        browser!,
                        module switch
                        {
                            "freight" => "document.body.dataset.freightReady==='true' && document.querySelectorAll('#activities tr').length===12",
                            "luti" => "document.body.dataset.lutiReady==='true' && !document.querySelector('#prepared').hidden && document.querySelector('#name').value.includes('Gorizia')",
                            "transit-design" => "document.body.dataset.transitDesignReady==='true' && plan.patterns.length===6",
                            "results" => "window.brasaRixResultsReady===true && document.querySelector('#status')?.textContent.includes('directed arcs')",
                            "terrain" => "document.body.dataset.terrainReady==='true' && !window.brasaRixExampleBusy()",
                            "pedestrian" => "typeof scenario!=='undefined' && scenario?.name==='Pescara terminal bus - planimetria comunale' && scenario.floors[0].boundary.width>200 && scenario.floors[0].obstacles.some(o=>o.rotationRadians_GPT) && scenario.demands.reduce((sum,d)=>sum+d.count,0)===128",
                            _ => "document.querySelector('#env-run')?.options.length>=1 && !document.querySelector('#env-calculate').disabled && document.querySelectorAll('#env-map path').length>0"
                        });
                    window.Show();
                    var shell = ModuleHeader.Get(window);
                    // Each window must have the shared module header, and that header must not
                    // carry its own Example action.
                    if (shell is null || shell.Example is not null) throw new Exception(module +
                        " must use the common Home reference action.");
                    // Native windows have no readiness predicate in their page, so only web-based
                    // modules wait on one.
                    var nativeModule = module is "matrix" or "choice" or "abm" or "transit-simulation";
                    if (!nativeModule)
                        await WaitAsync(module, browser, active.Value.Predicate);
                    if (module == "transit-simulation")
                    {
                        // Transit simulation instead waits up to 30 seconds for its WebView to
                        // exist and its private busy field to turn false.
                        var deadline = DateTime.UtcNow.AddSeconds(30);
                        while (browser?.CoreWebView2 is null ||
                            Field<bool>(window, "busy"))
                        {
                            if (DateTime.UtcNow > deadline) throw new TimeoutException("TPL initialization");
                            await Task.Delay(100);
                        }
                    }
                    var deadlineForHeader = DateTime.UtcNow.AddSeconds(30);
                    // The project name in the header can fill in after the window shows, so it is
                    // polled every 100 ms for up to 30 seconds.
                    while (string.IsNullOrWhiteSpace(shell.Project.Text))
                    {
                        if (DateTime.UtcNow > deadlineForHeader) throw new Exception(module +
                            " project header missing.");
                        await Task.Delay(100);
                    }
                    // The hash is taken after the window is ready and compared after the header
                    // script runs. Only writes between these two points are detected.
                    var original = await File.ReadAllBytesAsync(Path.Combine(path, "project.sqlite"));
                    var originalHash = System.Security.Cryptography.SHA256.HashData(original);
                    if (!nativeModule && await browser!.ExecuteScriptAsync(
                        "document.documentElement.dataset.nativeModuleHeader==='true' && " +
                        "[...document.querySelectorAll('.module-identity')].every(e=>getComputedStyle(e).display==='none')") != "true")
                        throw new Exception(module + " repeats its module header.");
                    var current = await File.ReadAllBytesAsync(Path.Combine(path, "project.sqlite"));
                    if (!originalHash.SequenceEqual(System.Security.Cryptography.SHA256.HashData(current)))
                        throw new Exception(module + " changed its current project.");
                    if (module == "pedestrian")
                    {
                        // ExecuteScriptAsync returns JSON text, so a hidden load-case button is
                        // reported as the string "true".
                        if (await browser!.ExecuteScriptAsync("document.getElementById('load-case').hidden") != "true")
                            throw new Exception("Duplicate pedestrian example action.");
                        // The trailing true makes the script return a plain value rather than
                        // whatever run() returns.
                        await browser.ExecuteScriptAsync("run(); true");
                        var d = DateTime.UtcNow.AddSeconds(90);
                        // All 128 agents must be requested and completed within 90 seconds. This
                        // matches the demand total of 128 in the pedestrian readiness predicate.
                        while (await browser.ExecuteScriptAsync("!!result && result.summary.requested===128 && result.summary.completed===128") != "true")
                        {
                            if (DateTime.UtcNow > d)
                            {
                                var failure = await browser.ExecuteScriptAsync("document.querySelector('#status').textContent + JSON.stringify(result?.summary)");
                                throw new TimeoutException("Pedestrian example: " + failure);
                            }
                            await Task.Delay(100);
                        }
                    }
                    // The page preview is saved only when a WebView is initialized, so native
                    // windows without one get just the window image below.
                    if (browser?.CoreWebView2 is not null)
                    {
                        await using var png = File.Create(Path.Combine(parent, "example-" + module + ".png"));
                        await browser.CoreWebView2.CapturePreviewAsync(
                            Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, png);
                    }
                    // Layout is updated first so that ActualWidth and ActualHeight are current.
                    // The window is rendered at 96 DPI into a Pbgra32 bitmap.
                    window.UpdateLayout();
                    var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        (int)window.ActualWidth, (int)window.ActualHeight, 96, 96,
                        System.Windows.Media.PixelFormats.Pbgra32);
                    rendered.Render(window);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
                    await using (var stream = File.Create(Path.Combine(parent,
                        "example-" + module + "-window.png")))
                        encoder.Save(stream);
                    Console.WriteLine(module + ": current project retained, common Home reference action: PASS");
                    if (module == "transit-design")
                        await browser!.ExecuteScriptAsync("dirty=false");
                    window.Close();
                    active = null;
                    // The pedestrian runtime opened for this module is closed and cleared, so the
                    // finally block will not close it again.
                    if (pedestrian != null)
                    {
                        PedestrianStudioRuntime.Close(pedestrian);
                        pedestrian = null;
                    }
                }
                Console.WriteLine("Module example windows: PASS");
                code = 0;
            }
            catch (Exception exception) { Console.Error.WriteLine(exception); }
            finally { active?.Window.Close(); if (pedestrian != null) PedestrianStudioRuntime.Close(pedestrian); app.Shutdown(code); }
        };
        // Run blocks until Shutdown is called and returns the code passed to it.
        return app.Run();
    }

    /// <summary>
    /// Polls every 100 ms for up to 60 seconds. The predicate is wrapped in parentheses before it
    /// is combined with the busy test. On timeout, the message includes the page's body text, or
    /// says the WebView never initialized.
    /// </summary>
    private static async Task WaitAsync(
        string module,
        Microsoft.Web.WebView2.Wpf.WebView2? browser,
        string predicate)
    {
        // Wait for both the module readiness predicate and the runner's idle state.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // A page without brasaRixExampleBusy counts as idle because of the fallback to false.
        while (browser?.CoreWebView2 is null ||
            await browser.ExecuteScriptAsync("(" + predicate + ") && !(window.brasaRixExampleBusy?.() ?? false)") != "true")
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException(module + ": " + (browser?.CoreWebView2 is null
                ? "WebView not initialized"
                : await browser.ExecuteScriptAsync("document.body.innerText")));
            await Task.Delay(100);
        }
    }
}

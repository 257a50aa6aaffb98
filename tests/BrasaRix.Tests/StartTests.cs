/*
 * Tests the desktop command routing, the agent pipe, the content host, project storage and update
 * selection. Most tests call DesktopCommandRouter.DispatchAsync directly with a JSON argument
 * element. They pass either null for the window, to see which commands work without one and which
 * refuse, or a RecordingShell that logs window and page commands instead of acting on them.
 * Project tests create a real project inside a temporary folder made by InTemp, which deletes it
 * afterwards. ReferenceProjectRoutingTests points HOME and the XDG variables at a temporary home
 * and restores them, so it sits in the "alone" collection.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

public sealed class StartTests
{
    /// <summary>
    /// Turns an anonymous object into the JsonElement shape DispatchAsync and the shell methods
    /// take. Every request in this class is built this way.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>Stands in for the main window: records what the routing hands to it.</summary>
    internal sealed class RecordingShell : IDesktopShell
    {
        /// <summary>
        /// Ordered log of show and page commands. Tests assert it is empty after refused requests
        /// and holds exactly one entry after a relayed import. SetInterfaceModeAsync does not add
        /// to it.
        /// </summary>
        internal readonly List<(string Command, JsonElement Arguments)> Calls = [];
        public DesktopWorkspaces Workspaces { get; } = new();
        /// <summary>
        /// Port 9 is only a default. Tests that need a live content host set the host's address
        /// through init.
        /// </summary>
        public Uri BaseAddress { get; init; } = new("http://127.0.0.1:9/");
        /// <summary>
        /// Same front-end copy as ShellTests, so page-serving paths find real files.
        /// </summary>
        public string BrowserRoot => ShellTests.EvteRiaRoot;
        /// <summary>
        /// Changed only by SetInterfaceModeAsync, which lets the pipe test see that hidden mode
        /// reached the shell.
        /// </summary>
        internal bool Visible = true;

        public Task<JsonElement> ShowAsync(string command, JsonElement arguments)
        {
            Calls.Add((command, arguments));
            // The reply echoes the command under "shown". The routing test reads it to learn which
            // show command workspace_open resolved to.
            return Task.FromResult(Json(new { ok = true, shown = command }));
        }

        public Task<JsonElement> SetInterfaceModeAsync(bool visible)
        {
            Visible = visible;
            return Task.FromResult(Json(new { ok = true, visible }));
        }

        public Task<JsonElement> RunPageCommandAsync(string command, JsonElement arguments)
        {
            Calls.Add((command, arguments));
            return Task.FromResult(Json(new { ok = true, page = command }));
        }

        /// <summary>
        /// A close is logged as the page command workspace_close_project, so it lands in Calls like
        /// any other page command.
        /// </summary>
        public Task<JsonElement> CloseProjectAsync(JsonElement arguments) => RunPageCommandAsync("workspace_close_project", arguments);
    }

    [Fact]
    public async Task AgentPipeServesInterfaceModeAndRelaysPageCommands()
    {
        var shell = new RecordingShell();
        // A fresh GUID per run keeps repeated or parallel runs from colliding on the same pipe
        // name.
        var pipeName = "brasarix-start-test-" + Guid.NewGuid().ToString("N");
        // Each request read from the pipe is passed to DispatchAgentAsync with the recording
        // shell. The bridge is disposed when the test ends, whatever the outcome.
        await using var bridge = new BrasaRixAgentBridge((command, arguments) => DesktopCommandRouter.DispatchAgentAsync(command, arguments, shell), pipeName);
        bridge.Start();
        var folder = Directory.CreateTempSubdirectory("brasarix-start-");
        try
        {
            // Spaces and parentheses in the name test the layer id built from it. The test expects
            // "Bus Stops (North)" to become bus_stops_north.
            var file = Path.Combine(folder.FullName, "Bus Stops (North).geojson");
            await File.WriteAllTextAsync(file, """{"type":"FeatureCollection","features":[]}""");
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits up to 10 000 ms for the bridge's server end to accept the connection.
            await pipe.ConnectAsync(10_000);
            // A buffer size of -1 takes the default. leaveOpen leaves the pipe to its own using,
            // so disposing the reader or writer does not close it first.
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, -1, leaveOpen: true);
            // UTF8Encoding(false) writes no byte-order mark, so the bridge's first line starts
            // with the JSON text. Without AutoFlush the request could stay buffered and
            // ReadLineAsync would wait for a reply that never comes.
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
            // One request line gets one reply line. Clone makes the returned element independent
            // of the parsed document.
            async Task<JsonElement> Send(object request)
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(request));
                return JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement.Clone();
            }

            var hidden = await Send(new { requestId = "1", command = "set_interface_mode", arguments = new { mode = "hidden" } });
            Assert.True(hidden.GetProperty("ok").GetBoolean());
            Assert.False(shell.Visible);
            // The reply carries back the caller's requestId, so an agent can match answers to
            // requests.
            Assert.Equal("1", hidden.GetProperty("requestId").GetString());

            // The adapter reads the file here; the page gets import_geojson with the content and
            // only the file name.
            var imported = await Send(new { requestId = "2", command = "import_geojson_file", arguments = new { filePath = file } });
            Assert.True(imported.GetProperty("ok").GetBoolean());
            // Single also proves that set_interface_mode recorded nothing and that the import
            // reached the shell only once.
            var (command, arguments) = Assert.Single(shell.Calls);
            Assert.Equal("import_geojson", command);
            Assert.Equal("bus_stops_north", arguments.GetProperty("layerId").GetString());
            // The page gets the parsed GeoJSON object, not the path sent over the pipe.
            Assert.Equal("FeatureCollection", arguments.GetProperty("geojson").GetProperty("type").GetString());

            // An unknown command is answered on the same connection with ok false and an error
            // naming it, not by dropping the pipe.
            var unknown = await Send(new { requestId = "3", command = "no_such_command" });
            Assert.False(unknown.GetProperty("ok").GetBoolean());
            Assert.Contains("no_such_command", unknown.GetProperty("error").GetString());
        }
        finally
        {
            // Deletes the folder and the GeoJSON file recursively, even when an assertion fails.
            folder.Delete(true);
        }
    }

    [Fact]
    public async Task RoutingRefusesWhatItCannotServe()
    {
        // Without a window, window and page commands are refused rather than dropped.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopCommandRouter.DispatchAsync("show_interface", Json(new { }), null));
        // get_status also needs the window, so with no shell it throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopCommandRouter.DispatchAsync("get_status", Json(new { }), null));
        var shell = new RecordingShell();
        // A known command with a bad argument, such as an unknown mode, throws
        // InvalidDataException. That separates it from the InvalidOperationException thrown when
        // something cannot be served.
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopCommandRouter.DispatchAsync("set_interface_mode", Json(new { mode = "minimised" }), shell));
        // workspace_open accepts only routes it recognises, so an unknown show command in route is
        // bad data.
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopCommandRouter.DispatchAsync("workspace_open", Json(new { route = "show_anything" }), shell));
        await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopCommandRouter.DispatchAsync("show_anything", Json(new { }), shell));
        // None of the refused requests reached the shell, not even partly.
        Assert.Empty(shell.Calls);

        // With a known route and a projectPath, workspace_open hands off to the show command.
        // RecordingShell's echo confirms which one.
        var opened = await DesktopCommandRouter.DispatchAsync("workspace_open", Json(new { route = "show_matrix_studio", projectPath = "p" }), shell);
        Assert.Equal("show_matrix_studio", opened.GetProperty("shown").GetString());
    }

    [Fact]
    public async Task WorkspaceCloseIsConfirmedOnlyByTheClosedEvent()
    {
        var shell = new RecordingShell();
        var requests = 0;
        // The fourth callback counts close requests and returns false, as a window would when it
        // declines to close. The other three do nothing here.
        var id = shell.Workspaces.Register("matrix", "Matrices", null,
            new DesktopWorkspaces.Controller(() => { }, () => { }, () => { }, () => { requests++; return Task.FromResult(false); }));
        var catalog = await DesktopCommandRouter.DispatchAsync("workspace_catalog", Json(new { }), shell);
        // The catalog lists the registered session under the id that Register returned.
        Assert.Equal(id, catalog.GetProperty("workspaces")[0].GetProperty("sessionId").GetString());

        // The close action asks the window once, through the callback, and reports closed false
        // because the callback returned false.
        var close = await DesktopCommandRouter.DispatchAsync("workspace_action", Json(new { sessionId = id, action = "close" }), shell);
        Assert.False(close.GetProperty("closed").GetBoolean());
        Assert.Equal(1, requests);
        // The status keeps "a close was requested" apart from "the window is closed". Only the
        // second one confirms a close.
        var status = await DesktopCommandRouter.DispatchAsync("workspace_close_status", Json(new { sessionId = id }), shell);
        Assert.True(status.GetProperty("closeRequested").GetBoolean());
        Assert.False(status.GetProperty("closed").GetBoolean());

        // MarkClosed stands in for the window's closed event. After it the status reports closed
        // and the catalog drops the session.
        shell.Workspaces.MarkClosed(id);
        status = await DesktopCommandRouter.DispatchAsync("workspace_close_status", Json(new { sessionId = id }), shell);
        Assert.True(status.GetProperty("closed").GetBoolean());
        catalog = await DesktopCommandRouter.DispatchAsync("workspace_catalog", Json(new { }), shell);
        Assert.Equal(0, catalog.GetProperty("workspaces").GetArrayLength());
        // A known but closed session refuses actions with InvalidOperationException, while an id
        // never registered gives InvalidDataException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopCommandRouter.DispatchAsync("workspace_action", Json(new { sessionId = id, action = "activate" }), shell));
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopCommandRouter.DispatchAsync("workspace_close_status", Json(new { sessionId = "unknown" }), shell));
    }

    [Fact]
    public void CommandLineModesParseAsTheirCallersPassThem()
    {
        // The cold study-area mode takes exactly three following values in order; with two it
        // throws ArgumentException.
        var cold = DesktopOptions.Parse(["--self-test-study-area-cold", "project", "expected.json", "evidence.json"]);
        Assert.Equal(["project", "expected.json", "evidence.json"], cold.StudyAreaCold);
        Assert.True(DesktopOptions.Parse(["--self-test"]).SelfTest);
        Assert.Throws<ArgumentException>(() => DesktopOptions.Parse(["--self-test-study-area-cold", "project", "expected.json"]));
        // --run-microsimulation alone and --agent-pipe without a name both throw ArgumentException
        // instead of taking defaults.
        Assert.Throws<ArgumentException>(() => DesktopOptions.Parse(["--run-microsimulation"]));
        Assert.Throws<ArgumentException>(() => DesktopOptions.Parse(["--agent-pipe"]));
    }

    [Fact]
    public void InstalledFrontEndOutranksTheCallersCheckout()
    {
        // Builds an install folder with a bundled EvteRiaRoot and a checkout with
        // EvteRia/EvteRiaRoot. Each holds index.html and Configurations/CONFIGURATION_BRASARIX.js,
        // the files a root must have.
        var root = Directory.CreateTempSubdirectory("brasarix-root-");
        try
        {
            var installed = Path.Combine(root.FullName, "installed");
            var workspace = Path.Combine(root.FullName, "workspace");
            var bundled = Path.Combine(installed, "EvteRiaRoot");
            var local = Path.Combine(workspace, "EvteRia", "EvteRiaRoot");
            foreach (var candidate in new[] { bundled, local })
            {
                Directory.CreateDirectory(Path.Combine(candidate, "Configurations"));
                File.WriteAllText(Path.Combine(candidate, "index.html"), "fixture");
                File.WriteAllText(Path.Combine(candidate, "Configurations", "CONFIGURATION_BRASARIX.js"), "fixture");
            }
            // Find(explicit, installed, workspace): no explicit path picks the bundled root. An
            // explicit root wins over the bundle. With no bundle the checkout is used. An explicit
            // folder lacking the two files throws DirectoryNotFoundException.
            Assert.Equal(bundled, EvteRiaRootLocator.Find(null, installed, workspace));
            Assert.Equal(local, EvteRiaRootLocator.Find(local, installed, workspace));
            Assert.Equal(local, EvteRiaRootLocator.Find(null, Path.Combine(root.FullName, "unbundled"), workspace));
            Assert.Throws<DirectoryNotFoundException>(() => EvteRiaRootLocator.Find(workspace, installed, workspace));
        }
        finally
        {
            root.Delete(true);
        }
    }

    [Fact]
    public async Task ContentHostServesOnlyTheShippedStudioFiles()
    {
        // Uses the shipped front end, so only files actually present under results-studio can be
        // served.
        await using var host = await EvteRiaContentHost.StartAsync(EvteRiaRootLocator.Find(ShellTests.EvteRiaRoot));
        using var client = new HttpClient { BaseAddress = host.BaseAddress };
        using var script = await client.GetAsync("/results-studio/lab-shell.js");
        Assert.True(script.IsSuccessStatusCode);
        Assert.Contains("lab-shell-command", await script.Content.ReadAsStringAsync());
        // The script is sent as text/javascript, the type the page needs to run it as a script.
        Assert.Equal("text/javascript", script.Content.Headers.ContentType?.MediaType);
        // A missing file gives 404, and so does an existing file name placed under a deeper path.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.GetAsync("/results-studio/not-shipped.js")).StatusCode);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.GetAsync("/results-studio/Results/lab-shell.js")).StatusCode);
        // The page carries the desktop's entries that ask the routing for modules and studios.
        var page = await client.GetStringAsync("/");
        Assert.Contains("list_module_projects", page);
        // The page contains the exact open_module call for parking_design, quote style included,
        // as text.
        Assert.Contains("'open_module',{moduleType:'parking_design'}", page);
    }

    [Fact]
    public async Task RoutingHandsAssignmentMethodsToTheAssignmentCommands()
    {
        // No window is needed: the page or agent gets the same catalogue the static studies use.
        var methods = await DesktopCommandRouter.DispatchAsync("assignment_methods", Json(new { }), null);
        Assert.True(methods.GetProperty("ok").GetBoolean());
        var catalog = methods.GetProperty("catalog");
        Assert.True(catalog.GetProperty("methods").GetArrayLength() > 0);
        // The catalogue's default periodHours is 2, and at least one method is listed.
        Assert.Equal(2, catalog.GetProperty("defaults").GetProperty("periodHours").GetInt32());
    }

    [Fact]
    public async Task RoutingAsksTheNativeAgentServiceFirst()
    {
        // Works without a window and names the agent contract. get_workspace_safety is listed as
        // desktop-exclusive.
        var capabilities = await DesktopCommandRouter.DispatchAsync("get_native_capabilities", Json(new { }), null);
        Assert.Equal("brasarix.agent.v1", capabilities.GetProperty("contract").GetString());
        Assert.Contains(capabilities.GetProperty("desktopExclusiveCommands").EnumerateArray(), command => command.GetString() == "get_workspace_safety");
    }

    /// <summary>
    /// Gives each test its own prefixed temp folder and deletes it recursively, even when the body
    /// throws.
    /// </summary>
    private static async Task InTemp(string name, Func<string, Task> body)
    {
        var folder = Directory.CreateTempSubdirectory("brasarix-" + name + "-");
        try { await body(folder.FullName); }
        finally { folder.Delete(true); }
    }

    [Fact]
    public void RecentProjectCatalogSelfTestPasses() => RecentProjectCatalogTests.Run();

    [Fact]
    public Task UncommittedChunkedSaveLeavesTheCommittedProjectReadable() => InTemp("crash-child", async folder =>
    {
        // Creates a real project from an empty model. Its ProjectDirectory and Revision are what
        // the child and the inspection below use.
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "crash", "Crash child", Json(new { }));
        // The child holds its replace open for ever, as the process a parent ends from outside.
        var child = ProjectSaveCrashChildTests.RunAsync(project.ProjectDirectory);
        var ready = Path.Combine(project.ProjectDirectory, "child-ready.txt");
        // Polls every 50 ms, at most 200 times (about 10 s). It stops early once the ready file
        // appears or the child task has finished.
        for (var wait = 0; !File.Exists(ready) && !child.IsCompleted && wait < 200; wait++) await Task.Delay(50);
        // The child must still be mid-replace when the parent inspects. Otherwise the check below
        // would not be reading around an uncommitted save.
        Assert.False(child.IsCompleted);
        Assert.True(File.Exists(ready));
        // While the replace is uncommitted, inspection still reports the revision from creation.
        Assert.Equal(project.Revision, (await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory)).Revision);
    });

    [Fact]
    public Task RoutingHandsCalendarAndTransitDesignToTheirServices() => InTemp("route-transit", async folder =>
    {
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "route-transit", "Route transit", Json(new { }));
        // The expected project id and revision act as a guard. The matching pair returns an empty
        // run list, and revision + 1 throws InvalidOperationException.
        var catalog = await DesktopCommandRouter.DispatchAsync("calendar_catalog", Json(new
        {
            projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision
        }), null);
        Assert.Equal(0, catalog.GetProperty("runs").GetArrayLength());
        await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopCommandRouter.DispatchAsync("calendar_catalog", Json(new
        {
            projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision + 1
        }), null));
        var designs = await DesktopCommandRouter.DispatchAsync("transit_design_catalog", Json(new { projectPath = project.ProjectDirectory }), null);
        // An empty design list shows as "[]" somewhere in the reply.
        Assert.Contains("[]", designs.GetRawText());
    });

    [Fact]
    public Task RoutingOpensAProjectForTheMapAndAnswersItsViewport() => InTemp("route-map", async folder =>
    {
        // Two nodes at longitude 11.00 and 11.01, latitude 42.7, and one road link between them.
        // That is three features in all.
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "route-map", "Route map", Json(new
        {
            nodes = new[] { 0, 1 }.Select(i => new { properties = new { id = "n" + i }, geometry = new { type = "Point", coordinates = new[] { 11 + i * .01, 42.7 } } }),
            links = new[] { new { properties = new { id = "l0", kind = "road" }, geometry = new { type = "LineString", coordinates = new[] { new[] { 11, 42.7 }, new[] { 11.01, 42.7 } } } } },
        }));
        var path = Json(new { projectPath = project.ProjectDirectory });
        // The map is served by the window's content host, so opening needs the window.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopCommandRouter.DispatchAsync("open_project_path", path, null));
        await using var host = await EvteRiaContentHost.StartAsync(EvteRiaRootLocator.Find(ShellTests.EvteRiaRoot));
        // Opening succeeds only with a shell whose BaseAddress is a live content host. The reply
        // reports the project's revision and a node count of 2.
        var opened = await DesktopCommandRouter.DispatchAsync("open_project_path", path, new RecordingShell { BaseAddress = host.BaseAddress });
        var rendering = opened.GetProperty("renderingProjection");
        Assert.Equal(project.Revision, opened.GetProperty("revision").GetInt64());
        Assert.Equal(2, rendering.GetProperty("collectionCounts").GetProperty("nodes").GetInt64());
        // The opened project is among the recent projects the home page lists.
        Assert.Contains((await DesktopCommandRouter.DispatchAsync("list_projects", Json(new { }), null)).GetProperty("projects").EnumerateArray(), p => p.GetProperty("projectId").GetString() == project.ProjectId);
        // The box 10.9–11.1 by 42.6–42.8 holds both nodes and the link, so nodes 2 + links 1 = 3
        // features, well under maximumFeatures 100.
        var box = new { projectPath = project.ProjectDirectory, west = 10.9, south = 42.6, east = 11.1, north = 42.8, collections = new[] { "nodes", "links" }, maximumFeatures = 100 };
        var viewport = await DesktopCommandRouter.DispatchAsync("query_project_viewport", Json(box), null);
        Assert.Equal(3, viewport.GetProperty("featureCount").GetInt32());
        // The endpoint registered for the page serves the same revision.
        using var client = new HttpClient();
        // The viewport URL comes from the open reply. POSTing the same box to it gives the same
        // count and the same revision as the routed query.
        using var served = await client.PostAsync(rendering.GetProperty("viewport").GetString(), new StringContent(JsonSerializer.Serialize(box), Encoding.UTF8, "application/json"));
        using var page = JsonDocument.Parse(await served.Content.ReadAsStringAsync());
        Assert.Equal(3, page.RootElement.GetProperty("featureCount").GetInt32());
        Assert.Equal(project.Revision, page.RootElement.GetProperty("revision").GetInt64());
    });

    [Fact]
    public async Task RoutingServesTheGuidedStudyAreaSteps()
    {
        var capability = await DesktopCommandRouter.DispatchAsync("automatic_zoning_capability", Json(new { }), null);
        Assert.True(capability.GetProperty("ok").GetBoolean());
        // The zoning capability reports a positive maximum chunk size that callers can use to
        // split uploads.
        Assert.True(capability.GetProperty("maxChunkBytes").GetInt32() > 0);
        var cancel = await DesktopCommandRouter.DispatchAsync("cancel_desktop_guided_model", Json(new { runId = "guided-none" }), null);
        // Cancelling a run that does not exist returns cancellationRequested false rather than
        // throwing.
        Assert.False(cancel.GetProperty("cancellationRequested").GetBoolean());
        // The guided build needs the window's content host; the steps refuse incomplete requests.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopCommandRouter.DispatchAsync("build_desktop_guided_model", Json(new { }), null));
        // A region alone is an incomplete request, and a bbox of only two numbers is refused. Both
        // throw InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopCommandRouter.DispatchAsync("prepare_regional_pbf_study_area", Json(new { region = "ITC4" }), null));
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopCommandRouter.DispatchAsync("fetch_european_lau_items", Json(new { bbox = new[] { 9.0, 45.0 } }), null));
    }

    [Fact]
    public Task ContentHostServesTheOsmFormAndImporterComposed() => InTemp("osm-scripts", async root =>
    {
        // Builds a minimal root: the real index.html plus stub OSM.js and ImportOSM.js files.
        File.Copy(Path.Combine(ShellTests.EvteRiaRoot, "index.html"), Path.Combine(root, "index.html"));
        Directory.CreateDirectory(Path.Combine(root, "GIS", "DataSources"));
        Directory.CreateDirectory(Path.Combine(root, "TransportModel"));
        // The stub form has one schema entry and a guidedStudyArea popup. The served text must
        // contain osmRoadOnly and openBrasaRixConstructionOptions, which the stub lacks, so the
        // host changes the file as it serves it.
        File.WriteAllText(Path.Combine(root, "GIS", "DataSources", "OSM.js"), "const schema = [\r\n      {\r\n        id: \"osmTransportNetwork\",\r\n      }];\r\nconst popup = {buttons: guidedStudyArea ? [{text: \"#Import\"}] : []};\r\n");
        // This importer stub contains none of the text the host needs to find, so serving it must
        // fail.
        File.WriteAllText(Path.Combine(root, "TransportModel", "ImportOSM.js"), "async function importOSM(tag, callBack) {}\n");
        await using var host = await EvteRiaContentHost.StartAsync(root);
        using var client = new HttpClient { BaseAddress = host.BaseAddress };
        var form = await client.GetStringAsync("/GIS/DataSources/OSM.js");
        Assert.Contains("id: \"osmRoadOnly\"", form);
        Assert.Contains("openBrasaRixConstructionOptions", form);
        // An importer without the regional extract anchors fails rather than being served unpatched.
        Assert.Equal(System.Net.HttpStatusCode.InternalServerError, (await client.GetAsync("/TransportModel/ImportOSM.js")).StatusCode);
    });

    [Fact]
    public Task ContentHostServesAnOpenedEvteRiaLab() => InTemp("evteria-lab", async folder =>
    {
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "lab-host", "Lab host", Json(new { }));
        // Opens a lab session for "bikes". Its Token forms the URL prefix under /evteria-labs/.
        var session = await EvteRiaLabs.OpenAsync(project.ProjectDirectory, "bikes");
        try
        {
            await using var host = await EvteRiaContentHost.StartAsync(EvteRiaRootLocator.Find(ShellTests.EvteRiaRoot));
            using var client = new HttpClient { BaseAddress = host.BaseAddress };
            var page = await client.GetStringAsync("/evteria-labs/" + session.Token + "/index.html");
            // The served index refers to its own token path and to the bikes configuration script.
            Assert.Contains("/evteria-labs/" + session.Token, page);
            Assert.Contains("CONFIGURATION_THEBIKENET.js", page);
            // A token with no open session gives 404.
            Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.GetAsync("/evteria-labs/unknown/index.html")).StatusCode);
        }
        finally
        {
            // Closes the session even when an assertion fails, so the token does not outlive the
            // test.
            EvteRiaLabs.Close(session);
        }
    });

    [Fact]
    public void LabPageActivityNeedsAnIdAndAKnownState()
    {
        // A GUID in the prefix keeps this test's activities apart from any others. ClearPrefix
        // removes them at the end.
        var prefix = "browser:test:" + Guid.NewGuid().ToString("N") + ":";
        StudioActivityStatus.Apply(prefix, """{"id":"load","title":"Campagna","message":"Lettura","state":"running"}""");
        // The same id moves from running to completed, so updates go to an existing entry by id.
        StudioActivityStatus.Apply(prefix, """{"id":"load","message":"done","state":"completed","retainCompletion":false}""");
        // An activity without an id, or with an unknown state such as "paused", throws
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => StudioActivityStatus.Apply(prefix, """{"title":"Campagna","state":"running"}"""));
        Assert.Throws<InvalidDataException>(() => StudioActivityStatus.Apply(prefix, """{"id":"load","state":"paused"}"""));
        StudioActivityStatus.ClearPrefix(prefix);
    }

    [Fact]
    public Task RoutingHandsTheStudioFamiliesToTheirServices() => InTemp("route-studios", async folder =>
    {
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "route-studios", "Route studios", Json(new { }));
        var arguments = Json(new { projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision });
        // Freight, worksites, hydraulic and day-study catalogues on a new empty project each
        // return an empty list.
        Assert.Equal(0, (await DesktopCommandRouter.DispatchAsync("freight_catalog", arguments, null)).GetProperty("runs").GetArrayLength());
        Assert.Equal(0, (await DesktopCommandRouter.DispatchAsync("worksites_catalog", arguments, null)).GetProperty("scenarios").GetArrayLength());
        Assert.Equal(0, (await DesktopCommandRouter.DispatchAsync("hydraulic_catalog", arguments, null)).GetProperty("models").GetArrayLength());
        Assert.Equal(0, (await DesktopCommandRouter.DispatchAsync("day_study_catalog", arguments, null)).GetProperty("studies").GetArrayLength());
        // Terrain needs the saved network's study extent; every studio needs the project named.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopCommandRouter.DispatchAsync("terrain_catalog", arguments, null));
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopCommandRouter.DispatchAsync("flood_catalog", Json(new { }), null));
    });

    // The library shipped beside the program: the zipped project with nodes, links, zones and a
    // published matrix, and the catalogue that names the archive and every file by its SHA-256.
    [Fact]
    public Task ReferenceProjectSelfTestPasses() => InTemp("reference", folder => ReferenceProjectTests.RunAsync(ReferenceProjectLibrary.Library, Path.Combine(folder, "output")));

    [Fact]
    public void UpdateOffersFollowTheReleaseRules()
    {
        // 64 characters is the length of a hex SHA-256 digest. Each digit gives a distinct,
        // well-formed hash.
        string Hash(char digit) => new(digit, 64);
        var installed = new Version(1, 4, 2);
        var payload = new string('a', 16);
        // The full client is 1000 bytes and the delta from 1.4.2 is 200 bytes, so the delta is the
        // smaller offer.
        var client = new StudioReleaseUpdates.Package("BrasaRix-1.5.0-win-x64.zip", 1000, Hash('1'));
        var delta = new StudioReleaseUpdates.PartialPackage("1.4.2", payload + new string('b', 48), "BrasaRix-1.4.2-to-1.5.0-win-x64-update.zip", 200, Hash('2'));
        // Each release has the full client, an optional CUDA package, a hash and the single delta.
        // The two trailing nulls are left empty in every case.
        StudioReleaseUpdates.Release Release(string version, StudioReleaseUpdates.Package full) => new(version, "preview", "Windows x64", full,
            new("BrasaRix-" + version + "-optional-cuda.zip", 10, Hash('3')), Hash('4'), [delta], null, null);
        // The smaller delta from exactly the installed version wins; from another version the full client.
        Assert.Equal(delta.File, Assert.Single(StudioReleaseUpdates.Select(Release("1.5.0", client), installed, payload, null, null)).Package.File);
        Assert.Equal(client.File, Assert.Single(StudioReleaseUpdates.Select(Release("1.5.0", client), new Version(1, 4, 1), payload, null, null)).Package.File);
        // An older release or an invalid client offers nothing; the same version still offers a changed CUDA runtime.
        Assert.Empty(StudioReleaseUpdates.Select(Release("1.4.0", client), installed, payload, null, null));
        Assert.Empty(StudioReleaseUpdates.Select(Release("1.5.0", client with { Sha256 = Hash('A') }), installed, payload, null, null));
        // The same version with a non-null last argument offers exactly one update, for the Torch
        // component.
        Assert.Equal(StudioReleaseUpdates.Component.Torch, Assert.Single(StudioReleaseUpdates.Select(Release("1.4.2", client), installed, payload, null, Hash('5'))).Component);
        // A client package with deflated entries unpacks its setup and payload.
        string stage = Directory.CreateTempSubdirectory("brasarix-update-").FullName, package = Path.Combine(stage, client.File);
        using (var archive = System.IO.Compression.ZipFile.Open(package, System.IO.Compression.ZipArchiveMode.Create))
            foreach (var name in new[] { "BrasaRixSetup.exe", "BrasaRix.Payload.zip" })
                using (var entry = new StreamWriter(archive.CreateEntry("BrasaRix-1.5.0-win-x64/" + name).Open())) entry.Write(new string('x', 4096));
        // The setup and payload are extracted flat into the stage folder. The payload keeps all
        // 4096 bytes.
        StudioUpdateInstallation.ExtractSetup(package, stage, "BrasaRixSetup.exe", "BrasaRix.Payload.zip");
        Assert.Equal(4096, new FileInfo(Path.Combine(stage, "BrasaRix.Payload.zip")).Length);
    }

    [Fact]
    public Task PedestrianNodeFeedExportsOnlyFromTheUnchangedProject() => InTemp("node-feed", async folder =>
    {
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "feed", "Feed", Json(new { }));
        // This format and anchor are what the export accepts. The anchor id is what the written
        // file must keep.
        var feed = new { format = "brasarix.pedestrian-node-feed.v1", anchor = new { kind = "stop", id = "s1", name = "Stop" } };
        // A stale revision throws InvalidOperationException and a wrong feed format throws
        // InvalidDataException. The check below shows neither created the output folder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopCommandRouter.DispatchAsync("export_pedestrian_node_feed", Json(new
        {
            projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision + 1, feed
        }), null));
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopCommandRouter.DispatchAsync("export_pedestrian_node_feed", Json(new
        {
            projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, feed = new { format = "other" }
        }), null));
        Assert.False(Directory.Exists(Path.Combine(project.ProjectDirectory, "pedestrian-studies")));
        // The unchanged project's feed lands in the anchor's node-focus folder beside the project.
        var exported = await DesktopCommandRouter.DispatchAsync("export_pedestrian_node_feed", Json(new
        {
            projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, feed
        }), null);
        string written = exported.GetProperty("outputPath").GetString()!;
        // The file is written under pedestrian-studies in the project folder, with a name starting
        // "node-".
        Assert.StartsWith(Path.Combine(project.ProjectDirectory, "pedestrian-studies", "node-"), written);
        Assert.Equal("s1", JsonDocument.Parse(File.ReadAllText(written)).RootElement.GetProperty("anchor").GetProperty("id").GetString());
    });

    [Fact]
    public Task RoutingHandsTheCollaborationFileOperationsToTheirService() => InTemp("route-collaboration", async folder =>
    {
        // The relay copy carries its project id, and content.revision 3 is read back later.
        var copy = new { format = "brasarix-local-relay-v1", projectId = "p1", content = new { revision = 3 } };
        var written = await DesktopCommandRouter.DispatchAsync("write-working-copy", Json(new { folderPath = folder, projectId = "p1", value = copy }), null);
        // The reply text serves as the failure message, so a refused write shows its reason.
        Assert.True(written.GetProperty("ok").GetBoolean(), written.ToString());
        var read = await DesktopCommandRouter.DispatchAsync("read-working-copy", Json(new { folderPath = folder }), null);
        // The read reply wraps the stored value, hence value.value before content.
        Assert.Equal(3, read.GetProperty("value").GetProperty("value").GetProperty("content").GetProperty("revision").GetInt32());
        // Another project's copy never replaces this one, and a recovery export never overwrites a file.
        var other = await DesktopCommandRouter.DispatchAsync("write-working-copy", Json(new { folderPath = folder, projectId = "p2", value = copy with { projectId = "p2" } }), null);
        // A copy for another project is refused with ok false, not an exception.
        Assert.False(other.GetProperty("ok").GetBoolean());
        string recovery = Path.Combine(folder, "recovery.json");
        Assert.True((await DesktopCommandRouter.DispatchAsync("export-recovery-copy", Json(new { filePath = recovery, projectId = "p1", value = copy }), null)).GetProperty("ok").GetBoolean());
        // The second export to the same file is refused with ok false, so an existing file is
        // kept.
        Assert.False((await DesktopCommandRouter.DispatchAsync("export-recovery-copy", Json(new { filePath = recovery, projectId = "p1", value = copy }), null)).GetProperty("ok").GetBoolean());
    });

    [Fact]
    public Task ProjectOverviewListsTheProjectAndRefusesAnotherOne() => InTemp("overview", async folder =>
    {
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "overview", "Overview", Json(new { }));
        // Read returns a node indexed by property name, with ok and the project's current
        // revision.
        var overview = ProjectOverview.Read(project.ProjectDirectory, project.ProjectId);
        Assert.True(overview["ok"]!.GetValue<bool>());
        Assert.Equal(project.Revision, overview["revision"]!.GetValue<long>());
        // Asking for a different project id throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ProjectOverview.Read(project.ProjectDirectory, "another"));
    });

    [Fact]
    public Task PageSaveReplacesTheProjectThroughTheRoutingAndTheOverviewReadsIt() => InTemp("route-save", async folder =>
    {
        // Builds a road link from longitude x to x + .01 at latitude 42. The project starts with
        // l1 only.
        static object Link(string id, double x) => new { type = "Feature", properties = new { id, ltyp = "road", tail = "a", head = "b" }, geometry = new { type = "LineString", coordinates = new[] { new[] { x, 42.0 }, new[] { x + .01, 42.0 } } } };
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "route-save", "Route save", Json(new { links = new[] { Link("l1", 11) } }));
        Task<JsonElement> Send(string command, object arguments) => DesktopCommandRouter.DispatchAsync(command, Json(arguments), null);
        // The replace is checked against the current revision. The returned writeSessionId ties
        // every later append to this replace.
        var sessionId = (await Send("begin_project_replace", new { projectPath = project.ProjectDirectory, expectedRevision = project.Revision, totalEntities = 2 })).GetProperty("writeSessionId").GetString();
        await Send("append_project_field", new { sessionId, name = "infos", ordinal = 0, value = new { title = "Saved" } });
        // Replaces the links with l1 and l2. Field and collection ordinals 0, 1 and 2 give infos,
        // links and manifest their order.
        await Send("append_project_collection", new { sessionId, collection = "links", valueKind = "array", propertyOrdinal = 1, startOrdinal = 0, value = new[] { Link("l1", 11), Link("l2", 12) }, firstChunk = true });
        // A long value goes in hashed chunks.
        const string text = "{\"note\":\"chunked\"}";
        // Lowercase hex SHA-256 of the UTF-8 bytes. The text is ASCII, so text.Length equals its
        // byte count for totalBytes.
        var sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        await Send("begin_project_value", new { sessionId, kind = "field", name = "manifest", ordinal = 2 });
        await Send("append_project_value", new { sessionId, sequence = 0, text, sha256 });
        await Send("complete_project_value", new { sessionId, chunks = 1, totalBytes = text.Length });
        // Completing the replace commits it and raises the revision by exactly one.
        var saved = await Send("complete_project_replace", new { sessionId });
        Assert.Equal(project.Revision + 1, saved.GetProperty("revision").GetInt64());
        var model = (await BrasaRixProjectStore.LoadAsync(project.ProjectDirectory)).Model;
        Assert.Equal(2, model.GetProperty("links").GetArrayLength());
        Assert.Equal("Saved", model.GetProperty("infos").GetProperty("title").GetString());
        Assert.Equal("chunked", model.GetProperty("manifest").GetProperty("note").GetString());
        // An aborted replace leaves the saved revision, and the page's overview reads it.
        sessionId = (await Send("begin_project_replace", new { projectPath = project.ProjectDirectory, expectedRevision = project.Revision + 1, totalEntities = 0 })).GetProperty("writeSessionId").GetString();
        await Send("abort_project_replace", new { sessionId });
        var overview = await Send("project_overview", new { projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId });
        // After the abort, the overview still reads revision + 1 and the aborted session id is
        // rejected.
        Assert.Equal(project.Revision + 1, overview.GetProperty("revision").GetInt64());
        await Assert.ThrowsAsync<InvalidDataException>(() => Send("append_project_field", new { sessionId, name = "infos", ordinal = 0, value = new { } }));
    });
}

/// <summary>The examples folder and the working folder of the current user, made for the test: the
/// home folders are swapped, so these run with no other test.</summary>
[Collection("alone")]
public sealed class ReferenceProjectRoutingTests
{
    /// <summary>
    /// Same helper as in StartTests: anonymous object to JsonElement.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Runs the body with HOME and both XDG folders pointed into a temp home. The previous values
    /// are saved and restored afterwards, and a null value removes the variable again.
    /// </summary>
    private static async Task InHome(Func<string, Task> body)
    {
        var home = Directory.CreateTempSubdirectory("brasarix-home-").FullName;
        var previous = new[] { "HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME" }.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        try
        {
            // The user's folders are read only where they exist.
            Environment.SetEnvironmentVariable("HOME", home);
            // The data folder is created but the config folder is not, so the code must cope with
            // a missing one.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            await body(home);
        }
        finally
        {
            foreach (var (name, value) in previous) Environment.SetEnvironmentVariable(name, value);
            // Pooled SQLite connections can keep database files open. Clearing the pools first
            // lets the temp home be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public Task CreateReferenceProjectCopiesTheShippedLibraryOutsideTheProgramFolder() => InHome(async home =>
    {
        var work = Path.Combine(home, "work");
        // Creates the example project in the given working folder. It lands in "Progetto di
        // esempio", its marker file names the reference id, and it holds one matrix run.
        var created = await DesktopCommandRouter.DispatchAsync("create_reference_project", Json(new { workingDirectory = work }), null);
        var directory = created.GetProperty("projectDirectory").GetString()!;
        Assert.Equal(Path.Combine(work, "Progetto di esempio"), directory);
        Assert.Equal("reference", JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "REFERENCE_PROJECT.json"))).RootElement.GetProperty("referenceId").GetString());
        Assert.Single((await MatrixStore.CatalogAsync(directory)).Runs);
        // A working folder inside the program folder is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopCommandRouter.DispatchAsync("create_reference_project",
            Json(new { workingDirectory = Path.Combine(AppContext.BaseDirectory, "projects") }), null));
    });

    [Fact]
    public Task LocalProjectsSeedTheExamplesFolderOnce() => InHome(async home =>
    {
        // Each call lists the local projects. The first call seeds one example under
        // Documents/BrasaRix/Examples.
        async Task<JsonElement[]> Projects() => (await DesktopCommandRouter.DispatchAsync("local_projects", Json(new { }), null)).GetProperty("projects").EnumerateArray().ToArray();
        var seeded = Assert.Single(await Projects());
        Assert.Equal("Progetto di esempio", seeded.GetProperty("name").GetString());
        Assert.StartsWith(Path.Combine(home, "Documents", "BrasaRix", "Examples"), seeded.GetProperty("location").GetString());
        // The seed is not repeated, even once the copy is gone.
        Directory.Delete(seeded.GetProperty("location").GetString()!, true);
        // After the seeded copy is deleted, the next listing is empty, so the seeding is not
        // repeated.
        Assert.Empty(await Projects());
    });
}

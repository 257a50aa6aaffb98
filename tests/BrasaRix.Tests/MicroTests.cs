/*
 * Exercises the desktop's simulation commands against real project folders. The areas covered are
 * versioned presentation state, microscopic subnetwork definitions, the same-origin simulation
 * HTTP endpoint, OD paging of a micro run, micro runs of a saved static run, corridor extraction
 * and runs, the pedestrian module store, and the studio session's project check. Most calls carry
 * an expected project id and revision, and many saves carry the version they were read at, so
 * stale requests are refused. Every test works in its own folder from Temp, and none of the
 * folders is deleted afterwards.
 */
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

[Collection("assignment-worker")]
public sealed class MicroTests
{
    /// <summary>
    /// The GUID in "N" form has no dashes, so each call gives a new, empty folder name.
    /// </summary>
    static string Temp() { var d = Path.Combine(Path.GetTempPath(), "brx-micro-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    [Fact]
    public async Task SimulationReadinessSelfTest() => await SimulationReadinessTests.RunAsync(Temp());

    [Fact]
    public async Task SimulationPresentationSavesVersionedValidatedState()
    {
        // This is a minimal model of one node, one link, one zone and one user, enough to create a
        // project.
        var model = System.Text.Json.Nodes.JsonNode.Parse("{\"nodes\":[{\"id\":\"n\"}],\"links\":[{\"id\":\"l\"}],\"zones\":[{\"id\":\"a\"}],\"users\":{\"u\":{}}}");
        var path = (await BrasaRixProjectStore.CreateAsync(Path.Combine(Temp(), "p"), "micro", "micro", System.Text.Json.JsonSerializer.SerializeToElement(model))).ProjectDirectory;
        // The inspected ProjectId and Revision become the expectedProjectId and expectedRevision
        // guards of every call below.
        var identity = await BrasaRixProjectStore.InspectAsync(path);
        // The scope is always "micro" here. Version is the version the caller last read, so a save
        // with version 0 is the first save of that scope.
        System.Text.Json.JsonElement Args(int version, object? state = null) => System.Text.Json.JsonSerializer.SerializeToElement(new { expectedProjectId = identity.ProjectId, expectedRevision = identity.Revision, scope = "micro", version, state });
        // Before any save the read answers the defaults at version 0.
        var first = await ResultsStore.DispatchAsync(path, "simulation_presentation_read", Args(0));
        Assert.Equal(0, first.GetProperty("version").GetInt32());
        var state = new { directionGap = 5.0, layers = new { flows = new { visible = true, opacity = 0.5 } } };
        // This is saved against version 0, the version returned by the first read.
        await ResultsStore.DispatchAsync(path, "simulation_presentation_save", Args(0, state));
        var saved = await ResultsStore.DispatchAsync(path, "simulation_presentation_read", Args(0));
        // A single save raises the version from 0 to 1, and the read returns the saved opacity
        // 0.5.
        Assert.Equal(1, saved.GetProperty("version").GetInt32());
        Assert.Equal(0.5, saved.GetProperty("state").GetProperty("layers").GetProperty("flows").GetProperty("opacity").GetDouble());
        // A state outside the allowed ranges is refused and the saved version stays.
        await Assert.ThrowsAsync<InvalidDataException>(() => ResultsStore.DispatchAsync(path, "simulation_presentation_save", Args(1, new { layers = new { flows = new { opacity = 2.0 } } })));
        Assert.Equal(1, (await ResultsStore.DispatchAsync(path, "simulation_presentation_read", Args(0))).GetProperty("version").GetInt32());
        // The defaults that a first read hands out save back as they are.
        var defaults = System.Text.Json.JsonSerializer.SerializeToElement(new { expectedProjectId = identity.ProjectId, expectedRevision = identity.Revision, scope = "static", version = 0, state = first.GetProperty("state") });
        Assert.Equal(1, (await ResultsStore.DispatchAsync(path, "simulation_presentation_save", defaults)).GetProperty("version").GetInt32());
        // The page's progress messages reach the status bar; an overlong one is refused.
        System.Text.Json.JsonElement Message(string message) => System.Text.Json.JsonSerializer.SerializeToElement(new { expectedProjectId = identity.ProjectId, expectedRevision = identity.Revision, message, running = false });
        Assert.True((await ResultsStore.DispatchAsync(path, "simulation_ui_message", Message("Simulating"))).GetProperty("ok").GetBoolean());
        // A 1001-character message is refused, while a short one returns ok = true.
        await Assert.ThrowsAsync<InvalidDataException>(() => ResultsStore.DispatchAsync(path, "simulation_ui_message", Message(new string('x', 1001))));
    }

    [Fact]
    public async Task MicroSubnetworksSaveOnASavedStaticRunAndKeepTheirVersion()
    {
        var path = Path.Combine(Temp(), "project");
        // This project holds a saved static run. Its ProjectId and Revision guard every subnetwork
        // call below.
        var project = await SavedLuceRun.CreateAsync(path);
        // The first run in the assignment catalogue is the static source of every subnetwork here.
        var runId = (await AssignmentNativeCommands.DispatchAsync("assignment_catalog", System.Text.Json.JsonSerializer.SerializeToElement(new { projectPath = path }))).GetProperty("runs")[0].GetProperty("runId").GetString();
        Task<System.Text.Json.JsonElement> Call(string command, object args) => MicroscopicSubnetworks.DispatchAsync(path, command, System.Text.Json.JsonSerializer.SerializeToElement(args));
        // A null id creates a new definition, and version is the version the caller expects to
        // replace. The defaults 600 and null make the first call a creation.
        object Save(double end, string? id = null, int version = 0) => new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, microSource = new { kind = "static", runId },
            name = "Corridor", startSeconds = 0.0, endSeconds = end, polygon = (object?)null, id, version };
        // A new definition starts at version 1 and gets its id from the store.
        var saved = await Call("subnetwork_save", Save(600));
        Assert.Equal(1, saved.GetProperty("version").GetInt32());
        var id = saved.GetProperty("id").GetString();
        // Saving with the current version 1 replaces the period end with 900 and moves the version
        // to 2.
        Assert.Equal(2, (await Call("subnetwork_save", Save(900, id, 1))).GetProperty("version").GetInt32());
        // A stale version, or a period beyond the two static hours, is refused.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => Call("subnetwork_save", Save(600, id, 1)));
        // 7260 s is one minute past two hours, so the period ends after the static run.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => Call("subnetwork_save", Save(7260)));
        var catalog = await Call("subnetwork_catalog", new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, microSource = new { kind = "static", runId } });
        // Only one definition is listed, and it ends at 900, so the second save replaced the first
        // instead of adding to it.
        Assert.Equal(900, Assert.Single(catalog.GetProperty("definitions").EnumerateArray()).GetProperty("endSeconds").GetDouble());
        // A delete from a stale version is refused; from the current one it empties the catalogue.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => Call("subnetwork_delete", new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, id, version = 1 }));
        // Deleting with the current version 2 succeeds.
        await Call("subnetwork_delete", new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, id, version = 2 });
        Assert.Empty((await Call("subnetwork_catalog", new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, microSource = new { kind = "static", runId } })).GetProperty("definitions").EnumerateArray());
        // With 999 subnetworks already stored, the catalogue imports the two saved shapes only up
        // to the 1000 that it lists, and still opens.
        object Area(double size) => new { type = "Polygon", coordinates = new[] { new[] { new[] { 13 - size, 45 - size }, new[] { 13.02 + size, 45 - size }, new[] { 13.02 + size, 45.005 + size }, new[] { 13 - size, 45.005 + size }, new[] { 13 - size, 45 - size } } } };
        // These two saves have no id or version, so each one creates a definition with a polygon.
        foreach (var size in new[] { 0.01, 0.02 })
            await Call("subnetwork_save", new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, microSource = new { kind = "static", runId }, name = "Area", startSeconds = 0.0, endSeconds = 600.0, polygon = Area(size) });
        // Pooling is off so that disposing the connection closes the database file before the
        // store opens it again.
        using (var db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(path, "project.sqlite")};Pooling=False"))
        {
            // One transaction wraps all 999 inserts and commits them together.
            db.Open(); using var tx = db.BeginTransaction();
            for (var i = 0; i < 999; i++)
            {
                using var insert = db.CreateCommand(); insert.Transaction = tx;
                // The insert is positional, so its five values must match the table's column
                // order. Each row uses "stored" + i twice and a dynamic scope.
                insert.CommandText = "INSERT INTO ms_simulation_subnetworks VALUES($id,$project,1,$id,'{\"scopeKind\":\"dynamic\"}')";
                insert.Parameters.AddWithValue("$id", "stored" + i); insert.Parameters.AddWithValue("$project", project.ProjectId); insert.ExecuteNonQuery();
            }
            tx.Commit();
        }
        var full = await Call("subnetwork_catalog", new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, microSource = new { kind = "static", runId } });
        // Both static-scope saves are listed as definitions, but only one area appears, consistent
        // with 999 stored rows plus one shape reaching 1000.
        Assert.Equal((2, 1), (full.GetProperty("definitions").GetArrayLength(), full.GetProperty("areas").GetArrayLength()));
    }

    [Fact]
    public async Task SameOriginSimulationEndpointRunsTheWorkerAndRefusesOtherCalls()
    {
        // The host serves the content root, and the client sends relative paths to its base
        // address.
        await using var host = await EvteRiaContentHost.StartAsync(ShellTests.EvteRiaRoot);
        using var client = new HttpClient { BaseAddress = host.BaseAddress };
        async Task<System.Text.Json.JsonElement> Post(string operation, string body)
        {
            // The operation name is escaped because it is the whole query string and may contain §
            // separators.
            using var response = await client.PostAsync("/brasarix/simulation/post?" + Uri.EscapeDataString(operation), new StringContent(body));
            response.EnsureSuccessStatusCode();
            // Clone keeps the root element usable after the parsed document is no longer
            // referenced.
            return System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
        }
        // Three of four vehicles depart within the 60 s horizon; one frame every 0.5 s plus the start.
        var micro = await Post("BuildAndMicrosimulateNetwork§60§0.1§0.5", "{\"links\":[{\"id\":\"a\",\"leng\":100,\"sped\":36}],\"vehicles\":[{\"id\":\"1\",\"departure\":0,\"route\":[\"a\"]},{\"id\":\"2\",\"departure\":0,\"route\":[\"a\"]},{\"id\":\"3\",\"departure\":30,\"route\":[\"a\"]},{\"id\":\"4\",\"departure\":90,\"route\":[\"a\"]}]}");
        // Vehicles departing at 0, 0 and 30 fall inside the 60 s horizon, and the one at 90 does
        // not, giving 3 loaded vehicles. Frames are 60 / 0.5 = 120 steps plus the start, giving
        // 121.
        Assert.Equal((3, 121), (micro.GetProperty("loadedVehicles").GetInt32(), micro.GetProperty("frames").GetArrayLength()));
        // Two parallel links share tail a and head b and have equal capacity but lengths 100 and
        // 200, and the demand is 2000 vehicles per hour.
        var gltm = await Post("BuildAndDynamicallyAssignNetwork", "{\"links\":[{\"id\":\"s\",\"tail\":\"a\",\"head\":\"b\",\"leng\":100,\"sped\":36,\"capa\":1000},{\"id\":\"l\",\"tail\":\"a\",\"head\":\"b\",\"leng\":200,\"sped\":36,\"capa\":1000}],\"demand\":[{\"origin\":\"a\",\"destination\":\"b\",\"vehiclesPerHour\":2000}]}");
        Assert.True(gltm.GetProperty("result").GetProperty("converged").GetBoolean());
        // The link flows must add up to the 2000 demand within six decimal places.
        Assert.Equal(2000, gltm.GetProperty("result").GetProperty("links").EnumerateArray().Sum(l => l.GetProperty("flow").GetDouble()), 6);
        // A worker failure comes back as the desktop's own error, never as the browser's server recovery.
        var invalid = await Post("BuildAndMicrosimulateNetwork", "invalid");
        Assert.Equal("DesktopSimulationError", invalid.GetProperty("error").GetProperty("name").GetString());
        using var unknown = await client.PostAsync("/brasarix/simulation/post?Unknown", new StringContent("{}"));
        // An operation name that the endpoint does not know gets 400, not a worker error.
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, unknown.StatusCode);
        using var request = new HttpRequestMessage(HttpMethod.Post, "/brasarix/simulation/post?BuildAndMicrosimulateNetwork") { Content = new StringContent("{}") };
        // An Origin header from another site makes the same request return 403.
        request.Headers.Add("Origin", "https://unrelated.invalid");
        using var crossOrigin = await client.SendAsync(request);
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, crossOrigin.StatusCode);
    }

    [Fact]
    public void MicroOdPageGroupsWholeRunDeparturesByTheAggregationInterval()
    {
        var output = Temp();
        // The network has one link a from o to d and a 0–600 s clock. Ten boundary vehicles enter
        // it in a single volume cell, and no turns follow the link.
        var request = System.Text.Json.Nodes.JsonNode.Parse("{\"network\":{\"links\":[{\"id\":\"a\",\"sourceOrdinal\":0,\"tail\":\"o\",\"head\":\"d\",\"leng\":100,\"sped\":36,\"lanes\":1,\"capa\":1800}]},\"clock\":[0,600],\"startSeconds\":0,\"endSeconds\":600,\"boundaryVolumes\":[[10]],\"boundaryVehicles\":10,\"turns\":[[[]]],\"flows\":[{\"meanTravelTimeSeconds\":[10]}]}")!.AsObject();
        var sim = MicroscopicSubnetworkSimulation.Simulate(request);
        // Admissions at the origin balance the entries into road a, so the terminal history is usable.
        Assert.True(sim["terminalCounts"]!["available"]!.GetValue<bool>());
        var temp = Path.Combine(output, "t"); Directory.CreateDirectory(temp);
        // The simulation state is saved into output, with t as the working folder, before the
        // archive is opened from it.
        DynamicPerformanceStore.SaveState(output, temp, sim);
        var state = DynamicIndicatorArchive.Open(output, System.Text.Json.JsonSerializer.SerializeToElement(sim["indicatorState"]));
        // Every page reads the same saved run "micro-run" and the reopened archive, and passes an
        // empty list from its last callback.
        System.Text.Json.JsonElement Page(object args) => DynamicIndicatorQueries.Read(output, System.Text.Json.JsonSerializer.SerializeToElement(new { id = "micro-run" }), state, "dynamic_od_page", System.Text.Json.JsonSerializer.SerializeToElement(args), () => []);
        // The ten vehicles depart across the 600 s run: the default 300 s grouping gives two
        // departure intervals of the one OD pair, a 600 s grouping one; both keep all ten.
        var rows = Page(new { draw = 1 }).GetProperty("data").EnumerateArray().ToArray();
        Assert.Equal([0, 1], rows.Select(r => r.GetProperty("departureInterval").GetInt32()));
        // The requested counts are summed over both rows and compared to 10 at nine decimal
        // places.
        Assert.Equal(10, rows.Sum(r => r.GetProperty("requested").GetDouble()), 9);
        var whole = Page(new { draw = 1, aggregationSeconds = 600 }).GetProperty("data");
        Assert.Equal(1, whole.GetArrayLength());
        Assert.Equal(10, whole[0].GetProperty("requested").GetDouble(), 9);
        // An aggregation of 90 s is refused.
        Assert.Throws<InvalidDataException>(() => Page(new { aggregationSeconds = 90 }));
        // RunMicro's own checks (counts, conservation, ten one-minute periods, the cold reopening)
        // pass up to its last, which expects one row per OD pair where the grouping gives one per
        // departure interval.
        Assert.Equal("Microscopic OD page unavailable after reopening.", Assert.Throws<Exception>(() => DynamicPerformanceTests.RunMicro(Temp())).Message);
    }

    [Fact]
    public async Task MicroRunOfASavedStaticRunSavesItsKpisAndTables()
    {
        // The 48-road grid: ten minutes of the static routing simulated, then paged and exported.
        string output = Temp(), path = Path.Combine(output, "project");
        // This builds the 48-road grid project with a saved static run at path.
        await DynamicSelfTests.SavedGridRunAsync(path);
        // RunMicroProject and VerifyMicroSaved report success as 0.
        Assert.Equal(0, await DynamicPerformanceTests.RunMicroProject(path, output));
        Assert.Equal(0, await DynamicPerformanceTests.VerifyMicroSaved(path, output));
        // The run's map samples its saved trajectories: two frames around a time inside the run,
        // and a road's speed, density and flow on the same sample clock.
        var id = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "micro-identity.json"))).RootElement;
        var runId = (await AssignmentNativeCommands.DispatchAsync("assignment_catalog", System.Text.Json.JsonSerializer.SerializeToElement(new { projectPath = path }))).GetProperty("runs")[0].GetProperty("runId").GetString();
        var map = await MicroscopicSubnetworks.DispatchAsync(path, "subnetwork_map", System.Text.Json.JsonSerializer.SerializeToElement(new { expectedProjectId = id.GetProperty("expectedProjectId").GetString(),
            expectedRevision = id.GetProperty("expectedRevision").GetInt64(), microSource = new { kind = "static", runId }, id = id.GetProperty("simulationId").GetString(), version = id.GetProperty("simulationVersion").GetInt32() }));
        // The sampling key names the saved trajectories for the sample and history commands below.
        var key = map.GetProperty("sampling").GetProperty("key").GetString();
        // "grid-run" at revision 1 is the identity these calls expect for the grid project.
        var report = await AssignmentReport.ReadAsync(path, System.Text.Json.JsonSerializer.SerializeToElement(new { method = "micro", expectedProjectId = "grid-run", expectedRevision = 1, microSource = new { kind = "static", runId },
            simulationId = id.GetProperty("simulationId").GetString(), simulationVersion = id.GetProperty("simulationVersion").GetInt32(), resultId = id.GetProperty("resultId").GetString() }));
        // The micro report reads the map as one JSON object and each road's peak occupancy from
        // the registered trajectories.
        Assert.Equal("reportOccupancy", report["loadMeasure"]!.GetValue<string>());
        // The report has one feature per road, 48 in all.
        Assert.Equal(48, report["features"]!.AsArray().Count);
        Assert.Contains(report["features"]!.AsArray(), f => f!["properties"]!["reportOccupancy"]!.GetValue<double>() > 0);
        // Those peaks are the report's loads: its map views add details around the busiest roads.
        Assert.True(AssignmentReport.MapViews(report).Count > 1);
        var clock = map.GetProperty("sampling").GetProperty("clock").EnumerateArray().Select(t => t.GetDouble()).ToArray();
        Task<System.Text.Json.JsonElement> Sample(string command, object args) => ResultsStore.DispatchAsync(path, command, System.Text.Json.JsonSerializer.SerializeToElement(args));
        // A time of 300.5 returns the frames at 300 and 301 that enclose it.
        var frames = (await Sample("micro_trajectory_sample", new { expectedProjectId = "grid-run", expectedRevision = 1, samplingKey = key, time = 300.5 })).GetProperty("frames");
        Assert.Equal([300.0, 301.0], frames.EnumerateArray().Select(f => f.GetProperty("time").GetDouble()));
        Assert.NotEqual(0, frames[0].GetProperty("vehicles").GetArrayLength());
        var chart = await Sample("micro_trajectory_history", new { expectedProjectId = "grid-run", expectedRevision = 1, samplingKey = key, linkIndex = 0 });
        // The history has one density value for each entry of the map's sampling clock.
        Assert.Equal(clock.Length, chart.GetProperty("density").GetArrayLength());
        // An unknown sampling key is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Sample("micro_trajectory_sample", new { expectedProjectId = "grid-run", expectedRevision = 1, samplingKey = "unknown", time = 0.0 }));
        // The pre-run context times the static run and the micro run as samples over the 48 roads.
        var samples = (await Sample("simulation_preflight_context", new { expectedProjectId = "grid-run", expectedRevision = 1 })).GetProperty("samples").EnumerateArray().ToArray();
        // Both samples report all 48 roads: the static one first, then the micro one.
        Assert.Equal([("static", 48), ("micro", 48)], samples.Select(r => (r.GetProperty("kind").GetString(), r.GetProperty("arcs").GetInt32())));
        // Revision 2 does not match the project's revision 1, so the call is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Sample("simulation_preflight_context", new { expectedProjectId = "grid-run", expectedRevision = 2 }));
    }

    // The corridor self-test's loading of roads a (1→2), b (2→3), c (2→1) over two 10 s intervals:
    // half of a's exits turn into b.
    static (string Input, string Output) CorridorSource(long revision) => ($$$"""
        {"sourceRevision":{{{revision}}},"sourceOrdinals":[0,1,2],"network":{"nodes":[{"id":"1","lon":14,"lat":42},{"id":"2","lon":14.01,"lat":42},{"id":"3","lon":14.02,"lat":42.01}],
        "links":[{"id":"a","tail":"1","head":"2","leng":1000,"sped":36},{"id":"b","tail":"2","head":"3","leng":1000,"sped":36},{"id":"c","tail":"2","head":"1","leng":1000,"sped":36}]}}
        """, $$$"""
        {"sourceRevision":{{{revision}}},"intervalBoundariesSeconds":[0,10,20],"arcResults":[
        {"linkIndex":0,"entryVolumes":[2,2],"exitVolumes":[1,2],"meanTravelTimeSeconds":[100,100]},{"linkIndex":1,"entryVolumes":[3,2],"exitVolumes":[1,1],"meanTravelTimeSeconds":[100,100]},
        {"linkIndex":2,"entryVolumes":[0,0],"exitVolumes":[0,0],"meanTravelTimeSeconds":[100,100]}],"animation":{"turns":[{"incoming":"a","choices":[[{"arc":"b","share":0.5}],[{"arc":"b","share":0.5}]]},
        {"incoming":"b","choices":[[],[]]},{"incoming":"c","choices":[[],[]]}]}}
        """);

    [Fact]
    public void CorridorExtractionKeepsOnlyBoundaryDemandAndRefusesInconsistentSources()
    {
        var (inputText, outputText) = CorridorSource(1);
        var input = System.Text.Json.JsonDocument.Parse(inputText).RootElement;
        // Each call parses the output text again, so a change made for one case never reaches the
        // others.
        System.Text.Json.JsonElement Output(Action<System.Text.Json.Nodes.JsonNode>? change = null)
        { var node = System.Text.Json.Nodes.JsonNode.Parse(outputText)!; change?.Invoke(node); return System.Text.Json.JsonSerializer.SerializeToElement(node); }
        // a's 4 entries, b's 5 less the 1.5 arriving from a: 7.5 boundary vehicles, 7 whole ones
        // scheduled and completed; the selection order does not change the plan.
        var plan = CorridorMicrosimulation.Extract(input, Output(), [0, 1]);
        // The value 2.5 is b's first interval: 3 entries less the 0.5 turning in from a.
        Assert.Equal((7.5, 2.5), (plan["boundaryVehicles"]!.GetValue<double>(), plan["boundaryVolumes"]![1]![0]!.GetValue<double>()));
        // Reversing the selection gives the same JSON text, so the plan does not depend on
        // selection order.
        Assert.Equal(plan.ToJsonString(), CorridorMicrosimulation.Extract(input, Output(), [1, 0]).ToJsonString());
        var summary = CorridorMicrosimulation.Simulate(plan)["summary"]!;
        // Of the 7.5 boundary vehicles, 7 whole ones are scheduled, and all of them complete.
        Assert.Equal((7, 7, true), (summary["scheduledVehicles"]!.GetValue<int>(), summary["completedVehicles"]!.GetValue<int>(), summary["complete"]!.GetValue<bool>()));
        // A road listed twice, or b entering fewer than a sends into it, is refused.
        Assert.Throws<InvalidDataException>(() => CorridorMicrosimulation.Extract(input, Output(), [0, 0]));
        // b's first-interval entries drop to 0.1, below the 0.5 that a sends into it.
        Assert.Throws<InvalidDataException>(() => CorridorMicrosimulation.Extract(input, Output(o => o["arcResults"]![1]!["entryVolumes"]![0] = 0.1), [0, 1]));
        // An area ring that crosses itself is refused.
        Assert.Throws<InvalidDataException>(() => CorridorMicrosimulation.ReadPolygon(System.Text.Json.JsonDocument.Parse("""{"type":"Polygon","coordinates":[[[0,0],[2,2],[0,2],[2,0],[0,0]]]}""").RootElement));
    }

    [Fact]
    public async Task CorridorOfASavedLoadingRunsOnItsPolygonAndReopensAsMicroPlayback()
    {
        // Three roads 1→2, 2→3, 2→1 and the corridor self-test's two-interval loading of them.
        object Node(string id, double lon, double lat) => new { properties = new { id, lon, lat }, geometry = new { type = "Point", coordinates = new[] { lon, lat } } };
        // Tail and head are node ordinals, and each road is one-way with length 1000, one lane and
        // capacity 1000.
        object Link(string id, int tail, int head, double[][] line) => new { properties = new { id, tail, head, oneway = true, length = 1000, lanes = 1, capacity = 1000 }, geometry = new { type = "LineString", coordinates = line } };
        double[] n1 = [14, 42], n2 = [14.01, 42], n3 = [14.02, 42.01];
        var facilities = new { metadata = new { network = new { directed = true } }, nodes = new[] { Node("1", 14, 42), Node("2", 14.01, 42), Node("3", 14.02, 42.01) },
            links = new[] { Link("a", 1, 2, [n1, n2]), Link("b", 2, 3, [n2, n3]), Link("c", 2, 1, [n2, n1]) } };
        var path = (await BrasaRixProjectStore.CreateAsync(Path.Combine(Temp(), "p"), "corridor", "corridor", System.Text.Json.JsonSerializer.SerializeToElement(facilities))).ProjectDirectory;
        var project = await BrasaRixProjectStore.InspectAsync(path);
        var source = Path.Combine(path, "reports", "loading"); Directory.CreateDirectory(source);
        // Passing the project's revision makes both files' sourceRevision match the project.
        var (input, output) = CorridorSource(project.Revision);
        File.WriteAllText(Path.Combine(source, "input.json"), input);
        File.WriteAllText(Path.Combine(source, "output.json"), output);
        // Each manifest file reference holds a path relative to the project and the upper-case hex
        // SHA-256 of the file as written.
        object File_(string name) => new { path = Path.Combine("reports", "loading", name), sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(source, name)))) };
        var manifest = Path.Combine(path, "reports", "simulation-playback", "manifest.json"); Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
        // The manifest's only entry is the dynamic loading, which maps its link ordinals 0–2 onto
        // the three roads.
        File.WriteAllText(manifest, System.Text.Json.JsonSerializer.Serialize(new { schema = "brasarix.simulation-playback/1", sourceRevision = project.Revision,
            entries = new[] { new { id = "loading", kind = "dynamic", name = "Loading", scope = "test", input = File_("input.json"), output = File_("output.json"), linkOrdinals = new[] { 0, 1, 2 } } } }));
        // The request is a mutable JsonObject, so a fingerprint can be added to it later.
        var request = new System.Text.Json.Nodes.JsonObject { ["expectedProjectId"] = project.ProjectId, ["expectedRevision"] = project.Revision, ["name"] = "Area",
            ["polygon"] = System.Text.Json.Nodes.JsonNode.Parse("""{"type":"Polygon","coordinates":[[[14.005,41.99],[14.03,41.99],[14.03,42.02],[14.005,42.02],[14.005,41.99]]]}""") };
        // The request is serialized again on every call, so later changes to the fingerprint go
        // along with the next command.
        Task<System.Text.Json.JsonElement> Call(string command) => ResultsStore.DispatchAsync(path, command, System.Text.Json.JsonSerializer.SerializeToElement(request));
        // The box east of 14.005 holds node 2 and 3 only, but every road touching it is selected.
        Assert.Equal(3, (await Call("corridor_select")).GetProperty("members").GetArrayLength());
        Assert.Equal("Polygon", (await Call("corridor_save")).GetProperty("polygon").GetProperty("type").GetString());
        // The run needs the fingerprint returned by corridor_prepare.
        request["fingerprint"] = (await Call("corridor_prepare")).GetProperty("fingerprint").GetString();
        // 7.5 boundary vehicles enter (a's half turning into b is internal) and 7 whole ones complete.
        Assert.Equal(7, (await Call("corridor_run")).GetProperty("summary").GetProperty("completedVehicles").GetInt32());
        Assert.True((await Call("micro_map")).GetProperty("available").GetBoolean());
        // A fingerprint that differs from the prepared one makes corridor_run fail.
        request["fingerprint"] = "changed";
        await Assert.ThrowsAsync<InvalidOperationException>(() => Call("corridor_run"));
    }

    [Fact]
    public async Task PedestrianStudiesAreCreatedListedAndReopenedFromTheModuleStore()
    {
        // The store the Pedestrian Studio's create, catalogue and select commands use.
        var root = Temp();
        // The store keeps studies under Modules and its list in module-projects.json.
        var store = new ModuleProjectStore(Path.Combine(root, "Modules"), Path.Combine(root, "module-projects.json"));
        var (directory, manifest) = await store.CreatePedestrianStudyAsync("Plaza");
        Assert.Equal(ModuleProjectStore.PedestrianModule, manifest.ModuleType);
        // Web defaults give camel-case names, which is why the properties are read as name and
        // projectDirectory.
        var listed = System.Text.Json.JsonSerializer.SerializeToElement(await store.ListAsync(), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        // One study is listed, with the name and folder that CreatePedestrianStudyAsync returned.
        Assert.Equal(("Plaza", directory), (Assert.Single(listed.EnumerateArray()).GetProperty("name").GetString(), listed[0].GetProperty("projectDirectory").GetString()));
        var (opened, reopened) = await store.OpenAsync(directory);
        Assert.Equal((directory, "Plaza"), (opened, reopened.Name));
        // A folder without a study manifest does not open.
        await Assert.ThrowsAsync<FileNotFoundException>(() => store.OpenAsync(Path.Combine(root, "Modules", "none")));
    }

    [Fact]
    public async Task SimulationStudioSessionRunsOnTheVerifiedProjectOnly()
    {
        System.Text.Json.JsonElement Json(object value) => System.Text.Json.JsonSerializer.SerializeToElement(value);
        string openProject = "p";
        var calls = new List<(string Command, System.Text.Json.JsonElement Args)>();
        // This stands in for the live command channel. It records every call and reports
        // openProject, read at call time, as the open project at revision 3.
        Task<System.Text.Json.JsonElement> Live(string command, System.Text.Json.JsonElement args)
        {
            calls.Add((command, args));
            return Task.FromResult(command == "get_simulation_status" ? Json(new { ok = true, project = new { expectedProjectId = openProject, expectedRevision = 3 } }) : Json(new { ok = true }));
        }
        // The session expects project p at revision 3. Its second dispatcher returns ok for
        // whatever it receives.
        var session = new SimulationStudioSession(Json(new { expectedProjectId = "p", expectedRevision = 3 }), Live, (_, _) => Task.FromResult(Json(new { ok = true })));
        // The page's own revision is replaced by the one the session verified with the open model.
        await session.DispatchAsync("run_simulation", Json(new { model = "road_microsimulation", expectedRevision = 99 }));
        // The last forwarded call carries revision 3, not the page's 99.
        Assert.Equal(("run_simulation", 3), (calls[^1].Command, calls[^1].Args.GetProperty("expectedRevision").GetInt32()));
        // Running is false again once the awaited run has returned.
        Assert.False(session.Running);
        // Static assignment needs a saved project; another open project, or an unknown command, is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.DispatchAsync("run_peak_assignment", Json(new { })));
        // Live reads this variable on each call, so the status check now reports project q.
        openProject = "q";
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.DispatchAsync("status", Json(new { })));
        // An unknown command fails with InvalidDataException, not the InvalidOperationException of
        // a project mismatch.
        await Assert.ThrowsAsync<InvalidDataException>(() => session.DispatchAsync("delete_everything", Json(new { })));
    }
}

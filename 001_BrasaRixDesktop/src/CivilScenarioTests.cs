/*
 * Runs end-to-end acceptance checks for the civil-scenario services against a project produced by
 * the results-store tests. It saves, reads and schedules worksite phases, then runs a SWMM
 * drainage case and reads its stored report back. It also imports a flood polygon, screens links
 * against it, and drafts a closure calendar from the confirmed links. Every request goes through
 * the local Json helper, which stamps the project id and revision captured at the start. The final
 * revision check shows that none of these calls changed transport supply, and any failure surfaces
 * as an exception.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Calendar;

namespace BrasaRix.Desktop;

/// <summary>
/// Acceptance checks for worksite phasing, SWMM5 drainage and reviewed flood exposure.
/// </summary>
internal static class CivilScenarioTests
{
    /// <summary>
    /// The parent folder is passed to ResultsStoreTests.RunAsync, which returns the project path
    /// used by every later request.
    /// </summary>
    internal static async Task RunAsync(string parent)
    {
        string path = await ResultsStoreTests.RunAsync(parent);
        // The identity is captured before any civil call; its Revision is embedded in each request
        // and compared again at the end.
        BrasaRixProjectIdentity p = await BrasaRixProjectStore.InspectAsync(path);
        string fixtureFolder = Path.GetDirectoryName(path)!;
        // The scenario spans 2028-01-01 to 2028-01-06 and has two events on link "a": a closure on
        // the 2nd to 3rd and a reopening at .5 capacity on the 3rd to 5th. The remaining numbers
        // must survive scheduling unchanged.
        var scenario = new CalendarScenario("Works acceptance", "fixture", new(2028, 1, 1), new(2028, 1, 6), .5, .2, 0,
            [new("first", "Closure", new(2028, 1, 2), new(2028, 1, 3), "closure", "a", 1),
             new("second", "Partial reopening", new(2028, 1, 3), new(2028, 1, 5), "capacity", "a", .5)], null, 5000, 1e-6);
        // Each phase names a work item and stage and lists the event ids it drives, one event per
        // phase here.
        WorksitePhase[] phases =
        [
            new("Water main", "Excavation", ["first"]),
            new("Water main", "Reinstatement", ["second"])
        ];
        JsonElement saved = await WorksitePlanService.DispatchAsync(path, "worksites_save", Json(new { scenario, phases }));
        JsonElement read = await WorksitePlanService.DispatchAsync(path, "worksites_read", Json(new { id = saved.GetProperty("id").GetString() }));
        // Comparing raw JSON text catches any drift in the calendar parameters across a save and
        // read round trip.
        Require(read.GetProperty("scenario").GetRawText() == saved.GetProperty("scenario").GetRawText(), "Saved plan changed its calendar parameters.");
        Require(read.GetProperty("phases").GetArrayLength() == 2, "Phase structure was lost.");
        // "restore" depends on "dig" with a one-day lag. "dig" ends 2028-01-03, so "restore"
        // should start on the 4th and keep its two-day length, ending on the 6th.
        WorksitePhase[] chained = [phases[0] with { Id = "dig" }, phases[1] with { Id = "restore", Predecessors = ["dig"], LagDays = 1 }];
        JsonElement calendar = await WorksitePlanService.DispatchAsync(path, "worksites_schedule", Json(new { scenario, phases = chained }));
        CalendarScenario scheduled = JsonSerializer.Deserialize<CalendarScenario>(calendar.GetProperty("scenario"), CalendarFiles.Json)!;
        Require(scheduled.Events[1].Start == new DateOnly(2028, 1, 4) && scheduled.Events[1].End == new DateOnly(2028, 1, 6), "Phase scheduling lost lag or duration.");
        // Event 0 must be untouched, and swapping the original events back in must serialize
        // identically, so scheduling moved only the dependent event.
        Require(scheduled.Events[0] == scenario.Events[0] && JsonSerializer.Serialize(scheduled with { Events = scenario.Events }, CalendarFiles.Json) == JsonSerializer.Serialize(scenario, CalendarFiles.Json), "Scheduling changed an unrelated event or solver parameter.");
        await ExpectRejectionAsync(() => WorksitePlanService.DispatchAsync(path, "worksites_save", Json(new { scenario, phases = chained })));
        // "dig" and "restore" now depend on each other, forming a cycle.
        await ExpectRejectionAsync(() => WorksitePlanService.DispatchAsync(path, "worksites_schedule", Json(new { scenario, phases = new WorksitePhase[] { chained[0] with { Predecessors = ["restore"] }, chained[1] } })));
        // The predecessor id names no phase.
        await ExpectRejectionAsync(() => WorksitePlanService.DispatchAsync(path, "worksites_schedule", Json(new { scenario, phases = new WorksitePhase[] { chained[0], chained[1] with { Predecessors = ["missing"] } } })));
        // A 10-day lag would start "restore" on 2028-01-13, after the scenario's 2028-01-06 end.
        await ExpectRejectionAsync(() => WorksitePlanService.DispatchAsync(path, "worksites_schedule", Json(new { scenario, phases = new WorksitePhase[] { chained[0], chained[1] with { LagDays = 10 } } })));

        // Run the SWMM5 worker on a tiny deterministic storm, then read its stored report back.
        JsonElement drainage = await DrainageService.DispatchAsync(path, "drainage_runoff", Json(new { name = "Synthetic storm", stormId = 1, junctions = 100, outfalls = 100, raingages = 1, duration = 0, rainVolume = .02, rainStart = 0, outfall = 5, inflows = new[] { 0, 30, 30, 0 } }));
        // The report must contain the runoff continuity section as evidence that rainfall was
        // routed.
        Require(drainage.GetProperty("report").GetString()!.Contains("Runoff Quantity Continuity"), "SWMM did not calculate rainfall/runoff.");
        string drainageId = drainage.GetProperty("manifest").GetProperty("id").GetString()!;
        JsonElement drainageRead = await DrainageService.DispatchAsync(path, "drainage_read", Json(new { id = drainageId }));
        // The report read back by manifest id must match the report returned by the run exactly.
        Require(drainageRead.GetProperty("report").GetString() == drainage.GetProperty("report").GetString(), "Stored SWMM report changed.");
        CalendarFiles.Write(Path.Combine(fixtureFolder, "drainage-fixture.json"), drainage);

        // A phase that lists the same event twice must be refused.
        await ExpectRejectionAsync(() => WorksitePlanService.DispatchAsync(path, "worksites_save", Json(new { scenario, phases = new WorksitePhase[] { new("Water main", "Duplicate", ["first", "first"]) } })));

        // Screen a WGS84 polygon against the network; importing or screening the
        // boundary must not modify transport supply.
        string boundaryPath = Path.Combine(fixtureFolder, "flood.geojson");
        // The ring is a small square, 0.002 degrees on each side, around 14.005, 42.0. It is
        // closed by repeating its first vertex.
        await File.WriteAllTextAsync(boundaryPath,
            """
            {"type":"FeatureCollection","features":[{"type":"Feature","properties":{"name":"Synthetic flood","depth_m":0.4},"geometry":{"type":"Polygon","coordinates":[[[14.004,41.999],[14.006,41.999],[14.006,42.001],[14.004,42.001],[14.004,41.999]]]}}]}
            """);
        // EPSG:4326 declares the coordinates as WGS84 longitude and latitude.
        JsonElement flood = await FloodScenarioService.DispatchAsync(path, "flood_import", Json(new { name = "Synthetic flood screening", opportunityId = "fixture", filePath = boundaryPath, sourceCrs = "EPSG:4326" }));
        string id = flood.GetProperty("manifest").GetProperty("id").GetString()!;
        // The link ids are sorted so the comparison does not depend on candidate order.
        string[] candidates = flood.GetProperty("result").GetProperty("candidates").EnumerateArray().Select(v => v.GetProperty("linkId").GetString()!).Order().ToArray();
        Require(candidates.SequenceEqual(["a", "c"]), "Screening must retain both directed arcs that cross the polygon.");
        Require(!flood.GetProperty("result").GetProperty("roadDepthCalculated").GetBoolean(), "Planimetric screening must not invent road depth.");
        // The stored source.geojson must be byte-identical to the file that was imported.
        Require(File.ReadAllBytes(boundaryPath).SequenceEqual(File.ReadAllBytes(Path.Combine(CivilScenarioStore.Folder(path, "flood", id), "source.geojson"))), "Original GeoJSON was not preserved.");
        JsonElement reopened = await FloodScenarioService.DispatchAsync(path, "flood_read", Json(new { id }));
        Require(reopened.GetProperty("result").GetProperty("candidates").GetArrayLength() == 2, "Saved screening cannot reopen.");
        // With no base events, the draft should hold only the flood closure.
        CalendarScenario baseScenario = scenario with { Events = [] };
        JsonElement draft = await FloodScenarioService.DispatchAsync(path, "flood_calendar_draft", Json(new { id, confirmedLinkIds = new[] { "a" }, name = "Synthetic road-level review", eventStart = "2028-01-02", recovery = "2028-01-04", baseScenario }));
        CalendarScenario floodScenario = JsonSerializer.Deserialize<CalendarScenario>(draft.GetProperty("scenario"), CalendarFiles.Json)!;
        // The confirmed link is closed on the event start date. On the recovery date no event is
        // active, so it has reopened.
        Require(CalendarFiles.Active(floodScenario, new(2028, 1, 2)).Length == 1 && CalendarFiles.Active(floodScenario, new(2028, 1, 4)).Length == 0, "Flood closure/reopening dates changed.");
        // "b" was not among the screened candidates, so it cannot be confirmed.
        await ExpectRejectionAsync(() => FloodScenarioService.DispatchAsync(path, "flood_calendar_draft", Json(new { id, confirmedLinkIds = new[] { "b" }, name = "Invalid candidate", eventStart = "2028-01-02", recovery = "2028-01-04", baseScenario })));
        await ExpectRejectionAsync(() => FloodScenarioService.DispatchAsync(path, "flood_calendar_draft", Json(new { id, confirmedLinkIds = new[] { "a" }, name = "", eventStart = "2028-01-02", recovery = "2028-01-04", baseScenario })));
        // This request is rebuilt with an expectedRevision one past the captured one. Even a read
        // must then be refused as stale.
        JsonObject stale = JsonNode.Parse(Json(new { id }).GetRawText())!.AsObject();
        stale["expectedRevision"] = p.Revision + 1;
        await ExpectRejectionAsync(() => FloodScenarioService.DispatchAsync(path, "flood_read", CivilScenarioStore.Json(stale)));
        // The revision must still equal the one captured at the start.
        Require((await BrasaRixProjectStore.InspectAsync(path)).Revision == p.Revision, "Civil scenarios changed transport supply.");

        CalendarFiles.Write(Path.Combine(fixtureFolder, "civil-fixture.json"), new { path, saved, flood, draft });
        Console.WriteLine("Civil scenarios passed: phase persistence, invalid grouping, directed exposure, source preservation, reviewed closure/reopening and stale-revision rejection. Fixture: " + Path.Combine(fixtureFolder, "civil-fixture.json"));

        // Wraps each payload with the project id and revision from p, so any service can refuse
        // requests aimed at another project or revision.
        JsonElement Json(object extra)
        {
            JsonObject request = JsonSerializer.SerializeToNode(extra, CalendarFiles.Json)!.AsObject();
            request["expectedProjectId"] = p.ProjectId;
            request["expectedRevision"] = p.Revision;
            return CivilScenarioStore.Json(request);
        }
    }

    /// <summary>
    /// Only InvalidDataException, InvalidOperationException or ArgumentException count as a
    /// rejection. Other exceptions propagate, and a successful call fails the test.
    /// </summary>
    internal static async Task ExpectRejectionAsync(Func<Task> operation)
    {
        try { await operation(); }
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException or ArgumentException) { return; }
        throw new Exception("Invalid civil input was accepted.");
    }

    /// <summary>
    /// Throws with the given message when the condition is false, stopping the run at the first
    /// failed check.
    /// </summary>
    internal static void Require(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }
}

/*
 * End-to-end check of the flood-to-calendar chain on a copied synthetic calendar fixture. It
 * imports a small WGS84 flood polygon against the first non-stale results run and drafts a
 * calendar scenario that closes the reviewed link "ab". It then runs the calendar worker, polls it
 * to completion, and reads day 1 and day 2 at hour 0 to confirm that the closure diverts flow and
 * then lifts. The project revision must be unchanged at the end, and the evidence is written to
 * flood-chain-evidence.json.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Calendar;

namespace BrasaRix.Desktop;

internal static class FloodCalendarChainTests
{
    internal static async Task RunAsync(string path)
    {
        var p = await BrasaRixProjectStore.InspectAsync(path);
        // A guard on the project name limits this test to projects named as calendar acceptance
        // fixtures.
        if (!p.Name.StartsWith("Calendar acceptance", StringComparison.Ordinal))
            throw new InvalidDataException("Use a copied synthetic calendar acceptance fixture.");
        // Every request carries the project id and revision read at the start, so all of them
        // target the same inspected project state.
        JsonElement Command(object value)
        {
            var node = JsonSerializer.SerializeToNode(value, CalendarFiles.Json)!.AsObject();
            node["expectedProjectId"] = p.ProjectId; node["expectedRevision"] = p.Revision;
            return CivilScenarioStore.Json(node);
        }
        var catalog = await ResultsStore.DispatchAsync(path, "catalog", Command(new { }));
        // First throws if no run is non-stale, which ends the test before anything is written.
        var sourceRunId = catalog.GetProperty("runs").EnumerateArray()
            .First(r => !r.GetProperty("stale").GetBoolean()).GetProperty("runId").GetString()!;
        var source = Path.Combine(path, "synthetic-flood.geojson");
        await File.WriteAllTextAsync(source, """
{"type":"FeatureCollection","features":[{"type":"Feature","properties":{"name":"Synthetic ab flood"},"geometry":{"type":"Polygon","coordinates":[[[13.004,44.9995],[13.006,44.9995],[13.006,45.0005],[13.004,45.0005],[13.004,44.9995]]]}}]}
""");
        var study = await FloodScenarioService.DispatchAsync(path, "flood_import", Command(new { name = "Flood-to-calendar acceptance", sourceRunId, sourcePath = source, sourceCrs = "EPSG:4326" }));
        var scenario = new CalendarScenario("Reviewed flood closure", sourceRunId, new DateOnly(2028, 1, 31),
            new DateOnly(2028, 2, 2), 0.5, 0.2, 0, Array.Empty<CalendarEvent>());
        var draft = await FloodScenarioService.DispatchAsync(path, "flood_calendar_draft", Command(new {
            studyId = study.GetProperty("manifest").GetProperty("studyId").GetString(), reviewedLinkIds = new[] { "ab" },
            reviewEvidence = "Synthetic at-grade closure assumption", start = "2028-02-01",
            end = "2028-02-02", scenario }));
        var start = await CalendarService.DispatchAsync(path, "calendar_start", Command(new { scenario = draft.GetProperty("scenario") }));
        var runId = start.GetProperty("runId").GetString()!;
        var deadline = DateTime.UtcNow.AddSeconds(45);
        // Polls every 100 ms. "completed" ends the loop, while "failed", "interrupted" or passing
        // the 45 s deadline throws with the full status.
        while (true)
        {
            var status = await CalendarService.DispatchAsync(path, "calendar_status", Command(new { runId })); 
            var state = status.GetProperty("status").GetProperty("state").GetString();
            if (state == "completed") break; if (state is "failed" or "interrupted" || DateTime.UtcNow > deadline)
                throw new Exception("Flood calendar did not complete: " + status.GetRawText()); await Task.Delay(100);
        }
        // Day 1 is expected inside the closure window and day 2 after it. A limit of 5000 arcs
        // covers the whole synthetic network.
        var closed = await CalendarService.DispatchAsync(path, "calendar_day", Command(new { runId, day = 1, hour = 0, limit = 5000 }));
        var reopened = await CalendarService.DispatchAsync(path, "calendar_day", Command(new { runId, day = 2, hour = 0, limit = 5000 }));
        var arcs = closed.GetProperty("arcs").EnumerateArray().ToArray();
        // Assumes the reviewed link is the first arc. It must be closed with zero flow while
        // served demand stays positive and some other arc carries flow, which is the detour.
        if (!(arcs[0].GetProperty("closed").GetBoolean() && arcs[0].GetProperty("flow").GetDouble() == 0 &&
            closed.GetProperty("summary").GetProperty("served").GetDouble() > 0 &&
            arcs.Skip(1).Any(a => a.GetProperty("flow").GetDouble() > 0)))
            throw new Exception("The reviewed closure did not divert served demand onto the alternative route.");
        var reopenedArcs = reopened.GetProperty("arcs").EnumerateArray().ToArray();
        // Day 2 must show the link open, relying on the draft's end being exclusive.
        if (reopenedArcs[0].GetProperty("closed").GetBoolean())
            throw new Exception("Exclusive closure end did not reopen the road.");
        // The road source must still be at the revision inspected at the start.
        if ((await BrasaRixProjectStore.InspectAsync(path)).Revision != p.Revision)
            throw new Exception("Flood simulation mutated the road source.");
        CalendarFiles.Write(Path.Combine(path, "flood-chain-evidence.json"),
            new { study, draft, runId, closed, reopened });
        Console.WriteLine("Flood/calendar chain passed: preserved source → reviewed ab closure → existing worker → served alternative route → dated reopening. Run: " + runId);
    }
}

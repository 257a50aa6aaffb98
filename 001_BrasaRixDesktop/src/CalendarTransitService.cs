/*
 * Works out calendar-based bus minutes for one transit pattern on one calendar day; the catalog
 * command is instead forwarded to the calendar service. It pages the road arcs for the requested
 * day and for day index -1, then reads the source assignment period from the project database. It
 * walks the pattern's ordered road links, adding each arc's bus time onto the fixed minutes.
 * Before returning the pattern with new running minutes and timing, it checks that the project
 * revision still matches the run manifest.
 */
namespace BrasaRix.TransitOperations;
using BrasaRix.Calendar;
using BrasaRix.Desktop;
using System.Text.Json; using System.Text.Json.Nodes; using Microsoft.Data.Sqlite;
static class CalendarTransitService
{
    /// <summary>
    /// Fingerprints the alignment's serialized JSON with the shared options, so any change to its
    /// links or fixed minutes gives a different hash.
    /// </summary>
    internal static string AlignmentHash(TransitRoadAlignment alignment) => CalendarFiles.Hash(JsonSerializer.Serialize(alignment, CalendarFiles.Json));
    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
        var projectPath = MatrixNativeCommands.Required(args, "projectPath");
        if (command == "transit_design_calendar_catalog") return await CalendarService.DispatchAsync(projectPath, "calendar_catalog", args);
        var plan = TransitDesignModel.Parse(args.GetProperty("plan")); var patternId = MatrixNativeCommands.Required(args, "patternId");
        var pattern = plan.Patterns.Single(p => p.Id == patternId); var alignment = pattern.RoadAlignment ?? throw new InvalidDataException("Map the service to ordered directed road links and supply fixed stop/junction minutes first.");
        var index = args.GetProperty("day").GetInt32(); var runId = MatrixNativeCommands.Required(args, "runId");
        // Copies the request, overrides day, offset and limit, and fetches pages of 5000 until the
        // collected count reaches the reported total; a repeated ordinal makes Dictionary.Add
        // throw.
        async Task<Dictionary<int, CalendarArc>> Arcs(int day) { var found = new Dictionary<int, CalendarArc>(); for (var offset = 0; ; offset += 5000) { var request = JsonSerializer.SerializeToNode(args)!.AsObject(); request["day"] = day; request["offset"] = offset; request["limit"] = 5000; var response = await CalendarService.DispatchAsync(projectPath, "calendar_day", JsonSerializer.SerializeToElement(request)); foreach (var arc in JsonSerializer.Deserialize<CalendarArc[]>(response.GetProperty("arcs"), CalendarFiles.Json)!) found.Add(arc.Ordinal, arc); if (found.Count >= response.GetProperty("total").GetInt32()) break; } return found; }
        // When the requested day is already -1, the same arcs serve both maps instead of a second
        // fetch.
        var traffic = await Arcs(index); var free = index == -1 ? traffic : await Arcs(-1);
        var identity = await BrasaRixProjectStore.InspectAsync(projectPath); var manifest = CalendarFiles.Read<CalendarManifest>(Path.Combine(CalendarFiles.Folder(projectPath, runId), "manifest.json"));
        using var database = BrasaRixProjectStore.OpenConnection(identity.DatabasePath, SqliteOpenMode.ReadOnly);
        int start, end;
        // Converts "HH:mm" to minutes since midnight ("07:30" gives 450); every period with a
        // positive frequency must match this window exactly.
        database.Open(); using (var command2 = database.CreateCommand()) { command2.CommandText = "SELECT period_start,period_end FROM ms_assignment_runs WHERE run_id=$id"; command2.Parameters.AddWithValue("$id", manifest.Scenario.SourceRunId); using var reader = command2.ExecuteReader(); if (!reader.Read()) throw new InvalidDataException("Missing source period."); static int M(string time) { var value=TimeOnly.ParseExact(time,"HH:mm",System.Globalization.CultureInfo.InvariantCulture); return value.Hour*60+value.Minute; } start=M(reader.GetString(0)); end=M(reader.GetString(1)); if (plan.Periods.Where(p=>pattern.Frequencies[p.Id]>0).Any(p=>p.StartMinute!=start || p.EndMinute!=end)) throw new InvalidDataException("Service frequencies must use the same period as the calendar road assignment; one period cannot supply other time bands."); }
        // Nullable sums: if FixedMinutes is null, or once any arc is closed, lifted addition keeps
        // the total null for the rest of the walk.
        string? previousHead=null; double? runningMinutes=alignment.FixedMinutes, freeTailwayMinutes=alignment.FixedMinutes;
        // Each link must not be denied to buses, its tail must equal the previous link's head, and
        // it must exist in both arc maps; bus seconds become minutes, so 90 s adds 1.5.
        foreach (var linkId in alignment.LinkIds) { var row = BrasaRixProjectStore.ReadTransitRoad(database, null, linkId) ?? throw new InvalidDataException("Unknown aligned road: "+linkId); if (TransitBusAccess.Allowed(linkId,row.Item2,plan.BusAccess)==false) throw new InvalidDataException("Arco non percorribile dai bus: "+linkId); var properties=row.Item2.GetProperty("properties"); var ordinal=row.Item1; var tail=properties.GetProperty("tail").ToString(); var head=properties.GetProperty("head").ToString(); if (previousHead!=null && previousHead!=tail) throw new InvalidDataException("Road alignment is not directed and continuous: "+linkId); previousHead=head; if (!traffic.TryGetValue(ordinal,out var trafficArc) || !free.TryGetValue(ordinal,out var freeArc)) throw new InvalidDataException("Road is outside the calendar car-road graph: "+linkId); runningMinutes += (trafficArc.Closed?null:trafficArc.BusTimeSeconds/60.0); freeTailwayMinutes += (freeArc.Closed?null:freeArc.BusTimeSeconds/60.0); }
        // A second inspection catches edits made while the arcs were being read.
        var current = await BrasaRixProjectStore.InspectAsync(projectPath); if (current.ProjectId != manifest.ProjectId || current.Revision != manifest.Revision) throw new InvalidOperationException("Project changed during service evaluation.");
        // The date is the scenario start plus the day index, e.g. index 2 from the 1st gives the
        // 3rd.
        var date = manifest.Scenario.Start.AddDays(index).ToString("yyyy-MM-dd"); var timing = new TransitCalendarTiming(runId,index,date,freeTailwayMinutes,runningMinutes,AlignmentHash(alignment),start,end);
        var updated = pattern with { RunningMinutes=runningMinutes, CalendarTiming=timing };
        // Priority delay is running minus free minutes, and is null if either sum is null.
        return TransitDesignModel.Json(new { pattern = updated, automaticTailwayMinutes=freeTailwayMinutes, automaticRunningMinutes=runningMinutes, automaticPriorityDelayMinutes=runningMinutes-freeTailwayMinutes, limitations="Static mixed-traffic bus time follows car road costs; priority lanes use the explicit evidenced bus/free-flow factor. Fixed stops/junction delays are supplied separately. Alignment legality and stop matching require engineering review. No passenger benefits or bus-capacity interaction are inferred." });
    }
}

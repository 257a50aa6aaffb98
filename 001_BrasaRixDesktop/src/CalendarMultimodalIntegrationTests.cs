/*
 * Runs the calendar service end to end against a project folder. It saves a one-pattern bus
 * design, launches a multimodal scenario with a road closure followed by a priority reopening, and
 * asserts modal mixes plus person and vehicle ledgers for each day. It then fakes an interruption
 * to check that resume is exact, runs road-only, transit-only and common-scope variants, and
 * confirms that bad timing or alignments fail at preview. Last, it writes a combined fixture JSON
 * to the output folder. Any failed assertion throws at once, so the pass count is printed only
 * when every check holds.
 */
using System.Text.Json;
using BrasaRix.Calendar;
using static BrasaRix.Calendar.CalendarFiles;

namespace BrasaRix.Desktop;

static class CalendarMultimodalIntegrationTests
{
    internal static async Task RunAsync(string path, string output)
    {
        // Counts assertions for the final message; Check increments before testing, but a failure
        // throws before the count is ever printed.
        int checks = 0;
        // The project id and revision are read once and reused by every dispatch below and by the
        // design save, so all calls are made against this snapshot.
        var project = await BrasaRixProjectStore.InspectAsync(path);
        void Check(bool v, string message)
        {
            checks++;
            // The first failing check stops the whole run; later checks never execute.
            if (!v) throw new Exception("Multimodal native: " + message);
        }

        static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, Json);

        // Builds a GeoJSON point feature at a fixed latitude of 45; origin and destination differ
        // only in longitude (13.0 and 13.02).
        static object Point(string id, double lon) => new
        {
            type = "Feature", properties = new { id, name = id },
            geometry = new { type = "Point", coordinates = new[] { lon, 45.0 } }
        };

        async Task<JsonElement> D(string command, object? args = null)
        {
            // Args become a mutable JSON object so the two expected-project fields can be added;
            // null args start from an empty object.
            var node = JsonSerializer.SerializeToNode(args ?? new { }, Json)!.AsObject();
            node["expectedProjectId"] = project.ProjectId;
            node["expectedRevision"] = project.Revision;
            return await CalendarService.DispatchAsync(path, command, Element(node));
        }

        async Task<string> Start(CalendarScenario s)
        {
            // The preview runs first so that validation errors surface before a run is created.
            // The start response supplies the runId that later calls poll.
            await D("calendar_preview", new { scenario = s });
            var r = await D("calendar_start", new { scenario = s });
            var id = r.GetProperty("runId").GetString()!;
            await Wait(id);
            return id;
        }

        async Task Wait(string id)
        {
            // Polls every 50 ms for up to 60 seconds. A failed or cancelled run throws with its
            // status JSON, and a stalled run throws a TimeoutException.
            var end = DateTime.UtcNow.AddSeconds(60);
            for (;;)
            {
                var status = (await D("calendar_status", new { runId = id })).GetProperty("status");
                var state = status.GetProperty("state").GetString();
                if (state == "completed") return;
                if (state is "failed" or "cancelled") throw new Exception(status.ToString());
                if (DateTime.UtcNow > end) throw new TimeoutException(status.ToString());
                await Task.Delay(50);
            }
        }

        // Day -1 is requested below as the pre-event checkpoint, which reports equilibrium
        // diagnostics; days 0 and up are calendar days.
        async Task<JsonElement> Day(string id, int d) => await D("calendar_day", new { runId = id, day = d });

        // Minimal reviewed bus design.
        var modalGeo = Element(new
        {
            type = "Feature", properties = new { id = "design:calendar-bus:segment", tail = "design:calendar-bus:origin", head = "design:calendar-bus:destination", leng = 200.0 },
            geometry = new { type = "LineString", coordinates = new[] { new[] { 13.0, 45.0 }, new[] { 13.02, 45.0 } } }
        });
        // One bus pattern links the origin and destination stops through a single 200-length
        // segment, with a peak value of 2.
        var pattern = new TransitDesignPattern("calendar-bus", "Calendar bus", null, new[] { "design:calendar-bus:origin", "design:calendar-bus:destination" }, new[] { "design:calendar-bus:segment" }, "bus", null, 1, 5, "reviewed", "Synthetic verified fixture", new Dictionary<string, double> { ["peak"] = 2 }, new(new[] { Element(Point("design:calendar-bus:origin", 13.0)), Element(Point("design:calendar-bus:destination", 13.02)) }, new[] { modalGeo }));
        var design = new TransitDesignPlan("Calendar multimodal fixture", "weekday", "Synthetic only", new[] { new TransitDesignPeriod("peak", 420, 540) }, new[] { new TransitDesignVehicle("bus", "Bus", 50, 5) }, new[] { pattern }, Array.Empty<string>(), new() { ["ab"] = true, ["bd"] = true });
        var saved = await TransitDesignService.DispatchAsync("transit_design_save", Element(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, plan = design }));
        // The versionId returned by the save is passed into the transit options, so the scenario
        // points at this saved design version.
        var version = saved.GetProperty("document").GetProperty("versionId").GetString()!;
        // The pattern's segment time is 60 seconds. The same pattern with a total of 1 second is
        // used below as a case that preview must reject.
        var transit = new CalendarTransitOptions(version, "peak", "coupled", "exponential", new[] { new CalendarPatternTimes("calendar-bus", new[] { 60.0 }, "Reviewed segment seconds") }, new[] { new CalendarTransitAccess("origin", "design:calendar-bus:origin", 5, 5), new CalendarTransitAccess("destination", "design:calendar-bus:destination", 5, 5) }, Array.Empty<CalendarTransitWalk>(), new[] { new CalendarBusAlignment("calendar-bus", 0, new[] { "ab", "bd" }, 2, 40, "Reviewed synthetic road route and fixed dwell") }, 0, 1, 1, 1);
        // There are 100 common persons from origin to destination. The road-only and transit-only
        // baseline runs below expect 60 and 40 persons, which matches the 0.6 split.
        var multimodal = new CalendarMultimodalOptions(true, true, "common", "Synthetic common interzonal person population", new[] { new CalendarPopulation("origin", "destination", 100, 0.6) }, true, 0.5, 0.2, 60, 0, -1800, 1, 2, 1000, 1e-6, transit);
        var start = new DateOnly(2028, 1, 31);
        // The run spans four days (start to start+3). Link ab is closed on day 1, and a
        // bus_priority event on ab starts on day 2 with no end date.
        var scenario = new CalendarScenario("Multimodal closure/reopening", "source", start, start.AddDays(3), 0.5, 0.2, 0, new[] { new CalendarEvent("works", "Close bus and car road", start.AddDays(1), start.AddDays(2), "closure", "ab", 1, null, null), new CalendarEvent("priority", "Reopen with priority", start.AddDays(2), null, "bus_priority", "ab", 0.5, 0.8, "Synthetic priority operating assumption") }, null, 5000, 1e-6, multimodal);
        var multimodalId = await Start(scenario);
        var checkpoint = await Day(multimodalId, -1);
        // Reads one named value from summary.modal of a day result.
        double Mix(string name, JsonElement root) => root.GetProperty("summary").GetProperty("modal").GetProperty(name).GetDouble();
        var first = await Day(multimodalId, 0);
        var transitOff = await Day(multimodalId, 1);
        var resumed = await Day(multimodalId, 2);
        Check(checkpoint.GetProperty("diagnostics").GetProperty("converged").GetBoolean(), "joint pre-event equilibrium converges");
        Check(Mix("roadPersons", checkpoint) > 0 && Mix("transitPersons", checkpoint) > 0, "common population uses both modes");
        // With no events yet, day 0 must match the checkpoint's road persons to within 0.001.
        Check(Math.Abs(Mix("roadPersons", checkpoint) - Mix("roadPersons", first)) < 0.001, "stationary first day has no material artificial drift");
        // While ab is closed, no one rides transit. All 100 persons go by road, and some are
        // counted as forced.
        Check(Mix("transitPersons", transitOff) == 0 && Math.Abs(Mix("roadPersons", transitOff) - 100) < 1e-8 && Mix("forcedPersons", transitOff) > 0, "closed through service forces modal feasibility");
        Check(transitOff.GetProperty("suspendedPatterns").GetArrayLength() == 1 && transitOff.GetProperty("transitLoads").GetArrayLength() == 0, "suspended service has no passenger or phantom bus load");
        Check(Mix("transitPersons", resumed) > 0 && Mix("transitPersons", resumed) < Mix("transitPersons", checkpoint), "reopening retains modal habit with partial reconsideration");
        // After reopening with priority, the first arc must report a bus time of exactly 8
        // seconds.
        Check(resumed.GetProperty("arcs")[0].GetProperty("busTimeSeconds").GetDouble() == 8, "priority time enters joint supply");
        // Range(-1, 5) covers the checkpoint plus days 0 through 3.
        foreach (var day in Enumerable.Range(-1, 5))
        {
            var details = await Day(multimodalId, day);
            Check(Math.Abs(Mix("requestedPersons", details) - Mix("roadPersons", details) - Mix("transitPersons", details) - Mix("unservedPersons", details)) < 1e-8, "person ledger");
            // On every day, road vehicles times two must equal road persons.
            Check(Math.Abs(Mix("roadVehicles", details) * 2 - Mix("roadPersons", details)) < 1e-8, "occupancy ledger");
        }
        var checkpointFolder = CalendarFiles.Folder(path, multimodalId);
        // Day 3 is the last day of the run; its serialized content is saved for comparison after
        // the resume.
        var dayPath = CalendarResultArchive.DayPath(checkpointFolder, 3);
        var previous = JsonSerializer.Serialize(CalendarResultArchive.ReadDay(dayPath), Json);
        // Overwriting status.json with an "interrupted" state makes calendar_resume run again on
        // the finished folder; day 3 must then come out byte-identical.
        CalendarFiles.Write(Path.Combine(checkpointFolder, "status.json"), new CalendarProgress("interrupted", 4, 4, null, null, null, null, null, null, null, null, null));
        await D("calendar_resume", new { runId = multimodalId });
        await Wait(multimodalId);
        Check(JsonSerializer.Serialize(CalendarResultArchive.ReadDay(dayPath), Json) == previous, "road and modal checkpoint exact resume");
        // With transit disabled and only the road term active, the same numeric
        // controls must not silently run — or distort — an inactive mode.
        var roadOnly = scenario with { Name = "Road only filtered", Events = Array.Empty<CalendarEvent>(), End = start };
        roadOnly.Multimodal = multimodal with { Transit = false, DemandScope = "baseline-mode", Service = null };
        var roadOnlyId = await Start(roadOnly);
        var roadOnlyDay = await Day(roadOnlyId, 0);
        // Baseline-mode demand keeps only the 60 road persons, which at two per vehicle gives 30
        // vehicles.
        Check(Mix("requestedPersons", roadOnlyDay) == 60 && Mix("roadVehicles", roadOnlyDay) == 30, "single road mode retains selected baseline population");
        Check(!roadOnlyDay.GetProperty("summary").GetProperty("modal").GetProperty("transitActive").GetBoolean() &&
              roadOnlyDay.GetProperty("transitLoads").GetArrayLength() == 0, "inactive transit is not computed");

        // Baseline-mode demand with transit as the only active mode is a
        // complete mode-specific world: all 40 persons know and can wait for
        // the fixed service, with no road-based evaluation or assignment.
        var transitOnly = scenario with { Name = "Transit only fixed context", SourceRunId = "", End = start.AddDays(2), Events = new[] { new CalendarEvent("off", "Suspend service", start.AddDays(1), start.AddDays(2), "transit_frequency", "calendar-bus", 0, null, null) } };
        // A fixed road context with no alignments means transit times do not depend on any road
        // assignment.
        transitOnly.Multimodal = multimodal with { Road = false, DemandScope = "baseline-mode", Service = transit with { RoadContext = "fixed", Alignments = Array.Empty<CalendarBusAlignment>() } };
        var transitOnlyId = await Start(transitOnly);
        var transitOnlyDay = await Day(transitOnlyId, 0);
        Check(Math.Abs(Mix("transitPersons", transitOnlyDay) - 40) < 1e-8 && transitOnlyDay.GetProperty("arcs").GetArrayLength() == 0, "transit-only population and disabled-road isolation");
        var transitOnlyOff = await Day(transitOnlyId, 1);
        Check(Math.Abs(Mix("unservedPersons", transitOnlyOff) - 40) < 1e-8, "transit suspension preserves unavailable people");
        var transitOnlyResumed = await Day(transitOnlyId, 2);
        Check(Math.Abs(Mix("transitPersons", transitOnlyResumed) - 40) < 1e-8, "transit resumes after event expiry");

        // In common scope with only the road mode, all 100 persons go by road: 100 / 2 = 50
        // vehicles.
        var commonRoadOnly = await Start(roadOnly with { Name = "Road common population", Multimodal = roadOnly.Multimodal with { DemandScope = "common" } });
        var commonRoadOnlyDay = await Day(commonRoadOnly, 0);
        Check(Mix("roadVehicles", commonRoadOnlyDay) == 50, "single-mode common scope explicitly reassigns all people");
        var badTiming = false;
        // Only InvalidDataException counts as a rejection; any other exception propagates and
        // stops the run.
        try { await D("calendar_preview", new { scenario = scenario with { Multimodal = multimodal with { Service = transit with { Times = new[] { new CalendarPatternTimes("calendar-bus", new[] { 1.0 }, "Bad total") } } } } }); } catch (InvalidDataException) { badTiming = true; }
        Check(badTiming, "bad transit timing rejected before launch");

        var configuration = await D("calendar_catalog");
        Check(configuration.GetProperty("configuration").GetProperty("transitVersions").GetArrayLength() > 0, "configuration exposes immutable transit versions");
        var badRoad = false;
        // Two bad alignments are tried: an unknown link id, and the valid links in reversed order
        // (bd before ab).
        foreach (var links in new[] { new[] { "absent" }, new[] { "bd", "ab" } })
        {
            // The flag is reset for each case so the second case cannot pass on the first case's
            // result.
            badRoad = false;
            try { await D("calendar_preview", new { scenario = scenario with { Multimodal = multimodal with { Service = transit with { Alignments = new[] { transit.Alignments[0] with { LinkIds = links } } } } } }); } catch (InvalidDataException) { badRoad = true; }
            Check(badRoad, "unknown or discontinuous alignment rejected before launch");
        }
        // The fixture gathers the results catalog and the map for run "source", two empty
        // placeholders, the catalog configuration, and the multimodal and transit-only day and
        // series outputs.
        var administration = Path.Combine(output, "multimodal-fixture.json");
        var catalogOptions = Element(new { });
        var stored = await ResultsStore.DispatchAsync(path, "catalog", catalogOptions);
        var geometry = await ResultsStore.DispatchAsync(path, "map", Element(new { runId = "source" }));
        var storedSeries = new { series = Array.Empty<object>() };
        var designVersion = new { };
        var series = await D("calendar_series", new { runId = multimodalId });
        // Days 0 to 3 are fetched concurrently. Task.WhenAll returns them in day order, whatever
        // order they finish in.
        var days = await Task.WhenAll(Enumerable.Range(0, 4).Select(d => D("calendar_day", new { runId = multimodalId, day = d })));
        var transitDay = await Day(transitOnlyId, -1);
        var transitSeries = await D("calendar_series", new { runId = transitOnlyId });
        var transitDays = await Task.WhenAll(Enumerable.Range(0, 3).Select(d => D("calendar_day", new { runId = transitOnlyId, day = d })));
        CalendarFiles.Write(administration, new { stored, geometry, storedSeries, designVersion, configuration, checkpoint, series, days, transit = new { day = transitDay, series = transitSeries, days = transitDays } });
        // Reached only if every check passed; reports the count and the fixture path.
        Console.WriteLine($"Multimodal calendar native integration: {checks} checks passed; {Path.Combine(output, "multimodal-fixture.json")}");
    }
}

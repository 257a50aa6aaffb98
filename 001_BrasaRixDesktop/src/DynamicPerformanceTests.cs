/*
 * Runs end-to-end checks of the dynamic and microscopic performance indicators; each entry point
 * returns 0 on success and throws on the first mismatch. Run and RunMicro build small synthetic
 * curves or a one-link request in memory, compute indicators, and round-trip them through the
 * archive by reopening a copy of the written file. The project-based methods require a disposable
 * project beneath the output directory and pass state to later steps through JSON files there.
 * RunProject writes identity.json and result.json, which VerifySaved, RunUi and VerifyNative read;
 * RunMicroProject writes micro-identity.json, which VerifyMicroSaved and the microscopic RunUi
 * read. RunUi drives the same saved result through offscreen WPF windows and WebView2 scripts.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class DynamicPerformanceTests
{
    /// <summary>
    /// Checks indicators on hand-made cumulative curves whose expected values can be worked out by
    /// hand, then saves and reopens them. It returns 0 only when every check passes, because any
    /// mismatch throws.
    /// </summary>
    internal static int Run(string output)
    {
        // Uses an absolute tolerance of 1e-8, so expected values must be exact up to rounding; a
        // mismatch throws and ends the whole run.
        void Near(double actual, double expected)
        {
            if (Math.Abs(actual - expected) > 1e-8)
                throw new Exception($"Expected {expected}, found {actual}.");
        }
        Directory.CreateDirectory(output);
        // The entry curve rises from 0 to 100 vehicles over the first 100 seconds, and the exit
        // curve rises by the same 100 vehicles from second 10 to second 110, so every vehicle
        // leaves exactly 10 seconds after it enters. The expectations below treat the curves as
        // straight lines between their points.
        var density = new DynamicPerformance.Curve([0, 100, 200], [0, 100, 100]);
        var cumulative = new DynamicPerformance.Curve([0, 10, 110, 200], [0, 0, 100, 100]);
        var road = new DynamicPerformance.Road("r", 0, "o", "d", 1, 1, 10, 3600, density, cumulative);
        // Measuring over 0..200 covers both curves completely. The constant 10-second gap makes
        // the area between them 100 vehicles × 10 s = 1000 vehicle-seconds, which is 10/36
        // vehicle-hours, and gives a 10-second travel time with no delay or queue expected.
        var arc = DynamicPerformance.Measure(road, 0, 200);
        Near(arc.Entries, 100);
        Near(arc.Exits, 100);
        Near(arc.VehicleHours, 10.0 / 36.0);
        Near(arc.TravelSeconds!.Value, 10);
        Near(arc.DelayHours, 0);
        Near(arc.QueueVehicles, 0);
        // Swaps in a queueing case: 10 vehicles enter by second 10, while exits run from second 10
        // to 30, so vehicle n leaves at 10 + 2n. Only the window from 7 to 25 is measured, which
        // tests clipping to a window that opens partway up the entry curve.
        var waiting = DynamicPerformance.Measure(road with
        {
            FreeSeconds = 5,
            Entry = new([0, 10, 20, 40], [0, 10, 10, 10]),
            Exit = new([0, 10, 30, 40], [0, 0, 10, 10])
        }, 7, 25);
        // Occupancy peaks at second 10, with 10 entered and 0 exited, inside the window even
        // though the window opens at 7.
        Near(waiting.PeakVehicles, 10);
        Near(waiting.PeakTime, 10);
        // These values match a queue taken as the entry curve delayed by the 5-second free time
        // minus the exit curve. It climbs from 2 at second 7 to 7.5 at second 15 (10 entered by
        // second 10, 2.5 exited by 15) and falls to 2.5 at second 25. Its area is 10.5 + 31.25 +
        // 50 = 91.75 vehicle-seconds, and it stays positive for all 18 seconds of the window.
        Near(waiting.QueueVehicles, 7.5);
        Near(waiting.QueueHours, 91.75 / 3600);
        Near(waiting.QueueDuration, 18);
        // The cohort is the 3 vehicles entering between seconds 7 and 10. Vehicle n takes (10 +
        // 2n) − n = 10 + n seconds, so n = 7..10 averages 18.5 seconds, and the cohort total is 3
        // × 18.5 vehicle-seconds.
        Near(waiting.CompletedCohortVehicles, 3);
        Near(waiting.CompletedCohortHours, 3 * 18.5 / 3600);
        Near(waiting.TravelSeconds!.Value, 18.5);
        // One OD path at 3600 vehicles per hour over a 100-second period requests 100 vehicles,
        // which matches the road curves. The path lists road ordinal 0, the only road in the
        // evidence.
        var meta = new JsonObject
        {
            ["startSeconds"] = 0.0, ["endSeconds"] = 100.0, ["startTimeSeconds"] = 25200.0, ["periodSeconds"] = 100.0,
            ["odPaths"] = new JsonArray(new JsonObject { ["origin"] = "o", ["destination"] = "d", ["vehiclesPerHour"] = 3600.0, ["roadOrdinals"] = new JsonArray { (JsonNode)0 } })
        };
        // The origin uses the entry curve for both of its curves, and the last argument matches
        // the 200-second span of the road curves.
        var evidence = new DynamicPerformance.Evidence(
            [road], [new("o", density, density)],
            cumulative,
            200);
        var snapshot = DynamicPerformance.Build(meta, evidence);
        Near(snapshot.Whole.Arrived, 100);
        Near(snapshot.Whole.Residual, 0);
        // Re-assigns the start time as an integer JSON node instead of the double above, so the
        // native snapshot is checked with that value type and must still report 25200 as its
        // origin.
        meta["startTimeSeconds"] = 25200;
        var nativeSnapshot = DynamicPerformance.NativeSnapshot(meta, evidence);
        Near(nativeSnapshot.Whole.Arrived, 100);
        Near(nativeSnapshot.Whole.Residual, 0);
        Near(nativeSnapshot.OriginSeconds, 25200);
        Near(nativeSnapshot.Whole.PeakVehicles, 10);
        // Aggregating from 50 to 105 still reports the 10-vehicle peak, because the road holds 10
        // vehicles at every moment between seconds 10 and 100.
        var aggregate = DynamicPerformance.Aggregate(evidence, 50, 105, true);
        Near(aggregate.PeakVehicles, 10);
        // Movements are indexed so that entry 100 is second 100. By then all 100 vehicles were
        // admitted, and the exit curve gives 90 arrived (0 at second 10, plus 90 over the next 90
        // seconds); the last entry holds all 100.
        Near(nativeSnapshot.Movements[100].Time, 100);
        Near(nativeSnapshot.Movements[100].Admitted, 100);
        Near(nativeSnapshot.Movements[100].Arrived, 90);
        Near(nativeSnapshot.Movements[nativeSnapshot.Movements.Length - 1].Arrived, 100);
        // The native snapshot must carry no reporting periods; the archive checks below take their
        // periods from the Build snapshot instead.
        if (nativeSnapshot.Periods.Length != 0) throw new Exception("Native GLTM must not save reporting bands.");
        // Each path row must reproduce the 100 requested and arrived vehicles and the 10-second
        // travel time.
        var paths = DynamicOdMetrics.Paths(meta, evidence, [0, 100, 200]);
        Near(paths.Sum(row => row.Requested), 100);
        Near(paths.Sum(row => row.Arrived), 100);
        foreach (var row in paths) Near(row.MeanSeconds!.Value, 10);
        // Splits the same 3600 vehicles per hour into 8 identical paths of 450 each. The resulting
        // rows must equal the single-path rows, so the output must not depend on how identical
        // demand is split.
        var metaClone = meta.DeepClone().AsObject();
        metaClone["odPaths"] = new JsonArray(Enumerable.Range(0, 8).Select(_ => (JsonNode)new JsonObject
        {
            ["origin"] = "o", ["destination"] = "d", ["vehiclesPerHour"] = 450d, ["roadOrdinals"] = new JsonArray { (JsonNode)0 }
        }).ToArray());
        if (!DynamicOdMetrics.Paths(metaClone, evidence, [0, 100, 200]).SequenceEqual(paths))
            throw new Exception("Parallel path aggregation changed identical split demand.");
        // Reopening goes through a real file, so equality here shows that the cumulative movements
        // survive serialisation element by element.
        var archived = Reopen(output, snapshot, DynamicOdMetrics.PathCohorts(meta, evidence, [0, 100, 200]));
        if (!archived.Performance.Movements.AsSpan().SequenceEqual(snapshot.Movements))
            throw new Exception("Cumulative network movements changed after reopening.");
        // An archive saved with an empty movement array must still have no movements after
        // reopening.
        var withoutNetwork = Reopen(output, snapshot with { Movements = [] }, DynamicOdMetrics.PathCohorts(meta, evidence, [0, 100, 200]));
        if (withoutNetwork.Performance.Movements.Length != 0)
            throw new Exception("Historical indicator archives have no saved network curve.");
        // The reopened Build snapshot must bring back its four one-minute periods.
        if (archived.Performance.Periods.Length != 4) throw new Exception("One-minute reporting periods must survive reopening.");
        Near(archived.Demand.Values.Sum(row => row.Released), 100);
        // Reads the public indicator payload from the reopened state; the last argument is a
        // function returning an empty collection. The expected network figures are 100
        // vehicle-kilometres for 100 vehicles, 10/60 minutes per served user (the 10-second trip
        // in minutes) and zero delay.
        var publicIndicators = DynamicIndicatorQueries.Read(output, JsonSerializer.SerializeToElement(new { run = "run" }), archived, "dynamic_kpi_period", JsonSerializer.SerializeToElement(new { }), () => []);
        var networkPublic = publicIndicators.GetProperty("networkPerformance");
        Near(networkPublic.GetProperty("vehicleKilometres").GetDouble(), 100);
        Near(networkPublic.GetProperty("meanMinutesPerServedUser").GetDouble(), 10.0 / 60.0);
        Near(networkPublic.GetProperty("delayVehicleHours").GetDouble(), 0);
        // The result file is written only after every check above has passed.
        File.WriteAllText(Path.Combine(output, "analytic.json"), JsonSerializer.Serialize(new { passed = true, arc, snapshot, paths }));
        return 0;
    }

    /// <summary>
    /// Simulates a one-link microscopic network with 10 boundary vehicles over 600 seconds, saves
    /// its indicator state and checks the counts after a cold reopen.
    /// </summary>
    internal static int RunMicro(string output)
    {
        Directory.CreateDirectory(output);
        var request = JsonNode.Parse("{\"network\":{\"links\":[{\"id\":\"a\",\"sourceOrdinal\":0,\"tail\":\"o\",\"head\":\"d\",\"leng\":100,\"sped\":36,\"lanes\":1,\"capa\":1800}]},\"clock\":[0,600],\"startSeconds\":0,\"endSeconds\":600,\"boundaryVolumes\":[[10]],\"boundaryVehicles\":10,\"turns\":[[[]]],\"flows\":[{\"meanTravelTimeSeconds\":[10]}]}")!.AsObject();
        var sim = MicroscopicSubnetworkSimulation.Simulate(request);
        var temp = Path.Combine(output, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
        // RestoreCold takes its pointer from the simulation's indicatorState node after SaveState,
        // so the state must be saved before it is reopened.
        DynamicPerformanceStore.SaveState(output, temp, sim);
        var archived = RestoreCold(output, sim["indicatorState"]!.AsObject());
        // Of the 10 released vehicles, 9 must have completed. The one left must show up either on
        // the network or still waiting, so requested equals arrived plus vehicles plus waiting.
        if (archived.Demand.Values.Sum(row => row.Released) != 10 || archived.Demand.Values.Sum(row => row.Completed) != 9)
            throw new Exception("Microscopic departure/completion counts failed.");
        var whole = archived.Performance.Whole;
        if (whole.Requested != 10 || whole.Arrived != 9 || whole.Vehicles + whole.Waiting != 1)
            throw new Exception("Microscopic conservation failed.");
        // 600 seconds cut into one-minute periods gives 10.
        if (archived.Performance.Periods.Length != 10) throw new Exception("Missing one-minute microscopic KPIs.");
        var page = DynamicIndicatorQueries.Read(output, JsonSerializer.SerializeToElement(new { id = "micro-run" }), archived, "dynamic_od_page", JsonSerializer.SerializeToElement(new { draw = 1 }), () => []);
        // The request has one origin and one destination, so the OD page must hold exactly one
        // row.
        if (page.GetProperty("data").GetArrayLength() != 1) throw new Exception("Microscopic OD page unavailable after reopening.");
        File.WriteAllText(Path.Combine(output, "micro-analytic.json"), JsonSerializer.Serialize(whole));
        return 0;
    }

    /// <summary>
    /// Writes the snapshot and demand cohorts into a new GUID-named folder under output, then
    /// reopens them from a copy of the written file.
    /// </summary>
    private static DynamicIndicatorArchive.State Reopen(string output, DynamicPerformance.Snapshot snapshot, DynamicOdMetrics.Cohorts demand)
    {
        var temp = Path.Combine(output, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
        var pointer = DynamicIndicatorArchive.Write(output, temp, new(snapshot, demand, 5));
        // Verify true disk round trip, not the in-memory cache populated by the
        // writer.  A cold reader addresses the archive only by pointer metadata.
        return RestoreCold(output, pointer);
    }

    /// <summary>
    /// Copies the file named by the pointer's relative path to cold-indicator-state.bin in the same
    /// folder, then opens the copy through a cloned pointer. The reader therefore sees only bytes
    /// on disk, under a path no writer used. The passed pointer is left unchanged, and the clone
    /// keeps its path relative to output.
    /// </summary>
    private static DynamicIndicatorArchive.State RestoreCold(string output, JsonObject pointer)
    {
        var finalPath = Path.Combine(output, pointer["path"]!.GetValue<string>());
        var cold = Path.Combine(Path.GetDirectoryName(finalPath)!, "cold-indicator-state.bin");
        File.Copy(finalPath, cold);
        var clone = (JsonObject)pointer.DeepClone();
        clone["path"] = Path.GetRelativePath(output, cold);
        return DynamicIndicatorArchive.Open(output, JsonSerializer.SerializeToElement(clone));
    }

    /// <summary>
    /// Runs a microscopic subnetwork on the first non-stale static run solved with the luce
    /// algorithm and checks that its OD rows and one-minute indicators were saved. It then writes
    /// micro-identity.json for VerifyMicroSaved and the microscopic RunUi.
    /// </summary>
    internal static async Task<int> RunMicroProject(string projectPath, string output)
    {
        var project = Path.GetFullPath(projectPath);
        var disposableRoot = Path.GetFullPath(output);
        // Requires the project to lie strictly beneath output. Appending the separator stops an
        // output of C:\runs from accepting a project at C:\runs2, and the comparison ignores case.
        if (!project.StartsWith(disposableRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Use a disposable project.");
        var identity = await BrasaRixProjectStore.InspectAsync(projectPath);
        var catalog = await AssignmentNativeCommands.DispatchAsync("assignment_catalog", JsonSerializer.SerializeToElement(new { projectPath }));
        // First throws when no catalog run qualifies.
        var runId = catalog.GetProperty("runs").EnumerateArray().First(r => !r.GetProperty("stale").GetBoolean() && r.GetProperty("method").GetProperty("algorithm").GetString() == "luce").GetProperty("runId").GetString();
        var request = new JsonObject
        {
            ["expectedProjectId"] = identity.ProjectId,
            ["expectedRevision"] = identity.Revision,
            ["microSource"] = new JsonObject { ["kind"] = "static", ["runId"] = runId },
            ["name"] = "Pescara microscopic KPI verification", ["startSeconds"] = 0.0, ["endSeconds"] = 600.0,
            ["polygon"] = null
        };
        var saved = await MicroscopicSubnetworks.DispatchAsync(projectPath, "subnetwork_save", JsonSerializer.SerializeToElement(request));
        // Copies the id and version from the save reply onto the same request, turning it into the
        // run request for that saved subnetwork.
        request["id"] = saved.GetProperty("id").GetString(); request["version"] = saved.GetProperty("version").GetInt32();
        // Timing starts after the save, so elapsedSeconds covers the run and the two reads.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var result = await MicroscopicSubnetworks.DispatchAsync(projectPath, "subnetwork_run", JsonSerializer.SerializeToElement(request));
        File.WriteAllText(Path.Combine(output, "micro-result.json"), result.GetRawText());
        var resultId = result.GetProperty("run").GetProperty("id").GetString();
        // Asks for period -1 at 300-second aggregation with up to 100 rows; the page must be
        // available and report at least one record.
        var query = new JsonObject { ["expectedProjectId"] = identity.ProjectId, ["expectedRevision"] = identity.Revision,
            ["method"] = "micro", ["simulationId"] = request["id"]!.DeepClone(), ["simulationVersion"] = request["version"]!.DeepClone(),
            ["resultId"] = resultId, ["period"] = -1, ["aggregationSeconds"] = 300, ["length"] = 100 };
        var page = await DynamicPerformanceStore.ReadAsync(projectPath, "dynamic_od_page", JsonSerializer.SerializeToElement(query));
        if (!page.GetProperty("available").GetBoolean() || page.GetProperty("recordsTotal").GetInt32() == 0) throw new Exception("Micro OD persistence failed.");
        // The same query is then narrowed to the first one-minute period.
        query["aggregationSeconds"] = 60; query["period"] = 0;
        var indicators = await DynamicPerformanceStore.ReadAsync(projectPath, "dynamic_kpi_period", JsonSerializer.SerializeToElement(query));
        File.WriteAllText(Path.Combine(output, "micro-check.json"), JsonSerializer.Serialize(new
        {
            passed = true,
            elapsedSeconds = timer.Elapsed.TotalSeconds,
            page, indicators
        }));
        // This query carries the project id, revision, simulation id and version and the result
        // id; later steps reload it, and RunUi reads its simulationId.
        File.WriteAllText(Path.Combine(output, "micro-identity.json"), query.ToJsonString());
        return 0;
    }

    /// <summary>
    /// Reloads the query saved by RunMicroProject, so that method must have run first against the
    /// same project and output.
    /// </summary>
    internal static async Task<int> VerifyMicroSaved(string projectPath, string output)
    {
        var query = JsonNode.Parse(File.ReadAllText(Path.Combine(output, "micro-identity.json")))!.AsObject();
        // Overrides paging to 25 rows of the first one-minute period, sorted ascending on column
        // 0; the arc page must return all 25 rows.
        query["period"] = 0; query["aggregationSeconds"] = 60; query["length"] = 25;
        query["order"] = new JsonArray(new JsonObject { ["column"] = 0, ["dir"] = "asc" });
        var paged = await DynamicPerformanceStore.ReadAsync(projectPath, "dynamic_arc_page", JsonSerializer.SerializeToElement(query));
        if (paged.GetProperty("data").GetArrayLength() != 25) throw new Exception("Arc paging failed.");
        // Both exports reuse the same query object, so each export sets its own arcs flag, filters
        // and fields. The OD export below clears the ordinal filter used here.
        query["dynamic"] = true; query["arcs"] = true;
        // Limits the arc export to ordinals up to 100 and writes two columns, each with a factor
        // of 1.
        query["filters"] = new JsonObject { ["ordinal"] = new JsonObject { ["max"] = 100 } };
        query["fields"] = new JsonArray(
            new JsonObject { ["name"] = "ordinal", ["label"] = "Link", ["factor"] = 1 },
            new JsonObject { ["name"] = "entries", ["label"] = "Entries", ["factor"] = 1 });
        var exportedArcs = await AssignmentOdCsv.ExportAsync(projectPath,
            Path.Combine(output, "micro-arcs.csv"), JsonSerializer.SerializeToElement(query));
        if (!exportedArcs.GetProperty("exported").GetBoolean()) throw new Exception("Arc CSV failed.");
        query["arcs"] = false; query["filters"] = new JsonObject();
        query["fields"] = new JsonArray(
            new JsonObject { ["name"] = "origin", ["label"] = "Origin", ["factor"] = 1 },
            new JsonObject { ["name"] = "requested", ["label"] = "Requested", ["factor"] = 1 });
        var exported = await AssignmentOdCsv.ExportAsync(projectPath,
            Path.Combine(output, "micro-od.csv"), JsonSerializer.SerializeToElement(query));
        File.WriteAllText(Path.Combine(output, "micro-tables-check.json"), JsonSerializer.Serialize(new
        {
            passed = true, page = paged, arcCsv = exportedArcs, csv = exported
        }));
        return 0;
    }

    /// <summary>
    /// Saves and runs a 10800-second dynamic within-day simulation with the dnl method on the first
    /// non-stale luce static run. It then verifies what was saved and records the identifiers in
    /// identity.json.
    /// </summary>
    internal static async Task<int> RunProject(string projectPath, string output)
    {
        var project = Path.GetFullPath(projectPath);
        var disposableRoot = Path.GetFullPath(output);
        if (!project.StartsWith(disposableRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Use a disposable project.");
        Directory.CreateDirectory(output);
        var identity = await BrasaRixProjectStore.InspectAsync(projectPath);
        var catalog = await AssignmentNativeCommands.DispatchAsync("assignment_catalog",
            JsonSerializer.SerializeToElement(new { projectPath }));
        var runId = catalog.GetProperty("runs").EnumerateArray().First(
            r => !r.GetProperty("stale").GetBoolean()
                && r.GetProperty("method").GetProperty("algorithm").GetString() == "luce")
            .GetProperty("runId").GetString();
        var request = new JsonObject
        {
            ["expectedProjectId"] = identity.ProjectId, ["expectedRevision"] = identity.Revision,
            ["sourceStaticRunId"] = runId
        };
        // Save and run requests are separate deep clones of the shared fields, so save-only fields
        // such as the name and time bounds are never sent with the run.
        var save = request.DeepClone().AsObject();
        save["name"] = "Pescara dynamic KPI verification";
        save["calculationMethod"] = "dnl";
        save["startSeconds"] = 0.0; save["endSeconds"] = 10800.0; save["polygon"] = null;
        var saved = await WithinDaySubnetworks.DispatchAsync(projectPath, "within_day_save", JsonSerializer.SerializeToElement(save));
        var run = request.DeepClone().AsObject();
        run["id"] = saved.GetProperty("id").GetString(); run["version"] = saved.GetProperty("version").GetInt32();
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var result = await WithinDaySubnetworks.DispatchAsync(projectPath, "within_day_run", JsonSerializer.SerializeToElement(run));
        File.WriteAllText(Path.Combine(output, "result.json"), result.GetRawText());
        // Verification runs before identity.json is written, so that file exists only for a run
        // whose saved indicators passed.
        await VerifySaved(projectPath, output, saved.GetProperty("id").GetString()!, saved.GetProperty("version").GetInt32(), result.GetProperty("run").GetProperty("id").GetString()!);
        // elapsedSeconds spans both the run and the verification.
        File.WriteAllText(Path.Combine(output, "identity.json"), JsonSerializer.Serialize(new { projectPath, projectId = identity.ProjectId, revision = identity.Revision, simulationId = saved.GetProperty("id").GetString(), simulationVersion = saved.GetProperty("version").GetInt32(), resultId = result.GetProperty("run").GetProperty("id").GetString(), elapsedSeconds = timer.Elapsed.TotalSeconds }));
        return 0;
    }

    /// <summary>
    /// Checks one saved dynamic result through the store: whole-result conservation, OD paging,
    /// and, for each usable aggregation interval, a whole-result arc and a non-empty OD page.
    /// </summary>
    internal static async Task VerifySaved(string projectPath, string output, string simulation, int version, string result)
    {
        var identity = await BrasaRixProjectStore.InspectAsync(projectPath);
        var query = new JsonObject
        {
            ["expectedProjectId"] = identity.ProjectId, ["expectedRevision"] = identity.Revision,
            ["simulationId"] = simulation, ["simulationVersion"] = version, ["resultId"] = result,
            ["period"] = -1
        };
        var catalogKpi = await DynamicPerformanceStore.ReadAsync(projectPath, "dynamic_kpi_catalog", JsonSerializer.SerializeToElement(query));
        var indicators = await DynamicPerformanceStore.ReadAsync(projectPath, "dynamic_kpi_period", JsonSerializer.SerializeToElement(query));
        var wholeDynamic = indicators;
        // The whole result must conserve vehicles to within 1e-5.
        if (Math.Abs(wholeDynamic.GetProperty("residual").GetDouble()) > 1e-5)
            throw new Exception("Dynamic network conservation failed.");
        // The page must echo draw back as 7 and return a full 25 rows.
        query["start"] = 0; query["length"] = 25; query["draw"] = 7;
        var page = await DynamicPerformanceStore.ReadAsync(projectPath, "dynamic_od_page", JsonSerializer.SerializeToElement(query));
        if (page.GetProperty("data").GetArrayLength() != 25 || page.GetProperty("draw").GetInt32() != 7) throw new Exception("OD paging failed.");
        // Tries only intervals that are whole multiples of the minimum aggregation. With a minimum
        // of 120 s that gives 120, 600, 1200 and 1800: 300, 420 and 900 each leave a remainder of
        // 60, and 60 is below the minimum. The condition reads catalogKpi, which the loop body
        // replaces, so later intervals are tested against the catalog re-read in the body.
        foreach (var interval in new[] { 60, 120, 300, 420, 600, 900, 1200, 1800 })
            if (interval >= catalogKpi.GetProperty("minimumAggregationSeconds").GetInt32()
                && interval % catalogKpi.GetProperty("minimumAggregationSeconds").GetInt32() == 0)
            {
                query["aggregationSeconds"] = interval;
                // Re-reads the catalog at this interval to list its periods and picks the one with
                // a matching interval; First throws when none matches.
                catalogKpi = await DynamicPerformanceStore.ReadAsync(projectPath, "dynamic_kpi_catalog", JsonSerializer.SerializeToElement(query));
                var selected = catalogKpi.GetProperty("periods").EnumerateArray().First(p => p.GetProperty("intervalSeconds").GetInt32() == interval);
                // Period -1 with ordinal 0 asks for the whole-result record of arc 0, which must
                // contain an arc object.
                query["period"] = -1; query["ordinal"] = 0;
                var openedArc = await DynamicPerformanceStore.ReadAsync(projectPath,
                    "dynamic_kpi_period", JsonSerializer.SerializeToElement(query));
                if (!openedArc.TryGetProperty("arc", out var openedLinkArc)
                    || openedLinkArc.ValueKind != System.Text.Json.JsonValueKind.Object)
                    throw new Exception("Missing aggregated arc.");
                // The query keeps the ordinal, start, length and draw set earlier, while the
                // period switches to the selected one.
                query["period"] = selected.GetProperty("period").GetInt32(); query["aggregationSeconds"] = interval;
                var aggregatedPage = await DynamicPerformanceStore.ReadAsync(
                    projectPath, "dynamic_od_page", JsonSerializer.SerializeToElement(query));
                var rows = aggregatedPage.GetProperty("recordsTotal").GetInt32();
                if (rows == 0)
                    throw new Exception("Missing aggregated OD rows.");
            }
        // Records the catalog from the last interval tried, or the first catalog when no interval
        // qualified.
        File.WriteAllText(Path.Combine(output, "saved-kpi-check.json"), JsonSerializer.Serialize(new {
            catalog = catalogKpi, whole = wholeDynamic, page
        }));
    }

    /// <summary>
    /// Re-verifies a result from the ids in identity.json, so RunProject must have completed
    /// against the same output directory.
    /// </summary>
    internal static async Task<int> VerifySaved(string projectPath, string output)
    {
        using var identity = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "identity.json")));
        await VerifySaved(projectPath, output, identity.RootElement.GetProperty("simulationId").GetString()!,
            identity.RootElement.GetProperty("simulationVersion").GetInt32(),
            identity.RootElement.GetProperty("resultId").GetString()!);
        return 0;
    }

    /// <summary>
    /// Opens the saved simulation in offscreen WPF windows and drives the Results Studio page
    /// through WebView2 scripts. It returns 0 only when every step finishes and the evidence file
    /// is written. The microscopic flag picks the identity file and rewrites script names onto the
    /// microscopic page.
    /// </summary>
    internal static int RunUi(string projectPath, string output, string browserRoot, bool microscopic = false)
    {
        // TrimEnd followed by a single separator makes the prefix check work whether or not output
        // already ends with a separator.
        var disposableRoot = Path.GetFullPath(output).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(projectPath).StartsWith(disposableRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Use a disposable UI project beneath the evidence directory.");
        using var identity = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, microscopic ? "micro-identity.json" : "identity.json")));
        var simulation = identity.RootElement.GetProperty("simulationId").GetString()!;
        // The content host starts synchronously because this method is not async, and it is
        // disposed only after app.Run returns.
        var host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
        // OnExplicitShutdown keeps the application alive as windows open and close; only the
        // Shutdown call in the finally block ends app.Run.
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        // Stays 1 unless the Startup handler reaches its last step, so any exception, which is
        // logged to stderr, yields a failing exit code.
        var code = 1;
        // The handler runs after app.Run has started the dispatcher that the windows and WebView2
        // controls need, and its awaits resume on that dispatcher.
        app.Startup += async (_, _) =>
        {
            MainWindow? main = null; ResultsStudioWindow? window = null;
            try
            {
                // Placing the window at -20000, without activation or a taskbar entry, keeps it
                // off the visible desktop. A fresh GUID-based agent pipe name is used each run.
                main = new MainWindow(host, DesktopOptions.Parse(["--evteria-root", browserRoot,
                    "--open-project", projectPath, "--agent-pipe", "dynamic-test-" + Guid.NewGuid().ToString("N")]))
                {
                    WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                    Left = -20000, Top = -20000, ShowActivated = false, ShowInTaskbar = false
                };
                main.Show();
                var mainBrowser = (global::Microsoft.Web.WebView2.Wpf.WebView2)main.FindName("Browser");
                // The main map must report a native project within 90 seconds. ExecuteScriptAsync
                // returns JSON text, so a true result arrives as the string true.
                var openingDeadline = DateTime.UtcNow.AddSeconds(90);
                while (mainBrowser.CoreWebView2 is null
                    || await mainBrowser.ExecuteScriptAsync(
                        "typeof getBrasaRixMap==='function'&&!!getBrasaRixMap()?.brasaRixNativeProject") != "true")
                {
                    if (DateTime.UtcNow > openingDeadline)
                        throw new TimeoutException("Disposable Pescara main map did not open.");
                    await Task.Delay(100);
                }
                Console.WriteLine("Main map ready");
                Console.Out.Flush();
                // UI verification must not contend with an independent Moving
                // Studio profile that may already own the default user-data
                // directory.  Use a disposable browser profile beside the evidence.
                var environment = await global::Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(output, "dynamic-browser"), OffscreenBrowserTestRuntime.Options());
                window = new ResultsStudioWindow(projectPath, host.BaseAddress, environment,
                _ => { }, () => Task.FromResult(JsonSerializer.SerializeToElement(new { })), false, false, false, false, false, "static")
                {
                    Owner = main, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                    Left = -20000, Top = -20000, ShowActivated = false, ShowInTaskbar = false
                };
                window.Show();
                // Results Studio keeps its WebView2 in a private instance field named browser,
                // which is read here by reflection, so renaming that field breaks this lookup.
                var browser = (global::Microsoft.Web.WebView2.Wpf.WebView2)typeof(ResultsStudioWindow)
                    .GetField("browser", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;
                // Every script runs through here and is cut off after 30 seconds by WaitAsync. In
                // microscopic mode the text replacements map dynamic owner names, element ids and
                // selectors onto their microscopic aliases before execution.
                async Task<string> Js(string expression)
                {
                    // Keep the established simulation owner names in the static
                    // Results Studio and simulation scripts; expose the same
                    // complete behaviour through a microscopic alias.
                    if (microscopic) expression = expression
                        .Replace("brasaRixWithinDaySubnetworks", "brasaRixSubnetworks")
                        .Replace("brasaRixWithinDayResults", "brasaRixMicroResultAvailable")
                        .Replace("brasaRixDynamicPerformance", "brasaRixMicroPerformance")
                        .Replace("dynamic-content", "micro-content")
                        .Replace("dynamic-od", "micro-od")
                        .Replace("dynamic-kpi", "micro-kpi")
                        .Replace("=dynamic-content", "=micro-content")
                        .Replace("scope:'dynamic'", "scope:'micro'")
                        .Replace("[data-dynamic-performance]", "[data-dynamic-performance=micro]");
                    return await browser.ExecuteScriptAsync(expression).WaitAsync(TimeSpan.FromSeconds(30));
                }
                // Polls an expression every 100 ms until it yields true, for up to 120 seconds. On
                // timeout the exception carries the page's visible text, or notes that the browser
                // is unavailable.
                async Task Wait(string expression)
                {
                    Console.WriteLine("Waiting " + expression);
                    Console.Out.Flush(); var end = DateTime.UtcNow.AddSeconds(120);
                    while (browser.CoreWebView2 is null || await Js(expression) != "true")
                    {
                        if (DateTime.UtcNow > end) throw new TimeoutException(expression + "\n" + (browser.CoreWebView2 is null ? "browser unavailable" : await Js("document.body.innerText")));
                        await Task.Delay(100);
                    }
                }
                // Waits until both the simulation owner and the static setup are ready before any
                // interaction; in microscopic mode the owner name is the alias.
                await Wait("!!window.brasaRixWithinDaySubnetworks && brasaRixStaticSetup?.ready");
                Console.WriteLine(await Js("JSON.stringify({dynamicPerformance:!!window.brasaRixDynamicPerformance,errors:window.brasaRixLabErrors,ready:document.readyState,scripts:[...document.scripts].map(s=>s.src).filter(s=>s.includes('dynamic-performance')),pages:[...document.querySelectorAll('#dynamic-content [data-page-title]')].map(n=>({title:n.dataset.pageTitle,element:!!n.querySelector('[data-element-kpi]')}))})"));
                Console.Out.Flush();
                // Checks again after Show that both windows kept their offscreen, inactive,
                // taskbar-free settings.
                if (main.Left > -10000 || window.Left > -10000 || main.ShowActivated || window.ShowActivated ||
                    main.ShowInTaskbar || window.ShowInTaskbar)
                    throw new Exception("UI test windows must remain offscreen.");
                // The script does not await openSaved. Its promise sets dynamicOpened or stores
                // the error message in dynamicError, and the next wait polls for the flag.
                await Js("void brasaRixWithinDaySubnetworks.openSaved({id:" + JsonSerializer.Serialize(simulation) + "}).then(()=>window.dynamicOpened=true).catch(e=>window.dynamicError=e.message)");
                await Wait("!!window.dynamicOpened");
                // Selects the map page by its Italian or English label or data attribute; the
                // optional call turns a missing button into a no-op.
                await Js("[...document.querySelectorAll('.lab-visual-picker[data-lab-owner=dynamic-content] button')].find(b=>b.dataset.labPage==='Mappa'||b.dataset.labPage==='Map'||b.textContent.trim()==='Mappa'||b.textContent.trim()==='Map')?.click()");
                Console.WriteLine(await Js("JSON.stringify({selected:{id:brasaRixWithinDaySubnetworks.selected?.id,status:brasaRixWithinDaySubnetworks.selected?.status},buttons:[...document.querySelectorAll('.lab-visual-picker[data-lab-owner=dynamic-content] button')].map(b=>({text:b.textContent,page:b.dataset.labPage,disabled:b.disabled,pressed:b.getAttribute('aria-pressed')})),source:brasaRixWithinDaySubnetworks.source?.reason})"));
                Console.Out.Flush();
                // The alias redirects brasaRixWithinDayResults to
                // brasaRixMicroResultAvailable, so that object must exist before the wait
                // below reads its available flag.
                if (microscopic)
                    await Js("window.brasaRixMicroResultAvailable={get available(){return !!brasaRixRoadResultInspection.context('micro').resultId;}};");
                await Wait("brasaRixWithinDayResults?.available===true");
                await Js("void brasaRixDynamicPerformance.refresh()");
                await Wait("brasaRixDynamicPerformance.catalog?.available===true");
                // The resolution control starts at 5 and is then set to its minimum. The catalog's
                // first period must then span that many minutes, so a minimum of 1 gives 60
                // seconds.
                await Wait("document.querySelector('#dynamic-kpi-resolution')?.value==='5'");
                await Js("const w=document.querySelector('#dynamic-kpi-resolution');w.value=w.min;w.dispatchEvent(new Event('change'))");
                await Wait("brasaRixDynamicPerformance.catalog?.periods?.[0]?.intervalSeconds===Number(document.querySelector('#dynamic-kpi-resolution').min)*60");
                // More than one body row must appear before later steps use the OD table.
                await Js("document.querySelector('#dynamic-od-toggle').click()");
                await Wait("document.querySelectorAll('#dynamic-od-results tbody tr').length>1");
                // Picks the third option of the period selector, which must leave the page on a
                // concrete period, 0 or above.
                await Js("const s=document.querySelector('#dynamic-kpi-period');s.value=[...s.options][2].value;s.dispatchEvent(new Event('change'))");
                await Wait("brasaRixDynamicPerformance.period>=0");
                // Opens the column page through its button, labelled Columns or Colonne depending
                // on language.
                await Js("document.querySelector('#dynamic-od-results .od-column-page').previousElementSibling;[...document.querySelectorAll('#dynamic-od-results header button')].find(b=>['Columns','Colonne'].includes(b.textContent.trim())).click()");
                await Wait("!document.querySelector('#dynamic-od-results .od-column-page').hidden");
                // Unchecks the scope column and applies. The preferences request then confirms
                // that scope is stored as hidden for the dynamic scope.
                await Js("document.querySelector('#dynamic-od-results input[value=scope]').checked=false;document.querySelector('#dynamic-od-results [data-od-columns-apply]').click()");
                await Wait("document.querySelector('#dynamic-od-results .od-column-page').hidden");
                await Js("void brasaRixStaticResults.request('assignment_od_preferences',{scope:'dynamic'}).then(r=>window.odHiddenCheck=r.hiddenColumns.includes('scope'))");
                await Wait("window.odHiddenCheck===true");
                // Switches to the KPI page and its network chapter, then waits until the network
                // panel has been laid out with a non-zero height.
                await Js("[...document.querySelectorAll('.lab-visual-picker[data-lab-owner=dynamic-content] button')].find(b=>b.textContent.trim()==='KPI')?.click()");
                await Wait("!!document.querySelector('[data-kpi-chapter=network]')");
                await Js("document.querySelector('[data-kpi-chapter=network]').click()");
                await Wait("document.querySelector('[data-dynamic-performance]').getBoundingClientRect().height>0");
                // Microscopic arc results have their own resolution control, which must show 1.
                if (microscopic)
                    await Wait("document.querySelector('#micro-arc-resolution')?.value==='1'");
                await Js("[...document.querySelectorAll('.lab-visual-picker[data-lab-owner=dynamic-content] button')].find(b=>b.dataset.labPage==='Mappa'||b.textContent.trim()==='Mappa')?.click()");
                // The arcs table id is built for the chosen mode here because none of the alias
                // replacements covers the arcs ids.
                await Js("document.querySelector('#" + (microscopic ? "micro" : "dynamic") + "-arcs-toggle').click()");
                await Wait("document.querySelectorAll('#" + (microscopic ? "micro" : "dynamic") + "-arcs-results tbody tr').length>1");
                var evidenceFile = Path.Combine(output, microscopic ? "micro-ui.json" : "dynamic-ui.json");
                // The evidence records the chosen period, the OD row count and the network panel
                // text.
                var evidence = await Js("JSON.stringify({passed:true,period:brasaRixDynamicPerformance.period,rows:document.querySelectorAll('#dynamic-od-results tbody tr').length,network:document.querySelector('[data-dynamic-performance]').innerText})");
                File.WriteAllText(evidenceFile, evidence);
                code = 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
            }
            finally
            {
                // Windows are closed and Shutdown is called on both success and failure, which
                // lets app.Run return.
                window?.Close();
                main?.Close();
                app.Shutdown();
            }
        };
        app.Run();
        host.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return code;
    }

    /// <summary>
    /// Recomputes native whole-result indicators from a saved dynamic run and writes them into the
    /// project database. First it checks that they carry no periods and conserve vehicles to within
    /// 1e-5.
    /// </summary>
    internal static int VerifyNative(string projectPath, string output)
    {
        var project = Path.GetFullPath(projectPath);
        var disposableRoot = Path.GetFullPath(output);
        if (!project.StartsWith(disposableRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Use a disposable project.");
        // identity.json and result.json are both written by RunProject.
        using var identity = JsonDocument.Parse(
            File.ReadAllText(Path.Combine(output, "identity.json")));
        var result = identity.RootElement.GetProperty("resultId").GetString()!;
        using var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "result.json")));
        var fullRun = saved.RootElement.GetProperty("run");
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var nativeEvidence = SavedDynamicNetworkKpis.ReadNativeEvidence(
            projectPath, fullRun);
        // Reads the simulation's input metadata from a file whose path in the run record is
        // relative to the project.
        var nativeSnapshot = DynamicPerformance.NativeSnapshot(JsonNode.Parse(
            File.ReadAllText(Path.Combine(projectPath, fullRun.GetProperty("input")
                .GetProperty("path").GetString()!)))!.AsObject(), nativeEvidence);
        if (nativeSnapshot.Periods.Length != 0 || Math.Abs(nativeSnapshot.Whole.Residual) > 1e-5)
            throw new Exception("Native whole-result KPI check failed.");
        // The summary update and every arc insert share one transaction, so all of them are
        // committed together at the end.
        using var connection = BrasaRixProjectStore.OpenConnection(
            Path.Combine(projectPath, "project.sqlite"), SqliteOpenMode.ReadWrite);
        connection.Open(); using var tx = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "UPDATE ms_dynamic_kpi_runs SET summary_json=$json WHERE run_id=$run";
        command.Parameters.AddWithValue("$run", result);
        // Native reporting periods have no whole-run arc in the summary.
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(nativeSnapshot with
        {
            Whole = nativeSnapshot.Whole with { Arcs = [] }
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        command.ExecuteNonQuery();
        // Reuses the command: parameters are cleared and the text replaced for each arc. Each row
        // is keyed by run, period -1 and ordinal, and INSERT OR REPLACE lets a rerun overwrite
        // earlier rows.
        foreach (var arc in nativeSnapshot.Whole.Arcs)
        {
            command.Parameters.Clear();
            command.CommandText = "INSERT OR REPLACE INTO ms_dynamic_arc_kpis VALUES($run,-1,$ordinal,$json)";
            command.Parameters.AddWithValue("$run", result);
            command.Parameters.AddWithValue("$ordinal", arc.Ordinal);
            command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(
                arc, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            command.ExecuteNonQuery();
        }
        tx.Commit();
        // The evidence file also leaves out the per-arc records, as the stored summary does.
        File.WriteAllText(Path.Combine(output, "native-kpi-check.json"), JsonSerializer.Serialize(new
        {
            passed = true, elapsedSeconds = timer.Elapsed.TotalSeconds,
            snapshot = nativeSnapshot with { Whole = nativeSnapshot.Whole with { Arcs = [] } }
        }));
        return 0;
    }
}

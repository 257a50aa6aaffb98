/*
 * Integration tests for the transit operations engine and session, the calendar archive, scenario
 * rules and worker runs, base-model transit skims, transit demand references, the transit design
 * service and the frequency study tools. Each test drives only public entry points: static
 * engines, sessions or string-keyed dispatchers fed with JSON elements. Tests that touch disk work
 * in a temporary folder that is deleted afterwards, whether the test passes or throws.
 * Project-backed tests create a project and copy its id and revision into every request as
 * expectedProjectId and expectedRevision, so a request carrying revision + 1 can prove that stale
 * requests are refused. Tests that set process environment variables restore the previous value in
 * a finally block.
 */
using System.Text.Json;
using BrasaRix.Calendar;
using BrasaRix.Desktop;
using BrasaRix.TransitOperations;
using Xunit;

namespace BrasaRix.Tests;

/// <summary>
/// xUnit runs the classes of one named collection one after another and not in parallel. Tests here
/// change process-wide environment variables, so other classes in the same collection do not run
/// alongside them.
/// </summary>
[Collection("transit-node")]
public sealed class TransitTests
{
    /// <summary>
    /// Builds the operations study as a JSON string. It has four trips, a 60 s minimum layover, one
    /// deadhead from B to C taking 200 s, and crew duties of at most 1300 s. Omitting fleet
    /// serializes "fleet": null, because the default serializer options write null properties. For
    /// the chaining: t1 reaches B at 600 and t2 leaves B at 700, a 100 s gap, which is at least 60.
    /// t1 plus the 200 s deadhead reaches C at 800, and 800 + 60 is no later than t4's start at
    /// 1000. No other trip can follow another.
    /// </summary>
    private static string Study(int? fleet = null) => JsonSerializer.Serialize(new
    {
        name = "Weekday",
        operations = new
        {
            vehicles = new
            {
                trips = new[]
                {
                    new { id = "t1", startStop = "A", endStop = "B", startSeconds = 0d, endSeconds = 600d },
                    new { id = "t2", startStop = "B", endStop = "A", startSeconds = 700d, endSeconds = 1300d },
                    new { id = "t3", startStop = "A", endStop = "B", startSeconds = 650d, endSeconds = 1250d },
                    new { id = "t4", startStop = "C", endStop = "A", startSeconds = 1000d, endSeconds = 1500d }
                },
                minimumLayoverSeconds = 60d,
                deadheads = new[] { new { from = "B", to = "C", seconds = 200d } },
                fleet
            },
            crew = new { maximumDutySeconds = 1300d, signOnSeconds = 0d }
        }
    });

    [Fact]
    public void OperationalSchedulingChainsTripsWithinLayoverAndCutsDuties()
    {
        // Read parses the serialized study into the typed model used by Run and by the audit
        // below.
        var study = TransitOperationsEngine.Read(Study());
        // t2 follows t1 at B with 100 s to spare; t3 cannot follow t1 (50 s), t4 follows t1 by deadhead.
        var result = TransitOperationsEngine.Run(study, "joint", 10, null, CancellationToken.None);
        // Blocks pulls the vehicle blocks out of the run's JSON result. The null-forgiving
        // operator relies on a joint run producing blocks.
        var blocks = TransitOperationsEngine.Blocks(result)!;
        // t1 can take only one follower, t2 or t4. Whichever it takes, the other follower and t3
        // each need a vehicle of their own, so three blocks is the minimum.
        Assert.Equal(3, blocks.Length);
        // The audit checks the engine's blocks against the study's vehicle rules on its own,
        // without relying on the engine's result.
        Assert.True(AutomaticTransitDesign_GPT.VehicleScheduleAudit_GPT.Verify_GPT(study.Operations.Vehicles, blocks).Valid);
        // Of the two valid chains for t1, the run must keep t1 then t2.
        Assert.Contains(blocks, b => b.TripIds.SequenceEqual(["t1", "t2"]));
        // Every duty must fit within maximumDutySeconds (1300). Because signOnSeconds is 0, the
        // span is just the duty's end minus its start.
        Assert.All(result.GetProperty("duties").EnumerateArray(), d => Assert.True(d.GetProperty("endSeconds").GetDouble() - d.GetProperty("startSeconds").GetDouble() <= 1300));
        // Run with the "crew" operation on a freshly read study is expected to throw. The "joint"
        // run above builds blocks and duties together.
        Assert.Throws<InvalidOperationException>(() => TransitOperationsEngine.Run(study, "crew", 10, null, CancellationToken.None));
        // Same study with fleet 2, one vehicle fewer than the three blocks the trips need.
        var small = TransitOperationsEngine.Read(Study(fleet: 2));
        // A vehicles run must refuse a fleet that cannot cover the minimum block count.
        Assert.Throws<InvalidDataException>(() => TransitOperationsEngine.Run(small, "vehicles", 10, null, CancellationToken.None));
        // A hand-made schedule the audit must reject. t3 leaves A at 650 while t1 ends at B at
        // 600. t4 leaves at 1000, before t2 ends at 1300.
        Assert.False(AutomaticTransitDesign_GPT.VehicleScheduleAudit_GPT.Verify_GPT(study.Operations.Vehicles,
            [new("v1", ["t1", "t3"]), new("v2", ["t2", "t4"])]).Valid);
    }

    /// <summary>
    /// Checks that session runs are saved into the project, listed with their operation and
    /// staleness, and reopened by id in a new session to unlock the crew stage.
    /// </summary>
    [Fact]
    public Task OperationalRunsAreSavedListedAndReopenedToSeedTheCrewStage() => InTemp("transit-operations", async folder =>
    {
        // Creates an empty project whose model is an empty JSON object. Only its directory, id and
        // revision matter here.
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "operations", "Operations", JsonSerializer.SerializeToElement(new { }));
        // The study file sits in the temporary folder outside the project, so Import has to read
        // it from that path.
        string path = project.ProjectDirectory, file = Path.Combine(folder, "study.json");
        File.WriteAllText(file, Study());
        // Merges the project's id and revision into any request object. Every session call then
        // passes the project identity check.
        JsonElement args(object extra)
        {
            // SerializeToNode turns the anonymous object into a mutable JsonObject, so the two
            // identity fields can be added before it is turned back into an element.
            var node = JsonSerializer.SerializeToNode(extra)!.AsObject();
            node["expectedProjectId"] = project.ProjectId; node["expectedRevision"] = project.Revision;
            return JsonSerializer.SerializeToElement(node);
        }
        // A new session holds no study. Before Import, even a vehicles run is refused.
        var session = new TransitOperationsSession();
        // The crew stage needs vehicle blocks, from a run of this session or from a reopened result.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.Run(path, args(new { operation = "vehicles", seconds = 10 })));
        // Import loads the study file into the session. Crew stays refused until vehicle blocks
        // exist.
        await session.Import(path, file, args(new { }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.Run(path, args(new { operation = "crew", seconds = 10 })));
        // The vehicles run saves its result into the project. The returned saved.id is the key
        // used by List and Open.
        var vehicles = await session.Run(path, args(new { operation = "vehicles", seconds = 10 }));
        string id = vehicles.GetProperty("saved").GetProperty("id").GetString()!;
        // List is static, so it reads saved runs from the project and not from a session. The only
        // run saved so far must come first.
        var listed = await TransitOperationsSession.List(path, args(new { }));
        Assert.Equal((id, "vehicles", false), (listed[0].GetProperty("id").GetString(), listed[0].GetProperty("operation").GetString(), listed[0].GetProperty("stale").GetBoolean()));
        // A second session that never imported anything. Open must give it both the study and the
        // saved blocks.
        var reopened = new TransitOperationsSession();
        await reopened.Open(path, args(new { id }));
        // Crew succeeds here only because Open restored the vehicle blocks from the saved result.
        var crew = await reopened.Run(path, args(new { operation = "crew", seconds = 10 }));
        Assert.NotEmpty(crew.GetProperty("saved").GetProperty("result").GetProperty("duties").EnumerateArray());
        // The request is built inline so the revision can be off by one. Open must refuse a
        // project revision that does not match.
        await Assert.ThrowsAsync<InvalidOperationException>(() => reopened.Open(path, JsonSerializer.SerializeToElement(new { id, expectedProjectId = project.ProjectId, expectedRevision = project.Revision + 1 })));
    });

    /// <summary>
    /// Checks that a session marks itself busy as soon as Run is called and refuses overlapping
    /// runs and imports until that run finishes.
    /// </summary>
    [Fact]
    public Task OperationalRunHoldsTheSessionFromItsStart() => InTemp("transit-operations-busy", async folder =>
    {
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "operations", "Operations", JsonSerializer.SerializeToElement(new { }));
        string path = project.ProjectDirectory, file = Path.Combine(folder, "study.json");
        File.WriteAllText(file, Study());
        // One argument element serves Import and both runs. It carries the operation, time limit
        // and project identity together.
        var args = JsonSerializer.SerializeToElement(new { operation = "vehicles", seconds = 10, expectedProjectId = project.ProjectId, expectedRevision = project.Revision });
        var session = new TransitOperationsSession();
        await session.Import(path, file, args);
        // While the first run reads the project, a second run or a new import is refused.
        var first = session.Run(path, args);
        // The task is not yet awaited. The assertion needs the session to set its running flag
        // before Run hands back its task.
        Assert.True(session.IsRunning);
        // A second Run on the same session while the first is in progress is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.Run(path, args));
        // An Import during the run is refused as well, so the study cannot change under the
        // running job.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.Import(path, file, args));
        // Awaiting the first run lets it finish before the flag is checked again.
        await first;
        // The running flag is cleared once the run completes.
        Assert.False(session.IsRunning);
    });

    /// <summary>
    /// Checks that the transit result view skips skims whose passenger count is null or a string
    /// when it sums its KPI costs.
    /// </summary>
    [Fact]
    public Task TransitViewIgnoresSkimsWithoutANumberOfPassengers() => InTemp("transit-view", folder =>
    {
        string file = Path.Combine(folder, "result.json");
        // Three skims: passengers null, passengers as the string "5", and a numeric 10 with 600
        // generalized seconds. Only the third counts, giving 10 travelled passengers, 0 missing
        // and an average of 600 s.
        File.WriteAllText(file, """{"demand":[],"result":{"skims":[{"passengers":null},{"passengers":"5"},{"passengers":10,"expectedGeneralizedSeconds":600}]}}""");
        // ReadView returns a JSON node tree. The null-forgiving operator assumes the kpiCosts
        // object is always present.
        var costs = TransitSimulationService_GPT.ReadView_GPT(file)["kpiCosts"]!;
        // Compares the three KPI values as one tuple, so any difference shows all three together.
        Assert.Equal((10d, 0d, 600d), (costs["travelledPax"]!.GetValue<double>(), costs["missingPax"]!.GetValue<double>(), costs["averageWaitSeconds"]!.GetValue<double>()));
        // The lambda is synchronous but must return a Task to fit InTemp's Func<string, Task>
        // parameter.
        return Task.CompletedTask;
    });

    /// <summary>
    /// Checks archive round-trips, checkpoint size checks, legacy day migration, half-open event
    /// intervals, the calendar length limit and the multimodal validation rules.
    /// </summary>
    [Fact]
    public void CalendarArchiveKeepsDaysAndEventsAreHalfOpen()
    {
        // This test manages its own temporary folder because its second half needs no files. The
        // folder is deleted before the scenario checks begin.
        string folder = Directory.CreateTempSubdirectory("calendar-archive").FullName;
        try
        {
            // The second arc has nulls in two positions. The equality check below requires those
            // nulls to survive the archive.
            CalendarArc[] arcs = [new(0, 120, 14.5, false, 0.5, 1, 11.6, true), new(1, 0, null, true, 1, 1, null, false)];
            // Disposing the builder at the end of the using block closes the archive after Commit
            // has written the checkpoint.
            using (var builder = new CalendarResultArchive.Builder(folder))
            {
                // Day -1 gets both arcs and day 0 gets only the first (the range arcs[..1]), so
                // days of different sizes share one archive.
                builder.WriteDay(-1, new { summary = new { demand = 120 } }, arcs);
                builder.WriteDay(0, new { summary = new { demand = 100 } }, arcs[..1]);
                // The checkpoint's Days is 1, as read back below, and its two arrays have two
                // values each.
                builder.Commit(new("fingerprint", 1, [1, 2], [3, 4]));
            }
            // DayPath maps the folder and day number to the day's file, and ReadDay decodes the
            // metadata and arcs.
            var day = CalendarResultArchive.ReadDay(CalendarResultArchive.DayPath(folder, -1));
            // Record equality compares every arc field in order, nulls included.
            Assert.Equal(arcs, day.Arcs);
            // Day metadata comes back as JSON, so its numbers are read through GetProperty.
            Assert.Equal(120, day.Metadata.GetProperty("summary").GetProperty("demand").GetDouble());
            // The argument 2 is the expected array length. It matches the committed arrays, so the
            // checkpoint is returned.
            Assert.Equal(1, CalendarResultArchive.ReadCheckpoint(folder, 2)!.Days);
            // Asking for length 3 against arrays of length 2 throws rather than returning a
            // checkpoint of the wrong size.
            Assert.Throws<InvalidDataException>(() => CalendarResultArchive.ReadCheckpoint(folder, 3));
            // A legacy day whose checkpoint has more costs than flows migrates into the archive, counted as one file.
            File.WriteAllText(Path.Combine(folder, "day-0001.json"), JsonSerializer.Serialize(new
            {
                fingerprint = "fingerprint", summary = new { demand = 90 }, arcs = arcs[..1], checkpoint = new { days = 2, flows = new[] { 1d, 2 }, costs = new[] { 3d, 4, 5 } }
            }, CalendarFiles.Json));
            // MigrateLegacy returns an object whose counts are read through JSON, so the test
            // needs no knowledge of its type.
            var migration = JsonSerializer.SerializeToElement(CalendarResultArchive.MigrateLegacy(folder));
            // Migration imports one day from one file. The file count is read as Int64.
            Assert.Equal((1, 1L), (migration.GetProperty("dayCount").GetInt32(), migration.GetProperty("fileCount").GetInt64()));
            // The migrated checkpoint holds 2 flows and 3 costs, so both lengths are given
            // separately. Days now reads 2, taken from the legacy file.
            Assert.Equal(2, CalendarResultArchive.ReadCheckpoint(folder, 2, 3)!.Days);
        }
        finally { Directory.Delete(folder, true); }
        // Fixed start day for the scenario checks. No files are involved from here on.
        var start = new DateOnly(2028, 1, 31);
        // The scenario ends five days after its start. Its closure event runs from start + 1 to
        // start + 3 on road "ab".
        var scenario = new CalendarScenario("Works", "source", start, start.AddDays(5), .5, 0, 0,
            [new CalendarEvent("close", "Works", start.AddDays(1), start.AddDays(3), "closure", "ab", 1)]);
        // The base scenario must pass validation before the variants below are tried.
        CalendarFiles.Validate(scenario);
        // Day start + 2 lies inside [start + 1, start + 3), so exactly one event is active.
        Assert.Single(CalendarFiles.Active(scenario, start.AddDays(2)));
        // Day start + 3 is the event's end date, which is excluded, so nothing is active.
        Assert.Empty(CalendarFiles.Active(scenario, start.AddDays(3)));
        // A scenario ending MaximumDays after its start is rejected, which bounds how long a
        // calendar can run.
        Assert.Throws<InvalidDataException>(() => CalendarFiles.Validate(scenario with { End = start.AddDays(CalendarFiles.MaximumDays) }));
        // Multimodal rules: transit needs a reviewed service; a transit-only calendar needs no road reference.
        var population = new[] { new CalendarPopulation("o", "d", 100, 0.6) };
        // A service with a random 32-hex-digit id (format "N"), one "Reviewed" bus pattern time
        // and one access link from zone o to stop s1.
        var service = new CalendarTransitOptions(Guid.NewGuid().ToString("N"), "peak", "fixed", "exponential",
            [new CalendarPatternTimes("bus", [60], "Reviewed")], [new CalendarTransitAccess("o", "s1", 5, 5)], [], []);
        // Both multimodal flags are on but no Service is given. Validation refuses this with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => CalendarFiles.Validate(scenario with { Multimodal = new CalendarMultimodalOptions(true, true, "common", "Evidence", population) }));
        // No source run (empty SourceRunId), the first flag off, and the reviewed service present.
        // This combination validates.
        CalendarFiles.Validate(scenario with { SourceRunId = "", Multimodal = new CalendarMultimodalOptions(false, true, "baseline-mode", "Evidence", population, Service: service) });
        // The same transit-only scenario, but with the service's RoadContext set to "coupled", is
        // refused, because there is no road run to couple to.
        Assert.Throws<ArgumentException>(() => CalendarFiles.Validate(scenario with { SourceRunId = "", Multimodal = new CalendarMultimodalOptions(false, true, "baseline-mode", "Evidence", population, Service: service with { RoadContext = "coupled" }) }));
    }

    /// <summary>
    /// Writes a supply file named after the mode into the folder. It has two stops, one pattern
    /// from s1 to s2 with a 300 s run and 6 departures per hour, zone A at s1 and zone B at s2 with
    /// 60 s access and egress, and a provenance period from 25200 to 32400 s. The file path is
    /// returned.
    /// </summary>
    private static string Supply(string folder, string mode)
    {
        string file = Path.Combine(folder, mode + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(new
        {
            model = new
            {
                mode, transferSeconds = 0,
                stops = new[] { new { id = "s1" }, new { id = "s2" } },
                patterns = new[] { new { id = "L1", stops = new[] { "s1", "s2" }, runSeconds = new[] { 300.0 }, departuresPerHour = 6.0 } },
                access = new[] { new { zone = "A", stop = "s1", accessSeconds = 60.0, egressSeconds = 60.0 }, new { zone = "B", stop = "s2", accessSeconds = 60.0, egressSeconds = 60.0 } }
            },
            provenance = new { waitingAssumption = "exponential", periodStart = 25200, periodEnd = 32400 }
        }));
        return file;
    }

    /// <summary>
    /// SHA-256 of the file's bytes as lowercase hex. This is the digest format the loaders compare
    /// against.
    /// </summary>
    private static string Sha(string file) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();

    /// <summary>
    /// Checks that skims load from a frequency supply whose digest and zones match, and that a
    /// schedule supply is refused.
    /// </summary>
    [Fact]
    public void BaseModelTransitSkimsFollowTheFrequencySupplyAndRefuseOtherSupplies()
    {
        string folder = Directory.CreateTempSubdirectory("transit-skims").FullName;
        try
        {
            string frequency = Supply(folder, "frequency");
            // Minutes is a flattened zone-by-zone matrix. With zones [A, B], index 1 is A to B and
            // index 2 is B to A. A to B must be finite and strictly above the 7 minutes of access,
            // ride and egress alone (60 + 300 + 60 s).
            var skims = TransitBaseModelSkims.Load(frequency, Sha(frequency), ["A", "B"]);
            // One-way line: A reaches B, B cannot reach A.
            Assert.True(double.IsFinite(skims.Minutes[1]) && skims.Minutes[1] > (60 + 300 + 60) / 60.0);
            // The single pattern only runs from s1 to s2, so B to A has no path and its time is
            // positive infinity.
            Assert.True(double.IsPositiveInfinity(skims.Minutes[2]));
            Assert.Throws<InvalidDataException>(() => TransitBaseModelSkims.Load(frequency, new string('0', 64), ["A", "B"]));
            // Zone C has no access link in the supply, so loading with it is refused.
            Assert.Throws<InvalidDataException>(() => TransitBaseModelSkims.Load(frequency, Sha(frequency), ["A", "C"]));
            string schedule = Supply(folder, "schedule");
            // A schedule-mode supply is refused even though its digest matches, because skims come
            // only from a frequency supply.
            Assert.Throws<InvalidDataException>(() => TransitBaseModelSkims.Load(schedule, Sha(schedule), ["A", "B"]));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Checks the demand reference writer: it derives service hours, writes each run once, and
    /// rejects negative demand or a source whose digest does not match.
    /// </summary>
    [Fact]
    public void TransitDemandReferenceLoadsDailyDemandOnceAndBalancesEveryStop()
    {
        string folder = Directory.CreateTempSubdirectory("transit-reference").FullName;
        try
        {
            // The reference is tied to a supply file by its path and digest, both carried in the
            // source element.
            string supply = Supply(folder, "frequency");
            // The source element is what Write stores and checks, so later calls vary only its
            // digest.
            var source = JsonSerializer.SerializeToElement(new { sourcePath = supply, sha256 = Sha(supply) });
            // The demand is a flattened 2 by 2 matrix over [A, B]: only A to B carries 200. Write
            // returns the path of the written reference file.
            string reference = NativeTransitDemandReference.Write(folder, "project", 1, "run-1", source, ["A", "B"], null, [0, 200, 0, 0]);
            // The parsed document is disposed when the test scope ends.
            using var written = JsonDocument.Parse(File.ReadAllText(reference));
            // Service hours read 2. This equals the supply's provenance period of 25200 to 32400
            // s, which is 7200 s.
            Assert.Equal(2, written.RootElement.GetProperty("serviceHours").GetDouble());
            // Writing run-1 again fails with an IOException or a subtype. ThrowsAny accepts
            // either, and the first reference file stays as written.
            Assert.ThrowsAny<IOException>(() => NativeTransitDemandReference.Write(folder, "project", 1, "run-1", source, ["A", "B"], null, [0, 200, 0, 0]));
            // A fresh run id isolates the cause: this call fails only because of the negative
            // demand value.
            Assert.Throws<InvalidDataException>(() => NativeTransitDemandReference.Write(folder, "project", 1, "run-2", source, ["A", "B"], null, [0, -1, 0, 0]));
            // Another fresh run id. Here only the source digest differs from the file's real
            // digest.
            Assert.Throws<InvalidDataException>(() => NativeTransitDemandReference.Write(folder, "project", 1, "run-3",
                JsonSerializer.SerializeToElement(new { sourcePath = supply, sha256 = new string('0', 64) }), ["A", "B"], null, [0, 200, 0, 0]));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Creates a uniquely named temporary folder, awaits the test body in it, and deletes the
    /// folder recursively even when the body throws.
    /// </summary>
    private static async Task InTemp(string name, Func<string, Task> run)
    {
        string folder = Directory.CreateTempSubdirectory(name).FullName;
        try { await run(folder); }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// The CSV self-test returns a count, and the test passes only when it is positive.
    /// </summary>
    [Fact]
    public Task TransitCsvSelfTest() => InTemp("transit-csv", folder => { Assert.True(TransitCsvTests_GPT.Run_GPT(folder) > 0); return Task.CompletedTask; });

    /// <summary>
    /// The base-model self-test writes into an output subfolder of the temporary folder.
    /// </summary>
    [Fact]
    public Task BaseModelTransitSelfTest() => InTemp("base-model-transit", folder => BaseModelTransitTests.RunAsync(Path.Combine(folder, "output")));

    /// <summary>
    /// Checks that base-model transit preparation reports a missing catalogue, reads a present one,
    /// records its digest and report, and refuses a repeated run id.
    /// </summary>
    [Fact]
    public Task BaseModelTransitPreparationRunsItsWorkerOnTheCatalogueAndKeepsEachRunsEvidence() => InTemp("base-model-prepare", async folder =>
    {
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "transit", "Transit", JsonSerializer.SerializeToElement(new { }));
        // A closed GeoJSON polygon ring: four positions, the last repeating the first, as the
        // GeoJSON format requires.
        var geometry = new { type = "Polygon", coordinates = new[] { new[] { new[] { 14.1, 42.4 }, new[] { 14.2, 42.4 }, new[] { 14.2, 42.5 }, new[] { 14.1, 42.4 } } } };
        // Each call differs only in runId. The router is given a null third argument.
        Task<JsonElement> prepare(string runId) => DesktopCommandRouter.DispatchAsync("prepare_base_model_transit", JsonSerializer.SerializeToElement(new
        {
            projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, country = "IT", geometry, serviceDate = "2028-02-01", runId
        }), null);
        // Without a source catalogue no worker starts: the sources are reported missing.
        Assert.Equal("source_catalogue_missing", (await prepare("transit-none")).GetProperty("error").GetProperty("code").GetString());
        // The catalogue is placed in the temporary folder next to the project folder. Only then
        // can the second call find sources.
        Directory.CreateDirectory(Path.Combine(folder, "TransitSources"));
        File.WriteAllText(Path.Combine(folder, "TransitSources", "catalog.json"), """{"sources":[{"id":"it-bus"},{"id":"it-rail"}]}""");
        // The previous value is kept so the finally block can restore it, even when it was unset
        // (null).
        var previous = Environment.GetEnvironmentVariable("BRASARIX_TRANSIT_NODE");
        Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_NODE", "node");
        try
        {
            // With the catalogue present, the report lists its source ids in file order.
            var report = await prepare("transit-catalogue");
            Assert.Equal(["it-bus", "it-rail"], report.GetProperty("sources").EnumerateArray().Select(source => source.GetString()));
            // The assertion requires the report to say the sources are not available, even with a
            // catalogue and a node setting in place.
            Assert.False(report.GetProperty("available").GetBoolean());
            // The report's catalogue digest must equal the SHA-256 of the catalogue file's bytes.
            Assert.Equal(Sha(Path.Combine(folder, "TransitSources", "catalog.json")), report.GetProperty("catalogueSha256").GetString());
            // The evidence report is written to disk, and its path is returned in the response.
            Assert.True(File.Exists(report.GetProperty("reportPath").GetString()));
            // A run's evidence is written once: the same run id is refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => prepare("transit-catalogue"));
        }
        finally { Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_NODE", previous); }
    });

    /// <summary>
    /// The method group fits InTemp's Func&lt;string, Task&gt; parameter directly.
    /// </summary>
    [Fact]
    public Task TransitDesignSelfTest() => InTemp("transit-design", TransitDesignTests.RunAsync);

    /// <summary>
    /// Same pattern: the payload self-test receives the temporary folder.
    /// </summary>
    [Fact]
    public Task AutomaticTransitPayloadSelfTest() => InTemp("transit-payload", AutomaticTransitPayloadTests.RunAsync);

    /// <summary>
    /// Checks that a new project's design catalogue is empty and that a save carrying a stale
    /// revision is refused.
    /// </summary>
    [Fact]
    public Task TransitDesignCatalogListsNothingAndRefusesStaleSaves() => InTemp("transit-design-jobs", async folder =>
    {
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "design", "Design jobs", JsonSerializer.SerializeToElement(new { }));
        // The catalogue request carries only projectPath, without the identity fields that saves
        // need.
        var catalog = await TransitDesignService.DispatchAsync("transit_design_catalog", JsonSerializer.SerializeToElement(new { projectPath = project.ProjectDirectory }));
        // The empty catalogue shows up as an empty JSON array somewhere in the raw response.
        Assert.Contains("[]", catalog.GetRawText());
        // A save carrying revision + 1 fails the identity check before the empty document is
        // looked at.
        await Assert.ThrowsAsync<InvalidOperationException>(() => TransitDesignService.DispatchAsync("transit_design_save", JsonSerializer.SerializeToElement(new
        {
            projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision + 1, document = new { }
        })));
    });

    /// <summary>Roads a-b-d (100 m each) and a-c (200 m), and a saved assignment with 100 veh/h on a-b-d from 07:00 to 09:00.</summary>
    private static async Task<BrasaRixProjectSnapshot> CalendarProjectAsync(string folder)
    {
        // Each road has the properties leng, sped 36 and capa 1000. All three roads share one
        // two-point geometry, so the network's shape comes only from tail and head.
        object road(string id, string tail, string head, double length) => new { type = "Feature",
            properties = new { id, tail, head, leng = length, sped = 36, capa = 1000 },
            geometry = new { type = "LineString", coordinates = new[] { new[] { 13.0, 45.0 }, new[] { 13.01, 45.0 } } } };
        // The project model holds the three roads, inserted as ab, bd and ac. Calendar ordinals 0
        // and 1 later refer to ab and bd.
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "calendar-run", "Calendar run",
            JsonSerializer.SerializeToElement(new { links = new[] { road("ab", "a", "b", 100), road("bd", "b", "d", 100), road("ac", "a", "c", 200) } }));
        // The source assignment is written straight into the project database, with no assignment
        // run involved.
        SaveSourceRun(project.DatabasePath, project.ProjectId, project.Revision);
        return project;
    }

    /// <summary>The saved assignment "source": 100 veh/h on a-b-d from 07:00 to 09:00, each road's time its length over 10 m/s.</summary>
    internal static void SaveSourceRun(string databasePath, string projectId, long revision)
    {
        // The connection object is only created here. It is opened on the next line and disposed
        // with the command at the end of the method.
        using var db = BrasaRixProjectStore.OpenConnection(databasePath, Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite);
        db.Open();
        using var command = db.CreateCommand();
        // Creates both assignment tables and fills them from the project's links table. ab and bd
        // get 100 veh/h, every other link 0, and each time is leng / 10. That gives ab and bd 10 s
        // each and ac 20 s. The CREATE TABLE statements have no IF NOT EXISTS, so the method can
        // run once per database.
        command.CommandText = "CREATE TABLE ms_assignment_runs(run_id TEXT,project_id TEXT,source_revision INTEGER,period_start TEXT,period_end TEXT,period_hours REAL,peak_vehicle_rate REAL,relative_gap REAL);" +
            "CREATE TABLE ms_assignment_arcs(run_id TEXT,link_ordinal INTEGER,flow_vehicles_per_hour REAL,travel_time_seconds REAL);" +
            "INSERT INTO ms_assignment_runs VALUES($run,$project,$revision,'07:00','09:00',2,100,0);" +
            "INSERT INTO ms_assignment_arcs SELECT $run,ordinal,CASE WHEN element_id IN ('ab','bd') THEN 100 ELSE 0 END,leng/10 FROM links;";
        // The run id "source" matches the source run named by the Works scenario.
        command.Parameters.AddWithValue("$run", "source");
        command.Parameters.AddWithValue("$project", projectId);
        // The stored source revision is the project's revision at creation, tying the assignment
        // to that revision.
        command.Parameters.AddWithValue("$revision", revision);
        // All four statements run in this single ExecuteNonQuery call.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Serializes arguments with the calendar's own JSON options, so scenario records use its
    /// naming, and adds the project identity. Passing revision lets a test send a stale revision on
    /// purpose.
    /// </summary>
    private static Task<JsonElement> Calendar(BrasaRixProjectSnapshot project, string command, object args, long? revision = null)
    {
        var request = JsonSerializer.SerializeToNode(args, CalendarFiles.Json)!.AsObject();
        request["expectedProjectId"] = project.ProjectId; request["expectedRevision"] = revision ?? project.Revision;
        return CalendarService.DispatchAsync(project.ProjectDirectory, command, JsonSerializer.SerializeToElement(request));
    }

    /// <summary>
    /// Start day shared by the Works scenario and the runs built on it.
    /// </summary>
    private static readonly DateOnly CalendarStart = new(2028, 1, 31);

    /// <summary>Four days: ab closed on days 1 and 2 (the end date is exclusive), demand up 20% from day 3.</summary>
    private static readonly CalendarScenario Works = new("Works", "source", CalendarStart, CalendarStart.AddDays(3), .5, 0, 0,
        [new CalendarEvent("close", "Works", CalendarStart.AddDays(1), CalendarStart.AddDays(3), "closure", "ab"), new CalendarEvent("grow", "Growth", CalendarStart.AddDays(3), null, "demand", null, 1.2)]);

    /// <summary>Starts the calendar (or resumes the given run) through its worker and waits for it to complete.</summary>
    private static async Task<string> RunCalendarAsync(BrasaRixProjectSnapshot project, string? resume = null)
    {
        // Both start and resume return a runId. Resume passes back the id it was given.
        string runId = (await (resume is null ? Calendar(project, "calendar_start", new { scenario = Works }) : Calendar(project, "calendar_resume", new { runId = resume })))
            .GetProperty("runId").GetString()!;
        string? state = null;
        // Polls the status every 100 ms, awaiting the delay after each read, until the state is
        // "completed" or 30 s pass. Any other state keeps polling until the deadline.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); state != "completed" && DateTime.UtcNow < deadline; await Task.Delay(100))
            state = (await Calendar(project, "calendar_status", new { runId })).GetProperty("status").GetProperty("state").GetString();
        // A timeout leaves the last state seen, so the failure message shows where the run
        // stopped.
        Assert.Equal("completed", state);
        return runId;
    }

    /// <summary>
    /// Runs the Works calendar through its worker, then pages its days, reads its series, resumes
    /// it, and reads results through the results store.
    /// </summary>
    [Fact]
    public Task CalendarRunsDayByDayThroughItsWorkerAndPagesTheDays() => InTemp("calendar-run", async folder =>
    {
        var project = await CalendarProjectAsync(folder);
        // The preview counts 4 calendar days for Works without starting a worker.
        Assert.Equal(4, (await Calendar(project, "calendar_preview", new { scenario = Works })).GetProperty("days").GetInt32());
        // A closure naming link "zz", which the project does not have, is rejected at preview.
        await Assert.ThrowsAsync<InvalidDataException>(() => Calendar(project, "calendar_preview", new { scenario = Works with { Events = [Works.Events[0] with { LinkId = "zz" }] } }));
        // Preview also enforces the project identity, so a stale revision is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Calendar(project, "calendar_preview", new { scenario = Works }, project.Revision + 1));
        string runId = await RunCalendarAsync(project);
        // Day -1 holds the source assignment: the first arc, ab, carries the saved 100 veh/h.
        Assert.Equal(100, (await Calendar(project, "calendar_day", new { runId, day = -1 })).GetProperty("arcs")[0].GetProperty("flow").GetDouble());
        // Asks for a page of at most 2 arcs on day 1, when ab is closed.
        var closed = await Calendar(project, "calendar_day", new { runId, day = 1, limit = 2 });
        // The page holds 2 arcs, while total still counts all 3. Its first arc, ab, is flagged
        // closed.
        Assert.True(closed.GetProperty("arcs")[0].GetProperty("closed").GetBoolean() && closed.GetProperty("arcs").GetArrayLength() == 2 && closed.GetProperty("total").GetInt32() == 3);
        // The series has one point per calendar day, indexed 0 to 3.
        var points = (await Calendar(project, "calendar_series", new { runId })).GetProperty("points");
        // Point 3 falls under the growth event: 100 × 1.2 = 120 demand.
        Assert.Equal((4, 100d, 120d), (points.GetArrayLength(), points[1].GetProperty("forced").GetDouble(), points[3].GetProperty("demand").GetDouble()));
        // A corridor through the closed road has no time on the closed days, not zero.
        var corridor = (await Calendar(project, "calendar_series", new { runId, ordinals = new[] { 0, 1 } })).GetProperty("points");
        // Corridor ordinals 0 and 1 are ab and bd. On day 1 ab is closed, so the corridor time is
        // JSON null.
        Assert.Equal(JsonValueKind.Null, corridor[1].GetProperty("corridorSeconds").ValueKind);
        // On day 0 nothing is closed, so the corridor has a positive time.
        Assert.True(corridor[0].GetProperty("corridorSeconds").GetDouble() > 0);
        // Day 4 lies outside the four calendar days and is refused as an argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => Calendar(project, "calendar_day", new { runId, day = 4 }));
        // A completed run is not started again; an interrupted one is, and rebuilds the same days.
        Assert.True((await Calendar(project, "calendar_resume", new { runId })).GetProperty("resumed").GetBoolean());
        // Folder maps the project and run id to the run's files, where its archive and status
        // live.
        string folderOfRun = CalendarFiles.Folder(project.ProjectDirectory, runId);
        // Serializes day 3 before the resume so it can be compared byte for byte afterwards.
        string before = JsonSerializer.Serialize(CalendarResultArchive.ReadDay(CalendarResultArchive.DayPath(folderOfRun, 3)), CalendarFiles.Json);
        // Overwrites the status file to mark the run interrupted after 2 of 4 days, so the next
        // resume starts the worker again.
        CalendarFiles.Write(Path.Combine(folderOfRun, "status.json"), new CalendarProgress("interrupted", 2, 4, null, null, null, null, null, null, null, null, null));
        // Waits for the resumed run to complete, through the same polling helper.
        await RunCalendarAsync(project, runId);
        // The rebuilt day 3 must serialize identically, so the run is deterministic across
        // resumes.
        Assert.Equal(before, JsonSerializer.Serialize(CalendarResultArchive.ReadDay(CalendarResultArchive.DayPath(folderOfRun, 3)), CalendarFiles.Json));
        // Sends result queries through the results store, serialized with the design model's JSON
        // options.
        Task<JsonElement> results(string command, object args) => ResultsStore.DispatchAsync(project.ProjectDirectory, command, TransitDesignModel.Json(args));
        // Vehicle distance: 100 veh/h for 2 h over 0.1 km a road on a-b-d before the works; none while ab is closed, as a-c leads nowhere.
        var kpis = (await results("calendar_network_kpis", new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, runId })).GetProperty("days");
        // Five KPI entries, the model day and the four calendar days. Index 0 gives 100 veh/h × 2
        // h × (0.1 + 0.1) km = 40. Index 2 is day 1, with no distance.
        Assert.Equal((5, 40d, 0d), (kpis.GetArrayLength(), kpis[0].GetProperty("networkPerformance").GetProperty("vehicleDistanceKm").GetDouble(),
            kpis[2].GetProperty("networkPerformance").GetProperty("vehicleDistanceKm").GetDouble()));
        // The arc page for day 1, when ab is closed.
        var arcPage = (await results("calendar_arc_page", new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, runId, day = 1 })).GetProperty("data");
        // All three arcs are listed. The closed ab has null travel time but keeps a reference time
        // of 100 m / 10 m/s = 10 s.
        Assert.True(arcPage.GetArrayLength() == 3 && arcPage[0].GetProperty("travelTimeSeconds").ValueKind == JsonValueKind.Null && arcPage[0].GetProperty("referenceSeconds").GetDouble() == 10);
    });

    /// <summary>
    /// Runs the calendar integration self-test, then the flood chain on the project that test
    /// leaves behind.
    /// </summary>
    [Fact]
    public Task CalendarSelfTestAndTheFloodChainOnItsFixture() => InTemp("calendar-self", async folder =>
    {
        // Saves the current value so the finally block can restore it, even when it was unset.
        var saved = Environment.GetEnvironmentVariable("BRASARIX_CIVIL_NODE");
        try
        {
            // Runs before BRASARIX_CIVIL_NODE is set, so the calendar self-test does not see this
            // test's value.
            await CalendarIntegrationTests.RunAsync(folder);
            // Set only now, next to the flood screening that reads it (the labs tests set the same value).
            Environment.SetEnvironmentVariable("BRASARIX_CIVIL_NODE", (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Select(d => Path.Combine(d, "node")).First(File.Exists));
            // The statement before this picks the first PATH directory holding a file named
            // "node", and First throws when there is none. Single requires the self-test to have
            // left exactly one "calendar-*" folder, whose project subfolder the flood chain uses.
            await FloodCalendarChainTests.RunAsync(Path.Combine(Directory.GetDirectories(folder, "calendar-*").Single(), "project"));
        }
        finally { Environment.SetEnvironmentVariable("BRASARIX_CIVIL_NODE", saved); }
    });

    /// <summary>
    /// Checks that bus running times along a road alignment follow each calendar day's road times,
    /// and that invalid alignments or bus access are refused.
    /// </summary>
    [Fact]
    public Task BusRunningTimesFollowTheCalendarDaysRoadCosts() => InTemp("calendar-bus", async folder =>
    {
        // Builds the same three-road project with its saved source run, then runs the Works
        // calendar on it.
        var project = await CalendarProjectAsync(folder);
        string runId = await RunCalendarAsync(project);
        // Pattern "bus" follows the road alignment ab then bd, with an allowance of 2 in the
        // alignment.
        var pattern = new TransitDesignPattern("bus", "Bus", null, ["s1", "s2"], ["segment"], "vehicle", null, null, 5, "reviewed", "Synthetic",
            new() { ["peak"] = 2 }, null, new TransitRoadAlignment(["ab", "bd"], 2, "Synthetic stop allowance"), null);
        // The single period runs from minute 420 to 540, which is 07:00 to 09:00, the same window
        // as the saved source run.
        var plan = new TransitDesignPlan("Calendar bus", "weekday", "Synthetic", [new("peak", 420, 540)], [new("vehicle", "Bus", 50, 5)], [pattern], [], null);
        // Asks for the pattern's times on one calendar day of the finished run.
        Task<JsonElement> times(int day, TransitDesignPlan input) => TransitDesignService.DispatchAsync("transit_design_calendar_times", TransitDesignModel.Json(new
        {
            projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, runId, day, plan = input, patternId = "bus"
        }));
        // 10 s on each 100 m road at 36 km/h (barely slowed by 100 of 1000 veh/h) plus the 2 fixed minutes.
        var open = await times(0, plan);
        // The expected value is 2 + 20/60 minutes. Precision 3 compares after rounding both values
        // to 3 decimal places.
        Assert.Equal(2 + 20 / 60.0, open.GetProperty("pattern").GetProperty("runningMinutes").GetDouble(), 3);
        // With 20% more demand from day 3 the bus runs slower than on the model day: the delay is positive.
        var busier = await times(3, plan);
        // The response text is passed as the failure message, so a failing run shows the whole
        // payload.
        Assert.True(busier.GetProperty("automaticPriorityDelayMinutes").GetDouble() > 0, busier.ToString());
        // On day 1 ab is closed, so the bus has no running time: the value is JSON null.
        Assert.Equal(JsonValueKind.Null, (await times(1, plan)).GetProperty("pattern").GetProperty("runningMinutes").ValueKind);
        // Reversing the alignment to bd then ab breaks the path, because bd ends at d and ab
        // starts at a, so it is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => times(0, plan with { Patterns = [pattern with { RoadAlignment = pattern.RoadAlignment! with { LinkIds = ["bd", "ab"] } }] }));
        // Denying bus access on ab, a road the alignment uses, makes the request invalid.
        await Assert.ThrowsAsync<InvalidDataException>(() => times(0, plan with { BusAccess = new() { ["ab"] = false } }));
        // The calendar catalogue lists the project's runs with their manifests.
        var catalog = await TransitDesignService.DispatchAsync("transit_design_calendar_catalog", TransitDesignModel.Json(new
        {
            projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision
        }));
        // The catalogue's first run is the one just completed.
        Assert.Equal(runId, catalog.GetProperty("runs")[0].GetProperty("manifest").GetProperty("runId").GetString());
    });

    /// <summary>The packaged frequency example (three stops, three lines, 165 passengers) imported as a named study.</summary>
    private static async Task<(BrasaRixProjectSnapshot Project, string Input, Func<object, JsonElement> Args)> TransitStudyAsync(string folder)
    {
        // The project model has empty nodes, zones and links, so the study depends only on its own
        // file.
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "transit-study", "Transit study",
            JsonSerializer.SerializeToElement(new { nodes = Array.Empty<object>(), zones = Array.Empty<object>(), links = Array.Empty<object>() }));
        // The project directory, used both as the study file's location and in every request.
        string root = project.ProjectDirectory;
        // Loads the packaged example study and renames it. The read and catalogue checks later
        // expect this name.
        var study = System.Text.Json.Nodes.JsonNode.Parse(TransitSimulationService_GPT.Resource_GPT("example_GPT.json"))!.AsObject();
        study["provenance"]!["studyName"] = "Rete di prova";
        // The study is written inside the project so it can be imported by the relative path
        // "study.json".
        File.WriteAllText(Path.Combine(root, "study.json"), study.ToJsonString());
        // Adds the project path and identity to any request. This function is returned to the
        // tests that use the study.
        JsonElement Args(object extra)
        {
            var args = JsonSerializer.SerializeToNode(extra)!.AsObject();
            // All three fields are overwritten on every call, so the extra object cannot override
            // them.
            args["projectPath"] = root; args["expectedProjectId"] = project.ProjectId; args["expectedRevision"] = project.Revision;
            return JsonSerializer.SerializeToElement(args);
        }
        // Import returns the inputPath the tools use from then on. Later calls pass this path, not
        // "study.json".
        string input = (await TransitSimulationAgent_GPT.Dispatch_GPT("transit_simulation_import", Args(new { inputPath = "study.json" }))).GetProperty("inputPath").GetString()!;
        // Returns the project, the imported path and the argument builder so tests can make
        // further calls.
        return (project, input, Args);
    }

    private static async Task<(string RunId, string Hash)> RunTransitStudyAsync(string input, Func<object, JsonElement> args)
    {
        // Inspect reads the study and returns its digest, which the run request must repeat.
        string hash = (await SimulationNativeTools.DispatchAsync("simulation_inspect", args(new { mode = "frequency", action = "read", parameters = new { inputPath = input } }))).GetProperty("inputSha256").GetString()!;
        // Configure starts a run only when the expected digest matches. It returns the run id the
        // job polling uses.
        string runId = (await SimulationNativeTools.DispatchAsync("simulation_configure", args(new { mode = "frequency", action = "run", parameters = new { inputPath = input, expectedInputSha256 = hash } }))).GetProperty("runId").GetString()!;
        JsonElement job = default;
        // Polls the job every 50 ms for up to 30 s and stops at the first state other than
        // "running".
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(50))
            if ((job = await TransportMethodsService.DispatchAsync("transport_methods_job", args(new { runId }))).GetProperty("status").GetProperty("state").GetString() != "running") break;
        // The run must end up published. On failure the job payload is shown.
        Assert.True(job.GetProperty("status").GetProperty("published").GetBoolean(), job.ToString());
        return (runId, hash);
    }

    /// <summary>
    /// Checks that the imported study rejects the wrong mode and a wrong digest, runs to
    /// publication, carries all its demand and publishes a current report.
    /// </summary>
    [Fact]
    public Task ImportedTransitStudyRunsThroughTheStudyToolsAndPublishesItsReport() => InTemp("transit-study", async folder =>
    {
        // Only the imported path and the argument builder are needed here.
        var (_, input, args) = await TransitStudyAsync(folder);
        // The study was imported as a frequency study, so reading it in schedule mode is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => SimulationNativeTools.DispatchAsync("simulation_inspect", args(new { mode = "schedule", action = "read", parameters = new { inputPath = input } })));
        await Assert.ThrowsAsync<InvalidOperationException>(() => SimulationNativeTools.DispatchAsync("simulation_configure", args(new { mode = "frequency", action = "run", parameters = new { inputPath = input, expectedInputSha256 = new string('0', 64) } })));
        // The helper runs the study and waits until the job is published.
        var (runId, _) = await RunTransitStudyAsync(input, args);
        // Every passenger of the study's demand (100 + 40 + 25) is carried to a destination.
        var skims = await TransportMethodsService.DispatchAsync("transport_methods_result", args(new { runId, pointer = "/result/skims" }));
        // The summed skim passengers must equal the study's total demand of 165.
        Assert.Equal(165, skims.GetProperty("value").EnumerateArray().Sum(pair => pair.GetProperty("passengers").GetDouble()));
        // Asks the study agent for the run's report.
        var report = await TransitSimulationAgent_GPT.Dispatch_GPT("transit_simulation_report", args(new { runId }));
        // The report must be current (not stale), and its file must exist on disk.
        Assert.True(!report.GetProperty("stale").GetBoolean() && File.Exists(report.GetProperty("reportPath").GetString()));
    });

    /// <summary>
    /// Checks paging of skims and OD pairs, the run summary, the HTML report content, digest checks
    /// and stop selection.
    /// </summary>
    [Fact]
    public Task TransitResultsPageTheirSkimsAndOdPairsAndSelectAStop() => InTemp("transit-results", async folder =>
    {
        // Builds the example study and runs it to publication first.
        var (project, input, args) = await TransitStudyAsync(folder);
        var (runId, hash) = await RunTransitStudyAsync(input, args);
        // Re-parses the argument element into a JsonObject, the form
        // SimulationStudies.TransitAsync takes.
        Task<System.Text.Json.Nodes.JsonObject> study(object extra) =>
            SimulationStudies.TransitAsync(project.ProjectDirectory, System.Text.Json.Nodes.JsonNode.Parse(args(extra).GetRawText())!.AsObject());
        // Page from offset 0 with at most 2 rows.
        var skims = await study(new { mode = "frequency", operation = "skim-page", runId, expectedInputSha256 = hash, offset = 0, count = 2 });
        // total counts all 3 skims, while rows holds only the 2 asked for.
        Assert.Equal((3, 2), (skims["total"]!.GetValue<int>(), skims["rows"]!.AsArray().Count));
        // Without offset or count the request returns the OD pairs.
        var od = (await study(new { mode = "frequency", operation = "od-matrix-page", runId, expectedInputSha256 = hash }))["rows"]!.AsArray();
        // Requested and served passengers both total 165, so no OD pair loses passengers.
        Assert.Equal((165d, 165d), (od.Sum(row => row!["passengers"]!.GetValue<double>()), od.Sum(row => row!["served"]!.GetValue<double>())));
        // The summary comes from the "result" operation.
        var summary = (await study(new { mode = "frequency", operation = "result", runId, expectedInputSha256 = hash }))["summary"]!;
        // The requested total is all served, leaving none unserved.
        Assert.Equal((165d, 165d, 0d), (summary["requested"]!.GetValue<double>(), summary["served"]!.GetValue<double>(), summary["unserved"]!.GetValue<double>()));
        // The report lists the boardings at the middle stop under its name.
        var html = (await study(new { mode = "frequency", operation = "result", runId, expectedInputSha256 = hash }))["html"]!.ToString();
        // The HTML embeds JSON data in which stop s2's boardings appear under the name "Centro".
        Assert.Contains("\"stopName\":\"Centro\",\"direction\":\"embark_flow\"", html);
        await Assert.ThrowsAsync<InvalidDataException>(() => study(new { mode = "frequency", operation = "od-matrix-page", runId, expectedInputSha256 = new string('0', 64) }));
        // At the middle stop the A-B passengers change from line 1 to line 2, joined by those from C.
        var stop = await study(new { mode = "frequency", operation = "select-stop", runId, expectedInputSha256 = hash, stopId = "s2" });
        // Boardings at s2 sum to 125 and alightings to 140. The difference of 15 shows that s2 is
        // also a trip end for some passengers and not only a transfer point.
        Assert.Equal((125d, 140d), (stop["boardings"]!.AsArray().Sum(b => b!["passengers"]!.GetValue<double>()), stop["alightings"]!.AsArray().Sum(a => a!["passengers"]!.GetValue<double>())));
    });

    /// <summary>
    /// Checks the study catalogue, reading, saving with report invalidation, and delete-from-list
    /// without removing the file.
    /// </summary>
    [Fact]
    public Task TransitStudiesAreListedReadAndDeletedOnlyFromTheList() => InTemp("transit-studies", async folder =>
    {
        // Builds the example study and imports it. No run is needed for these catalogue checks.
        var (project, input, args) = await TransitStudyAsync(folder);
        Task<System.Text.Json.Nodes.JsonObject> study(object extra) =>
            SimulationStudies.TransitAsync(project.ProjectDirectory, System.Text.Json.Nodes.JsonNode.Parse(args(extra).GetRawText())!.AsObject());
        // Filters catalogue entries to this study, comparing paths with backslashes turned into
        // slashes so the Windows and Unix separators match.
        async Task<System.Text.Json.Nodes.JsonNode?[]> listed() => (await study(new { mode = "frequency", operation = "catalog" }))["scenarios"]!.AsArray()
            .Where(s => s!["path"]!.ToString().Replace('\\', '/') == input.Replace('\\', '/')).ToArray();
        // Assert.Single both checks that there is one entry and returns it.
        var entry = Assert.Single(await listed())!;
        // The catalogue's digest, used as the expected digest for the read check and the save.
        string hash = entry["inputSha256"]!.ToString();
        var read = await study(new { mode = "frequency", operation = "read", inputPath = input });
        // Reading gives the name set in provenance, the same digest as the catalogue, not stale,
        // and named.
        Assert.Equal(("Rete di prova", hash, false, true), (read["name"]!.ToString(), read["inputSha256"]!.ToString(), read["stale"]!.GetValue<bool>(), read["named"]!.GetValue<bool>()));
        // The study's mode is frequency, so a schedule-mode read is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => study(new { mode = "schedule", operation = "read", inputPath = input }));
        // Saving other settings keeps the named study in its file and marks a prepared report on it as no longer current.
        string document = Path.Combine(project.ProjectDirectory, "reports", "documents", "study");
        // A report document folder prepared by hand. Its evidence.json names this project and
        // input path, so the save below can find it.
        Directory.CreateDirectory(document);
        File.WriteAllText(Path.Combine(document, "evidence.json"), JsonSerializer.Serialize(new { project = new { id = project.ProjectId }, inputPath = input }));
        // Saving requires the current digest and rewrites the study with new settings under the
        // same name.
        var saved = await study(new { mode = "frequency", operation = "save", inputPath = input, expectedInputSha256 = hash, name = "Rete di prova",
            settings = new { maximumIterations = 50, tolerance = 1e-4, transferSeconds = 60, unservedPenaltySeconds = 3600, crowdingAlpha = 0, crowdingBeta = 1 } });
        // The save keeps the study at its original path.
        Assert.Equal(input, saved["inputPath"]!.ToString());
        // The save leaves an invalidated.json marker in the report document that pointed at this
        // study.
        Assert.True(File.Exists(Path.Combine(document, "invalidated.json")));
        // The rewritten file has a new digest, which the delete below needs.
        hash = saved["inputSha256"]!.ToString();
        // Deleting keeps the file: the study only leaves the list, and cannot be run until saved again.
        Assert.True((await study(new { mode = "frequency", operation = "delete", inputPath = input, expectedInputSha256 = hash }))["deleted"]!.GetValue<bool>());
        // After the delete the study is no longer listed.
        Assert.Empty(await listed());
        // The file itself is still in the project.
        Assert.True(File.Exists(Path.Combine(project.ProjectDirectory, input)));
        // Reading still works on the unlisted file and gives its current digest.
        string now = (await study(new { mode = "frequency", operation = "read", inputPath = input }))["inputSha256"]!.ToString();
        // Even with the correct digest, an unlisted study cannot be started.
        await Assert.ThrowsAsync<InvalidOperationException>(() => study(new { mode = "frequency", operation = "start", inputPath = input, expectedInputSha256 = now }));
    });

    /// <summary>Stops A and B, the 1 km segment AB between them and the source route R1 over it.</summary>
    private static async Task<BrasaRixProjectIdentity> DesignProjectAsync(string folder)
    {
        // Stop features named "Fermata " plus their id, all at one latitude and differing only in
        // longitude.
        object stop(string id, double lon) => new { type = "Feature", properties = new { id, name = "Fermata " + id }, geometry = new { type = "Point", coordinates = new[] { lon, 43.0 } } };
        // One shared two-point line serves as both the segment geometry and the route geometry.
        var line = new[] { new[] { 11.0, 43.0 }, new[] { 11.01, 43.0 } };
        // The project model holds two stops, segment AB from A to B with leng 1000, and route R1
        // over A, B and AB.
        var created = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "native", "Native study", TransitDesignModel.Json(new
        {
            stops = new[] { stop("A", 11.0), stop("B", 11.01) },
            line_segments = new[] { new { type = "Feature", properties = new { id = "AB", tail = "A", head = "B", leng = 1000 }, geometry = new { type = "LineString", coordinates = line } } },
            transit_routes = new[] { new { type = "Feature", properties = new { id = "R1", name = "Linea R1", stops = new[] { "A", "B" }, segments = new[] { "AB" } }, geometry = new { type = "LineString", coordinates = line } } }
        }));
        // Re-inspects the created project and returns its identity for later requests.
        return await BrasaRixProjectStore.InspectAsync(created.ProjectDirectory);
    }

    /// <summary>
    /// Checks that structurally broken designs are refused, that a saved design becomes a native
    /// frequency study checked against its running time, and that the study runs.
    /// </summary>
    [Fact]
    public Task SavedDesignBecomesANativeFrequencyStudyAndBrokenDesignsAreNotSaved() => InTemp("transit-native", async folder =>
    {
        var project = await DesignProjectAsync(folder);
        // Line L1 runs from A to B over AB with 10 running minutes and 6 departures per hour in
        // the peak.
        var pattern = new TransitDesignPattern("L1", "Linea", null, ["A", "B"], ["AB"], "bus", null, 10, 0, "reviewed", "Synthetic", new() { ["peak"] = 6 });
        // One peak period from minute 420 to 540, one bus type, and the single pattern.
        var plan = new TransitDesignPlan("Piano", "Feriale", "Synthetic", [new TransitDesignPeriod("peak", 420, 540)], [new TransitDesignVehicle("bus", "Bus", 80, 4)], [pattern], [], null);
        // Saves the plan under the project's current identity.
        Task<JsonElement> save(TransitDesignPlan value) => TransitDesignService.DispatchAsync("transit_design_save",
            TransitDesignModel.Json(new { projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, plan = value }));
        // A segment running against the stop order (B to A) or missing from the project is a structural error: nothing is saved.
        await Assert.ThrowsAsync<InvalidDataException>(() => save(plan with { Patterns = [pattern with { StopIds = ["B", "A"] }] }));
        // Validate reports problems instead of throwing, so the missing segment "AC" can be
        // inspected.
        var missing = await TransitDesignService.DispatchAsync("transit_design_validate", TransitDesignModel.Json(new
        {
            projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, plan = plan with { Patterns = [pattern with { SegmentIds = ["AC"] }] }
        }));
        // A segment id that the project lacks leaves the plan structurally invalid.
        Assert.False(missing.GetProperty("report").GetProperty("structurallyValid").GetBoolean());
        // The valid plan saves, and the returned document carries its version id.
        var saved = (await save(plan)).GetProperty("document");
        // The version id links the saved design to the study built from it.
        string versionId = saved.GetProperty("versionId").GetString()!;
        // The saved geometry is labelled with its segment, not with the line.
        Assert.Equal("AB", saved.GetProperty("referencedGeometry")[0].GetProperty("segmentId").GetString());
        // The saved version is the first entry in the design list.
        Assert.Equal(versionId, (await TransitPreparation_GPT.Designs_GPT(project.ProjectDirectory))["versions"]![0]!["id"]!.ToString());
        // Loads the saved design document by its version id.
        var document = await TransitPreparation_GPT.Design_GPT(project.ProjectDirectory, versionId);
        // Demand of 50 passengers per hour from A to B.
        var demand = System.Text.Json.Nodes.JsonNode.Parse("""[{"origin":"A","destination":"B","passengersPerHour":50}]""")!.AsArray();
        // A raw interpolated string with $$, so {{seconds}} interpolates while single braces stay
        // literal JSON.
        System.Text.Json.Nodes.JsonArray times(double seconds) => System.Text.Json.Nodes.JsonNode.Parse($$"""[{"patternId":"L1","segmentSeconds":[{{seconds}}],"evidence":"Synthetic"}]""")!.AsArray();
        // The segment times must add up to the plan's 10 running minutes.
        Assert.Throws<InvalidDataException>(() => TransitPreparation_GPT.NativeRequest_GPT(project, document, "peak", times(500), demand, 60, "Synthetic"));
        // 600 s equals the plan's 10 running minutes, so the request is accepted. 500 s, about
        // 8.33 minutes, was refused above.
        var request = TransitPreparation_GPT.NativeRequest_GPT(project, document, "peak", times(600), demand, 60, "Synthetic");
        // Save returns the study's path relative to the project directory.
        string path = await TransitPreparation_GPT.Save_GPT(project, request);
        // Reads the saved study file from inside the project.
        using var study = JsonDocument.Parse(File.ReadAllText(Path.Combine(project.ProjectDirectory, path)));
        // The study records the design version it came from.
        Assert.Equal(versionId, study.RootElement.GetProperty("nativeSource").GetProperty("versionId").GetString());
        // The study's provenance keeps segment AB as infrastructure support.
        Assert.Equal("AB", study.RootElement.GetProperty("provenance").GetProperty("infrastructureSupport").GetProperty("line_segments")[0].GetProperty("properties").GetProperty("id").GetString());
        // The study runs on the saved design: its 50 passengers an hour ride line L1 from A to B.
        var args = new System.Text.Json.Nodes.JsonObject { ["method"] = "transit-hyperpath", ["inputPath"] = path };
        // Prepare returns the study digest, which is written back into the same arguments that
        // start needs.
        args["expectedInputSha256"] = (await TransitSimulationService_GPT.Call_GPT(project.ProjectDirectory, "prepare", args)).GetProperty("inputSha256").GetString();
        // start returns the run id that the polling loop asks about.
        string runId = (await TransitSimulationService_GPT.Call_GPT(project.ProjectDirectory, "start", args)).GetProperty("runId").GetString()!;
        JsonElement job = default;
        // Polls every 50 ms for up to 30 s, until the job state is no longer "running".
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(50))
            if ((job = await TransitSimulationService_GPT.Call_GPT(project.ProjectDirectory, "job", new() { ["runId"] = runId })).GetProperty("status").GetProperty("state").GetString() != "running") break;
        // The run must end up published. On failure the job payload is shown.
        Assert.True(job.GetProperty("status").GetProperty("published").GetBoolean(), job.ToString());
        // Reads the skims through a JSON pointer into the published result.
        var skims = await TransitSimulationService_GPT.Call_GPT(project.ProjectDirectory, "result", new() { ["runId"] = runId, ["pointer"] = "/result/skims" });
        // All 50 passengers appear on the single A to B pair.
        Assert.Equal(50, skims.GetProperty("value")[0].GetProperty("passengers").GetDouble());
        // A generalized cost is present as a number, so the pair has a finite, computed cost.
        Assert.Equal(JsonValueKind.Number, skims.GetProperty("value")[0].GetProperty("expectedGeneralizedSeconds").ValueKind);
    });

    /// <summary>
    /// Checks the road viewport, the ids given to roads without a source id, bus access values,
    /// selected roads outside the viewport, and search by tail node.
    /// </summary>
    [Fact]
    public Task RoadPickingViewsAndSearchesDirectedRoadsWithTheirBusAccess() => InTemp("transit-roads", async folder =>
    {
        // Three points at one latitude, used for nodes, stops and road ends.
        var at = new Dictionary<string, double[]> { ["A"] = [12.45, 41.90], ["B"] = [12.46, 41.90], ["C"] = [12.47, 41.90] };
        // Point features carry only an id.
        object point(string id) => new { type = "Feature", properties = new { id }, geometry = new { type = "Point", coordinates = at[id] } };
        // Every road is 800 long. tsys is null when bus is null, otherwise an object holding the
        // bus value.
        object road(string? id, string tail, string head, double? bus) => new { type = "Feature", properties = new { id, tail, head, leng = 800, tsys = bus is null ? null : new { bus } },
            geometry = new { type = "LineString", coordinates = new[] { at[tail], at[head] } } };
        // The four directed roads are AB with bus 1, BC with no bus data, BA with bus 0, and an
        // unnamed road from C to B with bus 1.
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "roads", "Roads", TransitDesignModel.Json(new
        {
            nodes = at.Keys.Select(point), stops = at.Keys.Select(point),
            links = new[] { road("AB", "A", "B", 1), road("BC", "B", "C", null), road("BA", "B", "A", 0), road(null, "C", "B", 1) }
        }));
        // Adds the project path and identity to design service calls.
        Task<JsonElement> call(string command, object extra)
        {
            var args = JsonSerializer.SerializeToNode(extra)!.AsObject();
            args["projectPath"] = project.ProjectDirectory; args["expectedProjectId"] = project.ProjectId; args["expectedRevision"] = project.Revision;
            return TransitDesignService.DispatchAsync(command, JsonSerializer.SerializeToElement(args));
        }
        // The bounds enclose all three points, so every road is in view. ToDictionary maps each
        // feature id to its transitBusAllowed element, and would throw on a repeated id.
        var view = (await call("transit_design_road_view", new { bounds = new { west = 12.44, south = 41.89, east = 12.48, north = 41.91 }, linkIds = Array.Empty<string>() }))
            .GetProperty("features").EnumerateArray().ToDictionary(TransitDesignDrawing.Id, road => road.GetProperty("properties").GetProperty("transitBusAllowed"));
        // A road without a source id is named by its native ordinal; bus access is allowed, unknown or denied as the source says.
        Assert.Equal(["AB", "BC", "BA", "@link-ordinal:3"], view.Keys);
        // Bus 1 maps to true, no tsys to null (unknown) and 0 to false.
        Assert.Equal([JsonValueKind.True, JsonValueKind.Null, JsonValueKind.False, JsonValueKind.True], view.Values.Select(v => v.ValueKind));
        // A selected road outside the viewport is still returned, once.
        var far = (await call("transit_design_road_view", new { bounds = new { west = 0, south = 0, east = 1, north = 1 }, linkIds = new[] { "AB", "AB" } })).GetProperty("features");
        // Bounds far from every road still return the selected AB, and the duplicate id yields one
        // feature.
        Assert.Equal("AB", Assert.Single(far.EnumerateArray().Select(TransitDesignDrawing.Id)));
        // An unknown road id among the selected roads is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => call("transit_design_road_view", new { bounds = new { west = 0, south = 0, east = 1, north = 1 }, linkIds = new[] { "ZZ" } }));
        // Searching the roads leaving B lists the two directed roads that start there.
        var outgoing = (await call("transit_design_search", new { collection = "links", search = "", tail = "B" })).GetProperty("items");
        // Only roads whose tail is B are listed: BC and BA. The unnamed road has tail C.
        Assert.Equal(["BC", "BA"], outgoing.EnumerateArray().Select(item => item.GetProperty("id").GetString()));
        // Searching the "zones" collection is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => call("transit_design_search", new { collection = "zones" }));
    });

    /// <summary>
    /// Checks that an imported route keeps its stops and segments without frequencies, that
    /// accepting a drawing clears operating assumptions, and that a moved stop gets a new design
    /// id.
    /// </summary>
    [Fact]
    public Task ImportedRoutesKeepTheirStructureAndRedrawingClearsOperatingAssumptions() => InTemp("transit-drawing", async folder =>
    {
        // Builds the project with stops A and B, segment AB and route R1.
        var project = await DesignProjectAsync(folder);
        Task<JsonElement> call(string command, object extra)
        {
            // Serializes with the design model's options, so the pattern record sent below uses
            // the service's naming.
            var args = JsonSerializer.SerializeToNode(extra, TransitDesignModel.Options)!.AsObject();
            args["projectPath"] = project.ProjectDirectory; args["expectedProjectId"] = project.ProjectId; args["expectedRevision"] = project.Revision;
            return TransitDesignService.DispatchAsync(command, JsonSerializer.SerializeToElement(args));
        }
        // A source route brings its ordered stops and segments, and no invented frequencies.
        var imported = JsonSerializer.Deserialize<TransitDesignPattern>((await call("transit_design_import_route", new { routeId = "R1" })).GetProperty("pattern"), TransitDesignModel.Options)!;
        // The imported pattern's ordered stops and segments, concatenated, must be A, B, AB.
        Assert.Equal(["A", "B", "AB"], imported.StopIds.Concat(imported.SegmentIds));
        // No frequencies are invented for an imported route.
        Assert.Empty(imported.Frequencies);
        // R9 does not exist in the project, so the import is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => call("transit_design_import_route", new { routeId = "R9" }));
        // Fills in operating assumptions, so the test can show that accepting a drawing removes
        // them.
        var pattern = imported with { VehicleTypeId = "bus", RunningMinutes = 10, TurnaroundMinutes = 2, EngineeringStatus = "reviewed", Frequencies = new() { ["peak"] = 6 } };
        // Asks for the stops and segments the drawing editor starts from.
        var source = await call("transit_design_drawing_source", new { pattern });
        // Rebuilds the drawing unchanged from the source, keeping stop order A, B.
        var drawing = System.Text.Json.Nodes.JsonNode.Parse(JsonSerializer.Serialize(new { stopIds = new[] { "A", "B" }, stops = source.GetProperty("stops"), segments = source.GetProperty("segments") }))!;
        // Accepting the drawing returns a pattern.
        var kept = JsonSerializer.Deserialize<TransitDesignPattern>((await call("transit_design_accept_drawing", new { pattern, drawing })).GetProperty("pattern"), TransitDesignModel.Options)!;
        // Unchanged stops keep their ids.
        Assert.Equal(["A", "B"], kept.StopIds);
        // Accepting even an unchanged drawing clears the running minutes and resets the
        // engineering status to "unknown".
        Assert.True(kept.RunningMinutes is null && kept.EngineeringStatus == "unknown");
        // A moved stop becomes a new design stop instead of overwriting the model's stop.
        drawing["stops"]![1]!["geometry"]!["coordinates"]![0] = 11.0101;
        // Accepting again after the second stop's longitude was shifted slightly.
        var moved = JsonSerializer.Deserialize<TransitDesignPattern>((await call("transit_design_accept_drawing", new { pattern, drawing })).GetProperty("pattern"), TransitDesignModel.Options)!;
        // The first stop did not move, so it keeps its id.
        Assert.Equal("A", moved.StopIds[0]);
        // The moved stop gets an id starting with the pattern's drawing prefix, so the model's
        // stop B is left as it was.
        Assert.StartsWith(TransitDesignDrawing.Prefix(pattern), moved.StopIds[1]);
    });
}

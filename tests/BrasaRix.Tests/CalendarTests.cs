/*
 * Checks day-to-day calendar runs and an elastic multimodal job, all sent through the desktop
 * command router against a project built in a temporary folder. ProjectAsync builds the road
 * network, zones and bus design, saves an assignment, and returns a dispatcher that stamps the
 * project path, id and revision on each request. RunAsync starts a calendar run and polls it until
 * it ends. The tests then read day series and per-day results. Flows, modal splits and learnt
 * times are compared with values worked out by hand from the free-flow times.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Calendar;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

/// <summary>
/// Tests in the same xUnit collection run one after another, so these calendar tests never run at
/// the same time as others in "transit-node".
/// </summary>
[Collection("transit-node")]
public sealed class CalendarTests
{
    /// <summary>
    /// Day 0 of every scenario; event dates and day indexes are offsets from this date.
    /// </summary>
    private static readonly DateOnly Start = new(2028, 1, 31);

    /// <summary>
    /// Serialises arguments with the CalendarFiles.Json options, not the defaults, so the records
    /// such as CalendarScenario go out in the form those options give them.
    /// </summary>
    private static Task<JsonElement> Route(string command, object args) =>
        DesktopCommandRouter.DispatchAgentAsync(command, JsonSerializer.SerializeToElement(args, CalendarFiles.Json), null);

    /// <summary>
    /// Roads a-b-d (10 s each at free flow) and the detour a-c-d (20 s each), zones origin at a and
    /// destination at d, a saved assignment of 100 veh/h on a-b-d from 07:00 to 09:00 and a reviewed
    /// bus between its stops by the origin and the destination, 12 departures an hour in that period.
    /// </summary>
    private static async Task<(BrasaRixProjectIdentity Project, string Version, Func<string, object, Task<JsonElement>> Dispatch)> ProjectAsync(string folder, double capacity = 1000)
    {
        // Free-flow time is leng over sped: at 36 km/h, or 10 m/s, a 100 m arc takes 10 s and a
        // 200 m arc 20 s. Every arc shares one short geometry, so times depend only on these
        // properties.
        object road(string id, string tail, string head, double length) => new { type = "Feature",
            properties = new { id, tail, head, leng = length, sped = 36, capa = capacity },
            geometry = new { type = "LineString", coordinates = new[] { new[] { 13.0, 45.0 }, new[] { 13.01, 45.0 } } } };
        // A zone is tied to the network through its node property, here a for origin and d for
        // destination.
        object zone(string id, string node) => new { type = "Feature", properties = new { id, node }, geometry = new { type = "Point", coordinates = new[] { 13.0, 45.0 } } };
        string path = Path.Combine(folder, "project");
        // The returned ProjectId and Revision guard the design save below.
        var created = await BrasaRixProjectStore.CreateAsync(path, "calendar-choice", "Calendar choice", JsonSerializer.SerializeToElement(new
        {
            links = new[] { road("ab", "a", "b", 100), road("bd", "b", "d", 100), road("ac", "a", "c", 200), road("cd", "c", "d", 200) },
            zones = new[] { zone("origin", "a"), zone("destination", "d") }
        }));
        // The two bus stops lie at longitudes 13.0 and 13.02, matching the ends of the 200 m
        // segment.
        JsonElement stop(string id, double lon) => JsonSerializer.SerializeToElement(new { type = "Feature", properties = new { id, name = id }, geometry = new { type = "Point", coordinates = new[] { lon, 45.0 } } });
        var segment = JsonSerializer.SerializeToElement(new { type = "Feature", properties = new { id = "design:bus:segment", tail = "design:bus:s1", head = "design:bus:s2", leng = 200.0 },
            geometry = new { type = "LineString", coordinates = new[] { new[] { 13.0, 45.0 }, new[] { 13.02, 45.0 } } } });
        // Twelve peak departures an hour give a 5-minute headway; the multimodal test relies on
        // this for its 150 s wait, which is half the headway.
        var pattern = new TransitDesignPattern("bus", "Bus", null!, ["design:bus:s1", "design:bus:s2"], ["design:bus:segment"], "bus", null!, 1, 5, "reviewed", "Synthetic",
            new() { ["peak"] = 12 }, new TransitDesignGeometry([stop("design:bus:s1", 13.0), stop("design:bus:s2", 13.02)], [segment]));
        // The peak period runs from minute 420 to minute 540, that is 07:00 to 09:00.
        var plan = new TransitDesignPlan("Calendar bus", "weekday", "Synthetic", [new("peak", 420, 540)], [new("bus", "Bus", 50, 5)], [pattern], []);
        var saved = await Route("transit_design_save", new { projectPath = path, expectedProjectId = created.ProjectId, expectedRevision = created.Revision, plan });
        // Inspected after the save, so the dispatcher carries the revision as it stands once the
        // design is stored.
        var project = await BrasaRixProjectStore.InspectAsync(path);
        // Writes the saved assignment into the project database at that revision; scenarios name
        // it as their "source".
        TransitTests.SaveSourceRun(project.DatabasePath, project.ProjectId, project.Revision);
        // Overwrites the guard fields after serialising, so callers pass only command-specific
        // arguments.
        Task<JsonElement> Dispatch(string command, object args)
        {
            var request = JsonSerializer.SerializeToNode(args, CalendarFiles.Json)!.AsObject();
            request["projectPath"] = path; request["expectedProjectId"] = project.ProjectId; request["expectedRevision"] = project.Revision;
            return Route(command, request);
        }
        // The saved design's version id is what CalendarTransitOptions and the elastic source
        // refer to.
        return (project, saved.GetProperty("document").GetProperty("versionId").GetString()!, Dispatch);
    }

    /// <summary>Runs a calendar through the routing on the worker stand-in and waits for it to complete.</summary>
    private static async Task<string> RunAsync(Func<string, object, Task<JsonElement>> dispatch, CalendarScenario scenario)
    {
        // Starting returns at once with a run id; the run itself finishes later, hence the polling
        // below.
        string runId = (await dispatch("calendar_start", new { scenario })).GetProperty("runId").GetString()!;
        JsonElement status = default;
        // Polls every 100 ms for up to 30 s, stopping early on "completed" or "failed". The delay
        // runs after each check, so the first check is immediate.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(100))
            if ((status = (await dispatch("calendar_status", new { runId })).GetProperty("status")).GetProperty("state").GetString() is "completed" or "failed") break;
        // A failed run, or one still running at the deadline, fails the test here.
        Assert.Equal("completed", status.GetProperty("state").GetString());
        return runId;
    }

    /// <summary>
    /// Gives each test its own uniquely named folder and deletes it recursively even when the test
    /// throws.
    /// </summary>
    private static async Task InTemp(Func<string, Task> run)
    {
        string folder = Directory.CreateTempSubdirectory("calendar-choice").FullName;
        try { await run(folder); }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public Task ClosedRoadTrafficDetoursThenReturnsByDayToDayChoice() => InTemp(async folder =>
    {
        // Default capacity 1000 keeps the roads far from congestion, so route times stay at free
        // flow.
        var (_, _, dispatch) = await ProjectAsync(folder);
        // ab is closed on days 1 and 2; half of each route's flow reconsiders every day, on a 10 s logit scale.
        var scenario = new CalendarScenario("Works", "source", Start, Start.AddDays(5), .5, .5, 10,
            [new CalendarEvent("close", "Works", Start.AddDays(1), Start.AddDays(3), "closure", "ab")]);
        // The scenario covers days 0 to 5. The closure ends on day 3, so ab is shut on days 1 and
        // 2 only.
        string runId = await RunAsync(dispatch, scenario);
        var points = (await dispatch("calendar_series", new { runId })).GetProperty("points");
        var ab = new List<double>();
        // Arc 0 of each day's result is ab, the first link created; its flow is collected for all
        // six days.
        for (int day = 0; day < 6; day++) ab.Add((await dispatch("calendar_day", new { runId, day })).GetProperty("arcs")[0].GetProperty("flow").GetDouble());
        // The closure forces all 100 veh/h onto a-c-d, where they stay while it lasts.
        Assert.Equal((100, 0, 0), (points[1].GetProperty("forced").GetDouble(), points[2].GetProperty("forced").GetDouble(), ab[2]));
        // Once ab reopens, the 20 s route beats the 40 s detour on learnt times: traffic comes back day by day, by choice.
        Assert.True(ab[3] > 0 && ab[3] < ab[4] && ab[4] < ab[5] && ab[5] < 100, string.Join(" ", ab));
        // Flow on ab was 0 on day 2 and nothing is forced after the reopening, so all of day 3's
        // ab flow counts as voluntary.
        Assert.Equal(ab[3], points[3].GetProperty("voluntary").GetDouble(), 6);
        // Voluntary flow on day 4 is only the increase over day 3, not the whole ab flow.
        Assert.Equal(ab[4] - ab[3], points[4].GetProperty("voluntary").GetDouble(), 6);
    });

    [Fact]
    public Task MultimodalCalendarDaysGiveTheirPersonLedgerByOdAndTheBusLoads() => InTemp(async folder =>
    {
        // Only the design version is needed here, for the transit options.
        var (_, version, dispatch) = await ProjectAsync(folder);
        // Road a-b-d takes 20 s; the bus 5 + 150 (half of 5 minutes) + 60 + 5 s, less a 200 s constant: both 20 s, so people split evenly.
        var service = new CalendarTransitOptions(version, "peak", "coupled", "exponential", [new CalendarPatternTimes("bus", [60], "Reviewed")],
            [new CalendarTransitAccess("origin", "design:bus:s1", 5, 5), new CalendarTransitAccess("destination", "design:bus:s2", 5, 5)], [],
            [new CalendarBusAlignment("bus", 0, ["ab", "bd"], 2, 40, "Reviewed")]);
        // One population of 100 persons an hour from origin to destination. Its position-based
        // settings include the -200 s transit constant and two persons per car, which the comments
        // below rely on.
        var multimodal = new CalendarMultimodalOptions(true, true, "common", "Synthetic", [new CalendarPopulation("origin", "destination", 100, .5)],
            true, .5, .5, 60, 0, -200, 1, 2, 1000, 1e-6, service);
        // Closing ab on day 1 suspends the bus that runs on it.
        var scenario = new CalendarScenario("Bus works", "source", Start, Start.AddDays(2), .5, 0, 0,
            [new CalendarEvent("close", "Works", Start.AddDays(1), Start.AddDays(2), "closure", "ab")], null, 5000, 1e-6, multimodal);
        // Days 0 to 2; ab is closed on day 1 only.
        string runId = await RunAsync(dispatch, scenario);
        var days = new List<JsonElement>();
        // Day results are read one by one by index.
        for (int day = 0; day < 3; day++) days.Add(await dispatch("calendar_day", new { runId, day }));
        // Day 0 is before the closure, with road and bus both at 20 s.
        var open = days[0];
        var od = open.GetProperty("modalOds")[0];
        // Equal 20 s costs give an even logit split: 50 persons by road and 50 by bus.
        Assert.Equal(("origin", 50, 50, 20, 20), (od.GetProperty("origin").GetString(), od.GetProperty("roadPersons").GetDouble(), od.GetProperty("transitPersons").GetDouble(),
            od.GetProperty("roadSeconds").GetDouble(), od.GetProperty("transitSeconds").GetDouble()));
        var load = open.GetProperty("transitLoads")[0];
        // Segment 0 carries the 50 riders, with the 60 s running time from CalendarPatternTimes
        // and the 12 departures an hour from the design.
        Assert.Equal(("bus", 0, 50, 60, 12), (load.GetProperty("pattern").GetString(), load.GetProperty("segment").GetInt32(), load.GetProperty("passengersPerHour").GetDouble(),
            load.GetProperty("runningSeconds").GetDouble(), load.GetProperty("departuresPerHour").GetDouble()));
        // Road share is persons by road over all persons: 50 / 100.
        Assert.Equal(.5, open.GetProperty("summary").GetProperty("modal").GetProperty("roadShare").GetDouble());
        // The 50 bus riders are forced into 25 more cars (two persons a car) and the bus carries no one.
        var closed = days[1];
        // The bus is aligned on ab, so the closure suspends it. Its 50 riders become 50 / 2 = 25
        // forced vehicles, and no transit load is reported.
        Assert.Equal((50, 25, 0), (closed.GetProperty("summary").GetProperty("modal").GetProperty("forcedPersons").GetDouble(),
            closed.GetProperty("summary").GetProperty("forced").GetDouble(), closed.GetProperty("transitLoads").GetArrayLength()));
        // Back on day 2, having learnt a slower road (25 s perceived), half of the people reconsider and some choose the bus again.
        var back = days[2];
        // The first OD row is read again for day 2, after the reopening.
        od = back.GetProperty("modalOds")[0];
        Assert.Equal(25, od.GetProperty("perceivedRoadSeconds").GetDouble(), 6);
        Assert.True(od.GetProperty("transitPersons").GetDouble() > 0);
        // Nobody was on the bus on day 1, so every day-2 rider chose it again, and transit persons
        // equal voluntary persons.
        Assert.Equal(od.GetProperty("transitPersons").GetDouble(), back.GetProperty("summary").GetProperty("modal").GetProperty("voluntaryPersons").GetDouble(), 6);
    });

    [Fact]
    public Task ElasticDraftCompiledByTheProgramRunsThroughTransportMethodsAndPublishesItsDemand() => InTemp(async folder =>
    {
        // Capacity 300 makes the BPR term matter, so that demand reacts to congestion.
        var (project, version, _) = await ProjectAsync(folder, capacity: 300);
        string path = project.ProjectDirectory, file = Path.Combine(folder, "elastic.json");
        // Writes the elastic scenario as the file the Elastic page imports. It has 300 base road
        // vehicles with elasticity 0.5, 200 persons choosing between car and bus, and 30 fixed
        // transit passengers.
        File.WriteAllText(file, JsonSerializer.Serialize(new
        {
            schema = "brasarix.multimodal/1", evidence = "Synthetic",
            source = new
            {
                projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, versionId = version, periodId = "peak", waitingAssumption = "exponential",
                times = new[] { new { patternId = "bus", segmentSeconds = new[] { 60.0 }, evidence = "Reviewed" } },
                access = new[] { new { zone = "origin", stop = "design:bus:s1", accessSeconds = 5, egressSeconds = 5 }, new { zone = "destination", stop = "design:bus:s2", accessSeconds = 5, egressSeconds = 5 } },
                walks = Array.Empty<object>(), alightSeconds = 0
            },
            road = new { classes = new[] { new { id = "car" } }, arcs = new[] { new { id = "ab" }, new { id = "bd" }, new { id = "ac" }, new { id = "cd" } } },
            users = new[] { new { id = "passenger" } },
            busPaths = new[] { new { pattern = "bus", segment = 0, roadArcs = new[] { 0, 1 }, busPcu = 2, fixedSeconds = 40 } },
            roadDemand = new[] { new { userClass = "car", origin = "origin", destination = "destination", baseVehiclesPerHour = 300, referenceSeconds = 20, elasticity = .5 } },
            modeChoices = new[] { new { origin = "origin", destination = "destination", personsPerHour = 200, scaleSeconds = 60, alternatives = new object[] {
                new { id = "drive", mode = "road", userClass = "car", constantSeconds = 0, personsPerVehicle = 1.25 },
                new { id = "bus", mode = "transit", userClass = "passenger", constantSeconds = -150, personsPerVehicle = 1 } } } },
            transitDemand = new[] { new { userClass = "passenger", origin = "origin", destination = "destination", passengersPerHour = 30 } },
            outerControls = new { maximumIterations = 200, costTolerance = 1e-6, demandTolerance = 1e-6, relaxation = .5, averaging = 0 },
            innerControls = new { maximumIterations = 2000, tolerance = 1e-5 }
        }));
        // The Elastic page turns the scenario into its graph draft and compiles the draft into the loop input.
        Task<JsonElement> Page(string operation, JsonObject arguments)
        {
            // Every page operation carries the same project guards as the router calls.
            arguments["expectedProjectId"] = project.ProjectId; arguments["expectedRevision"] = project.Revision;
            return ElasticPage.DispatchAsync(JsonSerializer.SerializeToElement(new { projectPath = path, operation, arguments }));
        }
        // Import reads the file into a graph draft, which is passed on unchanged to prepare.
        var draft = (await Page("import", new() { ["selectedFile"] = file })).GetProperty("draft");
        // Prepare writes the compiled loop input and returns its path and SHA-256, which the job
        // start below needs.
        var prepared = await Page("prepare", new() { ["draft"] = JsonNode.Parse(draft.GetRawText()) });
        Task<JsonElement> Methods(string command, object args)
        {
            // Serialised with the default options, unlike Dispatch, since these arguments are
            // plain anonymous objects.
            var request = JsonSerializer.SerializeToNode(args)!.AsObject();
            request["projectPath"] = path; request["expectedProjectId"] = project.ProjectId; request["expectedRevision"] = project.Revision;
            return Route("transport_methods_" + command, request);
        }
        // The expected hash ties the job to the exact input that prepare wrote.
        string runId = (await Methods("start", new { method = "multimodal", inputPath = prepared.GetProperty("inputPath").GetString(),
            expectedInputSha256 = prepared.GetProperty("inputSha256").GetString() })).GetProperty("runId").GetString()!;
        JsonElement job = default;
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(100))
            if ((job = await Methods("job", new { runId })).GetProperty("status").GetProperty("state").GetString() != "running") break;
        Assert.True(job.GetProperty("status").GetProperty("published").GetBoolean(), job.ToString());
        var result = (await Methods("result", new { runId })).GetProperty("value");
        // More than one iteration shows the outer loop actually adjusted demand against congested
        // times.
        Assert.True(result.GetProperty("converged").GetBoolean() && result.GetProperty("iterations").GetInt32() > 1, result.ToString());
        // Reads one ledger value for the origin to destination pair through a JSON pointer into
        // assignedDemand. The pair key is the JSON array text of the two zone ids.
        async Task<double> Trips(int row, int ledger) => (await Methods("result", new { runId, pointer = $"/assignedDemand/{row}/response/ledgers" }))
            .GetProperty("value")[ledger].GetProperty("values").GetProperty("[\"origin\",\"destination\"]").GetDouble();
        // All cars take a-b-d, with the bus's 2 pcu 12 times an hour; its BPR time answers the 300 base vehicles by the power law.
        double vehicles = await Trips(0, 0), cars = await Trips(1, 0), riders = await Trips(1, 1);
        // BPR on a-b-d: 20 s free flow times 1 + 0.15 (v / 300)^4. Here v adds elastic vehicles,
        // chosen cars and the bus's 2 pcu × 12 departures = 24.
        double seconds = 20 * (1 + 0.15 * Math.Pow((vehicles + cars + 24) / 300, 4));
        // Elastic demand answers that time by 300 (t / 20)^-0.5, checked to 2 decimals.
        Assert.Equal(300 * Math.Pow(seconds / 20, -.5), vehicles, 2);
        // Congestion cut demand below the 300 base vehicles, but not to nothing.
        Assert.InRange(vehicles, 1, 299);
        // The bus rides the same roads: 5 + 150 + 40 + 5 s more than the car less its 150 s constant, 50 s on a 60 s logit scale.
        Assert.Equal(200, cars * 1.25 + riders, 6);
        // Bus riders over car persons equals exp(-50 / 60), about 0.435, for a 50 s difference on
        // a 60 s scale.
        Assert.Equal(Math.Exp(-50.0 / 60), riders / (cars * 1.25), 6);
        // The fixed transit demand passes through unchanged at 30.
        Assert.Equal(30, await Trips(2, 0));
    });
}

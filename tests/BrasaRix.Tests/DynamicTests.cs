/*
 * Checks dynamic traffic loading, routing and reporting, first on small hand-built networks and
 * then on saved projects run through the assignment worker. The Corridor helper writes a routing
 * checkpoint into memory and reads it back. That gives a two-arc network whose GLTM and DNL
 * loaders, playback checkpoint and signal and static-routing checks can be traced by hand.
 * DynamicSelfTests builds a 4 × 4 grid project with a saved static assignment. On it the tests
 * save, run, rename, select and delete within-day definitions, reopen saved dynamic maps and
 * corridors, read native sampling windows and run a coupled static-dynamic averaging.
 */
using System.Text;
using System.Text.Json.Nodes;
using BrasaRix.Desktop;
using BrasaRix.Desktop.Gltm;
using DynamicAssignment;
using DynamicAssignment.MultiRate_GPT;
using SignalAssignment_GPT;
using TransportData;
using Xunit;

namespace BrasaRix.Tests;

public sealed class DynamicTests
{
    // A → B → C with 300 vehicles released at A in the first of two 600 s intervals, all bound
    // for C; B passes everything on, C absorbs.
    static (DynamicAssignmentNetwork Network, double[] Clock, AggregateGltmArc[] Arcs, AggregateDynamicRouting Routing) Corridor(double capacity = 1800, double laterExitShare = 0)
    {
        // Arc a runs A→B and arc b runs B→C, so a vehicle from A crosses both before C absorbs it.
        var network = new DynamicAssignmentNetwork([new DynamicAssignmentArc("a", "A", "B"), new DynamicAssignmentArc("b", "B", "C")]);
        // The three boundaries give two 600 s intervals; clock[^1] = 1200 is the horizon.
        double[] clock = [0, 600, 1200];
        // Each arc is 500 long with free speed 50, wave speed 25 and the given capacity. The jam
        // density is 1.1·(2q/50 + 2q/25), which for q = 1800 gives 1.1·(72 + 144) = 237.6.
        var arcs = network.Arcs.Select(a => new AggregateGltmArc(a.Id, 500,
            new FundamentalDiagram { vmax = 50, qmax = capacity, jwav = 25, kmax = 1.1 * (2 * capacity / 50 + 2 * capacity / 25), gipo = 2, gipe = 2 },
            AggregateLinkPerformance.Physical)).ToArray();
        using var stream = new MemoryStream();
        // The writer leaves the stream open so the bytes survive its disposal and can be rewound
        // for the reader.
        using (var w = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // Header and fixed leading values. ReadCheckpoint reads fields in exactly this order,
            // so any change here must match it.
            w.Write("AggregateRoutingCheckpoint_GPT"); w.Write(1); w.Write(2); w.Write(0.0); w.Write(0.0);
            // The arc count comes first, then each arc's id, tail and head in network order.
            w.Write(network.Arcs.Count);
            foreach (var arc in network.Arcs) { w.Write(arc.Id); w.Write(arc.TailNodeId); w.Write(arc.HeadNodeId); }
            // Per node: its id, one release value per interval, then a split table. The table runs
            // over incoming arcs plus an empty entry, then the two intervals, then outgoing arcs
            // plus an empty entry.
            foreach (var node in network.Nodes)
            {
                w.Write(node);
                // Only A releases, 300 vehicles in the first interval; every other node and
                // interval releases nothing.
                for (int k = 0; k < 2; k++) w.Write(node == "A" && k == 0 ? 300.0 : 0.0);
                // The empty entry appended to the inputs stands for the node's own release, and
                // the one appended to the outputs for leaving the network.
                foreach (var input in network.Arcs.Where(r => r.HeadNodeId == node).Select(r => r.Id).Append(""))
                    for (int k = 0; k < 2; k++)
                        foreach (var output in network.GetOutgoingArcs(node).Select(r => r.Id).Append(""))
                            w.Write(node == "C" ? (output == "" ? 1.0 : 0.0)
                                : node == "A" && input == "" && k == 1 ? (output == "" ? laterExitShare : 1 - laterExitShare)
                                : (output == "" ? 0.0 : 1.0));
            }
        }
        // The stream must be rewound before reading, or the reader would start at the end of the
        // written bytes.
        stream.Position = 0;
        using var reader = new BinaryReader(stream);
        return (network, clock, arcs, AggregateDynamicRouting.ReadCheckpoint_GPT(network, reader));
    }

    [Fact]
    public void GltmLoadersConserveTheRoutedDemand()
    {
        // Default capacity 1800 veh/h, or 0.5 veh/s, lets the 300 vehicles enter in exactly 600 s,
        // the first interval.
        var (network, clock, arcs, routing) = Corridor();
        // Both loaders share one clock policy and an empty gate map, so no signal control applies.
        var policy = FixedGltmClockPolicy_GPT.UniformOneSecond_GPT(network, clock, arcs);
        var gates = new Dictionary<string, FixedSignalGate_GPT>();
        // The same checks run for each loader, so both must produce the same conserved totals.
        foreach (var load in new Func<AggregateGltmResult>[]
        {
            () => new TailCachedGltmLoader_GPT(network, clock, policy, gates).Load_GPT(routing),
            () => new NativeCurveClockGltmLoader_GPT(network, clock, policy, gates).Load_GPT(routing)
        })
        {
            var result = load();
            Assert.Equal(300, result.OriginDemand, 6);
            Assert.True(result.MaximumConservationResidual < 1e-6);
            // At 1800 veh/h the 300 vehicles enter within the first interval and reach C well
            // before the horizon; the exit curve of b ends at the demand.
            Assert.Equal(300, result.CompletedVolume + result.RemainingInNetwork + result.RemainingAtOrigins, 6);
            // The exit curve of b read at the 1200 s horizon must hold all 300 vehicles.
            Assert.Equal(300, result.Exits["b"].ValueAt(clock[^1]), 3);
            // The entry curve of a must extend to the horizon.
            Assert.Equal(clock[^1], result.Entries["a"].EndTime);
        }
    }

    [Fact]
    public void PlaybackCheckpointKeepsOnlyConservingLoadings()
    {
        // At 600 veh/h, or 1/6 veh/s, at most 100 vehicles enter by 600 s, so at least 200 are
        // still queued at A.
        var (network, clock, arcs, routing) = Corridor(capacity: 600);
        var policy = FixedGltmClockPolicy_GPT.UniformOneSecond_GPT(network, clock, arcs);
        var physical = new TailCachedGltmLoader_GPT(network, clock, policy, new Dictionary<string, FixedSignalGate_GPT>()).Load_GPT(routing);
        // At 600 veh/h only part of the demand has entered by the end of the first interval, so
        // vehicles are still queued at the origin.
        Assert.True(physical.OriginQueues["A"].ValueAt(600) > 0);
        var checkpoint = new WithinDayPlaybackCheckpoint(clock[^1]);
        // The checkpoint's horizon matches the loading, so the capture is kept.
        checkpoint.Capture(physical, routing, 1, "test");
        Assert.True(checkpoint.Available);
        // A loading on another horizon is refused and the previous snapshot stays.
        var shorter = new WithinDayPlaybackCheckpoint(clock[^1] + 60);
        // This checkpoint's horizon is 1260 s but the loading ends at 1200 s, so capture leaves it
        // unavailable.
        shorter.Capture(physical, routing, 2, "test");
        Assert.False(shorter.Available);
    }

    [Fact]
    public void SignalCostKernelIsConsistentAndPlansAreValidated()
    {
        // Saturation flow 1800 veh/h, served only by the green stage.
        var approach = new SignalApproach_GPT { LinkOrdinal = 0, LinkId = "road", SaturationFlow = 1800, StageIds = ["green"] };
        // A 45 s green in a 90 s cycle gives a green ratio of 0.5, which halves the saturation
        // flow to 900 veh/h.
        var junction = new SignalJunction_GPT { NodeId = "n", Model = "webster", CycleSeconds = 90, Stages = [new SignalStage_GPT { Id = "green", GreenSeconds = 45 }], Approaches = [approach] };
        var plan = new SignalPlan_GPT { Intersections = [junction] };
        SignalSettings_GPT.Validate_GPT(plan);
        // 30 is the running time the cost starts from at zero flow.
        var kernel = new SignalCostKernel_GPT(plan, junction, approach, 30, double.PositiveInfinity, 0, 1, 0, double.PositiveInfinity);
        // Green ratio 0.5 gives capacity 900 veh/h; at zero flow Webster leaves 0.9 of the uniform
        // delay 0.5·90·0.5² = 11.25 s on top of the 30 s running time.
        Assert.Equal(900, kernel.Capacity_GPT, 9);
        // Expects 30 + 0.9·11.25 = 40.125 s.
        Assert.Equal(30 + 0.9 * 11.25, kernel.Evaluate_GPT(0), 9);
        // A central difference with step 10⁻³ must match the analytic derivative at low, middle
        // and near-capacity flows; 880 is 97.8 % of 900.
        foreach (double q in new[] { 100.0, 600, 880 })
            Assert.Equal((kernel.Evaluate_GPT(q + 1e-3) - kernel.Evaluate_GPT(q - 1e-3)) / 2e-3, kernel.Derivative_GPT(q), 4);
        // The integral follows the cost curve, also across the continuation beyond the threshold.
        double sum = 0; for (int i = 0; i < 2000; i++) sum += kernel.Evaluate_GPT((i + 0.5) * 0.5) * 0.5;
        // The midpoint rule with 2000 strips of 0.5 veh/h over 0–1000 must agree with the
        // closed-form integral to a relative 10⁻⁶.
        Assert.True(Math.Abs(sum - kernel.Integral_GPT(0, 1000)) < 1e-6 * sum);
        // Past the 900 veh/h capacity the cost keeps rising.
        Assert.True(kernel.Evaluate_GPT(1000) > kernel.Evaluate_GPT(800));
        // A 5 s cycle, shorter than its 45 s stage, must make validation throw.
        Assert.Throws<ArgumentException>(() => SignalSettings_GPT.Validate_GPT(plan with { Intersections = [junction with { CycleSeconds = 5 }] }));
    }

    [Fact]
    public void DnlProfileLoadingDetectsChangingOriginRoutesAndConserves()
    {
        // With laterExitShare 0 every release row in both intervals goes wholly to arc a, so the
        // origin routes do not change.
        var steady = Corridor();
        Assert.False(DnlProfileLoading.NeedsCohortQueues(steady.Network, steady.Routing, 2));
        // In the second interval half of A's own release would leave at once: the origin routes
        // change, so the loading needs per-route source queues.
        var (network, clock, arcs, routing) = Corridor(laterExitShare: 0.5);
        Assert.True(DnlProfileLoading.NeedsCohortQueues(network, routing, 2));
        // A releases nothing in the second interval, so the changed split applies to zero vehicles
        // and all 300 still leave b by 1200 s.
        var result = DnlProfileLoading.Load(network, clock, arcs, routing, CancellationToken.None);
        Assert.True(result.MaximumConservationResidual < 1e-6);
        Assert.Equal(300, result.Exits["b"].ValueAt(clock[^1]), 3);
    }

    [Fact]
    public void StaticDnlRoutingReleasesTheStaticRatesAndRejectsInconsistentSnapshots()
    {
        // Builds a one-link A→D plan with 600 veh/h over a one-hour period. The movements are 600
        // veh/h entering the link (incoming −1 → 0) and leaving it (0 → −1), and the link's own
        // static rate is the parameter.
        JsonObject Plan(double linkRate) => new()
        {
            ["sourceRevision"] = 1L, ["startTimeSeconds"] = 25200.0, ["startSeconds"] = 0.0, ["endSeconds"] = 3600.0, ["periodSeconds"] = 3600.0,
            ["visits"] = new JsonArray(new JsonObject { ["origin"] = "A", ["destination"] = "D", ["vehiclesPerHour"] = 600.0 }),
            ["network"] = new JsonObject { ["links"] = new JsonArray(new JsonObject { ["id"] = "ad", ["tail"] = "A", ["head"] = "D", ["sourceOrdinal"] = 0, ["leng"] = 100.0, ["sped"] = 36.0, ["capa"] = 5000.0, ["staticVehiclesPerHour"] = linkRate }) },
            ["staticRouting"] = new JsonObject
            {
                ["schema"] = "brasarix.static-dnl-movements/1", ["units"] = "vehicles/hour",
                ["movements"] = new JsonArray(new JsonObject { ["incoming"] = -1, ["outgoing"] = 0, ["vehiclesPerHour"] = 600.0 }, new JsonObject { ["incoming"] = 0, ["outgoing"] = -1, ["vehiclesPerHour"] = 600.0 })
            }
        };
        var network = new DynamicAssignmentNetwork([new DynamicAssignmentArc("ad", "A", "D")]);
        // The first three intervals of 1200 s cover the hour; 3600–5400 s is a clearance interval.
        double[] clock = [0, 1200, 2400, 3600, 5400];
        var routing = StaticDnlRouting_GPT.Build(Plan(600), network, clock);
        // 600 veh/h over the one-hour period, nothing released during the clearance interval.
        Assert.Equal(600, routing.OriginVolumes["A"].Sum(), 6);
        Assert.Equal(0, routing.OriginVolumes["A"][3]);
        // The arc is built from the same length, speed and capacity as the plan's link, with wave
        // speed 18 and jam density derived as in Corridor.
        var arcs = new[] { new AggregateGltmArc("ad", 100, new FundamentalDiagram { vmax = 36, qmax = 5000, jwav = 18, kmax = 1.1 * (2 * 5000 / 36.0 + 2 * 5000 / 18.0), gipo = 2, gipe = 2 }, AggregateLinkPerformance.Physical) };
        var policy = FixedGltmClockPolicy_GPT.UniformOneSecond_GPT(network, clock, arcs);
        var loaded = new TailCachedGltmLoader_GPT(network, clock, policy, new Dictionary<string, FixedSignalGate_GPT>()).Load_GPT(routing);
        // All 600 vehicles leave the link by the 5400 s horizon.
        Assert.Equal(600, loaded.Exits["ad"].ValueAt(clock[^1]), 3);
        // A link whose static volume differs from its movements is refused.
        Assert.Throws<InvalidDataException>(() => StaticDnlRouting_GPT.Build(Plan(500), network, clock));
    }

    [Fact]
    public void OdReferenceTimeWeighsOnlyTheCohortsThatHaveOne()
    {
        // Two cohorts of ten trips of one pair and departure interval take 100 s each; only one has
        // a reference, of 60 s, so the pair's reference is 60 s and its delay 40 s.
        var whole = new DynamicPerformance.Period(0, 300, 20, 20, 20, 0, 0, 0, 0, 0, 0, 0, 0, null, 0, []);
        // Each cohort has ten trips and 1000 s of total travel, or 100 s a trip. A reference of
        // 600 means 60 s a trip over those ten.
        DynamicOdMetrics.Cohort Cohort(double? reference) => new("o", "d", 0, 0, 300, 10, 10, 10, 1000, reference, 10, 0, 0);
        // One cohort has a reference and the other has none; the same row must still report 60 s
        // and 40 s.
        var state = new DynamicIndicatorArchive.State(new(1, 0, 300, 300, null, [], whole, "test"), new("policy", [Cohort(600), Cohort(null)]), 5);
        // Requests the first page of OD rows; the first data row is the single o→d pair.
        var row = DynamicIndicatorQueries.Read("", System.Text.Json.JsonSerializer.SerializeToElement(new { id = "run" }), state, "dynamic_od_page",
            System.Text.Json.JsonSerializer.SerializeToElement(new { draw = 1 }), () => []).GetProperty("data")[0];
        // Averaging the reference over all 20 trips would give 600/20 = 30 s. The expected 60 s
        // weighs only the ten trips that have one, and the delay is 100 − 60 = 40 s.
        Assert.Equal((60.0, 40.0), (row.GetProperty("referenceSeconds").GetDouble(), row.GetProperty("delaySeconds").GetDouble()));
    }
}

/// <summary>
/// xUnit runs tests of one collection one at a time, so these worker-backed tests never overlap
/// each other.
/// </summary>
[Collection("assignment-worker")]
public sealed class DynamicSelfTests
{
    /// <summary>
    /// Each call creates a new, uniquely named folder under the system temp path.
    /// </summary>
    static string Temp() { var d = Path.Combine(Path.GetTempPath(), "brx-dyn-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    /// <summary>
    /// The self-test returns 0 on success, which the assertion requires.
    /// </summary>
    [Fact]
    public void DynamicPerformanceSelfTest() => Assert.Equal(0, DynamicPerformanceTests.Run(Temp()));

    [Fact]
    public async Task WithinDayDemandComponentSelfTest() => await WithinDayDemandComponentTests.RunAsync(Temp());

    [Fact]
    public void NativeGltmResultSelfTest() => NativeGltmResultTests.Run(Temp());

    static System.Text.Json.JsonElement Args(object value) => System.Text.Json.JsonSerializer.SerializeToElement(value);

    [Fact]
    public async Task WithinDayDefinitionsKeepTheirVersionAndTheStaticPeriod()
    {
        var path = Path.Combine(Temp(), "project");
        // Creates a project with a saved static run and returns the snapshot whose id and revision
        // guard each call below.
        var project = await SavedLuceRun.CreateAsync(path);
        Task<System.Text.Json.JsonElement> Call(string command, object args) => WithinDaySubnetworks.DispatchAsync(path, command, Args(args));
        var catalog = await Call("within_day_catalog", new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision });
        var source = catalog.GetProperty("source");
        // The two-hour static period bounds the within-day period.
        Assert.Equal(7200, source.GetProperty("periodSeconds").GetDouble());
        // Builds a DNL save request. A null id with version 0 creates a definition; passing an id
        // and its current version updates it.
        object Save(double end, object? id = null, int version = 0) => new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, sourceStaticRunId = source.GetProperty("id").GetString(),
            name = "Morning", calculationMethod = "dnl", startSeconds = 0.0, endSeconds = end, polygon = (object?)null, id, version };
        // A new definition starts at version 1 and is not yet simulated.
        var saved = await Call("within_day_save", Save(3600));
        Assert.Equal((1, "not_simulated"), (saved.GetProperty("version").GetInt32(), saved.GetProperty("status").GetString()));
        var id = saved.GetProperty("id").GetString();
        // Updating at version 1 moves the end to 7200 s, exactly the static period, and bumps the
        // version to 2.
        Assert.Equal(2, (await Call("within_day_save", Save(7200, id, 1))).GetProperty("version").GetInt32());
        // A save from a stale version, or beyond the static period or off whole minutes, is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Call("within_day_save", Save(3600, id, 1)));
        // 7260 s is one minute past the 7200 s period; 3630 s is 30 s off a whole minute.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Call("within_day_save", Save(7260)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Call("within_day_save", Save(3630)));
        // An unsimulated definition has no map yet.
        var map = await Call("within_day_map", new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, id, version = 2 });
        Assert.False(map.GetProperty("available").GetBoolean());
        // The updates replaced the definition rather than adding one, so the catalogue holds
        // exactly one.
        Assert.Single((await Call("within_day_catalog", new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision })).GetProperty("definitions").EnumerateArray());
    }

    // A 4 × 4 grid of two-way 800 m roads with six zones (30 OD pairs) and an hour of road-user
    // demand, assigned by luce through the assignment worker.
    internal static async Task<BrasaRixProjectSnapshot> SavedGridRunAsync(string path, double hours = 2)
    {
        // Node i sits in column i % 4 and row i / 4, 0.01° apart from 13° E, 45° N; n0 is at 13,
        // 45 and n15 at 13.03, 45.03.
        var nodes = Enumerable.Range(0, 16).ToDictionary(i => $"n{i}", i => new[] { 13 + 0.01 * (i % 4), 45 + 0.01 * (i / 4) });
        var links = new List<object>();
        // Each road adds two directed features, tail→head then head→tail, each 800 long with speed
        // 50 and capacity 1800.
        void Road(int a, int b) { foreach (var (t, h) in new[] { (a, b), (b, a) }) links.Add(new { type = "Feature", properties = new { id = $"n{t}-n{h}", tail = $"n{t}", head = $"n{h}", name = $"n{t}-n{h}", leng = 800, sped = 50, capa = 1800 }, geometry = new { type = "LineString", coordinates = new[] { nodes[$"n{t}"], nodes[$"n{h}"] } } }); }
        // There are 12 eastward roads (three per row) and 12 northward roads (three per column):
        // 24 roads, 48 directed links. Node 0's roads come first, then node 1's, and so on.
        for (int i = 0; i < 16; i++) { if (i % 4 < 3) Road(i, i + 1); if (i < 12) Road(i, i + 4); }
        // The four corners plus the inner nodes 5 and 10 give six zones and 6·5 = 30 ordered
        // pairs.
        int[] zones = [0, 3, 5, 10, 12, 15];
        // Each pair's flow is 40 + o + d veh/h. Each zone is an origin five times and a
        // destination five times, so the total is 30·40 + 10·(0+3+5+10+12+15) = 1200 + 450 = 1650
        // veh/h.
        var project = await BrasaRixProjectStore.CreateAsync(path, "grid-run", "Grid run", Args(new
        {
            nodes = nodes.Select(p => new { type = "Feature", properties = new { id = p.Key, lon = p.Value[0], lat = p.Value[1] }, geometry = new { type = "Point", coordinates = p.Value } }).ToArray(),
            links,
            zones = zones.Select(n => new { type = "Feature", properties = new { id = $"z{n}", node = $"n{n}" }, geometry = new { type = "Point", coordinates = nodes[$"n{n}"] } }).ToArray(),
            odmxs = new { hourly = new { name = "Hourly car demand", unit = "vehicles/hour", pairs = zones.SelectMany(o => zones.Where(d => d != o).Select(d => new { orig = $"z{o}", dest = $"z{d}", flow = 40 + o + d })).ToArray() } },
            tpros = new { morning = new { name = "Morning", end_time = new[] { "07:00:00", "08:00:00" }, end_value = new[] { 0, 1 } } },
            users = new Dictionary<string, object> { ["road-user"] = new { name = "Road user", odmx = "hourly", tpro = "morning", tsys = "CAR", dmul = 1, pceu = 1 } }
        }));
        // Runs the static assignment over the given number of hours. The returned snapshot is the
        // one from creation, and later calls use its id and revision as their guard.
        await AssignmentNativeCommands.DispatchAsync("run_peak_assignment", Args(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, algorithm = "luce", componentIds = new[] { "road-user" }, periodHours = hours }));
        return project;
    }

    [Fact]
    public async Task WithinDayRunOfASavedStaticRunKeepsItsKpis()
    {
        string output = Temp(), path = Path.Combine(output, "project");
        var project = await SavedGridRunAsync(path);
        // The first catalogue entry is the static run that SavedGridRunAsync has just saved.
        var runId = (await AssignmentNativeCommands.DispatchAsync("assignment_catalog", Args(new { projectPath = path }))).GetProperty("runs")[0].GetProperty("runId").GetString();
        var saved = await WithinDaySubnetworks.DispatchAsync(path, "within_day_save", Args(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, sourceStaticRunId = runId,
            name = "Morning", calculationMethod = "tre", startSeconds = 0.0, endSeconds = 3600.0, polygon = (object?)null }));
        string id = saved.GetProperty("id").GetString()!; int version = saved.GetProperty("version").GetInt32();
        var result = await WithinDaySubnetworks.DispatchAsync(path, "within_day_run", Args(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, sourceStaticRunId = runId, id, version }));
        // The whole network runs: all 48 roads of the static source, and the saved KPIs conserve
        // the demand, page the 30 OD pairs and aggregate at every whole multiple of the interval.
        Assert.Equal(48, result.GetProperty("run").GetProperty("linkOrdinals").GetArrayLength());
        await DynamicPerformanceTests.VerifySaved(path, output, id, version, result.GetProperty("run").GetProperty("id").GetString()!);
        var map = await WithinDaySubnetworks.DispatchAsync(path, "within_day_map", Args(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, id, version }));
        Assert.True(map.GetProperty("available").GetBoolean());
        Assert.Equal(48, map.GetProperty("features").GetArrayLength());
        // A rename keeps the current run's map at the new version; a polygon around the first row
        // of the grid selects its six roads and the eight leaving it northwards; a delete empties
        // the catalogue.
        var renamed = await WithinDaySubnetworks.DispatchAsync(path, "within_day_rename", Args(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, id, version, name = "Renamed" }));
        // A rename raises the version by one.
        Assert.Equal(version + 1, renamed.GetProperty("version").GetInt32());
        Assert.True((await WithinDaySubnetworks.DispatchAsync(path, "within_day_map", Args(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, id, version = version + 1 }))).GetProperty("available").GetBoolean());
        // The box spans 12.995–13.035° E and 44.995–45.005° N, enclosing only the southern row
        // n0–n3.
        var polygon = new { type = "Polygon", coordinates = new[] { new[] { new[] { 12.995, 44.995 }, new[] { 13.035, 44.995 }, new[] { 13.035, 45.005 }, new[] { 12.995, 45.005 }, new[] { 12.995, 44.995 } } } };
        var members = (await WithinDaySubnetworks.DispatchAsync(path, "within_day_select", Args(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, sourceStaticRunId = runId, polygon }))).GetProperty("members");
        // The first seven roads added, n0–n1, n0–n4, n1–n2, n1–n5, n2–n3, n2–n6 and n3–n7, give
        // both directions each: link ordinals 0–13.
        Assert.Equal(Enumerable.Range(0, 14), members.EnumerateArray().Select(m => m.GetInt32()));
        // The delete must name the current version, the one the rename produced.
        await WithinDaySubnetworks.DispatchAsync(path, "within_day_delete", Args(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, id, version = version + 1 }));
        Assert.Empty((await WithinDaySubnetworks.DispatchAsync(path, "within_day_catalog", Args(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision }))).GetProperty("definitions").EnumerateArray());
    }

    [Fact]
    public async Task WithinDayRunReopensAsTheSavedDynamicPlayback()
    {
        string path = Path.Combine(Temp(), "project");
        var project = await SavedGridRunAsync(path);
        var runId = (await AssignmentNativeCommands.DispatchAsync("assignment_catalog", Args(new { projectPath = path }))).GetProperty("runs")[0].GetProperty("runId").GetString();
        // Before any within-day run the project has no dynamic map.
        Assert.False((await ResultsStore.DispatchAsync(path, "dynamic_map", Args(new { }))).GetProperty("available").GetBoolean());
        var saved = await WithinDaySubnetworks.DispatchAsync(path, "within_day_save", Args(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, sourceStaticRunId = runId,
            name = "Morning", calculationMethod = "dnl", startSeconds = 0.0, endSeconds = 3600.0, polygon = (object?)null }));
        var run = (await WithinDaySubnetworks.DispatchAsync(path, "within_day_run", Args(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, sourceStaticRunId = runId,
            id = saved.GetProperty("id").GetString(), version = saved.GetProperty("version").GetInt32() }))).GetProperty("run");
        // Without an automatic GLTM result the dynamic map reopens the saved run: its 48 roads
        // with lanes and free speed, and its summary.
        var map = await ResultsStore.DispatchAsync(path, "dynamic_map", Args(new { }));
        // The map reports the within-day run's id and the definition's name.
        Assert.Equal((true, "dynamic", run.GetProperty("id").GetString(), "Morning"), (map.GetProperty("available").GetBoolean(), map.GetProperty("kind").GetString(), map.GetProperty("id").GetString(), map.GetProperty("name").GetString()));
        Assert.Equal(48, map.GetProperty("features").GetArrayLength());
        // Every feature keeps the 50 speed each grid link was created with.
        Assert.All(map.GetProperty("features").EnumerateArray(), f => Assert.Equal(50, f.GetProperty("properties").GetProperty("freeSpeedKph").GetDouble()));
        Assert.Equal(System.Text.Json.JsonValueKind.Object, map.GetProperty("summary").ValueKind);
        // A corridor on the grid's southern row runs on that loading, its default source.
        var corridor = new JsonObject { ["expectedProjectId"] = project.ProjectId, ["expectedRevision"] = project.Revision, ["name"] = "South",
            ["polygon"] = JsonNode.Parse("""{"type":"Polygon","coordinates":[[[12.995,44.995],[13.035,44.995],[13.035,45.005],[12.995,45.005],[12.995,44.995]]]}""") };
        // The mutable JsonObject is serialised on each call, so the fingerprint added after
        // preparing is sent with the run.
        Task<System.Text.Json.JsonElement> Corridor(string command) => ResultsStore.DispatchAsync(path, command, System.Text.Json.JsonSerializer.SerializeToElement(corridor));
        // The order matters: save, then prepare for the fingerprint, then run with it.
        await Corridor("corridor_save");
        corridor["fingerprint"] = (await Corridor("corridor_prepare")).GetProperty("fingerprint").GetString();
        Assert.True((await Corridor("corridor_run")).GetProperty("summary").GetProperty("completedVehicles").GetInt32() > 0);
    }

    [Fact]
    public async Task TrajectoryLinkExperimentDelaysTheInflowByTheFreeFlowTime()
    {
        // Builds the agent service with a null argument; only its direct command dispatch is used.
        var service = new BrasaRixNativeAgentService(null);
        // 1800 veh/h for two 60 s intervals is 30 vehicles each. 600 m at 10 m/s is a 60 s
        // free-flow time, and 3600 veh/h capacity never binds.
        var run = await service.TryDispatchAsync("run_trajectory_link_experiment", Args(new
        {
            upstreamDemand = new[] { 1800.0, 1800, 0, 0 }, intervalSeconds = 60.0, lengthMeters = 600.0,
            freeFlowSpeedMetersPerSecond = 10.0, capacityVehiclesPerHour = 3600.0
        }));
        Assert.True(run.Handled);
        // 30 vehicles a minute for two minutes, 60 s free-flow time: each minute's entries leave one minute later.
        Assert.Equal(new[] { 0.0, 30, 60, 60, 60 }, run.Result.GetProperty("cumulativeInflow").EnumerateArray().Select(v => v.GetDouble()));
        Assert.Equal(new[] { 0.0, 0, 30, 60, 60 }, run.Result.GetProperty("cumulativeOutflow").EnumerateArray().Select(v => v.GetDouble()));
        // A request without the link fields is handled and returns an error object rather than
        // throwing.
        var missing = await service.TryDispatchAsync("run_trajectory_link_experiment", Args(new { intervalSeconds = 60.0 }));
        Assert.Equal("invalid_arguments", missing.Result.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task DnlRunOfASavedStaticRunUsesItsStaticRouting()
    {
        // Three static hours: the self-test runs 0-10800 s by DNL on the run's routing movements.
        string output = Temp(), path = Path.Combine(output, "project");
        // Three hours of 1650 veh/h give 4950 vehicles.
        await SavedGridRunAsync(path, 3);
        // Both helpers return 0 on success and write result.json and identity.json into the output
        // folder.
        Assert.Equal(0, await DynamicPerformanceTests.RunProject(path, output));
        Assert.Equal(0, await DynamicPerformanceTests.VerifySaved(path, output));
        // The native reduction VerifyNative checks (its summary tables are read by nothing, so it
        // stays uncalled): the retained curves give no reporting bands and conserve the three
        // hours' 4950 vehicles.
        var run = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "result.json"))).RootElement.GetProperty("run");
        // Rebuilds the native reduction from the run's saved input file and its native evidence.
        var native = DynamicPerformance.NativeSnapshot(JsonNode.Parse(File.ReadAllText(Path.Combine(path, run.GetProperty("input").GetProperty("path").GetString()!)))!.AsObject(),
            SavedDynamicNetworkKpis.ReadNativeEvidence(path, run));
        Assert.Empty(native.Periods);
        Assert.Equal(4950, native.Whole.Requested, 6);
        Assert.True(Math.Abs(native.Whole.Residual) <= 1e-5);
        // The run's map registers its native curves: a playback window from 15 s before to 120 s
        // after the time asked, and whole-horizon histories of the roads named.
        var identity = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "identity.json"))).RootElement;
        // identity.json supplies the project guard and the simulation and result ids used by every
        // query below.
        var (projectId, revision) = (identity.GetProperty("projectId").GetString(), identity.GetProperty("revision").GetInt64());
        var map = await WithinDaySubnetworks.DispatchAsync(path, "within_day_map", Args(new { expectedProjectId = projectId, expectedRevision = revision, id = identity.GetProperty("simulationId").GetString(), version = identity.GetProperty("simulationVersion").GetInt32() }));
        // The sampling key registered by the map addresses the native windows and histories below.
        var key = map.GetProperty("nativeSampling").GetProperty("key").GetString();
        var report = await AssignmentReport.ReadAsync(path, Args(new { method = "dynamic", expectedProjectId = projectId, expectedRevision = revision,
            simulationId = identity.GetProperty("simulationId").GetString(), simulationVersion = identity.GetProperty("simulationVersion").GetInt32(), resultId = identity.GetProperty("resultId").GetString() }));
        // The dynamic report takes each road's entries over the horizon from the registered curves:
        // every one of the 4950 vehicles enters at least one of the 48 roads.
        Assert.Equal(("reportEntries", 48), (report["loadMeasure"]!.GetValue<string>(), report["features"]!.AsArray().Count));
        Assert.True(report["features"]!.AsArray().Sum(f => f!["properties"]!["reportEntries"]!.GetValue<double>()) >= 4950 - 1e-6);
        // A packed reply is base64 of a gzip stream holding a 32-bit length and that many bytes of
        // JSON. Clone keeps the element usable once the parsed document is gone.
        System.Text.Json.JsonElement Window(System.Text.Json.JsonElement packed)
        {
            using var zip = new System.IO.Compression.GZipStream(new MemoryStream(Convert.FromBase64String(packed.GetProperty("base64").GetString()!)), System.IO.Compression.CompressionMode.Decompress);
            var reader = new BinaryReader(zip); return System.Text.Json.JsonDocument.Parse(reader.ReadBytes(reader.ReadInt32())).RootElement.Clone();
        }
        var window = Window(await ResultsStore.DispatchAsync(path, "gltm_native_window", Args(new { expectedProjectId = projectId, expectedRevision = revision, samplingKey = key, time = 600.0 })));
        // At time 600 the window runs from 600 − 15 = 585 to 600 + 120 = 720 and covers all 48
        // roads.
        Assert.Equal((585.0, 720.0, 48), (window.GetProperty("start").GetDouble(), window.GetProperty("end").GetDouble(), window.GetProperty("roads").GetArrayLength()));
        // The repeated n0-n1 collapses, so three ids give two roads, and the history starts at 0.
        var history = Window(await ResultsStore.DispatchAsync(path, "gltm_native_history", Args(new { expectedProjectId = projectId, expectedRevision = revision, samplingKey = key, linkIds = new[] { "n0-n1", "n0-n1", "n1-n0" } })));
        Assert.Equal((0.0, 2, true), (history.GetProperty("start").GetDouble(), history.GetProperty("roads").GetArrayLength(), history.GetProperty("history").GetBoolean()));
        // A negative time is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => ResultsStore.DispatchAsync(path, "gltm_native_window", Args(new { expectedProjectId = projectId, expectedRevision = revision, samplingKey = key, time = -1.0 })));
        // The network's cumulative admissions and arrivals, from the saved curves: none at the
        // start, all 4950 vehicles arrived by the end.
        var movements = (await ResultsStore.DispatchAsync(path, "dynamic_kpi_network_movements", Args(new { expectedProjectId = projectId, expectedRevision = revision,
            simulationId = identity.GetProperty("simulationId").GetString(), simulationVersion = identity.GetProperty("simulationVersion").GetInt32(), resultId = identity.GetProperty("resultId").GetString() }))).GetProperty("movements");
        // The first and last samples bound the cumulative series.
        var (first, last) = (movements[0], movements[movements.GetArrayLength() - 1]);
        Assert.Equal((0.0, 0.0), (first.GetProperty("time").GetDouble(), first.GetProperty("arrived").GetDouble()));
        Assert.Equal(4950, last.GetProperty("arrived").GetDouble(), 6);
    }

    [Fact]
    public async Task CoupledWithinDayRunAveragesStaticRoundsThroughTheWorker()
    {
        string output = Temp(), path = Path.Combine(output, "project");
        var project = await SavedGridRunAsync(path);
        var runId = (await AssignmentNativeCommands.DispatchAsync("assignment_catalog", Args(new { projectPath = path }))).GetProperty("runs")[0].GetProperty("runId").GetString();
        // The coupled flag makes the run alternate static and dynamic rounds under method tre.
        var saved = await WithinDaySubnetworks.DispatchAsync(path, "within_day_save", Args(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, sourceStaticRunId = runId,
            name = "Coupled", calculationMethod = "tre", coupledStaticDynamic = true, startSeconds = 0.0, endSeconds = 3600.0, polygon = (object?)null }));
        var run = (await WithinDaySubnetworks.DispatchAsync(path, "within_day_run", Args(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, sourceStaticRunId = runId,
            id = saved.GetProperty("id").GetString(), version = saved.GetProperty("version").GetInt32() }))).GetProperty("run");
        // Reads the JSON file that the run names for the given side, either output or input.
        System.Text.Json.Nodes.JsonNode Saved(string side) => System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(path, run.GetProperty(side).GetProperty("path").GetString()!)))!;
        // The rounds average with steps 1, 1/2, 1/3 ... until the gap and the flow, cost and physical
        // residuals all meet their thresholds; the hour's 1650 vehicles enter on the averaged routes.
        var summary = Saved("output")["summary"]!;
        Assert.Equal(("CoupledMsaConverged", true), (summary["status"]!.GetValue<string>(), summary["coupledStaticDynamic"]!.GetValue<bool>()));
        var rounds = summary["convergenceHistory"]!.AsArray();
        // Each round's step must be 1 divided by its iteration: 1, 0.5, 0.333… .
        Assert.All(rounds, r => Assert.Equal(1.0 / r!["iteration"]!.GetValue<int>(), r!["alpha"]!.GetValue<double>(), 12));
        // The last round must meet the 10⁻⁴ gap and 10⁻³ flow-residual thresholds.
        Assert.True(rounds[^1]!["relativeGap"]!.GetValue<double>() <= .0001 && rounds[^1]!["flowResidual"]!.GetValue<double>() <= .001);
        // 1650 is one hour of the grid's 30 pairs: 1200 + 450.
        Assert.Equal(1650, summary["entered"]!.GetValue<double>(), 6);
        // The last round's static flows stay on every road, and the saved input is the worker's last plan.
        Assert.Equal(48, Saved("output")["coupledStaticFlows"]!.AsArray().Count);
        Assert.NotEmpty(Saved("input")["visits"]!.AsArray());
    }
}

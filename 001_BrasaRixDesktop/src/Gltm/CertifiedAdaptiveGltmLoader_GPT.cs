/*
 * Simulates traffic loading on a road network as a discrete-event process over a validated routing
 * clock. Each node is popped from a time-ordered heap, computes what its incoming roads can send
 * and its outgoing roads can receive, and splits flow by routing shares. The moved flow is
 * appended to per-road cumulative entry and exit curves, and forward and backward wave envelopes
 * are advanced to decide when neighbouring nodes must wake. Lightly used roads can run as
 * fixed-delay transporters until an observed queue or flow peak reactivates them; their saved
 * curves are then replayed into the envelopes. Where certified, runs of constant flow are batched
 * to skip ticks. All numeric buffers come from pooled arenas that are released when loading ends.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using DynamicAssignment;
using DynamicAssignment.FunctionalTime;
using DynamicAssignment.MultiRate_GPT;

namespace BrasaRix.Desktop.Gltm;

/// <summary>
/// Certified event-based nonlinear GLTM.  A road below its explicit nonlinear
/// capacity threshold becomes an interval-local free-flow transporter.  All
/// upstream/downstream information for that interval is already in the bounded
/// boundary curves, whose cumulative forms are exact finite unions of torsors.
/// Reactivation earlier in the same loading interval replays the saved curves,
/// so the traveller path remains independent of the accelerated Voronoi clock.
/// Virtual connectors and signal stop lines remain robust wave correspondences.
/// </summary>
public sealed class CertifiedAdaptiveGltmLoader_GPT
{
    /// <summary>
    /// Held for the loader's lifetime and shared by every call to Load_GPT, so the capacity hints
    /// learned in one load size the first rentals of the next.
    /// </summary>
    private readonly DynamicAssignmentNetwork network;
    private readonly double[] clock;
    private readonly AggregateGltmArc[] parameters;
    private readonly double maximumStep;
    /// <summary>
    /// Capacity hints for wave buffers, two slots per arc: forward at 2*i and backward at 2*i+1.
    /// </summary>
    private readonly int[] waveCapacityHints_GPT;
    /// <summary>
    /// Capacity hints for curve buffers: entry and exit per arc at 2*i and 2*i+1, then queue,
    /// departures and admissions per node starting at parameters.Length*2 + nodeIndex*3.
    /// </summary>
    private readonly int[] curveCapacityHints_GPT;
    private readonly IReadOnlyDictionary<string, FixedSignalGate_GPT> gates;
    /// <summary>
    /// Stays null unless the policy constructor ran; without it no road starts simplified, and each
    /// node derives its own step from its roads.
    /// </summary>
    private readonly IReadOnlyDictionary<string, double> fixedNodeSteps;

    /// <summary>
    /// Reset at the start of each load and set again after the event loop finishes.
    /// </summary>
    public int InitialSimplifiedRoadCount_GPT { get; private set; }
    public int FinalSimplifiedRoadCount_GPT { get; private set; }
    public int ReactivatedRoadCount_GPT { get; private set; }

    public double InitializationSeconds_GPT { get; private set; }
    public double EventLoopSeconds_GPT { get; private set; }
    public double FinalizationSeconds_GPT { get; private set; }
    public long EventCount_GPT { get; private set; }
    public long ReusedReceivingBounds_GPT { get; private set; }
    public long SkippedClockUpdates_GPT { get; private set; }
    public long ConstantFlowBatches_GPT { get; private set; }
    public long StoredKnots_GPT { get; private set; }
    /// <summary>
    /// Starts each load at positive infinity and keeps the smallest positive dt executed by any
    /// node.
    /// </summary>
    public double MinimumExecutedStepSeconds_GPT { get; private set; }
    public double MaximumExecutedStepSeconds_GPT { get; private set; }
    /// <summary>
    /// Invoked with the event count and current time once every million processed events.
    /// </summary>
    public Action<long, double>? Progress_GPT { get; set; }
    /// <summary>
    /// Checked once before loading and again whenever the event count is a multiple of 4096.
    /// </summary>
    public CancellationToken Cancellation_GPT { get; set; }

    /// <summary>
    /// Must be finite and within [0, 1], which Load_GPT checks. Zero disables initial
    /// simplification because the rule requires a positive fraction.
    /// </summary>
    public double FreeFlowCapacityFraction_GPT { get; set; } = 0.1;
    /// <summary>
    /// Peak flows in vehicles per hour, keyed by arc id. A road with no entry here is never
    /// simplified at the start.
    /// </summary>
    public IReadOnlyDictionary<string, double> ReferenceMaximumFlowsVehiclesPerHour_GPT { get; set; }
        = new Dictionary<string, double>();

    /// <summary>
    /// One entry per road, built after the event loop. The reason is "queue" or
    /// "capacity-threshold" and stays null if the road was never reactivated.
    /// </summary>
    public sealed record RoadApproximation_GPT(
        string ArcId,
        bool InitiallySimplified,
        bool SimplifiedAtEnd,
        string? ReactivationReason,
        double? ReactivationSeconds,
        double PeakFlowVehiclesPerHour);

    public sealed class BufferStatistics_GPT
    {
        public long SlabsRented_GPT { get; internal set; }
        public long SlabsReturned_GPT { get; internal set; }
        public long RentedElements_GPT { get; internal set; }
        public long GrowthCopies_GPT { get; internal set; }
        public long GrowthOperations_GPT { get; internal set; }
    }

    public IReadOnlyList<RoadApproximation_GPT> RoadApproximations_GPT { get; private set; } = Array.Empty<RoadApproximation_GPT>();
    public BufferStatistics_GPT WaveBufferStatistics_GPT { get; private set; } = new();
    public BufferStatistics_GPT CurveBufferStatistics_GPT { get; private set; } = new();
    /// <summary>
    /// Only takes effect when the schedule also qualifies for certified batches, meaning no signal
    /// gates, unit node steps and whole-second clock boundaries.
    /// </summary>
    public bool EnableConstantFlowSkipping_GPT { get; set; } = true;

    /// <summary>
    /// Validates the network, clock and per-arc parameters and copies what it keeps. Virtual
    /// connectors need only a positive length and speed, while physical roads need a consistent
    /// nonlinear fundamental diagram.
    /// </summary>
    public CertifiedAdaptiveGltmLoader_GPT(
        DynamicAssignmentNetwork network,
        double[] clock,
        IEnumerable<AggregateGltmArc> arcs,
        IReadOnlyDictionary<string, FixedSignalGate_GPT> gates,
        double maximumStep = 1.0)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(arcs);
        ArgumentNullException.ThrowIfNull(gates);
        // Copies the gate map, so later changes to the caller's dictionary do not reach the
        // loader.
        this.gates = gates.ToDictionary(p => p.Key, p => p.Value).AsReadOnly();
        foreach (var gate in this.gates)
        {
            // The lookup result is discarded; each gate key is simply looked up as an arc of the
            // network.
            network.GetArc(gate.Key);
            ArgumentNullException.ThrowIfNull(gate.Value);
        }
        this.network = network;
        // Cloned so that later changes to the caller's array cannot move the clock during a load.
        this.clock = (double[])clock.Clone();
        parameters = arcs.ToArray();
        this.maximumStep = maximumStep;
        waveCapacityHints_GPT = new int[parameters.Length * 2];
        curveCapacityHints_GPT = new int[parameters.Length * 2 + network.Nodes.Count() * 3];
        // The clock needs at least two points, must start at zero and must be finite and strictly
        // increasing. The maximum step must be finite and positive.
        if (clock.Length < 2 || clock[0] != 0 ||
            clock.Where((t, k) => !double.IsFinite(t) || (k > 0 && t <= clock[k - 1])).Any() ||
            !double.IsFinite(maximumStep) || maximumStep <= 0)
            throw new ArgumentException("Invalid local GLTM clock.");
        // Requires exactly one parameter set per network arc, with no duplicate arc ids.
        if (parameters.Length != network.Arcs.Count ||
            parameters.Select(p => p.ArcId).Distinct().Count() != parameters.Length)
            throw new ArgumentException("Every road requires unique physical parameters.");
        foreach (var p in parameters)
        {
            var d = p.Diagram;
            network.GetArc(p.ArcId);
            // Virtual store-and-forward connectors are only a delay of length over vmax, so only
            // those two values are checked.
            if (p.Performance == AggregateLinkPerformance.VirtualStoreAndForward)
            {
                if (!double.IsFinite(p.LengthMetres) || !double.IsFinite(d.vmax) ||
                    p.LengthMetres <= 0 || d.vmax <= 0)
                    throw new ArgumentException("Invalid virtual connector delay.");
                continue;
            }
            // Jam density must hold both critical densities scaled by gipo and gipe. For example,
            // q=1800, v=50, w=20 and gipo=gipe=1 give 36+90=126, so kmax must be at least 126. A
            // nonzero drop is rejected.
            if (new[] { p.LengthMetres, d.vmax, d.qmax, d.jwav, d.kmax, d.gipo, d.gipe }
                .Any(x => !double.IsFinite(x) || x <= 0) || d.gipo < 1 || d.gipe < 1 || d.drop != 0 ||
                d.kmax < d.gipo * d.qmax / d.vmax + d.gipe * d.qmax / d.jwav)
                throw new ArgumentException(
                    $"Invalid nonlinear GLTM parameters on {p.ArcId}: " +
                    $"length={p.LengthMetres:R}, v={d.vmax:R}, q={d.qmax:R}, " +
                    $"wave={d.jwav:R}, jam={d.kmax:R}.");
        }
    }

    /// <summary>
    /// Takes arcs and the maximum step from the policy, then requires the policy's node-step map to
    /// cover exactly the network's nodes.
    /// </summary>
    public CertifiedAdaptiveGltmLoader_GPT(DynamicAssignmentNetwork network, double[] clock,
        FixedGltmClockPolicy_GPT policy,
        IReadOnlyDictionary<string, FixedSignalGate_GPT> gates)
        : this(network, clock, policy.NumericalArcs_GPT, gates, policy.ExtraUrbanStepSeconds_GPT)
    {
        if (network.Nodes.Count() != policy.NodeSteps_GPT.Count ||
            network.Nodes.Any(n => !policy.NodeSteps_GPT.ContainsKey(n)))
            throw new ArgumentException("Fixed-clock policy belongs to another network.");
        fixedNodeSteps = policy.NodeSteps_GPT;
    }

    /// <summary>
    /// Runs one full load for the given routing and returns the aggregated profiles. The arenas are
    /// created per call and released in the finally block on success, error or cancellation.
    /// </summary>
    public AggregateGltmResult Load_GPT(AggregateDynamicRouting routing)
    {
        var stopwatch = Stopwatch.StartNew();
        ArgumentNullException.ThrowIfNull(routing);
        Cancellation_GPT.ThrowIfCancellationRequested();
        // Validates the tunable properties here rather than in their setters, because they can be
        // changed between loads.
        if (!double.IsFinite(FreeFlowCapacityFraction_GPT) || FreeFlowCapacityFraction_GPT < 0 ||
            FreeFlowCapacityFraction_GPT > 1) throw new ArgumentOutOfRangeException(nameof(FreeFlowCapacityFraction_GPT));
        ArgumentNullException.ThrowIfNull(ReferenceMaximumFlowsVehiclesPerHour_GPT);
        if (ReferenceMaximumFlowsVehiclesPerHour_GPT.Values.Any(q => !double.IsFinite(q) || q < 0))
            throw new ArgumentException("Invalid reference flow peak.");
        // Clears the results of any earlier load before validation can throw, so a failed load
        // never leaves stale approximations behind.
        RoadApproximations_GPT = Array.Empty<RoadApproximation_GPT>();
        FinalSimplifiedRoadCount_GPT = ReactivatedRoadCount_GPT = InitialSimplifiedRoadCount_GPT = 0;
        // Demand and shares are indexed by clock interval, so the routing needs exactly one
        // interval per clock gap.
        if (routing.IntervalCount != clock.Length - 1)
            throw new ArgumentException("Routing clock mismatch.");
        var waveArena = new NumericArena_GPT<(double Time, double Storage, double Rate)>();
        var curveArena = new NumericArena_GPT<double>();
        WaveBufferStatistics_GPT = waveArena.Statistics_GPT;
        CurveBufferStatistics_GPT = curveArena.Statistics_GPT;
        try
        {
            // Maps node ids to positions; roads, heap entries and adjacency arrays all refer to
            // nodes by these indexes.
            var indexes = network.Nodes.Select((id, i) => (id, i)).ToDictionary(p => p.id, p => p.i);
            // The enumeration index i fixes each road's slots in the shared hint arrays.
            var roads = parameters.Select((p, i) => new Road_GPT(
                p, indexes[network.GetArc(p.ArcId).TailNodeId], indexes[network.GetArc(p.ArcId).HeadNodeId],
                gates.GetValueOrDefault(p.ArcId), waveArena, curveArena, waveCapacityHints_GPT, curveCapacityHints_GPT, i)).ToDictionary(a => a.Id);
            // Simplification starts only under a fixed-clock policy whose node steps are all one
            // second.
            bool fixedStepReference = fixedNodeSteps != null &&
                fixedNodeSteps.Values.All(step => Math.Abs(step - 1.0) < 1e-12);
            foreach (var road in roads.Values)
            {
                bool knownRange = ReferenceMaximumFlowsVehiclesPerHour_GPT
                    .TryGetValue(road.Id, out double referencePeakFlow);
                // Capacity is in vehicles per second, so the peak per hour is compared with
                // threshold*3600. For example, qmax 1800 gives 0.5/s, and with fraction 0.1 the
                // threshold is 0.05/s or 180 veh/h. A reference peak of 150 veh/h then starts
                // simplified, unless the road is virtual or gated.
                road.Threshold_GPT = road.Capacity * FreeFlowCapacityFraction_GPT;
                road.InitiallySimplified_GPT = road.Simplified_GPT =
                    fixedStepReference && FreeFlowCapacityFraction_GPT > 0 && !road.Virtual &&
                    road.Gate == null &&
                    knownRange && referencePeakFlow <= road.Threshold_GPT * 3600.0;
            }
            InitialSimplifiedRoadCount_GPT = roads.Values.Count(road => road.InitiallySimplified_GPT);
            var incoming = new List<Road_GPT>[network.Nodes.Count()];
            var outgoing = new List<Road_GPT>[network.Nodes.Count()];
            for (int i = 0; i < incoming.Length; i++)
            {
                incoming[i] = new();
                outgoing[i] = new();
            }
            foreach (var road in roads.Values)
            {
                incoming[road.Head].Add(road);
                outgoing[road.Tail].Add(road);
            }
            // Nodes are built after the roads' Simplified_GPT flags are set, because each node
            // counts its simplified incident roads in its constructor.
            var nodes = network.Nodes.Select((id, i) => new Node_GPT(
                id, incoming[i].ToArray(), outgoing[i].ToArray(), maximumStep,
                routing.OriginVolumes[id], clock,
                fixedNodeSteps?.GetValueOrDefault(id), curveArena, curveCapacityHints_GPT,
                parameters.Length * 2 + i * 3)).ToArray();
            // These back-references must be set before any event, because KnownEntry_GPT,
            // KnownExit_GPT and ContinuedEntry_GPT read the neighbouring node's batch window.
            foreach (var road in roads.Values)
            {
                road.TailState = nodes[road.Tail]; road.HeadState = nodes[road.Head];
            }
            // Nodes fed through a signal gate are stepped on every tick even without traffic,
            // because the gate's service changes with time alone.
            var cyclicNode = nodes.Select(n => n.In.Any(road => road.Gate != null)).ToArray();
            // Constant-flow batching is certified only when there are no gates, every node step is
            // one second and every clock boundary is a whole second.
            bool fixedSchedule = gates.Count == 0 && nodes.All(n => Math.Abs(n.Step - 1.0) < 1e-12) &&
                clock.All(t => Math.Abs(t - Math.Round(t)) < 1e-10);
            bool certifyConstantBatches = fixedSchedule;
            // Heap entries carry the node's version at enqueue time. Rescheduling bumps the
            // version, so older entries are skipped when dequeued instead of being removed.
            var heap = new PriorityQueue<(int N, int V), double>();
            // Every node first wakes at its first tick after time zero.
            foreach (var (n, i) in nodes.Select((n, i) => (n, i)))
                Wake(i, n.NextTick_GPT(0));
            // Mass balance: LocalCompletedVolume + released must equal absorbed + inNetwork +
            // waiting. Because absorbed starts at LocalCompletedVolume, the balance starts at
            // zero.
            double released = 0, absorbed = routing.LocalCompletedVolume, inNetwork = 0, waiting = 0, maximumError = 0;
            EventCount_GPT = ReusedReceivingBounds_GPT = SkippedClockUpdates_GPT =
                ConstantFlowBatches_GPT = 0;
            MinimumExecutedStepSeconds_GPT = double.PositiveInfinity;
            MaximumExecutedStepSeconds_GPT = 0;
            InitializationSeconds_GPT = stopwatch.Elapsed.TotalSeconds;
            stopwatch.Restart();
            while (heap.TryDequeue(out var e, out double time))
            {
                var n = nodes[e.N];
                // Stale entry superseded by a later Wake call.
                if (e.V != n.Version) continue;
                n.Scheduled = double.PositiveInfinity;
                // A pending wave wake that has now been reached is cleared so it cannot hold back
                // later scheduling.
                if (time >= n.PendingWake - 1e-10) n.PendingWake = double.PositiveInfinity;
                // The node is ending a certified batch: its previous rates are reused for the
                // whole span instead of being recomputed.
                bool constantBatch = n.BatchUntil >= time - 1e-10 && n.BatchUntil > n.Time;
                // After an idle gap longer than one step, flat knots are inserted one tick before
                // the event, so the step executed next covers a single tick and rates stay
                // per-tick averages.
                if (!constantBatch && time - n.Time > n.Step * 1.000000001)
                    n.AdvanceIdle_GPT(Math.Max(n.Time, n.PreviousTick_GPT(time)));
                // Statistics only. For example, a batch spanning five steps counts as one batch
                // and four skipped updates.
                if (constantBatch && time - n.Time > n.Step * 1.5)
                {
                    ConstantFlowBatches_GPT++;
                    SkippedClockUpdates_GPT += (long)Math.Round((time - n.Time) / n.Step) - 1;
                }
                n.BatchUntil = 0;
                while (n.Bin < clock.Length - 2 && n.Time >= clock[n.Bin + 1] - 1e-10) n.Bin++;
                // dt is the span this event covers. Every rate below is an amount divided by dt,
                // and every amount is a rate times dt.
                double dt = time - n.Time;
                if (dt <= 0) continue;
                MinimumExecutedStepSeconds_GPT = Math.Min(MinimumExecutedStepSeconds_GPT, dt);
                MaximumExecutedStepSeconds_GPT = Math.Max(MaximumExecutedStepSeconds_GPT, dt);
                // Demand and shares are constant within a routing interval, so a single event may
                // not span a boundary.
                if (time > clock[n.Bin + 1] + 1e-9)
                    throw new InvalidOperationException("Local event crossed a routing boundary.");
                // Rebuilds the share matrix only when the node's interval has changed since the
                // last bind.
                n.Bind_GPT(routing);
                // Demand is released uniformly over the interval. For example, 600 vehicles in a
                // 300-second interval give 2 vehicles for a one-second step.
                double release = n.Demand[n.Bin] * dt / (clock[n.Bin + 1] - clock[n.Bin]);
                released += release; n.Released += release; waiting += release;
                bool ok = false;
                if (constantBatch)
                {
                    // A batch replays the last certified rates. Ratio and Open keep the values
                    // from the last ordinary step, and Into is rebuilt by the row loop below.
                    for (int i = 0; i < n.Sending.Length; i++) n.Sending[i] = n.FixedSendingRate[i] * dt;
                    Array.Clear(n.Into);
                }
                else
                {
                    for (int i = 0; i < n.In.Length; i++)
                    {
                        var road = n.In[i];
                        // Known entry includes flow extrapolated through the tail node's active
                        // batch, so the sending bound is never allowed to exceed what has actually
                        // entered.
                        double known = road.KnownEntry_GPT(time);
                        double eligible = Math.Min(road.Sending_GPT(time), known);
                        // Snaps eligible to known when they differ only by rounding, so that no
                        // tiny spurious queue triggers reactivation.
                        if (known - eligible < Math.Max(1.0, known) * 1.4210854715202004e-14) eligible = known;
                        road.SendingEligible_GPT = eligible;
                        var gate = road.Gate;
                        double service = gate == null ? road.Capacity * dt :
                            gate.ServiceVehicles_GPT(n.Time, time, road.Capacity * 3600.0);
                        // What the road offers is limited by capacity or gate service and by the
                        // vehicles still inside that are eligible to leave.
                        n.Sending[i] = Math.Min(service, Math.Max(0, eligible - road.Exit.LastValue));
                    }
                    // The extra last row is the origin buffer: vehicles released but not yet
                    // admitted to the network.
                    n.Sending[^1] = Math.Max(0, n.Released - n.Admitted);
                    // The extra last column is the sink; its room stays infinite, so absorption
                    // never limits flow.
                    for (int j = 0; j <= n.Out.Length; j++)
                    {
                        double room = double.PositiveInfinity;
                        if (j < n.Out.Length)
                        {
                            var road = n.Out[j];
                            double receiving;
                            // Receiving counts are nondecreasing because exit curves only grow.
                            // Once a stored receiving value leaves at least one step of capacity,
                            // the room is capped at capacity*dt anyway, so the floor can be reused
                            // without evaluating the curve.
                            if (road.Simplified_GPT && road.ReceivingFloor_GPT - road.Entry.LastValue >=
                                road.Capacity * dt)
                            {
                                receiving = road.ReceivingFloor_GPT;
                                ReusedReceivingBounds_GPT++;
                            }
                            else
                            {
                                receiving = road.Receiving_GPT(time);
                                if (road.Simplified_GPT)
                                    road.ReceivingFloor_GPT = Math.Max(road.ReceivingFloor_GPT, receiving);
                            }
                            n.ReceivingCounts[j] = receiving;
                            // Room is the smaller of one step of capacity and the remaining space
                            // up to the receiving count.
                            room = Math.Min(n.Out[j].Capacity * dt,
                                Math.Max(0, receiving - n.Out[j].Entry.LastValue));
                        }
                        n.Open[j] = room > 0;
                        double demand = 0;
                        // Total demand on column j, summed over the rows with a positive share
                        // only.
                        for (int a = n.ColumnStart_GPT[j]; a < n.ColumnStart_GPT[j + 1]; a++)
                        {
                            int row = n.ActiveRows_GPT[a];
                            demand += n.Sending[row] * n.Shares[row * n.Ratio.Length + j];
                        }
                        // Fraction of the demand that fits. For example, room 3 against demand 4
                        // gives 0.75; no demand gives 1.
                        n.Ratio[j] = demand <= 0 ? 1 : Math.Min(1, room / demand);
                        n.Into[j] = 0;
                    }
                    // Saves per-second rates so that a later certified batch can reuse them.
                    for (int i = 0; i < n.Sending.Length; i++)
                        n.FixedSendingRate[i] = n.Sending[i] / dt;
                    for (int j = 0; j < n.Out.Length; j++)
                        n.FixedSupplyRate[j] = Math.Min(n.Out[j].Capacity,
                            Math.Max(0, n.ReceivingCounts[j] - n.Out[j].Entry.LastValue) / dt);
                }
                // Each input is throttled by the most restrictive output it sends any share to, so
                // one congested exit holds back the whole input row. The source row is visited
                // only at nodes with demand.
                for (int i = 0; i < n.In.Length + (n.HasSource_GPT ? 1 : 0); i++)
                {
                    // No buffered origin demand, so the admission rate is zeroed and the row is
                    // skipped.
                    if (i == n.In.Length && n.Sending[i] == 0)
                    { n.AdmissionRate = 0; continue; }
                    double factor = 1.0;
                    bool open = true;
                    for (int a = n.RowStart_GPT[i]; a < n.RowStart_GPT[i + 1]; a++)
                    {
                        int j = n.ActiveColumns_GPT[a];
                        factor = Math.Min(factor, n.Ratio[j]);
                        open &= n.Open[j];
                    }
                    double moving = n.Sending[i] * factor;
                    // Records whether anything moved this step; an active node keeps ticking.
                    ok |= moving > 1e-12;
                    for (int a = n.RowStart_GPT[i]; a < n.RowStart_GPT[i + 1]; a++)
                    {
                        int j = n.ActiveColumns_GPT[a];
                        n.Into[j] += moving * n.Shares[i * n.Ratio.Length + j];
                    }
                    if (i == n.In.Length)
                    {
                        n.Admitted += moving; waiting -= moving; n.AdmissionRate = moving / dt;
                    }
                    else
                    {
                        var road = n.In[i];
                        var gate = road.Gate;
                        // An incoming gated road counts as open only if its gate offers service
                        // during this step.
                        if (gate != null)
                            open &= gate.ServiceVehicles_GPT(n.Time, time, road.Capacity * 3600.0) > 0;
                        road.Opportunity_GPT(n.Time, open);
                        road.Exit.Add_GPT(time, road.Exit.LastValue + moving);
                        road.ExitRate = moving / dt;
                        // Queued vehicles are those eligible to leave but not moved; any queue on
                        // a simplified road reactivates it.
                        bool reactivated = road.Observe_GPT(
                            moving / dt, road.SendingEligible_GPT - road.Exit.LastValue, time);
                        // The tail must wake when the backward wave reaches it. A simplified road
                        // uses a fixed backward delay; otherwise the wake is the start of the new
                        // envelope front, which is infinite when the rate is unchanged.
                        double tailWake = reactivated ? double.PositiveInfinity
                            : road.Simplified_GPT ? n.Time + road.BackwardFree_GPT
                            : road.Backward?.Advance_GPT(
                                n.Time, time, moving / dt, road.Exit.PreviousValue) ?? double.PositiveInfinity;
                        // Both end nodes lose a simplified road and are woken at once, because the
                        // road's bounds now come from the rebuilt envelopes.
                        if (reactivated)
                        {
                            nodes[road.Tail].SimplifiedIncidentCount_GPT--;
                            nodes[road.Head].SimplifiedIncidentCount_GPT--;
                            if (road.Tail != e.N) WakeNow(road.Tail, time, time);
                            if (road.Head != e.N) WakeNow(road.Head, time, time);
                        }
                        // If the tail node is inside a batch, the new wave may cut that batch
                        // short.
                        if (certifyConstantBatches && EnableConstantFlowSkipping_GPT &&
                            nodes[road.Tail].BatchUntil > nodes[road.Tail].Time &&
                            double.IsFinite(tailWake))
                            WakeNow(road.Tail, time, tailWake);
                        inNetwork -= moving;
                    }
                }
                // Outgoing roads receive this step's arrivals, and their forward waves schedule
                // the head nodes.
                foreach (var road in n.Out)
                {
                    double arrival = n.Into[Array.IndexOf(n.Out, road)];
                    double old = road.Entry.LastValue;
                    road.Entry.Add_GPT(time, old + arrival);
                    road.EntryRate = arrival / dt;
                    // Entries cannot be queued, so reactivation here can only come from exceeding
                    // the flow threshold.
                    bool reactivated = road.Observe_GPT(arrival / dt, 0, time);
                    // Head wake comes from the forward wave; a simplified road or a missing
                    // envelope uses the free-flow delay.
                    double headWake = reactivated ? double.PositiveInfinity
                        : road.Simplified_GPT ? n.Time + road.Free
                        : road.Forward?.Advance_GPT(n.Time, time, arrival / dt, old) ?? n.Time + road.Free;
                    inNetwork += arrival;
                    if (reactivated)
                    {
                        nodes[road.Tail].SimplifiedIncidentCount_GPT--;
                        nodes[road.Head].SimplifiedIncidentCount_GPT--;
                        if (road.Tail != e.N) WakeNow(road.Tail, time, time);
                        if (road.Head != e.N) WakeNow(road.Head, time, time);
                    }
                    // The head is scheduled only when flow actually arrived, or when its batch may
                    // need truncating.
                    if (arrival > 1e-12 || (certifyConstantBatches && EnableConstantFlowSkipping_GPT &&
                        nodes[road.Head].BatchUntil > nodes[road.Head].Time))
                    {
                        if (double.IsFinite(headWake))
                        {
                            var destination = nodes[road.Head];
                            double scheduledWake = destination.NextTick_GPT(Math.Max(time, headWake));
                            if (certifyConstantBatches && EnableConstantFlowSkipping_GPT)
                                WakeNow(road.Head, time, headWake);
                            else
                            {
                                // PendingWake keeps the earliest wave wake so that an idle node
                                // still wakes when traffic reaches it.
                                destination.PendingWake = Math.Min(destination.PendingWake, scheduledWake);
                                Wake(road.Head, destination.PendingWake);
                            }
                        }
                    }
                }
                // The sink column's inflow leaves the network at this node.
                absorbed += n.Into[^1];
                {
                    if (n.HasSource_GPT)
                    {
                        // Origin curves are recorded only at nodes with demand, matching
                        // AdvanceIdle_GPT.
                        n.Queue.Add_GPT(time, Math.Max(0, n.Released - n.Admitted));
                        n.Departures.Add_GPT(time, n.Released);
                        n.Admissions.Add_GPT(time, n.Admitted);
                    }
                    n.Time = time;
                    // Occupancy, including batch extrapolation at both ends, must stay within [0,
                    // Storage] up to a small tolerance.
                    foreach (var road in n.Incident)
                    {
                        double exact = road.KnownEntry_GPT(time) - road.KnownExit_GPT(time);
                        if (!double.IsFinite(exact) || exact < -1e-7 || exact > road.Storage + 1e-7)
                            throw new InvalidOperationException(
                                $"Local GLTM storage violation on {road.Id}: {exact:R}/{road.Storage:R} at {time:R}.");
                    }
                    // Throws when the balance drifts by more than 1e-7 relative to the released
                    // volume.
                    double delta = Math.Abs(routing.LocalCompletedVolume + released - absorbed - inNetwork - waiting);
                    maximumError = Math.Max(maximumError, delta);
                    if (delta > 1e-7 * Math.Max(1, released))
                        throw new InvalidOperationException("Local GLTM lost mass.");
                    EventCount_GPT++;
                    // Bitmask test: cancellation is checked every 4096 events.
                    if ((EventCount_GPT & 4095) == 0)
                        Cancellation_GPT.ThrowIfCancellationRequested();
                    if (EventCount_GPT % 1000000 == 0) Progress_GPT?.Invoke(EventCount_GPT, time);
                    // At the clock horizon no further wake is scheduled for this node.
                    if (time >= clock[^1]) continue;
                    while (n.Bin < clock.Length - 2 && time >= clock[n.Bin + 1] - 1e-10) n.Bin++;
                    // A node stays on its tick clock while it has demand, moved flow, buffered
                    // vehicles, pending incoming sending, or a gated approach.
                    if (cyclicNode[e.N] || n.Demand[n.Bin] > 0 || ok || n.Released - n.Admitted > 1e-10 || n.HasIncomingSending_GPT())
                    {
                        double wake = certifyConstantBatches && EnableConstantFlowSkipping_GPT ? CertifyConstantFlow_GPT(n, clock) : time;
                        // A batch is used only when it spans more than one and a half steps;
                        // otherwise the node just wakes at its next tick.
                        if (wake > time + n.Step * 1.5) { n.BatchUntil = wake; Wake(e.N, wake); }
                        else Wake(e.N, n.NextTick_GPT(time));
                        continue;
                    }
                }
                // An idle node sleeps until a pending wave wake, the next sending knot of a
                // physical incoming road, or its interval's end, whichever comes first.
                double nextWave = n.PendingWake;
                foreach (var r in n.In)
                    if (!r.Virtual)
                        nextWave = Math.Min(nextWave, n.NextTick_GPT(r.NextSendingKnot_GPT(time)));
                Wake(e.N, Math.Min(nextWave, clock[n.Bin + 1]));
            }
            EventLoopSeconds_GPT = stopwatch.Elapsed.TotalSeconds;
            stopwatch.Restart();
            // Each curve is closed with a flat knot at the horizon before being handed out as a
            // profile.
            var ftE = new Dictionary<string, PiecewiseAffineProfile>();
            var ftX = new Dictionary<string, PiecewiseAffineProfile>();
            var opportunities = new Dictionary<string, IReadOnlyList<bool>>();
            foreach (var r in roads.Values)
            {
                ftE.Add(r.Id, r.Entry.Finish_GPT(clock[^1]));
                var (exit, open) = r.ExitWithOpportunities_GPT(clock[^1]);
                ftX.Add(r.Id, exit);
                opportunities.Add(r.Id, open);
            }
            var ftQ = nodes.ToDictionary(n => n.Id, n => n.Queue.Finish_GPT(clock[^1]));
            var ftD = nodes.ToDictionary(n => n.Id, n => n.Departures.Finish_GPT(clock[^1]));
            var ftA = nodes.ToDictionary(n => n.Id, n => n.Admissions.Finish_GPT(clock[^1]));
            // Every scheduled origin volume must have been released by the end, within a relative
            // tolerance.
            double scheduled = routing.OriginVolumes.Values.Sum(volumes => volumes.Sum());
            if (Math.Abs(released - scheduled) > 1e-7 * Math.Max(1, scheduled))
                throw new InvalidOperationException($"Local GLTM did not release all scheduled demand: {released:R} of {scheduled:R}.");
            StoredKnots_GPT = ftE.Values.Sum(p => (long)p.Times.Count) + ftX.Values.Sum(p => (long)p.Times.Count) +
                ftQ.Values.Sum(p => (long)p.Times.Count) + ftD.Values.Sum(p => (long)p.Times.Count) + ftA.Values.Sum(p => (long)p.Times.Count);
            // Free is passed as each road's free-flow travel time in seconds.
            var aggregate = AggregateGltmResultFactory_GPT.Create_GPT(
                ftE, ftX, ftQ, ftD, ftA,
                absorbed, Math.Max(0, waiting), Math.Max(0, inNetwork), maximumError,
                released + routing.LocalCompletedVolume,
                roads.Values.ToDictionary(a => a.Id, a => a.Free), opportunities);
            RoadApproximations_GPT = roads.Values.Select(road => new RoadApproximation_GPT(
                road.Id, road.InitiallySimplified_GPT, road.Simplified_GPT,
                road.ReactivationReason_GPT, road.ReactivationSeconds_GPT,
                road.PeakFlowVehiclesPerHour_GPT)).ToArray();
            FinalSimplifiedRoadCount_GPT = roads.Values.Count(road => road.Simplified_GPT);
            ReactivatedRoadCount_GPT = roads.Values.Count(road => road.ReactivationReason_GPT != null);
            FinalizationSeconds_GPT = stopwatch.Elapsed.TotalSeconds;
            return aggregate;

            // Wake times are clamped to the end of the node's interval. A wake is ignored if it is
            // not after the node's time or not earlier than its current schedule; otherwise the
            // version is bumped, so older heap entries become stale.
            void Wake(int index, double wakeTime)
            {
                var node = nodes[index];
                wakeTime = Math.Min(clock[node.Bin + 1], wakeTime);
                if (wakeTime <= node.Time + 1e-12 || wakeTime >= node.Scheduled) return;
                node.Scheduled = wakeTime;
                node.Version++;
                heap.Enqueue((index, node.Version), wakeTime);
            }

            // Schedules the first tick at or after the wave. If that tick lies inside the node's
            // active batch, the batch is cut back to the previous tick, so the node stops batching
            // before the new information arrives.
            void WakeNow(int index, double now, double wave)
            {
                var node = nodes[index];
                double tick = node.NextTick_GPT(Math.Max(now, wave));
                node.PendingWake = Math.Min(node.PendingWake, tick);
                if (node.BatchUntil > node.Time && tick <= node.BatchUntil + 1e-10)
                {
                    double previous = node.PreviousTick_GPT(tick);
                    node.BatchUntil = Math.Min(node.BatchUntil, Math.Max(node.Time, previous));
                    Wake(index, previous > node.Time + 1e-10 ? previous : tick);
                    return;
                }
                Wake(index, tick);
            }
        }
        finally
        {
            try { waveArena.ReturnAll_GPT(); } finally { curveArena.ReturnAll_GPT(); }
        }
    }

    /// <summary>
    /// Returns how long the node may keep its current rates: until the earliest next envelope knot
    /// on any incident road or the interval end, floored to the step grid and then shortened by
    /// binary search to a span that ConstantSpan_GPT accepts. Returns the node's time when no batch
    /// of at least two steps is possible.
    /// </summary>
    private static double CertifyConstantFlow_GPT(Node_GPT n, double[] clock)
    {
        // Implicit-clock loaders can occasionally enter an event loop with a
        // partial wake interval; never turn that artefact into a long batch.
        if (n.bound != n.Bin || Math.Abs(n.Step - 1.0) > 1e-12) return n.Time;
        // Stability and one-second absorption certificates depend on the micro
        // time step, not only on the traffic state.  Keep active nonlinear
        // approaches on the normal step until free flow re-establishes a finite
        // future horizon; free-flow intervals remain batchable.
        if (n.SimplifiedIncidentCount_GPT > 0) return n.Time;
        // Virtual roads have no envelopes, so any virtual incident road rules out batching.
        double step = n.Step, limit = clock[n.Bin + 1], now = n.Time;
        foreach (var road in n.In)
        {
            if (road.Virtual) return now;
            limit = Math.Min(limit, road.Forward!.NextKnot_GPT(now));
        }
        foreach (var road in n.Out)
        {
            if (road.Virtual) return now;
            limit = Math.Min(limit, road.Backward!.NextKnot_GPT(now));
        }
        // Floors to the step grid of the interval. For example, interval start 0, step 1 and limit
        // 17.4 give 17.
        limit = clock[n.Bin] + Math.Floor((limit - clock[n.Bin]) / step + 1e-10) * step;
        if (limit < now + 2 * step - 1e-10) return now;
        if (ConstantSpan_GPT(n, clock, limit)) return limit;
        // Binary search for the largest step count whose span is accepted. For example, now=10 and
        // limit=18 search counts from 1 to 8.
        int lo = 1, hi = (int)Math.Round((limit - now) / step);
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (ConstantSpan_GPT(n, clock, now + mid * step)) lo = mid; else hi = mid - 1;
        }
        // A single step is not worth batching, so the current time is returned.
        return lo <= 1 ? now : now + lo * step;
    }

    /// <summary>
    /// Checks, at the first step and at the last step of [start, until], that clipped sending and
    /// receiving still equal the fixed rates, that open states are unchanged and that the origin
    /// buffer feeds the same admission. The span stops before the next envelope knot, so each bound
    /// is affine in time and checking the endpoints covers the span.
    /// </summary>
    private static bool ConstantSpan_GPT(Node_GPT n, double[] clock, double until)
    {
        double start = n.Time, step = n.Step, duration = until - start;
        for (int i = 0; i < n.In.Length; i++)
        {
            var road = n.In[i];
            var b = road.Forward!.Affine_GPT(start);
            // a0 is what can be sent after one step. a1 is what remains at the last step, assuming
            // exits kept running at ExitRate.
            double a0 = b.Value + b.Rate * step - road.Exit.LastValue;
            double a1 = b.Value + b.Rate * duration - road.Exit.LastValue - road.ExitRate * (duration - step);
            // The one-step supply framework is exact only while the upstream
            // enveloped flow remains below capacity.  A queue buildup is not a
            // new control command; resume ordinary stepping instead of guessing.
            if (b.Value + b.Rate * step > road.ContinuedEntry_GPT(start) + 1e-11 ||
                b.Value + b.Rate * duration > road.ContinuedEntry_GPT(until - step) + 1e-11 ||
                !ConstantClipped_GPT(a0, a1, road.Capacity * step, n.FixedSendingRate[i] * step))
                return false;
        }
        for (int j = 0; j < n.Out.Length; j++)
        {
            var road = n.Out[j];
            var b = road.Backward!.Affine_GPT(start);
            // r0 and r1 are the analogous receiving rooms on each outgoing road, assuming entries
            // kept running at EntryRate.
            double r0 = b.Value + b.Rate * step - road.Entry.LastValue;
            double r1 = b.Value + b.Rate * duration - road.Entry.LastValue - road.EntryRate * (duration - step);
            if (!ConstantClipped_GPT(r0, r1, road.Capacity * step, n.FixedSupplyRate[j] * step) ||
                (r0 > 0) != n.Open[j] || (r1 > 0) != n.Open[j])
                return false;
        }
        // The origin buffer must offer the same one-step amount both at the start and at the end
        // of the span.
        double entryRate = n.Demand[n.Bin] / (clock[n.Bin + 1] - clock[n.Bin]);
        double buffer = n.Released - n.Admitted;
        return Near_GPT(buffer + entryRate * step, n.FixedSendingRate[^1] * step) &&
            Near_GPT(buffer + entryRate * duration - n.AdmissionRate * (duration - step),
                n.FixedSendingRate[^1] * step);
    }

    /// <summary>
    /// Relative tolerance of 1e-13, with an absolute floor for values below one.
    /// </summary>
    private static bool Near_GPT(double a, double b) =>
        Math.Abs(a - b) <= 1e-13 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));

    /// <summary>
    /// Both endpoint amounts, clipped to [0, cap], must match the expected one-step amount.
    /// </summary>
    private static bool ConstantClipped_GPT(double first, double last, double cap, double expected) =>
        Near_GPT(Math.Clamp(first, 0, cap), expected) && Near_GPT(Math.Clamp(last, 0, cap), expected);

    /// <summary>
    /// Per-node state for the event loop. Rows of Shares are the incoming roads plus the origin,
    /// and columns are the outgoing roads plus the sink. RowStart_GPT with ActiveColumns_GPT and
    /// ColumnStart_GPT with ActiveRows_GPT index the positive shares by row and by column.
    /// </summary>
    private sealed class Node_GPT
    {
        private readonly double[] clock;
        public readonly string Id; public readonly Road_GPT[] In, Out, Incident;
        public readonly double Step; public readonly double[] Demand; public readonly bool HasSource_GPT;
        public readonly double[] Shares, Sending, Ratio, Into, FixedSendingRate, FixedSupplyRate, ReceivingCounts, TickUnits;
        /// <summary>
        /// Each routing interval is split into TickPieces equal ticks of length TickUnits, none
        /// longer than Step.
        /// </summary>
        public readonly int[] TickPieces;
        public readonly int[] RowStart_GPT, ColumnStart_GPT, ActiveRows_GPT, ActiveColumns_GPT;
        public readonly bool[] Open;
        /// <summary>
        /// BatchUntil greater than Time means a certified batch runs until BatchUntil.
        /// </summary>
        public double BatchUntil, AdmissionRate;
        public int SimplifiedIncidentCount_GPT;
        public readonly Curve_GPT Queue, Departures, Admissions;
        public double Time, Released, Admitted, Scheduled = double.PositiveInfinity, PendingWake = double.PositiveInfinity;
        /// <summary>
        /// bound starts at -1, so the first event always binds the shares.
        /// </summary>
        public int Bin, Version, bound = -1;
        public Node_GPT(string id, Road_GPT[] incoming, Road_GPT[] outgoing, double maximum,
            IReadOnlyList<double> demand, double[] clock, double? fixedStep,
            NumericArena_GPT<double> arena, int[] hints, int hintIndex)
        {
            Queue = new Curve_GPT(arena, hints, hintIndex);
            Departures = new Curve_GPT(arena, hints, hintIndex + 1);
            Admissions = new Curve_GPT(arena, hints, hintIndex + 2);
            this.clock = clock;
            Id = id; In = incoming; Out = outgoing; Incident = incoming.Concat(outgoing).ToArray();
            SimplifiedIncidentCount_GPT = Incident.Count(road => road.Simplified_GPT);
            Demand = demand.ToArray(); HasSource_GPT = Demand.Any(v => v != 0);
            // The step stays just under the shortest free or wave crossing time of any incident
            // road, capped by the maximum step.
            Step = fixedStep ?? incoming.Concat(outgoing).Select(a => a.MinimumTime).Append(maximum).Min() * .999999999999;
            Sending = new double[In.Length + 1]; Ratio = new double[Out.Length + 1]; Into = new double[Out.Length + 1];
            Open = new bool[Out.Length + 1];
            FixedSendingRate = new double[In.Length + 1]; FixedSupplyRate = new double[Out.Length];
            Shares = new double[Sending.Length * Ratio.Length]; ReceivingCounts = new double[Out.Length];
            RowStart_GPT = new int[Sending.Length + 1]; ColumnStart_GPT = new int[Ratio.Length + 1];
            ActiveRows_GPT = new int[Shares.Length]; ActiveColumns_GPT = new int[Shares.Length];
            TickPieces = new int[clock.Length - 1]; TickUnits = new double[clock.Length - 1];
            // For example, a 300-second interval with step 0.7 gives ceil(428.57)=429 pieces of
            // about 0.6993 seconds.
            for (int i = 0; i < TickUnits.Length; i++)
            {
                double length = clock[i + 1] - clock[i];
                TickPieces[i] = (int)Math.Ceiling(length / Step);
                TickUnits[i] = length / TickPieces[i];
            }
        }
        public bool HasIncomingSending_GPT()
        {
            for (int i = 0; i < In.Length; i++) if (Sending[i] > 1e-10) return true;
            return false;
        }
        /// <summary>
        /// Returns the first tick strictly after the given time, or the interval's end. For
        /// example, with unit 0.5 in [0, 300], after=1.2 gives k=3 and the tick 1.5.
        /// </summary>
        public double NextTick_GPT(double after)
        {
            if (after >= clock[^1] - 1e-10) return clock[^1];
            // Fast path when the time lies in the node's current interval; otherwise binary
            // search, where a complemented result gives the interval containing the time.
            int interval = after >= clock[Bin] && after < clock[Bin + 1] ? Bin : Array.BinarySearch(clock, after);
            if (interval < 0) interval = ~interval - 1;
            interval = Math.Min(interval, clock.Length - 2);
            int pieces = TickPieces[interval]; double length = TickUnits[interval];
            int k = (int)Math.Floor((after - clock[interval]) / length + 1e-09) + 1;
            return k < pieces ? clock[interval] + k * length : clock[interval + 1];
        }
        /// <summary>
        /// Steps back one tick unit of the interval containing the time, but never before that
        /// interval's start. A time exactly on a boundary uses the interval that ends there.
        /// </summary>
        public double PreviousTick_GPT(double time)
        {
            int interval = Array.BinarySearch(clock, time);
            interval = interval >= 0 ? Math.Max(0, interval - 1) : ~interval - 1;
            double length = TickUnits[interval];
            return Math.Max(clock[interval], time - length);
        }
        /// <summary>
        /// Rebuilds the share matrix for the current interval. Every row, the origin row included,
        /// must sum to one within 1e-8, or the call throws.
        /// </summary>
        public void Bind_GPT(AggregateDynamicRouting routing)
        {
            if (bound == Bin) return;
            bound = Bin;
            int row = 0;
            for (int i = 0; i < Sending.Length; i++)
            {
                RowStart_GPT[i] = row;
                double total = 0;
                for (int j = 0; j < Ratio.Length; j++)
                {
                    double s = routing.GetShare(Id,
                        i == In.Length ? "" : In[i].Id, j == Out.Length ? "" : Out[j].Id, Bin);
                    Shares[i * Ratio.Length + j] = s;
                    if (s > 0) ActiveColumns_GPT[row++] = j;
                    total += s;
                }
                if (Math.Abs(total - 1) > 1e-8) throw new InvalidOperationException("Routing row is not normalized.");
            }
            RowStart_GPT[Sending.Length] = row;
            row = 0;
            for (int j = 0; j < Ratio.Length; j++)
            {
                ColumnStart_GPT[j] = row;
                for (int i = 0; i < Sending.Length; i++)
                    if ((i < In.Length || HasSource_GPT) && Shares[i * Ratio.Length + j] > 0)
                        ActiveRows_GPT[row++] = i;
            }
            ColumnStart_GPT[Ratio.Length] = row;
        }
        /// <summary>
        /// Adds flat knots at the given time, so curves show no flow over an idle gap.
        /// </summary>
        public void AdvanceIdle_GPT(double time)
        {
            foreach (var road in In) road.Exit.Add_GPT(time, road.Exit.LastValue);
            foreach (var road in Out) road.Entry.Add_GPT(time, road.Entry.LastValue);
            if (HasSource_GPT)
            {
                Queue.Add_GPT(time, Queue.LastValue);
                Departures.Add_GPT(time, Departures.LastValue);
                Admissions.Add_GPT(time, Admissions.LastValue);
            }
            Time = time;
        }
    }

    /// <summary>
    /// Per-road state: cumulative entry and exit curves, their latest rates, and either
    /// envelope-based or delayed-curve bounds, depending on Simplified_GPT.
    /// </summary>
    private sealed class Road_GPT
    {
        public readonly FixedSignalGate_GPT? Gate; public readonly string Id;
        /// <summary>
        /// Capacity is in vehicles per second and Storage is length*kmax/1000. Free and
        /// BackwardFree_GPT are crossing times derived from vmax and jwav.
        /// </summary>
        public readonly int Tail, Head; public readonly double Capacity, Storage, Free, MinimumTime;
        public readonly Curve_GPT Entry, Exit; public readonly Envelope_GPT? Forward, Backward;
        public readonly bool Virtual;
        public double EntryRate, ExitRate;
        public Node_GPT TailState = null!, HeadState = null!;
        public bool InitiallySimplified_GPT, Simplified_GPT;
        public double Threshold_GPT, SendingEligible_GPT, PeakFlowVehiclesPerHour_GPT,
            BackwardFree_GPT, ReceivingFloor_GPT;
        public string? ReactivationReason_GPT;
        public double? ReactivationSeconds_GPT;
        private int entryCursor_GPT, exitCursor_GPT;
        /// <summary>
        /// Open-state changes of the exit, starting open at time zero; only transitions are
        /// appended.
        /// </summary>
        private readonly List<(double Start, bool Open)> openings = new() { (0.0, true) };
        /// <summary>
        /// When the time lies inside the tail's active batch, entry continues at EntryRate beyond
        /// the last knot.
        /// </summary>
        public double KnownEntry_GPT(double time) => Entry.LastValue +
            (TailState.BatchUntil >= time && time > TailState.Time ? EntryRate * (time - TailState.Time) : 0);
        public double KnownExit_GPT(double time) => Exit.LastValue +
            (HeadState.BatchUntil >= time && time > HeadState.Time ? ExitRate * (time - HeadState.Time) : 0);
        public double ContinuedEntry_GPT(double time) => Entry.LastValue + EntryRate * Math.Max(0, time - TailState.Time);
        /// <summary>
        /// Records the peak flow and reactivates a simplified road when a queue appears or the rate
        /// exceeds the threshold. The envelopes were not advanced while the road was simplified, so
        /// the saved curves are replayed into them.
        /// </summary>
        public bool Observe_GPT(double rate, double queued, double time)
        {
            PeakFlowVehiclesPerHour_GPT = Math.Max(PeakFlowVehiclesPerHour_GPT, rate * 3600.0);
            if (!Simplified_GPT) return false;
            string reason = queued > 1e-7 ? "queue" : rate > Threshold_GPT + 1e-12 ? "capacity-threshold" : null!;
            if (reason == null) return false;
            Simplified_GPT = false;
            ReactivationReason_GPT = reason;
            ReactivationSeconds_GPT = time;
            Entry.Replay_GPT(Forward!); Exit.Replay_GPT(Backward!);
            return true;
        }
        /// <summary>
        /// A simplified road's next sending change is the next entry knot shifted by the free-flow
        /// delay.
        /// </summary>
        public double NextSendingKnot_GPT(double time) => Simplified_GPT
            ? Entry.NextTime_GPT(time - Free) + Free : Forward!.NextKnot_GPT(time);
        public Road_GPT(AggregateGltmArc p, int tail, int head, FixedSignalGate_GPT? gate,
            NumericArena_GPT<(double Time, double Storage, double Rate)> waveArena,
            NumericArena_GPT<double> curveArena, int[] waveHints, int[] curveHints, int arcIndex)
        {
            Entry = new Curve_GPT(curveArena, curveHints, arcIndex * 2);
            Exit = new Curve_GPT(curveArena, curveHints, arcIndex * 2 + 1);
            Gate = gate;
            Id = p.ArcId; Tail = tail; Head = head;
            var d = p.Diagram; Virtual = p.Performance == AggregateLinkPerformance.VirtualStoreAndForward;
            // Virtual connectors never limit flow or storage; they only delay.
            Capacity = Virtual ? double.PositiveInfinity : d.qmax / 3600.0;
            Storage = Virtual ? double.PositiveInfinity : p.LengthMetres * d.kmax / 1000.0;
            ReceivingFloor_GPT = Storage;
            Free = p.LengthMetres * 3.6 / d.vmax;
            BackwardFree_GPT = p.LengthMetres * 3.6 / d.jwav;
            MinimumTime = Virtual ? Free : p.LengthMetres * 3.6 / Math.Max(d.vmax, d.jwav);
            if (!Virtual)
            {
                var kernel = new FundamentalDiagramKernel_GPT(d);
                Forward = new Envelope_GPT(p.LengthMetres, kernel, false, waveArena, waveHints, arcIndex * 2);
                Backward = new Envelope_GPT(p.LengthMetres, kernel, true, waveArena, waveHints, arcIndex * 2 + 1);
            }
        }
        /// <summary>
        /// Virtual and simplified roads send their entry curve delayed by Free. Other roads use the
        /// forward envelope.
        /// </summary>
        public double Sending_GPT(double time) => Virtual
            ? Entry.Value_GPT(Math.Max(0, time - Free))
            : Simplified_GPT
                ? Entry.CachedValue_GPT(Math.Max(0, time - Free), ref entryCursor_GPT)
                : Forward!.Value_GPT(time);
        /// <summary>
        /// Simplified roads receive storage plus the exit curve delayed by the backward crossing
        /// time; virtual roads receive without limit.
        /// </summary>
        public double Receiving_GPT(double time) => Virtual
            ? double.PositiveInfinity
            : Simplified_GPT
                ? Storage + Exit.CachedValue_GPT(Math.Max(0, time - BackwardFree_GPT), ref exitCursor_GPT)
                : Backward!.Value_GPT(time);
        public void Opportunity_GPT(double time, bool open)
        {
            if (openings[^1].Open != open) openings.Add((time, open));
        }
        /// <summary>
        /// Merges exit knots with open-state changes: a first pass counts the distinct times, a
        /// second pass interpolates values and assigns one flag per segment. For example, knots 0,
        /// 10, 20 and a change to closed at 5 give times 0, 5, 10, 20 with flags open, closed,
        /// closed.
        /// </summary>
        public (PiecewiseAffineProfile Exit, IReadOnlyList<bool> Opportunities) ExitWithOpportunities_GPT(double end)
        {
            var boundaries = Exit.Finish_GPT(end);
            if (openings.Count == 1)
                return (boundaries, Enumerable.Repeat(openings[0].Open, boundaries.Times.Count - 1).ToArray());
            var knots = boundaries.Times; var values = boundaries.Values;
            int count = 0;
            for (int bi = 0, oi = 0; bi < knots.Count || oi < openings.Count;)
            {
                double next = Math.Min(bi < knots.Count ? knots[bi] : double.PositiveInfinity,
                    oi < openings.Count ? openings[oi].Start : double.PositiveInfinity);
                while (bi < knots.Count && knots[bi] == next) bi++;
                while (oi < openings.Count && openings[oi].Start == next) oi++;
                count++;
            }
            var newTimes = new double[count]; var newValues = new double[count];
            var opportunities = new bool[count - 1];
            int b = 0, o = 0, j = 0, oj = 0;
            for (int i = 0; i < count; i++)
            {
                double next = Math.Min(b < knots.Count ? knots[b] : double.PositiveInfinity,
                    o < openings.Count ? openings[o].Start : double.PositiveInfinity);
                while (b < knots.Count && knots[b] == next) b++;
                while (o < openings.Count && openings[o].Start == next) o++;
                while (j + 1 < knots.Count && knots[j + 1] <= next) j++;
                newTimes[i] = next;
                newValues[i] = knots[j] == next
                    ? values[j] : values[j] + (values[j + 1] - values[j]) * ((next - knots[j]) / (knots[j + 1] - knots[j]));
                while (oj + 1 < openings.Count && openings[oj + 1].Start <= next) oj++;
                if (i < opportunities.Length) opportunities[i] = openings[oj].Open;
            }
            return (new PiecewiseAffineProfile(newTimes, newValues), opportunities);
        }
    }

    /// <summary>
    /// Piecewise-linear cumulative curve stored in arena-backed buffers; a new knot
    /// that is collinear with the previous two replaces the last knot.
    /// </summary>
    private sealed class Curve_GPT
    {
        private readonly NumericBuffer_GPT<double> times, values;
        /// <summary>
        /// Keeping the last two knots in fields allows the collinearity test without reading the
        /// buffers.
        /// </summary>
        private double lastTime, penultimateTime, penultimateValue;
        public Curve_GPT(NumericArena_GPT<double> arena, int[] hints, int hintIndex)
        {
            times = new NumericBuffer_GPT<double>(arena, hints, hintIndex);
            values = new NumericBuffer_GPT<double>(arena, hints, hintIndex);
            times.Add_GPT(0);
            values.Add_GPT(0);
        }
        public double LastValue { get; private set; }
        public double PreviousValue { get; private set; }
        /// <summary>
        /// An equal time with an equal value is ignored, and any other non-increasing time throws.
        /// For example, knots (0,0), (1,2) followed by (2,4) are collinear, so (1,2) is replaced by
        /// (2,4).
        /// </summary>
        public void Add_GPT(double time, double value)
        {
            PreviousValue = LastValue;
            if (time <= lastTime)
            {
                if (time == lastTime && Math.Abs(value - LastValue) < 1e-9) return;
                throw new InvalidOperationException("Curve time did not increase.");
            }
            if (times.Count > 1 && Math.Abs(penultimateValue +
                (value - penultimateValue) * (lastTime - penultimateTime) / (time - penultimateTime) -
                LastValue) <= 1e-10)
            {
                times.ReplaceLast_GPT(time); values.ReplaceLast_GPT(value);
                lastTime = time; LastValue = value;
                return;
            }
            penultimateTime = lastTime; penultimateValue = LastValue;
            times.Add_GPT(time); values.Add_GPT(value);
            lastTime = time; LastValue = value;
        }
        /// <summary>
        /// Times at or after the last knot return the last value; earlier times interpolate between
        /// the bracketing knots.
        /// </summary>
        public double Value_GPT(double time)
        {
            if (time >= lastTime) return LastValue;
            int index = times.BinarySearch_GPT(time);
            if (index >= 0) return values[index];
            index = ~index - 1;
            return values[index] + (values[index + 1] - values[index]) *
                (time - times[index]) / (times[index + 1] - times[index]);
        }
        /// <summary>
        /// The cursor is walked from its last position, so nondecreasing queries cost amortised
        /// constant time.
        /// </summary>
        public double CachedValue_GPT(double time, ref int cursor)
        {
            if (time >= lastTime) { cursor = times.Count - 1; return LastValue; }
            int index = Math.Min(cursor, times.Count - 1);
            while (index > 0 && times[index] > time) index--;
            while (index + 1 < times.Count && times[index + 1] <= time) index++;
            cursor = index;
            return times[index] == time
                ? values[index] : values[index] + (values[index + 1] - values[index]) *
                    (time - times[index]) / (times[index + 1] - times[index]);
        }
        /// <summary>
        /// Returns the first knot strictly after the time, zero for negative times, or infinity
        /// past the end.
        /// </summary>
        public double NextTime_GPT(double time)
        {
            if (time < 0) return 0.0;
            int index = times.BinarySearch_GPT(time);
            index = index >= 0 ? index + 1 : ~index;
            return index < times.Count ? times[index] : double.PositiveInfinity;
        }
        /// <summary>
        /// Feeds the envelope one-second average rates read from this curve, rebuilding the fronts
        /// it would have built without simplification.
        /// </summary>
        public void Replay_GPT(Envelope_GPT envelope)
        {
            int cursor = 0;
            for (double start = 0; start < lastTime; start += 1.0)
            {
                double end = Math.Min(lastTime, start + 1.0);
                double first = CachedValue_GPT(start, ref cursor);
                double last = CachedValue_GPT(end, ref cursor);
                envelope.Advance_GPT(start, end, (last - first) / (end - start), first);
            }
        }
        /// <summary>
        /// Extends the curve flat to the end time. The returned profile views the buffers without
        /// copying them.
        /// </summary>
        public PiecewiseAffineProfile Finish_GPT(double end)
        {
            if (lastTime < end) Add_GPT(end, LastValue);
            return new PiecewiseAffineProfile(times.Segment_GPT(), values.Segment_GPT());
        }
    }

    /// <summary>Forward or backward wave envelope, represented by a finite chain of affine fronts.</summary>
    private sealed class Envelope_GPT
    {
        /// <summary>
        /// Fronts are (start time, value, rate) lines; only the last front is ever removed or
        /// appended, and Value_GPT reads the front active at a time.
        /// </summary>
        private readonly NumericBuffer_GPT<(double T, double S, double R)> fronts;
        private int cursor;
        private readonly double length, storage;
        private readonly FundamentalDiagramKernel_GPT diagram;
        private readonly bool backward;
        private double rate;
        public Envelope_GPT(double length, FundamentalDiagramKernel_GPT diagram, bool backward,
            NumericArena_GPT<(double Time, double Storage, double Rate)> arena, int[] hints, int hintIndex)
        {
            this.length = length; this.diagram = diagram; this.backward = backward;
            // A backward envelope starts at jam storage, because receiving equals storage plus
            // delayed exits.
            storage = backward ? length * diagram.JamDensity_GPT / 1000.0 : 0;
            fronts = new NumericBuffer_GPT<(double T, double S, double R)>(arena, hints, hintIndex);
            fronts.Add_GPT((0, storage, 0));
        }
        public (double Value, double Rate) Affine_GPT(double time)
        {
            return (Value_GPT(time), fronts[cursor].R);
        }
        public double NextKnot_GPT(double time)
        {
            Value_GPT(time);
            return cursor + 1 < fronts.Count ? fronts[cursor + 1].T : double.PositiveInfinity;
        }
        public double Value_GPT(double time)
        {
            int index = Math.Min(cursor, fronts.Count - 1);
            while (index > 0 && fronts[index].T > time) index--;
            while (index + 1 < fronts.Count && fronts[index + 1].T <= time) index++;
            cursor = index;
            var f = fronts[index];
            return f.S + f.R * (time - f.T);
        }
        /// <summary>
        /// When the input rate changes, computes the wave travel time for the new flow and
        /// intersects the new characteristic line with the last front. Fronts the new line
        /// overtakes (negative z) are removed. For example, front (0,0,0), input 10, rate 0.5 and
        /// known 30 give z=10, a new front at time 10. Returns the new front's start time, or
        /// infinity if the rate is unchanged or the lines are parallel.
        /// </summary>
        public double Advance_GPT(double start, double end, double next, double inputAtStart)
        {
            if (Math.Abs(next - rate) <= 1e-12) return double.PositiveInfinity;
            rate = next;
            double flow = Math.Clamp(next * 3600.0, 0, diagram.Capacity_GPT);
            // Zero flow travels at free or wave speed. Otherwise travel time is length times the
            // relevant density over flow, scaled by 3.6.
            double xi = flow <= 1e-12 ? length * 3.6 / (backward ? diagram.WaveSpeed_GPT : diagram.FreeSpeed_GPT)
                : backward ? length * (diagram.JamDensity_GPT - diagram.FromFlowToDensIpe_GPT(flow)) / flow * 3.6
                : length * diagram.FromFlowToDensIpo_GPT(flow) / flow * 3.6;
            // The new front cannot take effect before the wave arrives or before the end of the
            // step.
            double known = Math.Max(start + xi, end);
            double z;
            while (true)
            {
                var f = fronts[^1];
                double denominator = f.R - next;
                if (Math.Abs(denominator) <= 1e-14) return double.PositiveInfinity;
                z = (inputAtStart + storage - f.S - next * (known - f.T)) / denominator;
                if (z >= -1e-10 || fronts.Count == 1) { z = Math.Max(0, z); break; }
                fronts.RemoveLast_GPT();
            }
            double when = fronts[^1].T + z, cost = fronts[^1].S + fronts[^1].R * z;
            fronts.Add_GPT((when, cost, next));
            return when;
        }
    }

    /// <summary>
    /// Exact contiguous slabs of blittable numeric values.  Every slab can be returned
    /// immediately after the adaptive GLTM finishes, including on cancellation or error.
    /// </summary>
    private sealed class NumericArena_GPT<T> where T : struct
    {
        /// <summary>
        /// Slabs are rented with at least this many elements, and small segments are bump-allocated
        /// from them.
        /// </summary>
        private const int SlabElements_GPT = 65536;
        private readonly List<T[]> slabs = new();
        private readonly Dictionary<int, Stack<Segment_GPT>> free = new();
        private T[]? current;
        private int used;
        private bool returned;
        public BufferStatistics_GPT Statistics_GPT { get; } = new();

        public NumericArena_GPT()
        {
            // Pooled arrays are returned without clearing, which is why only reference-free value
            // types are accepted.
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                throw new InvalidOperationException("Numeric arenas cannot contain references.");
        }
        /// <summary>
        /// Reuses a recycled segment of exactly the requested capacity. Otherwise the segment is
        /// carved from the current slab, and a new slab is rented when the current one lacks room;
        /// any space left in the old slab goes unused.
        /// </summary>
        public Segment_GPT Rent_GPT(int capacity)
        {
            if (returned) throw new ObjectDisposedException(nameof(NumericArena_GPT<T>));
            if (free.TryGetValue(capacity, out var stack) && stack.Count > 0) return stack.Pop();
            if (current == null || current.Length - used < capacity)
            {
                var slab = ArrayPool<T>.Shared.Rent(Math.Max(SlabElements_GPT, capacity));
                // Returns the slab to the pool if recording it fails, so no rented array is left
                // untracked.
                try { slabs.Add(slab); }
                catch { ArrayPool<T>.Shared.Return(slab); throw; }
                current = slab; used = 0;
                Statistics_GPT.SlabsRented_GPT++; Statistics_GPT.RentedElements_GPT += slab.Length;
            }
            var segment = new Segment_GPT(current, used, capacity);
            used += capacity;
            return segment;
        }
        /// <summary>
        /// Recycled segments are reused only for requests of the same capacity.
        /// </summary>
        public void Recycle_GPT(Segment_GPT segment)
        {
            if (!free.TryGetValue(segment.Capacity, out var stack))
                free.Add(segment.Capacity, stack = new Stack<Segment_GPT>());
            stack.Push(segment);
        }
        /// <summary>
        /// Idempotent. After this call, Rent_GPT throws.
        /// </summary>
        public void ReturnAll_GPT()
        {
            if (returned) return;
            returned = true; current = null; used = 0; free.Clear();
            foreach (var slab in slabs) { ArrayPool<T>.Shared.Return(slab); Statistics_GPT.SlabsReturned_GPT++; }
            slabs.Clear();
        }

        internal readonly record struct Segment_GPT(T[] Data, int Offset, int Capacity);
    }

    /// <summary>Growable blittable arithmetic buffer backed by one arena segment that doubles when full.</summary>
    private sealed class NumericBuffer_GPT<T> where T : struct
    {
        private readonly NumericArena_GPT<T> arena;
        private readonly int[] hints;
        private readonly int hintIndex;
        private NumericArena_GPT<T>.Segment_GPT storage;
        public int Count { get; private set; }
        public NumericBuffer_GPT(NumericArena_GPT<T> arena, int[] hints, int hintIndex)
        {
            this.arena = arena; this.hints = hints; this.hintIndex = hintIndex;
            // Starts at the larger of four and the largest capacity recorded for this slot in
            // earlier growth.
            storage = arena.Rent_GPT(Math.Max(4, hints[hintIndex]));
        }
        public T this[int index]
        {
            get
            {
                // Bounds are checked against Count, not the segment's capacity.
                if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
                return storage.Data[storage.Offset + index];
            }
        }
        /// <summary>
        /// On overflow the contents are copied into a segment twice as large, the old segment is
        /// recycled, and the hint records the new capacity.
        /// </summary>
        public void Add_GPT(T value)
        {
            if (Count == storage.Capacity)
            {
                int capacity = checked(storage.Capacity * 2);
                var next = arena.Rent_GPT(capacity);
                Array.Copy(storage.Data, storage.Offset, next.Data, next.Offset, Count);
                arena.Statistics_GPT.GrowthCopies_GPT += Count;
                arena.Statistics_GPT.GrowthOperations_GPT++;
                arena.Recycle_GPT(storage); storage = next;
                hints[hintIndex] = Math.Max(hints[hintIndex], capacity);
            }
            storage.Data[storage.Offset + Count++] = value;
        }
        public void ReplaceLast_GPT(T value)
        {
            if (Count == 0) throw new InvalidOperationException("Empty numeric buffer.");
            storage.Data[storage.Offset + Count - 1] = value;
        }
        public void RemoveLast_GPT()
        {
            if (Count == 0) throw new InvalidOperationException("Empty numeric buffer.");
            Count--;
        }
        public int BinarySearch_GPT(T value)
        {
            // Array.BinarySearch returns an index into the whole array, so the offset is
            // subtracted, inside the complement for misses. For example, offset 100 and an
            // insertion point at 103 give ~3.
            int index = Array.BinarySearch(storage.Data, storage.Offset, Count, value);
            return index < 0 ? ~(~index - storage.Offset) : index - storage.Offset;
        }
        public ArraySegment<T> Segment_GPT() => new(storage.Data, storage.Offset, Count);
    }
}

/*
 * Loads a dynamic routing onto a road network as a discrete-event simulation. Each node is an
 * event source on a priority queue: at each event it turns the sending counts of its incoming
 * roads and its origin queue into flows through routing shares, limits them by the receiving room
 * of its outgoing roads, and appends the results to cumulative road entry and exit curves. A road
 * tracks sending and receiving through wave envelopes or, while lightly used, through a
 * fixed-delay buffer. That buffer is replayed into envelopes once a queue or an over-threshold
 * flow appears. Nodes may batch ticks whose flows are certified constant, and all storage comes
 * from per-load arenas.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using DynamicAssignment;
using DynamicAssignment.FunctionalTime;
using DynamicAssignment.MultiRate_GPT;
using TransportData;

namespace BrasaRix.Desktop.Gltm;

/// <summary>Local direct GLTM on a merged, explicit routing clock. The
/// solver constructs no object per outer interval and schedules only actual
/// receiving, sending and departure knots.</summary>
public sealed class NativeCurveClockGltmLoader_GPT
{
    /// <summary>
    /// One entry per road in RoadApproximations_GPT after a load. It records whether the road
    /// started and ended simplified, and the reason and event time of its switch to envelopes, if
    /// any. It also records the largest rate seen at either end, in vehicles per hour.
    /// </summary>
    public sealed record RoadApproximation_GPT(
        string ArcId,
        bool InitiallySimplified,
        bool SimplifiedAtEnd,
        string? ReactivationReason,
        double? ReactivationSeconds,
        double PeakFlowVehiclesPerHour);

    /// <summary>
    /// Counters filled by one arena and the buffers that rent from it. RentedElements sums actual
    /// slab lengths from the shared array pool, which can exceed the request. GrowthCopies counts
    /// elements moved when a buffer doubles.
    /// </summary>
    public sealed class BufferStatistics_GPT
    {
        public long SlabsRented_GPT { get; internal set; }

        public long SlabsReturned_GPT { get; internal set; }

        public long RentedElements_GPT { get; internal set; }

        public long GrowthCopies_GPT { get; internal set; }

        public long GrowthOperations_GPT { get; internal set; }
    }

    private readonly DynamicAssignmentNetwork network;
    private readonly double[] clock;
    private readonly AggregateGltmArc[] parameters;
    private readonly double maximumStep;
    /// <summary>
    /// Capacity hints for envelope buffers, two per arc in parameter order (forward, then
    /// backward). Buffers raise their slot when they grow, and the array outlives each load, so a
    /// repeated Load_GPT starts envelope storage at the size reached before.
    /// </summary>
    private readonly int[] waveCapacityHints_GPT;
    /// <summary>
    /// Capacity hints for curves: two per arc (entry, exit), then three per node (queue,
    /// departures, admissions) starting at parameters.Length * 2 + nodeIndex * 3. A curve's time
    /// and value buffers share one slot.
    /// </summary>
    private readonly int[] curveCapacityHints_GPT;
    private readonly IReadOnlyDictionary<string, FixedSignalGate_GPT> gates;
    /// <summary>
    /// Set only by the policy constructor. While it is null, no road can start simplified, and each
    /// node derives its step from its roads.
    /// </summary>
    private readonly IReadOnlyDictionary<string, double>? fixedNodeSteps;

    /// <summary>
    /// Absolute tolerance in vehicles. It decides collinearity in recording-only curves and what
    /// counts as a queue. The storage check uses it as is; the mass and release checks scale it by
    /// the larger of one and the volume involved.
    /// </summary>
    public const double RecordingToleranceVehicles_GPT = 1e-7;

    public int InitialSimplifiedRoadCount_GPT { get; private set; }

    public int FinalSimplifiedRoadCount_GPT { get; private set; }

    public int ReactivatedRoadCount_GPT { get; private set; }

    /// <summary>Fraction of road capacity below which a road whose reference
    /// peak flow stays under it starts simplified.</summary>
    public double FreeFlowCapacityFraction_GPT { get; set; } = 0.1;

    /// <summary>
    /// Per-arc reference peaks in vehicles per hour, read at the start of each load. A road missing
    /// from this map never starts simplified, and every value must be finite and non-negative.
    /// </summary>
    public IReadOnlyDictionary<string, double> ReferenceMaximumFlowsVehiclesPerHour_GPT { get; set; } =
        new Dictionary<string, double>();

    public IReadOnlyList<RoadApproximation_GPT> RoadApproximations_GPT { get; private set; } =
        Array.Empty<RoadApproximation_GPT>();

    public double InitializationSeconds_GPT { get; private set; }
    public double EventLoopSeconds_GPT { get; private set; }
    public double FinalizationSeconds_GPT { get; private set; }
    public long EventCount_GPT { get; private set; }
    public BufferStatistics_GPT WaveBufferStatistics_GPT { get; private set; } = new();
    public BufferStatistics_GPT CurveBufferStatistics_GPT { get; private set; } = new();
    public long ReusedReceivingBounds_GPT { get; private set; }
    public long LightweightNodeUpdates_GPT { get; private set; }
    public int NonlinearRoadsConstructed_GPT { get; private set; }
    public long PeakInFlightKnots_GPT { get; private set; }
    public long InFlightAllocatedSlots_GPT { get; private set; }

    /// <summary>Lets a node skip clock ticks over which its flows are
    /// certified constant.</summary>
    public bool EnableConstantFlowSkipping_GPT { get; set; } = true;

    public long SkippedClockUpdates_GPT { get; private set; }
    public long ConstantFlowBatches_GPT { get; private set; }
    public long StoredKnots_GPT { get; private set; }
    public double MinimumExecutedStepSeconds_GPT { get; private set; }
    public double MaximumExecutedStepSeconds_GPT { get; private set; }
    public Action<long, double>? Progress_GPT { get; set; }
    public CancellationToken Cancellation_GPT { get; set; }

    /// <summary>
    /// Builds the loader from a fixed-clock policy: its numerical arcs and extra-urban step go
    /// through the other constructor. Its per-node steps are kept as fixed node steps, which is the
    /// only way simplified roads get enabled.
    /// </summary>
    public NativeCurveClockGltmLoader_GPT(DynamicAssignmentNetwork network, double[] clock,
        FixedGltmClockPolicy_GPT policy, IReadOnlyDictionary<string, FixedSignalGate_GPT> gates)
        : this(network, clock, policy.NumericalArcs_GPT, gates, policy.ExtraUrbanStepSeconds_GPT)
    {
        // Equal counts plus every network node being a key means the policy covers exactly this
        // network's nodes, no more and no fewer.
        if (network.Nodes.Count() != policy.NodeSteps_GPT.Count || network.Nodes.Any(n => !policy.NodeSteps_GPT.ContainsKey(n)))
            throw new ArgumentException("Fixed-clock policy belongs to another network.");
        fixedNodeSteps = policy.NodeSteps_GPT;
    }

    public NativeCurveClockGltmLoader_GPT(DynamicAssignmentNetwork network, double[] clock,
        IEnumerable<AggregateGltmArc> arcs, IReadOnlyDictionary<string, FixedSignalGate_GPT> gates,
        double maximumStep = 1d)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(arcs);
        ArgumentNullException.ThrowIfNull(gates);
        // Copies the gate map into a new dictionary, so later edits to the caller's map do not
        // change gating. The loop looks up each gate key as a network arc, discarding the result,
        // and rejects null gates.
        this.gates = new ReadOnlyDictionary<string, FixedSignalGate_GPT>(
            gates.ToDictionary(p => p.Key, p => p.Value));
        foreach (var gate in this.gates)
        {
            network.GetArc(gate.Key);
            ArgumentNullException.ThrowIfNull(gate.Value);
        }
        this.network = network;
        // The clock is cloned so that the caller cannot alter event times during a load.
        this.clock = (double[])clock.Clone();
        parameters = arcs.ToArray();
        this.maximumStep = maximumStep;
        // Hint arrays are sized before validation: two slots per arc for envelopes, and two per
        // arc plus three per node for curves.
        waveCapacityHints_GPT = new int[parameters.Length * 2];
        curveCapacityHints_GPT = new int[parameters.Length * 2 + network.Nodes.Count() * 3];
        // The clock must start at 0, have at least two points, and be finite and strictly
        // increasing; the step cap must be finite and positive. For example {0, 900, 1800} passes,
        // while {0, 900, 900} fails because its third point does not increase.
        if (clock.Length < 2 || clock[0] != 0d || clock.Where((t, k) => !double.IsFinite(t) || k > 0 && t <= clock[k - 1]).Any() ||
            !double.IsFinite(maximumStep) || maximumStep <= 0d)
            throw new ArgumentException("Invalid local GLTM clock.");
        // Exactly one parameter set per network arc is required, with no repeated arc id.
        if (parameters.Length != network.Arcs.Count ||
            parameters.Select(p => p.ArcId).Distinct().Count() != parameters.Length)
            throw new ArgumentException("Every road requires unique physical parameters.");
        foreach (var p in parameters)
        {
            var q = p.Diagram;
            network.GetArc(p.ArcId);
            // A virtual connector needs only a positive finite length and free speed. It behaves
            // as a pure delay of length * 3.6 / vmax seconds, with unlimited capacity and storage.
            if (p.Performance == AggregateLinkPerformance.VirtualReservedCapacity_GPT)
            {
                if (!double.IsFinite(p.LengthMetres) || !double.IsFinite(q.vmax) ||
                    p.LengthMetres <= 0 || q.vmax <= 0)
                    throw new ArgumentException("Invalid virtual connector delay.");
                continue;
            }
            // A nonlinear road needs every listed parameter finite and positive, gipo and gipe at
            // least 1, and zero drop. Its kmax must also be at least gipo * qmax / vmax + gipe *
            // qmax / jwav. For qmax 1800, vmax 50, jwav 20 and gipo = gipe = 1, that bound is 36 +
            // 90 = 126, so kmax 120 is rejected.
            if (new[] { p.LengthMetres, q.vmax, q.qmax, q.jwav, q.kmax, q.gipo, q.gipe }
                    .Any(x => !double.IsFinite(x) || x <= 0) || q.gipo < 1 || q.gipe < 1 ||
                q.drop != 0 || q.kmax < q.gipo * q.qmax / q.vmax + q.gipe * q.qmax / q.jwav)
                throw new ArgumentException(
                    $"Invalid nonlinear GLTM parameters on {p.ArcId}: " +
                    $"length={p.LengthMetres:R}, v={q.vmax:R}, q={q.qmax:R}, " +
                    $"wave={q.jwav:R}, jam={q.kmax:R}.");
        }
    }

    /// <summary>Loads the routing onto the network on the local clock and
    /// returns the cumulative road and origin curves.</summary>
    public AggregateGltmResult Load_GPT(AggregateDynamicRouting routing)
    {
        // One stopwatch times three phases in turn: it is restarted after initialization and again
        // after the event loop.
        var watch = Stopwatch.StartNew();
        ArgumentNullException.ThrowIfNull(routing);
        // This snapshot of the token serves only this first check; the periodic check in the event
        // loop reads the property afresh.
        var cancellation = Cancellation_GPT;
        cancellation.ThrowIfCancellationRequested();
        if (!double.IsFinite(FreeFlowCapacityFraction_GPT) || FreeFlowCapacityFraction_GPT < 0 ||
            FreeFlowCapacityFraction_GPT > 1)
            throw new ArgumentOutOfRangeException(nameof(FreeFlowCapacityFraction_GPT));
        ArgumentNullException.ThrowIfNull(ReferenceMaximumFlowsVehiclesPerHour_GPT);
        if (ReferenceMaximumFlowsVehiclesPerHour_GPT.Values.Any(q => !double.IsFinite(q) || q < 0))
            throw new ArgumentException("Invalid reference flow peak.");
        // Results of a previous load are cleared before the routing is checked, so a rejected
        // routing leaves zero counts and no approximations.
        RoadApproximations_GPT = Array.Empty<RoadApproximation_GPT>();
        InitialSimplifiedRoadCount_GPT = FinalSimplifiedRoadCount_GPT = ReactivatedRoadCount_GPT = 0;
        // Demand and shares are read by bin index, so the routing must hold one interval per clock
        // segment.
        if (routing.IntervalCount != clock.Length - 1)
            throw new ArgumentException("Routing clock mismatch.");
        // Fresh arenas are created for this load. Their statistics are published at once, so they
        // describe this load even when it throws.
        var waveArena = new NumericArena_GPT<(double, double, double)>();
        var curveArena = new NumericArena_GPT<double>();
        WaveBufferStatistics_GPT = waveArena.Statistics_GPT;
        CurveBufferStatistics_GPT = curveArena.Statistics_GPT;
        try
        {
        // Node indexes follow the network's enumeration order; these are the integers stored as
        // road tails and heads and used for hint slots.
        var ids = network.Nodes.ToArray();
        var indexes = ids.Select((id, i) => (id, i)).ToDictionary(p => p.id, p => p.i);
        // Simplified roads are allowed only with a fixed policy whose node steps are all 1 and a
        // clock of whole-number times. This matches the unit-clock calls made on the delay
        // buffers.
        var adaptiveSupported = fixedNodeSteps != null && fixedNodeSteps.Values.All(step => Math.Abs(step - 1d) < 1e-12) &&
                                clock.All(t => t == Math.Floor(t));
        // Decides whether a road is built lightweight, with a delay buffer and no envelopes. The
        // bound qmax / 3600 * fraction * 3600 equals qmax * fraction in vehicles per hour: with
        // qmax 1800 and fraction 0.1, a reference peak up to 180 qualifies. Gated, virtual and
        // unreferenced roads never qualify.
        bool Eligible(AggregateGltmArc p) =>
            adaptiveSupported && FreeFlowCapacityFraction_GPT > 0d &&
            p.Performance != AggregateLinkPerformance.VirtualReservedCapacity_GPT &&
            !gates.ContainsKey(p.ArcId) && ReferenceMaximumFlowsVehiclesPerHour_GPT.TryGetValue(
                p.ArcId, out var referencePeak) &&
            referencePeak <= p.Diagram.qmax / 3600d * FreeFlowCapacityFraction_GPT * 3600d;
        // Builds one road per parameter set, keyed by arc id. The parameter index selects the
        // road's hint slots, and the delay horizon is the clock end capped just below
        // int.MaxValue.
        var roads = parameters.Select((p, i) => (p, i)).ToDictionary(v => v.p.ArcId, v =>
            new Road_GPT(v.p, indexes[network.GetArc(v.p.ArcId).TailNodeId], indexes[network.GetArc(v.p.ArcId).HeadNodeId],
                gates.GetValueOrDefault(v.p.ArcId), waveArena, curveArena, waveCapacityHints_GPT,
                curveCapacityHints_GPT, v.i, Eligible(v.p), (int)Math.Min(int.MaxValue - 3, clock[^1])));
        // Threshold_GPT is in vehicles per second, like Capacity, and threshold * 3600 converts it
        // back to vehicles per hour for the comparison. The flag repeats the Eligible test on the
        // road's own fields. The two must agree, because a simplified road dereferences its delay
        // buffer when sending and when it reactivates.
        foreach (var road in roads.Values)
        {
            var found = ReferenceMaximumFlowsVehiclesPerHour_GPT.TryGetValue(road.Id, out var peak);
            road.Threshold_GPT = road.Capacity * FreeFlowCapacityFraction_GPT;
            road.InitiallySimplified_GPT = road.Simplified_GPT =
                adaptiveSupported && FreeFlowCapacityFraction_GPT > 0d && !road.Virtual && road.Gate is null &&
                found && peak <= road.Threshold_GPT * 3600d;
        }
        InitialSimplifiedRoadCount_GPT = roads.Values.Count(road => road.Simplified_GPT);
        // A road is incoming at its head node and outgoing at its tail node. List order fixes each
        // node's row and column order in its share matrix.
        var incoming = new List<Road_GPT>[ids.Length];
        var outgoing = new List<Road_GPT>[ids.Length];
        for (int i = 0; i < ids.Length; i++)
        { incoming[i] = new(); outgoing[i] = new(); }
        foreach (var r in roads.Values)
        { incoming[r.Head].Add(r); outgoing[r.Tail].Add(r); }
        // Each node gets its per-bin origin volumes, the fixed step from the policy if there is
        // one, and three hint slots after all road slots.
        var nodes = ids.Select((id, i) => new Node_GPT(id, incoming[i].ToArray(),
            outgoing[i].ToArray(), maximumStep, routing.OriginVolumes[id], clock,
            fixedNodeSteps?.GetValueOrDefault(id), curveArena, curveCapacityHints_GPT,
            parameters.Length * 2 + i * 3)).ToArray();
        // These back-references let a road extrapolate its entry and exit counts from the batch
        // state of its end nodes.
        foreach (var r in roads.Values)
        { r.TailState = nodes[r.Tail]; r.HeadState = nodes[r.Head]; }
        // A node with any gated incoming road is rescheduled tick by tick even when idle, so
        // changes in gate service are always evaluated.
        var signalized = nodes.Select(n => n.In.Any(a => a.Gate is not null)).ToArray();
        // Constant-flow batching and wave-timed wakes are used only with no gates, every node step
        // equal to 1, and all clock times whole numbers within 1e-10.
        bool uniformMesoscopic = gates.Count == 0 &&
                                 nodes.All(n => Math.Abs(n.Step - 1d) < 1e-12) &&
                                 clock.All(t => Math.Abs(t - Math.Round(t)) < 1e-10);
        // Each entry carries the node's version at enqueue time. Scheduling again bumps the
        // version, so older entries are dropped when popped rather than removed from the heap.
        var heap = new PriorityQueue<(int Node, int Version), double>();

        // Moves a node's next event earlier, never later. The time is capped at the end of the
        // node's current routing interval and ignored unless it falls after the node's last event
        // and before its current schedule. With Time 10 and Scheduled 15, a call for 12 enqueues
        // version v+1 at 12, and the entry at 15 goes stale. Delay-driver nodes are not queued
        // this way.
        void Schedule(int node, double time)
        {
            var n = nodes[node];
            if (n.DelayDriver_GPT)
                return;
            time = Math.Min(clock[n.Bin + 1], time);
            if (time <= n.Time + 1e-12 || time >= n.Scheduled)
                return;
            n.Scheduled = time;
            n.Version++;
            heap.Enqueue((node, n.Version), time);
        }

        // Wakes a node at its first tick after both now and the wave arrival, and keeps the
        // earliest such tick in PendingWake. If the node is batching through that tick, the batch
        // is cut back to the tick before it, or to the node's last event. The node then recomputes
        // its flows there instead of assuming them constant past the wave.
        void WakeHead(int node, double now, double wave)
        {
            var n = nodes[node];
            if (n.DelayDriver_GPT && n.BatchUntil <= n.Time)
                return; // Its fixed-path arrival is evaluated when it returns.
            double candidate = n.NextTick_GPT(Math.Max(now, wave));
            n.PendingWake = Math.Min(n.PendingWake, candidate);
            if (n.BatchUntil > n.Time && candidate <= n.BatchUntil + 1e-10)
            {
                double previous = n.PreviousTick_GPT(candidate);
                n.BatchUntil = Math.Min(n.BatchUntil, Math.Max(n.Time, previous));
                Schedule(node, previous > n.Time + 1e-10 ? previous : candidate);
            }
            else
                Schedule(node, candidate);
        }

        // Every node that is not a delay driver starts on its first tick.
        foreach (var (node, i) in nodes.Select((n, i) => (n, i)))
            if (!node.DelayDriver_GPT)
                Schedule(i, node.NextTick_GPT(0));

        // Mass balance terms: released counts origin departures, queued counts vehicles waiting at
        // origins, and floorExit counts vehicles on roads (entries minus exits). Each event checks
        // that the routing's completed volume plus released equals completed plus floorExit plus
        // queued.
        double completed = routing.LocalCompletedVolume, released = 0, queued = 0, floorExit = 0;
        double max = 0;
        EventCount_GPT = 0;
        ReusedReceivingBounds_GPT = 0;
        LightweightNodeUpdates_GPT = 0;
        SkippedClockUpdates_GPT = 0;
        ConstantFlowBatches_GPT = 0;
        // Starts at infinity so that the first executed step sets the minimum.
        MinimumExecutedStepSeconds_GPT = double.PositiveInfinity;
        MaximumExecutedStepSeconds_GPT = 0d;
        InitializationSeconds_GPT = watch.Elapsed.TotalSeconds;
        watch.Restart();
        // Delay-driver nodes are not scheduled themselves; they are swept
        // together on every tick of the first driver.
        var drivers = Enumerable.Range(0, nodes.Length).Where(i => nodes[i].DelayDriver_GPT).ToArray();
        // sweep equal to the driver count means no sweep is running. While it is smaller, each
        // pass of the loop takes the next driver before touching the heap.
        int sweep = drivers.Length;
        double sweepTime = 0d;
        // A sentinel entry with node -1 marks ticks on the first driver's grid, and every driver
        // is swept at those times.
        if (drivers.Length != 0)
            heap.Enqueue((-1, 0), nodes[drivers[0]].NextTick_GPT(0d));
        while (true)
        {
            (int Node, int Version) item;
            double time;
            if (sweep < drivers.Length)
            {
                // A swept driver carries its current version, so the stale check lets it through,
                // and every driver in the sweep uses the sentinel's time.
                int node = drivers[sweep++];
                item = (node, nodes[node].Version);
                time = sweepTime;
            }
            else if (!heap.TryDequeue(out item, out time))
                break;
            // A popped sentinel starts a new sweep at its time and enqueues the next sentinel
            // while the clock end has not been reached.
            if (item.Node == -1)
            {
                sweepTime = time;
                sweep = 0;
                if (time < clock[^1])
                    heap.Enqueue((-1, 0), nodes[drivers[0]].NextTick_GPT(time));
                continue;
            }
            var n = nodes[item.Node];
            if (item.Version != n.Version)
                continue;
            // Clearing the schedule lets any later Schedule call for this node take effect.
            n.Scheduled = double.PositiveInfinity;
            // A pending wake reached by this event is consumed.
            if (time >= n.PendingWake - 1e-10)
                n.PendingWake = double.PositiveInfinity;
            // This event ends a batch when the node's batch end lies at or after it and beyond the
            // node's last event.
            bool batch = n.BatchUntil >= time - 1e-10 && n.BatchUntil > n.Time;
            // Outside a batch, a gap longer than one step means the node was idle. Its curves are
            // held flat to the tick before this event, so the event covers one tick. With Step 1,
            // Time 10 and an event at 15, the curves stay flat to 14 and the event has width 1.
            if (!batch && time - n.Time > n.Step * 1.000000001)
                n.AdvanceIdle_GPT(Math.Max(n.Time, n.PreviousTick_GPT(time)));
            // Counts the updates a batch skipped: a batch from 10 ending at 16 with step 1 skipped
            // round(6 / 1) - 1 = 5.
            if (batch && time - n.Time > n.Step * 1.5)
            {
                ConstantFlowBatches_GPT++;
                SkippedClockUpdates_GPT += (long)Math.Round((time - n.Time) / n.Step) - 1L;
            }
            // The batch is consumed here; a new certification below may set it again.
            n.BatchUntil = 0;
            // Brings the bin up to the interval that contains the node's last event, treating a
            // time within 1e-10 of a boundary as past it.
            while (n.Bin < clock.Length - 2 && n.Time >= clock[n.Bin + 1] - 1e-10)
                n.Bin++;
            // An event that is not after the node's last one changes nothing and schedules
            // nothing.
            double width = time - n.Time;
            if (width <= 0)
                continue;
            MinimumExecutedStepSeconds_GPT = Math.Min(MinimumExecutedStepSeconds_GPT, width);
            MaximumExecutedStepSeconds_GPT = Math.Max(MaximumExecutedStepSeconds_GPT, width);
            // Demand and shares are taken per bin, so one event may not reach past the end of the
            // bin it started in.
            if (time > clock[n.Bin + 1] + 1e-9)
                throw new InvalidOperationException("Local event crossed a routing boundary.");
            // Shares are reloaded only when the bin differs from the one last bound.
            n.Bind_GPT(routing);
            // Origin release is spread evenly over its bin: 90 vehicles in a 900-second bin
            // release 0.1 per second, so a 1-second event releases 0.1.
            double release = n.Demand[n.Bin] * width / (clock[n.Bin + 1] - clock[n.Bin]);
            released += release; n.Released += release; queued += release;

            bool lightweight = false;
            // In a batch, each row sends the rate fixed at the certifying event times the width.
            // The ratios and open flags from that event are reused, and Into is cleared because
            // the row loop below refills it.
            if (batch)
            {
                for (int i = 0; i < n.Sending.Length; i++)
                    n.Sending[i] = n.FixedSendingRate[i] * width;
                Array.Clear(n.Into);
            }
            else
            {
                // An incoming road may send no more than what has entered it (extrapolated while
                // its tail batches) and no more than its envelope or delay buffer makes eligible.
                // An eligible count within 64 machine epsilons of the entered count, relative to
                // the larger of one and that count, is set equal to it. Rounding therefore leaves
                // no residue on the road.
                for (int i = 0; i < n.In.Length; i++)
                {
                    var a = n.In[i];
                    double known = a.KnownEntry_GPT(time);
                    double eligible = Math.Min(a.Sending_GPT(time), known);
                    if (known - eligible < 64 * Math.ScaleB(1, -52) * Math.Max(1d, known))
                        eligible = known;
                    a.SendingEligible_GPT = eligible;
                    var gate = a.Gate;
                    // A gate serves what its schedule allows between the last event and this one,
                    // at the road's hourly capacity; an ungated road serves capacity times width.
                    // The step sends the lesser of that service and the eligible vehicles not yet
                    // exited.
                    double gateServes = gate?.ServiceVehicles_GPT(n.Time, time, a.Capacity * 3600d) ??
                                        a.Capacity * width;
                    n.Sending[i] = Math.Min(gateServes, Math.Max(0d, eligible - a.Exit.LastValue));
                }
                // The extra last row is the origin queue: everything released but not yet
                // admitted.
                n.Sending[^1] = Math.Max(0d, n.Released - n.Admitted);
                // When every incident road is simplified, flows skip receiving limits and pass
                // straight through the shares. An outgoing road whose rate exceeds its threshold,
                // or whose inflow exceeds its free storage, is reactivated; the 1e-6 passed as
                // queue forces the queue reason. Its end nodes each lose one simplified road, its
                // head is woken unless it is this node, and this event falls back to the full
                // computation.
                bool fastCandidate = n.SimplifiedIncidentCount_GPT == n.Incident.Length;
                if (fastCandidate)
                {
                    Array.Clear(n.Into);
                    for (int i = 0; i < n.In.Length + (n.HasSource_GPT ? 1 : 0); i++)
                        for (int k = n.RowStart_GPT[i]; k < n.RowStart_GPT[i + 1]; k++)
                        {
                            int o = n.ActiveColumns_GPT[k];
                            n.Into[o] += n.Sending[i] * n.Shares[i * n.Ratio.Length + o];
                        }
                    foreach (var a in n.Out)
                    {
                        double into = n.Into[Array.IndexOf(n.Out, a)];
                        double rate = into / width;
                        bool outsideUnit = into > Math.Max(0d, a.Storage - a.Entry.LastValue + a.Exit.LastValue) + 1e-10;
                        if (rate > a.Threshold_GPT + 1e-12 || outsideUnit)
                        {
                            if (a.Observe_GPT(rate, outsideUnit ? 1e-6 : 0d, time))
                            {
                                nodes[a.Tail].SimplifiedIncidentCount_GPT--;
                                nodes[a.Head].SimplifiedIncidentCount_GPT--;
                                if (a.Head != item.Node)
                                    WakeHead(a.Head, time, time);
                            }
                            fastCandidate = false;
                        }
                    }
                }
                lightweight = fastCandidate;
                if (lightweight)
                    LightweightNodeUpdates_GPT++;
                else
                {
                    // The full computation has one column per outgoing road plus a last sink
                    // column with unlimited exit. A column's exit is the lesser of capacity times
                    // width and its receiving room (receiving count minus entry). Its ratio is
                    // that exit divided by the demand the shares place on it, capped at 1: for
                    // exit 2 and demand 4 the ratio is 0.5.
                    for (int i = 0; i < n.Out.Length + 1; i++)
                    {
                        double exit = double.PositiveInfinity;
                        if (i < n.Out.Length)
                        {
                            var a = n.Out[i];
                            var receivingCount = a.Receiving_GPT(time);
                            n.ReceivingCounts[i] = receivingCount;
                            exit = Math.Min(a.Capacity * width, Math.Max(0d, receivingCount - a.Entry.LastValue));
                        }
                        // A column counts as open while it can take anything this step. The flags
                        // feed the incoming roads' opening records and batch certification.
                        n.Open[i] = exit > 0;
                        double sending = 0;
                        for (int p = n.ColumnStart_GPT[i]; p < n.ColumnStart_GPT[i + 1]; p++)
                        {
                            int k = n.ActiveRows_GPT[p];
                            sending += n.Sending[k] * n.Shares[k * n.Ratio.Length + i];
                        }
                        n.Ratio[i] = sending > 0 ? Math.Min(1d, exit / sending) : 1;
                        n.Into[i] = 0;
                    }
                }
                // Rates from a full computation are kept so that a later batch can repeat them and
                // certification can compare against them.
                if (!lightweight)
                {
                    for (int row = 0; row < n.Sending.Length; row++)
                        n.FixedSendingRate[row] = n.Sending[row] / width;
                    for (int column = 0; column < n.Out.Length; column++)
                        n.FixedSupplyRate[column] =
                            Math.Min(n.Out[column].Capacity,
                                Math.Max(0d, n.ReceivingCounts[column] - n.Out[column].Entry.LastValue) / width);
                }
            }
            bool observedActivity = false;
            // Each row moves its sending times the smallest ratio among the columns it uses, so
            // the row is held back as a whole by its most constrained destination. A row sending 3
            // whose columns have ratios 0.5 and 1 moves 1.5, split by its shares. On the
            // lightweight path the factor stays 1 and Into is already filled.
            for (int i = 0; i < n.In.Length + (n.HasSource_GPT ? 1 : 0); i++)
            {
                // An origin row with nothing to send records a zero admission rate and moves
                // nothing.
                if (i == n.In.Length && n.Sending[i] == 0)
                {
                    n.AdmissionRate = 0;
                    continue;
                }
                double factor = 1; bool open = true;
                if (!lightweight)
                {
                    for (int p = n.RowStart_GPT[i]; p < n.RowStart_GPT[i + 1]; p++)
                    {
                        int k = n.ActiveColumns_GPT[p];
                        factor = Math.Min(factor, n.Ratio[k]);
                        open &= n.Open[k];
                    }
                }
                double exit = n.Sending[i] * factor;
                observedActivity |= exit > 1e-12;
                if (!lightweight)
                    for (int p = n.RowStart_GPT[i]; p < n.RowStart_GPT[i + 1]; p++)
                    {
                        int k = n.ActiveColumns_GPT[p];
                        n.Into[k] += exit * n.Shares[i * n.Ratio.Length + k];
                    }
                // Admitted flow leaves the origin queue and sets the admission rate that
                // certification checks against.
                if (i == n.In.Length)
                { n.Admitted += exit; queued -= exit; n.AdmissionRate = exit / width; }
                else
                {
                    var a = n.In[i];
                    // A signalized approach is open only while its gate still
                    // serves vehicles in this step.
                    var actionGate = a.Gate;
                    if (actionGate != null)
                    {
                        open &= actionGate.ServiceVehicles_GPT(
                            n.Time, time, a.Capacity * 3600d) > 0;
                    }
                    // Records a change of opening state at the start of this step.
                    a.Opportunity_GPT(n.Time, open);
                    // The exit is appended before Observe_GPT so that a reactivation replays a
                    // history that already includes this step.
                    a.Exit.Add_GPT(time, a.Exit.LastValue + exit);
                    a.ExitRate = exit / width;
                    // This is what stays on the road though eligible to leave. A positive
                    // remainder reactivates a simplified road with the queue reason.
                    double demand = a.SendingEligible_GPT - a.Exit.LastValue;
                    bool firstFlow = a.Observe_GPT(exit / width, demand, time);
                    // Start time of the backward wave caused by this exit. There is none right
                    // after a reactivation. A simplified road uses its backward free time, and a
                    // road with envelopes uses the new backward front, which is infinite when the
                    // rate did not change.
                    double origin = firstFlow ? double.PositiveInfinity :
                                    a.Simplified_GPT
                                        ? n.Time + a.BackwardFree_GPT
                                        : a.Backward?.Advance_GPT(n.Time, time, exit / width, a.Exit.PreviousValue) ?? double.PositiveInfinity;
                    // A newly reactivated road is no longer simplified at either end. Each end
                    // other than this node is woken at once so it recomputes with envelopes.
                    if (firstFlow)
                    {
                        nodes[a.Tail].SimplifiedIncidentCount_GPT--;
                        nodes[a.Head].SimplifiedIncidentCount_GPT--;
                        if (a.Tail != item.Node)
                            WakeHead(a.Tail, time, time);
                        if (a.Head != item.Node)
                            WakeHead(a.Head, time, time);
                    }
                    // A batching tail must stop before this backward wave reaches it, so the
                    // wave's start time wakes the tail.
                    if (EnableConstantFlowSkipping_GPT && uniformMesoscopic &&
                        nodes[a.Tail].BatchUntil > nodes[a.Tail].Time && double.IsFinite(origin))
                        WakeHead(a.Tail, time, origin);
                    floorExit -= exit;
                }
            }
            // Each outgoing road takes its column's flow. The forward wave time marks when this
            // change reaches the head, with the free-flow time as the fallback for simplified and
            // virtual roads.
            for (int i = 0; i < n.Out.Length; i++)
            {
                var a = n.Out[i]; double into = n.Into[i];
                double oldEntry = a.Entry.LastValue;
                a.Entry.Add_GPT(time, oldEntry + into);
                a.EntryRate = into / width;
                // With no queue passed, only an above-threshold entry rate can reactivate the road
                // here.
                bool firstFlow = a.Observe_GPT(into / width, 0, time);
                double wave = firstFlow ? double.PositiveInfinity :
                              a.Simplified_GPT
                                  ? n.Time + a.Free
                                  : a.Forward?.Advance_GPT(n.Time, time, into / width, oldEntry) ?? n.Time + a.Free;
                floorExit += into;
                if (firstFlow)
                {
                    nodes[a.Tail].SimplifiedIncidentCount_GPT--;
                    nodes[a.Head].SimplifiedIncidentCount_GPT--;
                    if (a.Tail != item.Node)
                        WakeHead(a.Tail, time, time);
                    if (a.Head != item.Node)
                        WakeHead(a.Head, time, time);
                }
                var destination = nodes[a.Head];
                // A delay-driver head outside a batch is handled by the driver sweep.
                if (destination.DelayDriver_GPT && destination.BatchUntil <= destination.Time)
                    continue;
                // The head is woken when vehicles entered, or, under batching, whenever it is
                // mid-batch, since its batch may rest on the old entry rate.
                if (into > 1e-12 || EnableConstantFlowSkipping_GPT && uniformMesoscopic && destination.BatchUntil > destination.Time)
                {
                    if (double.IsFinite(wave))
                    {
                        // Under batching, WakeHead can cut the head's batch. Otherwise the head's
                        // pending wake is lowered to its first tick after the wave and scheduled.
                        if (EnableConstantFlowSkipping_GPT && uniformMesoscopic)
                            WakeHead(a.Head, time, wave);
                        else
                        {
                            var w = destination.NextTick_GPT(Math.Max(time, wave));
                            destination.PendingWake = Math.Min(destination.PendingWake, w);
                            Schedule(a.Head, destination.PendingWake);
                        }
                    }
                }
            }
            // The sink column carries the flow that completes at this node.
            completed += n.Into[^1];
            // Origin curves are appended only at nodes with demand, and the queue value is floored
            // at zero.
            if (n.HasSource_GPT)
            {
                n.Queue.Add_GPT(time, Math.Max(0d, n.Released - n.Admitted));
                n.Departures.Add_GPT(time, n.Released);
                n.Admissions.Add_GPT(time, n.Admitted);
            }
            // The node's clock moves only after all its curves hold knots at the new time.
            n.Time = time;
            // Each incident road must hold between zero and its storage, within the tolerance.
            // Counts for ends that are batching are extrapolated, and a virtual road's storage is
            // infinite.
            foreach (var a in n.Incident)
            {
                double v = a.KnownEntry_GPT(time) - a.KnownExit_GPT(time);
                if (!double.IsFinite(v) || v < -RecordingToleranceVehicles_GPT ||
                    v > a.Storage + RecordingToleranceVehicles_GPT)
                    throw new InvalidOperationException($"Local GLTM storage violation on {a.Id}: {v:R}/{a.Storage:R} at {time:R}.");
            }
            // The allowed imbalance is the recording tolerance times the larger of one and
            // released.
            var massError = Math.Abs(routing.LocalCompletedVolume + released - completed -
                                     floorExit - queued);
            max = Math.Max(max, massError);
            if (massError > RecordingToleranceVehicles_GPT * Math.Max(1d, released))
                throw new InvalidOperationException("Local GLTM lost mass.");
            EventCount_GPT++;
            // The token is checked every 4096 events, and progress is reported every million
            // events.
            if ((EventCount_GPT & 4095) == 0)
                Cancellation_GPT.ThrowIfCancellationRequested();
            if (EventCount_GPT % 1000000 == 0)
                Progress_GPT?.Invoke(EventCount_GPT, time);
            // A node that has reached the clock end is not rescheduled.
            if (time >= clock[^1])
                continue;
            while (n.Bin < clock.Length - 2 && time >= clock[n.Bin + 1] - 1e-10)
                n.Bin++;
            // A delay driver that still has simplified roads is left to the driver sweep. Once all
            // its roads are reactivated, it is scheduled like any other node.
            if (n.DelayDriver_GPT && n.SimplifiedIncidentCount_GPT > 0)
                continue;
            // A node stays on its tick grid while it has a gate, demand in its bin, flow this
            // step, an origin queue or incoming sending.
            if (signalized[item.Node] || n.Demand[n.Bin] > 0 || observedActivity ||
                n.Released - n.Admitted > 1e-10 || n.HasIncomingSending_GPT())
            {
                // Certification returns the latest tick through which flows stay constant; without
                // batching it returns the current time.
                double certified = EnableConstantFlowSkipping_GPT && uniformMesoscopic
                    ? CertifyConstantFlow_GPT(n, clock)
                    : time;
                // A batch needs more than one tick of room. The node jumps to the certified time,
                // and any wake can cut the batch short.
                if (certified > time + n.Step * 1.5)
                {
                    // Every skipped tick has the same sending, receiving and
                    // admission rates as this one.
                    n.BatchUntil = certified; Schedule(item.Node, certified); continue;
                }
                Schedule(item.Node, n.NextTick_GPT(time));
                continue;
            }
            {
                // An idle node waits for the next sending knot of an incoming
                // road, a pending wake or the end of its routing interval.
                double next = n.PendingWake;
                // Roads with delay buffers report their next arrival and roads with envelopes
                // their next front; virtual roads are skipped.
                foreach (var a in n.In)
                    if (!a.Virtual)
                        next = Math.Min(next, n.NextTick_GPT(a.NextSendingKnot_GPT(time)));
                // The next event is never later than the end of the current bin, where demand and
                // shares may change.
                Schedule(item.Node, Math.Min(next, clock[n.Bin + 1]));
            }
        }
        EventLoopSeconds_GPT = watch.Elapsed.TotalSeconds;
        watch.Restart();

        // Closing each curve at the clock end adds a flat last knot when the curve stopped
        // earlier.
        var entries = new Dictionary<string, PiecewiseAffineProfile>();
        var exits = new Dictionary<string, PiecewiseAffineProfile>();
        var recordedOpenings = new Dictionary<string, IReadOnlyList<bool>>();
        foreach (var road in roads.Values)
        {
            entries.Add(road.Id, road.Entry.Finish_GPT(clock[^1]));
            var exit = road.ExitWithOpportunities_GPT(clock[^1]);
            exits.Add(road.Id, exit.Profile);
            recordedOpenings.Add(road.Id, exit.Opportunities);
        }
        var queues = nodes.ToDictionary(n => n.Id, n => n.Queue.Finish_GPT(clock[^1]));
        var departures = nodes.ToDictionary(n => n.Id, n => n.Departures.Finish_GPT(clock[^1]));
        var admissions = nodes.ToDictionary(n => n.Id, n => n.Admissions.Finish_GPT(clock[^1]));
        double assigned = routing.OriginVolumes.Values.Sum(volumes => volumes.Sum());
        // Everything the routing assigned to origins must have been released by the clock end.
        if (Math.Abs(released - assigned) > RecordingToleranceVehicles_GPT * Math.Max(1d, assigned))
            throw new InvalidOperationException($"Local GLTM did not release all scheduled demand: {released:R} of {assigned:R}.");
        // Total knots kept across all road and node curves after collinear knots were merged.
        StoredKnots_GPT = entries.Values.Sum(p => (long)p.Times.Count) +
                          exits.Values.Sum(p => (long)p.Times.Count) +
                          queues.Values.Sum(p => (long)p.Times.Count) +
                          departures.Values.Sum(p => (long)p.Times.Count) +
                          admissions.Values.Sum(p => (long)p.Times.Count);
        var result = DynamicAssignment.AggregateGltmResultFactory_GPT.Create_GPT(
            entries, exits, queues, departures, admissions, completed, Math.Max(0d, queued),
            Math.Max(0d, floorExit), max, released + routing.LocalCompletedVolume, roads.Values.ToDictionary(a => a.Id, a => a.Free),
            recordedOpenings);
        RoadApproximations_GPT = roads.Values.Select(road => new RoadApproximation_GPT(
            road.Id, road.InitiallySimplified_GPT, road.Simplified_GPT,
            road.ReactivationReason_GPT, road.ReactivationSeconds_GPT,
            road.PeakFlowVehiclesPerHour_GPT)).ToArray();
        // Roads that hold envelopes at the end: those built full plus those reactivated.
        NonlinearRoadsConstructed_GPT = roads.Values.Count(road => road.Forward is not null);
        // In-flight knots come from the delay buffer of each road still simplified, or from the
        // peak recorded when a road was reactivated.
        PeakInFlightKnots_GPT = roads.Values.Sum(road =>
            road.Delay_GPT?.PeakKnots_GPT ?? road.PeakDelayKnots_GPT);
        InFlightAllocatedSlots_GPT = roads.Values.Sum(road =>
            road.Delay_GPT?.AllocatedSlots_GPT ?? 0);
        FinalSimplifiedRoadCount_GPT = roads.Values.Count(road => road.Simplified_GPT);
        ReactivatedRoadCount_GPT = roads.Values.Count(road => road.ReactivationReason_GPT is not null);
        FinalizationSeconds_GPT = watch.Elapsed.TotalSeconds;
        return result;
        }
        finally
        {
            // The nested finally returns the curve arena even if returning the wave arena throws.
            try
            {
                waveArena.ReturnAll_GPT();
            }
            finally
            {
                curveArena.ReturnAll_GPT();
            }
        }
    }

    /// <summary>
    /// Finds the latest tick to which the node's flows can be kept constant, or returns its last
    /// event time. It requires shares bound to the current bin, a unit step, and no simplified or
    /// virtual incident road. The horizon is the bin end or the next front of any incoming forward
    /// or outgoing backward envelope, snapped down to the tick grid, and must leave at least two
    /// ticks. When the full horizon fails, a binary search finds the largest constant tick count.
    /// </summary>
    private static double CertifyConstantFlow_GPT(Node_GPT n, double[] clock)
    {
        if (n.bound != n.Bin || Math.Abs(n.Step - 1d) > 1e-12)
            return n.Time;
        if (n.SimplifiedIncidentCount_GPT > 0)
            return n.Time;
        double width = n.Step, end = clock[n.Bin + 1], time = n.Time;
        foreach (var a in n.In)
        {
            if (a.Virtual)
                return time;
            end = Math.Min(end, a.Forward!.NextKnot_GPT(time));
        }
        foreach (var a in n.Out)
        {
            if (a.Virtual)
                return time;
            end = Math.Min(end, a.Backward!.NextKnot_GPT(time));
        }
        // Snap the end down to a whole tick; the small tolerance absorbs
        // rounding of the quotient.
        end = clock[n.Bin] + Math.Floor((end - clock[n.Bin]) / width + 1e-10) * width;
        if (end < time + 2d * width - 1e-10)
            return time;
        if (ConstantSpan_GPT(n, clock, end))
            return end;
        // For example, from time 100 with a horizon of 107 and spans constant only through 104,
        // the search settles on low 4 and returns 104. A result of one tick returns the current
        // time.
        int low = 1, high = (int)Math.Round((end - time) / width);
        while (low < high)
        {
            int middle = (low + high + 1) / 2;
            if (ConstantSpan_GPT(n, clock, time + middle * width))
                low = middle;
            else
                high = middle - 1;
        }
        return low > 1 ? time + low * width : time;
    }

    /// <summary>
    /// Uses the affine piece of each envelope at the last event to predict the counts at the first
    /// and the last step of the span; both must equal the fixed per-step count. For an incoming
    /// road, the last step deducts the exits made at the current rate over the earlier steps.
    /// Predictions must also stay within the entry continued at its current rate, so that bound
    /// cannot bind. Outgoing roads use the backward envelope and must keep their open state.
    /// </summary>
    private static bool ConstantSpan_GPT(Node_GPT n, double[] clock, double until)
    {
        double a = n.Time, step = n.Step, h = until - a;
        for (int i = 0; i < n.In.Length; i++)
        {
            var road = n.In[i];
            var (value, slope) = road.Forward!.Affine_GPT(a);
            double floorValue = value + slope * step - road.Exit.LastValue;
            double last = value + slope * h - road.Exit.LastValue -
                          road.ExitRate * (h - step);
            if (value + slope * step > road.ContinuedEntry_GPT(a) + 1e-11 ||
                value + slope * h > road.ContinuedEntry_GPT(until - step) + 1e-11)
                return false;
            if (!ConstantClipped_GPT(floorValue, last, road.Capacity * step,
                    n.FixedSendingRate[i] * step))
                return false;
        }
        for (int i = 0; i < n.Out.Length; i++)
        {
            var road = n.Out[i];
            var (value, slope) = road.Backward!.Affine_GPT(a);
            double floorValue = value + slope * step - road.Entry.LastValue;
            double last = value + slope * h -
                          road.Entry.LastValue - road.EntryRate * (h - step);
            if (!ConstantClipped_GPT(floorValue, last, road.Capacity * step,
                    n.FixedSupplyRate[i] * step))
                return false;
            if (floorValue > 0 != n.Open[i] || last > 0 != n.Open[i])
                return false;
        }
        // The origin row must send the same count at both ends of the span. That count is the
        // pending vehicles plus the generation over the span, minus admissions at the current rate
        // before its last step.
        double generatedRate = n.Demand[n.Bin] / (clock[n.Bin + 1] - clock[n.Bin]);
        double pending = n.Released - n.Admitted;
        double floorQueue = pending + generatedRate * step;
        double lastQueue = pending +
            generatedRate * h - n.AdmissionRate * (h - step);
        return Near_GPT(floorQueue, n.FixedSendingRate[^1] * step) &&
               Near_GPT(lastQueue, n.FixedSendingRate[^1] * step);
    }

    /// <summary>
    /// Closeness is relative at 1e-13 and becomes absolute for magnitudes below 1.
    /// </summary>
    private static bool Near_GPT(double a, double b)
        => Math.Abs(a - b) <= 1e-13 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
    /// <summary>
    /// Both predicted counts are clamped to the range an event allows, zero to capacity per step,
    /// before they are compared.
    /// </summary>
    private static bool ConstantClipped_GPT(double first, double last, double cap, double expected)
        => Near_GPT(Math.Clamp(first, 0, cap), expected) &&
           Near_GPT(Math.Clamp(last, 0, cap), expected);

    /// <summary>
    /// Holds one node's event state, flow buffers and tick grid. The share matrix is row-major,
    /// with one row per incoming road plus the origin row and one column per outgoing road plus the
    /// sink column. The row-start and column-start arrays index the positive shares by row and by
    /// column for sparse passes.
    /// </summary>
    private sealed class Node_GPT
    {
        private readonly double[] clock;
        public double Scheduled = double.PositiveInfinity;
        public readonly string Id;
        public readonly Road_GPT[] In, Out, Incident;
        public readonly double Step;
        public readonly double[] Demand, Shares, Sending, Ratio, Into;
        public readonly double[] FixedSendingRate, FixedSupplyRate, ReceivingCounts;
        public readonly double[] TickUnits;
        public readonly int[] TickPieces;
        public readonly int[] RowStart_GPT, ColumnStart_GPT, ActiveRows_GPT, ActiveColumns_GPT;
        public readonly bool HasSource_GPT;
        /// <summary>
        /// Earliest wake tick requested by a neighbour; infinity when there is none.
        /// </summary>
        public double PendingWake = double.PositiveInfinity;
        /// <summary>
        /// End of a certified batch. A batch is running only while this value exceeds Time.
        /// </summary>
        public double BatchUntil;
        public double AdmissionRate;
        public int SimplifiedIncidentCount_GPT;
        /// <summary>
        /// Fixed at construction: true when the node has at least one road and all its roads
        /// started simplified.
        /// </summary>
        public readonly bool DelayDriver_GPT;
        public readonly bool[] Open;
        public readonly Curve_GPT Queue, Departures, Admissions;
        public double Time, Released, Admitted;
        /// <summary>
        /// bound is the bin whose shares are loaded, -1 before the first bind; Version rises with
        /// every accepted Schedule call.
        /// </summary>
        public int Bin, bound = -1, Version;
        public Node_GPT(string id, Road_GPT[] incoming, Road_GPT[] outgoing,
            double maximum, IReadOnlyList<double> demand, double[] clock, double? fixedStep,
            NumericArena_GPT<double> arena, int[] hints, int hintIndex)
        {
            Queue = new(arena, hints, hintIndex);
            Departures = new(arena, hints, hintIndex + 1);
            Admissions = new(arena, hints, hintIndex + 2);
            this.clock = clock;
            Id = id; In = incoming; Out = outgoing; Incident = In.Concat(Out).ToArray();
            SimplifiedIncidentCount_GPT =
                Incident.Count(road => road.Simplified_GPT);
            DelayDriver_GPT = SimplifiedIncidentCount_GPT == Incident.Length &&
                              Incident.Length > 0;
            Demand = demand.ToArray();
            HasSource_GPT = Demand.Any(v => v != 0);
            // The step is the fixed step, or else the shortest minimum traversal time among
            // incident roads capped by the maximum. It is reduced by a relative 1e-12 so it stays
            // strictly below that bound.
            Step = fixedStep ?? In.Concat(Out).Select(a => a.MinimumTime)
                .Append(maximum).Min() * (1 - 1e-12);
            Sending = new double[In.Length + 1];
            Ratio = new double[Out.Length + 1];
            Into = new double[Out.Length + 1];
            FixedSendingRate = new double[In.Length + 1];
            FixedSupplyRate = new double[Out.Length];
            Shares = new double[Sending.Length * Ratio.Length];
            ReceivingCounts = new double[Out.Length];
            RowStart_GPT = new int[Sending.Length + 1];
            ColumnStart_GPT = new int[Ratio.Length + 1];
            ActiveRows_GPT = new int[Shares.Length];
            ActiveColumns_GPT = new int[Shares.Length];
            Open = new bool[Ratio.Length];
            TickPieces = new int[clock.Length - 1];
            TickUnits = new double[clock.Length - 1];
            // Each bin is cut into equal ticks no longer than the step: a 10-second bin with step
            // 3 gets ceil(10 / 3) = 4 ticks of 2.5 seconds.
            for (int i = 0; i < TickUnits.Length; i++)
            {
                double width = clock[i + 1] - clock[i];
                TickPieces[i] = (int)Math.Ceiling(width / Step);
                TickUnits[i] = width / TickPieces[i];
            }
        }
        /// <summary>
        /// Looks only at incoming roads in the last computed step; the origin row is not included.
        /// </summary>
        public bool HasIncomingSending_GPT()
        {
            for (int i = 0; i < In.Length; i++)
                if (Sending[i] > 1e-10) return true;
            return false;
        }
        /// <summary>
        /// Returns the first tick strictly after the given time, or the end of its bin; from within
        /// 1e-10 of the clock end it returns the clock end. With a bin [0, 10] of four 2.5-second
        /// ticks, 3 gives 5, 5 gives 7.5 (the 1e-9 term keeps an exact tick from returning itself),
        /// and 9 gives 10. The current bin is tried before a binary search.
        /// </summary>
        public double NextTick_GPT(double after)
        {
            if (after >= clock[^1] - 1e-10)
                return clock[^1];
            int interval = after >= clock[Bin] && after < clock[Bin + 1]
                ? Bin
                : Array.BinarySearch(clock, after);
            if (interval < 0)
                interval = ~interval - 1;
            interval = Math.Min(interval, clock.Length - 2);
            int pieces = TickPieces[interval]; double unit = TickUnits[interval];
            int index = (int)Math.Floor((after - clock[interval]) / unit + 1e-9) + 1;
            return index < pieces ? clock[interval] + index * unit : clock[interval + 1];
        }
        /// <summary>
        /// Returns one tick unit before the time, but not before the start of its bin. A clock
        /// point counts as the end of the bin before it, so with four 2.5-second ticks in [0, 10],
        /// 10 gives 7.5.
        /// </summary>
        public double PreviousTick_GPT(double time)
        {
            int interval = Array.BinarySearch(clock, time);
            if (interval >= 0)
                interval = Math.Max(0, interval - 1);
            else
                interval = ~interval - 1;
            double unit = TickUnits[interval];
            return Math.Max(clock[interval], time - unit);
        }
        /// <summary>
        /// Loads the share matrix once per bin. The empty string stands for the origin row and the
        /// sink column in GetShare. Every row, the origin row included, must sum to 1 within 1e-8.
        /// Column lists leave out the origin row when the node has no demand.
        /// </summary>
        public void Bind_GPT(AggregateDynamicRouting routing)
        {
            if (bound == Bin)
                return;
            bound = Bin;
            int active = 0;
            for (int i = 0; i < Sending.Length; i++)
            {
                RowStart_GPT[i] = active;
                double total = 0;
                for (int j = 0; j < Ratio.Length; j++)
                {
                    double share = routing.GetShare(Id, i == In.Length ? "" : In[i].Id,
                        j == Out.Length ? "" : Out[j].Id, Bin);
                    Shares[i * Ratio.Length + j] = share;
                    if (share > 0)
                        ActiveColumns_GPT[active++] = j;
                    total += share;
                }
                if (Math.Abs(total - 1) > 1e-8) throw new InvalidOperationException("Routing row is not normalized.");
            }
            RowStart_GPT[Sending.Length] = active;
            active = 0;
            for (int j = 0; j < Ratio.Length; j++)
            {
                ColumnStart_GPT[j] = active;
                for (int i = 0; i < Sending.Length; i++)
                    if ((i < In.Length || HasSource_GPT) && Shares[i * Ratio.Length + j] > 0)
                        ActiveRows_GPT[active++] = i;
            }
            ColumnStart_GPT[Ratio.Length] = active;
        }
        /// <summary>
        /// Holds every curve of the node flat up to the given time and moves the node's clock
        /// there, without computing flows.
        /// </summary>
        public void AdvanceIdle_GPT(double time)
        {
            foreach (var road in In)
                road.Exit.Add_GPT(time, road.Exit.LastValue);
            foreach (var road in Out)
                road.Entry.Add_GPT(time, road.Entry.LastValue);
            if (HasSource_GPT)
            {
                Queue.Add_GPT(time, Queue.LastValue);
                Departures.Add_GPT(time, Departures.LastValue);
                Admissions.Add_GPT(time, Admissions.LastValue);
            }
            Time = time;
        }
    }

    /// <summary>Physical state of one road: its cumulative entry and exit
    /// curves and, unless it is simplified, its wave envelopes.</summary>
    private sealed class Road_GPT
    {
        public readonly FixedSignalGate_GPT? Gate;
        public readonly string Id;
        public readonly int Tail, Head;
        /// <summary>
        /// Capacity is in vehicles per second. Storage is length in metres times kmax per kilometre
        /// over 1000. Free and MinimumTime are in seconds, and virtual roads have unlimited
        /// capacity and storage.
        /// </summary>
        public readonly double Capacity, Storage, Free, MinimumTime;
        private readonly AggregateGltmArc physical_GPT;
        private readonly NumericArena_GPT<(double, double, double)> waves_GPT;
        private readonly int[] waveHints_GPT;
        private readonly int arcIndex_GPT;
        public readonly Curve_GPT Entry, Exit;
        public Envelope_GPT? Forward, Backward;
        public readonly bool Virtual;
        public double EntryRate, ExitRate;
        public Node_GPT TailState = null!, HeadState = null!;
        public bool InitiallySimplified_GPT, Simplified_GPT;
        /// <summary>
        /// In vehicles per second; a simplified road carrying more than this is reactivated.
        /// </summary>
        public double Threshold_GPT;
        /// <summary>Vehicles eligible to leave the road at the current event.</summary>
        public double SendingEligible_GPT;
        public double PeakFlowVehiclesPerHour_GPT;
        public string? ReactivationReason_GPT;
        public double? ReactivationSeconds_GPT;
        public double BackwardFree_GPT;
        public double ReceivingFloor_GPT;
        /// <summary>
        /// Present only while the road is simplified; cleared on reactivation.
        /// </summary>
        public FixedDelayTransitBuffer_GPT? Delay_GPT;
        public int PeakDelayKnots_GPT;
        /// <summary>
        /// Run-length record of open-state changes, starting open at time 0.
        /// </summary>
        private readonly List<(double Time, bool Open)> openings = new() { (0, true) };
        /// <summary>
        /// While the tail batches, its entry knots lag, so the entry is extended at the current
        /// rate up to the batch end. A read at 12 while the tail batches from 10 to 15 at rate 0.5
        /// adds one vehicle to the last knot.
        /// </summary>
        public double KnownEntry_GPT(double time) =>
            Entry.LastValue + (TailState.BatchUntil >= time && time > TailState.Time ? EntryRate * (time - TailState.Time) : 0);
        /// <summary>
        /// The same extension on the exit side, driven by the head's batch.
        /// </summary>
        public double KnownExit_GPT(double time) =>
            Exit.LastValue + (HeadState.BatchUntil >= time && time > HeadState.Time ? ExitRate * (time - HeadState.Time) : 0);

        /// <summary>Entry extended at the current entry rate from the tail's
        /// last event.</summary>
        public double ContinuedEntry_GPT(double time)
            => Entry.LastValue + EntryRate * Math.Max(0, time - TailState.Time);
        /// <summary>Creates the forward and backward envelopes of a
        /// non-virtual road once.</summary>
        private void FullState_GPT()
        {
            if (Virtual || Forward is not null)
                return;
            var kernel = new FundamentalDiagramKernel_GPT(physical_GPT.Diagram);
            Forward = new Envelope_GPT(physical_GPT.LengthMetres, kernel, false,
                waves_GPT, waveHints_GPT, arcIndex_GPT * 2);
            Backward = new Envelope_GPT(physical_GPT.LengthMetres, kernel, true,
                waves_GPT, waveHints_GPT, arcIndex_GPT * 2 + 1);
        }
        /// <summary>
        /// Records the peak rate. For a simplified road, a queue above the tolerance or a rate
        /// above the threshold triggers reactivation, and the queue reason takes precedence.
        /// Returns true only at that switch. The switch builds envelopes, ends recording-only
        /// compression, replays both curves into the envelopes, keeps the delay buffer's peak knot
        /// count and drops the buffer.
        /// </summary>
        public bool Observe_GPT(double rate, double queued, double time)
        {
            PeakFlowVehiclesPerHour_GPT = Math.Max(PeakFlowVehiclesPerHour_GPT, rate * 3600);
            if (!Simplified_GPT)
                return false;
            string? reason = queued > RecordingToleranceVehicles_GPT ? "queue" :
                rate > Threshold_GPT + 1e-12 ? "capacity-threshold" : null;
            if (reason is null)
                return false;

            // Reactivate at this exact event and replay the recorded history
            // into the new envelopes.
            Simplified_GPT = false;
            ReactivationReason_GPT = reason;
            ReactivationSeconds_GPT = time;
            FullState_GPT();
            Entry.RecordingOnly_GPT = false;
            Exit.RecordingOnly_GPT = false;
            Entry.Replay_GPT(Forward!);
            Exit.Replay_GPT(Backward!);
            PeakDelayKnots_GPT = Delay_GPT!.PeakKnots_GPT;
            Delay_GPT = null;
            Entry.Delay_GPT = null;
            return true;
        }

        /// <summary>
        /// Next time sending can change: the next delay-buffer arrival for a simplified road, or
        /// the next forward front otherwise.
        /// </summary>
        public double NextSendingKnot_GPT(double time)
            => Simplified_GPT ? Delay_GPT!.NextArrival_GPT(time)
                : Forward!.NextKnot_GPT(time);

        /// <summary>
        /// A lightweight road gets a delay buffer of Free seconds up to the horizon and
        /// recording-only curves, and its entry curve feeds that buffer. Any other road builds
        /// envelopes at once.
        /// </summary>
        public Road_GPT(AggregateGltmArc p, int tail, int head, FixedSignalGate_GPT? gate,
            NumericArena_GPT<(double, double, double)> waveArena,
            NumericArena_GPT<double> curveArena, int[] waveHints, int[] curveHints,
            int arcIndex, bool lightweight, int horizon)
        {
            Gate = gate;
            Id = p.ArcId;
            Tail = tail;
            Head = head;
            var d = p.Diagram;
            Virtual = p.Performance == AggregateLinkPerformance.VirtualReservedCapacity_GPT;
            Capacity = Virtual ? double.PositiveInfinity : d.qmax / 3600;
            Storage = Virtual ? double.PositiveInfinity : p.LengthMetres * d.kmax / 1000;
            ReceivingFloor_GPT = Storage;
            // Free-flow traversal in seconds: a 500-metre road at vmax 50 takes 500 * 3.6 / 50 =
            // 36 seconds.
            Free = p.LengthMetres * 3.6 / d.vmax;
            BackwardFree_GPT = p.LengthMetres * 3.6 / d.jwav;
            // A non-virtual road uses the faster of its free speed and its wave speed.
            MinimumTime = Virtual ? Free : p.LengthMetres * 3.6 / Math.Max(d.vmax, d.jwav);
            physical_GPT = p; waves_GPT = waveArena; waveHints_GPT = waveHints;
            arcIndex_GPT = arcIndex;
            Delay_GPT = lightweight ? new(Free, horizon) : null;
            Entry = new(curveArena, curveHints, arcIndex * 2) { RecordingOnly_GPT = lightweight, Delay_GPT = Delay_GPT };
            Exit = new(curveArena, curveHints, arcIndex * 2 + 1) { RecordingOnly_GPT = lightweight };
            if (!lightweight)
                FullState_GPT();
        }
        /// <summary>
        /// Virtual roads send what entered Free seconds earlier. Roads with envelopes read the
        /// forward envelope, and simplified roads read the delay buffer.
        /// </summary>
        public double Sending_GPT(double time) => Virtual ? Entry.Value_GPT(Math.Max(0, time - Free)) :
            !Simplified_GPT ? Forward!.Value_GPT(time) : Delay_GPT!.EligibleOnUnitClock_GPT(time);
        /// <summary>
        /// A simplified road can take storage plus everything exited, which is full storage with no
        /// wave delay.
        /// </summary>
        public double Receiving_GPT(double time) => Virtual ? double.PositiveInfinity :
            !Simplified_GPT ? Backward!.Value_GPT(time) : Storage + Exit.LastValue;
        public void Opportunity_GPT(double time, bool open)
        {
            if (openings[^1].Open != open) openings.Add((time, open));
        }
        /// <summary>
        /// Returns the exit profile with one opening flag per interval between knots. Without any
        /// switch, every interval carries the initial state. Otherwise a first pass counts the
        /// distinct times among exit knots and switches, and a second fills them, interpolating the
        /// exit curve at switch times. Exit knots 0, 10 and 20 with switches (0, open) and (5,
        /// closed) become knots 0, 5, 10 and 20 with flags open, closed, closed.
        /// </summary>
        public (PiecewiseAffineProfile Profile, IReadOnlyList<bool> Opportunities) ExitWithOpportunities_GPT(double end)
        {
            var exit = Exit.Finish_GPT(end);
            if (openings.Count == 1)
            {
                var one = new bool[exit.Times.Count - 1];
                Array.Fill(one, openings[0].Open);
                return (exit, one);
            }
            // Merge the exit knots and the opening switches into one sorted
            // knot list.
            var exitTimes = exit.Times;
            var exitValues = exit.Values;
            int intervals = 0, i = 0, j = 0;
            while (i < exitTimes.Count || j < openings.Count)
            {
                double t = Math.Min(i < exitTimes.Count ? exitTimes[i] : double.PositiveInfinity,
                    j < openings.Count ? openings[j].Time : double.PositiveInfinity);
                while (i < exitTimes.Count && exitTimes[i] == t) i++;
                while (j < openings.Count && openings[j].Time == t) j++;
                intervals++;
            }
            var times = new double[intervals];
            var values = new double[intervals];
            var opportunities = new bool[intervals - 1];
            i = j = 0;
            int exitCursor = 0, openingCursor = 0;
            for (int k = 0; k < intervals; k++)
            {
                double t = Math.Min(i < exitTimes.Count ? exitTimes[i] : double.PositiveInfinity,
                    j < openings.Count ? openings[j].Time : double.PositiveInfinity);
                while (i < exitTimes.Count && exitTimes[i] == t) i++;
                while (j < openings.Count && openings[j].Time == t) j++;
                // Interpolate the exit curve from the last knot at or before t.
                while (exitCursor + 1 < exitTimes.Count && exitTimes[exitCursor + 1] <= t)
                    exitCursor++;
                times[k] = t;
                values[k] = exitTimes[exitCursor] == t
                    ? exitValues[exitCursor]
                    : exitValues[exitCursor] + (exitValues[exitCursor + 1] - exitValues[exitCursor]) *
                        ((t - exitTimes[exitCursor]) / (exitTimes[exitCursor + 1] - exitTimes[exitCursor]));
                while (openingCursor + 1 < openings.Count && openings[openingCursor + 1].Time <= t) openingCursor++;
                if (k < opportunities.Length) opportunities[k] = openings[openingCursor].Open;
            }
            return (new PiecewiseAffineProfile(times, values), opportunities);
        }
    }

    /// <summary>A cumulative curve that stores only its knots.</summary>
    private sealed class Curve_GPT
    {
        private readonly NumericBuffer_GPT<double> times, values;

        /// <summary>
        /// Every curve starts with a knot at (0, 0).
        /// </summary>
        public Curve_GPT(NumericArena_GPT<double> arena, int[] hints, int hintIndex)
        {
            times = new(arena, hints, hintIndex);
            values = new(arena, hints, hintIndex);
            times.Add_GPT(0);
            values.Add_GPT(0);
        }

        // A recording-only curve keeps its last endpoint pending while new
        // values stay on the anchored line; it is written out when needed.
        private double lastTime, penultimateTime, penultimateValue;
        /// <summary>
        /// Slope of the last stored segment; values on its line only move the pending endpoint.
        /// </summary>
        private double anchoredRecordingRate_GPT;

        public double LastValue { get; private set; }

        public double PreviousValue { get; private set; }

        /// <summary>
        /// When set, values on the line of the last stored segment only move a pending endpoint
        /// instead of adding knots.
        /// </summary>
        public bool RecordingOnly_GPT;
        private bool pendingNativeEndpoint_GPT;
        public FixedDelayTransitBuffer_GPT? Delay_GPT;

        /// <summary>
        /// Writes the pending endpoint over the last stored knot, which lies on the same line. Must
        /// run before the knot buffers are read.
        /// </summary>
        private void MaterializeEndpoint_GPT()
        {
            if (!pendingNativeEndpoint_GPT)
                return;
            times.ReplaceLast_GPT(lastTime);
            values.ReplaceLast_GPT(LastValue);
            pendingNativeEndpoint_GPT = false;
        }

        /// <summary>
        /// Rejects a time that does not increase. The exception is a repeat of the last time with a
        /// value within 1e-9, which is ignored. The delay buffer sees every accepted value.
        /// </summary>
        public void Add_GPT(double time, double value)
        {
            PreviousValue = LastValue;
            if (time <= lastTime)
            {
                if (time == lastTime && Math.Abs(value - LastValue) < 1e-9)
                    return;
                throw new InvalidOperationException("Curve time did not increase.");
            }
            Delay_GPT?.EnterOnUnitClock_GPT(time, value);
            // Knots (0, 0) and (1, 2) give a rate of 2, so adding (2, 4) only moves the endpoint.
            // Adding (3, 5), off the predicted 6, writes (2, 4) over (1, 2) and appends (3, 5)
            // with rate 1.
            if (RecordingOnly_GPT && times.Count > 1)
            {
                // A value on the anchored line only moves the pending endpoint.
                double predicted = penultimateValue + anchoredRecordingRate_GPT * (time - penultimateTime);
                if (Math.Abs(value - predicted) <= RecordingToleranceVehicles_GPT)
                {
                    lastTime = time;
                    LastValue = value;
                    pendingNativeEndpoint_GPT = true;
                    return;
                }
            }
            MaterializeEndpoint_GPT();
            // A full curve replaces its last knot when that knot lies within 1e-10 of the line
            // from the knot before it to the new value, so a constant-rate run keeps two knots.
            if (!RecordingOnly_GPT && times.Count > 1)
            {
                double predicted = penultimateValue + (value - penultimateValue) *
                    (lastTime - penultimateTime) / (time - penultimateTime);
                if (Math.Abs(predicted - LastValue) <= 1e-10)
                {
                    times.ReplaceLast_GPT(time);
                    values.ReplaceLast_GPT(value);
                    lastTime = time;
                    LastValue = value;
                    return;
                }
            }
            anchoredRecordingRate_GPT = (value - LastValue) / (time - lastTime);
            penultimateTime = lastTime;
            penultimateValue = LastValue;
            times.Add_GPT(time);
            values.Add_GPT(value);
            lastTime = time;
            LastValue = value;
        }
        /// <summary>
        /// At or after the last time it returns the last value; earlier times are interpolated
        /// between the knots found by binary search.
        /// </summary>
        public double Value_GPT(double time)
        {
            if (time >= lastTime)
                return LastValue;
            MaterializeEndpoint_GPT();
            int i = times.BinarySearch_GPT(time);
            if (i >= 0) return values[i];
            i = ~i - 1;
            return values[i] + (values[i + 1] - values[i]) * (time - times[i]) / (times[i + 1] - times[i]);
        }
        /// <summary>
        /// The cursor walks from its previous position, so ascending reads move only a few knots
        /// each.
        /// </summary>
        public double CachedValue_GPT(double time, ref int cursor)
        {
            if (time >= lastTime)
            {
                cursor = times.Count - 1;
                return LastValue;
            }
            MaterializeEndpoint_GPT();
            int i = Math.Min(cursor, times.Count - 1);
            while (i > 0 && times[i] > time) i--;
            while (i + 1 < times.Count && times[i + 1] <= time) i++;
            cursor = i;
            return times[i] == time ? values[i] :
                values[i] + (values[i + 1] - values[i]) * (time - times[i]) / (times[i + 1] - times[i]);
        }
        /// <summary>
        /// Returns the next knot strictly after the time: 0 for negative times and infinity past
        /// the last knot.
        /// </summary>
        public double NextTime_GPT(double time)
        {
            if (time < 0)
                return 0;
            MaterializeEndpoint_GPT();
            int i = times.BinarySearch_GPT(time);
            i = i >= 0 ? i + 1 : ~i;
            return i < times.Count ? times[i] : double.PositiveInfinity;
        }
        /// <summary>
        /// Feeds the envelope one second at a time from 0 to the last time, each piece at its
        /// average rate. A last time of 2.5 gives [0, 1], [1, 2] and [2, 2.5].
        /// </summary>
        public void Replay_GPT(Envelope_GPT envelope)
        {
            MaterializeEndpoint_GPT();
            int cursor = 0;
            for (double start = 0, end; start < lastTime; start = end)
            {
                end = Math.Min(lastTime, start + 1);
                double from = CachedValue_GPT(start, ref cursor);
                double to = CachedValue_GPT(end, ref cursor);
                envelope.Advance_GPT(start, end, (to - from) / (end - start), from);
            }
        }
        /// <summary>
        /// A curve that stopped early is held flat to the end before its knots are handed out.
        /// </summary>
        public PiecewiseAffineProfile Finish_GPT(double end)
        {
            if (lastTime < end)
                Add_GPT(end, LastValue);
            MaterializeEndpoint_GPT();
            return new PiecewiseAffineProfile(times.Segment_GPT(), values.Segment_GPT());
        }
    }

    /// <summary>Piecewise-affine sending or receiving envelope of one road,
    /// stored as fronts of start time, value and slope.</summary>
    private sealed class Envelope_GPT
    {
        /// <summary>
        /// The value at time t comes from the last front whose T is at or before t, as I + S * (t -
        /// T).
        /// </summary>
        private readonly NumericBuffer_GPT<(double T, double I, double S)> fronts;

        private int cursor;
        private readonly double length, storage;
        private readonly FundamentalDiagramKernel_GPT diagram;
        private readonly bool backward;
        private double rate;
        public Envelope_GPT(double length, FundamentalDiagramKernel_GPT diagram, bool backward,
            NumericArena_GPT<(double, double, double)> arena, int[] hints, int hintIndex)
        {
            this.length = length; this.diagram = diagram; this.backward = backward;
            // A backward envelope starts at length times JamDensity_GPT over 1000, so receiving
            // begins at full storage; a forward envelope starts at zero.
            storage = backward ? length * diagram.JamDensity_GPT / 1000 : 0;
            fronts = new(arena, hints, hintIndex);
            fronts.Add_GPT((0, storage, 0));
        }
        /// <summary>
        /// Returns the value at the time and the slope of the front in force there.
        /// </summary>
        public (double Intercept, double Slope) Affine_GPT(double time)
            => (Value_GPT(time), fronts[cursor].S);
        public double NextKnot_GPT(double time)
        {
            Value_GPT(time);
            return cursor + 1 < fronts.Count ? fronts[cursor + 1].T : double.PositiveInfinity;
        }
        public double Value_GPT(double time)
        {
            int cursor = Math.Min(this.cursor, fronts.Count - 1);
            while (cursor > 0 && fronts[cursor].T > time) cursor--;
            while (cursor + 1 < fronts.Count && fronts[cursor + 1].T <= time) cursor++;
            this.cursor = cursor;
            var f = fronts[cursor];
            return f.I + f.S * (time - f.T);
        }

        /// <summary>Applies a new inflow rate from the given start and returns
        /// the start time of the resulting front.</summary>
        public double Advance_GPT(double start, double end, double next, double inputAtStart)
        {
            // A rate within 1e-12 of the current one adds no front and returns infinity.
            if (Math.Abs(next - rate) <= 1e-12)
                return double.PositiveInfinity;
            rate = next;
            // The flow is clamped to [0, Capacity_GPT] in vehicles per hour. The travel time is
            // then length times FromFlowToDensIpo_GPT(flow), or JamDensity_GPT minus
            // FromFlowToDensIpe_GPT(flow), over the flow, times 3.6. At zero flow it is length *
            // 3.6 over the free or wave speed.
            double added = Math.Clamp(next * 3600, 0, diagram.Capacity_GPT);
            double wave = added > 1e-12
                ? backward
                    ? length * (diagram.JamDensity_GPT - diagram.FromFlowToDensIpe_GPT(added)) / added * 3.6
                    : length * diagram.FromFlowToDensIpo_GPT(added) / added * 3.6
                : length * 3.6 / (backward ? diagram.WaveSpeed_GPT : diagram.FreeSpeed_GPT);
            // The new line passes through (root, inputAtStart + storage) with the new slope, and
            // root is never before the step's end.
            double root = Math.Max(start + wave, end);
            while (true)
            {
                var front = fronts[^1];
                double slope = front.S - next;
                if (Math.Abs(slope) <= 1e-14)
                    return double.PositiveInfinity;
                // This is the offset from the last front's start at which the new line meets it. A
                // negative offset means the new line overtakes that whole front, so it is removed
                // and the search continues with the front before. The first front is never
                // removed, and parallel lines give infinity.
                double candidate = (inputAtStart + storage - front.I - next * (root - front.T)) / slope;
                if (candidate >= -1e-10 || fronts.Count == 1)
                {
                    candidate = Math.Max(0, candidate);
                    fronts.Add_GPT((front.T + candidate, front.I + front.S * candidate, next));
                    return front.T + candidate;
                }
                fronts.RemoveLast_GPT();
            }
        }
    }

    /// <summary>
    /// A bump allocator over slabs from the shared array pool. Segments are carved consecutively
    /// from the current slab, and a request that does not fit opens a new slab of at least 65536
    /// elements. Freed segments are reused only by requests of the same capacity. ReturnAll gives
    /// every slab back once, after which renting throws.
    /// </summary>
    private sealed class NumericArena_GPT<T> where T : struct
    {
        private const int SlabElements_GPT = 65536;
        private T[]? current;
        private int used;
        private bool returned;
        private readonly List<T[]> slabs = new();
        private readonly Dictionary<int, Stack<Segment_GPT>> free = new();
        public BufferStatistics_GPT Statistics_GPT { get; } = new();

        public NumericArena_GPT()
        {
            // Slabs go back to the pool without clearing, so element types that hold references
            // are refused.
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                throw new InvalidOperationException("Numeric arenas cannot contain references.");
        }

        /// <summary>Rents a segment, reusing a recycled one of the same
        /// capacity when available.</summary>
        public Segment_GPT Rent_GPT(int capacity)
        {
            if (returned)
                throw new ObjectDisposedException(nameof(NumericArena_GPT<T>));
            if (free.TryGetValue(capacity, out var available) && available.Count > 0)
                return available.Pop();
            // When a new slab is opened, the unused tail of the previous slab is left unused.
            if (current is null || current.Length - used < capacity)
            {
                var slab = ArrayPool<T>.Shared.Rent(
                    Math.Max(SlabElements_GPT, capacity));
                // If recording the slab fails, it is returned to the pool before the exception
                // propagates.
                try
                {
                    slabs.Add(slab);
                }
                catch
                {
                    ArrayPool<T>.Shared.Return(slab);
                    throw;
                }
                current = slab;
                used = 0;
                Statistics_GPT.SlabsRented_GPT++;
                Statistics_GPT.RentedElements_GPT += slab.Length;
            }
            var result = new Segment_GPT(current, used, capacity);
            used += capacity;
            return result;
        }
        /// <summary>
        /// Segments are stacked by capacity, and a rent of that exact capacity pops the most
        /// recently freed one.
        /// </summary>
        public void Recycle_GPT(Segment_GPT segment)
        {
            if (!free.TryGetValue(segment.Capacity, out var stack))
            {
                stack = new();
                free.Add(segment.Capacity, stack);
            }
            stack.Push(segment);
        }
        public void ReturnAll_GPT()
        {
            if (returned)
                return;
            returned = true;
            current = null;
            used = 0;
            free.Clear();
            foreach (var slab in slabs)
            {
                ArrayPool<T>.Shared.Return(slab, clearArray: false);
                Statistics_GPT.SlabsReturned_GPT++;
            }
            slabs.Clear();
        }

        internal readonly record struct Segment_GPT(T[] Data, int Offset, int Capacity);
    }

    /// <summary>A growable buffer whose storage is rented from an arena.</summary>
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
            // The initial capacity is the hint, but at least 4.
            storage = arena.Rent_GPT(Math.Max(4, hints[hintIndex]));
        }
        public T this[int index]
        {
            // The unsigned cast makes negative indexes fail the same bounds comparison.
            get => (uint)index < (uint)Count
                ? storage.Data[storage.Offset + index]
                : throw new ArgumentOutOfRangeException(nameof(index));
        }
        public void Add_GPT(T value)
        {
            // A full buffer doubles with overflow checking, copies its elements, hands the old
            // segment to the arena for reuse and raises its hint.
            if (Count == storage.Capacity)
            {
                int capacity = checked(storage.Capacity * 2);
                var larger = arena.Rent_GPT(capacity);
                Array.Copy(storage.Data, storage.Offset, larger.Data, larger.Offset, Count);
                arena.Statistics_GPT.GrowthCopies_GPT += Count;
                arena.Statistics_GPT.GrowthOperations_GPT++;
                arena.Recycle_GPT(storage);
                storage = larger;
                hints[hintIndex] = Math.Max(hints[hintIndex], capacity);
            }
            storage.Data[storage.Offset + Count] = value;
            Count++;
        }
        public void ReplaceLast_GPT(T value)
        {
            if (Count == 0)
                throw new InvalidOperationException("Empty numeric buffer.");
            storage.Data[storage.Offset + Count - 1] = value;
        }
        public void RemoveLast_GPT()
        {
            if (Count == 0)
                throw new InvalidOperationException("Empty numeric buffer.");
            Count--;
        }

        /// <summary>
        /// The search runs over the slab range and converts the result back to buffer positions.
        /// With offset 100, an insertion point at slab index 103 becomes ~3. Knots must be
        /// ascending.
        /// </summary>
        public int BinarySearch_GPT(T value)
        {
            int result = Array.BinarySearch(storage.Data, storage.Offset, Count, value);
            return result < 0 ? ~(~result - storage.Offset) : result - storage.Offset;
        }
        public ArraySegment<T> Segment_GPT()
            => new(storage.Data, storage.Offset, Count);
    }
}

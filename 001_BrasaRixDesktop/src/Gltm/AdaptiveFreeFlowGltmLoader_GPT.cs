/*
 * Propagates time-dependent origin demand through a road network and returns cumulative entry and
 * exit curves for each road, plus queue, departure and admission curves for each origin node. The
 * constructors validate the clock, the gates and the per-road parameters; Load_GPT then builds
 * per-road and per-node state and marks low-flow roads as simplified. A priority queue then drives
 * node-local events: each event computes sending and receiving counts, splits them by routing
 * shares, appends the moved volumes to the curves and envelopes, and wakes the neighbouring nodes.
 * When no gates exist and all steps are one second, constant-rate stretches are proven with
 * CertifyConstantFlow_GPT and executed as single batches. All numeric storage is rented from two
 * arenas, which are returned when the load ends, and the loop throws if road storage or vehicle
 * mass stops balancing.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using DynamicAssignment;
using DynamicAssignment.FunctionalTime;
using DynamicAssignment.MultiRate_GPT;
using TransportData;

namespace BrasaRix.Desktop.Gltm;

/// <summary>
/// Integrated nonmonotone-fundamental-diagram GLTM with proven free-flow simplification.
/// Upstream introduction and downstream backward wave fronts are maintained as envelopes;
/// roads whose peak proposed inflow and peak upstream demand stay within the free branch use
/// d/dt W=vmax W. The first queue, entry or exit upcrossing reactivates full fronts exactly.
/// </summary>
public sealed class AdaptiveFreeFlowGltmLoader_GPT
{
    /// <summary>
    /// Fraction of a road's capacity under which the road may start simplified. Load_GPT rejects
    /// values outside [0, 1], and zero disables simplification. Example: qmax 1800 veh/h and 0.10
    /// give a threshold of 0.05 veh/s, so the road qualifies only if its reference peak is at most
    /// 180 veh/h.
    /// </summary>
    public double FreeFlowCapacityFraction_GPT { get; set; } = 0.10;
    /// <summary>
    /// Reference peak flows in vehicles per hour, keyed by road id. A road without an entry here is
    /// never simplified, and negative or non-finite values make Load_GPT throw.
    /// </summary>
    public IReadOnlyDictionary<string, double> ReferenceMaximumFlowsVehiclesPerHour_GPT { get; set; }
        = new Dictionary<string, double>();
    /// <summary>
    /// Reset to empty at the start of each load and filled, one record per road, only after a load
    /// completes.
    /// </summary>
    public IReadOnlyList<RoadApproximation_GPT> RoadApproximations_GPT { get; private set; }
        = Array.Empty<RoadApproximation_GPT>();
    public int InitialSimplifiedRoadCount_GPT { get; private set; }
    public int FinalSimplifiedRoadCount_GPT { get; private set; }
    public int ReactivatedRoadCount_GPT { get; private set; }
    /// <summary>
    /// Each load swaps in its own arenas' statistics objects, so after a load these counters
    /// describe that load alone.
    /// </summary>
    public BufferStatistics_GPT WaveBufferStatistics_GPT { get; private set; } = new();
    public BufferStatistics_GPT CurveBufferStatistics_GPT { get; private set; } = new();
    /// <summary>
    /// Has effect only when directBatching also holds for the load: no gates, unit node steps and
    /// whole-second clock boundaries.
    /// </summary>
    public bool EnableConstantFlowSkipping_GPT { get; set; } = true;
    public double InitializationSeconds_GPT { get; private set; }
    public double EventLoopSeconds_GPT { get; private set; }
    public double FinalizationSeconds_GPT { get; private set; }
    /// <summary>
    /// Counts executed events only. Stale heap entries and zero-length events are skipped before
    /// this counter is reached.
    /// </summary>
    public long EventCount_GPT { get; private set; }
    public long SkippedClockUpdates_GPT { get; private set; }
    public long ConstantFlowBatches_GPT { get; private set; }
    public long StoredKnots_GPT { get; private set; }
    /// <summary>
    /// Stays at positive infinity if a load executes no event of positive duration.
    /// </summary>
    public double MinimumExecutedStepSeconds_GPT { get; private set; }
    public double MaximumExecutedStepSeconds_GPT { get; private set; }
    /// <summary>
    /// Invoked every 1,000,000 events with the event count and the event's time.
    /// </summary>
    public Action<long, double> Progress_GPT { get; set; }
    /// <summary>
    /// Polled once at the start of Load_GPT and then every 4096 events.
    /// </summary>
    public CancellationToken Cancellation_GPT { get; set; }

    private readonly DynamicAssignmentNetwork network;
    /// <summary>
    /// A private copy of the routing interval boundaries. It must start at 0, be finite and
    /// strictly increasing, and have at least two entries.
    /// </summary>
    private readonly double[] clock;
    private readonly AggregateGltmArc[] parameters;
    private readonly double maximumStep;
    private readonly IReadOnlyDictionary<string, FixedSignalGate_GPT> gates;
    /// <summary>
    /// Set only by the policy constructor. It stays null otherwise, which keeps the load's freeFlow
    /// flag false and so disables initial simplification.
    /// </summary>
    private readonly IReadOnlyDictionary<string, double> fixedNodeSteps;
    /// <summary>
    /// Capacity hints kept across loads: buffers record their grown sizes here, so later loads rent
    /// larger initial segments. Wave hints hold two slots per road (Forward, Backward). Curve hints
    /// hold two slots per road (Entry, Exit) followed by three slots per node (Queue, Departures,
    /// Admissions).
    /// </summary>
    private readonly int[] waveCapacityHints_GPT, curveCapacityHints_GPT;

    /// <summary>
    /// Builds the loader from a fixed-clock policy's arcs and extra-urban step, then requires the
    /// policy's node steps to cover exactly the network's node count and names.
    /// </summary>
    public AdaptiveFreeFlowGltmLoader_GPT(
        DynamicAssignmentNetwork network,
        double[] clock,
        FixedGltmClockPolicy_GPT policy,
        IReadOnlyDictionary<string, FixedSignalGate_GPT> gates)
        : this(network, clock, policy.NumericalArcs_GPT, gates, policy.ExtraUrbanStepSeconds_GPT)
    {
        if (network.Nodes.Count != policy.NodeSteps_GPT.Count || network.Nodes.Any(n => !policy.NodeSteps_GPT.ContainsKey(n)))
            throw new ArgumentException("Fixed-clock policy belongs to another network.");
        fixedNodeSteps = policy.NodeSteps_GPT;
    }

    /// <summary>
    /// Copies the gate map into a private read-only dictionary, so later caller edits cannot change
    /// which roads are gated. It then validates the clock, the step size and every road's
    /// parameters.
    /// </summary>
    public AdaptiveFreeFlowGltmLoader_GPT(
        DynamicAssignmentNetwork network,
        double[] clock,
        IEnumerable<AggregateGltmArc> arcs,
        IReadOnlyDictionary<string, FixedSignalGate_GPT> gates,
        double maximumStep = 1)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(arcs);
        ArgumentNullException.ThrowIfNull(gates);
        this.gates = new System.Collections.ObjectModel.ReadOnlyDictionary<string, FixedSignalGate_GPT>(
            gates.ToDictionary(p => p.Key, p => p.Value));
        foreach (var gate in this.gates)
        {
            // Looks up each gated arc in the network before accepting its gate.
            network.GetArc(gate.Key);
            ArgumentNullException.ThrowIfNull(gate.Value);
        }
        this.network = network;
        this.clock = (double[])clock.Clone();
        parameters = arcs.ToArray();
        this.maximumStep = maximumStep;
        // Sized before the clock checks below, so these arrays exist even when construction then
        // throws.
        waveCapacityHints_GPT = new int[parameters.Length * 2];
        curveCapacityHints_GPT = new int[parameters.Length * 2 + network.Nodes.Count * 3];
        // Clock rule: at least two boundaries, a first boundary of exactly 0, finite values,
        // strictly increasing; the maximum step must be finite and positive.
        if (clock.Length < 2 || clock[0] != 0 || clock.Where((t, k) =>
                !double.IsFinite(t) || (k > 0 && t <= clock[k - 1])).Any() || !double.IsFinite(maximumStep) || maximumStep <= 0)
            throw new ArgumentException("Invalid local GLTM clock.");
        // One parameter entry per network arc, with no id repeated.
        if (parameters.Length != network.Arcs.Count || parameters.Select(p => p.ArcId).Distinct().Count() != parameters.Length)
            throw new ArgumentException("Every road requires unique physical parameters.");
        foreach (var p in parameters)
        {
            var d = p.Diagram;
            var road = network.GetArc(p.ArcId);
            // A virtual connector is only a delay of length over vmax, so only those two values
            // are checked before skipping the diagram checks.
            if (p.Performance == AggregateLinkPerformance.VirtualConnector)
            {
                if (!double.IsFinite(p.LengthMetres) || !double.IsFinite(d.vmax) ||
                    p.LengthMetres <= 0 || d.vmax <= 0)
                    throw new ArgumentException("Invalid virtual connector delay.");
                continue;
            }
            // Physical roads need positive finite values, gipo and gipe of at least 1, drop of 0,
            // and kmax at least gipo·qmax/vmax + gipe·qmax/jwav. Example: qmax 1800, vmax 50, jwav
            // 20 and gipo = gipe = 1 need kmax ≥ 36 + 90 = 126.
            if (new[] { p.LengthMetres, d.vmax, d.qmax, d.jwav, d.kmax, d.gipo, d.gipe }.Any(x => !double.IsFinite(x) || x <= 0) ||
                d.gipo < 1 || d.gipe < 1 || d.drop != 0 || d.kmax < d.gipo * d.qmax / d.vmax + d.gipe * d.qmax / d.jwav)
                throw new ArgumentException($"Invalid nonlinear GLTM parameters on {p.ArcId}: length={p.LengthMetres:R}, v={d.vmax:R}, q={d.qmax:R}, wave={d.jwav:R}, jam={d.kmax:R}.");
        }
    }

    /// <summary>
    /// Runs one complete load against the routing. It validates the settings, builds state, runs
    /// the event loop, checks that all scheduled demand was released, and assembles the result. The
    /// arenas are returned whether it succeeds or throws.
    /// </summary>
    public AggregateGltmResult Load_GPT(AggregateDynamicRouting routing)
    {
        var stopWatch = System.Diagnostics.Stopwatch.StartNew();
        ArgumentNullException.ThrowIfNull(routing);
        Cancellation_GPT.ThrowIfCancellationRequested();
        if (!double.IsFinite(FreeFlowCapacityFraction_GPT) ||
            FreeFlowCapacityFraction_GPT < 0 || FreeFlowCapacityFraction_GPT > 1)
            throw new ArgumentOutOfRangeException(nameof(FreeFlowCapacityFraction_GPT));
        ArgumentNullException.ThrowIfNull(ReferenceMaximumFlowsVehiclesPerHour_GPT);
        if (ReferenceMaximumFlowsVehiclesPerHour_GPT.Values
            .Any(q => !double.IsFinite(q) || q < 0))
            throw new ArgumentException("Invalid reference flow peak.");
        // Outputs from an earlier load are cleared before any check can throw, so a failed load
        // never leaves stale approximations or counts behind.
        RoadApproximations_GPT = Array.Empty<RoadApproximation_GPT>();
        FinalSimplifiedRoadCount_GPT = ReactivatedRoadCount_GPT = 0;
        InitialSimplifiedRoadCount_GPT = 0;
        // Routing must have exactly one interval per pair of adjacent clock boundaries.
        if (routing.IntervalCount != clock.Length - 1)
            throw new ArgumentException("Routing clock mismatch.");
        // These arenas own every buffer for this completed load. They are returned in the finally
        // block, so no slab can outlive the command and recurrent commands cannot reuse stale curves.
        var waveArena = new NumericArena_GPT<(double Time, double Point, double Rate)>();
        var curveArena = new NumericArena_GPT<double>();
        WaveBufferStatistics_GPT = waveArena.Statistics_GPT;
        CurveBufferStatistics_GPT = curveArena.Statistics_GPT;
        try
        {
        var nodeNames = network.Nodes.ToArray();
        var nodeIndex = nodeNames.Select((id, i) => (id, i)).ToDictionary(p => p.id, p => p.i);
        // The position i of each parameter fixes that road's hint slots and arena segments.
        var roads = parameters.Select((p, i) =>
        new Road_GPT(p, nodeIndex[network.GetArc(p.ArcId).TailNodeId],
            nodeIndex[network.GetArc(p.ArcId).HeadNodeId],
            gates.GetValueOrDefault(p.ArcId), waveArena, curveArena,
            waveCapacityHints_GPT, curveCapacityHints_GPT, i))
            .ToDictionary(r => r.Id);
        // Initial simplification needs a fixed-clock policy whose node steps are all 1 second,
        // within 1e-12.
        bool freeFlow = fixedNodeSteps is not null &&
            fixedNodeSteps.Values.All(step => Math.Abs(step - 1) < 1e-12);
        foreach (var road in roads.Values)
        {
            bool hasCapacity = ReferenceMaximumFlowsVehiclesPerHour_GPT.TryGetValue(
                road.Id, out var peakFlowPerHour);
            // Capacity is in vehicles per second, so the threshold is too. The per-hour reference
            // peak is therefore compared with Threshold_GPT × 3600.
            road.Threshold_GPT = road.Capacity * FreeFlowCapacityFraction_GPT;
            // A road starts simplified only if every condition holds: free-flow clock, positive
            // fraction, not virtual, no gate, a reference peak present, and that peak within the
            // threshold.
            road.InitiallySimplified_GPT = road.Simplified_GPT =
                freeFlow && FreeFlowCapacityFraction_GPT > 0 &&
                !road.Virtual && road.Gate is null && hasCapacity &&
                peakFlowPerHour <= road.Threshold_GPT * 3600;
        }
        InitialSimplifiedRoadCount_GPT = roads.Values.Count(road =>
            road.InitiallySimplified_GPT);
        var incoming = new List<Road_GPT>[nodeNames.Length];
        var outgoing = new List<Road_GPT>[nodeNames.Length];
        for (int i = 0; i < nodeNames.Length; i++)
        {
            incoming[i] = new(); outgoing[i] = new();
        }
        foreach (var road in roads.Values)
        {
            incoming[road.Head].Add(road);
            outgoing[road.Tail].Add(road);
        }
        // Each node takes its origin demand from routing, its fixed step if a policy exists, and
        // three curve hint slots after the 2 × road-count road slots.
        var nodes = nodeNames.Select((id, i) =>
        new Node_GPT(id, incoming[i].ToArray(), outgoing[i].ToArray(), maximumStep,
            routing.OriginVolumes[id], clock, fixedNodeSteps?.GetValueOrDefault(id),
            curveArena, curveCapacityHints_GPT,
            parameters.Length * 2 + i * 3)).ToArray();
        // These back links let a road read its end nodes' batch state when KnownEntry_GPT and
        // KnownExit_GPT extrapolate.
        foreach (var road in roads.Values)
        {
            road.TailState = nodes[road.Tail];
            road.HeadState = nodes[road.Head];
        }
        // A node with any gated incoming road keeps rescheduling itself, because gate service can
        // change without any upstream event.
        var hasGate = nodes.Select(n => n.In.Any(a => a.Gate is not null)).ToArray();
        // Direct batching needs no gates, a 1-second step at every node, and clock boundaries
        // within 1e-10 of whole seconds. Batches are then whole multiples of the step from each
        // interval start.
        bool directBatching = gates.Count == 0 &&
            nodes.All(n => Math.Abs(n.Step - 1) < 1e-12) &&
            clock.All(t => Math.Abs(t - Math.Round(t)) < 1e-10);
        // Entries carry the node's version at enqueue time. Schedule bumps the version, so only
        // the latest entry per node is live and older ones are discarded on dequeue.
        var heap = new PriorityQueue<(int Node, int Version), double>();
        foreach (var (n, k) in nodes.Select((n, i) => (n, i))) Schedule(k, n.NextTick_GPT(0));
        // Mass accounts: total holds completed volume (the routing's prior completed volume plus
        // sink arrivals), released is demand let out at origins, onRoads is volume inside roads,
        // and waiting is released but not yet admitted.
        double total = routing.LocalCompletedVolume, released = 0, onRoads = 0;
        double waiting = 0, invariant = 0;
        EventCount_GPT = 0;
        SkippedClockUpdates_GPT = ConstantFlowBatches_GPT = 0;
        MinimumExecutedStepSeconds_GPT = double.PositiveInfinity;
        MaximumExecutedStepSeconds_GPT = 0;
        InitializationSeconds_GPT = stopWatch.Elapsed.TotalSeconds;
        stopWatch.Restart();
        while (heap.TryDequeue(out var item, out var when))
        {
            var n = nodes[item.Node];
            // A superseded heap entry; the node has a newer schedule.
            if (item.Version != n.Version) continue;
            n.Scheduled = double.PositiveInfinity;
            // The pending wake is cleared once an event reaches it, so later wakes can set a new
            // minimum.
            if (when >= n.PendingWake - 1e-10) n.PendingWake = double.PositiveInfinity;
            // True when this event closes a certified constant-rate batch that began at n.Time.
            bool batchTick = n.BatchUntil >= when - 1e-10 && n.BatchUntil > n.Time;
            // Outside a batch, a gap longer than one step means the node was idle. Flat knots are
            // written up to one tick before this event, so only the last tick is evaluated.
            // Example: Time 10, step 1, event at 15 gives AdvanceIdle_GPT(14) and a 1-second
            // duration.
            if (!batchTick && when - n.Time > n.Step * (1 + 1e-9)) n.AdvanceIdle_GPT(Math.Max(n.Time, n.PreviousTick_GPT(when)));
            // Statistics only. Example: a batch from 10 to 20 with a 1-second step counts one
            // batch and 9 skipped clock updates.
            if (batchTick && when - n.Time > n.Step * 1.5)
            {
                ConstantFlowBatches_GPT++;
                SkippedClockUpdates_GPT += (long)Math.Round((when - n.Time) / n.Step) - 1;
            }
            n.BatchUntil = default;
            while (n.Bin < clock.Length - 2 && n.Time >= clock[n.Bin + 1] - 1e-10) n.Bin++;
            var duration = when - n.Time;
            // Zero when idle advancement or an earlier event already reached this time; nothing
            // moves.
            if (duration <= 0) continue;
            MinimumExecutedStepSeconds_GPT = Math.Min(MinimumExecutedStepSeconds_GPT, duration);
            MaximumExecutedStepSeconds_GPT = Math.Max(MaximumExecutedStepSeconds_GPT, duration);
            // Schedule caps every time at the current interval's end, so an event past it means
            // the interval bookkeeping is inconsistent.
            if (when > clock[n.Bin + 1] + 1e-9)
                throw new InvalidOperationException("Local event crossed a routing boundary.");
            // Shares are reloaded only when the node enters a new routing interval.
            n.Bind_GPT(routing);
            // Interval demand is released uniformly. Example: 60 vehicles over a 300-second
            // interval release 0.2 per 1-second event.
            double inflow = n.Demand[n.Bin] * duration / (clock[n.Bin + 1] - clock[n.Bin]);
            released += inflow; n.Released += inflow; waiting += inflow;
            // A batch replays the per-second rates fixed by the event that started it, scaled to
            // the whole batch duration. Into is zeroed because the distribution loop accumulates
            // into it.
            if (batchTick)
            {
                for (int k = 0; k < n.Sending.Length; k++) n.Sending[k] = n.FixedSendingRate[k] * duration;
                Array.Clear(n.Into);
            }
            else
            {
                // Sending for each incoming road is its sending curve, limited to what has
                // actually entered and snapped to entry within a tiny relative tolerance. It is
                // then cut to the gate service or capacity and reduced by what has already exited.
                for (int k = 0; k < n.In.Length; k++)
                {
                    var road = n.In[k];
                    var entry = road.KnownEntry_GPT(when);
                    var volume = Math.Min(road.Sending_GPT(when), entry);
                    if (entry - volume < 1.4210854715202004e-14 * Math.Max(1, entry)) volume = entry;
                    road.SendingEligible_GPT = volume;
                    var gateService = road.Gate?.ServiceVehicles_GPT(n.Time, when,
                        road.Capacity * 3600) ?? road.Capacity * duration;
                    n.Sending[k] = Math.Min(gateService,
                        Math.Max(0, volume - road.Exit.LastValue));
                }
                // The extra last sending slot is the origin queue: released vehicles not yet
                // admitted.
                n.Sending[^1] = Math.Max(0, n.Released - n.Admitted);
                // For each outgoing road, plus the sink slot with unlimited receiving, the ratio
                // is supply over offered volume, capped at 1. Example: supply 2 against an offered
                // 4 gives 0.5; nothing offered gives 1.
                for (int k = 0; k < n.Out.Length + 1; k++)
                {
                    double count = double.PositiveInfinity;
                    if (k < n.Out.Length)
                    {
                        var receiving = n.Out[k].Receiving_GPT(when);
                        n.ReceivingCounts[k] = receiving;
                        count = Math.Min(n.Out[k].Capacity * duration,
                            Math.Max(0, receiving - n.Out[k].Entry.LastValue));
                    }
                    // Records whether the outgoing road had any room; a certified batch later
                    // requires this to stay the same.
                    n.Open[k] = count > 0;
                    double offered = 0;
                    for (int q = 0; q < n.Sending.Length; q++) offered += n.Sending[q] * n.Shares[q * n.Ratio.Length + k];
                    n.Ratio[k] = offered > 0 ? Math.Min(1, count / offered) : 1;
                    n.Into[k] = 0;
                }
                // Rates saved for batch replay and for the ConstantSpan_GPT checks.
                for (int q = 0; q < n.FixedSendingRate.Length; q++)
                    n.FixedSendingRate[q] = n.Sending[q] / duration;
                for (int k = 0; k < n.FixedSupplyRate.Length; k++)
                    n.FixedSupplyRate[k] = Math.Min(n.Out[k].Capacity,
                        Math.Max(0, n.ReceivingCounts[k] - n.Out[k].Entry.LastValue) / duration);
            }
            // Each sending slot moves at the smallest ratio over all destinations it has a
            // positive share to, so the most constrained destination holds back the whole
            // movement. Example: shares 0.5/0.5 with ratios 1 and 0.4 move 0.4 of the sending
            // volume.
            bool activity = false;
            for (int k = 0; k < n.Sending.Length; k++)
            {
                double ratio = 1; bool open = true;
                for (int q = 0; q < n.Ratio.Length; q++)
                    if (n.Shares[k * n.Ratio.Length + q] > 0) { ratio = Math.Min(ratio, n.Ratio[q]); open &= n.Open[q]; }
                var volume = n.Sending[k] * ratio;
                activity |= volume > 1e-12;
                for (int q = 0; q < n.Ratio.Length; q++) n.Into[q] += volume * n.Shares[k * n.Ratio.Length + q];
                // The origin slot only updates admissions and the waiting account; no road exit is
                // involved.
                if (k == n.In.Length)
                {
                    n.Admitted += volume; waiting -= volume; n.AdmissionRate = volume / duration; continue;
                }
                var road = n.In[k];
                var gate = road.Gate;
                // A gated road counts as open only if its gate serves vehicles in this interval.
                if (gate is not null)
                    open &= gate.ServiceVehicles_GPT(n.Time, when,
                        road.Capacity * 3600) > 0;
                // Only changes of the open flag are stored, starting from open at time 0.
                road.Opportunity_GPT(n.Time, open);
                road.Exit.Add_GPT(when, road.Exit.LastValue + volume);
                road.ExitRate = volume / duration;
                // The queued argument is eligible sending minus cumulative exit; a positive value
                // above 1e-7 ends simplification.
                bool becameComplex = road.Observe_GPT(volume / duration,
                    road.SendingEligible_GPT - road.Exit.LastValue, when);
                // The time this exit change reaches the tail. Simplified roads use the backward
                // free travel time, and full roads take the Backward envelope's change time, which
                // is infinite when the rate is unchanged. A newly complex road reports infinity
                // because both of its ends are woken immediately.
                var ready = becameComplex ? double.PositiveInfinity :
                    road.Simplified_GPT ? n.Time + road.BackwardFree_GPT :
                    (road.Backward?.Advance_GPT(n.Time, when, volume / duration,
                        road.Exit.PreviousValue) ?? double.PositiveInfinity);
                if (becameComplex)
                {
                    // Both ends must re-evaluate with the replayed full fronts at once; the node
                    // running this event is excluded.
                    if (road.Tail != item.Node) WakeTail(road.Tail, when, when);
                    if (road.Head != item.Node) WakeTail(road.Head, when, when);
                }
                // A tail node inside a batch must have its batch truncated before the new backward
                // front arrives.
                if (EnableConstantFlowSkipping_GPT && directBatching &&
                    nodes[road.Tail].BatchUntil > nodes[road.Tail].Time &&
                    double.IsFinite(ready))
                    WakeTail(road.Tail, when, ready);
                // Vehicles leaving the road leave the on-road mass account.
                onRoads -= volume;
            }
            for (int k = 0; k < n.Out.Length; k++)
            {
                var road = n.Out[k]; var volume = n.Into[k];
                var previousEntry = road.Entry.LastValue;
                road.Entry.Add_GPT(when, previousEntry + volume);
                road.EntryRate = volume / duration;
                bool becameComplex = road.Observe_GPT(volume / duration, 0, when);
                // Mirrors the exit side: the Forward envelope gives the change time of the new
                // entry rate at the head, and a simplified road uses the free travel time.
                var ready = becameComplex ? double.PositiveInfinity :
                    road.Simplified_GPT ? n.Time + road.Free :
                    (road.Forward?.Advance_GPT(n.Time, when, volume / duration,
                        previousEntry) ?? n.Time + road.Free);
                onRoads += volume;
                if (becameComplex)
                {
                    if (road.Tail != item.Node) WakeTail(road.Tail, when, when);
                    if (road.Head != item.Node) WakeTail(road.Head, when, when);
                }
                // Zero inflow needs no downstream wake unless the head node is batching, where any
                // front may need truncation.
                if (volume <= 1e-12 &&
                    !(EnableConstantFlowSkipping_GPT && directBatching &&
                      nodes[road.Head].BatchUntil > nodes[road.Head].Time))
                    continue;
                if (double.IsFinite(ready))
                {
                    var downstream = nodes[road.Head];
                    // The downstream node is woken at its first tick at or after the front's
                    // arrival.
                    var tick = downstream.NextTick_GPT(Math.Max(when, ready));
                    if (EnableConstantFlowSkipping_GPT && directBatching)
                        // Simplification and frozen supply make the next event exact;
                        // the generic K=0 wake cap would otherwise flatten a free ramp.
                        WakeTail(road.Head, when, ready);
                    else
                    {
                        downstream.PendingWake = Math.Min(downstream.PendingWake, tick);
                        Schedule(road.Head, downstream.PendingWake);
                    }
                }
            }
            // The last Into slot is the sink; that volume is completed.
            total += n.Into[^1];
            // Only nodes with non-zero demand keep origin curves.
            if (n.HasSource_GPT)
            {
                n.Queue.Add_GPT(when, Math.Max(0, n.Released - n.Admitted));
                n.Departures.Add_GPT(when, n.Released);
                n.Admissions.Add_GPT(when, n.Admitted);
            }
            n.Time = when;
            // Each incident road's occupancy must stay within 0 and Storage, with a 1e-7
            // tolerance, at this time.
            foreach (var road in n.Incident)
            {
                double roadOccupancy = road.KnownEntry_GPT(when) - road.KnownExit_GPT(when);
                if (!double.IsFinite(roadOccupancy) ||
                    roadOccupancy < -1e-7 || roadOccupancy > road.Storage + 1e-7)
                    throw new InvalidOperationException(
                        $"Local GLTM storage violation on {road.Id}: " +
                        $"{roadOccupancy:R}/{road.Storage:R} at {when:R}.");
            }
            // Mass identity: prior completed plus released must equal total plus on-road plus
            // waiting, within 1e-7 relative to released.
            double identity = Math.Abs(routing.LocalCompletedVolume + released
                - total - onRoads - waiting);
            invariant = Math.Max(invariant, identity);
            if (identity > 1e-7 * Math.Max(1, released))
                throw new InvalidOperationException("Local GLTM lost mass.");
            EventCount_GPT++;
            // A bitmask test, true every 4096 events.
            if ((EventCount_GPT & 4095) == 0) Cancellation_GPT.ThrowIfCancellationRequested();
            if (EventCount_GPT % 1000000 == 0) Progress_GPT?.Invoke(EventCount_GPT, when);
            // The horizon is reached; this node needs no further event.
            if (when >= clock[^1]) continue;
            // Routing is constant inside every clock interval, so the same state persists only
            // while the local decision state is unchanged. Larger admissible steps reduce CPU
            // re-evaluation and heap traffic, not the fitted GLTM/CTM transition equation.
            while (n.Bin < clock.Length - 2 && when >= clock[n.Bin + 1] - 1e-10) n.Bin++;
            // The node stays active while it has a gate, current demand, any movement, waiting
            // vehicles, or incoming sending; otherwise it sleeps until something arrives.
            if (hasGate[item.Node] || n.Demand[n.Bin] > 0 || activity ||
                n.Released - n.Admitted > 1e-10 || n.HasIncomingSending_GPT())
            {
                // With direct batching, the certified constant span is used only when it reaches
                // more than 1.5 steps ahead; otherwise the next tick is taken.
                double complete = EnableConstantFlowSkipping_GPT && directBatching
                    ? CertifyConstantFlow_GPT(n, clock) : when;
                if (complete > when + n.Step * 1.5)
                {
                    n.BatchUntil = complete;
                    Schedule(item.Node, complete);
                }
                else
                    Schedule(item.Node, n.NextTick_GPT(when));
            }
            else
            {
                // An idle free road has next event t_w + Lf/wave. Skipping ticks before that
                // could only replay the same idle link aggregates; the next tick itself
                // performs at most one transition, so the scheduler wakes only there.
                var demandReady = n.PendingWake;
                foreach (var road in n.In)
                    if (!road.Virtual)
                        demandReady = Math.Min(demandReady,
                            n.NextTick_GPT(road.NextSendingKnot_GPT(when)));
                Schedule(item.Node, Math.Min(demandReady, clock[n.Bin + 1]));
            }
        }
        EventLoopSeconds_GPT = stopWatch.Elapsed.TotalSeconds;
        stopWatch.Restart();
        // Road entry curves are reported as departures, and exit curves are merged with the
        // opening change times.
        var departures = new Dictionary<string, PiecewiseAffineProfile>();
        var roadExits = new Dictionary<string, PiecewiseAffineProfile>();
        var openings = new Dictionary<string, IReadOnlyList<bool>>();
        foreach (var road in roads.Values)
        {
            departures.Add(road.Id, road.Entry.Finish_GPT(clock[^1]));
            var final = road.ExitWithOpportunities_GPT(clock[^1]);
            roadExits.Add(road.Id, final.Exit);
            openings.Add(road.Id, final.Opening);
        }
        var queues = nodes.ToDictionary(n => n.Id, n => n.Queue.Finish_GPT(clock[^1]));
        var arrivals = nodes.ToDictionary(n => n.Id, n => n.Departures.Finish_GPT(clock[^1]));
        var admittedCurves = nodes.ToDictionary(n => n.Id, n => n.Admissions.Finish_GPT(clock[^1]));
        // Every scheduled origin volume must have been released by the end, within 1e-7 relative.
        double scheduled = routing.OriginVolumes.Values.Sum(v => v.Sum());
        if (Math.Abs(released - scheduled) > 1e-7 * Math.Max(1, scheduled))
            throw new InvalidOperationException($"Local GLTM did not release all scheduled demand: {released:R} of {scheduled:R}.");
        // Total knots kept over all reported profiles.
        StoredKnots_GPT = departures.Values.Sum(p => (long)p.Times.Count) +
            roadExits.Values.Sum(p => (long)p.Times.Count) +
            queues.Values.Sum(p => (long)p.Times.Count) +
            arrivals.Values.Sum(p => (long)p.Times.Count) +
            admittedCurves.Values.Sum(p => (long)p.Times.Count);
        var result = AggregateGltmResultFactory_GPT.Create_GPT(
            departures, roadExits, queues, arrivals, admittedCurves, total, Math.Max(0, waiting),
            Math.Max(0, onRoads), invariant, released + routing.LocalCompletedVolume,
            roads.Values.ToDictionary(r => r.Id, r => r.Free),
            openings);
        // One record per road, with its start and end simplification state, reactivation cause and
        // time, and observed peak flow.
        RoadApproximations_GPT = roads.Values.Select(road => new RoadApproximation_GPT(
            road.Id, road.InitiallySimplified_GPT, road.Simplified_GPT,
            road.ReactivationReason_GPT, road.ReactivationSeconds_GPT,
            road.PeakFlowVehiclesPerHour_GPT)).ToArray();
        FinalSimplifiedRoadCount_GPT = roads.Values.Count(road => road.Simplified_GPT);
        ReactivatedRoadCount_GPT = roads.Values.Count(road =>
            road.ReactivationReason_GPT is not null);
        FinalizationSeconds_GPT = stopWatch.Elapsed.TotalSeconds;
        return result;

        // Caps the time at the node's current interval end. It ignores times not after the node
        // time or not earlier than its live schedule, and bumps the version so older entries go
        // stale. Example: live at 12, request 11 enqueues 11; request 13 is ignored.
        void Schedule(int i, double time)
        {
            var n = nodes[i];
            time = Math.Min(clock[n.Bin + 1], time);
            if (time <= n.Time + 1e-12 || time >= n.Scheduled) return;
            n.Scheduled = time; n.Version++;
            heap.Enqueue((i, n.Version), time);
        }

        // Wakes node i at its first tick at or after the later of now and the wave arrival. A
        // batch covering that tick is cut one tick earlier. Example: Time 10, batch to 20, wave
        // 15.3 gives tick 16, the batch cut to 15 and an event at 15.
        void WakeTail(int i, double now, double wave)
        {
            var n = nodes[i];
            var tick = n.NextTick_GPT(Math.Max(now, wave));
            n.PendingWake = Math.Min(n.PendingWake, tick);
            if (n.BatchUntil > n.Time && tick <= n.BatchUntil + 1e-10)
            {
                // The event occurs strictly inside the constant substep. Stop one
                // local tick before it so its exact front is included in the next
                // affine batch rather than being replayed as an old event.
                var transition = n.PreviousTick_GPT(tick);
                n.BatchUntil = Math.Min(n.BatchUntil, Math.Max(n.Time, transition));
                Schedule(i, transition > n.Time + 1e-10 ? transition : tick);
            }
            else Schedule(i, tick);
        }
        }
        finally
        {
            // The nested finally returns the curve arena even if returning the wave arena throws.
            try { waveArena.ReturnAll_GPT(); }
            finally { curveArena.ReturnAll_GPT(); }
        }
    }

    /// <summary>
    /// Returns the latest step-grid time up to which the node's rates provably stay constant, or
    /// n.Time if none. It requires shares bound for the current bin, a 1-second step, and no
    /// simplified or virtual incident roads. The bound is the interval end or the next envelope
    /// knot, floored to whole steps. The full span is tried first, then a binary search for the
    /// largest passing step count.
    /// </summary>
    private static double CertifyConstantFlow_GPT(Node_GPT n, double[] clock)
    {
        if (n.bound != n.Bin || Math.Abs(n.Step - 1) > 1e-12)
            return n.Time;
        if (n.Incident.Any(road => road.Simplified_GPT))
            return n.Time;
        double until = clock[n.Bin + 1], start = n.Time, step = n.Step;
        foreach (var road in n.In)
        {
            if (road.Virtual) return start;
            until = Math.Min(until, road.Forward.NextKnot_GPT(start));
        }
        foreach (var road in n.Out)
        {
            if (road.Virtual) return start;
            until = Math.Min(until, road.Backward.NextKnot_GPT(start));
        }
        // Floors to the step grid measured from the interval start. Example: interval start 0,
        // bound 107.6, step 1 gives 107.
        until = clock[n.Bin] + Math.Floor((until - clock[n.Bin]) / step + 1e-10) * step;
        // A batch shorter than two steps saves nothing over a normal tick.
        if (until < start + 2 * step - 1e-10) return start;
        if (ConstantSpan_GPT(n, clock, until)) return until;
        int low = 1, high = (int)Math.Round((until - start) / step);
        while (low < high)
        {
            int candidate = (low + high + 1) / 2;
            if (ConstantSpan_GPT(n, clock, start + candidate * step)) low = candidate;
            else high = candidate - 1;
        }
        // One step or less is reported as no batch.
        return low <= 1 ? start : start + low * step;
    }

    /// <summary>
    /// Checks that a batch ending at until would move the same volume in its first and last steps
    /// as the fixed rates assume. Incoming sending must stay below continued entry and clip to the
    /// fixed sending volume. Outgoing receiving must clip to the fixed supply and keep its open
    /// state. Origin sending must match the fixed admission volume. The affine envelope values hold
    /// because the caller bounded until by the next knot.
    /// </summary>
    private static bool ConstantSpan_GPT(Node_GPT n, double[] clock, double until)
    {
        double start = n.Time, step = n.Step, duration = until - start;
        for (int k = 0; k < n.In.Length; k++)
        {
            var road = n.In[k];
            var (pointStart, rateStart) = road.Forward.Affine_GPT(start);
            double first = pointStart + rateStart * step - road.Exit.LastValue;
            double last = pointStart + rateStart * duration -
                road.Exit.LastValue - road.ExitRate * (duration - step);
            if (pointStart + rateStart * step >
                    road.ContinuedEntry_GPT(start) + 1e-11 ||
                pointStart + rateStart * duration >
                    road.ContinuedEntry_GPT(until - step) + 1e-11 ||
                // Sending eligibility is an infimum over the movement. A queue may appear
                // at its endpoint, so every knot-free affine stage must pass this exact test.
                !ConstantClipped_GPT(first, last, road.Capacity * step,
                    n.FixedSendingRate[k] * step))
                return false;
        }
        for (int k = 0; k < n.Out.Length; k++)
        {
            var road = n.Out[k];
            var (pointStart, rateStart) = road.Backward.Affine_GPT(start);
            double first = pointStart + rateStart * step - road.Entry.LastValue;
            double last = pointStart + rateStart * duration -
                road.Entry.LastValue - road.EntryRate * (duration - step);
            if (!ConstantClipped_GPT(first, last, road.Capacity * step,
                    n.FixedSupplyRate[k] * step) ||
                (first > 0) != n.Open[k] || (last > 0) != n.Open[k])
                return false;
        }
        double averageDemand = n.Demand[n.Bin] / (clock[n.Bin + 1] - clock[n.Bin]);
        double creatable = n.Released - n.Admitted;
        return Near_GPT(creatable + averageDemand * step,
            n.FixedSendingRate[^1] * step) &&
            Near_GPT(creatable + averageDemand * duration -
                n.AdmissionRate * (duration - step),
                n.FixedSendingRate[^1] * step);
    }

    /// <summary>
    /// Relative tolerance of 1e-13, treated as absolute when both magnitudes are below 1.
    /// </summary>
    private static bool Near_GPT(double a, double b) =>
        Math.Abs(a - b) <= 1e-13 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));

    /// <summary>
    /// Both the first-step and last-step values, clipped to [0, cap], must equal the expected step
    /// volume.
    /// </summary>
    private static bool ConstantClipped_GPT(double first, double last,
        double cap, double expected) =>
        Near_GPT(Math.Clamp(first, 0, cap), expected) &&
        Near_GPT(Math.Clamp(last, 0, cap), expected);

    /// <summary>
    /// Per-node event state. Sending has one slot per incoming road plus a last origin slot. Ratio,
    /// Into and Open have one slot per outgoing road plus a last sink slot. Shares is a row-major
    /// matrix of Sending rows by Ratio columns.
    /// </summary>
    private sealed class Node_GPT
    {
        private readonly double[] clock;
        public readonly string Id;
        public readonly Road_GPT[] In, Out, Incident;
        public readonly double Step;
        public readonly double[] Demand, Shares, Sending, Ratio, Into;
        public readonly bool[] Open;
        public readonly double[] FixedSendingRate, FixedSupplyRate, ReceivingCounts;
        public readonly double[] TickUnits;
        public readonly int[] TickPieces;
        /// <summary>
        /// Time of the node's live heap entry, or positive infinity when none is live.
        /// </summary>
        public double Scheduled = double.PositiveInfinity;
        /// <summary>
        /// Earliest wake requested by neighbours and not yet reached.
        /// </summary>
        public double PendingWake = double.PositiveInfinity;
        /// <summary>
        /// End of a certified batch; a batch is active only while this exceeds Time, so the default
        /// 0 means none.
        /// </summary>
        public double BatchUntil;
        public double AdmissionRate;
        public readonly bool HasSource_GPT;
        public readonly Curve_GPT Queue, Departures, Admissions;
        public double Time, Released, Admitted;
        /// <summary>
        /// The bin whose shares are loaded; -1 forces the first Bind_GPT.
        /// </summary>
        public int Bin, Version, bound = -1;

        public Node_GPT(string id, Road_GPT[] incoming, Road_GPT[] outgoing, double maximum, IReadOnlyList<double> demand,
            double[] clock, double? fixedStep, NumericArena_GPT<double> arena, int[] hints, int hintIndex)
        {
            Queue = new(arena, hints, hintIndex);
            Departures = new(arena, hints, hintIndex + 1);
            Admissions = new(arena, hints, hintIndex + 2);
            this.clock = clock;
            Id = id; In = incoming; Out = outgoing; Incident = incoming.Concat(outgoing).ToArray();
            Demand = demand.ToArray();
            HasSource_GPT = Demand.Any(v => v != 0);
            // Without a fixed step, the step is just below the smallest incident road's minimum
            // traversal time and the maximum step, so no wave crosses a road within one tick.
            Step = fixedStep ?? (incoming.Concat(outgoing).Select(a => a.MinimumTime).Append(maximum).Min() * 0.999999999999);
            Sending = new double[In.Length + 1]; Ratio = new double[Out.Length + 1]; Into = new double[Out.Length + 1]; Open = new bool[Out.Length + 1];
            FixedSendingRate = new double[In.Length + 1]; FixedSupplyRate = new double[Out.Length];
            Shares = new double[Sending.Length * Ratio.Length]; ReceivingCounts = new double[Out.Length];
            // Each interval is cut into ceil(duration/Step) equal ticks. Example: a 10-second
            // interval with Step 3 gives 4 ticks of 2.5 seconds.
            TickPieces = new int[clock.Length - 1]; TickUnits = new double[clock.Length - 1];
            for (int tick = 0; tick < TickUnits.Length; tick++)
            {
                double duration = clock[tick + 1] - clock[tick];
                TickPieces[tick] = (int)Math.Ceiling(duration / Step);
                TickUnits[tick] = duration / TickPieces[tick];
            }
        }

        public bool HasIncomingSending_GPT()
        {
            for (int k = 0; k < In.Length; k++)
                if (Sending[k] > 1e-10) return true;
            return false;
        }

        /// <summary>
        /// Returns the first tick strictly after the given time. Times within 1e-9 of a tick count
        /// as on it, and the result is never past the final boundary. Example: ticks of 2.5 from 0,
        /// after 5 gives 7.5, and after 5.1 also gives 7.5.
        /// </summary>
        public double NextTick_GPT(double after)
        {
            if (after >= clock[^1] - 1e-10) return clock[^1];
            int tick = after >= clock[Bin] && after < clock[Bin + 1] ? Bin :
                Array.BinarySearch(clock, after);
            if (tick < 0) tick = ~tick - 1;
            tick = Math.Min(tick, clock.Length - 2);
            int pieces = TickPieces[tick]; double unit = TickUnits[tick];
            int piece = (int)Math.Floor((after - clock[tick]) / unit + 1e-9) + 1;
            return piece < pieces ? clock[tick] + piece * unit : clock[tick + 1];
        }

        /// <summary>
        /// Steps back one tick unit of the interval holding the time, but not before that
        /// interval's start; a boundary time uses the interval ending there. Example: units of 2.5
        /// from 0, time 7.5 gives 5, and time 10 gives 7.5.
        /// </summary>
        public double PreviousTick_GPT(double time)
        {
            int tick = Array.BinarySearch(clock, time);
            if (tick >= 0) tick = Math.Max(0, tick - 1);
            else tick = ~tick - 1;
            double unit = TickUnits[tick];
            return Math.Max(clock[tick], time - unit);
        }

        /// <summary>
        /// Loads every share for the current bin once. The empty string stands for the origin row
        /// or the sink column, and each row must sum to 1 within 1e-8.
        /// </summary>
        public void Bind_GPT(AggregateDynamicRouting routing)
        {
            if (bound == Bin) return;
            bound = Bin;
            for (int k = 0; k < Sending.Length; k++)
            {
                double total = 0;
                for (int q = 0; q < Ratio.Length; q++)
                {
                    double value = routing.GetShare(Id, k == In.Length ? "" : In[k].Id,
                        q == Out.Length ? "" : Out[q].Id, Bin);
                    Shares[k * Ratio.Length + q] = value; total += value;
                }
                if (Math.Abs(total - 1) > 1e-8) throw new InvalidOperationException("Routing row is not normalized.");
            }
        }

        // Identical to and cheaper than an empty demand/send/receive event: no state
        // changes can occur before the next local tick or linear boundary front.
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
    /// Per-road report of simplification at start and end, the reactivation cause and time, and the
    /// observed peak flow in vehicles per hour.
    /// </summary>
    public sealed record RoadApproximation_GPT(
        string ArcId,
        bool InitiallySimplified,
        bool SimplifiedAtEnd,
        string? ReactivationReason,
        double? ReactivationSeconds,
        double PeakFlowVehiclesPerHour);

    /// <summary>
    /// Arena usage counters, written only by the arena and its buffers.
    /// </summary>
    public sealed class BufferStatistics_GPT
    {
        public long SlabsRented_GPT { get; internal set; }
        public long SlabsReturned_GPT { get; internal set; }
        public long RentedElements_GPT { get; internal set; }
        public long GrowthCopies_GPT { get; internal set; }
        public long GrowthOperations_GPT { get; internal set; }
    }

    /// <summary>
    /// Per-road state: entry and exit cumulative curves, the two wave envelopes for physical roads,
    /// and simplification bookkeeping. Units: Capacity in vehicles per second, Storage in vehicles,
    /// travel times in seconds.
    /// </summary>
    private sealed class Road_GPT
    {
        public readonly FixedSignalGate_GPT Gate;
        public readonly string Id;
        public readonly int Tail, Head;
        public readonly double Capacity, Storage, Free, MinimumTime;
        public readonly Curve_GPT Entry, Exit;
        public readonly Envelope_GPT Forward, Backward;
        public readonly bool Virtual;
        /// <summary>
        /// Open-state changes in time order, starting open at time 0.
        /// </summary>
        private readonly List<(double Start, bool Open)> openings = new() { (0, true) };
        /// <summary>
        /// Cursors for the two simplified lookups, so successive queries resume where the last one
        /// stopped.
        /// </summary>
        private int entryCursor_GPT, exitCursor_GPT;
        public double EntryRate, ExitRate, SendingEligible_GPT;
        public Node_GPT TailState, HeadState;
        public bool InitiallySimplified_GPT, Simplified_GPT;
        public double Threshold_GPT, PeakFlowVehiclesPerHour_GPT;
        public string ReactivationReason_GPT;
        public double? ReactivationSeconds_GPT;
        public double BackwardFree_GPT;

        /// <summary>
        /// Entry knots are written only when a batch ends. While the tail is mid-batch, the entry
        /// is extrapolated at EntryRate. Example: last value 50, rate 0.2, tail at 100 batching to
        /// 110, time 105 gives 51.
        /// </summary>
        public double KnownEntry_GPT(double time) =>
            Entry.LastValue + (TailState.BatchUntil >= time && time > TailState.Time
                ? EntryRate * (time - TailState.Time) : 0);

        public double KnownExit_GPT(double time) =>
            Exit.LastValue + (HeadState.BatchUntil >= time && time > HeadState.Time
                ? ExitRate * (time - HeadState.Time) : 0);

        /// <summary>
        /// Extrapolates at EntryRate whether or not a batch covers the time; used only when
        /// certifying a batch.
        /// </summary>
        public double ContinuedEntry_GPT(double time) =>
            Entry.LastValue + EntryRate * Math.Max(0, time - TailState.Time);

        /// <summary>
        /// Tracks the peak rate. If the road is simplified, a queue above 1e-7 or a rate above the
        /// threshold ends simplification, records why and when, and replays the full entry and exit
        /// history into the envelopes. It returns true only on that transition.
        /// </summary>
        public bool Observe_GPT(double rate, double queued, double time)
        {
            PeakFlowVehiclesPerHour_GPT = Math.Max(PeakFlowVehiclesPerHour_GPT, rate * 3600);
            if (!Simplified_GPT) return false;
            var reason = queued > 1e-7 ? "queue" :
                rate > Threshold_GPT + 1e-12 ? "capacity-threshold" : null;
            if (reason is null) return false;
            Simplified_GPT = false;
            ReactivationReason_GPT = reason;
            ReactivationSeconds_GPT = time;
            Entry.Replay_GPT(Forward);
            Exit.Replay_GPT(Backward);
            return true;
        }

        /// <summary>
        /// For a simplified road, the next entry knot after time minus Free, shifted forward by
        /// Free; otherwise the Forward envelope's next knot.
        /// </summary>
        public double NextSendingKnot_GPT(double time) => Simplified_GPT
            ? Entry.NextTime_GPT(time - Free) + Free
            : Forward.NextKnot_GPT(time);

        public Road_GPT(AggregateGltmArc p, int tail, int head, FixedSignalGate_GPT? gate,
            NumericArena_GPT<(double Time, double Point, double Rate)> waveArena,
            NumericArena_GPT<double> curveArena, int[] waveHints, int[] curveHints,
            int arcIndex)
        {
            Gate = gate;
            Id = p.ArcId; Tail = tail; Head = head; var d = p.Diagram;
            Entry = new(curveArena, curveHints, arcIndex * 2);
            Exit = new(curveArena, curveHints, arcIndex * 2 + 1);
            Virtual = p.Performance == AggregateLinkPerformance.VirtualConnector;
            Capacity = Virtual ? double.PositiveInfinity : d.qmax / 3600;
            Storage = Virtual ? double.PositiveInfinity : p.LengthMetres * d.kmax / 1000;
            // Metres and km/h give seconds: 500 m at 50 km/h gives 36 seconds. BackwardFree_GPT
            // uses jwav instead of vmax.
            Free = p.LengthMetres * 3.6 / d.vmax; BackwardFree_GPT = p.LengthMetres * 3.6 / d.jwav;
            // Traversal time at the faster of the forward and backward speeds; this bounds the
            // node step.
            MinimumTime = Virtual ? Free :
                p.LengthMetres * 3.6 / Math.Max(d.vmax, d.jwav);
            if (!Virtual)
            {
                var diagram = new FundamentalDiagramKernel_GPT(d);
                Forward = new(p.LengthMetres, diagram, false,
                    waveArena, waveHints, arcIndex * 2);
                Backward = new(p.LengthMetres, diagram, true,
                    waveArena, waveHints, arcIndex * 2 + 1);
            }
        }

        // Evaluations inside a tick are monotonic in wall-clock delay. Keep that order
        // while allowing every free-flow road its own completed step.
        public double Sending_GPT(double time) => !Virtual
            ? (Simplified_GPT
                ? Entry.CachedValue_GPT(Math.Max(0, time - Free), ref entryCursor_GPT)
                : Forward.Value_GPT(time))
            : Entry.Value_GPT(Math.Max(0, time - Free));

        /// <summary>
        /// A simplified road admits up to Storage vehicles beyond exits seen one backward travel
        /// time ago; a virtual road never limits inflow.
        /// </summary>
        public double Receiving_GPT(double time) => !Virtual
            ? (Simplified_GPT
                ? Storage + Exit.CachedValue_GPT(Math.Max(0, time - BackwardFree_GPT), ref exitCursor_GPT)
                : Backward.Value_GPT(time))
            : double.PositiveInfinity;
        public void Opportunity_GPT(double time, bool open)
        { if (openings[^1].Open != open) openings.Add((time, open)); }

        /// <summary>
        /// Merges exit knots with opening change times into one profile, so each segment has a
        /// single open flag. The first pass counts distinct times, and the second fills values by
        /// interpolating the exit curve. With no change recorded, the single flag is copied to
        /// every segment.
        /// </summary>
        public (PiecewiseAffineProfile Exit, IReadOnlyList<bool> Opening) ExitWithOpportunities_GPT(double end)
        {
            var raw = Exit.Finish_GPT(end);
            if (openings.Count == 1)
            {
                var constant = new bool[raw.Times.Count - 1];
                Array.Fill(constant, openings[0].Open);
                return (raw, constant);
            }
            var rawTimes = raw.Times;
            var rawValues = raw.Values;
            int merged = 0;
            for (int k = 0, q = 0; k < rawTimes.Count || q < openings.Count;)
            {
                double time = Math.Min(k < rawTimes.Count ? rawTimes[k] : double.PositiveInfinity,
                    q < openings.Count ? openings[q].Start : double.PositiveInfinity);
                while (k < rawTimes.Count && rawTimes[k] == time) k++;
                while (q < openings.Count && openings[q].Start == time) q++;
                merged++;
            }

            var times = new double[merged];
            var values = new double[merged];
            var opening = new bool[merged - 1];
            for (int k = 0, r = 0, q = 0, i = 0, opened = 0; k < merged; k++)
            {
                double time = Math.Min(r < rawTimes.Count ? rawTimes[r] : double.PositiveInfinity,
                    q < openings.Count ? openings[q].Start : double.PositiveInfinity);
                while (r < rawTimes.Count && rawTimes[r] == time) r++;
                while (q < openings.Count && openings[q].Start == time) q++;
                while (i + 1 < rawTimes.Count && rawTimes[i + 1] <= time) i++;
                times[k] = time;
                // A time taken from an opening change falls between exit knots and is linearly
                // interpolated.
                values[k] = rawTimes[i] == time ? rawValues[i] :
                    rawValues[i] + (rawValues[i + 1] - rawValues[i]) *
                    ((time - rawTimes[i]) / (rawTimes[i + 1] - rawTimes[i]));
                while (opened + 1 < openings.Count && openings[opened + 1].Start <= time) opened++;
                if (k < opening.Length) opening[k] = openings[opened].Open;
            }
            return (new PiecewiseAffineProfile(times, values), opening);
        }
    }

    /// <summary>
    /// Cumulative piecewise-linear curve that starts at (0, 0), keeps strictly increasing times,
    /// and is stored in arena buffers.
    /// </summary>
    private sealed class Curve_GPT
    {
        private readonly NumericBuffer_GPT<double> times;
        private readonly NumericBuffer_GPT<double> values;

        public Curve_GPT(NumericArena_GPT<double> arena, int[] hints, int hintIndex)
        {
            times = new(arena, hints, hintIndex);
            values = new(arena, hints, hintIndex);
            times.Add_GPT(0);
            values.Add_GPT(0);
        }
        public double LastValue => values[^1];
        public double PreviousValue { get; private set; }

        public void Add_GPT(double time, double value)
        {
            // Saved before any early return, so a repeated identical add still updates
            // PreviousValue.
            PreviousValue = LastValue;
            // A time equal to the last knot is ignored if its value matches within 1e-9; an
            // earlier time, or an equal time with a different value, throws.
            if (time <= times[^1])
            {
                if (time == times[^1] && Math.Abs(value - values[^1]) < 1e-9) return;
                throw new InvalidOperationException("Curve time did not increase.");
            }
            // Drops the last knot when it lies on the line from the knot before it to the new
            // knot, within 1e-10. Example: knots (0,0),(1,1) plus (2,2) leave (0,0),(2,2).
            if (times.Count > 1)
            {
                int last = times.Count - 1;
                double interpolated = values[last - 1] +
                    (value - values[last - 1]) *
                    (times[last] - times[last - 1]) / (time - times[last - 1]);
                if (Math.Abs(interpolated - values[last]) <= 1e-10)
                {
                    times.RemoveLast_GPT();
                    values.RemoveLast_GPT();
                }
            }
            times.Add_GPT(time);
            values.Add_GPT(value);
        }

        /// <summary>
        /// Constant after the last knot; otherwise a binary search with linear interpolation
        /// between neighbouring knots.
        /// </summary>
        public double Value_GPT(double time)
        {
            if (time >= times[^1]) return values[^1];
            int index = times.BinarySearch_GPT(time);
            if (index >= 0) return values[index];
            index = ~index - 1;
            return values[index] + (values[index + 1] - values[index]) *
                (time - times[index]) / (times[index + 1] - times[index]);
        }

        // Simplified roads query pointwise by advancing monotone K. The cursor makes
        // each query amortized constant and avoids re-running a full binary search.
        public double CachedValue_GPT(double time, ref int cursor)
        {
            if (time >= times[^1]) { cursor = times.Count - 1; return values[^1]; }
            int index = Math.Min(cursor, times.Count - 1);
            while (index > 0 && times[index] > time) index--;
            while (index + 1 < times.Count && times[index + 1] <= time) index++;
            cursor = index;
            return times[index] == time ? values[index] : values[index] +
                (values[index + 1] - values[index]) *
                (time - times[index]) / (times[index + 1] - times[index]);
        }

        /// <summary>
        /// First knot strictly after the time, negative times give 0, and no later knot gives
        /// infinity. Example: knots 0, 5, 9 and time 5 give 9.
        /// </summary>
        public double NextTime_GPT(double time)
        {
            if (time < 0) return 0;
            int index = times.BinarySearch_GPT(time);
            index = index >= 0 ? index + 1 : ~index;
            return index < times.Count ? times[index] : double.PositiveInfinity;
        }

        /// <summary>
        /// Rebuilds envelope fronts from this curve's history as one-second average rates, from
        /// time 0 to the last knot.
        /// </summary>
        public void Replay_GPT(Envelope_GPT envelope)
        {
            int cursor = 0;
            double start = 0, end = times[^1];
            while (start < end)
            {
                double finish = Math.Min(end, start + 1);
                double startValue = CachedValue_GPT(start, ref cursor);
                double finishValue = CachedValue_GPT(finish, ref cursor);
                envelope.Advance_GPT(start, finish,
                    (finishValue - startValue) / (finish - start), startValue);
                start = finish;
            }
        }

        /// <summary>
        /// Extends the curve flat to the end time if needed before wrapping its live knots.
        /// </summary>
        public PiecewiseAffineProfile Finish_GPT(double end)
        {
            if (times[^1] < end) Add_GPT(end, LastValue);
            return new(times.Segment_GPT(), values.Segment_GPT());
        }
    }

    /// <summary>
    /// Wave envelope as a list of affine fronts (time, point, rate). A forward envelope starts at 0
    /// and a backward one at the road's storage. Value queries move a cursor in either direction.
    /// </summary>
    private sealed class Envelope_GPT
    {
        private readonly NumericBuffer_GPT<(double Time, double Point, double Rate)> fronts;
        private int cursor;
        private readonly double length, storage;
        private readonly FundamentalDiagramKernel_GPT diagram;
        private readonly bool backward;
        private double rate;
        public Envelope_GPT(
            double length,
            FundamentalDiagramKernel_GPT diagram,
            bool backward,
            NumericArena_GPT<(double Time, double Point, double Rate)> arena,
            int[] hints,
            int hintIndex)
        {
            this.length = length; this.diagram = diagram; this.backward = backward;
            // Backward storage uses kilometres: length in metres times jam density per kilometre,
            // divided by 1000.
            storage = backward ? length * diagram.JamDensity_GPT / 1000d : 0;
            fronts = new(arena, hints, hintIndex);
            fronts.Add_GPT((0, storage, 0));
        }
        public (double Point, double Rate) Affine_GPT(double time) =>
            (Value_GPT(time), fronts[cursor].Rate);
        /// <summary>
        /// Moves the cursor to the time first, then reports the start of the following front.
        /// </summary>
        public double NextKnot_GPT(double time)
        {
            Value_GPT(time); return cursor + 1 < fronts.Count ? fronts[cursor + 1].Time : double.PositiveInfinity;
        }
        public double Value_GPT(double time)
        {
            int index = Math.Min(cursor, fronts.Count - 1);
            while (index > 0 && fronts[index].Time > time) index--;
            while (index + 1 < fronts.Count && fronts[index + 1].Time <= time) index++;
            cursor = index;
            var segment = fronts[index];
            return segment.Point + segment.Rate * (time - segment.Time);
        }
        /// <summary>
        /// On a rate change, computes the new rate's travel time from the diagram and starts the
        /// new front no earlier than the step end. Fronts it overtakes are removed, and the time
        /// where it meets the last remaining front is returned. An unchanged rate or parallel
        /// fronts return infinity.
        /// </summary>
        public double Advance_GPT(double start, double end, double next, double inputAtStart)
        {
            if (Math.Abs(next - rate) <= 1e-12) return double.PositiveInfinity;
            // Rate in vehicles per second becomes a per-hour flow clamped to [0, capacity].
            rate = next; double flow = Math.Clamp(next * 3600, 0, diagram.Capacity_GPT);
            // The active branch is inverted once per segment. Applying this affine speed to the
            // entire envelope keeps simultaneous FIFO fronts exact; shock surfaces stay lazy.
            double wave = flow <= 1e-12 ? length * 3.6 / (backward ? diagram.WaveSpeed_GPT : diagram.FreeSpeed_GPT)
                : backward ? length * (diagram.JamDensity_GPT - diagram.FromFlowToDensIpe_GPT(flow)) / flow * 3.6
                          : length * diagram.FromFlowToDensIpo_GPT(flow) / flow * 3.6;
            double creation = Math.Max(start + wave, end);
            while (true)
            {
                var (time, point, oldRate) = fronts[^1];
                double denominator = oldRate - next;
                if (Math.Abs(denominator) <= 1e-14) return double.PositiveInfinity;
                // Offset from the last front's start at which it meets the new front, which passes
                // inputAtStart plus storage at the creation time.
                double tau = (inputAtStart + storage - point - next * (creation - time)) / denominator;
                // Accepted when it is not in the past, or when only the initial front is left to
                // meet.
                if (tau >= -1e-10 || fronts.Count == 1)
                {
                    tau = Math.Max(0, tau);
                    double changeTime = time + tau, changePoint = point + oldRate * tau;
                    fronts.Add_GPT((changeTime, changePoint, next));
                    return changeTime;
                }
                fronts.RemoveLast_GPT();
            }
        }
    }

    /// <summary>
    /// Rents large slabs from the shared array pool and carves fixed-capacity segments from them.
    /// Freed segments are reused by exact capacity, and everything is returned at once at the end
    /// of a load.
    /// </summary>
    private sealed class NumericArena_GPT<T> where T : struct
    {
        private const int SlabElements_GPT = 1 << 16;
        private readonly List<T[]> slabs = new();
        private readonly Dictionary<int, Stack<Segment_GPT>> free = new();
        private T[] current;
        private int used;
        private bool returned;
        public BufferStatistics_GPT Statistics_GPT { get; } = new();

        public NumericArena_GPT()
        {
            // Only reference-free structs are allowed, because slabs go back to the shared pool
            // without clearing.
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                throw new InvalidOperationException("Numeric arenas cannot contain references.");
        }

        /// <summary>
        /// A freed segment of identical capacity is reused first. Otherwise the segment is carved
        /// from the current slab, and a new slab is rented when too little room remains, leaving
        /// the old slab's remainder unused.
        /// </summary>
        public Segment_GPT Rent_GPT(int capacity)
        {
            if (returned) throw new ObjectDisposedException(nameof(NumericArena_GPT<T>));
            if (free.TryGetValue(capacity, out var stack) && stack.Count > 0) return stack.Pop();
            if (current is null || current.Length - used < capacity)
            {
                var slab = ArrayPool<T>.Shared.Rent(Math.Max(SlabElements_GPT, capacity));
                // If recording the new slab fails, it goes back to the pool before the exception
                // continues.
                try { slabs.Add(slab); }
                catch { ArrayPool<T>.Shared.Return(slab); throw; }
                current = slab; used = 0;
                Statistics_GPT.SlabsRented_GPT++;
                Statistics_GPT.RentedElements_GPT += slab.Length;
            }
            var segment = new Segment_GPT(current, used, capacity);
            used += capacity;
            return segment;
        }

        public void Recycle_GPT(Segment_GPT segment)
        {
            if (!free.TryGetValue(segment.Capacity, out var stack))
                free.Add(segment.Capacity, stack = new());
            stack.Push(segment);
        }

        /// <summary>
        /// Idempotent; afterwards Rent_GPT throws, so no buffer can take space from returned slabs.
        /// </summary>
        public void ReturnAll_GPT()
        {
            if (returned) return;
            returned = true; current = null!; used = 0; free.Clear();
            foreach (var slab in slabs)
            {
                ArrayPool<T>.Shared.Return(slab);
                Statistics_GPT.SlabsReturned_GPT++;
            }
            slabs.Clear();
        }

        internal readonly record struct Segment_GPT(T[] Data, int Offset, int Capacity);
    }

    // One curve owns one arena segment. Growth copies only its own knots, so all hot
    // numeric arrays for a command share recyclable, returnable 65536-element slabs rather
    // than creating thousands of individually pooled operational arrays.
    private sealed class NumericBuffer_GPT<T> where T : struct
    {
        private readonly NumericArena_GPT<T> arena;
        private readonly int[] hints;
        private readonly int hintIndex;
        private NumericArena_GPT<T>.Segment_GPT storage;
        public int Count { get; private set; }

        /// <summary>
        /// Starts with at least 4 elements, or the larger capacity an earlier load recorded in this
        /// hint slot.
        /// </summary>
        public NumericBuffer_GPT(NumericArena_GPT<T> arena, int[] hints, int hintIndex)
        {
            this.arena = arena;
            this.hints = hints;
            this.hintIndex = hintIndex;
            storage = arena.Rent_GPT(Math.Max(4, hints[hintIndex]));
        }

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
                return storage.Data[storage.Offset + index];
            }
        }

        /// <summary>
        /// When full, the capacity doubles with overflow checking, the live elements are copied,
        /// the old segment is recycled, and the new capacity is recorded as the hint.
        /// </summary>
        public void Add_GPT(T value)
        {
            if (Count == storage.Capacity)
            {
                checked { int capacity = storage.Capacity * 2;
                    var larger = arena.Rent_GPT(capacity);
                    Array.Copy(storage.Data, storage.Offset, larger.Data, larger.Offset, Count);
                    arena.Statistics_GPT.GrowthCopies_GPT += Count;
                    arena.Statistics_GPT.GrowthOperations_GPT++;
                    arena.Recycle_GPT(storage);
                    storage = larger;
                    hints[hintIndex] = Math.Max(hints[hintIndex], capacity);
                }
            }
            storage.Data[storage.Offset + Count] = value;
            Count++;
        }

        /// <summary>
        /// Only shrinks the count; the element stays in the segment until it is overwritten.
        /// </summary>
        public void RemoveLast_GPT()
        {
            if (Count == 0) throw new InvalidOperationException("Empty numeric buffer.");
            Count--;
        }

        /// <summary>
        /// Searches only the live window and converts the slab index to a buffer index, keeping the
        /// complement form for misses. Example: offset 100 and a raw miss of ~105 give ~5.
        /// </summary>
        public int BinarySearch_GPT(T value)
        {
            int index = Array.BinarySearch(storage.Data, storage.Offset, Count, value);
            return index < 0 ? ~(~index - storage.Offset) : index - storage.Offset;
        }

        /// <summary>
        /// A view over the live elements in the arena slab.
        /// </summary>
        public ArraySegment<T> Segment_GPT() =>
            new(storage.Data, storage.Offset, Count);
    }
}

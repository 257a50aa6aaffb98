/*
 * Runs a discrete-event traffic loading of a road network over a routing clock. Each node advances
 * on its own tick grid, takes sending amounts from its incoming roads and receiving amounts from
 * its outgoing roads, splits flow by routing shares and appends the result to cumulative entry and
 * exit curves. Roads whose reference peak flow is low start in a simplified state driven by a
 * fixed-delay transit buffer. Such a road switches to forward and backward envelopes, rebuilt by
 * replaying its recorded curves, once it sees a queue or a rate above its threshold. A priority
 * queue of versioned node keys orders the events, and nodes whose incident roads are all
 * simplified are handled in shared sweeps. Curves and envelopes live in numeric arenas rented from
 * the shared array pool and returned when the load ends.
 */
namespace BrasaRix.Desktop.Gltm;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using DynamicAssignment;
using DynamicAssignment.FunctionalTime;
using DynamicAssignment.MultiRate_GPT;

/// <summary>Buffered local fixed-step GLTM loader with event activation.</summary>
public sealed class ClockOwnedFixedDelayGltmLoader_GPT
{
    private readonly DynamicAssignmentNetwork network;
    /// <summary>
    /// Private copy of the routing clock in seconds; every node's tick grid and every routing bin
    /// index refer to it.
    /// </summary>
    private readonly double[] clock;
    private readonly AggregateGltmArc[] parameters;
    private readonly double maximumStep;
    /// <summary>
    /// Starting capacities for envelope buffers, two per road (forward at 2·index, backward at
    /// 2·index+1). Buffers raise an entry when they grow, so a later load on the same loader starts
    /// at the sizes reached earlier.
    /// </summary>
    private readonly int[] waveCapacityHints_GPT;
    /// <summary>
    /// Starting capacities for curve buffers: two per road (entry, exit) followed by three per node
    /// (queue, departures, admissions) from offset parameters.Length·2.
    /// </summary>
    private readonly int[] curveCapacityHints_GPT;
    private readonly IReadOnlyDictionary<string, FixedSignalGate_GPT> gates;
    /// <summary>
    /// Only the policy constructor sets this; while it is null, adaptive simplification of roads is
    /// switched off in Load_GPT.
    /// </summary>
    private readonly IReadOnlyDictionary<string, double> fixedNodeSteps;

    /// <summary>Numerical tolerance used for exact recording of constant flows.</summary>
    public const double RecordingToleranceVehicles_GPT = 1e-7;

    /// <summary>
    /// The chained constructor runs first and validates clock, arcs and gates; this body then
    /// requires the policy's node step table to cover exactly the network's nodes before storing
    /// it.
    /// </summary>
    public ClockOwnedFixedDelayGltmLoader_GPT(DynamicAssignmentNetwork network, double[] clock, FixedGltmClockPolicy_GPT policy, IReadOnlyDictionary<string, FixedSignalGate_GPT> gates) : this(network, clock, policy.NumericalArcs_GPT, gates, policy.ExtraUrbanStepSeconds_GPT)
    {
        // Equal counts plus every network node present as a key means the policy keys are the same
        // node set.
        if (network.Nodes.Count() != policy.NodeSteps_GPT.Count || network.Nodes.Any(n => !policy.NodeSteps_GPT.ContainsKey(n))) throw new ArgumentException("Fixed-clock policy belongs to another network.");
        fixedNodeSteps = policy.NodeSteps_GPT;
    }

    /// <summary>
    /// Validates and copies all inputs; maximumStep caps a node's tick length when no fixed node
    /// step is given.
    /// </summary>
    public ClockOwnedFixedDelayGltmLoader_GPT(DynamicAssignmentNetwork network, double[] clock, IEnumerable<AggregateGltmArc> arcs, IReadOnlyDictionary<string, FixedSignalGate_GPT> gates, double maximumStep = 1)
    {
        ArgumentNullException.ThrowIfNull(network); ArgumentNullException.ThrowIfNull(clock); ArgumentNullException.ThrowIfNull(arcs); ArgumentNullException.ThrowIfNull(gates);
        // Copies the gate map, so later changes to the caller's dictionary do not reach the
        // loader.
        this.gates = new ReadOnlyDictionary<string, FixedSignalGate_GPT>(gates.ToDictionary(p => p.Key, p => p.Value));
        // Each gate key is looked up as an arc of the network, and each gate value must be
        // non-null.
        foreach (var gate in this.gates) { network.GetArc(gate.Key); ArgumentNullException.ThrowIfNull(gate.Value); }
        this.network = network; this.clock = (double[])clock.Clone(); parameters = arcs.ToArray(); this.maximumStep = maximumStep;
        waveCapacityHints_GPT = new int[parameters.Length * 2]; curveCapacityHints_GPT = new int[parameters.Length * 2 + network.Nodes.Count() * 3];
        // The clock needs at least two points, must start at 0 and must rise strictly through
        // finite values; for example {0, 900, 1800} passes and {0, 900, 900} fails.
        if (clock.Length < 2 || clock[0] != 0 || clock.Where((t, k) => !double.IsFinite(t) || (k > 0 && t <= clock[k - 1])).Any() || !double.IsFinite(maximumStep) || maximumStep <= 0) throw new ArgumentException("Invalid local GLTM clock.");
        // Exactly one parameter set per arc, with no repeated arc id.
        if (parameters.Length != network.Arcs.Count || parameters.Select(p => p.ArcId).Distinct().Count() != parameters.Length) throw new ArgumentException("Every road requires unique physical parameters.");
        // Virtual connectors need only a positive length and vmax. Other roads need all listed
        // values positive, gipo and gipe at least 1, drop equal to 0, and kmax no lower than
        // gipo·qmax/vmax + gipe·qmax/jwav. With qmax 1800, vmax 90, jwav 18 and both factors 1,
        // kmax must be at least 20 + 100 = 120.
        foreach (var p in parameters) { var d = p.Diagram; network.GetArc(p.ArcId); if (p.Performance == AggregateLinkPerformance.VirtualConnector) { if (!double.IsFinite(p.LengthMetres) || !double.IsFinite(d.vmax) || p.LengthMetres <= 0 || d.vmax <= 0) throw new ArgumentException("Invalid virtual connector delay."); } else if (new[] { p.LengthMetres, d.vmax, d.qmax, d.jwav, d.kmax, d.gipo, d.gipe }.Any(x => !double.IsFinite(x) || x <= 0) || d.gipo < 1 || d.gipe < 1 || d.drop != 0 || d.kmax < d.gipo * d.qmax / d.vmax + d.gipe * d.qmax / d.jwav) throw new ArgumentException($"Invalid nonlinear GLTM parameters on {p.ArcId}: length={p.LengthMetres:R}, v={d.vmax:R}, q={d.qmax:R}, wave={d.jwav:R}, jam={d.kmax:R}."); }
    }

    /// <summary>Adaptive simplification threshold as a fraction of road capacity.</summary>
    public double FreeFlowCapacityFraction_GPT { get; set; } = .1;
    /// <summary>Reference maximum flows, in veh/h, keyed by road identifier.</summary>
    public IReadOnlyDictionary<string, double> ReferenceMaximumFlowsVehiclesPerHour_GPT { get; set; } = new Dictionary<string, double>();
    /// <summary>
    /// Rebuilt at the end of every successful load, with one entry per road.
    /// </summary>
    public IReadOnlyList<RoadApproximation_GPT> RoadApproximations_GPT { get; private set; } = [];
    /// <summary>
    /// Replaced by the wave arena's own statistics object at the start of each load.
    /// </summary>
    public BufferStatistics_GPT WaveBufferStatistics_GPT { get; private set; } = new();
    public BufferStatistics_GPT CurveBufferStatistics_GPT { get; private set; } = new();

    public int InitialSimplifiedRoadCount_GPT { get; private set; }
    public int FinalSimplifiedRoadCount_GPT { get; private set; }
    public int ReactivatedRoadCount_GPT { get; private set; }
    public double InitializationSeconds_GPT { get; private set; }
    public double EventLoopSeconds_GPT { get; private set; }
    public double FinalizationSeconds_GPT { get; private set; }
    public long EventCount_GPT { get; private set; }
    public long ReusedReceivingBounds_GPT { get; private set; }
    public long LightweightNodeUpdates_GPT { get; private set; }
    public int NonlinearRoadsConstructed_GPT { get; private set; }
    public long PeakInFlightKnots_GPT { get; private set; }
    public long InFlightAllocatedSlots_GPT { get; private set; }
    /// <summary>
    /// Counts ticks that constant-flow batches cover beyond the one event that closes each batch.
    /// </summary>
    public long SkippedClockUpdates_GPT { get; private set; }
    public long ConstantFlowBatches_GPT { get; private set; }
    public long StoredKnots_GPT { get; private set; }
    /// <summary>
    /// Called every millionth event with the event count and the current simulation time.
    /// </summary>
    public Action<long, double>? Progress_GPT { get; set; }
    /// <summary>
    /// Read at the start of a load and again every 4096 events.
    /// </summary>
    public CancellationToken Cancellation_GPT { get; set; }
    /// <summary>
    /// Reset to positive infinity for each load and stays there if no event runs.
    /// </summary>
    public double MinimumExecutedStepSeconds_GPT { get; private set; }
    public double MaximumExecutedStepSeconds_GPT { get; private set; }
    /// <summary>Enables batching of constant-flow intervals.</summary>
    public bool EnableConstantFlowSkipping_GPT { get; set; } = true;

    /// <summary>
    /// Summary of one road after a load: whether it began and ended simplified, why and when it was
    /// reactivated, and its peak observed rate in veh/h.
    /// </summary>
    public sealed record RoadApproximation_GPT(string ArcId, bool InitiallySimplified, bool SimplifiedAtEnd, string? ReactivationReason, double? ReactivationSeconds, double PeakFlowVehiclesPerHour);

    /// <summary>
    /// Counters updated by an arena and the buffers that draw from it.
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
    /// Runs the whole event simulation for one routing and returns its finished profiles. The
    /// arenas are returned in the finally block even when a check throws.
    /// </summary>
    public AggregateGltmResult Load_GPT(AggregateDynamicRouting routing)
    {
        // One stopwatch times the initialization, event loop and finalization phases in turn; it
        // is restarted between them.
        var timer = Stopwatch.StartNew();
        ArgumentNullException.ThrowIfNull(routing); var cancellation = Cancellation_GPT; cancellation.ThrowIfCancellationRequested();
        // The capacity fraction must lie in [0, 1]; 0 disables simplification.
        if (!double.IsFinite(FreeFlowCapacityFraction_GPT) || FreeFlowCapacityFraction_GPT is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(FreeFlowCapacityFraction_GPT));
        ArgumentNullException.ThrowIfNull(ReferenceMaximumFlowsVehiclesPerHour_GPT);
        if (ReferenceMaximumFlowsVehiclesPerHour_GPT.Values.Any(q => !double.IsFinite(q) || q < 0)) throw new ArgumentException("Invalid reference flow peak.");
        RoadApproximations_GPT = []; FinalSimplifiedRoadCount_GPT = ReactivatedRoadCount_GPT = InitialSimplifiedRoadCount_GPT = 0;
        // Routing must supply one interval for each gap between clock points.
        if (routing.IntervalCount != clock.Length - 1) throw new ArgumentException("Routing clock mismatch.");
        // Holds envelope fronts; Envelope_GPT's buffers draw triples of doubles from it under
        // different element names, which are the same tuple type.
        var waveArena = new NumericArena_GPT<(double TailDistance, double HeadDistance, double Speed)>();
        var curveArena = new NumericArena_GPT<double>();
        WaveBufferStatistics_GPT = waveArena.Statistics_GPT; CurveBufferStatistics_GPT = curveArena.Statistics_GPT;
        try
        {
            var nodeIds = network.Nodes.ToArray(); var indexes = nodeIds.Select((id, i) => (id, i)).ToDictionary(p => p.id, p => p.i);
            // Simplification is allowed only with fixed node steps of 1 s and a clock made of
            // whole seconds.
            var adaptiveSupported = fixedNodeSteps is not null && fixedNodeSteps.Values.All(step => Math.Abs(step - 1) < 1e-12) && clock.All(t => t == Math.Floor(t));
            // A road starts lightweight when simplification is allowed, it is neither virtual nor
            // gated, and its reference peak is at most qmax·fraction veh/h; with qmax 1800 and
            // fraction 0.1 that is 180 veh/h. The delay buffer horizon is the clock end capped
            // below int.MaxValue.
            var roads = parameters.Select((p, i) => { var tail = indexes[network.GetArc(p.ArcId).TailNodeId]; var head = indexes[network.GetArc(p.ArcId).HeadNodeId]; var gate = gates.GetValueOrDefault(p.ArcId); var lightweight = adaptiveSupported && FreeFlowCapacityFraction_GPT > 0 && p.Performance != AggregateLinkPerformance.VirtualConnector && gate is null && ReferenceMaximumFlowsVehiclesPerHour_GPT.TryGetValue(p.ArcId, out var peak) && peak <= p.Diagram.qmax / 3600 * FreeFlowCapacityFraction_GPT * 3600; return new Road_GPT(p, tail, head, gate, waveArena, curveArena, waveCapacityHints_GPT, curveCapacityHints_GPT, i, lightweight, (int)Math.Min(int.MaxValue - 3, clock[^1])); }).ToDictionary(a => a.Id);
            // The threshold is in vehicles per second, for example 0.5 veh/s · 0.1 = 0.05 veh/s.
            // The simplification test repeats the lightweight test in the same units, so the
            // simplified flag agrees with whether a delay buffer was built.
            foreach (var road in roads.Values) { road.Threshold_GPT = road.Capacity * FreeFlowCapacityFraction_GPT; road.InitiallySimplified_GPT = road.Simplified_GPT = adaptiveSupported && FreeFlowCapacityFraction_GPT > 0 && !road.Virtual && road.Gate is null && ReferenceMaximumFlowsVehiclesPerHour_GPT.TryGetValue(road.Id, out var peak) && peak <= road.Threshold_GPT * 3600; }
            InitialSimplifiedRoadCount_GPT = roads.Values.Count(road => road.Simplified_GPT);
            var incoming = new List<Road_GPT>[nodeIds.Length]; var outgoing = new List<Road_GPT>[nodeIds.Length];
            for (int i = 0; i < nodeIds.Length; i++) { incoming[i] = []; outgoing[i] = []; }
            foreach (var r in roads.Values) { incoming[r.Head].Add(r); outgoing[r.Tail].Add(r); }
            // Node construction counts the simplified incident roads, so it must follow the flags
            // set above; node i uses curve hint slots from parameters.Length·2 + 3i.
            var nodes = nodeIds.Select((id, i) => new Node_GPT(id, incoming[i].ToArray(), outgoing[i].ToArray(), maximumStep, routing.OriginVolumes[id], clock, fixedNodeSteps?.GetValueOrDefault(id), curveArena, curveCapacityHints_GPT, parameters.Length * 2 + i * 3)).ToArray();
            // Gives roads the endpoint state that KnownEntry_GPT and KnownExit_GPT extrapolate
            // from.
            foreach (var r in roads.Values) { r.TailState = nodes[r.Tail]; r.HeadState = nodes[r.Head]; }
            var gatedByNode = nodes.Select(n => n.In.Any(a => a.Gate is not null)).ToArray();
            // Entries are (node index, version) keyed by time; an entry whose version no longer
            // matches the node is dropped when dequeued.
            var heap = new PriorityQueue<(int, int), double>();
            // Constant-flow batching is used only without gates, with 1 s node steps and a
            // whole-second clock.
            bool delayOnly = gates.Count == 0 && nodes.All(n => Math.Abs(n.Step - 1.0) < 1e-12) && clock.All(t => Math.Abs(t - Math.Round(t)) < 1e-10);

            // Moves a node's next event earlier. Requests are capped at the node's next routing
            // boundary and ignored unless they fall after the node's time and before its current
            // schedule. Bumping the version makes the older heap entry stale; a node scheduled at
            // 15 and asked for 12 gets a new entry at 12, and the 15 entry is later skipped.
            void Schedule(int index, double time)
            {
                // Delay-driver nodes are run by the sweep, never through this heap path.
                var node = nodes[index]; if (node.DelayDriver_GPT) return;
                time = Math.Min(clock[node.Bin + 1], time);
                if (time <= node.Time + 1e-12 || time >= node.Scheduled) return;
                node.Scheduled = time; node.Version++; heap.Enqueue((index, node.Version), time);
            }

            // Asks a node to run at its first tick after both the current time and the given wave
            // time, and remembers that tick as a pending wake. If the node sits in a constant
            // batch that covers the tick, the batch is cut back to the tick before it, so the
            // batch ends before the change arrives.
            void WakeNode(int index, double current, double wave)
            {
                // A delay-driver node reacts only while it is inside a constant batch.
                var node = nodes[index]; if (node.DelayDriver_GPT && node.BatchUntil <= node.Time) return;
                double tick = node.NextTick_GPT(Math.Max(current, wave)); node.PendingWake = Math.Min(node.PendingWake, tick);
                if (node.BatchUntil > node.Time && tick <= node.BatchUntil + 1e-10)
                {
                    double previous = node.PreviousTick_GPT(tick);
                    node.BatchUntil = Math.Min(node.BatchUntil, Math.Max(node.Time, previous));
                    Schedule(index, previous > node.Time + 1e-10 ? previous : tick);
                    return;
                }
                Schedule(index, tick);
            }

            foreach (var (n, i) in nodes.Select((n, i) => (n, i))) if (!n.DelayDriver_GPT) Schedule(i, n.NextTick_GPT(0));
            // Mass accounting: completed counts vehicles at sinks, added counts demand released at
            // origins, deleted counts vehicles on roads (entries minus exits), and released counts
            // vehicles still waiting at origins.
            var completed = routing.LocalCompletedVolume; double added = 0, deleted = 0, released = 0, maximum = 0;
            EventCount_GPT = 0; ReusedReceivingBounds_GPT = 0; LightweightNodeUpdates_GPT = 0; SkippedClockUpdates_GPT = 0; ConstantFlowBatches_GPT = 0;
            MinimumExecutedStepSeconds_GPT = double.PositiveInfinity; MaximumExecutedStepSeconds_GPT = 0;
            InitializationSeconds_GPT = timer.Elapsed.TotalSeconds; timer.Restart();

            // Delay-driver nodes are swept together. A sentinel key (-1, 0) in the heap marks the
            // next sweep time; when it is dequeued, every driver node runs at that time in index
            // order, and the next sentinel is set from the first driver node's tick grid.
            int[] delayOnlyList = Enumerable.Range(0, nodes.Length).Where(i => nodes[i].DelayDriver_GPT).ToArray();
            // A cursor equal to the list length means no sweep is in progress.
            int delayOnlyCursor = delayOnlyList.Length; double delayOnlyClock = 0;
            if (delayOnlyList.Length > 0) heap.Enqueue((-1, 0), nodes[delayOnlyList[0]].NextTick_GPT(0));
            while (true)
            {
                (int i, int v) key; double now;
                // Pending sweep members come before the heap. Their key carries the node's current
                // version, so they pass the stale check.
                if (delayOnlyCursor < delayOnlyList.Length) { int i = delayOnlyList[delayOnlyCursor++]; key = (i, nodes[i].Version); now = delayOnlyClock; }
                else if (!heap.TryDequeue(out key, out now)) break;
                else if (key.i == -1) { delayOnlyClock = now; delayOnlyCursor = 0; if (now < clock[^1]) heap.Enqueue((-1, 0), nodes[delayOnlyList[0]].NextTick_GPT(now)); continue; }
                // Drops heap entries superseded by a later Schedule call.
                var n = nodes[key.i]; if (key.v != n.Version) continue;
                n.Scheduled = double.PositiveInfinity;
                // Clears the pending wake once the event reaches it, with a small tolerance.
                if (now >= n.PendingWake - 1e-10) n.PendingWake = double.PositiveInfinity;
                // The node is finishing a certified constant-flow batch if its batch end reaches
                // this event and lies beyond the node's last time.
                bool constantBatch = n.BatchUntil >= now - 1e-10 && n.BatchUntil > n.Time;
                // Outside a batch, a gap wider than one step is first filled with flat curve knots
                // up to the previous tick. With Time 10, Step 1 and now 15, the node idles to 14
                // and this event covers one step.
                if (!constantBatch && now - n.Time > n.Step * 1.000000001) n.AdvanceIdle_GPT(Math.Max(n.Time, n.PreviousTick_GPT(now)));
                // With Time 10, Step 1 and now 15, a batch counts 4 skipped ticks.
                if (constantBatch && now - n.Time > n.Step * 1.5) { ConstantFlowBatches_GPT++; SkippedClockUpdates_GPT += (long)Math.Round((now - n.Time) / n.Step) - 1; }
                n.BatchUntil = 0;
                while (n.Bin < clock.Length - 2 && n.Time >= clock[n.Bin + 1] - 1e-10) n.Bin++;
                // A node already at or past this time does nothing.
                var step = now - n.Time; if (step <= 0) continue;
                MinimumExecutedStepSeconds_GPT = Math.Min(MinimumExecutedStepSeconds_GPT, step); MaximumExecutedStepSeconds_GPT = Math.Max(MaximumExecutedStepSeconds_GPT, step);
                // Schedule caps every event at the next routing boundary, so crossing it means the
                // bin bookkeeping went wrong.
                if (now > clock[n.Bin + 1] + 1e-9) throw new InvalidOperationException("Local event crossed a routing boundary.");
                // Reloads the share matrix only when the node has moved into a new routing bin.
                n.Bind_GPT(routing);
                // Demand is spread evenly over its bin; 900 vehicles in a 900 s bin release 1
                // vehicle per 1 s step.
                double produced = n.Demand[n.Bin] * step / (clock[n.Bin + 1] - clock[n.Bin]); added += produced; n.Released += produced; released += produced;
                bool localFree = false;
                if (constantBatch)
                {
                    // During a batch the sending amounts are the stored per-second rates times the
                    // batch length; Ratio and Open keep their values from the last full update.
                    for (int i = 0; i < n.Sending.Length; i++) n.Sending[i] = n.FixedSendingRate[i] * step;
                    Array.Clear(n.Into);
                }
                else
                {
                    for (int r = 0; r < n.In.Length; r++)
                    {
                        // A road cannot send more than has already entered it, so the envelope's
                        // sending is capped by the known cumulative entry. A gap under a tiny
                        // relative tolerance is snapped to the entry, so round-off does not leave
                        // a small residue stuck on the road.
                        var road = n.In[r]; var knownEntry = road.KnownEntry_GPT(now); var desired = Math.Min(road.Sending_GPT(now), knownEntry);
                        if (knownEntry - desired < 1.4210854715202004E-14 * Math.Max(1, knownEntry)) desired = knownEntry;
                        // A gated road's output is limited by its gate's service over the step;
                        // otherwise it is limited by capacity times step.
                        road.SendingEligible_GPT = desired; var gate = road.Gate; var opportunity = gate?.ServiceVehicles_GPT(n.Time, now, road.Capacity * 3600) ?? road.Capacity * step;
                        // Sending is what is eligible minus what has already left, clipped to the
                        // opportunity and to zero.
                        n.Sending[r] = Math.Min(opportunity, Math.Max(0, desired - road.Exit.LastValue));
                    }
                    // The last row is the origin, which sends its whole queue of released but not
                    // yet admitted vehicles.
                    n.Sending[^1] = Math.Max(0, n.Released - n.Admitted);
                    // When every incident road is simplified, flow is split without checking
                    // receiving limits.
                    localFree = n.SimplifiedIncidentCount_GPT == n.Incident.Length;
                    if (localFree)
                    {
                        Array.Clear(n.Into);
                        for (int r = 0; r < n.In.Length + (n.HasSource_GPT ? 1 : 0); r++)
                            for (int p = n.RowStart_GPT[r]; p < n.RowStart_GPT[r + 1]; p++) { int c = n.ActiveColumns_GPT[p]; n.Into[c] += n.Sending[r] * n.Shares[r * n.Ratio.Length + c]; }
                        for (int o = 0; o < n.Out.Length; o++)
                        {
                            var road = n.Out[o]; double entryRate = n.Into[o] / step;
                            // Entering more than the remaining room (Storage minus vehicles on the
                            // road) marks an opening. Passing 1e-6 as the queue then makes
                            // Observe_GPT reactivate the road with reason queue.
                            bool opening = n.Into[o] > Math.Max(0, road.Storage - road.Entry.LastValue + road.Exit.LastValue) + 1e-10;
                            // If any outgoing road leaves free flow, the node falls back to the
                            // full merge below. Observe_GPT returns true only on the switch, so
                            // endpoint counts drop once per road.
                            if (entryRate > road.Threshold_GPT + 1e-12 | opening) { if (road.Observe_GPT(entryRate, opening ? 1e-6 : 0, now)) { nodes[road.Tail].SimplifiedIncidentCount_GPT--; nodes[road.Head].SimplifiedIncidentCount_GPT--; if (road.Head != key.i) WakeNode(road.Head, now, now); } localFree = false; }
                        }
                    }
                    if (localFree) LightweightNodeUpdates_GPT++;
                    else
                    {
                        // The extra column is the sink, whose receiving stays unlimited.
                        for (int o = 0; o < n.Out.Length + 1; o++)
                        {
                            double receiving = double.PositiveInfinity;
                            if (o < n.Out.Length)
                            {
                                var road = n.Out[o];
                                // Receiving is the backward envelope's cumulative count minus the
                                // entries so far, clipped to capacity times step; the raw count is
                                // kept for the stored supply rate.
                                double r = road.Receiving_GPT(now); n.ReceivingCounts[o] = r; receiving = Math.Min(road.Capacity * step, Math.Max(0, r - road.Entry.LastValue));
                            }
                            n.Open[o] = receiving > 0;
                            double cap = 0; for (int p = n.ColumnStart_GPT[o]; p < n.ColumnStart_GPT[o + 1]; p++) { int r = n.ActiveRows_GPT[p]; cap += n.Sending[r] * n.Shares[r * n.Ratio.Length + o]; }
                            // A column's ratio is receiving over the total offered to it, capped
                            // at 1; for example, receiving 2 against 4 offered gives 0.5. Into is
                            // cleared so the row loop below can refill it.
                            n.Ratio[o] = cap > 0 ? Math.Min(1, receiving / cap) : 1; n.Into[o] = 0;
                        }
                    }
                    if (!localFree)
                    {
                        // Stores per-second sending and supply rates, which
                        // CertifyConstantFlow_GPT compares against and a later constant batch
                        // reuses.
                        for (int r = 0; r < n.Sending.Length; r++) n.FixedSendingRate[r] = n.Sending[r] / step;
                        for (int o = 0; o < n.Out.Length; o++) n.FixedSupplyRate[o] = Math.Min(n.Out[o].Capacity, Math.Max(0, n.ReceivingCounts[o] - n.Out[o].Entry.LastValue) / step);
                    }
                }
                bool anySending = false;
                for (int r = 0; r < n.In.Length + (n.HasSource_GPT ? 1 : 0); r++)
                {
                    // An origin with nothing to send sets its admission rate to zero and moves
                    // nothing.
                    if (r == n.In.Length && n.Sending[r] == 0) { n.AdmissionRate = 0; continue; }
                    double ratio = 1; bool gateOpen = true;
                    if (!localFree)
                    {
                        for (int p = n.RowStart_GPT[r]; p < n.RowStart_GPT[r + 1]; p++)
                        {
                            // A row moves at the ratio of its most restricted active column, and
                            // it counts as open only if all its active columns are open.
                            int c = n.ActiveColumns_GPT[p]; ratio = Math.Min(ratio, n.Ratio[c]); gateOpen &= n.Open[c];
                        }
                    }
                    double send = n.Sending[r] * ratio; anySending |= send > 1e-12;
                    if (!localFree) for (int p = n.RowStart_GPT[r]; p < n.RowStart_GPT[r + 1]; p++) { int c = n.ActiveColumns_GPT[p]; n.Into[c] += send * n.Shares[r * n.Ratio.Length + c]; }
                    // Origin row: admitted vehicles leave the origin queue and the released
                    // balance.
                    if (r == n.In.Length) { n.Admitted += send; released -= send; n.AdmissionRate = send / step; continue; }
                    // A gated road also counts as closed when its gate offers no service over this
                    // step.
                    var road = n.In[r]; if (road.Gate is not null) gateOpen &= road.Gate.ServiceVehicles_GPT(n.Time, now, road.Capacity * 3600) > 0;
                    road.Opportunity_GPT(n.Time, gateOpen);
                    road.Exit.Add_GPT(now, road.Exit.LastValue + send); road.ExitRate = send / step;
                    // The vehicles that were eligible to leave but did not are passed as the
                    // queue; any residue above the recording tolerance reactivates a simplified
                    // road.
                    bool exitReactivated = road.Observe_GPT(send / step, road.SendingEligible_GPT - road.Exit.LastValue, now);
                    // A reactivated road is no longer simplified at either end, so both endpoint
                    // nodes are woken to rerun with full envelopes.
                    if (exitReactivated)
                    {
                        nodes[road.Tail].SimplifiedIncidentCount_GPT--; nodes[road.Head].SimplifiedIncidentCount_GPT--;
                        if (road.Tail != key.i) WakeNode(road.Tail, now, now);
                        if (road.Head != key.i) WakeNode(road.Head, now, now);
                    }
                    // Time of the next backward change at the road's tail: none after a
                    // reactivation, the backward free time for a simplified road, or the result of
                    // feeding the new exit rate into the backward envelope.
                    double nextBackwardEvent = exitReactivated ? double.PositiveInfinity : (road.Simplified_GPT ? n.Time + road.BackwardFree_GPT : road.Backward is null ? double.PositiveInfinity : road.Backward.Advance_GPT(n.Time, now, send / step, road.Exit.PreviousValue));
                    // A tail node that is batching must be woken before the backward wave reaches
                    // it.
                    if (EnableConstantFlowSkipping_GPT && delayOnly && nodes[road.Tail].BatchUntil > nodes[road.Tail].Time && double.IsFinite(nextBackwardEvent)) WakeNode(road.Tail, now, nextBackwardEvent);
                    deleted -= send;
                }
                for (int r = 0; r < n.Out.Length; r++)
                {
                    var road = n.Out[r];
                    double into = n.Into[r];
                    double oldEntry = road.Entry.LastValue;
                    road.Entry.Add_GPT(now, oldEntry + into); road.EntryRate = into / step;
                    bool entryBlockUpstream = road.Observe_GPT(into / step, 0, now);
                    // Time when the new entry rate reaches the head; simplified roads use the
                    // free-flow time.
                    double nextForwardEvent = entryBlockUpstream ? double.PositiveInfinity : (road.Simplified_GPT ? n.Time + road.Free : road.Forward is null ? n.Time + road.Free : road.Forward.Advance_GPT(n.Time, now, into / step, oldEntry));
                    deleted += into;
                    if (entryBlockUpstream) { nodes[road.Tail].SimplifiedIncidentCount_GPT--; nodes[road.Head].SimplifiedIncidentCount_GPT--; if (road.Tail != key.i) WakeNode(road.Tail, now, now); if (road.Head != key.i) WakeNode(road.Head, now, now); }
                    // Delay-driver heads that are not batching are reached by the sweep.
                    var head = nodes[road.Head]; if (head.DelayDriver_GPT && head.BatchUntil <= head.Time) continue;
                    // The head is woken only when something entered, or while it is batching under
                    // constant-flow skipping. Without skipping, its pending wake is merged and
                    // scheduled directly.
                    if (into > 1e-12 || (EnableConstantFlowSkipping_GPT && delayOnly && head.BatchUntil > head.Time)) { if (double.IsFinite(nextForwardEvent)) { if (EnableConstantFlowSkipping_GPT && delayOnly) WakeNode(road.Head, now, nextForwardEvent); else { double target = head.NextTick_GPT(Math.Max(now, nextForwardEvent)); head.PendingWake = Math.Min(head.PendingWake, target); Schedule(road.Head, head.PendingWake); } } }
                }
                // The sink column holds the vehicles that completed their trip at this node.
                completed += n.Into[^1];
                if (n.HasSource_GPT) { n.Queue.Add_GPT(now, Math.Max(0, n.Released - n.Admitted)); n.Departures.Add_GPT(now, n.Released); n.Admissions.Add_GPT(now, n.Admitted); }
                // After the node time advances, every incident road must hold between zero and its
                // Storage vehicles within the recording tolerance; the extrapolated counts cover
                // ends that are still batching.
                n.Time = now; foreach (var road in n.Incident) { double storage = road.KnownEntry_GPT(now) - road.KnownExit_GPT(now); if (!double.IsFinite(storage) || storage < -RecordingToleranceVehicles_GPT || storage > road.Storage + RecordingToleranceVehicles_GPT) throw new InvalidOperationException($"Local GLTM storage violation on {road.Id}: {storage:R}/{road.Storage:R} at {now:R}."); }
                // Initial completed plus added must equal completed plus vehicles on roads plus
                // vehicles waiting at origins. For example, 100 added and 30 completed leave 70
                // split between roads and origin queues.
                double mass = Math.Abs(routing.LocalCompletedVolume + added - completed - deleted - released); maximum = Math.Max(maximum, mass); if (mass > RecordingToleranceVehicles_GPT * Math.Max(1, added)) throw new InvalidOperationException("Local GLTM lost mass.");
                EventCount_GPT++;
                // The mask checks cancellation once every 4096 events.
                if ((EventCount_GPT & 4095) == 0) { cancellation = Cancellation_GPT; cancellation.ThrowIfCancellationRequested(); }
                if (EventCount_GPT % 1000000 == 0) Progress_GPT?.Invoke(EventCount_GPT, now);
                // At the clock end a node is not rescheduled.
                if (now >= clock[^1]) continue;
                while (n.Bin < clock.Length - 2 && now >= clock[n.Bin + 1] - 1e-10) n.Bin++;
                // A delay-driver node with any simplified road left is resumed by the sweep.
                if (n.DelayDriver_GPT && n.SimplifiedIncidentCount_GPT > 0) continue;
                // An active node, meaning one that is gated, has demand in its bin, moved
                // vehicles, has a queue or has incoming sending, runs again at its next tick. If
                // constant-flow batching is on, it may instead jump ahead to a certified end.
                if ((gatedByNode[key.i] || n.Demand[n.Bin] > 0) | anySending || n.Released - n.Admitted > 1e-10 || n.HasIncomingSending_GPT())
                {
                    double resumeAt = EnableConstantFlowSkipping_GPT && delayOnly ? CertifyConstantFlow_GPT(n, clock) : now;
                    // A batch is used only when it saves more than one tick.
                    if (resumeAt > now + n.Step * 1.5) { n.BatchUntil = resumeAt; Schedule(key.i, resumeAt); }
                    else Schedule(key.i, n.NextTick_GPT(now));
                    continue;
                }
                // An idle node sleeps until a pending wake, the next sending knot of any
                // non-virtual inbound road, or its routing boundary, whichever comes first.
                double sleepUntil = n.PendingWake;
                foreach (var inbound in n.In) if (!inbound.Virtual) sleepUntil = Math.Min(sleepUntil, n.NextTick_GPT(inbound.NextSendingKnot_GPT(now)));
                Schedule(key.i, Math.Min(sleepUntil, clock[n.Bin + 1]));
            }
            EventLoopSeconds_GPT = timer.Elapsed.TotalSeconds; timer.Restart();
            // Curves are closed at the clock end before they are read out.
            var roadAssignment = roads.Values.ToDictionary(a => a.Id, a => a.Entry.Finish_GPT(clock[^1]));
            var roadExitAssignment = new Dictionary<string, PiecewiseAffineProfile>();
            var roadExitOpenings = new Dictionary<string, IReadOnlyList<bool>>();
            foreach (var old in roads.Values) { var (profile, openings) = old.ExitWithOpportunities_GPT(clock[^1]); roadExitAssignment.Add(old.Id, profile); roadExitOpenings.Add(old.Id, openings); }
            var queue = nodes.ToDictionary(n => n.Id, n => n.Queue.Finish_GPT(clock[^1]));
            var outflow = nodes.ToDictionary(n => n.Id, n => n.Departures.Finish_GPT(clock[^1]));
            var admission = nodes.ToDictionary(n => n.Id, n => n.Admissions.Finish_GPT(clock[^1]));
            var scheduled = routing.OriginVolumes.Values.Sum(p => p.Sum());
            // Every vehicle in the routing's origin volumes must have been released by the clock
            // end.
            if (Math.Abs(added - scheduled) > RecordingToleranceVehicles_GPT * Math.Max(1, scheduled)) throw new InvalidOperationException($"Local GLTM did not release all scheduled demand: {added:R} of {scheduled:R}.");
            StoredKnots_GPT = roadAssignment.Values.Sum(p => (long)p.Times.Count) + roadExitAssignment.Values.Sum(p => (long)p.Times.Count) + queue.Values.Sum(p => (long)p.Times.Count) + outflow.Values.Sum(p => (long)p.Times.Count) + admission.Values.Sum(p => (long)p.Times.Count);
            AggregateGltmResult result = AggregateGltmResultFactory_GPT.Create_GPT(roadAssignment, roadExitAssignment, queue, outflow, admission, completed, Math.Max(0, released), Math.Max(0, deleted), maximum, added + routing.LocalCompletedVolume,
                roads.Values.ToDictionary(a => a.Id, a => a.Free), roadExitOpenings);
            RoadApproximations_GPT = roads.Values.Select(road => new RoadApproximation_GPT(road.Id, road.InitiallySimplified_GPT, road.Simplified_GPT, road.ReactivationReason_GPT, road.ReactivationSeconds_GPT, road.PeakFlowVehiclesPerHour_GPT)).ToArray();
            NonlinearRoadsConstructed_GPT = roads.Values.Count(road => road.Forward is not null);
            // Counts come from the active delay buffer, or from the peak saved when the road was
            // reactivated.
            PeakInFlightKnots_GPT = roads.Values.Sum(road => (long)(road.Delay_GPT?.PeakKnots_GPT ?? road.PeakDelayKnots_GPT));
            InFlightAllocatedSlots_GPT = roads.Values.Sum(road => (long)(road.Delay_GPT?.AllocatedSlots_GPT ?? 0));
            FinalSimplifiedRoadCount_GPT = roads.Values.Count(road => road.Simplified_GPT);
            ReactivatedRoadCount_GPT = roads.Values.Count(road => road.ReactivationReason_GPT is not null);
            FinalizationSeconds_GPT = timer.Elapsed.TotalSeconds;
            return result;
        }
        finally { try { waveArena.ReturnAll_GPT(); } finally { curveArena.ReturnAll_GPT(); } }
    }

    /// <summary>
    /// Returns how far the node's current flows provably stay constant, or the node's time when no
    /// batch can be certified. It requires current shares, a 1 s step and no simplified incident
    /// road. The end is bounded by the routing boundary and by the next knot of every incoming
    /// forward and outgoing backward envelope, then rounded down to the tick grid.
    /// </summary>
    private static double CertifyConstantFlow_GPT(Node_GPT n, double[] clock)
    {
        if (n.bound != n.Bin || Math.Abs(n.Step - 1) > 1e-12) return n.Time;
        if (n.SimplifiedIncidentCount_GPT > 0) return n.Time;
        var step = n.Step; var end = clock[n.Bin + 1]; var start = n.Time;
        // Virtual roads have no envelopes, so any virtual road prevents batching.
        foreach (var road in n.In) { if (road.Virtual) return start; end = Math.Min(end, road.Forward!.NextKnot_GPT(start)); }
        foreach (var road in n.Out) { if (road.Virtual) return start; end = Math.Min(end, road.Backward!.NextKnot_GPT(start)); }
        // With a bin starting at 0 and end 107.6, the end is rounded down to 107.
        end = clock[n.Bin] + Math.Floor((end - clock[n.Bin]) / step + 1e-10) * step;
        // A batch must cover at least two ticks.
        if (end < start + 2 * step - 1e-10) return start;
        if (ConstantSpan_GPT(n, clock, end)) return end;
        int lower = 1, upper = (int)Math.Round((end - start) / step);
        // Binary search for the largest tick count k whose span stays constant, trying the upper
        // middle each round. With start 100 and end 110 after a failed full check, it tries k = 5,
        // then narrows.
        while (lower < upper) { int candidate = (lower + upper + 1) / 2; if (ConstantSpan_GPT(n, clock, start + candidate * step)) lower = candidate; else upper = candidate - 1; }
        // A single tick is no batch, so that case returns the start.
        return lower <= 1 ? start : start + lower * step;
    }

    /// <summary>
    /// Tests whether the node's flows stay equal to its stored rates from its time up to the given
    /// end. Only the first and last tick of the span are checked for each incoming road, each
    /// outgoing road and the origin.
    /// </summary>
    private static bool ConstantSpan_GPT(Node_GPT n, double[] clock, double until)
    {
        double start = n.Time, step = n.Step, interval = until - start;
        foreach (var road in n.In)
        {
            int index = Array.IndexOf(n.In, road);
            // Characteristics are linear on every uniform local interval.  The first
            // and last knots prove the constant plateau without eagerly materialising
            // every knot of a long constant batch.
            var (entryAtStart, receivingRate) = road.Forward!.Affine_GPT(start);
            // Net sending at the first tick and at the last tick, where the exit is assumed to
            // keep its current rate for all ticks before the last.
            var firstNetSending = entryAtStart + receivingRate * step - road.Exit.LastValue;
            var lastNetSending = entryAtStart + receivingRate * interval - road.Exit.LastValue - road.ExitRate * (interval - step);
            // The envelope's projected entry must not run ahead of the entry implied by the tail
            // continuing at its current entry rate.
            if (entryAtStart + receivingRate * step > road.ContinuedEntry_GPT(start) + 1e-11 || entryAtStart + receivingRate * interval > road.ContinuedEntry_GPT(until - step) + 1e-11) return false;
            if (!ConstantClipped_GPT(firstNetSending, lastNetSending, road.Capacity * step, n.FixedSendingRate[index] * step)) return false;
        }
        for (int o = 0; o < n.Out.Length; o++)
        {
            var road = n.Out[o]; var (entryAtStart, supplyRate) = road.Backward!.Affine_GPT(start);
            var firstReceiving = entryAtStart + supplyRate * step - road.Entry.LastValue;
            var lastReceiving = entryAtStart + supplyRate * interval - road.Entry.LastValue - road.EntryRate * (interval - step);
            if (!ConstantClipped_GPT(firstReceiving, lastReceiving, road.Capacity * step, n.FixedSupplyRate[o] * step)) return false;
            // Each outgoing road must stay open, or stay closed, at both ends of the span.
            if (firstReceiving > 0 != n.Open[o] || lastReceiving > 0 != n.Open[o]) return false;
        }
        double remainingDemand = n.Demand[n.Bin] / (clock[n.Bin + 1] - clock[n.Bin]), requeued = n.Released - n.Admitted;
        // Origin check: the queue plus one tick of demand must match the stored origin rate at the
        // first tick, and again at the last tick after the earlier ticks were admitted at the
        // current admission rate.
        return Near_GPT(requeued + remainingDemand * step, n.FixedSendingRate[^1] * step) && Near_GPT(requeued + remainingDemand * interval - n.AdmissionRate * (interval - step), n.FixedSendingRate[^1] * step);
    }

    /// <summary>
    /// Relative tolerance with a floor of 1: values near 1e6 may differ by up to 0.1, values below
    /// 1 by 1e-13.
    /// </summary>
    private static bool Near_GPT(double a, double b) => Math.Abs(a - b) <= 1e-13 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
    /// <summary>
    /// Both ends, clipped to [0, cap], must equal the expected per-tick amount.
    /// </summary>
    private static bool ConstantClipped_GPT(double first, double last, double cap, double expected) => Near_GPT(Math.Clamp(first, 0, cap), expected) && Near_GPT(Math.Clamp(last, 0, cap), expected);

    /// <summary>
    /// Mutable state for one node. Rows of Shares are the incoming roads plus a final origin row,
    /// and columns are the outgoing roads plus a final sink column.
    /// </summary>
    private sealed class Node_GPT
    {
        public readonly string Id; public readonly Road_GPT[] In, Out, Incident; public readonly Curve_GPT Queue, Departures, Admissions;
        private readonly double[] clock; public readonly double Step; public readonly double[] Demand; public readonly bool HasSource_GPT;
        public readonly double[] Shares, Sending, Ratio, Into, FixedSendingRate, FixedSupplyRate, ReceivingCounts, TickUnits;
        /// <summary>
        /// RowStart and ActiveColumns list the positive-share columns of each row; ColumnStart and
        /// ActiveRows list the rows feeding each column.
        /// </summary>
        public readonly int[] TickPieces, RowStart_GPT, ColumnStart_GPT, ActiveRows_GPT, ActiveColumns_GPT;
        public readonly bool[] Open;
        public double Time, Released, Admitted, BatchUntil, AdmissionRate;
        public double Scheduled = double.PositiveInfinity, PendingWake = double.PositiveInfinity;
        /// <summary>
        /// bound starts at -1, so the first Bind_GPT always loads bin 0.
        /// </summary>
        public int Bin, Version, bound = -1, SimplifiedIncidentCount_GPT;
        public readonly bool DelayDriver_GPT;
        /// <summary>
        /// The step is the fixed node step when given; otherwise it is the smallest incident
        /// MinimumTime or the maximum step, times a factor just under 1. A delay driver has at
        /// least one incident road, all of them simplified at construction.
        /// </summary>
        public Node_GPT(string id, Road_GPT[] incoming, Road_GPT[] outgoing, double maximum, IReadOnlyList<double> demand, double[] clock, double? fixedStep, NumericArena_GPT<double> arena, int[] hints, int hintIndex) { Queue = new(arena, hints, hintIndex); Departures = new(arena, hints, hintIndex + 1); Admissions = new(arena, hints, hintIndex + 2); this.clock = clock; Id = id; In = incoming; Out = outgoing; Incident = incoming.Concat(outgoing).ToArray(); SimplifiedIncidentCount_GPT = Incident.Count(road => road.Simplified_GPT); DelayDriver_GPT = SimplifiedIncidentCount_GPT == Incident.Length && Incident.Length != 0; Demand = demand.ToArray(); HasSource_GPT = Demand.Any(v => v != 0); Step = fixedStep ?? incoming.Concat(outgoing).Select(a => a.MinimumTime).Append(maximum).Min() * .999999999999;
            Sending = new double[In.Length + 1]; Ratio = new double[Out.Length + 1]; Into = new double[Out.Length + 1]; Open = new bool[Out.Length + 1]; FixedSendingRate = new double[In.Length + 1]; FixedSupplyRate = new double[Out.Length];
            Shares = new double[Sending.Length * Ratio.Length]; ReceivingCounts = new double[Out.Length]; RowStart_GPT = new int[Sending.Length + 1]; ColumnStart_GPT = new int[Ratio.Length + 1]; ActiveRows_GPT = new int[Shares.Length]; ActiveColumns_GPT = new int[Shares.Length]; TickPieces = new int[clock.Length - 1]; TickUnits = new double[clock.Length - 1];
            // Each bin is cut into equal ticks no longer than the step: a 900 s bin with step 0.7
            // gives 1286 pieces of about 0.6998 s.
            for (int k = 0; k < TickUnits.Length; k++) { var span = clock[k + 1] - clock[k]; TickPieces[k] = (int)Math.Ceiling(span / Step); TickUnits[k] = span / TickPieces[k]; }
        }
        /// <summary>
        /// Only incoming roads count; the origin row is ignored.
        /// </summary>
        public bool HasIncomingSending_GPT() { for (int i = 0; i < In.Length; i++) if (Sending[i] > 1e-10) return true; return false; }
        /// <summary>
        /// Returns the first tick strictly after the given time (with a 1e-9 tolerance), or the bin
        /// end. With unit 1 in bin [0, 900), both 3 and 3.2 give 4.
        /// </summary>
        public double NextTick_GPT(double after)
        {
            if (after >= clock[^1] - 1e-10) return clock[^1];
            // The current bin is reused when it contains the time; a hit on a clock point keeps
            // that point's index as the bin.
            int bin = after >= clock[Bin] && after < clock[Bin + 1] ? Bin : Array.BinarySearch(clock, after); if (bin < 0) bin = ~bin - 1; bin = Math.Min(bin, clock.Length - 2);
            int pieces = TickPieces[bin]; double unit = TickUnits[bin];
            int candidate = (int)Math.Floor((after - clock[bin]) / unit + 1e-9) + 1;
            return candidate < pieces ? clock[bin] + candidate * unit : clock[bin + 1];
        }
        /// <summary>
        /// Returns the time minus one tick unit of its bin, floored at the bin start, without
        /// rounding to the grid. A time on a clock point uses the bin before it: with clock {0,
        /// 900} and unit 1, 900 gives 899.
        /// </summary>
        public double PreviousTick_GPT(double time)
        {
            int index = Array.BinarySearch(clock, time);
            if (index >= 0) index = Math.Max(0, index - 1); else index = ~index - 1;
            double unit = TickUnits[index]; return Math.Max(clock[index], time - unit);
        }
        /// <summary>
        /// Loads the share matrix for the current bin and builds the row and column index lists of
        /// its positive shares; each row must sum to 1 within 1e-8.
        /// </summary>
        public void Bind_GPT(AggregateDynamicRouting routing)
        {
            if (bound == Bin) return;
            bound = Bin;
            int n = 0;
            for (int r = 0; r < Sending.Length; r++)
            {
                RowStart_GPT[r] = n; double sum = 0;
                for (int c = 0; c < Ratio.Length; c++)
                {
                    // The last row and the last column use an empty id instead of a road id.
                    double share = routing.GetShare(Id, r == In.Length ? "" : In[r].Id, c == Out.Length ? "" : Out[c].Id, Bin);
                    Shares[r * Ratio.Length + c] = share; if (share > 0) ActiveColumns_GPT[n++] = c; sum += share;
                }
                if (Math.Abs(sum - 1) > 1e-8) throw new InvalidOperationException("Routing row is not normalized.");
            }
            RowStart_GPT[Sending.Length] = n; n = 0;
            for (int c = 0; c < Ratio.Length; c++)
            {
                ColumnStart_GPT[c] = n;
                // The origin row joins a column's list only when the node has demand.
                for (int r = 0; r < Sending.Length; r++) if ((r < In.Length || HasSource_GPT) && Shares[r * Ratio.Length + c] > 0) ActiveRows_GPT[n++] = r;
            }
            ColumnStart_GPT[Ratio.Length] = n;
        }
        /// <summary>
        /// Adds flat knots at the given time to every curve the node writes, so the curves stay
        /// constant over the idle span, then moves the node time there.
        /// </summary>
        public void AdvanceIdle_GPT(double time)
        {
            foreach (var road in In) road.Exit.Add_GPT(time, road.Exit.LastValue);
            foreach (var road in Out) road.Entry.Add_GPT(time, road.Entry.LastValue);
            if (HasSource_GPT) { Queue.Add_GPT(time, Queue.LastValue); Departures.Add_GPT(time, Departures.LastValue); Admissions.Add_GPT(time, Admissions.LastValue); }
            Time = time;
        }
    }

    /// <summary>
    /// One road's state: cumulative entry and exit curves, and either a fixed-delay buffer while
    /// simplified or forward and backward envelopes.
    /// </summary>
    private sealed class Road_GPT
    {
        public readonly FixedSignalGate_GPT? Gate;
        private readonly AggregateGltmArc physical_GPT; private readonly NumericArena_GPT<(double TailDistance, double HeadDistance, double Speed)> waves_GPT;
        private readonly int[] waveHints_GPT;
        private readonly int arcIndex_GPT;
        public readonly string Id;
        /// <summary>
        /// Capacity is in vehicles per second, Storage in vehicles, Free and MinimumTime in
        /// seconds. A 500 m road with vmax 50 gets Free 36 s, and with kmax 150 it gets Storage 75.
        /// </summary>
        public readonly double Capacity, Storage, Free, MinimumTime;
        public readonly int Tail, Head;
        public readonly Curve_GPT Entry, Exit;
        public Envelope_GPT? Forward, Backward;
        public readonly bool Virtual;
        public double EntryRate, ExitRate;
        public Node_GPT TailState = null!, HeadState = null!;
        public bool InitiallySimplified_GPT;
        public bool Simplified_GPT;
        public double Threshold_GPT;
        public double SendingEligible_GPT;
        public double PeakFlowVehiclesPerHour_GPT;
        public string? ReactivationReason_GPT;
        public double? ReactivationSeconds_GPT;
        public double BackwardFree_GPT, ReceivingFloor_GPT;
        /// <summary>
        /// Opening status changes over time, starting open at 0.
        /// </summary>
        private readonly List<(double Time, bool Open)> openings = [new(0, true)];
        public FixedDelayTransitBuffer_GPT? Delay_GPT;
        public int PeakDelayKnots_GPT;

        /// <summary>
        /// Adds the extrapolated entry while the tail node is inside a batch that reaches this
        /// time.
        /// </summary>
        public double KnownEntry_GPT(double time) => Entry.LastValue + (TailState.BatchUntil >= time && time > TailState.Time ? EntryRate * (time - TailState.Time) : 0);
        public double KnownExit_GPT(double time) => Exit.LastValue + (HeadState.BatchUntil >= time && time > HeadState.Time ? ExitRate * (time - HeadState.Time) : 0);
        /// <summary>
        /// Extrapolates entry at the current rate without checking any batch.
        /// </summary>
        public double ContinuedEntry_GPT(double time) => Entry.LastValue + EntryRate * Math.Max(0, time - TailState.Time);

        /// <summary>
        /// Builds both envelopes on first need; virtual roads never get them.
        /// </summary>
        private void FullState_GPT()
        {
            if (Virtual || Forward is not null) return;
            var diagram = new FundamentalDiagramKernel_GPT(physical_GPT.Diagram);
            Forward = new Envelope_GPT(physical_GPT.LengthMetres, diagram, false, waves_GPT, waveHints_GPT, arcIndex_GPT * 2);
            Backward = new Envelope_GPT(physical_GPT.LengthMetres, diagram, true, waves_GPT, waveHints_GPT, arcIndex_GPT * 2 + 1);
        }

        /// <summary>
        /// Records the peak rate and, on a simplified road, reactivates it if the queue exceeds the
        /// recording tolerance or the rate exceeds the threshold. The envelopes must exist before
        /// the recorded curves are replayed into them, and recording-only mode ends first, so later
        /// knots use exact merging.
        /// </summary>
        public bool Observe_GPT(double rate, double queued, double time)
        {
            PeakFlowVehiclesPerHour_GPT = Math.Max(PeakFlowVehiclesPerHour_GPT, rate * 3600);
            if (!Simplified_GPT) return false;
            string? reason = queued > RecordingToleranceVehicles_GPT ? "queue" : rate > Threshold_GPT + 1e-12 ? "capacity-threshold" : null;
            if (reason is null) return false;
            Simplified_GPT = false; ReactivationReason_GPT = reason; ReactivationSeconds_GPT = time; FullState_GPT();
            Entry.RecordingOnly_GPT = Exit.RecordingOnly_GPT = false;
            Entry.Replay_GPT(Forward!); Exit.Replay_GPT(Backward!);
            // The delay buffer's peak is saved before the buffer is dropped from the road and its
            // entry curve.
            PeakDelayKnots_GPT = Delay_GPT!.PeakKnots_GPT; Delay_GPT = null; Entry.Delay_GPT = null;
            return true;
        }
        /// <summary>
        /// Next change in sending: the next arrival in the delay buffer while simplified, else the
        /// forward envelope's next knot.
        /// </summary>
        public double NextSendingKnot_GPT(double time) => Simplified_GPT ? Delay_GPT!.NextArrival_GPT(time) : Forward!.NextKnot_GPT(time);

        public Road_GPT(AggregateGltmArc p, int tail, int head, FixedSignalGate_GPT? gate, NumericArena_GPT<(double TailDistance, double HeadDistance, double Speed)> waveArena, NumericArena_GPT<double> curveArena, int[] waveHints, int[] curveHints, int arcIndex, bool lightweight, int horizon)
        {
            // MinimumTime uses the faster of vmax and jwav, so node steps stay below both the
            // forward and the backward traversal times.
            Gate = gate; Id = p.ArcId; Tail = tail; Head = head; var d = p.Diagram; Virtual = p.Performance == AggregateLinkPerformance.VirtualConnector; Capacity = Virtual ? double.PositiveInfinity : d.qmax / 3600; Storage = Virtual ? double.PositiveInfinity : p.LengthMetres * d.kmax / 1000; ReceivingFloor_GPT = Storage; Free = p.LengthMetres * 3.6 / d.vmax; BackwardFree_GPT = p.LengthMetres * 3.6 / d.jwav; MinimumTime = Virtual ? Free : p.LengthMetres * 3.6 / Math.Max(d.vmax, d.jwav);
            physical_GPT = p;
            waves_GPT = waveArena;
            waveHints_GPT = waveHints;
            arcIndex_GPT = arcIndex;
            // Only lightweight roads get a delay buffer of length Free over the given horizon.
            Delay_GPT = lightweight ? new FixedDelayTransitBuffer_GPT(Free, horizon) : null;
            // The entry curve feeds every added point into the delay buffer.
            Entry = new(curveArena, curveHints, arcIndex * 2) { RecordingOnly_GPT = lightweight, Delay_GPT = Delay_GPT };
            Exit = new(curveArena, curveHints, arcIndex * 2 + 1) { RecordingOnly_GPT = lightweight };
            if (!lightweight) FullState_GPT();
        }
        /// <summary>
        /// A virtual road sends what entered Free seconds earlier.
        /// </summary>
        public double Sending_GPT(double time) => Virtual ? Entry.Value_GPT(Math.Max(0, time - Free)) : Simplified_GPT ? Delay_GPT!.EligibleOnUnitClock_GPT(time) : Forward!.Value_GPT(time);
        public double Receiving_GPT(double time)
        {
            if (Virtual) return double.PositiveInfinity;
            // A simplified road can take up to Storage vehicles beyond its exits so far.
            return Simplified_GPT ? Storage + Exit.LastValue : Backward!.Value_GPT(time);
        }
        /// <summary>
        /// Only changes are stored, so the list alternates.
        /// </summary>
        public void Opportunity_GPT(double time, bool open) { if (openings[^1].Open != open) openings.Add((time, open)); }

        /// <summary>
        /// Returns the exit profile with the opening change times merged in as knots, and an open
        /// flag for each merged segment. With knots {0, 10} and a change at 4, the knots become {0,
        /// 4, 10} with the value at 4 interpolated.
        /// </summary>
        public (PiecewiseAffineProfile Profile, IReadOnlyList<bool> Openings) ExitWithOpportunities_GPT(double end)
        {
            var flows = Exit.Finish_GPT(end); var knots = flows.Times; var values = flows.Values;
            // Without changes, every segment takes the initial status.
            if (openings.Count == 1) { var all = new bool[flows.Times.Count - 1]; Array.Fill(all, openings[0].Open); return (flows, all); }
            int merged = 0;
            // The first pass counts distinct times across both sorted lists so the arrays can be
            // sized.
            for (int a = 0, b = 0; a < knots.Count || b < openings.Count;) { double next = Math.Min(a < knots.Count ? knots[a] : double.PositiveInfinity, b < openings.Count ? openings[b].Time : double.PositiveInfinity); while (a < knots.Count && knots[a] == next) a++; while (b < openings.Count && openings[b].Time == next) b++; merged++; }
            var mergedKnots = new double[merged]; var mergedValues = new double[merged]; var mergedOpenings = new bool[merged - 1];
            for (int a = 0, b = 0, leftIndex = 0, status = 0, m = 0; m < merged; m++)
            {
                double next = Math.Min(a < knots.Count ? knots[a] : double.PositiveInfinity, b < openings.Count ? openings[b].Time : double.PositiveInfinity);
                while (a < knots.Count && knots[a] == next) a++;
                while (b < openings.Count && openings[b].Time == next) b++;
                while (leftIndex + 1 < knots.Count && knots[leftIndex + 1] <= next) leftIndex++;
                mergedKnots[m] = next;
                // Times that are not exit knots take the value on the segment that contains them.
                mergedValues[m] = knots[leftIndex] == next ? values[leftIndex] : values[leftIndex] + (values[leftIndex + 1] - values[leftIndex]) * ((next - knots[leftIndex]) / (knots[leftIndex + 1] - knots[leftIndex]));
                while (status + 1 < openings.Count && openings[status + 1].Time <= next) status++; if (m < mergedOpenings.Length) mergedOpenings[m] = openings[status].Open;
            }
            return (new PiecewiseAffineProfile(mergedKnots, mergedValues), mergedOpenings);
        }
    }

    /// <summary>
    /// Piecewise-affine cumulative curve, starting at (0, 0), that merges a new point into the last
    /// knot when the three points stay on a line.
    /// </summary>
    private sealed class Curve_GPT
    {
        private readonly NumericBuffer_GPT<double> times, values; private double lastTime, penultimateTime, penultimateValue, anchoredRecordingRate_GPT;
        public bool RecordingOnly_GPT; public FixedDelayTransitBuffer_GPT? Delay_GPT;
        public Curve_GPT(NumericArena_GPT<double> arena, int[] hints, int hintIndex) { times = new(arena, hints, hintIndex); values = new(arena, hints, hintIndex); times.Add_GPT(0); values.Add_GPT(0); }
        public double LastValue { get; private set; }
        public double PreviousValue { get; private set; }
        /// <summary>Stores the event-clock segment and its affine value for streaming replay.</summary>
        public void Add_GPT(double time, double value)
        {
            PreviousValue = LastValue;
            // A repeat of the same time with almost the same value is ignored; any other
            // non-increasing time throws.
            if (time <= lastTime) { if (time == lastTime && Math.Abs(value - LastValue) < 1e-9) return; throw new InvalidOperationException("Curve time did not increase."); }
            // The delay buffer sees every point before merging.
            Delay_GPT?.EnterOnUnitClock_GPT(time, value);
            if (RecordingOnly_GPT && times.Count > 1)
            {
                // In recording-only mode, points within the recording tolerance of the line
                // anchored at the penultimate knot just move the last knot.
                double affine = penultimateValue + anchoredRecordingRate_GPT * (time - penultimateTime);
                if (Math.Abs(value - affine) <= RecordingToleranceVehicles_GPT)
                {
                    times.ReplaceLast_GPT(time); values.ReplaceLast_GPT(value); lastTime = time; LastValue = value; return;
                }
            }
            // An exact-mode merge applies when the last knot lies on the line from the penultimate
            // knot to the new point: (0,0), (1,1) plus (2,2) becomes (0,0), (2,2).
            if (!RecordingOnly_GPT && times.Count > 1 && Math.Abs(penultimateValue + (value - penultimateValue) * (lastTime - penultimateTime) / (time - penultimateTime) - LastValue) <= 1e-10) { times.ReplaceLast_GPT(time); values.ReplaceLast_GPT(value); lastTime = time; LastValue = value; return; }
            // The anchor rate comes from the last knot to the new one and is kept for later
            // recording-only tests.
            anchoredRecordingRate_GPT = (value - LastValue) / (time - lastTime);
            penultimateTime = lastTime; penultimateValue = LastValue; times.Add_GPT(time); values.Add_GPT(value);
            lastTime = time; LastValue = value;
        }
        public double Value_GPT(double time)
        {
            // The curve is treated as flat after its last knot.
            if (time >= lastTime) return LastValue;
            int index = times.BinarySearch_GPT(time);
            if (index >= 0) return values[index];
            index = ~index - 1;
            return values[index] + (values[index + 1] - values[index]) * (time - times[index]) / (times[index + 1] - times[index]);
        }
        /// <summary>
        /// Like Value_GPT, but it walks from a remembered index, which is cheap for queries that
        /// advance step by step.
        /// </summary>
        public double CachedValue_GPT(double time, ref int cursor)
        {
            if (time >= lastTime) { cursor = times.Count - 1; return LastValue; }
            int index = Math.Min(cursor, times.Count - 1);
            while (index > 0 && times[index] > time) index--;
            while (index + 1 < times.Count && times[index + 1] <= time) index++;
            cursor = index;
            if (times[index] == time) return values[index];
            return values[index] + (values[index + 1] - values[index]) * (time - times[index]) / (times[index + 1] - times[index]);
        }
        /// <summary>
        /// Returns the first knot strictly after the time, 0 for negative times, and infinity past
        /// the end.
        /// </summary>
        public double NextTime_GPT(double time)
        {
            if (time < 0) return 0;

            int index = times.BinarySearch_GPT(time);
            index = index >= 0 ? index + 1 : ~index;
            return index < times.Count ? times[index] : double.PositiveInfinity;
        }
        /// <summary>
        /// Feeds the recorded curve into an envelope in 1 s chunks, each with its average rate and
        /// its starting value.
        /// </summary>
        public void Replay_GPT(Envelope_GPT envelope)
        {
            int cachedCursor = 0;
            for (double time = 0, last = lastTime; time < last; time = Math.Min(last, time + 1))
            {
                double next = Math.Min(last, time + 1), start = CachedValue_GPT(time, ref cachedCursor), end = CachedValue_GPT(next, ref cachedCursor);
                envelope.Advance_GPT(time, next, (end - start) / (next - time), start);
            }
        }
        public PiecewiseAffineProfile Finish_GPT(double end)
        {
            // Extends the curve flat to the end before the buffers are exposed.
            if (lastTime < end) Add_GPT(end, LastValue);
            return new(times.Segment_GPT(), values.Segment_GPT());
        }
    }

    /// <summary>
    /// Hands out fixed-size regions of large slabs rented from the shared array pool. Released
    /// regions are reused only by requests of the same size, and everything is returned at once.
    /// </summary>
    private sealed class NumericArena_GPT<T> where T : struct
    {
        private const int SlabElements_GPT = 64 * 1024;
        private readonly List<T[]> slabs = []; private readonly Dictionary<int, Stack<Segment_GPT>> free = [];
        private T[]? current; private int used; private bool returned;
        public BufferStatistics_GPT Statistics_GPT { get; } = new();
        /// <summary>
        /// Only types without references are accepted.
        /// </summary>
        public NumericArena_GPT() { if (RuntimeHelpers.IsReferenceOrContainsReferences<T>()) throw new InvalidOperationException("Numeric arenas cannot contain references."); }
        public Segment_GPT Rent_GPT(int capacity)
        {
            if (returned) throw new ObjectDisposedException(nameof(NumericArena_GPT<T>));
            // A recycled region of exactly this size is preferred.
            if (free.TryGetValue(capacity, out var pool) && pool.Count > 0) return pool.Pop();
            if (current is null || current.Length - used < capacity)
            {
                // A new slab holds at least 64K elements or the request, whichever is larger; any
                // space left in the previous slab stays unused. If recording the slab fails, it
                // goes straight back to the pool.
                var slab = ArrayPool<T>.Shared.Rent(Math.Max(SlabElements_GPT, capacity)); try { slabs.Add(slab); } catch { ArrayPool<T>.Shared.Return(slab); throw; } current = slab; used = 0;
                Statistics_GPT.SlabsRented_GPT++; Statistics_GPT.RentedElements_GPT += slab.Length;
            }
            var result = new Segment_GPT(current, used, capacity); used += capacity; return result;
        }
        public void Recycle_GPT(Segment_GPT segment)
        {
            if (!free.TryGetValue(segment.Capacity, out var pool)) free.Add(segment.Capacity, pool = []);
            pool.Push(segment);
        }
        /// <summary>
        /// Runs once; after it, Rent_GPT throws.
        /// </summary>
        public void ReturnAll_GPT() { if (returned) return; returned = true; current = null; used = 0; free.Clear(); foreach (var slab in slabs) { ArrayPool<T>.Shared.Return(slab); Statistics_GPT.SlabsReturned_GPT++; } slabs.Clear(); }
        internal readonly record struct Segment_GPT(T[] Data, int Offset, int Capacity);
    }

    /// <summary>
    /// Growable list backed by an arena region, doubling when full.
    /// </summary>
    private sealed class NumericBuffer_GPT<T> where T : struct
    {
        private readonly NumericArena_GPT<T> arena; private readonly int[] hints; private readonly int hintIndex; private NumericArena_GPT<T>.Segment_GPT storage;
        public int Count { get; private set; }
        /// <summary>
        /// Starts at the remembered hint, but at least 4 elements.
        /// </summary>
        public NumericBuffer_GPT(NumericArena_GPT<T> arena, int[] hints, int hintIndex) { this.arena = arena; this.hints = hints; this.hintIndex = hintIndex; storage = arena.Rent_GPT(Math.Max(4, hints[hintIndex])); }
        public T this[int index] { get { if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index)); return storage.Data[storage.Offset + index]; } }
        public void Add_GPT(T value)
        {
            if (Count == storage.Capacity)
            {
                // Doubling is checked for overflow; the old region is recycled and the hint
                // raised, so buffers created later in the same slot start at this size.
                int size = checked(storage.Capacity * 2); var bigger = arena.Rent_GPT(size);
                Array.Copy(storage.Data, storage.Offset, bigger.Data, bigger.Offset, Count);
                arena.Statistics_GPT.GrowthCopies_GPT += Count; arena.Statistics_GPT.GrowthOperations_GPT++;
                arena.Recycle_GPT(storage); storage = bigger; if (size > hints[hintIndex]) hints[hintIndex] = size;
            }
            storage.Data[storage.Offset + Count] = value; Count++;
        }
        public void ReplaceLast_GPT(T value) { if (Count == 0) throw new InvalidOperationException("Empty numeric buffer."); storage.Data[storage.Offset + Count - 1] = value; }
        public void RemoveLast_GPT() { if (Count == 0) throw new InvalidOperationException("Empty numeric buffer."); Count--; }
        public int BinarySearch_GPT(T value)
        {
            int raw = Array.BinarySearch(storage.Data, storage.Offset, Count, value);
            // Converts the result of searching the whole slab back to an index within this buffer,
            // for found and not-found results alike.
            return raw >= 0 ? raw - storage.Offset : ~(~raw - storage.Offset);
        }
        public ArraySegment<T> Segment_GPT() => new(storage.Data, storage.Offset, Count);
    }

    /// <summary>
    /// Lower envelope of characteristic fronts for one road direction, each front given by start
    /// time, value and slope. The forward envelope starts at 0 and the backward one at the jam
    /// storage length·jam density/1000.
    /// </summary>
    private sealed class Envelope_GPT
    {
        private readonly double length, storage; private readonly FundamentalDiagramKernel_GPT diagram; private readonly bool backward;
        private readonly NumericBuffer_GPT<(double Time, double Value, double Slope)> fronts;
        private int cursor; private double rate;
        public Envelope_GPT(double length, FundamentalDiagramKernel_GPT diagram, bool backward, NumericArena_GPT<(double TailDistance, double HeadDistance, double Speed)> arena, int[] hints, int hintIndex)
        { this.length = length; this.diagram = diagram; this.backward = backward; storage = backward ? length * diagram.JamDensity_GPT / 1000 : 0; fronts = new(arena, hints, hintIndex); fronts.Add_GPT((0, storage, 0)); }
        /// <summary>
        /// Value_GPT runs first and updates the cursor, so the slope is the one of the segment
        /// containing the time.
        /// </summary>
        public (double Entry, double Rate) Affine_GPT(double time) => (Value_GPT(time), fronts[cursor].Slope);
        public double NextKnot_GPT(double time)
        {
            // Refresh the cached segment for this query.
            Value_GPT(time);
            return cursor + 1 < fronts.Count ? fronts[cursor + 1].Time : double.PositiveInfinity;
        }
        /// <summary>
        /// Walks the cursor back and forth to the front containing the time and evaluates it there.
        /// </summary>
        public double Value_GPT(double time)
        {
            int index = Math.Min(cursor, fronts.Count - 1);
            while (index > 0 && fronts[index].Time > time) index--;
            while (index + 1 < fronts.Count && fronts[index + 1].Time <= time) index++;
            cursor = index; var front = fronts[index]; return front.Value + front.Slope * (time - front.Time);
        }
        /// <summary>
        /// Adds a front for a new input rate. The new front is a line with slope next through
        /// inputAtStart plus storage at the wave arrival time. Earlier fronts that the new line
        /// overtakes before they start are removed. Returns the start time of the new front, or
        /// infinity when nothing changed.
        /// </summary>
        public double Advance_GPT(double start, double end, double next, double inputAtStart)
        {
            // An unchanged rate adds no front.
            if (Math.Abs(next - rate) <= 1e-12) return double.PositiveInfinity; rate = next;
            double flow = Math.Clamp(next * 3600, 0, diagram.Capacity_GPT);
            // The wave travel time for this flow: with zero flow it is the free-speed or
            // wave-speed traversal time, otherwise length times density over flow, using jam minus
            // density for the backward wave.
            double tangent = flow <= 1e-12 ? length * 3.6 / (backward ? diagram.WaveSpeed_GPT : diagram.FreeSpeed_GPT) : backward ? length * (diagram.JamDensity_GPT - diagram.FromFlowToDensIpe_GPT(flow)) / flow * 3.6 : length * diagram.FromFlowToDensIpo_GPT(flow) / flow * 3.6;
            // The new wave cannot start before the end of the step.
            double wave = Math.Max(start + tangent, end), time, value;
            while (true)
            {
                var last = fronts[fronts.Count - 1]; double divisor = last.Slope - next;
                // Solves for the offset, after the last front's start, at which the new line meets
                // the last front; parallel lines add no front.
                if (Math.Abs(divisor) <= 1e-14) return double.PositiveInfinity; double candidate = (inputAtStart + storage - last.Value - next * (wave - last.Time)) / divisor;
                // Accepts a meeting point at or after the last front's start (clamped to zero);
                // the first front is never removed.
                if (candidate >= -1e-10 || fronts.Count == 1) { candidate = Math.Max(0, candidate); time = last.Time + candidate; value = last.Value + last.Slope * candidate; break; }
                fronts.RemoveLast_GPT();
            }
            fronts.Add_GPT((time, value, next)); return time;
        }
    }
}

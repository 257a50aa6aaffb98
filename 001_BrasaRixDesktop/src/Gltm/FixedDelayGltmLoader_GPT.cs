/*
 * Runs a discrete-event simulation that moves vehicles through a road network over a fixed routing
 * clock and returns cumulative entry, exit, queue, departure and admission profiles. The
 * constructor validates the clock and the per-road physical parameters. Load_GPT builds road and
 * node state, then repeatedly pops node events from a priority queue. At each event a node
 * computes sending amounts from its incoming roads and source queue, splits them by routing
 * shares, clips them by downstream receiving space, records the flows on cumulative curves and
 * schedules neighbours when waves arrive. Roads with a low reference flow start as plain fixed
 * delays and switch to full wave envelopes once they queue or exceed a flow threshold. All numeric
 * storage comes from pooled arenas that Load_GPT returns in its finally block.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using DynamicAssignment;
using DynamicAssignment.FunctionalTime;
using DynamicAssignment.MultiRate_GPT;
using TransportData;

namespace BrasaRix.Desktop.Gltm;

public sealed class FixedDelayGltmLoader_GPT
{
	/// <summary>
	/// Per-road report from the last Load_GPT: whether the road started and ended simplified, the
	/// reason ("queue" or "capacity-threshold") and simulation time of its reactivation, and the
	/// largest observed flow converted to vehicles per hour (rate times 3600).
	/// </summary>
	public sealed record RoadApproximation_GPT(
		string ArcId,
		bool InitiallySimplified,
		bool SimplifiedAtEnd,
		string? ReactivationReason,
		double? ReactivationSeconds,
		double PeakFlowVehiclesPerHour);

	/// <summary>
	/// Counters kept by NumericArena_GPT and NumericBuffer_GPT: slabs taken from and returned to
	/// ArrayPool, total elements in rented slabs, elements copied when a buffer doubles, and how
	/// many doublings happened.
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
	/// Fraction of road capacity below which a road may start simplified; Load_GPT rejects values
	/// outside [0, 1], and 0 disables simplification entirely.
	/// </summary>
	public double FreeFlowCapacityFraction_GPT { get; set; } = 0.1;
	/// <summary>
	/// Reference peak flows in vehicles per hour, keyed by arc id; a road missing from this map
	/// never starts simplified, and every value must be finite and non-negative.
	/// </summary>
	public IReadOnlyDictionary<string, double> ReferenceMaximumFlowsVehiclesPerHour_GPT { get; set; }
		= new Dictionary<string, double>();
	public IReadOnlyList<RoadApproximation_GPT> RoadApproximations_GPT { get; private set; }
		= Array.Empty<RoadApproximation_GPT>();
	public int InitialSimplifiedRoadCount_GPT { get; private set; }
	public int FinalSimplifiedRoadCount_GPT { get; private set; }
	public int ReactivatedRoadCount_GPT { get; private set; }
	public double InitializationSeconds_GPT { get; private set; }
	public double EventLoopSeconds_GPT { get; private set; }
	public double FinalizationSeconds_GPT { get; private set; }
	/// <summary>
	/// The event statistics below are reset at the start of each event loop, so they describe only
	/// the most recent Load_GPT.
	/// </summary>
	public long EventCount_GPT { get; private set; }
	public long ReusedReceivingBounds_GPT { get; private set; }
	public long LightweightNodeUpdates_GPT { get; private set; }
	public int NonlinearRoadsConstructed_GPT { get; private set; }
	public long PeakInFlightKnots_GPT { get; private set; }
	public long InFlightAllocatedSlots_GPT { get; private set; }
	/// <summary>
	/// Counts unit ticks skipped inside constant-flow batches; a batch from t=10 to t=15 with a
	/// one-second step adds 4.
	/// </summary>
	public long SkippedClockUpdates_GPT { get; private set; }
	public long ConstantFlowBatches_GPT { get; private set; }
	public long StoredKnots_GPT { get; private set; }
	public double MinimumExecutedStepSeconds_GPT { get; private set; }
	public double MaximumExecutedStepSeconds_GPT { get; private set; }
	public BufferStatistics_GPT WaveBufferStatistics_GPT { get; private set; } = new();
	public BufferStatistics_GPT CurveBufferStatistics_GPT { get; private set; } = new();
	public bool EnableConstantFlowSkipping_GPT { get; set; } = true;
	public Action<long, double>? Progress_GPT { get; set; }
	public CancellationToken Cancellation_GPT { get; set; }

	/// <summary>
	/// Tolerance in vehicles used for storage bounds, the mass balance, the "queue" reactivation
	/// trigger and recording-only curve compression.
	/// </summary>
	public const double RecordingToleranceVehicles_GPT = 1e-7;
	private readonly DynamicAssignmentNetwork network;
	/// <summary>
	/// Routing interval boundaries in seconds; cloned in the constructor, so later changes to the
	/// caller's array have no effect here.
	/// </summary>
	private readonly double[] clock;
	private readonly AggregateGltmArc[] parameters;
	private readonly double maximumStep;
	/// <summary>
	/// Two capacity hints per arc, one for each of its forward and backward envelopes; the array is
	/// a field, so capacities learned in one Load_GPT seed the buffers of the next.
	/// </summary>
	private readonly int[] waveCapacityHints_GPT;
	/// <summary>
	/// Two hints per arc (entry and exit curves) followed by three per node (queue, departures,
	/// admissions), starting at index arcs*2.
	/// </summary>
	private readonly int[] curveCapacityHints_GPT;
	private readonly IReadOnlyDictionary<string, FixedSignalGate_GPT> gates;
	/// <summary>
	/// Per-node step from the policy, or null when the list-of-arcs constructor is used directly,
	/// in which case no road can start simplified.
	/// </summary>
	private readonly IReadOnlyDictionary<string, double>? fixedNodeSteps;

	/// <summary>
	/// Builds the loader from a clock policy and also requires the policy's node-step map to cover
	/// exactly the network's nodes.
	/// </summary>
	public FixedDelayGltmLoader_GPT(DynamicAssignmentNetwork network, double[] clock, FixedGltmClockPolicy_GPT policy,
		IReadOnlyDictionary<string, FixedSignalGate_GPT> gates)
		: this(network, clock, policy.NumericalArcs_GPT, gates, policy.ExtraUrbanStepSeconds_GPT)
	{
		// Equal counts plus every node being a key means the key set matches the node set exactly.
		if (network.Nodes.Count() != policy.NodeSteps_GPT.Count ||
			network.Nodes.Any(n => !policy.NodeSteps_GPT.ContainsKey(n)))
			throw new ArgumentException("Fixed-clock policy belongs to another network.");
		fixedNodeSteps = policy.NodeSteps_GPT;
	}

	public FixedDelayGltmLoader_GPT(DynamicAssignmentNetwork network, double[] clock,
		IEnumerable<AggregateGltmArc> arcs, IReadOnlyDictionary<string, FixedSignalGate_GPT> gates,
		double maximumStep = 1.0)
	{
		ArgumentNullException.ThrowIfNull(network);
		ArgumentNullException.ThrowIfNull(clock);
		ArgumentNullException.ThrowIfNull(arcs);
		ArgumentNullException.ThrowIfNull(gates);
		// Gates are copied into a new dictionary; GetArc is called for each gated arc id only to
		// resolve it against the network, and its result is discarded.
		this.gates = new Dictionary<string, FixedSignalGate_GPT>(gates);
		foreach (var gate in this.gates)
		{
			network.GetArc(gate.Key);
			ArgumentNullException.ThrowIfNull(gate.Value);
		}
		this.network = network;
		this.clock = (double[])clock.Clone();
		parameters = arcs.ToArray();
		this.maximumStep = maximumStep;
		// Hint arrays are sized from the parameter count before the checks below run.
		waveCapacityHints_GPT = new int[parameters.Length * 2];
		curveCapacityHints_GPT = new int[parameters.Length * 2 + network.Nodes.Count() * 3];
		// The clock needs at least two points, must start at 0, and must be finite and strictly
		// increasing; maximumStep must be finite and positive.
		if (clock.Length < 2 || clock[0] != 0 ||
			clock.Where((t, k) => !double.IsFinite(t) || (k > 0 && t <= clock[k - 1])).Any() ||
			!double.IsFinite(maximumStep) || maximumStep <= 0)
			throw new ArgumentException("Invalid local GLTM clock.");
		// Exactly one parameter entry per network arc, with no duplicate arc ids.
		if (parameters.Length != network.Arcs.Count || parameters.Select(p => p.ArcId).Distinct().Count() != parameters.Length)
			throw new ArgumentException("Every road requires unique physical parameters.");
		foreach (var p in parameters)
		{
			var d = p.Diagram;
			network.GetArc(p.ArcId);
			// Virtual connectors act only as a travel delay of length*3.6/vmax seconds, so they
			// need just a positive length and speed.
			if (p.Performance == AggregateLinkPerformance.VirtualConnector)
			{
				if (!double.IsFinite(p.LengthMetres) || !double.IsFinite(d.vmax) ||
					p.LengthMetres <= 0 || d.vmax <= 0)
					throw new ArgumentException("Invalid virtual connector delay.");
				continue;
			}
			// Nonlinear roads need finite positive values, gipo and gipe of at least 1, zero drop,
			// and kmax at least gipo*qmax/vmax + gipe*qmax/jwav. For qmax=1800, vmax=90, jwav=18
			// and gipo=gipe=1 that sum is 20 + 100, so kmax must reach 120.
			if (new[] { p.LengthMetres, d.vmax, d.qmax, d.jwav, d.kmax, d.gipo, d.gipe }
				.Any(x => !double.IsFinite(x) || x <= 0) || d.gipo < 1 || d.gipe < 1 || d.drop != 0 ||
				d.kmax < d.gipo * d.qmax / d.vmax + d.gipe * d.qmax / d.jwav)
				throw new ArgumentException(
					$"Invalid nonlinear GLTM parameters on {p.ArcId}: length={p.LengthMetres:R}, " +
					$"v={d.vmax:R}, q={d.qmax:R}, wave={d.jwav:R}, jam={d.kmax:R}.");
		}
	}

	/// <summary>
	/// Runs one full simulation for the routing and returns the result; it can be called
	/// repeatedly, and each call resets its outputs and uses fresh arenas.
	/// </summary>
	public AggregateGltmResult Load_GPT(AggregateDynamicRouting routing)
	{
		var startupTimer = System.Diagnostics.Stopwatch.StartNew();
		ArgumentNullException.ThrowIfNull(routing);
		// The token is read once here and again every 4096 events, so a token replaced during the
		// run is picked up at the next check.
		var cancellation = Cancellation_GPT;
		cancellation.ThrowIfCancellationRequested();
		if (!double.IsFinite(FreeFlowCapacityFraction_GPT) ||
			FreeFlowCapacityFraction_GPT < 0 || FreeFlowCapacityFraction_GPT > 1)
			throw new ArgumentOutOfRangeException(nameof(FreeFlowCapacityFraction_GPT));
		ArgumentNullException.ThrowIfNull(ReferenceMaximumFlowsVehiclesPerHour_GPT);
		if (ReferenceMaximumFlowsVehiclesPerHour_GPT.Values.Any(q => !double.IsFinite(q) || q < 0))
			throw new ArgumentException("Invalid reference flow peak.");
		RoadApproximations_GPT = Array.Empty<RoadApproximation_GPT>();
		InitialSimplifiedRoadCount_GPT = FinalSimplifiedRoadCount_GPT = ReactivatedRoadCount_GPT = 0;
		// The routing must have one interval for each pair of adjacent clock points.
		if (routing.IntervalCount != clock.Length - 1) throw new ArgumentException("Routing clock mismatch.");
		var waveArena = new NumericArena_GPT<(double Time, double Wave, double Rate)>();
		var curveArena = new NumericArena_GPT<double>();
		// Fresh statistics objects replace those of any previous call, and the arenas fill them in
		// as buffers grow.
		WaveBufferStatistics_GPT = waveArena.Statistics_GPT;
		CurveBufferStatistics_GPT = curveArena.Statistics_GPT;
		// The try/finally returns both arenas to the pool even when validation inside the loop
		// throws.
		try
		{
		var ids = network.Nodes.ToArray();
		var indexes = ids.Select((id, i) => (id, i)).ToDictionary(p => p.id, p => p.i);
		// Simplification requires a fixed policy in which every node steps exactly one second and
		// every clock point is a whole second.
		bool adaptiveSupported = fixedNodeSteps is not null &&
			fixedNodeSteps.Values.All(step => Math.Abs(step - 1) < 1e-12) && clock.All(t => t == Math.Floor(t));
		// Decides whether a road is built without envelopes: the reference must be at most
		// qmax*fraction vehicles per hour, for example at most 180 for qmax=1800 and fraction 0.1.
		bool Eligible(AggregateGltmArc p)
		{
			return adaptiveSupported && FreeFlowCapacityFraction_GPT > 0 &&
				p.Performance != AggregateLinkPerformance.VirtualConnector && !gates.ContainsKey(p.ArcId) &&
				ReferenceMaximumFlowsVehiclesPerHour_GPT.TryGetValue(p.ArcId, out double reference) &&
				reference <= p.Diagram.qmax / 3600 * FreeFlowCapacityFraction_GPT * 3600;
		}
		// Roads are built in parameter order, and the index i selects each road's hint slots.
		var roads = parameters.Select((p, i) =>
		{
			int t = indexes[network.GetArc(p.ArcId).TailNodeId];
			int h = indexes[network.GetArc(p.ArcId).HeadNodeId];
			gates.TryGetValue(p.ArcId, out var g);
			var road = new Road_GPT(p, t, h, g, waveArena, curveArena, waveCapacityHints_GPT,
				curveCapacityHints_GPT, i, Eligible(p), (int)Math.Min(int.MaxValue - 3, clock[^1]));
			return road;
		}).ToDictionary(r => r.Id);
		foreach (var road in roads.Values)
		{
			// Threshold is in vehicles per second, because Capacity is qmax/3600.
			road.Threshold_GPT = road.Capacity * FreeFlowCapacityFraction_GPT;
			// This repeats the Eligible test with the road's own fields, so a road starts
			// simplified exactly when it was built without envelopes.
			road.InitiallySimplified_GPT = road.Simplified_GPT = adaptiveSupported &&
				FreeFlowCapacityFraction_GPT > 0 && !road.Virtual && road.Gate is null &&
				ReferenceMaximumFlowsVehiclesPerHour_GPT.TryGetValue(road.Id, out double reference) &&
				reference <= road.Threshold_GPT * 3600;
		}
		InitialSimplifiedRoadCount_GPT = roads.Values.Count(road => road.Simplified_GPT);
		// Adjacency lists are indexed by node position; a road is incoming at its head and
		// outgoing at its tail.
		var incoming = new List<Road_GPT>[ids.Length];
		var outgoing = new List<Road_GPT>[ids.Length];
		for (int i = 0; i < ids.Length; i++)
		{
			incoming[i] = new();
			outgoing[i] = new();
		}
		foreach (var road in roads.Values)
		{
			incoming[road.Head].Add(road);
			outgoing[road.Tail].Add(road);
		}
		// Each node's three curve hints start after all arc hints, at arcs*2 + i*3.
		var nodes = ids.Select((id, i) => new Node_GPT(id, incoming[i].ToArray(), outgoing[i].ToArray(), maximumStep,
			routing.OriginVolumes[id], clock,
			fixedNodeSteps?.GetValueOrDefault(id), curveArena, curveCapacityHints_GPT,
			parameters.Length * 2 + i * 3)).ToArray();
		foreach (var r in roads.Values) { r.TailState = nodes[r.Tail]; r.HeadState = nodes[r.Head]; }
		// Nodes with a gated incoming road stay scheduled every tick, because gate service varies
		// with time.
		var gatedInputs = nodes.Select(n => n.In.Any(road => road.Gate is not null)).ToArray();
		// Constant-flow batching needs no gates, a one-second step at every node and a
		// whole-second clock, so that every node shares the same integer tick grid.
		bool constantTick = gates.Count == 0 && nodes.All(n => Math.Abs(n.Step - 1.0) < 1e-12) &&
			clock.All(t => Math.Abs(t - Math.Round(t)) < 1e-10);
		// Entries are (node, version) pairs; bumping a node's version invalidates its older
		// entries, which are skipped when popped.
		var heap = new PriorityQueue<(int node, int version), double>();

		// Enqueues a node only when the new time is earlier than its current schedule and later
		// than its last processed time, clamped to the end of its routing bin. A node scheduled at
		// 7 and rescheduled at 5 gets a new version, so the old entry at 7 is ignored. Delay
		// drivers are never enqueued here, because the tick marker drives them.
		void Schedule(int i, double time)
		{
			var node = nodes[i];
			if (node.DelayDriver_GPT) return;
			time = Math.Min(clock[node.Bin + 1], time);
			if (time <= node.Time + 1e-12 || time >= node.Scheduled) return;
			node.Scheduled = time;
			node.Version++;
			heap.Enqueue((i, node.Version), time);
		}

		// Schedules a node for the first tick strictly after max(now, wave). If the node is inside
		// a batch that would run past that tick, the batch is cut back to the preceding tick, so
		// the node recomputes its flows before the wave takes effect.
		void ScheduleWaveWake(int i, double now, double wave)
		{
			var node = nodes[i];
			double wake = node.NextTick_GPT(Math.Max(now, wave));
			node.PendingWake = Math.Min(node.PendingWake, wake);
			if (node.BatchUntil > node.Time && wake <= node.BatchUntil + 1e-10)
			{
				double previous = node.PreviousTick_GPT(wake);
				node.BatchUntil = Math.Min(node.BatchUntil, Math.Max(node.Time, previous));
				Schedule(i, previous > node.Time + 1e-10 ? previous : wake);
				return;
			}
			Schedule(i, wake);
		}

		// Every node first wakes at its first tick after time 0.
		foreach (var (n, i) in nodes.Select((n, i) => (n, i))) Schedule(i, n.NextTick_GPT(0));
		double supply = routing.LocalCompletedVolume, released = 0, inNetwork = 0, residual = 0, maxError = 0;
		EventCount_GPT = 0;
		ReusedReceivingBounds_GPT = 0;
		LightweightNodeUpdates_GPT = 0;
		SkippedClockUpdates_GPT = 0;
		ConstantFlowBatches_GPT = 0;
		MinimumExecutedStepSeconds_GPT = double.PositiveInfinity;
		MaximumExecutedStepSeconds_GPT = 0;
		InitializationSeconds_GPT = startupTimer.Elapsed.TotalSeconds;
		startupTimer.Restart();
		// Delay drivers are nodes whose incident roads are all simplified. They are processed
		// together in one round per tick marker instead of through their own heap entries.
		var delayDrivers = Enumerable.Range(0, nodes.Length).Where(i => nodes[i].DelayDriver_GPT).ToArray();
		var delayPosition = delayDrivers.Length;
		double tick = 0;
		// The marker (-1, 0) carries tick times taken from the first driver's grid. Drivers exist
		// only when every node steps one second on a whole-second clock, so all drivers share that
		// grid.
		if (delayDrivers.Length != 0) heap.Enqueue((-1, 0), nodes[delayDrivers[0]].NextTick_GPT(0));
		while (true)
		{
			(int i, int version) ev;
			double time;
			// While a round is in progress, each pending driver is processed at the marker's tick
			// before any heap event.
			if (delayPosition < delayDrivers.Length)
			{
				int driver = delayDrivers[delayPosition++];
				ev = (driver, nodes[driver].Version);
				time = tick;
			}
			else
			{
				if (!heap.TryDequeue(out ev, out time)) break;
				// A marker starts a new driver round and enqueues the next marker, unless the
				// horizon has been reached.
				if (ev.i == -1)
				{
					tick = time;
					delayPosition = 0;
					if (time < clock[^1])
						heap.Enqueue((-1, 0), nodes[delayDrivers[0]].NextTick_GPT(time));
					continue;
				}
			}
			var n = nodes[ev.i];
			if (ev.version != n.Version) continue;
			n.Scheduled = double.PositiveInfinity;
			// A pending wake at or before this event is considered served.
			if (time >= n.PendingWake - 1e-10) n.PendingWake = double.PositiveInfinity;
			// A node is batched when a committed constant-flow span reaches this event time.
			bool isBatched = n.BatchUntil >= time - 1e-10 && n.BatchUntil > n.Time;
			// After an idle gap longer than one step, flat knots are written at the previous tick,
			// so that this event's flow is attributed only to the last step and is not spread over
			// the whole gap.
			if (!isBatched && time - n.Time > n.Step * 1.000000001)
				n.AdvanceIdle_GPT(Math.Max(n.Time, n.PreviousTick_GPT(time)));
			// A batch from n.Time to time skips round(span/step) - 1 ticks, for example 4 for a
			// five-step batch.
			if (isBatched && time - n.Time > n.Step * 1.5)
			{
				ConstantFlowBatches_GPT++;
				SkippedClockUpdates_GPT += (long)Math.Round((time - n.Time) / n.Step) - 1;
			}
			n.BatchUntil = 0;
			while (n.Bin < clock.Length - 2 && n.Time >= clock[n.Bin + 1] - 1e-10) n.Bin++;
			double delta = time - n.Time;
			if (delta <= 0) continue;
			MinimumExecutedStepSeconds_GPT = Math.Min(MinimumExecutedStepSeconds_GPT, delta);
			MaximumExecutedStepSeconds_GPT = Math.Max(MaximumExecutedStepSeconds_GPT, delta);
			if (time > clock[n.Bin + 1] + 1e-9) throw new InvalidOperationException("Local event crossed a routing boundary.");
			// Reloads the routing shares only when the bin differs from the one already bound.
			n.Bind_GPT(routing);
			// Demand is released uniformly over the bin: 120 vehicles in a 600 s bin release 0.2
			// vehicles per one-second step.
			double add = n.Demand[n.Bin] * delta / (clock[n.Bin + 1] - clock[n.Bin]);
			released += add;
			n.Released += add;
			residual += add;

			bool lightweight = false;
			if (isBatched)
			{
				// A batch reuses the rates committed at its start and the Ratio values from that
				// earlier event; Into is rebuilt from the resulting flows below.
				for (int k = 0; k < n.Sending.Length; k++) n.Sending[k] = n.FixedSendingRate[k] * delta;
				Array.Clear(n.Into);
			}
			else
			{
				for (int k = 0; k < n.In.Length; k++)
				{
					var r = n.In[k];
					// Sending is capped by what has provably entered the road, and a relative gap
					// below about 1.4e-14 snaps to that entered amount, so rounding does not leave
					// a tiny residue.
					double feasible = r.KnownEntry_GPT(time), c = Math.Min(r.Sending_GPT(time), feasible);
					if (feasible - c < 1.4210854715202004e-14 * Math.Max(1, feasible)) c = feasible;
					// Kept so that Observe_GPT can compare eligible vehicles against exits after
					// the flow is applied.
					r.SendingEligible_GPT = c;
					var g = r.Gate;
					// A gate supplies its own service volume for (n.Time, time]; an ungated road
					// can discharge at most capacity times delta.
					double capacity = g is null ? r.Capacity * delta : g.ServiceVehicles_GPT(n.Time, time, r.Capacity * 3600);
					n.Sending[k] = Math.Min(capacity, Math.Max(0, c - r.Exit.LastValue));
				}
				// The last row is the source queue, holding released vehicles not yet admitted.
				n.Sending[^1] = Math.Max(0, n.Released - n.Admitted);
				// When all incident roads are simplified, flows pass without supply limits, unless
				// an outgoing road turns out to exceed its threshold or free storage.
				bool simplified = n.SimplifiedIncidentCount_GPT == n.Incident.Length;
				if (simplified)
				{
					Array.Clear(n.Into);
					for (int row = 0; row < n.In.Length + (n.HasSource_GPT ? 1 : 0); row++)
						for (int arc = n.RowStart_GPT[row]; arc < n.RowStart_GPT[row + 1]; arc++)
						{
							int column = n.ActiveColumns_GPT[arc];
							n.Into[column] += n.Sending[row] * n.Shares[row * n.Ratio.Length + column];
						}
					for (int column = 0; column < n.Out.Length; column++)
					{
						var r = n.Out[column];
						double flo = n.Into[column], rate = flo / delta;
						// True when the tentative inflow exceeds the road's free storage, which is
						// storage minus (entered - exited).
						bool riseAboveCapacity = flo > Math.Max(0, r.Storage - r.Entry.LastValue + r.Exit.LastValue) + 1e-10;
						if (rate > r.Threshold_GPT + 1e-12 || riseAboveCapacity)
						{
							// Passing 0.000001 vehicles as queued exceeds the 1e-7 tolerance, so a
							// storage overrun reactivates the road with reason "queue".
							bool techno_simplification_GPT =
								r.Observe_GPT(
									rate,
									riseAboveCapacity ? 0.000001 : 0,
									time);
							// A reactivated road lowers the simplified counts at both ends; the
							// tail is this node, so only the head needs waking.
							if (techno_simplification_GPT)
							{
								nodes[r.Tail].SimplifiedIncidentCount_GPT--;
								nodes[r.Head].SimplifiedIncidentCount_GPT--;
								if (r.Head != ev.i) ScheduleWaveWake(r.Head, time, time);
							}
							// Any threshold breach forces the full supply calculation for this
							// event.
							simplified = false;
						}
					}
				}
				lightweight = simplified;
				if (lightweight) LightweightNodeUpdates_GPT++;
				else
				{
					// Each column's outflow is capped by capacity times delta and by receiving
					// space minus what has already entered; the last column is the sink and has no
					// cap. Ratio = min(1, outFlow/demand), so a demand of 4 against a space of 3
					// gives 0.75.
					for (int column = 0; column < n.Out.Length + 1; column++)
					{
						double outFlow = double.PositiveInfinity;
						if (column < n.Out.Length)
						{
							double space = n.Out[column].Receiving_GPT(time);
							n.ReceivingCounts[column] = space;
							outFlow = Math.Min(n.Out[column].Capacity * delta, Math.Max(0, space - n.Out[column].Entry.LastValue));
						}
						// Open records whether the column had any room; it feeds the gate
						// opportunity record and the batch certification check.
						n.Open[column] = outFlow > 0;
						double demand = 0;
						for (int i = n.ColumnStart_GPT[column]; i < n.ColumnStart_GPT[column + 1]; i++)
						{
							int row = n.ActiveRows_GPT[i];
							demand += n.Sending[row] * n.Shares[row * n.Ratio.Length + column];
						}
						n.Ratio[column] = demand > 0 ? Math.Min(1, outFlow / demand) : 1;
						n.Into[column] = 0;
					}
				}
				if (!lightweight)
				{
					// The rates from this event are kept for a possible batch and for
					// ConstantSpan_GPT.
					for (int row = 0; row < n.Sending.Length; row++)
						n.FixedSendingRate[row] = n.Sending[row] / delta;
					for (int column = 0; column < n.Out.Length; column++)
						n.FixedSupplyRate[column] =
							Math.Min(n.Out[column].Capacity, Math.Max(0, n.ReceivingCounts[column] - n.Out[column].Entry.LastValue) / delta);
				}
			}
			bool movement = false;
			// Each row is scaled by the smallest Ratio among the columns it feeds, so a row split
			// between columns with ratios 0.75 and 1 moves 0.75 of its sending to both.
			for (int k = 0; k < n.In.Length + (n.HasSource_GPT ? 1 : 0); k++)
			{
				// A source row with nothing waiting records a zero admission rate and is skipped.
				if (k == n.In.Length && n.Sending[k] == 0)
				{
					n.AdmissionRate = 0;
					continue;
				}
				double where = 1;
				bool open = true;
				if (!lightweight)
					for (int i = n.RowStart_GPT[k]; i < n.RowStart_GPT[k + 1]; i++)
					{
						int column = n.ActiveColumns_GPT[i];
						where = Math.Min(where, n.Ratio[column]);
						open &= n.Open[column];
					}
				double flow = n.Sending[k] * where;
				movement |= flow > 1e-12;
				if (!lightweight)
					for (int i = n.RowStart_GPT[k]; i < n.RowStart_GPT[k + 1]; i++)
					{
						int column = n.ActiveColumns_GPT[i];
						n.Into[column] += flow * n.Shares[k * n.Ratio.Length + column];
					}
				// A row is the source queue or an incoming road.
				if (k == n.In.Length)
				{
					n.Admitted += flow; residual -= flow; n.AdmissionRate = flow / delta;
				}
				else
				{
					var r = n.In[k];
					var g = r.Gate;
					// A gated row counts as open only if the gate serves a positive volume over
					// this step.
					if (g is not null) open &= g.ServiceVehicles_GPT(n.Time, time, r.Capacity * 3600) > 0;
					// Only changes of the open state are stored, with their time.
					r.Opportunity_GPT(n.Time, open);
					r.Exit.Add_GPT(time, r.Exit.LastValue + flow);
					r.ExitRate = flow / delta;
					// Vehicles still eligible but not yet exited count as queued, which
					// reactivates a simplified road.
					bool collapse = r.Observe_GPT(flow / delta, r.SendingEligible_GPT - r.Exit.LastValue, time);
					// The wake is when the upstream effect of this exit flow reaches the tail:
					// after a fixed backward travel time for simplified roads, or at the new
					// backward front's start time for full roads, which is infinite when the rate
					// did not change.
					double wake = collapse ? double.PositiveInfinity : r.Simplified_GPT ?
						n.Time + r.BackwardFree_GPT :
						r.Backward?.Advance_GPT(n.Time, time, flow / delta, r.Exit.PreviousValue) ?? double.PositiveInfinity;
					if (collapse)
					{
						nodes[r.Tail].SimplifiedIncidentCount_GPT--;
						nodes[r.Head].SimplifiedIncidentCount_GPT--;
						if (r.Tail != ev.i) ScheduleWaveWake(r.Tail, time, time);
						if (r.Head != ev.i) ScheduleWaveWake(r.Head, time, time);
					}
					// With batching enabled, a finite backward wake may cut the tail node's
					// running batch.
					if (EnableConstantFlowSkipping_GPT && constantTick && nodes[r.Tail].BatchUntil > nodes[r.Tail].Time && double.IsFinite(wake))
						ScheduleWaveWake(r.Tail, time, wake);
					inNetwork -= flow;
				}
			}
			for (int k = 0; k < n.Out.Length; k++)
			{
				// Each outgoing road's entry curve gains this column's flow, and the road's
				// vehicle count grows by the same amount.
				var r = n.Out[k]; double flow = n.Into[k]; double before = r.Entry.LastValue; r.Entry.Add_GPT(time, before + flow); r.EntryRate = flow / delta;
				bool collapse = r.Observe_GPT(flow / delta, 0, time);
				// The head wake is one free-flow time after this step's start for simplified
				// roads, otherwise the start time of the new forward front, falling back to
				// free-flow time for virtual roads.
				double wake = collapse ? double.PositiveInfinity : r.Simplified_GPT ?
					n.Time + r.Free :
					r.Forward?.Advance_GPT(n.Time, time, flow / delta, before) ?? n.Time + r.Free;
				inNetwork += flow;
				if (collapse)
				{
					nodes[r.Tail].SimplifiedIncidentCount_GPT--;
					nodes[r.Head].SimplifiedIncidentCount_GPT--;
					if (r.Tail != ev.i) ScheduleWaveWake(r.Tail, time, time);
					if (r.Head != ev.i) ScheduleWaveWake(r.Head, time, time);
				}
				// The head is woken only when vehicles actually entered or when the head is
				// mid-batch and may need cutting.
				if (flow > 1e-12 || (EnableConstantFlowSkipping_GPT && constantTick && nodes[r.Head].BatchUntil > nodes[r.Head].Time))
					if (double.IsFinite(wake))
					{
						var target = nodes[r.Head];
						double wakeTick = target.NextTick_GPT(Math.Max(time, wake));
						// Without batching, the wake is folded into PendingWake so that the
						// earliest pending wake wins.
						if (EnableConstantFlowSkipping_GPT && constantTick)
							ScheduleWaveWake(r.Head, time, wake);
						else
						{
							target.PendingWake = Math.Min(target.PendingWake, wakeTick);
							Schedule(r.Head, target.PendingWake);
						}
					}
			}
			// The last Into column is the sink; its flow leaves the network.
			supply += n.Into[^1];
			if (n.HasSource_GPT)
			{
				n.Queue.Add_GPT(time, Math.Max(0, n.Released - n.Admitted));
				n.Departures.Add_GPT(time, n.Released);
				n.Admissions.Add_GPT(time, n.Admitted);
			}
			n.Time = time;
			// Every incident road must hold between zero and its storage, within tolerance, using
			// entry and exit counts extrapolated through any running batches.
			foreach (var r in n.Incident)
			{
				double inside = r.KnownEntry_GPT(time) - r.KnownExit_GPT(time);
				if (!double.IsFinite(inside) || inside < -RecordingToleranceVehicles_GPT ||
					inside > r.Storage + RecordingToleranceVehicles_GPT)
					throw new InvalidOperationException($"Local GLTM storage violation on {r.Id}: {inside:R}/{r.Storage:R} at {time:R}.");
			}
			// The error is measured against max(1, released), so the check is absolute for small
			// volumes and relative for large ones.
			double scale = Math.Max(1, released), error = Math.Abs(routing.LocalCompletedVolume + released - supply - inNetwork - residual);
			maxError = Math.Max(maxError, error);
			if (error > RecordingToleranceVehicles_GPT * scale) throw new InvalidOperationException("Local GLTM lost mass.");
			EventCount_GPT++;
			// Masking with 4095 checks the token once every 4096 events.
			if ((EventCount_GPT & 4095) == 0)
			{
				cancellation = Cancellation_GPT;
				cancellation.ThrowIfCancellationRequested();
			}
			if (EventCount_GPT % 1000000 == 0) Progress_GPT?.Invoke(EventCount_GPT, time);
			// Events at the horizon end the node's activity, so no rescheduling takes place.
			if (time >= clock[^1]) continue;
			for (; n.Bin < clock.Length - 2 && time >= clock[n.Bin + 1] - 1e-10; n.Bin++) { }
			// A node with demand, gated inputs, movement, a waiting queue or pending sending is
			// scheduled for its next tick, or for the end of a certified batch spanning more than
			// 1.5 steps. An idle node sleeps until its pending wake, the next sending knot of a
			// non-virtual incoming road, or its bin end.
			if ((gatedInputs[ev.i] || n.Demand[n.Bin] > 0) || movement || n.Released - n.Admitted > 1e-10 || n.HasIncomingSending_GPT())
			{
				double batchUntil = EnableConstantFlowSkipping_GPT && constantTick ? CertifyConstantFlow_GPT(n, clock) : time;
				if (batchUntil > time + n.Step * 1.5)
				{
					n.BatchUntil = batchUntil;
					Schedule(ev.i, batchUntil);
				}
				else Schedule(ev.i, n.NextTick_GPT(time));
			}
			else
			{
				double next = n.PendingWake;
				foreach (var r in n.In)
					if (!r.Virtual) next = Math.Min(next, n.NextTick_GPT(r.NextSendingKnot_GPT(time)));
				Schedule(ev.i, Math.Min(next, clock[n.Bin + 1]));
			}
		}
		// Curves are closed at the horizon and turned into profiles keyed by arc or node id.
		EventLoopSeconds_GPT = startupTimer.Elapsed.TotalSeconds;
		startupTimer.Restart();
		var departures = new Dictionary<string, PiecewiseAffineProfile>();
		var exits = new Dictionary<string, PiecewiseAffineProfile>();
		var exitOpenings = new Dictionary<string, IReadOnlyList<bool>>();
		foreach (var old in roads.Values)
		{
			departures.Add(old.Id, old.Entry.Finish_GPT(clock[^1]));
			var (profile, openings) = old.ExitWithOpportunities_GPT(clock[^1]);
			exits.Add(old.Id, profile);
			exitOpenings.Add(old.Id, openings);
		}
		var queues = nodes.ToDictionary(n => n.Id, n => n.Queue.Finish_GPT(clock[^1]));
		var departed = nodes.ToDictionary(n => n.Id, n => n.Departures.Finish_GPT(clock[^1]));
		var admitted = nodes.ToDictionary(n => n.Id, n => n.Admissions.Finish_GPT(clock[^1]));
		// All origin volumes must have been released by the horizon, within the relative
		// tolerance.
		double expectedReleased = routing.OriginVolumes.Values.Sum(volumes => volumes.Sum());
		if (Math.Abs(released - expectedReleased) > RecordingToleranceVehicles_GPT * Math.Max(1, expectedReleased))
			throw new InvalidOperationException("Local GLTM did not release all scheduled demand: " +
				$"{released:R} of {expectedReleased:R}.");
		StoredKnots_GPT = departures.Values.Sum(p => (long)p.Times.Count) + exits.Values.Sum(p => (long)p.Times.Count) +
			queues.Values.Sum(p => (long)p.Times.Count) + departed.Values.Sum(p => (long)p.Times.Count) +
			admitted.Values.Sum(p => (long)p.Times.Count);
		var result = AggregateGltmResultFactory_GPT.Create_GPT(
			departures, exits, queues, departed, admitted, supply, Math.Max(0, residual), Math.Max(0, inNetwork), maxError,
			released + routing.LocalCompletedVolume, roads.Values.ToDictionary(a => a.Id, a => a.Free), exitOpenings);
		RoadApproximations_GPT = roads.Values
			.Select(road => new RoadApproximation_GPT(
				road.Id,
				road.InitiallySimplified_GPT,
				road.Simplified_GPT,
				road.ReactivationReason_GPT,
				road.ReactivationSeconds_GPT,
				road.PeakFlowVehiclesPerHour_GPT))
			.ToArray();
		NonlinearRoadsConstructed_GPT = roads.Values.Count(road => road.Forward is not null);
		// Roads still simplified report their delay buffer's peak; reactivated roads report the
		// peak saved when they switched.
		PeakInFlightKnots_GPT = roads.Values.Sum(road => (long)(road.Delay_GPT?.PeakKnots_GPT ?? road.PeakDelayKnots_GPT));
		InFlightAllocatedSlots_GPT = roads.Values.Sum(road => (long)(road.Delay_GPT?.AllocatedSlots_GPT ?? 0));
		FinalSimplifiedRoadCount_GPT = roads.Values.Count(road => road.Simplified_GPT);
		ReactivatedRoadCount_GPT = roads.Values.Count(road => road.ReactivationReason_GPT is not null);
		FinalizationSeconds_GPT = startupTimer.Elapsed.TotalSeconds;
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
	/// Returns the time up to which this node's flows are certified constant, or n.Time when none.
	/// It needs bound shares for the current bin, a one-second step, no simplified incident roads
	/// and no virtual roads. The bound is the bin end or the next envelope knot, floored to whole
	/// steps. The whole span is tried first; otherwise a binary search over step counts keeps the
	/// largest span that ConstantSpan_GPT accepts. For a start of 100 and a bound of 108, high is 8
	/// and the first probe is 5 steps.
	/// </summary>
	private static double CertifyConstantFlow_GPT(Node_GPT n, double[] clock)
	{
		if (n.bound != n.Bin || Math.Abs(n.Step - 1) > 1e-12) return n.Time;
		if (n.SimplifiedIncidentCount_GPT > 0) return n.Time;
		double step = n.Step, until = clock[n.Bin + 1], start = n.Time;
		foreach (var road in n.In)
		{
			if (road.Virtual) return start;
			until = Math.Min(until, road.Forward!.NextKnot_GPT(start));
		}
		foreach (var road in n.Out)
		{
			if (road.Virtual) return start;
			until = Math.Min(until, road.Backward!.NextKnot_GPT(start));
		}
		until = clock[n.Bin] + Math.Floor((until - clock[n.Bin]) / step + 1e-10) * step;
		// Spans shorter than two steps are not worth batching.
		if (until < start + 2 * step - 1e-10) return start;
		if (ConstantSpan_GPT(n, clock, until)) return until;
		int low = 1, high = (int)Math.Round((until - start) / step);
		while (low < high)
		{
			int middle = (low + high + 1) / 2;
			if (ConstantSpan_GPT(n, clock, start + middle * step)) low = middle;
			else high = middle - 1;
		}
		return low <= 1 ? start : start + low * step;
	}

	/// <summary>
	/// Tests whether committed rates stay exact until `until`. Each envelope is affine before its
	/// next knot, so the per-step sending and receiving amounts change linearly. It therefore
	/// checks only the first and last steps, with clipping, against the fixed rates, assuming exits
	/// and entries continue at their current rates. The source row must match too: waiting vehicles
	/// plus demand, minus admissions, per step.
	/// </summary>
	private static bool ConstantSpan_GPT(Node_GPT n, double[] clock, double until)
	{
		double start = n.Time, step = n.Step, span = until - start;
		foreach (var road in n.In)
		{
			// The row of an incoming road is its position in In.
			int row = Array.IndexOf(n.In, road);
			var (value, rate) = road.Forward!.Affine_GPT(start);
			double first = value + rate * step - road.Exit.LastValue;
			// The amount available in the final step is the envelope value at `until`, less the
			// exits accumulated at ExitRate over the preceding span - step.
			double last = value + rate * span - road.Exit.LastValue - road.ExitRate * (span - step);
			// If the envelope would outrun what the tail has entered, sending would be capped by
			// entry and would not stay constant.
			if (value + rate * step > road.ContinuedEntry_GPT(start) + 1e-11 ||
				value + rate * span > road.ContinuedEntry_GPT(until - step) + 1e-11)
				return false;
			if (!ConstantClipped_GPT(first, last, road.Capacity * step, n.FixedSendingRate[row] * step)) return false;
		}
		for (int column = 0; column < n.Out.Length; column++)
		{
			var road = n.Out[column];
			var (value, rate) = road.Backward!.Affine_GPT(start);
			double first = value + rate * step - road.Entry.LastValue;
			double last = value + rate * span - road.Entry.LastValue - road.EntryRate * (span - step);
			if (!ConstantClipped_GPT(first, last, road.Capacity * step, n.FixedSupplyRate[column] * step)) return false;
			// A column's open state must not change anywhere in the span.
			if ((first > 0) != n.Open[column] || (last > 0) != n.Open[column]) return false;
		}
		double demandRate = n.Demand[n.Bin] / (clock[n.Bin + 1] - clock[n.Bin]);
		double waiting = n.Released - n.Admitted;
		return Near_GPT(waiting + demandRate * step, n.FixedSendingRate[^1] * step) &&
			Near_GPT(waiting + demandRate * span - n.AdmissionRate * (span - step), n.FixedSendingRate[^1] * step);
	}

	/// <summary>
	/// The comparison is relative with a floor of 1, so values near zero are compared at about
	/// 1e-13 absolutely.
	/// </summary>
	private static bool Near_GPT(double a, double b) =>
		Math.Abs(a - b) <= 1e-13 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));

	private static bool ConstantClipped_GPT(double first, double last, double cap, double expected) =>
		Near_GPT(Math.Clamp(first, 0, cap), expected) && Near_GPT(Math.Clamp(last, 0, cap), expected);

	/// <summary>
	/// Per-node state. Rows are the incoming roads plus a last source row, and columns are the
	/// outgoing roads plus a last sink column. Shares is row-major with Ratio.Length columns.
	/// RowStart_GPT/ActiveColumns_GPT and ColumnStart_GPT/ActiveRows_GPT list the positive shares
	/// by row and by column.
	/// </summary>
	private sealed class Node_GPT
	{
		public readonly string Id;
		public readonly Road_GPT[] In, Out, Incident;
		public readonly double Step;
		public readonly double[] Demand, Shares, Sending, Ratio, Into, FixedSendingRate, FixedSupplyRate, ReceivingCounts, TickUnits;
		public readonly int[] TickPieces;
		public readonly bool HasSource_GPT;
		public readonly bool[] Open;
		public readonly Curve_GPT Queue, Departures, Admissions;
		private readonly double[] clock;
		public readonly int[] RowStart_GPT, ColumnStart_GPT, ActiveRows_GPT, ActiveColumns_GPT;
		/// <summary>
		/// Time is the last processed event; Released and Admitted are cumulative source counts;
		/// BatchUntil is 0 when no batch is active.
		/// </summary>
		public double Time, Released, Admitted, BatchUntil, AdmissionRate;
		public double Scheduled = double.PositiveInfinity, PendingWake = double.PositiveInfinity;
		/// <summary>
		/// bound is the bin whose shares are loaded, -1 until the first Bind_GPT; Version supports
		/// lazy heap deletion.
		/// </summary>
		public int Bin, Version, bound = -1;
		public int SimplifiedIncidentCount_GPT;
		public readonly bool DelayDriver_GPT;

		public Node_GPT(string id, Road_GPT[] incoming, Road_GPT[] outgoing, double maximum, IReadOnlyList<double> demand, double[] clock,
			double? fixedStep, NumericArena_GPT<double> arena, int[] hints, int hintIndex)
		{
			Queue = new Curve_GPT(arena, hints, hintIndex);
			Departures = new Curve_GPT(arena, hints, hintIndex + 1);
			Admissions = new Curve_GPT(arena, hints, hintIndex + 2);
			this.clock = clock;
			Id = id; In = incoming; Out = outgoing; Incident = incoming.Concat(outgoing).ToArray();
			SimplifiedIncidentCount_GPT = Incident.Count(road => road.Simplified_GPT);
			// Fixed at construction, so a node that becomes a driver stays one even after its
			// roads are reactivated.
			DelayDriver_GPT = SimplifiedIncidentCount_GPT == Incident.Length && Incident.Length != 0;
			Demand = demand.ToArray();
			HasSource_GPT = Demand.Any(v => v != 0);
			// Without a policy step, the step is the smaller of the maximum and the shortest
			// incident traversal time, scaled just below it; a node with no roads uses the
			// maximum.
			Step = fixedStep ?? Incident.Select(a => a.MinimumTime).Append(maximum).Min() * 0.999999999999;
			Sending = new double[In.Length + 1]; Ratio = new double[Out.Length + 1]; Into = new double[Out.Length + 1]; Open = new bool[Out.Length + 1];
			FixedSendingRate = new double[In.Length + 1];
			FixedSupplyRate = new double[Out.Length];
			Shares = new double[Sending.Length * Ratio.Length];
			ReceivingCounts = new double[Out.Length];
			RowStart_GPT = new int[Sending.Length + 1];
			ColumnStart_GPT = new int[Ratio.Length + 1];
			ActiveRows_GPT = new int[Shares.Length];
			ActiveColumns_GPT = new int[Shares.Length];
			TickPieces = new int[clock.Length - 1];
			TickUnits = new double[clock.Length - 1];
			// Each bin is split into ceil(width/Step) equal pieces, so ticks land exactly on bin
			// boundaries; a width of 10 and a Step of 3 give 4 pieces of 2.5.
			for (int i = 0; i < TickUnits.Length; i++)
			{
				double width = clock[i + 1] - clock[i];
				TickPieces[i] = (int)Math.Ceiling(width / Step);
				TickUnits[i] = width / TickPieces[i];
			}
		}

		public bool HasIncomingSending_GPT()
		{
			for (int i = 0; i < In.Length; i++) if (Sending[i] > 1e-10) return true;
			return false;
		}

		/// <summary>
		/// Returns the first tick strictly after `after` on the node's per-bin grid, or the clock
		/// end. With ticks every 2.5 in [0, 10), after=5 gives index 3 and returns 7.5.
		/// </summary>
		public double NextTick_GPT(double after)
		{
			if (after >= clock[^1] - 1e-10) return clock[^1];
			int bin;
			if (after >= clock[Bin] && after < clock[Bin + 1]) bin = Bin;
			else
			{
				bin = Array.BinarySearch(clock, after);
				if (bin < 0) bin = ~bin - 1;
			}
			bin = Math.Min(bin, clock.Length - 2);
			int pieces = TickPieces[bin];
			double unit = TickUnits[bin];
			int index = (int)Math.Floor((after - clock[bin]) / unit + 1e-9) + 1;
			return index < pieces ? clock[bin] + index * unit : clock[bin + 1];
		}

		/// <summary>
		/// Steps back one tick unit from `time`, but not before the bin start; at an exact boundary
		/// it uses the preceding bin, so time 10 with a unit of 2.5 gives 7.5.
		/// </summary>
		public double PreviousTick_GPT(double time)
		{
			int bin = Array.BinarySearch(clock, time);
			if (bin >= 0) bin = Math.Max(0, bin - 1);
			else bin = ~bin - 1;
			double unit = TickUnits[bin];
			return Math.Max(clock[bin], time - unit);
		}

		/// <summary>
		/// Loads the shares for the current bin. An empty id stands for the source row or the sink
		/// column, and each row, the source row included, must sum to 1 within 1e-8. The source row
		/// is left out of the column lists when the node has no demand.
		/// </summary>
		public void Bind_GPT(AggregateDynamicRouting routing)
		{
			if (bound == Bin) return; bound = Bin;
			int n = 0;
			for (int row = 0; row < Sending.Length; row++)
			{
				RowStart_GPT[row] = n;
				double total = 0;
				for (int col = 0; col < Ratio.Length; col++)
				{
					double share = routing.GetShare(Id, row == In.Length ? "" : In[row].Id, col == Out.Length ? "" : Out[col].Id, Bin);
					Shares[row * Ratio.Length + col] = share;
					if (share > 0) ActiveColumns_GPT[n++] = col;
					total += share;
				}
				if (Math.Abs(total - 1) > 1e-8) throw new InvalidOperationException("Routing row is not normalized.");
			}
			RowStart_GPT[Sending.Length] = n;
			n = 0;
			for (int column = 0; column < Ratio.Length; column++)
			{
				ColumnStart_GPT[column] = n;
				for (int row = 0; row < Sending.Length; row++)
					if (row < In.Length || HasSource_GPT)
						if (Shares[row * Ratio.Length + column] > 0) ActiveRows_GPT[n++] = row;
			}
			ColumnStart_GPT[Ratio.Length] = n;
		}

		/// <summary>
		/// Writes flat knots at `time` on all of the node's curves, so values hold constant across
		/// an idle span.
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
	/// Per-road state. Capacity is in vehicles per second, Storage is length in km times kmax, and
	/// Free is length*3.6/vmax seconds, for example 36 s for 500 m at 50 km/h. Virtual roads have
	/// infinite capacity and storage.
	/// </summary>
	private sealed class Road_GPT
	{
		public readonly FixedSignalGate_GPT? Gate;
		public readonly string Id;
		public readonly int Tail, Head;
		public readonly double Capacity, Storage, Free, MinimumTime;
		public readonly Curve_GPT Entry, Exit;
		public Envelope_GPT? Forward, Backward;
		public readonly bool Virtual;
		public bool InitiallySimplified_GPT, Simplified_GPT;
		public double EntryRate, ExitRate, Threshold_GPT, SendingEligible_GPT, PeakFlowVehiclesPerHour_GPT;
		public string? ReactivationReason_GPT;
		public double? ReactivationSeconds_GPT;
		public double BackwardFree_GPT, ReceivingFloor_GPT;
		public FixedDelayTransitBuffer_GPT? Delay_GPT;
		public int PeakDelayKnots_GPT;
		public Node_GPT TailState = null!, HeadState = null!;
		private readonly AggregateGltmArc physical_GPT;
		private readonly NumericArena_GPT<(double Time, double Wave, double Rate)> waves_GPT;
		private readonly int[] waveHints_GPT;
		private readonly int arcIndex_GPT;
		/// <summary>
		/// Starts open at time 0 and stores only changes of state.
		/// </summary>
		private readonly List<(double Time, bool Open)> openings = new() { (0, true) };

		/// <summary>
		/// Entry count at `time`, extrapolated at EntryRate while the tail is inside a batch
		/// covering that time.
		/// </summary>
		public double KnownEntry_GPT(double time) => Entry.LastValue +
			(TailState.BatchUntil >= time && time > TailState.Time ? EntryRate * (time - TailState.Time) : 0);

		public double KnownExit_GPT(double time) => Exit.LastValue +
			(HeadState.BatchUntil >= time && time > HeadState.Time ? ExitRate * (time - HeadState.Time) : 0);

		/// <summary>
		/// Extrapolates at EntryRate whether or not a batch is running.
		/// </summary>
		public double ContinuedEntry_GPT(double time) => Entry.LastValue + EntryRate * Math.Max(0, time - TailState.Time);

		/// <summary>
		/// Builds both envelopes once, with a shared kernel, in wave hint slots 2*index and
		/// 2*index+1.
		/// </summary>
		private void FullState_GPT()
		{
			if (Virtual || Forward is not null) return;
			var kernel = new FundamentalDiagramKernel_GPT(physical_GPT.Diagram);
			Forward = new Envelope_GPT(physical_GPT.LengthMetres, kernel, false, waves_GPT,
				waveHints_GPT, arcIndex_GPT * 2);
			Backward = new Envelope_GPT(physical_GPT.LengthMetres, kernel, true, waves_GPT,
				waveHints_GPT, arcIndex_GPT * 2 + 1);
		}

		/// <summary>
		/// Tracks the peak flow. A simplified road switches to full state when queued exceeds the
		/// tolerance or the rate exceeds Threshold_GPT: it builds envelopes, stops compressing its
		/// curves, replays its recorded entry and exit curves into the envelopes, and drops its
		/// delay buffer. Returns true only at that switch.
		/// </summary>
		public bool Observe_GPT(double rate, double queued, double time)
		{
			PeakFlowVehiclesPerHour_GPT = Math.Max(PeakFlowVehiclesPerHour_GPT, rate * 3600);
			if (!Simplified_GPT) return false;
			string? reason = queued > RecordingToleranceVehicles_GPT ? "queue" :
				rate > Threshold_GPT + 1e-12 ? "capacity-threshold" : null;
			if (reason is null) return false;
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

		public double NextSendingKnot_GPT(double time) => Simplified_GPT
			? Delay_GPT!.NextArrival_GPT(time)
			: Forward!.NextKnot_GPT(time);

		public Road_GPT(AggregateGltmArc p, int tail, int head, FixedSignalGate_GPT? gate,
			NumericArena_GPT<(double Time, double Wave, double Rate)> waveArena,
			NumericArena_GPT<double> curveArena, int[] waveHints, int[] curveHints, int arcIndex,
			bool lightweight, int horizon)
		{
			Gate = gate; Id = p.ArcId; Tail = tail; Head = head; var d = p.Diagram;
			Virtual = p.Performance == AggregateLinkPerformance.VirtualConnector;
			Capacity = Virtual ? double.PositiveInfinity : d.qmax / 3600;
			Storage = Virtual ? double.PositiveInfinity : p.LengthMetres * d.kmax / 1000;
			ReceivingFloor_GPT = Storage;
			Free = p.LengthMetres * 3.6 / d.vmax;
			BackwardFree_GPT = p.LengthMetres * 3.6 / d.jwav;
			// The shorter of the free-flow and backward-wave traversal times; virtual roads use
			// Free.
			MinimumTime = Virtual ? Free : p.LengthMetres * 3.6 / Math.Max(d.vmax, d.jwav);
			physical_GPT = p;
			waves_GPT = waveArena;
			waveHints_GPT = waveHints;
			arcIndex_GPT = arcIndex;
			// Only roads built as lightweight get a delay buffer, which the entry curve feeds on
			// each new point.
			Delay_GPT = lightweight ? new FixedDelayTransitBuffer_GPT(Free, horizon) : null;
			Entry = new Curve_GPT(curveArena, curveHints, arcIndex * 2)
				{ RecordingOnly_GPT = lightweight, Delay_GPT = Delay_GPT };
			Exit = new Curve_GPT(curveArena, curveHints, arcIndex * 2 + 1) { RecordingOnly_GPT = lightweight };
			if (!lightweight) FullState_GPT();
		}

		/// <summary>
		/// Sending is entry delayed by Free for virtual roads, the delay buffer for simplified
		/// roads, and the forward envelope otherwise.
		/// </summary>
		public double Sending_GPT(double time) => Virtual ? Entry.Value_GPT(Math.Max(0, time - Free))
			: Simplified_GPT ? Delay_GPT!.EligibleOnUnitClock_GPT(time) : Forward!.Value_GPT(time);

		/// <summary>
		/// A simplified road can receive up to its storage plus everything that has exited.
		/// </summary>
		public double Receiving_GPT(double time) => Virtual ? double.PositiveInfinity
			: Simplified_GPT ? Storage + Exit.LastValue : Backward!.Value_GPT(time);

		public void Opportunity_GPT(double time, bool open)
		{
			if (openings[^1].Open != open) openings.Add((time, open));
		}
		/// <summary>
		/// Merges the exit profile's knots with the times the open state changed, interpolating
		/// exit values at change-only times; open[m] is the state over segment m. Exit knots
		/// 0,10,20 with values 0,5,5 and a closing at 4 give times 0,4,10,20, values 0,2,5,5 and
		/// open true,false,false.
		/// </summary>
		public (PiecewiseAffineProfile Profile, IReadOnlyList<bool> Openings) ExitWithOpportunities_GPT(double end)
		{
			var outside = Exit.Finish_GPT(end);
			// With no recorded change, every segment takes the initial open state.
			if (openings.Count == 1)
			{
				var always = new bool[outside.Times.Count - 1];
				Array.Fill(always, openings[0].Open);
				return (outside, always);
			}
			var updates = outside.Times;
			var values = outside.Values;
			int count = 0;
			// The first pass only counts the distinct merged times so the arrays can be sized.
			for (int u = 0, o = 0; u < updates.Count || o < openings.Count; count++)
			{
				double next = Math.Min(u < updates.Count ? updates[u] : double.PositiveInfinity,
					o < openings.Count ? openings[o].Time : double.PositiveInfinity);
				while (u < updates.Count && updates[u] == next) u++;
				while (o < openings.Count && openings[o].Time == next) o++;
			}
			var times = new double[count];
			var merged = new double[count];
			var open = new bool[count - 1];
			for (int u = 0, o = 0, m = 0, knot = 0, active = 0; m < count; m++)
			{
				double next = Math.Min(u < updates.Count ? updates[u] : double.PositiveInfinity,
					o < openings.Count ? openings[o].Time : double.PositiveInfinity);
				while (u < updates.Count && updates[u] == next) u++;
				while (o < openings.Count && openings[o].Time == next) o++;
				while (knot + 1 < updates.Count && updates[knot + 1] <= next) knot++;
				times[m] = next;
				merged[m] = updates[knot] == next ? values[knot] :
					values[knot] + (values[knot + 1] - values[knot]) * ((next - updates[knot]) / (updates[knot + 1] - updates[knot]));
				while (active + 1 < openings.Count && openings[active + 1].Time <= next) active++;
				if (m < open.Length) open[m] = openings[active].Open;
			}
			return (new PiecewiseAffineProfile(times, merged), open);
		}
	}
	/// <summary>
	/// Cumulative piecewise-linear curve starting at (0, 0), kept in arena buffers. In
	/// recording-only mode a new point replaces the last knot when it stays within tolerance of the
	/// line anchored at the penultimate knot; otherwise the last knot is replaced when it lies
	/// within 1e-10 of the line from the penultimate knot to the new point.
	/// </summary>
	private sealed class Curve_GPT
	{
		private readonly NumericBuffer_GPT<double> times, values;
		private double lastTime, penultimateTime, penultimateValue, anchoredRecordingRate_GPT;
		public double LastValue { get; private set; }
		public double PreviousValue { get; private set; }
		public bool RecordingOnly_GPT;
		public FixedDelayTransitBuffer_GPT? Delay_GPT;

		public Curve_GPT(NumericArena_GPT<double> arena, int[] hints, int hintIndex)
		{
			times = new(arena, hints, hintIndex);
			values = new(arena, hints, hintIndex);
			times.Add_GPT(0); values.Add_GPT(0);
		}

		/// <summary>
		/// Times must increase; a repeated time with the same value within 1e-9 is ignored. The
		/// delay buffer sees every new point before compression.
		/// </summary>
		public void Add_GPT(double time, double value)
		{
			PreviousValue = LastValue;
			if (time <= lastTime)
			{
				if (time == lastTime && Math.Abs(value - LastValue) < 1e-9) return;
				throw new InvalidOperationException("Curve time did not increase.");
			}
			Delay_GPT?.EnterOnUnitClock_GPT(time, value);
			if (RecordingOnly_GPT && times.Count > 1)
			{
				// The anchor rate is the slope when the last knot was appended. With an anchor at
				// (10, 0) and a rate of 0.5, a point (14, 2.00000005) replaces the last knot.
				double predicted = penultimateValue + anchoredRecordingRate_GPT * (time - penultimateTime);
				if (Math.Abs(value - predicted) <= RecordingToleranceVehicles_GPT)
				{
					times.ReplaceLast_GPT(time);
					values.ReplaceLast_GPT(value);
					lastTime = time;
					LastValue = value;
					return;
				}
			}
			if (!RecordingOnly_GPT && times.Count > 1 &&
				Math.Abs(penultimateValue + (value - penultimateValue) * (lastTime - penultimateTime) / (time - penultimateTime) - LastValue) <= 1e-10)
			{
				times.ReplaceLast_GPT(time); values.ReplaceLast_GPT(value); lastTime = time; LastValue = value;
				return;
			}
			anchoredRecordingRate_GPT = (value - LastValue) / (time - lastTime);
			penultimateTime = lastTime;
			penultimateValue = LastValue;
			times.Add_GPT(time); values.Add_GPT(value); lastTime = time; LastValue = value;
		}

		/// <summary>
		/// Holds the last value after the final knot and interpolates linearly between stored
		/// knots.
		/// </summary>
		public double Value_GPT(double time)
		{
			if (time >= lastTime) return LastValue;
			int index = times.BinarySearch_GPT(time);
			if (index >= 0) return values[index];
			index = ~index - 1;
			return values[index] + (values[index + 1] - values[index]) * (time - times[index]) / (times[index + 1] - times[index]);
		}

		/// <summary>
		/// Same result as Value_GPT, but it walks from a caller-held cursor, which is cheap for
		/// nearly monotone queries.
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

		/// <summary>Next stored knot strictly after the supplied simulation time.</summary>
		public double NextTime_GPT(double time)
		{
			// Before time 0, the next knot is the initial one at 0.
			if (time < 0) return 0;
			int index = times.BinarySearch_GPT(time);
			index = index >= 0 ? index + 1 : ~index;
			return index < times.Count ? times[index] : double.PositiveInfinity;
		}

		/// <summary>
		/// Feeds the envelope one-second segments at the curve's average rate; a lastTime of 2.5
		/// gives [0,1], [1,2] and [2,2.5].
		/// </summary>
		public void Replay_GPT(Envelope_GPT envelope)
		{
			int cursor = 0;
			for (double start = 0; start < lastTime; )
			{
				double end = Math.Min(lastTime, start + 1.0);
				double inFlow = CachedValue_GPT(start, ref cursor), outFlow = CachedValue_GPT(end, ref cursor);
				envelope.Advance_GPT(start, end, (outFlow - inFlow) / (end - start), inFlow);
				start = end;
			}
		}

		public PiecewiseAffineProfile Finish_GPT(double end)
		{
			// Extends the curve flat to the horizon before building the profile.
			if (lastTime < end) Add_GPT(end, LastValue);
			return new PiecewiseAffineProfile(times.Segment_GPT(), values.Segment_GPT());
		}
	}

	/// <summary>
	/// Piecewise-linear wave boundary stored as fronts of (start time, value, slope). A forward
	/// envelope starts at 0, and a backward one starts at the jam storage, length times jam density
	/// over 1000.
	/// </summary>
	private sealed class Envelope_GPT
	{
		private int cursor;
		private readonly double length, storage;
		private readonly FundamentalDiagramKernel_GPT diagram;
		private readonly bool backward;
		private readonly NumericBuffer_GPT<(double Time, double Wave, double Rate)> fronts;
		private double rate;

		public Envelope_GPT(double length, FundamentalDiagramKernel_GPT diagram, bool backward,
			NumericArena_GPT<(double Time, double Wave, double Rate)> arena, int[] hints, int hintIndex)
		{
			this.length = length; this.diagram = diagram; this.backward = backward;
			storage = backward ? length * diagram.JamDensity_GPT / 1000.0 : 0.0;
			fronts = new(arena, hints, hintIndex);
			fronts.Add_GPT((0, storage, 0));
		}

		/// <summary>
		/// Value_GPT runs first in the tuple and moves the cursor, so the slope belongs to the
		/// front in effect at `time`.
		/// </summary>
		public (double Value, double NextRate) Affine_GPT(double time) =>
			(Value_GPT(time), fronts[cursor].Rate);

		/// <summary>Next break of the piecewise boundary after the supplied time.</summary>
		public double NextKnot_GPT(double time)
		{
			Value_GPT(time);
			return cursor + 1 < fronts.Count ? fronts[cursor + 1].Time : double.PositiveInfinity;
		}

		public double Value_GPT(double time)
		{
			int i = Math.Min(cursor, fronts.Count - 1);
			while (i > 0 && fronts[i].Time > time) i--;
			while (i + 1 < fronts.Count && fronts[i + 1].Time <= time) i++;
			cursor = i;
			var f = fronts[i]; return f.Wave + f.Rate * (time - f.Time);
		}

		/// <summary>
		/// On a rate change, computes the traversal time for the new flow from the diagram, for
		/// example 1000*10/900*3.6 = 40 s for 1000 m, density 10 and flow 900. It then intersects
		/// the line through (minimum, inputAtStart + storage) with slope `next` against the last
		/// front. Fronts the new line would start before are dropped, and the new front's start
		/// time is returned as the wake.
		/// </summary>
		public double Advance_GPT(double start, double end, double next, double inputAtStart)
		{
			// An unchanged rate adds no front and produces no wake.
			if (Math.Abs(next - rate) <= 1e-12) return double.PositiveInfinity;
			rate = next;
			double flow = Math.Clamp(next * 3600, 0, diagram.Capacity_GPT);
			double intrinsic = flow <= 1e-12 ? length * 3.6 / (backward ? diagram.WaveSpeed_GPT : diagram.FreeSpeed_GPT)
				: backward ? length * (diagram.JamDensity_GPT - diagram.FromFlowToDensIpe_GPT(flow)) / flow * 3.6
					: length * diagram.FromFlowToDensIpo_GPT(flow) / flow * 3.6;
			double minimum = Math.Max(start + intrinsic, end);
			while (true)
			{
				var f = fronts[^1];
				double denominator = f.Rate - next;
				if (Math.Abs(denominator) <= 1e-14) return double.PositiveInfinity;
				double time = (inputAtStart + storage - f.Wave - next * (minimum - f.Time)) / denominator;
				// A negative offset means the new front overtakes the last one, which is removed
				// and the intersection retried; the first front is never removed.
				if (time >= -1e-10 || fronts.Count == 1)
				{
					time = Math.Max(0, time);
					double wave = f.Wave + f.Rate * time;
					fronts.Add_GPT((f.Time + time, wave, next));
					return f.Time + time;
				}
				fronts.RemoveLast_GPT();
			}
		}
	}

	/// <summary>Chunked contiguous allocator backed by pooled slabs.</summary>
	private sealed class NumericArena_GPT<T> where T : struct
	{
		private const int SlabElements_GPT = 64 * 1024;
		private readonly List<T[]> slabs = new();
		private readonly Dictionary<int, Stack<Segment_GPT>> free = new();
		private T[]? current;
		private int used;
		private bool returned;
		public BufferStatistics_GPT Statistics_GPT { get; } = new();
		public NumericArena_GPT()
		{
			if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
				throw new InvalidOperationException("Numeric arenas cannot contain references.");
		}

		/// <summary>
		/// Reuses a recycled segment of exactly the same capacity if one exists; otherwise it
		/// carves the next run from the current slab. A new slab of at least 64K elements is rented
		/// when the request does not fit, and the old slab's remaining space is left unused.
		/// </summary>
		public Segment_GPT Rent_GPT(int capacity)
		{
			if (returned) throw new ObjectDisposedException(nameof(NumericArena_GPT<T>));
			if (free.TryGetValue(capacity, out var recycled) && recycled.Count > 0) return recycled.Pop();
			if (current is null || current.Length - used < capacity)
			{
				var created = ArrayPool<T>.Shared.Rent(Math.Max(SlabElements_GPT, capacity));
				// If recording the slab fails, it goes back to the pool before rethrowing.
				try { slabs.Add(created); }
				catch { ArrayPool<T>.Shared.Return(created, clearArray: false); throw; }
				current = created;
				used = 0;
				Statistics_GPT.SlabsRented_GPT++;
				Statistics_GPT.RentedElements_GPT += created.Length;
			}
			var segment = new Segment_GPT(current, used, capacity);
			used += capacity;
			return segment;
		}

		/// <summary>
		/// Recycled segments are grouped by exact capacity and served last-in first-out.
		/// </summary>
		public void Recycle_GPT(Segment_GPT segment)
		{
			if (!free.TryGetValue(segment.Capacity, out var stack))
				free.Add(segment.Capacity, stack = new Stack<Segment_GPT>());
			stack.Push(segment);
		}

		/// <summary>
		/// Returns every slab to the pool once; later calls do nothing, and Rent_GPT throws
		/// afterwards.
		/// </summary>
		public void ReturnAll_GPT()
		{
			if (returned) return; returned = true; current = null; used = 0; free.Clear();
			foreach (var slab in slabs)
			{
				ArrayPool<T>.Shared.Return(slab, clearArray: false);
				Statistics_GPT.SlabsReturned_GPT++;
			}
			slabs.Clear();
		}

		internal readonly record struct Segment_GPT(T[] Data, int Offset, int Capacity);
	}

	/// <summary>
	/// A doubling view over one contiguous arena segment.
	/// Grown capacities are recorded as hints for later buffers in the same slot.
	/// </summary>
	private sealed class NumericBuffer_GPT<T> where T : struct
	{
		private readonly NumericArena_GPT<T> arena;
		private readonly int[] hints;
		private readonly int hintIndex;
		private NumericArena_GPT<T>.Segment_GPT storage;
		public int Count { get; private set; }

		public NumericBuffer_GPT(NumericArena_GPT<T> arena, int[] hints, int hintIndex)
		{
			this.arena = arena;
			this.hints = hints;
			this.hintIndex = hintIndex;
			// Initial capacity is the slot's hint, at least 4.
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

		public void Add_GPT(T value)
		{
			// When full, capacity doubles: a full capacity of 4 rents 8, copies 4 elements,
			// recycles the old segment and raises the slot hint to 8.
			if (Count == storage.Capacity)
			{
				int capacity = checked(storage.Capacity * 2);
				var grown = arena.Rent_GPT(capacity);
				Array.Copy(storage.Data, storage.Offset, grown.Data, grown.Offset, Count);
				arena.Statistics_GPT.GrowthCopies_GPT += Count;
				arena.Statistics_GPT.GrowthOperations_GPT++;
				arena.Recycle_GPT(storage);
				storage = grown;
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

		/// <summary>
		/// Searches only this buffer's range and converts the result to buffer-relative indexes,
		/// re-complementing the insertion point for misses.
		/// </summary>
		public int BinarySearch_GPT(T value)
		{
			int result = Array.BinarySearch(storage.Data, storage.Offset, Count, value);
			return result < 0 ? ~(~result - storage.Offset) : result - storage.Offset;
		}

		public ArraySegment<T> Segment_GPT() => new(storage.Data, storage.Offset, Count);
	}
}

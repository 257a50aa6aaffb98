// Stand-in for the DynamicAssignment engine: the temporal-layer route equilibrium (TRE) of the
// within-day GLTM simulation. The seed is the free-flow shortest destination policy; the solver
// iterates DestinationPolicyEngine with the caller's physical loading as the physical layer.
namespace DynamicAssignment.MultiRate_GPT;

/// <summary>The free-flow kernel and the demand the seed was built for.</summary>
public sealed class LayerTreTree_GPT
{
    internal LayerTreTree_GPT(IArcTemporalKernel kernel) { Kernel = kernel; }
    internal IArcTemporalKernel Kernel { get; }
}

/// <summary>A destination policy: the arc chosen at a node in an interval.</summary>
public sealed class LayerTrePolicy_GPT
{
    internal LayerTrePolicy_GPT(DestinationPolicy policy) { Policy = policy; }
    internal DestinationPolicy Policy { get; }

    public bool TryGetDecision(string destination, string node, int interval, out DynamicRoutingDecision decision) =>
        Policy.TryGetDecision(destination, node, interval, out decision);
}

public static class LayerTreInitialization_GPT
{
    /// <summary>Free-flow shortest destination policy and the aggregate routing it induces.</summary>
    public static (AggregateDynamicRouting Routing, LayerTreTree_GPT Tree, LayerTrePolicy_GPT Policy) Create_GPT(
        DynamicAssignmentNetwork network, double[] clock, IReadOnlyList<AggregateGltmArc> physical, IReadOnlyList<DynamicOdDemand> demand)
    {
        ArgumentNullException.ThrowIfNull(network);
        var free = physical.ToDictionary(a => a.ArcId, a => a.FreeFlowSeconds, StringComparer.Ordinal);
        foreach (var arc in network.Arcs) if (!free.ContainsKey(arc.Id)) throw new ArgumentException("Every network arc needs physical parameters.");
        var kernel = IntervalKernel.Free(network, clock, free);
        int slots = clock.Length;
        var policy = DestinationPolicyEngine.AllOrNothing(network, kernel, slots, demand.Select(d => d.DestinationNodeId), null, CancellationToken.None);
        var flows = DestinationPolicyEngine.Propagate(network, kernel, slots, demand, policy, null, CancellationToken.None);
        var routing = DestinationPolicyEngine.Aggregate(network, clock.Length - 1, demand, policy, flows, null);
        return (routing, new LayerTreTree_GPT(kernel), new LayerTrePolicy_GPT(policy));
    }
}

/// <summary>Limits of the solver: iterations, physical evaluations, workers, tolerances, averaging step, time limit and certification.</summary>
public sealed record TerminalTreOptions_GPT(int MaximumIterations_GPT, int MaximumPhysicalEvaluations_GPT, int Workers_GPT,
    double PhysicalTolerance_GPT, double RelativeGapTolerance_GPT, double StepFraction_GPT, double TimeLimitSeconds_GPT, bool Certify_GPT);

public sealed record TreConsistency_GPT(double RelativeGap_GPT, double MaximumCountDefect_GPT);

public sealed record TreIteration_GPT(int PhysicalEvaluation_GPT, int GpUpdates_GPT, TreConsistency_GPT Consistency_GPT, double MovementResidual_GPT,
    double TreeSeconds_GPT, double ForwardSeconds_GPT, double AuditSeconds_GPT, double UpdateSeconds_GPT, double ReturnSeconds_GPT);

public sealed record TreResponse_GPT(double UnassignedVolume, IReadOnlyDictionary<(string Destination, string Arc), double[]> CommodityArcEntryVolumes);

public sealed record TreReturn_GPT(DynamicAssignmentNetwork Network_GPT, IArcTemporalKernel Kernel_GPT, DynamicOdDemand[] Demands_GPT,
    IReadOnlyDictionary<string, string>? OriginArcIds_GPT);

public sealed class LayerTreResult_GPT
{
    internal LayerTreResult_GPT() { }
    public AggregateGltmResult Physical_GPT { get; internal init; } = null!;
    public AggregateDynamicRouting Routing_GPT { get; internal init; } = null!;
    public IReadOnlyList<TreIteration_GPT> History_GPT { get; internal init; } = [];
    public TreResponse_GPT Response_GPT { get; internal init; } = null!;
    public TreReturn_GPT Return_GPT { get; internal init; } = null!;
    public int PhysicalEvaluationCount_GPT { get; internal init; }
    public int GpUpdates_GPT { get; internal init; }
    public double BellmanDefect_GPT { get; internal init; }
    public bool CertificatePassed_GPT { get; internal init; }
    public string Status_GPT { get; internal init; } = "";
}

public sealed class LayerTreSolver_GPT
{
    private readonly DynamicAssignmentNetwork network;
    private readonly double[] clock;
    private readonly Func<AggregateDynamicRouting, AggregateGltmResult> load;
    private readonly IReadOnlyDictionary<string, double> capacities;
    private readonly TerminalTreOptions_GPT options;

    public LayerTreSolver_GPT(DynamicAssignmentNetwork network, double[] clock, Func<AggregateDynamicRouting, AggregateGltmResult> load,
        IReadOnlyDictionary<string, double> capacities, TerminalTreOptions_GPT options)
    {
        this.network = network ?? throw new ArgumentNullException(nameof(network));
        this.clock = clock?.ToArray() ?? throw new ArgumentNullException(nameof(clock));
        this.load = load ?? throw new ArgumentNullException(nameof(load));
        this.capacities = capacities ?? throw new ArgumentNullException(nameof(capacities));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        foreach (var arc in network.Arcs)
            if (!capacities.TryGetValue(arc.Id, out var c) || !(c > 0)) throw new ArgumentException("Every arc needs a positive capacity.");
    }

    public CancellationToken Cancellation_GPT { get; init; }
    public bool UseSharedGradient_GPT { get; init; }
    public bool UseOptimizedExactWork_GPT { get; init; }
    public Action<int, string>? Progress_GPT { get; set; }
    public Action<int, int>? Destinations_GPT { get; set; }
    public Action<TreIteration_GPT>? Iteration_GPT { get; set; }

    public LayerTreResult_GPT Solve_GPT(DynamicOdDemand[] demand, LayerTreTree_GPT tree,
        Func<string, string, int, IReadOnlyList<DynamicArcRoutingShare>> fallback)
    {
        ArgumentNullException.ThrowIfNull(demand);
        ArgumentNullException.ThrowIfNull(tree);
        var token = Cancellation_GPT;
        int slots = clock.Length, intervals = clock.Length - 1;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var destinations = demand.Select(d => d.DestinationNodeId).Distinct().ToArray();
        IArcTemporalKernel kernel = tree.Kernel;
        Progress_GPT?.Invoke(0, "dsp-trees");
        var policy = DestinationPolicyEngine.AllOrNothing(network, kernel, slots, destinations, Destinations_GPT, token);
        var history = new List<TreIteration_GPT>();
        AggregateGltmResult physical = null!; AggregateDynamicRouting routing = null!; CommodityFlows flows = null!;
        double gap = double.NaN, total = demand.Sum(d => d.Volume);
        int evaluations = 0, updates = 0;
        int limit = Math.Max(1, Math.Min(options.MaximumIterations_GPT, options.MaximumPhysicalEvaluations_GPT));
        for (int iteration = 0; iteration < limit; iteration++)
        {
            token.ThrowIfCancellationRequested();
            var forward = System.Diagnostics.Stopwatch.StartNew();
            Progress_GPT?.Invoke(iteration, "commodity-load");
            flows = DestinationPolicyEngine.Propagate(network, kernel, slots, demand, policy, fallback, token);
            routing = DestinationPolicyEngine.Aggregate(network, intervals, demand, policy, flows, fallback);
            Progress_GPT?.Invoke(iteration, "physical-load");
            physical = load(routing);
            evaluations++;
            double forwardSeconds = forward.Elapsed.TotalSeconds;
            // The return: the physical curves become the kernel, and the arc entries they loaded
            // are compared with the ones the commodity layer sent.
            var back = System.Diagnostics.Stopwatch.StartNew();
            kernel = IntervalKernel.FromCurves(network, clock, physical);
            double movement = MovementResidual(flows, physical);
            double returnSeconds = back.Elapsed.TotalSeconds;
            var trees = System.Diagnostics.Stopwatch.StartNew();
            Progress_GPT?.Invoke(iteration, "dsp-trees");
            var target = DestinationPolicyEngine.AllOrNothing(network, kernel, slots, destinations, Destinations_GPT, token);
            double treeSeconds = trees.Elapsed.TotalSeconds;
            var audit = System.Diagnostics.Stopwatch.StartNew();
            Progress_GPT?.Invoke(iteration, "audit");
            gap = DestinationPolicyEngine.RelativeGap(network, kernel, slots, demand, policy);
            double auditSeconds = audit.Elapsed.TotalSeconds;
            var update = System.Diagnostics.Stopwatch.StartNew();
            bool done = double.IsFinite(gap) && gap <= options.RelativeGapTolerance_GPT || iteration + 1 >= limit
                || watch.Elapsed.TotalSeconds >= options.TimeLimitSeconds_GPT;
            if (!done) { policy = DestinationPolicy.Mix(policy, target, options.StepFraction_GPT / (iteration + 1)); updates++; }
            var entry = new TreIteration_GPT(evaluations, updates, new TreConsistency_GPT(gap, physical.MaximumConservationResidual), movement,
                treeSeconds, forwardSeconds, auditSeconds, update.Elapsed.TotalSeconds, returnSeconds);
            history.Add(entry);
            Iteration_GPT?.Invoke(entry);
            if (done) break;
        }
        bool converged = double.IsFinite(gap) && gap <= options.RelativeGapTolerance_GPT;
        ((IntervalKernel)kernel).ResolutionTransferVehicles_GPT = flows.Transferred;
        return new LayerTreResult_GPT
        {
            Physical_GPT = physical,
            Routing_GPT = routing,
            History_GPT = history,
            Response_GPT = new TreResponse_GPT(flows.Unassigned, flows.ArcEntries.ToDictionary(p => p.Key, p => p.Value)),
            Return_GPT = new TreReturn_GPT(network, kernel, demand, null),
            PhysicalEvaluationCount_GPT = evaluations,
            GpUpdates_GPT = updates,
            BellmanDefect_GPT = double.IsFinite(gap) ? gap * total : 0,
            CertificatePassed_GPT = converged && physical.MaximumConservationResidual <= options.PhysicalTolerance_GPT * Math.Max(1, total),
            Status_GPT = converged ? "Converged" : watch.Elapsed.TotalSeconds >= options.TimeLimitSeconds_GPT ? "CalculationTimeLimit" : "IterationLimit"
        };
    }

    /// <summary>
    /// |loaded − sent| over arcs and intervals, relative to their sum: 0 when the physical layer
    /// enters every arc in the interval the commodity layer sent the vehicles.
    /// </summary>
    private double MovementResidual(CommodityFlows flows, AggregateGltmResult physical)
    {
        var sent = new Dictionary<string, double[]>(StringComparer.Ordinal);
        foreach (var ((_, arc), values) in flows.ArcEntries)
        {
            if (!sent.TryGetValue(arc, out var sum)) sent[arc] = sum = new double[clock.Length - 1];
            for (int k = 0; k < sum.Length; k++) sum[k] += values[k];
        }
        double difference = 0, size = 0;
        foreach (var (arc, entries) in physical.Entries)
            for (int k = 0; k < clock.Length - 1; k++)
            {
                double loaded = entries.ValueAt(clock[k + 1]) - entries.ValueAt(clock[k]), expected = sent.TryGetValue(arc, out var v) ? v[k] : 0;
                difference += Math.Abs(loaded - expected); size += loaded + expected;
            }
        return size > 0 ? difference / size : 0;
    }
}

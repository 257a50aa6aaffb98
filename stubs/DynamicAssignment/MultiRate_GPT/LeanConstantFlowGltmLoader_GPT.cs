// Stand-in for the DynamicAssignment engine: the constant-flow GLTM network loader. It runs the
// plain bottleneck loading of CumulativeLoading on the policy's node clock.
namespace DynamicAssignment.MultiRate_GPT;

public sealed class LeanConstantFlowGltmLoader_GPT
{
    private readonly DynamicAssignmentNetwork network;
    private readonly double[] clock;
    private readonly FixedGltmClockPolicy_GPT policy;
    private readonly IReadOnlyDictionary<string, FixedSignalGate_GPT> gates;

    public LeanConstantFlowGltmLoader_GPT(DynamicAssignmentNetwork network, double[] clock,
        FixedGltmClockPolicy_GPT policy, IReadOnlyDictionary<string, FixedSignalGate_GPT> gates)
    {
        this.network = network ?? throw new ArgumentNullException(nameof(network));
        this.clock = clock?.ToArray() ?? throw new ArgumentNullException(nameof(clock));
        this.policy = policy ?? throw new ArgumentNullException(nameof(policy));
        this.gates = gates ?? throw new ArgumentNullException(nameof(gates));
        if (network.Nodes.Count != policy.NodeSteps_GPT.Count || network.Nodes.Any(n => !policy.NodeSteps_GPT.ContainsKey(n)))
            throw new ArgumentException("Fixed-clock policy belongs to another network.");
        foreach (var gate in gates) network.GetArc(gate.Key);
    }

    public CancellationToken Cancellation_GPT { get; init; }
    public Action<long, double>? Progress_GPT { get; set; }
    public long EventCount_GPT { get; private set; }
    public long StoredKnots_GPT { get; private set; }
    public long SkippedClockUpdates_GPT { get; private set; }
    public long ConstantFlowBatches_GPT { get; private set; }

    public AggregateGltmResult Load_GPT(AggregateDynamicRouting routing)
    {
        ArgumentNullException.ThrowIfNull(routing);
        if (routing.IntervalCount != clock.Length - 1) throw new ArgumentException("Routing clock mismatch.");
        var loading = new CumulativeLoading();
        var result = loading.Run(network, clock, CumulativeLoading.Grid(clock, policy.NodeSteps_GPT.Values.DefaultIfEmpty(1).Min()),
            policy.NumericalArcs_GPT, gates, routing.OriginVolumes, (node, input, k, output) => routing.GetShare(node, input, output, k), routing.LocalCompletedVolume,
            Cancellation_GPT, Progress_GPT);
        EventCount_GPT = loading.Events;
        StoredKnots_GPT = loading.StoredKnots;
        SkippedClockUpdates_GPT = loading.IdleSteps;
        ConstantFlowBatches_GPT = loading.MergedKnots;
        return result;
    }
}

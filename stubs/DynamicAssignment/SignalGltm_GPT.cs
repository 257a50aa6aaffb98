// Stand-in for the DynamicAssignment engine: per-interval splitting given as a function, and the
// loader that runs it on an explicit time grid (CumulativeLoading).
using DynamicAssignment.MultiRate_GPT;

namespace DynamicAssignment;

/// <summary>Origin volumes per interval and a function giving a node input's outgoing shares.</summary>
public sealed class SignalGltmRouting_GPT
{
    private readonly Func<string, string, int, IReadOnlyList<DynamicArcRoutingShare>> shares;
    private readonly Dictionary<(string Node, string Input, int Interval), IReadOnlyList<DynamicArcRoutingShare>> cache = new();

    public SignalGltmRouting_GPT(DynamicAssignmentNetwork network, int intervalCount,
        IReadOnlyDictionary<string, double[]> originVolumes,
        Func<string, string, int, IReadOnlyList<DynamicArcRoutingShare>> shares, double completedVolume)
    {
        ArgumentNullException.ThrowIfNull(network);
        if (intervalCount < 1) throw new ArgumentOutOfRangeException(nameof(intervalCount));
        IntervalCount = intervalCount;
        OriginVolumes = originVolumes.ToDictionary(p => p.Key, p => (IReadOnlyList<double>)p.Value.ToArray(), StringComparer.Ordinal);
        this.shares = shares ?? throw new ArgumentNullException(nameof(shares));
        CompletedVolume = completedVolume;
    }

    internal int IntervalCount { get; }
    internal IReadOnlyDictionary<string, IReadOnlyList<double>> OriginVolumes { get; }
    internal double CompletedVolume { get; }

    internal double GetShare(string node, string input, int interval, string output)
    {
        var key = (node, input, Math.Clamp(interval, 0, IntervalCount - 1));
        if (!cache.TryGetValue(key, out var row)) cache[key] = row = shares(node, input, key.Item3);
        return row.Where(s => s.ArcId == output).Sum(s => s.Share);
    }
}

public sealed class SignalGltmNetworkLoader_GPT
{
    private readonly DynamicAssignmentNetwork network;
    private readonly double[] clock;
    private readonly double[] grid;
    private readonly AggregateGltmArc[] arcs;
    private readonly IReadOnlyDictionary<string, FixedSignalGate_GPT>? gates;
    private readonly Action<long, double>? progress;

    public SignalGltmNetworkLoader_GPT(DynamicAssignmentNetwork network, double[] clock, IEnumerable<double> grid,
        IEnumerable<AggregateGltmArc> arcs, IReadOnlyDictionary<string, FixedSignalGate_GPT>? gates, Action<long, double>? progress)
    {
        this.network = network ?? throw new ArgumentNullException(nameof(network));
        this.clock = clock.ToArray();
        this.grid = grid.ToArray();
        this.arcs = arcs.ToArray();
        this.gates = gates;
        this.progress = progress;
    }

    public CancellationToken Cancellation_GPT { get; init; }

    public AggregateGltmResult Load_GPT(SignalGltmRouting_GPT routing)
    {
        ArgumentNullException.ThrowIfNull(routing);
        if (routing.IntervalCount != clock.Length - 1) throw new ArgumentException("Routing clock mismatch.");
        return new CumulativeLoading().Run(network, clock, grid, arcs, gates, routing.OriginVolumes, routing.GetShare,
            routing.CompletedVolume, Cancellation_GPT, progress);
    }
}

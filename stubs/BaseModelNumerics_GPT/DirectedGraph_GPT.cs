// Stand-in for the base-model numerics engine's graph searches: a directed graph with one
// nonnegative cost (seconds) per arc, and plain Dijkstra searches between node sets.
namespace BaseModelNumerics_GPT;

public sealed class DirectedGraph_GPT
{
    readonly int[] outStart, outArcs, inStart, inArcs;

    public DirectedGraph_GPT(int nodeCount, int[] tails, int[] heads, double[] costs)
    {
        if (nodeCount <= 0 || tails.Length != heads.Length || tails.Length != costs.Length)
            throw new InvalidDataException("The graph needs positive nodes and one tail, head and cost per arc.");
        NodeCount_GPT = nodeCount; Tails = tails; Heads = heads; Costs = costs;
        (outStart, outArcs) = Index(nodeCount, tails);
        (inStart, inArcs) = Index(nodeCount, heads);
    }

    public int NodeCount_GPT { get; }
    internal int[] Tails { get; }
    internal int[] Heads { get; }
    internal double[] Costs { get; }

    static (int[] Start, int[] Arcs) Index(int nodeCount, int[] ends)
    {
        var start = new int[nodeCount + 1];
        foreach (int node in ends)
        {
            if ((uint)node >= nodeCount) throw new InvalidDataException("Arc endpoint is out of range.");
            start[node + 1]++;
        }
        for (int node = 0; node < nodeCount; node++) start[node + 1] += start[node];
        var fill = start[..^1].ToArray();
        var arcs = new int[ends.Length];
        for (int arc = 0; arc < ends.Length; arc++) arcs[fill[ends[arc]]++] = arc;
        return (start, arcs);
    }

    /// <summary>
    /// Seconds from the source to every node (or from every node to the source when incoming),
    /// infinite beyond the radius. Arcs with an infinite or NaN cost are not usable.
    /// </summary>
    internal double[] Search(int source, SearchDirection_GPT direction, double radius, CancellationToken token)
    {
        var seconds = new double[NodeCount_GPT];
        Array.Fill(seconds, double.PositiveInfinity);
        bool incoming = direction == SearchDirection_GPT.Incoming;
        int[] start = incoming ? inStart : outStart, arcs = incoming ? inArcs : outArcs;
        var queue = new PriorityQueue<int, double>();
        seconds[source] = 0;
        queue.Enqueue(source, 0);
        int settled = 0;
        while (queue.TryDequeue(out int node, out double time))
        {
            if (time > seconds[node]) continue;
            if ((++settled & 4095) == 0) token.ThrowIfCancellationRequested();
            for (int index = start[node]; index < start[node + 1]; index++)
            {
                int arc = arcs[index];
                double cost = Costs[arc];
                if (!(cost >= 0) || double.IsPositiveInfinity(cost)) continue;
                int next = incoming ? Tails[arc] : Heads[arc];
                double candidate = time + cost;
                if (candidate <= radius && candidate < seconds[next])
                {
                    seconds[next] = candidate;
                    queue.Enqueue(next, candidate);
                }
            }
        }
        return seconds;
    }
}

public enum SearchDirection_GPT
{
    Outgoing,
    Incoming
}

public sealed record SearchOptions_GPT
{
    public double RadiusSeconds_GPT { get; init; } = double.PositiveInfinity;
    public int MaxWorkers_GPT { get; init; } = 1;
    public long WorkspaceAndOutputBudgetBytes_GPT { get; init; } = long.MaxValue;
    public SearchDirection_GPT Direction_GPT { get; init; } = SearchDirection_GPT.Outgoing;
}

/// <summary>Row-major seconds, origin by destination, and the bytes the search admitted.</summary>
public sealed record ZoneTimeResult_GPT(Memory<double> Seconds_GPT, long AdmittedBytes_GPT);

public static class ZoneTimeBatch_GPT
{
    /// <summary>
    /// One search per origin node, outgoing (origin to destination) or incoming (destination to
    /// origin). Unreached pairs and pairs beyond the radius are infinite.
    /// </summary>
    public static ZoneTimeResult_GPT Compute_GPT(DirectedGraph_GPT graph, int[] origins, int[] destinations,
        SearchOptions_GPT options, CancellationToken cancellation = default)
    {
        foreach (int node in origins.Concat(destinations))
            if ((uint)node >= graph.NodeCount_GPT) throw new InvalidDataException("Search node is out of range.");
        if (options.MaxWorkers_GPT <= 0 || !(options.RadiusSeconds_GPT >= 0))
            throw new InvalidDataException("Searches need positive workers and a nonnegative radius.");
        int workers = Math.Min(options.MaxWorkers_GPT, Math.Max(1, origins.Length));
        long admitted = checked((long)origins.Length * destinations.Length * sizeof(double)
            + (long)workers * graph.NodeCount_GPT * (sizeof(double) + sizeof(int)));
        if (admitted > options.WorkspaceAndOutputBudgetBytes_GPT)
            throw new InvalidDataException("Zone time searches exceed the admitted workspace budget.");
        var seconds = new double[checked(origins.Length * destinations.Length)];
        Parallel.For(0, origins.Length, new ParallelOptions { MaxDegreeOfParallelism = workers, CancellationToken = cancellation }, row =>
        {
            var times = graph.Search(origins[row], options.Direction_GPT, options.RadiusSeconds_GPT, cancellation);
            for (int column = 0; column < destinations.Length; column++)
                seconds[row * destinations.Length + column] = times[destinations[column]];
        });
        return new ZoneTimeResult_GPT(seconds, admitted);
    }
}

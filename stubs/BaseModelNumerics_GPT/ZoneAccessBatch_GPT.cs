// Stand-in for the base-model numerics engine's zone access search: for each zone and mode it
// picks, among the staged candidate nodes, the one with the shortest walk out and back.
namespace BaseModelNumerics_GPT;

/// <summary>The zone's connector node and minutes, and its candidate nodes per mode.</summary>
public sealed record AccessRequest_GPT(int Node, double ConnectorMinutes, int[][] Candidates);

/// <summary>Forward minutes run zone to node, backward minutes node to zone; both include the connector.</summary>
public sealed record AccessResult_GPT(int Node, double ForwardMinutes, double BackwardMinutes);

public static class ZoneAccessBatch_GPT
{
    public static AccessResult_GPT?[][] Compute_GPT(DirectedGraph_GPT graph, AccessRequest_GPT?[] requests,
        int modeCount, double limitMinutes, SearchOptions_GPT options, CancellationToken cancellation = default)
    {
        if (modeCount <= 0 || !double.IsFinite(limitMinutes) || limitMinutes < 0)
            throw new InvalidDataException("Access searches need modes and a finite nonnegative limit.");
        long admitted = checked(2L * graph.NodeCount_GPT * sizeof(double) * Math.Max(1, options.MaxWorkers_GPT)
            + (long)modeCount * requests.Length * 32);
        if (admitted > options.WorkspaceAndOutputBudgetBytes_GPT)
            throw new InvalidDataException("Access searches exceed the admitted workspace budget.");
        var result = new AccessResult_GPT?[modeCount][];
        for (int mode = 0; mode < modeCount; mode++) result[mode] = new AccessResult_GPT?[requests.Length];
        Parallel.For(0, requests.Length, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.MaxWorkers_GPT), CancellationToken = cancellation }, origin =>
        {
            if (requests[origin] is not { } request) return;
            if ((uint)request.Node >= graph.NodeCount_GPT || request.Candidates.Length != modeCount
                || !double.IsFinite(request.ConnectorMinutes) || request.ConnectorMinutes < 0)
                throw new InvalidDataException("Access request is out of range.");
            double radius = Math.Max(0, limitMinutes - request.ConnectorMinutes) * 60;
            var outward = graph.Search(request.Node, SearchDirection_GPT.Outgoing, radius, cancellation);
            var inward = graph.Search(request.Node, SearchDirection_GPT.Incoming, radius, cancellation);
            for (int mode = 0; mode < modeCount; mode++)
            {
                AccessResult_GPT? best = null;
                foreach (int node in request.Candidates[mode])
                {
                    if ((uint)node >= graph.NodeCount_GPT) throw new InvalidDataException("Access candidate is out of range.");
                    double forward = request.ConnectorMinutes + outward[node] / 60, backward = inward[node] / 60 + request.ConnectorMinutes;
                    if (!(forward <= limitMinutes && backward <= limitMinutes)) continue;
                    if (best is null || forward + backward < best.ForwardMinutes + best.BackwardMinutes)
                        best = new AccessResult_GPT(node, forward, backward);
                }
                result[mode][origin] = best;
            }
        });
        return result;
    }
}

// Stand-in for the assignment worker's road equilibrium solvers: one honest static solver for
// every method name. Deterministic choice runs path-based gradient projection to user
// equilibrium; Logit choice runs the method of successive averages over the generated paths.
// Link costs follow the BPR function; an approach the saved signal plan controls follows its
// signal cost kernel (running time plus signal delay).
using SignalAssignment_GPT;

namespace BrasaRix.AssignmentWorker;

internal sealed record RoadArc(int Tail, int Head, double FreeSeconds, double Capacity, double Alpha, double Beta, SignalCostKernel_GPT? Signal = null);

internal sealed record RoadDemand(int Origin, int Destination, double VehiclesPerHour);

internal sealed record RoadIteration(int Iteration, double RelativeGap, double TotalLinkCost, double ElapsedMilliseconds);

internal sealed record RoadSolution(double[] Flows, double[] Seconds, double RelativeGap, int Iterations, bool Converged,
    string Stop, double Served, double Unserved, List<RoadIteration> History, int Paths, List<(int[] Arcs, double Flow)>? Routes = null);

internal sealed class RoadEquilibrium
{
    readonly int nodes;
    readonly RoadArc[] arcs;
    readonly int[][] outgoing;

    internal RoadEquilibrium(int nodeCount, RoadArc[] arcs)
    {
        nodes = nodeCount;
        this.arcs = arcs;
        foreach (var arc in arcs)
            if ((uint)arc.Tail >= nodeCount || (uint)arc.Head >= nodeCount || !(arc.FreeSeconds > 0) || !(arc.Capacity > 0))
                throw new InvalidDataException("Road arcs need valid endpoints, positive free-flow seconds and positive capacity.");
        var lists = Enumerable.Range(0, nodeCount).Select(_ => new List<int>()).ToArray();
        for (int a = 0; a < arcs.Length; a++) lists[arcs[a].Tail].Add(a);
        outgoing = lists.Select(list => list.ToArray()).ToArray();
    }

    internal double Cost(int arc, double flow)
    {
        var a = arcs[arc];
        if (a.Signal is not null) return a.Signal.Evaluate_GPT(Math.Max(0, flow));
        return a.FreeSeconds * (1 + a.Alpha * Math.Pow(Math.Max(0, flow) / a.Capacity, a.Beta));
    }

    double Derivative(int arc, double flow)
    {
        var a = arcs[arc];
        if (a.Signal is not null) return a.Signal.Derivative_GPT(Math.Max(0, flow));
        if (a.Alpha == 0 || double.IsPositiveInfinity(a.Capacity)) return 0;
        return a.FreeSeconds * a.Alpha * a.Beta * Math.Pow(Math.Max(0, flow) / a.Capacity, a.Beta - 1) / a.Capacity;
    }

    /// <summary>Shortest-path tree from one origin: predecessor arc per node and seconds.</summary>
    internal (int[] Previous, double[] Seconds) Tree(int origin, double[] cost)
    {
        var seconds = new double[nodes];
        var previous = new int[nodes];
        Array.Fill(seconds, double.PositiveInfinity);
        Array.Fill(previous, -1);
        seconds[origin] = 0;
        var queue = new PriorityQueue<int, double>();
        queue.Enqueue(origin, 0);
        while (queue.TryDequeue(out int node, out double time))
        {
            if (time > seconds[node]) continue;
            foreach (int arc in outgoing[node])
            {
                double next = time + cost[arc];
                int head = arcs[arc].Head;
                if (next < seconds[head]) { seconds[head] = next; previous[head] = arc; queue.Enqueue(head, next); }
            }
        }
        return (previous, seconds);
    }

    static int[] Path(int[] previous, RoadArc[] arcs, int destination)
    {
        var path = new List<int>();
        for (int node = destination, arc = previous[node]; arc >= 0; node = arcs[arc].Tail, arc = previous[node]) path.Add(arc);
        path.Reverse();
        return path.ToArray();
    }

    internal RoadSolution Solve(RoadDemand[] demand, bool logit, double dispersionSeconds, int maximumIterations,
        double gapTolerance, double maximumSeconds, Action<RoadIteration>? progress = null)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var flows = new double[arcs.Length];
        var cost = new double[arcs.Length];
        void Costs() { for (int a = 0; a < arcs.Length; a++) cost[a] = Cost(a, flows[a]); }
        Costs();
        // Demand between unconnected nodes is unserved; demand within one node is not assigned.
        var served = new List<(RoadDemand Od, List<int[]> Paths, List<double> PathFlows)>();
        double unserved = 0;
        foreach (var group in demand.Where(d => d.VehiclesPerHour > 0 && d.Origin != d.Destination).GroupBy(d => d.Origin))
        {
            var (previous, seconds) = Tree(group.Key, cost);
            foreach (var od in group)
                if (!double.IsFinite(seconds[od.Destination])) unserved += od.VehiclesPerHour;
                else
                {
                    var path = Path(previous, arcs, od.Destination);
                    served.Add((od, new List<int[]> { path }, new List<double> { od.VehiclesPerHour }));
                    foreach (int a in path) flows[a] += od.VehiclesPerHour;
                }
        }
        var history = new List<RoadIteration>();
        double gap = double.PositiveInfinity;
        int iteration = 0;
        string stop = "maximum-sweeps";
        while (true)
        {
            Costs();
            // The gap compares the total cost on the current flows with all demand on its
            // current shortest paths.
            double total = 0, shortest = 0;
            for (int a = 0; a < arcs.Length; a++) total += flows[a] * cost[a];
            var trees = new Dictionary<int, (int[] Previous, double[] Seconds)>();
            foreach (var item in served)
            {
                if (!trees.TryGetValue(item.Od.Origin, out var tree)) trees[item.Od.Origin] = tree = Tree(item.Od.Origin, cost);
                shortest += item.Od.VehiclesPerHour * tree.Seconds[item.Od.Destination];
            }
            double[]? target = null;
            if (logit)
            {
                // For Logit the residual is the relative change of the link flows towards the
                // stochastic loading on the current costs, over the paths found so far plus
                // the current shortest paths.
                foreach (var item in served)
                {
                    var tree = trees[item.Od.Origin];
                    var path = Path(tree.Previous, arcs, item.Od.Destination);
                    if (!item.Paths.Any(p => p.SequenceEqual(path))) { item.Paths.Add(path); item.PathFlows.Add(0); }
                }
                target = Loading(served, cost, dispersionSeconds);
                double change = 0, norm = 0;
                for (int a = 0; a < arcs.Length; a++) { change += Math.Abs(target[a] - flows[a]); norm += flows[a]; }
                gap = norm > 0 ? change / norm : 0;
            }
            else gap = total > 0 ? Math.Max(0, (total - shortest) / total) : 0;
            history.Add(new RoadIteration(iteration, gap, total, watch.Elapsed.TotalMilliseconds));
            progress?.Invoke(history[^1]);
            if (gap <= gapTolerance) { stop = "gap"; break; }
            if (iteration >= maximumIterations) break;
            if (watch.Elapsed.TotalSeconds >= maximumSeconds) { stop = "maximum-seconds"; break; }
            iteration++;
            if (target is not null)
            {
                double step = 1.0 / (iteration + 1);
                for (int a = 0; a < arcs.Length; a++) flows[a] += step * (target[a] - flows[a]);
                continue;
            }
            // Gradient projection: per OD, move flow from each costlier path to the current
            // shortest path by the Newton step of their cost difference.
            foreach (var item in served)
            {
                Costs();
                var tree = Tree(item.Od.Origin, cost);
                var best = Path(tree.Previous, arcs, item.Od.Destination);
                int bestIndex = item.Paths.FindIndex(p => p.SequenceEqual(best));
                if (bestIndex < 0) { item.Paths.Add(best); item.PathFlows.Add(0); bestIndex = item.Paths.Count - 1; }
                double bestCost = best.Sum(a => cost[a]);
                for (int p = 0; p < item.Paths.Count; p++)
                {
                    if (p == bestIndex || item.PathFlows[p] <= 0) continue;
                    double pathCost = item.Paths[p].Sum(a => cost[a]);
                    var differing = item.Paths[p].Except(best).Concat(best.Except(item.Paths[p])).ToArray();
                    double curvature = differing.Sum(a => Derivative(a, flows[a]));
                    double shift = curvature > 0 ? Math.Min(item.PathFlows[p], (pathCost - bestCost) / curvature) : item.PathFlows[p];
                    if (!(shift > 0)) continue;
                    item.PathFlows[p] -= shift; item.PathFlows[bestIndex] += shift;
                    foreach (int a in item.Paths[p]) flows[a] -= shift;
                    foreach (int a in best) flows[a] += shift;
                    foreach (int a in differing) cost[a] = Cost(a, flows[a]);
                }
            }
        }
        Costs();
        return new RoadSolution(flows, (double[])cost.Clone(), gap, iteration, stop == "gap", stop,
            served.Sum(s => s.Od.VehiclesPerHour), unserved, history, served.Sum(s => s.Paths.Count),
            logit ? null : served.SelectMany(s => s.Paths.Zip(s.PathFlows)).Where(route => route.Second > 0).ToList());
    }

    /// <summary>Logit split of each OD over its known paths on the given costs.</summary>
    double[] Loading(List<(RoadDemand Od, List<int[]> Paths, List<double> PathFlows)> served, double[] cost, double dispersion)
    {
        var target = new double[arcs.Length];
        foreach (var item in served)
        {
            var costs = item.Paths.Select(p => p.Sum(a => cost[a])).ToArray();
            double minimum = costs.Min();
            var weights = costs.Select(c => Math.Exp(-(c - minimum) / Math.Max(dispersion, 1e-9))).ToArray();
            double sum = weights.Sum();
            for (int p = 0; p < item.Paths.Count; p++)
                foreach (int a in item.Paths[p]) target[a] += item.Od.VehiclesPerHour * weights[p] / sum;
        }
        return target;
    }
}

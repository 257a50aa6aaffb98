// Stand-in for the DynamicAssignment engine: the destination-policy iteration shared by the
// within-day equilibrium stand-ins. Each iteration propagates the OD demand through the interval
// kernel under the current destination policy, evaluates the physical layer, builds the
// time-dependent shortest policy on the new kernel, measures the relative gap and averages the
// policies (method of successive averages).
using DynamicAssignment.FunctionalTime;
using DynamicAssignment.MultiRate_GPT;

namespace DynamicAssignment;

/// <summary>Travel times per arc and entry interval on a clock; interval bins is the overflow slot.</summary>
internal sealed class IntervalKernel : IArcTemporalKernel
{
    private readonly double[] clock;
    private readonly Dictionary<string, double[]> enter, leave;

    /// <summary>times(arc, k) gives the exit times of the cohort entering at the start and end of interval k.</summary>
    internal IntervalKernel(DynamicAssignmentNetwork network, double[] clock, Func<string, int, (double From, double To)> exits)
    {
        this.clock = clock;
        int slots = clock.Length;
        enter = new(StringComparer.Ordinal); leave = new(StringComparer.Ordinal);
        foreach (var arc in network.Arcs)
        {
            var from = new double[slots]; var to = new double[slots];
            for (int k = 0; k < slots; k++) (from[k], to[k]) = exits(arc.Id, k);
            enter[arc.Id] = from; leave[arc.Id] = to;
        }
    }

    internal int Terminal => clock.Length - 1;
    /// <summary>Vehicles that the last propagation of the solve using this kernel moved to a later exit interval.</summary>
    public double ResolutionTransferVehicles_GPT { get; internal set; }

    private (double Start, double End) Entry(int k) => k >= Terminal ? (clock[^1], clock[^1]) : (clock[k], clock[k + 1]);

    public double GetGeneralizedCost(DynamicAssignmentArc arc, int entryInterval)
    {
        int k = Math.Clamp(entryInterval, 0, Terminal);
        var (start, end) = Entry(k);
        return Math.Max(1e-9, ((enter[arc.Id][k] - start) + (leave[arc.Id][k] - end)) / 2);
    }

    /// <summary>Entries spread evenly over the interval leave evenly over [exit of first, exit of last].</summary>
    public IReadOnlyList<ArcExitShare> GetExitShares(DynamicAssignmentArc arc, int entryInterval)
    {
        int k = Math.Clamp(entryInterval, 0, Terminal);
        double a = enter[arc.Id][k], b = Math.Max(a, leave[arc.Id][k]);
        var shares = new List<ArcExitShare>();
        if (b - a < 1e-9) { shares.Add(new(Slot(a, k), 1)); return shares; }
        double remaining = 1;
        for (int j = k; j < Terminal && remaining > 0; j++)
        {
            double overlap = Math.Max(0, Math.Min(b, clock[j + 1]) - Math.Max(a, clock[j]));
            if (overlap <= 0) continue;
            double share = Math.Min(remaining, overlap / (b - a));
            shares.Add(new(j, share)); remaining -= share;
        }
        if (remaining > 1e-12) shares.Add(new(Terminal, remaining));
        return shares;
    }

    private int Slot(double time, int from)
    {
        for (int j = from; j < Terminal; j++) if (time < clock[j + 1]) return j;
        return Terminal;
    }

    /// <summary>The kernel of free-flow travel times.</summary>
    internal static IntervalKernel Free(DynamicAssignmentNetwork network, double[] clock, IReadOnlyDictionary<string, double> free) =>
        new(network, clock, (arc, k) =>
        {
            double start = k >= clock.Length - 1 ? clock[^1] : clock[k], end = k >= clock.Length - 1 ? clock[^1] : clock[k + 1];
            return (start + free[arc], end + free[arc]);
        });

    /// <summary>FIFO exit times read from cumulative entry and exit curves, never faster than free flow.</summary>
    internal static IntervalKernel FromCurves(DynamicAssignmentNetwork network, double[] clock, AggregateGltmResult physical)
    {
        double Exit(string arc, double time)
        {
            double free = physical.FreeRunningTimes.GetValueOrDefault(arc);
            // Vehicles released at the arc's tail first wait in its origin queue.
            if (physical.OriginArcQueues?.TryGetValue(arc, out var origin) == true && origin.Released.ValueAt(time) > origin.Admitted.ValueAt(time) + 1e-9)
            {
                double admitted = GltmCohortMetrics_GPT.Before(origin.Admitted, origin.Released.ValueAt(time));
                time = double.IsPositiveInfinity(admitted) ? Math.Max(origin.Admitted.EndTime, time) : Math.Max(time, admitted);
            }
            var entry = physical.Entries[arc]; var exit = physical.Exits[arc];
            double count = entry.ValueAt(time);
            double reached = GltmCohortMetrics_GPT.Before(exit, count);
            if (count <= exit.Values[0] + 1e-12) reached = time + free;
            if (double.IsPositiveInfinity(reached)) reached = Math.Max(exit.EndTime, time) + free;
            return Math.Max(time + free, reached);
        }
        return new(network, clock, (arc, k) =>
        {
            double start = k >= clock.Length - 1 ? clock[^1] : clock[k], end = k >= clock.Length - 1 ? clock[^1] : clock[k + 1];
            return (Exit(arc, start), Exit(arc, end));
        });
    }
}

/// <summary>Per destination, the shares over outgoing arcs at each node and interval.</summary>
internal sealed class DestinationPolicy
{
    internal readonly Dictionary<(string Destination, string Node, int Interval), Dictionary<string, double>> Shares = new();
    /// <summary>The shortest-policy scans (one a destination and interval) that built it, the nodes they reached and the arcs they examined.</summary>
    internal long Scans, SettledNodes, ScannedArcs;

    internal bool TryGetDecision(string destination, string node, int interval, out DynamicRoutingDecision decision)
    {
        decision = null!;
        if (!Shares.TryGetValue((destination, node, interval), out var row) || row.Count == 0) return false;
        decision = new DynamicRoutingDecision(row.MaxBy(p => p.Value).Key);
        return true;
    }

    internal static DestinationPolicy Mix(DestinationPolicy current, DestinationPolicy target, double step)
    {
        var mixed = new DestinationPolicy();
        foreach (var key in current.Shares.Keys.Union(target.Shares.Keys))
        {
            var row = new Dictionary<string, double>(StringComparer.Ordinal);
            bool hasCurrent = current.Shares.TryGetValue(key, out var a), hasTarget = target.Shares.TryGetValue(key, out var b);
            double wa = hasTarget ? 1 - step : 1, wb = hasCurrent ? step : 1;
            if (hasCurrent) foreach (var (arc, s) in a!) row[arc] = row.GetValueOrDefault(arc) + wa * s;
            if (hasTarget) foreach (var (arc, s) in b!) row[arc] = row.GetValueOrDefault(arc) + wb * s;
            mixed.Shares[key] = row;
        }
        return mixed;
    }
}

/// <summary>Destination flows of one propagation.</summary>
internal sealed class CommodityFlows
{
    internal int Slots;
    internal readonly Dictionary<(string Destination, string Arc), double[]> ArcEntries = new();
    /// <summary>Arrivals at an arc's head per destination, arc and interval.</summary>
    internal readonly Dictionary<(string Destination, string Arc), double[]> ArcArrivals = new();
    internal readonly Dictionary<(string Destination, string Node), double[]> Arrived = new();
    internal double Unassigned;
    internal double Completed;
    /// <summary>Vehicles leaving an arc in a later interval than the one they entered it.</summary>
    internal double Transferred;
}

internal sealed record PolicyIteration(int Iteration, double RelativeGap, double Assigned, double Completed, double Unassigned,
    double TreeSeconds, double ForwardSeconds, double AuditSeconds, double UpdateSeconds);

internal static class DestinationPolicyEngine
{
    /// <summary>Cost-to-go per interval and node towards a destination; the best arc per node and interval.</summary>
    internal static (double[][] Cost, Dictionary<(string Node, int Interval), string> Best, long Settled, long Scanned) Shortest(
        DynamicAssignmentNetwork network, IArcTemporalKernel kernel, int slots, string destination)
    {
        var nodes = network.Nodes;
        var cost = new double[slots][];
        var best = new Dictionary<(string, int), string>();
        long settled = 0, scanned = 0;
        var index = nodes.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => p.i, StringComparer.Ordinal);
        for (int k = slots - 1; k >= 0; k--)
        {
            var c = cost[k] = Enumerable.Repeat(double.PositiveInfinity, nodes.Count).ToArray();
            if (index.TryGetValue(destination, out int d)) c[d] = 0;
            // Bellman-Ford within the interval: later intervals are already known.
            for (int pass = 0; pass < nodes.Count; pass++)
            {
                bool changed = false;
                foreach (var arc in network.Arcs)
                {
                    if (arc.TailNodeId == destination) continue;
                    scanned++;
                    double value = kernel.GetGeneralizedCost(arc, k);
                    int head = index[arc.HeadNodeId];
                    foreach (var exit in kernel.GetExitShares(arc, k))
                        value += exit.Share * (exit.ExitInterval == k ? c[head] : cost[Math.Min(slots - 1, exit.ExitInterval)][head]);
                    int tail = index[arc.TailNodeId];
                    if (value < c[tail] - 1e-12) { c[tail] = value; best[(arc.TailNodeId, k)] = arc.Id; changed = true; }
                }
                if (!changed) break;
            }
            settled += c.Count(double.IsFinite);
        }
        return (cost, best, settled, scanned);
    }

    /// <summary>The all-or-nothing policy of the shortest trees on a kernel.</summary>
    internal static DestinationPolicy AllOrNothing(DynamicAssignmentNetwork network, IArcTemporalKernel kernel, int slots,
        IEnumerable<string> destinations, Action<int, int>? progress, CancellationToken token)
    {
        var policy = new DestinationPolicy();
        var list = destinations.Distinct().ToArray();
        for (int i = 0; i < list.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            var tree = Shortest(network, kernel, slots, list[i]);
            policy.Scans += slots; policy.SettledNodes += tree.Settled; policy.ScannedArcs += tree.Scanned;
            foreach (var ((node, k), arc) in tree.Best)
                policy.Shares[(list[i], node, k)] = new Dictionary<string, double>(StringComparer.Ordinal) { [arc] = 1 };
            progress?.Invoke(i + 1, list.Length);
        }
        return policy;
    }

    /// <summary>Expected cost-to-go under a policy, by Gauss-Seidel sweeps within each interval.</summary>
    internal static double[][] PolicyCost(DynamicAssignmentNetwork network, IArcTemporalKernel kernel, int slots, string destination, DestinationPolicy policy)
    {
        var nodes = network.Nodes;
        var index = nodes.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => p.i, StringComparer.Ordinal);
        var cost = new double[slots][];
        for (int k = slots - 1; k >= 0; k--)
        {
            var c = cost[k] = new double[nodes.Count];
            for (int sweep = 0; sweep < 200; sweep++)
            {
                double change = 0;
                for (int n = 0; n < nodes.Count; n++)
                {
                    if (nodes[n] == destination) continue;
                    if (!policy.Shares.TryGetValue((destination, nodes[n], k), out var row) || row.Count == 0) { c[n] = double.PositiveInfinity; continue; }
                    double total = row.Values.Sum(), value = 0;
                    foreach (var (arcId, share) in row)
                    {
                        var arc = network.GetArc(arcId);
                        double arcValue = kernel.GetGeneralizedCost(arc, k);
                        int head = index[arc.HeadNodeId];
                        foreach (var exit in kernel.GetExitShares(arc, k))
                            arcValue += exit.Share * (exit.ExitInterval == k ? c[head] : cost[Math.Min(slots - 1, exit.ExitInterval)][head]);
                        value += share / total * arcValue;
                    }
                    if (double.IsFinite(value) && double.IsFinite(c[n])) change = Math.Max(change, Math.Abs(value - c[n]));
                    else if (double.IsFinite(value) != double.IsFinite(c[n])) change = double.PositiveInfinity;
                    c[n] = value;
                }
                if (change < 1e-9) break;
            }
        }
        return cost;
    }

    /// <summary>Propagates the demand of each destination through the kernel under the policy.</summary>
    internal static CommodityFlows Propagate(DynamicAssignmentNetwork network, IArcTemporalKernel kernel, int slots,
        IReadOnlyList<DynamicOdDemand> demand, DestinationPolicy policy,
        Func<string, string, int, IReadOnlyList<DynamicArcRoutingShare>>? fallback, CancellationToken token)
    {
        var flows = new CommodityFlows { Slots = slots };
        foreach (var group in demand.GroupBy(d => d.DestinationNodeId))
        {
            token.ThrowIfCancellationRequested();
            string destination = group.Key;
            var pending = new Dictionary<string, double>[slots];
            for (int k = 0; k < slots; k++) pending[k] = new(StringComparer.Ordinal);
            foreach (var d in group)
            {
                int k = Math.Clamp(d.DepartureInterval, 0, slots - 1);
                pending[k][d.OriginNodeId] = pending[k].GetValueOrDefault(d.OriginNodeId) + d.Volume;
            }
            double scale = Math.Max(1, group.Sum(d => d.Volume));
            for (int k = 0; k < slots; k++)
            {
                var here = pending[k];
                for (int guard = 0; here.Count > 0 && guard < 100_000; guard++)
                {
                    var (node, volume) = here.First();
                    here.Remove(node);
                    if (volume <= 1e-12 * scale) { if (node != destination) flows.Unassigned += volume; else Arrive(flows, destination, node, k, slots, volume); continue; }
                    if (node == destination) { Arrive(flows, destination, node, k, slots, volume); continue; }
                    IEnumerable<(string Arc, double Share)> row = policy.Shares.TryGetValue((destination, node, k), out var r) && r.Count > 0
                        ? r.Select(p => (p.Key, p.Value))
                        : (fallback?.Invoke(destination, node, k) ?? Array.Empty<DynamicArcRoutingShare>()).Where(s => s.ArcId != "").Select(s => (s.ArcId, s.Share));
                    var split = row.Where(p => p.Share > 0).ToArray();
                    double total = split.Sum(p => p.Share);
                    if (!(total > 0)) { flows.Unassigned += volume; continue; }
                    foreach (var (arcId, share) in split)
                    {
                        var arc = network.GetArc(arcId);
                        double onArc = volume * share / total;
                        Add(flows.ArcEntries, (destination, arcId), k, slots, onArc);
                        foreach (var exit in kernel.GetExitShares(arc, k))
                        {
                            int j = Math.Min(slots - 1, exit.ExitInterval);
                            double moved = onArc * exit.Share;
                            if (j != k) flows.Transferred += moved;
                            Add(flows.ArcArrivals, (destination, arcId), j, slots, moved);
                            pending[j][arc.HeadNodeId] = pending[j].GetValueOrDefault(arc.HeadNodeId) + moved;
                        }
                    }
                }
                foreach (var (_, left) in here) flows.Unassigned += left;
                here.Clear();
            }
        }
        return flows;
    }

    private static void Arrive(CommodityFlows flows, string destination, string node, int k, int slots, double volume)
    {
        Add(flows.Arrived, (destination, node), k, slots, volume);
        flows.Completed += volume;
    }

    private static void Add<TKey>(Dictionary<TKey, double[]> map, TKey key, int k, int slots, double value) where TKey : notnull
    {
        if (!map.TryGetValue(key, out var values)) map[key] = values = new double[slots];
        values[k] += value;
    }

    /// <summary>The aggregate routing whose node splits reproduce the destination flows.</summary>
    internal static AggregateDynamicRouting Aggregate(DynamicAssignmentNetwork network, int intervals,
        IReadOnlyList<DynamicOdDemand> demand, DestinationPolicy policy, CommodityFlows flows,
        Func<string, string, int, IReadOnlyList<DynamicArcRoutingShare>>? fallback)
    {
        var origins = network.Nodes.ToDictionary(n => n, _ => new double[intervals], StringComparer.Ordinal);
        foreach (var d in demand)
            if (d.DepartureInterval >= 0 && d.DepartureInterval < intervals && origins.TryGetValue(d.OriginNodeId, out var v)) v[d.DepartureInterval] += d.Volume;
        var destinations = demand.Select(d => d.DestinationNodeId).Distinct().ToArray();
        var originByDestination = demand.GroupBy(d => (d.OriginNodeId, d.DestinationNodeId, d.DepartureInterval)).ToDictionary(g => g.Key, g => g.Sum(d => d.Volume));
        var cache = new Dictionary<(string, string, int), Dictionary<string, double>>();
        Dictionary<string, double> Row(string node, string input, int k)
        {
            if (cache.TryGetValue((node, input, k), out var row)) return row;
            row = new Dictionary<string, double>(StringComparer.Ordinal);
            // Vehicles may reach a node, or wait at their origin, in another interval than the
            // one predicted. An input without predicted volume in this interval takes the
            // destination mix of its earlier volumes (or of all of them), so nobody leaves the
            // network at an intermediate node or at the origin.
            double Volume(string destination, int j) => input == ""
                ? originByDestination.GetValueOrDefault((node, destination, j))
                : flows.ArcArrivals.TryGetValue((destination, input), out var arrivals) ? arrivals[Math.Min(j, arrivals.Length - 1)] : 0;
            int horizon = flows.Slots;
            IEnumerable<int> window = destinations.Any(d => Volume(d, k) > 0) ? [k]
                : destinations.Any(d => Enumerable.Range(0, k).Any(j => Volume(d, j) > 0)) ? Enumerable.Range(0, k) : Enumerable.Range(0, horizon);
            var span = window.ToArray();
            foreach (var destination in destinations)
            {
                double volume = span.Sum(j => Volume(destination, j));
                if (volume <= 0) continue;
                if (destination == node) { row[""] = row.GetValueOrDefault("") + volume; continue; }
                IEnumerable<(string Arc, double Share)> shares = policy.Shares.TryGetValue((destination, node, k), out var p) && p.Count > 0
                    ? p.Select(x => (x.Key, x.Value))
                    : (fallback?.Invoke(destination, node, k) ?? Array.Empty<DynamicArcRoutingShare>()).Select(s => (s.ArcId, s.Share));
                var split = shares.Where(x => x.Share > 0).ToArray();
                double total = split.Sum(x => x.Share);
                if (!(total > 0)) { row[""] = row.GetValueOrDefault("") + volume; continue; }
                foreach (var (arc, share) in split) row[arc] = row.GetValueOrDefault(arc) + volume * share / total;
            }
            return cache[(node, input, k)] = row;
        }
        return new AggregateDynamicRouting(network, intervals, origins, (node, input, k, output) =>
        {
            var row = Row(node, input, k);
            double total = row.Values.Sum();
            return total > 0 ? row.GetValueOrDefault(output) / total : output == "" ? 1 : 0;
        });
    }

    /// <summary>Relative gap: (policy cost − shortest cost) / policy cost over the demand.</summary>
    internal static double RelativeGap(DynamicAssignmentNetwork network, IArcTemporalKernel kernel, int slots,
        IReadOnlyList<DynamicOdDemand> demand, DestinationPolicy policy)
    {
        double experienced = 0, shortest = 0;
        var index = network.Nodes.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => p.i, StringComparer.Ordinal);
        foreach (var group in demand.GroupBy(d => d.DestinationNodeId))
        {
            var best = Shortest(network, kernel, slots, group.Key).Cost;
            var used = PolicyCost(network, kernel, slots, group.Key, policy);
            foreach (var d in group)
            {
                if (d.OriginNodeId == d.DestinationNodeId || !index.TryGetValue(d.OriginNodeId, out int o)) continue;
                int k = Math.Clamp(d.DepartureInterval, 0, slots - 1);
                double a = used[k][o], b = best[k][o];
                if (!double.IsFinite(a) || !double.IsFinite(b)) continue;
                experienced += d.Volume * a; shortest += d.Volume * b;
            }
        }
        return experienced > 0 ? Math.Max(0, (experienced - shortest) / experienced) : double.NaN;
    }
}

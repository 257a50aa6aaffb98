// Stand-in for the freight engine's road assignment over fixed background traffic
// (FreightTransport.Assignment_GPT): BPR link costs with the background added, shortest-path skims
// between zone connectors, and a plain method-of-successive-averages assignment of freight legs.
using FreightTransport_GPT;
using MacrozoneAssignment_GPT;

namespace FreightTransport.Assignment_GPT;

public sealed record Skim_GPT(double[,] TravelMinutes, double[,] DistanceKm, double[,] GeneralizedCost)
{
    /// <summary>The zones of the rows and columns.</summary>
    internal string[] Zones { get; init; } = [];
}
public sealed record SupplyResponse_GPT(Skim_GPT Skim, double AssignmentGap);
public sealed record FreightAssignmentResult_GPT(double[] LinkVehiclesPerHour, double[] LinkPcuPerHour, double IntrazonalVehicles, string StopReason, SupplyResponse_GPT Response);

public sealed class BackgroundAssignment_GPT(Network_GPT graph, string[] zones, int[] origins, int[] destinations, string vehicleClass, string period, string revision,
    double periodHours, double pcu, Supply_GPT supply, double[] arcKm, double[] intrazonalMinutes, double[] intrazonalKm, double[] backgroundPcu)
{
    readonly List<int>[] outgoing = Outgoing(graph);
    public string VehicleClass => vehicleClass;
    public string Period => period;

    static List<int>[] Outgoing(Network_GPT graph)
    {
        var result = Enumerable.Range(0, graph.NodeCount).Select(_ => new List<int>()).ToArray();
        for (int a = 0; a < graph.Arcs.Length; a++) result[graph.Arcs[a].Tail].Add(a);
        return result;
    }

    /// <summary>Arc minutes for a freight PCU load on top of the fixed background.</summary>
    public double[] Costs_GPT(double[] freightPcu) => supply.FreeTime.Select((free, a) =>
    {
        double capacity = supply.Capacity[a];
        double load = (a < freightPcu.Length ? freightPcu[a] : 0) + (a < backgroundPcu.Length ? backgroundPcu[a] : 0);
        return double.IsPositiveInfinity(capacity) || supply.Alpha[a] == 0 ? free : free * (1 + supply.Alpha[a] * Math.Pow(load / capacity, supply.Beta[a]));
    }).ToArray();

    public Skim_GPT Skim_GPT(double[] arcMinutes, CancellationToken token = default)
    {
        int n = zones.Length;
        var minutes = new double[n, n]; var km = new double[n, n];
        for (int i = 0; i < n; i++)
        {
            token.ThrowIfCancellationRequested();
            var (distance, via) = Tree(arcMinutes, origins[i]);
            for (int j = 0; j < n; j++)
            {
                if (i == j) { minutes[i, j] = intrazonalMinutes[i]; km[i, j] = intrazonalKm[i]; continue; }
                minutes[i, j] = distance[destinations[j]];
                double length = 0;
                if (double.IsFinite(minutes[i, j])) for (int node = destinations[j]; via[node] >= 0; node = graph.Arcs[via[node]].Tail) length += arcKm[via[node]];
                km[i, j] = double.IsFinite(minutes[i, j]) ? length : double.PositiveInfinity;
            }
        }
        return new(minutes, km, (double[,])minutes.Clone()) { Zones = zones };
    }

    public FreightAssignmentResult_GPT Assign_GPT(FreightLeg_GPT[] legs, int maximumIterations, double tolerance, CancellationToken token = default)
    {
        int arcs = graph.Arcs.Length;
        var index = zones.Select((z, i) => (z, i)).ToDictionary(x => x.z, x => x.i, StringComparer.Ordinal);
        double intrazonal = legs.Where(l => l.Origin == l.Destination).Sum(l => l.Vehicles);
        // Vehicles per hour by origin and destination zone, intrazonal legs excluded.
        var demand = legs.Where(l => l.Origin != l.Destination).GroupBy(l => (index[l.Origin], index[l.Destination])).Select(g => (g.Key.Item1, g.Key.Item2, Rate: g.Sum(l => l.Vehicles) / periodHours)).ToArray();
        var vehicles = new double[arcs]; double gap = double.PositiveInfinity; int iteration = 0; string stop = "iteration limit";
        while (iteration < maximumIterations)
        {
            token.ThrowIfCancellationRequested();
            iteration++;
            var costs = Costs_GPT(vehicles.Select(v => v * pcu).ToArray());
            var target = new double[arcs]; double current = 0, shortest = 0;
            foreach (var group in demand.GroupBy(d => d.Item1))
            {
                var (distance, via) = Tree(costs, origins[group.Key]);
                foreach (var (_, j, rate) in group)
                {
                    if (!double.IsFinite(distance[destinations[j]])) throw new InvalidDataException($"Freight demand {zones[group.Key]} to {zones[j]} has no legal route.");
                    shortest += rate * distance[destinations[j]];
                    for (int node = destinations[j]; via[node] >= 0; node = graph.Arcs[via[node]].Tail) target[via[node]] += rate;
                }
            }
            for (int a = 0; a < arcs; a++) current += vehicles[a] * costs[a];
            if (iteration > 1) { gap = shortest > 0 ? Math.Max(0, current - shortest) / shortest : 0; if (gap <= tolerance) { stop = "relative gap"; break; } }
            for (int a = 0; a < arcs; a++) vehicles[a] += (target[a] - vehicles[a]) / iteration;
        }
        if (demand.Length == 0) { gap = 0; stop = "no network demand"; }
        var pcuLoad = vehicles.Select(v => v * pcu).ToArray();
        var response = new SupplyResponse_GPT(Skim_GPT(Costs_GPT(pcuLoad), token), double.IsFinite(gap) ? gap : 0);
        return new(vehicles, pcuLoad, intrazonal, stop, response);
    }

    (double[] Distance, int[] Via) Tree(double[] minutes, int origin)
    {
        var distance = Enumerable.Repeat(double.PositiveInfinity, graph.NodeCount).ToArray();
        var via = Enumerable.Repeat(-1, graph.NodeCount).ToArray();
        var queue = new PriorityQueue<int, double>();
        distance[origin] = 0; queue.Enqueue(origin, 0);
        while (queue.TryDequeue(out int node, out double reached))
        {
            if (reached > distance[node]) continue;
            foreach (int a in outgoing[node])
            {
                if (!double.IsFinite(minutes[a])) continue;
                int next = graph.Arcs[a].Head; double candidate = reached + minutes[a];
                if (candidate < distance[next]) { distance[next] = candidate; via[next] = a; queue.Enqueue(next, candidate); }
            }
        }
        return (distance, via);
    }
}

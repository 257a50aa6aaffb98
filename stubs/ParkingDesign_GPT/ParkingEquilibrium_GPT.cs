// Stand-in for the parking design engine's capacitated equilibrium (ParkingDesign_GPT). A plain
// method of successive averages: each iteration routes every demand on BPR road times to its
// cheapest facility (drive, entry, weighted walk, tariff times stay, capacity price) or to the
// outside alternative, and raises a facility's capacity price while its occupied spaces exceed them.
namespace ParkingDesign_GPT;

public sealed record FacilityResult_GPT(string Id, int Spaces, double FeePerHour, double ArrivalsPerHour, double OccupiedSpaces, double CapacityPriceEuro, double RevenueEuroPerHour);
public sealed record PeriodResult_GPT(string Id, double[] RoadVehiclesPerHour, double[] RoadMinutes, FacilityResult_GPT[] Facilities, double OutsideVehiclesPerHour, double TravelMinutesPerHour, double TimeCostEuroPerHour, double RelativeGap, int Iterations, bool Converged);
public sealed record EquilibriumResult_GPT(bool Converged, int Iterations, double RelativeGap, double TravelMinutesPerHour, double TimeCostEuroPerHour, double RevenueEuroPerHour, PeriodResult_GPT[] Periods);

public static class ParkingEquilibrium_GPT
{
    public static EquilibriumResult_GPT Evaluate_GPT(Study_GPT study, Controls_GPT controls, CancellationToken token = default)
    {
        Contract_GPT.Validate_GPT(study, controls);
        var periods = study.Periods.Select(period => Period(study, period, controls, token)).ToArray();
        return new(periods.All(p => p.Converged), periods.Max(p => p.Iterations), periods.Max(p => p.RelativeGap),
            periods.Sum(p => p.TravelMinutesPerHour), periods.Sum(p => p.TimeCostEuroPerHour), periods.Sum(p => p.Facilities.Sum(f => f.RevenueEuroPerHour)), periods);
    }

    static PeriodResult_GPT Period(Study_GPT study, Period_GPT period, Controls_GPT controls, CancellationToken token)
    {
        var index = study.Parking.Select((p, i) => (p.Id, i)).ToDictionary(p => p.Id, p => p.i, StringComparer.Ordinal);
        var outgoing = new List<int>[study.NodeCount];
        for (int r = 0; r < study.Roads.Length; r++) (outgoing[study.Roads[r].From] ??= []).Add(r);
        int roads = study.Roads.Length, facilities = study.Parking.Length;
        var flow = new double[roads]; var arrivals = new double[facilities]; double outside = 0;
        var price = new double[facilities];
        var shares = period.Demand.Select(d => new double[d.Walks.Length + 1]).ToArray();
        double gap = double.PositiveInfinity; int iteration = 0; bool converged = false;
        double perMinute = study.ValueOfTimeEuroPerHour / 60;
        while (iteration < controls.MaximumIterations)
        {
            token.ThrowIfCancellationRequested();
            iteration++;
            var minutes = Times(study, flow);
            var trees = new Dictionary<int, (double[] Distance, int[] Via)>();
            var targetFlow = new double[roads]; var targetArrivals = new double[facilities]; double targetOutside = 0;
            double current = 0, best = 0;
            for (int d = 0; d < period.Demand.Length; d++)
            {
                var demand = period.Demand[d];
                if (!trees.TryGetValue(demand.Origin, out var tree)) trees[demand.Origin] = tree = Tree(study, outgoing, minutes, demand.Origin);
                var costs = new double[demand.Walks.Length + 1];
                for (int w = 0; w < demand.Walks.Length; w++)
                {
                    var parking = study.Parking[index[demand.Walks[w].ParkingId]];
                    double drive = tree.Distance[parking.Node];
                    costs[w] = double.IsFinite(drive) && parking.Spaces > parking.ReservedSpaces
                        ? perMinute * (drive + parking.EntryMinutes + study.WalkingWeight * demand.Walks[w].Minutes) + parking.FeePerHour * period.MeanStayHours + price[index[parking.Id]]
                        : double.PositiveInfinity;
                }
                costs[^1] = demand.OutsideMinutes is { } away ? perMinute * away : double.PositiveInfinity;
                int choice = Array.IndexOf(costs, costs.Min());
                if (!double.IsFinite(costs[choice])) throw new InvalidDataException($"Demand {demand.Id} reaches no facility and has no outside alternative.");
                if (iteration > 1) { current += demand.VehiclesPerHour * costs.Select((c, i) => shares[d][i] > 0 ? shares[d][i] * c : 0).Sum(); best += demand.VehiclesPerHour * costs[choice]; }
                double step = 1.0 / iteration;
                for (int i = 0; i < costs.Length; i++) shares[d][i] += ((i == choice ? 1 : 0) - shares[d][i]) * step;
                if (choice == costs.Length - 1) { targetOutside += demand.VehiclesPerHour; continue; }
                var chosen = study.Parking[index[demand.Walks[choice].ParkingId]];
                targetArrivals[index[chosen.Id]] += demand.VehiclesPerHour;
                for (int node = chosen.Node; tree.Via[node] >= 0; node = study.Roads[tree.Via[node]].From) targetFlow[tree.Via[node]] += demand.VehiclesPerHour;
            }
            double move = 1.0 / iteration;
            for (int r = 0; r < roads; r++) flow[r] += (targetFlow[r] - flow[r]) * move;
            for (int f = 0; f < facilities; f++) arrivals[f] += (targetArrivals[f] - arrivals[f]) * move;
            outside += (targetOutside - outside) * move;
            // The capacity price rises by the value of the excess occupancy and falls back towards zero when spaces are free.
            double excess = 0;
            for (int f = 0; f < facilities; f++)
            {
                var parking = study.Parking[f];
                double over = arrivals[f] * period.MeanStayHours - (parking.Spaces - parking.ReservedSpaces);
                price[f] = Math.Max(0, price[f] + perMinute * over / Math.Max(1, parking.Spaces));
                excess = Math.Max(excess, over / Math.Max(1, parking.Spaces));
            }
            if (iteration > 1)
            {
                gap = best > 0 ? Math.Max(0, current - best) / best : 0;
                if (gap <= controls.Tolerance && excess <= controls.Tolerance) { converged = true; break; }
            }
        }
        var finalMinutes = Times(study, flow);
        // Time cost of the averaged choices (drive, entry, weighted walk or outside), tariffs and prices excluded.
        double timeCost = 0; var finalTrees = new Dictionary<int, double[]>();
        for (int d = 0; d < period.Demand.Length; d++)
        {
            var demand = period.Demand[d];
            if (!finalTrees.TryGetValue(demand.Origin, out var distance)) finalTrees[demand.Origin] = distance = Tree(study, outgoing, finalMinutes, demand.Origin).Distance;
            for (int w = 0; w < demand.Walks.Length; w++)
                if (shares[d][w] > 0) { var parking = study.Parking[index[demand.Walks[w].ParkingId]]; timeCost += demand.VehiclesPerHour * shares[d][w] * perMinute * (distance[parking.Node] + parking.EntryMinutes + study.WalkingWeight * demand.Walks[w].Minutes); }
            if (shares[d][^1] > 0) timeCost += demand.VehiclesPerHour * shares[d][^1] * perMinute * demand.OutsideMinutes!.Value;
        }
        return new(period.Id, flow, finalMinutes,
            study.Parking.Select((p, f) => new FacilityResult_GPT(p.Id, p.Spaces, p.FeePerHour, arrivals[f], arrivals[f] * period.MeanStayHours, price[f], arrivals[f] * period.MeanStayHours * p.FeePerHour)).ToArray(),
            outside, flow.Select((v, r) => v * finalMinutes[r]).Sum(), timeCost, double.IsFinite(gap) ? gap : 0, iteration, converged);
    }

    static double[] Times(Study_GPT study, double[] flow) => study.Roads.Select((road, r) =>
        road.Minutes * (1 + road.Alpha * Math.Pow((flow[r] + road.BackgroundVehiclesPerHour) / road.CapacityPerHour, road.Beta))).ToArray();

    static (double[] Distance, int[] Via) Tree(Study_GPT study, List<int>[] outgoing, double[] minutes, int origin)
    {
        var distance = Enumerable.Repeat(double.PositiveInfinity, study.NodeCount).ToArray();
        var via = Enumerable.Repeat(-1, study.NodeCount).ToArray();
        var queue = new PriorityQueue<int, double>();
        distance[origin] = 0; queue.Enqueue(origin, 0);
        while (queue.TryDequeue(out int node, out double reached))
        {
            if (reached > distance[node] || outgoing[node] is null) continue;
            foreach (int r in outgoing[node])
            {
                int next = study.Roads[r].To; double candidate = reached + minutes[r];
                if (candidate < distance[next]) { distance[next] = candidate; via[next] = r; queue.Enqueue(next, candidate); }
            }
        }
        return (distance, via);
    }
}

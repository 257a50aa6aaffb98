// Stand-in for the land-use/transport engine's annual road feedback (LandUseTransport.RoadFeedback_GPT).
// Each year the land-use result gives households and jobs per zone; car trips leave the households and
// go to the jobs by an exponential cost deterrence; a plain loop alternates skims and successive-averages
// assignment on BPR arcs until demand and costs settle. Road results are reported, not fed back to land use.
using LandUseTransport_GPT;

namespace LandUseTransport.RoadFeedback_GPT;

public sealed record RoadArc_GPT(string Id, string From, string To, double Minutes, double Capacity, double Alpha, double Beta);
public sealed record RoadZone_GPT(string ZoneId, string OriginNode, string DestinationNode, double IntrazonalMinutes);
public sealed record RoadPeriod_GPT(int Year, string Evidence, RoadArc_GPT[] Arcs, RoadZone_GPT[] Zones);
public sealed record BackgroundTrip_GPT(string Origin, string Destination, double VehiclesPerHour);
public sealed record RoadDemand_GPT(double TripsPerUnit, double CarShare, double Occupancy, double PeakHours, double DestinationDecay, BackgroundTrip_GPT[]? Background);
public sealed record RoadSolver_GPT(int MaximumAssignmentIterations, double RelativeGap, int MaximumDemandIterations, double DemandTolerance, double CostTolerance, double Relaxation, string Loading, double UnreachableMinutes);
public sealed record RoadCoupling_GPT(RoadPeriod_GPT[] Networks, RoadDemand_GPT Demand, RoadSolver_GPT Solver);
public sealed record YearEvent_GPT(string Id, string Name, int FromYear, int ToYear, string Kind, string[] Arcs, double Factor);
public sealed record YearCalendar_GPT(YearEvent_GPT[] Events, double TripTimeElasticity);
public sealed record AnnualTraffic_GPT(int Year, int NetworkYear, string[] ArcIds, double[] ArcVehiclesPerHour, double[] ArcMinutes, double[] ZoneMeanMinutes, double[] ZoneVehicleDepartures, int DemandIterations, double DemandResidual, double AssignmentGap);
public sealed record YearAudit_GPT(int Year, string[] Events, double DemandFactor, double TimeFactor, double[] Equilibrium);
public sealed record CoupledRun_GPT(Result_GPT Territorial, AnnualTraffic_GPT[] Traffic);
public sealed record AnnualRun_GPT(Result_GPT Territorial, AnnualTraffic_GPT[] Traffic, YearAudit_GPT[] Calendar);

public static class AnnualRoadModel_GPT
{
    static void Require(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }

    public static void Validate_GPT(Scenario_GPT scenario, RoadCoupling_GPT coupling)
    {
        FixedUseModel_GPT.Validate_GPT(scenario);
        Require(coupling is { Networks.Length: > 0, Demand: not null, Solver: not null }, "Road feedback needs networks, demand and solver settings.");
        Require(coupling.Networks.Select(n => n.Year).Distinct().Count() == coupling.Networks.Length && coupling.Networks.Min(n => n.Year) <= scenario.BaseYear, "Road networks need distinct years, the first no later than the base year.");
        var zones = scenario.Zones.Select(z => z.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var network in coupling.Networks)
        {
            Require(!string.IsNullOrWhiteSpace(network.Evidence) && network.Arcs is { Length: > 0 } && network.Arcs.Select(a => a.Id).Distinct().Count() == network.Arcs.Length, $"Road network {network.Year} needs evidence and uniquely named arcs.");
            Require(network.Arcs.All(a => double.IsFinite(a.Minutes) && a.Minutes >= 0 && a.Capacity > 0 && double.IsFinite(a.Alpha) && a.Alpha >= 0 && double.IsFinite(a.Beta) && a.Beta >= 0), $"Road network {network.Year} has an arc with invalid time, capacity or delay curve.");
            var nodes = network.Arcs.SelectMany(a => new[] { a.From, a.To }).ToHashSet(StringComparer.Ordinal);
            Require(network.Zones is not null && network.Zones.Select(z => z.ZoneId).ToHashSet(StringComparer.Ordinal).SetEquals(zones) && network.Zones.Length == zones.Count && network.Zones.All(z => nodes.Contains(z.OriginNode) && nodes.Contains(z.DestinationNode) && double.IsFinite(z.IntrazonalMinutes) && z.IntrazonalMinutes >= 0), $"Road network {network.Year} must connect every scenario zone once.");
        }
        var d = coupling.Demand; var s = coupling.Solver;
        Require(new[] { d.TripsPerUnit, d.CarShare, d.Occupancy, d.PeakHours, d.DestinationDecay }.All(double.IsFinite) && d.TripsPerUnit >= 0 && d.CarShare is >= 0 and <= 1 && d.Occupancy >= 1 && d.PeakHours > 0 && d.DestinationDecay >= 0, "Road demand settings are out of range.");
        Require((d.Background ?? []).All(b => zones.Contains(b.Origin) && zones.Contains(b.Destination) && double.IsFinite(b.VehiclesPerHour) && b.VehiclesPerHour >= 0), "Background trips need known zones and non-negative flows.");
        Require(s.MaximumAssignmentIterations is >= 1 and <= 100_000 && s.MaximumDemandIterations is >= 1 and <= 10_000 && s.RelativeGap > 0 && s.DemandTolerance > 0 && s.CostTolerance > 0 && s.Relaxation is > 0 and <= 1 && s.Loading == "deterministic" && double.IsFinite(s.UnreachableMinutes) && s.UnreachableMinutes >= 0, "Road solver settings are out of range.");
    }

    public static void ValidateCalendar_GPT(Scenario_GPT scenario, RoadCoupling_GPT coupling, YearCalendar_GPT? calendar)
    {
        Validate_GPT(scenario, coupling);
        Require(calendar is { Events: not null } && double.IsFinite(calendar.TripTimeElasticity) && calendar.TripTimeElasticity <= 0, "The annual calendar needs events and a non-positive trip-time elasticity.");
        var arcs = coupling.Networks.SelectMany(n => n.Arcs.Select(a => a.Id)).ToHashSet(StringComparer.Ordinal);
        Require(calendar!.Events.Select(e => e.Id).Distinct().Count() == calendar.Events.Length, "Calendar events need unique identifiers.");
        foreach (var e in calendar.Events)
            Require(!string.IsNullOrWhiteSpace(e.Name) && e.FromYear <= e.ToYear && e.Kind is "demand" or "capacity" && double.IsFinite(e.Factor) && e.Factor > 0 && (e.Arcs ?? []).All(arcs.Contains) && (e.Kind == "demand" || e.Arcs is { Length: > 0 }), $"Calendar event {e.Id} needs a name, a year range, a kind, a positive factor and known arcs.");
    }

    public static CoupledRun_GPT Run_GPT(Scenario_GPT scenario, RoadCoupling_GPT coupling, CancellationToken token = default, Action<int>? progress = null)
    {
        Validate_GPT(scenario, coupling);
        var territorial = FixedUseModel_GPT.Run_GPT(scenario, token, progress);
        return new(territorial, territorial.Years.Select(y => Year(scenario, coupling, y, 1, [], null, token).Traffic).ToArray());
    }

    public static AnnualRun_GPT RunYearToYear_GPT(Scenario_GPT scenario, RoadCoupling_GPT coupling, YearCalendar_GPT calendar, CancellationToken token = default, Action<int>? progress = null)
    {
        ValidateCalendar_GPT(scenario, coupling, calendar);
        var territorial = FixedUseModel_GPT.Run_GPT(scenario, token, progress);
        var traffic = new List<AnnualTraffic_GPT>(); var audits = new List<YearAudit_GPT>(); double? baseMinutes = null, lastMinutes = null; double[,]? lastDemand = null;
        foreach (var y in territorial.Years)
        {
            var active = calendar.Events.Where(e => e.FromYear <= y.Year && y.Year <= e.ToYear).ToArray();
            double demandFactor = active.Where(e => e.Kind == "demand").Aggregate(1.0, (f, e) => f * e.Factor);
            // Trips respond to last year's mean car time against the base year's.
            double timeFactor = baseMinutes is > 0 && lastMinutes is > 0 ? Math.Pow(lastMinutes.Value / baseMinutes.Value, calendar.TripTimeElasticity) : 1;
            // Each year starts from last year's demand, so its first residual is the change from that year.
            var (result, history, demand) = Year(scenario, coupling, y, demandFactor * timeFactor, active.Where(e => e.Kind == "capacity").ToArray(), lastDemand, token);
            lastDemand = demand;
            double mean = Mean(result);
            baseMinutes ??= mean; lastMinutes = mean;
            traffic.Add(result); audits.Add(new(y.Year, active.Select(e => e.Name).ToArray(), demandFactor, timeFactor, history));
        }
        return new(territorial, [.. traffic], [.. audits]);
    }

    static double Mean(AnnualTraffic_GPT traffic)
    {
        double trips = traffic.ZoneVehicleDepartures.Sum();
        return trips > 0 ? traffic.ZoneMeanMinutes.Zip(traffic.ZoneVehicleDepartures).Sum(p => p.First * p.Second) / trips : 0;
    }

    static (AnnualTraffic_GPT Traffic, double[] History, double[,] Demand) Year(Scenario_GPT scenario, RoadCoupling_GPT coupling, YearResult_GPT land, double factor, YearEvent_GPT[] capacityEvents, double[,]? previous, CancellationToken token)
    {
        var network = coupling.Networks.Where(n => n.Year <= land.Year).OrderBy(n => n.Year).Last();
        var d = coupling.Demand; var s = coupling.Solver;
        int n = scenario.Zones.Length, arcs = network.Arcs.Length;
        var nodes = network.Arcs.SelectMany(a => new[] { a.From, a.To }).Distinct(StringComparer.Ordinal).Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i, StringComparer.Ordinal);
        var outgoing = Enumerable.Range(0, nodes.Count).Select(_ => new List<int>()).ToArray();
        for (int a = 0; a < arcs; a++) outgoing[nodes[network.Arcs[a].From]].Add(a);
        var capacity = network.Arcs.Select(a => a.Capacity * capacityEvents.Where(e => e.Arcs.Contains(a.Id)).Aggregate(1.0, (f, e) => f * e.Factor)).ToArray();
        var zoneOf = network.Zones.ToDictionary(z => z.ZoneId, StringComparer.Ordinal);
        var roadZones = scenario.Zones.Select(z => zoneOf[z.Id]).ToArray();
        // Households: the first market's occupants; jobs: the second market's (or the first when alone).
        var producers = land.Markets[0].Occupied; var attractors = land.Markets[Math.Min(1, land.Markets.Length - 1)].Occupied;
        var departures = producers.Select(h => h * d.TripsPerUnit * d.CarShare / d.Occupancy / d.PeakHours * factor).ToArray();
        var index = scenario.Zones.Select((z, i) => (z.Id, i)).ToDictionary(x => x.Id, x => x.i, StringComparer.Ordinal);
        var flow = new double[arcs]; double[,] demand = previous is null ? new double[n, n] : (double[,])previous.Clone(); var history = new List<double>();
        double[] Times() => network.Arcs.Select((a, i) => a.Minutes * (1 + a.Alpha * Math.Pow(flow[i] / capacity[i], a.Beta))).ToArray();
        (double[] Distance, int[] Via) Tree(double[] times, int origin)
        {
            var distance = Enumerable.Repeat(double.PositiveInfinity, nodes.Count).ToArray(); var via = Enumerable.Repeat(-1, nodes.Count).ToArray();
            var queue = new PriorityQueue<int, double>(); distance[origin] = 0; queue.Enqueue(origin, 0);
            while (queue.TryDequeue(out int node, out double reached))
            {
                if (reached > distance[node]) continue;
                foreach (int a in outgoing[node]) { int next = nodes[network.Arcs[a].To]; double c = reached + times[a]; if (c < distance[next]) { distance[next] = c; via[next] = a; queue.Enqueue(next, c); } }
            }
            return (distance, via);
        }
        double[,] Skim(double[] times)
        {
            var skim = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                var (distance, _) = Tree(times, nodes[roadZones[i].OriginNode]);
                for (int j = 0; j < n; j++) skim[i, j] = i == j ? roadZones[i].IntrazonalMinutes : distance[nodes[roadZones[j].DestinationNode]] is var t && double.IsFinite(t) ? t : double.PositiveInfinity;
            }
            return skim;
        }
        var skim = Skim(Times()); double gap = 0; int iteration = 0; double residual = double.PositiveInfinity; bool settled = false;
        while (iteration < s.MaximumDemandIterations)
        {
            token.ThrowIfCancellationRequested(); iteration++;
            var target = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                var weight = Enumerable.Range(0, n).Select(j => double.IsFinite(skim[i, j]) ? attractors[j] * Math.Exp(-d.DestinationDecay * skim[i, j]) : 0).ToArray();
                double total = weight.Sum();
                for (int j = 0; j < n; j++) target[i, j] = total > 0 ? departures[i] * weight[j] / total : 0;
            }
            foreach (var b in d.Background ?? []) target[index[b.Origin], index[b.Destination]] += b.VehiclesPerHour;
            double step = iteration == 1 ? 1 : s.Relaxation, change = 0, size = 0;
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) { double next = demand[i, j] + (target[i, j] - demand[i, j]) * step; change += Math.Abs(next - demand[i, j]); size += next; demand[i, j] = next; }
            residual = change / Math.Max(1e-12, size);
            gap = Assign(demand);
            var nextSkim = Skim(Times());
            double costChange = 0, costSize = 0;
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) if (double.IsFinite(nextSkim[i, j]) && double.IsFinite(skim[i, j])) { costChange += Math.Abs(nextSkim[i, j] - skim[i, j]); costSize += nextSkim[i, j]; }
            skim = nextSkim; history.Add(residual);
            if (iteration > 1 && residual <= s.DemandTolerance && costChange / Math.Max(1e-12, costSize) <= s.CostTolerance) { settled = true; break; }
        }
        if (!settled) throw new InvalidOperationException($"Road feedback for {land.Year} did not settle within {s.MaximumDemandIterations} demand iterations.");
        var times = Times();
        var meanMinutes = Enumerable.Range(0, n).Select(i => { double trips = 0, minutes = 0; for (int j = 0; j < n; j++) if (double.IsFinite(skim[i, j])) { trips += demand[i, j]; minutes += demand[i, j] * skim[i, j]; } return trips > 0 ? minutes / trips : s.UnreachableMinutes; }).ToArray();
        return (new(land.Year, network.Year, network.Arcs.Select(a => a.Id).ToArray(), (double[])flow.Clone(), times, meanMinutes, Enumerable.Range(0, n).Select(i => Enumerable.Range(0, n).Where(j => j != i).Sum(j => demand[i, j])).ToArray(), iteration, residual, gap), [.. history], demand);

        double Assign(double[,] od)
        {
            double relative = 0;
            for (int k = 1; k <= s.MaximumAssignmentIterations; k++)
            {
                var t = Times(); var target = new double[arcs]; double shortest = 0, current = 0;
                for (int i = 0; i < n; i++)
                {
                    var (distance, via) = Tree(t, nodes[roadZones[i].OriginNode]);
                    for (int j = 0; j < n; j++)
                    {
                        if (i == j || od[i, j] <= 0) continue;
                        int node = nodes[roadZones[j].DestinationNode];
                        if (!double.IsFinite(distance[node])) continue;
                        shortest += od[i, j] * distance[node];
                        for (; via[node] >= 0; node = nodes[network.Arcs[via[node]].From]) target[via[node]] += od[i, j];
                    }
                }
                for (int a = 0; a < arcs; a++) current += flow[a] * t[a];
                relative = shortest > 0 ? Math.Max(0, current - shortest) / shortest : 0;
                if (k > 1 && relative <= s.RelativeGap) break;
                for (int a = 0; a < arcs; a++) flow[a] += (target[a] - flow[a]) / k;
            }
            return relative;
        }
    }
}

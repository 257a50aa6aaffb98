// Stand-in for the freight engine's demand/supply coordinator (FreightTransport.Equilibrium_GPT): a
// plain feedback loop. Each iteration builds demand legs from the current skim, averages them with
// the earlier ones (successive averages scaled by the relaxation factor), assigns them and compares
// the new costs and demand with the previous ones until both residuals are within tolerance.
using DemandSupplyEquilibrium_GPT;
using FreightTransport.Assignment_GPT;
using FreightTransport_GPT;

namespace FreightTransport.Equilibrium_GPT;

public sealed record CoordinatorIteration_GPT(int Number, double CostResidual, double DemandResidual, string[] Channels, double[] Costs, double[] Demand);
public sealed record AssignedModel_GPT(string ModelId);
public sealed record CoordinatorAudit_GPT(string StopReason, AssignedModel_GPT[] AssignedDemand, CoordinatorIteration_GPT[] History);
public sealed record CoordinatorFeedback_GPT(FreightLeg_GPT[] AssignedDemand, SupplyResponse_GPT Supply, int Iterations, bool Converged, double CostResidual, double DemandResidual);
public sealed record CoordinatorRun_GPT(CoordinatorFeedback_GPT Feedback, CoordinatorAudit_GPT Audit);

public static class FreightCoordinator_GPT
{
    public static CoordinatorRun_GPT Run_GPT(Skim_GPT initial, Func<Skim_GPT, FreightLeg_GPT[]> demand, Func<FreightLeg_GPT[], SupplyResponse_GPT> supply, Controls_GPT controls, double tolerance, CancellationToken token, Action<CoordinatorIteration_GPT>? progress = null)
    {
        if (controls is null || controls.MaximumIterations < 1 || !(controls.Relaxation > 0 && controls.Relaxation <= 1)) throw new InvalidDataException("The feedback needs at least one iteration and a relaxation in (0, 1].");
        var skim = initial; Dictionary<(string, string, string), FreightLeg_GPT>? averaged = null;
        var history = new List<CoordinatorIteration_GPT>(); SupplyResponse_GPT? response = null;
        double costResidual = double.PositiveInfinity, demandResidual = double.PositiveInfinity; bool converged = false; string stop = "iteration limit";
        for (int k = 1; k <= controls.MaximumIterations; k++)
        {
            token.ThrowIfCancellationRequested();
            var legs = demand(skim).GroupBy(l => (l.Origin, l.Destination, l.Purpose)).ToDictionary(g => g.Key, g => g.First() with { Vehicles = g.Sum(l => l.Vehicles) });
            double step = k == 1 ? 1 : controls.Relaxation / k;
            var next = new Dictionary<(string, string, string), FreightLeg_GPT>();
            foreach (var key in legs.Keys.Union(averaged?.Keys ?? Enumerable.Empty<(string, string, string)>()))
            {
                double before = averaged is not null && averaged.TryGetValue(key, out var old) ? old.Vehicles : 0, now = legs.TryGetValue(key, out var fresh) ? fresh.Vehicles : 0;
                next[key] = (fresh ?? averaged![key]) with { Vehicles = before + (now - before) * step };
            }
            double change = next.Sum(p => Math.Abs(p.Value.Vehicles - (averaged is not null && averaged.TryGetValue(p.Key, out var o) ? o.Vehicles : 0)));
            demandResidual = k == 1 ? double.PositiveInfinity : change / Math.Max(1e-12, next.Values.Sum(l => l.Vehicles));
            averaged = next;
            var assigned = averaged.Values.Where(l => l.Vehicles > 0).ToArray();
            response = supply(assigned);
            costResidual = Residual(skim.GeneralizedCost, response.Skim.GeneralizedCost);
            skim = response.Skim;
            var channels = assigned.Select(l => l.Purpose).Distinct().ToArray();
            var iteration = new CoordinatorIteration_GPT(k, costResidual, demandResidual, channels,
                channels.Select(c => Mean(assigned.Where(l => l.Purpose == c), skim)).ToArray(), channels.Select(c => assigned.Where(l => l.Purpose == c).Sum(l => l.Vehicles)).ToArray());
            history.Add(iteration); progress?.Invoke(iteration);
            if (k > 1 && costResidual <= controls.CostTolerance && demandResidual <= controls.DemandTolerance && response.AssignmentGap <= Math.Max(tolerance, controls.CostTolerance)) { converged = true; stop = "cost and demand residuals"; break; }
        }
        var final = averaged!.Values.Where(l => l.Vehicles > 0).ToArray();
        var models = final.Select(l => l.ModelId ?? l.Chain + ":" + l.Purpose).Distinct().Select(id => new AssignedModel_GPT(id)).ToArray();
        return new(new(final, response!, history.Count, converged, costResidual, demandResidual), new(stop, models, [.. history]));
    }

    static double Residual(double[,] before, double[,] after)
    {
        double change = 0, size = 0;
        for (int i = 0; i < before.GetLength(0); i++)
            for (int j = 0; j < before.GetLength(1); j++)
                if (double.IsFinite(before[i, j]) && double.IsFinite(after[i, j])) { change += Math.Abs(after[i, j] - before[i, j]); size += Math.Abs(after[i, j]); }
        return size > 0 ? change / size : 0;
    }

    // Each channel reports the mean skim cost of its own legs, weighted by their vehicles.
    static double Mean(IEnumerable<FreightLeg_GPT> legs, Skim_GPT skim)
    {
        double cost = 0, vehicles = 0;
        foreach (var leg in legs)
        {
            int i = Array.IndexOf(skim.Zones, leg.Origin), j = Array.IndexOf(skim.Zones, leg.Destination);
            if (i >= 0 && j >= 0 && double.IsFinite(skim.GeneralizedCost[i, j])) { cost += leg.Vehicles * skim.GeneralizedCost[i, j]; vehicles += leg.Vehicles; }
        }
        return vehicles > 0 ? cost / vehicles : 0;
    }
}

// Stand-in for the signal design engine's example, timing search and microscopic adapter
// (SignalDesign_GPT). The search is a plain one: per junction, Webster greens for each listed cycle,
// then offsets in even steps, junction by junction, keeping a change only when the total delay falls.
namespace SignalDesign_GPT;

public sealed record Optimization_GPT(string Objective, int Evaluations, double BaselineDelayVehicleHours, double BestDelayVehicleHours, Study_GPT Best, Evaluation_GPT Baseline, Evaluation_GPT Result);

public static class Design_GPT
{
    public static Study_GPT Example_GPT(bool corridor = true)
    {
        Junction_GPT Junction(string id, string name, double offset) => new(id, name, 90, offset, 4, [new(id + ":main", 50, 12, [id + ":east", id + ":west"]), new(id + ":side", 32, 10, [id + ":north"])]);
        if (!corridor)
            return new("signal-example", "Single junction", "Synthetic example: one two-phase junction.", 3600, 1, [Junction("j1", "Incrocio", 0)],
                [new("j1:east", "j1", 600, 1800, null, 0, 0), new("j1:west", "j1", 550, 1800, null, 0, 0), new("j1:north", "j1", 300, 1700, null, 0, 0)]);
        return new("signal-example", "Three-junction corridor", "Synthetic example: a coordinated corridor of three two-phase junctions.", 3600, 1,
            [Junction("j1", "Incrocio ovest", 0), Junction("j2", "Incrocio centrale", 20), Junction("j3", "Incrocio est", 40)],
            [
                new("j1:east", "j1", 700, 1800, null, 0, 0), new("j1:west", "j1", 150, 1800, "j2:west", 0.85, 25), new("j1:north", "j1", 250, 1700, null, 0, 0),
                new("j2:east", "j2", 100, 1800, "j1:east", 0.9, 25), new("j2:west", "j2", 150, 1800, "j3:west", 0.85, 25), new("j2:north", "j2", 300, 1700, null, 0, 0),
                new("j3:east", "j3", 100, 1800, "j2:east", 0.9, 25), new("j3:west", "j3", 600, 1800, null, 0, 0), new("j3:north", "j3", 200, 1700, null, 0, 0)
            ]);
    }

    public static Optimization_GPT Optimize_GPT(Study_GPT study, Search_GPT search, CancellationToken token = default)
    {
        Engine_GPT.RequireValid_GPT(study);
        if (search is null || search.Objective != "delay") throw new InvalidDataException("Only the total delay objective is available.");
        var cycles = search.CycleSeconds is { Length: > 0 } listed ? listed : [60, 75, 90, 105, 120];
        if (cycles.Length > 20 || cycles.Any(c => !double.IsFinite(c) || c is < 20 or > 300) || search.OffsetSteps is < 1 or > 24) throw new InvalidDataException("List at most 20 cycles of 20-300 s and 1-24 offset steps.");
        int evaluations = 1;
        var baseline = Queues_GPT.Run(study, false, token);
        var best = study; var bestResult = baseline;
        void Try(Study_GPT candidate)
        {
            token.ThrowIfCancellationRequested();
            if (Engine_GPT.Validate_GPT(candidate).Length > 0) return;
            var result = Queues_GPT.Run(candidate, false, token); evaluations++;
            if (result.TotalDelayVehicleHours < bestResult.TotalDelayVehicleHours - 1e-9) { best = candidate; bestResult = result; }
        }
        for (int j = 0; j < study.Junctions.Length; j++)
            foreach (double cycle in cycles) Try(Replace(best, j, Webster(best, best.Junctions[j], cycle)));
        for (int j = 0; j < study.Junctions.Length; j++)
        {
            var junction = best.Junctions[j];
            for (int k = 0; k < search.OffsetSteps; k++) Try(Replace(best, j, junction with { OffsetSeconds = junction.CycleSeconds * k / search.OffsetSteps }));
        }
        return new(search.Objective, evaluations, baseline.TotalDelayVehicleHours, bestResult.TotalDelayVehicleHours, best, baseline, bestResult);
    }

    static Study_GPT Replace(Study_GPT study, int j, Junction_GPT junction) => study with { Junctions = study.Junctions.Select((x, i) => i == j ? junction : x).ToArray() };

    /// <summary>Greens shared in proportion to each phase's critical flow ratio, never below the minimum green.</summary>
    static Junction_GPT Webster(Study_GPT study, Junction_GPT junction, double cycle)
    {
        double effective = cycle - junction.Phases.Length * junction.LostSecondsPerPhase;
        double minimum = junction.Phases.Sum(p => p.MinimumGreenSeconds);
        if (effective < minimum) return junction;
        var ratios = junction.Phases.Select(p => p.Approaches.Select(a => study.Approaches.First(x => x.Id == a)).Select(a => (a.ArrivalsPerHour + Feed(study, a)) / a.SaturationFlowPerHour).DefaultIfEmpty(0).Max()).ToArray();
        double sum = ratios.Sum();
        var greens = junction.Phases.Select((p, i) => p.MinimumGreenSeconds + (effective - minimum) * (sum > 0 ? ratios[i] / sum : 1.0 / ratios.Length)).ToArray();
        return junction with { CycleSeconds = cycle, OffsetSeconds = junction.OffsetSeconds % cycle, Phases = junction.Phases.Select((p, i) => p with { GreenSeconds = greens[i] }).ToArray() };
    }

    static double Feed(Study_GPT study, Approach_GPT approach) =>
        approach.UpstreamApproachId is { } up && study.Approaches.FirstOrDefault(a => a.Id == up) is { } source ? approach.UpstreamShare * (source.ArrivalsPerHour + Feed(study, source)) : 0;
}

public static class MicroAdapter_GPT
{
    /// <summary>Whole-vehicle run of the same network: vehicles enter and leave one at a time at saturation headways.</summary>
    public static Evaluation_GPT Run_GPT(Study_GPT study, CancellationToken token = default) { Engine_GPT.RequireValid_GPT(study); return Queues_GPT.Run(study, true, token); }
}

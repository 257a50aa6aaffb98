// Stand-in for the signal design engine's study model and contract (SignalDesign_GPT): junctions with
// fixed-time phases, approaches fed by external arrivals and by upstream discharge. The records and
// the validation rules are real.
namespace SignalDesign_GPT;

public sealed record Phase_GPT(string Id, double GreenSeconds, double MinimumGreenSeconds, string[] Approaches);
public sealed record Junction_GPT(string Id, string Name, double CycleSeconds, double OffsetSeconds, double LostSecondsPerPhase, Phase_GPT[] Phases);
public sealed record Approach_GPT(string Id, string JunctionId, double ArrivalsPerHour, double SaturationFlowPerHour, string? UpstreamApproachId, double UpstreamShare, double TravelSeconds);
public sealed record Study_GPT(string Id, string Name, string Evidence, double HorizonSeconds, double StepSeconds, Junction_GPT[] Junctions, Approach_GPT[] Approaches);
public sealed record Search_GPT(string Objective, double[]? CycleSeconds = null, int OffsetSteps = 8);

public static class Engine_GPT
{
    public static string[] Validate_GPT(Study_GPT study)
    {
        var issues = new List<string>();
        void Check(bool ok, string issue) { if (!ok) issues.Add(issue); }
        if (study is null) return ["Missing signal study."];
        Check(!string.IsNullOrWhiteSpace(study.Id) && !string.IsNullOrWhiteSpace(study.Name), "The study needs an identity and a name.");
        Check(double.IsFinite(study.HorizonSeconds) && study.HorizonSeconds > 0 && double.IsFinite(study.StepSeconds) && study.StepSeconds is > 0 and <= 10 && study.HorizonSeconds / study.StepSeconds <= 200_000, "The horizon must be positive and the step 0-10 s, with at most 200,000 steps.");
        if (study.Junctions is not { Length: > 0 and <= 500 } || study.Approaches is not { Length: > 0 and <= 5000 }) { issues.Add("The study needs junctions and approaches."); return [.. issues]; }
        var junctions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var junction in study.Junctions)
        {
            Check(!string.IsNullOrWhiteSpace(junction.Id) && junctions.Add(junction.Id), $"Junction {junction.Id} needs a unique identifier.");
            Check(junction.Phases is { Length: > 0 }, $"Junction {junction.Id} needs phases.");
            if (junction.Phases is not { Length: > 0 }) continue;
            Check(junction.Phases.All(p => double.IsFinite(p.GreenSeconds) && double.IsFinite(p.MinimumGreenSeconds) && p.MinimumGreenSeconds >= 0 && p.GreenSeconds >= p.MinimumGreenSeconds), $"Junction {junction.Id} has a green below its minimum.");
            Check(double.IsFinite(junction.LostSecondsPerPhase) && junction.LostSecondsPerPhase >= 0 && double.IsFinite(junction.CycleSeconds) && junction.CycleSeconds is >= 20 and <= 300, $"Junction {junction.Id} needs a 20-300 s cycle and non-negative lost time.");
            Check(Math.Abs(junction.Phases.Sum(p => p.GreenSeconds) + junction.Phases.Length * junction.LostSecondsPerPhase - junction.CycleSeconds) <= 1e-6, $"Junction {junction.Id}: greens plus lost times must equal the cycle.");
            Check(double.IsFinite(junction.OffsetSeconds) && junction.OffsetSeconds >= 0 && junction.OffsetSeconds < junction.CycleSeconds, $"Junction {junction.Id} needs an offset inside its cycle.");
        }
        var approaches = study.Approaches.GroupBy(a => a.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        Check(approaches.Count == study.Approaches.Length, "Approach identifiers must be unique.");
        foreach (var approach in study.Approaches)
        {
            var junction = study.Junctions.FirstOrDefault(j => j.Id == approach.JunctionId);
            Check(junction is not null, $"Approach {approach.Id} names an unknown junction.");
            Check(junction?.Phases?.Any(p => p.Approaches?.Contains(approach.Id) == true) != false, $"Approach {approach.Id} is served by no phase.");
            Check(double.IsFinite(approach.ArrivalsPerHour) && approach.ArrivalsPerHour >= 0 && double.IsFinite(approach.SaturationFlowPerHour) && approach.SaturationFlowPerHour > 0, $"Approach {approach.Id} needs non-negative arrivals and a positive saturation flow.");
            Check(approach.UpstreamApproachId is null || approaches.ContainsKey(approach.UpstreamApproachId) && approach.UpstreamShare is >= 0 and <= 1 && double.IsFinite(approach.TravelSeconds) && approach.TravelSeconds >= 0, $"Approach {approach.Id} has an unknown upstream approach, a share outside 0-1 or a negative travel time.");
        }
        // Upstream links must not form a loop, so every vehicle eventually leaves the network.
        foreach (var approach in study.Approaches)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal); var at = approach;
            while (at?.UpstreamApproachId is { } up && approaches.TryGetValue(up, out var next)) { if (!seen.Add(up)) { issues.Add($"Approach {approach.Id} is fed by a loop."); break; } at = next; }
        }
        foreach (var junction in study.Junctions)
            foreach (var served in junction.Phases?.SelectMany(p => p.Approaches ?? []) ?? [])
                Check(approaches.TryGetValue(served, out var a) && a.JunctionId == junction.Id, $"Junction {junction.Id} serves approach {served} of another junction.");
        return [.. issues.Distinct()];
    }

    public static void RequireValid_GPT(Study_GPT study)
    {
        var issues = Validate_GPT(study);
        if (issues.Length > 0) throw new InvalidDataException(string.Join(" ", issues));
    }

    public static Evaluation_GPT Evaluate_GPT(Study_GPT study, CancellationToken token = default) { RequireValid_GPT(study); return Queues_GPT.Run(study, false, token); }
}

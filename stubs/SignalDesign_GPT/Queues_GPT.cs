// Stand-in for the signal design engine's evaluation (SignalDesign_GPT): a plain first-in first-out
// fluid queue per approach, stepped through the horizon. Arrivals are the external rate plus the
// delayed share of the upstream discharge; a green approach discharges up to its saturation flow.
// The discrete mode moves whole vehicles only, for the microscopic adapter.
namespace SignalDesign_GPT;

public sealed record ApproachResult_GPT(string Id, string JunctionId, double Arrived, double Departed, double FinalQueue, double MaximumQueue, double DelayVehicleHours, double DegreeOfSaturation);
public sealed record JunctionResult_GPT(string Id, double CycleSeconds, double OffsetSeconds, double[] GreenSeconds, double DelayVehicleHours);
public sealed record Evaluation_GPT(string Mode, double Entered, double Exited, double InQueue, double ConservationResidual, double TotalDelayVehicleHours, double MeanDelaySeconds, ApproachResult_GPT[] Approaches, JunctionResult_GPT[] Junctions);

public static class Queues_GPT
{
    internal static Evaluation_GPT Run(Study_GPT study, bool discrete, CancellationToken token)
    {
        int n = study.Approaches.Length, steps = (int)Math.Ceiling(study.HorizonSeconds / study.StepSeconds);
        double dt = study.StepSeconds;
        var index = study.Approaches.Select((a, i) => (a.Id, i)).ToDictionary(a => a.Id, a => a.i, StringComparer.Ordinal);
        var junction = study.Approaches.Select(a => study.Junctions.First(j => j.Id == a.JunctionId)).ToArray();
        var upstream = study.Approaches.Select(a => a.UpstreamApproachId is { } up ? index[up] : -1).ToArray();
        var lag = study.Approaches.Select(a => (int)Math.Round(a.TravelSeconds / dt)).ToArray();
        var downstreamShare = new double[n];
        for (int i = 0; i < n; i++) if (upstream[i] >= 0) downstreamShare[upstream[i]] += study.Approaches[i].UpstreamShare;
        var discharge = Enumerable.Range(0, n).Select(_ => new double[steps]).ToArray();
        var queue = new double[n]; var arrived = new double[n]; var departed = new double[n]; var maximum = new double[n]; var delay = new double[n];
        var carry = new double[n]; var served = new double[n];
        double entered = 0, exited = 0;
        for (int s = 0; s < steps; s++)
        {
            if ((s & 1023) == 0) token.ThrowIfCancellationRequested();
            double time = s * dt;
            for (int i = 0; i < n; i++)
            {
                var approach = study.Approaches[i];
                double external = approach.ArrivalsPerHour / 3600 * dt;
                double inflow = external;
                if (upstream[i] >= 0 && s - lag[i] >= 0) inflow += discharge[upstream[i]][s - lag[i]] * approach.UpstreamShare;
                if (discrete) { carry[i] += inflow; inflow = Math.Floor(carry[i] + 1e-9); carry[i] -= inflow; }
                entered += external; arrived[i] += inflow; queue[i] += inflow;
                bool green = Green(junction[i], approach.Id, time);
                double capacity = green ? approach.SaturationFlowPerHour / 3600 * dt : 0;
                // Whole vehicles leave one saturation headway apart; unused green credit is not banked.
                if (discrete) { served[i] = green ? Math.Min(served[i] + capacity, Math.Max(1, capacity)) : 0; capacity = Math.Floor(served[i] + 1e-9); }
                double outflow = Math.Min(queue[i], capacity);
                if (discrete) served[i] -= outflow;
                queue[i] -= outflow; departed[i] += outflow; discharge[i][s] = outflow;
                // Discharge not passed to a downstream approach leaves the network.
                exited += outflow * (1 - Math.Min(1, downstreamShare[i]));
                maximum[i] = Math.Max(maximum[i], queue[i]);
                delay[i] += queue[i] * dt / 3600;
            }
        }
        // Vehicles discharged towards a downstream approach but still travelling at the horizon.
        double travelling = 0;
        for (int i = 0; i < n; i++)
            if (upstream[i] >= 0)
                for (int s = Math.Max(0, steps - lag[i]); s < steps; s++) travelling += discharge[upstream[i]][s] * study.Approaches[i].UpstreamShare;
        double inQueue = queue.Sum() + travelling + carry.Sum();
        double total = delay.Sum();
        var approaches = study.Approaches.Select((a, i) =>
        {
            var j = junction[i]; double green = j.Phases.Where(p => p.Approaches.Contains(a.Id)).Sum(p => p.GreenSeconds);
            double rate = arrived[i] / study.HorizonSeconds * 3600;
            return new ApproachResult_GPT(a.Id, a.JunctionId, arrived[i], departed[i], queue[i], maximum[i], delay[i], green > 0 ? rate / (a.SaturationFlowPerHour * green / j.CycleSeconds) : double.PositiveInfinity);
        }).ToArray();
        return new(discrete ? "micro" : "fluid", entered, exited, inQueue, entered - exited - inQueue, total, entered > 0 ? total * 3600 / entered : 0, approaches,
            study.Junctions.Select(j => new JunctionResult_GPT(j.Id, j.CycleSeconds, j.OffsetSeconds, j.Phases.Select(p => p.GreenSeconds).ToArray(), approaches.Where(a => a.JunctionId == j.Id).Sum(a => a.DelayVehicleHours))).ToArray());
    }

    /// <summary>Phases run in listed order from the offset, each green followed by its lost time.</summary>
    internal static bool Green(Junction_GPT junction, string approach, double time)
    {
        double at = ((time - junction.OffsetSeconds) % junction.CycleSeconds + junction.CycleSeconds) % junction.CycleSeconds;
        foreach (var phase in junction.Phases)
        {
            if (at < phase.GreenSeconds) return phase.Approaches.Contains(approach);
            at -= phase.GreenSeconds + junction.LostSecondsPerPhase;
            if (at < 0) return false;
        }
        return false;
    }
}

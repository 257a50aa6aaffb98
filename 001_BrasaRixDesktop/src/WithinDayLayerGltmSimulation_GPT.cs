/*
 * Builds a starting tree and routing policy, turns the physical arcs into capacities, and runs a
 * layer solver with fixed options and the given cancellation token. The solver's progress
 * callbacks feed the current simulation monitor, if one exists. They share two captured locals, so
 * destination updates carry the last evaluation and phase reported. The starting policy becomes
 * the solver's routing function, giving at most one arc with a share of 1 per query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using DynamicAssignment;
using DynamicAssignment.FunctionalTime;
using DynamicAssignment.MultiRate_GPT;
using BrasaRix.SimulationMonitoring;

namespace BrasaRix.Desktop;

/// <summary>Within-day three-layer dynamic-system-pursuit checkpoint solver.</summary>
internal static class WithinDayLayerGltmSimulation_GPT
{
    /// <summary>Solves physical and networked equilibrium layer by layer.</summary>
    internal static LayerTreResult_GPT Solve_GPT(
        DynamicAssignmentNetwork network,
        double[] clock,
        AggregateGltmArc[] physical,
        Func<AggregateDynamicRouting, AggregateGltmResult> load,
        DynamicOdDemand[] demand,
        CancellationToken token)
    {
        SimulationActivity monitor = SimulationActivity.Current;
        monitor?.SetIntervals(clock);
        monitor?.Phase("trees");
        var seed = LayerTreInitialization_GPT.Create_GPT(network, clock, physical, demand);
        // Each capacity is qmax divided by 3600, so 1800 becomes 0.5; a repeated ArcId makes
        // ToDictionary throw.
        IReadOnlyDictionary<string, double> capacities = physical.ToDictionary(a => a.ArcId, a => a.Diagram.qmax / 3600d);
        // The third option is the processor count minus 2, clamped to 1..4: 8 processors give 4, 3
        // give 1, and 1 still gives 1.
        var solver = new LayerTreSolver_GPT(
            network,
            clock,
            load,
            capacities,
            new TerminalTreOptions_GPT(1000, 1000, Math.Max(1, Math.Min(4, Environment.ProcessorCount - 2)), 1e-6, 1e-4, 0.5, 300d, true))
        {
            Cancellation_GPT = token,
            UseSharedGradient_GPT = true,
            UseOptimizedExactWork_GPT = true
        };
        int evaluation = 0;
        string current = "trees";
        solver.Progress_GPT = (i, phase) =>
        {
            evaluation = i;
            // Any phase name not listed here is reported as "routing".
            current = phase == "physical-load" ? "physical" :
                phase == "dsp-trees" ? "trees" :
                phase == "commodity-load" ? "destinations" :
                phase == "audit" ? "audit" : "routing";
            monitor?.Update(new SimulationProgressSample(current, Evaluation: i));
        };
        solver.Destinations_GPT = (done, total) =>
            monitor?.Update(new SimulationProgressSample(
                current, Evaluation: evaluation, Destinations: done, TotalDestinations: total));
        // Iteration summaries are always labelled "audit", whatever phase was last seen.
        solver.Iteration_GPT = h => monitor?.Update(new SimulationProgressSample(
            "audit", h.GpUpdates_GPT, h.PhysicalEvaluation_GPT, RelativeGap: h.Consistency_GPT.RelativeGap_GPT));
        return solver.Solve_GPT(demand, seed.Tree, (q, s, i) =>
        {
            DynamicRoutingDecision decision = null;
            // A query with no decision yields an empty list rather than null.
            return seed.Policy.TryGetDecision(q, s, i, out decision)
                ? (IReadOnlyList<DynamicArcRoutingShare>)new[] { new DynamicArcRoutingShare(decision.ArcId, 1d) }
                : Array.Empty<DynamicArcRoutingShare>();
        });
    }
}

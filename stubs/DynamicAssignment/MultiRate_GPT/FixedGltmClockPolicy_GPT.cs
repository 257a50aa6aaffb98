// Stand-in for the DynamicAssignment engine: the fixed node clock of a GLTM loading and the
// numerical arcs it needs.
namespace DynamicAssignment.MultiRate_GPT;

/// <summary>One update step per node, plus arcs lengthened so that no arc is crossed within one step.</summary>
public sealed class FixedGltmClockPolicy_GPT
{
    private FixedGltmClockPolicy_GPT(IReadOnlyDictionary<string, double> steps, IReadOnlyList<AggregateGltmArc> arcs, double extraUrban)
    {
        NodeSteps_GPT = steps;
        NumericalArcs_GPT = arcs;
        ExtraUrbanStepSeconds_GPT = extraUrban;
    }

    public IReadOnlyDictionary<string, double> NodeSteps_GPT { get; }
    public IReadOnlyList<AggregateGltmArc> NumericalArcs_GPT { get; }
    public double ExtraUrbanStepSeconds_GPT { get; }

    /// <summary>
    /// A one-second step at every node. An arc shorter than one second of travel at its free or
    /// wave speed is lengthened to that distance, so each crossing takes at least one step.
    /// </summary>
    public static FixedGltmClockPolicy_GPT UniformOneSecond_GPT(DynamicAssignmentNetwork network, double[] clock, IEnumerable<AggregateGltmArc> physical)
    {
        ArgumentNullException.ThrowIfNull(network);
        if (clock is null || clock.Length < 2) throw new ArgumentException("A loading clock needs at least two times.");
        const double step = 1;
        var arcs = physical.Select(arc =>
        {
            network.GetArc(arc.ArcId);
            double minimum = step * Math.Max(arc.Diagram.vmax, arc.Diagram.jwav) / 3.6;
            return arc.LengthMetres >= minimum ? arc : arc with { LengthMetres = minimum };
        }).ToArray();
        if (arcs.Select(a => a.ArcId).Distinct().Count() != arcs.Length)
            throw new ArgumentException("Duplicate physical arc.");
        var steps = network.Nodes.ToDictionary(n => n, _ => step, StringComparer.Ordinal);
        return new FixedGltmClockPolicy_GPT(steps, arcs, step);
    }
}

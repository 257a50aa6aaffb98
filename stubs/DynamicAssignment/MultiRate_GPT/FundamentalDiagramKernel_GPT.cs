// Stand-in for the DynamicAssignment engine: a fundamental diagram in the units the GLTM loaders
// use (veh/h, km/h, veh/km) with its branch inversions.
using TransportData;

namespace DynamicAssignment.MultiRate_GPT;

public sealed class FundamentalDiagramKernel_GPT
{
    private readonly FundamentalDiagram diagram;

    public FundamentalDiagramKernel_GPT(FundamentalDiagram diagram)
    {
        this.diagram = diagram ?? throw new ArgumentNullException(nameof(diagram));
        if (!(diagram.vmax > 0) || !(diagram.qmax > 0) || !(diagram.jwav > 0) || !(diagram.kmax > 0))
            throw new ArgumentException("A fundamental diagram needs positive speeds, capacity and jam density.");
        if (diagram.kmax < diagram.CriticalDensity)
            throw new ArgumentException("Jam density must not be below the critical density.");
    }

    /// <summary>Capacity in veh/h.</summary>
    public double Capacity_GPT => diagram.qmax;
    /// <summary>Free speed in km/h.</summary>
    public double FreeSpeed_GPT => diagram.vmax;
    /// <summary>Backward wave speed in km/h.</summary>
    public double WaveSpeed_GPT => diagram.jwav;
    /// <summary>Jam density in veh/km.</summary>
    public double JamDensity_GPT => diagram.kmax;
    /// <summary>Free-branch (hypocritical) density for a flow in veh/h.</summary>
    public double FromFlowToDensIpo_GPT(double flow) => diagram.FreeDensity(flow);
    /// <summary>Congested-branch (hypercritical) density for a flow in veh/h.</summary>
    public double FromFlowToDensIpe_GPT(double flow) => diagram.CongestedDensity(flow);
}

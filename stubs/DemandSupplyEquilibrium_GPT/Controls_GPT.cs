// Stand-in for the demand-supply equilibrium engine's feedback controls: the iteration limit,
// the cost and demand residual tolerances, the relaxation factor and the averaging scheme.
namespace DemandSupplyEquilibrium_GPT;

public enum Averaging_GPT
{
    Method_of_successive_averages
}

public sealed record Controls_GPT(int MaximumIterations, double CostTolerance, double DemandTolerance,
    double Relaxation, Averaging_GPT Averaging);

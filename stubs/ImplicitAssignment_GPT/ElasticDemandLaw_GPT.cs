// Stand-in for the implicit assignment engine's elastic demand law: the law's data and its own
// validation, as the assignment contract and the transit setup build and check it.
namespace ImplicitAssignment_GPT;

public sealed record ElasticDemandLaw_GPT(double FullDemandCost, double ZeroDemandCost)
{
    public string Function { get; init; } = "linear";
    public double Elasticity { get; init; } = 1;
    public double TransitionCostRatio { get; init; } = 3;
    public double CostSensitivity { get; init; } = 3;
    public double CutoffCostRatio { get; init; } = 5;
    public double ReferenceCostSeconds { get; init; }

    public void Validate_GPT()
    {
        if (Function is not ("constant" or "linear" or "isoelastic" or "logit"))
            throw new ArgumentException($"Unknown elastic demand function: {Function}.");
        if (!double.IsFinite(ZeroDemandCost) || ZeroDemandCost <= 0)
            throw new ArgumentException("The zero-demand cost must be a positive finite number.");
        if (!double.IsFinite(FullDemandCost) || FullDemandCost < 0 || FullDemandCost > ZeroDemandCost)
            throw new ArgumentException("The full-demand cost must lie between 0 and the zero-demand cost.");
        if (Function == "constant" && FullDemandCost != ZeroDemandCost)
            throw new ArgumentException("A constant demand law puts both costs at the zero-demand cost.");
        if (!double.IsFinite(Elasticity) || Elasticity <= 0)
            throw new ArgumentException("The elasticity must be positive.");
        if (!double.IsFinite(TransitionCostRatio) || TransitionCostRatio < 1
            || !double.IsFinite(CostSensitivity) || CostSensitivity <= 0
            || !double.IsFinite(CutoffCostRatio) || CutoffCostRatio <= 1)
            throw new ArgumentException("The logit transition, sensitivity and cutoff ratios are out of range.");
        if (!double.IsFinite(ReferenceCostSeconds) || ReferenceCostSeconds < 0)
            throw new ArgumentException("The reference cost cannot be negative.");
    }
}

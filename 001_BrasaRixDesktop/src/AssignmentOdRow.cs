namespace BrasaRix.Desktop;

/// <summary>
/// One row of an assigned origin-destination talk table.
/// </summary>
internal sealed record AssignmentOdRow(
    string Origin,
    string Destination,
    string OriginName,
    string DestinationName,
    double Demand,
    double? Served,
    double? Unserved,
    string Status,
    double? MinimumSeconds = null,
    double? MeanSeconds = null,
    double? FreeFlowSeconds = null,
    double? MinimumDistanceKm = null,
    double? MeanDistanceKm = null,
    double? MinimumCost = null,
    double? MeanCost = null,
    int? PathCount = null,
    double? LargestPathShare = null,
    double? ReferenceCost = null)
{
    /// <summary>Mean seconds minus the free-flow seconds.</summary>
    public double? DelaySeconds =>
        MeanSeconds.HasValue && FreeFlowSeconds.HasValue
            ? MeanSeconds.Value - FreeFlowSeconds.Value
            : null;

    /// <summary>Mean route cost divided by its reference cost, when the reference is positive.</summary>
    public double? CongestionRatio =>
        ReferenceCost is > 0 && MeanCost.HasValue
            ? MeanCost.Value / ReferenceCost.Value
            : null;

    /// <summary>Amount by which the mean route cost exceeds its reference cost.</summary>
    public double? CostIncrease =>
        MeanCost.HasValue && ReferenceCost.HasValue
            ? MeanCost.Value - ReferenceCost.Value
            : null;
    /// <summary>Served vehicle-hours of delay accrued during one hour.</summary>
    public double? DelayVehicleHoursPerHour =>
        Served.HasValue && DelaySeconds.HasValue
            ? Served.Value * DelaySeconds.Value / 3600.0
            : null;
};

/*
 * Immutable records describe a signal timing plan: a plan holds junctions, each with cycle and
 * lost time, delay-model factors, stages and approaches. Nullable properties marked
 * WhenWritingNull are left out of written JSON when unset, and the initializers supply defaults
 * when a property is absent from the input.
 */
namespace SignalAssignment_GPT;

public sealed record SignalPlan_GPT
{
    public int Version { get; init; } = 1;
    public string DefaultModel { get; init; } = "bpr_hcm";
    public SignalJunction_GPT[] Intersections { get; init; }
        = Array.Empty<SignalJunction_GPT>();
}

public sealed record SignalJunction_GPT
{
    public string NodeId { get; init; } = "";
    /// <summary>
    /// Has no initializer, so it stays null unless the input gives it.
    /// </summary>
    public string Model { get; init; }
    public double CycleSeconds { get; init; } = 90;
    public double LostSeconds { get; init; } = 9;
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public double? OffsetSeconds { get; init; }
    /// <summary>
    /// 0.25 hours is a 15-minute analysis period.
    /// </summary>
    public double PeriodHours { get; init; } = .25;
    public double ProgressionFactor { get; init; } = 1;
    public double IncrementalFactor { get; init; } = .5;
    public double FilteringFactor { get; init; } = 1;
    public double AkcelikJ { get; init; } = .4;
    public double WebsterThreshold { get; init; } = .95;
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public bool? ConflictReviewConfirmed { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public SignalConflict_GPT[]? LaneGroupConflicts { get; init; }
    /// <summary>
    /// Omitted stages or approaches yield empty arrays rather than null.
    /// </summary>
    public SignalStage_GPT[] Stages { get; init; }
        = Array.Empty<SignalStage_GPT>();
    public SignalApproach_GPT[] Approaches { get; init; }
        = Array.Empty<SignalApproach_GPT>();
}

public sealed record SignalStage_GPT
{
    public string Id { get; init; } = "";
    /// <summary>
    /// Zero unless the input gives it.
    /// </summary>
    public double GreenSeconds { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public double? StartSeconds { get; init; }
}

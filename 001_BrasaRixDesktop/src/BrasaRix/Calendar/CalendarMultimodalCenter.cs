/*
 * Declares two immutable option records; the multimodal record can carry the transit record in its
 * optional Service field.
 */
namespace BrasaRix.Calendar;

/// <summary>
/// Omitted weights default to 1 and AlightSeconds to 0; record equality compares the array fields
/// by reference, not by content.
/// </summary>
public sealed record CalendarTransitOptions(
    string VersionId,
    string PeriodId,
    string RoadContext,
    string WaitingAssumption,
    CalendarPatternTimes[] Times,
    CalendarTransitAccess[] Access,
    CalendarTransitWalk[] Walks,
    CalendarBusAlignment[] Alignments,
    double AlightSeconds = 0D,
    double WaitingWeight = 1D,
    double RidingWeight = 1D,
    double WalkingWeight = 1D
);

/// <summary>
/// Service defaults to null and nothing here ties it to the Transit flag, so consumers may see
/// Transit true without service data.
/// </summary>
public sealed record CalendarMultimodalOptions(
    bool Road,
    bool Transit,
    string DemandScope,
    string Evidence,
    CalendarPopulation[] Population,
    bool ModeChoice = true,
    double ModeLearn = 0.5D,
    double ModeChange = 0.2D,
    double ModeScaleSeconds = 300D,
    double RoadConstantSeconds = 0D,
    double TransitConstantSeconds = 0D,
    double RoadTimeWeight = 1D,
    double PersonsPerCar = 1D,
    int TransitMaximumIterations = 1000,
    double TransitTolerance = 0.000001D,
    CalendarTransitOptions? Service = null
);

/*
 * Immutable records carrying calendar modal results at three levels: a totals summary with road
 * and transit shares, per origin-destination person counts with optional travel times, and transit
 * loads per pattern segment.
 */
namespace BrasaRix.Calendar;
public sealed record CalendarModalSummary(
	double RequestedPersons,
	double RoadPersons,
	double TransitPersons,
	double UnservedPersons,
	double ForcedPersons,
	double VoluntaryPersons,
	double RoadVehicles,
	double? RoadShare,
	double? TransitShare,
	bool RoadActive,
	bool TransitActive)
{
}

public sealed record CalendarModalOd(
	string Origin,
	string Destination,
	double RequestedPersons,
	double RoadPersons,
	double TransitPersons,
	double UnservedPersons,
	double? RoadSeconds,
	double? TransitSeconds,
	double? PerceivedRoadSeconds,
	double? PerceivedTransitSeconds)
{
}

/// <summary>
/// An instance is identified by the pattern string together with its integer segment index.
/// </summary>
public sealed record CalendarTransitLoad(
	string Pattern,
	int Segment,
	double PassengersPerHour,
	double RunningSeconds,
	double DeparturesPerHour)
{
}

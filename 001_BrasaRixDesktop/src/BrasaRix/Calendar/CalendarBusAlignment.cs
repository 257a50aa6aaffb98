namespace BrasaRix.Calendar {
/// <summary>
/// Maps one transit pattern segment to the road links occupied by its buses,
/// with the bus load in passenger car units and the fixed segment time.
/// </summary>
public sealed record CalendarBusAlignment(
    string Pattern,
    int Segment,
    string[] LinkIds,
    double BusPcu,
    double FixedSeconds,
    string Evidence);
}

namespace BrasaRix.Calendar {
/// <summary>
/// Representative repeated person-journey population aggregated from the
/// transport-planning calendar. Repetition is represented by frequency, not
/// by simulating every planning day separately.
/// </summary>
public sealed record CalendarPopulation(
    string Origin,
    string Destination,
    double PersonsPerHour,
    double BaselineRoadShare) {
}
}

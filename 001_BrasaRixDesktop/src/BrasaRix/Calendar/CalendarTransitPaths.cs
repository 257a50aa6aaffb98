namespace BrasaRix.Calendar {
/// <summary>Explicit access or egress walk between a zone and a transit stop.</summary>
public sealed record CalendarTransitAccess(
    string Zone, string Stop, double AccessSeconds, double EgressSeconds);

/// <summary>Explicit walking time between two stops, including a transfer.</summary>
public sealed record CalendarTransitWalk(
    string FromStop, string ToStop, double Seconds);
}

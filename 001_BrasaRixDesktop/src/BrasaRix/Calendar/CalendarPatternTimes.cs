namespace BrasaRix.Calendar {
/// <summary>One transit pattern plus its effective per-segment times.</summary>
public sealed record CalendarPatternTimes(
    string PatternId,
    double[] SegmentSeconds,
    string Evidence);
}

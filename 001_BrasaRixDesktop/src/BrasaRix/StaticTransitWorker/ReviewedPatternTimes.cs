/*
 * Holds reviewed per-segment travel seconds for one pattern, with supporting evidence.
 */
namespace BrasaRix.StaticTransitWorker;

public sealed record ReviewedPatternTimes(string PatternId, double[] SegmentSeconds, string Evidence);

/*
 * Immutable record pairing a run id with a SHA-256 input hash.
 */
namespace BrasaRix.Calendar;

public sealed record CalendarDemandSource(string RunId, string InputSha256);

/*
 * Immutable value record of a way id with tail and head ids.
 */
namespace BrasaRix.Desktop;

internal sealed record OsmTurnArc(long Way, long Tail, long Head);

/*
 * Immutable bounding-box query by west, south, east and north edges, with an optional collection
 * list defaulting to null and a feature cap defaulting to 100000.
 */
using System.Collections.Generic;

namespace BrasaRix.Desktop;

internal sealed record BrasaRixViewportQuery(
    double West,
    double South,
    double East,
    double North,
    IReadOnlyList<string>? Collections = null,
    int MaximumFeatures = 100000);

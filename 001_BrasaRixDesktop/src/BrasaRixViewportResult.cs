/*
 * Immutable viewport result holding a revision, collections as JSON, the names of truncated
 * collections and a feature count.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal sealed record BrasaRixViewportResult(
    long Revision,
    JsonElement Collections,
    IReadOnlyList<string> TruncatedCollections,
    int FeatureCount);

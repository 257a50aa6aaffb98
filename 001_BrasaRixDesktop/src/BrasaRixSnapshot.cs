using System.Collections.Generic;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal sealed record BrasaRixProjectSnapshot(
    string ProjectDirectory,
    string DatabasePath,
    string ProjectId,
    string Name,
    long Revision,
    JsonElement Model);

internal sealed record BrasaRixProjectIdentity(
    string ProjectDirectory,
    string DatabasePath,
    string ProjectId,
    string Name,
    long Revision,
    int SchemaVersion);

/// <summary>
/// Completed and Total are nullable, so check both before computing a fraction.
/// </summary>
internal sealed record BrasaRixProjectWriteProgress(
    string Phase,
    string Message,
    long? Completed,
    long? Total,
    double ElapsedSeconds);

internal sealed record BrasaRixSpatialExtent(
    double West,
    double South,
    double East,
    double North);

/// <summary>
/// Record equality compares these collections by reference, so two projections with identical
/// contents but separate dictionaries or lists are not equal.
/// </summary>
internal sealed record BrasaRixRenderingProjection(
    IReadOnlyDictionary<string, long> CollectionCounts,
    IReadOnlyList<string> SpatialCollections,
    BrasaRixSpatialExtent Extent,
    int MaximumFeaturesPerRequest);

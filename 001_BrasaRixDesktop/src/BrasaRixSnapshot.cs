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
    int SchemaVersion = 3);

/// <summary>
/// Completed and Total are nullable, so check both before computing a fraction.
/// </summary>
internal sealed record BrasaRixProjectWriteProgress(
    string Phase,
    string Message,
    long? Completed,
    long? Total,
    double ElapsedSeconds)
{
    /// <summary>A progress step that also counts bytes; the elapsed time is given in milliseconds.</summary>
    internal BrasaRixProjectWriteProgress(string Phase, string Message, long? Completed, long? Total, long? Bytes, long? TotalBytes, long ElapsedMilliseconds)
        : this(Phase, Message, Completed, Total, ElapsedMilliseconds / 1000d) { this.Bytes = Bytes; this.TotalBytes = TotalBytes; }
    internal long? Bytes { get; init; }
    internal long? TotalBytes { get; init; }
}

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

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
    internal BrasaRixProjectWriteProgress(string Phase, string Message, long? Completed = null, long? Total = null)
        : this(Phase, Message, Completed, Total, 0d) { }
    /// <summary>A numbered step of a fixed sequence, such as step 7 of 8 on one file.</summary>
    internal BrasaRixProjectWriteProgress(int Step, int Steps, string File, string Message)
        : this("step-" + Step, Message, Step, Steps, 0d) { this.File = File; }
    /// <summary>A stage reached with a completed fraction (NaN when unknown).</summary>
    internal BrasaRixProjectWriteProgress(BrasaRixProjectSaveStage Stage, double Fraction, string Message)
        : this(Stage.ToString().ToLowerInvariant(), Message, double.IsFinite(Fraction) ? (long)Math.Round(Fraction * 1000) : null, double.IsFinite(Fraction) ? 1000 : null, 0d) { }
    /// <summary>A step on a fixed scale (for example 21 of 100) with a message and a detail line.</summary>
    internal BrasaRixProjectWriteProgress(string Phase, int Step, int Scale, int Stage, string Message, string Detail)
        : this(Phase, Message, Step, Scale, 0d) { this.Detail = Detail; }
    internal string? Detail { get; init; }
    internal string? File { get; init; }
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

internal enum BrasaRixProjectSaveStage
{
    Preparing,
    Writing,
    Finishing
}

/*
 * Immutable records describe stored matrix runs: a catalog lists runs, each run lists its layers
 * with totals, bounds and cell counts, and a cell pairs an origin and destination with an optional
 * value and a status.
 */
namespace BrasaRix.Desktop;

using System.Collections.Generic;
using System.Text.Json;

internal sealed record MatrixStoreAxis(
    int Ordinal,
    string Id,
    string Label);

internal sealed record MatrixStoreLayer(
    string Id,
    string Name,
    string Unit,
    string Kind,
    string ImplicitStatus,
    double Total,
    long StoredCells,
    double Minimum,
    double Maximum,
    long MissingCells,
    long UnavailableCells);

/// <summary>
/// StorageVersion is 1 when a caller omits it, and Report may be null.
/// </summary>
internal sealed record MatrixStoreRun(
    string RunId,
    string ProjectId,
    long SourceRevision,
    string CreatedUtc,
    int ZoneCount,
    IReadOnlyList<MatrixStoreLayer> Layers,
    string ZoneFingerprint,
    JsonElement? Report,
    int StorageVersion = 1);

internal sealed record MatrixStoreCatalog(
    IReadOnlyList<MatrixStoreRun> Runs);

internal sealed record MatrixStoreCell(
    int Origin,
    int Destination,
    double? Value,
    string Status);

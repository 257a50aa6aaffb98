/*
 * Holds per-project rendering state and the shapes of rendering HTTP requests. Creating a
 * registration immediately starts building-map preparation with its stop token and opens a render
 * cache for the same directory and revision. Link-type counts are computed only on first access of
 * the lazy value, on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace BrasaRix.Desktop;

internal sealed record BrasaRixRenderingProjectRegistration(
    string ProjectDirectory,
    long Revision,
    CancellationToken Stop = default)
{
    private readonly Task<string> _buildingMap = BrasaRixProjectStore.PrepareBuildingMapAsync(ProjectDirectory, Revision, Stop);
    private readonly BrasaRixTableFocusCache _tableFocusCache = new();
    private readonly BrasaRixRenderCache _renderCache = BrasaRixRenderCache.Open(ProjectDirectory, Revision);
    /// <summary>
    /// The lazy body opens and disposes its own cache instance; when Open returns null it reads the
    /// counts from the project store, otherwise it returns the manifest's counts.
    /// </summary>
    private readonly Lazy<Task<IReadOnlyDictionary<string, long>>> _linkTypeCounts = new(() => Task.Run(async () =>
    {
        using var cache = BrasaRixRenderCache.Open(ProjectDirectory, Revision);
        return cache is null
            ? await BrasaRixProjectStore.ReadLinkTypeCountsAsync(ProjectDirectory, Revision).ConfigureAwait(false)
            : cache.Manifest.LinkTypeCounts;
    }));

    internal Task<string> BuildingMap => _buildingMap;
    internal BrasaRixTableFocusCache TableFocusCache => _tableFocusCache;
    internal BrasaRixRenderCache RenderCache => _renderCache;
    internal Lazy<Task<IReadOnlyDictionary<string, long>>> LinkTypeCounts => _linkTypeCounts;
}

internal sealed record BrasaRixRenderingEndpoints(
    string Viewport,
    string Table,
    string LinkCounts,
    string Tiles);

/// <summary>
/// Viewport bounds given as west, south, east and north edges, plus the collections to query and a
/// feature cap.
/// </summary>
internal sealed record BrasaRixViewportHttpRequest(
    double West,
    double South,
    double East,
    double North,
    IReadOnlyList<string> Collections,
    int MaximumFeatures);

internal sealed record BrasaRixTableColumnHttpRequest(string Name, string? Search);

internal sealed record BrasaRixTableFixedFilterHttpRequest(
    string Column,
    IReadOnlyList<string> Values);

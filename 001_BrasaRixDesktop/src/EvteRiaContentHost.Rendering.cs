/*
 * Hands out per-registration endpoint URLs for an opened project revision and serves the map
 * page's viewport, table, link-count and tile requests under them. RegisterRenderingProject puts a
 * fresh random token into a static table shared by every host instance, and each handler looks
 * that token up before doing anything else. A token must be registered before its routes can
 * answer; an unknown token gets 404.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BrasaRix.Desktop;

/// <summary>
/// The map rendering endpoints of an opened project revision: viewport features, table pages,
/// link-type counts and prepared tiles, each under an unguessable per-registration path on this
/// loopback host.
/// </summary>
sealed partial class EvteRiaContentHost
{
    /// <summary>
    /// Static so the instance overload and the static overload fill the same table. It is
    /// concurrent because registrations can be added while requests on other threads read it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BrasaRixRenderingProjectRegistration> RenderingProjects = new();
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so request bodies such as
    /// {"west":…} bind to the request records.
    /// </summary>
    private static readonly JsonSerializerOptions RenderingJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Uses this host's own BaseAddress as the root of the returned URLs.
    /// </summary>
    internal BrasaRixRenderingEndpoints RegisterRenderingProject(string projectPath, long revision)
        => RegisterRenderingProject(BaseAddress, projectPath, revision);

    /// <summary>The same registration for the main window's routing, which knows the host by the address it serves.</summary>
    internal static BrasaRixRenderingEndpoints RegisterRenderingProject(Uri baseAddress, string projectPath, long revision)
    {
        // Each call makes a new 32-hex-digit token, so registering the same project twice gives
        // two independent entries.
        var token = Guid.NewGuid().ToString("N");
        RenderingProjects[token] = new BrasaRixRenderingProjectRegistration(Path.GetFullPath(projectPath), revision);
        var root = new Uri(baseAddress, "brasarix-rendering/" + token + "/").ToString();
        // The tile URL keeps the literal {z}/{x}/{y} placeholders for the map client to fill;
        // these four suffixes must match the routes in MapRendering.
        return new BrasaRixRenderingEndpoints(root + "viewport", root + "table", root + "link-counts", root + "tiles/{z}/{x}/{y}");
    }

    static partial void MapRendering(WebApplication application)
    {
        application.MapPost("/brasarix-rendering/{token}/viewport", async (string token, HttpContext context) =>
        {
            // An unknown token answers 404 without reading the request body.
            if (!RenderingProjects.TryGetValue(token, out var project)) return Results.NotFound();
            // A JSON null body throws here rather than returning an empty answer.
            var request = await context.Request.ReadFromJsonAsync<BrasaRixViewportHttpRequest>(RenderingJson, context.RequestAborted)
                ?? throw new InvalidDataException("The viewport request is empty.");
            // The headers are set before the store writes straight into the response body, because
            // they cannot change once the body has started.
            context.Response.ContentType = "application/json";
            context.Response.Headers.CacheControl = "no-store";
            await BrasaRixProjectStore.WriteViewportResponseAsync(project.ProjectDirectory,
                new BrasaRixViewportQuery(request.West, request.South, request.East, request.North, request.Collections, request.MaximumFeatures),
                context.Response.Body, project.Revision, context.RequestAborted);
            // The body is already written, so nothing further is sent.
            return Results.Empty;
        });
        application.MapPost("/brasarix-rendering/{token}/table", async (string token, HttpContext context) =>
        {
            if (!RenderingProjects.TryGetValue(token, out var project)) return Results.NotFound();
            var request = await context.Request.ReadFromJsonAsync<BrasaRixTableHttpRequest>(RenderingJson, context.RequestAborted)
                ?? throw new InvalidDataException("The table request is empty.");
            // A missing search becomes "", a missing column list becomes empty, and a missing
            // fixed filter stays null.
            var query = new BrasaRixTableQuery(request.Collection, request.Start, request.Length, request.Search ?? "",
                (request.Columns ?? []).Select(column => new BrasaRixTableColumnQuery(column.Name, column.Search ?? "")).ToArray(),
                request.OrderColumn, request.OrderDescending,
                request.FixedFilter is { } filter ? new BrasaRixTableFixedFilter(filter.Column, filter.Values) : null);
            // A locate request answers where the element sits in this order, so the page can move there.
            if (!string.IsNullOrWhiteSpace(request.LocateElementId))
                return Results.Json(new { row = await BrasaRixProjectStore.LocateTableRowAsync(project.ProjectDirectory, query,
                    request.LocateElementId, project.Revision, context.RequestAborted, project.TableFocusCache) }, RenderingJson);
            return Results.Json(await BrasaRixProjectStore.QueryTableAsync(project.ProjectDirectory, query, request.Draw, project.Revision,
                context.RequestAborted, null, project.TableFocusCache), RenderingJson);
        });
        // Awaits the registration's LinkTypeCounts value; an unknown token gets 404.
        application.MapGet("/brasarix-rendering/{token}/link-counts", async (string token) =>
            RenderingProjects.TryGetValue(token, out var project)
                ? Results.Json(await project.LinkTypeCounts.Value, RenderingJson) : Results.NotFound());
        application.MapGet("/brasarix-rendering/{token}/tiles/{z:int}/{x:int}/{y:int}", async (string token, int z, int x, int y, string? channel, HttpContext context) =>
        {
            // A revision without a prepared cache has no tiles; the page then reads the viewport.
            if (!RenderingProjects.TryGetValue(token, out var project) || project.RenderCache is not { } cache) return Results.NotFound();
            // The channel comes from the query string and defaults to "all".
            var tile = await cache.ReadTileAsync(z, x, y, context.RequestAborted, channel ?? "all");
            return Results.Bytes(tile, "application/octet-stream");
        });
    }
}

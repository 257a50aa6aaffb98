/*
 * Answers the map commands of a saved project: opening it for rendering, reading one viewport's
 * features, and listing the recent projects. Opening also registers the project's directory and
 * revision with the content host at the shell's base address, and returns the endpoints it hands
 * back. Opening therefore needs the window; the other commands work without one.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>
    /// The page's map of a saved project: open_project_path opens it for rendering and registers
    /// its revision with the content host serving the page, query_project_viewport reads one
    /// viewport of it, and list_projects/project_catalog list the recent projects.
    /// </summary>
    static partial void RouteRendering(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        // Require runs when its switch arm is chosen, so a missing window throws from here before
        // any work starts; list_projects and project_catalog give the same answer.
        routed = command switch
        {
            "open_project_path" => OpenProjectPathAsync(DesktopProjects.Required(arguments, "projectPath"), Require(shell, command)),
            "query_project_viewport" => QueryProjectViewportAsync(arguments),
            "list_projects" or "project_catalog" => Task.Run(() => JsonSerializer.SerializeToElement(new
            {
                ok = true,
                projects = RecentProjectCatalog.ForCurrentUser().List().Select(project => new
                {
                    projectId = project.Id, name = project.Name, projectDirectory = project.Location, revision = project.Revision,
                    updatedAt = project.UpdatedAt, lastOpenedAt = project.LastOpenedAt,
                }),
            }, RecentProjectCatalog.JsonOptions)),
            _ => null,
        };
    }

    /// <summary>The current revision with its map cache ready, and the endpoints that serve its viewport, table, link counts and tiles.</summary>
    private static async Task<JsonElement> OpenProjectPathAsync(string projectPath, IDesktopShell shell)
    {
        // OpenAsync yields the snapshot whose paths, revision, model and projection fill the whole
        // answer.
        var snapshot = await ProjectRenderingLifecycle.OpenAsync(projectPath);
        // An opened project heads the recent projects, with its opening time.
        RecentProjectCatalog.ForCurrentUser().Remember(snapshot.ProjectId, snapshot.Name, snapshot.ProjectDirectory, snapshot.Revision);
        // The endpoints are registered for this directory and revision, so the page's later
        // requests reach the revision just opened.
        var endpoints = EvteRiaContentHost.RegisterRenderingProject(shell.BaseAddress, snapshot.ProjectDirectory, snapshot.Revision);
        var projection = snapshot.Projection;
        // A projection without an extent answers extent null rather than an object of four bounds.
        return JsonSerializer.SerializeToElement(new
        {
            ok = true, projectPath = snapshot.ProjectDirectory, projectDirectory = snapshot.ProjectDirectory, databasePath = snapshot.DatabasePath,
            projectId = snapshot.ProjectId, name = snapshot.Name, revision = snapshot.Revision, model = snapshot.Model,
            renderingProjection = new
            {
                ready = true, collectionCounts = projection.CollectionCounts, spatialCollections = projection.SpatialCollections,
                extent = projection.Extent is null ? null : new { west = projection.Extent.West, south = projection.Extent.South, east = projection.Extent.East, north = projection.Extent.North },
                maximumFeaturesPerRequest = projection.MaximumFeaturesPerRequest,
                viewport = endpoints.Viewport, table = endpoints.Table, linkCounts = endpoints.LinkCounts, tiles = endpoints.Tiles,
            },
        }, RecentProjectCatalog.JsonOptions);
    }

    private static async Task<JsonElement> QueryProjectViewportAsync(JsonElement arguments)
    {
        // The four bounds and the collections array must be present; maximumFeatures is optional
        // and defaults to 10000.
        var viewport = await BrasaRixProjectStore.QueryViewportAsync(DesktopProjects.Required(arguments, "projectPath"), new BrasaRixViewportQuery(
            arguments.GetProperty("west").GetDouble(), arguments.GetProperty("south").GetDouble(),
            arguments.GetProperty("east").GetDouble(), arguments.GetProperty("north").GetDouble(),
            arguments.GetProperty("collections").EnumerateArray().Select(item => item.GetString()!).ToArray(),
            arguments.TryGetProperty("maximumFeatures", out var maximum) ? maximum.GetInt32() : 10000));
        // The answer carries the revision that was read, the features by collection, their count,
        // and the collections reported as truncated.
        return JsonSerializer.SerializeToElement(new
        {
            ok = true, revision = viewport.Revision, collections = viewport.Collections,
            truncatedCollections = viewport.TruncatedCollections, featureCount = viewport.FeatureCount,
        });
    }
}

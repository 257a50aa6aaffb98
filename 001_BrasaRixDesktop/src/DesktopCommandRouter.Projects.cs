/*
 * Serves the project and module-project commands, which DispatchAsync tries before any family.
 * Each known name maps to a task that does the work and serializes a JSON answer, and any other
 * name leaves routed null. Module projects come from the current user's ModuleProjectStore.
 * Created or opened projects are remembered in RecentProjectCatalog, so later listings show them.
 * The feed export checks the saved project's identity and revision before it writes anything.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    static partial void RouteProject(string command, JsonElement arguments, ref Task<JsonElement>? routed)
    {
        // The switch assigns routed for every command, null included; routed enters null, so an
        // unmatched name still lets RouteFamilies try its families.
        routed = command switch
        {
            "local_projects" => LocalProjectsAsync(),
            "create_project" => Json(DesktopProjects.CreateAsync(arguments)),
            "create_reference_project" => CreateReferenceProjectAsync(arguments),
            "list_module_projects" => ListModuleProjectsAsync(),
            "create_module_project" => CreateModuleProjectAsync(arguments),
            "link_module_project" => LinkModuleProjectAsync(arguments, false),
            "link_default_module_project" => LinkModuleProjectAsync(arguments, true),
            "present_artifact" => ChatArtifact.ReadAsync(arguments),
            "export_pedestrian_node_feed" => ExportPedestrianNodeFeedAsync(arguments),
            _ => null,
        };
    }

    /// <summary>
    /// Awaits the service's task and serializes its result with the catalog's JSON options; a
    /// failed task rethrows here, so the caller sees that exception.
    /// </summary>
    private static async Task<JsonElement> Json<T>(Task<T> value) => JsonSerializer.SerializeToElement(await value, RecentProjectCatalog.JsonOptions);

    /// <summary>The local project folders with their projects, and the examples folder, seeded once with the installed reference project.</summary>
    private static async Task<JsonElement> LocalProjectsAsync()
    {
        var folders = LocalProjectFolders.ForCurrentUser();
        // Examples are seeded before the listing is read, so the same call already lists them;
        // both steps run on the thread pool.
        await Task.Run(folders.EnsureInitialExamplesAsync);
        var catalog = await Task.Run(folders.List);
        return JsonSerializer.SerializeToElement(new { ok = true, folders = catalog.Folders, projects = catalog.Projects }, RecentProjectCatalog.JsonOptions);
    }

    /// <summary>A fresh working copy of the installed reference project under the working folder.</summary>
    private static async Task<JsonElement> CreateReferenceProjectAsync(JsonElement arguments)
    {
        // An explicit workingDirectory argument wins; without one, ProjectWorkingDirectory.Read
        // supplies the folder.
        var created = await ReferenceProjectLibrary.CreateAsync(
            DesktopProjects.Optional(arguments, "workingDirectory") ?? ProjectWorkingDirectory.Read());
        // Remembering the copy puts it among the recent projects that list_projects and
        // project_catalog return.
        RecentProjectCatalog.ForCurrentUser().Remember(created.ProjectId, created.Name, created.ProjectDirectory, created.Revision);
        return JsonSerializer.SerializeToElement(new
        {
            ok = true, projectDirectory = created.ProjectDirectory, projectId = created.ProjectId, name = created.Name, revision = created.Revision
        });
    }

    private static async Task<JsonElement> ListModuleProjectsAsync()
        => JsonSerializer.SerializeToElement(new { ok = true, modules = await ModuleProjectStore.ForCurrentUser().ListAsync() }, RecentProjectCatalog.JsonOptions);

    /// <summary>
    /// A module project in the named folder; without one, a new pedestrian study or the module's
    /// default project.
    /// </summary>
    private static async Task<JsonElement> CreateModuleProjectAsync(JsonElement arguments)
    {
        var store = ModuleProjectStore.ForCurrentUser();
        var moduleType = DesktopProjects.Required(arguments, "moduleType");
        // With moduleProjectPath, the project goes in that folder, named by name or else by the
        // folder: studies/plaza/ is trimmed to studies/plaza, giving plaza. Without a path, the
        // pedestrian module gets a new study named by name or "Pedestrian microsimulation". Any
        // other module gets its default project, and name is not used.
        var name = DesktopProjects.Optional(arguments, "name");
        (string Directory, ModuleProjectManifest Manifest) created = DesktopProjects.Optional(arguments, "moduleProjectPath") is { } path
            ? (Path.GetFullPath(path), await store.CreateAsync(path, moduleType, name ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(path))))
            : moduleType == ModuleProjectStore.PedestrianModule
                ? await store.CreatePedestrianStudyAsync(name ?? "Pedestrian microsimulation")
                : await store.GetOrCreateDefaultAsync(moduleType);
        return JsonSerializer.SerializeToElement(new { ok = true, moduleProjectPath = created.Directory, manifest = created.Manifest }, RecentProjectCatalog.JsonOptions);
    }

    /// <summary>Links a module project (or the module's default project) to a transport project's identity file.</summary>
    private static async Task<JsonElement> LinkModuleProjectAsync(JsonElement arguments, bool defaultProject)
    {
        var store = ModuleProjectStore.ForCurrentUser();
        // link_default_module_project needs moduleType and takes the folder from
        // GetOrCreateDefaultAsync; link_module_project needs an explicit moduleProjectPath.
        var moduleProjectPath = defaultProject
            ? (await store.GetOrCreateDefaultAsync(DesktopProjects.Required(arguments, "moduleType"))).Directory
            : DesktopProjects.Required(arguments, "moduleProjectPath");
        // Both commands must also give linkedProjectFile and role, which LinkAsync receives
        // together with the module folder.
        var linked = await store.LinkAsync(moduleProjectPath, DesktopProjects.Required(arguments, "linkedProjectFile"),
            DesktopProjects.Required(arguments, "role"));
        return JsonSerializer.SerializeToElement(new { ok = true, moduleProjectPath = linked.Directory, manifest = linked.Manifest }, RecentProjectCatalog.JsonOptions);
    }

    /// <summary>
    /// export_pedestrian_node_feed: the page's node/stop feed (brasarix.pedestrian-node-feed.v1)
    /// of the unchanged saved project goes into the anchor's node-focus folder, for a later import
    /// by the independent pedestrian module; the microsimulator is not opened.
    /// </summary>
    private static async Task<JsonElement> ExportPedestrianNodeFeedAsync(JsonElement arguments)
    {
        // Inspecting the project on disk makes the check below compare the page's expectations
        // with the saved state.
        var project = await BrasaRixProjectStore.InspectAsync(DesktopProjects.Required(arguments, "projectPath"));
        // Rejected unless the id matches and expectedRevision is present, a JSON number, and equal
        // to the saved revision. With saved revision 7 and expectedRevision 6, or with none, the
        // export throws and writes nothing.
        if (DesktopProjects.Required(arguments, "expectedProjectId") != project.ProjectId
            || !arguments.TryGetProperty("expectedRevision", out var revision) || revision.ValueKind != JsonValueKind.Number || revision.GetInt64() != project.Revision)
            throw new InvalidOperationException("The project changed; save it and select the node again before exporting its feed.");
        var feed = arguments.GetProperty("feed");
        // Only the v1 feed format passes; a missing or different format stops the export before
        // any folder is made.
        if (DesktopProjects.Optional(feed, "format") != "brasarix.pedestrian-node-feed.v1") throw new InvalidDataException("Unsupported pedestrian node feed.");
        var anchor = feed.GetProperty("anchor");
        var anchorId = DesktopProjects.Required(anchor, "id");
        // The anchor's name, or its id when it has none, goes with the project directory, project
        // id and anchor id to the node-focus lookup.
        var (directory, _) = await ModuleProjectStore.ForCurrentUser().GetOrCreateNodeFocusAsync(project.ProjectDirectory, project.ProjectId,
            anchorId, DesktopProjects.Optional(anchor, "name") ?? anchorId);
        var outputPath = Path.Combine(directory, "node-feed.json");
        // The feed is written as the page sent it; a second export into the same folder replaces
        // node-feed.json.
        await File.WriteAllTextAsync(outputPath, feed.GetRawText());
        return JsonSerializer.SerializeToElement(new { ok = true, outputPath, moduleProjectPath = directory });
    }
}

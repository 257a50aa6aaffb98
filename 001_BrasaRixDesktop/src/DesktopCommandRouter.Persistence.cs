using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>
    /// The page's chunked save of its project (begin|abort|complete_project_replace,
    /// append_project_field|value|collection, begin|complete_project_value): one persistence for
    /// the project being saved, as the study-area bridge holds one for its project; a begin on
    /// another project replaces it, ending the sessions the former project left open.
    /// </summary>
    private static OsmWebViewProjectPersistence? saving;
    private static string? savingProject;
    private static readonly object SavingGate = new();

    /// <summary>The save commands above, and the page's project_overview, read as the overview page's BrasaRixProjectOverviewRequest is (ProjectOverview.Read).</summary>
    static partial void RoutePersistence(string command, JsonElement arguments, ref Task<JsonElement>? routed)
    {
        if (command == "project_overview")
            routed = Task.Run(() => JsonSerializer.SerializeToElement(ProjectOverview.Read(StudioProject(arguments), DesktopProjects.Required(arguments, "expectedProjectId"))));
        else if (command is "begin_project_replace" or "abort_project_replace" or "append_project_field" or "append_project_value"
                 or "append_project_collection" or "complete_project_replace" or "begin_project_value" or "complete_project_value")
            routed = SaveAsync(command, arguments);
    }

    private static async Task<JsonElement> SaveAsync(string command, JsonElement arguments)
    {
        OsmWebViewProjectPersistence? handler, former = null;
        lock (SavingGate)
        {
            if (command == "begin_project_replace" && StudioProject(arguments) != savingProject)
            {
                former = saving;
                savingProject = StudioProject(arguments);
                saving = new OsmWebViewProjectPersistence(savingProject, savingProject);
            }
            handler = saving;
        }
        if (former is not null) await former.DisposeAsync();
        if (handler is null) throw new InvalidDataException("No project replacement session.");
        return await Json(Task.Run(() => handler.DispatchAsync(command, arguments)));
    }
}

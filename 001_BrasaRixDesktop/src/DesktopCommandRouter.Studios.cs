using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>
    /// The project studios' families, handed to the services their windows call, on the project
    /// the request names: freight_*, luti_*, terrain_*, activity_demand_*, worksites_*, flood_* and
    /// drainage_*, hydraulic_*, externalities_* (bound to the project as the environmental window
    /// binds them) and the Day-to-day studies (ResultsStore).
    /// </summary>
    static partial void RouteStudios(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        if (FreightService.Handles(command)) routed = Task.Run(() => FreightService.DispatchAsync(command, arguments));
        else if (LutiService.Handles(command)) routed = Task.Run(() => LutiService.DispatchAsync(command, arguments, null));
        else if (TerrainService.Handles(command)) routed = Task.Run(() => TerrainService.DispatchAsync(command, arguments));
        else if (ActivityDemandCommands.Handles(command))
            routed = Task.Run(() => ActivityDemandCommands.DispatchAsync(command, arguments, shell?.BrowserRoot ?? EvteRiaRootLocator.Find(null, null, null)));
        else if (WorksitePlanService.Handles(command)) routed = Task.Run(() => WorksitePlanService.DispatchAsync(StudioProject(arguments), command, arguments));
        else if (FloodScenarioService.Handles(command)) routed = Task.Run(() => FloodScenarioService.DispatchAsync(StudioProject(arguments), command, arguments));
        else if (HydraulicStudioWorkflow.Handles(command)) routed = Task.Run(() => HydraulicStudioWorkflow.DispatchAsync(StudioProject(arguments), command, arguments));
        else if (ExternalitiesService.Handles(command))
            routed = Task.Run(() => ExternalitiesService.DispatchAsync(command, EnvironmentalWorkspace.BoundArguments(StudioProject(arguments), arguments)));
        else if (DayToDayStudies.Handles(command)) routed = Task.Run(() => ResultsStore.DispatchAsync(StudioProject(arguments), command, arguments));
    }

    private static string StudioProject(JsonElement arguments) => DesktopProjects.Required(arguments, "projectPath");
}

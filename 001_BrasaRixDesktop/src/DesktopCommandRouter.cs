using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// What the routing needs from the main window: opening the windows that show_* names and
/// showing or hiding itself, the open workspaces, and the page for the commands its own scripts
/// carry out. Tests route without a window by passing none.
/// </summary>
internal interface IDesktopShell
{
    DesktopWorkspaces Workspaces { get; }
    /// <summary>The content host serving the page, and the EvteRia folder it serves (guided model, automatic zoning).</summary>
    Uri BaseAddress { get; }
    string BrowserRoot { get; }
    Task<JsonElement> ShowAsync(string command, JsonElement arguments);
    Task<JsonElement> SetInterfaceModeAsync(bool visible);
    Task<JsonElement> RunPageCommandAsync(string command, JsonElement arguments);
    Task<JsonElement> CloseProjectAsync(JsonElement arguments);
}

/// <summary>
/// The main window's routing of the page's native requests and of the agent pipe's commands:
/// each command goes to the dispatcher that owns it, the window commands to the shell and the
/// page-executed commands back to the page. An unknown command throws, so the caller answers
/// ok:false instead of guessing.
/// </summary>
internal static partial class DesktopCommandRouter
{
    /// <summary>Commands the page's own scripts carry out (the capabilities' desktopExclusiveCommands).</summary>
    internal static readonly HashSet<string> PageCommands = new(StringComparer.Ordinal)
    {
        "get_status", "get_workspace_safety", "save_current_workspace", "preview_design", "open_model_workspace",
        "navigate", "open_local_project", "show_peak_assignment", "list_simulation_models", "get_simulation_status",
        "run_simulation", "create_project_model", "list_study_areas", "start_study_area_model", "get_study_area_job",
        "cancel_study_area_job", "list_layers", "add_layer", "import_geojson", "set_layer_visibility", "focus_layer",
        "get_collaboration_status", "publish_project", "open_shared_project", "save_shared_version",
        "list_collaborators", "invite_collaborator", "change_collaborator_role", "remove_collaborator",
        "accept_invitation", "export_recovery_copy",
    };

    /// <summary>Window commands the main window serves as the code opens its windows (saved dynamic runs live in Results Studio).</summary>
    internal static readonly HashSet<string> WindowCommands = new(StringComparer.Ordinal)
    {
        "show_results_studio", "show_calendar_multimodal_studio", "show_externalities_studio", "show_hydraulic_studio",
        "show_flood_studio", "show_freight_studio", "show_activity_demand", "show_luti_studio", "show_matrix_studio",
        "show_terrain_studio", "show_evteria_lab", "show_choice_studio", "show_simulation_studio",
        "show_transit_simulation", "show_demand_model", "open_module", "results_present",
        "saved_dynamic_catalog", "saved_dynamic_rename", "saved_dynamic_launch", "saved_dynamic_status",
    };

    /// <summary>An agent pipe command: the desktop adapter maps it first (import_geojson_file reads its file here).</summary>
    internal static async Task<JsonElement> DispatchAgentAsync(string command, JsonElement arguments, IDesktopShell? shell)
    {
        var prepared = await BrasaRixAgentCommandAdapter.PrepareAsync(command, arguments);
        return await DispatchAsync(prepared.Command, prepared.Arguments, shell);
    }

    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement arguments, IDesktopShell? shell)
    {
        Task<JsonElement?>? native = null;
        RouteAgent(command, arguments, ref native);
        if (native is not null && await native is { } answered) return answered;
        Task<JsonElement>? routed = null;
        RouteProject(command, arguments, ref routed);
        RouteFamilies(command, arguments, shell, ref routed);
        if (routed is not null) return await routed;
        switch (command)
        {
            case "show_interface":
                return await Require(shell, command).SetInterfaceModeAsync(true);
            case "set_interface_mode":
                return await Require(shell, command).SetInterfaceModeAsync(Mode(arguments));
            case "workspace_catalog":
                return Require(shell, command).Workspaces.Catalog(WindowCommands);
            case "workspace_open":
            {
                var route = Text(arguments, "route");
                if (!WindowCommands.Contains(route)) throw new InvalidDataException("Unknown workspace route: " + route);
                return await Require(shell, command).ShowAsync(route, arguments);
            }
            case "workspace_action":
                return Require(shell, command).Workspaces.Act(Text(arguments, "sessionId"), Text(arguments, "action"));
            case "workspace_close_status":
                return Require(shell, command).Workspaces.CloseStatus(Text(arguments, "sessionId"));
            case "workspace_close_project":
                return await Require(shell, command).CloseProjectAsync(arguments);
        }
        if (WindowCommands.Contains(command)) return await Require(shell, command).ShowAsync(command, arguments);
        if (PageCommands.Contains(command)) return await Require(shell, command).RunPageCommandAsync(command, arguments);
        throw new InvalidOperationException("Unknown desktop command: " + command);
    }

    /// <summary>The native agent service (DesktopCommandRouter.Agent.cs); leaves native null while it is not in the build.</summary>
    static partial void RouteAgent(string command, JsonElement arguments, ref Task<JsonElement?>? native);

    /// <summary>Project and module-project commands (DesktopCommandRouter.Projects.cs); leaves routed null for others.</summary>
    static partial void RouteProject(string command, JsonElement arguments, ref Task<JsonElement>? routed);

    /// <summary>
    /// The dispatchers that already answer these families, first match wins; each join lives in
    /// DesktopCommandRouter.&lt;Family&gt;.cs and takes part once its dispatcher is in the build.
    /// </summary>
    private static void RouteFamilies(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        if (routed is null) RouteMatrix(command, arguments, shell, ref routed);
        if (routed is null) RouteResults(command, arguments, shell, ref routed);
        if (routed is null) RouteAssignment(command, arguments, shell, ref routed);
        if (routed is null) RouteSignalSupply(command, arguments, shell, ref routed);
        if (routed is null) RouteAutomaticAssignment(command, arguments, shell, ref routed);
        if (routed is null) RouteBaseModelNumerics(command, arguments, shell, ref routed);
        if (routed is null) RouteRoadPreparation(command, arguments, shell, ref routed);
        if (routed is null) RouteZoningInput(command, arguments, shell, ref routed);
        if (routed is null) RouteBaseModelTransit(command, arguments, shell, ref routed);
        if (routed is null) RouteStudyArea(command, arguments, shell, ref routed);
        if (routed is null) RouteTransit(command, arguments, shell, ref routed);
        if (routed is null) RouteStudios(command, arguments, shell, ref routed);
        if (routed is null) RoutePersistence(command, arguments, ref routed);
        if (routed is null) RouteRendering(command, arguments, shell, ref routed);
        // The page's serverless collaboration file operations (working and recovery copies, native peer sync).
        if (routed is null && (command is "read-working-copy" or "write-working-copy" or "export-recovery-copy" || command.StartsWith("native-", StringComparison.Ordinal)))
            routed = DesktopCollaborationFileService.DispatchAsync(command, arguments);
    }

    static partial void RouteMatrix(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);
    static partial void RouteResults(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);
    static partial void RouteAssignment(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);
    static partial void RouteSignalSupply(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);
    static partial void RouteAutomaticAssignment(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);
    static partial void RouteBaseModelNumerics(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);
    static partial void RouteRoadPreparation(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);
    static partial void RouteZoningInput(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);
    static partial void RouteBaseModelTransit(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);
    static partial void RouteStudyArea(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);
    static partial void RouteTransit(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);
    static partial void RouteStudios(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);
    static partial void RoutePersistence(string command, JsonElement arguments, ref Task<JsonElement>? routed);
    static partial void RouteRendering(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed);

    private static IDesktopShell Require(IDesktopShell? shell, string command)
        => shell ?? throw new InvalidOperationException("The desktop window is not open, so " + command + " is unavailable.");

    private static bool Mode(JsonElement arguments) => Text(arguments, "mode") switch
    {
        "visible" => true,
        "hidden" => false,
        var other => throw new InvalidDataException("The interface mode must be visible or hidden, not " + other + "."),
    };

    private static string Text(JsonElement arguments, string name)
        => arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()! : throw new InvalidDataException(name + " is required.");
}

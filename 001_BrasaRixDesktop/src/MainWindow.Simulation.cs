using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal sealed partial class MainWindow
{
    /// <summary>One Simulation Studio a project; the page's own simulation status and runs stay the live side.</summary>
    private readonly Dictionary<string, SimulationStudioWindow> simulationWindows = new(StringComparer.OrdinalIgnoreCase);

    partial void ShowSimulation(string command, JsonElement arguments, ref Task<JsonElement>? shown)
    {
        if (shown is not null) return;
        shown = command switch
        {
            "show_simulation_studio" => ShowSimulationStudioAsync(arguments),
            "show_transit_simulation" => ShowTransitSimulationAsync(arguments),
            "open_module" when DesktopProjects.Optional(arguments, "moduleType") == ModuleProjectStore.PedestrianModule => OpenPedestrianModuleAsync(arguments),
            _ => null,
        };
    }

    /// <summary>
    /// Simulation Studio bound to the page's project preconditions (expectedProjectId and
    /// expectedRevision; callers that name them projectId and revision are read the same way), on
    /// the model the caller selects.
    /// </summary>
    internal async Task<JsonElement> ShowSimulationStudioAsync(JsonElement arguments)
    {
        var binding = JsonNode.Parse(arguments.GetRawText())!.AsObject();
        binding["expectedProjectId"] ??= binding["projectId"]?.DeepClone();
        binding["expectedRevision"] ??= binding["revision"]?.DeepClone();
        var model = (string?)binding["selectedModelId"] ?? (string?)binding["module"];
        var key = (string?)binding["projectPath"] is { Length: > 0 } path ? Path.GetFullPath(path) : "";
        if (!simulationWindows.TryGetValue(key, out var window))
        {
            var session = new SimulationStudioSession(JsonSerializer.SerializeToElement(binding), RunPageCommandAsync,
                (command, args) => DesktopCommandRouter.DispatchAsync(command, args, this));
            window = new SimulationStudioWindow(host.BaseAddress, browser.CoreWebView2.Environment, session);
            simulationWindows[key] = window;
            window.Closed += (_, _) => simulationWindows.Remove(key);
            OpenWorkspace("simulation", window, key.Length > 0 ? key : null);
        }
        window.Activate();
        if (model is not null) await window.SelectModelAsync(model);
        return JsonSerializer.SerializeToElement(new { ok = true, projectPath = key, selectedModelId = model });
    }

    /// <summary>
    /// The transit page: the project's Transit Simulation window (one a project), which the
    /// Simulation Studio and Results Studio hand over to before they hide.
    /// </summary>
    internal async Task<JsonElement> ShowTransitSimulationAsync(JsonElement arguments)
    {
        var identity = await BrasaRixProjectStore.InspectAsync(ProjectPath(arguments));
        TransitSimulationWindow_GPT.ShowForProject_GPT(identity.ProjectDirectory, browser.CoreWebView2.Environment, this);
        return JsonSerializer.SerializeToElement(new { ok = true, opened = true, projectPath = identity.ProjectDirectory, mode = DesktopProjects.Optional(arguments, "mode") });
    }

    /// <summary>open_module pedestrian_microsimulation: the module project's pedestrian studio on its own local runtime.</summary>
    private async Task<JsonElement> OpenPedestrianModuleAsync(JsonElement arguments)
    {
        var store = ModuleProjectStore.ForCurrentUser();
        var (directory, manifest) = DesktopProjects.Optional(arguments, "moduleProjectPath") is { } path
            ? await store.OpenAsync(path)
            : await store.GetOrCreateDefaultAsync(ModuleProjectStore.PedestrianModule);
        var focus = await PedestrianStudioRuntime.OpenModuleAsync(directory, manifest);
        return OpenWorkspace(manifest.ModuleType, new PedestrianStudioWindow(focus, browser.CoreWebView2.Environment), directory);
    }
}

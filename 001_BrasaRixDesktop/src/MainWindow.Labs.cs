/*
 * Opens the lab studios and module lab windows for the main window's commands. ShowLabs handles
 * the freight, land-use and terrain commands synchronously and hands open_module to
 * OpenModuleAsync. That method finds the module project, picks the lab window from its manifest
 * and opens it through OpenWorkspace, keyed by module type.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal sealed partial class MainWindow
{
    /// <summary>The project studios of the labs (freight, land use, terrain) and the independent modules they open.</summary>
    partial void ShowLabs(string command, JsonElement arguments, ref Task<JsonElement>? shown)
    {
        if (shown is not null) return;
        // Read before the switch, so it is read whichever command arrives.
        var environment = browser.CoreWebView2.Environment;
        // An explicit pedestrian moduleType matches no arm here, but a pedestrian project reached
        // through moduleProjectPath is still opened below.
        shown = command switch
        {
            "show_freight_studio" => Task.FromResult(OpenWorkspace("freight", new FreightStudioWindow(ProjectPath(arguments), host.BaseAddress, environment), ProjectPath(arguments))),
            "show_luti_studio" => Task.FromResult(OpenWorkspace("luti", new LutiStudioWindow(ProjectPath(arguments), host.BaseAddress, environment), ProjectPath(arguments))),
            "show_terrain_studio" => Task.FromResult(OpenWorkspace("terrain", new TerrainStudioWindow(ProjectPath(arguments), host.BaseAddress, environment), ProjectPath(arguments))),
            // Without moduleType the module project's own manifest names the module (moduleProjectPath).
            "open_module" when DesktopProjects.Optional(arguments, "moduleType") is ModuleProjectStore.ParkingModule or ModuleProjectStore.SignalModule or ModuleProjectStore.ObservatoryModule or null
                => OpenModuleAsync(arguments),
            _ => null,
        };
    }

    /// <summary>open_module: the named module project, else the module's default project, in its lab window.</summary>
    private async Task<JsonElement> OpenModuleAsync(JsonElement arguments)
    {
        var store = ModuleProjectStore.ForCurrentUser();
        // A given moduleProjectPath wins; otherwise moduleType is required, and the default
        // project for that module is opened or created.
        var (directory, manifest) = DesktopProjects.Optional(arguments, "moduleProjectPath") is { } path
            ? await store.OpenAsync(path)
            : await store.GetOrCreateDefaultAsync(DesktopProjects.Required(arguments, "moduleType"));
        var environment = browser.CoreWebView2.Environment;
        // The manifest, not the arguments, decides the window, so a path may open any of the four
        // modules; any other type throws InvalidDataException.
        LabWindow window = manifest.ModuleType switch
        {
            ModuleProjectStore.ParkingModule => new ParkingLabWindow(directory, environment),
            ModuleProjectStore.SignalModule => new SignalLabWindow(directory, environment),
            ModuleProjectStore.ObservatoryModule => new ObservatoryLabWindow(directory, environment),
            ModuleProjectStore.PedestrianModule => new PedestrianStudioWindow(await PedestrianStudioRuntime.OpenModuleAsync(directory, manifest), environment),
            var other => throw new InvalidDataException("The module project belongs to another module: " + other),
        };
        return OpenWorkspace(manifest.ModuleType, window, directory);
    }
}

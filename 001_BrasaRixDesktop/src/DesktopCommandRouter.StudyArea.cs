using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>
    /// The guided study-area model and its steps: automatic zoning (AutomaticZoningService), the
    /// regional PBF cut, the European LAU items, and build|cancel_desktop_guided_model
    /// (GuidedModelProcess), whose worker asks for each step back through this routing.
    /// </summary>
    static partial void RouteStudyArea(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        if (AutomaticZoningService.Handles(command))
        {
            routed = AutomaticZoningService.DispatchAsync(command, arguments, shell?.BrowserRoot);
            return;
        }
        routed = command switch
        {
            "prepare_regional_pbf_study_area" => PrepareRegionalPbfAsync(arguments),
            "fetch_european_lau_items" => FetchEuropeanLauItemsAsync(arguments),
            "build_desktop_guided_model" => BuildGuidedModelAsync(arguments, Require(shell, command)),
            "cancel_desktop_guided_model" => Task.FromResult(JsonSerializer.SerializeToElement(GuidedModelProcess.Cancel(arguments))),
            _ => null,
        };
    }

    /// <summary>Cuts the region's OpenStreetMap extract (nodes, ways, relations; verified and reused when unchanged) to the study area; "update" refreshes the shared regional source.</summary>
    private static async Task<JsonElement> PrepareRegionalPbfAsync(JsonElement arguments)
        => JsonSerializer.SerializeToElement(await BrasaRixProjectStore.ImportRegionalPbfAsync(
            DesktopProjects.Required(arguments, "projectPath"), DesktopProjects.Required(arguments, "region"), arguments.GetProperty("geometry"),
            null, DesktopProjects.Optional(arguments, "sourcePolicy") == "update", CancellationToken.None, DesktopProjects.Optional(arguments, "localSourcePath")));

    private static async Task<JsonElement> FetchEuropeanLauItemsAsync(JsonElement arguments)
        => JsonSerializer.SerializeToElement(new { ok = true, result = await EuropeanLauReader.ReadAsync(arguments) });

    private static async Task<JsonElement> BuildGuidedModelAsync(JsonElement arguments, IDesktopShell shell)
        => JsonSerializer.SerializeToElement(await GuidedModelProcess.RunAsync(arguments, shell.BaseAddress, shell.BrowserRoot,
            async (step, stepArguments) => await DispatchAsync(step, stepArguments, shell), null, CancellationToken.None));
}

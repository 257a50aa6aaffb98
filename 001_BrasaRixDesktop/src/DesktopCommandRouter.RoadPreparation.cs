/*
 * Sends demand_model_prepare_road, and only that command, to ModelDemandRoadPreparation.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>demand_model_prepare_road: ModelDemandRoadPreparation.</summary>
    static partial void RouteRoadPreparation(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        // Any other command leaves routed null for the families after this one.
        if (command == "demand_model_prepare_road") routed = ModelDemandRoadPreparation.DispatchAsync(arguments);
    }
}

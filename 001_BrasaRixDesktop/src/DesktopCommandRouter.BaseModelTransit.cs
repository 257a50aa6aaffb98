/*
 * Forwards the base-model transit preparation and cancellation commands to BaseModelTransitService
 * when it claims them.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>prepare_base_model_transit(_road_reference), cancel_base_model_transit: BaseModelTransitService.</summary>
    static partial void RouteBaseModelTransit(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        // Anything it does not claim keeps routed null, so routing continues.
        if (BaseModelTransitService.Handles(command)) routed = BaseModelTransitService.DispatchAsync(command, arguments);
    }
}

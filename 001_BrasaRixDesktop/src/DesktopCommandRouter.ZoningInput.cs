/*
 * Hands the staged automatic-zoning input commands that AutomaticZoningInputStaging claims to its
 * dispatcher.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>begin|append|complete|abort_automatic_zoning_input: AutomaticZoningInputStaging.</summary>
    static partial void RouteZoningInput(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        // Other commands leave routed null, so routing moves on.
        if (AutomaticZoningInputStaging.Handles(command)) routed = AutomaticZoningInputStaging.DispatchAsync(command, arguments);
    }
}

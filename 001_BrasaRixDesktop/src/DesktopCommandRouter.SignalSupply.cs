/*
 * Forwards the signal-supply read, approach and save commands that SignalSupplyCommands_GPT
 * claims.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>assignment_supply_read|approaches|save: SignalSupplyCommands_GPT.</summary>
    static partial void RouteSignalSupply(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        // Unclaimed commands keep routed null, so RouteFamilies tries the next family.
        if (SignalSupplyCommands_GPT.Handles_GPT(command)) routed = SignalSupplyCommands_GPT.Dispatch_GPT(command, arguments);
    }
}

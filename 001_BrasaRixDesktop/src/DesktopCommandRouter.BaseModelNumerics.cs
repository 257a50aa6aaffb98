/*
 * Passes the base-model numerics commands that NativeBaseModelNumericsService claims to its
 * dispatcher.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>native_base_model_*: NativeBaseModelNumericsService.</summary>
    static partial void RouteBaseModelNumerics(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        // Only a claimed command sets routed; others fall through to later families.
        if (NativeBaseModelNumericsService.Handles(command)) routed = NativeBaseModelNumericsService.DispatchAsync(command, arguments);
    }
}

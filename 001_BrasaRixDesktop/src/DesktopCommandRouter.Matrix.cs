/*
 * Routes the matrix and demand-model commands that MatrixNativeCommands claims to its dispatcher.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>matrix_*, model_access_*, demand_model_* and assignment_demand_preview: MatrixNativeCommands.</summary>
    static partial void RouteMatrix(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        // Task.Run starts the dispatch on the thread pool, so even its synchronous part stays off
        // the caller's thread.
        if (MatrixNativeCommands.Handles(command)) routed = Task.Run(() => MatrixNativeCommands.DispatchAsync(command, arguments));
    }
}

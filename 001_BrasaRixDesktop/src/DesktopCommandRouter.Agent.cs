using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>One native agent service for the process: its behavioural jobs and choice studies outlive a request.</summary>
    private static readonly Lazy<BrasaRixNativeAgentService> Agent = new(() => new BrasaRixNativeAgentService());

    /// <summary>The native agent service answers first; a command it does not claim goes on down the routing.</summary>
    static partial void RouteAgent(string command, JsonElement arguments, ref Task<JsonElement?>? native)
        => native = TryAgentAsync(command, arguments);

    private static async Task<JsonElement?> TryAgentAsync(string command, JsonElement arguments)
    {
        var result = await Agent.Value.TryDispatchAsync(command, arguments);
        return result.Handled ? result.Result : null;
    }
}

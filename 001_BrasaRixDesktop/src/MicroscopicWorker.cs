using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>
/// Runs a micro subnetwork simulation as the worker of its run: the run is dispatched again inside
/// the worker flow, where <see cref="IsWorker"/> holds, and the simulation reads its frozen input
/// and writes its result file beside it.
/// </summary>
internal static class MicroscopicWorker
{
    private static readonly AsyncLocal<bool> Worker = new();

    internal static bool IsWorker => Worker.Value;

    internal static Task<JsonElement> DispatchAsync(string path, JsonElement args) => Task.Run(() =>
    {
        Worker.Value = true;
        return MicroscopicSubnetworks.DispatchAsync(path, "subnetwork_run", args);
    });

    internal static async Task<JsonObject> RunAsync(string path, string input, string output)
    {
        var plan = JsonNode.Parse(await File.ReadAllTextAsync(input))!.AsObject();
        var result = await Task.Run(() => MicroscopicSubnetworkSimulation.SimulateWorker(plan, null, path));
        DynamicPerformanceStore.SaveState(path, Path.GetDirectoryName(Path.GetFullPath(output))!, result);
        await File.WriteAllTextAsync(output, result.ToJsonString());
        return result;
    }
}

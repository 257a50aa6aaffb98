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
        string directory = Path.GetDirectoryName(Path.GetFullPath(output))!, binary = Path.Combine(directory, "trajectories.bin");
        using var trajectories = new MicroscopicTrajectories.Writer(binary);
        var result = await Task.Run(() => MicroscopicSubnetworkSimulation.SimulateWorker(plan, trajectories, path));
        // The trajectories are sampled by the run's map (SavedSimulationPlayback).
        trajectories.Complete(); result["trajectory"] = MicroscopicTrajectories.Describe(path, binary);
        DynamicPerformanceStore.SaveState(path, directory, result);
        await File.WriteAllTextAsync(output, result.ToJsonString());
        return result;
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.AssignmentContract_GPT;

namespace BrasaRix.Desktop;

/// <summary>
/// Native commands of the static road assignment: the method catalogue, the peak-period run
/// through the assignment worker, the saved runs and their link results, and the automatic
/// assignment jobs.
/// </summary>
internal static partial class AssignmentNativeCommands
{
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The saved runs (catalogue, peak run, link results) and the automatic assignment jobs join
    /// in their own parts of this class.
    /// </summary>
    static partial void HandlesRuns(string command, ref bool handled);
    static partial void DispatchRuns(string command, JsonElement args, ref Task<JsonElement>? reply);
    static partial void HandlesAutomatic(string command, ref bool handled);
    static partial void DispatchAutomatic(string command, JsonElement args, ref Task<JsonElement>? reply);

    internal static bool Handles(string command)
    {
        bool handled = command == "assignment_methods";
        HandlesRuns(command, ref handled);
        HandlesAutomatic(command, ref handled);
        return handled;
    }

    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
        if (command == "assignment_methods") return Methods();
        Task<JsonElement>? reply = null;
        DispatchRuns(command, args, ref reply);
        DispatchAutomatic(command, args, ref reply);
        return reply is not null ? await reply : throw new ArgumentException("Unknown assignment command: " + command);
    }

    /// <summary>The project folder, under the name each caller uses for it.</summary>
    static string ProjectPath(JsonElement args)
    {
        foreach (var name in new[] { "projectPath", "path", "project" })
            if (args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
                return value.GetString()!;
        throw new ArgumentException("projectPath is required.");
    }

    static JsonElement Methods()
    {
        var catalog = JsonSerializer.SerializeToNode(AssignmentMethods_GPT.Catalog_GPT(), JsonOptions)!.AsObject();
        var recommended = catalog["recommended"]!;
        var bush = catalog["bushDefaults"]!;
        catalog["methods"] = catalog["algorithms"]!.DeepClone();
        catalog["defaults"] = new JsonObject
        {
            ["algorithm"] = recommended["algorithm"]!.DeepClone(),
            ["maxIterations"] = recommended["maxIterations"]!.DeepClone(),
            ["profile"] = bush["profile"]!.DeepClone(),
            ["workers"] = bush["workers"]!.DeepClone(),
            ["gapTolerance"] = bush["gapTolerance"]!.DeepClone(),
            ["maxSeconds"] = bush["maxSeconds"]!.DeepClone(),
            ["periodHours"] = 2
        };
        return JsonSerializer.SerializeToElement(new JsonObject { ["ok"] = true, ["catalog"] = catalog }, JsonOptions);
    }
}

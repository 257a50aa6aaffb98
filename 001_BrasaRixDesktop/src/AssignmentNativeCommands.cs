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
        // The assignment dialog and the stochastic checks read the stochastic part of the
        // catalogue under their own names: the managed and Torch surfaces, the option
        // definitions, the named Logit variants, the distance-dispersion solvers and the default
        // residual target.
        var managed = catalog["managedSolvers"]!;
        catalog["managedAssignment"] = new JsonObject
        {
            ["path"] = managed["marker"]!.DeepClone(), ["link"] = managed["markerLink"]!.DeepClone(), ["maxIterations"] = managed["maxIterations"]!.DeepClone(),
            ["solvers"] = new JsonArray(managed["names"]!.AsArray().Select(solver => (JsonNode)new JsonObject
                { ["id"] = solver!["value"]!.DeepClone(), ["name"] = solver["label"]!.DeepClone(), ["advanced"] = solver["bomAdvanced"]!.DeepClone() }).ToArray())
        };
        catalog["torchLogit"] = new JsonObject { ["algorithms"] = catalog["torchSharp"]!["versions"]!.DeepClone(), ["maxIterations"] = catalog["torchSharp"]!["maxIterations"]!.DeepClone() };
        catalog["stochasticOptions"] = catalog["managedSolverDefinitions"]!.DeepClone();
        catalog["logitSelector"] = new JsonArray(catalog["stochasticPortfolio"]!.AsArray().Select(variant => (JsonNode)new JsonObject
        {
            ["id"] = variant!["id"]!.DeepClone(), ["name"] = variant["name"]!.DeepClone(), ["algorithm"] = variant["surface"]!.DeepClone(),
            ["solver"] = variant["solver"]?.DeepClone(), ["alternatives"] = variant["options"]!.DeepClone()
        }).ToArray());
        catalog["distanceDispersion"] = new JsonObject { ["solvers"] = catalog["tailoredOptions"]!["adaptiveContraction"]!.DeepClone() };
        catalog["variantDefaults"] = new JsonObject { ["residualTolerance"] = catalog["stochasticPerception"]!["residualTolerance"]!.DeepClone() };
        return JsonSerializer.SerializeToElement(new JsonObject { ["ok"] = true, ["catalog"] = catalog }, JsonOptions);
    }
}

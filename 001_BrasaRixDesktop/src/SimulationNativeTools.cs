/*
 * Routes simulation tool commands for a project on disk. DispatchAsync first checks that the
 * caller's expected project id and revision match the stored project, then picks one operation
 * from SimulationToolContract by mode, action and whether the command writes. It puts the checked
 * path and identity into the parameters and sends them to transit studies, static assignment
 * sessions or ResultsStore. PublishStaticAsync takes a finished static calculation and builds a
 * completed result from a catalog cut down to its run, plus that run's convergence data.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.SimulationTools;
using BrasaRix.TransitOperations;

namespace BrasaRix.Desktop;

internal static class SimulationNativeTools
{
    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
        // The full path is used both to inspect the project and as the projectPath passed on.
        var path = Path.GetFullPath(MatrixNativeCommands.Required(args, "projectPath"));
        var identity = await BrasaRixProjectStore.InspectAsync(path);
        // A missing property throws, and a mismatch in either id or revision stops the command
        // before anything runs.
        if (args.GetProperty("expectedProjectId").GetString() != identity.ProjectId
            || args.GetProperty("expectedRevision").GetInt64() != identity.Revision)
            throw new InvalidOperationException("The project changed. Refresh simulation identity and settings.");
        var mode = MatrixNativeCommands.Required(args, "mode");
        var action = MatrixNativeCommands.Required(args, "action");
        // Only "simulation_configure" counts as a write; any other command name is handled as a
        // read.
        var writes = command == "simulation_configure";
        var operations = SimulationToolContract.Operations.Where(entry => SimulationToolContract.MatchesMode(entry, mode));
        // A read with action "options" lists the mode's operations instead of running one; with no
        // matching operations it falls through and fails below.
        if (!writes && action == "options" && operations.Any()) return JsonSerializer.SerializeToElement(new
        {
            mode,
            operations = operations.Select(entry => new { action = entry.Action, arguments = entry.Arguments, writes = entry.Writes })
        });
        // Throws if no entry matches, and SingleOrDefault also throws if two entries match the
        // same action and write flag.
        var operation = operations.SingleOrDefault(entry => entry.Action == action && entry.Writes == writes)
            ?? throw new InvalidDataException("Unsupported simulation operation for this mode.");
        var parameters = args.TryGetProperty("parameters", out var values)
            ? JsonNode.Parse(values.GetRawText())!.AsObject()
            : [];
        // These overwrite any caller-supplied values, so later steps receive the checked path and
        // identity.
        parameters["projectPath"] = path;
        parameters["expectedProjectId"] = identity.ProjectId;
        parameters["expectedRevision"] = identity.Revision;
        if (operation.Command == "transit_study")
        {
            parameters["mode"] = mode;
            // "run" becomes "start"; every other action is passed through unchanged.
            parameters["operation"] = action == "run" ? "start" : action;
            return SimulationStudies.Element(await SimulationStudies.TransitAsync(path, parameters));
        }
        if (operation.Command == "study_static_run")
        {
            // Only checks that the fingerprint is present; its value is not used here.
            MatrixNativeCommands.Required(SimulationStudies.Element(parameters), "expectedStudyFingerprint");
            var calculated = await StaticAssignmentSessions.RunAsync(path, parameters);
            // DeepClone is needed because a JsonNode can belong to only one parent.
            return SimulationStudies.Element(new JsonObject { ["ok"] = true, ["study"] = calculated["study"]!.DeepClone(), ["run"] = calculated["run"]!.DeepClone(), ["response"] = calculated["response"]!.DeepClone() });
        }
        // The pattern reads as mode being "dynamic" or "micro", so dynamic and micro writes must
        // carry expectedSourceKey.
        if (writes && mode is "dynamic" or "micro")
            MatrixNativeCommands.Required(SimulationStudies.Element(parameters), "expectedSourceKey");
        var result = await ResultsStore.DispatchAsync(path, operation.Command, SimulationStudies.Element(parameters));
        if (action == "catalog" && mode is "dynamic" or "micro")
        {
            // Removes source.features only from a copy of the catalog; with no source object
            // nothing is removed.
            var copy = JsonNode.Parse(result.GetRawText())!.AsObject();
            (copy["source"] as JsonObject)?.Remove("features");
            return SimulationStudies.Element(copy);
        }
        return result;
    }

    internal static async Task<JsonObject> PublishStaticAsync(string path, JsonElement calculated)
    {
        // Only an explicit false ok fails, and the whole response becomes the message; a missing
        // ok passes.
        if (calculated.TryGetProperty("ok", out var status) && status.ValueKind == JsonValueKind.False)
            throw new InvalidOperationException(calculated.GetRawText());
        var catalog = JsonNode.Parse((await ResultsStore.DispatchAsync(path, "catalog", SimulationStudies.Element(new JsonObject()))).GetRawText())!.AsObject();
        var result = calculated.GetProperty("result");
        // Uses result.runId if present, otherwise result.assignmentRunId.
        var runId = (result.TryGetProperty("runId", out var routeRun)
            ? routeRun
            : result.GetProperty("assignmentRunId")).GetString()!;
        // Leaves the catalog's runs as a one-element array with the matching run; First throws if
        // it is absent.
        catalog["runs"] = new JsonArray(((JsonArray)catalog["runs"]!).First(run => run!["runId"]!.GetValue<string>() == runId)!.DeepClone());
        // Convergence is requested with the identity read from the catalog just fetched.
        var convergence = await ResultsStore.DispatchAsync(path, "convergence", SimulationStudies.Element(new JsonObject
        {
            ["expectedProjectId"] = catalog["projectId"]!.DeepClone(),
            ["expectedRevision"] = catalog["projectRevision"]!.DeepClone(),
            ["runId"] = runId
        }));
        return new JsonObject
        {
            ["catalog"] = catalog,
            ["convergence"] = JsonNode.Parse(convergence.GetRawText()),
            ["response"] = JsonNode.Parse(calculated.GetRawText()),
            ["state"] = "completed"
        };
    }
}

/*
 * Routes the five Results Studio commands to the results store, using the required project path
 * taken from the arguments. The analysis command first runs the store's catalog step, then awaits
 * the caller's capture delegate and passes its result to the store for capture.
 */
using System.IO;
using System.Text.Json;

namespace BrasaRix.Desktop;

// Additive native Results commands. Existing Traffic and matrix handlers stay
// independent of the result database.
internal static class ResultsNativeCommands
{
    /// <summary>
    /// Callers test this before dispatching; any other name reaching DispatchAsync throws
    /// InvalidDataException.
    /// </summary>
    internal static bool Handles(string command)=>command is
        "results_catalog" or "results_convergence" or "results_map" or
        "results_analysis" or "results_save_corridor";

    internal static async Task<JsonElement> DispatchAsync(string command,
        JsonElement arguments,Func<Task<JsonElement>> captureAnalysis)
    {
        // Read before the switch, so a missing project path fails for every command.
        var projectPath=MatrixNativeCommands.Required(arguments,"projectPath");
        return command switch{
            "results_catalog"=>await ResultsStore.DispatchAsync(projectPath,"catalog",
                arguments),
            "results_convergence"=>await ResultsStore.DispatchAsync(projectPath,
                "convergence",arguments),
            "results_map"=>await ResultsStore.DispatchAsync(projectPath,"map",arguments),
            "results_save_corridor"=>await ResultsStore.DispatchAsync(projectPath,
                "save_corridor",arguments),
            "results_analysis"=>await CaptureAnalysisAsync(projectPath,arguments,
                captureAnalysis),
            _=>throw new InvalidDataException("Unknown Results Studio command.")
        };
    }

    private static async Task<JsonElement> CaptureAnalysisAsync(string projectPath,
        JsonElement arguments,Func<Task<JsonElement>> captureAnalysis)
    {
        // The catalog result is discarded; the call only has to complete before the capture
        // delegate runs.
        await ResultsStore.DispatchAsync(projectPath,"catalog",arguments);
        return await ResultsStore.CaptureAnalysisAsync(projectPath,
            await captureAnalysis());
    }
}

using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>results_*: ResultsNativeCommands; a missing analysis snapshot is captured by the open Results Studio through the shell.</summary>
    static partial void RouteResults(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        if (ResultsNativeCommands.Handles(command))
            routed = ResultsNativeCommands.DispatchAsync(command, arguments, () => Require(shell, command).ShowAsync("results_analysis", arguments));
    }

    /// <summary>
    /// The live analysis of Results Studio's default producer, which MainWindow answers for
    /// results_analysis: a timestamp with no arcs or turns, so the capture returns the newest
    /// saved snapshot.
    /// </summary>
    internal static Task<JsonElement> LiveResultsAnalysisAsync() => Task.FromResult(JsonSerializer.SerializeToElement(new
        { generated = DateTime.UtcNow.ToString("O"), arcs = (object?)null, turns = (object?)null }));
}

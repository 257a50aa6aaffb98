/*
 * Runs critical-link analyses and OD traces, each kind one at a time, and loads cached analysis
 * reports after checking their size, structure and checksum. DispatchAsync picks a gate by command
 * and refuses a second concurrent request of the same kind rather than queuing it. It reports
 * progress through a simulation activity until AnalyzeAsync finishes or fails.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using System.Security.Cryptography;

namespace BrasaRix.Desktop;

internal static partial class CriticalLinks
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    // Destination view does not select links and must remain usable during a
    // critical-link analysis.
    private static readonly SemaphoreSlim OdGate = new(1, 1);

    internal static bool Handles(string command) =>
        command is "critical_link_analyze" or "assignment_od_trace";

    internal static async Task<JsonElement> DispatchAsync(string path, string command, JsonElement args)
    {
        var destinationOnly = command == "assignment_od_trace";
        var gate = destinationOnly ? OdGate : Gate;
        // A zero timeout makes a busy gate fail at once with a localized message instead of
        // waiting.
        if (!await gate.WaitAsync(0))
            throw new InvalidOperationException(StudioLocalization.Text(
                destinationOnly ? "Loading OD flows…" : "A link analysis is already running."));
        using var activity = SimulationActivity.Begin(
            destinationOnly ? "Loading OD flows…" : "Critical link analysis");
        try
        {
            var result = await Task.Run(() => AnalyzeAsync(path, args, destinationOnly));
            activity.Complete("Completed");
            return result;
        }
        catch (Exception exception)
        {
            activity.Fail(exception);
            throw;
        }
        finally
        {
            // Releasing in finally means a failed analysis does not block later requests.
            gate.Release();
        }
    }

    internal static JsonObject ReadCached(string path)
    {
        // Reparse points and files over 256 MiB are rejected before any content is read.
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)
         || new FileInfo(path).Length > 268_435_456)
            throw new InvalidDataException("Link analysis cache exceeds supported report size or is not a regular file.");
        var cache = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        var value = cache?["result"] as JsonObject;
        if (value is null || value["schema"]?.ToString() != "brasarix.critical-links/2"
            || value["members"] is not JsonArray || value["odPairs"] is not JsonArray
            || !long.TryParse(value["revision"]?.ToString(), out _))
            throw new InvalidDataException("Invalid link analysis report structure.");
        var expected = cache!["sha256"]?.ToString();
        // The stored sha256 is compared with a hash of the result re-serialized as compact JSON,
        // not with a hash of the raw file bytes.
        if (expected != WithinDayStaticSource.Hash(Encoding.UTF8.GetBytes(
            value.ToJsonString())))
            throw new InvalidDataException("Link analysis checksum mismatch.");
        return value;
    }
}

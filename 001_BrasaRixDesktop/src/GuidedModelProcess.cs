/*
 * Runs the guided model worker for one runId, relays its native command requests through dispatch
 * and returns the value of its final result message. The run's cancellation source is kept in a
 * static table so that Cancel can reach it. The request file and the worker's log live in a
 * temporary folder that is deleted when the run ends. Cancellation kills the worker's process
 * tree, which ends the output loop.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>
/// Runs build_desktop_guided_model: the guided-construction "model" worker builds the study-area
/// model step by step and asks the desktop for each native step. The worker writes one JSON object
/// a line on stdout: {"type":"request","id","command","arguments"} asks for a native command, which
/// goes through the caller's dispatch and is answered on stdin as {"id","ok","value"} or
/// {"id","ok":false,"error"}; {"type":"progress",...} reports progress; {"type":"result","value"}
/// ends the run. One run a project; cancel_desktop_guided_model stops it by runId.
/// </summary>
internal static class GuidedModelProcess
{
    /// <summary>
    /// Maps each active runId to its linked cancellation source; TryAdd in RunAsync rejects a
    /// second run with the same id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> Runs = new(StringComparer.Ordinal);

    internal static async Task<object> RunAsync(JsonElement args, Uri baseAddress, string browserRoot, Func<string, JsonElement, Task<object>> dispatch,
        IProgress<BrasaRixProjectWriteProgress>? progress, CancellationToken token)
    {
        // A string runId is checked by ValidateRunId; otherwise the id is "guided-" followed by 32
        // hex digits.
        string runId = args.TryGetProperty("runId", out var id) && id.ValueKind == JsonValueKind.String ? AutomaticZoningService.ValidateRunId(id.GetString()!) : "guided-" + Guid.NewGuid().ToString("N");
        // Linked so that either the caller's token or Cancel stops the run.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A duplicate runId is rejected before any folder or process is created.
        if (!Runs.TryAdd(runId, cancellation)) throw new InvalidOperationException("This guided model run is already active.");
        // The project folder must stay empty until the worker creates the project, so the request
        // and log live in a private temporary folder.
        string folder = Directory.CreateTempSubdirectory("brasarix-guided-").FullName;
        var watch = Stopwatch.StartNew();
        try
        {
            string request = Path.Combine(folder, "request.json");
            // The original arguments are wrapped under "guided", beside the runId and the base
            // address the worker is to use.
            await File.WriteAllTextAsync(request, new JsonObject { ["runId"] = runId, ["baseAddress"] = baseAddress.ToString(), ["guided"] = JsonNode.Parse(args.GetRawText()) }.ToJsonString(), cancellation.Token);
            var start = GuidedConstructionWorker.Resolve("model", browserRoot).StartInfo(folder, "--request", request);
            start.RedirectStandardInput = true;
            using var process = Process.Start(start) ?? throw new InvalidOperationException("Cannot start the guided model worker.");
            // Cancelling kills the whole process tree, which closes stdout and ends the read loop.
            // An InvalidOperationException from a process that is already gone is ignored.
            using var stop = cancellation.Token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } });
            // Stderr is read at the same time as stdout so that a full stderr pipe cannot stall
            // the worker.
            var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
            JsonNode? result = null;
            // The loop reads without a token until end of stream; cancellation stops it through
            // the kill above.
            while (await process.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A line that is not a JSON object ends the run with an error.
                var message = JsonNode.Parse(line) as JsonObject ?? throw new InvalidDataException("The guided model worker wrote an invalid message.");
                // Messages of any other type are ignored.
                switch (message["type"]?.GetValue<string>())
                {
                    case "request":
                    {
                        // The reply echoes a clone of the id, because a node cannot belong to two
                        // parents.
                        JsonObject reply = new() { ["id"] = message["id"]?.DeepClone() };
                        try
                        {
                            // Once the run is cancelled, this throws OperationCanceledException.
                            // The filter below does not catch it, so the whole run ends instead of
                            // replying.
                            cancellation.Token.ThrowIfCancellationRequested();
                            // Missing arguments are sent as an empty object. A missing command
                            // throws and is answered with ok false.
                            var value = await dispatch(message["command"]!.GetValue<string>(), JsonSerializer.SerializeToElement(message["arguments"] ?? new JsonObject()));
                            reply["ok"] = true; reply["value"] = JsonSerializer.SerializeToNode(value);
                        }
                        catch (Exception error) when (error is not OperationCanceledException) { reply["ok"] = false; reply["error"] = error.Message; }
                        await process.StandardInput.WriteLineAsync(reply.ToJsonString());
                        // The reply is flushed at once because the worker waits for it.
                        await process.StandardInput.FlushAsync();
                        break;
                    }
                    case "progress":
                        progress?.Report(new(message["phase"]?.GetValue<string>() ?? "guided-model", message["message"]?.GetValue<string>() ?? "",
                            message["completed"]?.GetValue<long>(), message["total"]?.GetValue<long>(), watch.Elapsed.TotalSeconds));
                        break;
                    case "result":
                        // If the worker writes several result messages, the last one wins.
                        result = message["value"]?.DeepClone();
                        break;
                }
            }
            // The wait takes no token, so the exit code can still be read after a kill.
            await process.WaitForExitAsync(CancellationToken.None);
            // A cancelled run surfaces as cancellation, not as a build failure.
            cancellation.Token.ThrowIfCancellationRequested();
            // A non-zero exit or a missing result message fails the run with the worker's trimmed
            // stderr.
            if (process.ExitCode != 0 || result is null) throw new InvalidOperationException("The guided model build failed: " + (await errors).Trim());
            return JsonSerializer.SerializeToElement(result);
        }
        finally
        {
            Runs.TryRemove(runId, out _);
            // The temporary folder is always deleted, together with the request and the log.
            Directory.Delete(folder, true);
        }
    }

    internal static object Cancel(JsonElement args)
    {
        // An absent or non-string runId is passed to ValidateRunId as the empty string.
        string runId = AutomaticZoningService.ValidateRunId(args.TryGetProperty("runId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString()! : "");
        bool requested = Runs.TryGetValue(runId, out var run);
        // An unknown runId is not an error; it only reports cancellationRequested false.
        if (requested) run!.Cancel();
        return new { ok = true, runId, cancellationRequested = requested };
    }
}

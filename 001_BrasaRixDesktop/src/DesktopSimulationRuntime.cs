/*
 * Serves the desktop simulation endpoint and prepares the files the browser client reads. Settings
 * points the client's api_url at a same-origin path. BrowserScript wraps the client's
 * manual-server recovery branches in an app.config.desktop !== true check. ExecuteAsync checks the
 * method, the Origin header and the operation, then runs one worker executable at a time under a
 * shared semaphore. It pipes the request body into the worker's standard input and streams spaces
 * while the worker runs. The worker's standard output is then relayed as the JSON body, or
 * rewritten into a DesktopSimulationError shape if it has a top-level error property.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace BrasaRix.Desktop;

internal static class DesktopSimulationRuntime
{
    /// <summary>
    /// Settings writes this relative path into api_url, so the client posts to the same host that
    /// served the page; the tests expect exactly this value.
    /// </summary>
    internal const string ApiRoot = "/brasarix/simulation/";
    /// <summary>
    /// Shared by every request with a single permit, so only one worker process runs at a time;
    /// later requests wait until the running request's cleanup releases it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    internal static string Settings(string json)
    {
        // The root must be a JSON object with an app_specs object; otherwise this throws instead
        // of returning the settings unchanged, because the null-forgiving operators only silence
        // warnings.
        var root = JsonNode.Parse(json)!.AsObject();
        root["app_specs"]!["api_url"] = ApiRoot;
        return root.ToJsonString();
    }

    internal static string BrowserScript(string source, bool dynamic)
    {
        // The text to find differs between the two script shapes: the dynamic script tests
        // rawResponse, and the static one tests response and opens a block.
        var preempted = dynamic
            ? "if (rawResponse?.error && typeof tryOpenCustomProtocolCompat"
            : "if (response?.error) {\n    const opened = tryOpenCustomProtocolCompat";
        // Each replacement is the found text with the desktop check prepended, so
        // tryOpenCustomProtocolCompat is only reached when the page is not in desktop mode.
        var server = dynamic
            ? "if (app.config.desktop !== true && rawResponse?.error && typeof tryOpenCustomProtocolCompat"
            : "if (app.config.desktop !== true && response?.error) {\n    const opened = tryOpenCustomProtocolCompat";
        // Line endings are normalised first because the static snippet contains a \n and would not
        // match a file saved with CRLF.
        source = source.Replace("\r\n", "\n");
        // A missing snippet throws rather than passing the script through, so an edited client
        // script fails loudly instead of keeping its recovery branch.
        if (!source.Contains(preempted, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The desktop simulation recovery contract changed.");
        }
        source = source.Replace(preempted, server, StringComparison.Ordinal);
        // Dynamic scripts have only the one branch; static scripts also have a TypeError check on
        // the parsed json, which gets the same guard.
        if (dynamic) { return source; }
        if (!source.Contains("if (json?.error?.name === \"TypeError\")", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The desktop static simulation recovery contract changed.");
        }
        return source.Replace("if (json?.error?.name === \"TypeError\")", "if (app.config.desktop !== true && json?.error?.name === \"TypeError\")", StringComparison.Ordinal);
    }

    internal static async Task ExecuteAsync(HttpContext context)
    {
        // Only POST and OPTIONS are accepted; any other method gets 405 with no body.
        if (context.Request.Method != HttpMethods.Post &&
            context.Request.Method != HttpMethods.Options)
        {
            context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            return;
        }
        var origin = context.Request.Headers.Origin.ToString();
        if (!string.IsNullOrWhiteSpace(origin) &&
            !string.Equals(origin.TrimEnd('/'), $"{context.Request.Scheme}://{context.Request.Host}", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        // This runs after the origin check, so OPTIONS from another origin is refused as well; a
        // same-origin OPTIONS is only told that POST is allowed.
        if (context.Request.Method == HttpMethods.Options)
        {
            context.Response.Headers.Allow = "POST";
            context.Response.StatusCode = StatusCodes.Status204NoContent;
            return;
        }
        // The operation is the query key ending in '?', with that '?' trimmed. If no key ends in
        // '?', the default pair's null Key sends it to the raw query string without its leading
        // '?'. For ?BuildAndDynamicallyAssignNetwork the fallback yields
        // BuildAndDynamicallyAssignNetwork.
        var operation = context.Request.Query.FirstOrDefault(query => query.Key.EndsWith("?", StringComparison.Ordinal))
            .Key?.TrimEnd('?') ?? context.Request.QueryString.Value?.TrimStart('?') ?? "";
        // Unsupported names get 400 with the JSON error body before the gate is taken, so they
        // never wait behind a running worker.
        if (!SimulationServerContract.Supports(operation))
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await Failure(context, "The requested operation is not authored by the ModelCity simulation server.");
            return;
        }

        // If the client disconnects while waiting, this throws without holding the gate.
        await Gate.WaitAsync(context.RequestAborted);
        // The worker is started from the wwwroot/BrasaRix folder with the operation and the
        // wwwroot path as arguments; all three streams are redirected so the body can be piped in
        // and the answer read back.
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "wwwroot",
                "BrasaRix", "DesktopSimulationWorker.exe"))
            {
                ArgumentList = { operation, Path.Combine(AppContext.BaseDirectory, "wwwroot") },
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, CreateNoWindow = true
            }
        };
        // Without the worker file Start would throw, so this returns 503 instead; the gate is
        // released by hand because the try/finally that normally releases it has not begun.
        if (process.StartInfo.FileName is not { Length: > 0 } executable || !File.Exists(executable))
        {
            Gate.Release();
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }
        process.Start();
        var heartbeat = new CancellationTokenSource();
        // A client disconnect kills the worker and its child processes; InvalidOperationException
        // is ignored for a process that exits between the check and Kill.
        using var cancellation = context.RequestAborted.Register(() =>
        {
            try { if (!process.HasExited) { process.Kill(entireProcessTree: true); } }
            catch (InvalidOperationException) { }
        });
        // Both output pipes start draining before the input is written, so a worker writing
        // heavily to either pipe cannot stall on a full buffer.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        var stream = context.Response.BodyWriter.AsStream();
        context.Response.ContentType = "application/json";
        try
        {
            using var request = new StreamReader(context.Request.Body);
            // The whole request body is forwarded, then stdin is closed so the worker sees end of
            // input.
            await process.StandardInput.WriteAsync(await request.ReadToEndAsync(context.RequestAborted));
            process.StandardInput.Close();
            // Each pass writes and flushes one space, which starts the 200 response; JSON allows
            // leading whitespace, so the client can still parse the body. heartbeat is only
            // cancelled in finally, so the wait normally ends on exit; a client abort is not
            // caught and escapes.
            while (!process.HasExited)
            {
                await stream.WriteAsync(" "u8.ToArray(), context.RequestAborted);
                await stream.FlushAsync(context.RequestAborted);
                try { await process.WaitForExitAsync(heartbeat.Token); }
                catch (OperationCanceledException) when (!context.RequestAborted.IsCancellationRequested) { }
            }
            // If the client has left, the kill callback has already ended the worker, and throwing
            // here skips writing to the closed response.
            context.RequestAborted.ThrowIfCancellationRequested();
            var text = await output;
            _ = await errors;
            // The worker's stdout must be one JSON document; anything else throws JsonException
            // after the response has already started.
            using var json = JsonDocument.Parse(text);
            // A string error becomes code unchanged, and any other value becomes its raw JSON
            // text; for example {"error":42} gives code "42".
            if (json.RootElement.TryGetProperty("error", out var error))
            {
                // The heartbeat may already have started the JSON response, so the error goes to its
                // body as the worker's answer would.
                await JsonSerializer.SerializeAsync(stream, new Dictionary<string, object>
                {
                    ["error"] = new Dictionary<string, string>
                    {
                        ["name"] = "DesktopSimulationError",
                        ["code"] = error.ValueKind == JsonValueKind.String ? error.GetString()! : error.GetRawText(),
                        ["message"] = StudioLocalization.Text("#Simulation failed!")
                    }
                }, cancellationToken: context.RequestAborted);
                return;
            }
            // On success the worker's own text follows the heartbeat spaces, re-encoded as UTF-8.
            await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text), context.RequestAborted);
        }
        finally
        {
            // Cleanup order: end any pending heartbeat wait, wait for the worker to exit, dispose
            // it, and only then release the gate, so the next request cannot overlap a worker that
            // is still running.
            heartbeat.Cancel();
            using (heartbeat) { try { await process.WaitForExitAsync(); } catch (OperationCanceledException) { } }
            using (process) { }
            Gate.Release();
        }
    }

    /// <summary>
    /// Writes the same error shape as the worker-error path, through WriteAsJsonAsync; it is only
    /// called before the response has started.
    /// </summary>
    private static Task Failure(HttpContext context, string code)
    {
        return context.Response.WriteAsJsonAsync(new Dictionary<string, object>
        {
            ["error"] = new Dictionary<string, string>
            {
                ["name"] = "DesktopSimulationError",
                ["code"] = code,
                ["message"] = StudioLocalization.Text("#Simulation failed!")
            }
        }, context.RequestAborted);
    }
}

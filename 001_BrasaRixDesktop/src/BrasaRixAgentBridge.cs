/*
 * Runs a background loop that serves one client at a time on a named pipe. It reads
 * newline-terminated JSON requests and hands each command and its arguments to the dispatch
 * delegate given at construction. Each request gets exactly one JSON response line carrying
 * requestId, ok, and either data or error. Start launches the loop once; DisposeAsync cancels the
 * shared token, waits for the loop to finish, and only then disposes the token source.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

// Serves line-delimited JSON agent requests over a named pipe restricted to the current user.
internal sealed class BrasaRixAgentBridge : IAsyncDisposable
{
    internal const string PipeName = "BrasaRix.Agent.v1";
    private static readonly JsonSerializerOptions RequestJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private readonly Func<string, JsonElement, Task<JsonElement>> dispatch;
    private readonly string pipeName;
    private readonly CancellationTokenSource cancellation = new();
    private Task? runTask;

    internal BrasaRixAgentBridge(Func<string, JsonElement, Task<JsonElement>> dispatch, string pipeName = PipeName)
    {
        this.dispatch = dispatch;
        this.pipeName = string.IsNullOrWhiteSpace(pipeName)
            ? throw new ArgumentException("The agent pipe name is required.", nameof(pipeName))
            : pipeName;
    }

    /// <summary>
    /// The ??= turns repeat calls into no-ops instead of starting a second loop, and Task.Run keeps
    /// Start from blocking its caller.
    /// </summary>
    internal void Start() => runTask ??= Task.Run(() => RunAsync(cancellation.Token));

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // A new server stream is created for each connection, and only one instance of the
            // name exists at a time, so clients are served one after another.
            var pipe = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken);
                try { await ServeClientAsync(pipe, cancellationToken); }
                catch (IOException)
                {
                    // A short-lived helper may disconnect before the next request; keep listening.
                }
            }
            finally { await pipe.DisposeAsync(); }
        }
    }

    private async Task ServeClientAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        // leaveOpen leaves disposal of the pipe to the finally in RunAsync. AutoFlush sends each
        // response line to the client as soon as it is written.
        using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        while (pipe.IsConnected && !cancellationToken.IsCancellationRequested)
        {
            string? line = await reader.ReadLineAsync(cancellationToken);
            if (line is null) return;
            // The size is counted in UTF-8 bytes. An oversized line is never parsed, so its error
            // carries a null requestId, and the connection keeps reading.
            if (Encoding.UTF8.GetByteCount(line) > 1024 * 1024)
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(new { requestId = (string?)null, ok = false, error = "The agent request exceeds the 1 MiB maximum." }));
                continue;
            }
            AgentBridgeRequest? request = null;
            try
            {
                request = JsonSerializer.Deserialize<AgentBridgeRequest>(line, RequestJsonOptions);
                if (request is null || string.IsNullOrWhiteSpace(request.Command))
                    throw new JsonException("The agent request has no command.");
                // This second limit is counted in characters and is waived for commands that
                // ChoiceToolContract.Handles accepts. It runs after parsing so the error can echo
                // the requestId.
                if (line.Length > 256 * 1024 && !ChoiceToolContract.Handles(request.Command))
                    throw new JsonException("The agent request exceeds the 256 KiB limit.");
                // A request without an arguments property parses as Undefined. It is replaced with
                // an empty object {} so dispatch always receives an element.
                JsonElement arguments = request.Arguments.ValueKind == JsonValueKind.Undefined
                    ? JsonSerializer.SerializeToElement(new { })
                    : request.Arguments;
                JsonElement data = await dispatch(request.Command, arguments);
                await writer.WriteLineAsync(JsonSerializer.Serialize(new { requestId = request.RequestId, ok = true, data }));
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(new { requestId = request?.RequestId, ok = false, error = exception.Message }));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await cancellation.CancelAsync();
        if (runTask is not null)
        {
            // The loop ends by throwing OperationCanceledException, which is swallowed here.
            try { await runTask; }
            catch (OperationCanceledException) { }
        }
        cancellation.Dispose();
    }
}

/*
 * Runs one Python script (terrain or externalities) as a child process that speaks line-delimited
 * JSON: each request is one stdin line, answered by optional progress lines and then one ok/result
 * or error line. Stderr is drained from startup so the child cannot block on a full pipe, and its
 * text is reported if stdout closes. Calls should not overlap, since every request reads the same
 * stdout stream.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal sealed class TerrainWorker : IAsyncDisposable
{
    private readonly Process process;
    private readonly Task<string> errors;
    internal TerrainWorker(string script = "terrain.py")
    {
        var runtime = Path.Combine(AppContext.BaseDirectory, "TerrainRuntime");
        // The environment variable wins, then the bundled python.exe; runtime.json's pythonPath is
        // consulted whenever the chosen file is missing.
        var python = Environment.GetEnvironmentVariable("BRASARIX_TERRAIN_PYTHON");
        if (string.IsNullOrWhiteSpace(python))
            python = Path.Combine(runtime, "python", "python.exe");
        if (!File.Exists(python) && File.Exists(Path.Combine(runtime, "runtime.json")))
            python = JsonNode.Parse(File.ReadAllText(Path.Combine(runtime, "runtime.json")))?["pythonPath"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(python) || !File.Exists(python))
            throw new InvalidOperationException("The local terrain runtime is not configured. Install Desktop/TerrainRuntime requirements and configure BRASARIX_TERRAIN_PYTHON or TerrainRuntime/runtime.json.");
        var startInfo = new ProcessStartInfo(python)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        if (script != "terrain.py" && script != "externalities.py")
            throw new InvalidDataException("Unknown environment worker.");
        // -u disables Python's output buffering so each reply line reaches ReadLineAsync as soon
        // as it is written.
        startInfo.ArgumentList.Add("-u"); startInfo.ArgumentList.Add(Path.Combine(runtime, script));
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        process = Process.Start(startInfo) ?? throw new IOException("Could not start the terrain runtime.");
        errors = process.StandardError.ReadToEndAsync();
    }

    internal async Task<JsonElement> RequestAsync(
        object request, Action<JsonElement>? progress = null, CancellationToken token = default)
    {
        // Cancellation kills the whole process tree; the token-aware read or the check after the
        // loop then reports it as cancellation instead of a runtime failure.
        using var registration = token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } });
        await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request));
        await process.StandardInput.FlushAsync(token);
        while (await process.StandardOutput.ReadLineAsync(token) is {} line)
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.TryGetProperty("progress", out _)) { progress?.Invoke(root.Clone()); continue; }
            if (!root.GetProperty("ok").GetBoolean())
                throw new InvalidDataException(root.GetProperty("error").GetString());
            return root.GetProperty("result").Clone();
        }
        token.ThrowIfCancellationRequested();
        throw new IOException("Terrain runtime stopped: " + await errors);
    }

    public async ValueTask DisposeAsync()
    {
        // Closing stdin signals end of input; a child still running after three seconds is killed
        // with its descendants.
        try { if (!process.HasExited) { process.StandardInput.Close(); await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); } }
        catch (TimeoutException) { process.Kill(true); }
        finally { process.Dispose(); }
    }
}

/*
 * Supplies the platform-waiting section of a simulation report. If the report already has
 * pedestrian movement stocks, a copy of its section comes back. Otherwise a worker executable is
 * run with --platform-waiting, and its output is cached in a temp folder. The cache key is built
 * from SHA-256 digests of result.json and the worker's dll. On a missing worker, a failed run, the
 * wrong schema or a handled exception, the fallback comes back instead: the report's own section,
 * or a placeholder marked unavailable.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class TransitPlatformWaiting_GPT
{
    internal static async Task<JsonObject> Read_GPT(string folder, JsonObject report)
    {
        var existing = report["platformWaiting"] as JsonObject;
        if (existing?["pedestrianMovements"]?["stocks"] != null) return existing.DeepClone().AsObject();
        var result = report["platformWaiting"]?.DeepClone().AsObject() ?? new JsonObject { ["schema"] = "brasarix-platform-waiting/1", ["available"] = false };
        var executable = TransitSimulationService_GPT.Worker_GPT();
        if (!File.Exists(executable)) return result;
        try
        {
            var requestPath = Path.Combine(folder, "result.json");
            // Two 64-character hex digests are joined, so a change to either the results file or
            // the worker gives a new cache entry.
            var identity = Digest_GPT(requestPath) + Digest_GPT(Path.ChangeExtension(executable, ".dll"));
            var cacheDirectory = Path.Combine(Path.GetTempPath(), "BrasaRix", "transit-platform-waiting"); Directory.CreateDirectory(cacheDirectory);
            var cachePath = Path.Combine(cacheDirectory, $"{identity}.json"); if (File.Exists(cachePath)) return JsonNode.Parse(await File.ReadAllTextAsync(cachePath))!.AsObject();
            // Random names keep concurrent calls from overwriting each other's temporary files.
            string requestJson = Path.Combine(cacheDirectory, $"{Guid.NewGuid():N}.json"), output = Path.Combine(cacheDirectory, $"{Guid.NewGuid():N}.json");
            try
            {
                await File.WriteAllTextAsync(requestJson, report.ToJsonString());
                var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
                foreach (var argument in new[] { "--platform-waiting", Path.Combine(folder, "input.json"), requestJson, output }) start.ArgumentList.Add(argument);
                using var process = Process.Start(start) ?? throw new IOException();
                // Both streams are drained before waiting, so a full pipe buffer cannot stall the
                // child.
                var stdout = process.StandardOutput.ReadToEndAsync(); var stderr = process.StandardError.ReadToEndAsync();
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                try { await process.WaitForExitAsync(timeout.Token); } catch (OperationCanceledException)
                {
                    // Kill(true) ends the whole process tree. The rethrown cancellation is caught
                    // below, and the fallback is returned.
                    if (!process.HasExited) process.Kill(true);
                    await process.WaitForExitAsync(); throw;
                }
                await stdout; await stderr;
                if (process.ExitCode != 0 || !File.Exists(output)) return result;
                var values = JsonNode.Parse(await File.ReadAllTextAsync(output))!.AsObject();
                if (values["schema"]?.ToString() != "brasarix-platform-waiting/1") return result;
                // If another call already cached the same identity, the move fails and is ignored,
                // and this output is deleted in the finally block.
                try { File.Move(output, cachePath); } catch (IOException) when (File.Exists(cachePath)) { }
                return values;
            }
            finally { if (File.Exists(output)) File.Delete(output); if (File.Exists(requestJson)) File.Delete(requestJson); }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or OperationCanceledException or JsonException) { return result; }
    }
    /// <summary>
    /// Returns the uppercase hex SHA-256 of the whole file. A missing file throws
    /// FileNotFoundException, which the caller's IOException filter handles.
    /// </summary>
    internal static string Digest_GPT(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }
}

/*
 * Runs an external Node script that traces walking connections for one archived frequency run and
 * returns its JSON, or null. ReadAsync finds the Node executable and script, asks FindArchive for
 * the archive folder, and writes the requested connections to a temporary file. It then passes the
 * script, the runtime folder, archive, input and that file to Node. The child is given 75 seconds,
 * and its output must have a set shape. FindArchive accepts a folder only when its manifest
 * matches the project id, revision, run id and input digest. Missing files, timeouts, non-zero
 * exits, malformed output and the listed exception types all give null, and the temporary file is
 * removed in every case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop
{
    /// <summary>
    /// Runs only the local route-following model that belongs to the already archived
    /// frequency input. The native host owns the selected archive, so neither the controller,
    /// bridge, project nor browser can redirect this evidence step to another run.
    /// </summary>
    internal static class FrequencyWalkingTrace_GPT
    {
        internal static async Task<JsonObject> ReadAsync(BrasaRixProjectIdentity project,
            string runId, string input, string digest, JsonArray connections)
        {
            string runtime = AppContext.BaseDirectory;
            // The environment variable, when set, replaces the bundled node.exe path.
            string node = Environment.GetEnvironmentVariable(
                "BRASARIX_TRANSIT_NODE") ??
                Path.Combine(runtime, "NodeRuntime", "node.exe");
            string script = Path.Combine(runtime, "TransitPreparation_GPT",
                "frequency-walking-trace_GPT.cjs");
            // Nothing is written when the executable or the script is absent.
            if (!File.Exists(node) || !File.Exists(script))
                return null;
            // The GUID makes the name unique; FileMode.CreateNew throws IOException if it exists
            // anyway, which ends in null.
            string selection = Path.Combine(Path.GetTempPath(),
                "brasarix-walking-trace-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                // Searched before the selection file is written, so no temp file is created when
                // no run matches.
                string archive = FindArchive(project, runId, digest);
                if (archive is null)
                    return null;
                await using (var file = new FileStream(selection, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                    await JsonSerializer.SerializeAsync(file, connections);
                var start = new ProcessStartInfo(node)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                // ArgumentList passes each value as its own argument, in this order: script,
                // runtime, archive, input, selection.
                foreach (string value in new[] { script, runtime, archive, input, selection })
                    start.ArgumentList.Add(value);
                using var process = Process.Start(start);
                if (process is null)
                    return null;
                // Both streams are drained concurrently before waiting, so a full pipe cannot
                // stall the child while the exit is awaited.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(75));
                bool timedOut = false;
                try { await process.WaitForExitAsync(deadline.Token); }
                catch (OperationCanceledException) { timedOut = true; }
                if (timedOut)
                {
                    // Kills the whole process tree, then waits without a token so ExitCode can be
                    // read.
                    if (!process.HasExited)
                        process.Kill(true);
                    await process.WaitForExitAsync();
                }
                // Standard error is drained and discarded.
                await error;
                // A timed-out run returns null even if it produced an exit code of zero.
                if (deadline.IsCancellationRequested || process.ExitCode != 0)
                    return null;
                // The output must be an object with a walkingLines array and a
                // missingWalkingConnections value of 0 or more. An absent value, or -1, gives
                // null.
                if (JsonNode.Parse(await output) is not JsonObject result ||
                    result["walkingLines"] is not JsonArray ||
                    result["missingWalkingConnections"]?.GetValue<int>() is not >= 0)
                    return null;
                return result;
            }
            catch (Exception exception) when (exception is
                IOException or UnauthorizedAccessException or JsonException or
                InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                return null;
            }
            finally
            {
                // Runs on every path, including early returns after the file was written.
                if (File.Exists(selection))
                    File.Delete(selection);
            }
        }

        static string FindArchive(BrasaRixProjectIdentity project, string runId, string digest)
        {
            // The search root is reports/automatic-assignment, resolved under the project
            // directory through Contained_GPT.
            string parent = TransitSimulationService_GPT.Contained_GPT(
                project.ProjectDirectory, "reports/automatic-assignment");
            if (!Directory.Exists(parent))
                return null;
            foreach (string directory in Directory.EnumerateDirectories(parent))
            {
                // Only folders named as a 32-digit GUID ("N" format) holding both walking files
                // are considered.
                if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _) ||
                    !File.Exists(Path.Combine(directory, "walking-input.json")) ||
                    !File.Exists(Path.Combine(directory, "walking-output.json")))
                    continue;
                // A missing manifest, or a missing or mistyped property, skips this folder instead
                // of ending the search.
                try
                {
                    using var manifest = JsonDocument.Parse(File.ReadAllText(
                        Path.Combine(directory, "manifest.json")));
                    var root = manifest.RootElement;
                    // The project id and source revision must match exactly.
                    if (root.GetProperty("projectId").GetString() != project.ProjectId ||
                        root.GetProperty("sourceRevision").GetInt64() != project.Revision)
                        continue;
                    // A stage matches on run id, method transit_frequency and state saved, with
                    // the digest compared case-insensitively. The first matching folder in
                    // enumeration order wins.
                    foreach (JsonElement stage in root.GetProperty("stages").EnumerateArray())
                        if (stage.TryGetProperty("runId", out var candidate) &&
                            candidate.GetString() == runId &&
                            stage.GetProperty("method").GetString() == "transit_frequency" &&
                            stage.GetProperty("state").GetString() == "saved" &&
                            string.Equals(stage.GetProperty("inputSha256").GetString(), digest,
                                StringComparison.OrdinalIgnoreCase))
                            return directory;
                }
                catch (Exception exception) when (exception is IOException or
                    UnauthorizedAccessException or KeyNotFoundException or JsonException or
                    InvalidOperationException or FormatException)
                { }
            }
            // No folder matched.
            return null;
        }
    }
}

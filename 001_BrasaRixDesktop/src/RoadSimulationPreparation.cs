/*
 * Prepares a road simulation by running an external Node process on a snapshot of a project, and
 * checks that the project's id and revision match the study both before and after the run. It
 * writes a snapshot and a request file into a fresh scenario folder and starts the process with
 * those paths. It waits up to thirty minutes and then parses the prepared JSON. The temporary
 * files are deleted whether the run succeeds or fails.
 */
namespace BrasaRix.Desktop;

using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

internal static class RoadSimulationPreparation
{
    internal static Task<JsonObject> PrepareAsync(string path, JsonObject study,
        string sharedRoot, CancellationToken token) =>
        Task.Run(async () =>
        {
            var before = await BrasaRixProjectStore.InspectAsync(path, token);
            // The study must carry projectId and sourceRevision; the null-forgiving access throws
            // if either is missing.
            if (before.ProjectId != study["projectId"]!.GetValue<string>()
                || before.Revision != study["sourceRevision"]!.GetValue<long>())
                throw new InvalidOperationException("The project changed before simulation preparation.");
            // Each call gets its own GUID-named folder, so concurrent preparations never share
            // files.
            var work = TransitSimulationService_GPT.Contained_GPT(path,
                Path.Combine("scenarios", "road-preparation", Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(work);
            var snapshot = Path.Combine(work, "model.json");
            var requestPath = Path.Combine(work, "request.json");
            var resultPath = Path.Combine(work, "prepared.json");
            try
            {
                await BrasaRixProjectStore.WriteSimulationSnapshotAsync(before, snapshot, token);
                await File.WriteAllTextAsync(requestPath,
                    new JsonObject
                    {
                        ["project"] = new JsonObject
                        {
                            ["projectPath"] = before.ProjectDirectory,
                            ["expectedProjectId"] = before.ProjectId,
                            ["expectedRevision"] = before.Revision
                        },
                        ["settings"] = study["settings"]!.DeepClone(),
                        ["kind"] = study["kind"]!.DeepClone()
                    }.ToJsonString(), token);
                // The environment variable, when set, replaces the bundled runtime.
                var runtime = Environment.GetEnvironmentVariable("BRASARIX_TRANSIT_NODE")
                    ?? Path.Combine(AppContext.BaseDirectory, "NodeRuntime", "node.exe");
                var info = new ProcessStartInfo(runtime)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardError = true, RedirectStandardOutput = true,
                    WorkingDirectory = work
                };
                // This passes half the available memory in MiB, clamped to 1024–24576. For
                // example, 16 GiB is 17179869184 / 2097152 = 8192.
                info.ArgumentList.Add(
                    "--max-old-space-size=" + Math.Clamp(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 2097152L, 1024L, 24576L));
                foreach (var item in new[]
                {
                    Path.Combine(AppContext.BaseDirectory, "RoadSimulationProcess.cjs"),
                    sharedRoot, requestPath, snapshot, resultPath
                }) info.ArgumentList.Add(item);
                using var process = Process.Start(info)
                    ?? throw new IOException("Could not start road preparation.");
                using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
                cancel.CancelAfter(TimeSpan.FromMinutes(30));
                // Both streams are read before waiting, so the child cannot stall on a full pipe
                // buffer.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                try { await process.WaitForExitAsync(cancel.Token); }
                catch (OperationCanceledException ex)
                {
                    // On timeout or caller cancellation the whole process tree is killed. The code
                    // then waits for exit and drains both streams, and rethrows with the original
                    // stack.
                    if (!process.HasExited) process.Kill(true);
                    await process.WaitForExitAsync(CancellationToken.None);
                    await error; await output;
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                }
                await output;
                // A nonzero exit code makes the error text from standard error the exception
                // message.
                if (process.ExitCode != 0) throw new InvalidDataException(await error);
                // A second inspection rejects results when the project was edited while the
                // process ran.
                var after = await BrasaRixProjectStore.InspectAsync(path, token);
                if (after.ProjectId != before.ProjectId || after.Revision != before.Revision)
                    throw new InvalidOperationException("The project changed during simulation preparation.");
                await using var file = File.OpenRead(resultPath);
                return (await JsonNode.ParseAsync(file, cancellationToken: token))!.AsObject();
            }
            finally
            {
                foreach (var file in new[] { snapshot, requestPath, resultPath })
                    if (File.Exists(file)) File.Delete(file);
                // The folder is removed only when empty, so any extra files the process left keep
                // it in place.
                if (Directory.Exists(work) && !Directory.EnumerateFileSystemEntries(work).Any())
                    Directory.Delete(work);
            }
        }, token);
}

/*
 * Runs an external Python workflow script for two commands, scenario preparation and the outer
 * demand loop, and turns its JSON output into typed results. Each entry point checks its inputs
 * and the project's identity and revision, then creates a fresh folder. ExecuteAsync writes
 * request.json there, starts Python on the script with the request and output paths, and streams
 * progress from standard output. It then parses the output file, and the caller checks its
 * contract string. The whole run holds ActivityDemandService.ComputationGate. A converged loop is
 * passed on to ActivityDemandService.RunAsync with a hash of its summary.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class ActivityDemandWorkflow
{
    internal static async Task<ActivityDemandScenario> PrepareAsync(
        string projectPath, string evteRiaRoot, ActivityDemandPreparation settings, CancellationToken token = default,
        IProgress<string>? progress = null, string? expectedProjectId = null, long? expectedRevision = null)
    {
        // Each range is inclusive: zones 4–128, population factor 1–1000, telework share 0–1. The
        // IsFinite check is needed because NaN fails both `< 0` and `> 1` and would otherwise pass
        // the pattern test.
        if (settings.ZoneCount is < 4 or > 128 || settings.PopulationFactor is < 1 or > 1000 ||
            !double.IsFinite(settings.TeleworkShare) || settings.TeleworkShare is < 0 or > 1)
            throw new ArgumentException("Dimensioni o quota di telelavoro non valide.");
        var project = await BrasaRixProjectStore.InspectAsync(projectPath, default);
        // The check runs only when an expected project id is given; a matching id with a different
        // revision also throws.
        if (expectedProjectId is not null && (project.ProjectId != expectedProjectId || project.Revision != expectedRevision))
            throw new InvalidOperationException("The project changed before the ABM job started.");
        // Each call gets its own GUID-named folder, so repeated preparations never overwrite each
        // other's request or output files.
        string folder = NewFolder(project.ProjectDirectory, "scenarios");
        JsonElement result = await ExecuteAsync(new
        { command = "prepare", project = project.ProjectDirectory, projectId = project.ProjectId, revision = project.Revision, evteRiaRoot,
          node = NodeExecutable(), zoneCount = settings.ZoneCount, populationFactor = settings.PopulationFactor,
          teleworkShare = settings.TeleworkShare }, folder, "scenario.json", token, progress);
        // The script must echo this exact contract name; any other response is rejected before its
        // fields are read.
        if (result.GetProperty("contract").GetString() != "activity-demand.native-scenario.v1")
            throw new InvalidDataException("Unexpected scenario response.");
        // The snapshot path is fixed to input_snapshot.json inside the new folder, so the script
        // is expected to write that file there. The bbox keeps whatever number of values the
        // script returned.
        return new(Path.Combine(folder, "input_snapshot.json"), result.GetProperty("persons").GetInt32(),
            result.GetProperty("zones").GetInt32(), [.. result.GetProperty("suggestedAssignmentBbox").EnumerateArray().Select(v => v.GetDouble())]);
    }

    internal static async Task<ActivityDemandLoopOutcome> RunLoopAsync(
        string projectPath, string evteRiaRoot, string inputPath, double[]? bbox,
        ActivityDemandLoopControls controls, CancellationToken token = default, IProgress<string>? progress = null,
        string? expectedProjectId = null, long? expectedRevision = null)
    {
        // Iterations must be 2–100 and relaxation in (0, 1]; relaxation 1 passes, 0 fails.
        // IsFinite rejects NaN, which every comparison treats as false.
        if (controls.MaxIterations is < 2 or > 100 || !double.IsFinite(controls.Relaxation) ||
            controls.Relaxation <= 0 || controls.Relaxation > 1 || controls.Seed < 0)
            throw new ArgumentException("Usa 2–100 iterazioni e un rilassamento maggiore di zero e non superiore a uno.");
        // The bbox order is west, south, east, north. [7.5, 45.0, 7.8, 45.2] passes, while [7.8,
        // 45.0, 7.5, 45.2] fails because west ≥ east, so a box crossing the ±180 meridian cannot
        // be given. A null bbox skips the check and is sent as null.
        if (bbox is not null && (bbox.Length != 4 || bbox.Any(x => !double.IsFinite(x)) || bbox[0] >= bbox[2] || bbox[1] >= bbox[3] ||
            bbox[0] < -180 || bbox[2] > 180 || bbox[1] < -90 || bbox[3] > 90))
            throw new ArgumentException("Limiti dell’area non validi: ovest, sud, est, nord.");
        var project = await BrasaRixProjectStore.InspectAsync(projectPath, default);
        if (expectedProjectId is not null && (project.ProjectId != expectedProjectId || project.Revision != expectedRevision))
            throw new InvalidOperationException("The project changed before the ABM job started.");
        inputPath = ActivityDemandService.Contained(project.ProjectDirectory, inputPath);
        // The macro engine path is resolved before the folder is created, so a missing engine
        // leaves no empty loop folder behind.
        string macro = Executable("BRASARIX_ACTIVITY_MACRO_WORKER",
            Path.Combine(AppContext.BaseDirectory, "ActivityDemandRuntime", "Macro", "DynamicAssignment.DemandBridge_GPT.exe"),
            "Il motore macro non è disponibile in questa installazione.");
        string folder = NewFolder(project.ProjectDirectory, "loops");
        JsonElement result = await ExecuteAsync(new
        { command = "loop", project = project.ProjectDirectory, projectId = project.ProjectId, revision = project.Revision, evteRiaRoot,
          node = NodeExecutable(), assignment = macro, inputSnapshot = inputPath, bbox,
          controls = new { maxIterations = controls.MaxIterations, relaxation = controls.Relaxation, seed = controls.Seed } },
          folder, "workflow.json", token, progress);
        // The script must also report that it checked the project revision itself; otherwise the
        // whole result is rejected.
        if (result.GetProperty("contract").GetString() != "activity-demand.native-loop.v1" || !result.GetProperty("projectRevisionVerified").GetBoolean())
            throw new InvalidDataException("Unexpected loop response.");
        JsonElement summary = result.GetProperty("summary");
        string status = summary.GetProperty("status").GetString()!;
        MatrixStoreRun? canonical = null;
        // Both the status string and the boolean flag must agree before the canonical matrix run
        // is produced.
        if (status == "Converged" && summary.GetProperty("converged").GetBoolean())
        {
            // finalDemand is a path relative to the loop folder; Contained is applied to the
            // combined path.
            string finalFolder = ActivityDemandService.Contained(folder, Path.Combine(folder, result.GetProperty("finalDemand").GetString()!));
            // The recorded artifact location is relative to the project directory, so it remains
            // meaningful if the project folder is moved.
            string loopDirectory = Path.GetRelativePath(project.ProjectDirectory, folder);
            // The hash is taken over the bytes of summary.json on disk, in lowercase hex. This
            // ties the canonical run to that exact file.
            byte[] summaryBytes = await File.ReadAllBytesAsync(Path.Combine(folder, "loop", "summary.json"), token);
            canonical = await ActivityDemandService.RunAsync(project.ProjectDirectory, Path.Combine(finalFolder, "input_snapshot.json"),
                Path.Combine(finalFolder, "result.json"), token, progress,
                outerLoop: ActivityDemandService.Json(new
                {
                    summary,
                    artifacts = loopDirectory,
                    summarySha256 = Convert.ToHexStringLower(SHA256.HashData(summaryBytes))
                }));
        }
        // canonical stays null for any status other than a confirmed convergence, such as a loop
        // that stopped at its iteration limit.
        return new(status, summary.GetProperty("iterations").GetInt32(), folder, canonical);
    }

    private static string NewFolder(string project, string kind)
    {
        // The "N" format yields 32 hex digits without hyphens, giving a flat folder name under
        // demand/native-abm/<kind>.
        string folder = ActivityDemandService.Contained(project, Path.Combine(project, "demand", "native-abm", kind, Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static string Executable(string variable, string bundled, string message)
    {
        // A set environment variable always wins. If it points to a relative or missing file, the
        // call throws instead of falling back to the bundled copy.
        string path = Environment.GetEnvironmentVariable(variable) ?? bundled;
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path)) throw new InvalidOperationException(message);
        return path;
    }

    private static string NodeExecutable() => Executable("BRASARIX_ACTIVITY_NODE",
        Path.Combine(AppContext.BaseDirectory, "NodeRuntime", "node.exe"),
        "La preparazione della rete ABM richiede il runtime di rete configurato nell’installazione.");

    private static async Task<JsonElement> ExecuteAsync(object request, string folder, string outputName, CancellationToken token, IProgress<string>? progress)
    {
        // The gate is taken before any file is written and released in the finally block,
        // including on every failure path.
        await ActivityDemandService.ComputationGate.WaitAsync(token);
        try
        {
        string requestPath = Path.Combine(folder, "request.json");
        await File.WriteAllTextAsync(requestPath, ActivityDemandService.Json(request).GetRawText(), token);
        string python = Environment.GetEnvironmentVariable("BRASARIX_ACTIVITY_PYTHON") ?? BehaviouralRuntimeConfiguration.Load(AppContext.BaseDirectory).PythonExecutable;
        if (!Path.IsPathFullyQualified(python) || !File.Exists(python)) throw new InvalidDataException("ABM Python runtime is not configured.");
        string script = Path.Combine(AppContext.BaseDirectory, "ActivityDemandRuntime", "native_workflow.py");
        var startInfo = new ProcessStartInfo(python) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(script)! };
        // Passing arguments through ArgumentList avoids manual quoting of paths with spaces. -B
        // stops Python from writing .pyc files beside the script.
        foreach (string argument in new[] { "-B", script, requestPath, Path.Combine(folder, outputName) }) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Cannot start ABM workflow.");
        // The linked source fires on either the caller's cancellation or the fifteen-minute limit;
        // the caller's token tells the two apart later.
        using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(token);
        watchdog.CancelAfter(TimeSpan.FromMinutes(15));
        // Both pipes are drained from the start, so a child that fills its stdout or stderr buffer
        // cannot stall while WaitForExitAsync waits.
        Task output = ProgressAsync(process.StandardOutput, progress);
        Task<string> error = ErrorAsync(process.StandardError);
        try { await process.WaitForExitAsync(watchdog.Token); }
        catch (OperationCanceledException ex) { ExceptionDispatchInfo captured = ExceptionDispatchInfo.Capture(ex);
            // Kill(true) also ends child processes the script started, such as the Node or macro
            // engine.
            if (!process.HasExited) process.Kill(true);
            await process.WaitForExitAsync(CancellationToken.None);
            await Task.WhenAll(output, error);
            // No token is passed here because the caller's token may already be cancelled, and the
            // state file must still be written.
            await File.WriteAllTextAsync(Path.Combine(folder, "workflow-state.json"),
                ActivityDemandService.Json(new { status = token.IsCancellationRequested ? "Cancelled" : "TimeLimit", converged = false }).GetRawText());
            // A watchdog expiry becomes a TimeoutException; a caller cancellation is rethrown with
            // its original stack trace.
            if (!token.IsCancellationRequested) throw new TimeoutException("ABM workflow exceeded its fifteen-minute limit.");
            captured.Throw();
        }
        await output;
        string failure = await error;
        if (process.ExitCode != 0)
        {
            await File.WriteAllTextAsync(Path.Combine(folder, "workflow-state.json"),
                ActivityDemandService.Json(new { status = "Failed", converged = false, error = failure }).GetRawText(), token);
            throw new InvalidDataException($"ABM workflow failed: {failure}");
        }
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(folder, outputName), token));
        // The element is cloned because the document that owns its memory is disposed when the
        // method returns.
        return document.RootElement.Clone();
        }
        finally { ActivityDemandService.ComputationGate.Release(); }
    }

    private static async Task ProgressAsync(StreamReader reader, IProgress<string>? progress)
    {
        // Each stdout line is treated as one JSON object. Lines that are not JSON, or that lack
        // the expected fields, are skipped without ending the read loop.
        while (await reader.ReadLineAsync() is { } line)
        {
            try
            {
                using var json = JsonDocument.Parse(line);
                var value = json.RootElement;
                if (value.TryGetProperty("iteration", out var iteration))
                    progress?.Report($"Ciclo {iteration.GetInt32()}: scarto dei tempi {value.GetProperty("max_undamped_skim_gap_min").GetDouble():0.000} minuti; assegnazione {value.GetProperty("inner_status").GetString()}.");
                else if (value.TryGetProperty("stage", out var stage))
                    progress?.Report(stage.GetString() == "network" ?
                        "Lettura delle zone e calcolo dei tempi sulla rete del progetto…" :
                        "Preparazione dell’area di assegnazione e avvio del ciclo esterno…");
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException) { }
        }
    }

    private static async Task<string> ErrorAsync(StreamReader reader)
    {
        var result = new StringBuilder();
        char[] buffer = new char[4096];
        int read;
        // Reading continues after the cap so the child never blocks on a full stderr pipe. With
        // 4096-character reads, the third read appends only 3808 characters, since 12,000 − 8192 =
        // 3808, and later reads are discarded.
        while ((read = await reader.ReadAsync(buffer)) > 0)
            if (result.Length < 12_000) result.Append(buffer, 0, Math.Min(read, 12_000 - result.Length));
        return result.ToString();
    }
}

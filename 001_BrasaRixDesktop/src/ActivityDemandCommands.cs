/*
 * Handles the ABM activity-demand commands for a project. Every call first checks that the
 * caller's project id and revision still match the project on disk. Job status, cancel, scenario
 * preview, published-result lookup and catalog are answered straight away. Prepare, generate, loop
 * and import start a background task that is recorded in a process-wide job table, and the call
 * returns that job's status at once. Each job's state is written and read only under that job's
 * own lock. The test class runs the commands end to end against a real project.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// Dispatcher for the nine activity-demand commands; all members are static, so the job table is
/// shared by every project opened in the process.
/// </summary>
internal static class ActivityDemandCommands
{
    /// <summary>
    /// Jobs keyed by a 32-hex-digit GUID; this class never removes entries, so the 200 cap below
    /// counts finished, failed and cancelled jobs as well as running ones.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Job> Jobs = new();
    /// <summary>
    /// Makes the "no running job in this project" check and the insert one atomic step; the
    /// concurrent dictionary alone would let two simultaneous starts both pass the check.
    /// </summary>
    private static readonly object StartLock = new();

    internal static bool Handles(string command) => command is "activity_demand_catalog" or "activity_demand_prepare" or "activity_demand_generate" or "activity_demand_scenario" or "activity_demand_loop" or "activity_demand_job" or "activity_demand_cancel" or "activity_demand_import" or "activity_demand_result";

    /// <summary>
    /// Returns a JSON element for every command; for job-starting commands it returns before the
    /// work is done, and the caller polls with activity_demand_job.
    /// </summary>
    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args, string evteRiaRoot)
    {
        if (!Handles(command)) throw new InvalidDataException("Unknown activity demand operation.");
        // A mismatched project id or revision throws InvalidOperationException before any work
        // starts; the test relies on this type to detect the stale-request rejection.
        var project = await BrasaRixProjectStore.InspectAsync(MatrixNativeCommands.Required(args, "projectPath"));
        if (MatrixNativeCommands.Required(args, "expectedProjectId") != project.ProjectId || args.GetProperty("expectedRevision").GetInt64() != project.Revision)
            throw new InvalidOperationException("The project changed; refresh its identity and revision.");
        if (command is "activity_demand_job" or "activity_demand_cancel")
        {
            var id = MatrixNativeCommands.Required(args, "jobId");
            // A job is visible only to requests for the same project id and directory (directory
            // compared ignoring case); ids from a previous session are unknown because the table
            // lives only in memory.
            if (!Jobs.TryGetValue(id, out var existing) || existing.ProjectId != project.ProjectId || !string.Equals(existing.ProjectPath, project.ProjectDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Unknown ABM job in this application session and project; persisted results remain in the catalog.");
            lock (existing.Sync)
            {
                // Cancel only signals a running job; a job that already completed, failed or was
                // cancelled is reported unchanged, so a late cancel cannot undo a publication.
                if (command == "activity_demand_cancel" && existing.State == "running") existing.Cancellation.Cancel();
                return Status(id, existing);
            }
        }
        if (command == "activity_demand_scenario")
        {
            // A relative inputPath is resolved against the project directory; the descriptor is
            // expected as scenario.json in the same folder as the snapshot.
            string input = ActivityDemandService.Contained(project.ProjectDirectory, Path.GetFullPath(MatrixNativeCommands.Required(args, "inputPath"), project.ProjectDirectory));
            var metadataPath = ActivityDemandService.Contained(project.ProjectDirectory, Path.Combine(Path.GetDirectoryName(input)!, "scenario.json"));
            // FileInfo.Length throws if scenario.json is missing; a descriptor over 1,048,576
            // bytes (1 MiB) is rejected before it is read.
            if (Path.GetFileName(input) != "input_snapshot.json" || new FileInfo(metadataPath).Length > 1_048_576) throw new InvalidDataException("Choose a prepared ABM scenario.");
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(metadataPath));
            var root = document.RootElement;
            // Both the contract string and the source project_id must match, so a scenario copied
            // from another project is refused.
            if (root.GetProperty("contract").GetString() != "activity-demand.native-scenario.v1" || root.GetProperty("source").GetProperty("project_id").GetString() != project.ProjectId) throw new InvalidDataException("Scenario does not belong to this project.");
            // Preview only: nothing is executed, and stale is true when the descriptor's source
            // revision differs from the project's current revision, for example 7 against 9.
            return ActivityDemandService.Json(new { ok = true, scenarioPath = Path.GetRelativePath(project.ProjectDirectory, input), persons = root.GetProperty("persons"), zones = root.GetProperty("zones"), facilities = root.GetProperty("facilities"), controls = root.GetProperty("controls"), suggestedAssignmentBbox = root.GetProperty("suggestedAssignmentBbox"), inputSha256 = root.GetProperty("inputSha256"), sourceRevision = root.GetProperty("source").GetProperty("revision"), stale = root.GetProperty("source").GetProperty("revision").GetInt64() != project.Revision, properModeChoice = false, message = "Descriptor preview only; execution revalidates input and network hashes. The suggested area is not applied automatically." });
        }
        if (command == "activity_demand_result")
        {
            var catalog = await MatrixStore.CatalogAsync(project.ProjectDirectory);
            string id = MatrixNativeCommands.Required(args, "runId");
            // SingleOrDefault also throws if two catalog runs match the id; only runs whose report
            // carries an activityDemand section count as ABM runs.
            var found = catalog.Runs.SingleOrDefault(r => r.RunId == id && r.ProjectId == project.ProjectId && r.Report.HasValue && r.Report.Value.TryGetProperty("activityDemand", out _)) ?? throw new InvalidDataException("Unknown published ABM run in this project.");
            var payload = found.Report!.Value.GetProperty("activityDemand");
            // outerLoop is reported only when it is a JSON object; any other kind, or its absence,
            // yields null in the response.
            JsonElement? loop = payload.TryGetProperty("outerLoop", out var loopPayload) && loopPayload.ValueKind == JsonValueKind.Object ? loopPayload : null;
            // Only aggregate sections of the report are returned; the two personRecords flags are
            // constant false, and matrixId repeats the run id.
            return ActivityDemandService.Json(new { ok = true, runId = id, sourceRevision = found.SourceRevision, stale = found.SourceRevision != project.Revision, published = true, summary = payload.GetProperty("summary"), export = payload.GetProperty("export"), artifacts = payload.GetProperty("artifacts"), hashes = payload.GetProperty("hashes"), source = payload.GetProperty("source"), outerLoop = loop is null ? null : new { status = loop.Value.GetProperty("summary").GetProperty("status"), converged = loop.Value.GetProperty("summary").GetProperty("converged"), iterations = loop.Value.GetProperty("summary").GetProperty("iterations"), artifacts = loop.Value.GetProperty("artifacts"), summarySha256 = loop.Value.GetProperty("summarySha256") }, matrixId = id, personRecordsStored = false, personRecordsReturned = false });
        }
        if (command == "activity_demand_catalog")
        {
            var catalog = await MatrixStore.CatalogAsync(project.ProjectDirectory);
            var runs = catalog.Runs.Where(r => r.ProjectId == project.ProjectId && r.Report.HasValue && r.Report.Value.TryGetProperty("activityDemand", out _)).ToArray();
            var scenarioRoot = Path.Combine(project.ProjectDirectory, "demand", "native-abm", "scenarios");
            var scenarios = new List<object>();
            // Every scenario.json under demand/native-abm/scenarios, at any depth, is a candidate;
            // a missing folder means no scenarios.
            var paths = Directory.Exists(scenarioRoot) ? Directory.GetFiles(scenarioRoot, "scenario.json", SearchOption.AllDirectories) : Array.Empty<string>();
            // The same offset pages scenarios and runs independently, 50 at a time; with offset 50
            // and 120 descriptors, entries 51 to 100 in ordinal path order are read.
            int offset = args.TryGetProperty("offset", out var offsetElement) ? offsetElement.GetInt32() : 0;
            if (offset < 0) throw new ArgumentException("Negative catalog offset.");
            foreach (var path in paths.Order(StringComparer.Ordinal).Skip(offset).Take(50))
            {
                var input = path;
                ActivityDemandService.Contained(project.ProjectDirectory, input);
                // An oversized descriptor fails the whole catalog call instead of being skipped.
                if (new FileInfo(input).Length > 1_048_576) throw new InvalidDataException("Oversized scenario descriptor.");
                using var document = JsonDocument.Parse(await File.ReadAllTextAsync(input));
                var root = document.RootElement;
                var source = root.GetProperty("source");
                // Descriptors with another contract or project are skipped silently, yet they are
                // still counted in totalScenarios, which is paths.Length.
                if (root.GetProperty("contract").GetString() != "activity-demand.native-scenario.v1" || source.GetProperty("project_id").GetString() != project.ProjectId) continue;
                scenarios.Add(new { inputPath = Path.GetRelativePath(project.ProjectDirectory, Path.Combine(Path.GetDirectoryName(input)!, "input_snapshot.json")), persons = root.GetProperty("persons").GetInt32(), zones = root.GetProperty("zones").GetInt32(), sourceRevision = source.GetProperty("revision").GetInt64(), stale = source.GetProperty("revision").GetInt64() != project.Revision, properModeChoice = false });
            }
            return ActivityDemandService.Json(new { ok = true, projectId = project.ProjectId, currentRevision = project.Revision, offset, totalScenarios = paths.Length, scenarios, totalRuns = runs.Length, runs = runs.Skip(offset).Take(50).Select(r => new { runId = r.RunId, sourceRevision = r.SourceRevision, stale = r.SourceRevision != project.Revision, zoneCount = r.ZoneCount, summary = r.Report!.Value.GetProperty("activityDemand").GetProperty("summary") }), engine = "Existing point-queue macro engine; no provider selection", properModeChoice = false });
        }
        // Arguments are parsed before any job exists, so a malformed value throws here and leaves
        // no job behind. Defaults: 8 zones, population factor 1, telework share 0; 12 iterations,
        // relaxation 0.5, seed 42.
        var preparation = new ActivityDemandPreparation(args.TryGetProperty("zoneCount", out var z) ? z.GetInt32() : 8, args.TryGetProperty("populationFactor", out var p) ? p.GetInt32() : 1, args.TryGetProperty("teleworkShare", out var t) ? t.GetDouble() : 0);
        var controls = new ActivityDemandLoopControls(args.TryGetProperty("maxIterations", out var i) ? i.GetInt32() : 12, args.TryGetProperty("relaxation", out var r) ? r.GetDouble() : .5, args.TryGetProperty("seed", out var s) ? s.GetInt32() : 42);
        // Prepare builds its own input, so it alone needs no inputPath; resultPath is read only
        // for import.
        string? input2 = command == "activity_demand_prepare" ? null : ActivityDemandService.Contained(project.ProjectDirectory, Path.GetFullPath(MatrixNativeCommands.Required(args, "inputPath"), project.ProjectDirectory));
        string? resultPath = command == "activity_demand_import" ? ActivityDemandService.Contained(project.ProjectDirectory, Path.GetFullPath(MatrixNativeCommands.Required(args, "resultPath"), project.ProjectDirectory)) : null;
        // bbox is null when absent or JSON null; its length is not checked here.
        double[]? bbox = args.TryGetProperty("bbox", out var b) && b.ValueKind != JsonValueKind.Null ? b.EnumerateArray().Select(x => x.GetDouble()).ToArray() : null;
        var job = new Job { ProjectPath = project.ProjectDirectory, ProjectId = project.ProjectId, Revision = project.Revision, Operation = command };
        string id2 = Guid.NewGuid().ToString("N");
        lock (StartLock)
        {
            // Only one running job is allowed per project directory, whatever its operation;
            // IsRunning reads each job's state under that job's lock.
            if (Jobs.Values.Any(j => j.ProjectPath == job.ProjectPath && IsRunning(j))) throw new InvalidOperationException("An ABM job is already running in this project; inspect or cancel it first.");
            if (Jobs.Count >= 200) throw new InvalidOperationException("Session job limit reached; persisted scenarios and matrices remain available.");
            Jobs[id2] = job;
        }
        // The activity key "activity-demand:" plus the job id ties the status-bar entry to this
        // job; progress reports and the final Finish call reuse it.
        StudioActivityStatus.Report("activity-demand:" + id2, "Simulazione della domanda", command == "activity_demand_prepare" ? "Preparazione dello scenario" : "Calcolo in corso");
        // Fire-and-forget: every exception is caught inside and recorded on the job, so errors
        // surface only through later status polls.
        _ = Task.Run(async () =>
        {
            try
            {
                var ct = job.Cancellation.Token;
                // A cancel that arrives before the task starts running is honoured here and ends
                // in the cancelled state.
                ct.ThrowIfCancellationRequested();
                var progress = new JobProgress(job, id2);
                JsonElement result;
                if (command == "activity_demand_prepare")
                {
                    var prepared = await ActivityDemandWorkflow.PrepareAsync(job.ProjectPath, evteRiaRoot, preparation, ct, progress, job.ProjectId, job.Revision);
                    // Prepare writes a scenario but publishes no run, hence published = false.
                    result = ActivityDemandService.Json(new { inputPath = Path.GetRelativePath(job.ProjectPath, prepared.InputPath), prepared.Persons, prepared.Zones, prepared.SuggestedBbox, published = false, properModeChoice = false });
                }
                else if (command == "activity_demand_loop")
                {
                    var outcome = await ActivityDemandWorkflow.RunLoopAsync(job.ProjectPath, evteRiaRoot, input2!, bbox, controls, ct, progress, job.ProjectId, job.Revision);
                    // A loop publishes only when its outcome carries a run; otherwise runId is
                    // null and published is false.
                    result = ActivityDemandService.Json(new { outcome.Status, outcome.Iterations, artifacts = Path.GetRelativePath(job.ProjectPath, outcome.Artifacts), runId = outcome.Run?.RunId, published = outcome.Run is not null });
                }
                else
                {
                    // Generate and import share RunAsync; generate passes a null resultPath,
                    // import the path validated above.
                    var run = await ActivityDemandService.RunAsync(job.ProjectPath, input2!, resultPath, ct, progress, expectedProjectId: job.ProjectId, expectedRevision: job.Revision);
                    result = ActivityDemandService.Json(new { runId = run.RunId, zones = run.ZoneCount, published = true });
                }
                // Result and state change together under the lock, so a status snapshot never
                // shows "completed" without its result.
                lock (job.Sync) { job.Result = result; job.State = "completed"; job.Stage = "Finished"; }
                StudioActivityStatus.Finish("activity-demand:" + id2, "Completata");
            }
            catch (OperationCanceledException)
            { lock (job.Sync) { job.State = "cancelled"; job.Stage = "Cancelled"; } StudioActivityStatus.Finish("activity-demand:" + id2, "Annullata"); }
            catch (Exception exception) { lock (job.Sync) { job.Error = exception.Message; job.State = "failed"; job.Stage = "Failed"; } StudioActivityStatus.Finish("activity-demand:" + id2, exception.Message, true); }
        });
        // The returned snapshot is usually running/Queued, but a fast job may already show its
        // final state.
        lock (job.Sync) { return Status(id2, job); }
    }

    private static bool IsRunning(Job job) { lock (job.Sync) { return job.State == "running"; } }

    /// <summary>
    /// State moves from "running" to exactly one of "completed", "cancelled" or "failed"; Stage
    /// holds the latest progress text; fields other than State, Stage, Result and Error are fixed
    /// once created.
    /// </summary>
    private sealed class Job
    {
        internal required string ProjectPath, ProjectId, Operation;
        internal required long Revision;
        internal readonly CancellationTokenSource Cancellation = new();
        internal readonly object Sync = new();
        internal string State = "running", Stage = "Queued";
        internal JsonElement? Result;
        internal string? Error;
    }
    /// <summary>
    /// Drops progress once the job has left the running state, so a late report cannot overwrite
    /// the final Stage or re-raise the status-bar entry.
    /// </summary>
    private sealed class JobProgress : IProgress<string>
    {
        private readonly Job job;
        private readonly string jobId;
        public JobProgress(Job job, string jobId) { this.job = job; this.jobId = jobId; }
        public void Report(string value)
        {
            bool acceptedProgress;
            lock (job.Sync)
            {
                acceptedProgress = job.State == "running";
                if (acceptedProgress) job.Stage = value;
            }
            if (acceptedProgress) StudioActivityStatus.Report("activity-demand:" + jobId, "Simulazione della domanda", value);
        }
    }
    /// <summary>
    /// Snapshot of one job; callers hold job.Sync so State, Stage, Result and Error are read
    /// together.
    /// </summary>
    private static JsonElement Status(string id, Job job) => ActivityDemandService.Json(new { ok = true, jobId = id, job.State, job.Stage, job.Operation, job.Revision, cancellationRequested = job.Cancellation.IsCancellationRequested, job.Result, job.Error });
}

/// <summary>
/// End-to-end acceptance run of the commands against an existing project and engine root.
/// </summary>
internal static class ActivityDemandCommandTests
{
    /// <summary>
    /// Runs in order: stale rejection, prepare, preview, generate, result, import, loop, late
    /// cancel, queued cancel, catalog.
    /// </summary>
    internal static async Task RunAsync(string path, string engine)
    {
        var project = await BrasaRixProjectStore.InspectAsync(path);
        async Task<JsonElement> Operation(string operation, JsonElement args) => await ActivityDemandCommands.DispatchAsync("activity_demand_" + operation, args, engine);
        // Builds one request shape for every command, with 4 zones and 3 loop iterations; revision
        // lets the stale case ask for current + 1.
        JsonElement Args(string? input = null, string? jobId = null, long? revision = null, string? runId = null, string? resultPath = null) => ActivityDemandService.Json(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = revision ?? project.Revision, inputPath = input, resultPath, runId, jobId, zoneCount = 4, maxIterations = 3 });
        async Task<JsonElement> Wait(string id)
        {
            // Polls every 50 ms and gives up after three minutes; any state other than running
            // ends the wait.
            var deadline = DateTime.UtcNow.AddMinutes(3);
            while (DateTime.UtcNow < deadline)
            {
                var status = await Operation("job", Args(jobId: id));
                if (status.GetProperty("state").GetString() != "running") return status;
                await Task.Delay(50);
            }
            throw new Exception("ABM command acceptance deadline");
        }
        // The stale case must throw InvalidOperationException; any other outcome fails the run.
        try { await Operation("prepare", Args(revision: project.Revision + 1)); throw new Exception("Stale request accepted"); } catch (InvalidOperationException) { }
        var prepareJob = await Operation("prepare", Args());
        var prepare = await Wait(prepareJob.GetProperty("jobId").GetString()!);
        Require(prepare.GetProperty("state").GetString() == "completed", prepare.GetRawText());
        string input = prepare.GetProperty("result").GetProperty("inputPath").GetString()!;
        var scenario = await Operation("scenario", Args(input));
        Require(!scenario.GetProperty("stale").GetBoolean() && scenario.GetProperty("suggestedAssignmentBbox").GetArrayLength() == 4, "scenario preview");
        var generateJob = await Operation("generate", Args(input));
        var generate = await Wait(generateJob.GetProperty("jobId").GetString()!);
        Require(generate.GetProperty("state").GetString() == "completed" && generate.GetProperty("result").GetProperty("published").GetBoolean(), generate.GetRawText());
        var result = await Operation("result", Args(runId: generate.GetProperty("result").GetProperty("runId").GetString()!));
        Require(result.GetProperty("published").GetBoolean() && !result.GetProperty("personRecordsReturned").GetBoolean(), "aggregate result");
        // The result's artifacts value is joined to the project path to find the generated files.
        string outputRoot = Path.Combine(path, result.GetProperty("artifacts").GetString()!);
        // Import feeds the generated demand/result.json back in, so a second run is published from
        // existing output.
        var importJob = await Operation("import", Args(input, resultPath: Path.Combine(outputRoot, "demand", "result.json")));
        var import = await Wait(importJob.GetProperty("jobId").GetString()!);
        Require(import.GetProperty("state").GetString() == "completed" && import.GetProperty("result").GetProperty("published").GetBoolean(), import.GetRawText());
        var loop = await Operation("loop", Args(input));
        var loopCompleted = await Wait(loop.GetProperty("jobId").GetString()!);
        Require(loopCompleted.GetProperty("state").GetString() == "completed" && loopCompleted.GetProperty("result").GetProperty("status").GetString() == "Converged", loopCompleted.GetRawText());
        // Cancelling the finished loop job must leave it completed.
        var lateCancel = await Operation("cancel", Args(jobId: loop.GetProperty("jobId").GetString()!));
        Require(lateCancel.GetProperty("state").GetString() == "completed", "late cancel preserves completed publication");
        // The test holds ActivityDemandService.ComputationGate while it starts a prepare, then
        // expects that job to still be running for the duplicate check and to end as cancelled;
        // the finally releases the gate even on failure.
        await ActivityDemandService.ComputationGate.WaitAsync();
        string waitingId;
        try
        {
            var queued = await Operation("prepare", Args());
            waitingId = queued.GetProperty("jobId").GetString()!;
            try { await Operation("prepare", Args()); throw new Exception("Duplicate active job accepted"); } catch (InvalidOperationException) { }
            await Operation("cancel", Args(jobId: waitingId));
            var cancelled = await Wait(waitingId);
            Require(cancelled.GetProperty("state").GetString() == "cancelled", "queued cancellation");
        }
        finally { ActivityDemandService.ComputationGate.Release(); }
        var catalog = await Operation("catalog", Args());
        // Generate and import publish at least two runs, and prepare wrote at least one scenario.
        Require(catalog.GetProperty("runs").GetArrayLength() >= 2 && catalog.GetProperty("scenarios").GetArrayLength() >= 1, "durable aggregate catalog");
        // None of the commands may change the project's revision.
        Require((await BrasaRixProjectStore.InspectAsync(path)).Revision == project.Revision, "source unchanged");
        Console.WriteLine("ABM semantic commands passed: stale identity, prepare, generation, full-network loop, catalog, duplicate prevention, cancellation and completed-publication race.");
    }
    /// <summary>
    /// Raises a named failure that stops the whole acceptance run.
    /// </summary>
    internal static void Require(bool condition, string name) { if (!condition) throw new Exception("ABM command: " + name); }
}

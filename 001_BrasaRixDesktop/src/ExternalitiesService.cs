/*
 * Routes externalities commands for one project. Commands recognised by ExternalitiesWorkflow go
 * there; the rest first resolve the project from "projectPath" and then list saved run manifests,
 * manage background jobs, or send a JSON payload to a TerrainWorker running "externalities.py".
 * Geometry preparation and dispersion run as fire-and-forget tasks held in the static Jobs map,
 * and callers poll or cancel them by job id. Both kinds share one per-project semaphore, so at
 * most one of them runs per project directory. A run is published only if the project id and
 * revision are unchanged after the worker returns, by renaming prepared.json to manifest.json, the
 * file that the catalog and RunPath read.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class ExternalitiesService
{
    /// <summary>
    /// Returns only jobs still "running" for the given project directory, compared
    /// case-insensitively. Each job is read under its Gate so the snapshot doesn't interleave with
    /// the background task's updates.
    /// </summary>
    internal static object[] WorkspaceJobs(string path)
    {
        var result = new List<object>();
        foreach (var item in Jobs.Where(item => string.Equals(item.Value.Path, path, StringComparison.OrdinalIgnoreCase)))
            lock (item.Value.Gate)
                if (item.Value.State == "running")
                    result.Add(new { id = item.Key, kind = item.Value.Kind, state = item.Value.State, message = item.Value.Message });
        return result.ToArray();
    }

    /// <summary>
    /// Matches the command names that DispatchAsync branches on, plus everything
    /// ExternalitiesWorkflow accepts.
    /// </summary>
    internal static bool Handles(string command) => ExternalitiesWorkflow.Handles(command) || command is
        "externalities_catalog" or
        "start_externalities_geometry" or
        "externalities_job" or
        "cancel_externalities_job" or
        "externalities_view" or
        "compute_externalities_emissions" or
        "start_externalities_dispersion" or
        "externalities_dispersion_view";

    /// <summary>
    /// Keyed by the job id, a GUID in "N" form, which is also the run or dispersion folder name.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Job> Jobs = new();
    /// <summary>
    /// One semaphore of count 1 per project directory, ignoring case. Geometry and dispersion
    /// starts take the same one, so starting either blocks the other.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Background job record. State starts at "running" and moves to "completed", "cancelled" or
    /// "failed"; State, Message and Result are mutated only under Gate.
    /// </summary>
    private sealed class Job
    {
        internal readonly string Path;
        internal string Kind;
        internal readonly object Gate = new();
        internal readonly CancellationTokenSource Cancellation = new();
        internal string State = "running";
        internal string Message = "Preparing urban geometry";
        internal JsonElement? Result;
        public Job(string path)
        {
            Path = path;
            Kind = "geometry";
        }
    }

    /// <summary>
    /// Accepts only a 32-hex-digit id with no dashes, so the id can't add path segments to the
    /// combined path. It then requires the run's manifest.json to name this project; a run still
    /// holding only prepared.json has no manifest and fails the read.
    /// </summary>
    private static string RunPath(BrasaRixProjectIdentity p, string id)
    {
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid externalities run.");
        var path = Path.Combine(p.ProjectDirectory, "externalities", id);
        if (JsonNode.Parse(File.ReadAllText(Path.Combine(path, "manifest.json")))!["projectId"]!.GetValue<string>() != p.ProjectId)
            throw new InvalidDataException("Externalities project mismatch.");
        return path;
    }

    
    /// <summary>
    /// Order matters: workflow commands are checked first, then the catalog and job commands, then
    /// geometry start. Every later command needs a valid "runId".
    /// </summary>
    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
        if (ExternalitiesWorkflow.Handles(command)) return await ExternalitiesWorkflow.DispatchAsync(command, args);
        // The project snapshot taken here, including its Revision, is what the background tasks
        // compare against later.
        var p = await BrasaRixProjectStore.InspectAsync(TerrainService.Required(args, "projectPath"), default);
        if (command == "externalities_catalog")
        {
            var root = Path.Combine(p.ProjectDirectory, "externalities");
            var urbanRuns = new List<JsonElement>();
            var dispersionRuns = new List<JsonElement>();
            // The search is recursive, so dispersion manifests nested under run/dispersion/<id>
            // are found too, and "kind" separates them. Clone is needed because each document is
            // disposed after its iteration.
            if (Directory.Exists(root))
                foreach (var file in Directory.EnumerateFiles(root, "manifest.json", SearchOption.AllDirectories))
                    using (var document = JsonDocument.Parse(await File.ReadAllTextAsync(file)))
                        if (document.RootElement.GetProperty("projectId").GetString() == p.ProjectId)
                        {
                            if (document.RootElement.GetProperty("kind").GetString() == "dispersion_reference") dispersionRuns.Add(document.RootElement.Clone());
                            else urbanRuns.Add(document.RootElement.Clone());
                        }
            return TerrainService.Json(new { project = p, runs = urbanRuns, dispersionRuns });
        }
        var managesJob = command is "externalities_job" or "cancel_externalities_job";
        if (managesJob)
        {
            // The job must exist and belong to the same project directory. Cancel only signals the
            // token; the state changes to "cancelled" when the background task observes it, so the
            // returned snapshot may still say "running".
            if (!Jobs.TryGetValue(TerrainService.Required(args, "jobId"), out var managed) || !string.Equals(managed.Path, p.ProjectDirectory, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unknown project job.");
            if (command == "cancel_externalities_job") managed.Cancellation.Cancel();
            lock (managed.Gate) return TerrainService.Json(new { state = managed.State, message = managed.Message, result = managed.Result });
        }
        if (command == "start_externalities_geometry")
        {
            TerrainService.Preconditions(p, args);
            // "terrainRunId" is optional. If it is missing or blank, the first run in the terrain
            // catalog is used, and an empty catalog is an error.
            string? terrainId = args.TryGetProperty("terrainRunId", out var supplied) ? supplied.GetString() : null;
            if (string.IsNullOrWhiteSpace(terrainId))
            {
                var catalog = await TerrainService.DispatchAsync("terrain_catalog", args);
                var runs = catalog.GetProperty("runs");
                if (runs.GetArrayLength() == 0) throw new InvalidOperationException("Prepare project ground terrain before urban geometry.");
                terrainId = runs[0].GetProperty("runId").GetString();
            }
            var terrain = TerrainService.RunPath(p, terrainId!);
            // WaitAsync(0) doesn't queue: if a job already holds the project's semaphore, this
            // start fails at once. The finally in the background task releases it.
            var gate = Locks.GetOrAdd(p.ProjectDirectory, _ => new SemaphoreSlim(1, 1));
            if (!await gate.WaitAsync(0)) throw new InvalidOperationException("Urban geometry is already being prepared.");
            var id = Guid.NewGuid().ToString("N");
            var folder = Path.Combine(p.ProjectDirectory, "externalities", id);
            var job = new Job(p.ProjectDirectory);
            Jobs[id] = job;
            // Cloned so the background task keeps a usable copy after the caller's JSON document
            // may be disposed.
            var captured = args.Clone();
            StudioActivityStatus.Report("externalities:" + id, "Preparazione geometria urbana", job.Message);
            // The task is not awaited. All exceptions are caught inside and turned into job state,
            // so the caller only gets the job id.
            _ = Task.Run(async () =>
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    var source = await BrasaRixProjectStore.ExportExternalitiesSourceAsync(p, folder, job.Cancellation.Token);
                    var nativePayload = JsonNode.Parse(captured.GetRawText())!.AsObject();
                    // These keys overwrite any caller-supplied values with the same names.
                    nativePayload["command"] = "prepare"; nativePayload["outputPath"] = folder; nativePayload["terrainPath"] = terrain; nativePayload["projectId"] = p.ProjectId; nativePayload["sourceRevision"] = p.Revision;
                    // Copies the exported source's "links" value; DeepClone is required because a
                    // JsonNode can have only one parent.
                    nativePayload["linkCount"] = JsonSerializer.SerializeToNode(source)!["links"]!.DeepClone();
                    // Progress messages from the worker update the job under its Gate and are
                    // mirrored to the studio activity status.
                    Action<JsonElement> progress = value => { lock (job.Gate) job.Message = value.GetProperty("progress").GetString()!; StudioActivityStatus.Report("externalities:" + id, "Preparazione geometria urbana", job.Message); };
                    JsonElement done;
                    await using (var worker = new TerrainWorker("externalities.py")) done = await worker.RequestAsync(nativePayload, progress, job.Cancellation.Token);
                    // The project is re-inspected after the worker finishes. A changed revision or
                    // id marks the job failed, and the folder keeps only prepared.json, so it
                    // never appears in the catalog.
                    var current = await BrasaRixProjectStore.InspectAsync(p.ProjectDirectory, default);
                    if (current.Revision != p.Revision || current.ProjectId != p.ProjectId) throw new InvalidOperationException("The project changed during preparation; the snapshot was not published as ready.");
                    // A cancel that arrives after the worker has returned still stops publication.
                    job.Cancellation.Token.ThrowIfCancellationRequested();
                    // The rename is the publish step: manifest.json exists only for runs that
                    // passed every check.
                    File.Move(Path.Combine(folder, "prepared.json"), Path.Combine(folder, "manifest.json"));
                    lock (job.Gate) { job.State = "completed"; job.Message = "Urban geometry saved"; job.Result = done; }
                    StudioActivityStatus.Finish("externalities:" + id, "Completata");
                }
                catch (OperationCanceledException) { lock (job.Gate) { job.State = "cancelled"; job.Message = "Preparation cancelled"; } StudioActivityStatus.Finish("externalities:" + id, "Annullata"); }
                catch (Exception error) { lock (job.Gate) { job.State = "failed"; job.Message = error.Message; } StudioActivityStatus.Finish("externalities:" + id, error.Message, true); }
                finally { gate.Release(); }
            });
            return TerrainService.Json(new { jobId = id, state = "running" });
        }
        // Every remaining command works on an existing geometry run. The payload is a copy of the
        // arguments with the validated run path added.
        string run = RunPath(p, TerrainService.Required(args, "runId"));
        var payload = JsonNode.Parse(args.GetRawText())!.AsObject(); payload["runPath"] = run;
        if (command == "start_externalities_dispersion")
        {
            TerrainService.Preconditions(p, args);
            using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(run, "manifest.json")));
            // Dispersion is refused when the geometry was prepared from a different project
            // revision than the current one.
            if (manifest.RootElement.GetProperty("sourceRevision").GetInt64() != p.Revision) throw new InvalidOperationException("Urban geometry is stale for the current project.");
            string terrain = TerrainService.RunPath(p, manifest.RootElement.GetProperty("terrainRunId").GetString()!);
            var gate = Locks.GetOrAdd(p.ProjectDirectory, _ => new SemaphoreSlim(1, 1));
            if (!await gate.WaitAsync(0)) throw new InvalidOperationException("An environmental analysis is already running.");
            // The dispersion output is nested inside the geometry run folder, not at the
            // externalities root.
            var id = Guid.NewGuid().ToString("N"); var folder = Path.Combine(run, "dispersion", id);
            var job = new Job(p.ProjectDirectory) { Message = "Preparing road dispersion reference", Kind = "dispersion" };
            Jobs[id] = job;
            StudioActivityStatus.Report("externalities:" + id, "Preparazione dispersione", job.Message);
            payload["command"] = "dispersion"; payload["outputPath"] = folder; payload["terrainPath"] = terrain;
            _ = Task.Run(async () => {
                // Same publish protocol as geometry: report progress, re-check the project
                // identity, honour cancellation, then rename prepared.json to manifest.json.
                try { Directory.CreateDirectory(folder); Action<JsonElement> progress = value => { lock (job.Gate) job.Message = value.GetProperty("progress").GetString()!; StudioActivityStatus.Report("externalities:" + id, "Preparazione dispersione", job.Message); }; JsonElement done;
                    await using (var worker = new TerrainWorker("externalities.py")) done = await worker.RequestAsync(payload, progress, job.Cancellation.Token);
                    var current = await BrasaRixProjectStore.InspectAsync(p.ProjectDirectory, default); if (current.ProjectId != p.ProjectId || current.Revision != p.Revision) throw new InvalidOperationException("Project changed during dispersion; result was not published.");
                    job.Cancellation.Token.ThrowIfCancellationRequested(); File.Move(Path.Combine(folder, "prepared.json"), Path.Combine(folder, "manifest.json"));
                    lock (job.Gate) { job.State = "completed"; job.Message = "Road dispersion reference saved; inspect the selected method, evidence and applicability limits"; job.Result = done; }
                    StudioActivityStatus.Finish("externalities:" + id, "Completata");
                } catch (OperationCanceledException) { lock (job.Gate) { job.State = "cancelled"; job.Message = "Dispersion cancelled"; } StudioActivityStatus.Finish("externalities:" + id, "Annullata"); }
                catch (Exception error) { lock (job.Gate) { job.State = "failed"; job.Message = error.Message; } StudioActivityStatus.Finish("externalities:" + id, error.Message, true); }
                finally { gate.Release(); }
            });
            return TerrainService.Json(new { jobId = id, state = "running" });
        }
        if (command == "externalities_dispersion_view")
        {
            // The dispersion id gets the same "N" GUID check as run ids before it is used in a
            // path.
            string dispersionId = TerrainService.Required(args, "dispersionRunId"); if (!Guid.TryParseExact(dispersionId, "N", out _)) throw new InvalidDataException("Invalid dispersion run.");
            string folder = Path.Combine(run, "dispersion", dispersionId);
            using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
            // The dispersion manifest must name both this project and the requested geometry run.
            if (manifest.RootElement.GetProperty("projectId").GetString() != p.ProjectId || manifest.RootElement.GetProperty("geometryRunId").GetString() != TerrainService.Required(args, "runId")) throw new InvalidDataException("Dispersion geometry identity mismatch.");
            payload["command"] = "dispersion_view"; payload["dispersionPath"] = folder;
            await using var worker = new TerrainWorker("externalities.py");
            var done = await worker.RequestAsync(payload);
            var value = JsonNode.Parse(done.GetRawText())!.AsObject();
            value["sourceRevision"] = manifest.RootElement.GetProperty("sourceRevision").GetInt64();
            // An old revision is flagged rather than rejected; for example, a manifest
            // sourceRevision of 4 with a project revision of 5 gives stale = true.
            value["stale"] = manifest.RootElement.GetProperty("sourceRevision").GetInt64() != p.Revision;
            return TerrainService.Json(value);
        }
        if (command == "compute_externalities_emissions")
        {
            // Emissions also require the geometry's sourceRevision to match the current project
            // revision.
            TerrainService.Preconditions(p, args);
            using (var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(run, "manifest.json"))))
                if (manifest.RootElement.GetProperty("sourceRevision").GetInt64() != p.Revision) throw new InvalidOperationException("Urban geometry is stale for the current project.");
            payload["command"] = "emissions";
            bool useAssignment = args.TryGetProperty("assignmentRunId", out var assignmentId);
            bool useActivity = args.TryGetProperty("activityPath", out _);
            // Exactly one source is allowed: "assignmentRunId" or "activityPath". Giving both or
            // neither throws, and a fleet profile without an assignment is rejected below.
            if (useAssignment == useActivity) throw new InvalidDataException("Supply either saved assignment plus fleet profile, or explicit activity.");
            // Any caller-supplied "assignment" or "fleetProfile" is dropped, so only values loaded
            // here reach the worker.
            payload.Remove("assignment"); payload.Remove("fleetProfile");
            if (useAssignment)
            {
                payload["assignment"] = JsonNode.Parse((await BrasaRixProjectStore.ReadExternalitiesAssignmentAsync(p, assignmentId.GetString()!)).GetRawText());
                // In assignment mode "fleetProfilePath" is required, and the file is embedded as
                // parsed JSON.
                payload["fleetProfile"] = JsonNode.Parse(await File.ReadAllTextAsync(TerrainService.Required(args, "fleetProfilePath")));
            }
            else if (args.TryGetProperty("fleetProfilePath", out _)) throw new InvalidDataException("Fleet profile requires a saved assignment.");
            JsonElement done;
            await using (var worker = new TerrainWorker("externalities.py")) done = await worker.RequestAsync(payload);
            var identity = await BrasaRixProjectStore.InspectAsync(p.ProjectDirectory, default);
            // Nothing is written if the project changed while the worker ran.
            if (identity.ProjectId != p.ProjectId || identity.Revision != p.Revision) throw new InvalidOperationException("Project changed during emission accounting.");
            // Each computation gets a new GUID-named file, so earlier emissions results are kept.
            string output = Path.Combine(run, "emissions-" + Guid.NewGuid().ToString("N") + ".json");
            // The result is written to a ".partial" file and then renamed, so a reader never sees
            // a half-written emissions file.
            await File.WriteAllTextAsync(output + ".partial", done.GetRawText());
            File.Move(output + ".partial", output);
            // "recordCount" is the length of the "records" array, and "assignmentSource" is null
            // when the worker omits it.
            return TerrainService.Json(new { output, recordCount = done.GetProperty("records").GetArrayLength(), totalMassGrams = done.GetProperty("totalMassGrams"), assignmentSource = done.TryGetProperty("assignmentSource", out var source) ? source : (JsonElement?)null });
        }
        // "externalities_view" is the last accepted command; any other name falls through to this
        // error.
        if (command != "externalities_view") throw new InvalidDataException("Unknown externalities command.");
        payload["command"] = "view";
        JsonElement result;
        // The worker's view result is returned unchanged, with no revision or staleness check.
        await using (var worker = new TerrainWorker("externalities.py")) result = await worker.RequestAsync(payload);
        return result;
    }
}

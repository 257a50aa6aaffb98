/*
 * Handles five environmental-analysis commands for one project, whose identity and revision are
 * looked up from projectPath before any branch runs. The options command combines eligible
 * dispersion runs from the externalities catalog with 07:00–09:00 traffic assignment runs read
 * from the project database. The start command validates a template dispersion run and a saved
 * assignment, then runs a Python worker in the background, guarded by a per-project semaphore. The
 * job and cancel commands read or cancel that work through the shared Jobs dictionary, and the
 * comparison command asks the worker to compare two validated result folders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static class ExternalitiesWorkflow
{
    /// <summary>
    /// Running and finished jobs keyed by their 32-character GUID id; nothing here removes entries,
    /// so a job stays queryable after it ends.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Job> Jobs = new();
    /// <summary>
    /// One single-slot semaphore per project directory, matched case-insensitively, so that
    /// directory paths differing only in case share the same slot.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lets a caller route only these command names to DispatchAsync.
    /// </summary>
    internal static bool Handles(string command) =>
        command is "externalities_analysis_options" or "start_externalities_analysis" or "externalities_analysis_job"
            or "cancel_externalities_analysis" or "externalities_comparison_view";

    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
        var p = await BrasaRixProjectStore.InspectAsync(TerrainService.Required(args, "projectPath"));
        if (command == "externalities_analysis_options")
        {
            var catalog = await ExternalitiesService.DispatchAsync("externalities_catalog", args);
            var runs = catalog.GetProperty("dispersionRuns");
            // Keeps runs built at the current project revision that carry a windMethod and use the
            // street_network_planning_reference method, newest createdUtc first as compared by
            // string.
            var assignmentRuns = runs.EnumerateArray()
                .Where(r => r.GetProperty("sourceRevision").GetInt64() == p.Revision
                    && r.TryGetProperty("windMethod", out _)
                    && r.GetProperty("method").GetString() == "street_network_planning_reference")
                .OrderByDescending(r => r.GetProperty("createdUtc").GetString())
                .Select(r => new
                {
                    runId = r.GetProperty("runId").GetString(),
                    geometryRunId = r.GetProperty("geometryRunId").GetString(),
                    pollutant = r.GetProperty("pollutant").GetString()
                }).ToArray();
            var scenarios = new List<object>();
            using (var c = BrasaRixProjectStore.OpenConnection(p.DatabasePath, Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly))
            {
                c.Open();
                using var command1 = c.CreateCommand();
                // Checks that the table exists first, so a project without traffic runs yields an
                // empty scenario list instead of a SQL error.
                command1.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='ms_assignment_runs'";
                if (Convert.ToInt64(command1.ExecuteScalar()) > 0)
                {
                    // Match the exact 07:00-09:00 period; never select a scenario from a wider/narrower period.
                    command1.CommandText = "SELECT run_id,period_start,period_end,relative_gap FROM ms_assignment_runs WHERE project_id=$p AND source_revision=$r AND period_start='07:00' AND period_end='09:00' AND period_hours=2 ORDER BY rowid DESC";
                    command1.Parameters.AddWithValue("$p", p.ProjectId);
                    command1.Parameters.AddWithValue("$r", p.Revision);
                    using var reader = command1.ExecuteReader();
                    while (reader.Read()) scenarios.Add(new
                    {
                        runId = reader.GetString(0), periodStart = reader.GetString(1),
                        periodEnd = reader.GetString(2), relativeGap = reader.GetDouble(3)
                    });
                }
            }
            // With no running job for this project, FirstOrDefault returns a default pair whose
            // Key is null, so activeJobId is sent as null.
            var running = Jobs.FirstOrDefault(job => string.Equals(job.Value.Path, p.ProjectDirectory, StringComparison.OrdinalIgnoreCase)
                                                     && job.Value.State == "running");
            var jobId = running.Key;
            return TerrainService.Json(new
            {
                projectId = p.ProjectId,
                projectRevision = p.Revision,
                dispersionRuns = assignmentRuns,
                trafficScenarios = scenarios,
                activeJobId = jobId,
                ready = assignmentRuns.Length > 0 && scenarios.Count > 0,
                message = assignmentRuns.Length == 0
                    ? "La preparazione ambientale iniziale del progetto è ancora necessaria."
                    : scenarios.Count == 0
                        ? "Esegui prima una simulazione di traffico sulla rete corrente."
                        : "Seleziona il traffico da valutare. Le condizioni ambientali del progetto vengono riutilizzate automaticamente."
            });
        }
        if (command is "externalities_analysis_job" or "cancel_externalities_analysis")
        {
            // A job id from another project is rejected even if it exists, because the job's
            // directory must match this project's.
            if (!Jobs.TryGetValue(TerrainService.Required(args, "jobId"), out var job)
                || !string.Equals(job.Path, p.ProjectDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Calcolo non riconosciuto per questo progetto.");
            // Cancelling only signals the token; the state becomes "cancelled" later in the
            // background task, so this reply can still say "running".
            if (command == "cancel_externalities_analysis") job.Cancellation.Cancel();
            var includeDiagnostics = args.TryGetProperty("includeDiagnostics", out var requestedDiagnostics)
                && requestedDiagnostics.ValueKind == JsonValueKind.True;
            // Locks so state, message and result come from one consistent moment while the
            // background task may be writing them.
            lock (job.Gate)
                return TerrainService.Json(new
                {
                    state = job.State,
                    message = job.Message,
                    result = job.Result,
                    diagnostic = includeDiagnostics ? job.Diagnostic : null
                });
        }
        if (command == "externalities_comparison_view")
        {
            // Both calls pass the geometry id first and the dispersion run id second, matching the
            // parameter order of ResultPath.
            var dispersion = ResultPath(p, TerrainService.Required(args, "runId"), TerrainService.Required(args, "dispersionRunId"));
            var comparison = ResultPath(p, TerrainService.Required(args, "comparisonGeometryRunId"), TerrainService.Required(args, "comparisonRunId"));
            // Forwards every request argument to the worker, then overwrites the command and the
            // two resolved folder paths.
            var request = JsonNode.Parse(args.GetRawText())!.AsObject();
            request["command"] = "planning_comparison";
            request["dispersionPath"] = dispersion;
            request["comparisonPath"] = comparison;
            await using var worker = new TerrainWorker("externalities.py");
            var raw = await worker.RequestAsync(request);
            var result = JsonNode.Parse(raw.GetRawText())!.AsObject();
            using var dispersionManifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(dispersion, "manifest.json")));
            result["sourceRevision"] = dispersionManifest.RootElement.GetProperty("sourceRevision").GetInt64();
            // Marks the comparison stale when the dispersion run was built at a different project
            // revision than the current one.
            result["stale"] = dispersionManifest.RootElement.GetProperty("sourceRevision").GetInt64() != p.Revision;
            return TerrainService.Json(result);
        }
        if (command != "start_externalities_analysis") throw new InvalidDataException("Operazione ambientale sconosciuta.");
        TerrainService.Preconditions(p, args);
        // The template is an existing dispersion run folder,
        // externalities/{geometry}/dispersion/{run}, checked by ResultPath.
        var template = ResultPath(p, TerrainService.Required(args, "runId"), TerrainService.Required(args, "templateRunId"));
        var manifestText = File.ReadAllText(Path.Combine(template, "manifest.json"));
        using var manifest = JsonDocument.Parse(manifestText);
        // Refuses to start from a template built for an older or newer network revision.
        if (manifest.RootElement.GetProperty("sourceRevision").GetInt64() != p.Revision)
            throw new InvalidOperationException("La rete è cambiata: aggiornare la preparazione ambientale prima del calcolo.");
        var assignmentId = TerrainService.Required(args, "assignmentRunId");
        var assignment = await BrasaRixProjectStore.ReadExternalitiesAssignmentAsync(p, assignmentId);
        var label = args.TryGetProperty("label", out var labelElement) ? labelElement.GetString() : null;
        // A missing or JSON-null label stays null; only strings longer than 160 characters are
        // refused.
        if (label != null && label.Length > 160) throw new InvalidDataException("Il nome dell’analisi è troppo lungo.");
        // Two levels up from the template folder is externalities/{geometry}, where the new
        // dispersion folder is created.
        var geometry = Path.GetDirectoryName(Path.GetDirectoryName(template))!;
        var terrain = TerrainService.RunPath(p, manifest.RootElement.GetProperty("terrainRunId").GetString()!);
        var gate = Locks.GetOrAdd(p.ProjectDirectory, _ => new SemaphoreSlim(1, 1));
        // A zero timeout makes a second start for the same project fail at once instead of
        // queueing behind the first.
        if (!await gate.WaitAsync(0)) throw new InvalidOperationException("Un’analisi ambientale del progetto è già in corso.");
        // The same id names both the job and its output folder.
        var id = Guid.NewGuid().ToString("N"); var folder = Path.Combine(geometry, "dispersion", id);
        var active = new Job(p.ProjectDirectory); Jobs[id] = active;
        StudioActivityStatus.Report($"externalities:{id}", "Analisi ambientale", active.Message);
        // Runs without being awaited, so the caller gets the job id immediately and polls with
        // externalities_analysis_job.
        _ = Task.Run(async () =>
        {
            try
            {
                await using var worker = new TerrainWorker("externalities.py");
                var result = await worker.RequestAsync(new
                {
                    command = "planning_analysis", geometryPath = geometry, templatePath = template, folderPath = folder,
                    terrainPath = terrain, assignment, label
                }, value =>
                {
                    // The progress callback writes Message while pollers may read it, so it takes
                    // the same lock.
                    lock (active.Gate)
                    {
                        var progress = value.GetProperty("progress").GetString()!;
                        // Progress lines starting with "Solving connected" are shown as one fixed
                        // Italian message; any other line is shown as sent.
                        active.Message = progress.StartsWith("Solving connected", StringComparison.Ordinal) ? "Calcolo delle concentrazioni nella città" : progress;
                    }
                    StudioActivityStatus.Report($"externalities:{id}", "Analisi ambientale", active.Message);
                }, active.Cancellation.Token);
                // Re-reads the project after the worker ends; a changed id or revision stops the
                // result from being published.
                var current = await BrasaRixProjectStore.InspectAsync(p.ProjectDirectory);
                if (current.ProjectId != p.ProjectId || current.Revision != p.Revision)
                    throw new InvalidOperationException("Il progetto è cambiato durante il calcolo: il risultato non è stato pubblicato.");
                var latestAssignment = await BrasaRixProjectStore.ReadExternalitiesAssignmentAsync(current, assignmentId);
                // The saved assignment must also be unchanged, compared as a deep JSON equality
                // with the copy sent to the worker.
                if (!JsonElement.DeepEquals(latestAssignment, assignment))
                    throw new InvalidOperationException("Il traffico salvato è cambiato durante il calcolo.");
                // Last cancellation check before the folder becomes visible as a finished run.
                active.Cancellation.Token.ThrowIfCancellationRequested();
                // The worker leaves its manifest as prepared.json; renaming it to manifest.json is
                // what lets ResultPath open the run.
                File.Move(Path.Combine(folder, "prepared.json"), Path.Combine(folder, "manifest.json"));
                lock (active.Gate) { active.State = "completed"; active.Message = "Analisi del traffico completata"; active.Result = result; }
                StudioActivityStatus.Finish($"externalities:{id}", "Completata");
            }
            catch when (active.Cancellation.IsCancellationRequested) { lock (active.Gate) { active.State = "cancelled"; active.Message = "Calcolo annullato"; } StudioActivityStatus.Finish($"externalities:{id}", "Annullata"); }
            catch (Exception ex) { lock (active.Gate) { active.State = "failed"; active.Message = "Il calcolo non è stato completato. La preparazione del progetto richiede una verifica."; active.Diagnostic = ex.ToString(); } StudioActivityStatus.Finish($"externalities:{id}", ex.Message, true); }
            finally { gate.Release(); }
        });
        return TerrainService.Json(new { jobId = id, state = "running" });
    }

    /// <summary>
    /// Both ids must parse as 32-hex-digit GUIDs in "N" form, so neither can contain a path
    /// separator or "..". The folder's manifest.json must exist and name this project and this
    /// geometry. For example, geometry "a1…" and run "b2…" resolve to
    /// externalities/a1…/dispersion/b2….
    /// </summary>
    private static string ResultPath(BrasaRixProjectIdentity p, string geometry, string run)
    {
        if (!Guid.TryParseExact(geometry, "N", out _) || !Guid.TryParseExact(run, "N", out _))
            throw new InvalidDataException("Analisi ambientale non valida.");
        var path = Path.Combine(p.ProjectDirectory, "externalities", geometry, "dispersion", run);
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(path, "manifest.json")));
        if (manifest.RootElement.GetProperty("projectId").GetString() != p.ProjectId || manifest.RootElement.GetProperty("geometryRunId").GetString() != geometry)
            throw new InvalidDataException("L’analisi appartiene a un altro progetto.");
        return path;
    }

    /// <summary>
    /// State, Message, Result and Diagnostic change on the background task and are read by pollers,
    /// so they are accessed under Gate; Path ties the job to its project directory.
    /// </summary>
    private sealed class Job
    {
        internal readonly string Path; internal readonly object Gate = new();
        internal readonly CancellationTokenSource Cancellation = new();
        internal string State = "running"; internal string Message = "Preparazione dell’analisi del traffico";
        internal string? Diagnostic; internal JsonElement? Result;
        public Job(string path) => Path = path;
    }
}

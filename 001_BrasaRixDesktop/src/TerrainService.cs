/*
 * Routes terrain commands for one project: listing and restoring runs, starting background build
 * or elevation jobs, polling or cancelling them, and sampling, viewing or measuring coverage of a
 * saved run. DispatchAsync resolves the project from projectPath first and then branches on the
 * command name. Start commands register a Job in a process-wide dictionary and run the work on a
 * thread-pool task. A per-project semaphore admits one such job per project directory and is
 * released when the task ends. The terrain_job command reads a job's state under its Gate lock,
 * and ReadTileAsync decodes a window of the stored raster into a TerrainTile.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class TerrainService
{
    /// <summary>
    /// Keyed by the 32-hex job id; a poll is answered only when its project directory matches the
    /// job's, ignoring case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Job> Jobs = new();
    /// <summary>
    /// Paths differing only in casing share one semaphore; each semaphore is created on the first
    /// start for that project and then kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ProjectLocks = new(StringComparer.OrdinalIgnoreCase);

    internal static bool Handles(string command) => command is "terrain_catalog" or "terrain_restore" or
        "start_terrain_build" or "start_terrain_elevation" or "terrain_job" or "cancel_terrain_job" or
        "terrain_sample" or "terrain_view" or "terrain_coverage";

    /// <summary>
    /// Web defaults give camelCase names, so anonymous objects such as new { jobId, status }
    /// serialize with those names.
    /// </summary>
    internal static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, JsonSerializerOptions.Web);
    internal static string Required(JsonElement args, string key) => MatrixNativeCommands.Required(args, key);

    internal static void Preconditions(BrasaRixProjectIdentity p, JsonElement args)
    {
        // Both expected values must be present and equal to the current identity; a missing
        // property throws the same stale-project message as a mismatch.
        if (!args.TryGetProperty("expectedProjectId", out var projectId) || projectId.GetString() != p.ProjectId ||
            !args.TryGetProperty("expectedRevision", out var revision) || revision.GetInt64() != p.Revision)
        {
            throw new InvalidOperationException("The project changed. Refresh terrain before applying this operation.");
        }
    }

    internal static string RunPath(BrasaRixProjectIdentity p, string run)
    {
        // Requiring the "N" format (32 hex digits, no hyphens) keeps separators or ".." out of the
        // combined path; build jobs name their output folders this way.
        if (!Guid.TryParseExact(run, "N", out _)) throw new InvalidDataException("Invalid terrain run identifier.");
        var root = Path.Combine(p.ProjectDirectory, "terrain", run);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "manifest.json")));
        // A missing or unreadable manifest.json makes the read or parse throw before this
        // ownership check.
        if (doc.RootElement.GetProperty("projectId").GetString() != p.ProjectId)
            throw new InvalidOperationException("Terrain belongs to a different project.");
        return root;
    }

    /// <summary>
    /// Returns min_x, min_y, max_x, max_y of the saved links collection, in that order, from the
    /// first matching row.
    /// </summary>
    internal static double[] Extent(BrasaRixProjectIdentity p)
    {
        using var c = BrasaRixProjectStore.OpenConnection(p.DatabasePath, Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly);
        c.Open();
        using var command = c.CreateCommand();
        command.CommandText = "SELECT min_x,min_y,max_x,max_y FROM collection_statistics WHERE collection_name='links' AND spatial_entity_count>0";
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("This terrain workflow needs a saved network study extent.");
        return [.. Enumerable.Range(0, 4).Select(reader.GetDouble)];
    }

    /// <summary>
    /// Decodes the cells of the terrain_bands grid inside a Web Mercator window (x, y is the
    /// north-west corner, 0..1 units). A window reaching past the band gives null unless partial
    /// windows are allowed, which clip it to the band.
    /// </summary>
    internal static async Task<TerrainTile?> ReadTileAsync(Microsoft.Data.Sqlite.SqliteConnection terrain, float x, float y, float width, float height, bool allowPartial, long maximumDecodeBytes, CancellationToken token)
    {
        var format = await TerrainContractService.TerrainBands(terrain);
        var (west, north) = BrasaRixRenderCache.Project(format.WestLongitude, format.NorthLatitude);
        var (east, south) = BrasaRixRenderCache.Project(format.EastLongitude, format.SouthLatitude);
        // The 1e-7 floor keeps a degenerate band from dividing by zero. Example: a band from 0.25
        // to 0.5 with Width 1000 gives cellWidth 0.00025.
        double cellWidth = Math.Max(Math.Abs(east - west), 1e-7) / format.Width, cellHeight = Math.Max(Math.Abs(south - north), 1e-7) / format.Height;
        // A window edge within float rounding (a few 1e-7 in 0..1 units, several cells of a
        // metre-scale raster) of a cell edge snaps to it; other edges widen to whole cells.
        static int Edge(double cells, double slack, bool upper) => Math.Abs(cells - Math.Round(cells)) <= slack ? (int)Math.Round(cells) : (int)(upper ? Math.Ceiling(cells) : Math.Floor(cells));
        // Slack is at least a thousandth of a cell, or 2.5e-7 units in cells when cells are tiny.
        // Example: cellWidth 2.5e-8 gives slack 10 cells, while 0.00025 gives 1e-3.
        double slackX = Math.Max(1e-3, 2.5e-7 / cellWidth), slackY = Math.Max(1e-3, 2.5e-7 / cellHeight);
        // Example: west 0.25, cellWidth 0.00025, x 0.2505, width 0.0006 gives 2.0, so c0 is 2, and
        // 4.4, which rounds up to c1 = 5.
        int c0 = Edge((x - Math.Min(west, east)) / cellWidth, slackX, false), c1 = Edge((x + width - Math.Min(west, east)) / cellWidth, slackX, true);
        int r0 = Edge((y - Math.Min(north, south)) / cellHeight, slackY, false), r1 = Edge((y + height - Math.Min(north, south)) / cellHeight, slackY, true);
        // Without allowPartial, any overhang returns null instead of a clipped tile.
        if (!allowPartial && (c0 < 0 || r0 < 0 || c1 > format.Width || r1 > format.Height)) return null;
        c0 = Math.Max(c0, 0); r0 = Math.Max(r0, 0); c1 = Math.Min(c1, format.Width); r1 = Math.Min(r1, format.Height);
        // After clipping, a window wholly outside the band, or an empty one, returns null.
        if (c1 <= c0 || r1 <= r0) return null;
        // Each cell costs 4 elevation bytes plus 1 observation byte; the long product avoids
        // overflow. A 1000 by 1000 window needs 5,000,000 bytes.
        if ((long)(c1 - c0) * (r1 - r0) * (sizeof(int) + 1) > maximumDecodeBytes) throw new InvalidDataException("The terrain window exceeds the source decode limit.");
        await using var command = terrain.CreateCommand();
        command.CommandText = "SELECT elevations,observations FROM terrain_bands LIMIT 1";
        await using var reader = await command.ExecuteReaderAsync(token);
        await reader.ReadAsync(token);
        var elevations = (byte[])reader.GetValue(0); var observations = (byte[])reader.GetValue(1);
        // Elevations are Width*Height little-endian int32 values and observations one byte per
        // cell, both row-major.
        if (elevations.Length != format.Width * format.Height * sizeof(int) || observations.Length != format.Width * format.Height)
            throw new InvalidDataException("The terrain bands do not match their format.");
        var tile = new TerrainTile(c1 - c0, r1 - r0, new int[(c1 - c0) * (r1 - r0)], new byte[(c1 - c0) * (r1 - r0)]);
        for (int row = r0; row < r1; row++)
            for (int column = c0; column < c1; column++)
            {
                // The source index is in the full band and the target index is in the tile; both
                // are row-major.
                int source = row * format.Width + column, target = (row - r0) * tile.Width + column - c0;
                tile.Elevations[target] = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(elevations.AsSpan(source * sizeof(int)));
                tile.DtmObservations[target] = observations[source];
            }
        return tile;
    }

    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
        var p = await BrasaRixProjectStore.InspectAsync(Required(args, "projectPath"));
        if (command is "terrain_catalog")
        {
            var dir = Path.Combine(p.ProjectDirectory, "terrain");
            var runs = new List<JsonElement>();
            // Subfolders without a manifest are skipped, and manifests of other projects are
            // ignored. Clone keeps each root usable after its document is disposed.
            if (Directory.Exists(dir)) foreach (var d in Directory.EnumerateDirectories(dir))
            {
                var m = Path.Combine(d, "manifest.json"); if (!File.Exists(m)) continue;
                using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(m));
                if (doc.RootElement.GetProperty("projectId").GetString() == p.ProjectId) runs.Add(doc.RootElement.Clone());
            }
            // Runs are ordered by their createdUtc string, descending. Extent throws when no saved
            // extent exists, so the catalog then fails too.
            return Json(new { project = p, extent = Extent(p), runs = runs.OrderByDescending(r => r.GetProperty("createdUtc").GetString()) });
        }
        if (command is "terrain_job" or "cancel_terrain_job")
        {
            // An unknown job id and a job from another project give the same error.
            if (!Jobs.TryGetValue(Required(args, "jobId"), out var job) || !string.Equals(job.ProjectPath, p.ProjectDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Terrain job does not belong to this project session.");
            // Cancel only signals the token; the state stays "running" until the task observes it.
            if (command == "cancel_terrain_job") job.Cancellation.Cancel();
            // Reading under Gate keeps status, progress and result from a single moment.
            lock (job.Gate) return Json(new { status = job.State, progress = job.Message, result = job.Result });
        }
        if (command is "start_terrain_build" or "start_terrain_elevation")
        {
            Preconditions(p, args);
            var gate = ProjectLocks.GetOrAdd(p.ProjectDirectory, _ => new SemaphoreSlim(1, 1));
            // WaitAsync(0) does not wait, so a second start while a job runs throws at once; the
            // task's finally block releases the gate.
            if (!await gate.WaitAsync(0)) throw new InvalidOperationException("A terrain operation is already running for this project.");
            var jobId = Guid.NewGuid().ToString("N"); var label = command == "start_terrain_build" ? "Preparazione del terreno" : "Quote della rete"; var activityId = $"terrain:{jobId}";
            // The job is stored before the task starts, so a poll right after the reply finds it.
            // The cloned args give the task a copy independent of the caller's document.
            var job = new Job(p.ProjectDirectory, activityId, label); Jobs[jobId] = job; var captured = args.Clone(); StudioActivityStatus.Report(activityId, label, job.Message);
            // The task outcome becomes completed, cancelled on OperationCanceledException, or
            // failed with the exception message; the project gate is released in every case.
            _ = Task.Run(async () => {
                try {
                    JsonElement result;
                    if (command == "start_terrain_build") {
                        var request = System.Text.Json.Nodes.JsonNode.Parse(captured.GetRawText())!.AsObject();
                        // The build output goes to terrain/<jobId>, so the job id becomes the run
                        // id that RunPath later accepts.
                        request["command"] = "build"; request["outputPath"] = Path.Combine(p.ProjectDirectory, "terrain", jobId); request["projectId"] = p.ProjectId; request["sourceRevision"] = p.Revision;
                        // Without explicit bounds, the saved network extent is used.
                        if (request["bounds"] is null) request["bounds"] = JsonSerializer.SerializeToNode(Extent(p));
                        await using var worker = new TerrainWorker("terrain.py"); result = await worker.RequestAsync(request, job.Progress, job.Cancellation.Token);
                    } else result = await BrasaRixProjectStore.EnrichTerrainAsync(p, captured, job.Progress, job.Cancellation.Token);
                    lock (job.Gate) { job.Result = result; job.State = "completed"; job.Message = "Terrain operation saved"; }
                    StudioActivityStatus.Finish(activityId, "Completata");
                } catch (OperationCanceledException) { lock (job.Gate) { job.State = "cancelled"; job.Message = "Cancelled; unpublished preparation files may remain."; } StudioActivityStatus.Finish(activityId, "Annullata"); }
                catch (Exception ex) { lock (job.Gate) { job.State = "failed"; job.Message = ex.Message; } StudioActivityStatus.Finish(activityId, ex.Message, failed: true); }
                finally { gate.Release(); }
            });
            // Replies at once; the client follows progress through terrain_job.
            return Json(new { jobId, status = "running" });
        }
        // Restore is guarded by the same project and revision check as the start commands.
        if (command == "terrain_restore") { Preconditions(p, args); return await BrasaRixProjectStore.RestoreTerrainAsync(p, args); }
        {
            // The remaining commands act on an existing run and need a valid runId.
            var terrain = RunPath(p, Required(args, "runId"));
            if (command == "terrain_coverage") return await BrasaRixProjectStore.MeasureTerrainCoverageAsync(p, Path.Combine(terrain, "terrain.sqlite"));
            var request = System.Text.Json.Nodes.JsonNode.Parse(args.GetRawText())!.AsObject(); request["terrainPath"] = terrain;
            // Any other command reaching here throws through the throw expression.
            request["command"] = command == "terrain_view" ? "view" : (command == "terrain_sample" ? "sample" : throw new InvalidDataException("Unknown terrain operation."));
            await using var worker = new TerrainWorker("terrain.py"); return await worker.RequestAsync(request);
        }
    }

    /// <summary>
    /// State, Message and Result are written by the task and by Progress and read by polls, always
    /// under Gate.
    /// </summary>
    private sealed class Job(string projectPath, string activityId, string title)
    {
        internal readonly string ProjectPath = projectPath;
        internal readonly CancellationTokenSource Cancellation = new();
        internal readonly object Gate = new();
        internal string State = "running", Message = "Preparing terrain";
        internal JsonElement? Result;
        internal void Progress(JsonElement value)
        {
            // Worker lines carry "progress"; the elevation pages of the store report "status".
            var label = (value.TryGetProperty("progress", out var text) ? text : value.GetProperty("status")).GetString() ?? "Preparing terrain";
            // Example: completed 3 and total 12 append " · 25%". A zero or negative total adds no
            // percentage.
            if (value.TryGetProperty("completed", out var completed) && value.TryGetProperty("total", out var total) && total.GetDouble() > 0) label += $" · {completed.GetDouble() / total.GetDouble():P0}";
            lock (Gate) Message = label;
            // The activity report is made outside the lock.
            StudioActivityStatus.Report(activityId, title, label);
        }
    }
}

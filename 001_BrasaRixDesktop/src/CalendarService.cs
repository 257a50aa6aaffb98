/*
 * Exposes the day-to-day calendar feature as a set of named commands, each checked against the
 * project identity and revision the caller expects before it touches anything. Preview and start
 * validate a scenario against the read-only project database and, for start, create a run folder
 * with manifest.json and status.json, then launch an external worker process. Status, cancel,
 * resume, series and day read or write files in that run folder. Running workers are tracked per
 * run folder in a shared dictionary, and launches are serialized by a one-slot semaphore. Progress
 * comes from status.json, combined with whether a tracked process or a run.lock holder still
 * exists, and each status read is also reported to the studio activity display.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BrasaRix.Calendar;

namespace BrasaRix.Desktop;

/// <summary>
/// Stateless apart from the two static fields, so every command must be given the project path and
/// re-derives the run folder from it.
/// </summary>
internal static class CalendarService
{
    /// <summary>
    /// Keyed by run folder path. Launch adds an entry and Observe removes it when the worker exits,
    /// so a missing or exited entry means this process is not currently driving that run.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Process> Processes = new();
    /// <summary>
    /// A single slot, so the "already running" check and the registration of the new process in
    /// Launch happen together, without a second launch slipping in between.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// The set of commands DispatchCoreAsync answers; any other name reaching it ends in the final
    /// "Unknown calendar operation" exception.
    /// </summary>
    internal static bool Handles(string command) => command is "calendar_catalog" or "calendar_preview" or "calendar_start" or "calendar_status" or "calendar_cancel" or "calendar_resume" or "calendar_series" or "calendar_day";
    private static string Worker
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("BRASARIX_CALENDAR_WORKER");
            // An environment override is resolved to a full path; without one, the worker is
            // expected in a CalendarWorker folder beside the application.
            return string.IsNullOrEmpty(configured) ? Path.Combine(AppContext.BaseDirectory, "CalendarWorker", "BrasaRix.CalendarWorker.exe") : Path.GetFullPath(configured);
        }
    }
    /// <summary>
    /// Every command reply is serialized with the same CalendarFiles.Json options used for the run
    /// files.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, CalendarFiles.Json);
    internal static Task<JsonElement> DispatchAsync(string projectPath, string command, JsonElement args) =>
        DispatchCoreAsync(projectPath, command, args, false);
    /// <summary>
    /// The shared variant differs only in the flag that requires a scenario with SharedDemand; the
    /// plain variant requires one without it.
    /// </summary>
    internal static Task<JsonElement> DispatchSharedAsync(string projectPath, string command, JsonElement args) =>
        DispatchCoreAsync(projectPath, command, args, true);

    private static async Task<JsonElement> DispatchCoreAsync(string projectPath, string command, JsonElement args, bool sharedLab)
    {
        var project = await BrasaRixProjectStore.InspectAsync(projectPath, default);
        // Every command first checks that the project still has the id and revision the caller
        // last saw. GetProperty throws if either property is absent from args, so both are
        // mandatory for all commands.
        if (args.GetProperty("expectedProjectId").GetString() != project.ProjectId || args.GetProperty("expectedRevision").GetInt64() != project.Revision)
            throw new InvalidOperationException("The project changed; refresh before using the calendar.");
        string root = Path.Combine(project.ProjectDirectory, "scenarios", "calendar");
        if (command == "calendar_catalog")
        {
            // Folder's return value is discarded here; the call is made for its effect before any
            // run folder is enumerated.
            CalendarFiles.Folder(project.ProjectDirectory, Guid.Empty.ToString("N"));
            var rows = new List<object>();
            // Takes the first 100 directory names in descending order before filtering, so
            // non-GUID folders, folders without a manifest and runs of other projects all count
            // against the 100 and can leave fewer rows.
            if (Directory.Exists(root)) foreach (var folder in Directory.EnumerateDirectories(root).OrderDescending().Take(100))
            {
                if (!Guid.TryParseExact(Path.GetFileName(folder), "N", out _)) continue;
                CalendarFiles.Folder(project.ProjectDirectory, Path.GetFileName(folder));
                if (!File.Exists(Path.Combine(folder, "manifest.json"))) continue;
                var manifest = CalendarFiles.Read<CalendarManifest>(Path.Combine(folder, "manifest.json"));
                if (manifest.ProjectId == project.ProjectId)
                    rows.Add(new { manifest, status = Status(folder), staleInputs = manifest.Revision != project.Revision });
            }
            // The configuration block is built from the database on each catalog call. A
            // transitVersionId in args overrides the default transit version there.
            return Json(new { runs = rows, workerAvailable = File.Exists(Worker), maximumDays = 100, configuration = CalendarConfiguration(project, args.TryGetProperty("transitVersionId", out var requestedVersion) ? requestedVersion.GetString() : null) });
        }
        if (command is "calendar_preview" or "calendar_start")
        {
            var scenario = JsonSerializer.Deserialize<CalendarScenario>(args.GetProperty("scenario"), CalendarFiles.ScenarioJson) ?? throw new InvalidDataException("Missing scenario.");
            CalendarFiles.Validate(scenario);
            // A scenario with SharedDemand is accepted only through DispatchSharedAsync, and one
            // without it only through DispatchAsync. A mismatch in either direction throws.
            if ((scenario.SharedDemand != null) != sharedLab)
                throw new InvalidOperationException("Open Multimodal to use demand from a joint equilibrium.");
            await using (var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly))
            {
                db.Open();
                // The road reference check is needed only when demand is not shared and the road
                // mode is in play: either there is no multimodal block, or it enables Road.
                if (scenario.SharedDemand == null && (scenario.Multimodal?.Road ?? true))
                {
                    // The special source id "empty-network" skips the database lookup and is
                    // checked by CalendarEmptySource instead. Its result is not used, so only a
                    // throw from it matters.
                    if (scenario.SourceRunId == "empty-network")
                        await CalendarEmptySource.ReadAsync(projectPath, project.Revision);
                    else
                    {
                        await using var source = db.CreateCommand();
                        // The saved assignment must belong to this project and have a source
                        // revision within a window. The window starts at the revision that
                        // AssignmentRevisions reports as First and ends at the current revision.
                        // For example, First 12 and current revision 15 accept runs saved at
                        // revisions 12 through 15.
                        source.CommandText = "SELECT 1 FROM ms_assignment_runs WHERE run_id=$id AND project_id=$project AND source_revision BETWEEN $first AND $revision";
                        source.Parameters.AddWithValue("$first", AssignmentRevisions.Read(db, project.Revision, null).First);
                        source.Parameters.AddWithValue("$id", scenario.SourceRunId);
                        source.Parameters.AddWithValue("$project", project.ProjectId);
                        source.Parameters.AddWithValue("$revision", project.Revision);
                        if (source.ExecuteScalar() == null) throw new InvalidDataException("Select a compatible saved assignment as the road reference.");
                    }
                }
                // Returns at once for scenarios without a multimodal block. Otherwise it enforces
                // the zone, transit design, period and alignment rules below.
                ValidateMultimodalSource(db, scenario, project.ProjectId, project.Revision);
                // Events whose Kind is "demand" or starts with "transit_" are skipped. Every other
                // event must name an existing road link. Transit events are checked against active
                // patterns in ValidateMultimodalSource.
                foreach (var arc in scenario.Events.Where(e => e.Kind != "demand" && !e.Kind.StartsWith("transit_", StringComparison.Ordinal)))
                {
                    await using var link = db.CreateCommand();
                    link.CommandText = "SELECT 1 FROM links WHERE element_id=$id";
                    link.Parameters.AddWithValue("$id", arc.LinkId);
                    if (link.ExecuteScalar() == null) throw new InvalidDataException("Unknown road: " + arc.LinkId);
                }
            }
            // Preview stops here after validation and creates nothing. The day count is inclusive:
            // start day number 100 and end 109 give 10 days.
            if (command == "calendar_preview") return Json(new { scenario, days = scenario.End.DayNumber - scenario.Start.DayNumber + 1, available = File.Exists(Worker), note = scenario.Multimodal == null ? "Equilibrio statico prima degli eventi, poi adattamento dei percorsi; domanda stradale esogena." : "Modi e popolazione espliciti; equilibrio statico iniziale, memoria modale e di percorso separate, TPL frequency based. Generazione e destinazioni fisse; nessuna dinamica within-day." });
            if (!File.Exists(Worker)) throw new FileNotFoundException("This build does not contain the calendar worker.");
            // Each start gets a fresh "N"-format GUID, which matches the format the catalog filter
            // accepts as a run folder name.
            var id = Guid.NewGuid().ToString("N");
            var folder = CalendarFiles.Folder(project.ProjectDirectory, id);
            Directory.CreateDirectory(folder);
            // The manifest pins the project id and revision, the engine chosen for the scenario
            // and a hash of the scenario serialized with CalendarFiles.Json. Later commands
            // compare the id and revision to refuse runs from other revisions.
            var manifest = new CalendarManifest(id, project.ProjectId, project.Revision, DateTime.UtcNow.ToString("O"), CalendarFiles.EngineFor(scenario), CalendarFiles.Hash(JsonSerializer.Serialize(scenario, CalendarFiles.Json)), scenario);
            CalendarFiles.Write(Path.Combine(folder, "manifest.json"), manifest);
            // status.json must exist before Launch, because Launch reads it to rewrite it as
            // queued.
            CalendarFiles.Write(Path.Combine(folder, "status.json"), new CalendarProgress("queued", 0, scenario.End.DayNumber - scenario.Start.DayNumber + 1));
            await Launch(project.ProjectDirectory, folder, id);
            return Json(new { runId = id, manifest });
        }
        // All remaining commands address an existing run by runId and load its manifest first.
        var runId = MatrixNativeCommands.Required(args, "runId");
        var runFolder = CalendarFiles.Folder(project.ProjectDirectory, runId);
        var definition = CalendarFiles.Read<CalendarManifest>(Path.Combine(runFolder, "manifest.json"));
        // Unlike the catalog, per-run commands refuse a run saved on an older revision rather than
        // just flagging it.
        if (definition.ProjectId != project.ProjectId || definition.Revision != project.Revision) throw new InvalidOperationException("Calendar belongs to another or older project revision.");
        if (command == "calendar_status") return Json(new { manifest = definition, status = Status(runFolder) });
        // Cancellation only drops a cancel marker file in the run folder and returns at once with
        // the current status, not a final one. Launch deletes the marker, so resuming starts
        // without a stale cancel.
        if (command == "calendar_cancel") { CalendarFiles.Write(Path.Combine(runFolder, "cancel"), new { value = true }); return Json(new { cancelled = true, status = Status(runFolder) }); }
        if (command == "calendar_resume")
        {
            // A completed run is reported as resumed without starting a worker. Any other state
            // relaunches, and Launch throws if a tracked worker is still alive.
            if (Status(runFolder).State == "completed") return Json(new { runId, resumed = true });
            await Launch(project.ProjectDirectory, runFolder, runId);
            return Json(new { runId });
        }
        if (command == "calendar_series")
        {
            // series.json may not exist yet for a run still in progress; then points is empty and
            // no day files are read.
            var points = File.Exists(Path.Combine(runFolder, "series.json")) ? CalendarFiles.Read<CalendarSummary[]>(Path.Combine(runFolder, "series.json")) : [];
            // Without ordinals, only the per-day summaries are returned. With ordinals, they must
            // be 1 to 500 distinct non-negative arc ordinals.
            if (!args.TryGetProperty("ordinals", out var selected)) return Json(new { manifest = definition, status = Status(runFolder), points });
            var ordinals = selected.EnumerateArray().Select(x => x.GetInt32()).ToArray();
            if (ordinals.Length is < 1 or > 500 || ordinals.Any(x => x < 0) || ordinals.Distinct().Count() != ordinals.Length)
                throw new ArgumentException("Select 1–500 distinct corridor arcs.");
            // For one arc, each day's value is read by ordinal through CalendarArcHistory.Read. A
            // null sample leaves that day's fields null. Day files are addressed by each summary's
            // position in series.json.
            if (ordinals.Length == 1)
            {
                var rows = await Task.Run(() => points.Select((point, index) =>
                {
                    var sample = CalendarArcHistory.Read(CalendarResultArchive.DayPath(runFolder, index), ordinals[0]);
                    return new
                    {
                        date = point.Date,
                        flowPassengersHour = sample?.Flow,
                        timeSeconds = sample?.TimeSeconds,
                        closed = sample?.Closed,
                        congestedTimeSeconds = sample?.TimeSeconds
                    };
                }).ToArray());
                return Json(new { manifest = definition, status = Status(runFolder), points = rows });
            }

            // For several arcs, each day file is read whole, and only the arcs whose ordinal was
            // requested are kept.
            var series = new List<object>();
            for (int index = 0; index < points.Length; index++)
            {
                var selectedArcs = (await Task.Run(() => CalendarArcHistory.ReadDay(CalendarResultArchive.DayPath(runFolder, index)).Arcs))
                    .Where(arc => ordinals.Contains(arc.Ordinal)).ToArray();
                // The corridor time is the sum of the selected arcs' times, but only when every
                // requested ordinal is present and has a time. For ordinals 3 and 7 at 120 s and
                // 80 s this gives 200; if arc 7 is missing or has no time, the day gets null
                // instead of a partial sum.
                double? corridorSeconds = selectedArcs.Length == ordinals.Length && selectedArcs.All(arc => arc.TimeSeconds.HasValue)
                    ? selectedArcs.Sum(arc => arc.TimeSeconds!.Value)
                    : null;
                series.Add(new { date = points[index].Date, corridorSeconds });
            }
            return Json(new { manifest = definition, status = Status(runFolder), points = series });
        }
        if (command == "calendar_day")
        {
            // A day of -1 addresses the baseline state, and 0 onward address scenario days. For a
            // ten-day scenario the valid range is -1 to 9.
            int day = args.GetProperty("day").GetInt32();
            int offset = args.TryGetProperty("offset", out var offsetProperty) ? offsetProperty.GetInt32() : 0;
            // Arcs are paged with a default and maximum page size of 5000. An offset past the end
            // returns an empty page, with total still giving the full count.
            int limit = args.TryGetProperty("limit", out var limitProperty) ? limitProperty.GetInt32() : 5_000;
            if (day < -1 || day > definition.Scenario.End.DayNumber - definition.Scenario.Start.DayNumber || offset < 0 || limit is < 1 or > 5_000)
                throw new ArgumentException("Invalid calendar page.");
            var path = CalendarResultArchive.DayPath(runFolder, day);
            var page = await Task.Run(() =>
            {
                // The existence check runs inside the same background task as the read. A day not
                // yet written by the worker is reported as not computed rather than as a missing
                // file.
                if (!CalendarResultArchive.Exists(path)) throw new InvalidOperationException("This state has not been computed.");
                return CalendarArcHistory.ReadDay(path);
            });
            var metadata = page.Metadata;
            return Json(new
            {
                runId,
                day,
                projectId = project.ProjectId,
                projectRevision = project.Revision,
                sourceRunId = definition.Scenario.SourceRunId,
                summary = metadata.GetProperty("summary"),
                baseline = day == -1,
                diagnostics = metadata.TryGetProperty("diagnostics", out var diagnostics) ? diagnostics : (JsonElement?)null,
                modalOds = metadata.TryGetProperty("modalOds", out var modal) ? modal : (JsonElement?)null,
                transitLoads = metadata.TryGetProperty("transitLoads", out var transitLoads) ? transitLoads : (JsonElement?)null,
                suspendedPatterns = metadata.TryGetProperty("suspendedPatterns", out var suspended) ? suspended : (JsonElement?)null,
                offset,
                total = page.Arcs.Length,
                arcs = page.Arcs.Skip(offset).Take(limit).ToArray()
            });
        }
        throw new InvalidDataException("Unknown calendar operation.");
    }
    /// <summary>
    /// Builds the catalog's configuration block. It returns the zone ids, the transit design
    /// versions saved for this exact project revision, and the plan of the selected version.
    /// </summary>
    private static object CalendarConfiguration(BrasaRixProjectIdentity project, string? versionId)
    {
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        var zones = new List<string>();
        using (var zoneCommand = db.CreateCommand())
        {
            // One row beyond the 2000 returned is read, but only the first 2000 zone ids are sent,
            // alongside zoneLimit.
            zoneCommand.CommandText = "SELECT element_id FROM zones ORDER BY ordinal LIMIT 2001";
            using var zoneReader = zoneCommand.ExecuteReader();
            while (zoneReader.Read()) zones.Add(zoneReader.GetString(0));
        }
        var versions = new List<object>();
        JsonElement? plan = null;
        string? selected = null;
        using (var hasTransit = db.CreateCommand())
        {
            // Projects without the transit design table get no versions and no plan. In that case
            // a requested versionId is ignored as well, because the selection happens only inside
            // this branch.
            hasTransit.CommandText = "SELECT 1 FROM sqlite_master WHERE name='ms_transit_design_versions'";
            if (hasTransit.ExecuteScalar() != null)
            {
                using var transitCommand = db.CreateCommand();
            transitCommand.CommandText = "SELECT id,name FROM ms_transit_design_versions WHERE project_id=$p AND source_revision=$r ORDER BY created_utc DESC LIMIT 100";
        transitCommand.Parameters.AddWithValue("$p", project.ProjectId);
        transitCommand.Parameters.AddWithValue("$r", project.Revision);
        using (var transitReader = transitCommand.ExecuteReader())
        {
            while (transitReader.Read())
            {
                var id = transitReader.GetString(0);
                versions.Add(new { id, name = transitReader.GetString(1) });
                // Versions are read newest first, so without a requested id the most recent
                // version becomes the default selection.
                selected ??= id;
            }
        }
        selected = versionId ?? selected;
        if (selected != null)
        {
            transitCommand.Parameters.Clear();
            // The same command is reused with its parameters cleared, to load the selected
            // version's document. The version must match this project and revision.
            transitCommand.CommandText = "SELECT document FROM ms_transit_design_versions WHERE id=$id AND project_id=$p AND source_revision=$r";
            transitCommand.Parameters.AddWithValue("$id", selected);
            transitCommand.Parameters.AddWithValue("$p", project.ProjectId);
            transitCommand.Parameters.AddWithValue("$r", project.Revision);
            if (transitCommand.ExecuteScalar() is string documentText)
            {
                using var document = JsonDocument.Parse(documentText);
                // The plan is cloned because the JsonDocument it comes from is disposed when this
                // block ends.
                plan = document.RootElement.GetProperty("plan").Clone();
            }
            else throw new InvalidDataException("Transit version is unavailable on this project revision.");
            }
            }
        }
        var modes = new[] { "road", "transit" };
        return new { zones = zones.Take(2000), zoneLimit = 2000, transitVersions = versions, transitVersionId = selected, transitPlan = plan, modes, choiceModel = "exponential" };
    }
    /// <summary>
    /// Checks a multimodal scenario against the project database and its transit design, and throws
    /// InvalidDataException at the first rule broken. Zones come first, then the design version,
    /// period and pattern times, then road alignments and stop access.
    /// </summary>
    private static void ValidateMultimodalSource(SqliteConnection db, CalendarScenario scenario, string projectId, long revision)
    {
        if (scenario.Multimodal is not { } multimodal) return;
        var zones = new HashSet<string>();
        using (var zoneCommand = db.CreateCommand())
        {
            zoneCommand.CommandText = "SELECT element_id FROM zones";
            using var reader = zoneCommand.ExecuteReader();
            while (reader.Read()) zones.Add(reader.GetString(0));
        }
        // Every population origin and destination must be a zone of the current project. This
        // applies even when transit is disabled.
        if (multimodal.Population.Any(p => !zones.Contains(p.Origin) || !zones.Contains(p.Destination)))
            throw new InvalidDataException("Choose population OD zones from the current project.");
        if (!multimodal.Transit) return;
        var service = multimodal.Service;
        using var versionCommand = db.CreateCommand();
        versionCommand.CommandText = "SELECT document FROM ms_transit_design_versions WHERE id=$id AND project_id=$p AND source_revision=$r";
        versionCommand.Parameters.AddWithValue("$id", service.VersionId);
        versionCommand.Parameters.AddWithValue("$p", projectId);
        versionCommand.Parameters.AddWithValue("$r", revision);
        // The transit version must be stored for this project and revision, and its report must
        // mark it structurally valid.
        if (versionCommand.ExecuteScalar() is not string documentText)
            throw new InvalidDataException("Select a current immutable transit design.");
        using var document = JsonDocument.Parse(documentText);
        var plan = document.RootElement.GetProperty("plan");
        if (!document.RootElement.GetProperty("report").GetProperty("structurallyValid").GetBoolean())
            throw new InvalidDataException("Transit design is not structurally valid.");
        // Exactly one plan period may carry the service's PeriodId. SingleOrDefault throws if two
        // do, and yields an undefined element, rejected next, if none does.
        var period = plan.GetProperty("periods").EnumerateArray().SingleOrDefault(p => p.GetProperty("id").GetString() == service.PeriodId);
        if (period.ValueKind == JsonValueKind.Undefined) throw new InvalidDataException("Unknown transit service period.");
        if (multimodal.Road && scenario.SharedDemand == null)
        {
            using var road = db.CreateCommand();
            road.CommandText = "SELECT period_start,period_end FROM ms_assignment_runs WHERE run_id=$id";
            road.Parameters.AddWithValue("$id", scenario.SourceRunId);
            using var reader = road.ExecuteReader();
            // Converts an "HH:mm" string to minutes after midnight, so "07:30" becomes 450, for
            // comparison with the period's startMinute and endMinute.
            int Minutes(string value)
            {
                var time = TimeOnly.ParseExact(value, "HH:mm");
                return time.Hour * 60 + time.Minute;
            }
            // When road demand comes from the saved assignment, its period must match the transit
            // period in both start and end minutes. A missing run row fails the same check.
            if (!reader.Read() || Minutes(reader.GetString(0)) != period.GetProperty("startMinute").GetInt32() ||
                Minutes(reader.GetString(1)) != period.GetProperty("endMinute").GetInt32())
                throw new InvalidDataException("Road and transit must use the same representative period.");
        }
        // Pattern ids in Times, zone–stop pairs in Access and pattern–segment pairs in Alignments
        // must each be unique.
        if (service.Times.Select(x => x.PatternId).Distinct().Count() != service.Times.Length ||
            service.Access.Select(x => (x.Zone, x.Stop)).Distinct().Count() != service.Access.Length ||
            service.Alignments.Select(x => (x.Pattern, x.Segment)).Distinct().Count() != service.Alignments.Length)
            throw new InvalidDataException("Duplicate transit input axes.");
        // A pattern is active when its frequency for the service period is above zero. The
        // frequencies object must contain the period id, or GetProperty throws.
        var active = plan.GetProperty("patterns").EnumerateArray()
            .Where(p => p.GetProperty("frequencies").GetProperty(service.PeriodId).GetDouble() > 0).ToArray();
        // Times must be supplied for the active patterns and nothing else: a missing or an extra
        // pattern both fail this set comparison.
        if (!active.Select(p => p.GetProperty("id").GetString()!).ToHashSet()
            .SetEquals(service.Times.Select(x => x.PatternId)))
            throw new InvalidDataException("Supply segment times for exactly the active transit patterns.");
        var segments = new HashSet<(string Pattern, int Segment)>();
        var stops = new HashSet<string>();
        foreach (var pattern in active)
        {
            var id = pattern.GetProperty("id").GetString()!;
            var times = service.Times.Single(x => x.PatternId == id).SegmentSeconds;
            // Each active pattern must be marked reviewed and have exactly one time per segment
            // id.
            if (pattern.GetProperty("engineeringStatus").GetString() != "reviewed" ||
                times.Length != pattern.GetProperty("segmentIds").GetArrayLength())
                throw new InvalidDataException("Active patterns require engineering review and one time per segment.");
            // When running minutes are saved, the segment seconds must add up to them within a
            // relative tolerance. For 12 minutes the target is 720 s, so segments of 300 and 420
            // pass. The tolerance is 1e-6 of the sum, and never less than 1e-6 s.
            if (pattern.GetProperty("runningMinutes").ValueKind == JsonValueKind.Number &&
    Math.Abs(times.Sum() - 60d * pattern.GetProperty("runningMinutes").GetDouble()) > 1e-6 * Math.Max(1d, times.Sum()))
    throw new InvalidDataException("Segment seconds must reconcile with saved running minutes.");
            foreach (var stop in pattern.GetProperty("stopIds").EnumerateArray()) stops.Add(stop.GetString()!);
            // Segments are numbered 0 to n−1 per pattern, which is the key space that Alignments
            // must cover in joint mode.
            for (int i = 0; i < times.Length; i++) segments.Add((id, i));
        }
        if (multimodal.Road && !segments.SetEquals(service.Alignments.Select(x => (x.Pattern, x.Segment))))
            throw new InvalidDataException("Joint mode requires a reviewed road alignment for every active transit segment.");
        if (multimodal.Road)
        {
            // For each road link, holds its tail and head node and its bus flag from the link's
            // tsys properties. The flag is null when no numeric bus value exists, and any non-zero
            // value counts as allowed.
            var roadLinks = new Dictionary<string, (string Tail, string Head, bool? Bus)>();
            using (var links = db.CreateCommand())
            {
                links.CommandText = "SELECT element_id,CAST(tail AS TEXT),CAST(head AS TEXT),json FROM links WHERE element_id IS NOT NULL";
                using var reader = links.ExecuteReader();
                while (reader.Read())
                {
                    using var properties = JsonDocument.Parse(reader.GetString(3));
                    bool? bus = null;
                    if (properties.RootElement.GetProperty("properties").TryGetProperty("tsys", out var tsys) &&
                        tsys.TryGetProperty("bus", out var value) && value.TryGetDouble(out var number)) bus = number != 0;
                    roadLinks.Add(reader.GetString(0), (reader.GetString(1), reader.GetString(2), bus));
                }
            }
            // An optional busAccess object in the plan overrides the link's own flag for the links
            // it lists.
            var busAccess = plan.TryGetProperty("busAccess", out var accessMatrix) && accessMatrix.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<Dictionary<string, bool>>(accessMatrix)
                : null;
            // Within each pattern, the links of all segments are walked in segment order. Each
            // link's tail must equal the previous link's head. Only an explicit false bus
            // permission rejects a link; an unknown (null) one passes.
            foreach (var group in service.Alignments.GroupBy(a => a.Pattern))
            {
                string? node = null;
                foreach (var link in group.OrderBy(a => a.Segment).SelectMany(a => a.LinkIds))
                {
                    if (!roadLinks.TryGetValue(link, out var info)) throw new InvalidDataException("Unknown bus alignment road: " + link);
                    var allowed = busAccess?.TryGetValue(link, out var matrixValue) == true ? matrixValue : info.Bus;
                    if (allowed == false || (node != null && node != info.Tail))
                        throw new InvalidDataException("Bus alignment is prohibited or discontinuous: " + link);
                    node = info.Head;
                }
            }
        }
        // Access rows must join project zones to stops of active patterns, and walks must join
        // such stops. Every population endpoint zone must also have at least one access row.
        if (service.Access.Any(x => !zones.Contains(x.Zone) || !stops.Contains(x.Stop)) ||
            service.Walks.Any(x => !stops.Contains(x.FromStop) || !stops.Contains(x.ToStop)) ||
            multimodal.Population.Any(p =>
                !service.Access.Any(a => a.Zone == p.Origin) ||
                !service.Access.Any(a => a.Zone == p.Destination)))
            throw new InvalidDataException("Review stop/zone access and transfer walks for every population endpoint.");
        // Transit events name a pattern id in LinkId, and that pattern must be active in the
        // service period.
        foreach (var arc in scenario.Events.Where(e => e.Kind.StartsWith("transit_", StringComparison.Ordinal)))
            if (!active.Any(p => p.GetProperty("id").GetString() == arc.LinkId))
                throw new InvalidDataException("Transit event targets an inactive or unknown pattern.");
    }
    /// <summary>
    /// Reads a run's progress and corrects in-progress states when no worker appears to be alive.
    /// It also reports the result to the studio activity display, so every status query refreshes
    /// that entry.
    /// </summary>
    private static CalendarProgress Status(string folder)
    {
        string statusPath = Path.Combine(folder, "status.json");
        CalendarProgress progress;
        try { progress = CalendarFiles.Read<CalendarProgress>(statusPath); }
        catch (FileNotFoundException)
        {
            // A missing status.json counts as queued only while a tracked, unexited process exists
            // for the folder. Otherwise it is interrupted with zero counts.
            progress = new(Processes.TryGetValue(folder, out var starting) && !starting.HasExited ? "queued" : "interrupted", 0, 0);
        }
        // An in-progress state with no live tracked process may still belong to a worker this
        // process did not start, so run.lock decides the outcome.
        if ((progress.State is "queued" or "preparing" or "equilibrating" or "running") &&
            (!Processes.TryGetValue(folder, out var process) || process.HasExited))
        {
            if (!File.Exists(Path.Combine(folder, "run.lock"))) progress = progress with { State = "interrupted" };
            else
            {
                try
                {
                    // Opening the lock with FileShare.None succeeds only if no other handle holds
                    // it. Success therefore means no worker is running and the state becomes
                    // interrupted. An IOException means a holder exists, so the state is kept.
                    using var _ = new FileStream(Path.Combine(folder, "run.lock"), FileMode.Open, FileAccess.Read, FileShare.None);
                    progress = progress with { State = "interrupted" };
                }
                catch (IOException) { }
            }
        }
        string activityId = "calendar:" + folder;
        // Active states update a running activity entry, and any other state finishes it, flagged
        // as an error only for failed.
        if (progress.State is "queued" or "preparing" or "equilibrating" or "running")
            StudioActivityStatus.Report(activityId, "Day-to-day", ProgressMessage(progress), false);
        else StudioActivityStatus.Finish(activityId, ProgressMessage(progress), progress.State == "failed", true);
        return progress;
    }

    /// <summary>
    /// Joins the localized phase and whichever progress figures are present with " · ". For
    /// example, a running run with 3 of 10 days done and 312 s elapsed yields "Running · 3 / 10
    /// Days · Elapsed 00:05:12", before localization.
    /// </summary>
    private static string ProgressMessage(CalendarProgress status)
    {
        string phase = status.State switch
        {
            "equilibrating" => "Initial equilibrium",
            "preparing" => "Preparing paths",
            "queued" => "Queued",
            "running" => "Running",
            "completed" => "Completed",
            "failed" => "Failed",
            "cancelled" => "Cancelled",
            _ => status.State
        };

        var parts = new List<string> { StudioLocalization.Text(phase) };
        if (status.PreparedPairs is { } preparedPairs)
            parts.Add($"{preparedPairs:N0} / {status.TotalPairs:N0} {StudioLocalization.Text("OD pairs")}");
        if (status.InitialIterations is { } iterations)
            parts.Add($"{StudioLocalization.Text("Iterations")} {iterations:N0} / {status.InitialMaximumIterations:N0}");
        if (status.InitialRelativeGap is { } gap)
            parts.Add($"{StudioLocalization.Text("Relative gap")} {gap:G3}");
        // Day counts are shown only once days are being simulated or finished, since earlier
        // phases report pairs and iterations instead.
        if (status.State is "running" or "completed")
            parts.Add($"{status.CompletedDays} / {status.TotalDays} {StudioLocalization.Text("Days")}");
        if (status.ElapsedSeconds is { } elapsed)
            parts.Add(StudioLocalization.Format("Elapsed {0}", TimeSpan.FromSeconds(elapsed).ToString(@"hh\:mm\:ss")));
        return string.Join(" · ", parts);
    }
    /// <summary>
    /// Starts the worker for a run folder. It refuses when a tracked worker is alive, or when
    /// another handle holds run.lock. It resets status.json to queued and hands the process to
    /// Observe.
    /// </summary>
    private static async Task Launch(string project, string folder, string id)
    {
        await Gate.WaitAsync();
        try
        {
            if (Processes.TryGetValue(folder, out var existing) && !existing.HasExited) throw new InvalidOperationException("Calendar is already running.");
            // Opening and closing the lock with FileShare.None throws IOException if a worker
            // still holds it, even one not tracked here. It also creates the lock file if it is
            // absent.
            using (new FileStream(Path.Combine(folder, "run.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { }
            if (!File.Exists(Worker)) throw new FileNotFoundException("Calendar worker is unavailable.");
            File.Delete(Path.Combine(folder, "cancel"));
            // status.json must already exist. Its counts are kept, and only the state and error
            // are reset, so a resumed run shows its previous progress until the worker updates it.
            var previous = CalendarFiles.Read<CalendarProgress>(Path.Combine(folder, "status.json"));
            CalendarFiles.Write(Path.Combine(folder, "status.json"), previous with { State = "queued", Error = null });
            var process = Process.Start(new ProcessStartInfo(Worker)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { "--run", project, id }
            }) ?? throw new IOException("Calendar worker did not start.");
            Processes[folder] = process;
            // Observe is not awaited, so Launch returns as soon as the process starts. Observe
            // later unregisters the process and records abnormal exits.
            _ = Observe(process, folder);
        }
        finally { Gate.Release(); }
    }
    private static async Task Observe(Process process, string folder)
    {
        try
        {
            // Both redirected streams are drained concurrently before waiting for exit, so a full
            // pipe cannot block the worker.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            await output;
            string failure = await error;
            // On a non-zero exit, status.json is marked failed with up to 2000 characters of
            // standard error, unless the worker already wrote its own failed state.
            if (process.ExitCode != 0)
            {
                var status = CalendarFiles.Read<CalendarProgress>(Path.Combine(folder, "status.json"));
                if (status.State != "failed") CalendarFiles.Write(Path.Combine(folder, "status.json"), status with { State = "failed", Error = "Calendar worker stopped: " + failure[..Math.Min(failure.Length, 2000)] });
            }
        }
        finally { Processes.TryRemove(folder, out _); process.Dispose(); }
    }
}

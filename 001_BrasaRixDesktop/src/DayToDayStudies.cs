/*
 * Stores day-to-day simulation studies as JSON files under the project's studies/day-to-day folder
 * and handles the desktop commands that work on them. DispatchAsync runs one command at a time
 * behind a semaphore and first checks the caller's expected project id and revision. It forwards
 * day_source_ commands to the results store. For the other commands it reads the static-assignment
 * source, then handles catalog, save, run or delete. The nested Project helper stamps each
 * calendar-service call with the project identity, adds missing run records to a catalog, and
 * decides whether a study still matches the project and its road reference. Study files are
 * changed only while a per-study exclusive lock file is held, are checked on read by id, schema
 * and a SHA-256 fingerprint of the scenario, and are replaced through a temporary file.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BrasaRix.Desktop;

internal static class DayToDayStudies
{
    /// <summary>
    /// Single-slot gate: within this process only one dispatch runs at a time, so the lock files,
    /// reads and rewrites of two commands never interleave here.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Lets a caller route a command here; the names match the branches of DispatchAsync, where
    /// day_source_ names go to the results store and the rest are study commands.
    /// </summary>
    internal static bool Handles(string command) => command is
        "day_study_catalog" or "day_study_save" or "day_source_map" or "day_study_run" or "day_study_delete" or
        "day_source_catalog" or "day_source_convergence";

    /// <summary>
    /// Per-dispatch context holding the project folder path, the inspected identity and the
    /// static-assignment source document that stale consults.
    /// </summary>
    private sealed class Project
    {
        public string path = "";
        public BrasaRixProjectIdentity project = null!;
        public JsonElement source;

        /// <summary>
        /// Writes the expected project id and revision into the passed payload, so the calendar
        /// service can refuse a call against a changed project, then reparses the reply into a
        /// mutable JsonObject.
        /// </summary>
        internal async Task<JsonObject> call(string operation, JsonObject payload)
        {
            payload["expectedProjectId"] = project.ProjectId;
            payload["expectedRevision"] = project.Revision;
            return JsonNode.Parse((await CalendarService.DispatchAsync(path, operation, DayToDayStudies.Element(payload))).GetRawText())!.AsObject();
        }

        /// <summary>
        /// Appends a status record to the catalog's runs array for each requested id not already in
        /// it, so later lookups by runId find it. Ids are deduplicated first. An id that is not an
        /// N-format Guid aborts the whole call, while an IOException or InvalidOperationException
        /// from the status call just leaves that run out.
        /// </summary>
        internal async Task fresh(JsonObject calendar, IEnumerable<string> ids)
        {
            // Records without a runId contribute an empty string, which never equals a valid
            // N-format Guid.
            var have = new HashSet<string>(calendar["runs"]!.AsArray().Select(r => r?["manifest"]?["runId"]?.ToString() ?? ""), StringComparer.Ordinal);
            foreach (var id in ids.Distinct(StringComparer.Ordinal))
            {
                if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("The saved simulation could not be read.");
                if (have.Contains(id)) continue;
                try
                {
                    var runs = calendar["runs"]!.AsArray();
                    runs.Add(await call("calendar_status", new() { ["runId"] = id }));
                }
                catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
            }
        }

        /// <summary>
        /// A study is stale when its stored project id or revision differs from the current
        /// project. Example: saved at revision 7, project now at 8, so the result is true whatever
        /// the scenario. Otherwise, unless road is explicitly false or the source is
        /// "empty-network", it is stale when its sourceRunId is missing from
        /// currentAssignmentRunIds.
        /// </summary>
        internal bool stale(JsonObject study)
        {
            if (study["projectId"]?.ToString() != project.ProjectId || study["revision"]?.GetValue<long>() != project.Revision) return true;
            // A missing multimodal or road value makes the != false test true, so an absent flag
            // counts as road enabled.
            if (study["scenario"]!["multimodal"]?["road"]?.GetValue<bool>() != false && study["scenario"]!["sourceRunId"]!.ToString() != "empty-network")
                return !source.GetProperty("currentAssignmentRunIds").EnumerateArray().Any(id => id.GetString() == study["scenario"]!["sourceRunId"]!.ToString());
            return false;
        }
    }

    private static JsonElement Element(JsonNode value) => JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// Lowercase hex SHA-256 of the scenario's compact JSON text; any change in the serialized
    /// text, including property order, changes the fingerprint.
    /// </summary>
    private static string Hash(JsonNode scenario) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scenario.ToJsonString()))).ToLowerInvariant();
    /// <summary>
    /// Only these four states count as in progress; any other state, or a missing status, is
    /// treated as finished.
    /// </summary>
    private static bool Active(JsonNode run)
    {
        var state = run?["status"]?["state"]?.ToString();
        return state is "queued" or "preparing" or "equilibrating" or "running";
    }
    /// <summary>
    /// Throws for a path that exists and is a reparse point such as a symbolic link or junction. A
    /// path that does not exist yet passes.
    /// </summary>
    private static void Check(string path)
    {
        if (Path.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Calendar storage must remain in the project.");
    }
    /// <summary>
    /// Lazily yields the source run id and display name of each live study of this project that
    /// uses the road network, with the folder id used when the name is missing. Folders that are
    /// not N-format Guids or lack study.json are skipped, but a study that fails Read validation
    /// throws out of the enumeration.
    /// </summary>
    internal static IEnumerable<(string SourceRunId, string Name)> StaticReferences(BrasaRixProjectIdentity project)
    {
        var root = Folder(project.ProjectDirectory);
        if (!Directory.Exists(root)) yield break;
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            var id = Path.GetFileName(directory);
            if (!Guid.TryParseExact(id, "N", out _) || !File.Exists(Path.Combine(Folder(project.ProjectDirectory, id), "study.json"))) continue;
            var study = Read(project.ProjectDirectory, id);
            if ((study["deleted"]?.GetValue<bool>() ?? false) || study["projectId"]?.ToString() != project.ProjectId) continue;
            var scenario = study["scenario"]!.AsObject();
            if (scenario["multimodal"]?["road"]?.GetValue<bool>() == false) continue;
            var source = scenario["sourceRunId"]?.ToString();
            if (source is { Length: > 0 }) yield return (source, scenario["name"]?.ToString() ?? id);
        }
    }
    /// <summary>
    /// Yields nothing when the key is absent; elements are assumed non-null.
    /// </summary>
    private static IEnumerable<string> Ids(JsonObject study, string key) =>
        study[key]?.AsArray().Select(n => n!.ToString()!) ?? [];
    /// <summary>
    /// Moves a study onto the current/1 result policy once. Old runIds become legacyRunIds, which
    /// Reclaim always keeps, and the managed and pending lists start empty. A second call does
    /// nothing.
    /// </summary>
    private static void Adopt(JsonObject study)
    {
        if (study["resultPolicy"]?.ToString() == "current/1") return;
        study["legacyRunIds"] = study["runIds"]!.DeepClone();
        study["resultPolicy"] = "current/1";
        study["managedRunIds"] = new JsonArray();
        study["pendingReclaimRunIds"] = new JsonArray();
    }
    /// <summary>
    /// Opens .edit.lock with FileShare.None, so any other opener gets an IOException until the
    /// returned stream is disposed. Callers hold it across their whole read-modify-write. It also
    /// creates the study folder.
    /// </summary>
    private static FileStream Lock(string project, string id)
    {
        var folder = Folder(project, id); Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, ".edit.lock"); Check(path);
        return new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    /// <summary>
    /// Deletes the folders of runs queued in pendingReclaimRunIds, but only when the study's latest
    /// run is in the catalog and not active. Queue entries that are the latest run or a legacy run
    /// stay queued, and runs whose folder is already gone drop out. The queue is replaced only when
    /// something changed, and the return value tells the caller whether a rewrite is needed.
    /// </summary>
    private static bool Reclaim(string project, JsonObject study, JsonArray calendar)
    {
        var latest = Ids(study, "runIds").LastOrDefault();
        var record = calendar.FirstOrDefault(r => r?["manifest"]?["runId"]?.ToString() == latest);
        if (record is null || Active(record)) return false;
        var pending = new JsonArray();
        var changed = false;
        foreach (var execution in Ids(study, "pendingReclaimRunIds"))
        {
            if (execution == latest || Ids(study, "legacyRunIds").Contains(execution)) { pending.Add(execution); continue; }
            if (!Guid.TryParseExact(execution, "N", out _)) throw new InvalidDataException("The saved simulation could not be read.");
            // Builds project/scenarios/calendar/<id> one segment at a time, so each intermediate
            // folder is checked for a reparse point, not only the last one.
            var path = Path.GetFullPath(project); foreach (var item in new[] { "scenarios", "calendar", execution }) { path = Path.Combine(path, item); Check(path); }
            if (!Directory.Exists(path)) { changed = true; continue; }
            try
            {
                var entries = Directory.GetFileSystemEntries(path); foreach (var item in entries) Check(item);
                // A subfolder or any file name IsRunArtifact does not accept keeps the run queued
                // instead of deleting unknown content.
                if (entries.Any(file => !File.Exists(file) || !IsRunArtifact(file))) { pending.Add(execution); continue; }
                var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(path, "manifest.json")))!;
                var runStatus = JsonNode.Parse(File.ReadAllText(Path.Combine(path, "status.json")))!;
                // Deletion also needs the manifest to name this run and this study's project, and
                // the status to be terminal; otherwise the run waits for a later pass.
                if (manifest["runId"]?.ToString() != execution || manifest["projectId"]?.ToString() != study["projectId"]?.ToString() ||
                    runStatus["state"]?.ToString() is not ("completed" or "failed" or "cancelled" or "interrupted")) { pending.Add(execution); continue; }
                // Opening run.lock exclusively and closing it at once throws IOException while
                // another holder keeps it open, which leaves the run queued through the catch
                // below.
                using (new FileStream(Path.Combine(path, "run.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { }
                // If a delete fails partway, the IOException keeps the half-emptied folder queued
                // for a retry.
                foreach (var file in entries) File.Delete(file);
                Directory.Delete(path); changed = true;
            }
            catch (IOException) { pending.Add(execution); }
        }
        if (changed) study["pendingReclaimRunIds"] = pending;
        return changed;
    }
    /// <summary>
    /// Returns studies/day-to-day under the full project path, or one study's subfolder when an id
    /// is given. The id must be an N-format Guid, 32 hex digits, so it is always a single plain
    /// segment. The loop walks from the target up through its parents while still under the root
    /// and throws on any existing reparse point, while folders that do not exist yet are allowed.
    /// </summary>
    private static string Folder(string project, string? id = null)
    {
        if (id is not null && !Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("The saved simulation could not be read.");
        var root = Path.GetFullPath(project); var folder = Path.Combine(root, "studies", "day-to-day", id ?? "");
        for (var directory = new DirectoryInfo(folder); directory is not null && directory.FullName.StartsWith(root, StringComparison.OrdinalIgnoreCase); directory = directory.Parent)
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Calendar storage must remain in the project.");
        return folder;
    }
    /// <summary>
    /// Rejects files over 4,194,304 bytes (4 MiB) before parsing. It then requires the stored id,
    /// schema and fingerprint to match, so a scenario edited outside the app without updating its
    /// hash is refused.
    /// </summary>
    private static JsonObject Read(string project, string id)
    {
        var path = Path.Combine(Folder(project, id), "study.json"); Check(path);
        if (new FileInfo(path).Length > 4_194_304) throw new InvalidDataException("The saved simulation could not be read.");
        var study = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        if (study["id"]?.ToString() != id || study["schema"]?.ToString() != "brasarix.day-to-day-study/1" ||
            study["fingerprint"]?.ToString() != Hash(study["scenario"]!)) throw new InvalidDataException("The saved simulation could not be read.");
        return study;
    }
    /// <summary>
    /// Writes to a uniquely named temp file beside study.json and moves it over the target, so
    /// readers see either the old or the new whole file. The finally removes the temp file if the
    /// move did not happen.
    /// </summary>
    private static void Write(string project, JsonObject study)
    {
        var folder = Folder(project, study["id"]!.ToString()); Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "study.json"); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; Check(path);
        try { File.WriteAllText(temp, study.ToJsonString()); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static async Task<JsonElement> DispatchAsync(string path, string command, JsonElement args)
    {
        await Gate.WaitAsync();
        try
        {
            // Every command, including source ones, is refused unless the caller's expected
            // project id and revision match the inspected project.
            var project = await BrasaRixProjectStore.InspectAsync(path);
            if (args.GetProperty("expectedProjectId").GetString() != project.ProjectId ||
                args.GetProperty("expectedRevision").GetInt64() != project.Revision)
                throw new InvalidOperationException("The project changed. Save a new simulation before running.");
            var binding = JsonNode.Parse(args.GetRawText())!.AsObject();
            if (command.StartsWith("day_source_", StringComparison.Ordinal))
            {
                // command[11..] drops the 11-character "day_source_" prefix, so day_source_map is
                // sent as map.
                var result = await ResultsStore.DispatchLegacyAsync(path, command[11..], args);
                if (command is not "day_source_catalog") return result;
                var all = JsonNode.Parse(result.GetRawText())!.AsObject();
                var names = StaticSimulationDefinitions.AssignmentNames(project.ProjectDirectory, project.ProjectId);
                foreach (var run in all["runs"]!.AsArray()) if (names.TryGetValue(run!["runId"]!.ToString(), out var name)) run["simulationName"] = name;
                return Element(all);
            }
            var source = await StaticAssignmentSource.ReadAsync(path, args);

            if (command is "day_study_catalog")
            {
                var Project = new Project { path = path, project = project, source = source };
                var calendar = await Project.call("calendar_catalog", new JsonObject());
                var studies = new JsonArray();
                var folder = Folder(path);
                // Only the 500 most recently created study folders are listed.
                if (Directory.Exists(folder)) foreach (var directory in Directory.EnumerateDirectories(folder)
                    .OrderByDescending(Directory.GetCreationTimeUtc).Take(500))
                {
                    var id = Path.GetFileName(directory);
                    if (!Guid.TryParseExact(id, "N", out _) || !File.Exists(Path.Combine(directory, "study.json"))) continue;
                    using var held = Lock(path, id);
                    var study = Read(path, id);
                    if ((study["deleted"]?.GetValue<bool>() ?? false) || study["projectId"]?.ToString() != project.ProjectId) continue;
                    // Fetches only the latest run if the catalog lacks it, which is all Reclaim
                    // and the carried record below look at.
                    await Project.fresh(calendar, Ids(study, "runIds").TakeLast(1));
                    // The study is rewritten only when Reclaim changed its queue. The stale and
                    // runs fields set afterwards go into the response only and are not saved.
                    if (Reclaim(path, study, calendar["runs"]!.AsArray())) Write(path, study);
                    study["stale"] = Project.stale(study);
                    var carried = new JsonArray();
                    // Carries at most the latest run, and only when its manifest scenario equals
                    // the study's scenario, so a run of an earlier edit is not shown under new
                    // settings.
                    foreach (var execution in Ids(study, "runIds").Reverse().Take(1))
                    {
                        var record = calendar["runs"]!.AsArray().FirstOrDefault(r => r!["manifest"]!["runId"]!.ToString() == execution);
                        if (record is not null && JsonNode.DeepEquals(record["manifest"]!["scenario"], study["scenario"])) carried.Add(record.DeepClone());
                    }
                    study["runs"] = carried;
                    studies.Add(study);
                }
                var all = new JsonObject { ["studies"] = studies, ["available"] = calendar["workerAvailable"]!.DeepClone(), ["currentAssignmentRunIds"] = JsonNode.Parse(source.GetProperty("currentAssignmentRunIds").GetRawText()) };
                return Element(all);
            }
            if (command is "day_study_save")
            {
                var Project = new Project { path = path, project = project, source = source };
                // The scenario returned by the preview, not the caller's, is what gets named,
                // stored and fingerprinted.
                var by = await Project.call("calendar_preview", new() { ["scenario"] = binding["scenario"]!.DeepClone() });
                var calendar = by["scenario"]!.AsObject();
                var name = calendar["name"]!.GetValue<string>().Trim();
                // The trimmed name must have 1 to 120 characters and no control characters; for
                // example "  Peak  " is stored as "Peak".
                if (name.Length is < 1 or > 120 || name.Any(char.IsControl)) throw new InvalidDataException("Enter a simulation name.");
                calendar["name"] = name;
                var selectedId = binding["studyId"]?.ToString();
                // Without a studyId a new study is created and no lock is taken. With one, the
                // lock is held until the method returns.
                using var held = selectedId is null ? null : Lock(path, selectedId);
                var previous = selectedId is null ? null : Read(path, selectedId);
                // The caller must send the fingerprint it last saw, so a save is refused when the
                // study was changed or deleted since then, or belongs to another project.
                if (previous is not null && (previous["projectId"]?.ToString() != project.ProjectId ||
                    previous["deleted"]?.GetValue<bool>() == true || previous["fingerprint"]?.ToString() != binding["expectedStudyFingerprint"]?.ToString()))
                    throw new InvalidOperationException("The saved simulation changed. Select it again.");
                if (previous is not null)
                {
                    var existing = await Project.call("calendar_catalog", new JsonObject());
                    // Adds missing records for all the study's runs first, so the active check
                    // below covers each of them.
                    await Project.fresh(existing, Ids(previous, "runIds"));
                    if (existing["runs"]!.AsArray().Any(r => Ids(previous, "runIds").Contains(r!["manifest"]!["runId"]!.ToString()) && Active(r!)))
                        throw new InvalidOperationException("Wait for the simulation to finish before changing it.");
                }
                // An edit starts from a deep copy of the previous study. A new study gets a fresh
                // id, the current revision and the previewed scenario with its fingerprint.
                JsonObject job = previous?.DeepClone().AsObject() ?? new()
                {
                    ["schema"] = "brasarix.day-to-day-study/1",
                    ["id"] = Guid.NewGuid().ToString("N"),
                    ["name"] = name,
                    ["projectId"] = project.ProjectId,
                    ["revision"] = project.Revision,
                    ["createdUtc"] = DateTime.UtcNow.ToString("O"),
                    ["scenario"] = calendar.DeepClone(),
                    ["fingerprint"] = Hash(calendar),
                    ["runIds"] = new JsonArray()
                };
                var db = job;
                if (previous is null && Project.stale(db)) throw new InvalidOperationException("Select a compatible saved assignment as the road reference.");
                if (previous is not null)
                {
                    // An edit is judged on a copy carrying the new scenario and current revision,
                    // so an older stored revision alone does not block re-saving.
                    var changed = db.DeepClone().AsObject(); changed["scenario"] = calendar.DeepClone(); changed["revision"] = project.Revision;
                    if (Project.stale(changed)) throw new InvalidOperationException("Select a compatible saved assignment as the road reference.");
                    // Same scenario hash at the same revision returns the stored study without
                    // writing anything.
                    if (Hash(calendar) == previous["fingerprint"]?.ToString() && previous["revision"]?.GetValue<long>() == project.Revision) return Element(previous);
                    var versions = Path.Combine(Folder(path, selectedId!), "versions"); Check(versions); Directory.CreateDirectory(versions);
                    // The previous study is kept as versions/<its hash>.json before being
                    // overwritten; an existing snapshot with that hash is left as it is.
                    var copy = Path.Combine(versions, Hash(previous) + ".json"); Check(copy);
                    if (!File.Exists(copy)) File.WriteAllText(copy, previous.ToJsonString());
                    db["name"] = name; db["scenario"] = calendar.DeepClone(); db["fingerprint"] = Hash(calendar); db["revision"] = project.Revision; db["updatedUtc"] = DateTime.UtcNow.ToString("O");
                }
                Adopt(db);
                Write(path, db); return Element(db);
            }

            // Delete and run need an existing study, held under its lock for the rest of the
            // dispatch.
            var plannedStudyId = args.GetProperty("studyId").GetString()!;
            using var plannedHeld = Lock(path, plannedStudyId);
            var saved = Read(path, plannedStudyId);
            if (saved["projectId"]?.ToString() != project.ProjectId || saved["deleted"]?.GetValue<bool>() == true ||
                saved["fingerprint"]?.ToString() != args.GetProperty("expectedStudyFingerprint").GetString()) throw new InvalidOperationException("The saved simulation changed. Select it again.");
            var Project2 = new Project { path = path, project = project, source = source };
            var existing2 = await Project2.call("calendar_catalog", new JsonObject());
            await Project2.fresh(existing2, Ids(saved, "runIds"));
            // Delete and run are both refused while any of the study's runs is active.
            foreach (var execution in saved["runIds"]!.AsArray())
                if (existing2["runs"]!.AsArray().Any(r => r!["manifest"]!["runId"]!.ToString() == execution!.ToString() && Active(r!)))
                    throw new InvalidOperationException("Wait for the simulation to finish before changing it.");
            if (command is "day_study_delete")
            {
                // Soft delete: the flag makes the catalog and StaticReferences skip the study,
                // while its folder and run folders remain.
                saved["deleted"] = true; Write(path, saved);
                return Element(new JsonObject { ["deleted"] = true });
            }
            if (command is not "day_study_run") throw new InvalidDataException("Unknown calendar operation.");
            if (Project2.stale(saved)) throw new InvalidOperationException("The project changed. Save a new simulation before running.");
            Adopt(saved);
            // Its return value is ignored because the study is written below anyway.
            Reclaim(path, saved, existing2["runs"]!.AsArray());
            var execution2 = await Project2.call("calendar_start", new() { ["scenario"] = saved["scenario"]!.DeepClone() });
            // Each previously managed run joins the reclaim queue once. The new run then becomes
            // the only entry of runIds and managedRunIds. Once the new run finishes, a later
            // Reclaim can delete the old folders.
            foreach (var execution in Ids(saved, "managedRunIds")) if (!Ids(saved, "pendingReclaimRunIds").Contains(execution)) saved["pendingReclaimRunIds"]!.AsArray().Add(execution);
            saved["runIds"] = new JsonArray(execution2["runId"]!.DeepClone());
            saved["managedRunIds"] = new JsonArray(execution2["runId"]!.DeepClone());
            Write(path, saved);
            return Element(execution2);
        }
        finally
        {
            // Released in finally so that an exception never leaves later commands waiting on the
            // gate.
            Gate.Release();
        }
    }

    /// <summary>
    /// Accepts the fixed file names a run folder may hold, plus per-day files named day- followed
    /// by at least four digits. For example, day-0001.json and day-12345.json match, while
    /// day-12.json does not.
    /// </summary>
    internal static bool IsRunArtifact(string file) =>
        Path.GetFileName(file) is "manifest.json" or "status.json" or "series.json" or "results.bin" or
            "initial.json" or "provenance.json" or "run.lock" or "cancel" ||
        Regex.IsMatch(Path.GetFileName(file), @"^day-[0-9]{4,}\.json$");
}

/*
 * Serves the simulation window's commands for named static simulations, each kept as a folder of
 * JSON files under the project's studies/simulations directory and named by a 32-digit hex id.
 * DispatchCoreAsync checks the arguments, then lists studies, saves edits, selects a study, or
 * checks and performs deletion. A save that changes the inputs first copies the old study.json
 * into versions/ under its SHA-256 fingerprint and binds every existing run to that fingerprint.
 * BindExecution later uses that binding to show a run beside the definition it was executed with.
 * Deletion writes an archived.json marker instead of removing files, and it is refused while other
 * simulations use one of the study's published results. Every path is checked for reparse points,
 * and files are read with a size cap.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using MacrozoneAssignment;
using StaticMultimodal.Equilibrium;
namespace BrasaRix.Desktop;

internal static class StaticSimulationDefinitions
{
    /// <summary>
    /// The five command names accepted here; DispatchCoreAsync rejects any other command before
    /// doing work.
    /// </summary>
    internal static bool Handles(string command) => command is "static_study_catalog" or "static_study_save"
        or "static_study_delete_check" or "static_study_delete" or "static_study_select";

    /// <summary>
    /// Lowercase hex of SHA-256, always 64 characters. It serves as the concurrency token the
    /// client sends back as expectedStudyFingerprint, and as the snapshot file name under
    /// versions/.
    /// </summary>
    static string Fingerprint(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Only the source revision and settings count as inputs, so a rename alone is not a change. If
    /// both objects lack sourceRevision, null equals null and only settings decide.
    /// </summary>
    static bool SameInputs(JsonObject left, JsonObject right) =>
        left["sourceRevision"]?.GetValue<long>() == right["sourceRevision"]?.GetValue<long>()
        && JsonNode.DeepEquals(left["settings"], right["settings"]);

    static string Folder(string project, string id)
    {
        // The "N" format allows only 32 hex digits with no hyphens, so an id can never add
        // separators or ".." to the path.
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("The saved simulation could not be read.");
        string folder = Path.GetFullPath(project);
        // Each component is checked as the path grows. A component that does not exist yet passes,
        // so callers may create it afterwards.
        foreach (string component in new[] { "studies", "simulations", id })
        {
            folder = Path.Combine(folder, component);
            if (Path.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("The saved simulation could not be read.");
        }
        return folder;
    }

    static byte[] Read(string file)
    {
        // 2,097,152 bytes is 2 MiB. Larger files and reparse points fail with the same generic
        // message used everywhere in this class.
        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0
            || new FileInfo(file).Length > 2_097_152)
            throw new InvalidDataException("The saved simulation could not be read.");
        return File.ReadAllBytes(file);
    }

    /// <summary>
    /// Maps a result id to every simulation that uses it as a base: day-to-day studies plus rows of
    /// two optional SQLite tables. Each element carries the kind label ("Day-to-day", "Dynamic",
    /// "Micro") in its Name field and the referencing simulation's name in its ResultId field.
    /// </summary>
    static ILookup<string, (string Name, string ResultId)> References(BrasaRixProjectIdentity project)
    {
        List<(string ResultId, string Kind, string Name)> references = DayToDayStudies
            .StaticReferences(project)
            .Select(item => (item.SourceRunId, "Day-to-day", item.Name))
            .ToList();
        // The connection is read-only because this only looks for references.
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        foreach (var item in new[] {
            ("ms_within_day_subnetworks", "Dynamic", "$.sourceStaticRunId", "$.sourceStaticRunId"),
            ("ms_micro_subnetworks", "Micro", "$.sourceReferenceId", "$.sourceRunId") })
        {
            // Either table may be absent from a project database, and a query against a missing
            // table would throw, so absent tables are skipped.
            using var exists = db.CreateCommand();
            exists.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$table";
            exists.Parameters.AddWithValue("$table", item.Item1);
            if (exists.ExecuteScalar() is null) continue;
            using var command = db.CreateCommand();
            // The table name comes only from the fixed array above. The JSON paths go in as
            // parameters, and the name falls back to the row id.
            command.CommandText = $"""
SELECT COALESCE(json_extract(definition_json,'$.name'),id),
    json_extract(definition_json,$definitionPath),json_extract(latest_json,$resultPath)
FROM {item.Item1} WHERE project_id=$project AND deleted=0
""";
            command.Parameters.AddWithValue("$project", project.ProjectId);
            command.Parameters.AddWithValue("$definitionPath", item.Item3);
            command.Parameters.AddWithValue("$resultPath", item.Item4);
            using var reader = command.ExecuteReader();
            // Columns 1 and 2 are the base id in the definition and in the latest result. Each
            // non-null one adds its own reference, so a row can appear twice; Dependencies removes
            // duplicates.
            while (reader.Read())
                for (int column = 1; column <= 2; column++)
                    if (!reader.IsDBNull(column)) references.Add((reader.GetString(column), item.Item2, reader.GetString(0)));
        }
        // Lookup misses return an empty sequence, which Dependencies relies on for ids nobody
        // references.
        return references.ToLookup(item => item.ResultId, item => (item.Kind, item.Name), StringComparer.Ordinal);
    }

    /// <summary>
    /// Lazily yields the ids listed in current-result.json, then the assignment id of every
    /// completed or limited run with no count limit. The same id may appear more than once.
    /// </summary>
    static IEnumerable<string> PublishedIds(string folder)
    {
        string current = Path.Combine(folder, "current-result.json");
        if (File.Exists(current) && JsonNode.Parse(Read(current))?["assignmentRunIds"] is JsonArray ids)
            foreach (JsonNode? node in ids) if (node is not null) yield return node.ToString();
        foreach ((string id, JsonObject run) in Runs(folder, int.MaxValue))
            if (run["state"]?.ToString() is "completed" or "limited"
                && AssignmentId(Path.Combine(folder, "runs", id)) is string assignment) yield return assignment;
    }

    static (string Name, string ResultId)[] Dependencies(BrasaRixProjectIdentity project, string folder)
    {
        // Returning early when nothing is published avoids opening the database.
        HashSet<string> ids = PublishedIds(folder).ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0) return Array.Empty<(string, string)>();
        ILookup<string, (string Name, string ResultId)> references = References(project);
        // Sorted by the ResultId field, then Name. Given the lookup's contents, that is the
        // simulation name first and then the kind.
        return ids.SelectMany(id => references[id]).Distinct()
            .OrderBy(item => item.ResultId).ThenBy(item => item.Name).ToArray();
    }

    /// <summary>
    /// Yields run folders newest-created first, up to limit (default 100). A run folder without
    /// run.json is skipped. A folder with a non-id name, a reparse point, or a run.json whose id
    /// differs from its folder throws and ends the whole enumeration. The iterator is lazy, so
    /// these errors surface while the caller loops.
    /// </summary>
    static IEnumerable<(string Id, JsonObject Run)> Runs(string folder, int limit = 100)
    {
        string runs = Path.Combine(folder, "runs");
        if (!Directory.Exists(runs)) yield break;
        if ((File.GetAttributes(runs) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The saved simulation could not be read.");
        foreach (string directory in Directory.EnumerateDirectories(runs)
                     .OrderByDescending(Directory.GetCreationTimeUtc).Take(limit))
        {
            string id = Path.GetFileName(directory);
            if (!Guid.TryParseExact(id, "N", out _)
                || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("The saved simulation could not be read.");
            string file = Path.Combine(directory, "run.json");
            if (File.Exists(file))
            {
                JsonObject value = (JsonNode.Parse(Read(file))!).AsObject();
                if (value["id"]?.ToString() != id)
                    throw new InvalidDataException("The saved simulation could not be read.");
                yield return (id, value);
            }
        }
    }

    /// <summary>
    /// Takes a run folder and returns the first catalog.runs[].runId in its result.json, or null.
    /// Null is returned when input.json or result.json is missing, the JSON is malformed, or the id
    /// lies beyond the bytes read. Archived results go to ResultBlob instead.
    /// </summary>
    internal static string? AssignmentId(string folder)
    {
        string result = Path.Combine(folder, "result.json");
        if (!File.Exists(Path.Combine(folder, "input.json"))
            || !File.Exists(result) || (File.GetAttributes(result) & FileAttributes.ReparsePoint) != 0)
            return null;
        if (ResultBlob.IsArchive(result)) return ResultBlob.AssignmentId(result);
        using var stream = File.OpenRead(result);
        // At most 262,144 bytes (256 KiB) are read, so only the head of a large result is scanned.
        byte[] buffer = new byte[(int)Math.Min(stream.Length, 262_144)];
        stream.ReadExactly(buffer);
        try
        {
            // isFinalBlock is true only when the whole file fit in the buffer. For a truncated
            // file the reader stops at the cut instead of treating it as complete JSON.
            var reader = new Utf8JsonReader(buffer, stream.Length == buffer.Length, new JsonReaderState());
            bool inCatalog = false, inRuns = false;
            while (reader.Read())
            {
                if (reader.TokenType != JsonTokenType.PropertyName) continue;
                // Depths count from the root object's properties at 1. For
                // {"catalog":{"runs":[{"runId":"r1"}]}}, catalog is at depth 1, runs at 2, each
                // array element is an object at 3, and runId is at 4, giving "r1". Any other
                // depth-1 property clears inCatalog.
                if (reader.CurrentDepth == 1) inCatalog = reader.ValueTextEquals("catalog");
                if (inCatalog && reader.CurrentDepth == 2) inRuns = reader.ValueTextEquals("runs");
                if (inCatalog && inRuns && reader.CurrentDepth == 4
                    && reader.ValueTextEquals("runId") && reader.Read()) return reader.GetString();
            }
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Attaches the study definition and the run to result and returns it; run becomes a child of
    /// result, so it must not already have a parent. When the study records a fingerprint for this
    /// run, that snapshot is loaded. If its inputs differ from the current definition, the snapshot
    /// is shown and the run is flagged obsolete and stale. Otherwise the current definition is used
    /// and the run's flags stay as they were.
    /// </summary>
    internal static JsonObject BindExecution(string projectPath, string studyId, string runId,
        JsonObject result, JsonObject current, JsonObject run)
    {
        string? fingerprint = current["runDefinitionFingerprints"]?[runId]?.ToString();
        if (fingerprint is { Length: > 0 })
        {
            // The fingerprint becomes part of a file name, so it must be exactly 64 hex characters
            // before any path is built from it.
            if (fingerprint.Length != 64 || fingerprint.Any(c => !Uri.IsHexDigit(c)))
                throw new InvalidDataException("The saved simulation could not be read.");
            string versions = Path.Combine(Folder(projectPath, studyId), "versions");
            if ((File.GetAttributes(versions) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("The saved simulation could not be read.");
            byte[] bytes = Read(Path.Combine(versions, fingerprint + ".json"));
            // Re-hashing the snapshot proves that its bytes still match the name they are stored
            // under.
            if (Fingerprint(bytes) != fingerprint)
                throw new InvalidDataException("The saved simulation could not be read.");
            JsonObject snapshot = JsonNode.Parse(bytes)!.AsObject();
            bool obsolete = !SameInputs(snapshot, current);
            result["study"] = obsolete ? snapshot : current;
            run["definitionObsolete"] = obsolete;
            if (obsolete) run["stale"] = true;
        }
        else result["study"] = current;
        result["run"] = run;
        return result;
    }

    /// <summary>
    /// Maps assignment run ids to study names for the 500 most recently created static,
    /// non-archived studies of projectId. Folders with non-id names are skipped here rather than
    /// rejected.
    /// </summary>
    internal static Dictionary<string, string> AssignmentNames(string projectPath, string projectId)
    {
        var names = new Dictionary<string, string>();
        // Folder is called with a well-formed id only for its reparse checks on studies and
        // simulations; its parent is the simulations root.
        string root = Path.GetDirectoryName(Folder(projectPath, new string('0', 32)))!;
        if (!Directory.Exists(root)) return names;
        foreach (string directory in Directory.EnumerateDirectories(root)
                     .OrderByDescending(Directory.GetCreationTimeUtc).Take(500))
        {
            string id = Path.GetFileName(directory);
            if (!Guid.TryParseExact(id, "N", out _)) continue;
            string folder = Folder(projectPath, id), study = Path.Combine(folder, "study.json");
            if (!File.Exists(study) || File.Exists(Path.Combine(folder, "archived.json"))) continue;
            var definition = JsonNode.Parse(Read(study))!;
            if (definition["kind"]?.ToString() != "static" || definition["projectId"]?.ToString() != projectId) continue;
            // Only the newest run that has a run.json is considered. If that run is not completed
            // or limited, the study contributes no name.
            foreach ((string runId, JsonObject run) in Runs(folder).Take(1))
            {
                if (run["state"]?.ToString() is not ("completed" or "limited")
                    || AssignmentId(Path.Combine(folder, "runs", runId)) is not { } result) continue;
                // TryAdd keeps the first name seen, which comes from the more recently created
                // study.
                names.TryAdd(result, definition["name"]!.ToString());
            }
        }
        return names;
    }

    /// <summary>
    /// Task.Run moves the file, hashing and database work off the caller's thread. Its overload for
    /// a Task-returning delegate unwraps the result into Task&lt;JsonElement&gt;.
    /// </summary>
    internal static Task<JsonElement> DispatchAsync(string projectPath, string command, JsonElement arguments) =>
        Task.Run(() => DispatchCoreAsync(projectPath, command, arguments));

    /// <summary>
    /// Returns the definition and the fingerprint of its exact bytes, but only while the study can
    /// still be used. It must not be archived, must be static, must match the schema, id and
    /// project, and its source revision must still be among those AssignmentRevisions reports.
    /// Otherwise the user is asked to select it again.
    /// </summary>
    internal static (JsonObject Definition, string Fingerprint) ReadSessionDefinition(
        BrasaRixProjectIdentity project, string studyId)
    {
        string folder = Folder(project.ProjectDirectory, studyId);
        byte[] bytes = Read(Path.Combine(folder, "study.json"));
        JsonObject definition = JsonNode.Parse(bytes)!.AsObject();
        if (File.Exists(Path.Combine(folder, "archived.json"))
            || definition["kind"]?.ToString() != "static"
            || definition["schema"]?.ToString() != "brasarix.named-simulation/1"
            || definition["id"]?.ToString() != studyId
            || definition["projectId"]?.ToString() != project.ProjectId
            || !AssignmentRevisions.Read(project).Includes(definition["sourceRevision"]!.GetValue<long>()))
            throw new InvalidOperationException("The saved simulation changed. Select it again.");
        return (definition, Fingerprint(bytes));
    }

    static async Task<JsonElement> DispatchCoreAsync(string projectPath, string command, JsonElement arguments)
    {
        if (!Handles(command)) throw new InvalidDataException("Unsupported simulation-window command.");
        // The arguments are re-parsed into a mutable JsonObject because later steps add and read
        // fields on it.
        JsonObject args = JsonNode.Parse(arguments.GetRawText())!.AsObject();
        BrasaRixProjectIdentity project = await BrasaRixProjectStore.InspectAsync(projectPath);
        SimulationStudies.Check(project, args);
        if (command == "static_study_select") return SaveSelection(project, args);
        if (command == "static_study_catalog")
        {
            AssignmentRevisions revisions = AssignmentRevisions.Read(project);
            JsonElement assignments = await AssignmentNativeCommands.DispatchAsync("assignment_catalog",
                JsonSerializer.SerializeToElement(new JsonObject { ["projectPath"] = projectPath }));
            // An assignment run counts as current only if the assignment catalog does not mark it
            // stale. Run summaries below use this set to decide resultsCurrent.
            HashSet<string> currentRuns = assignments.GetProperty("runs").EnumerateArray()
                .Where(r => !r.GetProperty("stale").GetBoolean()).Select(r => r.GetProperty("runId").GetString()!).ToHashSet();
            string root = Path.GetDirectoryName(Folder(projectPath, new string('0', 32)))!;
            JsonArray studies = new();
            HashSet<string> represented = new();
            if (Directory.Exists(root))
                foreach (string directory in Directory.EnumerateDirectories(root)
                             .OrderByDescending(Directory.GetCreationTimeUtc).Take(500))
                {
                string id = Path.GetFileName(directory);
                if (!Guid.TryParseExact(id, "N", out _)) continue;
                string folder = Folder(projectPath, id), studyFile = Path.Combine(folder, "study.json");
                if (!File.Exists(studyFile)) continue;
                string resultFile = Path.Combine(folder, "current-result.json");
                // Published ids are collected before the kind, project and archive checks.
                // Archived and non-static study folders also add to representedAssignmentRunIds.
                if (File.Exists(resultFile) && JsonNode.Parse(Read(resultFile))?["assignmentRunIds"] is JsonArray published)
                    foreach (JsonNode? item in published) if (item is not null) represented.Add(item.ToString());
                byte[] definitionBytes = Read(studyFile);
                JsonObject studyDefinition = JsonNode.Parse(definitionBytes)!.AsObject();
                // A wrong schema or id mismatch throws even for studies of another kind, so one
                // malformed study.json fails the whole catalog.
                if (studyDefinition["schema"]?.ToString() != "brasarix.named-simulation/1"
                    || studyDefinition["id"]?.ToString() != id) throw new InvalidDataException("The saved simulation could not be read.");
                if (studyDefinition["kind"]?.ToString() != "static" || studyDefinition["projectId"]?.ToString() != project.ProjectId) continue;
                bool archived = File.Exists(Path.Combine(folder, "archived.json"));
                HashSet<string> obsolete = studyDefinition["obsoleteRunIds"]?.AsArray().Select(n => n!.ToString()).ToHashSet()
                    ?? new HashSet<string>();
                var runs = new JsonArray();
                foreach ((string runId, JsonObject storedRun) in Runs(folder))
                {
                    JsonObject runSummary = storedRun;
                    if (obsolete.Contains(runId))
                    {
                        JsonObject context = BindExecution(
                            projectPath, id, runId, new JsonObject(),
                            studyDefinition.DeepClone().AsObject(), runSummary);
                        // The run now belongs to context, so a clone is needed before it can be
                        // added to runs. BindExecution leaves definitionObsolete unset when no
                        // fingerprint was recorded. Such a run is still listed as obsolete, so it
                        // is forced to obsolete and stale.
                        runSummary = context["run"]!.DeepClone().AsObject();
                        if (runSummary["definitionObsolete"] is null)
                        {
                            runSummary["definitionObsolete"] = true;
                            runSummary["stale"] = true;
                        }
                    }
                    else runSummary["definitionObsolete"] = false;
                    if (runSummary["state"]?.ToString() is "completed" or "limited")
                    {
                        string? assignment = AssignmentId(Path.Combine(folder, "runs", runId));
                        runSummary["assignmentRunId"] = assignment;
                        if (assignment is not null) represented.Add(assignment);
                        // Results are current only when the run produced an assignment id and that
                        // assignment is in the non-stale set. For example, a completed run whose
                        // result.json lacks catalog.runs gets a null id and is marked stale.
                        runSummary["resultsCurrent"] = assignment is not null && currentRuns.Contains(assignment);
                        if (!runSummary["resultsCurrent"]!.GetValue<bool>()) runSummary["stale"] = true;
                    }
                    runs.Add(runSummary);
                }
                // Archived studies are left out of the list but still counted in represented
                // above.
                if (!archived)
                {
                    string fingerprint = Fingerprint(definitionBytes);
                    JsonObject? session = StaticAssignmentSessions.RunFor(project, id, fingerprint);
                    if (session is not null) runs.Add(session);
                    // Any live session run competes with the stored runs. Only the one with the
                    // greatest createdUtc, compared as strings, is sent.
                    studyDefinition["runs"] = new JsonArray(runs.OrderByDescending(r => r!["createdUtc"].ToString())
                        .Take(1).Select(r => r!.DeepClone()).ToArray());
                    studyDefinition["fingerprint"] = fingerprint;
                    // A study is stale when its source revision is no longer among those
                    // AssignmentRevisions reports.
                    studyDefinition["stale"] = !revisions.Includes(studyDefinition["sourceRevision"]!.GetValue<long>());
                    studies.Add(studyDefinition);
                }
            }
            return JsonSerializer.SerializeToElement(new JsonObject
            {
                ["ok"] = true, ["studies"] = studies,
                ["representedAssignmentRunIds"] = JsonSerializer.SerializeToNode(represented),
                ["selectedStudyId"] = ReadSelection(project)
            });
        }
        if (command == "static_study_save" && args["studyId"] is null)
        {
            // A new study needs only the reparse checks on the parent folders. kind is forced to
            // static before SaveAsync.
            Folder(projectPath, new string('0', 32));
            args["kind"] = "static";
            return JsonSerializer.SerializeToElement(await SimulationStudies.SaveAsync(projectPath, args));
        }
        string id2 = args["studyId"]!.GetValue<string>(), folder2 = Folder(projectPath, id2);
        string file = Path.Combine(folder2, "study.json");
        string lockFile = Path.Combine(folder2, ".edit.lock");
        if (Path.Exists(lockFile) && (File.GetAttributes(lockFile) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The saved simulation could not be read.");
        // Save and delete hold .edit.lock open with FileShare.None until the method returns. A
        // second concurrent mutation of the same study fails when opening the lock. The read-only
        // delete check skips the lock.
        using var mutation = command == "static_study_delete_check" ? null : new FileStream(
            lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        byte[] current = Read(file);
        JsonObject definition = JsonNode.Parse(current)!.AsObject();
        // Any change to the study.json bytes since the client's last catalog changes the
        // fingerprint. A stale client is then refused instead of overwriting a newer edit.
        if (Path.Exists(Path.Combine(folder2, "archived.json"))
            || definition["schema"]?.ToString() != "brasarix.named-simulation/1"
            || definition["id"]?.ToString() != id2
            || definition["kind"]?.ToString() != "static"
            || definition["projectId"]?.ToString() != project.ProjectId
            || Fingerprint(current) != args["expectedStudyFingerprint"]?.ToString())
            throw new InvalidOperationException("The saved simulation changed. Select it again.");
        if (command == "static_study_delete_check")
            return JsonSerializer.SerializeToElement(new { ok = true,
                dependentSimulations = Dependencies(project, folder2).Select(item => new { name = item.Name, resultId = item.ResultId })
                    .ToArray() });
        // Only the 100 newest runs are seen. These same runs are checked for activity, and on a
        // definition change they are the ones marked obsolete.
        var runs2 = Runs(folder2).ToArray();
        if (runs2.Any(r => r.Run["state"]?.ToString() is "running" or "queued" or "preparing"))
            throw new InvalidOperationException("Wait for the simulation to finish before changing it.");
        if (command == "static_study_delete")
        {
            var dependencies = Dependencies(project, folder2);
            if (dependencies.Length > 0)
                throw new InvalidOperationException(StudioLocalization.Format(
                    "This simulation is used as a base by {0}.",
                    string.Join(", ", dependencies.Select(item => StudioLocalization.Text(item.Name) + " · " + item.ResultId))));
            // Deletion keeps the folder and its runs. The marker makes the catalog, selection and
            // session lookups skip the study. CreateNew fails if a marker already exists.
            var marker = new JsonObject
            {
                ["schema"] = "brasarix.archived-static-simulation/1", ["id"] = id2,
                ["projectId"] = project.ProjectId, ["fingerprint"] = Fingerprint(current),
                ["archivedUtc"] = DateTime.UtcNow.ToString("O")
            };
            using (var out1 = new FileStream(Path.Combine(folder2, "archived.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(out1))
                writer.Write(marker.ToJsonString());
            ProjectPdfReports.Invalidate(projectPath, project.ProjectId, "static", id2, null, "deleted");
            StaticAssignmentSessions.Remove(projectPath, id2);
            return JsonSerializer.SerializeToElement(new { ok = true, deleted = true });
        }
        JsonObject settings = SimulationStudies.Validate("static", args["settings"]!.AsObject());
        string name = SimulationStudies.Name(args);
        var sourceCheck = definition.DeepClone().AsObject();
        sourceCheck["settings"] = settings.DeepClone();
        // The source revision moves to the project's current one only when the stored revision is
        // no longer available, so saving a stale study rebases it.
        if (!AssignmentRevisions.Read(project).Includes(definition["sourceRevision"]!.GetValue<long>()))
            sourceCheck["sourceRevision"] = project.Revision;
        bool definitionChanged = !SameInputs(definition, sourceCheck)
            || !JsonNode.DeepEquals(definition["sourceRevision"], sourceCheck["sourceRevision"]);
        // Nothing is written when inputs and name are unchanged, and the existing definition is
        // returned as it is.
        if (!definitionChanged && definition["name"]?.ToString() == name)
            return JsonSerializer.SerializeToElement(definition);
        if (definitionChanged)
        {
            ProjectPdfReports.Invalidate(projectPath, project.ProjectId, "static", id2, null, "parameters-changed");
            string versions = Path.Combine(folder2, "versions");
            if (Path.Exists(versions) && (File.GetAttributes(versions) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("The saved simulation could not be read.");
            Directory.CreateDirectory(versions);
            // The pre-edit bytes are stored under their own fingerprint. If that snapshot already
            // exists it must be byte-identical, otherwise the folder is inconsistent and the save
            // stops.
            string snapshot = Path.Combine(versions, Fingerprint(current) + ".json");
            if (Path.Exists(snapshot))
            {
                if (!Read(snapshot).SequenceEqual(current)) throw new InvalidDataException(
                    "The saved simulation could not be read.");
            }
            else
            {
                using var out2 = new FileStream(snapshot, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                out2.Write(current);
            }
            HashSet<string> obsolete = definition["obsoleteRunIds"]?.AsArray()
                .Select(n => n!.ToString()).ToHashSet() ?? new HashSet<string>();
            if (definition["runDefinitionFingerprints"] is null)
                definition["runDefinitionFingerprints"] = new JsonObject();
            JsonObject bound = definition["runDefinitionFingerprints"]!.AsObject();
            // Every listed run becomes obsolete. A run keeps its first binding: one run before
            // edits A and B stays bound to A's fingerprint, the definition it was actually
            // executed with.
            foreach ((string runId, _) in runs2)
            {
                obsolete.Add(runId);
                if (bound[runId] is null) bound[runId] = Fingerprint(current);
            }
            definition["obsoleteRunIds"] = new JsonArray(obsolete.Select(value => (JsonNode?)value).ToArray());
        }
        definition["name"] = name;
        definition["settings"] = settings;
        definition["sourceRevision"] = sourceCheck["sourceRevision"]!.DeepClone();
        definition["updatedUtc"] = DateTime.UtcNow.ToString("O");
        // The temp file sits in the study folder, so the final move is a rename within one
        // directory. The finally block removes the temp file if writing or moving failed.
        string temp = Path.Combine(folder2, Guid.NewGuid().ToString("N") + ".tmp");
        try { File.WriteAllText(temp, definition.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); File.Move(temp, file, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // Changed inputs discard the study's sessions. A rename only updates them with the
        // fingerprint of the file just written.
        if (definitionChanged) StaticAssignmentSessions.Remove(projectPath, id2);
        else StaticAssignmentSessions.Rename(projectPath, id2, Fingerprint(Read(file)), definition);
        return JsonSerializer.SerializeToElement(definition);
    }

    /// <summary>
    /// static-selection.json lives in the simulations root beside the study folders. It must not be
    /// a reparse point.
    /// </summary>
    static string SelectionFile(BrasaRixProjectIdentity project)
    {
        string file = Path.Combine(Path.GetDirectoryName(Folder(project.ProjectDirectory, new string('0', 32)))!,
            "static-selection.json");
        if (Path.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The saved simulation could not be read.");
        return file;
    }

    /// <summary>
    /// Returns the remembered study id only when the record has the expected schema and project and
    /// a well-formed id. Malformed JSON or a non-string studyId yields null instead of failing the
    /// catalog.
    /// </summary>
    static string? ReadSelection(BrasaRixProjectIdentity project)
    {
        string file = SelectionFile(project);
        if (!File.Exists(file)) return null;
        try
        {
            JsonNode? record = JsonNode.Parse(Read(file));
            string? id = record?["studyId"]?.GetValue<string>();
            return record?["schema"]?.ToString() == "brasarix.static-selection/1"
                && record["projectId"]?.ToString() == project.ProjectId
                && Guid.TryParseExact(id, "N", out _)
                    ? id : null;
        }
        catch (Exception failure) when (failure is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// A null studyId is written as is, which clears the selection. A non-null id must name an
    /// existing, non-archived static study of this project.
    /// </summary>
    static JsonElement SaveSelection(BrasaRixProjectIdentity project, JsonObject args)
    {
        string? id = args["studyId"]?.GetValue<string>();
        if (id is not null)
        {
            string folder = Folder(project.ProjectDirectory, id);
            JsonNode? definition = JsonNode.Parse(Read(Path.Combine(folder, "study.json")));
            if (File.Exists(Path.Combine(folder, "archived.json"))
                || definition?["id"]?.ToString() != id
                || definition["kind"]?.ToString() != "static"
                || definition["projectId"]?.ToString() != project.ProjectId)
                throw new InvalidOperationException("The saved simulation changed. Select it again.");
        }
        string file = SelectionFile(project);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The selection is written to a uniquely named temp file beside the target, then moved
        // over it. The finally block deletes the temp file if the move did not happen.
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, new JsonObject
            {
                ["schema"] = "brasarix.static-selection/1",
                ["projectId"] = project.ProjectId, ["studyId"] = id
            }.ToJsonString());
            File.Move(temp, file, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return JsonSerializer.SerializeToElement(new { ok = true, studyId = id });
    }
}

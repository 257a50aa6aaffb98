/*
 * Serves road-element commands for a project: zone centroids and connectors, searches over nodes,
 * links and saved paths, a link's reverse direction, named selections saved as JSON files, and
 * element details with assignment results. DispatchCoreAsync parses the arguments, checks the
 * project, method and study, then builds one SimulationScope that limits later lookups to the
 * roads of the chosen run, calendar day or saved subnetwork. Model, Find and Paths resolve single
 * elements or path evidence under such a scope. Results gathers per-link flows and times, either
 * from static assignment arcs or from paged calendar day reports. Day scopes are cached in a
 * locked dictionary shared by all calls.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using BrasaRix.Calendar;

namespace BrasaRix.Desktop;

internal static class RoadElementResults
{
    /// <summary>
    /// Returns every zone's node id, a centroid for each zone whose coordinates can be found, and a
    /// connector line from that centroid to the zone's car access node. Coordinates fall back in
    /// order: the matching node row, the zone's own lon/lat columns, then properties.centroid and
    /// centroid inside the zone JSON.
    /// </summary>
    internal static JsonElement ReadCentroids(BrasaRixProjectIdentity project)
    {
        using var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT DISTINCT CAST(z.node AS TEXT),
  COALESCE(n.lon,z.lon,json_extract(z.json,'$.properties.centroid[0]'),json_extract(z.json,'$.centroid[0]')),
  COALESCE(n.lat,z.lat,json_extract(z.json,'$.properties.centroid[1]'),json_extract(z.json,'$.centroid[1]')),
  CAST(z.element_id AS TEXT),a.lon,a.lat,CAST(a.element_id AS TEXT)
FROM zones z LEFT JOIN nodes n ON n.element_id=CAST(z.node AS TEXT)
LEFT JOIN nodes a ON a.element_id=CAST(json_extract(z.json,'$.properties.osm_demand_access.car.node') AS TEXT)
WHERE z.node IS NOT NULL AND CAST(z.node AS TEXT) <> ''
""";
        // DISTINCT works on the whole selected row, so a zone id can still appear more than once
        // if its joined columns differ.
        using var reader = command.ExecuteReader();
        var zones = new List<string>();
        var centroids = new List<object>();
        var links = new List<object>();
        while (reader.Read())
        {
            var zone = reader.GetString(0);
            zones.Add(zone);
            // A zone with no usable coordinates stays in zones but gets no centroid and no
            // connector.
            if (reader.IsDBNull(1) || reader.IsDBNull(2)) continue;
            var point = new[] { reader.GetDouble(1), reader.GetDouble(2) };
            var centroidId = reader.GetString(3);
            centroids.Add(new { key = zone, id = centroidId, point });
            // A connector needs both access-node coordinates and an access node that is not the
            // zone's own node. A zone whose access node is itself yields no line.
            if (!reader.IsDBNull(4) && !reader.IsDBNull(5) && reader.GetString(6) != zone)
                links.Add(new { zone = centroidId, node = zone, id = reader.GetString(6), line = new[] { point, new[] { reader.GetDouble(4), reader.GetDouble(5) } } });
        }
        return JsonSerializer.SerializeToElement(new { zones, centroids, links });
    }
    /// <summary>
    /// Ordinal prefix test used to route any road_elements_* command to DispatchAsync.
    /// </summary>
    internal static bool Handles(string command) => command.StartsWith("road_elements_", StringComparison.Ordinal);
    internal static JsonElement Element(JsonNode node) => JsonSerializer.SerializeToElement(node);
    internal static string Text(string value) => StudioLocalization.Text(value);
    internal static InvalidOperationException Error(string value) => new(Text(value));
    /// <summary>
    /// Returns the string under key only when it is present and non-empty. A missing, null or empty
    /// value raises the localized "Select an element first." error.
    /// </summary>
    internal static string Required(JsonObject args, string key) => args[key]?.GetValue<string>() is { Length: > 0 } value ? value : throw Error("Select an element first.");

    /// <summary>
    /// Builds path/studies/road-element-selections one level at a time. It throws if any level that
    /// already exists is a reparse point, so a link or junction at either level is refused.
    /// </summary>
    private static string Folder(string path)
    {
        var folder = path;
        foreach (var part in new[] { "studies", "road-element-selections" })
        {
            folder = Path.Combine(folder, part);
            if (Path.Exists(folder) && File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint)) throw Error("The saved selection could not be read.");
        }
        return folder;
    }
    /// <summary>
    /// Refuses a reparse point or any file larger than 1,048,576 bytes before reading. The whole
    /// file must parse to a JSON object.
    /// </summary>
    private static JsonObject Read(string path)
    {
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint) || new FileInfo(path).Length > 1_048_576) throw Error("The saved selection could not be read.");
        return JsonNode.Parse(File.ReadAllBytes(path))!.AsObject();
    }
    internal static JsonObject Selection(string path, string id)
    {
        // The "N" GUID format is exactly 32 hex digits, so the file name built from id has no
        // separators or dots.
        if (!Guid.TryParseExact(id, "N", out _)) throw Error("The saved selection could not be read.");
        return Read(Path.Combine(Folder(path), id + ".json"));
    }
    /// <summary>
    /// Lists the newest saved static selection for each distinct name that belongs to this project
    /// and to a revision inside the current assignment revision range. Unreadable file names are
    /// skipped by the GUID filter.
    /// </summary>
    internal static JsonObject[] ReportSelections(BrasaRixProjectIdentity project)
    {
        var folder = Folder(project.ProjectDirectory);
        if (!Directory.Exists(folder)) return [];
        var revisions = AssignmentRevisions.Read(project);
        return Directory.EnumerateFiles(folder, "*.json")
            .Where(file => Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out _))
            .Select(Read)
            .Where(saved => saved["projectId"]?.ToString() == project.ProjectId && saved["context"]?["method"]?.ToString() == "static" && revisions.Includes(saved["revision"]!.GetValue<long>()))
            .GroupBy(saved => saved["name"]!.ToString(), StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(saved => saved["createdUtc"]!.ToString(), StringComparer.Ordinal).First()).ToArray();
    }
    /// <summary>
    /// Copies only the listed selection keys from the request. DeepClone is needed because a
    /// JsonNode that already has a parent cannot be attached to a second object.
    /// </summary>
    internal static JsonObject Context(JsonObject args)
    {
        var context = new JsonObject();
        foreach (var key in new[] { "expectedProjectId", "expectedRevision", "method", "runId", "day", "date", "simulationName", "studyId", "studyFingerprint", "simulationId", "simulationVersion", "resultId" })
            if (args[key] is not null) context[key] = args[key]!.DeepClone();
        return context;
    }
    /// <summary>
    /// Roads holds link ordinals. When RunId is set, the ordinals are read from ms_assignment_arcs
    /// for that run inside SQL instead. Both forms are bound through the single $scope parameter.
    /// </summary>
    private sealed record SimulationScope(HashSet<int> Roads, string? RunId = null)
    {
        /// <summary>
        /// For Roads {3, 7} and no run id this gives the JSON text "[3,7]", which json_each expands
        /// back into rows. An empty set gives "[]", which matches nothing.
        /// </summary>
        internal string Json => RunId ?? JsonSerializer.Serialize(Roads);
        private string Ordinals => RunId is null ? "SELECT CAST(value AS INTEGER) FROM json_each($scope)" : "SELECT link_ordinal FROM ms_assignment_arcs WHERE run_id=$scope";
        /// <summary>
        /// A link is in scope when its ordinal is in the set. A node is in scope when its element
        /// id is the tail or head of any link in the set. alias names the outer table so the same
        /// text works in different queries.
        /// </summary>
        internal string Predicate(string kind, string alias) => kind == "link"
            ? RunId is null ? $"{alias}.ordinal IN ({Ordinals})" : $"EXISTS (SELECT 1 FROM ms_assignment_arcs scope_arc WHERE scope_arc.run_id=$scope AND scope_arc.link_ordinal={alias}.ordinal)"
            : $"CAST({alias}.element_id AS TEXT) IN (SELECT CAST(tail AS TEXT) FROM links WHERE ordinal IN ({Ordinals}) UNION SELECT CAST(head AS TEXT) FROM links WHERE ordinal IN ({Ordinals}))";
    }
    /// <summary>
    /// Guards DayScopes, which is shared by concurrent dispatches running on pool threads.
    /// </summary>
    private static readonly object DayScopeLock = new();
    /// <summary>
    /// Keyed by day archive path, case-insensitively. Each entry keeps the storage file's length
    /// and last write time so a rewritten archive is read again.
    /// </summary>
    private static readonly Dictionary<string, (long, DateTime, SimulationScope)> DayScopes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Chooses the road set for the request's method. A static or day request without a run id, a
    /// static run not found for this project and revision range, or a missing day archive all give
    /// an empty set, which hides every element. Dynamic and micro requests read a saved subnetwork,
    /// which must still match its version and the project revision.
    /// </summary>
    private static SimulationScope? Scope(BrasaRixProjectIdentity project, JsonObject context)
    {
        var method = context["method"]?.ToString();
        if (method is "static" or "day")
        {
            var runId = context["runId"]?.ToString();
            if (string.IsNullOrEmpty(runId)) return new(new());
            if (method == "day")
            {
                var folder = CalendarFiles.Folder(project.ProjectDirectory, runId);
                var manifest = CalendarFiles.Read<CalendarManifest>(TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, Path.GetRelativePath(project.ProjectDirectory, Path.Combine(folder, "manifest.json"))));
                // The calendar run must have been produced from this exact project and revision.
                if (manifest.ProjectId != project.ProjectId || manifest.Revision != project.Revision) throw Error("The selected result belongs to another simulation input.");
                var day = context["day"]?.GetValue<int>() ?? 0;
                // Day numbers run from -1 to the scenario length in days. For a Start and End six
                // days apart, that is -1 through 6. A missing day means 0.
                if (day < -1 || day > manifest.Scenario.End.DayNumber - manifest.Scenario.Start.DayNumber) throw Error("Select an element first.");
                var path = TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, Path.GetRelativePath(project.ProjectDirectory, CalendarResultArchive.DayPath(folder, day)));
                if (!CalendarResultArchive.Exists(path)) return new(new());
                var info = new FileInfo(CalendarResultArchive.StoragePath(path));
                lock (DayScopeLock)
                {
                    // A hit needs both the same size and the same write time as when it was
                    // cached. Otherwise the day's arcs are read again.
                    if (DayScopes.TryGetValue(path, out var cached) && cached.Item1 == info.Length && cached.Item2 == info.LastWriteTimeUtc) return cached.Item3;
                    // Negative arc ordinals are dropped because they cannot name a link row.
                    var scope = new SimulationScope(CalendarArcHistory.ReadDay(path).Arcs.Select(arc => arc.Ordinal).Where(n => n >= 0).ToHashSet());
                    // Once eight day scopes are held the whole cache is emptied, not just one
                    // entry.
                    if (DayScopes.Count >= 8) DayScopes.Clear();
                    DayScopes[path] = (info.Length, info.LastWriteTimeUtc, scope);
                    return scope;
                }
            }
            using var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
            connection.Open();
            using var check = connection.CreateCommand();
            // The run must belong to this project and have a source revision between the first
            // revision of the current assignment range and the current revision.
            check.CommandText = """
SELECT 1 FROM ms_assignment_runs WHERE run_id=$run AND project_id=$project AND source_revision BETWEEN $first AND $revision LIMIT 1
""";
            check.Parameters.AddWithValue("$first", AssignmentRevisions.Read(connection, project.Revision).First);
            check.Parameters.AddWithValue("$run", runId);
            check.Parameters.AddWithValue("$project", project.ProjectId);
            check.Parameters.AddWithValue("$revision", project.Revision);
            if (check.ExecuteScalar() is null) return new(new());
            var runOrdinals = StaticResultArchive.Ordinals(connection, runId);
            // With no ordinal list from StaticResultArchive, the scope refers to the run id and
            // its arcs are matched in SQL.
            return runOrdinals is null ? new(new(), runId) : new(runOrdinals);
        }
        var simulationId = context["simulationId"]?.ToString();
        if (string.IsNullOrEmpty(simulationId)) return new(new());
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        using var query = db.CreateCommand();
        // The table name comes from one of two fixed strings. Any method other than "dynamic"
        // reads the micro table. Project and id are bound as parameters.
        query.CommandText = $"SELECT definition_json,latest_json FROM {(method == "dynamic" ? "ms_within_day_subnetworks" : "ms_micro_subnetworks")} WHERE project_id=$project AND id=$id AND deleted=0";
        query.Parameters.AddWithValue("$project", project.ProjectId);
        query.Parameters.AddWithValue("$id", simulationId);
        using var reader = query.ExecuteReader();
        if (!reader.Read()) throw Error("The saved simulation changed. Select it again.");
        var saved = JsonNode.Parse(reader.GetString(0))!.AsObject();
        // The request's simulationVersion and the saved sourceRevision must both still match.
        // Otherwise the user is asked to pick the simulation again.
        if (context["simulationVersion"]?.ToString() != saved["version"]?.ToString() || saved["sourceRevision"]?.GetValue<long>() != project.Revision) throw Error("The saved simulation changed. Select it again.");
        // The saved member list is the default road set. A requested result replaces it with that
        // result's linkOrdinals.
        JsonArray? ordinals = saved["members"]?.AsArray();
        var resultId = context["resultId"]?.ToString();
        if (!string.IsNullOrEmpty(resultId))
        {
            var result = reader.IsDBNull(1) ? null : JsonNode.Parse(reader.GetString(1))!.AsObject();
            // The latest stored result must carry the requested id. For dynamic runs its binding
            // must also equal the one computed from the definition and the result's sourceKey.
            if (result?["id"]?.ToString() != resultId || (method == "dynamic" && result["binding"]?.ToString() != WithinDaySubnetworks.Binding(saved, result["sourceKey"]!.ToString()))) throw Error("The selected result belongs to another simulation input.");
            ordinals = result["linkOrdinals"]?.AsArray();
        }
        if (ordinals is null) throw Error("The saved simulation changed. Select it again.");
        return new(ordinals.Select(n => n!.GetValue<int>()).Where(n => n >= 0).ToHashSet());
    }
    /// <summary>
    /// Runs the whole dispatch on the thread pool, so file and SQLite work does not block the
    /// caller.
    /// </summary>
    internal static Task<JsonElement> DispatchAsync(string path, string command, JsonElement arguments) => Task.Run(() => DispatchCoreAsync(path, command, arguments));
    private static async Task<JsonElement> DispatchCoreAsync(string path, string command, JsonElement arguments)
    {
        // The arguments are reparsed into a mutable JsonObject so later steps can read, clone and
        // extend them.
        var args = JsonNode.Parse(arguments.GetRawText())!.AsObject();
        var project = await BrasaRixProjectStore.InspectAsync(path);
        SimulationStudies.Check(project, args);
        var method = args["method"]?.ToString();
        if (method is not ("static" or "day" or "dynamic" or "micro")) throw Error("Select an element first.");
        // Centroids do not depend on the scope, so they are answered before the study check and
        // the scope lookup.
        if (command == "road_elements_centroids") return ReadCentroids(project);
        if (args["studyId"] is not null && args["studyFingerprint"] is not null)
        {
            // When a study is named, its id and fingerprint must both appear in the current static
            // study catalog. Otherwise the study changed since it was selected.
            var studies = await StaticSimulationDefinitions.DispatchAsync(path, "static_study_catalog", arguments);
            var list = studies.GetProperty("studies");
            if (!list.EnumerateArray().Any(s => s.GetProperty("id").GetString() == args["studyId"]!.ToString() && s.GetProperty("fingerprint").GetString() == args["studyFingerprint"]!.ToString())) throw Error("The saved simulation changed. Select it again.");
        }
        // Window commands are forwarded before any scope is built.
        if (command is "road_elements_open" or "road_elements_details_open" or "road_elements_pick") return await RoadElementWindows.DispatchAsync(path, command, args);
        // Built once here and reused by the catalog, search, opposite and detail branches. Model
        // and Paths build their own.
        var scope = Scope(project, args);
        if (command == "road_elements_catalog")
        {
            // Static selections stay current across the whole assignment revision range. Other
            // methods accept only the current revision.
            var revisions = args["method"]?.ToString() == "static"
                ? AssignmentRevisions.Read(project)
                : new(project.Revision, project.Revision);
            JsonArray list = [];
            var folder = Folder(path);
            // Only the 500 most recently created files are looked at, newest first.
            if (Directory.Exists(folder)) foreach (var file in Directory.EnumerateFiles(folder, "*.json").OrderByDescending(File.GetCreationTimeUtc).Take(500))
            {
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out _)) continue;
                var saved = Read(file);
                if (saved["projectId"]?.ToString() != project.ProjectId) continue;
                if (scope is not null)
                {
                    // Selections saved for another method, run, study or simulation are left out
                    // of the list entirely.
                    if (!SameCollection(saved, args)) continue;
                    using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
                    db.Open();
                    var allowed = new JsonArray();
                    Dictionary<string, JsonObject>? paths = null;
                    foreach (var item in saved["items"]!.AsArray())
                    {
                        // A path item survives only for static or day requests with a run id, and
                        // only when the live path with the same key still has the same source run
                        // id and fingerprint.
                        if (item?["kind"]?.ToString() == "path")
                        {
                            if (args["method"]?.ToString() is "static" or "day" && args["runId"] is not null)
                            {
                                try
                                {
                                    // Live paths are loaded once per file, at the first path item.
                                    // If loading fails, that item is skipped and the next path
                                    // item tries again.
                                    paths ??= (await Paths(project, args)).Select(p => PathRow(p!.AsObject())).ToDictionary(p => p["key"]!.ToString());
                                }
                                catch (InvalidOperationException)
                                {
                                    continue;
                                }
                                if (paths.TryGetValue(item["key"]!.ToString(), out var live) &&
                                    item["sourceStaticRunId"]?.ToString() == live["sourceStaticRunId"]?.ToString() &&
                                    item["sourceFingerprint"]?.ToString() == live["sourceFingerprint"]?.ToString())
                                    allowed.Add(item.DeepClone());
                            }
                            continue;
                        }
                        // Link and node items are kept only if the entity still exists inside the
                        // current scope. Non-numeric keys and other kinds are dropped.
                        if (item?["kind"]?.ToString() is "link" or "node" && int.TryParse(item?["key"]?.ToString(), out var ordinal))
                        {
                            using var q = db.CreateCommand();
                            var kind = item["kind"]!.ToString() == "link" ? "links" : "nodes";
                            q.CommandText = $"SELECT 1 FROM {kind} entity WHERE ordinal=$ordinal AND {scope.Predicate(item["kind"]!.ToString(), "entity")}";
                            q.Parameters.AddWithValue("$ordinal", ordinal);
                            q.Parameters.AddWithValue("$scope", scope.Json);
                            if (q.ExecuteScalar() is not null) allowed.Add(item.DeepClone());
                        }
                    }
                    saved["items"] = allowed;
                    paths = null;
                }
                // Items were already filtered to the scope. stale marks a revision outside the
                // accepted range, and the selection is still listed.
                saved["stale"] = !revisions.Includes(saved["revision"]!.GetValue<long>());
                list.Add(saved);
            }
            return Element(new JsonObject { ["ok"]=true, ["selections"]=list });
        }
        if (command == "road_elements_save")
        {
            var name = args["name"]?.GetValue<string>()?.Trim();
            var items = args["items"]?.AsArray();
            // The name is trimmed, then it must be 1 to 120 characters with no control characters.
            if (name is null || name.Length is < 1 or > 120 || name.Any(char.IsControl)) throw Error("Enter a selection name.");
            if (items is null) throw Error("Select an element first.");
            if (items.Count > 500) throw Error("Select up to 500 elements.");
            JsonArray selected = [];
            HashSet<string> keys = new();
            JsonArray? available = null;
            foreach (var item in items)
            {
                var saved = item!.AsObject();
                var kind = Required(saved, "kind");
                var key = Required(saved, "key");
                // Repeated kind:key pairs are skipped, so the first copy wins and counts toward
                // nothing more.
                if (!keys.Add(kind + ":" + key)) continue;
                JsonObject row;
                if (kind == "path")
                {
                    available ??= await Paths(project, args);
                    // Path keys are path indexes. The path must exist now and match the run id and
                    // fingerprint the client sent.
                    row = PathRow(available.Select(n => n!.AsObject()).SingleOrDefault(p => p["index"]!.ToString() == key) ?? throw Error("No saved path evidence is available for this simulation."));
                    if (saved["sourceStaticRunId"]?.ToString() != row["sourceStaticRunId"]!.ToString() || saved["sourceFingerprint"]?.ToString() != row["sourceFingerprint"]!.ToString())
                        throw Error("The selected path belongs to a different static simulation.");
                }
                else row = await Find(project, Context(args), kind, key);
                selected.Add(row);
            }
            var id = Guid.NewGuid().ToString("N");
            // context is rebuilt from the request so later listing and detail calls can compare it
            // with SameCollection.
            var record = new JsonObject { ["id"]=id, ["name"]=name, ["projectId"]=project.ProjectId, ["revision"]=project.Revision, ["createdUtc"]=DateTime.UtcNow.ToString("O"), ["context"]=Context(args), ["items"]=selected };
            var folder = Folder(path);
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, id + ".json");
            var temp = Path.Combine(folder, id + ".tmp");
            try
            {
                // CreateNew fails if the temporary file already exists. The record becomes visible
                // under its .json name only through the move after it is fully written.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) JsonSerializer.Serialize(stream, record);
                File.Move(temp, target);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return Element(new JsonObject { ["ok"]=true, ["selection"]=record });
        }
        if (command == "road_elements_search")
        {
            var kind = Required(args, "kind");
            // A missing query becomes the empty string.
            var query = args["query"]?.GetValue<string>()?.Trim() ?? "";
            if (query.Length > 120) throw Error("Search text is too long.");
            JsonArray rows = new();
            if (kind == "path")
            {
                foreach (var candidate in await Paths(project, args))
                {
                    var row = PathRow(candidate!.AsObject());
                    // An empty query matches every path, because string Contains is true for an
                    // empty value. Matching keeps scanning after 200 rows but adds no more.
                    if ((row["id"]!.ToString() + " " + row["name"]!.ToString()).Contains(query, StringComparison.OrdinalIgnoreCase) && rows.Count < 200) rows.Add(row);
                }
                return Element(new JsonObject { ["ok"]=true, ["items"]=rows, ["limit"]=200 });
            }
            if (kind is not "node" and not "link") throw Error("Select an element type.");
            var table = kind == "node" ? "nodes" : "links";
            using var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
            connection.Open();
            var roadOrdinal = -1;
            if (scope is not null && kind == "link")
            {
                // Lets an id made by BindDynamicRoad be found by its ordinal.
                // "anonymous-road:42:100:200" splits to "42", so roadOrdinal becomes 42. A
                // non-numeric key leaves it at -1.
                var key = query.StartsWith("anonymous-road:", StringComparison.Ordinal) ? query.Split(':')[1] : query;
                if (int.TryParse(key, out var parsed)) roadOrdinal = parsed;
            }
            using (var search = connection.CreateCommand())
            {
                // Matches element id or name case-insensitively, and for scoped links also the
                // parsed ordinal. Results are restricted to the scope and ranked: exact id or
                // ordinal first, exact name second, then the rest by ordinal.
                search.CommandText = $"SELECT ordinal,CAST(element_id AS TEXT),{BrasaRixProjectStore.EntityJsonExpression(connection, "entity", true)} FROM {table} entity WHERE (instr(lower(COALESCE(CAST(element_id AS TEXT),'')),lower($query))>0 OR instr(lower(COALESCE(name,'')),lower($query))>0{(scope is not null && kind == "link" ? " OR ordinal=$roadOrdinal" : "")}){(scope is null ? "" : " AND " + scope.Predicate(kind, "entity"))} ORDER BY CASE WHEN CAST(element_id AS TEXT)=$query{(scope is not null && kind == "link" ? " OR ordinal=$roadOrdinal" : "")} THEN 0 WHEN lower(COALESCE(name,''))=lower($query) THEN 1 ELSE 2 END,ordinal LIMIT 201";
                if (scope is not null && kind == "link") search.Parameters.AddWithValue("$roadOrdinal", roadOrdinal);
                if (scope is not null) search.Parameters.AddWithValue("$scope", scope.Json);
                search.Parameters.AddWithValue("$query", query);
                using var reader = search.ExecuteReader();
                while (reader.Read() && rows.Count < 200)
                {
                    var ordinal = reader.GetInt32(0); var key = ordinal.ToString();
                    var model = JsonNode.Parse(reader.GetString(2))!;
                    var dynamicRoad = kind == "link" && args["method"]?.ToString() is "dynamic" or "micro";
                    // Dynamic and micro roads get a synthetic id when they have none, and that id
                    // becomes the row's id.
                    if (dynamicRoad) BindDynamicRoad(model, key);
                    rows.Add(SearchRow(kind, key, dynamicRoad ? (model["properties"] ?? model)!["id"]!.ToString() : reader.IsDBNull(1) ? "" : reader.GetString(1), model));
                }
            }
            return Element(new JsonObject { ["ok"]=true, ["items"]=rows, ["limit"]=200 });
        }
        if (command == "road_elements_opposite")
        {
            // The key link is loaded under the scope, and its tail and head are read from
            // properties when present.
            var model = await Model(project, "link", Required(args, "key"), args); var p = model["properties"] ?? model;
            var tail = p["tail"]!.ToString(); var head = p["head"]!.ToString();
            using var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
            connection.Open(); using var lookup = connection.CreateCommand();
            // Looks for a link running head to tail, not a self-loop, inside the scope. One on the
            // same OSM way is preferred, then the lowest ordinal. A null $way never equals, so
            // ordinal alone decides.
            lookup.CommandText = $"SELECT ordinal,CAST(element_id AS TEXT),{BrasaRixProjectStore.EntityJsonExpression(connection, "entity", true)} FROM links entity WHERE tail=$head AND head=$tail AND tail<>head{(scope is null ? "" : " AND " + scope.Predicate("link", "entity"))} ORDER BY CASE WHEN CAST(json_extract(entity.json,'$.properties.osm.id') AS TEXT)=$way THEN 0 ELSE 1 END,ordinal LIMIT 1";
            // Endpoints are bound as integers when they parse as one, and as text otherwise.
            lookup.Parameters.AddWithValue("$head", long.TryParse(head, out var h) ? h : (object)head);
            lookup.Parameters.AddWithValue("$tail", long.TryParse(tail, out var t) ? t : (object)tail);
            lookup.Parameters.AddWithValue("$way", p["osm"]?["id"]?.ToString() ?? (object)DBNull.Value);
            if (scope is not null) lookup.Parameters.AddWithValue("$scope", scope.Json);
            using var reader = lookup.ExecuteReader();
            // item stays null when no reverse link exists, and the response is still ok.
            JsonObject? item = reader.Read() ? SearchRow("link", reader.GetInt32(0).ToString(), reader.IsDBNull(1) ? "" : reader.GetString(1), JsonNode.Parse(reader.GetString(2))!) : null;
            return Element(new JsonObject { ["ok"]=true, ["item"]=item });
        }
        if (command is "road_elements_detail" or "road_elements_inspect")
        {
            // detail reads an element from a saved selection and must pass its checks. inspect
            // reads any in-scope element directly.
            var kind = Required(args, "kind"); var key = Required(args, "key");
            JsonNode? item = null;
            if (command == "road_elements_detail")
            {
                var saved = Selection(path, Required(args, "selectionId"));
                var revisions = args["method"]?.ToString() == "static"
                    ? AssignmentRevisions.Read(project)
                    : new(project.Revision, project.Revision);
                // The saved selection must be for this project and inside the accepted revision
                // range.
                if (saved["projectId"]?.ToString() != project.ProjectId || !revisions.Includes(saved["revision"]!.GetValue<long>())) throw Error("The saved selection belongs to an older model revision.");
                if (!SameCollection(saved, args)) throw Error("The selected result belongs to another simulation input.");
                item = saved["items"]!.AsArray().SingleOrDefault(i => i!["kind"]!.ToString() == kind && i["key"]!.ToString() == key) ?? throw Error("Select an element first.");
            }
            var model = await Model(project, kind, key, args);
            var props = model["properties"] ?? model;
            // Path rows come from the path model. Node and link rows use the model's id and name.
            var row = kind == "path" ? PathRow(model) : Row(kind, key, props["id"]?.ToString() ?? "", model);
            // A path saved from one static run cannot be shown against another run's path
            // evidence.
            if (kind == "path" && item is not null && (item["sourceStaticRunId"]?.ToString() != row["sourceStaticRunId"]!.ToString() || item["sourceFingerprint"]?.ToString() != row["sourceFingerprint"]!.ToString()))
                throw Error("The selected path belongs to a different static simulation.");
            // ordinals lists the links whose results are needed: the link itself, a node's
            // connected links, or a path's roads in order.
            List<int> ordinals = [];
            JsonArray incoming = new(), outgoing = new();
            if (kind == "link") ordinals.Add(int.Parse(key, System.Globalization.CultureInfo.InvariantCulture));
            if (kind == "node")
            {
                using var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
                connection.Open();
                using var connected = connection.CreateCommand();
                // Reads up to 1001 connected links so that more than 1000 can be detected and
                // rejected.
                connected.CommandText = "SELECT ordinal,CAST(element_id AS TEXT),CAST(tail AS TEXT),CAST(head AS TEXT) FROM links entity WHERE (CAST(tail AS TEXT)=$node OR CAST(head AS TEXT)=$node)" + (scope is null ? "" : " AND " + scope.Predicate("link", "entity")) + " ORDER BY ordinal LIMIT 1001";
                connected.Parameters.AddWithValue("$node", row["id"]!.ToString());
                if (scope is not null) connected.Parameters.AddWithValue("$scope", scope.Json);
                using var reader = connected.ExecuteReader();
                while (reader.Read())
                {
                    ordinals.Add(reader.GetInt32(0));
                    if (!reader.IsDBNull(1))
                    {
                        // A link whose head is the node counts as incoming, one whose tail is the
                        // node as outgoing. A self-loop on the node appears in both lists.
                        if (!reader.IsDBNull(3) && reader.GetString(3) == row["id"]!.ToString()) incoming.Add(reader.GetString(1));
                        if (!reader.IsDBNull(2) && reader.GetString(2) == row["id"]!.ToString()) outgoing.Add(reader.GetString(1));
                    }
                }
                if (ordinals.Count > 1_000) throw Error("Too many connected elements. Narrow the selection.");
            }
            if (kind == "path") ordinals.AddRange(model["roadOrdinals"]!.AsArray().Select(n => n!.GetValue<int>()));
            var result = await Results(project, args, ordinals);
            result["element"] = row;
            result["model"] = model;
            if (kind == "node")
            {
                result["incomingLinkIds"] = incoming;
                result["outgoingLinkIds"] = outgoing;
                double capacity=0, car=0;
                // Sums the flow over incoming arcs and over outgoing arcs of the node. The totals
                // are published only when results are available.
                foreach (var arc in result["arcs"]!.AsArray())
                {
                    if (arc!["head"]!.ToString() == row["id"]!.ToString()) capacity += arc["flow"]!.GetValue<double>();
                    if (arc["tail"]!.ToString() == row["id"]!.ToString()) car += arc["flow"]!.GetValue<double>();
                }
                if (result["available"]!.GetValue<bool>()) { result["incomingVehiclesPerHour"]=capacity; result["outgoingVehiclesPerHour"]=car; }
            }
            // The arc time sum is reported only when every distinct path link has an arc with a
            // travel time. Repeated links count each time: ordinals [4,9,4] with times 10 and 20
            // give 40.
            if (kind == "path" && result["available"]!.GetValue<bool>() && result["arcs"]!.AsArray().Count == ordinals.Distinct().Count() && result["arcs"]!.AsArray().All(a => a!["timeSeconds"] is not null))
            {
                var times = result["arcs"]!.AsArray().ToDictionary(a => a!["ordinal"]!.GetValue<int>(), a => a!["timeSeconds"]!.GetValue<double>());
                result["arcTimeSumSeconds"] = ordinals.Sum(o => times[o]);
                // Day results have no path volume, so the model's vehiclesPerHour is copied only
                // for static requests.
                if (args["method"]?.ToString() != "day") result["pathVehiclesPerHour"] = model["vehiclesPerHour"]?.DeepClone();
            }
            return Element(new JsonObject { ["ok"]=true, ["detail"]=result });
        }
        throw Error("Unsupported element operation.");
    }
    /// <summary>
    /// name comes from properties.name, then top-level name, then the empty string.
    /// </summary>
    private static JsonObject Row(string kind, string key, string id, JsonNode model) => new() { ["kind"]=kind, ["key"]=key, ["id"]=id, ["name"]=(model["properties"]?["name"] ?? model["name"])?.ToString() ?? "" };
    private static JsonObject SearchRow(string kind, string key, string id, JsonNode model)
    {
        var row = Row(kind, key, id, model);
        row["model"] = model;
        return row;
    }
    /// <summary>
    /// Paths use their index as both key and id. The name joins origin and destination with an
    /// arrow.
    /// </summary>
    private static JsonObject PathRow(JsonObject p) => new() { ["kind"]="path", ["key"]=p["index"]!.ToString(), ["id"]=p["index"]!.ToString(), ["name"]=p["origin"]?.ToString()+" → "+p["destination"]?.ToString(), ["sourceStaticRunId"]=p["sourceStaticRunId"]!.DeepClone(), ["sourceFingerprint"]=p["sourceFingerprint"]!.DeepClone() };
    /// <summary>
    /// Resolves one element under the context's scope and returns the same row shape that search
    /// and catalog produce.
    /// </summary>
    internal static async Task<JsonObject> Find(BrasaRixProjectIdentity project, JsonObject context, string kind, string key)
    {
        var model = await Model(project, kind, key, context);
        if (kind == "path") return PathRow(model);
        var p = model["properties"] ?? model;
        return Row(kind, key, p["id"]?.ToString() ?? "", model);
    }
    /// <summary>
    /// Maps a picked link ordinal to rows of the requested kind. A path row is added for every path
    /// that uses the link, up to 200. A link row is added for the link itself. A node row is added
    /// for the given nodeId, or else for both endpoints of the link.
    /// </summary>
    internal static async Task<JsonArray> Pick(BrasaRixProjectIdentity project, JsonObject context, string kind, int ordinal, string? nodeId)
    {
        JsonArray rows = new();
        if (kind == "path")
        {
            foreach (var path in await Paths(project, context)) if (path!["roadOrdinals"]!.AsArray().Any(o => o!.GetValue<int>() == ordinal) && rows.Count < 200) rows.Add(PathRow(path.AsObject()));
        }
        else if (kind == "link") rows.Add(await Find(project, context, kind, ordinal.ToString()));
        else
        {
            using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
            db.Open();
            using var query = db.CreateCommand();
            query.CommandText = nodeId is not null ? "SELECT ordinal FROM nodes WHERE CAST(element_id AS TEXT)=$node" : "SELECT ordinal FROM nodes WHERE CAST(element_id AS TEXT) IN (SELECT CAST(tail AS TEXT) FROM links WHERE ordinal=$ordinal UNION SELECT CAST(head AS TEXT) FROM links WHERE ordinal=$ordinal)";
            if (nodeId is not null) query.Parameters.AddWithValue("$node", nodeId); else query.Parameters.AddWithValue("$ordinal", ordinal);
            List<int> found = [];
            using (var reader = query.ExecuteReader()) while (reader.Read()) found.Add(reader.GetInt32(0));
            // Each node goes through Find, so a node outside the scope throws instead of being
            // skipped.
            foreach (var nodeOrdinal in found) rows.Add(await Find(project, context, "node", nodeOrdinal.ToString()));
        }
        return rows;
    }
    private static async Task<JsonObject> Model(BrasaRixProjectIdentity project, string kind, string key, JsonObject context)
    {
        // Keys must be non-negative integers: a path index, or a node or link ordinal.
        if (!int.TryParse(key, out var ordinal) || ordinal < 0) throw Error("Select an element first.");
        if (kind == "path")
        {
            // Returns a clone of the matching path, so changes by the caller do not affect the
            // array Paths returned.
            return (await Paths(project, context)).Select(n => n!.AsObject()).SingleOrDefault(p => p["index"]!.GetValue<int>() == ordinal)?.DeepClone().AsObject()
                ?? throw Error("No saved path evidence is available for this simulation.");
        }
        var table = kind == "node" ? "nodes" : kind == "link" ? "links" : throw Error("Select an element type.");
        using var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        using var command = connection.CreateCommand();
        var scope = Scope(project, context);
        // The scope predicate makes an out-of-scope ordinal look missing, which raises "Select an
        // element first."
        command.CommandText = $"SELECT {BrasaRixProjectStore.EntityJsonExpression(connection, "entity", true)} FROM {table} entity WHERE ordinal=$ordinal"+(scope is null ? "" : " AND " + scope.Predicate(kind, "entity"));
        command.Parameters.AddWithValue("$ordinal", ordinal);
        if (scope is not null) command.Parameters.AddWithValue("$scope", scope.Json);
        var raw = command.ExecuteScalar() as string ?? throw Error("Select an element first.");
        var model = JsonNode.Parse(raw)!.AsObject();
        if (kind == "link" && context["method"]?.ToString() is "dynamic" or "micro") BindDynamicRoad(model, key);
        return model;
    }
    /// <summary>
    /// Gives a road without an id the form anonymous-road:key:tail:head. Key 42, tail 100 and head
    /// 200 give "anonymous-road:42:100:200". Escaping turns any ':' in tail or head into %3A, so
    /// splitting on ':' still yields the key second.
    /// </summary>
    private static void BindDynamicRoad(JsonNode model, string key)
    {
        var properties = model["properties"] ?? model;
        if (properties["id"] is null) properties["id"] = "anonymous-road:" + key + ":" + Uri.EscapeDataString(properties["tail"]!.ToString()) + ":" + Uri.EscapeDataString(properties["head"]!.ToString());
    }
    /// <summary>
    /// A selection saved without a context object matches any request. Otherwise the methods must
    /// match, and so must one identity field: simulationId for dynamic or micro, studyId for static
    /// selections that stored one, runId in every other case. Two missing values compare equal.
    /// </summary>
    private static bool SameCollection(JsonObject saved, JsonObject context)
    {
        if (saved["context"] is not JsonObject selected) return true;
        var method = context["method"]?.ToString();
        if (selected["method"]?.ToString() != method) return false;
        var identity = method is "dynamic" or "micro" ? "simulationId" : method == "static" && selected["studyId"] is not null ? "studyId" : "runId";
        return selected[identity]?.ToString() == context[identity]?.ToString();
    }
    /// <summary>
    /// Returns saved static path evidence for static or day requests, keeping only paths whose
    /// roads all lie in the current scope. Each path is stamped with the source run id and
    /// fingerprint used to detect changes later.
    /// </summary>
    private static async Task<JsonArray> Paths(BrasaRixProjectIdentity project, JsonObject context)
    {
        var method = context["method"]?.ToString();
        if (method is not ("static" or "day")) throw Error("No saved path evidence is available for this simulation.");
        var selectArgs = Context(context);
        // A day run reads paths from the static run its calendar scenario was built from. A static
        // request uses its own runId.
        if (context["method"]?.ToString() == "day" && context["runId"] is not null)
        {
            var status = await CalendarService.DispatchAsync(project.ProjectDirectory, "calendar_status", Element(selectArgs));
            selectArgs["sourceStaticRunId"] = status.GetProperty("manifest").GetProperty("scenario").GetProperty("sourceRunId").GetString();
        }
        else if (context["runId"] is not null) selectArgs["sourceStaticRunId"] = context["runId"]!.DeepClone();
        else throw Error("No saved path evidence is available for this simulation.");
        var selected = await WithinDayStaticSource.Read(project, Element(selectArgs));
        var paths = selected.Archive?["paths"]?.DeepClone().AsArray()
            ?? throw Error("No saved path evidence is available for this simulation.");
        var scope = Scope(project, context);
        // A scope that names only a run id has no ordinals in memory, so the run's arc ordinals
        // are loaded into it here. Such scopes are new objects each time, because cached day
        // scopes never carry a run id.
        if (scope.RunId is not null)
        {
            using var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
            connection.Open();
            StaticResultArchive.Use(connection, null, scope.RunId);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT link_ordinal FROM ms_assignment_arcs WHERE run_id=$run";
            command.Parameters.AddWithValue("$run", scope.RunId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) scope.Roads.Add(reader.GetInt32(0));
        }
        // A path with no roads, or with any road outside the scope, is dropped.
        paths = [.. paths.Where(p => p!["roadOrdinals"]!.AsArray().Count > 0 && p["roadOrdinals"]!.AsArray().All(n => scope.Roads.Contains(n!.GetValue<int>()))).Select(p => p!.DeepClone())];
        foreach (var path in paths) { path!["sourceStaticRunId"]=selected.Id; path["sourceFingerprint"]=selected.Key; }
        return paths;
    }
    /// <summary>
    /// Collects per-link arc results for the given ordinals. available stays false for methods
    /// other than static or day, for a missing run id, or for a missing or stale run, and in every
    /// one of those cases the arcs array is empty.
    /// </summary>
    private static async Task<JsonObject> Results(BrasaRixProjectIdentity project, JsonObject context, List<int> ordinals)
    {
        var result = new JsonObject { ["available"]=false, ["method"]=context["method"]?.DeepClone(), ["runId"]=context["runId"]?.DeepClone(), ["projectId"]=project.ProjectId, ["revision"]=project.Revision, ["unit"]="vehicles/hour", ["arcs"]=new JsonArray() };
        var method = context["method"]?.ToString();
        if (method is not ("static" or "day") || context["runId"] is null) return result;
        var arcs = result["arcs"]!.AsArray(); var wanted = ordinals.ToHashSet();
        if (context["method"]?.ToString() == "static")
        {
            // The return value is not used. A failure in this read throws out of Results before
            // any arcs are collected.
            await RoadNetworkPerformance.ReadAsync(project.ProjectDirectory, Element(new JsonObject { ["expectedProjectId"]=project.ProjectId, ["expectedRevision"]=project.Revision, ["runId"]=context["runId"]!.DeepClone() }));
        }
        using var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        Dictionary<int, (string Tail, string Head)> endpoints = new();
        using (var links = connection.CreateCommand())
        {
            // Tail and head ids of the wanted links are read once so they can be attached to each
            // arc at the end.
            links.CommandText = "SELECT ordinal,COALESCE(CAST(tail AS TEXT),''),COALESCE(CAST(head AS TEXT),'') FROM links WHERE ordinal IN (SELECT CAST(value AS INTEGER) FROM json_each($wanted))";
            links.Parameters.AddWithValue("$wanted", JsonSerializer.Serialize(wanted));
            using var reader = links.ExecuteReader();
            while (reader.Read()) endpoints[reader.GetInt32(0)] = (reader.GetString(1), reader.GetString(2));
        }
        if (context["method"]?.ToString() == "day")
        {
            var day = Context(context);
            day["day"] = context["day"]?.DeepClone() ?? 0;
            day["limit"] = 5_000;
            var status = await CalendarService.DispatchAsync(project.ProjectDirectory, "calendar_status", Element(day));
            var selectedRunId = status.GetProperty("manifest").GetProperty("scenario").GetProperty("sourceRunId").GetString();
            var days = await AssignmentNativeCommands.DispatchAsync("assignment_catalog", Element(new JsonObject { ["projectPath"]=project.ProjectDirectory }));
            // The day's source run must exist and not be stale in the assignment catalog, except
            // for the "empty-network" source.
            if (selectedRunId != "empty-network" && !days.GetProperty("runs").EnumerateArray().Any(r => r.GetProperty("runId").GetString() == selectedRunId && !r.GetProperty("stale").GetBoolean()))
                return result;
            // Pages through the day report 5,000 arcs at a time. For a total of 12,000 the offsets
            // are 0, 5,000 and 10,000, then the loop stops.
            for (var offset = 0; ; offset += 5_000)
            {
                day["offset"] = offset;
                var report = await CalendarService.DispatchAsync(project.ProjectDirectory, "calendar_day", Element(day));
                // date and day are taken from each page, so the last page read decides them.
                result["date"] = report.GetProperty("summary").GetProperty("date").GetString();
                result["day"] = day["day"]!.DeepClone();
                foreach (var arc in report.GetProperty("arcs").EnumerateArray())
                    if (wanted.Contains(arc.GetProperty("ordinal").GetInt32())) arcs.Add(JsonNode.Parse(arc.GetRawText()));
                if (offset + 5_000 >= report.GetProperty("total").GetInt32()) break;
            }
        }
        else
        {
            var run = (await AssignmentNativeCommands.DispatchAsync("assignment_catalog", Element(new JsonObject { ["projectPath"]=project.ProjectDirectory }))).GetProperty("runs").EnumerateArray().FirstOrDefault(r => r.GetProperty("runId").GetString() == context["runId"]!.ToString());
            // FirstOrDefault returns a default JsonElement when the run is missing, and its kind
            // is not Object, so a missing or stale run returns the empty result.
            if (run.ValueKind != JsonValueKind.Object || run.GetProperty("stale").GetBoolean()) return result;
            result["run"] = JsonNode.Parse(run.GetRawText());
            using var command = connection.CreateCommand();
            StaticResultArchive.Use(connection, null, context["runId"]!.ToString());
            command.CommandText = "SELECT link_ordinal,flow_vehicles_per_hour,travel_time_seconds FROM ms_assignment_arcs WHERE run_id=$run AND link_ordinal IN (SELECT CAST(value AS INTEGER) FROM json_each($wanted))";
            command.Parameters.AddWithValue("$wanted", JsonSerializer.Serialize(wanted));
            command.Parameters.AddWithValue("$run", context["runId"]!.ToString());
            using var reader = command.ExecuteReader();
            while (reader.Read()) if (wanted.Contains(reader.GetInt32(0))) arcs.Add(new JsonObject { ["ordinal"]=reader.GetInt32(0), ["flow"]=reader.GetDouble(1), ["timeSeconds"]=reader.GetDouble(2) });
            RoadPerformanceStore.AttachArcs(connection, null, context["runId"]!.ToString(), arcs);
        }
        // Arcs whose link was not found in the links table keep no tail or head.
        foreach (var arc in arcs) if (endpoints.TryGetValue(arc!["ordinal"]!.GetValue<int>(), out var e)) { arc["tail"]=e.Tail; arc["head"]=e.Head; }
        result["available"] = arcs.Count > 0;
        return result;
    }
}

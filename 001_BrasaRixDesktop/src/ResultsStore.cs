/*
 * Serves Results Studio requests against a project's SQLite database. Command names are routed to
 * specialised result handlers, and whatever none of them claims falls through to built-in
 * handlers. Those built-in handlers list runs and corridors, return convergence series, save
 * corridor definitions, and return map features one page at a time. CaptureAnalysisAsync, a
 * separate entry point, either stores a live analysis snapshot or restores the newest saved one.
 * Every built-in path first reads the project identity and revision. Paths that write, or that
 * read a page, check the revision again inside a transaction so their results match the revision
 * they report.
 */
using System.Data;

using System.Data.Common;

using System.Globalization;

using System.IO;

using System.Linq;

using System.Security.Cryptography;

using System.Text;

using System.Text.Json;

using System.Text.Json.Nodes;

using Microsoft.Data.Sqlite;

using BrasaRix.SignalSupply_GPT;



namespace BrasaRix.Desktop;



internal static class ResultsStore

{

    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively; every response below
    /// is serialized with these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);



    /// <summary>
    /// Upper bound for a map page's "limit" argument; the query fetches one row more than the limit
    /// to detect a further page.
    /// </summary>
    internal const int MaximumPageSize = 10000;



    /// <summary>
    /// Column order is fixed because DispatchLegacyAsync reads by index: 0–9 are link fields plus
    /// flow and time, 10 is the entity JSON, and 11–14 are the tail and head longitude/latitude.
    /// For the empty network, flow is 0 and time is free-flow seconds from metres and km/h, e.g.
    /// 1000/50*3.6 = 72. Node joins are LEFT so links with missing end nodes still appear, with
    /// null coordinates. Paging is keyset-based: only ordinals greater than $after, in ascending
    /// order.
    /// </summary>
    internal static string MapPageSql(SqliteConnection db, bool emptyNetwork = false) =>

        $"""

        SELECT link.ordinal,link.element_id,link.tail,link.head,link.name,link.capa,link.sped,link.leng,

               {(emptyNetwork ? "0,CASE WHEN link.sped>0 THEN link.leng/link.sped*3.6 ELSE NULL END" : "arc.flow_vehicles_per_hour,arc.travel_time_seconds")},

               {BrasaRixProjectStore.EntityJsonExpression(db, "link", azimuth: true)},tail.lon,tail.lat,head.lon,head.lat

        FROM {(emptyNetwork ? "links AS link" : "ms_assignment_arcs arc JOIN links AS link ON link.ordinal=arc.link_ordinal")}

        LEFT JOIN nodes tail ON tail.element_id=CAST(link.tail AS TEXT)

        LEFT JOIN nodes head ON head.element_id=CAST(link.head AS TEXT)

        WHERE {(emptyNetwork ? "link.ordinal>$after ORDER BY link.ordinal" : "arc.run_id=$run AND arc.link_ordinal>$after ORDER BY arc.link_ordinal")} LIMIT $limit
        """;



    /// <summary>
    /// Decides whether a line's first and last points match the tail and head nodes, and reverses
    /// the line when they match the other way round. The result is true only when the better
    /// orientation is within the tolerance. Example: first point (10,20), last (10.01,20), tail
    /// (10.01,20), head (10,20) gives a direct error of 0.02 and a reversed error of 0, so the
    /// coordinates are reversed and true is returned. The geometry must carry a "coordinates"
    /// array, or the first line throws.
    /// </summary>
    internal static bool OrientGeometry(JsonObject geometry, double? tailLon, double? tailLat, double? headLon, double? headLat)

    {

        var coordinates = geometry["coordinates"]!.AsArray();

        double directError = EndpointOffset(coordinates[0], tailLon, tailLat) + EndpointOffset(coordinates[^1], headLon, headLat);

        double reversedError = EndpointOffset(coordinates[^1], tailLon, tailLat) + EndpointOffset(coordinates[0], headLon, headLat);

        // The tolerance applies to the sum over both endpoints of absolute longitude and latitude
        // differences. Any missing node coordinate makes both errors infinite, so the result is
        // false and the line is left as it is.
        bool aligned = Math.Min(directError, reversedError) < 1e-4;

        if (aligned && reversedError < directError)

            geometry["coordinates"] = new JsonArray(coordinates.Reverse().Select(point => point!.DeepClone()).ToArray());

        return aligned;

    }

    /// <summary>
    /// Returns the Manhattan distance in coordinate units. When the point is not an array of at
    /// least two values, or either coordinate is null, it returns infinity so that missing data can
    /// never count as aligned.
    /// </summary>
    internal static double EndpointOffset(JsonNode? point, double? lon, double? lat)

    {

        return lon is not null && lat is not null && point is JsonArray c && c.Count >= 2
            ? Math.Abs(c[0]!.GetValue<double>() - lon.Value) + Math.Abs(c[1]!.GetValue<double>() - lat.Value)
            : double.PositiveInfinity;

    }



    /// <summary>
    /// When the live object carries either section, they are saved (deduplicated by content) and
    /// returned as "live". When it carries neither, the newest saved snapshot for the current
    /// revision is returned as "saved". When nothing is saved either, the live object comes back
    /// marked not persisted.
    /// </summary>
    internal static async Task<JsonElement> CaptureAnalysisAsync(string projectPath, JsonElement live)

    {

        var project = await BrasaRixProjectStore.InspectAsync(projectPath);

        if (live.ValueKind != JsonValueKind.Object)

            throw new InvalidDataException("The live result snapshot must be an object.");

        // The identity checks apply only when the fields are present and typed. A blank or absent
        // projectId, or a non-numeric revision, skips the check.
        if (live.TryGetProperty("projectId", out JsonElement projectId) && projectId.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(projectId.GetString()) && projectId.GetString() != project.ProjectId)

            throw new InvalidOperationException("The live results belong to another project.");

        if (live.TryGetProperty("projectRevision", out JsonElement revision) && revision.ValueKind == JsonValueKind.Number && revision.GetInt64() != project.Revision)

            throw new InvalidOperationException("The live results belong to another project revision.");

        string? dynamic = SnapshotJson(live, "dynamicAssignment");

        string? microscopic = SnapshotJson(live, "microscopic");

        // A missing or unparsable timestamp becomes null here; TryParse then fails on it and the
        // current UTC time in round-trip format takes its place.
        string capturedAt = live.TryGetProperty("capturedAt", out JsonElement supplied) && supplied.ValueKind == JsonValueKind.String ? supplied.GetString()! : null!;

        if (!DateTimeOffset.TryParse(capturedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))

            capturedAt = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        string snapshotId;

        string source;

        // One read-write transaction covers the revision check, the lazy table creation and the
        // insert or lookup, so a saved snapshot is tied to the revision that was verified.
        var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadWrite);

        try

        {

            await db.OpenAsync();

            SqliteTransaction tx = db.BeginTransaction();

            try

            {

                // The project was inspected before the connection opened, so its revision is read
                // again inside the transaction. The capture aborts if the project changed in
                // between.
                using (var current = NewCommand("SELECT revision FROM project_state LIMIT 1", db, tx)) { if (Convert.ToInt64(current.ExecuteScalar(), CultureInfo.InvariantCulture) != project.Revision) throw new InvalidOperationException("The project changed while capturing results."); }

                // The table is created on first use. Its UNIQUE key on project, revision and
                // fingerprint is what lets the INSERT OR IGNORE below skip identical captures, and
                // the index serves the newest-first lookup.
                using (var create = NewCommand("CREATE TABLE IF NOT EXISTS ms_result_snapshots (\r\n  snapshot_id TEXT PRIMARY KEY, project_id TEXT NOT NULL, source_revision INTEGER NOT NULL,\r\n  captured_utc TEXT NOT NULL, dynamic_json TEXT NULL, microscopic_json TEXT NULL,\r\n  fingerprint TEXT NOT NULL, UNIQUE(project_id,source_revision,fingerprint));\r\nCREATE INDEX IF NOT EXISTS ms_result_snapshots_project_revision\r\n  ON ms_result_snapshots(project_id,source_revision,captured_utc DESC);", db, tx)) create.ExecuteNonQuery();

                if (dynamic is not null || microscopic is not null)

                {

                    // The fingerprint hashes the raw JSON text of both sections, with an absent
                    // section written as "null", so identical text gives the same lowercase hex
                    // key. Any difference in whitespace or property order gives a different one.
                    string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((dynamic ?? "null") + "\n" + (microscopic ?? "null")))).ToLowerInvariant();

                    // This fresh id is kept only when the insert succeeds; if an identical
                    // snapshot already exists, the lookup below replaces it with the stored id.
                    snapshotId = Guid.NewGuid().ToString("N");

                    using (var save = NewCommand("INSERT OR IGNORE INTO ms_result_snapshots\r\n  (snapshot_id,project_id,source_revision,captured_utc,dynamic_json,microscopic_json,fingerprint)\r\nVALUES ($id,$project,$revision,$captured,$dynamic,$microscopic,$fingerprint)", db, tx))
                    {

                        save.Parameters.AddWithValue("$id", snapshotId);

                        save.Parameters.AddWithValue("$project", project.ProjectId);

                        save.Parameters.AddWithValue("$revision", project.Revision);

                        save.Parameters.AddWithValue("$captured", capturedAt);

                        save.Parameters.AddWithValue("$dynamic", dynamic is null ? DBNull.Value : dynamic);

                        save.Parameters.AddWithValue("$microscopic", microscopic is null ? DBNull.Value : microscopic);

                        save.Parameters.AddWithValue("$fingerprint", fingerprint);

                        save.ExecuteNonQuery();

                    }

                    // Reading the id back returns either the row just inserted or the earlier
                    // duplicate that caused the insert to be ignored.
                    using (var existing = NewCommand("SELECT snapshot_id FROM ms_result_snapshots WHERE project_id=$project AND source_revision=$revision AND fingerprint=$fingerprint", db, tx))

                    {

                        existing.Parameters.AddWithValue("$project", project.ProjectId);

                        existing.Parameters.AddWithValue("$revision", project.Revision);

                        existing.Parameters.AddWithValue("$fingerprint", fingerprint);

                        snapshotId = Convert.ToString(existing.ExecuteScalar(), CultureInfo.InvariantCulture)!;

                    }

                    source = "live";

                }

                else

                {

                    // captured_utc is stored as text, so "newest" means greatest in text order,
                    // with snapshot_id breaking ties.
                    using (var load = NewCommand("SELECT snapshot_id,captured_utc,dynamic_json,microscopic_json\r\nFROM ms_result_snapshots WHERE project_id=$project AND source_revision=$revision\r\nORDER BY captured_utc DESC,snapshot_id DESC LIMIT 1", db, tx))

                    {

                        load.Parameters.AddWithValue("$project", project.ProjectId);

                        load.Parameters.AddWithValue("$revision", project.Revision);

                        using var rows = load.ExecuteReader();
                        // With nothing saved, the commit still keeps the lazily created table, and
                        // the live object is returned with persisted false and a null snapshotId.
                        if (!rows.Read())
                        {
                            tx.Commit();
                            return WithStorage(live, project.ProjectId, project.Revision, "live", false, null);
                        }
                        snapshotId = rows.GetString(0);
                        capturedAt = rows.GetString(1);
                        dynamic = rows.IsDBNull(2) ? null : rows.GetString(2);
                        microscopic = rows.IsDBNull(3) ? null : rows.GetString(3);
                        source = "saved";

                    }

                }

                tx.Commit();

                // Both stored branches report persisted true. The sections are re-parsed from
                // their stored text, and an absent section is written as null.
                return JsonSerializer.SerializeToElement(new JsonObject
                {
                    ["capturedAt"] = capturedAt,
                    ["projectId"] = project.ProjectId,
                    ["projectRevision"] = project.Revision,
                    ["dynamicAssignment"] = dynamic is null ? null : JsonNode.Parse(dynamic),
                    ["microscopic"] = microscopic is null ? null : JsonNode.Parse(microscopic),
                    ["storage"] = new JsonObject { ["source"] = source, ["persisted"] = true, ["snapshotId"] = snapshotId }
                }, JsonOptions);

            }

            finally { if (tx is not null) await tx.DisposeAsync(); }

        }

        finally { if (db is not null) await db.DisposeAsync(); }

    }

    /// <summary>
    /// Copies the live object and overwrites its projectId and projectRevision with the inspected
    /// values, then attaches the storage description.
    /// </summary>
    private static JsonElement WithStorage(JsonElement live, string projectId, long revision, string source, bool persisted, string? snapshotId)

    {

        JsonObject copy = JsonNode.Parse(live.GetRawText())!.AsObject();

        copy["projectId"] = projectId;

        copy["projectRevision"] = revision;

        copy["storage"] = new JsonObject { ["source"] = source, ["persisted"] = persisted, ["snapshotId"] = snapshotId };

        return JsonSerializer.SerializeToElement(copy, JsonOptions);

    }

    /// <summary>
    /// The listed run-bound commands go through a session's storage when their runId string
    /// resolves to one. Everything else, including those commands without a matching session, takes
    /// the observed path.
    /// </summary>
    internal static Task<JsonElement> DispatchAsync(string projectPath, string command, JsonElement args)
    {
        if ((command is "map" or "convergence" or "network_performance" or "arc_results_page" or "assignment_od_page"
            or "road_elements_save" or "road_elements_catalog" or "road_elements_inspect" or "road_elements_search" or "road_elements_detail" or "road_elements_opposite")
            && args.TryGetProperty("runId", out JsonElement runElement) && runElement.ValueKind == JsonValueKind.String
            && StaticAssignmentSessions.StorageFor(projectPath, runElement.GetString()) is StaticAssignmentSessionStorage session)
            return ReadSessionAsync(projectPath, command, args, session);
        return DispatchObservedAsync(projectPath, command, args);
    }

    /// <summary>
    /// The scope from Enter is disposed only after the awaited dispatch finishes, so the whole read
    /// runs inside it; a null scope is allowed by using.
    /// </summary>
    private static async Task<JsonElement> ReadSessionAsync(string projectPath, string command, JsonElement args, StaticAssignmentSessionStorage session)
    {
        using IDisposable? scope = session.Enter();
        return await DispatchCoreAsync(projectPath, command, args);
    }

    /// <summary>
    /// Only the two run commands are wrapped in SimulationActivity.RunAsync, each with its own
    /// label; every other command is dispatched directly.
    /// </summary>
    private static Task<JsonElement> DispatchObservedAsync(string projectPath, string command, JsonElement args)
    {
        return command is "within_day_run" or "subnetwork_run"
            ? SimulationActivity.RunAsync(command == "within_day_run" ? "Macroscopic dynamic assignment" : "Road microsimulation",
                () => DispatchCoreAsync(projectPath, command, args))
            : DispatchCoreAsync(projectPath, command, args);
    }

    /// <summary>
    /// The first matching handler wins, so the order here is part of the routing; any command no
    /// handler claims goes to DispatchLegacyAsync.
    /// </summary>
    private static Task<JsonElement> DispatchCoreAsync(string projectPath, string command, JsonElement args)
    {
        if (command == "calendar_network_kpis") return CalendarNetworkKpis.ReadAsync(projectPath, args);
        if (command is "calendar_arc_page" or "calendar_od_page") return CalendarResultTables.ReadAsync(projectPath, command == "calendar_arc_page", args);
        if (command == "arc_results_page") return ArcResultsTable.ReadStaticAsync(projectPath, args);
        if (command is "dynamic_kpi_catalog" or "dynamic_kpi_period" or "dynamic_kpi_network_movements" or "dynamic_od_page" or "dynamic_arc_page")
            return DynamicPerformanceStore.ReadAsync(projectPath, command, args);
        if (command == "assignment_od_preferences")
            return AssignmentOdPreferences.DispatchAsync(args);
        if (command == "assignment_od_page")
            return AssignmentOdResults.ReadAsync(projectPath, args);
        if (command == "network_performance")
            return RoadNetworkPerformance.ReadAsync(projectPath, args);
        if (command is "gltm_native_window" or "gltm_native_history")
            return NativeGltmResults.DispatchAsync(projectPath, command, args);
        if (command is "micro_trajectory_sample" or "micro_trajectory_history")
            return MicroscopicTrajectories.DispatchAsync(projectPath, command, args);
        if (SimulationPresentation.Handles(command))
            return SimulationPresentation.DispatchAsync(projectPath, command, args);
        if (command == "simulation_preflight_context")
            return SimulationRunSummary.ReadAsync(projectPath, args);
        if (ModelDemandCommands.Handles(command))
            return DispatchDemandAsync(projectPath, command, args);
        if (CriticalLinks.Handles(command))
            return CriticalLinks.DispatchAsync(projectPath, command, args);
        if (RoadElementResults.Handles(command))
            return RoadElementResults.DispatchAsync(projectPath, command, args);
        if (StaticSimulationDefinitions.Handles(command))
            return StaticSimulationDefinitions.DispatchAsync(projectPath, command, args);
        if (DayToDayStudies.Handles(command))
            return DayToDayStudies.DispatchAsync(projectPath, command, args);
        if (command == "static_assignment_source")
            return StaticAssignmentSource.ReadAsync(projectPath, args);
        if (WithinDaySubnetworks.Handles(command))
            return WithinDaySubnetworks.DispatchAsync(projectPath, command, args);
        // Microscopic subnetwork commands that name a sourceWithinDayId are sent to the within-day
        // handler ahead of the generic microscopic check below.
        if (MicroscopicSubnetworks.Handles(command) && args.TryGetProperty("sourceWithinDayId", out _))
            return WithinDaySubnetworks.DispatchMicroAsync(projectPath, command, args);
        if (MicroscopicSubnetworks.Handles(command))
            return MicroscopicSubnetworks.DispatchAsync(projectPath, command, args);
        return DispatchLegacyAsync(projectPath, command, args);
    }

    /// <summary>
    /// The demand handler takes the project path inside its request, so the arguments are copied
    /// and projectPath is set, overwriting any value the caller sent.
    /// </summary>
    private static Task<JsonElement> DispatchDemandAsync(string projectPath, string command, JsonElement args)
    {
        JsonObject request = JsonNode.Parse(args.GetRawText())!.AsObject();
        request["projectPath"] = projectPath;
        return ModelDemandCommands.DispatchAsync(command, JsonSerializer.SerializeToElement(request));
    }

    /// <summary>
    /// Corridor microsimulation gets the first chance at the command. After that the project is
    /// inspected, and only catalog, convergence, dynamic_map, micro_map, map and save_corridor are
    /// accepted; any other command throws.
    /// </summary>
    internal static async Task<JsonElement> DispatchLegacyAsync(string projectPath, string command, JsonElement args)

    {
        if (CorridorMicrosimulation.TryDispatch(projectPath, command, args, out Task<JsonElement> corridor))
            return await corridor;

        BrasaRixProjectIdentity project = await BrasaRixProjectStore.InspectAsync(projectPath);

        // Because && binds tighter than ||, a mismatch on either expected value that is present
        // throws; absent values are not checked here.
        if (args.TryGetProperty("expectedProjectId", out var expectedId) && expectedId.GetString() != project.ProjectId || args.TryGetProperty("expectedRevision", out var expectedRevision) && expectedRevision.GetInt64() != project.Revision)

            throw new InvalidOperationException("The source project changed. Refresh Results Studio before continuing.");

        // A run archive is activated only for the first page of a real run's map, meaning
        // afterOrdinal is absent or negative, and only when no session storage is current.
        // Task.Run moves the synchronous activation off the caller's thread.
        if (StaticAssignmentSessionStorage.Current is null && command == "map" && args.TryGetProperty("runId", out var mapped))

        {

            string? selected = mapped.GetString();

            if (selected is not null && !string.Equals(selected, "empty-network", StringComparison.Ordinal) && (!args.TryGetProperty("afterOrdinal", out var first) || first.GetInt32() < 0))

                await Task.Run(() => StaticResultArchive.Activate(project.ProjectDirectory, selected));

        }


        // The catalog combines runs from the native assignment catalog with saved corridors and a
        // count of snapshots for the current revision. Both tables are created lazily elsewhere,
        // so their existence is checked in sqlite_master first.
        if (command == "catalog")

        {

            JsonElement saved = await AssignmentNativeCommands.DispatchAsync("assignment_catalog", JsonSerializer.SerializeToElement(new { projectPath }));

            using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);

            await db.OpenAsync();
            var corridors = new List<JsonNode?>();
            AssignmentRevisions revisions = AssignmentRevisions.Read(db, project.Revision);
            using (var available = db.CreateCommand())
            {
                available.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='ms_result_corridors'";
                if (available.ExecuteScalar() is not null)
                {
                    using var read = db.CreateCommand();
                    read.CommandText = "SELECT definition_json FROM ms_result_corridors WHERE project_id=$project ORDER BY name LIMIT 1000";
                    read.Parameters.AddWithValue("$project", project.ProjectId);
                    using var rows = read.ExecuteReader();
                    while (rows.Read())
                    {
                        JsonNode entry = JsonNode.Parse(rows.GetString(0))!;
                        // A corridor is marked stale when AssignmentRevisions does not accept its
                        // stored sourceRevision for the current revision. The definition must
                        // contain sourceRevision, which save_corridor always writes.
                        entry["stale"] = !revisions.Includes(entry["sourceRevision"]!.GetValue<long>());
                        corridors.Add(entry);
                    }
                }
            }

            // Stays 0 when no snapshot table exists yet.
            long savedSnapshots = 0;
            using (var available = db.CreateCommand())
            {
                available.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='ms_result_snapshots'";
                if (available.ExecuteScalar() is not null)
                {
                    using var count = db.CreateCommand();
                    count.CommandText = "SELECT COUNT(*) FROM ms_result_snapshots WHERE project_id=$project AND source_revision=$revision";
                    count.Parameters.AddWithValue("$project", project.ProjectId);
                    count.Parameters.AddWithValue("$revision", project.Revision);
                    savedSnapshots = Convert.ToInt64(count.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }

            return JsonSerializer.SerializeToElement(new

            {

                projectId = project.ProjectId,

                projectRevision = project.Revision,

                projectName = project.Name,

                runs = saved.GetProperty("runs"),

                corridors,

                analysisSnapshotCount = savedSnapshots

            }, JsonOptions);

        }
        // The run must belong to this project, and its source revision must be accepted. An
        // archived series is preferred; otherwise the convergence table is read, and a missing
        // table yields available false with an empty list.
        if (command == "convergence")
        {
            string runId = MatrixNativeCommands.Required(args, "runId");
            using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
            await db.OpenAsync();
            using (var verify = db.CreateCommand())
            {
                verify.CommandText = "SELECT source_revision FROM ms_assignment_runs WHERE run_id=$run AND project_id=$project";
                verify.Parameters.AddWithValue("$run", runId);
                verify.Parameters.AddWithValue("$project", project.ProjectId);
                // ExecuteScalar yields a long for an integer column; a missing row gives null,
                // which fails the pattern and reaches the throw.
                if (verify.ExecuteScalar() is long revision && AssignmentRevisions.Read(db, project.Revision).Includes(revision)) { }
                else throw new InvalidOperationException("This run is absent or belongs to an older network revision.");
            }
            JsonElement? stored = StaticResultArchive.ReadDirectJson(db, null, runId, "convergence");
            if (stored.HasValue)
            {
                JsonElement payload = stored.GetValueOrDefault();
                // available is true only when the archived array has at least one iteration.
                return JsonSerializer.SerializeToElement(new { projectId = project.ProjectId, projectRevision = project.Revision, runId, available = payload.GetArrayLength() > 0, iterations = payload }, JsonOptions);
            }
            using var probe = db.CreateCommand();
            probe.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='ms_assignment_convergence'";
            if (probe.ExecuteScalar() is null)
                return JsonSerializer.SerializeToElement(new { projectId = project.ProjectId, projectRevision = project.Revision, runId, available = false, iterations = Array.Empty<object>() }, JsonOptions);
            using var read = db.CreateCommand();
            // Metric columns may be null, so each is read through NullableDouble rather than
            // GetDouble.
            read.CommandText = "SELECT iteration,relative_gap,residual_norm,solver_rmse,solution_norm,convergence_rate,\r\n       elapsed_milliseconds,total_link_cost,total_average_cost,total_zero_cost,total_served,\r\n       total_unserved,traffic_index,user_average_cost\r\nFROM ms_assignment_convergence WHERE run_id=$run ORDER BY iteration LIMIT 100001";
            read.Parameters.AddWithValue("$run", runId);
            using var rows = read.ExecuteReader();
            var iterations = new List<object>();
            while (rows.Read())
                iterations.Add(new
                {
                    iteration = rows.GetInt32(0),
                    relativeGap = NullableDouble(1, rows), residualNorm = NullableDouble(2, rows), solverRmse = NullableDouble(3, rows), solutionNorm = NullableDouble(4, rows),
                    convergenceRate = NullableDouble(5, rows), elapsedMilliseconds = NullableDouble(6, rows), totalLinkCost = NullableDouble(7, rows),
                    totalAverageCost = NullableDouble(8, rows), totalZeroCost = NullableDouble(9, rows), totalServed = NullableDouble(10, rows),
                    totalUnserved = NullableDouble(11, rows), trafficIndex = NullableDouble(12, rows), userAverageCost = NullableDouble(13, rows)
                });
            return JsonSerializer.SerializeToElement(new { projectId = project.ProjectId, projectRevision = project.Revision, runId, available = iterations.Count > 0, iterations }, JsonOptions);
        }

        if (command == "dynamic_map")
            return await DynamicResultMapStore.ReadAsync(project);
        if (command == "micro_map")
            return SavedSimulationPlayback.Read(project, "microscopic");
        // Past this point only map and save_corridor remain.
        if (command is not ("map" or "save_corridor")) throw new InvalidDataException("Unknown Results Studio command.");

        // map opens read-only and save_corridor read-write. One transaction spans the revision
        // check and every read or write, so a page or a saved corridor matches one revision.
        using var session = BrasaRixProjectStore.OpenConnection(project.DatabasePath,
            command == "map" ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite);

        await session.OpenAsync();

        using var transaction = session.BeginTransaction();



        // The revision is checked again inside the transaction, because the project could have
        // changed after InspectAsync.
        using (var current = session.CreateCommand())
        {
            current.Transaction = transaction;
            current.CommandText = "SELECT revision FROM project_state LIMIT 1";
            object? revision = current.ExecuteScalar();
            if (Convert.ToInt64(revision, CultureInfo.InvariantCulture) != project.Revision)
                throw new InvalidOperationException("The project changed while opening results.");
        }

        if (command == "save_corridor")

        {

            // Saving needs both expected values. Whether they match the project was already
            // checked by the identity test near the top of this method.
            if (!args.TryGetProperty("expectedProjectId", out _) || !args.TryGetProperty("expectedRevision", out _))

            {

                throw new InvalidDataException("Saving a corridor requires current project identity and revision.");

            }



            string name = MatrixNativeCommands.Required(args, "name").Trim();

            // Trimming comes first, so a name of only spaces becomes empty and is rejected;
            // control characters are rejected as well.
            if (name is not { Length: >= 1 and <= 120 } || name.Any(character => char.IsControl(character)))

                throw new InvalidDataException("Use a corridor name of 1–120 characters.");

            var members = args.GetProperty("members").EnumerateArray().Select(value => value.GetInt32()).ToArray();

            if (members.Length is < 1 or > 500)

                throw new InvalidDataException("A corridor contains 1–500 directed arcs.");

            string? expectedTail = null;

            var memberRows = new List<object?>();

            // Each arc must start where the previous one ended. Example: A→B then B→C passes,
            // while A→B then C→D fails on the second arc. An ordinal with no link row also fails.
            foreach (int ordinal in members)

            {

                using var arc = NewCommand("SELECT element_id,tail,head FROM links WHERE ordinal=$ordinal", session, transaction);

                arc.Parameters.AddWithValue("$ordinal", ordinal);

                using var row = arc.ExecuteReader();

                if (!row.Read())

                    throw new InvalidDataException("A corridor arc no longer exists.");

                // Tail and head are turned into invariant strings so that numeric and text node
                // ids compare the same way.
                string tail = Convert.ToString(row.GetValue(1), CultureInfo.InvariantCulture)!, head = Convert.ToString(row.GetValue(2), CultureInfo.InvariantCulture)!;

                if (string.IsNullOrEmpty(tail) || string.IsNullOrEmpty(head) || expectedTail is not null && expectedTail != tail)

                    throw new InvalidDataException("The selected directed arcs are not connected in the specified order.");

                expectedTail = head;

                memberRows.Add(new { ordinal, elementId = row.IsDBNull(0) ? null : row.GetString(0), tail, head });

            }



            // The same JSON is stored as definition_json and returned to the caller. It starts not
            // stale, with turn permissions marked as not validated.
            JsonElement payload = JsonSerializer.SerializeToElement(new

            {

                id = Guid.NewGuid().ToString("N"),

                name,

                sourceRevision = project.Revision,

                projectId = project.ProjectId,

                ordinals = members,

                members = memberRows,

                stale = false,

                turnPermissionsValidated = false

            }, JsonOptions);



            using var create = NewCommand("CREATE TABLE IF NOT EXISTS ms_result_corridors (id TEXT PRIMARY KEY,project_id TEXT NOT NULL,source_revision INTEGER NOT NULL,name TEXT NOT NULL,definition_json TEXT NOT NULL)", session, transaction);

            create.ExecuteNonQuery();

            // The positional VALUES list follows the column order of the CREATE statement above.
            using var save = NewCommand("INSERT INTO ms_result_corridors VALUES ($id,$project,$revision,$name,$json)", session, transaction);

            save.Parameters.AddWithValue("$id", payload.GetProperty("id").GetString());

            save.Parameters.AddWithValue("$project", project.ProjectId);

            save.Parameters.AddWithValue("$revision", project.Revision);

            save.Parameters.AddWithValue("$name", name);

            save.Parameters.AddWithValue("$json", payload.GetRawText());

            save.ExecuteNonQuery();

            transaction.Commit();

            return payload;

        }



        // "empty-network" is a reserved run id; it pages the links table alone, with zero flow and
        // free-flow times.
        string selectedRun = MatrixNativeCommands.Required(args, "runId");
        bool emptyNetwork = selectedRun == "empty-network";
        if (!emptyNetwork)
            BrasaRix.SignalSupply_GPT.SignalSupplyStore_GPT.RequireRunCurrent_GPT(session, transaction, project.ProjectDirectory, selectedRun);

        long selectedRevision = project.Revision;



        // A real run must exist for this project with an accepted source revision. That revision
        // is reported as selectedRevision, and StaticResultArchive.Use is called inside the same
        // transaction.
        if (!emptyNetwork)

        {

            using var current = session.CreateCommand();

            current.Transaction = transaction;

            current.CommandText = "SELECT source_revision FROM ms_assignment_runs WHERE run_id=$run AND project_id=$project";

            current.Parameters.AddWithValue("$run", selectedRun);

            current.Parameters.AddWithValue("$project", project.ProjectId);

            object? value = current.ExecuteScalar();

            if (value is not long result || !AssignmentRevisions.Read(session, project.Revision, transaction).Includes(result))

            {

                throw new InvalidOperationException("This run is absent or belongs to an older network revision. Its geometry cannot be projected onto the current model.");

            }

            selectedRevision = result;

            StaticResultArchive.Use(session, transaction, selectedRun);
        }



        // By default paging starts from the beginning (-1) with 5000 rows; afterOrdinal below -1
        // or a limit outside 1–10000 is rejected.
        int afterOrdinal = args.TryGetProperty("afterOrdinal", out var afterValue) ? afterValue.GetInt32() : -1;

        int requestedLimit = args.TryGetProperty("limit", out var limitValue) ? limitValue.GetInt32() : 5000;

        if (afterOrdinal < -1 || requestedLimit < 1 || requestedLimit > MaximumPageSize)

            throw new InvalidDataException("Invalid results page bounds.");



        using var query = NewCommand(MapPageSql(session, emptyNetwork), session, transaction);

        // Asking for limit+1 rows lets the loop tell whether another page exists without a second
        // query.
        query.Parameters.AddWithValue("$run", selectedRun); query.Parameters.AddWithValue("$after", afterOrdinal); query.Parameters.AddWithValue("$limit", requestedLimit + 1);

        var features = new List<object>();

        bool more = false;

        int nextOrdinal = afterOrdinal;

        int unplayable = 0;

        using (var rows = query.ExecuteReader())

        while (rows.Read())

        {

            // Skipped rows count toward the limit, so each page consumes exactly requestedLimit
            // database rows. The extra row sets hasMore before its ordinal is read. Example: with
            // limit 2 and ordinals 5, 7, 9, rows 5 and 7 are consumed, 9 sets hasMore, and
            // nextOrdinal stays 7 for the next request.
            if (features.Count + unplayable == requestedLimit) { more = true; break; }

            nextOrdinal = rows.GetInt32(0);

            // nextOrdinal has already advanced, so a row whose geometry is not a LineString with
            // at least two points is counted in skipped without stalling paging.
            var geometryNode = JsonNode.Parse(rows.GetString(10));
            if (geometryNode?["geometry"]?["type"]?.GetValue<string>() != "LineString"
                || geometryNode["geometry"]?["coordinates"] is not JsonArray bareCoordinates
                || bareCoordinates.Count < 2)
            {
                unplayable++;
                continue;
            }

            // The geometry is cloned so that reversing it leaves geometryNode intact; its
            // properties are still read for oneWay below.
            var geometry = geometryNode["geometry"]!.DeepClone().AsObject();

            bool oriented = OrientGeometry(geometry, NullableNumber(11, rows), NullableNumber(12, rows), NullableNumber(13, rows), NullableNumber(14, rows));

            // directionKnown reports whether the endpoints matched the nodes. oneWay is true only
            // when they did and SourceDirection of the entity properties returns 1. An arc with no
            // name is labelled "Arc" plus its ordinal.
            features.Add(new

            {

                type = "Feature",

                geometry,

                properties = new

                {

                    ordinal = nextOrdinal,

                    id = rows.IsDBNull(1) ? null : rows.GetString(1),

                    tail = Convert.ToString(rows.GetValue(2), CultureInfo.InvariantCulture),

                    head = Convert.ToString(rows.GetValue(3), CultureInfo.InvariantCulture),

                    name = rows.IsDBNull(4) ? "Arc " + nextOrdinal : Convert.ToString(rows.GetValue(4), CultureInfo.InvariantCulture)!,

                    capacity = NullableNumber(5, rows),

                    speedKph = NullableNumber(6, rows),

                    lengthMetres = NullableNumber(7, rows),

                    flow = NullableNumber(8, rows),

                    timeSeconds = NullableNumber(9, rows),

                    directionKnown = oriented,

                    oneWay = oriented && BrasaRixRenderCache.SourceDirection(geometryNode["properties"]) == 1

                }

            });

        }

        // The transaction is committed on the read-only path too, which ends it before the
        // response is built.
        transaction.Commit();



        // When no rows come back, nextOrdinal echoes the incoming afterOrdinal and hasMore is
        // false.
        return JsonSerializer.SerializeToElement(new

        {

            projectId = project.ProjectId,

            projectRevision = project.Revision,

            runId = selectedRun,

            selectedRevision,

            features,

            hasMore = more,

            nextOrdinal,

            skipped = unplayable,

            displayUnitSemantics = "vehicles/hour"

        }, JsonOptions);

    }

    /// <summary>
    /// Microsoft.Data.Sqlite rejects a command that runs on a connection with a pending transaction
    /// unless the command names that transaction, so every command inside one is built here.
    /// </summary>
    private static Microsoft.Data.Sqlite.SqliteCommand NewCommand(string sql, Microsoft.Data.Sqlite.SqliteConnection db, Microsoft.Data.Sqlite.SqliteTransaction tx) { var command = db.CreateCommand(); command.Transaction = tx; command.CommandText = sql; return command; }
    private static double? NullableDouble(int index, Microsoft.Data.Sqlite.SqliteDataReader rows) => rows.IsDBNull(index) ? null : rows.GetDouble(index);
    /// <summary>
    /// Unlike NullableDouble, this converts whatever type SQLite stored, integer or text included,
    /// using invariant culture.
    /// </summary>
    private static double? NullableNumber(int i, Microsoft.Data.Sqlite.SqliteDataReader rows) => rows.IsDBNull(i) ? null : Convert.ToDouble(rows.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// An absent, undefined or null property gives null and an object gives its raw text; any other
    /// kind throws, which rejects the whole capture.
    /// </summary>
    internal static string? SnapshotJson(JsonElement root, string name) => !root.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : value.ValueKind is not JsonValueKind.Object ? throw new InvalidDataException("The " + name + " snapshot must be an object or null.") : value.GetRawText();
}

/*
 * Builds a JSON summary of a project's calculation runs and their timing samples, plus a separate
 * count summary for transit documents. ReadAsync checks the caller's expected project id and
 * revision against the stored project and opens its database read-only. It turns up to 64
 * non-stale static runs from the assignment catalog, and up to 64 recent rows from each of two
 * subnetwork tables, into samples that carry sizes and elapsed seconds. Table and Count let reads
 * skip tables the database lacks. Transit reads a document's model or nativeSource and counts
 * segments, stops, services, lines, trips and demand zones, with different rules in schedule mode.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class SimulationRunSummary
{
    internal static async Task<JsonElement> ReadAsync(string path, JsonElement args)
    {
        var project = await BrasaRixProjectStore.InspectAsync(path);
        // A caller holding a stale project id or revision gets an exception here, before any
        // database or catalog read.
        if (args.GetProperty("expectedProjectId").GetString() != project.ProjectId || args.GetProperty("expectedRevision").GetInt64() != project.Revision)
            throw new InvalidOperationException(StudioLocalization.Text("The project changed. Refresh the subnetworks."));
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        var samples = new JsonArray();
        var catalog = await AssignmentNativeCommands.DispatchAsync("assignment_catalog", JsonSerializer.SerializeToElement(new { path }));
        var runs = new JsonArray();
        // Both counts are read once and reused for every sample; a missing table yields 0.
        long zones = Count("zones", db), components = Count("users", db);
        // Stale runs are filtered out before Take, so up to 64 non-stale runs are kept, in catalog
        // order.
        foreach (var run in catalog.GetProperty("runs").EnumerateArray().Where(r => !r.GetProperty("stale").GetBoolean()).Take(64))
        {
            var method = run.GetProperty("method").GetProperty("algorithm").GetString();
            var summary = new JsonObject { ["id"] = run.GetProperty("runId").GetString(), ["arcs"] = run.GetProperty("roadArcs").GetInt32(), ["graphArcs"] = run.GetProperty("graphArcs").GetInt32(), ["nodes"] = run.GetProperty("graphNodes").GetInt32(), ["demandRate"] = run.GetProperty("peakVehicleRate").GetDouble() };
            runs.Add(summary);
            // DeepClone is required because these nodes already belong to summary, and a JsonNode
            // can have only one parent.
            samples.Add(new JsonObject { ["kind"] = "static", ["method"] = method, ["zones"] = zones, ["components"] = components, ["iterations"] = run.GetProperty("iterations").GetInt32(), ["demandRate"] = summary["demandRate"]!.DeepClone(), ["arcs"] = summary["arcs"]!.DeepClone(), ["seconds"] = run.GetProperty("elapsedSeconds").GetDouble(), ["basis"] = "calculation", ["sourceId"] = summary["id"]!.DeepClone() });
        }
        foreach (var (table, kind) in new[] { ("ms_within_day_subnetworks", "dynamic"), ("ms_micro_subnetworks", "micro") })
        {
            if (!Table(table, db)) continue;
            using var cmd = db.CreateCommand();
            // The newest rows by rowid come first, and at most 64 are read from each table.
            cmd.CommandText = "SELECT definition_json,latest_json FROM " + table + " WHERE project_id=$project AND deleted=0 AND latest_json IS NOT NULL ORDER BY rowid DESC LIMIT 64";
            cmd.Parameters.AddWithValue("$project", project.ProjectId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var definition = JsonNode.Parse(reader.GetString(0))!;
                var latest = JsonNode.Parse(reader.GetString(1))!;
                var summary = latest["summary"];
                // A row is skipped if it was computed for another revision or was interrupted, or
                // if intervalCompleted is explicitly false; a missing intervalCompleted still
                // passes.
                if (definition["sourceRevision"]?.GetValue<long>() != project.Revision || summary?["calculationInterrupted"]?.GetValue<bool>() == true || summary?["intervalCompleted"]?.GetValue<bool>() == false) continue;
                // Micro rows are always labelled "micro"; dynamic rows use calculationMethod, or
                // "tre" when it is absent.
                string result = kind == "micro" ? "micro" : definition["calculationMethod"]?.ToString() ?? "tre";
                double seconds = 0;
                var basis = "calculation";
                // The first finite positive value in this key order wins, and only
                // physicalCalculationSeconds sets basis to "loading". For example,
                // totalCalculationSeconds 0 and elapsedSeconds 12.5 give seconds 12.5 with basis
                // "calculation".
                foreach (string key in new[] { "totalCalculationSeconds", "assignmentCalculationSeconds", "elapsedSeconds", "physicalCalculationSeconds" })
                    if (summary?[key] is JsonValue value && value.TryGetValue<double>(out var parsed) && double.IsFinite(parsed) && parsed > 0) { seconds = parsed; if (key == "physicalCalculationSeconds") basis = "loading"; break; }
                // Rows with no positive timing are dropped, and due or tre results are kept only
                // with routingMethod "dsp-layer-15" or "dsp-layer".
                if (seconds <= 0 || ((result == "due" || result == "tre") && summary?["routingMethod"]?.ToString() is not ("dsp-layer-15" or "dsp-layer"))) continue;
                // When the definition has no componentIds array, components falls back to the
                // project count. Only dynamic due or tre samples get a timeProfileKey: the stored
                // interval boundaries as JSON, or else a Clock profile built from endSeconds with
                // 1800. The scope is the area id, then the polygon JSON, then "whole".
                samples.Add(new JsonObject { ["kind"] = kind, ["method"] = result, ["zones"] = zones, ["components"] = definition["componentIds"] is JsonArray ids ? ids.Count : components, ["vehicles"] = summary?["totalDemand"]?.DeepClone(), ["seconds"] = seconds, ["basis"] = basis, ["arcs"] = definition["members"] is JsonArray ? ((JsonArray)definition["members"]!).Count : 0, ["timeProfileKey"] = kind == "dynamic" && (result == "due" || result == "tre") ? summary?["assignmentIntervalBoundariesSeconds"]?.ToJsonString() ?? JsonSerializer.Serialize(WithinDayTimeProfile_GPT.Clock(new JsonObject { ["endSeconds"] = definition["endSeconds"]!.DeepClone() }, 1800)) : null, ["endSeconds"] = definition["endSeconds"]?.DeepClone(), ["startSeconds"] = definition["startSeconds"]?.DeepClone(), ["scope"] = definition["subnetworkAreaId"]?.ToString() ?? definition["polygon"]?.ToJsonString() ?? "whole", ["sourceId"] = definition["sourceStaticRunId"]?.DeepClone() ?? latest["sourceRunId"]?.DeepClone(), ["componentIds"] = definition["componentIds"]?.DeepClone() });
            }
        }
        // The top-level demandRate comes from the first static run and is null when there are
        // none.
        return JsonSerializer.SerializeToElement(new JsonObject { ["projectId"] = project.ProjectId, ["revision"] = project.Revision, ["projectName"] = project.Name, ["projectZones"] = zones, ["projectComponents"] = components, ["demandRate"] = runs.FirstOrDefault()?["demandRate"]?.DeepClone(), ["projectRoadLinks"] = Count("links", db), ["staticRuns"] = runs, ["samples"] = samples });
    }
    internal static JsonObject Transit(JsonObject document)
    {
        var nativeSource = document["model"] ?? document["nativeSource"];
        // Runs take precedence, and patterns are used only when runs is missing or empty.
        var patterns = nativeSource?["runs"] as JsonArray; if (patterns is null || patterns.Count == 0) patterns = nativeSource?["patterns"] as JsonArray;
        bool schedule = nativeSource?["mode"]?.ToString() == "schedule";
        // In schedule mode, trips are matched by their id through serviceIds; otherwise they are
        // matched by pattern through patternIds.
        var patternIds = (patterns ?? []).Select(s => schedule ? s?["pattern"]?.ToString() : s?["id"]?.ToString()).ToHashSet(StringComparer.Ordinal);
        var serviceIds = (patterns ?? []).Select(s => s?["id"]?.ToString()).ToHashSet(StringComparer.Ordinal);
        var trips = document["provenance"]?["patternTrips"] as JsonArray;
        // Lines is the number of distinct non-blank routes among matching trips, and it is null
        // when there is no patternTrips array.
        int? lines = trips?.Where(t => schedule ? serviceIds.Contains(t?["trip"]?.ToString()) : patternIds.Contains(t?["pattern"]?.ToString())).Select(t => t?["route"]?.ToString()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Count();
        if (schedule)
        {
            int vehicleLines = (patterns ?? []).Select(r => r?["routeId"]?.ToString()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Count();
            // Schedule mode replaces that count with the distinct routeIds of the entries, or,
            // when there are none, with the number of keys in routePresentation.
            lines = vehicleLines > 0 ? vehicleLines : (document["provenance"]?["routePresentation"] as JsonObject)?.Count;
        }
        // A count of zero is reported as null.
        if (lines == 0) lines = null;
        // Each entry adds its calls (or stops) count minus one, floored at zero: 5 calls give 4
        // segments, and 0 or missing calls give 0.
        int? segments = patterns?.Sum(s => Math.Max(0, ((s?["calls"] ?? s?["stops"]) as JsonArray)?.Count - 1 ?? 0));
        var demands = (nativeSource?["demand"] ?? document["demand"]) as JsonArray;
        int? zones = demands?.SelectMany(d => new[] { d?["origin"]?.ToString(), d?["destination"]?.ToString() }).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).Count();
        // An explicit demandZoneCount overrides the computed zone count, and trips is reported
        // only in schedule mode.
        return new JsonObject { ["serviceSegments"] = segments, ["stops"] = (nativeSource?["stops"] as JsonArray)?.Count, ["services"] = patterns?.Count, ["lines"] = lines, ["trips"] = schedule ? patterns?.Count : null, ["demandZones"] = document["demandZoneCount"]?.DeepClone() ?? JsonValue.Create(zones) };
    }
    /// <summary>
    /// The check uses sqlite_master, so any table name can be tested without querying the table
    /// itself.
    /// </summary>
    private static bool Table(string table, SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name";
        cmd.Parameters.AddWithValue("$name", table);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// This returns 0 instead of failing when the table does not exist.
    /// </summary>
    private static long Count(string table, SqliteConnection db)
    {
        if (!Table(table, db)) return 0;
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM " + table;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }
}

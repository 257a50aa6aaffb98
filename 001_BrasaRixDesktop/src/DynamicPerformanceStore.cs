using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>
/// Saved dynamic and microscopic indicators: the indicator state computed with a run is attached
/// to its result, written beside it as an archive and read back for the KPI, OD and arc pages.
/// </summary>
internal static class DynamicPerformanceStore
{
    /// <summary>OD page columns, in the order of DynamicIndicatorQueries.ValueAt.</summary>
    internal static readonly string[] Columns =
    [
        "origin", "destination", "departureInterval", "startSeconds", "endSeconds", "requested",
        "admitted", "arrived", "waiting", "inNetwork", "meanSeconds", "referenceSeconds", "delaySeconds",
        "meanDistanceKm", "originWaitingSeconds", "status", "scope"
    ];

    private static readonly ConditionalWeakTable<JsonObject, DynamicIndicatorArchive.State> Attached = [];

    /// <summary>Keeps the indicators computed with a result until the result is saved.</summary>
    internal static void Attach(JsonObject result, DynamicPerformance.Snapshot performance, DynamicOdMetrics.Cohorts demand)
    {
        // The OD interval is the one the result reports, five minutes when it reports none.
        int minutes = result["summary"]?["odIntervalMinutes"] is JsonValue value && value.TryGetValue(out double m) && m > 0 ? (int)Math.Round(m) : 5;
        Attached.AddOrUpdate(result, new DynamicIndicatorArchive.State(performance, demand, minutes));
        // Every method's summary reports the demand the indicators account for and their
        // conservation residual under the same names.
        if (result["summary"] is JsonObject summary)
        {
            summary["totalDemand"] = performance.Whole.Requested;
            summary["physicalResidual"] = Math.Abs(performance.Whole.Residual);
        }
    }

    /// <summary>Writes the attached indicators into the run directory and points the result at them.</summary>
    internal static void SaveState(string project, string directory, JsonObject result)
    {
        if (!Attached.TryGetValue(result, out var state))
            throw new InvalidOperationException("The simulation result carries no indicators to save.");
        result["indicatorState"] = DynamicIndicatorArchive.Write(project, directory, state);
        Attached.Remove(result);
    }

    /// <summary>
    /// Reads a page of the saved indicators of the selected within-day (or, with method "micro",
    /// microscopic) simulation result.
    /// </summary>
    internal static Task<JsonElement> ReadAsync(string projectPath, string command, JsonElement args) => Task.Run(async () =>
    {
        if (command is not ("dynamic_kpi_catalog" or "dynamic_kpi_period" or "dynamic_kpi_network_movements" or "dynamic_od_page" or "dynamic_arc_page"))
            throw new InvalidDataException("Unknown dynamic indicator command.");
        var project = await BrasaRixProjectStore.InspectAsync(projectPath);
        if (args.TryGetProperty("expectedProjectId", out var expectedProject) && expectedProject.GetString() != project.ProjectId ||
            args.TryGetProperty("expectedRevision", out var expectedRevision) && expectedRevision.GetInt64() != project.Revision)
            return Unavailable("The project changed. Refresh the results.");
        bool micro = args.TryGetProperty("method", out var method) && method.GetString() == "micro";
        string? simulation = args.TryGetProperty("simulationId", out var id) ? id.GetString() : null;
        if (string.IsNullOrEmpty(simulation)) return Unavailable("Select a saved simulation.");
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        JsonObject? definition = null, latest = null;
        using (var query = db.CreateCommand())
        {
            query.CommandText = $"SELECT definition_json,latest_json FROM {(micro ? "ms_micro_subnetworks" : "ms_within_day_subnetworks")} WHERE project_id=$project AND id=$id AND deleted=0";
            query.Parameters.AddWithValue("$project", project.ProjectId);
            query.Parameters.AddWithValue("$id", simulation);
            try
            {
                using var reader = query.ExecuteReader();
                if (reader.Read())
                {
                    definition = JsonNode.Parse(reader.GetString(0))!.AsObject();
                    latest = reader.IsDBNull(1) ? null : JsonNode.Parse(reader.GetString(1))!.AsObject();
                }
            }
            catch (SqliteException) { }
        }
        if (definition is null || latest is null) return Unavailable("Simulate the selected subnetwork to update its results.");
        if (args.TryGetProperty("simulationVersion", out var version) && version.ToString() != definition["version"]?.ToString() ||
            args.TryGetProperty("resultId", out var result) && result.GetString() != latest["id"]?.ToString())
            return Unavailable("The saved simulation changed. Select it again.");
        var run = JsonSerializer.SerializeToElement(latest);
        JsonElement page;
        if (latest["indicatorState"] is JsonObject pointer)
        {
            var state = DynamicIndicatorArchive.Open(project.ProjectDirectory, JsonSerializer.SerializeToElement(pointer));
            page = DynamicIndicatorQueries.Read(project.ProjectDirectory, run, state, command, args, () => Roads(db));
        }
        else page = SavedDynamicNetworkKpis.Read(project.ProjectDirectory, run, command);
        var answer = JsonNode.Parse(page.GetRawText())!.AsObject();
        answer.TryAdd("available", true);
        return JsonSerializer.SerializeToElement(answer);
    });

    // Road length in kilometres and capacity in veh/h per link ordinal, from the project links.
    private static Dictionary<int, (double? Capacity, double? Speed)> Roads(SqliteConnection db)
    {
        var roads = new Dictionary<int, (double? Capacity, double? Speed)>();
        try
        {
            using var query = db.CreateCommand();
            query.CommandText = "SELECT ordinal,leng,capa FROM links";
            using var reader = query.ExecuteReader();
            double? Positive(int index) => reader.IsDBNull(index) || !double.TryParse(Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !double.IsFinite(x) || x <= 0 ? null : x;
            while (reader.Read())
                if (!reader.IsDBNull(0)) roads[reader.GetInt32(0)] = (Positive(1) / 1000, Positive(2));
        }
        catch (SqliteException) { }
        return roads;
    }

    private static JsonElement Unavailable(string reason) =>
        JsonSerializer.SerializeToElement(new { available = false, reason = StudioLocalization.Text(reason) });
}

/*
 * Builds the JSON payload for the static-assignment page for one project. It checks the project
 * and arguments, then confirms inside a read-only SQLite transaction that the stored revision
 * still matches the inspected one. It then merges the native assignment catalog with per-run layer
 * lists from the database. Runs not marked stale become both an id list and settings objects
 * rebuilt from their saved method. With catalogOnly it returns only those; otherwise it also loads
 * model demand and road-maneuver penalties under the same transaction.
 */
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using BrasaRix.Transport;
namespace BrasaRix.Desktop;

/// <summary>Supplies the static-assignment page only the current-project data it cannot derive itself.</summary>
internal static class StaticAssignmentSource {
    internal static Task<JsonElement> ReadAsync(string path, JsonElement args) {
        // Task.Run moves the synchronous SQLite reads and JSON parsing off the caller's thread,
        // and the returned task unwraps the inner async work.
        return Task.Run(() => ReadCoreAsync(path, args));
    }

    private static async Task<JsonElement> ReadCoreAsync(string path, JsonElement args) {
        BrasaRixProjectIdentity original = await BrasaRixProjectStore.InspectAsync(path);
        // The arguments are reparsed into a mutable JsonObject for this check, which runs before
        // any connection is opened.
        SimulationStudies.Check(original, JsonNode.Parse(args.GetRawText())!.AsObject());
        using SqliteConnection conn = BrasaRixProjectStore.OpenConnection(original.DatabasePath, SqliteOpenMode.ReadOnly);
        conn.Open();
        using SqliteTransaction tx = conn.BeginTransaction();
        using SqliteCommand check = conn.CreateCommand();
        check.Transaction = tx;
        check.CommandText = "SELECT revision FROM project_state LIMIT 1";
        // If the stored revision no longer equals the inspected one, the call throws instead of
        // returning data for a project that changed. Later reads share this transaction.
        if (Convert.ToInt64(check.ExecuteScalar()) != original.Revision) throw new InvalidOperationException(StudioLocalization.Text("The project changed. Refresh it before assigning traffic."));
        var catalog = await AssignmentNativeCommands.DispatchAsync("assignment_catalog", JsonSerializer.SerializeToElement(new JsonObject { ["projectPath"] = path }));
        var runs = new JsonArray();
        var settings = new JsonArray();
        // Maps each run id to its parsed layer_ids_json. It stays empty when the table is absent,
        // so later lookups give null.
        var matrixLayers = new Dictionary<string, JsonNode?>();
        using SqliteCommand catalogLinks = conn.CreateCommand();
        catalogLinks.Transaction = tx;
        // The sqlite_master probe lets projects without an ms_assignment_runs table still load.
        catalogLinks.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='ms_assignment_runs'";
        if (catalogLinks.ExecuteScalar() != null) {
            catalogLinks.CommandText = "SELECT run_id,layer_ids_json FROM ms_assignment_runs WHERE project_id=$project";
            catalogLinks.Parameters.AddWithValue("$project", original.ProjectId);
            using SqliteDataReader reader = catalogLinks.ExecuteReader();
            while (reader.Read()) matrixLayers[reader.GetString(0)] = JsonNode.Parse(reader.GetString(1));
        }
        foreach (JsonElement item in catalog.GetProperty("runs").EnumerateArray()) {
            // Stale runs are dropped from both the id list and the settings list.
            if (item.GetProperty("stale").GetBoolean()) continue;
            string runId = item.GetProperty("runId").GetString()!;
            runs.Add(runId);
            var stored = new JsonObject { ["runId"] = runId };
            foreach (string name in new[] { "createdUtc", "periodStart", "periodEnd" })
                if (item.TryGetProperty(name, out JsonElement value)) stored[name] = value.GetString();
            if (item.TryGetProperty("method", out JsonElement method) && method.ValueKind == JsonValueKind.Object)
                foreach (string name in new[] { "name", "algorithm" })
                    if (method.TryGetProperty(name, out JsonElement value)) stored[name] = value.GetString();
            // Restore the settings that created the result, not the newer editor defaults.
            JsonNode parsedRun = JsonNode.Parse(item.GetRawText())!;
            // The method object can be missing, so every read below is null-propagating and an
            // absent value stays null.
            JsonNode? method0 = parsedRun["method"];
            JsonNode? parameters = method0?["options"];
            JsonObject restored = new() {
                ["algorithm"] = method0?["algorithm"]?.DeepClone(),
                ["profile"] = method0?["profile"]?.DeepClone(),
                ["periodHours"] = parsedRun["periodHours"]?.DeepClone(),
                ["periodStart"] = parsedRun["periodStart"]?.DeepClone(),
                ["periodEnd"] = parsedRun["periodEnd"]?.DeepClone(),
                ["maxIterations"] = (method0?["maximumSweeps"] ?? parameters?["maximumSweeps"] ?? parameters?["maximumIterations"])?.DeepClone(),
                ["gapTolerance"] = (method0?["targetGap"] ?? parameters?["gapTolerance"])?.DeepClone(),
                ["maxSeconds"] = (method0?["maximumSeconds"] ?? parameters?["seconds"])?.DeepClone(),
                ["workers"] = (method0?["workers"] ?? parameters?["workers"])?.DeepClone(),
                ["demandLaw"] = method0?["elasticDemand"]?["law"]?.DeepClone(),
                ["principalNetworkOnly"] = method0?["reduction"]?["principalNetworkOnly"]?.DeepClone(),
                ["roadManeuverPenaltySeconds"] = method0?["maneuverSupply"]?["policy"]?.DeepClone()
            };
            // Runs built from model users store their layers as componentIds. Every other run
            // keeps its matrix source and conversion factors.
            if (parsedRun["matrixRunId"]?.ToString() == "model-users")
                restored["componentIds"] = matrixLayers.GetValueOrDefault(runId)?.DeepClone();
            else {
                // A saved external matrix must keep its source even when no other
                // non-time parameter was captured by an old result row.
                restored["matrixRunId"] = parsedRun["matrixRunId"]?.DeepClone();
                restored["layerIds"] = matrixLayers.GetValueOrDefault(runId)?.DeepClone();
                restored["dailyPeakShare"] = parsedRun["dailyPeakShare"]?.DeepClone();
                restored["personsPerCar"] = parsedRun["personsPerCar"]?.DeepClone();
            }
            // Each settings entry pairs the catalog's display fields with the restored editor
            // settings.
            stored["settings"] = restored;
            settings.Add(stored);
        }
        // Only the JSON literal true counts. A string "true" or a 1 falls through to the full
        // load.
        if (args.TryGetProperty("catalogOnly", out JsonElement catalogOnly) && catalogOnly.ValueKind == JsonValueKind.True)
            return JsonSerializer.SerializeToElement(new JsonObject { ["ok"] = true, ["projectId"] = original.ProjectId, ["revision"] = original.Revision,
                ["currentAssignmentRunIds"] = runs, ["currentAssignmentRuns"] = settings });
        ModelDemand.Snapshot demand = ModelDemand.Load(conn, tx, original.Revision);
        using SqliteCommand infos = conn.CreateCommand();
        infos.Transaction = tx;
        infos.CommandText = "SELECT json FROM project_fields WHERE name='infos'";
        using JsonDocument doc = JsonDocument.Parse(infos.ExecuteScalar() as string ?? "{}");
        RoadManeuverPolicy maneuver = RoadManeuverPolicy.Read(doc.RootElement);
        // The full response repeats the catalog fields next to the demand snapshot, which was
        // loaded for the same revision.
        return JsonSerializer.SerializeToElement(new JsonObject { ["ok"] = true, ["projectId"] = original.ProjectId, ["revision"] = original.Revision,
            ["model"] = new JsonObject { ["odmxs"] = demand.Matrices.DeepClone(), ["users"] = demand.Users.DeepClone(), ["tpros"] = demand.Profiles.DeepClone() },
            ["roadManeuverPenaltySeconds"] = JsonSerializer.SerializeToNode(new { right = maneuver.Right, left = maneuver.Left, uturn = maneuver.Uturn }),
            ["demandComponents"] = JsonSerializer.SerializeToNode(demand.Components, MatrixNativeCommands.JsonOptions),
            ["demandDiagnostics"] = JsonSerializer.SerializeToNode(demand.Diagnostics, MatrixNativeCommands.JsonOptions),
            ["currentAssignmentRunIds"] = runs, ["currentAssignmentRuns"] = settings });
    }
}

/*
 * Checks simulation readiness across four model variants, each built on the last. The local Read
 * function creates a fresh project from the current model and streams a simulation snapshot that
 * must equal the model loaded back. It then blanks the node and link JSON in the project database
 * and returns the readiness that is read afterwards. All scenarios edit the same captured model,
 * so later cases inherit every earlier edit.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class SimulationReadinessTests
{
    internal static async Task RunAsync(string parent)
    {
        // Assigned only after Read is declared. Read captures the variable, so each call
        // serializes whatever the model holds at that moment.
        JsonObject model;
        async Task<SimulationReadiness> Read(string name)
        {
            // Each scenario uses a distinct folder under parent. The same name is passed for both
            // identity arguments, which the project id check below relies on.
            var project = await BrasaRixProjectStore.CreateAsync(
                Path.Combine(parent, name), name, name, JsonSerializer.SerializeToElement(model));
            var snapshotPath = Path.Combine(project.ProjectDirectory, "streamed-snapshot.json");
            await BrasaRixProjectStore.WriteSimulationSnapshotAsync(
                await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory),
                snapshotPath);
            // The snapshot is written from the inspected project, and the model read back must be
            // deep-equal to it, or the test fails.
            var loaded = await BrasaRixProjectStore.LoadAsync(project.ProjectDirectory);
            var loadedModel = JsonNode.Parse(loaded.Model.GetRawText());
            if (!JsonNode.DeepEquals(
                    loadedModel,
                    JsonNode.Parse(await File.ReadAllTextAsync(snapshotPath))))
            {
                throw new Exception("Streamed computation snapshot changed model content");
            }
            // Readiness has no dependency on the retained section tables.
            using (var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadWrite))
            {
                db.Open();
                using var command = db.CreateCommand();
                // Both tables are overwritten in one batch after the snapshot comparison, so the
                // readiness read below cannot draw on stored node or link JSON.
                command.CommandText = "UPDATE nodes SET json='null'; UPDATE links SET json='null';";
                command.ExecuteNonQuery();
                var result = await BrasaRixProjectStore.ReadSimulationReadinessAsync(project.ProjectDirectory);
                // The revision is also expected to be unchanged by the direct table update and the
                // readiness read.
                if (result.ProjectId != name || result.Revision != project.Revision)
                    throw new Exception("Readiness identity changed");
                return result;
            }
        }
        // Matrix-only demand is enough without loading geometry or OD pairs.
        model = JsonNode.Parse("{\"nodes\":[{\"id\":\"n\"}],\"links\":[{\"id\":\"l\"}],\"zones\":[{\"id\":\"a\"},{\"id\":\"b\"}],\n " +
            "\"users\":{\"u\":{}},\"odmxs\":{\"m\":{\"pairs\":[{\"properties\":{\"flow\":\"2\"}}]}}}")!.AsObject();
        // Baseline with one matrix pair of flow "2", two zones and one user: expected fully ready
        // with no OSM preparation.
        var matrix = await Read("readiness-matrix");
        if (!matrix.DynamicInputsReady || !matrix.MicroscopicInputsReady || matrix.OsmPreparationRequired)
            throw new Exception("Matrix demand readiness differs from the shared catalogue");
        // An empty top-level pairs array is expected to override the matrix for dynamic demand
        // while microscopic inputs stay ready.
        model["pairs"] = new JsonArray();
        var directPairs = await Read("readiness-empty-direct");
        if (directPairs.DynamicInputsReady || !directPairs.MicroscopicInputsReady)
            throw new Exception("Direct-pair precedence differs from the shared catalogue");
        // Daily person trips and non-positive flows leave no usable dynamic demand.
        model["odmxs"]!["m"]!["model"] = new JsonObject { ["period"] = "daily_person_trips" };
        model["pairs"] = JsonNode.Parse("[{\"flow\":0},{\"flow\":-2}]");
        // Both the direct pairs and the matrix are now unusable, and OSM preparation is
        // additionally expected to be required.
        var daily = await Read("readiness-daily");
        if (daily.DynamicInputsReady || !daily.MicroscopicInputsReady || !daily.OsmPreparationRequired)
            throw new Exception("Daily/zero-flow readiness differs from the shared catalogue");
        // An empty user population and no zones leave the model incomplete.
        model["users"] = new JsonObject();
        model["zones"] = new JsonArray();
        // Demand is already unusable from the earlier edits; clearing users and zones must also
        // turn microscopic readiness off.
        var incomplete = await Read("readiness-incomplete");
        if (incomplete.DynamicInputsReady || incomplete.MicroscopicInputsReady)
            throw new Exception("Incomplete model incorrectly marked ready");
    }
}

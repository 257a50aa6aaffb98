/*
 * Reads model cost values for a list of origin–destination pairs from a project's published skim
 * matrices and packages them, with their provenance, as a JSON supply document. It validates the
 * inputs and snapshots the project identity first. It then loads the run's zone-to-ordinal axis
 * map from the project database, checks every binding, and reads one matrix cell per pair and
 * binding. Finally it re-inspects the project and refuses the result if the project or its
 * revision changed while the values were being read.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class ChoiceSupplySource
{
    internal static Task<JsonObject> ReadAsync(string projectPath, string runId, JsonArray pairs, IReadOnlyList<ChoiceSupplyBinding> bindings, string scenario, string period, CancellationToken token)
        => Task.Run(async () =>
        {
            // Limits: 1 to 5000 pairs and 1 to 48 bindings; scenario and period must be non-blank.
            if (string.IsNullOrWhiteSpace(scenario) || string.IsNullOrWhiteSpace(period) || pairs.Count < 1 || pairs.Count > 5000 || bindings.Count < 1 || bindings.Count > 48) throw new InvalidDataException("Indica scenario, periodo e associazioni delle matrici.");
            // Identity taken before any reading; it is compared with a second snapshot at the end
            // to detect concurrent changes.
            BrasaRixProjectIdentity before = await BrasaRixProjectStore.InspectAsync(projectPath, token).ConfigureAwait(false);
            MatrixStoreCatalog catalog = await MatrixStore.CatalogAsync(projectPath, token).ConfigureAwait(false);
            // Single throws unless exactly one run has this id.
            MatrixStoreRun run = catalog.Runs.Single(r => r.RunId == runId);
            // Ordinal comparer: zone ids must match the interview text exactly, including case.
            var axes = new Dictionary<string, int>(StringComparer.Ordinal);
            var cs = new SqliteConnectionStringBuilder { DataSource = before.DatabasePath, Mode = SqliteOpenMode.ReadOnly };
            using (var db = new SqliteConnection(cs.ToString()))
            {
                await db.OpenAsync(token).ConfigureAwait(false);
                using (SqliteCommand q = db.CreateCommand())
                {
                    q.CommandText = "SELECT zone_id,ordinal FROM ms_matrix_axes WHERE run_id=$run";
                    q.Parameters.AddWithValue("$run", runId);
                    // Add throws if the axes table lists the same zone id twice for the run.
                    using (SqliteDataReader rows = await q.ExecuteReaderAsync(token).ConfigureAwait(false))
                        while (await rows.ReadAsync(token).ConfigureAwait(false)) axes.Add(rows.GetString(0), rows.GetInt32(1));
                }
            }
            // All bindings are checked before any cell is read, so one bad binding fails the whole
            // call without partial output.
            foreach (var b in bindings)
            {
                MatrixStoreLayer layer = run.Layers.Single(l => l.Id == b.Layer);
                if (layer.Kind != "skim" || string.IsNullOrWhiteSpace(layer.Unit) || string.IsNullOrWhiteSpace(b.TargetUnit) || !double.IsFinite(b.Factor) || b.Factor <= 0) throw new InvalidDataException("Servono matrici di costo (skim), unità esplicite e fattori di conversione positivi.");
            }
            var values = new JsonArray();
            foreach (JsonNode? pair in pairs)
            {
                token.ThrowIfCancellationRequested();
                var cells = new JsonArray();
                foreach (ChoiceSupplyBinding b in bindings)
                {
                    // Each pair is an array with the origin at index 0 and the destination at
                    // index 1, both turned into text. An unknown zone yields a "missing" cell with
                    // a null value for each binding.
                    if (!axes.TryGetValue(pair![0]!.ToString(), out int o) || !axes.TryGetValue(pair[1]!.ToString(), out int d)) { cells.Add(new JsonObject { ["status"] = "missing", ["value"] = null }); continue; }
                    // A 1-by-1 window at row o, column d; Single requires exactly one cell back.
                    MatrixStoreCell cell = (await MatrixStore.WindowAsync(projectPath, runId, b.Layer, o, 1, d, 1, null, token).ConfigureAwait(false)).Cells.Single();
                    // A null cell value stays null through the lifted multiply; e.g. 12.5 × 60
                    // gives 750.
                    double? v = cell.Value * b.Factor;
                    // Scaling can overflow to infinity; an infinite or negative cost aborts the
                    // whole read.
                    if (v is not null && (!double.IsFinite(v.Value) || v < 0)) throw new InvalidDataException("Costo di offerta non valido.");
                    cells.Add(new JsonObject { ["status"] = cell.Status, ["value"] = v });
                }
                // Cloned because the pair node already belongs to the input array and a node can
                // have only one parent.
                values.Add(new JsonObject { ["pair"] = pair!.DeepClone(), ["cells"] = cells });
            }
            BrasaRixProjectIdentity after = await BrasaRixProjectStore.InspectAsync(projectPath, token).ConfigureAwait(false);
            // Also requires the chosen run to belong to the same project as the snapshot.
            if (after.ProjectId != before.ProjectId || after.Revision != before.Revision || run.ProjectId != before.ProjectId) throw new InvalidOperationException("Il progetto di offerta è cambiato. Ripeti il collegamento.");
            return new JsonObject {
                ["contractVersion"] = "brasarix.choice-supply.v1",
                ["projectId"] = run.ProjectId,
                ["sourceRevision"] = run.SourceRevision,
                ["readRevision"] = before.Revision,
                ["runId"] = runId,
                ["zoneFingerprint"] = run.ZoneFingerprint,
                ["scenario"] = scenario,
                ["period"] = period,
                ["bindings"] = System.Text.Json.JsonSerializer.SerializeToNode(bindings),
                ["sourceUnits"] = new JsonArray(bindings.Select(b => (JsonNode?)JsonValue.Create(run.Layers.Single(l => l.Id == b.Layer).Unit)).ToArray()),
                ["values"] = values,
                ["networkProvider"] = "BrasaRix.MatrixStore",
                ["personalAvailabilityInferred"] = false
            };
        }, token);
}

/*
 * Reads a project database and either summarises terrain enrichment or checks a model against
 * stored data. The load method opens one read-only connection and transaction, reads the project
 * state, then walks the nodes and links tables in pages of 256 rows ordered by ordinal. It sends
 * each page to one shared terrain worker as an "enrich" request and tallies the per-item sampled
 * and missing counts into one summary per table, returned as JSON with the project id and
 * revision. The comparison method uses a caller-supplied connection and transaction to load stored
 * field JSON and the collection catalog, then matches every property of a model object against
 * them.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace BrasaRix.Desktop
{
    /// <summary>
    /// Persistence service for BrasaRix.
    /// </summary>
    internal static partial class BrasaRixProjectStore {
        /// <summary>
        /// The worker's replies are only counted here; nothing is written back, and the connection
        /// is opened read-only.
        /// </summary>
        public static async Task<JsonElement> LoadModelJsonAsync(BrasaRixProjectIdentity project, string terrainPath)
        {
            using SqliteConnection connection = OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
            connection.Open();
            using SqliteTransaction transaction = connection.BeginTransaction();
            ProjectState typedState = await ReadStateAsync(connection, CancellationToken.None, transaction);
            List<object> summaries = new();
            // One worker serves both tables and every page, and is disposed when the method
            // returns.
            await using TerrainWorker terrain = new TerrainWorker("terrain.py");
            string[] array = new string[2] { "nodes", "links" };
            foreach (string table in array)
            {
                // Keyset cursor. Starting at -1 means the first page begins at ordinal 0 or above.
                int after = -1;
                long rows = 0L;
                long tiles = 0L;
                long mixed = 0L;
                long unchanged = 0L;
                long sampled = 0L;
                long missing = 0L;
                while (true)
                {
                    List<object> sampleObjects = new();
                    using (SqliteCommand reader = connection.CreateCommand())
                    {
                        reader.Transaction = transaction;
                        // Paging on ordinal greater than the last ordinal seen, rather than by
                        // OFFSET, returns each row exactly once.
                        reader.CommandText = $"SELECT ordinal,{EntityJsonExpression(connection, "", includeHistory: true)} FROM {QuoteIdentifier(table)} WHERE ordinal>$after ORDER BY ordinal LIMIT 256";
                        reader.Parameters.AddWithValue("$after", after);
                        using SqliteDataReader rowReader = reader.ExecuteReader();
                        while (rowReader.Read())
                        {
                            // Rows arrive in ascending ordinal order, so the cursor ends on the
                            // largest ordinal in the page.
                            after = rowReader.GetInt32(0);
                            sampleObjects.Add(new
                            {
                                feature = JsonSerializer.Deserialize<JsonElement>(rowReader.GetString(1)),
                                persisted = true
                            });
                        }
                    }
                    // An empty page ends the table. An empty table therefore still gets a summary,
                    // with every count at zero.
                    if (sampleObjects.Count == 0)
                    {
                        break;
                    }
                    JsonElement response = await terrain.RequestAsync(new
                    {
                        operation = "enrich",
                        path = terrainPath,
                        features = sampleObjects
                    });
                    // Each item is classified once. For example, sampled 0 counts as not enriched,
                    // sampled 5 with missing 2 counts as mixed, and sampled 5 with missing 0
                    // counts toward tiles.
                    foreach (JsonElement item in response.GetProperty("items").EnumerateArray())
                    {
                        // Rows counts the items in the response, not the rows read from the
                        // database.
                        rows++;
                        long itemSampled = item.GetProperty("sampled").GetInt64();
                        long itemMissing = item.GetProperty("missing").GetInt64();
                        sampled += itemSampled;
                        missing += itemMissing;
                        if (itemSampled == 0)
                        {
                            unchanged++;
                        }
                        else if (itemMissing > 0)
                        {
                            mixed++;
                        }
                        else
                        {
                            tiles++;
                        }
                    }
                }
                // terrainResolved is sampled minus missing, so 10 sampled points with 3 missing
                // gives 7.
                summaries.Add(new
                {
                    table = table,
                    rows = rows,
                    dtmTileEnriched = tiles,
                    mixedDataCoverage = mixed,
                    notEnriched = unchanged,
                    sampledPoints = sampled,
                    terrainResolved = sampled - missing,
                    terrainMissing = missing
                });
            }
            return TerrainService.Json(new
            {
                projectId = typedState.ProjectId,
                revision = typedState.Revision,
                tables = summaries
            });
        }
        /// <summary>
        /// Returns true only when every stored field and catalogued collection appears in the model
        /// with an equal value. Extra model properties are tolerated only if they are known table
        /// names with values equal to "{}".
        /// </summary>
        private static async Task<bool> EntityCollectionMatchesProjectionAsync(SqliteConnection connection, SqliteTransaction transaction, JsonElement model, Dictionary<string, ExistingEntityIds> existing, CancellationToken cancellationToken)
        {
            // Both lookups use Add, so a name repeated in either table throws instead of being
            // overwritten.
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, string> collections = new Dictionary<string, string>(StringComparer.Ordinal);
            await using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT name,json FROM project_fields";
                await using (SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        fields.Add(reader.GetString(0), reader.GetString(1));
                    }
                }
            }
            await using (SqliteCommand command2 = connection.CreateCommand())
            {
                command2.Transaction = transaction;
                command2.CommandText = "SELECT name,value_kind FROM collection_catalog";
                await using (SqliteDataReader reader2 = await command2.ExecuteReaderAsync(cancellationToken))
                {
                    while (await reader2.ReadAsync(cancellationToken))
                    {
                        collections.Add(reader2.GetString(0), reader2.GetString(1));
                    }
                }
            }
            // Counts the model properties that must correspond to a stored field or collection;
            // the final total is checked against the stored counts.
            int count = 0;
            foreach (JsonProperty current in model.EnumerateObject())
            {
                cancellationToken.ThrowIfCancellationRequested();
                count++;
                if (collections.TryGetValue(current.Name, out string value))
                {
                    // The indexer throws if a catalogued collection has no entry in the existing
                    // map.
                    ExistingEntityIds ids = existing[current.Name];
                    if (value == "array")
                    {
                        // Array-kind collections must have the same length as the stored set, and
                        // each element is compared with the entity at its position, starting from
                        // ordinal 0.
                        if (current.Value.ValueKind != JsonValueKind.Array || current.Value.GetArrayLength() != ids.ByOrdinal.Count)
                        {
                            return false;
                        }
                        int ordinal = 0;
                        foreach (JsonElement element in current.Value.EnumerateArray())
                        {
                            if (!ids.ByOrdinal.TryGetValue(ordinal++, out ExistingEntity slot) || !PresentationValueEqual(slot.Json, element, false))
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Every other value kind is treated as an object keyed by element id.
                        if (current.Value.ValueKind != JsonValueKind.Object)
                        {
                            return false;
                        }
                        int count2 = 0;
                        foreach (JsonProperty entityProperty in current.Value.EnumerateObject())
                        {
                            count2++;
                            if (!ids.ByElementId.TryGetValue(entityProperty.Name, out ExistingEntity slot2) || !PresentationValueEqual(slot2.Json, entityProperty.Value, false))
                            {
                                return false;
                            }
                        }
                        // This count check catches stored entities that are absent from the model,
                        // which the per-property lookup alone would miss.
                        if (count2 != ids.ByElementId.Count)
                        {
                            return false;
                        }
                    }
                    continue;
                }
                if (fields.TryGetValue(current.Name, out string compare))
                {
                    // Only the "infos" field passes true as the third argument.
                    if (!PresentationValueEqual(compare, current.Value, current.Name == "infos"))
                    {
                        return false;
                    }
                }
                else if (!TableNames.Contains(current.Name) || !PresentationValueEqual("{}", current.Value, false))
                {
                    // The property is neither a field nor a collection, and is either not a known
                    // table name or has a value not equal to "{}".
                    return false;
                }
                else
                {
                    // An empty table property is allowed but does not count toward the total.
                    count--;
                }
            }
            // For example, 3 stored fields and 2 collections need exactly 5 counted properties. A
            // model with those five plus one empty table property still counts 5 and passes.
            return count == fields.Count + collections.Count;
        }
    }
}

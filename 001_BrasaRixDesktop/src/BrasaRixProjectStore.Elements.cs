/*
 * Writes split collection rows with their spatial rows, and reads or checks the network entities
 * an edit touches. On the write path, `CreateSpatialInsertCommand` prepares one reusable spatial
 * command, `AddCollectionElement` queues an element's raw JSON and envelope into a batch, and
 * `InsertCollectionElementAsync` writes the queued element. That insert reuses the stored internal
 * id and revision where one matches, then adds the envelope. `ReadNetworkEditContextAsync` gathers
 * requested links and transit routes together with their reverse counterparts inside one read-only
 * snapshot, after checking the caller's revision. `ValidateNetworkEndpointsAsync` runs inside the
 * writer's transaction and rejects link upserts whose ends are not stored nodes.
 */
using System.Text.Json.Nodes;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>Typed collection rows written with their spatial rows.</summary>
internal static partial class BrasaRixProjectStore
{
    /// <summary>Model properties kept in their own study tables; an empty object for them changes nothing.</summary>
    private static readonly IReadOnlySet<string> TableNames =
        CollaborationStudyTables.Select(static table => table["ms_".Length..]).ToHashSet(StringComparer.Ordinal);

    /// <summary>One spatial entity and its envelope; bind $internalId and the four edges, then run it.</summary>
    private static SqliteCommand CreateSpatialInsertCommand(SqliteConnection connection, SqliteTransaction transaction, string collection)
    {
        // The caller reuses this command for every entity of the collection, assigning new
        // parameter values before each run.
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        // `last_insert_rowid()` ties the index row to the `spatial_entities` row inserted just
        // before it, so the two statements must stay in this order within one command.
        command.CommandText = "INSERT INTO spatial_entities(collection_name, internal_id) VALUES ($collection, $internalId); INSERT INTO spatial_index(spatial_id, min_x, max_x, min_y, max_y) VALUES (last_insert_rowid(), $west, $east, $south, $north);";
        command.Parameters.AddWithValue("$collection", collection);
        // The placeholders create every parameter up front, because `InsertCollectionElementAsync`
        // assigns them by name and a lookup of a missing name would fail.
        foreach (var name in new[] { "$internalId", "$west", "$east", "$south", "$north" }) command.Parameters.AddWithValue(name, DBNull.Value);
        return command;
    }

    /// <summary>Queues one element with its envelope and counts its JSON characters toward the batch limit.</summary>
    private static void AddCollectionElement(List<PendingCollectionElement> batch, ref long batchCharacters, string? elementId, int ordinal, JsonElement element)
    {
        var json = element.GetRawText();
        // An element whose bounds cannot be read is queued with null bounds, and later gets no
        // spatial row.
        var bounds = TryReadSpatialBounds(element, out var extent) ? extent : null;
        batch.Add(new PendingCollectionElement(elementId!, ordinal, json, bounds!, element));
        // The batch limit counts the UTF-16 characters of the raw JSON text, not encoded bytes.
        batchCharacters += json.Length;
    }

    /// <summary>
    /// Inserts one split row: its internal id is the stored one for the element id (or ordinal),
    /// else the element id, else "@ordinal:N"; its revision follows the stored one.
    /// </summary>
    private static async Task InsertCollectionElementAsync(SqliteConnection connection, string collection, PendingCollectionElement element, BrasaRixRowCodec.Row row,
        ExistingEntityIds existingIds, SqliteCommand command, SqliteCommand spatialCommand, CancellationToken cancellationToken)
    {
        // A match on the element id wins over a match on position. For example, an element without
        // an id at ordinal 3 takes over whatever entity is stored at ordinal 3.
        ExistingEntity? previous = element.ElementId is not null && existingIds.ByElementId.TryGetValue(element.ElementId, out var byId) ? byId
            : existingIds.ByOrdinal.TryGetValue(element.Ordinal, out var byOrdinal) ? byOrdinal : null;
        // With no stored match, the element id is used, and only an element with neither a match
        // nor an id gets an ordinal-based id such as the prefix followed by 7.
        var internalId = previous?.InternalId ?? element.ElementId ?? PresentationOrdinalPrefix + element.Ordinal;
        command.Parameters["$internalId"].Value = internalId;
        command.Parameters["$elementId"].Value = (object?)element.ElementId ?? DBNull.Value;
        command.Parameters["$ordinal"].Value = element.Ordinal;
        command.Parameters["$json"].Value = element.Json;
        // A new entity starts at revision 1, while a stored entity at revision 4 is rewritten as
        // revision 5.
        command.Parameters["$entityRevision"].Value = previous is null ? 1L : previous.Revision + 1;
        // In structured stores, the codec configures the insert and `$json` is replaced by the
        // codec row's JSON. The element's raw text set above is only what the plain branch stores.
        if (IsStructured(connection))
        {
            ConfigureStructuredInsert(command, collection, row);
            command.Parameters["$json"].Value = row.Json;
        }
        else command.CommandText = "INSERT INTO " + QuoteIdentifier(collection) + "(internal_id, element_id, ordinal, json, entity_revision) VALUES ($internalId, $elementId, $ordinal, $json, $entityRevision);";
        await command.ExecuteNonQueryAsync(cancellationToken);
        // Elements without an envelope stop here, so they have a collection row but no spatial
        // row.
        if (element.Bounds is not { } bounds) return;
        // The spatial row is keyed by the same internal id as the collection row, so the two can
        // be joined.
        spatialCommand.Parameters["$internalId"].Value = internalId;
        spatialCommand.Parameters["$west"].Value = bounds.West;
        spatialCommand.Parameters["$east"].Value = bounds.East;
        spatialCommand.Parameters["$south"].Value = bounds.South;
        spatialCommand.Parameters["$north"].Value = bounds.North;
        await spatialCommand.ExecuteNonQueryAsync(cancellationToken);
    }
}

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// The entities an edit of the given ids touches: each requested link with its reverse
    /// carriageway (tail and head swapped), each transit route with its reverse routes.
    /// </summary>
    private static async Task<Dictionary<string, List<JsonNode>>> ReadNetworkEditContextAsync(string projectPath, long revision, JsonElement request, CancellationToken cancellationToken)
    {
        var databasePath = Path.Combine(ResolveProjectDirectory(projectPath), DatabaseFileName);
        await using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(cancellationToken);
        // A deferred read transaction keeps the revision check and every following read on one
        // consistent snapshot.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var state = await ReadStateAsync(connection, cancellationToken, transaction);
        // A revision mismatch means the caller's copy is stale, and the whole read is refused
        // rather than mixing old and new entities.
        if (state.Revision != revision) throw new InvalidOperationException($"The project changed from revision {revision} to {state.Revision}. Reload it before editing.");
        var result = new Dictionary<string, List<JsonNode>>(StringComparer.Ordinal);
        foreach (var property in request.EnumerateObject())
        {
            // Every requested collection gets an entry, even when none of its ids are found.
            var entities = result[property.Name] = [];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Entities are de-duplicated by id across direct and reverse reads. Requesting link A
            // (1→2) and its reverse B (2→1) yields [A, B] once: B is added as A's reverse, and the
            // later direct read of B is skipped.
            void Add(JsonNode entity) { if (seen.Add(Str(entity, "id") is { Length: > 0 } id ? id : entity["id"]?.ToString() ?? "")) entities.Add(entity); }
            foreach (var id in property.Value.EnumerateArray().Select(item => item.ToString()))
            {
                var target = await ReadMutationTargetAsync(connection, transaction, property.Name, id, cancellationToken);
                // Ids that match no stored entity are skipped without error.
                if (target is null) continue;
                var entity = JsonNode.Parse(target.Value.Json)!;
                Add(entity);
                if (property.Name == "transit_routes")
                {
                    foreach (var reverse in await ReadReverseTransitRoutesAsync(connection, transaction, entity, cancellationToken)) Add(reverse);
                    continue;
                }
                if (property.Name != "links") continue;
                await using var reverseLinks = connection.CreateCommand();
                reverseLinks.Transaction = transaction;
                // Plain stores keep tail and head in the JSON, either at the top level or under
                // `properties`, so both places are tried.
                var tail = IsStructured(connection) ? "tail" : "COALESCE(json_extract(json,'$.tail'),json_extract(json,'$.properties.tail'))";
                var head = IsStructured(connection) ? "head" : "COALESCE(json_extract(json,'$.head'),json_extract(json,'$.properties.head'))";
                // Tail is compared with the requested head and head with the requested tail, and
                // both sides are cast to text so numeric and text node ids compare equal.
                reverseLinks.CommandText = $"SELECT {EntityJsonExpression(connection)} FROM links WHERE CAST({tail} AS TEXT)=$head AND CAST({head} AS TEXT)=$tail;";
                reverseLinks.Parameters.AddWithValue("$tail", Str(entity, "tail"));
                reverseLinks.Parameters.AddWithValue("$head", Str(entity, "head"));
                await using var reader = await reverseLinks.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken)) Add(JsonNode.Parse(reader.GetString(0))!);
            }
        }
        return result;
    }

    /// <summary>Every link written by the batch must start and end at stored nodes.</summary>
    private static async Task ValidateNetworkEndpointsAsync(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<PendingEntityMutation> pending, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // An endpoint may name a node by either its element id or its internal id.
        command.CommandText = "SELECT 1 FROM nodes WHERE element_id=$id OR internal_id=$id LIMIT 1;";
        // One command and parameter serve every endpoint check; only the value changes between
        // runs.
        var parameter = command.Parameters.AddWithValue("$id", "");
        foreach (var mutation in pending)
        {
            // Only link upserts that carry an entity are checked, while deletes and other
            // collections pass through.
            if (mutation.Operation != "upsert" || mutation.Collection != "links" || mutation.Entity is null) continue;
            var link = JsonNode.Parse(mutation.Entity.Value.GetRawText())!;
            foreach (var end in new[] { "tail", "head" })
            {
                var node = Str(link, end);
                // An empty endpoint is rejected before any query is made.
                if (node.Length == 0) throw new InvalidDataException($"Link '{mutation.ElementId}' has no {end} node.");
                parameter.Value = node;
                // A null scalar means no node row matched. Nodes written earlier in the same
                // transaction are visible here and count as stored.
                if (await command.ExecuteScalarAsync(cancellationToken) is null)
                    throw new InvalidDataException($"Link '{mutation.ElementId}' refers to the missing {end} node '{node}'.");
            }
        }
    }
}

/*
 * Stores one upsert mutation. The entity's id is resolved first: an existing entity keeps its id,
 * an inline map collection takes `properties.id` or `id`, and any other collection gets a
 * generated id. Inline map collections are handed to `WriteInlineMapEntityAsync` with no geometry
 * work. Every other collection must carry a geometry, except `ltyps`, `detectors`, `operations`
 * and `agents`. The entity is then upserted into `spatial_entities` and its collection table, its
 * old index rows are cleared, and one envelope row is written per geometry that has coordinates.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MicroscopicSimulation;
using MicroscopicSimulation.Animation;
using MicroscopicSimulation.Application;
using MicroscopicSimulation.HighPerformance;
using MicroscopicSimulation.MapData;
using MicroscopicSimulation.Operations;
using Microsoft.Data.Sqlite;
using DynamicAssignment;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// `existing` carries the stored id, ordinal, revision and JSON when the target already exists,
    /// and is null for a new entity. All writes use the caller's open transaction.
    /// </summary>
    private static async Task UpsertMutationTargetAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        PendingEntityMutation mutation,
        (string Id, int Ordinal, long Revision, string Json)? existing,
        CancellationToken cancellationToken, bool anonymous = false)
    {
        // A JSON `null` entity is rejected here, while a non-object value makes `AsObject` throw.
        var entity = JsonNode.Parse(mutation.EntityJson)?.AsObject()
            ?? throw new InvalidDataException("The mutation entity is invalid.");
        string id;
        // An existing entity keeps its stored id, so an upsert never renames it.
        if (existing is { } current) id = current.Id;
        else if (InlineMapCollections.Contains(mutation.Collection, StringComparer.Ordinal))
        {
            // `properties.id` is preferred over the top-level `id`.
            id = entity["properties"]?["id"]?.ToString() ?? entity["id"]?.ToString()
                ?? "";
            if (id.Length == 0) throw new InvalidDataException("A unique identifier is required.");
        }
        else id = await CreateElementIdAsync(connection, transaction,
            mutation.Collection, entity, cancellationToken, anonymous);
        if (InlineMapCollections.Contains(mutation.Collection, StringComparer.Ordinal))
        {
            entity["id"] = id;
            await WriteInlineMapEntityAsync(connection, transaction, mutation.Collection,
                id, JsonSerializer.SerializeToElement(entity), cancellationToken);
            return;
        }
        int geometryCount = 0;
        // Only the primary `geometry` is validated and counted here, so alternates in `geometries`
        // do not satisfy the requirement below.
        if (entity["geometry"] is JsonObject geometry) ValidateStoredGeometryNode(geometry, ref geometryCount);
        // These map facets have no spatial envelope to verify. Most other
        // collections reject malformed geometry, so keep that protection.
        if (geometryCount == 0 && mutation.Collection is not "ltyps" and not "detectors"
            and not "operations" and not "agents")
        {
            throw new InvalidDataException("A spatial geometry is required.");
        }
        // The resolved id is written into the entity JSON before it is serialised for storage.
        entity["id"] = id;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // On conflict, `spatial_entities` only takes the new revision. The collection row is keyed
        // by internal id and replaces its element id, revision and JSON. The entity's earlier
        // index rows are then deleted before new envelopes are written.
        command.CommandText = $"""
            INSERT INTO spatial_entities(
              collection_name,element_id,internal_id,ordinal,entity_type,revision
            ) VALUES($collection,$id,$internalId,$ordinal,$type,$revision)
            ON CONFLICT(collection_name,element_id) DO UPDATE SET
              revision=excluded.revision;
            INSERT INTO {QuoteIdentifier(mutation.Collection)}(internal_id,element_id,ordinal,revision,json)
            VALUES($internalId,$id,$ordinal,$revision,jsonb($json))
            ON CONFLICT(internal_id) DO UPDATE SET
              element_id=excluded.element_id,
              revision=excluded.revision,
              json=excluded.json;
            DELETE FROM spatial_index WHERE spatial_id IN (
              SELECT spatial_id FROM spatial_entities
              WHERE collection_name=$collection AND internal_id=$internalId
            );
            """;
        command.Parameters.AddWithValue("$collection", mutation.Collection);
        command.Parameters.AddWithValue("$id", id);
        // The internal id comes from the mutation's own element id, while `$id` is the resolved
        // id, so the two can differ for a new entity.
        command.Parameters.AddWithValue("$internalId", mutation.ElementId);
        // An existing entity keeps its ordinal, and a new one is appended at the collection's next
        // ordinal.
        command.Parameters.AddWithValue("$ordinal", existing?.Ordinal ?? await ReadNextOrdinalAsync(
            connection, transaction, mutation.Collection, cancellationToken));
        command.Parameters.AddWithValue("$type", mutation.Collection);
        // An existing entity keeps its stored revision, while a new one gets the mutation's base
        // revision plus one (base 41 gives 42).
        command.Parameters.AddWithValue("$revision", existing?.Revision ?? mutation.BaseRevision + 1);
        command.Parameters.AddWithValue("$json", entity.ToJsonString());
        await command.ExecuteNonQueryAsync(cancellationToken);

        string spatialKey = mutation.Collection;
        await using var geometryCommand = connection.CreateCommand();
        geometryCommand.Transaction = transaction;
        geometryCommand.CommandText = """
            INSERT OR REPLACE INTO spatial_index(
              spatial_id,min_x,max_x,min_y,max_y,min_z,max_z,tag
            ) VALUES($spatialId,$minX,$maxX,$minY,$maxY,$minZ,$maxZ,$tag)
            """;
        // The primary geometry comes first, followed by any alternates, and together they number
        // the index rows.
        var geometries = new List<JsonNode?> { entity["geometry"] };
        if (entity["geometries"] is JsonArray alternates) geometries.AddRange(alternates);
        int index = 0;
        foreach (var item in geometries)
        {
            if (item is not JsonObject storedGeometry) continue;
            var coordinates = new List<JsonNode>();
            CollectStoredCoordinates(storedGeometry, coordinates);
            // A geometry without coordinates is skipped without using up an index, so the
            // numbering stays contiguous.
            if (coordinates.Count == 0) continue;
            double storedMinX = coordinates.Min(value => value[0]!.GetValue<double>());
            double storedMinY = coordinates.Min(value => value[1]!.GetValue<double>());
            double storedMaxX = coordinates.Max(value => value[0]!.GetValue<double>());
            double storedMaxY = coordinates.Max(value => value[1]!.GetValue<double>());
            // Z is taken only from coordinates with a third value, and with none the result is
            // null. For `[[1,2],[3,4,5]]`, X spans 1..3, Y spans 2..4, and Z is 5..5.
            double? storedMinZ = coordinates.Where(value => value.AsArray().Count > 2).Select(value => value[2]!.GetValue<double>()).Cast<double?>().DefaultIfEmpty(null).Min();
            double? storedMaxZ = coordinates.Where(value => value.AsArray().Count > 2).Select(value => value[2]!.GetValue<double>()).Cast<double?>().DefaultIfEmpty(null).Max();
            // Parameters are cleared and added again for each geometry, because `AddWithValue` on
            // an existing name would add a duplicate.
            geometryCommand.Parameters.Clear();
            geometryCommand.Parameters.AddWithValue("$spatialId",
                spatialKey + "|" + mutation.ElementId + "|" + index);
            geometryCommand.Parameters.AddWithValue("$minX", storedMinX);
            geometryCommand.Parameters.AddWithValue("$maxX", storedMaxX);
            geometryCommand.Parameters.AddWithValue("$minY", storedMinY);
            geometryCommand.Parameters.AddWithValue("$maxY", storedMaxY);
            // When no coordinate has Z, both bounds fall back to 0.0.
            geometryCommand.Parameters.AddWithValue("$minZ", storedMinZ ?? storedMaxZ ?? 0.0);
            geometryCommand.Parameters.AddWithValue("$maxZ", storedMaxZ ?? storedMinZ ?? 0.0);
            geometryCommand.Parameters.AddWithValue("$tag", id);
            await geometryCommand.ExecuteNonQueryAsync(cancellationToken);
            ++index;
        }
    }
}

/*
 * Writes one pending entity change into the project's SQLite tables inside a caller-owned
 * transaction, and checks cross-references between transit routes, stops, line segments, road
 * links and nodes. ApplyEntityMutationAsync sends inline-map collections to their own writer. For
 * every other collection it deletes any current row, builds the replacement element and the lookup
 * tables, and inserts it through the shared insert routine. ValidateEntityReferencesAsync throws
 * InvalidDataException on the first broken reference it finds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
#pragma warning disable CA1416
namespace BrasaRix.Desktop;

/// <summary>封装 BrasaRix 项目数据库，使网页编辑层不直接依赖 SQLite 结构。</summary>
internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Replaces or adds a single entity, with `existing` describing the row already stored under
    /// that element id, if there is one.
    /// </summary>
    private static async Task ApplyEntityMutationAsync(
        SqliteConnection connection, SqliteTransaction transaction, PendingEntityMutation mutation,
        (string Id, int Ordinal, long Revision, string Json)? existing, bool anonymous,
        CancellationToken cancellationToken)
    {
        // Inline-map collections bypass the ordinal, spatial and row-splitting steps below
        // entirely.
        if (InlineMapCollections.Contains(mutation.Collection, StringComparer.Ordinal))
        {
            await WriteInlineMapEntityAsync(connection, transaction, mutation.Collection,
                mutation.ElementId, mutation.Entity, cancellationToken);
            return;
        }

        // A replaced entity keeps its old ordinal, so the collection order is unchanged; a new
        // entity gets the next free ordinal.
        var ordinal = existing.HasValue
            ? existing.Value.Ordinal
            : await ReadNextOrdinalAsync(connection, transaction, mutation.Collection, cancellationToken);
        // Replacement is done as delete-then-insert at the same ordinal rather than an in-place
        // update.
        if (existing.HasValue)
            await DeleteMutationTargetAsync(connection, transaction, mutation.Collection,
                existing.Value.Id, cancellationToken);

        var json = mutation.Entity!.Value.GetRawText();
        // The extent stays null when no spatial bounds can be read from the entity.
        var extent = TryReadSpatialBounds(mutation.Entity.Value, out var bounds) ? bounds : null;
        // Anonymous elements are stored without an element id.
        var element = new PendingCollectionElement(anonymous ? null : mutation.ElementId,
            ordinal, json, extent, default(JsonElement));

        var previous = existing.HasValue
            ? new ExistingEntity(existing.Value.Id, existing.Value.Json, existing.Value.Revision)
            : null;
        // A new anonymous entity gets a placeholder predecessor holding its own JSON and revision
        // 0.
        if (anonymous && previous is null)
            previous = new ExistingEntity(mutation.ElementId, json, 0L);
        var byId = new Dictionary<string, ExistingEntity>(StringComparer.Ordinal);
        var byOrdinal = new Dictionary<int, ExistingEntity>();
        if (previous is not null)
        {
            // Anonymous entries are registered by ordinal only, since they carry no stored id.
            if (!anonymous)
                byId[mutation.ElementId] = previous;
            byOrdinal[ordinal] = previous;
        }
        var existingIds = new ExistingEntityIds(byId, byOrdinal);

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // All five named parameters are created up front as DBNull, so the reused command has
        // every parameter before InsertCollectionElementAsync receives it.
        foreach (var name in new[] { "$internalId", "$elementId", "$ordinal", "$json", "$entityRevision" })
            command.Parameters.AddWithValue(name, DBNull.Value);
        await using var spatialCommand = CreateSpatialInsertCommand(connection, transaction, mutation.Collection);
        var row = BrasaRixRowCodec.Split(json);
        await InsertCollectionElementAsync(connection, mutation.Collection, element, row,
            existingIds, command, spatialCommand, cancellationToken);
    }

    private static async Task ValidateEntityReferencesAsync(
        List<PendingEntityMutation> changes, SqliteConnection db, SqliteTransaction transaction,
        CancellationToken token)
    {
        foreach (var change in changes)
        {
            // Each id in a route's properties.stops must exist in stops, and each id in
            // properties.segments must exist in line_segments. A missing array counts as empty.
            if (change.Collection == "transit_routes" && change.Operation == "upsert")
            {
                var route = JsonNode.Parse(change.Entity!.Value.GetRawText())!;
                foreach (var (property, collection) in new[] { ("stops", "stops"), ("segments", "line_segments") })
                {
                    var references = route["properties"]?[property] as JsonArray ?? new JsonArray();
                    foreach (var reference in references)
                    {
                        var target = await ReadMutationTargetAsync(db, transaction, collection,
                            reference!.ToString(), token);
                        if (!target.HasValue)
                            throw new InvalidDataException("A line refers to a missing stop or segment.");
                    }
                }
            }

            // Deleting a stop or segment is refused while any transit route lists its id.
            // json_each walks the route's array, and CAST lets a numeric entry such as 42 match
            // the id "42".
            if (change.Operation == "delete" && change.Collection is ("stops" or "line_segments"))
            {
                await using var command = db.CreateCommand();
                command.Transaction = transaction;
                var property = change.Collection == "stops" ? "stops" : "segments";
                command.CommandText =
                    "SELECT 1 FROM transit_routes route,json_each(json_extract(route.json,'$.properties."
                    + property + "')) ref WHERE CAST(ref.value AS TEXT)=$id LIMIT 1";
                command.Parameters.AddWithValue("$id", change.ElementId);
                if (await command.ExecuteScalarAsync(token) != null)
                    throw new InvalidDataException("This element is used by a public transport line.");
            }
        }

        // Runs as a separate pass after the per-change checks. A link's first coordinate must
        // match the node named by tail, and its last coordinate must match the node named by head.
        foreach (var link in changes.Where(item => item.Collection == "links" && item.Operation == "upsert"))
        {
            var road = JsonNode.Parse(link.Entity!.Value.GetRawText())!;
            var coordinates = road["geometry"]!["coordinates"]!.AsArray();
            foreach (var (endpoint, point) in new[] { ("tail", coordinates[0]), ("head", coordinates[coordinates.Count - 1]) })
            {
                var target = await ReadMutationTargetAsync(db, transaction, "nodes",
                    road["properties"]![endpoint]!.ToString(), token);
                if (!target.HasValue)
                    throw new InvalidDataException("A road endpoint is missing.");
                var position = JsonNode.Parse(target.Value.Item4)!["geometry"]!["coordinates"]!;
                // Each axis may differ by at most 1e-9. For example, a node x of 10.0 against a
                // link x of 10.0000000005 differs by 5e-10 and is accepted.
                if (Math.Abs(position[0]!.GetValue<double>() - point![0]!.GetValue<double>()) > 1e-9
                    || Math.Abs(position[1]!.GetValue<double>() - point[1]!.GetValue<double>()) > 1e-9)
                    throw new InvalidDataException("The road endpoints must coincide with their nodes.");
            }
        }
    }
}
#pragma warning restore CA1416

/*
 * Turns one requested map edit into the full set of upserts it implies, using the caller's SQLite
 * connection and transaction. Reference fields must stay unchanged. A transit route shape edit
 * goes to PrepareTransitGeometryEditAsync, and a moved stop or zone re-enters the method as a move
 * of its node. For nodes and links, changed numeric fields are range-checked and moved link ends
 * and nodes are collected as node positions. Every zone, stop and link attached to those nodes is
 * then loaded and reshaped into one keyed edit set, and stop moves go to
 * PropagateTransitStopMovesAsync before the set is returned as upserts.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using System.Globalization;
using Microsoft.Data.Sqlite;
using SelectionRegionRow = (string ElementId, string Name, string BoundaryJson);
using PublishedFileRow = (string ElementId, string Role, string Path, string SchemaVersion, System.DateTimeOffset CreatedUtc);
using TransitTimetableRow = (string ElementId, double? HorizonSeconds, string Name);
using DepartureRow = (string ElementId, int Trip, long Sequence, string StopId, double Seconds, string Source);

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>Prepares one interactive map edit together with the dependent node, link and stop changes it implies.</summary>
    private static async Task<List<PendingEntityMutation>> PrepareInteractiveEntityEditAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<PendingEntityMutation> requested,
        CancellationToken token,
        bool editReverseGeometry)
    {
        // Only a single upsert of a collection listed in EditableMapCollections is accepted;
        // batches, deletes and other collections are rejected before anything is read.
        if (requested.Count != 1 || requested[0].Operation != "upsert"
            || !EditableMapCollections.Contains(requested[0].Collection, StringComparer.Ordinal))
        {
            throw new InvalidDataException("Select one existing map element to edit.");
        }

        var edit = requested[0];
        // The stored entity is the baseline: every reference and range check below compares the
        // requested JSON against it, so only fields that actually changed are validated.
        var current = await ReadMutationTargetAsync(connection, transaction, edit.Collection, edit.ElementId!, token);
        if (current is null) throw new InvalidDataException("The selected element no longer exists.");
        var before = JsonNode.Parse(current.Value.EntityJson)!;
        var after = JsonNode.Parse(edit.Entity!.Value.GetRawText())!;
        // Later code indexes afterProperties directly, so a missing properties object is rejected
        // here rather than failing further on.
        var afterProperties = after["properties"] as JsonObject
            ?? throw new InvalidDataException("Element properties are required.");

        // Collections other than nodes and links have no tail/head topology of their own; they are
        // handled in this branch and always return from it.
        if (edit.Collection is not ("nodes" or "links"))
        {
            // Any change to these fields fails the edit, including adding or removing one, because
            // a missing field compares equal only to another missing field.
            foreach (var reference in new[] { "id", "node", "stops", "segments" })
            {
                if (!JsonNode.DeepEquals(before["properties"]?[reference], after["properties"]?[reference]))
                {
                    throw new InvalidDataException($"{reference} is an element reference and cannot be changed here.");
                }
            }

            if (edit.Collection == "transit_routes"
                && !JsonNode.DeepEquals(before["geometry"], after["geometry"]))
            {
                // A changed route shape is delegated whole, including the reverse-geometry flag,
                // and its result is returned without the validation call used further down.
                var transitEdits = await PrepareTransitGeometryEditAsync(
                    connection,
                    transaction,
                    edit,
                    after,
                    token,
                    editReverseGeometry);
                return transitEdits;
            }

            if (edit.Collection is "stops" or "zones"
                && !JsonNode.DeepEquals(before["geometry"], after["geometry"]))
            {
                // A stop or zone tied to a node moves by moving that node. The node gets the new
                // geometry, and the method is re-entered for it with reverse-geometry editing on,
                // which also reshapes the node's links and every stop and zone on it. Without a
                // non-empty node value the edit falls through to the plain single-element path.
                if (afterProperties["node"]?.ToString() is { Length: > 0 } nodeId)
                {
                    var node = await ReadMutationTargetAsync(connection, transaction, "nodes", nodeId, token)
                        ?? throw new InvalidDataException("The selected element has a missing node.");
                    var updatedNode = JsonNode.Parse(node.EntityJson)!;
                    updatedNode["geometry"] = after["geometry"]!.DeepClone();
                    var prepared = await BrasaRixProjectStore.PrepareInteractiveEntityEditAsync(
                        connection,
                        transaction,
                        new List<PendingEntityMutation>
                        {
                            new(
                                "upsert",
                                "nodes",
                                nodeId,
                                JsonSerializer.SerializeToElement(updatedNode)),
                        },
                        token,
                        true);
                    // The recursive pass has already snapped this element to the node; swapping in
                    // the requested entity keeps its other property changes. If the element is not
                    // in the result, it is appended instead.
                    var index = prepared.FindIndex(item =>
                        item.Collection == edit.Collection && item.ElementId == edit.ElementId);
                    var replacement = edit with
                    {
                        Entity = JsonSerializer.SerializeToElement(after),
                    };
                    if (index < 0) prepared.Add(replacement);
                    else prepared[index] = replacement;
                    // Validation runs once over the complete set, so the node, its links and its
                    // owners are checked together.
                    await BrasaRixProjectStore.ValidateNetworkEditsAsync(
                        connection,
                        transaction,
                        prepared,
                        token);
                    return prepared;
                }
            }

            // Without geometry-driven dependents the edit stands alone and is validated by itself.
            var editsToValidate = new List<PendingEntityMutation>();
            editsToValidate.Add(edit with
            {
                Entity = JsonSerializer.SerializeToElement(after),
            });
            await BrasaRixProjectStore.ValidateNetworkEditsAsync(
                connection,
                transaction,
                editsToValidate,
                token);
            return editsToValidate;
        }

        // Tail and head fix which nodes a link joins, so changing them here is refused in the same
        // way as changing the id.
        foreach (var reference in new[] { "id", "tail", "head" })
        {
            if (!JsonNode.DeepEquals(before["properties"]?[reference], afterProperties[reference]))
            {
                throw new InvalidDataException($"{reference} is an element reference and cannot be changed here.");
            }
        }

        if (edit.Collection == "links"
            && !JsonNode.DeepEquals(before["properties"]?["ltyp"], afterProperties["ltyp"]))
        {
            var roadTypeId = afterProperties["ltyp"]?.ToString() ?? "";
            if (await ReadMutationTargetAsync(connection, transaction, "ltyps", roadTypeId, token) is null)
                throw new InvalidDataException("Choose an existing road type.");
        }

        // Only changed numeric fields are checked. Values must read as finite doubles; sped and
        // leng must be positive, capa and nlan non-negative, and nlan whole. Because && binds
        // tighter than ||, each clause is its own property-and-range test: nlan 2.5 fails only the
        // last clause, capa -1 only the second.
        foreach (var property in new[] { "sped", "capa", "nlan", "leng", "lon", "lat" })
        {
            if (!JsonNode.DeepEquals(before["properties"]?[property], afterProperties[property]))
            {
                if (afterProperties[property] is not JsonValue value
                    || !value.TryGetValue<double>(out var number) || !double.IsFinite(number))
                {
                    throw new InvalidDataException($"{property} must be a finite number.");
                }

                if (property is ("sped" or "leng") && number <= 0
                    || property is ("capa" or "nlan") && number < 0
                    || property == "nlan" && number != Math.Truncate(number))
                {
                    throw new InvalidDataException($"{property} is outside its permitted range.");
                }
            }
        }

        // Typing a new lon or lat without dragging the point rewrites the coordinates from them,
        // so the geometry comparison below sees a move and the node's links, stops and zones
        // follow. Example: lon 10.5 with coordinates [10.4, 50.1] gives [10.5, 50.1].
        if (edit.Collection == "nodes" && JsonNode.DeepEquals(before["geometry"], after["geometry"])
            && (!JsonNode.DeepEquals(before["properties"]?["lon"], afterProperties["lon"])
                || !JsonNode.DeepEquals(before["properties"]?["lat"], afterProperties["lat"])))
        {
            var point = (JsonArray)after["geometry"]!["coordinates"]!.DeepClone();
            point[0] = afterProperties["lon"]!.DeepClone();
            point[1] = afterProperties["lat"]!.DeepClone();
            after["geometry"]!["coordinates"] = point;
        }

        // Multiple links can share one restated node. Keep every affected complete feature in one transaction.
        var edits = new Dictionary<(string Collection, string ElementId), JsonNode>
        {
            [(edit.Collection, edit.ElementId!)] = after
        };
        // Maps a node id to its new coordinate pair. It is the single source for moving nodes,
        // owners and link ends below, and a second, different position for the same id is treated
        // as a conflict.
        var nodePositions = new Dictionary<string, JsonArray>(StringComparer.Ordinal);
        JsonArray? geometry = null;
        // With unchanged geometry nothing is collected, so no dependent node, owner or link is
        // loaded.
        if (!JsonNode.DeepEquals(before["geometry"], after["geometry"]))
        {
            geometry = RequireEditableGeometry(after, edit.Collection);
            if (edit.Collection == "nodes")
            {
                nodePositions[edit.ElementId!] = geometry;
            }
            else
            {
                // The edited link's length is recomputed from its new shape before any dependents
                // are considered.
                RefreshEditedLinkLength(after);
                var previous = (JsonArray)before["geometry"]!["coordinates"]!;
                var reverseGeometry = editReverseGeometry;

                // When enabled, a reverse twin running head-to-tail between the same two nodes is
                // reshaped to mirror the new line.
                if (reverseGeometry)
                {
                    await using var reverseCommand = connection.CreateCommand();
                    reverseCommand.Transaction = transaction;
                    // Endpoint ids are bound both as text and, when they parse as integers, as
                    // numbers, so rows stored either way match; for an id such as N7 the numeric
                    // parameter is NULL and matches nothing. LIMIT 10001 lets the count check
                    // below detect overflow without reading every row.
                    reverseCommand.CommandText =
                        "SELECT element_id," + BrasaRixProjectStore.EntityJsonExpression(connection, "", true) +
                        " FROM links WHERE (tail=$head OR tail=$headNumber) AND (head=$tail OR head=$tailNumber) LIMIT 10001;";
                    foreach (var endpoint in new[] { "tail", "head" })
                    {
                        var raw = after["properties"]![endpoint]!.ToString();
                        reverseCommand.Parameters.AddWithValue("$" + endpoint, raw);
                        reverseCommand.Parameters.AddWithValue("$" + endpoint + "Number",
                            long.TryParse(raw, out var number) ? (object)number : DBNull.Value);
                    }
                    // The old shape backwards: for example, [[0,0],[1,1]] becomes [[1,1],[0,0]]. A
                    // twin is rewritten only when it is stored exactly like that.
                    var reversed = new JsonArray(previous.Reverse().Select(point => point.DeepClone()).ToArray());
                    await using var reader = await reverseCommand.ExecuteReaderAsync(token);
                    while (await reader.ReadAsync(token))
                    {
                        var pair = JsonNode.Parse(reader.GetString(1))!;
                        // Topology alone is ambiguous for parallel links. Apply the reverse
                        // translation only to a twin whose current geometry is the exact former
                        // reverse of the same endpoints, so adjacent unmoved links are unaffected.
                        if (JsonNode.DeepEquals(pair["geometry"]?["coordinates"], reversed))
                        {
                            pair["geometry"]!["coordinates"] = new JsonArray(geometry.Reverse().Select(point => point.DeepClone()).ToArray());
                            BrasaRixProjectStore.RefreshEditedLinkLength(pair);
                            edits[("links", reader.GetString(0))] = pair;
                            if (edits.Count > 10000) throw new InvalidDataException(
                                "This edit exceeds the 10,000-element transaction limit.");
                        }
                    }
                }
                // Only an end whose coordinate changed moves its node. The head compares the new
                // last point with the old last point, so adding or removing interior vertices does
                // not by itself move a node.
                foreach (var (endpointField, endpointIndex) in new[] { ("tail", 0), ("head", geometry.Count - 1) })
                {
                    if (!JsonNode.DeepEquals(previous[endpointField == "tail" ? 0 : previous.Count - 1], geometry[endpointIndex]))
                    {
                        var nodeId = afterProperties[endpointField]!.ToString();
                        var endpoint = (JsonArray)geometry[endpointIndex]!;
                        // When tail and head are the same node, both ends must land on one
                        // position; differing positions for the same id are refused.
                        if (nodePositions.TryGetValue(nodeId, out var existing)
                            && !JsonNode.DeepEquals(existing, endpoint))
                            throw new InvalidDataException(
                                "Both ends of a loop must use the same node position.");
                        nodePositions[nodeId] = endpoint;
                    }
                }
            }
        }
        // A restated node affects each link that uses it as an endpoint. Editing those links here keeps
        // their copied visual shape connected, which a separate node-only edit could not safely preserve.
        // Multiple ends are one change: the first validation must see the complete restated center line,
        // because a temporarily disconnected single end is valid only inside this prepared edit.
        var stopMoves = new Dictionary<string, (JsonArray Previous, JsonArray New)>(
            StringComparer.Ordinal);
        // Each moved node is reused from edits when already present, such as the edited node
        // itself, and loaded otherwise. Its geometry becomes a Point, and lon and lat are copied
        // from the coordinates so both forms agree.
        foreach (var (nodeId, nodeGeometry) in nodePositions)
        {
            if (!edits.TryGetValue(("nodes", nodeId), out var nodeEdit))
            {
                var node = await ReadMutationTargetAsync(connection, transaction, "nodes", nodeId, token)
                    ?? throw new InvalidDataException($"Node {nodeId} no longer exists.");
                nodeEdit = JsonNode.Parse(node.EntityJson)!;
                edits[("nodes", nodeId)] = nodeEdit;
            }
            nodeEdit["geometry"] = new JsonObject
            {
                ["type"] = "Point",
                ["coordinates"] = nodeGeometry.DeepClone()
            };
            BrasaRixProjectStore.RequireEditableGeometry(nodeEdit, "nodes");
            nodeEdit["properties"]!["lon"] = nodeGeometry[0]!.DeepClone();
            nodeEdit["properties"]!["lat"] = nodeGeometry[1]!.DeepClone();
            // Zones and stops that reference the node snap to its new point. For each stop, the
            // old and new coordinates are kept in stopMoves for the transit propagation step.
            foreach (var owner in new[] { "zones", "stops" })
            {
                await using var ownerCommand = connection.CreateCommand();
                ownerCommand.Transaction = transaction;
                ownerCommand.CommandText =
                    $"SELECT element_id,{BrasaRixProjectStore.EntityJsonExpression(connection, "", true)} FROM {owner} WHERE node=$id OR node=$numeric";
                ownerCommand.Parameters.AddWithValue("$id", nodeId);
                ownerCommand.Parameters.AddWithValue("$numeric", long.TryParse(nodeId, out var number) ? (object)number : DBNull.Value);
                await using var ownerReader = await ownerCommand.ExecuteReaderAsync(token);
                while (await ownerReader.ReadAsync(token))
                {
                    var updated = JsonNode.Parse(ownerReader.GetString(1))!;
                    if (owner == "stops")
                    {
                        stopMoves[ownerReader.GetString(0)] = (
                            (JsonArray)updated["geometry"]!["coordinates"]!.DeepClone(),
                            nodeGeometry);
                    }
                    updated["geometry"] = nodeEdit["geometry"]!.DeepClone();
                    edits[(owner, ownerReader.GetString(0))] = updated;
                }
            }
            // Every link touching the node is reused from edits or loaded. Only the ends whose
            // node is in nodePositions are overwritten, so a link that is already edited keeps its
            // other changes. Its length is then refreshed, and the 10,000-element limit is
            // enforced as rows are added.
            await using var connectedCommand = connection.CreateCommand();
            connectedCommand.Transaction = transaction;
            connectedCommand.CommandText =
                "SELECT element_id," + BrasaRixProjectStore.EntityJsonExpression(connection, "", true) +
                " FROM links WHERE tail=$id OR head=$id OR tail=$numeric OR head=$numeric LIMIT 10001;";
            connectedCommand.Parameters.AddWithValue("$id", nodeId);
            connectedCommand.Parameters.AddWithValue("$numeric",
                long.TryParse(nodeId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numbertail)
                    ? (object)numbertail : DBNull.Value);
            await using var linkReader = await connectedCommand.ExecuteReaderAsync(token);
            while (await linkReader.ReadAsync(token))
            {
                var key = linkReader.GetString(0);
                if (!edits.TryGetValue(("links", key), out var existing))
                {
                    existing = JsonNode.Parse(linkReader.GetString(1))!;
                    edits[("links", key)] = existing;
                }
                var all = (JsonArray)existing["geometry"]!["coordinates"]!;
                if (nodePositions.TryGetValue(existing["properties"]!["tail"]!.ToString(), out var first))
                    all[0] = first.DeepClone();
                if (nodePositions.TryGetValue(existing["properties"]!["head"]!.ToString(), out var last))
                    all[all.Count - 1] = last.DeepClone();
                BrasaRixProjectStore.RefreshEditedLinkLength(existing);
                if (edits.Count > 10000) throw new InvalidDataException(
                    "This edit exceeds the 10,000-element transaction limit.");
            }
        }
        // Transit propagation runs after all positions are settled. It sees the whole edit set
        // along with each moved stop's previous and new coordinates.
        await BrasaRixProjectStore.PropagateTransitStopMovesAsync(connection, transaction, edits, stopMoves, token);
        // Each dictionary entry becomes one upsert, so an element reached by several paths is
        // written once, in its last assembled state.
        return edits.Select(item => new PendingEntityMutation(
            "upsert",
            item.Key.Collection,
            item.Key.ElementId,
            JsonSerializer.SerializeToElement(item.Value))).ToList();
    }
}

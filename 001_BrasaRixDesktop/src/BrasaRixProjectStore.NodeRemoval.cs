/*
 * Turns a request to delete one road-network node into link edits that join the roads meeting
 * there, so the node can go without leaving a gap. ExpandNodeChangesAsync first refuses when the
 * node carries traffic-control tags, is referenced from the stops, zones or signals tables, or
 * appears in a turn restriction, reading everything inside the caller's transaction. It then pairs
 * each link arriving at the node with the link continuing away from it, emitting a merged-link
 * upsert and a partner delete, followed by the node delete itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
namespace BrasaRix.Desktop
{
    internal static partial class BrasaRixProjectStore
    {
        /// <summary>
        /// Precondition: changes holds exactly one node delete, and any other batch throws. Returns
        /// changes unchanged when no link touches the node.
        /// </summary>
        private static async Task<List<PendingEntityMutation>> ExpandNodeChangesAsync(
            SqliteConnection db,
            SqliteTransaction transaction,
            List<PendingEntityMutation> changes,
            CancellationToken token)
        {
            if (changes.Count != 1 || changes[0].Collection != "nodes" || changes[0].Operation != "delete")
                throw new InvalidDataException("Select one node to remove and join its roads.");
            var removal = changes[0];
            // The node may be stored as text or as an integer; when ElementId is not a number,
            // DBNull makes the numeric comparison never match.
            object numericId = long.TryParse(removal.ElementId, out var n) ? n : DBNull.Value;
            var node = await ReadMutationTargetAsync(db, transaction, "nodes", removal.ElementId, token);
            if (node is null) throw new InvalidDataException("The selected network element no longer exists.");
            var nodeProperties = JsonNode.Parse(node.Value.Item4)!;
            var nodeOsm = nodeProperties["properties"]?["osm"];
            var nodeHighway = nodeOsm?["highway"]?.ToString();
            // Signal, stop and give-way highway tags, or any traffic_calming tag, block the join
            // just as a signals row does below.
            if (nodeHighway is "traffic_signals" or "stop" or "give_way" || nodeOsm?["traffic_calming"] is not null)
                throw new InvalidDataException("This node carries traffic controls. Update those controls before joining its roads.");
            foreach (var table in new[] { "stops", "zones", "signals" })
            {
                await using var command = db.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = $"SELECT 1 FROM {table} WHERE node=$id OR node=$numeric LIMIT 1";
                command.Parameters.AddWithValue("$id", removal.ElementId);
                command.Parameters.AddWithValue("$numeric", numericId);
                if (await command.ExecuteScalarAsync(token) is not null)
                    throw new InvalidDataException(table == "stops"
                        ? "This node belongs to a public transport stop. Move or remove that stop first."
                        : table == "zones"
                            ? "This node belongs to a zone centroid. Move or remove that centroid first."
                            : "This node carries traffic controls. Update those controls before joining its roads.");
            }
            await using var usage = db.CreateCommand();
            usage.Transaction = transaction;
            // Turn endpoints may sit at top level or under properties; COALESCE prefers the
            // top-level value and CAST lets numeric ids compare with the text id.
            usage.CommandText = @"SELECT 1 FROM turns WHERE
  CAST(COALESCE(json_extract(json,'$.from'),json_extract(json,'$.properties.from')) AS TEXT)=$id OR
  CAST(COALESCE(json_extract(json,'$.via'),json_extract(json,'$.properties.via')) AS TEXT)=$id OR
  CAST(COALESCE(json_extract(json,'$.to'),json_extract(json,'$.properties.to')) AS TEXT)=$id LIMIT 1";
            usage.Parameters.AddWithValue("$id", removal.ElementId);
            if (await usage.ExecuteScalarAsync(token) is not null)
                throw new InvalidDataException("This node is used by a turn restriction. Update that restriction before joining its roads.");
            var roads = new List<JsonNode>();
            await using (var read = db.CreateCommand())
            {
                read.Transaction = transaction;
                // LIMIT 5 is enough to detect more than four links: a fifth row makes the count
                // fail the 2-or-4 check below.
                read.CommandText = $"SELECT {EntityJsonExpression(db, "", true)} FROM links WHERE tail=$id OR head=$id OR tail=$numeric OR head=$numeric LIMIT 5";
                read.Parameters.AddWithValue("$id", removal.ElementId);
                read.Parameters.AddWithValue("$numeric", numericId);
                await using var reader = await read.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token)) roads.Add(JsonNode.Parse(reader.GetString(0))!);
            }
            if (roads.Count == 0)
                return changes;
            // Example: a two-way street A–N–B stored as A→N, N→A, N→B, B→N gives ids {A, B},
            // inbound {A→N, B→N} and outbound {N→A, N→B}; a one-way A→N, N→B gives one of each.
            var ids = roads.SelectMany(road => new[] { Str(road, "tail"), Str(road, "head") })
                .Where(id => id != removal.ElementId)
                .Distinct(StringComparer.Ordinal).ToArray();
            var inbound = roads.Where(road => Str(road, "tail") != removal.ElementId).ToArray();
            var outbound = roads.Where(road => Str(road, "head") != removal.ElementId).ToArray();
            // Exactly two far ends with two or four links means a one-way or two-way pass-through;
            // a branching node, a single neighbour or three links stop here.
            if (ids.Length != 2 || roads.Count is not (2 or 4) || inbound.Length != outbound.Length)
                throw new InvalidDataException("This node is a junction or a road end. Its roads cannot be joined automatically.");
            var mutation = new List<PendingEntityMutation>();
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var first in inbound)
            {
                // The partner is the outbound link that does not lead back to where the inbound
                // one started, so A→N pairs with N→B. The used set stops two inbound links
                // claiming one partner.
                var matches = outbound.Where(road => Str(road, "head") != Str(first, "tail")).ToArray();
                if (matches.Length != 1 || !used.Add(Str(matches[0], "id")))
                    throw new InvalidDataException("This node has ambiguous road directions. Its roads cannot be joined automatically.");
                var second = matches[0];
                if (!CompatibleRoadProperties(first, second))
                    throw new InvalidDataException("The roads have different attributes or access rules. They cannot be joined automatically.");
                var joined = first.DeepClone();
                var coordinates = joined["geometry"]!["coordinates"]!.AsArray();
                var secondCoordinates = second["geometry"]!["coordinates"]!.AsArray();
                // Drop the second link's first point when it repeats the first link's last point,
                // so the joined line has no doubled vertex.
                var skip = JsonNode.DeepEquals(coordinates[^1], secondCoordinates[0]) ? 1 : 0;
                foreach (var coordinate in secondCoordinates.Skip(skip)) coordinates.Add(coordinate!.DeepClone());
                joined["properties"]!["head"] = second["properties"]!["head"]!.DeepClone();
                // Links produced by an earlier join contribute their recorded sources, so the list
                // stays flat instead of nesting.
                var sources = new JsonArray();
                foreach (var source in new[] { first, second })
                    if (source["properties"]?["merged_source_features"] is JsonArray part)
                        foreach (var item in part) sources.Add(item!.DeepClone());
                    else sources.Add(source.DeepClone());
                joined["properties"]!["merged_source_features"] = sources;
                RefreshEditedLinkLength(joined);
                // The merged link keeps the first link's id and attributes; the node delete is
                // appended after every pair's link edits.
                mutation.Add(new("upsert", "links", Str(first, "id"), JsonSerializer.SerializeToElement(joined)));
                mutation.Add(new("delete", "links", Str(second, "id"), null));
            }
            mutation.Add(removal);
            return mutation;
        }
    }
}

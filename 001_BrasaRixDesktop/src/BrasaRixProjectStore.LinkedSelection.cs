/*
 * Gathers, from a read-only project database, every map element that an edit to the caller's
 * selection would touch, expanding that selection through its dependencies. It loads the selected
 * identities for each editable collection. It then adds the transit routes that use a selected
 * segment, their reverse routes, each route's segments and stops, the nodes of stops and zones,
 * the endpoints of links, and the links that coincide with each selected link. All reads share one
 * transaction and start only after the stored revision matches the caller's, so the set comes from
 * a single state.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Returns ok, the revision and, for each editable collection, the gathered element JSON. It
    /// throws on a stale revision, on a non-array or over-long selection, or when a required
    /// element is missing.
    /// </summary>
    internal static async Task<object?> ApplyModelMutationsAsync(
        string projectPath, int expectedRevision, JsonElement arguments,
        CancellationToken token = default)
    {
        string directory = ResolveProjectDirectory(projectPath);
        await using var connection = OpenConnection(
            Path.Combine(directory, DatabaseFileName), SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(token);
        using var transaction = connection.BeginTransaction();

        ProjectState state = await ReadStateAsync(connection, token, transaction);
        // A selection made against an older state is rejected rather than expanded against data
        // the caller never saw.
        if (state.Revision != expectedRevision)
            throw new InvalidOperationException("The project changed. Select the elements again.");

        // There is one id-keyed map per editable collection, so repeated ids collapse into one
        // entry. The code below indexes line_segments, transit_routes, stops, zones, nodes and
        // links directly, so each must be among these names or a KeyNotFoundException follows.
        var mutable = EditableMapCollections
            .ToDictionary(name => name, _ => new Dictionary<string, JsonNode?>(StringComparer.Ordinal),
                StringComparer.Ordinal);

        foreach (var (collection, values) in mutable)
        {
            // A collection absent from the arguments stays empty but still appears in the result.
            if (!arguments.TryGetProperty(collection, out JsonElement identities))
                continue;
            // The 10,000 cap applies to each collection separately; a value that is not an array
            // gets the same message.
            if (identities.ValueKind != JsonValueKind.Array || identities.GetArrayLength() > 10000)
                throw new InvalidDataException("Select at most 10,000 map elements.");
            foreach (JsonElement identity in identities.EnumerateArray())
            {
                // A JSON null yields null and is rejected here; a number or object makes GetString
                // throw InvalidOperationException instead.
                string id = identity.GetString()
                    ?? throw new InvalidDataException("An element identity is required.");
                var item = await ReadMutationTargetAsync(
                    connection, transaction, collection, id, token);
                if (item is null)
                    throw new InvalidDataException("The selected network element no longer exists.");
                values[id] = JsonNode.Parse(item.Value.Json);
            }
        }

        // Only the segments selected by the caller are used to find routes; segments added from
        // routes further down are not searched again.
        foreach (string segment in mutable["line_segments"].Keys.ToArray())
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // json_each unpacks each route's segments array, and the CAST lets both numeric and
            // string ids match the text parameter. DISTINCT keeps a route from repeating when it
            // lists the same segment twice.
            command.CommandText =
                "SELECT DISTINCT route.element_id," +
                EntityJsonExpression(connection, "route", includeNode: true) +
                " FROM transit_routes route," +
                "json_each(json_extract(route.json,'$.properties.segments')) part " +
                "WHERE CAST(part.value AS TEXT)=$id";
            command.Parameters.AddWithValue("$id", segment);
            await using var routes = await command.ExecuteReaderAsync(token);
            while (await routes.ReadAsync(token))
                mutable["transit_routes"][routes.GetString(0)] = JsonNode.Parse(routes.GetString(1));
        }
        // The dictionary is copied to an array first because the loop adds to it; reverse routes
        // found here are not searched for their own reverses.
        foreach (JsonNode route in mutable["transit_routes"].Values.ToArray())
            foreach (JsonNode reverse in await ReadReverseTransitRoutesAsync(
                connection, transaction, route, token))
                mutable["transit_routes"][reverse["properties"]!["id"]!.ToString()] = reverse;
        foreach (JsonNode route in mutable["transit_routes"].Values.ToArray())
        {
            foreach (JsonNode? segmentId in route["properties"]?["segments"] as JsonArray
                ?? new JsonArray())
            {
                string id = segmentId!.ToString();
                var segment = await ReadMutationTargetAsync(
                    connection, transaction, "line_segments", id, token);
                // A missing segment is skipped, while a missing stop below aborts the whole call.
                if (segment is not null)
                    mutable["line_segments"][id] = JsonNode.Parse(segment.Value.Json);
            }
            foreach (JsonNode? stopId in route["properties"]?["stops"] as JsonArray
                ?? new JsonArray())
            {
                string id = stopId!.ToString();
                if (mutable["stops"].ContainsKey(id))
                    continue;
                var stop = await ReadMutationTargetAsync(connection, transaction, "stops", id, token);
                if (stop is null)
                    throw new InvalidDataException("A line refers to a missing stop or segment.");
                mutable["stops"][id] = JsonNode.Parse(stop.Value.Json);
            }
        }

        // A stop or zone with no node, or an empty one, needs nothing further.
        foreach (JsonNode stopOrZone in mutable["stops"].Values
            .Concat(mutable["zones"].Values))
        {
            string? nodeId = stopOrZone["properties"]?["node"]?.ToString();
            if (string.IsNullOrEmpty(nodeId) || mutable["nodes"].ContainsKey(nodeId))
                continue;
            var node = await ReadMutationTargetAsync(connection, transaction, "nodes", nodeId, token);
            if (node is null)
                throw new InvalidDataException("The selected element has a missing node.");
            mutable["nodes"][nodeId] = JsonNode.Parse(node.Value.Json);
        }

        // Only links present at this point are expanded; coinciding links added inside the loop
        // are not scanned again.
        foreach (JsonNode link in mutable["links"].Values.ToArray())
        {
            JsonNode properties = link["properties"]!;
            foreach (string end in new[] { "tail", "head" })
            {
                string id = properties[end]!.ToString();
                if (mutable["nodes"].ContainsKey(id))
                    continue;
                var node = await ReadMutationTargetAsync(connection, transaction, "nodes", id, token);
                if (node is null)
                    throw new InvalidDataException("The selected road has a missing endpoint.");
                mutable["nodes"][id] = JsonNode.Parse(node.Value.Json);
            }

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // This matches links between the same two endpoints in either direction. It compares
            // both text and integer forms because stored tail and head values may have either
            // type.
            command.CommandText =
                "SELECT element_id," +
                EntityJsonExpression(connection, "", includeNode: true) +
                " FROM links WHERE " +
                "((tail=$head OR tail=$headNumber) AND (head=$tail OR head=$tailNumber)) OR " +
                "((tail=$tail OR tail=$tailNumber) AND (head=$head OR head=$headNumber)) LIMIT 257";
            command.Parameters.AddWithValue("$tail", properties["tail"]!.ToString());
            command.Parameters.AddWithValue("$head", properties["head"]!.ToString());
            // An id that does not parse binds NULL, and an equality with NULL is never true in
            // SQL, so only the text comparison can then match.
            command.Parameters.AddWithValue("$tailNumber",
                long.TryParse(properties["tail"]!.ToString(), out long tailNumber)
                    ? tailNumber : DBNull.Value);
            command.Parameters.AddWithValue("$headNumber",
                long.TryParse(properties["head"]!.ToString(), out long headNumber)
                    ? headNumber : DBNull.Value);
            await using var reader = await command.ExecuteReaderAsync(token);
            // Each coordinate is cloned because a JsonNode can have only one parent. The original
            // geometry stays unchanged for the forward comparison.
            JsonArray reverseCoordinates = new(link["geometry"]!["coordinates"]!.AsArray().Reverse()
                .Select(x => x!.DeepClone()).ToArray());
            while (await reader.ReadAsync(token))
            {
                JsonNode other = JsonNode.Parse(reader.GetString(1))!;
                // Shared endpoints alone are not enough: the geometry must equal this link's
                // coordinates, either forwards or reversed. The selected link itself matches and
                // is simply stored again under its own id.
                if (JsonNode.DeepEquals(other["geometry"]?["coordinates"], reverseCoordinates)
                    || JsonNode.DeepEquals(other["geometry"]?["coordinates"],
                        link["geometry"]?["coordinates"]))
                    mutable["links"][reader.GetString(0)] = other;
                // The count covers the whole links map, so the 256 limit spans all gathered links
                // and not only this query. LIMIT 257 still returns enough rows for this check to
                // fire.
                if (mutable["links"].Count > 256)
                    throw new InvalidDataException("The selected location has too many coincident roads.");
            }
        }

        var result = new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["revision"] = state.Revision
        };
        // Every editable collection is returned, including empty ones.
        foreach (var (collection, values) in mutable)
            result[collection] = values.Values;
        return result;
    }

}

/*
 * Reads and writes single map entities inside a caller's SQLite transaction. Some collections are
 * kept as one JSON array in a project_fields row, and others as typed tables with linked
 * spatial_entities and spatial_index rows. Deletes go to the inline array path or to an ordered
 * multi-table delete, and upserts are handed to ApplyEntityMutationAsync. Helpers compute next
 * ordinals, register catalog entries, recompute per-collection counts and bounds, and check
 * GeoJSON geometry before edits and link-length updates. Two read-only loaders build JSON
 * snapshots for LUTI and matrix demand inputs and throw if the stored revision differs from the
 * one the caller expects.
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

/// <summary>
/// Stores a project as SQLite collections with typed map rows and a durable
/// geometry index.
/// </summary>
internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Loads the whole array for an inline collection from the project_fields row named after it.
    /// When no row exists, the scalar is null and an empty array is used. Stored JSON that is not
    /// an array throws InvalidDataException.
    /// </summary>
    private static async Task<JsonArray> ReadInlineMapCollectionAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string collection, CancellationToken token)
    {
        await using var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = "SELECT json FROM project_fields WHERE name=$name";
        read.Parameters.AddWithValue("$name", collection);
        var value = (string?)await read.ExecuteScalarAsync(token) ?? "[]";
        return JsonNode.Parse(value) as JsonArray ?? throw new InvalidDataException(
            "The map collection is not an array.");
    }

    /// <summary>
    /// Changes one entity in an inline collection by reading the full array, editing it in memory
    /// and writing the whole array back. A null entity removes the match, a non-null one replaces
    /// it or is appended. When the id is absent and the entity is null, the unchanged array is
    /// still written.
    /// </summary>
    private static async Task WriteInlineMapEntityAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string collection, string id, JsonElement? entity,
        CancellationToken token)
    {
        var flattened = await ReadInlineMapCollectionAsync(
            connection, transaction, collection, token);
        var items = flattened.ToList();
        // An item matches on properties.id or on a top-level id. FindIndex stops at the first
        // match, so later duplicates are left untouched.
        int existing = items.FindIndex(item =>
            item?["properties"]?["id"]?.ToString() == id
            || item?["id"]?.ToString() == id);
        // Parsing the raw text gives a new node that does not belong to the JsonElement's
        // document, so it can be inserted into the array.
        var node = entity is null ? null : JsonNode.Parse(entity.Value.GetRawText());
        if (existing < 0) { if (node is not null) flattened.Add(node); }
        else if (node is null) flattened.RemoveAt(existing);
        else flattened[existing] = node;
        await using var write = connection.CreateCommand();
        write.Transaction = transaction;
        // A new row takes one past the largest ordinal in project_fields, or 0 when the table is
        // empty (-1 + 1). On a name conflict only json is replaced and the existing ordinal is
        // kept.
        write.CommandText = """
            INSERT INTO project_fields(name,ordinal,json) VALUES($name,(SELECT COALESCE(MAX(ordinal),-1)+1 FROM project_fields),$json)
            ON CONFLICT(name) DO UPDATE SET json=excluded.json
            """;
        write.Parameters.AddWithValue("$name", collection);
        write.Parameters.AddWithValue("$json", flattened.ToJsonString());
        await write.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Finds a typed-table row whose element_id or internal_id equals the given id, or returns
    /// null. If several rows match, only the first one read is returned. The table name cannot be a
    /// parameter, so it is quoted into the SQL.
    /// </summary>
    private static async Task<MutationTarget?>
        ReadMutationTargetAsync(SqliteConnection connection,
            SqliteTransaction transaction, string collection, string elementId,
            CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            SELECT element_id,ordinal,entity_revision,{EntityJsonExpression(connection)}
            FROM {QuoteIdentifier(collection)}
            WHERE element_id=$id OR internal_id=$id;
            """;
        command.Parameters.AddWithValue("$id", elementId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        // The reader's column order follows the SELECT: id, ordinal, revision, then the entity
        // JSON expression.
        return new MutationTarget(reader.GetString(0), reader.GetInt32(1), reader.GetInt64(2),
            reader.GetString(3));
    }

    private static async Task DeleteMutationTargetAsync(SqliteConnection connection,
        SqliteTransaction transaction, string collection, string internalId,
        CancellationToken cancellationToken = default)
    {
        // Inline collections have no typed table or spatial rows, so deleting there means
        // rewriting the array without the entity.
        if (InlineMapCollections.Contains(collection, StringComparer.Ordinal))
        {
            await WriteInlineMapEntityAsync(connection, transaction, collection,
                internalId, null, cancellationToken);
            return;
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The spatial_index rows are found through spatial_entities, so they must be deleted
        // first. If the order were reversed, the subquery would find nothing and the index rows
        // would remain.
        command.CommandText = $"""
            DELETE FROM spatial_index WHERE spatial_id IN (
              SELECT spatial_id FROM spatial_entities WHERE collection_name=$collection AND internal_id=$internalId
            );
            DELETE FROM spatial_entities WHERE collection_name=$collection AND internal_id=$internalId;
            DELETE FROM {QuoteIdentifier(collection)} WHERE internal_id=$internalId;
            """;
        command.Parameters.AddWithValue("$collection", collection);
        command.Parameters.AddWithValue("$internalId", internalId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Passes straight through to the shared entity writer, forwarding the anonymous flag
    /// unchanged.
    /// </summary>
    private static async Task UpsertMutationTargetAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        PendingEntityMutation mutation,
        (string Id, int Ordinal, long Revision, string Json)? existing,
        CancellationToken cancellationToken, bool anonymous = false)
    {
        // One writer for single entities: the typed row, its codec columns and its spatial rows
        // (BrasaRixProjectStore.EntityWriter.cs).
        await ApplyEntityMutationAsync(connection, transaction, mutation, existing, anonymous, cancellationToken);
    }

    /// <summary>
    /// Returns one past the table's highest ordinal. For example, an empty table gives -1 + 1 = 0,
    /// and a maximum of 7 gives 8. Convert accepts the 64-bit integer that SQLite returns.
    /// </summary>
    private static async Task<int> ReadNextOrdinalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string collection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT COALESCE(MAX(ordinal),-1)+1 FROM {QuoteIdentifier(collection)};";
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static async Task EnsureCollectionCatalogEntryAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string collection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The new ordinal is one past the largest in both project_fields and collection_catalog,
        // so the two tables never hand out the same number. The literal -1 row makes the result 0
        // when both are empty. INSERT OR IGNORE leaves an entry that already exists as it is.
        command.CommandText = """
            INSERT OR IGNORE INTO collection_catalog(name,ordinal,value_kind)
            SELECT $name,
              MAX(ordinal)+1,
              $kind
            FROM (
              SELECT ordinal FROM project_fields
              UNION ALL
              SELECT ordinal FROM collection_catalog
              UNION ALL
              SELECT -1 AS ordinal
            )
            """;
        command.Parameters.AddWithValue("$name", collection);
        // The indexer throws KeyNotFoundException for a collection name missing from
        // ModelCollections.
        command.Parameters.AddWithValue("$kind", ModelCollections[collection]);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task RebuildCollectionStatisticAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string collection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // entity_count counts the typed table, and the spatial count and bounds come from this
        // collection's spatial_entities joined to spatial_index. Through the LEFT JOIN, entities
        // without an index row add nothing to COUNT(spatial_id), and MIN/MAX skip NULLs. With no
        // spatial entities, the aggregate still yields one row with a count of 0 and NULL bounds.
        // INSERT OR REPLACE overwrites the earlier statistics.
        command.CommandText = $"""
            INSERT OR REPLACE INTO collection_statistics(
              collection_name,entity_count,spatial_entity_count,min_x,min_y,max_x,max_y
            )
            SELECT $collection,
              (SELECT COUNT(*) FROM {QuoteIdentifier(collection)}),
              COUNT(spatial.spatial_id),MIN(spatial.min_x),MIN(spatial.min_y),MAX(spatial.max_x),MAX(spatial.max_y)
            FROM spatial_entities AS indexed
            LEFT JOIN spatial_index AS spatial ON spatial.spatial_id=indexed.spatial_id
            WHERE indexed.collection_name=$collection;
            """;
        command.Parameters.AddWithValue("$collection", collection);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Widens the running dirty box by the entity's bounds and creates the box on first use.
    /// Entities without readable bounds leave it unchanged, so it can stay null.
    /// </summary>
    private static void IncludeDirtyBounds(
        string json, ref CoordinateBounds? dirtyBounds)
    {
        using var document = JsonDocument.Parse(json);
        if (!TryReadSpatialBounds(document.RootElement, out var bounds)) return;
        dirtyBounds ??= new CoordinateBounds();
        dirtyBounds.Include(bounds.West, bounds.South);
        dirtyBounds.Include(bounds.East, bounds.North);
    }

    /// <summary>
    /// Checks a GeoJSON geometry and returns its coordinates array. nodes accepts only Point and
    /// links only LineString. Any failure throws InvalidDataException.
    /// </summary>
    private static JsonArray RequireEditableGeometry(JsonNode entity,
        string collection)
    {
        var geometry = entity["geometry"];
        string? type = geometry?["type"]?.GetValue<string>();
        if (geometry?["coordinates"] is not JsonArray coordinates
            || type is not ("Point" or "MultiPoint" or "LineString"
                or "MultiLineString" or "Polygon" or "MultiPolygon")
            || (collection == "nodes" && type != "Point")
            || (collection == "links" && type != "LineString"))
            throw new InvalidDataException("A valid spatial geometry is required.");
        int vertices = 0;
        // An array of two or more items whose first item is a scalar counts as a position. All its
        // ordinates must be finite numbers, with longitude within ±180 and latitude within ±90.
        // Any other array must be non-empty and hold only arrays, so [5] is rejected as invalid
        // coordinates. The vertex counter is shared across the whole recursion, so the 100,000
        // limit applies to the geometry as a whole.
        void Validate(JsonArray value)
        {
            if (value.Count >= 2 && value[0] is JsonValue)
            {
                if (value.Any(item => item is not JsonValue number
                        || !number.TryGetValue<double>(out double ordinate)
                        || !double.IsFinite(ordinate))
                    || Math.Abs(value[0]!.GetValue<double>()) > 180
                    || Math.Abs(value[1]!.GetValue<double>()) > 90)
                    throw new InvalidDataException(
                        "Enter valid longitude/latitude coordinates.");
                if (++vertices > 100_000)
                    throw new InvalidDataException(
                        "The geometry exceeds 100,000 vertices.");
                return;
            }
            if (value.Count == 0) throw new InvalidDataException(
                "The geometry is empty.");
            foreach (var item in value)
            {
                if (item is not JsonArray child)
                    throw new InvalidDataException("Invalid geometry coordinates.");
                Validate(child);
            }
        }
        Validate(coordinates);
        // For a LineString each item of coordinates is a position, so fewer than two items means
        // fewer than two vertices.
        if (type == "LineString" && coordinates.Count < 2)
            throw new InvalidDataException(
                "A line needs at least two vertices.");
        // Polygon coordinates are already rings, MultiPolygon rings are flattened across polygons,
        // and other types have no rings to check.
        var rings = type == "Polygon"
            ? coordinates.OfType<JsonArray>()
            : type == "MultiPolygon"
                ? coordinates.OfType<JsonArray>()
                    .SelectMany(polygon => polygon.OfType<JsonArray>())
                : Array.Empty<JsonArray>();
        foreach (var ring in rings)
        {
            // A closed triangle needs four positions with the last equal to the first, for example
            // [[0,0],[1,0],[0,1],[0,0]].
            if (ring.Count < 4
                || !JsonNode.DeepEquals(ring[0], ring[^1]))
                throw new InvalidDataException(
                    "A polygon needs a closed ring with at least three vertices.");
        }
        return coordinates;
    }

    /// <summary>
    /// Recomputes the link's leng property in metres from its checked vertices, taking the first
    /// two ordinates of each position as longitude and latitude. The properties object must already
    /// exist. Zero length, for example when all vertices coincide, throws.
    /// </summary>
    private static void RefreshEditedLinkLength(JsonNode link)
    {
        double metres = PathLengthMeters(RequireEditableGeometry(link, "links")
            .Select(point => (point[0]!.GetValue<double>(),
                point[1]!.GetValue<double>())).ToArray());
        if (metres <= 0d)
            throw new InvalidDataException(
                "A link must have positive length.");
        link["properties"]!["leng"] = metres;
    }

    /// <summary>
    /// Reads one coherent logical JSON surface for Existing LUTI Model.
    /// </summary>
    internal static async Task<JsonElement> ReadLutiSourceAsync(
        string projectPath, long revision)
    {
        // Opens the database read-only and does every read in one transaction, so the revision
        // check and the collection reads see the same state.
        var identity = await InspectAsync(projectPath);
        using var connection = OpenConnection(
            identity.DatabasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        if ((await ReadStateAsync(connection, transaction: transaction)).Revision !=
            revision)
            throw new InvalidOperationException("The source project changed.");
        var root = new JsonObject();
        // Only these four collections are included; the others are left out of the LUTI surface.
        foreach (string collection in new[] { "nodes", "links", "zones", "ltyps" })
            root[collection] = await ReadCollectionAsync(connection,
                collection, ModelCollections[collection],
                transaction: transaction);
        using (var gate = connection.CreateCommand())
        {
            gate.Transaction = transaction;
            // The flag is true when either turns or restrictions has at least one row.
            gate.CommandText =
                "SELECT (SELECT COUNT(*) FROM turns)+(SELECT COUNT(*) FROM restrictions)";
            root["hasTurnRestrictions"] =
                Convert.ToInt64(gate.ExecuteScalar()) > 0;
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT json FROM project_fields WHERE name='infos'";
        // A missing infos row becomes an empty object.
        root["infos"] = JsonNode.Parse(command.ExecuteScalar()
                as string ?? "{}");
        return JsonSerializer.SerializeToElement(root);
    }

    internal static async Task<BrasaRixProjectSnapshot>
        LoadMatrixDemandSourceAsync(
        string projectPath, long expectedRevision)
    {
        // The database path is built straight from the project directory, and the resolved
        // directory and path are returned in the snapshot.
        string directory = ResolveProjectDirectory(projectPath);
        string databasePath = Path.Combine(directory, DatabaseFileName);
        await using var connection = OpenConnection(
            databasePath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        var state = await ReadStateAsync(connection,
            transaction: transaction);
        if (state.Revision != expectedRevision)
            throw new InvalidOperationException(
                "The project changed before demand inputs were read.");
        var root = new JsonObject();
        await using (var fields = connection.CreateCommand())
        {
            fields.Transaction = transaction;
            fields.CommandText =
                "SELECT name,json FROM project_fields ORDER BY ordinal";
            await using var reader = await fields.ExecuteReaderAsync();
            // Fields are added in ordinal order. Collection reads below overwrite any field with
            // the same name.
            while (await reader.ReadAsync())
            {
                root[reader.GetString(0)] =
                    JsonNode.Parse(reader.GetString(1));
            }
        }
        foreach (var pair in ModelCollections)
        {
            string name = pair.Key;
            string kind = pair.Value;
            if (name != "odmxs")
            {
                root[name] = await ReadCollectionAsync(connection,
                    name, kind, transaction: transaction);
                continue;
            }

            // Matrices are keyed by element_id and loaded without their pairs and matrix members,
            // so large demand data is not parsed here.
            var matrices = new JsonObject();
            await using (var fields = connection.CreateCommand())
            {
                fields.Transaction = transaction;
                string strip = EntityJsonExpression(connection, "", true);
                fields.CommandText = $"""
                    SELECT element_id,json_remove({strip},'$.pairs','$.matrix'),
                      json_array_length(json_extract({strip},'$.pairs')),
                      json_type({strip},'$.matrix'),json_type({strip},'$.pairs')
                    FROM {QuoteIdentifier(name)} ORDER BY ordinal
                    """;
                await using var reader = await fields.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var odm = JsonNode.Parse(reader.GetString(1))!.AsObject();
                    // A matrix counts as empty only when pairs is an array of length 0, matrix is
                    // absent, and name is the only other key. For example, {name:"A",pairs:[]}
                    // passes. Any other matrix is accepted only when model.osm_workflow is
                    // "network_first_v1", and otherwise an exception stops the load.
                    if (!(!reader.IsDBNull(2) && reader.GetInt64(2) == 0
                        && !reader.IsDBNull(4)
                        && reader.GetString(4) == "array"
                        && reader.IsDBNull(3)
                        && odm.All(property => property.Key == "name")))
                    {
                        if (odm["model"]?["osm_workflow"]?.GetValue<string>()
                            != "network_first_v1")
                        {
                            throw new InvalidOperationException(
                                "Existing external demand must be preserved and " +
                                "remapped explicitly before rebuilding.");
                        }
                    }
                    // A matrix with zero pairs and no nativeMatrix gets an empty pairs array back.
                    // Every other matrix keeps pairs and matrix removed.
                    if (!reader.IsDBNull(2) && reader.GetInt64(2) == 0
                        && odm["nativeMatrix"] is null)
                    {
                        odm["pairs"] = new JsonArray();
                    }
                    matrices[reader.GetString(0)] = odm;
                }
                root[name] = matrices;
            }
        }
        // The snapshot carries the revision checked above, so a later write can detect changes
        // made after this read.
        return new BrasaRixProjectSnapshot(
            directory,
            databasePath,
            state.ProjectId,
            state.Name,
            state.Revision,
            JsonSerializer.SerializeToElement(root));
    }
}

/*
 * Tests the incremental edit path of the project store and render cache from start to finish on a
 * new project holding two nodes. One batch updates n1, deletes n2 and inserts n3. The test then
 * checks the new revision, the incremental tile cache, the dirty extent, row identity, statistics
 * and the search table. It then checks that a batch with a missing delete target rolls back, and
 * that reusing the older revision is rejected. Each step relies on the state left by the steps
 * before it, and the first unmet expectation throws InvalidOperationException.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class IncrementalProjectChangesTests
{
    internal static async Task RunAsync(string parentPath)
    {
        var projectPath = Path.Combine(parentPath, "incremental-project");
        using var initial = JsonDocument.Parse("""
{
  "infos":{"name":"Incremental project"},
  "nodes":[
    {"type":"Feature","properties":{"id":"n1","name":"First"},"geometry":{"type":"Point","coordinates":[12.4,41.8]}},
    {"type":"Feature","properties":{"id":"n2","name":"Second"},"geometry":{"type":"Point","coordinates":[12.5,41.9]}}
  ],
  "links":[],"zones":[],"paths":[],"turns":[],"cells":[],"buildings":[],"stops":[],
  "transit_routes":[],"line_segments":[],"lanes":[],"signals":[],"restrictions":[],"connectors":[],
  "ltyps":{},"users":{},"odmxs":{},"tpros":{},"tsys":{},"modes":{}
}
""");
        var created = await BrasaRixProjectStore.CreateAsync(
            projectPath, "incremental-1", "Incremental project", initial.RootElement);
        // The full cache built here for the first revision is the base that the incremental cache
        // must later name in BaseRevision.
        await BrasaRixRenderCache.PrepareAsync(projectPath);
        // Records n1 before the batch so its internal id and entity revision can be compared after
        // the update.
        var original = ReadRow(created.DatabasePath, "nodes", "n1");
        using var changes = JsonDocument.Parse("""
[
  {"operation":"upsert","collection":"nodes","elementId":"n1","entity":{"type":"Feature","properties":{"id":"n1","name":"First updated"},"geometry":{"type":"Point","coordinates":[12.45,41.85]}}},
  {"operation":"delete","collection":"nodes","elementId":"n2"},
  {"operation":"upsert","collection":"nodes","elementId":"n3","entity":{"type":"Feature","properties":{"id":"n3","name":"Third"},"geometry":{"type":"Point","coordinates":[12.6,42.0]}}}
]
""");
        // The other rebuild flags are off, so tiles come only from the separate
        // PrepareIncrementalAsync call that consumes result.RenderChanges.
        var result = await BrasaRixProjectStore.ApplyEntityMutationsAsync(
            projectPath, created.Revision, changes.RootElement,
            rewriteArtifacts: false, prepareRenderCache: false,
            rebuildQueryIndex: false, prepareSearchIndexes: true);
        var tileCache = await BrasaRixRenderCache.PrepareIncrementalAsync(
            projectPath, created.Revision, result.RenderChanges)
            ?? throw new InvalidOperationException("Incremental rendering cache was not created.");
        if (tileCache.Revision != result.Project.Revision
            || tileCache.BaseRevision != created.Revision)
            throw new InvalidOperationException(
                "Incremental rendering cache does not reference the preceding revision.");
        using (var cache = BrasaRixRenderCache.Open(
                   projectPath, result.Project.Revision)
               ?? throw new InvalidOperationException(
                   "Incremental rendering cache cannot be opened."))
        {
            // Obsolete means the old n1 position or the deleted n2 point still appears in its
            // tile.
            var obsolete = await ContainsPointAsync(cache, 12.4, 41.8)
                || await ContainsPointAsync(cache, 12.5, 41.9);
            // The current geometry is probed only when nothing obsolete was found, so one failed
            // probe is enough to throw.
            var current = !obsolete
                && await ContainsPointAsync(cache, 12.45, 41.85)
                && await ContainsPointAsync(cache, 12.6, 42.0);
            if (obsolete || !current)
                throw new InvalidOperationException(
                    "Incremental rendering cache retained deleted geometry or lost current geometry.");
        }
        // The three operations must count as three changed entities in a single revision step, and
        // nodes must be the only changed collection.
        if (result.Project.Revision != created.Revision + 1
            || result.ChangedEntities != 3
            || !result.ChangedCollections.SequenceEqual(["nodes"]))
            throw new InvalidOperationException(
                "Incremental mutations did not publish one bounded revision.");
        // The extent must cover both the old n1 longitude of 12.4 and the inserted n3 longitude of
        // 12.6, so West must be at most 12.4 and East at least 12.6.
        if (result.DirtyExtent is null
            || result.DirtyExtent.West > 12.4
            || result.DirtyExtent.East < 12.6)
            throw new InvalidOperationException(
                "Incremental mutations did not retain old and new dirty geometry.");
        var updated = ReadRow(created.DatabasePath, "nodes", "n1");
        var inserted = ReadRow(created.DatabasePath, "nodes", "n3");
        // An update keeps the internal id and raises the entity revision by one, an insert starts
        // at revision 1, and the deleted row must be gone.
        if (updated.InternalId != original.InternalId
            || updated.Revision != original.Revision + 1
            || inserted.Revision != 1
            || ReadRowOrNull(created.DatabasePath, "nodes", "n2") is not null)
            throw new InvalidOperationException(
                "Incremental mutation changed stable identity or entity revision semantics.");
        // After the batch, n1 and n3 remain, so the stored count must be 2.
        if (ReadScalar(created.DatabasePath,
                "SELECT entity_count FROM collection_statistics WHERE collection_name='nodes';") != 2)
            throw new InvalidOperationException(
                "Incremental mutation did not refresh collection statistics.");
        using (var connection = BrasaRixProjectStore.OpenConnection(
                   created.DatabasePath, SqliteOpenMode.ReadOnly))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // prepareSearchIndexes was true, yet no nodes_search table may exist once the nodes
            // collection has changed.
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='nodes_search';";
            if (Convert.ToInt32(command.ExecuteScalar()) != 0)
                throw new InvalidOperationException(
                    "A changed collection must not retain a stale search index.");
        }
        // The second operation targets an id that does not exist, so the upsert before it must not
        // persist.
        using var invalid = JsonDocument.Parse("""
[
  {"operation":"upsert","collection":"nodes","elementId":"n1","entity":{"type":"Feature","properties":{"id":"n1","name":"Must roll back"},"geometry":{"type":"Point","coordinates":[0,0]}}},
  {"operation":"delete","collection":"nodes","elementId":"missing"}
]
""");
        try
        {
            await BrasaRixProjectStore.ApplyEntityMutationsAsync(
                projectPath, result.Project.Revision, invalid.RootElement,
                rewriteArtifacts: false, prepareRenderCache: false,
                rebuildQueryIndex: false, prepareSearchIndexes: true);
            // If the call succeeds, this exception's message does not contain the filter text, so
            // it escapes the catch and fails the test.
            throw new InvalidOperationException("An invalid entity batch must fail atomically.");
        }
        catch (InvalidOperationException exception) when (exception.Message.Contains(
                                                              "no longer exists", StringComparison.Ordinal))
        {
        }
        // Durability check: n1 must still hold the name from the first batch, and the project
        // revision must not have moved.
        if (!ReadRow(created.DatabasePath, "nodes", "n1").EntityJson.Contains(
                "First updated", StringComparison.Ordinal)
            || (await BrasaRixProjectStore.InspectAsync(projectPath)).Revision != result.Project.Revision)
            throw new InvalidOperationException("A failed incremental batch changed the durable project.");
        try
        {
            // Reuses the first revision, which is now one behind, and expects an error whose
            // message mentions Reload.
            await BrasaRixProjectStore.ApplyEntityMutationsAsync(
                projectPath, created.Revision, changes.RootElement,
                rewriteArtifacts: false, prepareRenderCache: false,
                rebuildQueryIndex: false, prepareSearchIndexes: true);
            throw new InvalidOperationException("A stale incremental revision must be rejected.");
        }
        catch (InvalidOperationException exception) when (exception.Message.Contains("Reload", StringComparison.Ordinal))
        {
        }
    }

    /// <summary>
    /// Same as ReadRowOrNull, except that a missing row throws.
    /// </summary>
    private static (string InternalId, long Revision, string EntityJson) ReadRow(
        string databasePath, string collection, string elementId) =>
        ReadRowOrNull(databasePath, collection, elementId)
        ?? throw new InvalidOperationException("Expected incremental test row is missing.");

    private static (string InternalId, long Revision, string EntityJson)? ReadRowOrNull(
        string databasePath, string collection, string elementId)
    {
        using var connection = BrasaRixProjectStore.OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        using var command = connection.CreateCommand();
        // The table is named after the collection, and the third column is the entity JSON
        // expression that EntityJsonExpression builds for this connection.
        command.CommandText = $"SELECT internal_id,entity_revision,{
            BrasaRixProjectStore.EntityJsonExpression(connection, "", true)
        } FROM \"{collection}\" WHERE element_id=$id;";
        command.Parameters.AddWithValue("$id", elementId);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? (reader.GetString(0), reader.GetInt64(1), reader.GetString(2))
            : null;
    }

    /// <summary>
    /// Convert.ToInt64 turns a null scalar (no row found) into 0, which fails the statistics check.
    /// </summary>
    private static long ReadScalar(string databasePath, string sql)
    {
        using var connection = BrasaRixProjectStore.OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Projects the point into its zoom-14 Web Mercator tile and reports whether any decoded
    /// segment starts exactly at it.
    /// </summary>
    private static async Task<bool> ContainsPointAsync(
        BrasaRixRenderCache cache, double longitude, double latitude)
    {
        // The latitude is clamped to the Mercator limit so that Tan stays finite near the poles.
        var latitudeRadians = Math.Clamp(latitude, -85.05112878, 85.05112878) * Math.PI / 180d;
        // Example: a longitude of 12.4 gives 192.4 / 360 ≈ 0.5344, and 0.5344 × 16384 ≈ 8756.3,
        // which floors to tileX 8756.
        var normalizedX = (longitude + 180d) / 360d;
        // The standard Mercator y runs from 0 at the north edge to 1 at the south edge, clamped
        // against rounding.
        var normalizedY = Math.Clamp(
            (1d - Math.Asinh(Math.Tan(latitudeRadians)) / Math.PI) / 2d, 0d, 1d);
        const int zoom = 14;
        const int tilesPerAxis = 1 << zoom;
        // The clamp keeps a longitude of exactly 180 (normalizedX of 1) on the last tile instead
        // of one past it.
        var tileX = Math.Clamp((int)Math.Floor(normalizedX * tilesPerAxis), 0, tilesPerAxis - 1);
        var tileY = Math.Clamp((int)Math.Floor(normalizedY * tilesPerAxis), 0, tilesPerAxis - 1);
        // Reads the tile's "all" layer, so every decoded segment in that tile is considered.
        var tile = await cache.ReadTileAsync(
            zoom, tileX, tileY, CancellationToken.None, "all");
        // The comparison is made in degrees with a 1e-9 tolerance, so decoded X1 and Y1 are
        // expected to come back as longitude and latitude.
        return BrasaRixRenderCache.Decode(tile).Values
            .SelectMany(segments => segments)
            .Any(segment => Math.Abs(segment.X1 - longitude) < 0.000000001d
                && Math.Abs(segment.Y1 - latitude) < 0.000000001d);
    }
}

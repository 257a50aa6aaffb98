/*
 * Builds streamed JSON payloads for automatic transit work from the project database: a walking
 * payload with nodes, links and zones, and a saved-transit support payload with routes, line
 * segments and links. Each writer opens a read-only connection, begins a transaction and checks
 * the stored project id and revision before reading, so every row streamed comes from the revision
 * the caller inspected. Rows are lazy iterators that NodeJsonPayload.WriteStreamedAsync consumes
 * while writing, so database reads and file writes interleave. In the support payload, enumerating
 * routes fills the segment id set that the segment query reads, and enumerating segments fills the
 * link id set, so the three sources depend on being consumed in that order.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class AutomaticTransitPayload
{
    /// <summary>
    /// Opens read-only; the caller owns and disposes the returned connection.
    /// </summary>
    private static SqliteConnection Open(BrasaRixProjectIdentity p)
    {
        var db = BrasaRixProjectStore.OpenConnection(p.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        return db;
    }
    /// <summary>
    /// Throws when the singleton state row is absent or its id or revision differs from the
    /// inspected identity; running inside the transaction ties later reads to the checked state.
    /// </summary>
    private static void Guard(SqliteConnection db, SqliteTransaction tx, BrasaRixProjectIdentity p)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT project_id,revision FROM project_state WHERE singleton=1";
        using var r = cmd.ExecuteReader();
        if (!r.Read() || r.GetString(0) != p.ProjectId || r.GetInt64(1) != p.Revision) throw new InvalidOperationException("Project changed before streaming transit preparation.");
    }
    /// <summary>
    /// Lazy: the command is built and run only on first enumeration, so an ids set is serialized at
    /// that moment, not when Rows is called. A null ids set reads the whole table, while an empty
    /// set yields no rows. Rows come in ordinal order, and a stored JSON null yields a null node.
    /// </summary>
    private static IEnumerable<JsonNode?> Rows(SqliteConnection db, SqliteTransaction tx, string table,
        CancellationToken token, bool geometry = true, HashSet<string>? ids = null, bool walking = false)
    {
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        var projection = BrasaRixProjectStore.EntityJsonExpression(db, "entity", geometry);
        // Walking traversal policy may read only native modal rules and OSM TAGS. The retained
        // diagnostic accompanies the feature in the Project but never changes movement authority.
        if (walking) projection = "json_remove(" + projection + ",'$.properties.modal_traversal')";
        cmd.CommandText = $"SELECT {projection} FROM {table} entity"
            + (ids == null ? "" : " WHERE element_id IN (SELECT value FROM json_each($ids))") + " ORDER BY ordinal";
        // The whole id set goes in as one JSON array parameter and json_each expands it, so the
        // SQL text does not grow with the number of ids.
        if (ids != null) cmd.Parameters.AddWithValue("$ids", System.Text.Json.JsonSerializer.Serialize(ids));
        using var r = cmd.ExecuteReader();
        while (r.Read()) { token.ThrowIfCancellationRequested(); yield return JsonNode.Parse(r.GetString(0)); }
    }
    internal static Task WriteWalkingAsync(BrasaRixProjectIdentity p,
        JsonObject metadata, JsonObject request, string target, CancellationToken token) =>
        Task.Run(async () =>
        {
            // The transaction stays open for the entire stream, keeping every table read on one
            // snapshot.
            using var db = Open(p); using var tx = db.BeginTransaction(); Guard(db, tx, p);
            // Only infos and ltyps are placed inline. They are deep-cloned because a JsonNode can
            // have only one parent and metadata still owns the originals. Nodes, links and zones
            // are appended by the streamed sources.
            request["model"] = new JsonObject { ["infos"] = metadata["infos"]?.DeepClone(), ["ltyps"] = metadata["ltyps"]?.DeepClone() };
            await NodeJsonPayload.WriteStreamedAsync(target, request, [
                new("model", "nodes", Rows(db, tx, "nodes", token)),
                // Native modal rules, retained provenance and OSM tags are required by permissions;
                // the retained source-materialization diagnostic is domain state, not walking input.
                new("model", "links", Rows(db, tx, "links", token, walking: true)),
                new("model", "zones", metadata["zones"]!.AsArray())], token);
        }, token);
    internal static Task WriteSupportAsync(BrasaRixProjectIdentity p, JsonObject metadata,
        JsonObject request, string hash, string target, CancellationToken token) =>
        Task.Run(async () =>
        {
            // Source validation runs before the database is opened, so a metadata hash mismatch
            // fails without touching the project.
            JsonObject? projection = SavedTransitInfrastructure.ValidateSource(metadata, hash);
            using var db = Open(p); using var tx = db.BeginTransaction(); Guard(db, tx, p);
            var segmentIds = new HashSet<string>(StringComparer.Ordinal);
            var linkIds = new HashSet<string>(StringComparer.Ordinal);
            // Any caller-supplied infrastructureNetwork is dropped, and the streamed support below
            // takes its place.
            request.Remove("infrastructureNetwork");
            // This header carries the source hash, project id and revision; the streamed arrays
            // are added under the same savedInfrastructureSupport key.
            var preflight = new JsonObject {
                ["schema"] = "netw.transit-support/1", ["sourceSha256"] = hash, ["projectId"] = p.ProjectId,
                ["revision"] = p.Revision, ["nodes"] = new JsonArray() };
            request["savedInfrastructureSupport"] = preflight;
            // The request receives a clone because the original projection node is now parented by
            // preflight.
            if (projection != null) {
                preflight["territorialProjection"] = projection;
                request["territorialProjection"] = projection.DeepClone();
            } else request.Remove("territorialProjection");
            // Each route is validated against the projection, its segment ids are collected, and
            // it is emitted without geometry, keeping only the listed properties.
            IEnumerable<JsonNode?> Routes()
            {
                foreach (var route in Rows(db, tx, "transit_routes", token, false))
                {
                    if (route == null) continue;
                    SavedTransitInfrastructure.ValidateRoute(route, projection);
                    foreach (var id in route["properties"]?["segments"]?.AsArray() ?? new JsonArray())
                        segmentIds.Add(id!.ToString());
                    yield return SavedTransitInfrastructure.Feature(route, false,
                        "id", "segments", "stops", "trip_ids", "territorial_projection");
                }
            }
            IEnumerable<JsonNode?> Segments()
            {
                // A segment id referenced by a route but absent from the table is detected only
                // after every found segment has already been streamed.
                var found = new HashSet<string>(StringComparer.Ordinal);
                foreach (var segment in Rows(db, tx, "line_segments", token, true, segmentIds))
                {
                    if (segment == null) continue;
                    found.Add(SavedTransitInfrastructure.Id(segment));
                    foreach (var link in segment["properties"]?["supportPath"]?["links"]?.AsArray() ?? new JsonArray())
                        linkIds.Add(link!["id"]!.ToString());
                    yield return SavedTransitInfrastructure.Feature(segment, true, "id", "supportPath");
                }
                // For example, a route listing ["segment","x"] where only "segment" exists gives
                // found = {segment}, so SetEquals fails and the write throws.
                if (!segmentIds.SetEquals(found)) throw new System.IO.InvalidDataException(
                    "Saved transit route references missing segments.");
            }
            IEnumerable<JsonNode?> Links()
            {
                var found = new HashSet<string>(StringComparer.Ordinal);
                // linkIds is complete only once Segments has been fully enumerated.
                foreach (var link in Rows(db, tx, "links", token, true, linkIds))
                {
                    if (link == null) continue;
                    found.Add(SavedTransitInfrastructure.Id(link));
                    yield return SavedTransitInfrastructure.Feature(link, true, "id");
                }
                if (!linkIds.SetEquals(found)) throw new System.IO.InvalidDataException(
                    "Saved transit segment references missing physical links.");
            }
            // Source order matters, because Segments reads ids gathered by Routes and Links reads
            // ids gathered by Segments.
            await NodeJsonPayload.WriteStreamedAsync(target, request, new[] {
                new NodeJsonPayload.ArraySource("savedInfrastructureSupport", "transit_routes", Routes()),
                new("savedInfrastructureSupport", "line_segments", Segments()),
                new("savedInfrastructureSupport", "links", Links())}, token);
        }, token);
}

/*
 * Turns an edited transit route shape, or a set of moved stops, into pending upserts for routes
 * and their line segments, all inside an open SQLite transaction. A route edit can be mirrored
 * onto the routes that run it backwards. Each route's segments are then re-cut from the new shape
 * by projecting their end points onto it in order, and any segment another route also uses is
 * forked first. Stop moves shift the affected route vertices, then use the same re-cutting with
 * the moved positions pinned at segment ends. Positions along a route are fractions of its total
 * planar length, with longitude scaled by the cosine of latitude; the file also reads a
 * revision-checked pedestrian source and forwards workspace metadata saves.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using StaticMultimodal.Equilibrium_GPT;
using ImplicitAssignment_GPT;
using DynamicAssignment.Akw_GPT;
using FreightTransport.Assignment_GPT;
using MacrozoneAssignment_GPT;
using FreightTransport.Equilibrium_GPT;
using LandUseTransport.RoadFeedback_GPT;
using TransportData;
namespace BrasaRix.Desktop
{
    internal static partial class BrasaRixProjectStore
    {
        /// <summary>
        /// Returns the routes that run this one backwards: the same ttyp, a different id, and a
        /// stop list that is exactly reversed. A route with the paired reverse id wins on its own.
        /// Failing that, the result is every route whose geometry equals the reversed geometry.
        /// Failing that, a single remaining candidate is returned, but only when this route has at
        /// least two stops; otherwise the list is empty.
        /// </summary>
        private static async Task<List<JsonNode>> ReadReverseTransitRoutesAsync(
            SqliteConnection db, SqliteTransaction transaction,
            JsonNode route, CancellationToken token)
        {
            var properties = route["properties"]!;
            var id = properties["id"]!.ToString();
            // Paired ids differ by a trailing "-r": "L1" pairs with "L1-r", and "L1-r" pairs back
            // with "L1".
            var reverseId = id.EndsWith("-r", StringComparison.Ordinal)
                ? id[..^2] : id + "-r";
            // Missing stops act as an empty array, so $first and $last are bound as empty strings.
            var stops = properties["stops"] as JsonArray ?? [];
            var reversedStops = new JsonArray(stops.Reverse().Select(stop =>
                stop!.DeepClone()).ToArray());
            var candidates = new List<JsonNode>();
            using (var query = db.CreateCommand())
            {
                query.Transaction = transaction;
                // Find the stable reverse ID or a same-mode route whose
                // endpoints are this route's terminals swapped. The
                // stop-by-stop comparison stays in C# for the bounded
                // SQL candidates.
                query.CommandText =
                    "SELECT " + EntityJsonExpression(db, "", true) + " FROM transit_routes " +
                    "WHERE ttyp=$type AND (element_id=$reverse OR " +
                    "(CAST(json_extract(json,'$.properties.stops[0]') AS TEXT)=$last AND " +
                    "CAST(json_extract(json,'$.properties.stops[#-1]') AS TEXT)=$first)) " +
                    "LIMIT 257";
                query.Parameters.AddWithValue("$type",
                    properties["ttyp"]!.ToString());
                query.Parameters.AddWithValue("$reverse", reverseId);
                query.Parameters.AddWithValue("$first",
                    stops.FirstOrDefault()?.ToString() ?? "");
                query.Parameters.AddWithValue("$last",
                    stops.LastOrDefault()?.ToString() ?? "");
                // LIMIT 257 is one above the 256 cap, so an overfull result trips the count check
                // below instead of being cut off quietly.
                using var reader = await query.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token))
                {
                    var candidate = JsonNode.Parse(reader.GetString(0))!;
                    // The route itself is excluded by id, and a row with the paired reverse id is
                    // kept only if its stops also mirror this route's stops.
                    if (candidate["properties"]!["id"]!.ToString() !=
                        id &&
                        JsonNode.DeepEquals(candidate["properties"]?["stops"] ??
                            new JsonArray(), reversedStops))
                        candidates.Add(candidate);
                    if (candidates.Count > 256)
                        throw new InvalidDataException(
                            "The selected location has too many elements.");
                }
            }
            // The editor's paired reverse is the stable mirror. Only use a
            // different geometry as the legacy-pair fallback.
            var reverse = candidates.Find(candidate =>
                candidate["properties"]!["id"]!.ToString() ==
                    reverseId);
            if (reverse is not null) return [reverse];
            // Reached only when no paired reverse survived the filter.
            var reversedGeometry = ReverseTransitGeometry(route["geometry"]);
            var matches = candidates.Where(candidate =>
                JsonNode.DeepEquals(candidate["geometry"],
                    reversedGeometry)).ToList();
            // For example, stops A,B,C with two C,B,A candidates, neither matching the reversed
            // geometry, give an empty list because the pairing is ambiguous.
            return matches.Count > 0 ? matches : candidates.Count == 1 &&
                stops.Count >= 2 ? candidates : [];
        }

        /// <summary>
        /// Builds the upserts for one edited route geometry: the route itself plus every line
        /// segment it lists, each re-cut from the new shape. With editReverseGeometry, the reverse
        /// routes of the stored route receive the reversed new geometry and are re-cut too.
        /// movedStops maps stop ids to coordinates that override a segment's tail (its first point)
        /// or head (its last point). The change list is validated and capped at 10,000 entries.
        /// </summary>
        private static async Task<List<PendingEntityMutation>> PrepareTransitGeometryEditAsync(
            SqliteConnection db, SqliteTransaction transaction,
            PendingEntityMutation edit, JsonNode entity,
            CancellationToken token, bool editReverseGeometry,
            IReadOnlyDictionary<string, JsonArray>? movedStops = null)
        {
            RequireEditableGeometry(entity, "transit_routes");
            // The reverse lookup uses the stored entity, so its id, ttyp and stop order are those
            // from before this edit.
            var target = await ReadMutationTargetAsync(db, transaction,
                edit.Collection, edit.ElementId, token);
            var routes = new List<JsonNode> { entity };
            if (editReverseGeometry)
                foreach (var reverse in await ReadReverseTransitRoutesAsync(db,
                    transaction, JsonNode.Parse(target!.Value.Entity)!, token))
                {
                    reverse["geometry"] = ReverseTransitGeometry(entity["geometry"]);
                    routes.Add(reverse);
                }
            var changes = new List<PendingEntityMutation>();
            foreach (var route in routes)
            {
                var properties = route["properties"]!.AsObject();
                var routeId = properties["id"]!.ToString();
                var segments = properties["segments"] as JsonArray ?? [];
                var paths = TransitEditPaths(route["geometry"]);
                var lengths = paths.Select(TransitEditPathLength).ToArray();
                // A zero total would make every fraction computed below a division by zero.
                if (lengths.Sum() <= 0d)
                    throw new InvalidDataException(
                        "A line needs a positive length.");
                // Holds the fraction of route length where the previous segment ended. Each
                // segment is searched only from there onward, which keeps segments in route order
                // even when a route passes the same point twice.
                var position = 0d;
                for (int i = 0; i < segments.Count; i++)
                {
                    var segmentId = segments[i]!.ToString()!;
                    var segmentTarget = await ReadMutationTargetAsync(db,
                        transaction, "line_segments", segmentId, token) ??
                        throw new InvalidDataException(
                            "A line refers to a missing stop or segment.");
                    var segment = JsonNode.Parse(segmentTarget.Entity)!;
                    var geometry = TransitEditPaths(segment["geometry"]);
                    var segmentProperties = segment["properties"]!.AsObject();
                    // Head and tail are looked up by stop id. A missing property looks up "", and
                    // a null movedStops leaves both null, so the segment's own first and last
                    // vertices are used.
                    var moveHead = movedStops?.GetValueOrDefault(
                        segmentProperties["head"]?.ToString() ?? "");
                    var moveTail = movedStops?.GetValueOrDefault(
                        segmentProperties["tail"]?.ToString() ?? "");
                    var source = moveTail ?? geometry[0][0]!.AsArray();
                    var targetPoint = moveHead ?? geometry[^1][^1]!.AsArray();
                    // Example: on a route of total length 4, a segment whose tail projects 1 unit
                    // in and whose head projects 3 units in gives parameterization 0.25 and
                    // position 0.75. The next segment is then searched from 0.75.
                    var parameterization = ProjectTransitEditPoint(paths, lengths,
                        source, position);
                    position = ProjectTransitEditPoint(paths, lengths,
                        targetPoint, parameterization);
                    var parts = new List<JsonNode>();
                    var start = 0d;
                    var total = lengths.Sum();
                    // Each route path covers the range partStart to partEnd of the whole length,
                    // and every path that overlaps the segment's range is sliced in local
                    // fractions. With lengths 3 and 1, the paths cover 0–0.75 and 0.75–1. A range
                    // of 0.5–0.9 then slices path 0 from 0.667 to 1 and path 1 from 0 to 0.6,
                    // which gives two parts and a MultiLineString.
                    for (int partIndex = 0; partIndex < paths.Length; partIndex++)
                    {
                        var partStart = start / total;
                        var partEnd = (start + lengths[partIndex]) / total;
                        // Zero-length paths are skipped, which also keeps partEnd - partStart from
                        // being zero in the divisions.
                        if (lengths[partIndex] > 0d && position >= partStart &&
                            parameterization <= partEnd)
                            parts.Add((JsonNode)TransitInfrastructureProjection.Slice(
                                paths[partIndex],
                                Math.Clamp((parameterization - partStart) /
                                    (partEnd - partStart), 0d, 1d),
                                Math.Clamp((position - partStart) /
                                    (partEnd - partStart), 0d, 1d))!);
                        start += lengths[partIndex];
                    }
                    // The exact moved coordinates replace the projected end points, so the segment
                    // meets the stop itself rather than its nearest point on the route.
                    if (moveTail is not null) parts[0][0] = moveTail.DeepClone();
                    if (moveHead is not null)
                        parts[^1][parts[^1].AsArray().Count - 1] = moveHead.DeepClone();
                    segment["geometry"] = new JsonObject
                    {
                        ["type"] = parts.Count == 1 ? "LineString" : "MultiLineString",
                        ["coordinates"] = parts.Count == 1 ? parts[0] :
                            new JsonArray(parts.ToArray())
                    };
                    // leng is recomputed from the new parts with PathLengthMeters, not from the
                    // planar degree units used for projection.
                    segmentProperties["leng"] = parts.Sum(part =>
                        PathLengthMeters(part.AsArray().Select(point => (
                            point![0]!.GetValue<double>(),
                            point[1]!.GetValue<double>())).ToArray()));
                    segmentProperties.Remove("supportPath");
                    segmentProperties["geometry_source"] = "manual";
                    using var references = db.CreateCommand();
                    references.Transaction = transaction;
                    // Any other route that lists this segment id means the segment is shared.
                    references.CommandText =
                        "SELECT 1 FROM transit_routes route,json_each(" +
                        "json_extract(route.json,'$.properties.segments')) part " +
                        "WHERE CAST(part.value AS TEXT)=$segment AND " +
                        "route.element_id<>$route LIMIT 1";
                    references.Parameters.AddWithValue("$segment", segmentId);
                    references.Parameters.AddWithValue("$route", routeId);
                    if (await references.ExecuteScalarAsync(token) is not null)
                    {
                        // Preserve other routes' unique referential integrity
                        // by forking a shared segment before adding manual
                        // vertices. Their original geometry remains untouched.
                        segmentId = Guid.NewGuid().ToString("D");
                        // Writing the new id into this route's segments array makes the route
                        // upsert below reference the copy; the old segment row is not part of the
                        // changes.
                        segments[i] = segmentId;
                        segmentProperties["id"] = segmentId;
                        segmentProperties["creation_method"] = "manual";
                    }
                    changes.Add(new("upsert", "line_segments", segmentId, JsonSerializer.SerializeToElement(segment)));
                }
                // These derived route properties are dropped rather than recomputed here, and the
                // route is flagged as manual geometry.
                properties.Remove("links");
                properties.Remove("line_shape_positions");
                properties.Remove("line_shape_progs");
                properties["geometry_source"] = "manual";
                changes.Add(new("upsert", "transit_routes", routeId,
                    JsonSerializer.SerializeToElement(route)));
            }
            // Validation runs on the full change list before the size cap is checked.
            await ValidateNetworkEditsAsync(db, transaction, changes, token);
            if (changes.Count > 10_000)
                throw new InvalidDataException(
                    "This edit exceeds the 10,000-element transaction limit.");
            return changes;
        }

        /// <summary>
        /// Rewrites every route that lists a moved stop, along with its segments, into the shared
        /// entities map. Routes are found stop by stop and deduplicated by element id, so a route
        /// that touches several moved stops is processed once with all of them. Reverse routes are
        /// not edited.
        /// </summary>
        private static async Task PropagateTransitStopMovesAsync(
            SqliteConnection db, SqliteTransaction transaction,
            Dictionary<(string Collection, string ElementId), JsonNode> entities,
            Dictionary<string, (JsonArray Before, JsonArray After)> movedStops,
            CancellationToken token)
        {
            var routes = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
            foreach (var stopId in movedStops.Keys)
            {
                using var query = db.CreateCommand();
                query.Transaction = transaction;
                query.CommandText =
                    "SELECT DISTINCT route.element_id," +
                    EntityJsonExpression(db, "route", true) +
                    " FROM transit_routes route," +
                    "json_each(json_extract(route.json,'$.properties.stops')) stop " +
                    "WHERE CAST(stop.value AS TEXT)=$id LIMIT 10001";
                query.Parameters.AddWithValue("$id", stopId);
                using var rows = await query.ExecuteReaderAsync(token);
                while (await rows.ReadAsync(token))
                {
                    // Keying by element_id collapses a route found through several moved stops
                    // into one entry.
                    routes[rows.GetString(0)] = JsonNode.Parse(rows.GetString(1))!;
                    if (routes.Count > 10_000)
                        throw new InvalidDataException(
                            "This edit exceeds the 10,000-element transaction limit.");
                }
            }
            // Only the After positions are needed, for pinning segment ends during re-cutting.
            var positions = movedStops.ToDictionary(pair => pair.Key,
                pair => pair.Value.After, StringComparer.Ordinal);
            // Stop ids are deduplicated because MoveTransitStopVertex already replaces every
            // matching vertex. A second call for the same stop would find no vertex at Before and
            // would fall back to inserting a projected vertex.
            foreach (var (id, entity) in routes)
            {
                // A passenger route can contain the same stop more than once
                // (an exact loop). Move every occurrence, never just the first.
                foreach (var stopId in entity["properties"]!["stops"]!.AsArray()
                    .Select(value => value!.ToString())
                    .Distinct(StringComparer.Ordinal))
                    if (movedStops.TryGetValue(stopId, out var stop))
                        MoveTransitStopVertex(entity["geometry"]!,
                            stop.Before, stop.After);
                // The preview carries the route's element id, so the target read inside
                // PrepareTransitGeometryEditAsync finds the stored route.
                var preview = new PendingEntityMutation("upsert", "transit_routes",
                    id, JsonSerializer.SerializeToElement(entity));
                foreach (var change in await PrepareTransitGeometryEditAsync(db,
                    transaction, preview, entity, token, false, positions))
                {
                    // Results overwrite any earlier entry with the same collection and id, and
                    // each is reparsed from its serialized form.
                    entities[(change.Collection, change.ElementId)] =
                        JsonNode.Parse(change.Entity!.Value.GetRawText())!;
                    if (entities.Count > 10_000)
                        throw new InvalidDataException(
                            "This edit exceeds the 10,000-element transaction limit.");
                }
            }
        }

        /// <summary>
        /// Moves the route vertex at a stop's old position to its new one. The geometry nodes are
        /// edited in place, because TransitEditPaths returns the geometry's own arrays. Every
        /// vertex within 1e-9 degrees of Before in both coordinates is replaced; only when none
        /// matches does the projection fallback run.
        /// </summary>
        private static void MoveTransitStopVertex(JsonNode geometry,
            JsonArray before, JsonArray after)
        {
            var paths = TransitEditPaths(geometry);
            var moved = false;
            foreach (var path in paths)
                for (int i = 0; i < path.Count; i++)
                {
                    var point = path[i]!;
                    if (Math.Abs(point[0]!.GetValue<double>() -
                            before[0]!.GetValue<double>()) <= 1e-9 &&
                        Math.Abs(point[1]!.GetValue<double>() -
                            before[1]!.GetValue<double>()) <= 1e-9)
                    { path[i] = after.DeepClone(); moved = true; }
                }
            if (moved) return;
            // No vertex matched the old stop position exactly: place the
            // moved stop at its projection onto the nearest segment.
            JsonArray? nearestPath = null;
            var nearestIndex = 0;
            var nearestT = 0d;
            var nearestDistance = double.PositiveInfinity;
            foreach (var path in paths)
                for (int i = 1; i < path.Count; i++)
                {
                    var a = path[i - 1]!;
                    var b = path[i]!;
                    // Longitude differences are scaled by the cosine of the old stop's latitude.
                    // At 60° latitude, for example, one degree of longitude counts as 0.5.
                    var scale = Math.Cos(before[1]!.GetValue<double>() *
                        Math.PI / 180d);
                    var x = (b[0]!.GetValue<double>() -
                        a[0]!.GetValue<double>()) * scale;
                    var y = b[1]!.GetValue<double>() -
                        a[1]!.GetValue<double>();
                    var px = (before[0]!.GetValue<double>() -
                        a[0]!.GetValue<double>()) * scale;
                    var py = before[1]!.GetValue<double>() -
                        a[1]!.GetValue<double>();
                    var magnitude = x * x + y * y;
                    // t is the clamped fraction along a→b of the old stop's projection, and
                    // zero-length steps use 0. Example: a=(0,0), b=(2,0) and Before=(1,0.1) near
                    // the equator give t≈0.5 and distance≈0.1.
                    var t = magnitude > 0d
                        ? Math.Clamp((px * x + py * y) / magnitude, 0d, 1d)
                        : 0d;
                    var distance = double.Hypot(px - t * x, py - t * y);
                    if (distance < nearestDistance)
                    { nearestPath = path; nearestIndex = i; nearestT = t; nearestDistance = distance; }
                }
            // Null only when no path has two or more points.
            if (nearestPath is null)
                throw new InvalidDataException(
                    "A line needs at least two vertices.");
            // Near either end, that end vertex is replaced. Otherwise After is inserted between a
            // and b, so with t=0.5 above the path becomes a, After, b.
            if (nearestT <= 1e-9) nearestPath[nearestIndex - 1] = after.DeepClone();
            else if (nearestT >= 1 - 1e-9) nearestPath[nearestIndex] = after.DeepClone();
            else nearestPath.Insert(nearestIndex, after.DeepClone());
        }

        /// <summary>
        /// A LineString yields one path, and any other type is read as an array of paths. The
        /// arrays returned are the geometry's own nodes, so changes to them change the geometry.
        /// </summary>
        private static JsonArray[] TransitEditPaths(JsonNode geometry) =>
            geometry!["type"]!.ToString() == "LineString" ? [geometry["coordinates"]!.AsArray()] :
            geometry["coordinates"]!.AsArray().Select(path => path!.AsArray()).ToArray();

        /// <summary>
        /// Planar length in degrees. Each step's longitude difference is scaled by the cosine of
        /// the mean latitude of its two points, since the sum times π/360 is that mean in radians.
        /// Example: (0,60) to (1,60) measures 0.5. Only ratios against a route's total are used.
        /// </summary>
        private static double TransitEditPathLength(JsonArray path)
        {
            var total = 0d;
            for (int i = 1; i < path.Count; i++)
            {
                var a = path[i - 1]!; var b = path[i]!;
                total += double.Hypot((b[0]!.GetValue<double>() -
                    a[0]!.GetValue<double>()) *
                    Math.Cos((b[1]!.GetValue<double>() +
                    a[1]!.GetValue<double>()) * Math.PI / 360d),
                    b[1]!.GetValue<double>() -
                    a[1]!.GetValue<double>());
            }
            return total;
        }

        /// <summary>
        /// Returns the fraction of total length, at or after minimum, of the point on paths nearest
        /// to point; if no step reaches minimum, it returns minimum. Lengths must come from
        /// TransitEditPathLength on the same paths, so that before accumulates in matching units.
        /// </summary>
        private static double ProjectTransitEditPoint(JsonArray[] paths,
            double[] lengths, JsonArray point, double minimum)
        {
            var total = lengths.Sum();
            var before = 0d;
            var bestDistance = double.PositiveInfinity;
            var best = minimum;
            foreach (var path in paths)
                for (int i = 1; i < path.Count; i++)
                {
                    var a = path[i - 1]!; var b = path[i]!;
                    var scale = Math.Cos((b[1]!.GetValue<double>() +
                        a[1]!.GetValue<double>()) * Math.PI / 360d);
                    var x = (b[0]!.GetValue<double>() -
                        a[0]!.GetValue<double>()) * scale;
                    var y = b[1]!.GetValue<double>() -
                        a[1]!.GetValue<double>();
                    var magnitude = double.Hypot(x, y);
                    if (magnitude <= 0d) continue;
                    var px = (point[0]!.GetValue<double>() -
                        a[0]!.GetValue<double>()) * scale;
                    var py = point[1]!.GetValue<double>() -
                        a[1]!.GetValue<double>();
                    // The lower bound stops the projection from falling before minimum within a
                    // step. With total 4 and minimum 0.5, a step starting at 1 with length 2 is
                    // held to a parameter of at least (2−1)/2 = 0.5. A step that ends before
                    // minimum gets a bound of 1 and is then rejected below.
                    var parameter = Math.Clamp((px * x + py * y) /
                        (magnitude * magnitude), Math.Clamp((minimum * total -
                        before) / magnitude, 0d, 1d), 1d);
                    var distance = (before + parameter * magnitude) / total;
                    var offset = double.Hypot(px - parameter * x,
                        py - parameter * y);
                    // The 1e-12 tolerance admits the exact boundary, and strict < keeps the
                    // earliest of equally close projections.
                    if (distance + 1e-12 >= minimum && offset < bestDistance)
                    { best = distance; bestDistance = offset; }
                    before += magnitude;
                }
            return best;
        }

        /// <summary>Reads the nodes, links, zones, link types and infos of the project at its expected revision.</summary>
        internal static async Task<JsonElement> ReadPedestrianSource_GPT(
            BrasaRixProjectIdentity project, CancellationToken token)
        {
            // The read-only connection and single transaction make the revision check and all
            // collection reads see the same database state.
            using var db = OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
            await db.OpenAsync(token);
            using var tx = db.BeginTransaction();
            using (var state = db.CreateCommand())
            {
                state.Transaction = tx; state.CommandText =
                    "SELECT project_id,revision FROM project_state WHERE singleton=1";
                using var row = state.ExecuteReader();
                // A missing state row, a different project id or any other revision aborts the
                // read.
                if (!row.Read() || row.GetString(0) != project.ProjectId ||
                    row.GetInt64(1) != project.Revision)
                    throw new InvalidOperationException("Source changed: save a new simulation.");
            }
            var model = new JsonObject();
            foreach (var collection in new[] { "nodes", "links", "zones", "ltyps" })
                model[collection] = await ReadCollectionAsync(db,
                    collection, ModelCollections[collection], token, tx);
            using (var metadata = db.CreateCommand())
            {
                metadata.Transaction = tx; metadata.CommandText =
                    "SELECT json FROM project_fields WHERE name='infos'";
                // A missing infos row yields an empty object.
                model["infos"] = JsonNode.Parse(metadata.ExecuteScalar()?.ToString() ?? "{}");
            }
            return JsonSerializer.SerializeToElement(model);
        }

        /// <summary>
        /// Runs the overload that takes metadata first on a thread-pool thread. If the token is
        /// already cancelled when the task would start, the task ends cancelled without calling it.
        /// </summary>
        internal static Task<BrasaRixProjectIdentity> SaveWorkspaceMetadataAsync(
            string projectPath, long expectedRevision, JsonElement metadata,
            CancellationToken cancellationToken = default) => Task.Run(() =>
            SaveWorkspaceMetadataAsync(metadata, projectPath, expectedRevision, cancellationToken),
            cancellationToken);
    }
}

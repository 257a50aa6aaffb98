/*
 * Builds a small project with two nodes, a two-way road, two stops, three bus routes and two line
 * segments, then drives BrasaRixProjectStore mutations against it and throws on the first failed
 * expectation. In paired mode, editing a route or link must give its opposite the reversed shape,
 * and a segment shared with another route must be forked rather than changed. One-way edits must
 * leave the opposite untouched, and invalid geometry must be rejected without persisting. Moving a
 * stop must drag its node, the road and every serving route and segment, and undo and redo must
 * replay the recorded history changes. Finally, it checks that the render cache hides the edited
 * entities in editing tiles and leaves ordinary tiles unchanged, then writes acceptance.json.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>Client-neutral acceptance for shared network geometry and shared station positions.</summary>
internal static class PairedGeometryEditTests
{
    /// <summary>
    /// The output directory receives the project under "project" and the acceptance.json summary
    /// once every check has passed.
    /// </summary>
    internal static async Task RunAsync(string output)
    {
        Directory.CreateDirectory(output);
        // The collections are chosen so that "line" and "other-line" both reference "segment",
        // which makes that segment shared. Each reverse entity carries the same three points in
        // the opposite order.
        var collections = new
        {
            meta = new { name = "Paired geometry" },
            nodes = new object[] {
                Feature(new { id = "a" }, JsonNode.Parse("{\"type\":\"Point\",\"coordinates\":[12,42]}")!),
                Feature(new { id = "b" }, JsonNode.Parse("{\"type\":\"Point\",\"coordinates\":[12.002,42]}")!) },
            links = new object[] {
                Feature(new { id = "road", head = "a", tail = "b", type = "road", speed = 50, length = 1000, lanes = 1, capacity = 250 },
                    JsonNode.Parse("{\"type\":\"LineString\",\"coordinates\":[[12,42],[12.001,42.001],[12.002,42]]}")!),
                Feature(new { id = "road-r", head = "b", tail = "a", type = "road", speed = 50, length = 1000, lanes = 1, capacity = 250 },
                    JsonNode.Parse("{\"type\":\"LineString\",\"coordinates\":[[12.002,42],[12.001,42.001],[12,42]]}")!) },
            stops = new object[] {
                Feature(new { id = "sa", node = "a" }, JsonNode.Parse("{\"type\":\"Point\",\"coordinates\":[12,42]}")!),
                Feature(new { id = "sb", node = "b" }, JsonNode.Parse("{\"type\":\"Point\",\"coordinates\":[12.002,42]}")!) },
            transit_routes = new object[] {
                Feature(new { id = "line", ttyp = "bus", stops = new[] { "sa", "sb" }, segments = new[] { "segment" }, lengths = new[] { 100 } },
                    JsonNode.Parse("{\"type\":\"LineString\",\"coordinates\":[[12,42],[12.001,42.001],[12.002,42]]}")!),
                Feature(new { id = "line-r", ttyp = "bus", stops = new[] { "sb", "sa" }, segments = new[] { "segment-r" }, lengths = new[] { 120 } },
                    JsonNode.Parse("{\"type\":\"LineString\",\"coordinates\":[[12.002,42],[12.001,42.001],[12,42]]}")!),
                Feature(new { id = "other-line", ttyp = "bus", stops = new[] { "sa", "sb" }, segments = new[] { "segment" }, lengths = new[] { 90 } },
                    JsonNode.Parse("{\"type\":\"LineString\",\"coordinates\":[[12,42],[12.001,42.001],[12.002,42]]}")!) },
            line_segments = new object[] {
                Feature(new { id = "segment", tail = "sa", head = "sb", transit_capacity = 250 },
                    JsonNode.Parse("{\"type\":\"LineString\",\"coordinates\":[[12,42],[12.001,42.001],[12.002,42]]}")!),
                Feature(new { id = "segment-r", tail = "sb", head = "sa", transit_capacity = 250 },
                    JsonNode.Parse("{\"type\":\"LineString\",\"coordinates\":[[12.002,42],[12.001,42.001],[12,42]]}")!) },
            rpm = new { parameters = new { } },
            ttyps = new { bus = new { id = "bus", name = "Bus", stop_layer = "lines_bus", color = "bus" } },
            link_segments = Array.Empty<object>(),
            demand_segments = Array.Empty<object>(),
            zones = Array.Empty<object>()
        };
        // The anonymous collections are serialized once into a JsonElement, which is the form
        // CreateAsync receives as initial content.
        JsonElement initial = JsonSerializer.SerializeToElement(collections);
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(output, "project"), "paired-edit", "Paired geometry", initial);
        // Wraps a property object and a geometry into a GeoJSON Feature-shaped object.
        static object Feature(object properties, JsonNode geometry) => new { type = "Feature", properties, geometry };
        // Every failed expectation throws, so any error aborts the run before acceptance.json is
        // written.
        static void Check(bool value, string message) { if (!value) throw new Exception(message); }

        // Each mutation is given this latest revision, and the revision returned by the store
        // replaces it. A call made with an outdated value would therefore not reflect the
        // preceding edits.
        long revision = project.Revision;
        // This is assigned by the paired edit of line-r and later by the stop move, both before
        // historyAsync reads its HistoryChanges.
        BrasaRixEntityMutationResult paired = null!;
        // Reads one entity back from the SQLite database over a read-only connection, as the JSON
        // text produced by EntityJsonExpression, matched on element_id.
        JsonNode readEntity(string collection, string id)
        {
            using var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT {BrasaRixProjectStore.EntityJsonExpression(connection, "", true)} FROM {collection} WHERE element_id=$id";
            command.Parameters.AddWithValue("$id", id);
            return JsonNode.Parse((string)command.ExecuteScalar()!)!;
        }
        // Rereads the stored feature, replaces the latitude of its second coordinate (the middle
        // point in every shape here) and upserts it. The pairGeometry flag chooses between paired
        // and one-way editing.
        async Task<BrasaRixEntityMutationResult> editAsync(string collection, string id, double latitude, bool paired)
        {
            JsonNode feature = readEntity(collection, id);
            feature["geometry"]!["coordinates"]![1]![1] = latitude;
            var result = await BrasaRixProjectStore.ApplyEntityMutationsAsync(project.ProjectDirectory, revision,
                JsonSerializer.SerializeToElement(new[] { new { operation = "upsert", collection, id, feature } }), pairGeometry: paired);
            revision = result.Project.Revision;
            return result;
        }
        // Reverses one entity's coordinates and compares them with the opposite's. Each point is
        // deep-cloned because a JsonNode that already has a parent cannot be added to a new
        // JsonArray.
        void equalOpposites(string collection, string id, string opposite)
            => Check(JsonNode.DeepEquals(new JsonArray(readEntity(collection, id)["geometry"]!["coordinates"]!.AsArray().Reverse()
                .Select(point => point!.DeepClone()).ToArray()), readEntity(collection, opposite)["geometry"]!["coordinates"]),
                "Both directions must share the edited shape.");
        // Replays the last recorded mutation backwards or forwards from paired.HistoryChanges.
        async Task historyAsync(bool redo)
        {
            JsonElement changes = JsonSerializer.SerializeToElement(paired.HistoryChanges.Select(change =>
            {
                // Undo takes OldJson and redo takes NewJson. A null state means the entity did not
                // exist on that side, so it becomes a delete. The id is then read from whichever
                // JSON is present.
                string? state = redo ? change.NewJson : change.OldJson;
                JsonNode? feature = JsonNode.Parse(state ?? change.NewJson ?? change.OldJson);
                return new { operation = state is null ? "delete" : "upsert", collection = change.Collection,
                    id = feature!["properties"]!["id"]!.ToString(), feature = state is null ? null : feature };
            }));
            var result = await BrasaRixProjectStore.ApplyEntityMutationsAsync(project.ProjectDirectory, revision,
                changes, null, default, false, true, false, true, false, false);
            // The revision is advanced here as well, so that mutations after an undo or redo start
            // from the state that history produced.
            revision = result.Project.Revision;
        }

        // This snapshot proves later that the edit forked "segment" instead of rewriting the copy
        // still used by other-line.
        JsonNode originalShared = readEntity("line_segments", "segment");
        await editAsync("transit_routes", "line", 42.0014, paired: true);
        equalOpposites("transit_routes", "line", "line-r");
        // After a paired edit, line's first segment id must differ from "segment", must leave the
        // original unchanged, and must carry the new middle latitude 42.0014.
        string editedSegment = readEntity("transit_routes", "line")["properties"]!["segments"]![0]!.ToString();
        Check(editedSegment != "segment", "A shared segment must receive a private edited copy.");
        Check(JsonNode.DeepEquals(originalShared, readEntity("line_segments", "segment")),
            "Another service's shared segment changed.");
        Check(readEntity("line_segments", editedSegment)["geometry"]!["coordinates"]![1]![1]!.GetValue<double>() == 42.0014,
            "The edited service segment retained its old geometry.");

        JsonNode firstDirection = readEntity("transit_routes", "line");
        // This one-way edit of line-r must leave line identical to the snapshot taken just before
        // it.
        await editAsync("transit_routes", "line-r", 42.0008, paired: false);
        Check(JsonNode.DeepEquals(firstDirection, readEntity("transit_routes", "line")), "One-way editing changed the other direction.");
        // Both directions are captured before the paired edit, so that undo can be compared with
        // them exactly.
        JsonNode[] before = { readEntity("transit_routes", "line"), readEntity("transit_routes", "line-r") };
        paired = await editAsync("transit_routes", "line-r", 42.0012, paired: true);
        equalOpposites("transit_routes", "line", "line-r");
        await historyAsync(redo: false);
        Check(JsonNode.DeepEquals(before[0], readEntity("transit_routes", "line"))
            && JsonNode.DeepEquals(before[1], readEntity("transit_routes", "line-r")), "Undo must restore both directions.");
        await historyAsync(redo: true);
        equalOpposites("transit_routes", "line", "line-r");

        // The same paired and one-way rules are applied to the road arcs, with road-r as the
        // reverse of road.
        await editAsync("links", "road", 42.0015, paired: true);
        equalOpposites("links", "road", "road-r");
        JsonNode reverseRoad = readEntity("links", "road-r");
        await editAsync("links", "road", 42.0018, paired: false);
        Check(JsonNode.DeepEquals(reverseRoad, readEntity("links", "road-r")), "One-way road editing changed the return arc.");

        JsonNode invalidBefore = readEntity("transit_routes", "line");
        try
        {
            // A latitude of 100 lies outside the ±90 range. The edit must throw
            // InvalidDataException, and the stored route must equal invalidBefore.
            await editAsync("transit_routes", "line", 100.0, paired: true);
            throw new Exception("Invalid geometry accepted.");
        }
        catch (InvalidDataException) { }
        Check(JsonNode.DeepEquals(invalidBefore, readEntity("transit_routes", "line")), "Invalid editing changed the persisted route.");

        // This plain upsert nudges other-line's first longitude from 12 to 12.00001 and advances
        // the revision, so the stop move that follows must still pull other-line to the stop.
        JsonNode other = readEntity("transit_routes", "other-line");
        other["geometry"]!["coordinates"]![0]![0] = 12.00001;
        JsonElement otherChange = JsonSerializer.SerializeToElement(new[] { new { operation = "upsert", collection = "transit_routes", id = "other-line", feature = other } });
        var unrelated = await BrasaRixProjectStore.ApplyEntityMutationsAsync(project.ProjectDirectory, revision, otherChange);
        revision = unrelated.Project.Revision;

        JsonNode stop = readEntity("stops", "sa");
        JsonNode oldStopPosition = stop["geometry"]!["coordinates"]!.DeepClone();
        // Stop sa moves to (12.0002, 42.0003). stopPosition is read from this sent node, not from
        // the database.
        stop["geometry"]!["coordinates"] = new JsonArray(12.0002, 42.0003);
        var stopChange = JsonSerializer.SerializeToElement(new[] { new { operation = "upsert", collection = "stops", id = "sa", feature = stop } });
        paired = await BrasaRixProjectStore.ApplyEntityMutationsAsync(project.ProjectDirectory, revision, stopChange);
        revision = paired.Project.Revision;
        JsonNode stopPosition = stop["geometry"]!["coordinates"]!;
        // Node a is the node referenced by sa, so its coordinates must equal the new stop
        // position.
        Check(JsonNode.DeepEquals(readEntity("nodes", "a")["geometry"]!["coordinates"], stopPosition), "A moved stop must move its node.");
        // Each route must now contain a point equal to the new position. Each of its segments
        // whose tail is sa must start there, and each whose head is sa must end there.
        foreach (string lineId in new[] { "line", "line-r", "other-line" })
        {
            JsonNode line = readEntity("transit_routes", lineId);
            Check(line["geometry"]!["coordinates"]!.AsArray().Any(point => JsonNode.DeepEquals(point, stopPosition)),
                "Every line serving a moved stop must follow it.");
            foreach (JsonNode? segmentNode in line["properties"]!["segments"]!.AsArray())
            {
                JsonNode segment = readEntity("line_segments", segmentNode!.ToString());
                JsonArray points = segment["geometry"]!["coordinates"]!.AsArray();
                if (segment["properties"]!["tail"]!.ToString() == "sa")
                    Check(JsonNode.DeepEquals(points[0], stopPosition), "The segment start did not follow the stop.");
                if (segment["properties"]!["head"]!.ToString() == "sa")
                    Check(JsonNode.DeepEquals(points[^1], stopPosition), "The segment end did not follow the stop.");
            }
        }
        // Road starts at node a, so its first coordinate must follow the stop.
        Check(JsonNode.DeepEquals(readEntity("links", "road")["geometry"]!["coordinates"]![0], stopPosition), "The road did not follow the stop node.");

        // Here paired holds the stop-move result, so undo restores the old stop position and redo
        // reapplies the move.
        await historyAsync(redo: false);
        Check(JsonNode.DeepEquals(readEntity("stops", "sa")["geometry"]!["coordinates"], oldStopPosition), "Undo did not restore the stop.");
        await historyAsync(redo: true);
        Check(JsonNode.DeepEquals(readEntity("stops", "sa")["geometry"]!["coordinates"], stopPosition), "Redo did not restore the stop move.");

        // The render cache is prepared and then opened at the final revision, so tiles reflect
        // every mutation above.
        await BrasaRixRenderCache.PrepareAsync(project.ProjectDirectory);
        using (var cache = BrasaRixRenderCache.Open(project.ProjectDirectory, revision))
        {
            JsonNode viewportPoint = readEntity("links", "road")["geometry"]!["coordinates"]![1]!;
            int zoom = 14, cells = 1 << zoom;
            // Standard Web Mercator tile indices with 16384 columns at zoom 14. For example,
            // longitude 12.001 gives 192.001 / 360 × 16384 ≈ 8738.18, so x is 8738.
            int x = (int)Math.Floor((viewportPoint[0]!.GetValue<double>() + 180) / 360 * cells);
            double latitude = viewportPoint[1]!.GetValue<double>() * Math.PI / 180;
            int y = (int)Math.Floor((1 - Math.Asinh(Math.Tan(latitude)) / Math.PI) / 2 * cells);
            byte[] originalTile = await cache.ReadTileAsync(zoom, x, y, CancellationToken.None, "network");
            // The editing tile for road must contain fewer "links:" segments than the ordinary
            // tile.
            byte[] editingTile = await cache.ReadEditingTileAsync(project.ProjectDirectory, "links", "road", false, zoom, x, y, CancellationToken.None, "network");
            Check(CountLinkSegments(editingTile) < CountLinkSegments(originalTile),
                "The ordinary road remains visible during editing.");
            // Rereading the ordinary tile afterwards must return byte-identical data.
            byte[] restored = await cache.ReadTileAsync(zoom, x, y, CancellationToken.None, "network");
            Check(originalTile.SequenceEqual(restored), "Ending editing must retain the original cached tile.");

            // The transit_routes entity tile is requested with "line" passed in the editing
            // position. Neither line nor line-r may appear in it.
            using var tileDocument = JsonDocument.Parse(await BrasaRixProjectStore.ReadFeatureTileAsync(
                project.ProjectDirectory, revision, "transit_routes", zoom, x, y, CancellationToken.None, "entity", null, null, "line", true));
            Check(tileDocument.RootElement.GetProperty("features").EnumerateArray().All(feature =>
                feature.GetProperty("properties").GetProperty("id").ToString() is not ("line" or "line-r")),
                "Ordinary paired transit geometry remains visible during editing.");
        }
        // The summary is written only after every check has passed. It records the final revision.
        File.WriteAllText(Path.Combine(output, "acceptance.json"), JsonSerializer.Serialize(new
        {
            passed = true, shared_copy = true, paired = true, one_way = true,
            undo = true, redo = true, inverse_arc = true, invalid = true,
            linked = true, original_restored = true, revision
        }));
    }

    /// <summary>
    /// Decodes a render-cache tile and sums the value counts of every entry whose key starts with
    /// "links:", compared ordinally.
    /// </summary>
    internal static int CountLinkSegments(byte[] bytes)
        => BrasaRixRenderCache.Decode(bytes)
            .Where(pair => pair.Key.StartsWith("links:", StringComparison.Ordinal)).Sum(pair => pair.Value.Count);
}

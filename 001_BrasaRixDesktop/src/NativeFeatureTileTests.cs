/*
 * Runs an end-to-end check of feature tiles built from a synthetic project model. It holds 10,007
 * buildings, one zone, two stops and two transit routes. The model is stored through
 * BrasaRixProjectStore.CreateAsync, and tiles are then read back under several views, filters and
 * prepared building data. Any mismatch throws. All reads use the revision from the created
 * snapshot until an entity deletion yields a new one; after that, the old revision must be refused
 * and the new one must show the edit. A JSON summary is written only after every check has passed.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class NativeFeatureTileTests
{
    internal static async Task RunAsync(string output)
    {
        // The project goes into an output/feature-tiles subdirectory and the summary file into
        // output itself, so output must exist first.
        Directory.CreateDirectory(output);
        // The outer ring spans 12–13 longitude and 41–42 latitude, and a closed inner hole is
        // inset by 0.2. Every building, the zone shape and both routes reuse this polygon, so they
        // all fall in the same tiles.
        var polygon = new
        {
            type = "Polygon",
            coordinates = new[]
            {
                new[] { new[] { 12.0, 41.0 }, new[] { 13.0, 41.0 }, new[] { 13.0, 42.0 }, new[] { 12.0, 42.0 }, new[] { 12.0, 41.0 } },
                new[] { new[] { 12.2, 41.2 }, new[] { 12.2, 41.8 }, new[] { 12.8, 41.8 }, new[] { 12.8, 41.2 }, new[] { 12.2, 41.2 } },
            },
        };
        // Each building gets id "b"+i and height i, so index 0 gives id "b0" and height 0. The
        // count is above 10,000 so that a capped tile would fail the check below.
        JsonElement model = JsonSerializer.SerializeToElement(new
        {
            buildings = Enumerable.Range(0, 10_007).Select(i => new
            {
                type = "Feature",
                properties = new { id = "b" + i, height = i },
                geometry = polygon,
            }),
            zones = new[]
            {
                new { type = "Feature", properties = new { id = "zone-owner" }, geometry = new { type = "Point", coordinates = new[] { -20d, -20d } }, shape = new { type = "Feature", properties = new { id = "shape-id", colour = "red" }, geometry = polygon } },
            },
            stops = new[]
            {
                new { type = "Feature", properties = new { id = "terminal", designed = true }, geometry = new { type = "Point", coordinates = new[] { 12d, 41d } } },
                new { type = "Feature", properties = new { id = "ordinary", designed = false }, geometry = new { type = "Point", coordinates = new[] { 12d, 41d } } },
            },
            transitRoutes = new[]
            {
                new { type = "Feature", properties = new { id = "bus", vehicleType = "bus" }, geometry = polygon },
                new { type = "Feature", properties = new { id = "rail", vehicleType = "rail" }, geometry = polygon },
            },
        });

        // The returned snapshot's ProjectDirectory and Revision are the keys for every later tile
        // read.
        BrasaRixProjectSnapshot project = await BrasaRixProjectStore.CreateAsync(Path.Combine(output, "feature-tiles"), "tile-test", "Feature tiles", model, null, CancellationToken.None);
        byte[] bytes = await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, project.Revision, "buildings", 0, 0, 0, CancellationToken.None);
        using JsonDocument doc = JsonDocument.Parse(bytes);
        JsonElement features = doc.RootElement.GetProperty("features");
        // Both the serialized array length and the reported featureCount must equal all 10,007
        // buildings.
        if (features.GetArrayLength() != 10_007 || doc.RootElement.GetProperty("featureCount").GetInt32() != 10_007)
        {
            throw new Exception("Feature tiles must not inherit the old 10,000-feature viewport truncation.");
        }
        // The feature is looked up by id rather than by position, because tile order is not
        // asserted.
        JsonElement first = features.EnumerateArray().First(f => f.GetProperty("properties").GetProperty("id").GetString() == "b0");
        // The geometry must deep-equal the input polygon, including its hole ring, and
        // __brasaRixRowKey must match the id "b0".
        if (!JsonElement.DeepEquals(first.GetProperty("geometry"), model.GetProperty("buildings")[0].GetProperty("geometry"))
            || first.GetProperty("properties").GetProperty("__brasaRixRowKey").GetString() != "b0")
        {
            throw new Exception("Original polygon rings, holes or persistent picking identity changed.");
        }

        byte[] repeated = await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, project.Revision, "buildings", 0, 0, 0, CancellationToken.None);
        // ReferenceEquals requires the very same array instance to be returned. A freshly rebuilt
        // array with identical bytes would still fail.
        if (!ReferenceEquals(bytes, repeated)) throw new Exception("Resident native feature tile was not reused.");

        // A null result fails the test. The returned string is passed as an extra argument to the
        // prepared tile reads below.
        string? building = await BrasaRixProjectStore.PrepareBuildingMapAsync(project.ProjectDirectory, project.Revision, CancellationToken.None)
            ?? throw new Exception("Expected prepared building cartography.");
        bytes = await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, project.Revision, "buildings", 1, 1, 0, CancellationToken.None, "entity", null, building, null);
        using JsonDocument prepared = JsonDocument.Parse(bytes);
        var expected = features.EnumerateArray().ToDictionary(f => f.GetProperty("properties").GetProperty("id").GetString()!);
        foreach (JsonElement feature in prepared.RootElement.GetProperty("features").EnumerateArray())
        {
            string id = feature.GetProperty("properties").GetProperty("id").GetString()!;
            // DeepEquals compares the whole feature, so geometry, properties and row key must all
            // be unchanged by preparation.
            if (!expected.Remove(id, out JsonElement original) || !JsonElement.DeepEquals(original, feature))
            {
                throw new Exception("The prepared building changed geometry, attributes or picking identity.");
            }
        }
        if (expected.Count != 0) throw new Exception("The prepared area omitted buildings.");
        // Tile (1,1,0) must hold every building, so its neighbour (1,0,0) must report zero
        // features.
        bytes = await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, project.Revision, "buildings", 1, 0, 0, CancellationToken.None, "entity", null, building, null);
        using JsonDocument outside = JsonDocument.Parse(bytes);
        if (outside.RootElement.GetProperty("featureCount").GetInt32() != 0)
        {
            throw new Exception("Buildings escaped the selected tile.");
        }

        // The zone's own geometry is a point at (-20,-20), far from the polygon, while its nested
        // shape feature carries the polygon. The "shape" view at (1,1,0) must return the shape's
        // geometry and colour, but keyed by the owning zone id "zone-owner", not "shape-id".
        bytes = await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, project.Revision, "zones", 1, 1, 0, CancellationToken.None, "shape");
        using JsonDocument zones = JsonDocument.Parse(bytes);
        JsonElement shape = zones.RootElement.GetProperty("features")[0];
        if (!JsonElement.DeepEquals(shape.GetProperty("geometry"), model.GetProperty("zones")[0].GetProperty("shape").GetProperty("geometry"))
            || shape.GetProperty("properties").GetProperty("__brasaRixRowKey").GetString() != "zone-owner"
            || shape.GetProperty("properties").GetProperty("colour").GetString() != "red")
        {
            throw new Exception("Zone shape, attributes, owner identity or shape-only tile coverage changed.");
        }

        bytes = await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, project.Revision, "stops", 0, 0, 0, CancellationToken.None, "terminals");
        using JsonDocument terminals = JsonDocument.Parse(bytes);
        bytes = await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, project.Revision, "zones", 0, 0, 0, CancellationToken.None, "centroid");
        using JsonDocument centroids = JsonDocument.Parse(bytes);
        JsonElement point = centroids.RootElement.GetProperty("features")[0];
        // The centroid feature must be a bare Point with no shape property, and still keyed by the
        // owning zone.
        if (point.TryGetProperty("shape", out _) || point.GetProperty("geometry").GetProperty("type").GetString() != "Point"
            || point.GetProperty("properties").GetProperty("__brasaRixRowKey").GetString() != "zone-owner")
        {
            throw new Exception("Centroid payload is not a minimal persistent point.");
        }
        // The same centroid view at the shape's tile (1,1,0) must be empty, so the centroid does
        // not also appear wherever the shape lies.
        bytes = await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, project.Revision, "zones", 1, 1, 0, CancellationToken.None, "centroid");
        using JsonDocument outsideCentroid = JsonDocument.Parse(bytes);
        if (outsideCentroid.RootElement.GetProperty("featureCount").GetInt32() != 0)
        {
            throw new Exception("Centroid duplicated into a shape-only tile.");
        }
        // The collection is named "transit_routes" here, although the model key is transitRoutes.
        // Both routes share one polygon, so only the vehicle-type filter can make the first
        // returned feature "bus" here and "rail" below.
        bytes = await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, project.Revision, "transit_routes", 0, 0, 0, CancellationToken.None, "entity", new[] { "bus" });
        using JsonDocument bus = JsonDocument.Parse(bytes);
        bytes = await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, project.Revision, "transit_routes", 0, 0, 0, CancellationToken.None, "entity", new[] { "rail" });
        using JsonDocument rail = JsonDocument.Parse(bytes);
        if (terminals.RootElement.GetProperty("featureCount").GetInt32() != 1
            || bus.RootElement.GetProperty("features")[0].GetProperty("properties").GetProperty("id").GetString() != "bus"
            || rail.RootElement.GetProperty("features")[0].GetProperty("properties").GetProperty("id").GetString() != "rail")
        {
            throw new Exception("Derived tile views mixed terminals or route types.");
        }

        using JsonDocument mutations = JsonDocument.Parse("""[{"operation":"delete","collection":"buildings","elementId":"b0"}]""");
        // The deletion of b0 is applied against the current revision. updated.Project.Revision
        // carries the revision to use afterwards.
        BrasaRixEntityMutationResult updated = await BrasaRixProjectStore.ApplyEntityMutationsAsync(project.ProjectDirectory, project.Revision, mutations.RootElement, null, CancellationToken.None, false, false, false, true, false, false);
        try
        {
            // The pre-edit revision must now raise InvalidOperationException. Any other exception
            // propagates, and a successful read reaches the throw below instead.
            await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, project.Revision, "buildings", 0, 0, 0, CancellationToken.None);
            throw new Exception("A cached stale revision was served after an edit.");
        }
        catch (InvalidOperationException)
        {
        }
        // 10,006 is 10,007 minus the deleted b0.
        bytes = await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, updated.Project.Revision, "buildings", 0, 0, 0, CancellationToken.None);
        using JsonDocument fresh = JsonDocument.Parse(bytes);
        if (fresh.RootElement.GetProperty("featureCount").GetInt32() != 10_006)
        {
            throw new Exception("Edited feature tiles are stale.");
        }
        try
        {
            // A collection name containing ';' must raise ArgumentException. Subclasses such as
            // ArgumentNullException would also satisfy this catch.
            await BrasaRixProjectStore.ReadFeatureTileAsync(project.ProjectDirectory, updated.Project.Revision, "invalid;table", 0, 0, 0, CancellationToken.None);
            throw new Exception("Invalid collection accepted.");
        }
        catch (ArgumentException)
        {
        }

        // The flags are constants; reaching this line is itself the evidence that every check
        // above passed.
        await File.WriteAllTextAsync(Path.Combine(output, "native-feature-tiles.json"), JsonSerializer.Serialize(new { success = true, baseFeatureCount = 10_007, resident = true, geometryPreserved = true, preparedIntersectionOnly = true, shapePayload = true, centroidPayload = true, shapeOnlyCoverage = true, derivedViews = true, edited = true, staleRejected = true, invalidCollectionRejected = true }));
    }
}

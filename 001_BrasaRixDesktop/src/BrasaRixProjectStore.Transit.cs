using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>Small readers and geometry helpers of the transit design, parking source and terrain pieces.</summary>
internal static partial class BrasaRixProjectStore
{
    private static JsonElement V(object value) => ToJsonElement(value);

    /// <summary>A longitude/latitude pair from a GeoJSON position.</summary>
    private static double[] Point(JsonElement coordinate) => ReadLongitudeLatitude(coordinate);

    private static double Distance(double[] from, double[] to) => DistanceMeters(from, to);

    /// <summary>Normalised Web Mercator x (0 at 180°W, 1 at 180°E).</summary>
    private static double MercatorX(double longitude) => BrasaRixRenderCache.Project(longitude, 0).X;

    /// <summary>Normalised Web Mercator y (0 at the north limit, 1 at the south limit).</summary>
    private static double MercatorY(double latitude) => BrasaRixRenderCache.Project(0, latitude).Y;

    /// <summary>Zone centres placed on the terrain model carry a "terrain" node id.</summary>
    private static bool IsTerrainId(JsonNode? id) => id?.ToString().StartsWith("terrain", StringComparison.OrdinalIgnoreCase) == true;

    private static JsonElement J(JsonElement feature) => FeatureProperties(feature);
    private static double NumberRequired(JsonElement properties, string key) => RequiredSourceNumber(properties, key);
    private static string StringRequired(JsonElement properties, string key) => RequiredSourceText(properties, key);

    /// <summary>A parking source zone, read by the import closure against the known road nodes.</summary>
    private static ParkingSourceZone Zone(JsonElement properties, HashSet<string> nodes) => new ParkingSourceReader { ids = nodes }.ReadZone(properties);

    private static JsonElement ReadFeature(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    private static async Task InsertSpatialEntityAsync(SqliteConnection connection, SqliteTransaction transaction, string collection, string internalId, BrasaRixSpatialExtent bounds, CancellationToken cancellationToken)
        => await InsertSpatialRowAsync(connection, transaction, collection, internalId, bounds, cancellationToken);

    /// <summary>A stored feature by element id; links without one are addressed by "@link-ordinal:N".</summary>
    private static JsonElement? ReadTransitFeature(SqliteConnection db, SqliteTransaction tx, string collection, string id)
    {
        if (collection is not ("transit_routes" or "stops" or "line_segments" or "links" or "nodes")) throw new InvalidDataException("Unsupported transit collection.");
        using var command = db.CreateCommand();
        command.Transaction = tx;
        var byOrdinal = collection == "links" && id.StartsWith(TransitRoadOrdinalPrefix, StringComparison.Ordinal)
            && long.TryParse(id.AsSpan(TransitRoadOrdinalPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var ordinal);
        command.CommandText = $"SELECT {EntityJsonExpression(db, "", true)} FROM {QuoteIdentifier(collection)} WHERE " + (byOrdinal ? "ordinal=$id" : "element_id=$id");
        command.Parameters.AddWithValue("$id", byOrdinal ? long.Parse(id.AsSpan(TransitRoadOrdinalPrefix.Length), CultureInfo.InvariantCulture) : id);
        return command.ExecuteScalar() is string json ? ReadFeature(json) : null;
    }

    private static JsonElement ReadTransitDesignVersion(SqliteConnection db, SqliteTransaction tx, string projectId, string versionId)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE name='ms_transit_design_versions'";
        if (command.ExecuteScalar() is null) throw new InvalidDataException("Unknown transit design version.");
        command.CommandText = "SELECT document FROM ms_transit_design_versions WHERE id=$id AND project_id=$project";
        command.Parameters.AddWithValue("$id", versionId);
        command.Parameters.AddWithValue("$project", projectId);
        return command.ExecuteScalar() is string document ? ReadFeature(document) : throw new InvalidDataException("Unknown transit design version.");
    }

    /// <summary>The references one design check resolves: drawn features first, then stored ones, each remembered.</summary>
    private sealed partial class TransitReferenceScope(SqliteConnection db, SqliteTransaction tx, SortedDictionary<string, JsonElement> snapshot, Dictionary<string, JsonElement> localFeatures, List<TransitDesignIssue> issues)
    {
        private readonly SortedDictionary<string, JsonElement> snapshot = snapshot;
        private readonly Dictionary<string, JsonElement> localFeatures = localFeatures;
        private readonly List<TransitDesignIssue> issues = issues;

        private JsonElement? ResolveStored(string collection, string id) => ReadTransitFeature(db, tx, collection, id);
    }
}

internal static partial class BrasaRixProjectStore
{
    private static double[] OnePoint(JsonElement coordinate) => ReadLongitudeLatitude(coordinate);
    private static double ProjectedMeters(double[] from, double[] to) => DistanceMeters(from, to);
}

internal static partial class BrasaRixProjectStore
{
    /// <summary>The cache key of a regional study-area extract: the extract name and the exact polygon text.</summary>
    private static string RegionalCacheKey(string slug, JsonElement geometry)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(slug + "\n" + geometry.GetRawText()))).ToLowerInvariant();

    /// <summary>The study-area border as stored with the extract: a checked Polygon or MultiPolygon.</summary>
    private static string PreparedBorderJson(JsonElement geometry)
    {
        var node = JsonNode.Parse(geometry.GetRawText()) as JsonObject ?? throw new InvalidDataException("The study area must be a polygon.");
        var shape = node["type"]?.ToString() == "Feature" ? node["geometry"] as JsonObject : node;
        if (shape?["type"]?.ToString() is not ("Polygon" or "MultiPolygon") || shape["coordinates"] is not JsonArray coordinates) throw new InvalidDataException("The study area must be a polygon.");
        var budget = new BrasaRix.Strategic.VertexBudget();
        CountCoordinateVertices(coordinates, ref budget);
        return shape.ToJsonString();
    }
}

internal static partial class BrasaRixProjectStore
{
    /// <summary>The car road graph, turns and zones of a project as the parking design reads them.</summary>
    internal static Task<ParkingSourceGraph> ReadParkingSourceAsync(string path) => ReadParkingSourceGraphAsync(path);

    /// <summary>
    /// The road reference around external bus corridors, built from the region's retained extract
    /// (and any pinned neighbouring extracts).
    /// </summary>
    internal static Task<object?> PrepareAutomaticTransitRoadReferenceAsync(string projectPath, string region, string? localSourcePath, JsonElement corridors,
        JsonElement existingWayIds, IProgress<BrasaRixProjectWriteProgress>? progress, CancellationToken token, JsonElement? additionalPbfSources = null)
        => BuildExternalBusRoadReferenceAsync(region, projectPath, localSourcePath, corridors, additionalPbfSources, existingWayIds, token, progress);
}

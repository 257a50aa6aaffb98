// Stand-in for the freight engine's FreightTransport.Network evidence classifier: decides which OSM
// areas (buildings, land use, water) and which multipolygon member roles count as territorial evidence.
namespace FreightTransport.Network;

public static class TransportEvidenceClassifier
{
    // Multipolygon member roles the area reader understands; an empty role counts as an outer ring.
    public static bool Supports(string role) => role is "" or "outer" or "inner";

    // Areas that carry land use or activity: buildings, land use, water, leisure and amenity polygons.
    public static bool Supports(IReadOnlyDictionary<string, string> tags) =>
        tags.ContainsKey("building") || tags.ContainsKey("landuse") || tags.ContainsKey("leisure") ||
        tags.ContainsKey("amenity") || tags.ContainsKey("water") ||
        tags.TryGetValue("natural", out var natural) && natural is "water" or "wood" or "wetland" or "scrub" ||
        tags.TryGetValue("waterway", out var waterway) && waterway is "riverbank" or "dock";
}

/*
 * Finds the roads, transit stops and zoning separators touching a study polygon by reading the
 * same extract three times. The first pass keeps the ids of nodes inside the polygon and collects
 * the stop nodes there. The second keeps highway and separator ways with at least two references
 * and one inside node, and gathers every node they reference. The third locates those referenced
 * nodes, and each kept way then becomes a road or separator, ordered by id, with unlocated nodes
 * dropped and counted as missing.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// A light reading of a regional extract for the study-area search: the roads and public
/// transport stops inside the study polygon and the zoning separators (rivers, canals, water,
/// railways) that cross it. Roads keep their ordered points; a road is complete only when every
/// one of its nodes was found.
/// </summary>
internal static class LocalTransitOsmPbfReader
{
    internal readonly record struct Point(double Lat, double Lon);
    internal sealed record Road(long Id, string? Name, string Highway, Point[] Points);
    internal sealed record Stop(long Id, string? Name, Point Position);
    internal sealed record Separator(long Id, string Kind, Point[] Points);
    internal sealed record Capture(bool Complete, long MissingNodes);
    internal sealed record SearchResult(IReadOnlyList<Road> Roads, IReadOnlyList<Stop> Stops, IReadOnlyList<Separator> Separators, Capture Captured, List<string> Diagnostics);

    internal static SearchResult ParseStudyAreaSearchOnly(string pbfPath, JsonElement geometry, CancellationToken cancellationToken)
    {
        var polygon = BrasaRixProjectStore.PbfSelectionPolygon.Parse(geometry);
        var inside = new HashSet<long>();
        var stops = new List<Stop>();
        OsmPbfReader.Read(pbfPath, null!, node =>
        {
            if (!polygon.Contains(node.Longitude, node.Latitude)) return;
            inside.Add(node.Id);
            if (IsStop(node.Tags)) stops.Add(new Stop(node.Id, node.Tags.GetValueOrDefault("name"), new Point(node.Latitude, node.Longitude)));
        }, null!, static (_, _) => { }, cancellationToken);
        var candidates = new List<(long Id, IReadOnlyDictionary<string, string> Tags, long[] Nodes)>();
        var wanted = new HashSet<long>();
        OsmPbfReader.Read(pbfPath, way =>
        {
            bool road = way.Tags.ContainsKey("highway");
            string? separator = SeparatorKind(way.Tags);
            if (!road && separator is null) return;
            var nodes = OsmPbfReader.DecodeReferenceDeltas(way.PackedReferenceDeltas);
            if (nodes.Length < 2 || !nodes.Any(inside.Contains)) return;
            candidates.Add((way.Id, way.Tags, nodes));
            wanted.UnionWith(nodes);
        }, null!, null!, static (_, _) => { }, cancellationToken);
        var points = new Dictionary<long, Point>();
        OsmPbfReader.Read(pbfPath, null!, node => points[node.Id] = new Point(node.Latitude, node.Longitude), wanted.Contains, static (_, _) => { }, cancellationToken);
        var roads = new List<Road>();
        var separators = new List<Separator>();
        var diagnostics = new List<string>();
        // Counts the referenced nodes the third pass did not locate. For a way with nodes 1, 2 and
        // 3 where only 3 is absent, its path keeps two points, missing is 1 and the capture is
        // incomplete.
        long missing = wanted.LongCount(id => !points.ContainsKey(id));
        foreach (var (id, tags, nodes) in candidates.OrderBy(candidate => candidate.Id))
        {
            var path = nodes.Where(points.ContainsKey).Select(node => points[node]).ToArray();
            if (path.Length == 0) { diagnostics.Add($"way {id} has no located node"); continue; }
            // A way tagged highway becomes a road even when it also carries a separator tag, such
            // as railway=rail.
            if (tags.TryGetValue("highway", out var highway)) roads.Add(new Road(id, tags.GetValueOrDefault("name"), highway, path));
            else separators.Add(new Separator(id, SeparatorKind(tags)!, path));
        }
        if (missing > 0) diagnostics.Add($"{missing} referenced nodes are missing from the extract");
        // Stops are sorted by node id, like the roads and separators, so repeated runs give the
        // same order.
        return new SearchResult(roads, stops.OrderBy(stop => stop.Id).ToArray(), separators, new Capture(missing == 0, missing), diagnostics);
    }

    /// <summary>
    /// Only nodes are tested, so a station mapped as a way is not a stop here.
    /// </summary>
    private static bool IsStop(IReadOnlyDictionary<string, string> tags)
        => tags.GetValueOrDefault("public_transport") is "platform" or "stop_position" or "station"
           || tags.GetValueOrDefault("highway") == "bus_stop" || tags.GetValueOrDefault("railway") is "stop" or "halt" or "station" or "tram_stop";

    /// <summary>
    /// Rivers, canals, natural=water or any water tag give "water", and railway=rail gives
    /// "railway"; any other way is no separator. Water is checked first, so a way tagged both
    /// waterway=canal and railway=rail counts as water.
    /// </summary>
    private static string? SeparatorKind(IReadOnlyDictionary<string, string> tags)
        => tags.GetValueOrDefault("waterway") is "river" or "canal" ? "water" : tags.GetValueOrDefault("natural") == "water" || tags.ContainsKey("water") ? "water"
           : tags.GetValueOrDefault("railway") == "rail" ? "railway" : null;
}

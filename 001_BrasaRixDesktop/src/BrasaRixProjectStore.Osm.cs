using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    private static string OsmWayIdentifier(long id) => FormatId(id);
    private static string OsmNodeIdentifier(long id) => RailNodeEntityId(id);

    /// <summary>
    /// Maps restriction relations onto the imported directed roads as turn rules over their node
    /// ids (BrasaRix.Transport.RoadTurnRule): a "no_*" rule gives the from→to movement at its via
    /// node a delay of -1 (prohibited), an "only_*" rule a delay of -2 (mandatory, so every other
    /// exit is prohibited). A relation whose from and to roads do not meet at the via node is
    /// returned unresolved, its reason among its tags. Both carry osm_relation, by which a reimport
    /// replaces them while authored turns stay.
    /// </summary>
    private static (JsonArray Turns, JsonArray Unresolved) ConvertOsmTurnRestrictions(IReadOnlyList<OsmPbfRelation> restrictions, List<OsmTurnArc> arcs)
    {
        var turns = new JsonArray();
        var unresolved = new JsonArray();
        foreach (var relation in restrictions)
        {
            var restriction = relation.Tags.GetValueOrDefault("restriction") ?? "";
            var from = relation.Members.Where(member => member.Role == "from" && member.Type == "way").Select(member => member.Reference).ToArray();
            var via = relation.Members.Where(member => member.Role == "via" && member.Type == "node").Select(member => member.Reference).ToArray();
            var to = relation.Members.Where(member => member.Role == "to" && member.Type == "way").Select(member => member.Reference).ToArray();
            string? reason = from.Length != 1 || via.Length != 1 || to.Length != 1 ? "unsupported_members"
                : !(restriction.StartsWith("no_", StringComparison.Ordinal) || restriction.StartsWith("only_", StringComparison.Ordinal)) ? "unsupported_restriction" : null;
            var entering = reason is null ? arcs.Where(arc => arc.Way == from[0] && arc.Head == via[0]).ToArray() : [];
            var leaving = reason is null ? arcs.Where(arc => arc.Tail == via[0] && arc.Way == to[0]).ToArray() : [];
            if (reason is null && (entering.Length == 0 || leaving.Length == 0)) reason = "incomplete_network_mapping";
            if (reason is not null)
            {
                var tags = new JsonObject(relation.Tags.Select(tag => KeyValuePair.Create(tag.Key, (JsonNode?)tag.Value))) { ["reason"] = reason };
                unresolved.Add(new JsonObject { ["id"] = relation.Id, ["reason"] = reason, ["tags"] = tags, ["osm_relation"] = relation.Id });
                continue;
            }
            double delay = restriction.StartsWith("no_", StringComparison.Ordinal) ? -1d : -2d;
            foreach (var enter in entering)
                // On a single way (from = to) a u-turn rule takes the movements back to where the
                // road came from, any other rule the movements through.
                foreach (var exit in leaving.Where(exit => from[0] != to[0] || (exit.Head == enter.Tail) == restriction.EndsWith("u_turn", StringComparison.Ordinal)))
                    turns.Add(new JsonObject
                    {
                        ["id"] = $"osm-turn:{relation.Id.ToString(CultureInfo.InvariantCulture)}:{enter.Tail.ToString(CultureInfo.InvariantCulture)}:{exit.Head.ToString(CultureInfo.InvariantCulture)}",
                        ["from"] = enter.Tail.ToString(CultureInfo.InvariantCulture),
                        ["via"] = via[0].ToString(CultureInfo.InvariantCulture),
                        ["to"] = exit.Head.ToString(CultureInfo.InvariantCulture),
                        ["delay"] = delay,
                        ["restriction"] = restriction,
                        ["osm_relation"] = relation.Id
                    });
        }
        return (turns, unresolved);
    }

    private sealed partial class OsmCollectionWriter
    {
        /// <summary>
        /// The native inserts are prepared on the connection handle, not enlisted in a managed
        /// transaction, so a batch commit leaves them valid: there is nothing to detach.
        /// </summary>
        internal void BreakTransactionForLargeWrite() { }

        /// <summary>The native inserts continue in the next batch transaction as they are.</summary>
        internal void ResumeTransactionAfterLargeWrite() { }
    }
}

internal static partial class BrasaRixProjectStore
{
    private sealed partial class OsmCollectionWriter
    {
        /// <summary>Inserts a row keyed by a promoted cell value.</summary>
        internal void Insert(object elementId, BrasaRixRowCodec.Row row, double west, double south, double east, double north)
            => Insert(Convert.ToString(elementId, CultureInfo.InvariantCulture) ?? throw new InvalidDataException("An OSM row has no id."), row, west, south, east, north);
    }
}

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Writes the regional railway reference: every rail, tram and metro way of the extract (tram
    /// tracks also when a tram route uses them), split at shared nodes, as directed links between
    /// "rail:node:N" points. Returns the node and link counts.
    /// </summary>
    private static (int Nodes, int Links) WriteAutomaticRailwayReference(string source, string sourceHash, string output, IProgress<BrasaRixProjectWriteProgress>? progress, CancellationToken token)
    {
        var builder = new RailReferenceBuilder { progress = progress, ways = [], wanted = [], tramRouteWays = [], coordinates = [], junctions = [] };
        OsmPbfReader.Read(source, builder.AddWay, null!, null!, builder.ReportWayProgress, token, builder.AddTramRoute);
        builder.ways.RemoveAll(builder.IsNotRailway);
        builder.wanted = builder.ways.SelectMany(way => way.Nodes).ToHashSet();
        OsmPbfReader.Read(source, null!, builder.AddNode, builder.wanted.Contains, builder.ReportNodeProgress, token);
        var usage = new Dictionary<long, int>();
        foreach (var way in builder.ways)
        {
            foreach (var node in way.Nodes.Distinct()) usage[node] = usage.GetValueOrDefault(node) + 1;
            builder.junctions.Add(way.Nodes[0]); builder.junctions.Add(way.Nodes[^1]);
        }
        foreach (var (node, count) in usage) if (count > 1) builder.junctions.Add(node);
        using var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using (builder.json = new Utf8JsonWriter(stream))
        {
            builder.json.WriteStartObject();
            builder.json.WriteString("type", "FeatureCollection");
            builder.json.WriteString("sourceSha256", sourceHash);
            builder.json.WriteStartArray("features");
            var nodes = 0;
            foreach (var entry in builder.coordinates.OrderBy(entry => entry.Key).Where(builder.IsJunction))
            {
                token.ThrowIfCancellationRequested();
                builder.json.WriteStartObject();
                builder.json.WriteString("type", "Feature");
                builder.WriteGeometry("Point", entry.Value, null);
                builder.json.WriteStartObject("properties");
                builder.json.WriteString("id", RailNodeEntityId(entry.Key));
                builder.json.WriteBoolean("automatic_rail_reference", true);
                builder.json.WriteEndObject();
                builder.json.WriteEndObject();
                nodes++;
            }
            foreach (var way in builder.ways.OrderBy(way => way.Id))
            {
                token.ThrowIfCancellationRequested();
                var modes = AutomaticRailwayModes(way.Tags, builder.tramRouteWays.Contains(way.Id));
                var type = "rail:" + (way.Tags.GetValueOrDefault("railway") ?? "rail");
                var present = way.Nodes.Where(builder.coordinates.ContainsKey).ToArray();
                var segment = 0;
                var start = 0;
                for (var index = 1; index < present.Length; index++)
                {
                    if (!builder.junctions.Contains(present[index]) && index < present.Length - 1) continue;
                    var ids = present[start..(index + 1)];
                    var metres = 0d;
                    for (var step = 1; step < ids.Length; step++)
                    {
                        var (x0, y0) = builder.coordinates[ids[step - 1]]; var (x1, y1) = builder.coordinates[ids[step]];
                        metres += DistanceMeters([x0, y0], [x1, y1]);
                    }
                    builder.WriteLink(ids, "f", metres, way, type, modes, segment);
                    if (way.Tags.GetValueOrDefault("oneway") is not ("yes" or "true" or "1"))
                        builder.WriteLink(ids.Reverse().ToArray(), "b", metres, way, type, modes, segment);
                    segment++;
                    start = index;
                }
            }
            builder.json.WriteEndArray();
            builder.json.WriteEndObject();
            builder.json.Flush();
            return (nodes, builder.links);
        }
    }

    /// <summary>The closure a parking source import reads its tables and node ids through.</summary>
    private sealed partial class ParkingSourceReader
    {
        internal SqliteConnection db = null!;
        internal SqliteTransaction tx = null!;
        internal HashSet<string> ids = null!;

        private static string Text(JsonElement properties, string key) => RequiredSourceText(properties, key);
        private static double Number(JsonElement properties, string key) => RequiredSourceNumber(properties, key);
    }

    /// <summary>The state of one external bus road reference build.</summary>
    private sealed partial class BusRoadReferenceBuild
    {
        internal IReadOnlyList<string> sources = null!;
        internal string temporary = null!;
        internal (double West, double South, double East, double North)[] windows = null!;
        internal HashSet<string> excluded = null!;
        internal object identities = null!;
        internal BusReferenceSettings settings = null!;
    }

    /// <summary>The acquisition corridors, progress and cancellation of a bus road reference build.</summary>
    private sealed record BusReferenceSettings(JsonElement corridors, Action<long, long>? progress, CancellationToken token);
}

/// <summary>Extraction of the road graph around bus corridors from one or more regional extracts.</summary>
internal static class PbfOsmRuntime
{
    /// <summary>Writes the road graph inside the windows to the output file; returns the way and node counts.</summary>
    internal static (int Ways, int Nodes) ConvertPbfToRoadGraphJson(IReadOnlyList<string> sources, string output, (double West, double South, double East, double North)[] windows, HashSet<string> excluded, CancellationToken token)
        => BrasaRixProjectStore.BuildBusRoadReference(sources, output, windows, excluded, token);
}

internal static partial class BrasaRixProjectStore
{
    internal static (int Ways, int Nodes) BuildBusRoadReference(IReadOnlyList<string> sources, string output, (double West, double South, double East, double North)[] windows, HashSet<string> excluded, CancellationToken token)
    {
        var identities = sources.Select(source => new { name = Path.GetFileName(source), bytes = new FileInfo(source).Length }).ToArray();
        var build = new BusRoadReferenceBuild
        {
            sources = sources, temporary = output, windows = windows, excluded = excluded, identities = identities,
            settings = new BusReferenceSettings(System.Text.Json.JsonSerializer.SerializeToElement(windows.Select(window => new[] { window.West, window.South, window.East, window.North })), null, token)
        };
        var (nodes, ways) = build.WriteToTemporary();
        return (ways, nodes);
    }
}

internal static partial class BrasaRixProjectStore
{
    internal sealed partial class PbfSelectionPolygon
    {
        private sealed partial class Ring
        {
            private sealed partial class EdgeIndex
            {
                private const int LeafEdges = 8;

                /// <summary>
                /// A latitude interval tree over the ring's edges: each node spans the latitudes of
                /// its slice of edges, halves split until a leaf holds at most eight edges.
                /// </summary>
                private static EdgeIndex Build((double Longitude, double Latitude)[] ring, int[] order, int start, int count)
                {
                    double minLat = double.PositiveInfinity, maxLat = double.NegativeInfinity;
                    for (int index = start; index < start + count; index++)
                    {
                        int self = order[index];
                        var current = ring[self];
                        var previous = ring[self == 0 ? ring.Length - 1 : self - 1];
                        minLat = Math.Min(minLat, Math.Min(current.Latitude, previous.Latitude));
                        maxLat = Math.Max(maxLat, Math.Max(current.Latitude, previous.Latitude));
                    }
                    if (count <= LeafEdges) return new EdgeIndex(order, start, count, minLat, maxLat, null, null);
                    int half = count / 2;
                    return new EdgeIndex(order, start, count, minLat, maxLat, Build(ring, order, start, half), Build(ring, order, start + half, count - half));
                }
            }
        }
    }
}

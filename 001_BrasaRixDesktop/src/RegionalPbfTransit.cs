using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// Public transport evidence of a regional extract: stops inside the study area, the route and
/// stop-area relations that serve the area, and the member ways and nodes those relations need,
/// written with the extract under "transit".
/// </summary>
internal sealed class RegionalPbfTransit
{
    private static readonly HashSet<string> RouteTypes = new(StringComparer.Ordinal) { "bus", "trolleybus", "tram", "train", "subway", "light_rail", "monorail", "ferry", "share_taxi" };
    private HashSet<long> inside = [];
    private readonly HashSet<long> selectedWays = [];
    private readonly Dictionary<long, OsmPbfRelation> relations = [];
    private readonly HashSet<long> memberWays = [];
    private readonly HashSet<long> memberNodes = [];
    private readonly Dictionary<long, long[]> wayNodes = [];
    private readonly Dictionary<long, OsmPbfNode> stops = [];

    internal static bool IsRouteType(string? type) => type is not null && RouteTypes.Contains(type);

    internal bool HasStop(IReadOnlyDictionary<string, string> tags)
        => tags.GetValueOrDefault("public_transport") is "platform" or "stop_position" or "station" or "stop_area"
           || tags.GetValueOrDefault("highway") is "bus_stop" or "platform"
           || tags.GetValueOrDefault("railway") is "stop" or "halt" or "station" or "tram_stop" or "platform";

    /// <summary>The study-area nodes; evidence is kept only where it touches them.</summary>
    internal void Select(HashSet<long> studyAreaNodes) => inside = [.. studyAreaNodes];

    internal void SelectWay(long id, IEnumerable<long> nodes)
    {
        selectedWays.Add(id);
        wayNodes[id] = nodes.ToArray();
    }

    /// <summary>Route and stop-area relations are kept with all their members.</summary>
    internal void Observe(OsmPbfRelation relation)
    {
        var type = relation.Tags.GetValueOrDefault("type");
        if (!(type == "route" && IsRouteType(relation.Tags.GetValueOrDefault("route")) || type == "public_transport" && relation.Tags.GetValueOrDefault("public_transport") == "stop_area")) return;
        relations[relation.Id] = relation;
        foreach (var member in relation.Members)
        {
            if (member.Type == "way") memberWays.Add(member.Reference);
            else if (member.Type == "node") memberNodes.Add(member.Reference);
        }
    }

    /// <summary>Member ways of kept relations bring their nodes into the export.</summary>
    internal void Observe(OsmPbfWay way)
    {
        if (!memberWays.Contains(way.Id)) return;
        var nodes = OsmPbfReader.DecodeReferenceDeltas(way.PackedReferenceDeltas);
        wayNodes[way.Id] = nodes;
        foreach (var node in nodes) memberNodes.Add(node);
    }

    /// <summary>Stops inside the area and member stops of kept relations are recorded.</summary>
    internal void Observe(OsmPbfNode node)
    {
        if (HasStop(node.Tags) && (inside.Contains(node.Id) || memberNodes.Contains(node.Id))) stops[node.Id] = node;
    }

    internal bool NeedsNode(long id) => memberNodes.Contains(id);

    /// <summary>Writes the "transit" member: relations serving the area and the recorded stops.</summary>
    internal void Write(Utf8JsonWriter writer)
    {
        writer.WritePropertyName("transit");
        writer.WriteStartObject();
        writer.WritePropertyName("relations");
        writer.WriteStartArray();
        foreach (var relation in relations.Values.OrderBy(relation => relation.Id))
        {
            bool serves = relation.Members.Any(member => member.Type == "node" && (inside.Contains(member.Reference) || stops.ContainsKey(member.Reference))
                || member.Type == "way" && (selectedWays.Contains(member.Reference) || wayNodes.TryGetValue(member.Reference, out var nodes) && nodes.Any(inside.Contains)));
            if (!serves) continue;
            writer.WriteStartObject();
            writer.WriteNumber("id", relation.Id);
            writer.WritePropertyName("tags");
            JsonSerializer.Serialize(writer, relation.Tags.OrderBy(tag => tag.Key, StringComparer.Ordinal).ToDictionary(tag => tag.Key, tag => tag.Value));
            writer.WritePropertyName("members");
            writer.WriteStartArray();
            foreach (var member in relation.Members)
            {
                writer.WriteStartObject(); writer.WriteString("type", member.Type); writer.WriteNumber("ref", member.Reference); writer.WriteString("role", member.Role); writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WritePropertyName("stops");
        writer.WriteStartArray();
        foreach (var stop in stops.Values.OrderBy(stop => stop.Id))
        {
            writer.WriteStartObject();
            writer.WriteNumber("id", stop.Id); writer.WriteNumber("lon", stop.Longitude); writer.WriteNumber("lat", stop.Latitude);
            writer.WritePropertyName("tags");
            JsonSerializer.Serialize(writer, stop.Tags.OrderBy(tag => tag.Key, StringComparer.Ordinal).ToDictionary(tag => tag.Key, tag => tag.Value));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }
}

/// <summary>One step of a native regional import: phase, message, and bytes done of the source.</summary>
internal sealed record BrasaRixNativeImportProgress(string Phase, string Message, long Completed, long Total);

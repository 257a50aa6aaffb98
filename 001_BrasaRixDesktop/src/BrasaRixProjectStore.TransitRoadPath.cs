/*
 * Builds a bus pattern's road drawing from a chain of directed network links and the pattern's
 * stop sequence. Each link is checked for bus access, continuity and geometry, and its nodes are
 * recorded in order as occurrences. Each stop call is then pinned to one occurrence within 30 m,
 * moving strictly forward. The coordinates and lengths between consecutive pins become draft
 * segments, which go to TransitDesignDrawing.Accept and are tagged with their road links. All row
 * lookups go through one per-call cache over the supplied source callback.
 */
using BrasaRix.Desktop.Transit;
using static BrasaRix.Desktop.BrasaRixProjectStore;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using StaticMultimodal.Equilibrium_GPT;
using BrasaRix.Desktop.Common;
using MicroscopicSimulation;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    private static JsonElement BuildTransitRoadPath(TransitDesignPattern pattern, JsonElement args, Func<string, string, JsonElement?> source)
    {
        // One stop order can be served by several street paths. Each stop call is anchored to one network-node
        // occurrence along the chosen directed links, and the road shape between consecutive stops is cut from
        // the link geometries. Anchors must increase along the path, following the stop sequence.
        string[] ids = JsonSerializer.Deserialize<string[]>(args.GetProperty("linkIds")) ?? [];
        var access = TransitBusAccess.Read(args);
        // Every id must be non-blank and at most 300 characters; one bad id rejects the whole
        // request.
        if (ids.Length is < 1 or > 5_000 || ids.Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 300)) throw new InvalidDataException("Choose 1–5,000 directed network links.");
        if (pattern.StopIds is null || pattern.StopIds.Length is < 2 or > 2_000) throw new InvalidDataException("Choose at least two service stops before assembling the network path.");
        var cache = new Dictionary<(string Source, string Id), JsonElement>();
        // Memoizes source lookups by layer and id, so a node shared by adjacent links is read
        // once. A null from source throws, so later code never handles a missing row.
        JsonElement Row(string layer, string id) => cache.TryGetValue((layer, id), out var row) ? row : cache[(layer, id)] = source(layer, id) ?? throw new InvalidDataException($"{layer} id does not exist: {id}");
        double[] NodeCoordinate(string id) => Point(Row("nodes", id).GetProperty("geometry").GetProperty("coordinates"));
        var remaining = new List<string>();
        var nodes = new List<string>();
        var lines = new List<double[][]>();
        var lengths = new List<double>();
        int vertices = 0;
        foreach (var id in ids)
        {
            var link = Row("links", id);
            var p = Properties(link);
            var allowed = TransitBusAccess.Allowed(id, link, access);
            // False rejects the link outright, while null (unknown access) is accepted but listed
            // in remaining, which feeds the blocked and checks outputs.
            if (allowed == false) throw new InvalidDataException("Arco non percorribile dai bus: " + id);
            if (allowed is null) remaining.Add(id);
            string tail = Field(p, "tail"), head = Field(p, "head");
            // Each link's tail must equal the previous link's head, so the chain is connected and
            // correctly directed.
            if (nodes.Count > 0 && nodes[^1] != tail) throw new InvalidDataException($"Disconnected or reversed network link: {id}. Expected tail {nodes[^1]}.");
            var tail0 = NodeCoordinate(tail);
            var head0 = NodeCoordinate(head);
            var line = link.GetProperty("geometry"); if (line.GetProperty("type").GetString() != "LineString") throw new InvalidDataException("Network link must have a continuous directed LineString: " + id);
            var coords = line.GetProperty("coordinates").EnumerateArray().Select(Point).ToArray();
            vertices += coords.Length;
            // The vertex cap counts all links together, not each link.
            if (coords.Length < 2 || vertices > 100_000) throw new InvalidDataException("Network path geometry is empty or exceeds 100,000 vertices.");
            // Besides matching its own end nodes, each line must start within 1 m of where the
            // previous line ended.
            if (Distance(tail0, coords[0]) > 1 || Distance(head0, coords[^1]) > 1 || (lines.Count > 0 && Distance(lines[^1][^1], coords[0]) > 1)) throw new InvalidDataException($"Geometry does not follow the directed network endpoints within 1 metre: {id}");
            if (!p.TryGetProperty("leng", out var l) || !l.TryGetDouble(out var length) || !double.IsFinite(length) || length <= 0) throw new InvalidDataException("Supply a positive network length in metres: " + id);
            // Only the tail add is conditional, so nodes always holds one more entry than lines:
            // nodes[j] starts lines[j] and nodes[j+1] ends it. For example, three links give four
            // occurrences, 0 to 3.
            if (nodes.Count == 0) nodes.Add(tail); nodes.Add(head); lines.Add(coords); lengths.Add(length);
        }
        var nodePoints = nodes.Select(NodeCoordinate).ToArray();
        TransitDesignDrawing.Validate(pattern);
        var localStops = pattern.Drawing?.Stops.ToDictionary(TransitDesignDrawing.Id) ?? [];
        // Stops drawn in the pattern take precedence over the stops layer. A repeated stop id is
        // resolved once.
        var stopsById = pattern.StopIds.Distinct().ToDictionary(id => id, JsonElement (id) => localStops.TryGetValue(id, out var s) ? s.Clone() : Row("stops", id));
        // An explicit JSON null is treated like an absent property.
        var overrides = args.TryGetProperty("stopNodeIndices", out var overrideProperty) && overrideProperty.ValueKind != JsonValueKind.Null ? JsonSerializer.Deserialize<int[]>(overrideProperty) : null;
        if (overrides is not null && overrides.Length != pattern.StopIds.Length) throw new InvalidDataException("Provide one network-node occurrence index per stop call.");
        var anchors = new List<int>(); var gaps = new List<double>();
        for (int i = 0; i < pattern.StopIds.Length; i++)
        {
            var point = Point(stopsById[pattern.StopIds[i]].GetProperty("geometry").GetProperty("coordinates"));
            // Starting after the previous anchor makes anchors strictly increasing, so two stop
            // calls never share an occurrence.
            int begin = anchors.Count == 0 ? 0 : anchors[^1] + 1;
            // The first call may only use occurrence 0 and the last call only the final
            // occurrence; middle calls may use any later occurrence within 30 m.
            var candidates = Enumerable.Range(begin, Math.Max(0, nodes.Count - begin)).Where(j => (i != 0 || j == 0) && (i != pattern.StopIds.Length - 1 || j == nodes.Count - 1) && Distance(point, nodePoints[j]) <= 30).ToArray();
            // Without overrides, exactly one candidate is required; zero or several give -1, which
            // the next check rejects. An override must still be one of the candidates.
            int anchor = overrides is null ? candidates.Length == 1 ? candidates[0] : -1 : overrides[i];
            if (!candidates.Contains(anchor)) throw new InvalidDataException($"Stop call {i + 1} ({pattern.StopIds[i]}) has {candidates.Length} candidate node occurrences within 30 m: [{string.Join(", ", candidates)}]. Specify an increasing occurrence sequence, or correct the path. First/last stops must match path endpoints.");
            anchors.Add(anchor); gaps.Add(Distance(point, nodePoints[anchor]));
        }
        var features = new List<JsonElement>();
        for (int i = 1; i < anchors.Count; i++)
        {
            int a = anchors[i - 1], b = anchors[i]; var coords = new List<double[]>();
            // Segment i joins lines a through b-1. After the first line, each line drops its first
            // vertex because it repeats the previous end. For example, a=1 and b=3 give all of
            // lines[1] plus lines[2] without its first point.
            for (int j = a; j < b; j++) coords.AddRange(j == a ? lines[j] : lines[j].Skip(1));
            // The segment length is the sum of the network lengths of links a through b-1, not a
            // length measured from the geometry.
            features.Add(TransitDesignModel.Json(new { type = "Feature", properties = new { roadLinkId = "road-draft:" + i, tail = pattern.StopIds[i - 1], head = pattern.StopIds[i], leng = lengths.Skip(a).Take(b - a).Sum() }, geometry = new { type = "LineString", coordinates = coords } }));
        }
        var feature = TransitDesignModel.Json(new { stopIds = pattern.StopIds, stops = stopsById.Values, segments = features });
        var accepted = TransitDesignDrawing.Accept(pattern, feature, source);
        // Each accepted segment names the directed road links it was cut from.
        var road = new TransitPatternMatch { ids = ids, anchors = anchors };
        // Each segment is passed its ordinal, along with the full link id list and the anchors, to
        // WithRoadLinks.
        var orderedSegments = accepted.Drawing!.Segments.Select((s, ordinal) => road.WithRoadLinks(s, ordinal)).ToArray();
        accepted = accepted with { Drawing = new TransitDesignGeometry(accepted.Drawing.Stops, orderedSegments) };
        // busAccessible is null for links with no entry in access. Both requestedLengthMeters and
        // lengthMeters are the total of all link lengths.
        return TransitDesignModel.Json(new { pattern = accepted, access, assessed = ids.Distinct().Select(id => new { roadLinkId = id, busAccessible = access.TryGetValue(id, out var known) ? known : (bool?)null }), blocked = remaining.Distinct(), anchorIndices=anchors,nodeOccurrences=nodes.Select((n,i)=>new{nodeOccurrenceIndex=i,roadNodeId=n}),stopGapMeters=gaps,requestedLengthMeters=lengths.Sum(),lengthMeters = lengths.Sum(), segments = orderedSegments, ordered = stopsById.Values, checks = new[] { remaining.Count == 0 ? "Percorribilità bus indicata per tutti gli archi." : "Percorribilità bus da indicare: " + string.Join(", ", remaining.Distinct()), "Stop matching uses a 30 m editor tolerance and network-node occurrences; stops inside links require a prepared network node. This is not an accessibility or vehicle-clearance check.", "Turn evaluation is outside the scope of this design workflow." } });
    }
}

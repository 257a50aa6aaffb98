/*
 * Rebuilds per-node vehicle admission and arrival series for a dynamic traffic result, and
 * attaches zone identities to centroid map features. Read either delegates native archives or sums
 * saved origin admissions and sink-weighted arc exit volumes into one fixed-length series per
 * node. Saved terminal counts then override those sums, and the total is checked against the
 * summary's completed volume. Classify and the ClassifyRoads overloads feed link endpoints into
 * ClassifyRoadsCore, which labels each centroid feature by whether it lies on the boundary of the
 * selected links. That step and WithZoneIds both rely on ReadZoneIds, which reads the zones table
 * of the project database.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;
using System.Linq;

namespace BrasaRix.Desktop;

internal static class DynamicCentroidProjection
{
    /// <summary>
    /// Restores DTA outputs for the current dynamic graph. The native engine stores
    /// only simulated physical admissions and the sink assignment scaling on saved
    /// arcs. Recomputing those two finite series keeps the projection independent
    /// of the browser's temporary particle rendering.
    /// </summary>
    internal static object Read(JsonElement input, JsonElement result)
    {
        // Native results carry their own curves, so none of the reconstruction below applies to
        // them.
        if (NativeGltmArchive.IsNative(result))
            return NativeGltmResults.CentroidMetadata(result.GetProperty("nativeCurves"), input, null);

        // Accepts either a wrapper with a network property or a bare network object.
        var network = input.TryGetProperty("network", out var saved) ? saved : input;
        var links = result.GetProperty("intervalBoundariesSeconds");
        // There is one interval between each pair of boundaries, so five boundaries give four
        // intervals. Every series below must have exactly this length.
        int clock = links.GetArrayLength() - 1;
        // ToDictionary throws if two nodes share an id, and links are keyed the same way.
        var nodes = network.GetProperty("nodes").EnumerateArray()
            .ToDictionary(n => n.GetProperty("id").GetString()!);
        var link = network.GetProperty("links").EnumerateArray().ToArray();
        var linkIndex = link.Select((item, index) => (Id: item.GetProperty("id").GetString()!, Index: index))
            .ToDictionary(p => p.Id, p => p.Index);
        var admissions = new Dictionary<string, double[]>();
        var arrivals = new Dictionary<string, double[]>();
        bool exact = false;
        // Registers zero series for a node, but only if it exists in the network. Unknown ids are
        // silently ignored, and an existing series is never reset.
        void Ensure(string id)
        {
            if (!nodes.ContainsKey(id)) return;
            admissions.TryAdd(id, new double[clock]);
            arrivals.TryAdd(id, new double[clock]);
        }
        double[] Coordinates(string id) => [nodes[id].GetProperty("lon").GetDouble(), nodes[id].GetProperty("lat").GetDouble()];
        // The exact flag starts false and is set only when a recognised saved source is present,
        // so a result without one is never reported as exact.
        if (result.TryGetProperty("animation", out var animation) && animation.ValueKind == JsonValueKind.Object
            && animation.TryGetProperty("schema", out var animationSchema) && animationSchema.GetString() == "brasarix.dynamic-particles/1")
        {
            exact = true;
            foreach (var origin in animation.GetProperty("origins").EnumerateArray())
            {
                string id = origin.GetProperty("node").GetString()!;
                Ensure(id);
                // Origins whose node is not in the network were not registered by Ensure and are
                // skipped.
                if (!admissions.TryGetValue(id, out var totalAdmissions)) continue;
                var values = origin.GetProperty("admissions").EnumerateArray()
                    .Select(v => v.GetDouble()).ToArray();
                // Admissions are added to the node's total rather than assigned, so several
                // origins naming the same node accumulate.
                if (values.Length != clock || values.Any(v => !double.IsFinite(v) || v < 0))
                    throw new InvalidDataException("Invalid saved centroid admissions.");
                for (int interval = 0; interval < clock; interval++)
                    totalAdmissions[interval] += values[interval];
            }

            // Maps each link index to its per-interval exit volumes, which are later weighted by
            // the sink share of turns leaving that link.
            var byIncoming = result.GetProperty("arcResults").EnumerateArray()
                .ToDictionary(a => a.GetProperty("linkIndex").GetInt32(),
                    a => a.GetProperty("exitVolumes").EnumerateArray().Select(v => v.GetDouble()).ToArray());
            foreach (var turn in animation.GetProperty("turns").EnumerateArray())
            {
                // Turns whose incoming link is unknown or has no arc result are skipped without
                // error.
                if (!linkIndex.TryGetValue(turn.GetProperty("incoming").GetString()!, out int incoming)
                    || !byIncoming.TryGetValue(incoming, out var exitVolume)) continue;
                var choices = turn.GetProperty("choices").EnumerateArray().ToArray();
                if (choices.Length != clock || exitVolume.Length != clock)
                    throw new InvalidDataException("Invalid saved centroid sink series.");
                // Arrivals are credited to the head node of the incoming link.
                string head = link[incoming].GetProperty("head").GetString()!;
                for (int interval = 0; interval < clock; interval++)
                {
                    double sinkShare = choices[interval].EnumerateArray()
                        .Where(c => c.GetProperty("arc").GetString() == "")
                        .Sum(c => c.GetProperty("share").GetDouble());
                    // A zero or negative share skips the interval before validation. A NaN share
                    // fails this test and falls through to the validation below, so it throws.
                    if (sinkShare <= 0) continue;
                    // The small margin above 1 tolerates rounding in shares that sum to one.
                    if (!double.IsFinite(sinkShare) || sinkShare > 1.0000001
                        || !double.IsFinite(exitVolume[interval]) || exitVolume[interval] < 0)
                        throw new InvalidDataException("Invalid saved centroid sink volume.");
                    Ensure(head);
                    if (arrivals.TryGetValue(head, out var totalArrivals))
                        totalArrivals[interval] += exitVolume[interval] * sinkShare;
                }
            }
        }
        // Saved terminal counts replace the reconstructed series for their nodes.
        if (result.TryGetProperty("terminalCounts", out var terminalCounts))
        {
            exact = true;
            foreach (var terminal in terminalCounts.EnumerateArray())
            {
                string id = terminal.GetProperty("node").GetString()!;
                Ensure(id);
                // Ensure only registers network nodes, so a terminal naming an unknown node is
                // rejected here instead of being ignored.
                if (!admissions.ContainsKey(id)) throw new InvalidDataException("Unknown saved terminal.");
                var a = terminal.GetProperty("admissions").EnumerateArray().Select(v => v.GetDouble()).ToArray();
                var d = terminal.GetProperty("arrivals").EnumerateArray().Select(v => v.GetDouble()).ToArray();
                if (a.Length != clock || d.Length != clock || a.Concat(d).Any(v => !double.IsFinite(v) || v < 0))
                    throw new InvalidDataException("Invalid saved terminal counts.");
                // Assignment discards anything accumulated from the animation for this node.
                admissions[id] = a;
                arrivals[id] = d;
            }
        }
        // Nodes named by the demand are listed as terminals; zero volumes are the
        // simulated values rather than a missing-result fallback.
        if (input.TryGetProperty("visits", out var visits))
            foreach (var visit in visits.EnumerateArray())
            {
                // Demand endpoints get zero series if nothing else registered them, so they still
                // appear as terminals.
                Ensure(visit.GetProperty("origin").GetString()!);
                Ensure(visit.GetProperty("destination").GetString()!);
            }
        if (input.TryGetProperty("staticTerminalRates", out var rates))
            foreach (var rate in rates.EnumerateArray())
                Ensure(rate.GetProperty("node").GetString()!);

        double? residual = null;
        if (result.TryGetProperty("summary", out var summary)
            && summary.TryGetProperty("completedVolume", out var completed)
            && completed.ValueKind == JsonValueKind.Number)
        {
            // Residual is total arrivals over all nodes and intervals minus the reported completed
            // volume.
            residual = arrivals.Values.Sum(values => values.Sum()) - completed.GetDouble();
            // Relative tolerance with a floor of one vehicle: a completed volume of 5000 allows a
            // residual of 0.005, and 0.3 allows 1e-6. This can only clear exact, never set it.
            exact &= Math.Abs(residual.Value) <= 1e-6 * Math.Max(1, completed.GetDouble());
        }
        return new
        {
            exact,
            source = "saved-physical-admissions-and-sink-shares",
            unit = "vehicles/interval",
            dtaResidualVehicles = residual,
            centroids = nodes.Keys.Select(id => new { id, coordinates = Coordinates(id) }).ToArray(),
            terminals = admissions.Keys.OrderBy(id => id, StringComparer.Ordinal)
                .Select(id => new
                {
                    name = id,
                    anchorNode = id,
                    coordinates = Coordinates(id),
                    kind = "internal",
                    zoneIds = Array.Empty<string>(),
                    admissions = admissions[id],
                    arrivals = arrivals[id],
                }).ToArray(),
        };
    }

    /// <summary>Attaches model centroid identities to the explicit 2+ road roles.</summary>
    internal static void Classify(BrasaRixProjectIdentity project, JsonObject map, WithinDayStaticSource.Source source, bool whole)
    {
        // The selection is the set of map feature ids. A map without features gives an empty set.
        var selected = map["features"]?.AsArray()
            .Select(f => f!["properties"]!["id"]!.ToString()).ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>(StringComparer.Ordinal);
        ClassifyRoads(project, map, source, whole, selected);
    }

    internal static void ClassifyRoads(
        BrasaRixProjectIdentity project,
        JsonObject map,
        WithinDayStaticSource.Source source,
        bool whole,
        IReadOnlySet<string> selected) =>
        ClassifyRoadsCore(project, map, source.Input["network"]!["links"]!.AsArray()
            .Select(l => (l!["id"]!.ToString(), l["tail"]!.ToString(), l["head"]!.ToString())), whole, selected);

    internal static void ClassifyRoads(
        BrasaRixProjectIdentity project,
        JsonObject map,
        JsonElement input,
        bool whole,
        IReadOnlySet<string> selected) =>
        ClassifyRoadsCore(project, map,
            input.GetProperty("network").GetProperty("links").EnumerateArray()
                .Select(l => (
                    l.GetProperty("id").GetString()!,
                    l.GetProperty("tail").GetString()!,
                    l.GetProperty("head").GetString()!)),
            whole, selected);

    private static void ClassifyRoadsCore(
        BrasaRixProjectIdentity project,
        JsonObject map,
        IEnumerable<(string Id, string Tail, string Head)> links,
        bool whole,
        IReadOnlySet<string> selected)
    {
        // Maps without a centroidCounts object holding a features array are left unchanged.
        if (map["centroidCounts"] is not JsonObject c || c["features"] is not JsonArray features) return;
        c["wholeNetwork"] = whole;
        // Model centroids are loaded only when absent, so an existing value is kept.
        c["modelCentroids"] ??= JsonNode.Parse(RoadElementResults.ReadCentroids(project).GetRawText());
        var ids = ReadZoneIds(project);

        // Endpoints of links outside the selection mark the subproblem boundary.
        var subproblemEnds = new HashSet<string>(StringComparer.Ordinal);
        // With a whole network there is no boundary, and the links are never enumerated.
        if (!whole)
            foreach (var l in links.Where(l => !selected.Contains(l.Id)))
            {
                subproblemEnds.Add(l.Tail);
                subproblemEnds.Add(l.Head);
            }

        foreach (var feature in features)
        {
            string node = feature!["node"]!.ToString();
            bool hasAccess = ids.TryGetValue(node, out var zones);
            bool boundary = subproblemEnds.Contains(node);
            // Whole networks and non-boundary nodes are internal. Boundary nodes are mixed when
            // some zone reaches them and cut otherwise.
            feature["kind"] = whole || !boundary ? "internal" : hasAccess ? "mixed" : "cut";
            feature["zoneIds"] = JsonSerializer.SerializeToNode(zones ?? []);
        }
        c["aggregation"] = "one-terminal-per-dynamic-node; shared internal/cut accesses retain their combined saved volume";
    }

    internal static JsonObject WithZoneIds(BrasaRixProjectIdentity project, object projection)
    {
        // Serializing the projection gives an editable tree. Results without a features array are
        // returned as is.
        var result = JsonSerializer.SerializeToNode(projection)!.AsObject();
        if (result["features"] is not JsonArray features) return result;
        result["modelCentroids"] ??= JsonNode.Parse(RoadElementResults.ReadCentroids(project).GetRawText());
        var ids = ReadZoneIds(project);
        foreach (var feature in features)
            feature!["zoneIds"] = JsonSerializer.SerializeToNode(
                ids.GetValueOrDefault(feature["node"]!.ToString()) ?? []);
        return result;
    }

    private static Dictionary<string, string[]> ReadZoneIds(BrasaRixProjectIdentity project)
    {
        var zones = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        void Add(string node, string id)
        {
            // Blank node references are dropped, so such zones contribute nothing.
            if (string.IsNullOrWhiteSpace(node)) return;
            // Sets collapse the case where the node column and the car access node both name the
            // same zone for the same node.
            if (!zones.TryGetValue(node, out var set)) zones[node] = set = new(StringComparer.Ordinal);
            set.Add(id);
        }

        // The database is opened read-only.
        using var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT zone.element_id,zone.node," + BrasaRixProjectStore.EntityJsonExpression(connection, "zone", false) + " FROM zones zone";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A zone can be attached through its node column and also through the car node under
            // osm_demand_access in its properties. Either path adds it to that node's set.
            string id = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)!;
            if (!reader.IsDBNull(1)) Add(Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture)!, id);
            using var document = JsonDocument.Parse(reader.GetString(2));
            if (document.RootElement.TryGetProperty("properties", out var properties)
                && properties.ValueKind == JsonValueKind.Object
                && properties.TryGetProperty("osm_demand_access", out var access)
                && access.ValueKind == JsonValueKind.Object
                && access.TryGetProperty("car", out var car)
                && car.ValueKind == JsonValueKind.Object
                && car.TryGetProperty("node", out var node))
                Add(node.ToString(), id);
        }
        // Zone ids are sorted ordinally so the zoneIds arrays come out the same on every run.
        return zones.ToDictionary(pair => pair.Key, pair => pair.Value.Order(StringComparer.Ordinal).ToArray(), StringComparer.Ordinal);
    }
}

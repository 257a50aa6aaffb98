/*
 * Resolves the network references needed to match a transit design pattern onto road nodes.
 * TransitPatternMatch memoises element lookups by collection and id through a source delegate and
 * decorates matched segments with road-link ranges. StopNodeMatch decides whether a stop can sit
 * on a given pattern node. TransitDesignLookup reads saved design versions and network elements
 * from the project database, and ReadNetworkElement has the source delegate's signature.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using BrasaRix.Core;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    private sealed class TransitPatternMatch
    {
        public Dictionary<(string collection, string id), JsonElement> cache;
        public Func<string, string, JsonElement?> source;
        public Dictionary<string, JsonElement> localStops;
        public TransitDesignPattern pattern;
        public List<string> nodes;
        public double[][] nodePoints;
        public string[] ids;
        public List<int> anchors;

        public TransitPatternMatch() { }

        /// <summary>
        /// Calls source at most once for each key that is found. A missing element throws with its
        /// collection and id, so null is never cached.
        /// </summary>
        internal JsonElement RequireElement(string collection, string id)
        {
            if (!cache.TryGetValue((collection, id), out var element))
            {
                element = source(collection, id) ?? throw new InvalidDataException($"Missing network reference: {collection}/{id}");
                cache.Add((collection, id), element);
            }
            return element;
        }

        /// <summary>
        /// Only Point geometry is accepted. OnePoint reads its coordinates.
        /// </summary>
        internal double[] NodePoint(string id)
        {
            var geometry = RequireElement("nodes", id).GetProperty("geometry");
            if (geometry.GetProperty("type").GetString() != "Point") throw new InvalidDataException($"Network node must be a point: {id}");
            return OnePoint(geometry.GetProperty("coordinates"));
        }

        /// <summary>
        /// Stops defined locally take precedence over stored ones with the same id.
        /// </summary>
        internal JsonElement ResolveStop(string id) =>
            localStops.TryGetValue(id, out var s) ? s : RequireElement("stops", id);

        /// <summary>
        /// Returns a copy of the segment with the road links between anchor i and anchor i+1, where
        /// the end is exclusive. With anchors [0, 3, 5] and i = 1, this gives ids[3] and ids[4],
        /// start 3 and end 5. It requires i + 1 &lt; anchors.Count.
        /// </summary>
        internal JsonElement WithRoadLinks(JsonElement segment, int i)
        {
            var node = JsonNode.Parse(segment.GetRawText())!;
            node["properties"]!["roadLinkIds"] = JsonSerializer.SerializeToNode(ids[anchors[i]..anchors[i + 1]]);
            node["properties"]!["roadNodeOccurrenceStart"] = anchors[i];
            node["properties"]!["roadNodeOccurrenceEnd"] = anchors[i + 1];
            return JsonSerializer.SerializeToElement(node);
        }

        /// <summary>
        /// Pairs the link id with whatever nullable value TransitBusAccess.Source reads from the
        /// stored link.
        /// </summary>
        internal (string id, bool? access) LinkBusAccess(string id) =>
            (id, TransitBusAccess.Source(RequireElement("links", id)));
    }

    private sealed class PatternStop
    {
        public int stopIndex;
        public TransitPatternMatch match;

        public PatternStop() { }
    }

    private sealed class StopNodeMatch
    {
        public double[] point;
        public PatternStop stop;

        public StopNodeMatch() { }

        /// <summary>
        /// The first stop can only match node 0 and the last stop only the final node. Middle stops
        /// can match any node within 30 projected metres. In a one-stop pattern both rules apply,
        /// so it matches only when n is 0 and also the last index.
        /// </summary>
        internal bool Matches(int n) =>
            (stop.stopIndex != 0 || n == 0) &&
            (stop.stopIndex != stop.match.pattern.StopIds.Length - 1 || n == stop.match.nodes.Count - 1) &&
            ProjectedMeters(point, stop.match.nodePoints[n]) <= 30;
    }

    private sealed partial class TransitDesignLookup
    {
        public bool hasVersions;
        public SqliteConnection db;
        public SqliteTransaction tx;
        public ProjectState state;
        public SortedDictionary<string, JsonElement> snapshot;
        public Dictionary<string, JsonElement> localFeatures;
        public List<TransitDesignIssue> issues;

        public TransitDesignLookup() { }

        /// <summary>
        /// The id must be a 32-digit GUID in "N" form and the versions table must be present. The
        /// query is also scoped to the current project id, so a design from another project reads
        /// as not found.
        /// </summary>
        internal JsonElement ReadSavedDesign(string id)
        {
            if (!Guid.TryParseExact(id, "N", out _) || !hasVersions) throw new InvalidDataException("Unknown saved design.");
            using var c = db.CreateCommand(); c.Transaction = tx;
            c.CommandText = "SELECT document FROM ms_transit_design_versions WHERE id=$id AND project_id=$p";
            c.Parameters.AddWithValue("$id", id); c.Parameters.AddWithValue("$p", state.ProjectId);
            using var d = JsonDocument.Parse(c.ExecuteScalar() as string ?? throw new InvalidDataException("Design not found in this project."));
            return d.RootElement.Clone();
        }

        /// <summary>
        /// Links are resolved through ReadTransitRoad. Other collections are read by element_id
        /// from the table with the same name. Null means absent, which lets RequireElement raise
        /// the error.
        /// </summary>
        internal JsonElement? ReadNetworkElement(string collection, string id)
        {
            if (collection == "links")
            {
                var road = ReadTransitRoad(db, tx, id);
                return road is null ? null : road.Value.Item2;
            }
            using var c = db.CreateCommand(); c.Transaction = tx;
            c.CommandText = $"SELECT {EntityJsonExpression(db, "", true)} FROM {QuoteIdentifier(collection)} WHERE element_id=$id";
            c.Parameters.AddWithValue("$id", id);
            if (c.ExecuteScalar() is not string s) return null;
            using var d = JsonDocument.Parse(s);
            return d.RootElement.Clone();
        }
    }
}

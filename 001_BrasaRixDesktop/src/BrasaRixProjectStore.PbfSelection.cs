/*
 * Holds three pieces: start-up recovery of interrupted collaboration file transactions, a selector
 * that picks multipolygon relations from a PBF, and a study-area polygon used to test points.
 * Recover rolls back each unfinished transaction folder from its plan and backups unless a commit
 * row exists, then removes the folder. Relation selection expects Observe over all relations, then
 * RequireDescendants, then ObserveDescendant on a further pass when that returns true, then
 * SelectWay per way, and finally ValidRelations and Quarantined; Clear resets the shared maps. The
 * polygon parses GeoJSON and answers point containment with bounding-box pruning and a
 * latitude-ordered edge tree per ring.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.IO.Compression;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TransportData;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    private sealed partial class CollaborationFileBatch : IDisposable
    {
        /// <summary>
        /// Handles each transaction folder left under the peer directory. When the plan's id has no
        /// row in ms_collaboration_file_commits, its undo entries are replayed to restore every
        /// path to its earlier state. The folder is deleted either way.
        /// </summary>
        internal static void Recover(string root, SqliteConnection db)
        {
            string dir = Path.Combine(root, ".brasarix-peer", "file-transactions");
            if (!Directory.Exists(dir)) return;
            foreach (string item in Directory.EnumerateDirectories(dir))
            {
                NativePeerContract.NoLinks(item);
                // Only folders named as a 32-hex-digit GUID ("N" format) are treated as
                // transactions; any other folder is ignored.
                if (!Guid.TryParseExact(Path.GetFileName(item), "N", out _)) continue;
                FileStream guard;
                // Opening active.lock with FileShare.None throws IOException while another handle
                // holds it. A transaction still in progress elsewhere is therefore skipped rather
                // than rolled back.
                try { guard = new(Path.Combine(item, "active.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { continue; }
                using (guard)
                {
                    string plan = Path.Combine(item, "plan.json");
                    // This continue also skips the Delete below, so a folder without plan.json
                    // stays in place with its lock file.
                    if (!File.Exists(plan)) continue;
                    JsonNode node = JsonNode.Parse(File.ReadAllText(plan))!;
                    using var check = db.CreateCommand();
                    check.CommandText = "SELECT 1 FROM ms_collaboration_file_commits WHERE id=$id";
                    check.Parameters.AddWithValue("$id", node["id"]!.GetValue<string>());
                    // A commit row means the changes stand, so only the folder is removed; without
                    // one the transaction is undone.
                    if (check.ExecuteScalar() is null)
                    {
                        // Applied newest first. If a path appears more than once, its earliest
                        // backup is applied last and wins.
                        foreach (JsonNode entry in node["undo"]!.AsArray().Reverse())
                        {
                            string target = NativePeerContract.Under(root, entry["path"]!.GetValue<string>());
                            string back = entry["backup"]!.GetValue<string>();
                            // The backup name must be the canonical decimal form of a non-negative
                            // int, so it names a file directly inside the transaction folder. "3"
                            // passes, while "03", "+3" and "-1" fail because parse-then-ToString
                            // does not round-trip, and the whole recovery throws.
                            if (!int.TryParse(back, out int index) || index < 0 || back != index.ToString()) throw new InvalidDataException("Invalid collaboration recovery entry.");
                            // existed=true restores the saved copy. Otherwise the transaction
                            // created the file, so it is deleted if present.
                            if (entry["existed"]!.GetValue<bool>()) AtomicCopy(Path.Combine(item, back), target);
                            else if (File.Exists(target)) File.Delete(target);
                        }
                    }
                }
                // Runs after the using block has disposed the lock handle, because active.lock
                // inside the folder stays open until then.
                Directory.Delete(item, true);
            }
        }
    }
    /// <summary>
    /// Candidates are multipolygons that carry a DemandTags key or a zoning separator. A candidate
    /// is selected once SelectWay is called for a way it holds directly or through nested
    /// relations. Selected candidates without nested relation members come back as valid, and those
    /// with nested members come back as quarantined reports.
    /// </summary>
    internal sealed class PbfRelationSelection
    {
        /// <summary>
        /// Maps each way member to the relations listing it, adding a relation only once per way,
        /// so SelectWay can start from a way id.
        /// </summary>
        private void AddWays(OsmPbfRelation relation)
        {
            foreach (OsmPbfRelationMember member in relation.Members.Where(member => member.Type == "way"))
            {
                if (!memberWays.TryGetValue(member.Reference, out List<long>? parents))
                    memberWays[member.Reference] = parents = new();
                if (!parents.Contains(relation.Id)) parents.Add(relation.Id);
            }
        }

        /// <summary>
        /// Child-to-parent links are stored for every relation, candidate or not, so a way in any
        /// nested relation can later be traced up to a candidate ancestor.
        /// </summary>
        internal void Observe(OsmPbfRelation relation)
        {
            OsmPbfRelationMember[] nestedMembers = relation.Members.Where(member => member.Type == "relation").ToArray();
            if (nestedMembers.Length > 0)
            {
                nested[relation.Id] = nestedMembers;
                foreach (OsmPbfRelationMember member in nestedMembers)
                {
                    if (!parents.TryGetValue(member.Reference, out List<long>? values))
                        parents[member.Reference] = values = new();
                    values.Add(relation.Id);
                }
            }
            // Non-multipolygons, and multipolygons with no DemandTags key and no zoning separator,
            // stop here after their nested links are stored.
            if (relation.Tags.GetValueOrDefault("type") != "multipolygon" ||
                (!DemandTags.Any(relation.Tags.ContainsKey) && !IsZoningSeparator(relation.Tags))) return;
            candidates[relation.Id] = relation;
            AddWays(relation);
        }

        /// <summary>
        /// Collects every relation reachable through nested members from a candidate that has them,
        /// including that candidate. Ids already in required are skipped, so cycles end. The return
        /// says whether a descendant pass through ObserveDescendant is needed.
        /// </summary>
        internal bool RequireDescendants()
        {
            Stack<long> pending = new(candidates.Keys.Where(nested.ContainsKey));
            while (pending.TryPop(out long id))
            {
                if (!required.Add(id)) continue;
                if (nested.TryGetValue(id, out OsmPbfRelationMember[]? children))
                    foreach (OsmPbfRelationMember child in children) pending.Push(child.Reference);
            }
            return required.Count > 0;
        }

        /// <summary>
        /// For required relations only: records the id as seen and adds its ways so they also lead
        /// to candidates. It also stores type, member-type and role problems for Quarantined to
        /// report.
        /// </summary>
        internal void ObserveDescendant(OsmPbfRelation relation)
        {
            if (!required.Contains(relation.Id)) return;
            discovered.Add(relation.Id);
            AddWays(relation);
            List<string> issues = new();
            if (relation.Tags.GetValueOrDefault("type") != "multipolygon")
                issues.Add($"Nested relation {relation.Id} has unsupported type '{relation.Tags.GetValueOrDefault("type", "")}'.");
            foreach (OsmPbfRelationMember member in relation.Members)
            {
                // Node members are accepted with any role; way and relation members must use an
                // empty, outer or inner role.
                if (member.Type is not ("way" or "node" or "relation"))
                    issues.Add($"Relation {relation.Id} has unknown member type '{member.Type}'.");
                if (member.Type is "way" or "relation" &&
                    member.Role is not ("" or "outer" or "inner"))
                    issues.Add($"Relation {relation.Id} member {member.Type}/{member.Reference} has unknown role '{member.Role}'.");
            }
            if (issues.Count > 0) descendantIssues[relation.Id] = issues.ToArray();
        }

        internal bool IsMemberWay(long id) => memberWays.ContainsKey(id);

        /// <summary>Node members carry free roles (label, admin_centre...), as in ObserveDescendant.</summary>
        internal bool IsExcludedMember(OsmPbfRelationMember member) => member.Type == "node";

        /// <summary>
        /// Walks up from the relations that directly hold the way, through the parents map,
        /// selecting every candidate it reaches; visited stops repeats and cycles. Example: way 5
        /// in relation 20, which is a nested member of candidate 10, selects 10. An unrecorded way
        /// does nothing.
        /// </summary>
        internal void SelectWay(long id)
        {
            if (!memberWays.TryGetValue(id, out List<long>? pending)) return;
            HashSet<long> visited = new();
            Stack<long> open = new(pending);
            while (open.TryPop(out long current))
            {
                if (!visited.Add(current)) continue;
                if (candidates.ContainsKey(current)) selected.Add(current);
                if (parents.TryGetValue(current, out List<long>? values))
                    foreach (long value in values) open.Push(value);
            }
        }

        /// <summary>
        /// Selected candidates with no nested relation members, in id order.
        /// </summary>
        internal OsmPbfRelation[] ValidRelations()
        {
            return selected.Where(id => !nested.ContainsKey(id)).OrderBy(id => id)
                .Select(id => candidates[id]).ToArray();
        }

        /// <summary>
        /// One report per selected candidate that has nested members, in id order, listing the
        /// problems found beneath it.
        /// </summary>
        internal object[] Quarantined()
        {
            return selected.Where(nested.ContainsKey).OrderBy(id => id).Select(id =>
            {
                OsmPbfRelation relation = candidates[id];
                // A set, so an issue reached along several paths appears once; the ordinal sort
                // below keeps the output order stable.
                HashSet<string> issues = new();
                Dictionary<long, int> states = new();
                // Iterative depth-first walk. Each id is pushed unfinished and then, beneath its
                // children, as a completion marker. So states holds 1 while the id is on the
                // current path and 2 once its subtree is done.
                Stack<(long Id, bool Complete)> stack = new();
                stack.Push((id, false));
                while (stack.TryPop(out (long id, bool Complete) current))
                {
                    if (current.Complete) { states[current.id] = 2; continue; }
                    if (states.TryGetValue(current.id, out int state))
                    {
                        // Meeting an id still in state 1 means it is its own ancestor; state 2 is
                        // a shared descendant already checked and adds nothing.
                        if (state == 1) issues.Add($"Cyclic nested relation membership at relation/{current.id}.");
                        continue;
                    }
                    states[current.id] = 1;
                    stack.Push((current.id, true));
                    // Any visited id that never passed through ObserveDescendant is reported as
                    // missing, the candidate itself included.
                    if (!discovered.Contains(current.id))
                        issues.Add($"Missing nested relation/{current.id} in the source PBF.");
                    if (descendantIssues.TryGetValue(current.id, out string[]? relationIssues))
                        foreach (string issue in relationIssues) issues.Add(issue);
                    if (nested.TryGetValue(current.id, out OsmPbfRelationMember[]? children))
                        foreach (OsmPbfRelationMember child in children) stack.Push((child.Reference, false));
                }
                return (object)new
                {
                    id = $"relation/{id}", kind = "relation", osmId = id, tags = relation.Tags,
                    members = relation.Members.Select(member => new { type = member.Type, reference = member.Reference, role = member.Role }).ToArray(),
                    reason = "Unsupported nested multipolygon relation membership; no parent geometry was inferred.",
                    issues = issues.OrderBy(detail => detail, StringComparer.Ordinal).ToArray()
                };
            }).ToArray();
        }

        /// <summary>
        /// Empties every collection so the instance can be reused for another run.
        /// </summary>
        internal void Clear()
        {
            candidates.Clear(); nested.Clear(); parents.Clear(); memberWays.Clear();
            required.Clear(); discovered.Clear(); selected.Clear(); descendantIssues.Clear();
        }

        private readonly Dictionary<long, OsmPbfRelation> candidates = new();
        private readonly Dictionary<long, OsmPbfRelationMember[]> nested = new();
        private readonly Dictionary<long, List<long>> parents = new();
        private readonly Dictionary<long, List<long>> memberWays = new();
        private readonly HashSet<long> required = new();
        private readonly HashSet<long> discovered = new();
        private readonly HashSet<long> selected = new();
        private readonly Dictionary<long, string[]> descendantIssues = new();
    }

    internal sealed partial class PbfSelectionPolygon
    {
        /// <summary>
        /// One ring array per polygon: ring 0 is the outer boundary and any later rings are holes.
        /// </summary>
        private readonly Ring[][] polygons;
        /// <summary>
        /// Box around all outer rings, used to reject points before any ring test.
        /// </summary>
        private readonly Envelope envelope;
        /// <summary>
        /// Passes the points of every ring, holes included, along with the envelope's middle
        /// latitude.
        /// </summary>
        internal RoadBoundaryFringe RoadFringe() => new(polygons.SelectMany(p => p.Select(r => r.Points)), (envelope.MinLat + envelope.MaxLat) / 2);
        private PbfSelectionPolygon(List<List<(double Longitude, double Latitude)[]>> polygons)
        {
            this.polygons = polygons.Select(rings => rings.Select(points => new Ring(points)).ToArray()).ToArray();
            // Built from outer rings only, since holes lie within them. Min and Max would throw on
            // an empty list, which Parse rules out.
            envelope = new Envelope(
                this.polygons.Min(rings => rings[0].Bounds.MinLon), this.polygons.Min(rings => rings[0].Bounds.MinLat),
                this.polygons.Max(rings => rings[0].Bounds.MaxLon), this.polygons.Max(rings => rings[0].Bounds.MaxLat));
        }
        /// <summary>
        /// A Polygon is wrapped as a one-item list so both types share one loop. Each position's
        /// first two values are read as longitude and latitude, and any further values are ignored.
        /// </summary>
        internal static PbfSelectionPolygon Parse(System.Text.Json.JsonElement geometry)
        {
            string type = geometry.GetProperty("type").GetString() ?? "";
            System.Text.Json.JsonElement coordinates = geometry.GetProperty("coordinates");
            if (type is not ("Polygon" or "MultiPolygon"))
                throw new InvalidDataException("Regional PBF extraction requires a Polygon or MultiPolygon study area.");
            List<List<(double Longitude, double Latitude)[]>> polygons = new();
            foreach (System.Text.Json.JsonElement polygon in type == "Polygon" ? new[] { coordinates } : coordinates.EnumerateArray().ToArray())
            {
                List<(double Longitude, double Latitude)[]> rings = new();
                foreach (System.Text.Json.JsonElement ring in polygon.EnumerateArray())
                {
                    (double Longitude, double Latitude)[] points = ring.EnumerateArray()
                        .Select(point => (point[0].GetDouble(), point[1].GetDouble())).ToArray();
                    // Four is the smallest closed ring: a triangle plus its repeated first point.
                    if (points.Length < 4) throw new InvalidDataException("Study-area polygon ring has fewer than four points.");
                    rings.Add(points);
                }
                if (rings.Count == 0) throw new InvalidDataException("Study-area polygon is empty.");
                polygons.Add(rings);
            }
            if (polygons.Count == 0) throw new InvalidDataException("Study-area geometry is empty.");
            return new PbfSelectionPolygon(polygons);
        }
        internal bool Contains((double Longitude, double Latitude) point) => Contains(point.Longitude, point.Latitude);
        /// <summary>
        /// A point is inside when it lies in some polygon's outer ring and in none of that
        /// polygon's holes. A point inside an outer ring and also inside its ring 1 fails that
        /// polygon, and the loop moves on to the next polygon.
        /// </summary>
        internal bool Contains(double longitude, double latitude)
        {
            if (!envelope.Contains(longitude, latitude)) return false;
            foreach (Ring[] rings in polygons)
            {
                if (!InsideRing(rings[0], longitude, latitude)) continue;
                bool inHole = false;
                for (int index = 1; index < rings.Length; index++)
                    if (InsideRing(rings[index], longitude, latitude)) { inHole = true; break; }
                if (!inHole) return true;
            }
            return false;
        }
        /// <summary>
        /// The ring's own box is a cheap first rejection before the edge tree is walked.
        /// </summary>
        private static bool InsideRing(Ring selection, double x, double y)
        {
            if (!selection.Bounds.Contains(x, y)) return false;
            return selection.Contains(x, y);
        }
        private readonly record struct Envelope(double MinLon, double MinLat, double MaxLon, double MaxLat)
        {
            /// <summary>
            /// Inclusive on every side, so a point exactly on the box edge still goes on to the
            /// ring test.
            /// </summary>
            internal bool Contains(double x, double y) => x >= MinLon && x <= MaxLon && y >= MinLat && y <= MaxLat;
        }
        private sealed partial class Ring
        {
            internal readonly (double Longitude, double Latitude)[] Points;
            internal readonly Envelope Bounds;
            /// <summary>
            /// Edge i runs from point i-1 to point i, and edge 0 runs from the last point.
            /// </summary>
            private readonly EdgeIndex edges;
            public Ring((double Longitude, double Latitude)[] points)
            {
                Points = points;
                Bounds = new(points.Min(point => point.Longitude), points.Min(point => point.Latitude),
                    points.Max(point => point.Longitude), points.Max(point => point.Latitude));
                edges = EdgeIndex.Build(points);
            }
            internal bool Contains(double x, double y) => edges.Contains(Points, x, y);

            private sealed partial class EdgeIndex
            {
                /// <summary>
                /// order holds edge indices sorted by lower latitude. A node covers
                /// order[start..start+count) and spans [minLat, maxLat], and a node with children
                /// answers from them.
                /// </summary>
                private int[] order;
                private int start;
                private int count;
                private double minLat;
                private double maxLat;
                private EdgeIndex? left;
                private EdgeIndex? right;
                public EdgeIndex(int[] order, int start, int count, double minLat, double maxLat, EdgeIndex? left, EdgeIndex? right)
                {
                    this.order = order;
                    this.start = start;
                    this.count = count;
                    this.minLat = minLat;
                    this.maxLat = maxLat;
                    this.left = left;
                    this.right = right;
                }
                /// <summary>
                /// Sorts edges by the lower latitude of their two ends, ties broken by index, then
                /// builds the tree over that order.
                /// </summary>
                internal static EdgeIndex Build((double Longitude, double Latitude)[] ring)
                {
                    int[] order = Enumerable.Range(0, ring.Length)
                        .OrderBy(i => Math.Min(ring[i].Latitude, ring[i == 0 ? ring.Length - 1 : i - 1].Latitude))
                        .ThenBy(i => i).ToArray();
                    return Build(ring, order, 0, order.Length);
                }
                /// <summary>
                /// Crossing-number test with a ray toward increasing longitude: an odd number of
                /// crossed edges means inside.
                /// </summary>
                internal bool Contains((double Longitude, double Latitude)[] ring, double x, double y)
                {
                    // A node whose latitude range excludes y contributes no crossings.
                    if (y < minLat || y > maxLat) return false;
                    if (left != null)
                        return left.Contains(ring, x, y) ^ right!.Contains(ring, x, y);
                    bool inside = false;
                    for (int index = start; index < start + count; index++)
                    {
                        int self = order[index];
                        var current = ring[self];
                        var previous = ring[self == 0 ? ring.Length - 1 : self - 1];
                        // The half-open test counts a vertex lying exactly at y for only one of
                        // its edges. A horizontal edge never passes, so the division is never by
                        // zero. Example: for the square (0,0),(1,0),(1,1),(0,1),(0,0) and point
                        // (0.5,0.5), only the edges at longitude 1 and 0 straddle y. 0.5 < 1
                        // toggles and 0.5 < 0 does not, so the point is inside.
                        if ((current.Latitude > y) != (previous.Latitude > y) &&
                            x < (previous.Longitude - current.Longitude) * (y - current.Latitude) / (previous.Latitude - current.Latitude) + current.Longitude)
                            inside = !inside;
                    }
                    return inside;
                }
            }
        }
    }
}

using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BrasaRix.Core;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    private sealed partial class ParkingSourceReader
    {
        internal JsonElement[] ReadTable(string table, int limit)
        {
            // Rejects an oversized table before any JSON is parsed. The table name goes into the
            // SQL text rather than a parameter, so only fixed table names belong here.
            using (var count = db.CreateCommand()) { count.Transaction = tx; count.CommandText = "SELECT COUNT(*) FROM " + table; if (Convert.ToInt64(count.ExecuteScalar()) > limit) throw new InvalidDataException($"Parking import supports at most {limit} source {table}; use a smaller project."); }
            using var command = db.CreateCommand(); command.Transaction = tx; command.CommandText = $"SELECT {EntityJsonExpression(db, "", true)} FROM {table} ORDER BY ordinal";
            // Clone is required because each JsonDocument is disposed at the end of its loop step.
            // Rows keep ordinal order.
            using var reader = command.ExecuteReader(); var rows = new List<JsonElement>(); while (reader.Read()) using (var document = JsonDocument.Parse(reader.GetString(0))) rows.Add(document.RootElement.Clone()); return rows.ToArray();
        }

        /// <summary>
        /// True when either end of the road is not among the known node ids.
        /// </summary>
        internal bool HasUnknownEnd(ParkingSourceRoad r) => !ids.Contains(r.From) || !ids.Contains(r.To);
        /// <summary>
        /// True when any of from, via or to is not a known node id.
        /// </summary>
        internal bool HasUnknownNode(ParkingSourceTurn t) => !ids.Contains(t.From) || !ids.Contains(t.Via) || !ids.Contains(t.To);
        internal ParkingSourceZone ReadZone(JsonElement properties)
        {
            string? node = null; double? access = null;
            // An osm_demand_access.car object wins and supplies both node and forward time. A
            // plain node is used only when osm_demand_access is absent altogether and the id is a
            // known node, with zero access time. Any other shape of osm_demand_access leaves both
            // null.
            if (properties.TryGetProperty("osm_demand_access", out var anchor) && anchor.ValueKind == JsonValueKind.Object && anchor.TryGetProperty("car", out var source) && source.ValueKind == JsonValueKind.Object) { node = Text(source, "node"); access = Number(source, "forward"); } else if (!properties.TryGetProperty("osm_demand_access", out _) && properties.TryGetProperty("node", out var n) && ids.Contains(n.ToString())) { node = n.ToString(); access = 0; }
            // A null access time passes; only negative values are rejected.
            if (access is < 0) throw new InvalidDataException("Negative zone access time."); return new(Text(properties, "id"), node, access);
        }
    }

    private sealed class bha
    {
        public Process process;

        public bha() { }

        internal void sti()
        {
            try
            {
                // Kill(true) also ends child processes. InvalidOperationException is ignored so
                // stopping never throws from here.
                process.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private sealed class bho
    {
        public CancellationToken cancellationToken;
        public string region;
        public IProgress<BrasaRixProjectWriteProgress> progress;
        /// <summary>
        /// Delegate slots are filled lazily with ??= so each pass reuses one delegate instance.
        /// </summary>
        public Action<long, long> stt;
        public Action<long, long> stu;
        public Action<long, long> stv;
        public Action<long, long> stw;
        public Action<long, long> stx;
        public Action<long, long> sty;

        public bho() { }

        internal void stz(long done, long total) =>
            suf("pbf-select-nodes", "Selecting nodes inside the study-area polygon", done,
                total);

        internal void sua(long done, long total) =>
            suf("pbf-relation-ancestry", "Inspecting nested source relation membership", done,
                total);

        internal void sub(long done, long total) =>
            suf("pbf-select-ways", "Selecting roads and territorial evidence", done, total);

        internal void suc(long done, long total) =>
            suf("pbf-road-reentry", "Checking same-name road continuations", done, total);

        internal void sud(long done, long total) =>
            suf("pbf-relation-ways", "Completing multipolygon building and water boundaries",
                done, total);

        internal void sue(long done, long total) =>
            suf("pbf-export-nodes", "Writing referenced OSM nodes", done, total);

        /// <summary>
        /// No report is made when progress is null.
        /// </summary>
        internal void suf(string phase, string message, long completed, long total)
        {
            progress?.Report(new BrasaRixProjectWriteProgress(phase, message, completed, total, 0));
        }
    }

    private sealed class bhp
    {
        public FileInfo sourceInfo;
        public FileStream sourceLease;
        public RegionalPbfSourceDigest.FileVersion version;
        public string receiptPath;
        public string polygonJson;
        public string sourceUrl;
        public string sourcePath;
        public PbfSelectionPolygon polygon;
        public bho sug;

        public bhp() { }

        internal async Task<RegionalExtractReuse.Digest> suh()
        {
            sug.suf("pbf-verify-source", "Verifying regional PBF content for extract reuse", 0,
                sourceInfo.Length);
            long lastHashProgress = 0;
            var digest = await RegionalExtractReuse.HashAsync(
                sourceLease, sug.cancellationToken, done =>
                {
                    // Reports at most once per 64 MiB (64L << 20 = 67,108,864 bytes), plus once at
                    // the exact end. A 1 GiB source gives 16 reports, the last of them being the
                    // end.
                    if (done == sourceInfo.Length || done - lastHashProgress >= 64L << 20) { lastHashProgress = done; sug.suf("pbf-verify-source", "Verifying regional PBF content for extract reuse", done, sourceInfo.Length); }
                });
            // The digest is recorded only when a version was captured and the file still shows
            // that same version after hashing. A file that changed while being hashed gets no
            // receipt.
            if (version is not null &&
                RegionalPbfSourceDigest.TryGetVersion(sourceLease) == version)
                await RegionalPbfSourceDigest.RememberAsync(
                    receiptPath, version, digest, sug.cancellationToken);
            return digest;
        }

        /// <summary>
        /// Any difference in region, polygon, content hash, size, write time, file name or URL
        /// gives a different identity.
        /// </summary>
        internal RegionalExtractReuse.Identity sui(RegionalExtractReuse.Digest digest) =>
            new(9, sug.region, polygonJson, digest.sha256, digest.bytes,
                sourceInfo.LastWriteTimeUtc, sourceInfo.Name, sourceUrl);
    }

    /// <summary>
    /// State shared by the sequential PBF passes. Later passes read sets filled by earlier ones:
    /// svb needs inside from sux, svd and svi need selectedWayIds, and the node export needs
    /// referenced and contextNodes.
    /// </summary>
    private sealed class bhr
    {
        public HashSet<long> inside;
        public RoadBoundaryFringe fringe;
        public HashSet<long> nearOutside;
        public PbfRelationSelection relationSelection;
        public RegionalPbfTransit transit;
        public Dictionary<long, OsmPbfRelation> turnRelations;
        public List<(long Id, IReadOnlyDictionary<string, string> Tags, long[] References)>
            selectedWays;
        public HashSet<long> selectedWayIds;
        public HashSet<long> referenced;
        public NamedRoadReentry reentry;
        public HashSet<long> wholeMembers;
        public HashSet<long> namedIds;
        public HashSet<long> missingMembers;
        public HashSet<long> contextNodes;
        public long nodeCount;
        public bhp sul;
        public Action<OsmPbfNode> sun;
        public Action<OsmPbfRelation> suo;
        public Action<OsmPbfWay> sup;
        public Action<OsmPbfWay> suq;
        public Action<OsmPbfWay> sur;
        public Func<OsmPbfRelationMember, bool> sus;
        public Func<OsmPbfRelationMember, bool> sut;
        public Func<OsmPbfRelationMember, bool> suu;
        public Func<OsmPbfRelationMember, bool> suv;
        public Func<long, bool> suw;

        public bhr() { }

        internal void sux()
        {
            OsmPbfReader.Read(sul.sourcePath, null, sun ??= suy, null,
                sul.sug.stt ??= sul.sug.stz, sul.sug.cancellationToken, suo ??= suz);
        }

        internal void suy(OsmPbfNode node)
        {
            // Inside nodes are not also tested against the fringe. Outside nodes far from the
            // fringe are dropped.
            if (sul.polygon.Contains(node.Longitude, node.Latitude))
            {
                inside.Add(node.Id);
                return;
            }
            if (fringe.Near(node.Longitude, node.Latitude))
                nearOutside.Add(node.Id);
        }

        internal void suz(OsmPbfRelation relation)
        {
            relationSelection.Observe(relation);
            transit.Observe(relation);
            // A repeated relation id overwrites the earlier entry.
            if (IsOsmTurnRestriction(relation)) turnRelations[relation.Id] = relation;
        }

        internal void sva()
        {
            OsmPbfReader.Read(sul.sourcePath,
                null, null, null, sul.sug.stu ??= sul.sug.sua, sul.sug.cancellationToken, relationSelection.ObserveDescendant);
        }

        internal void svb()
        {
            OsmPbfReader.Read(sul.sourcePath, sup ??= svc, null, null,
                sul.sug.stv ??= sul.sug.sub, sul.sug.cancellationToken, null);
        }

        internal void svc(OsmPbfWay way)
        {
            transit.Observe(way);
            // Territorial means a highway, a demand tag or a zoning separator. Relation member
            // ways are examined even when they are not territorial.
            bool territorial = way.Tags.ContainsKey("highway") || DemandTags.Any(way.Tags.ContainsKey) || IsZoningSeparator(way.Tags);
            bool member = relationSelection.IsMemberWay(way.Id);
            if (!territorial && !member) return;
            var reference = OsmPbfReader.DecodeReferenceDeltas(way.PackedReferenceDeltas);
            if (reference.Length == 0) return;
            // One node inside the polygon is enough to select the whole way, outside nodes
            // included. Ways that never touch the polygon only feed the fringe as exterior
            // evidence.
            if (!reference.Any(inside.Contains))
            {
                fringe.ObserveExterior(way, reference, nearOutside);
                return;
            }
            // A member touching the polygon is selected for its relation. If it is not territorial
            // it stops here and is not exported as a way.
            if (member) relationSelection.SelectWay(way.Id);
            if (!territorial) return;
            selectedWays.Add((way.Id, way.Tags, reference));
            selectedWayIds.Add(way.Id);
            foreach (var id in reference) referenced.Add(id);
        }

        internal void svd()
        {
            OsmPbfReader.Read(sul.sourcePath, suq ??= sve, null, null,
                sul.sug.stw ??= sul.sug.suc, sul.sug.cancellationToken, null);
        }

        internal void sve(OsmPbfWay way)
        {
            // Only ways not already selected count as exterior for same-name reentry.
            if (!selectedWayIds.Contains(way.Id)) reentry.ObserveExterior(way);
        }

        internal bool svf((long Id, IReadOnlyDictionary<string, string> Tags, long[] References) w) =>
            !wholeMembers.Contains(w.Id);

        internal bool svg((long Id, IReadOnlyDictionary<string, string> Tags, long[] References) w) =>
            !wholeMembers.Contains(w.Id) && !namedIds.Contains(w.Id);

        internal bool svh(OsmPbfRelationMember member) =>
            member.Type == "way" && !selectedWayIds.Contains(member.Reference);

        internal void svi()
        {
            OsmPbfReader.Read(sul.sourcePath, sur ??= svj, null, null,
                sul.sug.stx ??= sul.sug.sud, sul.sug.cancellationToken, null);
        }

        internal void svj(OsmPbfWay way)
        {
            // Remove is both the membership test and the guard against adding a way twice. Ways
            // still left in missingMembers after this pass were never found in the source.
            if (!missingMembers.Remove(way.Id)) return;
            var reference = OsmPbfReader.DecodeReferenceDeltas(way.PackedReferenceDeltas);
            if (reference.Length == 0) throw new InvalidDataException("A selected multipolygon member has no geometry.");
            selectedWays.Add((way.Id, way.Tags, reference)); selectedWayIds.Add(way.Id);
            // Nodes that belong to a completed member way lose their road-context-only status.
            foreach (var id in reference) { referenced.Add(id); contextNodes.Remove(id); }
        }

        internal bool svk(OsmPbfRelation relation) =>
            relation.Members.Any(sus ??= svl);

        internal bool svl(OsmPbfRelationMember member) =>
            member.Type == "way" && missingMembers.Contains(member.Reference);

        /// <summary>
        /// memberWayIds are plain numbers; missingWayIds carry the "way/" prefix. Both lists are
        /// distinct and sorted.
        /// </summary>
        internal object svm(OsmPbfRelation relation) => new
        {
            id = "relation/" + relation.Id, osmType = "relation", osmId = relation.Id,
            tags = relation.Tags,
            parts = relation.Members.Select(m => new { type = m.Type, reference = m.Reference, role = m.Role }).ToArray(),
            reason = "Incomplete multipolygon relation: member ways absent from the source PBF; no parent geometry was inferred.",
            memberWayIds = relation.Members.Where(sut ??= svn).Select(member => member.Reference).Distinct().Order().ToArray(),
            missingWayIds = relation.Members.Where(suu ??= svo).Select(member => member.Reference).Distinct().Order().Select(id => "way/" + id).ToArray()
        };

        internal bool svn(OsmPbfRelationMember member) =>
            member.Type == "way" && missingMembers.Contains(member.Reference);

        internal bool svo(OsmPbfRelationMember member) =>
            member.Type == "way" && missingMembers.Contains(member.Reference);

        internal bool svp(OsmPbfRelation relation) =>
            relation.Members.Any(suv ??= svq);

        internal bool svq(OsmPbfRelationMember member) =>
            member.Type == "way" && selectedWayIds.Contains(member.Reference);

        /// <summary>
        /// A node is kept if a selected way references it or transit needs it.
        /// </summary>
        internal bool svr(long id) => referenced.Contains(id) || transit.NeedsNode(id);
    }

    private sealed class bhs
    {
        public HashSet<long> incompleteIds;

        public bhs() { }

        internal bool svs(OsmPbfRelation relation) => !incompleteIds.Contains(relation.Id);
    }

    private sealed class bht
    {
        public Utf8JsonWriter writer;
        public bhr svt;
        public Action<OsmPbfNode> svu;

        public bht() { }

        internal void svv()
        {
            OsmPbfReader.Read(svt.sul.sourcePath,
                null, svu ??= svw, svt.suw ??= svt.svr, svt.sul.sug.sty ??= svt.sul.sug.sue, svt.sul.sug.cancellationToken, null);
        }

        internal void svw(OsmPbfNode node)
        {
            // Transit sees every node the reader delivers, before the referenced filter.
            svt.transit.Observe(node);
            if (!svt.referenced.Contains(node.Id)) return;
            writer.WriteStartObject();
            writer.WriteNumber("id", node.Id);
            writer.WriteNumber("lon", node.Longitude); writer.WriteNumber("lat", node.Latitude);
            // The flag is written only when true, so its absence means false.
            if (svt.contextNodes.Contains(node.Id)) writer.WriteBoolean("roadContextOnly", true);
            writer.WritePropertyName("tags"); JsonSerializer.Serialize(writer, node.Tags);
            writer.WriteEndObject(); svt.nodeCount++;
        }
    }
}

/*
 * Supports two imports: reading parking source rows from an open SQLite transaction, and a
 * multi-pass OSM PBF import. PbfImportRun carries the cancellation token and progress sink.
 * PbfImportSource hashes the leased source file and builds the identity used to reuse extracts.
 * PbfSelectionPasses collects node, way and relation sets over separate sequential reads of the
 * same file, and PbfNodeExport writes the kept nodes in the last read. Callback and progress
 * delegates are cached in fields with ??=, so each read after the first reuses the same delegate
 * instance.
 */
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
        /// <summary>
        /// Returns every row of the table as detached JSON in ordinal order, after first checking
        /// the row count against limit. With limit 5000, a table of 5000 rows is read and one of
        /// 5001 throws before any row is parsed.
        /// </summary>
        internal JsonElement[] ReadTable(string table, int limit)
        {
            using (var count = db.CreateCommand()) { count.Transaction = tx; count.CommandText = "SELECT COUNT(*) FROM " + table; if (Convert.ToInt64(count.ExecuteScalar()) > limit) throw new InvalidDataException($"Parking import supports at most {limit} source {table}; use a smaller project."); }
            using var command = db.CreateCommand(); command.Transaction = tx; command.CommandText = $"SELECT {EntityJsonExpression(db, "", true)} FROM {table} ORDER BY ordinal";
            // Each row's JsonDocument is disposed at the end of its loop iteration, so the root is
            // cloned to keep it valid after that.
            using var reader = command.ExecuteReader(); var rows = new List<JsonElement>(); while (reader.Read()) using (var document = JsonDocument.Parse(reader.GetString(0))) rows.Add(document.RootElement.Clone()); return rows.ToArray();
        }

        /// <summary>
        /// True when either end of the road names a node that is not in ids.
        /// </summary>
        internal bool HasUnknownEnd(ParkingSourceRoad r) => !ids.Contains(r.From) || !ids.Contains(r.To);
        /// <summary>
        /// True when any of the turn's from, via or to nodes is missing from ids.
        /// </summary>
        internal bool HasUnknownNode(ParkingSourceTurn t) => !ids.Contains(t.From) || !ids.Contains(t.Via) || !ids.Contains(t.To);
        /// <summary>
        /// Builds a zone from its feature properties and takes the access node and time from one of
        /// two layouts.
        /// </summary>
        internal ParkingSourceZone ReadZone(JsonElement properties)
        {
            string? node = null; double? access = null;
            // An osm_demand_access object with a car object supplies node and forward, and that
            // node is not checked against ids. The plain node property is used only when
            // osm_demand_access is entirely absent and the node is in ids, and then access is 0.
            // In every other case node and access stay null.
            if (properties.TryGetProperty("osm_demand_access", out var anchor) && anchor.ValueKind == JsonValueKind.Object && anchor.TryGetProperty("car", out var source) && source.ValueKind == JsonValueKind.Object) { node = Text(source, "node"); access = Number(source, "forward"); } else if (!properties.TryGetProperty("osm_demand_access", out _) && properties.TryGetProperty("node", out var n) && ids.Contains(n.ToString())) { node = n.ToString(); access = 0; }
            // A null access passes, because the `is < 0` pattern only matches a value.
            if (access is < 0) throw new InvalidDataException("Negative zone access time."); return new(Text(properties, "id"), node, access);
        }
    }

    /// <summary>
    /// Holds a started process so that it can be ended later.
    /// </summary>
    private sealed class ProcessStopper
    {
        public Process process;

        public ProcessStopper() { }

        /// <summary>
        /// Kill(true) ends the process together with its descendant processes. The
        /// InvalidOperationException that Process.Kill raises when there is no running process to
        /// end is swallowed, so calling Stop on an exited process is harmless.
        /// </summary>
        internal void Stop()
        {
            try
            {
                process.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Per-import context shared by every pass. The six Action fields start null and are filled by
    /// the passes with delegates to the matching Report methods.
    /// </summary>
    private sealed class PbfImportRun
    {
        public CancellationToken cancellationToken;
        public string region;
        public IProgress<BrasaRixProjectWriteProgress> progress;
        public Action<long, long> nodeSelectionReport;
        public Action<long, long> relationAncestryReport;
        public Action<long, long> waySelectionReport;
        public Action<long, long> roadReentryReport;
        public Action<long, long> relationWaysReport;
        public Action<long, long> nodeExportReport;

        public PbfImportRun() { }

        internal void ReportNodeSelection(long done, long total) =>
            Report("pbf-select-nodes", "Selecting nodes inside the study-area polygon", done,
                total);

        internal void ReportRelationAncestry(long done, long total) =>
            Report("pbf-relation-ancestry", "Inspecting nested source relation membership", done,
                total);

        internal void ReportWaySelection(long done, long total) =>
            Report("pbf-select-ways", "Selecting roads and territorial evidence", done, total);

        internal void ReportRoadReentry(long done, long total) =>
            Report("pbf-road-reentry", "Checking same-name road continuations", done, total);

        internal void ReportRelationWays(long done, long total) =>
            Report("pbf-relation-ways", "Completing multipolygon building and water boundaries",
                done, total);

        internal void ReportNodeExport(long done, long total) =>
            Report("pbf-export-nodes", "Writing referenced OSM nodes", done, total);

        /// <summary>
        /// Does nothing when no progress sink was supplied. The phase key and message go out
        /// unchanged with completed and total.
        /// </summary>
        internal void Report(string phase, string message, long completed, long total)
        {
            progress?.Report(new BrasaRixProjectWriteProgress(phase, message, completed, total, 0));
        }
    }

    /// <summary>
    /// Describes one regional PBF input: the file, an open stream over it, the version captured
    /// earlier, the receipt location and the selection polygon.
    /// </summary>
    private sealed class PbfImportSource
    {
        public FileInfo sourceInfo;
        public FileStream sourceLease;
        public RegionalPbfSourceDigest.FileVersion version;
        public string receiptPath;
        public string polygonJson;
        public string sourceUrl;
        public string sourcePath;
        public PbfSelectionPolygon polygon;
        public PbfImportRun run;

        public PbfImportSource() { }

        /// <summary>
        /// Hashes the leased stream and returns the digest. Progress begins at 0 of the file
        /// length.
        /// </summary>
        internal async Task<RegionalExtractReuse.Digest> VerifySourceAsync()
        {
            run.Report("pbf-verify-source", "Verifying regional PBF content for extract reuse", 0,
                sourceInfo.Length);
            long lastHashProgress = 0;
            var digest = await RegionalExtractReuse.HashAsync(
                sourceLease, run.cancellationToken, done =>
                {
                    // Throttles progress so that reports come at least 64 MiB (64L << 20 =
                    // 67,108,864 bytes) apart, plus one when done reaches the full length. A 100
                    // MiB file therefore reports near 64 MiB and at 100 MiB.
                    if (done == sourceInfo.Length || done - lastHashProgress >= 64L << 20) { lastHashProgress = done; run.Report("pbf-verify-source", "Verifying regional PBF content for extract reuse", done, sourceInfo.Length); }
                });
            // The digest is remembered against the version only when a version was captured and
            // reading it again from the lease gives the same value. This way a file that changed
            // during hashing is not recorded.
            if (version is not null &&
                RegionalPbfSourceDigest.TryGetVersion(sourceLease) == version)
                await RegionalPbfSourceDigest.RememberAsync(
                    receiptPath, version, digest, run.cancellationToken);
            return digest;
        }

        /// <summary>
        /// Any change in region, polygon JSON, content hash, size, last write time, file name or
        /// source URL yields a different identity.
        /// </summary>
        internal RegionalExtractReuse.Identity ReuseIdentity(RegionalExtractReuse.Digest digest) =>
            new(9, run.region, polygonJson, digest.sha256, digest.bytes,
                sourceInfo.LastWriteTimeUtc, sourceInfo.Name, sourceUrl);
    }

    /// <summary>
    /// State shared by the sequential PBF passes. Later passes read sets filled by earlier ones:
    /// ReadWays needs inside from ReadNodesAndRelations, ReadReentryWays and
    /// ReadMissingMemberWays need selectedWayIds, and the node export needs referenced and
    /// contextNodes.
    /// </summary>
    private sealed class PbfSelectionPasses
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
        public PbfImportSource source;
        public Action<OsmPbfNode> selectNodeCallback;
        public Action<OsmPbfRelation> observeRelationCallback;
        public Action<OsmPbfWay> selectWayCallback;
        public Action<OsmPbfWay> reentryWayCallback;
        public Action<OsmPbfWay> missingMemberWayCallback;
        public Func<OsmPbfRelationMember, bool> missingWayMemberTest;
        public Func<OsmPbfRelationMember, bool> memberIdsTest;
        public Func<OsmPbfRelationMember, bool> missingIdsTest;
        public Func<OsmPbfRelationMember, bool> selectedWayMemberTest;
        public Func<long, bool> keepNodeTest;

        public PbfSelectionPasses() { }

        /// <summary>
        /// First pass: feeds nodes to SelectNode and relations to ObserveRelation. No way callback
        /// is passed.
        /// </summary>
        internal void ReadNodesAndRelations()
        {
            OsmPbfReader.Read(source.sourcePath, null, selectNodeCallback ??= SelectNode, null,
                source.run.nodeSelectionReport ??= source.run.ReportNodeSelection, source.run.cancellationToken, observeRelationCallback ??= ObserveRelation);
        }

        /// <summary>
        /// Sorts nodes into two disjoint sets. A node inside the polygon is added to inside and
        /// never checked against the fringe. Any other node is added to nearOutside only if the
        /// fringe reports it as near.
        /// </summary>
        internal void SelectNode(OsmPbfNode node)
        {
            if (source.polygon.Contains(node.Longitude, node.Latitude))
            {
                inside.Add(node.Id);
                return;
            }
            if (fringe.Near(node.Longitude, node.Latitude))
                nearOutside.Add(node.Id);
        }

        /// <summary>
        /// Every relation reaches relationSelection and transit. Turn restrictions are keyed by id,
        /// so a repeated id keeps the last relation seen.
        /// </summary>
        internal void ObserveRelation(OsmPbfRelation relation)
        {
            relationSelection.Observe(relation);
            transit.Observe(relation);
            if (IsOsmTurnRestriction(relation)) turnRelations[relation.Id] = relation;
        }

        /// <summary>
        /// Second pass: relations only, so that relationSelection can follow nested membership it
        /// recorded during the first pass.
        /// </summary>
        internal void ReadRelationAncestry()
        {
            OsmPbfReader.Read(source.sourcePath,
                null, null, null, source.run.relationAncestryReport ??= source.run.ReportRelationAncestry, source.run.cancellationToken, relationSelection.ObserveDescendant);
        }

        internal void ReadWays()
        {
            OsmPbfReader.Read(source.sourcePath, selectWayCallback ??= SelectWay, null, null,
                source.run.waySelectionReport ??= source.run.ReportWaySelection, source.run.cancellationToken, null);
        }

        /// <summary>
        /// Transit observes every way before any filtering. A way counts as territorial if it has a
        /// highway tag, any DemandTags key, or passes IsZoningSeparator.
        /// </summary>
        internal void SelectWay(OsmPbfWay way)
        {
            transit.Observe(way);
            bool territorial = way.Tags.ContainsKey("highway") || DemandTags.Any(way.Tags.ContainsKey) || IsZoningSeparator(way.Tags);
            bool member = relationSelection.IsMemberWay(way.Id);
            // Ways that are neither territorial nor member ways of a selected relation are dropped
            // before their references are decoded.
            if (!territorial && !member) return;
            var reference = OsmPbfReader.DecodeReferenceDeltas(way.PackedReferenceDeltas);
            if (reference.Length == 0) return;
            // One inside node is enough to select a way. A way with no inside node goes to the
            // fringe together with nearOutside and is not selected.
            if (!reference.Any(inside.Contains))
            {
                fringe.ObserveExterior(way, reference, nearOutside);
                return;
            }
            // A member way is recorded in relationSelection even when it is not territorial. For
            // example, a building outline belonging to a relation with one inside node is marked
            // there but never added to selectedWays.
            if (member) relationSelection.SelectWay(way.Id);
            if (!territorial) return;
            selectedWays.Add((way.Id, way.Tags, reference));
            selectedWayIds.Add(way.Id);
            foreach (var id in reference) referenced.Add(id);
        }

        internal void ReadReentryWays()
        {
            OsmPbfReader.Read(source.sourcePath, reentryWayCallback ??= ObserveReentryWay, null, null,
                source.run.roadReentryReport ??= source.run.ReportRoadReentry, source.run.cancellationToken, null);
        }

        /// <summary>
        /// Only ways not already selected are offered as reentry evidence, so this must run after
        /// ReadWays.
        /// </summary>
        internal void ObserveReentryWay(OsmPbfWay way)
        {
            if (!selectedWayIds.Contains(way.Id)) reentry.ObserveExterior(way);
        }

        /// <summary>
        /// Predicate over selected-way tuples: true unless the way is in wholeMembers.
        /// </summary>
        internal bool IsNotWholeMember((long Id, IReadOnlyDictionary<string, string> Tags, long[] References) w) =>
            !wholeMembers.Contains(w.Id);

        /// <summary>
        /// True only when the way is in neither wholeMembers nor namedIds.
        /// </summary>
        internal bool IsNotWholeOrNamed((long Id, IReadOnlyDictionary<string, string> Tags, long[] References) w) =>
            !wholeMembers.Contains(w.Id) && !namedIds.Contains(w.Id);

        /// <summary>
        /// True for a way member that the way passes did not select.
        /// </summary>
        internal bool IsUnselectedWayMember(OsmPbfRelationMember member) =>
            member.Type == "way" && !selectedWayIds.Contains(member.Reference);

        internal void ReadMissingMemberWays()
        {
            OsmPbfReader.Read(source.sourcePath, missingMemberWayCallback ??= CompleteMissingMember, null, null,
                source.run.relationWaysReport ??= source.run.ReportRelationWays, source.run.cancellationToken, null);
        }

        /// <summary>
        /// Remove acts both as the test and as the guard, so a way id from missingMembers is added
        /// once even if the file repeats it. Unlike SelectWay, an empty reference list here throws.
        /// </summary>
        internal void CompleteMissingMember(OsmPbfWay way)
        {
            if (!missingMembers.Remove(way.Id)) return;
            var reference = OsmPbfReader.DecodeReferenceDeltas(way.PackedReferenceDeltas);
            if (reference.Length == 0) throw new InvalidDataException("A selected multipolygon member has no geometry.");
            selectedWays.Add((way.Id, way.Tags, reference)); selectedWayIds.Add(way.Id);
            // Removing the nodes from contextNodes means the export writes them without the
            // roadContextOnly flag.
            foreach (var id in reference) { referenced.Add(id); contextNodes.Remove(id); }
        }

        /// <summary>
        /// True when any way member of the relation is still in missingMembers.
        /// </summary>
        internal bool HasMissingWayMember(OsmPbfRelation relation) =>
            relation.Members.Any(missingWayMemberTest ??= IsMissingWayMember);

        internal bool IsMissingWayMember(OsmPbfRelationMember member) =>
            member.Type == "way" && missingMembers.Contains(member.Reference);

        /// <summary>
        /// Must be called while missingMembers still holds the absent ways, because
        /// CompleteMissingMember removes the ones it finds. Members way/7, way/3 and way/7, all
        /// missing, give memberWayIds [3, 7] and missingWayIds ["way/3", "way/7"]. Parts lists
        /// every member as given, including duplicates.
        /// </summary>
        internal object DescribeIncompleteRelation(OsmPbfRelation relation) => new
        {
            id = "relation/" + relation.Id, osmType = "relation", osmId = relation.Id,
            tags = relation.Tags,
            parts = relation.Members.Select(m => new { type = m.Type, reference = m.Reference, role = m.Role }).ToArray(),
            reason = "Incomplete multipolygon relation: member ways absent from the source PBF; no parent geometry was inferred.",
            memberWayIds = relation.Members.Where(memberIdsTest ??= IsMissingWayMemberForMemberIds).Select(member => member.Reference).Distinct().Order().ToArray(),
            missingWayIds = relation.Members.Where(missingIdsTest ??= IsMissingWayMemberForMissingIds).Select(member => member.Reference).Distinct().Order().Select(id => "way/" + id).ToArray()
        };

        /// <summary>
        /// Same test as IsMissingWayMember, used for the numeric memberWayIds list.
        /// </summary>
        internal bool IsMissingWayMemberForMemberIds(OsmPbfRelationMember member) =>
            member.Type == "way" && missingMembers.Contains(member.Reference);

        /// <summary>
        /// Same test, used for the "way/"-prefixed missingWayIds list.
        /// </summary>
        internal bool IsMissingWayMemberForMissingIds(OsmPbfRelationMember member) =>
            member.Type == "way" && missingMembers.Contains(member.Reference);

        /// <summary>
        /// True when at least one way member of the relation was selected.
        /// </summary>
        internal bool HasSelectedWayMember(OsmPbfRelation relation) =>
            relation.Members.Any(selectedWayMemberTest ??= IsSelectedWayMember);

        internal bool IsSelectedWayMember(OsmPbfRelationMember member) =>
            member.Type == "way" && selectedWayIds.Contains(member.Reference);

        /// <summary>
        /// Filter for the node export: a node is kept if a selected way references it or transit
        /// still needs it.
        /// </summary>
        internal bool KeepsNode(long id) => referenced.Contains(id) || transit.NeedsNode(id);
    }

    /// <summary>
    /// Treats a relation as complete unless its id is in incompleteIds.
    /// </summary>
    private sealed class IncompleteRelationFilter
    {
        public HashSet<long> incompleteIds;

        public IncompleteRelationFilter() { }

        internal bool IsComplete(OsmPbfRelation relation) => !incompleteIds.Contains(relation.Id);
    }

    /// <summary>
    /// Final pass that streams kept nodes into a caller-owned Utf8JsonWriter, which must already be
    /// able to accept a sequence of values, such as inside an open array.
    /// </summary>
    private sealed class PbfNodeExport
    {
        public Utf8JsonWriter writer;
        public PbfSelectionPasses passes;
        public Action<OsmPbfNode> writeNodeCallback;

        public PbfNodeExport() { }

        /// <summary>
        /// Passes KeepsNode as the node filter, so WriteNode is meant to receive only referenced or
        /// transit-needed nodes.
        /// </summary>
        internal void ReadNodes()
        {
            OsmPbfReader.Read(passes.source.sourcePath,
                null, writeNodeCallback ??= WriteNode, passes.keepNodeTest ??= passes.KeepsNode, passes.source.run.nodeExportReport ??= passes.source.run.ReportNodeExport, passes.source.run.cancellationToken, null);
        }

        internal void WriteNode(OsmPbfNode node)
        {
            // Transit sees each node it is handed, but only referenced nodes are written. Nodes
            // needed only by transit are observed and then skipped.
            passes.transit.Observe(node);
            if (!passes.referenced.Contains(node.Id)) return;
            writer.WriteStartObject();
            writer.WriteNumber("id", node.Id);
            writer.WriteNumber("lon", node.Longitude); writer.WriteNumber("lat", node.Latitude);
            // roadContextOnly is written only for context nodes that CompleteMissingMember did not
            // claim.
            if (passes.contextNodes.Contains(node.Id)) writer.WriteBoolean("roadContextOnly", true);
            writer.WritePropertyName("tags"); JsonSerializer.Serialize(writer, node.Tags);
            // nodeCount counts written node objects, not nodes read.
            writer.WriteEndObject(); passes.nodeCount++;
        }
    }
}

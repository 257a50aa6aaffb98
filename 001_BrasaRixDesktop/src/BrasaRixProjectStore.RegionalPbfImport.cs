using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DynamicAssignment.Akw;
using DynamicAssignment.Kernels;
using FreightTransport.Assignment;
using FreightTransport.Network;
using LandUseTransport.RoadFeedback;
using BaseModelNumerics;
using MacrozoneAssignment;
using MicroscopicSimulation.HighPerformance;
using MicroscopicSimulation.Parallel;
using SignalDesign;
using TransportData;
using BrasaRix.TransitOperations;

namespace BrasaRix.Desktop;
internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Selects, downloads, verifies, and imports one cached regional PBF file.
    /// Reads the study-area polygon, checks the PBF, and imports the region.
    /// </summary>
    /// <param name="projectPath">Project root or moving.ml file.</param>
    /// <param name="region">Built-in region identifier.</param>
    /// <param name="geometry">Structured polygon geometry.</param>
    /// <param name="progress">Import progress callback.</param>
    /// <param name="updateSharedSource">Whether to update the cached source.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="localSourcePath">Local PBF source path.</param>
    public static async Task<object> ImportRegionalPbfAsync(
        string projectPath,
        string region,
        System.Text.Json.JsonElement geometry,
        Action<BrasaRixNativeImportProgress>? progress = null,
        bool updateSharedSource = false,
        CancellationToken cancellationToken = default,
        string? localSourcePath = null)
    {
        var brasaRixProject = ResolveProjectDirectory(projectPath);
        var source = RegionalPbfSources.ForRegion(region);
        var polygon = PbfSelectionPolygon.Parse(geometry);
        string cache = Path.Combine(brasaRixProject, "cache", "regional-pbf");
        Directory.CreateDirectory(cache);
        string cachedStudyArea = Path.Combine(cache, "study-area-osm.json");
        string importDiagnostics = Path.Combine(cache, "study-area-osm.diagnostics.json");
        string sourceUrl = source.Url;
        string sharedRegionalPbf = SharedRegionalPbfDirectory(brasaRixProject, source.CacheName);
        string regionalPbf = Path.Combine(sharedRegionalPbf, source.CacheName + "-latest.osm.pbf");
        // A local source is resolved to a full path so the comparison with the shared file below
        // can match it.
        string sourcePath = localSourcePath is null ? regionalPbf : Path.GetFullPath(localSourcePath);
        if (localSourcePath is not null) RegionalPbfSources.ValidateKnownFileName(source, sourcePath);
        string polygonJson = geometry.GetRawText();
        if (localSourcePath is not null)
        {
            if (!File.Exists(sourcePath) || !sourcePath.EndsWith(".osm.pbf", StringComparison.OrdinalIgnoreCase))
                throw new FileNotFoundException("The selected local OSM PBF source is unavailable.", sourcePath);
        }
        if (localSourcePath is null && (updateSharedSource || !File.Exists(sourcePath)))
        {
            // One source may serve many study areas at the same instant.
            var gate = RegionalPbfDownloads.GetOrAdd(sourcePath, static _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(cancellationToken);
            try
            {
                Directory.CreateDirectory(sharedRegionalPbf);
                // Checked again once the gate is held: a caller that waited while another download
                // finished finds the file present and does not download it twice.
                // updateSharedSource still forces a download for each caller that asked for it.
                if (updateSharedSource || !File.Exists(sourcePath))
                    await DownloadRegionalPbfAsync(sourcePath, sourceUrl, cancellationToken, new Progress<BrasaRixProjectWriteProgress>(step => progress?.Invoke(new(step.Phase, step.Message, step.Completed ?? 0, step.Total ?? 0))));
            }
            finally { gate.Release(); }
        }
        // This lease stays open until the method returns, with FileShare.Read. While it is held,
        // any open that asks for write access to this file fails, so the bytes hashed below cannot
        // change under the later read passes, which open with read sharing.
        await using var sourceLease = new FileStream(
            sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var sourceInfo = new FileInfo(sourcePath);
        // A file under 1024 bytes is rejected as incomplete before any hashing or cache lookup.
        if (sourceInfo.Length < 1024) throw new InvalidDataException("The regional PBF source is incomplete.");
        progress?.Invoke(new("pbf-source", "Reading OpenStreetMap file: " + sourcePath, 0, sourceInfo.Length));
        cancellationToken.ThrowIfCancellationRequested();
        bool standardSource = sourcePath.Equals(Path.GetFullPath(regionalPbf), StringComparison.OrdinalIgnoreCase);
        // Only the standard shared file can carry a provider version. A local source always gets a
        // full hashing pass.
        var providerVersion = standardSource ? RegionalPbfSourceDigest.TryGetVersion(sourceLease) : null;
        string receiptPath = regionalPbf + ".verified-sha256-v1.json";
        // A receipt is used only when its provider version matches and no update was requested. An
        // update always rehashes the file.
        var storedDigest = providerVersion is null || updateSharedSource ? null
            : await RegionalPbfSourceDigest.ReadAsync(receiptPath, providerVersion, cancellationToken);
        bool sourceDigestReused = storedDigest is not null;
        var sourceDigest = storedDigest ?? await sourceLease.DigestAsync(cancellationToken);
        // The extract version is the one HasObsoleteFormatAsync checks against below.
        RegionalExtractReuse.Identity Identity(RegionalExtractReuse.Digest digest) => new(9, region, polygonJson, digest.sha256, digest.bytes, sourceInfo.LastWriteTimeUtc, sourceInfo.Name, sourceUrl);
        var identity = Identity(sourceDigest);
        string sharedCache = Path.Combine(sharedRegionalPbf, "verified-extracts-v1");
        var exactManifest = await RegionalExtractReuse.TryLocalAsync(cache, identity, cancellationToken);
        var sourceOrigin = "project";
        // Shared reuse is skipped while the project cache still reports an obsolete-format
        // extract, checked against 9, and a fresh extract is built instead. "shared" is only
        // reported when a manifest was actually found.
        if (exactManifest is null && !await RegionalExtractReuse.HasObsoleteFormatAsync(cache, 9, cancellationToken))
        {
            exactManifest = await RegionalExtractReuse.TrySharedAsync(sharedCache, cache, identity, cancellationToken);
            sourceOrigin = "shared";
        }
        if (exactManifest is not null)
        {
            progress?.Invoke(new("pbf-ready", "Verified regional PBF extract reused for network and demand", sourceInfo.Length, sourceInfo.Length));
            return new
            {
                ok = true,
                projectPath = RegionalExtractUrl(brasaRixProject),
                sourceUrl,
                cacheKey = RegionalExtractReuse.Key(identity),
                sourceAcquisition = localSourcePath is null ? "downloaded" : "local",
                cacheReused = true,
                sourceIntegrityOrigin = sourceOrigin,
                sourceSha256 = sourceDigest.sha256,
                sourceDigestReused,
                importDiagnostics,
                quarantinedMultipolygonCount = exactManifest.quarantinedFeatures
            };
        }

        // A digest taken from a stored receipt only serves the cache lookups above. Before a new
        // extract is built the bytes are hashed again, so the identity committed with the fresh
        // extract comes from the file content rather than from the receipt.
        if (sourceDigestReused)
        {
            sourceDigest = await sourceLease.DigestAsync(cancellationToken);
            identity = Identity(sourceDigest);
        }
        // A unique temporary name keeps concurrent imports of the same project from writing one
        // file. The finally block deletes it on every exit path, including cancellation and the
        // validation failures below.
        string temporary = cachedStudyArea + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
        var polygon0 = polygon;
        var inside = new HashSet<long>();
        var fringe = polygon0.RoadFringe();
        var nearOutside = new HashSet<long>();
        var relationSelection = new PbfRelationSelection();
        var turnRelations = new Dictionary<long, OsmPbfRelation>();
        var transit = new RegionalPbfTransit();
        progress?.Invoke(new("pbf-select-nodes", "Selecting nodes inside the study-area polygon", 0, sourceInfo.Length));
        await Task.Run(() =>
        {
            using var input = File.OpenRead(sourcePath);
            var cutter = new RegionalPbfCutter(input) { Contains = polygon0.Contains, Fringe = fringe.Contains };
            cutter.Blocks(block =>
            {
                // Turn restrictions are gathered in the same pass; the export below keeps those
                // whose ways were selected.
                if (block.Kind == RegionalPbfBlockKind.Relations)
                    foreach (var relation in cutter.ReadRelations(block)) if (IsOsmTurnRestriction(relation)) turnRelations[relation.Id] = relation;
                if (block.Kind != RegionalPbfBlockKind.Nodes) return;
                if (cancellationToken.IsCancellationRequested) return;
                foreach (var (node, location) in cutter.ReadNodes(block))
                {
                    // The fringe and polygon tests are independent, so a node may land in both
                    // sets.
                    if (fringe.Contains((location.Longitude, location.Latitude))) nearOutside.Add(node);
                    if (polygon0.Contains((location.Longitude, location.Latitude))) inside.Add(node);
                }
            }, cancellationToken);
        }, cancellationToken);
        // With no interior node there is nothing to anchor the selection. This fails before any
        // further pass reads the file.
        if (inside.Count == 0)
            throw new InvalidDataException("The regional PBF contains no nodes in the selected study area.");
        transit.Select(inside);
        if (relationSelection.RequireDescendants())
        {
            progress?.Invoke(new("pbf-relation-ancestry", "Inspecting nested source relation membership", 0, sourceInfo.Length));
            await Task.Run(() =>
            {
                using var input = File.OpenRead(sourcePath);
                var cutter = new RegionalPbfCutter(input) { Contains = polygon0.Contains, Fringe = fringe.Contains };
                cutter.Blocks(block =>
                {
                    if (block.Kind == RegionalPbfBlockKind.Relations)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        foreach (var relation in cutter.ReadRelations(block)) relationSelection.ObserveDescendant(relation);
                    }
                }, cancellationToken);
            }, cancellationToken);
        }
        var selectedWays = new List<(long Id, IReadOnlyDictionary<string, string> Tags, long[] Nodes)>();
        var selectedWayIds = new HashSet<long>();
        var referenced = new HashSet<long>();
        progress?.Invoke(new("pbf-select-ways", "Selecting roads and territorial evidence", 0, sourceInfo.Length));
        await Task.Run(() =>
        {
            using var input = File.OpenRead(sourcePath);
            var cutter = new RegionalPbfCutter(input) { Contains = polygon0.Contains, Fringe = fringe.Contains };
            cutter.Blocks(block =>
            {
                if (block.Kind != RegionalPbfBlockKind.Ways) return;
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var way in cutter.ReadWays(block))
                {
                    bool road = way.Tags.ContainsKey("highway");
                    // Open tunnels/cuttings/motorways may start outside but reach the
                    // editable study area; retain that source context and clipping
                    // later leaves only the portion whose nodes lie inside the polygon.
                    bool crossesIntoArea = road && way.Nodes.Any(inside.Contains);
                    bool routedWay = way.Tags.TryGetValue("route", out var routeType)
                        && RegionalPbfTransit.IsRouteType(routeType) && way.Nodes.Any(inside.Contains);
                    bool transitStop = transit.HasStop(way.Tags) && way.Nodes.Any(inside.Contains);
                    bool turnRestriction = way.Tags.TryGetValue("type", out var wayType) && wayType == "restriction";
                    bool directMultipolygon = TransportEvidenceClassifier.Supports(way.Tags) && way.Nodes.Any(inside.Contains);
                    // An unselected road lying wholly in the fringe stays a candidate for the
                    // connected road context below; the fringe reads the decoded nodes given here.
                    if (!crossesIntoArea && !routedWay && !transitStop && !turnRestriction && !directMultipolygon) { fringe.ObserveExterior(new OsmPbfWay(way.Id, way.Tags, []), way.Nodes, nearOutside); continue; }
                    selectedWayIds.Add(way.Id);
                    transit.SelectWay(way.Id, way.Nodes);
                    selectedWays.Add((way.Id, way.Tags, way.Nodes));
                    // Each selected way's nodes join the export set only; inside keeps the polygon's
                    // own nodes, so a later way never counts as reaching the area through them.
                    foreach (long node in way.Nodes) referenced.Add(node);
                }
            }, cancellationToken);
        }, cancellationToken);
        var reentry = new NamedRoadReentry();
        // Boundary observation runs against the polygon's inside set. Nothing later reads inside, so
        // it is cleared right after to free the largest id set before further passes.
        foreach (var way in selectedWays) reentry.ObserveBoundary(way.Tags, way.Nodes, inside);
        // Nothing after this point reads the inside set.
        inside.Clear();
        if (reentry.HasPairedAccesses())
        {
            progress?.Invoke(new("pbf-road-reentry", "Checking same-name road continuations at the study boundary", 0, sourceInfo.Length));
            await Task.Run(() =>
            {
                using var input = File.OpenRead(sourcePath);
                var cutter = new RegionalPbfCutter(input) { Contains = polygon0.Contains, Fringe = fringe.Contains };
                cutter.Blocks(block =>
                {
                    if (block.Kind != RegionalPbfBlockKind.Ways) return;
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (var way in cutter.ReadPbfWays(block))
                    {
                        // Only ways not already selected count as exterior for same-name reentry;
                        // Resolve below returns the runs that join two boundary accesses.
                        if (!selectedWayIds.Contains(way.Id)) reentry.ObserveExterior(way);
                    }
                }, cancellationToken);
            }, cancellationToken);
        }
        var relations = relationSelection.ValidRelations();
        var wholeMembers = relations
            .SelectMany(r => r.Members)
            .Where(m => m.Type == "way")
            .Select(m => m.Reference)
            .ToHashSet();
        var wholeWays = reentry.Resolve(cancellationToken).Where(way => !selectedWayIds.Contains(way.Id)).ToList();
        // Seeds are fringe nodes of linear roads, with area=yes excluded. Only these can pull
        // connected outside roads into the extract.
        var contextSeeds = selectedWays.Concat(wholeWays)
            .Where(w => w.Tags.ContainsKey("highway") && w.Tags.GetValueOrDefault("area") != "yes")
            .SelectMany(static w => w.Item3)
            .Where(nearOutside.Contains)
            .ToHashSet();
        nearOutside.Clear();
        var namedIds = wholeWays.Select(way => way.Id).ToHashSet();
        var connectedWays = fringe.ConnectedTo(contextSeeds)
            .Where(way => !selectedWayIds.Contains(way.Id) && !namedIds.Contains(way.Id)).ToList();
        wholeWays.AddRange(connectedWays);
        // allWays holds only the whole outside ways. It drives the roadContextOnly flag and the
        // turn-relation membership test.
        var allWays = wholeWays.Select(static way => way.Id).ToHashSet();
        // Keep the ordered partial selection for study streets, then append
        // complete outside members; a whole way is never clipped by the editor.
        var contextNodes = new HashSet<long>();
        foreach (var way in wholeWays)
        {
            selectedWays.Add(way);
            selectedWayIds.Add(way.Id);
            // Nodes first referenced by a whole way are tracked as context nodes.
            foreach (var node in way.Refs) if (referenced.Add(node)) contextNodes.Add(node);
        }
        var quarantined = relationSelection.Quarantined();
        // Any member whose role the classifier does not support and that is not excluded counts as
        // missing, whatever its type. Only way ids can be matched by the following pass.
        var missingMembers = relations
            .SelectMany(static relation => relation.Members)
            .Where(member => !FreightTransport.Network.TransportEvidenceClassifier.Supports(member.Role) && !relationSelection.IsExcludedMember(member))
            .Select(static member => member.Reference)
            .ToHashSet();
        if (missingMembers.Count > 0)
        {
            // A multipolygon exterior can be a completely outside way. Resolve
            // the relation's selected unnamed long-tail members by their real
            // way IDs instead of discarding the whole building/water footprint.
            progress?.Invoke(new("pbf-relation-ways", "Completing multipolygon building and water boundaries", 0, sourceInfo.Length));
            await Task.Run(() => {
                using var input = File.OpenRead(sourcePath);
                var cutter = new RegionalPbfCutter(input) { Contains = polygon0.Contains, Fringe = fringe.Contains };
                cutter.Blocks(block => { if (block.Kind == RegionalPbfBlockKind.Ways) { cancellationToken.ThrowIfCancellationRequested();
                    foreach (var way in cutter.ReadWays(block).Where(way => missingMembers.Contains(way.Id)))
                    {
                        selectedWays.Add((way.Id, way.Tags, way.Nodes));
                        foreach (var node in way.Nodes) referenced.Add(node);
                    }
                } }, cancellationToken);
            }, cancellationToken);
        }
        // Every relation holding such a member is quarantined and removed from the export, whether
        // or not the pass above found the way. The ways fetched above stay in selectedWays.
        if (missingMembers.Count > 0)
        {
            var incomplete = relations
                .Where(relation => relation.Members.Any(member =>
                    !FreightTransport.Network.TransportEvidenceClassifier.Supports(member.Role)
                    && !relationSelection.IsExcludedMember(member)
                    && missingMembers.Contains(member.Reference))).ToArray();
            quarantined = quarantined.Concat(incomplete.Select(relation => new
            {
                type = "relation", id = relation.Id,
                reason = "unsupported_or_incomplete_multipolygon"
            })).ToArray();
            var incompleteIds = incomplete.Select(relation => relation.Id).ToHashSet();
            relations = relations.Where(relation => !incompleteIds.Contains(relation.Id)).ToArray();
        }
        // Node members of surviving relations must be exported, so they join referenced and are
        // therefore counted by the node check below. They stop being treated as context-only
        // nodes.
        foreach (var member in relations.SelectMany(relation => relation.Members).Where(member => member.Type == "node"))
        {
            referenced.Add(member.Reference);
            contextNodes.Remove(member.Reference);
        }
        // Restrictions reference actual boundary/context ways; export only
        // the turn relations rather than every restriction-like
        // relation in the source extract.
        relations = relations.Concat(turnRelations.Values.Where(relation => relation.Members.All(member =>
            member.Type != "way" || selectedWayIds.Contains(member.Reference) || allWays.Contains(member.Reference) || member.Role == "from")).OrderBy(relation => relation.Id)).ToArray();
        string pbfPolicy = "connected_fringe_and_same_name_v2";
        var diagnosticsDocument = new
        {
            sourceProvider = "regional-pbf",
            sourceUrl,
            sourceName = sourceInfo.Name,
            sourceBytes = sourceInfo.Length,
            sourceWriteTimeUtc = sourceInfo.LastWriteTimeUtc,
            quarantinedMultipolygonCount = quarantined.Length,
            quarantined,
            policy = new
            {
                roadFringe = pbfPolicy,
                fringeDistance = 300,
                sameNameReentryWayIds = namedIds.OrderBy(id => id).ToArray(),
                connectedFringeWayIds = connectedWays.Select(static way => way.Id).ToArray(),
                nativeRings = wholeWays.Select(static way => way.Id).ToArray()
            }
        };
        string diagnosticsJson = JsonSerializer.Serialize(diagnosticsDocument);
        // Cleared only after the quarantine list and the relations have been taken from it.
        relationSelection.Clear();
        // Both checks run before any output file exists, so a rejection leaves every cached
        // extract untouched.
        bool hasDrivingRoad = selectedWays.Count > 0 && selectedWays.Any(way => way.Tags.ContainsKey("highway"));
        bool hasTerritorialData = selectedWays.Any(way => DemandTags.Any(way.Tags.ContainsKey))
            || relations.Any(relation => DemandTags.Any(relation.Tags.ContainsKey));
        if (!hasDrivingRoad || !hasTerritorialData)
            throw new InvalidDataException("The selected PBF area lacks road or territorial evidence; the model was not changed.");
        long nodeCount = 0;
        await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
        using (var writer = new Utf8JsonWriter(output))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("nodes"); writer.WriteStartArray();
            progress?.Invoke(new("pbf-export-nodes", "Writing referenced OSM nodes", 0, sourceInfo.Length));
            await Task.Run(() =>
            {
                using var input = File.OpenRead(sourcePath);
                // The export pass needs no polygon or fringe tests; which nodes are written is
                // fixed by referenced.
                var cutter = new RegionalPbfCutter(input);
                cutter.Blocks(block =>
                {
                    if (block.Kind != RegionalPbfBlockKind.Nodes) return;
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (var (id, location) in cutter.ReadNodes(block))
                    {
                        if (!referenced.Contains(id)) continue;
                        writer.WriteStartObject();
                        writer.WriteNumber("id", id); writer.WriteNumber("lat", location.Latitude); writer.WriteNumber("lon", location.Longitude);
                        writer.WriteEndObject();
                        nodeCount++;
                    }
                }, cancellationToken);
            }, cancellationToken);
            writer.WriteEndArray();
            writer.WritePropertyName("ways"); writer.WriteStartArray();
            foreach (var way in selectedWays)
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.WriteStartObject();
                writer.WriteNumber("id", way.Id);
                // Whole outside ways are flagged so the editor keeps them intact instead of
                // clipping them to the polygon.
                if (allWays.Contains(way.Id)) writer.WriteBoolean("roadContextOnly", true);
                writer.WritePropertyName("nodes"); JsonSerializer.Serialize(writer, way.Nodes);
                writer.WritePropertyName("tags"); JsonSerializer.Serialize(writer, way.Tags);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WritePropertyName("relations"); writer.WriteStartArray();
            foreach (var relation in relations)
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.WriteStartObject(); writer.WriteNumber("id", relation.Id);
                writer.WritePropertyName("tags"); JsonSerializer.Serialize(writer, relation.Tags);
                writer.WritePropertyName("members"); writer.WriteStartArray();
                foreach (var member in relation.Members)
                {
                    writer.WriteStartObject(); writer.WriteString("type", member.Type); writer.WriteNumber("ref", member.Reference); writer.WriteString("role", member.Role); writer.WriteEndObject();
                }
                writer.WriteEndArray(); writer.WriteEndObject();
            }
            writer.WriteEndArray();
            // Diagnostics are embedded in the extract only when something was quarantined. The
            // diagnostics JSON is passed to the commit either way.
            if (quarantined.Length > 0)
            {
                writer.WritePropertyName("nativeOsmGeometryDiagnostics");
                JsonSerializer.Serialize(writer, diagnosticsDocument);
            }
            transit.Write(writer);
            writer.WriteEndObject();
            // The writer buffers its output. It must be flushed before the stream so the closing
            // brace reaches the file before commit and the count check.
            writer.Flush();
            await output.FlushAsync(cancellationToken);
        }
        // The written count must equal the referenced count, with at least two nodes. For example,
        // 12,000 referenced ids but 11,998 written means ways point at nodes absent from the
        // source. The temporary file is then removed by finally instead of being committed.
        if (nodeCount < 2 || nodeCount != referenced.Count)
            throw new InvalidDataException("The regional PBF is missing referenced OSM nodes; the extract was not published.");
            // The local commit comes first and the shared publish builds on it. A false publish
            // result is only reported; the import still returns ok.
            var fresh = await RegionalExtractReuse.CommitFreshAsync(temporary, diagnosticsJson, cache, identity, quarantined.Length, cancellationToken);
            bool shared = await RegionalExtractReuse.PublishSharedAsync(sharedCache, cache, fresh, cancellationToken);
        progress?.Invoke(new("pbf-ready", "Regional PBF extract ready for network and demand", sourceInfo.Length, sourceInfo.Length));
        return new { ok = true, projectPath = RegionalExtractUrl(brasaRixProject), sourceUrl, cacheKey = RegionalExtractReuse.Key(identity), sourceAcquisition = localSourcePath is null ? "downloaded" : "local", cacheReused = false, sharedCachePublished = shared, sourceSha256 = sourceDigest.sha256, nodeCount, wayCount = selectedWays.Count, relationCount = relations.Length, importDiagnostics, quarantinedMultipolygonCount = quarantined.Length, supportedGeometry = "Tagged direct-member multipolygons and road-related turn restrictions retained; unsupported turn relations remain explicit evidence for import qualification. Selected unsupported multipolygons are quarantined.", networkEvidencePolicy = "Interior ways, connected road context within the exterior fringe, same-name road re-entries, and complete selected relation members." };
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

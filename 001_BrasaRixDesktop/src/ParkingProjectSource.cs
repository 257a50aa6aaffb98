/*
 * Builds a parking study from a project's road graph and its published demand matrices, and
 * returns it with a provenance record. CatalogAsync lists the graph, the matrix catalog and
 * advisory limits for a caller. PreviewAsync checks the request against that graph and turns each
 * road into a pair of nodes joined by turn arcs. It then adds facility and origin nodes, streams
 * each period's demand and validates the study. Digest hashes the graph before and after this
 * work, so a project that changes mid-import is rejected rather than previewed.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class ParkingProjectSource
{
    /// <summary>
    /// Lowercase hex SHA-256 of the value's UTF-8 JSON under the shared serializer options, so
    /// equal content with the same property order gives the same digest.
    /// </summary>
    internal static string Digest(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, ParkingLabService.JsonOptions))).ToLowerInvariant();

    internal static async Task<object> CatalogAsync(string path)
    {
        var graph = await BrasaRixProjectStore.ReadParkingSourceGraphAsync(path);
        var catalog = await MatrixStore.CatalogAsync(path);
        return new { projectPath = Path.GetFullPath(path), graph, matrix = catalog, limits = new { maxExpandedNodes = 5000, maxRows = 10000 }, source = "Daily person layers require an explicit car-mode selection, period share and persons/car. Supply surveyed facilities and explicit pedestrian access times." };
    }

    internal static async Task<JsonElement> PreviewAsync(ParkingProjectRequest request)
    {
        // Fails early on relative paths, blank identity or evidence text, and facility or period
        // counts outside 1–100 and 1–24, before any file is read.
        if (!Path.IsPathFullyQualified(request.ProjectPath) || string.IsNullOrWhiteSpace(request.StudyId) || string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Evidence) || request.Facilities.Length is < 1 or > 100 || request.Periods.Length is < 1 or > 24)
            throw new InvalidDataException("Supply project, study identity, evidence, 1–100 facilities and 1–24 independent periods.");
        var graph = await BrasaRixProjectStore.ReadParkingSourceGraphAsync(request.ProjectPath);
        // The digest taken here is compared with a second read near the end, so every check in
        // between runs against one snapshot.
        CheckIdentity(graph, request);
        var sourceHash = Digest(graph);
        // ToDictionary throws if two nodes or zones share an ID, so duplicate source IDs stop the
        // import here.
        var nodeIndex = graph.Nodes.Select((n, i) => (n.Id, i)).ToDictionary(n => n.Id, n => n.i);
        var zoneIndex = graph.Zones.Select((z, i) => (z.Id, i)).ToDictionary(z => z.Id, z => z.i);
        if (request.Facilities.Select(f => f.Id).Distinct().Count() != request.Facilities.Length || request.Facilities.Any(f => !nodeIndex.ContainsKey(f.NodeId) || string.IsNullOrWhiteSpace(f.Evidence))) throw new InvalidDataException("Facilities need unique IDs, a source road node and capacity/tariff evidence.");
        var facilityIds = request.Facilities.Select(f => f.Id).ToHashSet();
        if (request.Walks.Select(w => (w.DestinationZoneId, w.ParkingId)).Distinct().Count() != request.Walks.Length || request.Walks.Any(w => !zoneIndex.ContainsKey(w.DestinationZoneId) || !facilityIds.Contains(w.ParkingId) || !double.IsFinite(w.Minutes) || w.Minutes < 0 || string.IsNullOrWhiteSpace(w.Evidence))) throw new InvalidDataException("Walking alternatives require known zones/facilities, unique pairs, minutes and evidence.");
        var roadsOnly = graph.Nodes.Length;
        // Nodes 0..N-1 are graph nodes, and road i owns in-node N+2i and out-node N+2i+1. With 3
        // nodes and 2 roads, road 0 uses 3/4 and road 1 uses 5/6, so new nodes start at 7.
        var next = roadsOnly + 2 * graph.Roads.Length;
        var roads = new List<ParkingDesign_GPT.Road_GPT>();
        var outgoing = graph.Roads.Select((r, i) => (r, i)).GroupBy(a => a.r.From).ToDictionary(g => g.Key, g => g.ToArray());
        var inbound = graph.Roads.Select((r, i) => (r, i)).GroupBy(a => a.r.To).ToDictionary(g => g.Key, g => g.ToArray());
        var turns = new BrasaRix.Transport.RoadTurnRules(graph.Turns.Select(t => new BrasaRix.Transport.RoadTurnRule(t.From, t.Via, t.To, t.DelaySeconds)));
        for (var i = 0; i < graph.Roads.Length; i++)
        {
            var road = graph.Roads[i];
            var inNode = roadsOnly + 2 * i;
            var outNode = inNode + 1;
            // The road's own arc runs from its in-node to its out-node and takes the graph's alpha
            // and beta. Connector arcs added through Add use fixed values instead.
            roads.Add(new("road:" + road.Id, inNode, outNode, road.Minutes, road.Capacity, graph.Alpha, graph.Beta, 0));
            // A zero-cost arc lets flow enter road i from its starting graph node.
            Add("start:" + i, nodeIndex[road.From], inNode, 0);
            // Each road leaving this road's end node gets an arc from this out-node to that road's
            // in-node, keyed on from/via/to nodes. A negative delay drops the turn, and the delay
            // is divided by 60 so it is in minutes like the other arc costs.
            if (outgoing.TryGetValue(road.To, out var outs)) foreach (var next2 in outs) { var delay = turns.Delay(road.From, road.To, next2.r.To); if (delay >= 0) Add($"turn:{i}:{next2.i}", outNode, roadsOnly + 2 * next2.i, delay / 60); }
        }
        // The count includes the start and turn connectors as well as the road arcs, because Add
        // writes into the same list.
        if (roads.Count > 50000) throw new InvalidDataException("Expanded junction graph exceeds the 50,000-arc import limit.");
        var facilities = new List<ParkingDesign_GPT.Parking_GPT>();
        foreach (var f in request.Facilities)
        {
            var pn = next++;
            facilities.Add(new(f.Id, pn, f.Spaces, f.FeePerHour, f.EntryMinutes, 0));
            // A facility can be entered from its graph node directly, and from the out-node of
            // every road that ends at that node.
            Add("park-start:" + f.Id, nodeIndex[f.NodeId], pn, 0);
            if (inbound.TryGetValue(f.NodeId, out var incoming)) foreach (var rn in incoming) Add($"park:{f.Id}:{rn.i}", roadsOnly + 2 * rn.i + 1, pn, 0);
        }
        // Only zones with a node, access minutes and a known node ID get an origin node. Demand
        // from any other zone fails in the stream callback, so none is silently dropped.
        var originNodes = new Dictionary<int, int>();
        foreach (var (od, originIndex) in graph.Zones.Select((z, i) => (z, i)))
            if (od.Node is not null && od.AccessMinutes is { } a && nodeIndex.TryGetValue(od.Node, out var on))
            {
                originNodes[originIndex] = next++;
                Add("origin:" + od.Id, originNodes[originIndex], on, a);
            }
        var catalog = await MatrixStore.CatalogAsync(request.ProjectPath);
        var periods = new List<ParkingDesign_GPT.Period_GPT>();
        var ledgers = new List<object>();
        var walks = request.Walks.GroupBy(w => w.DestinationZoneId).ToDictionary(g => g.Key, g => g.Select(w => new ParkingDesign_GPT.Access_GPT(w.ParkingId, w.Minutes)).ToArray());
        foreach (var p in request.Periods)
        {
            if (string.IsNullOrWhiteSpace(p.Purpose)) throw new InvalidDataException("Record the demand purpose for each period.");
            var run = catalog.Runs.SingleOrDefault(r => r.RunId == p.MatrixRunId) ?? throw new InvalidDataException("Published matrix run not found.");
            // Zone axes must match in count and in fingerprint over the graph's zone IDs in order,
            // because the callback's o and d are used as indexes into graph.Zones.
            if (run.ProjectId != graph.ProjectId || run.ZoneCount != graph.Zones.Length || run.ZoneFingerprint != MatrixStore.Fingerprint(graph.Zones.Select(z => z.Id))) throw new InvalidDataException("Matrix identity or zone axes do not match the source project.");
            var demand = new List<ParkingDesign_GPT.Demand_GPT>(); double intrazonal = 0;
            // The callback receives zone indexes and a rate. Each demand ID joins the period, a
            // running counter and the zone pair, so IDs are unique within a period.
            var qa = await PeakAssignmentDemand.StreamAsync(request.ProjectPath, p.MatrixRunId, p.LayerIds, new(p.DailyShare, p.PersonsPerCar, p.Hours), (o, d, rate) =>
            {
                if (!originNodes.TryGetValue(o, out var origin)) throw new InvalidDataException("Origin " + graph.Zones[o].Id + " lacks explicit car access. No demand was discarded.");
                var paths = walks.GetValueOrDefault(graph.Zones[d].Id, []);
                if (paths.Length == 0 && !p.OutsideMinutes.HasValue) throw new InvalidDataException("Destination " + graph.Zones[d].Id + " needs walking alternatives or an explicit outside cost.");
                if (demand.Count >= 10000) throw new InvalidDataException("Period exceeds 10,000 positive matrix cells. Select a smaller study.");
                demand.Add(new(p.Id + ":" + demand.Count + ":" + graph.Zones[o].Id + ">" + graph.Zones[d].Id, origin, rate, paths, p.OutsideMinutes));
                // Intrazonal rate is summed only for the ledger; those trips stay in the demand
                // list.
                if (o == d) intrazonal += rate;
            });
            if (qa.UnavailablePairs != 0) throw new InvalidDataException("Selected demand includes unavailable cells; resolve them explicitly before import.");
            periods.Add(new(p.Id, p.Hours, p.MeanStayHours, demand.ToArray()));
            // The ledger records the matrix revision, the selected layers, the conversion factors
            // and the quality results that produced this period's demand.
            ledgers.Add(new { period = p.Id, purpose = p.Purpose, matrixRunId = p.MatrixRunId, selectedLayerIds = p.LayerIds, revision = run.SourceRevision, zoneFingerprint = run.ZoneFingerprint, participationRate = p.DailyShare, personsPerCar = p.PersonsPerCar, hours = p.Hours, meanStayHours = p.MeanStayHours, qualityChecks = qa, intrazonalRate = intrazonal, modalSplitEvidence = p.ModalSplitEvidence, sourceLayers = run.Layers.Where(l => p.LayerIds.Contains(l.Id)).ToArray() });
        }
        // next now equals the total node count: graph nodes, road node pairs, facility nodes and
        // origin nodes.
        var study = new ParkingDesign_GPT.Study_GPT(request.StudyId, request.Name, request.Evidence + " | Source snapshot: parking-source.json", next, [.. roads], [.. facilities.ToArray()], periods.ToArray(), request.ValueOfTimeEuroPerHour, request.WalkingWeight);
        ParkingDesign_GPT.Contract_GPT.Validate_GPT(study, new ParkingDesign_GPT.Controls_GPT(2000, 1e-07));
        // This 3 MB cap covers the serialized study alone. Provenance is checked against a
        // separate, larger budget afterwards.
        if (JsonSerializer.SerializeToUtf8Bytes(study, ParkingLabService.JsonOptions).Length > 3_000_000) throw new InvalidDataException("Expanded parking study exceeds the 3 MB editor budget; use fewer zones, facilities or periods.");
        // Re-reading after all awaits catches a project edited during import, both by
        // identity/revision and by content hash.
        var current = await BrasaRixProjectStore.ReadParkingSourceGraphAsync(request.ProjectPath);
        CheckIdentity(current, request);
        if (sourceHash != Digest(current)) throw new InvalidDataException("Source network changed during import.");
        var provenance = new { version = "brasarix.parking-project.v1", studyId = study.Id, projectPath = Path.GetFullPath(request.ProjectPath), sourceProjectId = graph.ProjectId, sourceRevision = graph.Revision, sourceHash, graph, request, periods = ledgers, studyHash = ParkingLabService.Hash(study), assumptions = new[] { "Independent steady-state periods; purpose/stay are recorded but no mixed-stay simultaneous equilibrium.", "Selected daily-person layers are explicitly treated as car demand. Modal choice is not inferred.", "Explicit walking times; geographic display is not a pedestrian routing model. Background traffic is zero.", "Intrazonal trips are retained; source matrices may predate the network revision. Review the recorded revisions." } };
        // previewHash covers both study and provenance, so any change to either gives a different
        // hash.
        var response = ParkingLabService.Json(new { study, source = provenance, previewHash = Digest(new { study, provenance }) });
        if (System.Text.Encoding.UTF8.GetByteCount(response.GetRawText()) > 3_500_000) throw new InvalidDataException("Study plus provenance exceeds the 3.5 MB import/export budget; select a smaller study.");
        return response;
        // Connector arcs carry only the given minutes, with capacity 1, alpha 0 and beta 1, and
        // share the roads list with the road arcs.
        void Add(string id, int from, int to, double minutes) => roads.Add(new(id, from, to, minutes, 1, 0, 1, 0));
    }
    /// <summary>
    /// Rejects a graph whose project ID or revision differs from what the caller last loaded.
    /// </summary>
    private static void CheckIdentity(ParkingSourceGraph graph, ParkingProjectRequest request) { if (graph.ProjectId != request.ExpectedProjectId || graph.Revision != request.ExpectedRevision) throw new InvalidDataException("The source project identity/revision changed. Reload the catalog."); }
}

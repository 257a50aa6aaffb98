/*
 * Checks a saved static traffic assignment and turns it into turn-split fractions for a
 * time-binned dynamic network loading (DNL) run. Movement rates (vehicles/hour keyed by incoming
 * and outgoing link ordinals, with -1 for entry or exit) are either collected from route segments
 * through Add and Export, or read back from a plan by ValidateTurnRestrictions and Build. Build
 * checks that the movements conserve every link's flow and each node's origin and destination
 * rates, then calls ComponentRows to merge per-component movements into the shared rows. It then
 * writes per-bin origin releases and normalised turn shares into a binary checkpoint in memory,
 * which AggregateDynamicRouting.ReadCheckpoint_GPT reads back.
 */
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using DynamicAssignment;

namespace BrasaRix.Desktop
{
    /// <summary>
    /// Instances gather movement rates through Add and Export; the static members check and convert
    /// a plan that already holds an exported snapshot.
    /// </summary>
    internal sealed class StaticDnlRouting_GPT
    {
        /// <summary>
        /// Verifies that the selected static equilibrium is also valid for DNL.
        /// A hard <c>-1</c> restriction is unconditional: no static or
        /// componentwise route may traverse the forbidden turn.
        /// <c>-2</c> is treated as always active because the static movement
        /// snapshot does not contain departure profiles.
        /// </summary>
        internal static void ValidateTurnRestrictions(JsonObject plan,
            IReadOnlyList<JsonNode> restrictions)
        {
            // Movements refer to links by sourceOrdinal, so links are indexed by it; duplicate
            // ordinals make ToDictionary throw.
            var links = plan["network"]!["links"]!.AsArray()
                .ToDictionary(l => l!["sourceOrdinal"]!.GetValue<int>());
            // Keys are node-id triples (tail of the entering link, the node turned at, head of the
            // leaving link), so the check below compares nodes, not link ordinals.
            var unconditional = new HashSet<(string from, string via, string to)>();
            // For each (from, via) pair this holds every 'to' node given by a -2 restriction; the
            // check below uses it as the list of permitted continuations.
            var profiled = new Dictionary<(string from, string via),
                HashSet<string>>();
            foreach (var raw in restrictions)
            {
                string from = raw!["from"]!.ToString();
                string via = raw["via"]!.ToString();
                string to = raw["to"]!.ToString();
                double delay = raw["delay"]!.GetValue<double>();
                // Only the exact codes -1 and -2 are accepted; any other delay, including 0 or a
                // positive time, throws for the whole plan.
                if (delay == -1)
                    unconditional.Add((from, via, to));
                else if (delay == -2)
                {
                    if (!profiled.TryGetValue((from, via), out var set))
                        profiled[(from, via)] = set = new HashSet<string>();
                    set.Add(to);
                }
                else throw new InvalidDataException(
                    "Dynamic simulation cannot yet represent this turn delay.");
            }
            // The main snapshot is required, and each component snapshot is checked as well, so a
            // banned turn used only by one demand component is still caught.
            var snapshots = new List<JsonNode> { plan["staticRouting"] ??
                throw new InvalidDataException(
                    "DNL requires the selected static routing snapshot.") };
            if (plan["componentStaticRouting"] is JsonArray components)
                snapshots.AddRange(components.Select(component =>
                    component!["staticRouting"]));
            foreach (var routing in snapshots)
                foreach (var node in routing!["movements"]!.AsArray())
                {
                    int incoming = node!["incoming"]!.GetValue<int>();
                    int outgoing = node["outgoing"]!.GetValue<int>();
                    // Entries from an origin or exits to a destination use -1 and make no turn,
                    // and zero-rate rows carry no traffic, so neither can break a restriction.
                    if (incoming < 0 || outgoing < 0 ||
                        node["vehiclesPerHour"]!.GetValue<double>() <= 0)
                        continue;
                    // A movement goes from the incoming link's tail, through its head, to the
                    // outgoing link's head. For example, links 3 (A→B) and 8 (B→C) give the triple
                    // (A, B, C).
                    string from = links[incoming]["tail"]!.ToString();
                    string via = links[incoming]["head"]!.ToString();
                    string to = links[outgoing]["head"]!.ToString();
                    // A turn fails if it is banned outright, or if -2 restrictions exist for its
                    // (from, via) pair and its 'to' node is not among them.
                    if (unconditional.Contains((from, via, to)) ||
                        profiled.TryGetValue((from, via), out var banned) &&
                        !banned.Contains(to))
                        throw new InvalidDataException("The saved static " +
                            "movements violate a turn restriction. " +
                            "Recalculate the static assignment.");
                }
            // Stored only after every snapshot passes, so the count is present in the plan only
            // when validation succeeded.
            plan["qualifiedStaticTurnRestrictions"] = restrictions.Count;
        }
        /// <summary>
        /// Keyed by link ordinals, with -1 standing for entry from an origin (incoming) or exit to
        /// a destination (outgoing).
        /// </summary>
        private readonly Dictionary<(int incoming, int outgoing), double> rates = new();

        /// <summary>
        /// Adds a route segment's rate to each of its consecutive movements,
        /// including the entry into the first link and the exit from the last.
        /// </summary>
        internal void Add(IReadOnlyList<int> segment, double rate)
        {
            if (!double.IsFinite(rate) || rate < 0)
                throw new InvalidDataException("Invalid static movement rate.");
            if (segment.Count == 0 || rate == 0) return;
            // A segment of n links gives n+1 movements. For example, segment [4, 7] at rate 10
            // adds 10 to (-1,4), (4,7) and (7,-1); repeated calls add up.
            for (int k = 0; k <= segment.Count; k++)
            {
                var key = (
                    incoming: k == 0 ? -1 : segment[k - 1],
                    outgoing: k == segment.Count ? -1 : segment[k]);
                rates[key] = rates.GetValueOrDefault(key) + rate;
            }
        }

        /// <summary>
        /// The schema and units strings written here are the ones Build requires, so changing them
        /// without changing Build makes every saved snapshot fail to load.
        /// </summary>
        internal JsonObject Export() => new(){
            ["schema"] = "brasarix.static-dnl-movements/1",
            ["routing"] = "fixed-static-incoming-movement-shares",
            ["units"] = "vehicles/hour",
            ["movements"] = new JsonArray(rates.OrderBy(p => p.Key.incoming)
                .ThenBy(p => p.Key.outgoing).Select(p => (JsonNode)new JsonObject {
                    ["incoming"] = p.Key.incoming,
                    ["outgoing"] = p.Key.outgoing,
                    ["vehiclesPerHour"] = p.Value }).ToArray())
        };

        internal static AggregateDynamicRouting Build(JsonObject plan,
            DynamicAssignmentNetwork network, double[] clock)
        {
            // Only the main snapshot gives the flows that are checked and converted; component
            // snapshots are taken in later through ComponentRows.
            var routing = plan["staticRouting"]?.AsObject() ?? throw new InvalidDataException(
                "DNL requires the selected static routing snapshot.");
            if (routing["schema"]?.ToString() != "brasarix.static-dnl-movements/1" ||
                routing["units"]?.ToString() != "vehicles/hour")
                throw new InvalidDataException("Unsupported static DNL routing snapshot.");
            var links = plan["network"]!["links"]!.AsArray().ToDictionary(
                l => l!["sourceOrdinal"]!.GetValue<int>());
            // downstream maps (node, incoming arc id) to the rate for each outgoing arc id, with
            // "" used for the origin input and the destination exit.
            var downstream = new Dictionary<(string node, string arc), Dictionary<string, double>>();
            var originReleases = new Dictionary<string, double>(StringComparer.Ordinal);
            // outgoingByLinkOrdinal sums the flow entering each link and incomingByLinkOrdinal the
            // flow leaving it; both are later checked against the link's assigned flow.
            var outgoingByLinkOrdinal = new Dictionary<int, double>();
            var incomingByLinkOrdinal = new Dictionary<int, double>();
            foreach (JsonNode? raw in routing["movements"]!.AsArray())
            {
                int incoming = raw!["incoming"]!.GetValue<int>();
                int outgoing = raw["outgoing"]!.GetValue<int>();
                double rate = raw["vehiclesPerHour"]!.GetValue<double>();
                if (!double.IsFinite(rate) || rate <= 0 ||
                    incoming < -1 || outgoing < -1 ||
                    incoming == -1 && outgoing == -1 ||
                    incoming >= 0 && !links.ContainsKey(incoming) ||
                    outgoing >= 0 && !links.ContainsKey(outgoing))
                    throw new InvalidDataException("Invalid static DNL movement.");
                // An entry movement has no incoming link, so its node is taken from the tail of
                // the outgoing link; the next check makes sure both links meet at that node.
                string node = (incoming >= 0 ? links[incoming]["head"] :
                    links[outgoing]["tail"])!.ToString();
                if (outgoing >= 0 && links[outgoing]["tail"]!.ToString() != node)
                    throw new InvalidDataException("Disconnected static DNL movement.");
                string inputDynamicArcId = incoming < 0 ? "" :
                    links[incoming]["id"]!.ToString();
                string outputDynamicArcId = outgoing < 0 ? "" :
                    links[outgoing]["id"]!.ToString();
                // One row per (node, input); a second movement with the same input and output
                // throws instead of being added to the first.
                if (!downstream.TryGetValue((node, inputDynamicArcId), out var row))
                    downstream.Add((node, inputDynamicArcId), row = new(StringComparer.Ordinal));
                if (!row.TryAdd(outputDynamicArcId, rate))
                    throw new InvalidDataException("Duplicate static DNL movement.");
                // Entries add to the node's origin release; all other movements count as flow
                // leaving their incoming link.
                if (incoming < 0)
                    originReleases[node] = originReleases.GetValueOrDefault(node) + rate;
                else incomingByLinkOrdinal[incoming] =
                    incomingByLinkOrdinal.GetValueOrDefault(incoming) + rate;
                if (outgoing >= 0) outgoingByLinkOrdinal[outgoing] =
                    outgoingByLinkOrdinal.GetValueOrDefault(outgoing) + rate;
            }
            foreach (var (linkOrdinal, link) in links)
            {
                double rate = link["staticVehiclesPerHour"]!.GetValue<double>();
                // Tolerance is relative with a floor of 1. For example, a link at 500 veh/h allows
                // a gap of 5e-4, and a link at 0.2 veh/h allows 1e-6.
                if (Math.Abs(incomingByLinkOrdinal.GetValueOrDefault(linkOrdinal) - rate) >
                    1e-6 * Math.Max(1, rate) ||
                    Math.Abs(outgoingByLinkOrdinal.GetValueOrDefault(linkOrdinal) - rate) >
                    1e-6 * Math.Max(1, rate))
                    throw new InvalidDataException(
                        "Static DNL movements do not conserve the selected assignment.");
            }
            // Expected origin rates per node come from staticTerminalRates when present; otherwise
            // they are the sum of vehiclesPerHour over visits grouped by origin. Duplicate
            // terminal nodes make ToDictionary throw.
            var absorption = plan["staticTerminalRates"] is JsonArray staticTerminals
                ? staticTerminals.ToDictionary(t => t!["node"]!.ToString(),
                    t => t!["originVehiclesPerHour"]!.GetValue<double>())
                : plan["visits"]!.AsArray().GroupBy(v => v!["origin"]!.ToString())
                    .ToDictionary(g => g.Key, g => g.Sum(v =>
                        v!["vehiclesPerHour"]!.GetValue<double>()));
            // The union catches both releases at nodes without demand and demand at nodes without
            // releases, because a missing side counts as 0.
            foreach (string node in originReleases.Keys.Union(absorption.Keys))
            {
                if (!double.IsFinite(absorption.GetValueOrDefault(node)) ||
                    absorption.GetValueOrDefault(node) < 0 ||
                    Math.Abs(originReleases.GetValueOrDefault(node) -
                        absorption.GetValueOrDefault(node)) >
                    1e-6 * Math.Max(1, originReleases.GetValueOrDefault(node)))
                    throw new InvalidDataException(
                        "Static DNL origin releases differ from the selected static demand.");
            }
            if (plan["staticTerminalRates"] is JsonArray terminals)
            {
                // Sums exit rates ("" outgoing) coming from real arcs at each node. Entry rows are
                // left out, so a pure pass-through from origin to exit does not count as
                // absorption.
                var pendingAbsorption = downstream
                    .Where(p => p.Key.arc != "" && p.Value.ContainsKey(""))
                    .GroupBy(p => p.Key.node)
                    .ToDictionary(g => g.Key,
                    g => g.Sum(p => p.Value[""]));
                foreach (JsonNode? terminal in terminals)
                {
                    string node = terminal!["node"]!.ToString();
                    double absorbed = terminal[
                        "destinationVehiclesPerHour"]!.GetValue<double>();
                    if (!network.ContainsNode(node) ||
                        !double.IsFinite(absorbed) || absorbed < 0 ||
                        Math.Abs(pendingAbsorption.GetValueOrDefault(node) -
                            absorbed) > 1e-6 * Math.Max(1, absorbed))
                        throw new InvalidDataException(
                            "Static DNL absorption differs from the selected static demand.");
                    // Removing each matched node leaves only the nodes that absorb traffic but
                    // have no terminal entry; a zero-rate terminal that was never pending still
                    // has to match 0.
                    pendingAbsorption.Remove(node);
                }
                if (pendingAbsorption.Count != 0)
                    throw new InvalidDataException(
                        "Static DNL destination coverage is incomplete.");
            }
            _ = Math.Min(plan["endSeconds"]!.GetValue<double>(),
                plan["periodSeconds"]!.GetValue<double>());
            // clock holds bin boundaries, so n+1 boundaries give n bins.
            int bins = clock.Length - 1;
            var releases = new DemandComponentReleases(plan, clock);
            // Must run after the conservation checks above, because it may clear and rebuild
            // downstream with the merged component rows.
            var componentRows = ComponentRows(plan, links, downstream, releases, bins);

            using var stream = new MemoryStream();
            // leaveOpen is true so that disposing the writer at the end of this block flushes it
            // but keeps the stream usable for the reader.
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // The order and types of these writes form the layout that ReadCheckpoint_GPT is
                // given; reordering any of them changes what it reads. Strings are written with a
                // length prefix.
                writer.Write("AggregateRoutingCheckpoint_GPT");
                writer.Write(1);
                writer.Write(bins);
                writer.Write(0.0);
                writer.Write(0.0);
                writer.Write(network.Arcs.Count);
                foreach (var arc in network.Arcs)
                {
                    writer.Write(arc.Id);
                    writer.Write(arc.TailNodeId);
                    writer.Write(arc.HeadNodeId);
                }
                // Each node's inputs are its entering arcs plus "" for its origin, in network
                // order. Nodes with no entering arc fall back to just "" below.
                var incoming = network.Arcs.GroupBy(a => a.HeadNodeId)
                    .ToDictionary(g => g.Key,
                        g => g.Select(a => a.Id).Append("").ToArray());
                foreach (string node in network.Nodes)
                {
                    writer.Write(node);
                    // One release value per bin, worked out by releases from the node's static
                    // origin rate.
                    for (int origin = 0; origin < bins; origin++)
                        writer.Write(releases.Origin(node,
                            originReleases.GetValueOrDefault(node), origin));
                    var inputs = incoming.GetValueOrDefault(node, new[] { "" });
                    for (int i = 0; i < inputs.Length; i++)
                    {
                        string inDynamicArcId = inputs[i];
                        downstream.TryGetValue((node, inDynamicArcId), out var row);
                        foreach (int origin in Enumerable.Range(0, bins))
                        {
                            var c = row;
                            // For the origin input, component rows are weighted by each
                            // component's release factor in this bin. For example, X {A:100} with
                            // factor 1 and Y {B:50} with factor 0 give {A:100, B:0}.
                            if (inDynamicArcId == "" &&
                                componentRows.TryGetValue(node, out var overlays))
                            {
                                var mixed = new Dictionary<string, double>(StringComparer.Ordinal);
                                foreach (var overlay in overlays)
                                {
                                    string id = overlay.id;
                                    foreach ((string d, double v) in overlay.rates)
                                        mixed[d] = mixed.GetValueOrDefault(d) +
                                            v * releases.Factor(id, origin);
                                }
                                // If every component is inactive in this bin, the merged static
                                // origin row is used instead.
                                if (mixed.Values.Sum() != 0) c = mixed;
                            }
                            double sum = c?.Values.Sum() ?? 0;
                            // One share per outgoing arc, then the exit. For example, row {A:30,
                            // "":10} gives A 0.75, other arcs 0, exit 0.25. An input with no row
                            // or zero total sends everything to the exit.
                            foreach (string outArc in network.GetOutgoingArcs(node).Select(
                                a => a.Id).Append(""))
                                writer.Write(sum > 0 ? c!.GetValueOrDefault(outArc) / sum :
                                    outArc == "" ? 1.0 : 0.0);
                        }
                    }
                }
            }
            // Rewound so the reader starts at the header written above.
            stream.Position = 0;
            using var reader = new BinaryReader(stream);
            return AggregateDynamicRouting.ReadCheckpoint_GPT(network, reader);
        }

        /// <summary>
        /// Checks the per-component static movements against the selected static
        /// source, replaces its rows by the merged component rows and returns the
        /// origin rows of every loaded component, keyed by node.
        /// </summary>
        private static Dictionary<string, List<(string id,
            Dictionary<string, double> rates)>> ComponentRows(JsonObject plan,
            Dictionary<int, JsonNode?> links,
            Dictionary<(string node, string arc), Dictionary<string, double>> rows,
            DemandComponentReleases releases, int bins)
        {
            // Returned dictionary: node → list of (component id, origin-row rates); Build
            // re-weights these per bin.
            var result = new Dictionary<string,
                List<(string id, Dictionary<string, double> rates)>>(
                StringComparer.Ordinal);
            // Without demand components the source rows are left as they are and no origin
            // overlays are returned.
            if (plan["demandComponents"] is not JsonArray components ||
                components.Count <= 0) return result;
            if (plan["componentStaticRouting"] is not JsonArray
                componentRoutingArray) throw new InvalidDataException(
                    "Component static routing is missing.");
            var grouped = new Dictionary<(string node, string incoming),
                List<(string id, Dictionary<string, double> rates)>>();
            var loaded = new Dictionary<(string node, string incoming),
                Dictionary<string, double>>();
            // If componentIds is present, only components in that list are loaded into the merged
            // rows; all components still count toward conservation.
            var expectedIds = plan["componentIds"] is JsonArray ids
                ? new HashSet<string>(ids.Select(n => n!.ToString()),
                    StringComparer.Ordinal)
                : null;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonNode? raw in componentRoutingArray)
            {
                string id = raw!["componentId"]!.ToString();
                if (!seen.Add(id)) throw new InvalidDataException(
                    "Duplicate component static routing.");
                releases.Factor(id, 0);
                var local = new Dictionary<(string node, string incoming),
                    Dictionary<string, double>>();
                foreach (JsonNode? movement in raw["staticRouting"]!["movements"]!.AsArray())
                {
                    int incoming = movement!["incoming"]!.GetValue<int>();
                    int outgoing = movement["outgoing"]!.GetValue<int>();
                    double rate = movement["vehiclesPerHour"]!.GetValue<double>();
                    if (incoming < -1 || outgoing < -1 ||
                        incoming == -1 && outgoing == -1 ||
                        incoming >= 0 && !links.ContainsKey(incoming) ||
                        outgoing >= 0 && !links.ContainsKey(outgoing) ||
                        !double.IsFinite(rate) || rate <= 0)
                        throw new InvalidDataException("Invalid component static movement.");
                    string node = (incoming >= 0 ? links[incoming]!["head"] :
                        links[outgoing]!["tail"])!.ToString();
                    if (outgoing >= 0 && links[outgoing]!["tail"]!.ToString() != node)
                        throw new InvalidDataException("Disconnected component static movement.");
                    var key = (node, incoming < 0 ? "" : links[incoming]!["id"]!.ToString());
                    string outgoingId = outgoing < 0 ? "" : links[outgoing]!["id"]!.ToString();
                    if (!local.TryGetValue(key, out var dict))
                        local[key] = dict = new(StringComparer.Ordinal);
                    if (!dict.TryAdd(outgoingId, rate))
                        throw new InvalidDataException("Duplicate component static movement.");
                    // loaded sums every component's rates, loaded or not, so that the conservation
                    // check below compares the full component split with the source.
                    if (!loaded.TryGetValue(key, out var sum))
                        loaded[key] = sum = new(StringComparer.Ordinal);
                    sum[outgoingId] = sum.GetValueOrDefault(outgoingId) + rate;
                }
                // A component counts only if it releases traffic in at least one bin; otherwise
                // its rows are left out of grouped.
                bool load = expectedIds is null || expectedIds.Contains(id);
                if (load && Enumerable.Range(0, bins).Any(k =>
                    releases.Factor(id, k) > 0))
                    foreach (var ((node, incoming), rates) in local)
                    {
                        if (!grouped.TryGetValue((node, incoming), out var list))
                            grouped[(node,incoming)] = list = new();
                        list.Add((id, rates));
                    }
            }
            // For each (node, input) and output, the components' rates must add up to the source
            // rate, with the same relative tolerance as the link checks.
            foreach (var key in rows.Keys.Union(loaded.Keys))
            {
                var source = rows.GetValueOrDefault(key) ?? new();
                var own = loaded.GetValueOrDefault(key) ?? new();
                foreach (string outgoing in source.Keys.Union(own.Keys))
                    if (Math.Abs(source.GetValueOrDefault(outgoing) - own.GetValueOrDefault(outgoing)) >
                        1e-6 * Math.Max(1, source.GetValueOrDefault(outgoing)))
                        throw new InvalidDataException(
                            "Component movements do not conserve the selected static source.");
            }
            // From here rows holds only merged rows of loaded components; inputs used only by
            // skipped components have no row, so Build sends their flow to the exit.
            rows.Clear();
            foreach (var ((node,incoming), overlays) in grouped)
            {
                // Origin rows keep their per-component lists, because Build mixes them per bin by
                // release factor.
                if (incoming == "")
                    result[node] = overlays;
                else
                    for (int a = 0; a < overlays.Count; a++)
                    for (int b = 0; b < a; b++)
                    {
                        // A merged arc row applies one split to all traffic on that arc. Two
                        // components can share it only if their split fractions match within
                        // 1e-10, or if their release factors match in every bin. For example,
                        // 0.6/0.4 and 0.5/0.5 splits need identical profiles.
                        var left = overlays[a]; var right = overlays[b];
                        double leftTotal = left.rates.Values.Sum();
                        double rightTotal = right.rates.Values.Sum();
                        bool compatible = !left.rates.Keys.Union(right.rates.Keys).Any(o =>
                            Math.Abs(left.rates.GetValueOrDefault(o) / leftTotal -
                                right.rates.GetValueOrDefault(o) / rightTotal) > 1e-10) ||
                            Enumerable.Range(0, bins).All(k =>
                                Math.Abs(releases.Factor(left.id, k) -
                                    releases.Factor(right.id, k)) < 1e-10);
                        if (!compatible)
                            throw new InvalidDataException(
                                "DNL cannot preserve these component routes with different " +
                                "profiles. Choose TRE or DUE.");
                    }
                // Merged rows are summed rates rather than fractions; Build normalises them when
                // it writes the shares.
                var merged = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (var overlay in overlays)
                    foreach ((string destination, double rate) in overlay.rates)
                        merged[destination] = merged.GetValueOrDefault(destination) + rate;
                rows[(node, incoming)] = merged;
            }
            return result;
        }
    }
}

/*
 * Finds the terminal junctions of a road network from its link, boundary-volume and turn data,
 * records their cumulative counts while a microscopic simulation runs, and reads those counts back
 * for display. Recorder is built from the plan and the simulator, counts admissions through Admit,
 * samples lane measurements through Observe, and turns them into a compressed per-node history
 * through Export. Read checks that history against the input network and the run summary, and
 * falls back to a two-point clock when none is usable. It then lists a feature for each terminal
 * node, and NetworkHistory sums the per-node series onto the shared clock.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// Reads and records nodewise cumulative admission / arrival counts at the
/// terminal junctions of an exported road network. A saved history is used
/// only when its clocks are strictly increasing, its counts never decrease
/// and its final totals match the run summary. Between observations the
/// network history is interpolated from each local history.
internal static class MicroscopicCentroidProjection
{
    /// <summary>
    /// Read ignores any saved terminalCounts object whose schema string differs from this value,
    /// and Export writes it.
    /// </summary>
    private const string Schema = "brasarix.micro-terminal-counts/1";

    /// <summary>
    /// A node is terminal when a road with any positive boundary volume starts there, or when some
    /// turn bin of a road ending there has shares summing to less than one. The shortfall counts as
    /// vehicles leaving the network at that head. Both properties are optional here and are indexed
    /// by link position.
    /// </summary>
    private static HashSet<string> TerminalNodes(JsonElement input)
    {
        var boundary = new HashSet<string>(StringComparer.Ordinal);
        JsonElement links = input.GetProperty("network").GetProperty("links");
        var linkValues = links.EnumerateArray().ToArray();
        for (int road = 0; road < linkValues.Length; road++) {
            // source[road] assumes boundaryVolumes is a parallel array with at least one entry per
            // link.
            if (input.TryGetProperty("boundaryVolumes", out JsonElement source)) {
                JsonElement volume = source[road];
                if (volume.EnumerateArray().Any(v => v.GetDouble() > 0D))
                    boundary.Add(linkValues[road].GetProperty("tail").GetString()!);
            }

            // Each entry of turns[road] is a bin of choices, and the 1E-9 tolerance keeps rounding
            // in shares that sum to one from marking a head as terminal.
            if (input.TryGetProperty("turns", out JsonElement allTurns)) {
                JsonElement turns = allTurns[road];
                if (turns.EnumerateArray().Any(bin =>
                    bin.EnumerateArray().Sum(c => c.GetProperty("share").GetDouble()) < 1 - 1E-9))
                    boundary.Add(linkValues[road].GetProperty("head").GetString()!);
            }
        }
        return boundary;
    }

    /// <summary>
    /// Returns an anonymous object for serialisation. The saved history in result.terminalCounts is
    /// only exposed when every structural and conservation check passes. Otherwise available is
    /// false and the per-node series are null, but the node list and terminal features are still
    /// produced.
    /// </summary>
    internal static object Read(JsonElement input, JsonElement result)
    {
        JsonElement nodesValue = input.GetProperty("network").GetProperty("nodes");
        var nodes = nodesValue.EnumerateArray()
            .ToDictionary(n => n.GetProperty("id").GetString()!, n => n, StringComparer.Ordinal);
        var terminalSet = TerminalNodes(input);
        var saved = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        bool available = false;
        double[] clock = Array.Empty<double>();
        if (result.TryGetProperty("terminalCounts", out JsonElement terminalCounts) &&
            terminalCounts.TryGetProperty("schema", out JsonElement schema) &&
            schema.GetString() == Schema) {
            clock = terminalCounts.GetProperty("clock").EnumerateArray().Select(v => v.GetDouble()).ToArray();
            // The global clock needs at least two finite, strictly increasing values. For example,
            // [0, 5, 5] fails because 5 is not greater than 5.
            bool structuralClock = clock.Length >= 2 &&
                clock.Select((t, i) => double.IsFinite(t) && (i == 0 || t > clock[i - 1])).All(v => v);
            available = terminalCounts.GetProperty("available").GetBoolean() && structuralClock;
            foreach (JsonElement feature in terminalCounts.GetProperty("features").EnumerateArray()) {
                string id = feature.GetProperty("node").GetString()!;
                // A feature naming an unknown node, or repeating a node already seen, makes the
                // whole history unavailable. The loop still goes on, so later features are still
                // merged into the terminal set.
                if (!nodes.ContainsKey(id) || !saved.TryAdd(id, feature)) {
                    available = false;
                    continue;
                }
                // Saved nodes join the terminal set even when TerminalNodes did not derive them.
                // The Recorder can pick terminals from boundaryCurves, which this method does not
                // look at.
                terminalSet.Add(id);
                // A row without its own clock uses the global one. A local clock must start and
                // end exactly where the global clock does, which keeps interpolation in
                // NetworkHistory inside its range.
                double[] rowClock = feature.TryGetProperty("clock", out JsonElement localClock)
                    ? localClock.EnumerateArray().Select(v => v.GetDouble()).ToArray() : clock;
                available &= clock.Length >= 2 && rowClock.Length >= 2 &&
                    rowClock[0] == clock[0] && rowClock[^1] == clock[^1] &&
                    rowClock.Select((t, i) => double.IsFinite(t) && (i == 0 || t > rowClock[i - 1])).All(v => v);
                foreach (var name in new[] { "admissionsCumulative", "arrivalsCumulative" }) {
                    JsonElement values = feature.GetProperty(name);
                    available &= values.GetArrayLength() == rowClock.Length;
                    // Starting previous at zero also rejects a negative first value, so each
                    // series must be finite, non-negative and non-decreasing.
                    double previous = 0;
                    foreach (JsonElement value in values.EnumerateArray()) {
                        double v = value.GetDouble();
                        available &= double.IsFinite(v) && v >= previous;
                        previous = v;
                    }
                }
            }

            // The final values of every saved row must sum exactly to the run totals, compared as
            // doubles. The check is skipped when the result has no summary.
            if (available && result.TryGetProperty("summary", out JsonElement summary)) {
                (string Local, string Summary)[] conservation = {
                    ("admissionsCumulative", "admittedVehicles"),
                    ("arrivalsCumulative", "completedVehicles")
                };
                foreach (var pair in conservation)
                    available &= saved.Values.Sum(v => { JsonElement c = v.GetProperty(pair.Local);
                        return c[c.GetArrayLength() - 1].GetDouble(); }) == summary.GetProperty(pair.Summary).GetDouble();
            }
        }

        // With no usable saved clock, the span runs from startSeconds, or 0 if missing, to
        // endSeconds, or to duration if endSeconds is missing.
        if (clock.Length < 2)
            clock = new[] {
                result.TryGetProperty("startSeconds", out JsonElement s) ? s.GetDouble() : 0,
                result.TryGetProperty("endSeconds", out JsonElement e) ? e.GetDouble() : result.GetProperty("duration").GetDouble()
            };

        return new {
            available,
            clockSeconds = clock,
            observationKind = "saved-micro-admissions-and-kernel-boundary-counts",
            unit = "cumulative vehicles",
            networkHistory = available ? NetworkHistory(saved.Values, clock) : null,
            nodes = nodes.Select(p => new { id = p.Key, lon = LonLat(p.Value) })
                .ToArray(),
            features = terminalSet.Where(nodes.ContainsKey).Order(StringComparer.Ordinal).Select(id => new {
                id, name = id, lon = LonLat(nodes[id]), kind = "internal", roads = Array.Empty<string>(),
                clock = available && saved.TryGetValue(id, out JsonElement v)
                    && v.TryGetProperty("clock", out JsonElement c) ? c : null as JsonElement?,
                admissions = available && saved.TryGetValue(id, out JsonElement a) ? a.GetProperty("admissionsCumulative") : null as JsonElement?,
                arrivals = available && saved.TryGetValue(id, out JsonElement b) ? b.GetProperty("arrivalsCumulative") : null as JsonElement? }).ToArray()
        };
    }

    /// <summary>
    /// Adds up every row's cumulative series, interpolated linearly at each global clock time. For
    /// example, local clock [0, 10, 30] with admissions [0, 4, 10] at global time 20 gives index 1,
    /// share (20-10)/20 = 0.5 and 4 + 0.5*6 = 7 vehicles.
    /// </summary>
    private static object NetworkHistory(IEnumerable<JsonElement> rows, double[] clock)
    {
        var completed = new double[clock.Length];
        var admitted = new double[clock.Length];
        foreach (JsonElement row in rows) {
            double[] localClock = row.TryGetProperty("clock", out JsonElement c)
                ? c.EnumerateArray().Select(value => value.GetDouble()).ToArray() : clock;
            double[] a = row.GetProperty("admissionsCumulative").EnumerateArray()
                .Select(value => value.GetDouble()).ToArray();
            double[] d = row.GetProperty("arrivalsCumulative").EnumerateArray()
                .Select(value => value.GetDouble()).ToArray();
            // index only moves forward, because the global clock is strictly increasing. That
            // keeps the walk linear in the combined length of the two clocks.
            int index = 0;
            for (int sample = 0; sample < clock.Length; sample++) {
                while (index + 1 < localClock.Length && localClock[index + 1] <= clock[sample]) index++;
                // At the last local sample share is zero, so the final value is used as it stands.
                // The Math.Min guards below keep index + 1 in range.
                double share = index + 1 < localClock.Length
                    ? (clock[sample] - localClock[index]) / (localClock[index + 1] - localClock[index]) : 0;
                admitted[sample] += a[index] + share * (a[Math.Min(index + 1, localClock.Length - 1)] - a[index]);
                completed[sample] += d[index] + share * (d[Math.Min(index + 1, localClock.Length - 1)] - d[index]);
            }
        }
        return new { clock, admitted, completed };
    }

    /// <summary>
    /// The pair is in [lon, lat] order.
    /// </summary>
    internal static double[] LonLat(JsonElement n) => new[] { n.GetProperty("lon").GetDouble(), n.GetProperty("lat").GetDouble() };

    /// <summary>
    /// Collects terminal-node counts during a simulation run. Admit must be called for each
    /// admitted vehicle, and Observe at each sampling moment. Export then needs at least two
    /// distinct observation times to report the history as available.
    /// </summary>
    internal sealed class Recorder
    {
        private readonly MicroscopicSimulation.HighPerformance.CompactTimeStepSimulator simulator;
        private readonly string[] tails;
        private readonly string[] heads;
        private readonly string[] terminals;
        /// <summary>
        /// Running totals of admissions per tail node, never reset. Observe snapshots these into
        /// admitted.
        /// </summary>
        private readonly Dictionary<string, long> admissions = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<long>> admitted = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<long>> arrived = new(StringComparer.Ordinal);
        /// <summary>
        /// Observation times, shared by every terminal's admitted and arrived lists, which stay the
        /// same length as this list.
        /// </summary>
        private readonly List<double> clock = new();
        /// <summary>
        /// A buffer sized once from the simulator's lane count and refilled on each Observe.
        /// </summary>
        private readonly MicroscopicSimulation.HighPerformance.CompactLaneMeasurement[] lanes;

        internal Recorder(JsonObject plan, MicroscopicSimulation.HighPerformance.CompactTimeStepSimulator simulator)
        {
            this.simulator = simulator;
            JsonArray links = plan["network"]!["links"]!.AsArray();
            tails = links.Select(l => l!["tail"]!.GetValue<string>()).ToArray();
            heads = links.Select(l => l!["head"]!.GetValue<string>()).ToArray();
            var boundary = new HashSet<string>(StringComparer.Ordinal);
            for (int road = 0; road < links.Count; road++) {
                // A cumulative boundaryCurves entry counts as a source when its last value is
                // positive. Without boundaryCurves, the plan must carry boundaryVolumes and turns.
                bool isBoundary = plan["boundaryCurves"] is JsonArray boundaryCurves
                    ? boundaryCurves[road]!.AsArray().Last()!.GetValue<double>() > 0
                    : plan["boundaryVolumes"]![road]!.AsArray().Any(v => v!.GetValue<double>() > 0);
                if (isBoundary)
                    boundary.Add(tails[road]);
                if (plan["turns"]![road]!.AsArray().Any(bin =>
                    bin!.AsArray().Sum(c => c!["share"]!.GetValue<double>()) < 1 - 1E-9))
                    boundary.Add(heads[road]);
            }
            // Terminals are kept in ordinal order, which fixes the feature order in Export.
            terminals = boundary.Order(StringComparer.Ordinal).ToArray();
            foreach (string id in terminals) {
                admitted[id] = new();
                arrived[id] = new();
            }
            lanes = new MicroscopicSimulation.HighPerformance.CompactLaneMeasurement[simulator.LaneCount];
        }

        /// <summary>
        /// Counts one admission against the tail node of the road the vehicle enters.
        /// </summary>
        internal void Admit(int road) { admissions.TryGetValue(tails[road], out long v); admissions[tails[road]] = v + 1; }

        internal void Observe()
        {
            // Time is rounded to a tenth of a second. A second call that lands on the same rounded
            // time as the last sample is ignored, so clock stays strictly increasing.
            double observed = Math.Round(simulator.Time, 1);
            if (clock.Count > 0 && observed == clock[^1]) return;
            clock.Add(observed);
            simulator.CopyLaneMeasurements(lanes);
            var completed = new Dictionary<string, long>(StringComparer.Ordinal);
            static void add(string id, long value, ref Dictionary<string, long> completed) { completed.TryGetValue(id, out long v); completed[id] = v + value; }
            foreach (var lane in lanes) {
                // LinkId is parsed as a link index into heads and tails.
                int road = int.Parse(lane.LinkId, System.Globalization.CultureInfo.InvariantCulture);
                // The net count at a node is the departures of roads ending there minus the
                // arrivals of roads starting there, summed over all lanes. Only terminal nodes
                // keep the value.
                add(heads[road], lane.CumulativeDepartures, ref completed);
                add(tails[road], -lane.CumulativeArrivals, ref completed);
            }
            foreach (string id in terminals) {
                admitted[id].Add(admissions.GetValueOrDefault(id));
                arrived[id].Add(completed.GetValueOrDefault(id));
            }
        }

        internal JsonObject Export(int totalAdmitted, int totalCompleted)
        {
            // The history is available only if the final per-terminal totals match the given run
            // totals exactly and no recorded count is negative.
            bool available = clock.Count >= 2 &&
                admitted.Values.Sum(v => v[^1]) == totalAdmitted &&
                arrived.Values.Sum(v => v[^1]) == totalCompleted;
            var features = new JsonArray();
            foreach (string id in terminals) {
                available &= admitted[id].All(v => v >= 0) && arrived[id].All(v => v >= 0);
                // Keeps the first and last sample, and every sample whose admitted or arrived
                // value differs from either neighbour. For example, values 0,0,0,5,5,5 keep
                // indexes 0, 2, 3 and 5. Linear interpolation between the kept points then gives
                // back each dropped sample exactly.
                int[] indexes = Enumerable.Range(0, clock.Count).Where(i =>
                    i == 0 || i == clock.Count - 1 ||
                    admitted[id][i] != admitted[id][i - 1] || admitted[id][i] != admitted[id][i + 1] ||
                    arrived[id][i] != arrived[id][i - 1] || arrived[id][i] != arrived[id][i + 1]).ToArray();
                features.Add(new JsonObject {
                    ["node"] = id,
                    ["clock"] = JsonSerializer.SerializeToNode(indexes.Select(i => clock[i])),
                    ["admissionsCumulative"] = JsonSerializer.SerializeToNode(indexes.Select(i => admitted[id][i])),
                    ["arrivalsCumulative"] = JsonSerializer.SerializeToNode(indexes.Select(i => arrived[id][i]))
                });
            }
            // The object has the schema, available, clock and features layout that Read validates.
            return new JsonObject {
                ["schema"] = Schema, ["available"] = available,
                ["clock"] = JsonSerializer.SerializeToNode(clock), ["features"] = features
            };
        }
    }
}

/*
 * Turns a saved static (hourly) traffic assignment for a road subnetwork into a microscopic
 * simulation input covering one interval. ExtractAsync prepares the saved subnetwork for the
 * chosen members over the source period and passes it to Extract with the project revision and the
 * period length. Extract maps each road's source ordinal to its array position and totals every
 * road's inflow, outflow, boundary entries and turn flows from the saved movements. It then checks
 * those totals against each road's saved static volume and emits renumbered roads, turn shares,
 * interval volumes and boundary volumes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class MicroscopicStaticSource
{
    /// <summary>
    /// Reads a numeric node as a double by reserializing it, so integer and fractional JSON numbers
    /// are both accepted.
    /// </summary>
    private static double Number(JsonNode value)
    { return JsonSerializer.Deserialize<double>(value.ToJsonString()); }

    internal static async Task<JsonObject> ExtractAsync(BrasaRixProjectIdentity project,
                                                 WithinDayStaticSource.Source source,
                                                 int[] members)
    {
        return Extract(await WithinDaySubnetworkSimulation.PrepareAsync(project, source, members, 0, source.PeriodSeconds, true),
                project.Revision, source.PeriodSeconds);
    }

    internal static JsonObject Extract(JsonObject saved, long revision, double duration)
    {
        // The interval is in seconds and must be finite, positive and at most one day.
        if (!double.IsFinite(duration) || duration <= 0 || duration > 86400)
            throw new InvalidDataException("Invalid static source interval.");
        var network = saved["network"]!.AsObject();
        var links = network["links"]!.AsArray();
        var sourceOrdinals = links.Select(l => l!["sourceOrdinal"]!.GetValue<int>()).ToArray();
        // Ordinals become dictionary keys below, so an empty, duplicated or negative ordinal is
        // rejected before any movement is read.
        if (sourceOrdinals.Length == 0 || sourceOrdinals.Distinct().Count() != sourceOrdinals.Length ||
            sourceOrdinals.Any(o => o < 0)) throw new InvalidDataException("Invalid static source road mapping.");
        // Maps a source ordinal to the road's index i, which is the index used by every per-road
        // array that follows.
        var roadByOrdinal = sourceOrdinals.Select((ordinal, i) => (ordinal, i)).ToDictionary(p => p.ordinal, p => p.i);
        var incoming = new double[links.Count];
        var outgoing = new double[links.Count];
        var boundaryIncoming = new double[links.Count];
        var routes = Enumerable.Range(0, links.Count).Select(_ => new Dictionary<int, double>()).ToArray();
        foreach (var item in saved["staticRouting"]!["movements"]!.AsArray())
        {
            int sourceIncoming = item!["incoming"]!.GetValue<int>();
            int sourceOutgoing = item["outgoing"]!.GetValue<int>();
            double q = Number(item["vehiclesPerHour"]!);
            // An ordinal of -1 marks the subnetwork edge: -1 incoming is traffic entering onto the
            // outgoing road, and -1 outgoing is traffic leaving after the incoming road. A
            // movement with both set to -1 is rejected.
            if (!double.IsFinite(q) || q <= 0 || sourceIncoming < -1 || sourceOutgoing < -1 ||
                (sourceIncoming == -1 && sourceOutgoing == -1) ||
                (sourceIncoming >= 0 && !roadByOrdinal.ContainsKey(sourceIncoming)) ||
                (sourceOutgoing >= 0 && !roadByOrdinal.ContainsKey(sourceOutgoing)))
                throw new InvalidDataException("Invalid saved static movement.");
            if (sourceIncoming >= 0) outgoing[roadByOrdinal[sourceIncoming]] += q;
            if (sourceOutgoing >= 0) incoming[roadByOrdinal[sourceOutgoing]] += q;
            // Entries from outside only feed boundaryIncoming, while exits are stored in routes
            // under key -1.
            if (sourceIncoming < 0)
                boundaryIncoming[roadByOrdinal[sourceOutgoing]] += q;
            else
            {
                int turnIncoming = roadByOrdinal[sourceIncoming];
                int turnOutgoing = sourceOutgoing < 0 ? -1 : roadByOrdinal[sourceOutgoing];
                // A turn is valid only if the incoming road's head node equals the outgoing road's
                // tail node, compared as JSON text.
                if (turnOutgoing >= 0 && links[turnIncoming]!["head"]!.ToString() !=
                    links[turnOutgoing]!["tail"]!.ToString())
                    throw new InvalidDataException("Disconnected saved static movement.");
                routes[turnIncoming][turnOutgoing] =
                    routes[turnIncoming].GetValueOrDefault(turnOutgoing) + q;
            }
        }
        var simLinks = new JsonArray();
        var turns = new JsonArray();
        var flows = new JsonArray();
        var boundary = new JsonArray();
        for (int i = 0; i < links.Count; i++)
        {
            var link = links[i]!;
            double demand = Number(link["staticVehiclesPerHour"]!);
            double leng = Number(link["leng"]!), sped = Number(link["sped"]!);
            double seconds = Number(link["staticTravelSeconds"]!);
            // Both inflow and outflow must match the saved demand within 1e-6 relative, with a
            // floor of 1. For a demand of 500 veh/h, up to 0.0005 of difference is allowed.
            if (!double.IsFinite(demand + leng + sped + seconds) || demand < 0 || leng <= 0 ||
                sped <= 0 || seconds <= 0 || Math.Abs(incoming[i] - demand) > 1e-6 * Math.Max(1, demand) ||
                Math.Abs(outgoing[i] - demand) > 1e-6 * Math.Max(1, demand))
                throw new InvalidDataException("Saved static movements do not conserve road flow.");
            // The new id is the array index, and the original id and ordinal are kept alongside
            // it.
            simLinks.Add(new JsonObject
            {
                ["id"] = i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["sourceId"] = link["id"]!.DeepClone(),
                ["sourceOrdinal"] = sourceOrdinals[i],
                ["tail"] = link["tail"]!.DeepClone(),
                ["head"] = link["head"]!.DeepClone(),
                ["leng"] = leng,
                ["sped"] = sped,
                ["lanes"] = 1
            });
            // Each share is one downstream road's flow divided by all flow leaving road i, with
            // exits left out. For example, 600, 300 and 100 exiting out of 1000 give shares of 0.6
            // and 0.3 and a continuation of 0.9.
            var turn = new JsonArray(routes[i].Where(p => p.Key >= 0).OrderBy(p => p.Key).Select(p =>
                (JsonNode)new JsonObject
                {
                    ["road"] = p.Key,
                    ["share"] = p.Value / outgoing[i]
                }).ToArray());
            double continuation = turn.Sum(c => c!["share"]!.GetValue<double>());
            turns.Add(new JsonArray(turn));
            // Converts the hourly rate into a vehicle count for the interval, so 600 veh/h over
            // 900 s gives 150.
            double hourly = demand * duration / 3600;
            flows.Add(new JsonObject
            {
                ["entryVolumes"] = new JsonArray(hourly),
                ["exitVolumes"] = new JsonArray(hourly),
                ["continuation"] = new JsonArray(continuation),
                ["meanTravelTimeSeconds"] = new JsonArray(seconds)
            });
            boundary.Add(new JsonArray(boundaryIncoming[i] * duration / 3600));
        }
        // Totals the boundary entries over all roads for the interval, and the result is capped at
        // 50,000 vehicles.
        double boundaryVehicles = boundaryIncoming.Sum() * duration / 3600;
        if (boundaryVehicles > 50000) throw new InvalidDataException("Select a smaller area: at most 50,000 boundary vehicles are supported.");
        return new JsonObject
        {
            ["schema"] = "brasarix.corridor-micro/2", ["sourceRevision"] = revision,
            ["network"] = new JsonObject { ["nodes"] = network["nodes"]!.DeepClone(), ["links"] = simLinks },
            ["sourceOrdinals"] = JsonSerializer.SerializeToNode(sourceOrdinals),
            ["clock"] = new JsonArray(0.0, duration), ["turns"] = turns, ["boundaryVolumes"] = boundary,
            ["flows"] = flows, ["boundaryVehicles"] = boundaryVehicles, ["sourceKind"] = "static",
            ["assumptions"] = "Steady saved static hourly boundary rates and incoming-specific movement shares; saved static " +
                "travel times; no macroscopic rerun; microscopic initialization replays the source prefix."
        };
    }
}

// Stand-in for the freight method worker (BrasaRix.FreightWorker): `--run <input.json> <result.pending.json>`.
// It reads the freight scenario protocol (brasarix.freight-scenario/1) and writes brasarix.freight-result/1.
// City goods tours and commodity flows are computed with the freight engine stand-ins; "-feedback"
// operations add the demand/supply loop on the scenario's road network. Routing returns the shortest
// path between two network zones; OSM activities classifies candidate establishments by their tags.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DemandSupplyEquilibrium_GPT;
using FreightTransport.Assignment_GPT;
using FreightTransport.Equilibrium_GPT;
using FreightTransport_GPT;
using MacrozoneAssignment_GPT;

if (args.Length != 3 || args[0] != "--run") { Console.Error.WriteLine("Usage: --run <input.json> <result.pending.json>"); return 64; }
try
{
    byte[] bytes = File.ReadAllBytes(args[1]);
    var input = JsonNode.Parse(bytes)!.AsObject();
    if (input["schema"]?.GetValue<string>() != "brasarix.freight-scenario/1") throw new InvalidDataException("Unsupported freight scenario protocol.");
    string operation = input["operation"]!.GetValue<string>();
    object result = operation switch
    {
        "urban" or "urban-feedback" => Freight.Urban(input, operation.EndsWith("-feedback")),
        "mrio" or "mrio-feedback" => Freight.Mrio(input, operation.EndsWith("-feedback")),
        "routing" => Freight.Routing(input),
        "osm-activities" => Freight.Activities(input),
        _ => throw new InvalidDataException("Unsupported freight operation " + operation)
    };
    var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    File.WriteAllText(args[2], JsonSerializer.Serialize(new { schema = "brasarix.freight-result/1", operation, sourceSha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), result }, options));
    return 0;
}
catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }

static class Freight
{
    static string S(JsonNode? n) => n?.GetValue<string>() ?? throw new InvalidDataException("Missing text field.");
    static double D(JsonNode? n) => n?.GetValue<double>() ?? throw new InvalidDataException("Missing number field.");
    static double[] Doubles(JsonNode? n) => n!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
    static string[] Texts(JsonNode? n) => n!.AsArray().Select(v => v!.GetValue<string>()).ToArray();

    sealed record Road(string[] Zones, BackgroundAssignment_GPT Adapter, double[] FreeTime, string[] ArcIds);

    /// <summary>network: zones, nodeCount, arcs {id, from, to, minutes, km, capacity}, origins/destinations (node per zone), periodHours, pcu.</summary>
    static Road Network(JsonObject input, string vehicleClass, string period)
    {
        var n = input["network"]!.AsObject();
        var zones = Texts(n["zones"]);
        var arcs = n["arcs"]!.AsArray().Select(a => a!.AsObject()).ToArray();
        var graph = new Network_GPT((int)D(n["nodeCount"]), arcs.Select(a => new Arc_GPT((int)D(a["from"]), (int)D(a["to"]))));
        var free = arcs.Select(a => D(a["minutes"])).ToArray();
        var supply = new Supply_GPT(free, arcs.Select(a => D(a["capacity"])).ToArray(), arcs.Select(_ => 0.15).ToArray(), arcs.Select(_ => 4.0).ToArray());
        var adapter = new BackgroundAssignment_GPT(graph, zones, n["origins"]!.AsArray().Select(v => (int)v!.GetValue<double>()).ToArray(), n["destinations"]!.AsArray().Select(v => (int)v!.GetValue<double>()).ToArray(),
            vehicleClass, period, "scenario", D(n["periodHours"]), n["pcu"]?.GetValue<double>() ?? 1, supply, arcs.Select(a => D(a["km"])).ToArray(),
            zones.Select(_ => n["intrazonalMinutes"]?.GetValue<double>() ?? 1).ToArray(), zones.Select(_ => n["intrazonalKm"]?.GetValue<double>() ?? 0.5).ToArray(), new double[arcs.Length]);
        return new(zones, adapter, free, arcs.Select(a => S(a["id"])).ToArray());
    }

    static object Skim(Skim_GPT skim, string[] zones, string vehicleClass, string period) => new
    {
        zones, vehicleClass, period,
        travelMinutes = Rows(skim.TravelMinutes), distanceKm = Rows(skim.DistanceKm)
    };
    static double[][] Rows(double[,] m) => Enumerable.Range(0, m.GetLength(0)).Select(i => Enumerable.Range(0, m.GetLength(1)).Select(j => m[i, j]).ToArray()).ToArray();

    static object Feedback(Road road, Func<Skim_GPT, FreightLeg_GPT[]> demand, JsonObject input)
    {
        int iterations = input["controls"]?["iterations"]?.GetValue<int>() ?? 20;
        FreightAssignmentResult_GPT? assigned = null;
        var run = FreightCoordinator_GPT.Run_GPT(road.Adapter.Skim_GPT(road.FreeTime), demand, legs => { assigned = road.Adapter.Assign_GPT(legs, 100, 1e-6); return assigned.Response; },
            new Controls_GPT(iterations, 1e-5, 1e-5, 0.5, Averaging_GPT.Method_of_successive_averages), 1e-6, CancellationToken.None);
        var f = run.Feedback;
        return new
        {
            converged = f.Converged, iterations = f.Iterations, costResidual = f.CostResidual, demandResidual = f.DemandResidual,
            assignedDemand = f.AssignedDemand.Select(l => new { origin = l.Origin, destination = l.Destination, vehicleClass = l.VehicleClass, period = l.Period, chain = l.Chain, purpose = l.Purpose, vehicles = l.Vehicles }),
            supply = new { skim = Skim(f.Supply.Skim, road.Zones, road.Adapter.VehicleClass, road.Adapter.Period), assignmentGap = f.Supply.AssignmentGap },
            links = road.ArcIds.Select((id, a) => new { id, vehiclesPerHour = assigned!.LinkVehiclesPerHour[a] }),
            history = run.Audit.History, stopReason = run.Audit.StopReason
        };
    }

    /// <summary>urban: chain, vehicleClass, period, zones, amounts, portals, meanStops, beta (and costMinutes without feedback).</summary>
    internal static object Urban(JsonObject input, bool feedback)
    {
        var u = input["urban"]!.AsObject();
        string chain = S(u["chain"]), vehicleClass = S(u["vehicleClass"]), period = S(u["period"]);
        var zones = Texts(u["zones"]); var amounts = Doubles(u["amounts"]); var portals = Doubles(u["portals"]);
        double meanStops = D(u["meanStops"]), beta = D(u["beta"]);
        FreightLeg_GPT[] Legs(double[,] cost)
        {
            var tours = CityGoods_GPT.M2_GPT(amounts, portals, meanStops, cost, beta);
            var legs = new List<FreightLeg_GPT>();
            foreach (var (purpose, m) in new[] { ("portal-departure", tours.FirstLegs), ("service", tours.ServiceLegs), ("portal-return-payload-unknown", tours.ReturnLegs) })
                for (int i = 0; i < zones.Length; i++) for (int j = 0; j < zones.Length; j++) if (m[i, j] > 0) legs.Add(new(zones[i], zones[j], vehicleClass, period, chain, m[i, j], purpose, "citygoods-m2", S(input["evidence"])));
            return [.. legs];
        }
        if (feedback)
        {
            var road = Network(input, vehicleClass, period);
            if (!road.Zones.SequenceEqual(zones)) throw new InvalidDataException("The urban zones must follow the network zone order.");
            return new { feedback = Feedback(road, skim => Legs(skim.GeneralizedCost), input) };
        }
        var cost = u["costMinutes"]!.AsArray().Select(r => Doubles(r)).ToArray();
        var matrix = new double[zones.Length, zones.Length];
        for (int i = 0; i < zones.Length; i++) for (int j = 0; j < zones.Length; j++) matrix[i, j] = cost[i][j];
        var legs = Legs(matrix);
        return new { vehicleLegs = legs.Select(l => new { origin = l.Origin, destination = l.Destination, vehicleClass = l.VehicleClass, period = l.Period, chain = l.Chain, purpose = l.Purpose, vehicles = l.Vehicles }) };
    }

    /// <summary>mrio: accounts {region, commodity, tonnes}, destinations, commodityMapping {commodity, tonnesPerVehicle}, directRoadPolicy {vehicleClass, period, beta}, optional crosswalk.</summary>
    internal static object Mrio(JsonObject input, bool feedback)
    {
        var m = input["mrio"]!.AsObject(); var policy = m["directRoadPolicy"]!.AsObject();
        string vehicleClass = S(policy["vehicleClass"]), period = S(policy["period"]); double beta = policy["beta"]?.GetValue<double>() ?? 0.05;
        var accounts = m["accounts"]!.AsArray().Select(a => (Region: S(a!["region"]), Commodity: S(a["commodity"]), Tonnes: D(a["tonnes"]))).ToArray();
        var destinations = Texts(m["destinations"]);
        var payload = m["commodityMapping"]!.AsArray().ToDictionary(c => S(c!["commodity"]), c => D(c!["tonnesPerVehicle"]));
        if (accounts.Any(a => !payload.ContainsKey(a.Commodity) || a.Tonnes < 0) || payload.Values.Any(v => v <= 0)) throw new InvalidDataException("Every account needs a mapped commodity with a positive payload.");
        FreightLeg_GPT[] Legs(Func<string, string, double> cost)
        {
            var legs = new List<FreightLeg_GPT>();
            foreach (var a in accounts)
            {
                var weight = destinations.Select(d => d == a.Region ? 0 : Math.Exp(-beta * cost(a.Region, d))).ToArray(); double total = weight.Sum();
                if (total <= 0) throw new InvalidDataException($"Region {a.Region} reaches no destination.");
                for (int k = 0; k < destinations.Length; k++)
                {
                    double vehicles = a.Tonnes / payload[a.Commodity] * weight[k] / total;
                    if (vehicles <= 0) continue;
                    legs.Add(new(a.Region, destinations[k], vehicleClass, period, a.Commodity, vehicles, "direct-loaded", "mrio-gravity", S(input["evidence"])));
                    legs.Add(new(destinations[k], a.Region, vehicleClass, period, a.Commodity, vehicles, "dedicated-empty-return", "mrio-gravity", S(input["evidence"])));
                }
            }
            return [.. legs];
        }
        // Costs between regions come from the scenario's road network: its assigned skims with feedback, its free-flow skim without.
        var road = feedback || input["network"] is not null ? Network(input, vehicleClass, period) : null;
        var at = road?.Zones.Select((z, i) => (z, i)).ToDictionary(x => x.z, x => x.i);
        Func<string, string, double> Costs(Skim_GPT skim) => (o, d) => skim.GeneralizedCost[at![o], at[d]];
        if (feedback) return new { feedback = Feedback(road!, skim => Legs(Costs(skim)), input) };
        var legs = Legs(road is null ? (_, _) => 0 : Costs(road.Adapter.Skim_GPT(road.FreeTime)));
        // A crosswalk {region: {zone: weight}} splits each region leg over the zones of both its ends by their weight shares.
        if (m["crosswalk"] is JsonObject crosswalk)
        {
            var shares = crosswalk.ToDictionary(r => r.Key, r =>
            {
                var weights = r.Value!.AsObject().Select(z => (Zone: z.Key, Weight: D(z.Value))).ToArray(); double total = weights.Sum(w => w.Weight);
                if (!(total > 0)) throw new InvalidDataException($"Crosswalk region {r.Key} needs a positive total weight.");
                return weights.Select(w => (w.Zone, Share: w.Weight / total)).ToArray();
            });
            legs = [.. legs.SelectMany(l => from o in shares[l.Origin] from d in shares[l.Destination] where o.Share * d.Share > 0 select l with { Origin = o.Zone, Destination = d.Zone, Vehicles = l.Vehicles * o.Share * d.Share })];
        }
        return new { vehicleLegs = legs.Select(l => new { origin = l.Origin, destination = l.Destination, vehicleClass = l.VehicleClass, period = l.Period, chain = l.Chain, purpose = l.Purpose, vehicles = l.Vehicles }) };
    }

    internal static object Routing(JsonObject input)
    {
        var r = input["routing"]!.AsObject();
        var road = Network(input, S(r["vehicleClass"]), S(r["period"]));
        var skim = road.Adapter.Skim_GPT(road.FreeTime);
        int o = Array.IndexOf(road.Zones, S(r["origin"])), d = Array.IndexOf(road.Zones, S(r["destination"]));
        if (o < 0 || d < 0) throw new InvalidDataException("Routing zones must belong to the network.");
        return new { origin = road.Zones[o], destination = road.Zones[d], reachable = double.IsFinite(skim.TravelMinutes[o, d]), minutes = skim.TravelMinutes[o, d], km = skim.DistanceKm[o, d] };
    }

    /// <summary>activities: candidates {id, zone, tags}, rules {tag, value, type} — the first matching rule gives the establishment type.</summary>
    internal static object Activities(JsonObject input)
    {
        var a = input["activities"]!.AsObject();
        var rules = a["rules"]!.AsArray().Select(r => (Tag: S(r!["tag"]), Value: r["value"]?.GetValue<string>(), Type: S(r["type"]))).ToArray();
        var classified = a["candidates"]!.AsArray().Select(c =>
        {
            var tags = c!["tags"]!.AsObject();
            var rule = rules.FirstOrDefault(r => tags[r.Tag] is { } v && (r.Value is null || v.GetValue<string>() == r.Value));
            return new { id = S(c["id"]), zone = S(c["zone"]), type = rule.Type, matched = rule.Type is not null };
        }).ToArray();
        return new { establishments = classified.Where(c => c.matched), unmatched = classified.Count(c => !c.matched), byType = classified.Where(c => c.matched).GroupBy(c => c.type).ToDictionary(g => g.Key!, g => g.Count()) };
    }
}

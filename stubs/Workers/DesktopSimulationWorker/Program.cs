// Stand-in for the desktop simulation worker (DesktopSimulationWorker.exe), started by
// DesktopSimulationRuntime for each POST to /brasarix/simulation/post?<operation>:
//   DesktopSimulationWorker <operation> <wwwroot folder>
// The request body arrives on stdin; one JSON document goes to stdout. A failure is answered as
// {"error": "<message>"}, which the runtime turns into a DesktopSimulationError.
// Operations (the percent-decoded query up to its first '§', then its own '§' parameters):
//   BuildAndMicrosimulateNetwork§<seconds>§<step seconds>§<frame seconds>
//     body {"links":[{"id","leng" metres,"sped" km/h}],"vehicles":[{"id","departure" s,"route":[link ids]}]}
//     Each vehicle departing within the horizon is loaded on its first link and moves step by step
//     at the link speed, never closer than 7.5 m behind the vehicle ahead on the same link.
//     Answers {"loadedVehicles","completedVehicles","frames":[{"time","vehicles":[{"id","link","position"}]}]}.
//   BuildAndDynamicallyAssignNetwork
//     body {"links":[{"id","tail","head","leng","sped","capa" veh/h}],"demand":[{"origin","destination","vehiclesPerHour"}]}
//     Route choice by the method of successive averages on free-flow times raised by the BPR
//     function (0.15, 4); answers {"ok":true,"result":{"converged","relativeGap","iterations","links":[{"id","flow","travelTimeSeconds"}]}}.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.DesktopSimulationWorker;

internal static class Program
{
    static int Main(string[] args)
    {
        JsonObject answer;
        try
        {
            if (args.Length != 2) throw new ArgumentException("Expected the operation and the web root.");
            var parts = Uri.UnescapeDataString(args[0]).Split('§');
            var body = JsonNode.Parse(Console.In.ReadToEnd())?.AsObject() ?? throw new InvalidDataException("The simulation input is empty.");
            var network = body["network"] as JsonObject ?? body;
            double Parameter(int index, double fallback) => parts.Length > index ? double.Parse(parts[index], CultureInfo.InvariantCulture) : fallback;
            answer = parts[0] switch
            {
                "BuildAndMicrosimulateNetwork" => Microsimulate(network, body, Parameter(1, 3600), Parameter(2, 0.1), Parameter(3, 1)),
                "BuildAndDynamicallyAssignNetwork" => Assign(network, body),
                _ => throw new ArgumentException("Unsupported simulation operation.")
            };
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or ArgumentException or FormatException or KeyNotFoundException or InvalidOperationException or NullReferenceException)
        {
            answer = new JsonObject { ["error"] = error.Message };
        }
        Console.Out.Write(answer.ToJsonString());
        return 0;
    }

    sealed record Link(string Id, double Length, double Speed);
    sealed class Vehicle(string id, double departure, Link[] route)
    {
        public string Id = id; public double Departure = departure; public Link[] Route = route;
        public int Index; public double Position; public bool Loaded, Done;
    }

    static JsonObject Microsimulate(JsonObject network, JsonObject body, double horizon, double step, double frame)
    {
        if (!(horizon > 0) || !(step > 0) || !(frame >= step)) throw new ArgumentException("Invalid simulation horizon, step or frame interval.");
        var links = network["links"]!.AsArray().Select(l => new Link(l!["id"]!.ToString(), l["leng"]!.GetValue<double>(), l["sped"]!.GetValue<double>() / 3.6))
            .ToDictionary(l => l.Id);
        if (links.Values.Any(l => !(l.Length > 0) || !(l.Speed > 0))) throw new InvalidDataException("Every link needs a positive length and speed.");
        var vehicles = body["vehicles"]!.AsArray().Select(v => new Vehicle(v!["id"]!.ToString(), v["departure"]!.GetValue<double>(),
            v["route"]!.AsArray().Select(id => links[id!.ToString()]).ToArray())).Where(v => v.Route.Length > 0 && v.Departure <= horizon).OrderBy(v => v.Departure).ToArray();
        var frames = new JsonArray();
        int steps = (int)Math.Round(horizon / step), every = Math.Max(1, (int)Math.Round(frame / step));
        for (int k = 0; k <= steps; k++)
        {
            double time = k * step;
            if (k > 0)
                // Vehicles further along a link move first, so each follower sees its leader's new place.
                foreach (var group in vehicles.Where(v => v.Loaded && !v.Done).GroupBy(v => v.Route[v.Index]))
                {
                    double limit = double.PositiveInfinity;
                    foreach (var v in group.OrderByDescending(v => v.Position))
                    {
                        v.Position = Math.Max(v.Position, Math.Min(v.Position + v.Route[v.Index].Speed * step, limit));
                        limit = v.Position - 7.5;
                        if (v.Position >= v.Route[v.Index].Length)
                        {
                            double over = v.Position - v.Route[v.Index].Length;
                            if (++v.Index == v.Route.Length) v.Done = true; else v.Position = Math.Min(over, v.Route[v.Index].Length);
                        }
                    }
                }
            foreach (var v in vehicles.Where(v => !v.Loaded && v.Departure <= time + 1e-9)) v.Loaded = true;
            if (k % every == 0)
                frames.Add(new JsonObject
                {
                    ["time"] = time,
                    ["vehicles"] = new JsonArray(vehicles.Where(v => v.Loaded && !v.Done)
                        .Select(v => (JsonNode)new JsonObject { ["id"] = v.Id, ["link"] = v.Route[v.Index].Id, ["position"] = v.Position }).ToArray())
                });
        }
        return new JsonObject { ["loadedVehicles"] = vehicles.Count(v => v.Loaded), ["completedVehicles"] = vehicles.Count(v => v.Done), ["frames"] = frames };
    }

    static JsonObject Assign(JsonObject network, JsonObject body)
    {
        var links = network["links"]!.AsArray().Select(l => (Id: l!["id"]!.ToString(), Tail: l["tail"]!.ToString(), Head: l["head"]!.ToString(),
            Free: 3.6 * l["leng"]!.GetValue<double>() / l["sped"]!.GetValue<double>(), Capacity: l["capa"]!.GetValue<double>())).ToArray();
        if (links.Any(l => !(l.Free > 0) || !(l.Capacity > 0))) throw new InvalidDataException("Every link needs a positive length, speed and capacity.");
        var demand = body["demand"]!.AsArray().Select(d => (Origin: d!["origin"]!.ToString(), Destination: d["destination"]!.ToString(), Rate: d["vehiclesPerHour"]!.GetValue<double>())).ToArray();
        double[] flow = new double[links.Length];
        double[] Cost() => links.Select((l, i) => l.Free * (1 + 0.15 * Math.Pow(flow[i] / l.Capacity, 4))).ToArray();
        // All-or-nothing loading on the current costs, by shortest paths from each origin.
        (double[] Target, double Shortest) Load(double[] cost)
        {
            var target = new double[links.Length]; double shortest = 0;
            foreach (var origin in demand.GroupBy(d => d.Origin))
            {
                var best = new Dictionary<string, (double Time, int Link)> { [origin.Key] = (0, -1) };
                var open = new PriorityQueue<string, double>(); open.Enqueue(origin.Key, 0);
                while (open.TryDequeue(out var node, out var time))
                {
                    if (time > best[node].Time) continue;
                    for (int i = 0; i < links.Length; i++)
                        if (links[i].Tail == node && (!best.TryGetValue(links[i].Head, out var known) || time + cost[i] < known.Time))
                        { best[links[i].Head] = (time + cost[i], i); open.Enqueue(links[i].Head, time + cost[i]); }
                }
                foreach (var pair in origin)
                {
                    if (!best.TryGetValue(pair.Destination, out var end)) throw new InvalidDataException($"No route from {pair.Origin} to {pair.Destination}.");
                    shortest += pair.Rate * end.Time;
                    for (var node = pair.Destination; best[node].Link >= 0; node = links[best[node].Link].Tail) target[best[node].Link] += pair.Rate;
                }
            }
            return (target, shortest);
        }
        flow = Load(Cost()).Target;
        double gap = double.PositiveInfinity; int iteration = 1;
        for (; iteration < 500; iteration++)
        {
            var cost = Cost();
            var (target, shortest) = Load(cost);
            double total = flow.Select((f, i) => f * cost[i]).Sum();
            gap = total > 0 ? (total - shortest) / total : 0;
            if (gap < 1e-4) break;
            for (int i = 0; i < flow.Length; i++) flow[i] += (target[i] - flow[i]) / (iteration + 1);
        }
        var times = Cost();
        return new JsonObject
        {
            ["ok"] = true,
            ["result"] = new JsonObject
            {
                ["converged"] = gap < 1e-4, ["relativeGap"] = gap, ["iterations"] = iteration,
                ["links"] = new JsonArray(links.Select((l, i) => (JsonNode)new JsonObject { ["id"] = l.Id, ["flow"] = flow[i], ["travelTimeSeconds"] = times[i] }).ToArray())
            }
        };
    }
}

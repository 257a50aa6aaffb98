// Stand-in for the activity-demand macro worker (ActivityDemandRuntime/Macro/DynamicAssignment.DemandBridge_GPT.exe,
// BRASARIX_ACTIVITY_MACRO_WORKER) that the activity-demand workflow's outer loop starts for its assignment step:
//   DynamicAssignment.DemandBridge_GPT <request.json> <result.json>
// request {"links":[{"from","to","km","kmh","capacity" vehicles an hour}],"zones":[{"id","node"}],
//          "demand":[{"origin","destination" zone ids,"vehicles"}]}
// The car trips are loaded between the zones' nodes by the method of successive averages: each
// iteration finds the shortest tree towards every destination at the current times (free-flow
// times raised by the BPR function, 0.15 and 4) and moves the link flows a 1/n step towards its
// all-or-nothing loading, until the relative gap is below 1e-4 or after 200 iterations. Trips
// between zones the links do not join are left out.
// result {"status":"converged"|"iteration_limit","minutes":{origin:{destination: loaded minutes}}},
// the minutes of the pairs the links join.
using System.Text.Json.Nodes;
using static DynamicAssignment.StaticAssignmentEngine;

if (args.Length != 2) { Console.Error.WriteLine("usage: DynamicAssignment.DemandBridge_GPT <request.json> <result.json>"); return 2; }
var request = JsonNode.Parse(File.ReadAllBytes(args[0]))!;
var links = request["links"]!.AsArray().Select(l => (From: l!["from"]!.ToString(), To: l["to"]!.ToString(),
    Free: l["km"]!.GetValue<double>() / l["kmh"]!.GetValue<double>() * 60, Capacity: l["capacity"]!.GetValue<double>())).ToArray();
if (links.Any(l => !(l.Free > 0) || !(l.Capacity > 0))) { Console.Error.WriteLine("Every link needs a positive length, speed and capacity."); return 1; }
var nodes = links.SelectMany(l => new[] { l.From, l.To }).Distinct().Select((node, index) => (node, index)).ToDictionary(n => n.node, n => n.index);
var graph = new DirectedGraph(nodes.Count, links.Select((l, i) => new ArcDefinition(nodes[l.From], nodes[l.To], i, l.Free)).ToArray());
var outgoing = graph.Arcs.ToLookup(a => a.Tail);
var zones = request["zones"]!.AsArray().Select(z => (Id: z!["id"]!.ToString(), Node: z["node"]?.ToString()))
    .Where(z => z.Node is not null && nodes.ContainsKey(z.Node)).ToDictionary(z => z.Id, z => nodes[z.Node!]);
var demand = request["demand"]!.AsArray().Select(d => (Origin: d!["origin"]!.ToString(), Destination: d["destination"]!.ToString(), Vehicles: d["vehicles"]!.GetValue<double>()))
    .Where(d => zones.ContainsKey(d.Origin) && zones.ContainsKey(d.Destination) && d.Vehicles > 0)
    .Select(d => (Origin: zones[d.Origin], Destination: zones[d.Destination], d.Vehicles)).ToArray();
var tree = new ShortestTreeWorkspace(graph);
double[] flow = new double[links.Length];
double[] Times() => links.Select((l, i) => l.Free * (1 + 0.15 * Math.Pow(flow[i] / l.Capacity, 4))).ToArray();
// All-or-nothing loading on the given times: each trip follows, from its origin, the arcs that
// stay on the shortest tree towards its destination.
(double[] Target, double Shortest) Load(double[] times)
{
    var target = new double[links.Length];
    double shortest = 0;
    foreach (var group in demand.GroupBy(d => d.Destination))
    {
        tree.Compute(group.Key, times);
        foreach (var trip in group.Where(t => double.IsFinite(tree.Distance(t.Origin))))
        {
            shortest += trip.Vehicles * tree.Distance(trip.Origin);
            for (int node = trip.Origin; node != group.Key;)
            {
                var arc = outgoing[node].MinBy(a => times[a.Index] + tree.Distance(a.Head))!;
                target[arc.Index] += trip.Vehicles;
                node = arc.Head;
            }
        }
    }
    return (target, shortest);
}
flow = Load(Times()).Target;
double gap = 0;
for (int iteration = 1; iteration < 200; iteration++)
{
    var times = Times();
    var (target, shortest) = Load(times);
    double total = flow.Select((f, i) => f * times[i]).Sum();
    gap = total > 0 ? (total - shortest) / total : 0;
    if (gap < 1e-4) break;
    for (int i = 0; i < flow.Length; i++) flow[i] += (target[i] - flow[i]) / (iteration + 1);
}
var loaded = Times();
var minutes = new JsonObject();
foreach (var (origin, originNode) in zones) minutes[origin] = new JsonObject();
foreach (var (destination, destinationNode) in zones)
{
    tree.Compute(destinationNode, loaded);
    foreach (var (origin, originNode) in zones)
        if (origin != destination && double.IsFinite(tree.Distance(originNode))) minutes[origin]![destination] = tree.Distance(originNode);
}
File.WriteAllText(args[1], new JsonObject { ["status"] = gap < 1e-4 ? "converged" : "iteration_limit", ["minutes"] = minutes }.ToJsonString());
return 0;

// Stand-in for the static road assignment worker (BrasaRix.AssignmentWorker), reached through
// BRASARIX_ASSIGNMENT_WORKER. Mode used by the peak assignment command:
//   --static-assignment <request.json> <result.json>
// The within-day modes (--prepare-whole-network-demand, --prepare-within-day-cut,
// --coupled-static-msa) are in WithinDayPreparation.cs.
// The request holds the road graph (arcs with free-flow seconds, capacity and BPR parameters),
// the hourly OD demand between graph nodes and the solver controls; the result holds the link
// flows and times, the relative gap and the convergence history. Progress lines go to stdout.
// With the saved signal plan in the request, each arc whose link ordinal an approach of the plan
// controls is priced by the signal cost kernel, and the result lists that approach's flow,
// running seconds and signal delay.
using System.Text.Json;
using System.Text.Json.Nodes;
using SignalAssignment_GPT;

namespace BrasaRix.AssignmentWorker;

internal static class Program
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    static int Main(string[] args)
    {
        try
        {
            if (args.Length == 3 && args[0] == "--static-assignment")
            {
                File.WriteAllText(args[2], StaticAssignment(JsonNode.Parse(File.ReadAllText(args[1]))!.AsObject()).ToJsonString(Json));
                return 0;
            }
            if (args.Length == 3 && args[0] is "--prepare-whole-network-demand" or "--prepare-within-day-cut")
            {
                var request = JsonNode.Parse(File.ReadAllText(args[1]))!.AsObject();
                File.WriteAllText(args[2], (args[0] == "--prepare-within-day-cut" ? WithinDayPreparation.WithinDayCut(request) : WithinDayPreparation.WholeNetwork(request)).ToJsonString(Json));
                return 0;
            }
            if (args.Length == 2 && args[0] == "--coupled-static-msa")
                return WithinDayPreparation.CoupledMsa(JsonNode.Parse(File.ReadAllText(args[1]))!.AsObject(), Console.In, Console.Out);
            Console.Error.WriteLine("Unsupported assignment worker arguments.");
            return 2;
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentException or JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    internal static JsonObject StaticAssignment(JsonObject request)
    {
        int nodes = request["nodes"]!.GetValue<int>();
        var arcs = request["arcs"]!.AsArray().Select(a => new RoadArc(a!["tail"]!.GetValue<int>(), a["head"]!.GetValue<int>(),
            a["freeSeconds"]!.GetValue<double>(), a["capacity"]?.GetValue<double>() ?? double.PositiveInfinity,
            a["alpha"]?.GetValue<double>() ?? .15, a["beta"]?.GetValue<double>() ?? 4)).ToArray();
        var ordinals = request["arcs"]!.AsArray().Select(a => a!["ordinal"]?.GetValue<int>() ?? -1).ToArray();
        arcs = Signals(request["signalPlan"], arcs, ordinals);
        var demand = request["demand"]!.AsArray().Select(d => new RoadDemand(d![0]!.GetValue<int>(), d[1]!.GetValue<int>(), d[2]!.GetValue<double>())).ToArray();
        if (demand.Any(d => (uint)d.Origin >= nodes || (uint)d.Destination >= nodes || !double.IsFinite(d.VehiclesPerHour) || d.VehiclesPerHour < 0))
            throw new InvalidDataException("Demand must join graph nodes with finite nonnegative vehicles per hour.");
        var controls = request["controls"]!.AsObject();
        bool logit = controls["choiceModel"]?.GetValue<string>() == "logit";
        var solution = new RoadEquilibrium(nodes, arcs).Solve(demand, logit,
            controls["dispersionSeconds"]?.GetValue<double>() ?? 0, controls["maxIterations"]!.GetValue<int>(),
            controls["gapTolerance"]!.GetValue<double>(), controls["maxSeconds"]?.GetValue<double>() ?? 180,
            step => Console.WriteLine(JsonSerializer.Serialize(new { kind = "progress", step.Iteration, step.RelativeGap }, Json)));
        return new JsonObject
        {
            ["flows"] = JsonSerializer.SerializeToNode(solution.Flows),
            ["seconds"] = JsonSerializer.SerializeToNode(solution.Seconds),
            ["relativeGap"] = solution.RelativeGap,
            ["iterations"] = solution.Iterations,
            ["converged"] = solution.Converged,
            ["stop"] = solution.Stop,
            ["served"] = solution.Served,
            ["unserved"] = solution.Unserved,
            ["paths"] = solution.Paths,
            ["history"] = JsonSerializer.SerializeToNode(solution.History, Json),
            ["signal"] = SignalDiagnostics(arcs, ordinals, solution.Flows)
        };
    }

    /// <summary>The arcs with each approach the signal plan controls (by link ordinal) priced by its signal cost kernel.</summary>
    internal static RoadArc[] Signals(JsonNode? signalPlan, RoadArc[] arcs, int[] ordinals)
    {
        var plan = signalPlan?.Deserialize<SignalPlan_GPT>(SignalSettings_GPT.Json_GPT) ?? new SignalPlan_GPT();
        var controlled = plan.Intersections.SelectMany(j => j.Approaches.Where(a => a.LaneGroups is null).Select(a => (Junction: j, Approach: a))).ToDictionary(c => c.Approach.LinkOrdinal);
        return arcs.Select((arc, i) => controlled.TryGetValue(ordinals[i], out var c) ? arc with { Signal = new SignalCostKernel_GPT(plan, c.Junction, c.Approach,
            arc.FreeSeconds, arc.Capacity, arc.Alpha, arc.Beta, 0, double.PositiveInfinity) } : arc).ToArray();
    }

    /// <summary>Each controlled approach's flow, running seconds and signal delay.</summary>
    internal static JsonArray SignalDiagnostics(RoadArc[] arcs, int[] ordinals, double[] flows)
        => new(arcs.Select((arc, i) => (arc.Signal, Flow: Math.Max(0, flows[i]), Ordinal: ordinals[i])).Where(s => s.Signal is not null)
            .Select(s => (s.Ordinal, s.Flow, Parts: s.Signal!.Components_GPT(s.Flow)))
            .Select(s => (JsonNode)new JsonObject { ["linkOrdinal"] = s.Ordinal, ["flow"] = s.Flow,
                ["runningSeconds"] = s.Parts.Running, ["signalDelaySeconds"] = s.Parts.Delay }).ToArray());
}

// Stand-in for the assignment worker's within-day modes, started by the desktop program with
// BRASARIX_ASSIGNMENT_WORKER:
//   --prepare-whole-network-demand <request.json> <result.json>  the saved run's OD demand at the
//     zones' access nodes, with the run's saved flows on the selected roads;
//   --prepare-within-day-cut <request.json> <result.json>  the saved run re-solved with its own
//     method settings, its route flows cut into visits of the selected roads; with
//     includeStaticRouting also the visits as OD paths, their summed turning movements and the
//     origin/destination rates at their end nodes;
//   --coupled-static-msa <request.json>  full-network method of successive averages, one round a
//     stdin line: the host sends the cut costs ({} first), the worker answers one line with the
//     averaged flows and the plan's cut visits; {"stop":true} ends it.
// Demand is the saved run's road users (inline matrices), read from the project like the run.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.AssignmentWorker;

internal static class WithinDayPreparation
{
    sealed record SavedRun(ProjectRoads Roads, (string Id, long Revision) Project, List<(string Origin, string Destination, double Vehicles)> Demand,
        Dictionary<int, double> Flows, JsonObject Method, double SourceVehicles);

    static SavedRun Read(JsonObject request)
    {
        string path = request["projectPath"]!.GetValue<string>(), run = request["sourceStaticRunId"]!.GetValue<string>();
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(Path.GetFullPath(path), "project.sqlite"), Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        db.Open();
        var project = ProjectRoads.Identity(db, "main");
        if (project.Id != request["expectedProjectId"]?.GetValue<string>() || project.Revision != request["expectedRevision"]?.GetValue<long>())
            throw new InvalidOperationException("The project changed. Refresh it before preparing demand.");
        var roads = ProjectRoads.Read(db, "main");
        string matrix, layers; double vehicles; JsonObject method = new();
        using (var read = db.CreateCommand())
        {
            read.CommandText = "SELECT r.matrix_run_id,r.layer_ids_json,r.peak_vehicle_rate,m.metadata_json FROM ms_assignment_runs r LEFT JOIN ms_assignment_method_GPT m ON m.run_id=r.run_id WHERE r.run_id=$run AND r.project_id=$project";
            read.Parameters.AddWithValue("$run", run);
            read.Parameters.AddWithValue("$project", project.Id);
            using var rows = read.ExecuteReader();
            if (!rows.Read()) throw new InvalidOperationException("The static run is absent.");
            (matrix, layers, vehicles) = (rows.GetString(0), rows.GetString(1), rows.GetDouble(2));
            if (!rows.IsDBNull(3)) method = JsonNode.Parse(rows.GetString(3))!.AsObject();
        }
        var demand = PublishedMatrix.OfRun(db, "main", project.Id, run, roads);
        var flows = new Dictionary<int, double>();
        using (var read = db.CreateCommand())
        {
            read.CommandText = "SELECT link_ordinal,flow_vehicles_per_hour FROM ms_assignment_arcs WHERE run_id=$run";
            read.Parameters.AddWithValue("$run", run);
            using var rows = read.ExecuteReader();
            while (rows.Read()) flows[rows.GetInt32(0)] = rows.GetDouble(1);
        }
        return new SavedRun(roads, project, demand, flows, method, vehicles);
    }

    static int[] Members(JsonObject request) => request["members"]!.AsArray().Select(m => m!.GetValue<int>()).ToArray();

    static JsonObject Result(JsonObject request, SavedRun saved, string schema, JsonArray rates, JsonArray visits) => new()
    {
        ["schema"] = schema, ["projectId"] = saved.Project.Id, ["revision"] = saved.Project.Revision,
        ["sourceStaticRunId"] = request["sourceStaticRunId"]!.DeepClone(), ["sourceKey"] = request["sourceKey"]?.DeepClone(),
        ["units"] = "vehicles/hour", ["members"] = JsonSerializer.SerializeToNode(Members(request)), ["selectedRoadRates"] = rates, ["visits"] = visits
    };

    static JsonArray Rates(IEnumerable<int> members, Func<int, double> rate) =>
        new(members.Select(ordinal => (JsonNode)new JsonObject { ["ordinal"] = ordinal, ["vehiclesPerHour"] = rate(ordinal) }).ToArray());

    internal static JsonObject WholeNetwork(JsonObject request)
    {
        if (request["includeStaticRouting"]?.GetValue<bool>() == true) throw new InvalidDataException("Whole-network demand carries no static routing.");
        var saved = Read(request);
        // Each OD pair enters at its origin zone's node and leaves at its destination zone's node.
        var visits = new JsonArray();
        foreach (var (origin, destination, vehicles) in saved.Demand)
            if (saved.Roads.ZoneNodes.TryGetValue(origin, out int from) && saved.Roads.ZoneNodes.TryGetValue(destination, out int to))
                visits.Add(new JsonObject { ["origin"] = saved.Roads.NodeIds[from], ["destination"] = saved.Roads.NodeIds[to], ["vehiclesPerHour"] = vehicles });
        var result = Result(request, saved, "brasarix.whole-network-demand/1", Rates(Members(request), ordinal => saved.Flows.GetValueOrDefault(ordinal)), visits);
        result["sourceHourlyVehicles"] = saved.SourceVehicles;
        return result;
    }

    /// <summary>
    /// Each route is cut into maximal runs of consecutive selected roads; a run is one visit from
    /// the tail of its first road to the head of its last, and visits of the same pair add up.
    /// </summary>
    static (JsonArray Visits, Dictionary<int, double> Rates) Cut(ProjectRoads roads, IEnumerable<(int[] Arcs, double Flow)> routes, HashSet<int> members, Action<int[], double>? segment = null)
    {
        var visits = new Dictionary<(string, string), double>();
        var rates = members.ToDictionary(ordinal => ordinal, _ => 0.0);
        foreach (var (arcs, flow) in routes)
        {
            int first = -1;
            for (int i = 0; i <= arcs.Length; i++)
            {
                bool inside = i < arcs.Length && members.Contains(roads.Ordinals[arcs[i]]);
                if (inside) { rates[roads.Ordinals[arcs[i]]] += flow; if (first < 0) first = i; continue; }
                if (first < 0) continue;
                var key = (roads.NodeIds[roads.Arcs[arcs[first]].Tail], roads.NodeIds[roads.Arcs[arcs[i - 1]].Head]);
                visits[key] = visits.GetValueOrDefault(key) + flow;
                segment?.Invoke(arcs[first..i], flow);
                first = -1;
            }
        }
        return (new JsonArray(visits.Select(v => (JsonNode)new JsonObject { ["origin"] = v.Key.Item1, ["destination"] = v.Key.Item2, ["vehiclesPerHour"] = v.Value }).ToArray()), rates);
    }

    static RoadDemand[] GraphDemand(SavedRun saved) => saved.Demand
        .Where(d => saved.Roads.ZoneNodes.ContainsKey(d.Origin) && saved.Roads.ZoneNodes.ContainsKey(d.Destination))
        .Select(d => (From: saved.Roads.ZoneNodes[d.Origin], To: saved.Roads.ZoneNodes[d.Destination], d.Vehicles))
        .Where(d => d.From != d.To).GroupBy(d => (d.From, d.To))
        .Select(g => new RoadDemand(g.Key.From, g.Key.To, g.Sum(d => d.Vehicles))).ToArray();

    internal static JsonObject WithinDayCut(JsonObject request)
    {
        var saved = Read(request);
        if (saved.Method["choiceModel"]?.GetValue<string>() == "logit") throw new InvalidDataException("Cut demand needs a deterministic static run.");
        // The run is solved again with its own settings to recover the route flows behind its link flows.
        var solution = new RoadEquilibrium(saved.Roads.Nodes, saved.Roads.Arcs).Solve(GraphDemand(saved), false, 0,
            saved.Method["maximumSweeps"]?.GetValue<int>() ?? 10000, saved.Method["targetGap"]?.GetValue<double>() ?? 1e-8, saved.Method["maximumSeconds"]?.GetValue<double>() ?? 180);
        var members = Members(request);
        // With static routing each visit (a run of selected roads) is also kept as an OD path, its
        // movements (-1 = entry/exit) are summed per incoming/outgoing road, and its ends add to
        // the origin and destination rates of their nodes.
        var paths = new JsonArray();
        var movements = new Dictionary<(int Incoming, int Outgoing), double>();
        var terminals = new SortedDictionary<string, (double Origin, double Destination)>(StringComparer.Ordinal);
        void Segment(int[] arcs, double flow)
        {
            if (flow <= 0) return;
            var ordinals = arcs.Select(a => saved.Roads.Ordinals[a]).ToArray();
            string origin = saved.Roads.NodeIds[saved.Roads.Arcs[arcs[0]].Tail], destination = saved.Roads.NodeIds[saved.Roads.Arcs[arcs[^1]].Head];
            paths.Add(new JsonObject { ["origin"] = origin, ["destination"] = destination, ["vehiclesPerHour"] = flow, ["roadOrdinals"] = JsonSerializer.SerializeToNode(ordinals) });
            for (int k = 0; k <= ordinals.Length; k++)
            {
                var key = (k == 0 ? -1 : ordinals[k - 1], k == ordinals.Length ? -1 : ordinals[k]);
                movements[key] = movements.GetValueOrDefault(key) + flow;
            }
            var start = terminals.GetValueOrDefault(origin); terminals[origin] = (start.Origin + flow, start.Destination);
            var end = terminals.GetValueOrDefault(destination); terminals[destination] = (end.Origin, end.Destination + flow);
        }
        bool routing = request["includeStaticRouting"]?.GetValue<bool>() == true;
        var (visits, rates) = Cut(saved.Roads, solution.Routes!, members.ToHashSet(), routing ? Segment : null);
        var result = Result(request, saved, "brasarix.implicit-within-day-cut/1", Rates(members, ordinal => rates[ordinal]), visits);
        if (!routing) return result;
        result["odPaths"] = paths;
        result["staticRouting"] = new JsonObject
        {
            ["schema"] = "brasarix.static-dnl-movements/1", ["routing"] = "fixed-static-incoming-movement-shares", ["units"] = "vehicles/hour",
            ["movements"] = new JsonArray(movements.OrderBy(m => m.Key.Incoming).ThenBy(m => m.Key.Outgoing).Select(m => (JsonNode)new JsonObject
                { ["incoming"] = m.Key.Incoming, ["outgoing"] = m.Key.Outgoing, ["vehiclesPerHour"] = m.Value }).ToArray())
        };
        result["staticTerminalRates"] = new JsonArray(terminals.Select(t => (JsonNode)new JsonObject
            { ["node"] = t.Key, ["originVehiclesPerHour"] = t.Value.Origin, ["destinationVehiclesPerHour"] = t.Value.Destination }).ToArray());
        return result;
    }

    internal static int CoupledMsa(JsonObject request, TextReader input, TextWriter output)
    {
        var saved = Read(request);
        var plan = request["plan"]!.AsObject();
        var roads = saved.Roads;
        var graph = new RoadEquilibrium(roads.Nodes, roads.Arcs);
        var demand = GraphDemand(saved);
        double total = Math.Max(1, demand.Sum(d => d.VehiclesPerHour));
        var members = plan["sourceOrdinals"]!.AsArray().Select(m => m!.GetValue<int>()).ToHashSet();
        var flows = new double[roads.Arcs.Length];
        var routes = new Dictionary<string, (int[] Arcs, double Flow)>();
        int round = 0;
        for (string? line; (line = input.ReadLine()) is not null;)
        {
            var message = JsonNode.Parse(line)!.AsObject();
            if (message["stop"]?.GetValue<bool>() == true) break;
            // The cut roads take the fed-back period-average costs; the others their BPR cost.
            var feedback = message["costs"]?.AsArray().ToDictionary(c => c!["ordinal"]!.GetValue<int>(), c => c!["seconds"]!.GetValue<double>()) ?? new();
            double[] Costs(double[] on) => Enumerable.Range(0, on.Length).Select(a => feedback.TryGetValue(roads.Ordinals[a], out double s) ? s : graph.Cost(a, on[a])).ToArray();
            var cost = Costs(flows);
            // All-or-nothing loading on the current costs, then the averaging step 1/n.
            var target = new double[flows.Length];
            var shortest = new List<(int[] Arcs, double Vehicles)>();
            foreach (var group in demand.GroupBy(d => d.Origin))
            {
                var tree = graph.Tree(group.Key, cost);
                foreach (var od in group)
                {
                    if (tree.Previous[od.Destination] < 0) continue;
                    var path = new List<int>();
                    for (int node = od.Destination; tree.Previous[node] >= 0; node = roads.Arcs[tree.Previous[node]].Tail) path.Add(tree.Previous[node]);
                    path.Reverse();
                    shortest.Add((path.ToArray(), od.VehiclesPerHour));
                    foreach (int a in path) target[a] += od.VehiclesPerHour;
                }
            }
            double alpha = 1.0 / ++round;
            var next = flows.Zip(target, (x, y) => x + alpha * (y - x)).ToArray();
            foreach (var key in routes.Keys.ToArray()) routes[key] = (routes[key].Arcs, routes[key].Flow * (1 - alpha));
            foreach (var (arcs, vehicles) in shortest)
            {
                string key = string.Join(',', arcs);
                routes[key] = (arcs, routes.GetValueOrDefault(key).Flow + alpha * vehicles);
            }
            double residual = flows.Zip(next, (x, y) => Math.Abs(y - x)).Sum() / total, aon = flows.Zip(target, (x, y) => Math.Abs(y - x)).Sum() / total;
            flows = next;
            // The gap compares the averaged flows' total cost with all demand on its shortest routes.
            cost = Costs(flows);
            double spent = flows.Zip(cost, (x, c) => x * c).Sum(), least = 0;
            foreach (var group in demand.GroupBy(d => d.Origin))
            {
                var tree = graph.Tree(group.Key, cost);
                least += group.Where(od => double.IsFinite(tree.Seconds[od.Destination])).Sum(od => od.VehiclesPerHour * tree.Seconds[od.Destination]);
            }
            var current = plan.DeepClone().AsObject();
            current["visits"] = Cut(roads, routes.Values, members).Visits;
            output.WriteLine(new JsonObject
            {
                ["plan"] = current, ["alpha"] = alpha, ["relativeGap"] = spent > 0 ? Math.Max(0, (spent - least) / spent) : 0,
                ["flowResidual"] = residual, ["aonFlowResidual"] = aon,
                ["staticFlows"] = new JsonArray(flows.Select((x, a) => (JsonNode)new JsonObject { ["ordinal"] = roads.Ordinals[a], ["vehiclesPerHour"] = x }).ToArray())
            }.ToJsonString());
            output.Flush();
        }
        return 0;
    }
}

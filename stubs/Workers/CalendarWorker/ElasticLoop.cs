// Stand-in for the calendar worker's `--multimodal <input.json> <result.pending.json>` mode, the
// elastic demand-supply loop that TransportMethodsService starts for method "multimodal" on the
// brasarix.multimodal/1 input ElasticPage compiles. road.arcs name the project's roads (length,
// speed, capacity and ends read from its links, zone nodes from its zones); source names the
// reviewed transit design version, period, segment seconds and stop access; busPaths put each bus
// segment on road arcs. Each outer iteration loads the current demand on the roads by successive
// averages of all-or-nothing loadings on BPR times (0.15, 4) until the relative gap meets the inner
// tolerance, each bus departure adding its busPcu to its arcs; then prices each OD: road by its
// quickest route, transit by walking, half the headway, riding and alighting seconds weighted by the
// passenger class (a bus segment on the road takes its fixed seconds plus its loaded road times).
// Road rows answer by a power law, base x (seconds / reference)^-elasticity; mode-choice rows split
// their persons by a logit on seconds plus constant over the scale; fixed transit rows stay. Demand
// moves towards those answers by the relaxation (averaging 0) or by 1/iteration (averaging 1) until
// the changes of costs and demand meet their tolerances. The result gives converged, iterations,
// the history and the assigned demand of each row as ledgers (road in vehicles, transit in persons).
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

static class ElasticLoop
{
    internal static int Run(string inputPath, string resultPath)
    {
        var input = JsonNode.Parse(File.ReadAllBytes(inputPath))!;
        var source = input["source"]!;
        double Number(JsonNode? node, string name, double fallback = 0) => node?[name]?.GetValue<double>() ?? fallback;
        string Text(JsonNode? node, string name) => node![name]!.GetValue<string>();
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(Text(source, "projectPath"), "project.sqlite"), Mode = SqliteOpenMode.ReadOnly }.ToString());
        db.Open();
        var links = new Dictionary<string, Arc>();
        var zones = new Dictionary<string, string>();
        using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT ordinal,element_id,leng,sped,capa,CAST(tail AS TEXT),CAST(head AS TEXT) FROM links WHERE element_id IS NOT NULL";
            using (var reader = command.ExecuteReader())
            {
                double? Column(int i) => reader.IsDBNull(i) ? null : reader.GetDouble(i);
                while (reader.Read())
                    links[reader.GetString(1)] = new Arc(reader.GetInt32(0), reader.GetString(1), Column(2), Column(3), Column(4)) { Tail = reader.GetString(5), Head = reader.GetString(6) };
            }
            command.CommandText = "SELECT CAST(element_id AS TEXT),CAST(node AS TEXT) FROM zones";
            using var zoneReader = command.ExecuteReader();
            while (zoneReader.Read()) if (!zoneReader.IsDBNull(1)) zones[zoneReader.GetString(0)] = zoneReader.GetString(1);
        }
        var arcs = input["road"]!["arcs"]!.AsArray().Select(a => links.TryGetValue(Text(a, "id"), out var arc) ? arc : throw new InvalidDataException("Unknown road: " + Text(a, "id"))).ToList();
        var users = input["users"]!.AsArray().ToDictionary(u => Text(u, "id"), u => (Waiting: Number(u, "waitingWeight", 1), Riding: Number(u, "ridingWeight", 1), Walking: Number(u, "walkingWeight", 1)));
        var access = source["access"]!.AsArray().Select(a => (Zone: Text(a, "zone"), Stop: Text(a, "stop"), Access: Number(a, "accessSeconds"), Egress: Number(a, "egressSeconds"))).ToArray();
        double alight = Number(source, "alightSeconds");

        // The running patterns of the period with their reviewed segment seconds, and the road under their segments.
        using var version = db.CreateCommand();
        version.CommandText = "SELECT document FROM ms_transit_design_versions WHERE id=$id";
        version.Parameters.AddWithValue("$id", Text(source, "versionId"));
        var plan = JsonNode.Parse((string)(version.ExecuteScalar() ?? throw new InvalidDataException("Unknown transit design version.")))!["plan"]!;
        var patterns = (from pattern in plan["patterns"]!.AsArray()
                        let departures = pattern!["frequencies"]?[Text(source, "periodId")]?.GetValue<double>() ?? 0
                        let times = source["times"]!.AsArray().FirstOrDefault(t => Text(t, "patternId") == Text(pattern, "id"))
                        where departures > 0 && times is not null
                        select (Id: Text(pattern, "id"), Stops: pattern["stopIds"]!.AsArray().Select(s => s!.GetValue<string>()).ToArray(), Departures: departures,
                            Seconds: times["segmentSeconds"]!.AsArray().Select(s => s!.GetValue<double>()).ToArray())).ToArray();
        var busPaths = input["busPaths"]!.AsArray().ToDictionary(p => (Text(p, "pattern"), p!["segment"]!.GetValue<int>()),
            p => (Arcs: p!["roadArcs"]!.AsArray().Select(i => arcs[i!.GetValue<int>()]).ToArray(), Pcu: Number(p, "busPcu"), Fixed: Number(p, "fixedSeconds")));
        var buses = new Dictionary<Arc, double>();
        foreach (var ((pattern, _), path) in busPaths)
            foreach (var arc in path.Arcs) buses[arc] = buses.GetValueOrDefault(arc) + path.Pcu * (patterns.FirstOrDefault(p => p.Id == pattern).Departures);

        var road = input["roadDemand"]!.AsArray().Select(r => r!).ToArray();
        var modal = input["modeChoices"]!.AsArray().Select(r => r!).ToArray();
        var fixedTransit = input["transitDemand"]!.AsArray().Select(r => r!).ToArray();
        JsonNode outer = input["outerControls"]!, inner = input["innerControls"]!;
        int outerLimit = (int)Number(outer, "maximumIterations"), innerLimit = (int)Number(inner, "maximumIterations");
        double relaxation = Number(outer, "relaxation"), innerTolerance = Number(inner, "tolerance");

        Dictionary<Arc, double> Times(Dictionary<Arc, double> flows) => arcs.ToDictionary(a => a, a =>
        {
            double free = a.Free ?? a.Length ?? 1, load = flows.GetValueOrDefault(a) + buses.GetValueOrDefault(a);
            return a.Capacity is > 0 ? free * (1 + 0.15 * Math.Pow(load / a.Capacity.Value, 4)) : free;
        });
        // Road vehicles of each OD pair for the demand state: road rows plus the road alternatives of mode choices.
        Dictionary<(string, string), double> Vehicles(double[][] state)
        {
            var vehicles = new Dictionary<(string, string), double>();
            void Add(JsonNode row, double amount) => vehicles[(Text(row, "origin"), Text(row, "destination"))] = vehicles.GetValueOrDefault((Text(row, "origin"), Text(row, "destination"))) + amount;
            for (int r = 0; r < road.Length; r++) Add(road[r], state[r][0]);
            for (int m = 0; m < modal.Length; m++)
                foreach (var (alternative, a) in modal[m]["alternatives"]!.AsArray().Select((a, i) => (a!, i)))
                    if (Text(alternative, "mode") == "road") Add(modal[m], state[road.Length + m][a] / Number(alternative, "personsPerVehicle", 1));
            return vehicles;
        }
        // Successive averages of all-or-nothing loadings; the times and the last relative gap.
        (Dictionary<Arc, double> Times, double Gap) Assign(Dictionary<(string, string), double> vehicles)
        {
            var flows = new Dictionary<Arc, double>();
            var times = Times(flows);
            double gap = 1;
            for (int iteration = 1; iteration <= innerLimit; iteration++)
            {
                var loading = new Dictionary<Arc, double>();
                double shortest = 0;
                foreach (var group in vehicles.Where(v => v.Value > 0 && zones.ContainsKey(v.Key.Item1) && zones.ContainsKey(v.Key.Item2)).GroupBy(v => zones[v.Key.Item1]))
                {
                    var tree = Routes.Tree(arcs, group.Key, [], a => times[a]);
                    foreach (var ((_, destination), amount) in group)
                    {
                        if (!tree.TryGetValue(zones[destination], out var end)) continue;
                        shortest += amount * end.Seconds;
                        for (var node = zones[destination]; tree[node].Via is { } via; node = via.Tail) loading[via] = loading.GetValueOrDefault(via) + amount;
                    }
                }
                double total = arcs.Sum(a => flows.GetValueOrDefault(a) * times[a]);
                if (iteration > 1) gap = total > 0 ? (total - shortest) / total : 0;
                if (iteration > 1 && gap <= innerTolerance) break;
                foreach (var arc in arcs) flows[arc] = flows.GetValueOrDefault(arc) + (loading.GetValueOrDefault(arc) - flows.GetValueOrDefault(arc)) / iteration;
                times = Times(flows);
            }
            return (times, gap);
        }
        // Seconds of each row's alternatives on the given road times (null where unreachable): road
        // rows have one, mode-choice rows one an alternative, fixed transit rows none.
        double?[][] Costs(Dictionary<Arc, double> times)
        {
            var trees = new Dictionary<string, Dictionary<string, (double Seconds, Arc? Via)>>();
            double? Road(JsonNode row)
            {
                if (!zones.TryGetValue(Text(row, "origin"), out var from) || !zones.TryGetValue(Text(row, "destination"), out var to)) return null;
                if (!trees.TryGetValue(from, out var tree)) trees[from] = tree = Routes.Tree(arcs, from, [], a => times[a]);
                return from != to && tree.TryGetValue(to, out var end) ? end.Seconds : null;
            }
            double Segment((string Id, string[] Stops, double Departures, double[] Seconds) p, int s) =>
                busPaths.TryGetValue((p.Id, s), out var path) ? path.Fixed + path.Arcs.Sum(a => times[a]) : p.Seconds[s];
            double? Transit(JsonNode row, string user)
            {
                var weight = users[user];
                double? best = null;
                foreach (var p in patterns.Where(p => p.Seconds.Length == p.Stops.Length - 1))
                    foreach (var a in access.Where(a => a.Zone == Text(row, "origin")))
                        foreach (var e in access.Where(e => e.Zone == Text(row, "destination")))
                        {
                            int i = Array.IndexOf(p.Stops, a.Stop), j = Array.LastIndexOf(p.Stops, e.Stop);
                            if (i < 0 || j <= i) continue;
                            double seconds = weight.Walking * (a.Access + e.Egress) + weight.Waiting * 1800 / p.Departures
                                + weight.Riding * Enumerable.Range(i, j - i).Sum(s => Segment(p, s)) + alight;
                            if (best is null || seconds < best) best = seconds;
                        }
                return best;
            }
            return [.. road.Select(r => new[] { Road(r) }),
                .. modal.Select(m => m["alternatives"]!.AsArray().Select(a => Text(a, "mode") == "road" ? Road(m) : Transit(m, Text(a, "userClass"))).ToArray())];
        }
        // The demand each row asks at those costs.
        double[][] Answer(double?[][] costs)
        {
            var answer = road.Select((r, i) => new[] { costs[i][0] is { } seconds ? Number(r, "baseVehiclesPerHour") * Math.Pow(seconds / Number(r, "referenceSeconds"), -Number(r, "elasticity")) : 0 }).ToList();
            for (int m = 0; m < modal.Length; m++)
            {
                var alternatives = modal[m]["alternatives"]!.AsArray();
                var utility = alternatives.Select((a, i) => costs[road.Length + m][i] is { } seconds ? -(seconds + Number(a, "constantSeconds")) / Number(modal[m], "scaleSeconds") : (double?)null).ToArray();
                double top = utility.Max() ?? 0;
                var weight = utility.Select(u => u is { } v ? Math.Exp(v - top) : 0).ToArray();
                answer.Add(weight.Select(w => weight.Sum() > 0 ? Number(modal[m], "personsPerHour") * w / weight.Sum() : 0).ToArray());
            }
            return [.. answer];
        }

        // The loop starts from the demand asked at the times of the roads carrying only buses.
        var previous = Costs(Times([]));
        var state = Answer(previous);
        var history = new List<object>();
        bool converged = false;
        int iterations = 0;
        while (!converged && iterations < outerLimit)
        {
            iterations++;
            var (times, gap) = Assign(Vehicles(state));
            var costs = Costs(times);
            var target = Answer(costs);
            double costResidual = costs.Zip(previous).SelectMany(r => r.First.Zip(r.Second)).Select(c => c.First is { } now && c.Second is { } before ? Math.Abs(now - before) / Math.Max(before, 1e-9) : c.First == c.Second ? 0 : 1).DefaultIfEmpty(0).Max();
            double demandResidual = target.Zip(state).SelectMany(r => r.First.Zip(r.Second)).Sum(d => Math.Abs(d.First - d.Second)) / Math.Max(state.Sum(r => r.Sum()), 1e-9);
            history.Add(new { iteration = iterations, costResidual, demandResidual, relativeGap = gap });
            converged = costResidual <= Number(outer, "costTolerance") && demandResidual <= Number(outer, "demandTolerance");
            if (converged) break;
            double step = Number(outer, "averaging") == 1 ? 1.0 / iterations : relaxation;
            state = [.. state.Zip(target, (now, asked) => now.Zip(asked, (a, b) => a + step * (b - a)).ToArray())];
            previous = costs;
        }

        object Ledger(string mode, string user, JsonNode row, double amount) => new
        {
            identity = new { mode, component = "trips", userClass = user },
            values = new Dictionary<string, double> { [JsonSerializer.Serialize(new[] { Text(row, "origin"), Text(row, "destination") })] = amount }
        };
        var assigned = road.Select((r, i) => new { id = r["id"]?.GetValue<string>(), response = new { ledgers = new[] { Ledger("road", Text(r, "userClass"), r, state[i][0]) } } })
            .Concat(modal.Select((m, i) => new
            {
                id = m["id"]?.GetValue<string>(),
                response = new
                {
                    ledgers = m["alternatives"]!.AsArray().Select((a, k) => Ledger(Text(a, "mode"), Text(a, "userClass"), m,
                        Text(a, "mode") == "road" ? state[road.Length + i][k] / Number(a, "personsPerVehicle", 1) : state[road.Length + i][k])).ToArray()
                }
            }))
            .Concat(fixedTransit.Select(t => new { id = t["id"]?.GetValue<string>(), response = new { ledgers = new[] { Ledger("transit", Text(t, "userClass"), t, Number(t, "passengersPerHour")) } } }));
        File.WriteAllText(resultPath, JsonSerializer.Serialize(new { converged, iterations, history, assignedDemand = assigned }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return 0;
    }
}

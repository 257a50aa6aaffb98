// Stand-in for the day-by-day calendar worker that CalendarService starts as
// `BrasaRix.CalendarWorker --run <project folder> <run id>` (BRASARIX_CALENDAR_WORKER).
// It reads the run's manifest.json and the project's road links and source assignment, and writes
// status.json, results.bin (the MSDAY001 day archive CalendarResultArchive reads) and series.json.
// The source assignment's arc flows are split into paths between the nodes where flow enters and
// leaves; each day scales them by the active demand event. Road times are perceived from day to
// day: the day before the calendar gives them, then each day moves them towards the experienced
// time by DayLearn. Flow on a route over a closed arc is forced onto the quickest open route
// between its ends (perceived times), or stays unserved while none is left; of the rest, a
// DayChange share of each route's flow chooses again between its route and the quickest open one
// by a logit on perceived seconds with Teta as its scale (0: the quicker surely), and what moves
// is counted as voluntary. Routes are kept from day to day. Times follow a BPR curve (0.15, 4) on
// the day's capacity; a bus-priority arc gives buses the free-flow time times the event's bus
// factor. A multimodal calendar replaces the source flows by its person population: each OD row
// takes the road (quickest open route) or the reviewed transit service (access, half the headway,
// segment seconds, egress), choosing by a logit on perceived generalised seconds (learnt by the
// mode-learning rate from the day before the calendar) and moving towards that choice by the
// mode-change rate each day, what moves being voluntary; people whose mode is closed are forced to
// the other one, or unserved. Its day summary gives the person ledger in cars at the calendar's
// occupancy, with the ledger by OD row and the passengers on each running pattern segment.
// `--multimodal <input> <result>` runs the elastic loop (ElasticLoop.cs).
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

if (args.Length == 3 && args[0] == "--multimodal") return ElasticLoop.Run(args[1], args[2]);
if (args.Length != 3 || args[0] != "--run") { Console.Error.WriteLine("usage: --run <project> <run id> | --multimodal <input> <result>"); return 2; }
string project = Path.GetFullPath(args[1]);
string folder = Path.Combine(project, "scenarios", "calendar", args[2]);
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
using var runLock = new FileStream(Path.Combine(folder, "run.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
var manifest = JsonNode.Parse(File.ReadAllBytes(Path.Combine(folder, "manifest.json")))!;
var scenario = manifest["scenario"]!;
var start = DateOnly.ParseExact(scenario["start"]!.GetValue<string>(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
var end = DateOnly.ParseExact(scenario["end"]!.GetValue<string>(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
int total = end.DayNumber - start.DayNumber + 1;
var events = scenario["events"]!.AsArray().Select(e => new Event(
    e!["kind"]!.GetValue<string>(), e["linkId"]?.GetValue<string>(),
    DateOnly.ParseExact(e["start"]!.GetValue<string>(), "yyyy-MM-dd", CultureInfo.InvariantCulture),
    e["end"] is { } endNode ? DateOnly.ParseExact(endNode.GetValue<string>(), "yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
    e["value"]?.GetValue<double>() ?? 1, e["busTimeFactor"]?.GetValue<double>())).ToArray();
var status = new JsonObject { ["state"] = "running", ["completedDays"] = 0, ["totalDays"] = total };
void Status(string state, int days, string? error = null)
{
    status["state"] = state; status["completedDays"] = days; status["error"] = error;
    string temporary = Path.Combine(folder, "status.json.writing");
    File.WriteAllText(temporary, status.ToJsonString()); File.Move(temporary, Path.Combine(folder, "status.json"), true);
}
try
{
    string source = scenario["sourceRunId"]!.GetValue<string>();
    using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(project, "project.sqlite"), Mode = SqliteOpenMode.ReadOnly }.ToString());
    db.Open();
    var arcs = new List<Arc>();
    using (var command = db.CreateCommand())
    {
        command.CommandText = "SELECT ordinal,element_id,leng,sped,capa,COALESCE(CAST(tail AS TEXT),''),COALESCE(CAST(head AS TEXT),'') FROM links ORDER BY ordinal";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            arcs.Add(new Arc(reader.GetInt32(0), reader.IsDBNull(1) ? null : reader.GetString(1), Number(reader, 2), Number(reader, 3), Number(reader, 4)) { Tail = reader.GetString(5), Head = reader.GetString(6) });
    }
    double demand = 0, gap = 0; bool hasRun = false;
    if (Exists(db, "ms_assignment_runs"))
        using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT peak_vehicle_rate,relative_gap FROM ms_assignment_runs WHERE run_id=$id";
            command.Parameters.AddWithValue("$id", source);
            using var reader = command.ExecuteReader();
            if (reader.Read()) { hasRun = true; demand = Number(reader, 0) ?? 0; gap = Number(reader, 1) ?? 0; }
        }
    if (hasRun && Exists(db, "ms_assignment_arcs"))
        using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT link_ordinal,flow_vehicles_per_hour,travel_time_seconds FROM ms_assignment_arcs WHERE run_id=$id";
            command.Parameters.AddWithValue("$id", source);
            using var reader = command.ExecuteReader();
            var byOrdinal = arcs.ToDictionary(a => a.Ordinal);
            while (reader.Read())
                if (byOrdinal.TryGetValue(reader.GetInt32(0), out var arc)) { arc.SourceFlow = Number(reader, 1) ?? 0; arc.SourceSeconds = Number(reader, 2); }
        }
    double tolerance = scenario["initialTolerance"]?.GetValue<double>() ?? 1e-6;
    bool startsEmpty = scenario["initialState"]?.GetValue<string>() == "empty";
    var modal = scenario["multimodal"] is JsonObject options ? new Modal(options, db, arcs) : null;
    // A multimodal calendar replaces the source flows by its population, so only a road calendar splits them.
    var paths = modal is null ? Decompose(arcs) : [];
    if (modal is { Road: false }) arcs.Clear();
    // Each path's flow over the routes it takes, as shares of its amount, and the perceived road times.
    var routes = paths.Select(p => new List<(Arc[] Route, double Share)> { (p.Route, 1) }).ToArray();
    var perceived = new Dictionary<Arc, double>();
    double Perceived(Arc arc) => perceived.TryGetValue(arc, out var seconds) ? seconds : arc.Free ?? arc.Length ?? 1;
    double dayLearn = scenario["dayLearn"]!.GetValue<double>(), dayChange = scenario["dayChange"]!.GetValue<double>(), teta = scenario["teta"]!.GetValue<double>();
    var days = new List<(int Day, object Metadata, byte[] Arcs)>();
    var series = new List<object>();
    for (int day = -1; day < total; day++)
    {
        if (File.Exists(Path.Combine(folder, "cancel"))) { Status("cancelled", Math.Max(0, day)); return 0; }
        var date = start.AddDays(Math.Max(day, 0));
        // Events apply from the first day; the state before it is the source equilibrium.
        var active = day < 0 ? [] : events.Where(e => e.Start <= date && (e.End is null || date < e.End)).ToArray();
        double multiplier = day < 0 && startsEmpty ? 0 : active.SingleOrDefault(e => e.Kind == "demand")?.Value ?? 1;
        double forced = 0, unserved = 0, voluntary = 0;
        var closedArcs = arcs.Where(arc => active.Any(e => e.Kind == "closure" && e.LinkId == arc.Id)).ToHashSet();
        var flows = new Dictionary<Arc, double>();
        var modalDay = modal?.Day(day, active, closedArcs, arcs, flows);
        for (int p = 0; p < paths.Count; p++)
        {
            double carried = paths[p].Amount * multiplier;
            string from = paths[p].Route[0].Tail, to = paths[p].Route[^1].Head;
            var next = new List<(Arc[] Route, double Share)>();
            foreach (var (route, share) in routes[p])
            {
                var quickest = day < 0 ? route : Routes.Quickest(arcs, from, to, closedArcs, Perceived);
                if (route.Any(closedArcs.Contains))
                {
                    forced += share * carried;
                    if (quickest is null) unserved += share * carried;
                    Move(next, quickest ?? route, share);
                    continue;
                }
                quickest ??= route;
                double gain = route.Sum(Perceived) - quickest.Sum(Perceived);
                double moved = gain <= 1e-9 ? 0 : share * dayChange * (teta > 0 ? 1 / (1 + Math.Exp(-gain / teta)) : 1);
                voluntary += moved * carried;
                Move(next, route, share - moved); Move(next, quickest, moved);
            }
            routes[p] = next;
            foreach (var (route, share) in next)
                if (!route.Any(closedArcs.Contains)) foreach (var arc in route) flows[arc] = flows.GetValueOrDefault(arc) + share * carried;
        }
        using var arcBytes = new MemoryStream();
        using (var writer = new BinaryWriter(arcBytes, Encoding.UTF8, true))
            foreach (var arc in arcs)
            {
                var on = active.Where(e => e.LinkId == arc.Id).ToArray();
                bool closed = on.Any(e => e.Kind == "closure");
                var priority = on.LastOrDefault(e => e.Kind == "bus_priority");
                double capacityFactor = on.Where(e => e.Kind is "capacity" or "bus_priority").Select(e => e.Value).DefaultIfEmpty(1).Aggregate((a, b) => a * b);
                double flow = flows.GetValueOrDefault(arc);
                double? free = arc.Free;
                double? time = closed || free is null ? null
                    : arc.Capacity is > 0 && capacityFactor > 0 ? free * (1 + 0.15 * Math.Pow(flow / (arc.Capacity.Value * capacityFactor), 4)) : free;
                if (time is { } seconds) perceived[arc] = day < 0 || !perceived.TryGetValue(arc, out var known) ? seconds : known + dayLearn * (seconds - known);
                double? bus = closed ? null : priority?.BusTimeFactor is { } factor && free is not null ? free * factor : time;
                writer.Write(arc.Ordinal); writer.Write(flow); Nullable(writer, time); writer.Write(closed);
                writer.Write(capacityFactor); writer.Write(1.0); Nullable(writer, bus); writer.Write(priority is not null);
            }
        double dayDemand = demand * multiplier;
        object summary = new { date = date.ToString("yyyy-MM-dd"), demand = dayDemand, served = dayDemand - unserved, unserved, intrazonal = 0.0, forced, voluntary };
        var diagnostics = new { converged = gap <= tolerance, relativeGap = gap, engine = "calendar stand-in: source paths, quickest open detour" };
        object metadata = new { fingerprint = manifest["fingerprint"]?.GetValue<string>(), summary, diagnostics };
        if (modalDay is { } m)
        {
            summary = new { date = date.ToString("yyyy-MM-dd"), demand = m.RoadVehicles + m.Unserved, served = m.RoadVehicles, unserved = m.Unserved, intrazonal = 0.0, forced = m.Forced, voluntary = m.Voluntary, modal = m.Summary };
            metadata = new { fingerprint = manifest["fingerprint"]?.GetValue<string>(), summary, diagnostics, modalOds = m.Ods, suspendedPatterns = m.Suspended, transitLoads = m.Loads };
        }
        days.Add((day, metadata, arcBytes.ToArray()));
        if (day >= 0) series.Add(summary);
        WriteArchive(Path.Combine(folder, "results.bin"), days, arcs.Count, web);
        File.WriteAllText(Path.Combine(folder, "series.json"), JsonSerializer.Serialize(series, web));
        Status("running", day + 1);
    }
    Status("completed", total);
    return 0;
}
catch (Exception error)
{
    Status("failed", (int)status["completedDays"]!, error.Message);
    return 1;
}

// Source flows as paths: each starts where more flow leaves a node than enters it and follows
// loaded arcs until it reaches a node that passes no flow on.
static List<(Arc[] Route, double Amount)> Decompose(List<Arc> arcs)
{
    var left = arcs.ToDictionary(a => a, a => a.SourceFlow);
    var leaving = arcs.ToLookup(a => a.Tail);
    // Flow leaving a node minus flow entering it, over the flow not yet put on a path.
    var excess = new Dictionary<string, double>();
    foreach (var arc in arcs) { excess[arc.Tail] = excess.GetValueOrDefault(arc.Tail) + arc.SourceFlow; excess[arc.Head] = excess.GetValueOrDefault(arc.Head) - arc.SourceFlow; }
    var paths = new List<(Arc[], double)>();
    foreach (var start in arcs.Select(a => a.Tail).Distinct())
        while (excess[start] > 1e-9 && leaving[start].FirstOrDefault(a => left[a] > 1e-9) is { } first)
        {
            var route = new List<Arc> { first };
            var seen = new HashSet<string> { first.Tail, first.Head };
            while (excess[route[^1].Head] > -1e-9 && leaving[route[^1].Head].FirstOrDefault(a => left[a] > 1e-9 && !seen.Contains(a.Head)) is { } next)
            {
                route.Add(next); seen.Add(next.Head);
            }
            double amount = Math.Min(excess[start], route.Min(a => left[a]));
            foreach (var arc in route) left[arc] -= amount;
            excess[start] -= amount; excess[route[^1].Head] += amount;
            paths.Add((route.ToArray(), amount));
        }
    return paths;
}

// Adds a share of a path's flow to a route, joining it with the same route already taken.
static void Move(List<(Arc[] Route, double Share)> routes, Arc[] route, double share)
{
    if (share <= 1e-12) return;
    int i = routes.FindIndex(r => r.Route.SequenceEqual(route));
    if (i < 0) routes.Add((route, share)); else routes[i] = (route, routes[i].Share + share);
}

static double? Number(SqliteDataReader reader, int i) => reader.IsDBNull(i) ? null : reader.GetDouble(i);

static bool Exists(SqliteConnection db, string table)
{
    using var command = db.CreateCommand();
    command.CommandText = "SELECT 1 FROM sqlite_master WHERE name=$name";
    command.Parameters.AddWithValue("$name", table);
    return command.ExecuteScalar() is not null;
}

static void Nullable(BinaryWriter writer, double? value)
{
    writer.Write(value.HasValue);
    if (value.HasValue) writer.Write(value.Value);
}

static void WriteArchive(string path, List<(int Day, object Metadata, byte[] Arcs)> days, int count, JsonSerializerOptions web)
{
    string temporary = path + ".writing-" + Guid.NewGuid().ToString("N");
    using (var file = new FileStream(temporary, FileMode.CreateNew))
    using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        foreach (var (day, metadata, arcs) in days)
        {
            using var entry = zip.CreateEntry(day < 0 ? "initial.bin" : $"day-{day:D4}.bin", CompressionLevel.NoCompression).Open();
            using var gzip = new GZipStream(entry, CompressionLevel.Fastest);
            using var writer = new BinaryWriter(gzip, Encoding.UTF8);
            writer.Write(Encoding.ASCII.GetBytes("MSDAY001"));
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(metadata, web);
            writer.Write(json.Length); writer.Write(json);
            writer.Write(count); writer.Write(arcs);
        }
    File.Move(temporary, path, true);
}

static class Routes
{
    // The quickest route over open arcs by the given seconds (free-flow time unless given), or null
    // when the closures cut every route.
    internal static Arc[]? Quickest(List<Arc> arcs, string from, string to, HashSet<Arc> closed, Func<Arc, double>? seconds = null)
    {
        var best = Tree(arcs, from, closed, seconds ?? (arc => arc.Free ?? arc.Length ?? 1));
        if (!best.ContainsKey(to) || from == to) return null;
        var route = new List<Arc>();
        for (var node = to; best[node].Via is { } via; node = via.Tail) route.Insert(0, via);
        return route.ToArray();
    }

    // The quickest routes from a node to every node it reaches over open arcs: seconds and the last arc.
    internal static Dictionary<string, (double Seconds, Arc? Via)> Tree(List<Arc> arcs, string from, HashSet<Arc> closed, Func<Arc, double> cost)
    {
        var leaving = arcs.Where(a => !closed.Contains(a)).ToLookup(a => a.Tail);
        var best = new Dictionary<string, (double Seconds, Arc? Via)> { [from] = (0, null) };
        var queue = new PriorityQueue<string, double>();
        queue.Enqueue(from, 0);
        while (queue.TryDequeue(out var node, out var seconds))
        {
            if (seconds > best[node].Seconds) continue;
            foreach (var arc in leaving[node])
            {
                double reach = seconds + cost(arc);
                if (best.TryGetValue(arc.Head, out var known) && known.Seconds <= reach) continue;
                best[arc.Head] = (reach, arc);
                queue.Enqueue(arc.Head, reach);
            }
        }
        return best;
    }
}

sealed record ModalDay(object Summary, string[] Suspended, object[] Loads, object[] Ods, double RoadVehicles, double Unserved, double Forced, double Voluntary);

sealed class Modal
{
    public bool Road { get; }
    readonly bool transit, choice, coupled;
    readonly string scope;
    readonly double learn, change, scale, roadConstant, transitConstant, roadWeight, perCar, waitingWeight, ridingWeight;
    readonly (string Origin, string Destination, double Persons, double RoadShare)[] population;
    readonly double[] shares;
    // Perceived generalised seconds of each OD row's road and transit, learnt day by day.
    readonly double?[] perceivedRoad, perceivedTransit;
    readonly Dictionary<string, string> zoneNodes = [];
    readonly List<(string Id, string[] Stops, double Frequency, double[]? Seconds, string[] Links)> patterns = [];
    readonly List<(string Zone, string Stop, double Access, double Egress)> access = [];

    public Modal(JsonObject options, SqliteConnection db, List<Arc> arcs)
    {
        double Value(JsonNode? node, string name, double fallback) => node?[name]?.GetValue<double>() ?? fallback;
        Road = options["road"]!.GetValue<bool>(); transit = options["transit"]!.GetValue<bool>();
        scope = options["demandScope"]!.GetValue<string>(); choice = options["modeChoice"]?.GetValue<bool>() ?? true;
        learn = Value(options, "modeLearn", .5); change = Value(options, "modeChange", .2); scale = Value(options, "modeScaleSeconds", 300);
        roadConstant = Value(options, "roadConstantSeconds", 0); transitConstant = Value(options, "transitConstantSeconds", 0);
        roadWeight = Value(options, "roadTimeWeight", 1); perCar = Value(options, "personsPerCar", 1);
        population = options["population"]!.AsArray().Select(p => (p!["origin"]!.GetValue<string>(), p["destination"]!.GetValue<string>(),
            p["personsPerHour"]!.GetValue<double>(), p["baselineRoadShare"]!.GetValue<double>())).ToArray();
        shares = new double[population.Length];
        perceivedRoad = new double?[population.Length]; perceivedTransit = new double?[population.Length];
        using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT CAST(element_id AS TEXT),CAST(node AS TEXT) FROM zones";
            using var reader = command.ExecuteReader();
            while (reader.Read()) if (!reader.IsDBNull(1)) zoneNodes[reader.GetString(0)] = reader.GetString(1);
        }
        var service = options["service"];
        if (service is null) return;
        waitingWeight = Value(service, "waitingWeight", 1); ridingWeight = Value(service, "ridingWeight", 1);
        coupled = service["roadContext"]?.GetValue<string>() == "coupled";
        foreach (var a in service["access"]!.AsArray())
            access.Add((a!["zone"]!.GetValue<string>(), a["stop"]!.GetValue<string>(), a["accessSeconds"]!.GetValue<double>(), a["egressSeconds"]!.GetValue<double>()));
        using var version = db.CreateCommand();
        version.CommandText = "SELECT document FROM ms_transit_design_versions WHERE id=$id";
        version.Parameters.AddWithValue("$id", service["versionId"]!.GetValue<string>());
        var plan = JsonNode.Parse((string)version.ExecuteScalar()!)!["plan"]!;
        string period = service["periodId"]!.GetValue<string>();
        foreach (var pattern in plan["patterns"]!.AsArray())
        {
            string id = pattern!["id"]!.GetValue<string>();
            var times = service["times"]!.AsArray().FirstOrDefault(t => t!["patternId"]!.GetValue<string>() == id)?["segmentSeconds"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
            var links = service["alignments"]?.AsArray().Where(a => a!["pattern"]!.GetValue<string>() == id).SelectMany(a => a!["linkIds"]!.AsArray().Select(l => l!.GetValue<string>())).ToArray() ?? [];
            patterns.Add((id, pattern["stopIds"]!.AsArray().Select(v => v!.GetValue<string>()).ToArray(), pattern["frequencies"]?[period]?.GetValue<double>() ?? 0, times, links));
        }
    }

    public ModalDay Day(int day, Event[] active, HashSet<Arc> closed, List<Arc> arcs, Dictionary<Arc, double> flows)
    {
        var closedIds = closed.Select(a => a.Id).ToHashSet();
        double Factor(string id) => active.Where(e => e.Kind == "transit_frequency" && e.LinkId == id).Aggregate(1.0, (f, e) => f * e.Value);
        var suspended = patterns.Where(p => (coupled && p.Links.Any(closedIds.Contains)) || p.Frequency * Factor(p.Id) <= 0).Select(p => p.Id).ToArray();
        double requested = 0, roadPersons = 0, transitPersons = 0, unserved = 0, forced = 0, voluntary = 0, vehicles = 0;
        var riders = new Dictionary<(string Pattern, int Segment), double>();
        var ods = new List<object>();
        for (int k = 0; k < population.Length; k++)
        {
            var (origin, destination, persons, roadShare) = population[k];
            Arc[]? route = Road && zoneNodes.TryGetValue(origin, out var from) && zoneNodes.TryGetValue(destination, out var to) ? Routes.Quickest(arcs, from, to, closed) : null;
            double? roadCost = route is null ? null : roadWeight * route.Sum(a => a.Free ?? a.Length ?? 1) + roadConstant;
            (double Cost, string Pattern, int From, int To)? best = null;
            if (transit)
                foreach (var p in patterns.Where(p => !suspended.Contains(p.Id) && p.Seconds?.Length == p.Stops.Length - 1))
                    foreach (var a in access.Where(a => a.Zone == origin))
                        foreach (var e in access.Where(e => e.Zone == destination))
                        {
                            int i = Array.IndexOf(p.Stops, a.Stop), j = Array.LastIndexOf(p.Stops, e.Stop);
                            if (i < 0 || j <= i) continue;
                            double cost = a.Access + waitingWeight * 1800 / (p.Frequency * Factor(p.Id)) + ridingWeight * p.Seconds![i..j].Sum() + e.Egress + transitConstant;
                            if (best is null || cost < best.Value.Cost) best = (cost, p.Id, i, j);
                        }
            double? Learnt(double? known, double? seconds) => seconds is null ? known : day < 0 || known is null ? seconds : known + learn * (seconds - known);
            perceivedRoad[k] = Learnt(perceivedRoad[k], roadCost); perceivedTransit[k] = Learnt(perceivedTransit[k], best?.Cost);
            double road = 0, ride = 0, lost = 0, asked = persons;
            if (scope == "common")
            {
                requested += persons;
                if (Road && transit && choice)
                {
                    double target = route is not null && best is not null ? 1 / (1 + Math.Exp((perceivedTransit[k]!.Value - perceivedRoad[k]!.Value) / scale)) : best is not null ? 1 : 0;
                    double previous = day < 0 ? target : shares[k];
                    double share = day < 0 ? target : (1 - change) * previous + change * target;
                    if (best is null && route is null) { lost = persons; forced += persons; share = previous; }
                    else if (best is null) { forced += previous * persons; share = 0; }
                    else if (route is null) { forced += (1 - previous) * persons; share = 1; }
                    else voluntary += Math.Abs(share - previous) * persons;
                    shares[k] = share;
                    if (lost == 0) { ride = share * persons; road = persons - ride; }
                }
                else if (Road && route is not null) road = persons;
                else if (!Road && transit && best is not null) ride = persons;
                else { lost = persons; forced += persons; }
            }
            else
            {
                double roadDemand = Road ? persons * roadShare : 0, transitDemand = transit ? persons * (1 - roadShare) : 0;
                requested += asked = roadDemand + transitDemand;
                if (route is not null) road = roadDemand; else { lost += roadDemand; forced += roadDemand; }
                if (best is not null) ride = transitDemand; else { lost += transitDemand; forced += transitDemand; }
            }
            roadPersons += road; transitPersons += ride; unserved += lost; vehicles += road / perCar;
            if (route is not null && road > 0) foreach (var arc in route) flows[arc] = flows.GetValueOrDefault(arc) + road / perCar;
            if (best is { } b && ride > 0) for (int s = b.From; s < b.To; s++) riders[(b.Pattern, s)] = riders.GetValueOrDefault((b.Pattern, s)) + ride;
            ods.Add(new { origin, destination, requestedPersons = asked, roadPersons = road, transitPersons = ride, unservedPersons = lost,
                roadSeconds = roadCost, transitSeconds = best?.Cost, perceivedRoadSeconds = perceivedRoad[k], perceivedTransitSeconds = perceivedTransit[k] });
        }
        // Every segment of each running pattern, with the passengers riding over it.
        var loads = transit ? patterns.Where(p => !suspended.Contains(p.Id) && p.Seconds?.Length == p.Stops.Length - 1)
            .SelectMany(p => p.Seconds!.Select((seconds, s) => (object)new { pattern = p.Id, segment = s, passengersPerHour = riders.GetValueOrDefault((p.Id, s)), runningSeconds = seconds, departuresPerHour = p.Frequency * Factor(p.Id) })).ToArray() : [];
        double served = roadPersons + transitPersons;
        return new ModalDay(new { requestedPersons = requested, roadPersons, transitPersons, unservedPersons = unserved, forcedPersons = forced, voluntaryPersons = voluntary, roadVehicles = vehicles,
                roadShare = Road && served > 0 ? roadPersons / served : (double?)null, transitShare = transit && served > 0 ? transitPersons / served : (double?)null, roadActive = Road, transitActive = transit },
            transit ? suspended : [], loads, ods.ToArray(), vehicles, unserved / perCar, forced / perCar, voluntary / perCar);
    }
}

sealed record Event(string Kind, string? LinkId, DateOnly Start, DateOnly? End, double Value, double? BusTimeFactor);

sealed class Arc(int ordinal, string? id, double? length, double? speed, double? capacity)
{
    public int Ordinal { get; } = ordinal;
    public string? Id { get; } = id;
    public double? Length { get; } = length;
    public double? Speed { get; } = speed;
    public double? Capacity { get; } = capacity;
    public double SourceFlow { get; set; }
    public double? SourceSeconds { get; set; }
    public string Tail { get; init; } = "";
    public string Head { get; init; } = "";
    public double? Free => Length is > 0 && Speed is > 0 ? 3.6 * Length / Speed : SourceSeconds;
}

// Stand-in for the transit assignment worker that TransportMethodsService starts as
// `BrasaRix.TransitWorker_GPT <input.json> <result.pending.json>` (BRASARIX_TRANSIT_HYPERPATH_WORKER)
// for the transit-hyperpath and transit-simple methods. It reads a prepared input (model.stops, model.access,
// model.walks, model.transferSeconds, model.demand in passengers, and either frequency model.patterns with stops,
// runSeconds and departuresPerHour or schedule model.runs with calls of stop, arrival and departure seconds)
// and writes the brasarix-transit-result-gpt-v1 result the desktop publishes (with the requested, served and
// unserved passenger totals the study summary reads). In a frequency model each OD pair goes all-or-nothing on
// its least generalized-cost path (access, half-headway wait, ride, transfer, walk, egress, weighted by the first
// user class); common-line waiting and capacity effects are not modelled. In a schedule model each demand row
// leaves its origin at its departure second and goes all-or-nothing on its earliest-arrival path over the runs'
// calls (board at a call's departure, ride, alight at a later call's arrival), within the input's walkingLimits;
// hourlyDemand rows are read from the frequency input it names and spread over its intervals. A policy
// continuation is not followed. A design-version source (nativeSource) is read from the project database as the
// full engine reads it: the saved version of the expected project revision, its patterns running in the period,
// timed by the reviewed segment seconds plus the alighting seconds, joined to zones by the reviewed access and
// walks. --select-stop rebuilds the same graph and sums the report's arc flows boarding and alighting at one
// stop, per line, and on its transfer and walk arcs. --platform-waiting puts each run's boardings at a stop on the
// platform for half the headway before the run leaves (the mean wait of passengers arriving evenly since the
// previous departure there) and writes each stop's waiting count over time.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

string? operation = args.Length == 4 && args[0] is "--select-stop" or "--platform-waiting" ? args[0] : args.Length == 2 && !args[0].StartsWith("--", StringComparison.Ordinal) ? "assign" : null;
if (operation is null)
{
    Console.Error.WriteLine("Usage: <input.json> <result.json>, --select-stop <input.json> <report.json> <stop id> or --platform-waiting <input.json> <report.json> <output.json>.");
    return 3;
}
byte[] bytes = File.ReadAllBytes(args[operation == "assign" ? 0 : 1]);
var input = JsonNode.Parse(bytes)!.AsObject();
var model = input["model"] as JsonObject;
if (model is null && input["nativeSource"] is JsonObject native)
{
    try { model = NativeModel(native, input["demand"]?.AsArray() ?? []); }
    catch (Exception error) when (error is InvalidDataException or InvalidOperationException or SqliteException)
    {
        Console.Error.WriteLine(error.Message);
        return 1;
    }
}
string? mode = model?["mode"]?.GetValue<string>();
if (model is null || mode is not ("frequency" or "schedule") || (operation == "--platform-waiting" && mode != "schedule"))
{
    Console.Error.WriteLine("Prepare a frequency or schedule model first; platform waiting needs a schedule model.");
    return 1;
}
bool schedule = mode == "schedule";
var runs = model["runs"]?.AsArray().Select(r => (Id: r!["id"]!.GetValue<string>(), Calls: r["calls"]!.AsArray().Select(c => (Stop: c!["stop"]!.GetValue<string>(),
    Arrival: (c["arrival"] ?? c["departure"])!.GetValue<double>(), Departure: (c["departure"] ?? c["arrival"])!.GetValue<double>())).ToArray())).ToArray() ?? [];
if (operation == "--platform-waiting")
{
    // Each stop's departures; boardings of a run wait there from half the headway before it leaves until it leaves.
    var report = JsonNode.Parse(File.ReadAllBytes(args[2]))!["result"]!;
    var arcFlows = report["linkFlows"]!.AsArray().Select(f => f!.GetValue<double>()).ToArray();
    var callsOf = runs.ToDictionary(r => r.Id, r => r.Calls, StringComparer.Ordinal);
    var departures = runs.SelectMany(r => r.Calls.SkipLast(1)).GroupBy(c => c.Stop, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Select(c => c.Departure).Order().ToArray(), StringComparer.Ordinal);
    var changes = new List<(string Stop, double Time, double Change)>();
    foreach (var reference in report["references"]!.AsArray().Where(r => r!["measure"]?.GetValue<string>() == "embark_flow"))
    {
        double passengers = arcFlows[reference!["arc"]!.GetValue<int>()];
        if (passengers <= 0 || !callsOf.TryGetValue(reference["run"]!.GetValue<string>(), out var calls)) continue;
        var call = calls[reference["stop"]!.GetValue<int>()];
        double[] times = departures[call.Stop];
        double previous = times.LastOrDefault(t => t < call.Departure, double.NaN), next = times.FirstOrDefault(t => t > call.Departure, double.NaN);
        double headway = double.IsFinite(previous) ? call.Departure - previous : double.IsFinite(next) ? next - call.Departure : 0;
        changes.Add((call.Stop, call.Departure - headway / 2, passengers));
        changes.Add((call.Stop, call.Departure, -passengers));
    }
    var waiting = new JsonObject
    {
        ["schema"] = "brasarix-platform-waiting/1", ["available"] = true, ["method"] = "half-headway wait of each run's boardings",
        ["stops"] = new JsonArray(changes.GroupBy(c => c.Stop, StringComparer.Ordinal).Select(stop =>
        {
            double count = 0;
            var events = stop.GroupBy(c => c.Time).OrderBy(g => g.Key).Select(g => (JsonNode?)new JsonArray(g.Key, count = Math.Max(0, count + g.Sum(c => c.Change))));
            return (JsonNode?)new JsonObject { ["stopId"] = stop.Key, ["events"] = new JsonArray(events.ToArray()) };
        }).ToArray())
    };
    File.WriteAllText(args[3], waiting.ToJsonString());
    return 0;
}
var user = model["users"]?.AsArray().FirstOrDefault() ?? input["users"]?.AsArray().FirstOrDefault();
double Weight(string name) => user?[name]?.GetValue<double>() ?? 1;
double waitWeight = Weight("waitingWeight"), rideWeight = Weight("ridingWeight"), walkWeight = Weight("walkingWeight");
double transfer = model["transferSeconds"]?.GetValue<double>() ?? 0;
// Schedule walking limits: longer access, egress or stop-to-stop walks are not offered.
double accessLimit = input["walkingLimits"]?["accessEgressSeconds"]?.GetValue<double>() ?? double.PositiveInfinity;
double walkLimit = input["walkingLimits"]?["transferSeconds"]?.GetValue<double>() ?? double.PositiveInfinity;
string[] stops = model["stops"]!.AsArray().Select(s => s!["id"]!.GetValue<string>())
    .Concat(runs.SelectMany(r => r.Calls.Select(c => c.Stop))).Distinct(StringComparer.Ordinal).ToArray();
var stopIndex = stops.Select((s, i) => (s, i)).ToDictionary(x => x.s, x => x.i, StringComparer.Ordinal);
var access = model["access"]?.AsArray().Select(a => (Zone: a!["zone"]!.GetValue<string>(), Stop: a["stop"]!.GetValue<string>(),
    In: a["accessSeconds"]?.GetValue<double>() ?? double.PositiveInfinity, Out: a["egressSeconds"]?.GetValue<double>() ?? double.PositiveInfinity)).ToArray() ?? [];
var demand = model["demand"]!.AsArray().Select(d => (Origin: d!["origin"]!.GetValue<string>(), Destination: d["destination"]!.GetValue<string>(),
    Passengers: d["passengers"]?.GetValue<double>() ?? d["passengersPerHour"]?.GetValue<double>() ?? 0, Departure: schedule ? d["departure"]?.GetValue<double>() ?? 0 : 0)).ToArray();
if (input["hourlyDemand"] is JsonObject hourly)
{
    // The frequency input's hourly rates, each interval's share leaving at the interval's midpoint.
    int from = hourly["start"]!.GetValue<int>(), to = hourly["end"]!.GetValue<int>(), step = hourly["intervalSeconds"]!.GetValue<int>();
    var rates = JsonNode.Parse(File.ReadAllBytes(Path.Combine(hourly["projectDirectory"]!.GetValue<string>(), hourly["inputPath"]!.GetValue<string>())))!["model"]!["demand"]!.AsArray();
    demand = rates.Where(d => d!["passengers"]!.GetValue<double>() > 0).SelectMany(d => Enumerable.Range(0, (to - from + step - 1) / step).Select(k =>
    {
        int begin = from + k * step, length = Math.Min(step, to - begin);
        return (d!["origin"]!.GetValue<string>(), d["destination"]!.GetValue<string>(), d["passengers"]!.GetValue<double>() * length / 3600, begin + length / 2.0);
    })).ToArray();
}
string[] zones = access.Select(a => a.Zone).Concat(demand.SelectMany(d => new[] { d.Origin, d.Destination })).Distinct(StringComparer.Ordinal).ToArray();

// Nodes: each stop has a boarding side and an arrival side; zones have an origin and a destination node.
int S = stops.Length, nodes = 2 * S + 2 * zones.Length;
int BoardSide(int s) => s;
int ArriveSide(int s) => S + s;
int Origin(int z) => 2 * S + z;
int Destination(int z) => 2 * S + zones.Length + z;
var arcs = new List<Arc>();
var zoneIndex = zones.Select((z, i) => (z, i)).ToDictionary(x => x.z, x => x.i, StringComparer.Ordinal);
foreach (var a in access.Where(a => stopIndex.ContainsKey(a.Stop)))
{
    if (double.IsFinite(a.In) && a.In <= accessLimit) arcs.Add(new(Origin(zoneIndex[a.Zone]), BoardSide(stopIndex[a.Stop]), a.In, walkWeight * a.In, null, -1, "access"));
    if (double.IsFinite(a.Out) && a.Out <= accessLimit) arcs.Add(new(ArriveSide(stopIndex[a.Stop]), Destination(zoneIndex[a.Zone]), a.Out, walkWeight * a.Out, null, -1, "egress"));
}
for (int s = 0; s < S; s++) arcs.Add(new(ArriveSide(s), BoardSide(s), transfer, walkWeight * transfer, null, -1, "transfer"));
foreach (var w in model["walks"]?.AsArray() ?? [])
{
    string from = (w!["from"] ?? w["fromStop"])!.GetValue<string>(), to = (w["to"] ?? w["toStop"])!.GetValue<string>();
    double seconds = w["seconds"]!.GetValue<double>();
    if (stopIndex.TryGetValue(from, out int f) && stopIndex.TryGetValue(to, out int t) && seconds <= walkLimit)
    {
        arcs.Add(new(ArriveSide(f), BoardSide(t), seconds + transfer, walkWeight * (seconds + transfer), null, -1, "walk"));
        arcs.Add(new(BoardSide(f), BoardSide(t), seconds, walkWeight * seconds, null, -1, "walk"));
        arcs.Add(new(ArriveSide(f), ArriveSide(t), seconds, walkWeight * seconds, null, -1, "walk"));
    }
}
foreach (var p in schedule ? [] : model["patterns"]?.AsArray() ?? [])
{
    string id = p!["id"]!.GetValue<string>();
    string[] sequence = p["stops"]!.AsArray().Select(s => s!.GetValue<string>()).ToArray();
    double[] run = p["runSeconds"]!.AsArray().Select(s => s!.GetValue<double>()).ToArray();
    double perHour = p["departuresPerHour"]?.GetValue<double>() ?? (p["headwaySeconds"]?.GetValue<double>() is double headway ? 3600 / headway : 0);
    if (perHour <= 0 || run.Length != sequence.Length - 1) continue;
    double wait = 1800 / perHour;
    int first = nodes; nodes += sequence.Length;
    for (int i = 0; i < sequence.Length; i++)
    {
        int stop = stopIndex[sequence[i]];
        if (i < sequence.Length - 1) arcs.Add(new(BoardSide(stop), first + i, wait, waitWeight * wait, id, i, "embark_flow"));
        if (i > 0) arcs.Add(new(first + i, ArriveSide(stop), 0, 0, id, i, "alight_flow"));
        if (i > 0) arcs.Add(new(first + i - 1, first + i, run[i - 1], rideWeight * run[i - 1], id, i, "run_flow"));
    }
}
// A schedule run has a node per call: boarding waits for the call's departure, riding reaches the next call's arrival.
foreach (var (id, calls) in schedule ? runs : [])
{
    int first = nodes; nodes += calls.Length;
    for (int i = 0; i < calls.Length; i++)
    {
        int stop = stopIndex[calls[i].Stop];
        if (i < calls.Length - 1) arcs.Add(new(BoardSide(stop), first + i, 0, 0, id, i, "embark_flow", calls[i].Departure));
        if (i > 0) arcs.Add(new(first + i, ArriveSide(stop), 0, 0, id, i, "alight_flow"));
        if (i > 0) arcs.Add(new(first + i - 1, first + i, calls[i].Arrival - calls[i - 1].Departure, 0, id, i, "run_flow", calls[i].Arrival));
    }
}
if (operation == "--select-stop")
{
    // Boardings and alightings at the stop per line, and its transfer and walk flows, from the published arc flows of this input.
    var report = JsonNode.Parse(File.ReadAllBytes(args[2]))!;
    if (!string.Equals(report["inputSha256"]?.GetValue<string>(), Convert.ToHexString(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase))
    {
        Console.Error.WriteLine("The report belongs to another input.");
        return 1;
    }
    var linkFlows = report["result"]!["linkFlows"]!.AsArray().Select(f => f!.GetValue<double>()).ToArray();
    if (linkFlows.Length != arcs.Count || !stopIndex.TryGetValue(args[3], out int selected))
    {
        Console.Error.WriteLine("The stop or the arc flows do not match this input.");
        return 1;
    }
    var indexed = arcs.Select((arc, index) => (arc, index)).ToArray();
    JsonArray Lines(string measure, Func<Arc, bool> at) => new(indexed
        .Where(x => x.arc.Measure == measure && at(x.arc))
        .GroupBy(x => x.arc.Run!, StringComparer.Ordinal)
        .Select(g => (JsonNode?)new JsonObject { ["run"] = g.Key, ["passengers"] = g.Sum(x => linkFlows[x.index]) }).ToArray());
    int StopOf(int node) => node % S;
    var selection = new JsonObject
    {
        ["stopId"] = args[3],
        ["boardings"] = Lines("embark_flow", arc => arc.Tail == BoardSide(selected)),
        ["alightings"] = Lines("alight_flow", arc => arc.Head == ArriveSide(selected)),
        ["connections"] = new JsonArray(indexed
            .Where(x => x.arc.Measure is "transfer" or "walk" && (StopOf(x.arc.Tail) == selected || StopOf(x.arc.Head) == selected))
            .GroupBy(x => (x.arc.Measure, From: stops[StopOf(x.arc.Tail)], To: stops[StopOf(x.arc.Head)]))
            .Select(g => (JsonNode?)new JsonObject { ["kind"] = g.Key.Measure, ["fromStop"] = g.Key.From, ["toStop"] = g.Key.To, ["passengers"] = g.Sum(x => linkFlows[x.index]) }).ToArray())
    };
    Console.Out.Write(selection.ToJsonString());
    return 0;
}
var outgoing = new List<int>[nodes];
for (int n = 0; n < nodes; n++) outgoing[n] = [];
for (int a = 0; a < arcs.Count; a++) outgoing[arcs[a].Tail].Add(a);
// The label is the generalized cost in a frequency model and the clock time in a schedule model.
double Next(Arc arc, double label) => !schedule ? label + arc.Cost : arc.Measure switch
{
    "embark_flow" => label <= arc.At ? arc.At : double.PositiveInfinity,
    "run_flow" => Math.Max(label, arc.At),
    _ => label + arc.Seconds
};
var flows = new double[arcs.Count];
var skims = new JsonArray();
double servedPassengers = 0, unservedPassengers = 0;
foreach (var group in demand.GroupBy(d => (d.Origin, d.Departure)))
{
    int origin = Origin(zoneIndex[group.Key.Origin]);
    var cost = Enumerable.Repeat(double.PositiveInfinity, nodes).ToArray();
    var via = Enumerable.Repeat(-1, nodes).ToArray();
    var queue = new PriorityQueue<int, double>();
    cost[origin] = group.Key.Departure; queue.Enqueue(origin, cost[origin]);
    while (queue.TryDequeue(out int node, out double reached))
    {
        if (reached > cost[node]) continue;
        foreach (int a in outgoing[node])
            if (Next(arcs[a], reached) is var label && label < cost[arcs[a].Head]) { cost[arcs[a].Head] = label; via[arcs[a].Head] = a; queue.Enqueue(arcs[a].Head, label); }
    }
    foreach (var d in group)
    {
        int destination = Destination(zoneIndex[d.Destination]);
        bool served = double.IsFinite(cost[destination]);
        if (served) for (int n = destination; n != origin; n = arcs[via[n]].Tail) flows[via[n]] += d.Passengers;
        if (served) servedPassengers += d.Passengers; else unservedPassengers += d.Passengers;
        skims.Add(new JsonObject
        {
            ["origin"] = d.Origin, ["destination"] = d.Destination, ["originNode"] = origin, ["destinationNode"] = destination,
            ["passengers"] = d.Passengers, ["expectedGeneralizedSeconds"] = served ? cost[destination] - d.Departure : null
        });
    }
}
var references = new JsonArray();
for (int a = 0; a < arcs.Count; a++)
    if (arcs[a].Run is not null) references.Add(new JsonObject { ["arc"] = a, ["stop"] = arcs[a].Stop, ["run"] = arcs[a].Run, ["measure"] = arcs[a].Measure });
var result = new JsonObject
{
    ["schema"] = "brasarix-transit-result-gpt-v1",
    ["inputSha256"] = Convert.ToHexString(SHA256.HashData(bytes)),
    ["assignmentMethod"] = input["assignmentMethod"]?.DeepClone() ?? "shortest-generalized-path",
    ["model"] = model.DeepClone(),
    ["provenance"] = input["provenance"]?.DeepClone(),
    ["journeyAxes"] = new JsonObject
    {
        ["zones"] = new JsonArray(zones.Select(z => (JsonNode?)z).ToArray()),
        ["origins"] = new JsonArray(zones.Select((_, i) => (JsonNode?)Origin(i)).ToArray()),
        ["destinations"] = new JsonArray(zones.Select((_, i) => (JsonNode?)Destination(i)).ToArray())
    },
    ["result"] = new JsonObject
    {
        ["converged"] = true,
        ["method"] = schedule ? "all-or-nothing earliest arrival over the timetable" : "all-or-nothing least generalized cost",
        ["requested"] = servedPassengers + unservedPassengers,
        ["served"] = servedPassengers,
        ["unserved"] = unservedPassengers,
        ["skims"] = skims,
        ["linkFlows"] = new JsonArray(flows.Select(f => (JsonNode?)f).ToArray()),
        ["linkSeconds"] = new JsonArray(arcs.Select(a => (JsonNode?)a.Seconds).ToArray()),
        ["references"] = references
    }
};
File.WriteAllText(args[1], result.ToJsonString());
return 0;

static JsonObject NativeModel(JsonObject native, JsonArray demand)
{
    string project = native["projectPath"]!.GetValue<string>();
    string directory = Directory.Exists(project) ? Path.GetFullPath(project) : Path.GetDirectoryName(Path.GetFullPath(project))!;
    using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "project.sqlite"), Mode = SqliteOpenMode.ReadOnly }.ToString());
    db.Open();
    using var command = db.CreateCommand();
    command.CommandText = "SELECT v.document FROM ms_transit_design_versions v JOIN project_state s ON s.project_id=v.project_id AND s.revision=v.source_revision WHERE v.id=$id AND v.project_id=$p AND v.source_revision=$r";
    command.Parameters.AddWithValue("$id", native["versionId"]!.GetValue<string>());
    command.Parameters.AddWithValue("$p", native["expectedProjectId"]!.GetValue<string>());
    command.Parameters.AddWithValue("$r", native["expectedRevision"]!.GetValue<long>());
    var plan = JsonNode.Parse(command.ExecuteScalar() as string ?? throw new InvalidDataException("The saved design must belong to this exact project and revision."))!["plan"]!;
    string period = native["periodId"]!.GetValue<string>();
    double alight = native["alightSeconds"]?.GetValue<double>() ?? 0;
    var patterns = new JsonArray();
    foreach (var pattern in plan["patterns"]!.AsArray())
    {
        double perHour = pattern!["frequencies"]?[period]?.GetValue<double>() ?? 0;
        if (perHour <= 0) continue;
        string id = pattern["id"]!.GetValue<string>();
        var times = native["times"]!.AsArray().SingleOrDefault(t => t!["patternId"]!.GetValue<string>() == id)
            ?? throw new InvalidDataException("Supply segment times for exactly the active transit patterns.");
        patterns.Add(new JsonObject
        {
            ["id"] = id, ["stops"] = pattern["stopIds"]!.DeepClone(), ["departuresPerHour"] = perHour,
            ["runSeconds"] = new JsonArray(times["segmentSeconds"]!.AsArray().Select(t => (JsonNode?)(t!.GetValue<double>() + alight)).ToArray())
        });
    }
    if (patterns.Count == 0) throw new InvalidDataException("No transit pattern runs in this period.");
    var stops = patterns.SelectMany(p => p!["stops"]!.AsArray().Select(s => s!.GetValue<string>())).Distinct(StringComparer.Ordinal);
    return new JsonObject
    {
        ["mode"] = "frequency", ["transferSeconds"] = 0.0, ["stops"] = new JsonArray(stops.Select(s => (JsonNode?)new JsonObject { ["id"] = s }).ToArray()),
        ["patterns"] = patterns, ["access"] = native["access"]!.DeepClone(), ["walks"] = native["walks"]?.DeepClone() ?? new JsonArray(), ["demand"] = demand.DeepClone()
    };
}

record struct Arc(int Tail, int Head, double Seconds, double Cost, string? Run, int Stop, string Measure, double At = double.NaN);

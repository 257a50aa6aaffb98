// Stand-in for the transit assignment worker that TransportMethodsService starts as
// `BrasaRix.TransitWorker_GPT <input.json> <result.pending.json>` (BRASARIX_TRANSIT_HYPERPATH_WORKER)
// for the transit-hyperpath and transit-simple methods. It reads a prepared frequency input
// (model.stops, model.patterns with stops, runSeconds and departuresPerHour, model.access,
// model.walks, model.transferSeconds, model.demand in passengers) and writes the
// brasarix-transit-result-gpt-v1 result the desktop publishes (with the requested, served and unserved
// passenger totals the study summary reads). Each OD pair goes all-or-nothing on
// its least generalized-cost path (access, half-headway wait, ride, transfer, walk, egress, weighted
// by the first user class); common-line waiting and capacity effects are not modelled. A design-version
// source (nativeSource) is read from the project database as the full engine reads it: the saved version
// of the expected project revision, its patterns running in the period, timed by the reviewed segment
// seconds plus the alighting seconds, joined to zones by the reviewed access and walks. Schedule inputs
// and the --platform-waiting helper are refused. --select-stop rebuilds the same graph and sums the
// report's arc flows boarding and alighting at one stop, per line.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

bool selectStop = args.Length == 4 && args[0] == "--select-stop";
if (!selectStop && (args.Length != 2 || args[0].StartsWith("--", StringComparison.Ordinal)))
{
    Console.Error.WriteLine("This transit worker computes frequency assignments and stop selections only: <input.json> <result.json> or --select-stop <input.json> <report.json> <stop id>.");
    return 3;
}
byte[] bytes = File.ReadAllBytes(args[selectStop ? 1 : 0]);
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
if (model is null || model["mode"]?.GetValue<string>() != "frequency")
{
    Console.Error.WriteLine("Only prepared frequency models can be assigned by this worker; schedule and design-version inputs need the full transit engine.");
    return 1;
}
var user = model["users"]?.AsArray().FirstOrDefault() ?? input["users"]?.AsArray().FirstOrDefault();
double Weight(string name) => user?[name]?.GetValue<double>() ?? 1;
double waitWeight = Weight("waitingWeight"), rideWeight = Weight("ridingWeight"), walkWeight = Weight("walkingWeight");
double transfer = model["transferSeconds"]?.GetValue<double>() ?? 0;
string[] stops = model["stops"]!.AsArray().Select(s => s!["id"]!.GetValue<string>()).ToArray();
var stopIndex = stops.Select((s, i) => (s, i)).ToDictionary(x => x.s, x => x.i, StringComparer.Ordinal);
var access = model["access"]?.AsArray().Select(a => (Zone: a!["zone"]!.GetValue<string>(), Stop: a["stop"]!.GetValue<string>(),
    In: a["accessSeconds"]?.GetValue<double>() ?? double.PositiveInfinity, Out: a["egressSeconds"]?.GetValue<double>() ?? double.PositiveInfinity)).ToArray() ?? [];
var demand = model["demand"]!.AsArray().Select(d => (Origin: d!["origin"]!.GetValue<string>(), Destination: d["destination"]!.GetValue<string>(),
    Passengers: d["passengers"]?.GetValue<double>() ?? d["passengersPerHour"]?.GetValue<double>() ?? 0)).ToArray();
string[] zones = access.Select(a => a.Zone).Concat(demand.SelectMany(d => new[] { d.Origin, d.Destination })).Distinct(StringComparer.Ordinal).ToArray();

// Nodes: each stop has a boarding side and an arrival side; zones have an origin and a destination node.
int S = stops.Length, nodes = 2 * S + 2 * zones.Length;
int BoardSide(int s) => s;
int ArriveSide(int s) => S + s;
int Origin(int z) => 2 * S + z;
int Destination(int z) => 2 * S + zones.Length + z;
var arcs = new List<(int Tail, int Head, double Seconds, double Cost, string? Run, int Stop, string Measure)>();
var zoneIndex = zones.Select((z, i) => (z, i)).ToDictionary(x => x.z, x => x.i, StringComparer.Ordinal);
foreach (var a in access.Where(a => stopIndex.ContainsKey(a.Stop)))
{
    if (double.IsFinite(a.In)) arcs.Add((Origin(zoneIndex[a.Zone]), BoardSide(stopIndex[a.Stop]), a.In, walkWeight * a.In, null, -1, "access"));
    if (double.IsFinite(a.Out)) arcs.Add((ArriveSide(stopIndex[a.Stop]), Destination(zoneIndex[a.Zone]), a.Out, walkWeight * a.Out, null, -1, "egress"));
}
for (int s = 0; s < S; s++) arcs.Add((ArriveSide(s), BoardSide(s), transfer, walkWeight * transfer, null, -1, "transfer"));
foreach (var w in model["walks"]?.AsArray() ?? [])
{
    string from = (w!["from"] ?? w["fromStop"])!.GetValue<string>(), to = (w["to"] ?? w["toStop"])!.GetValue<string>();
    double seconds = w["seconds"]!.GetValue<double>();
    if (stopIndex.TryGetValue(from, out int f) && stopIndex.TryGetValue(to, out int t))
    {
        arcs.Add((ArriveSide(f), BoardSide(t), seconds + transfer, walkWeight * (seconds + transfer), null, -1, "walk"));
        arcs.Add((BoardSide(f), BoardSide(t), seconds, walkWeight * seconds, null, -1, "walk"));
        arcs.Add((ArriveSide(f), ArriveSide(t), seconds, walkWeight * seconds, null, -1, "walk"));
    }
}
foreach (var p in model["patterns"]?.AsArray() ?? [])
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
        if (i < sequence.Length - 1) arcs.Add((BoardSide(stop), first + i, wait, waitWeight * wait, id, i, "embark_flow"));
        if (i > 0) arcs.Add((first + i, ArriveSide(stop), 0, 0, id, i, "alight_flow"));
        if (i > 0) arcs.Add((first + i - 1, first + i, run[i - 1], rideWeight * run[i - 1], id, i, "run_flow"));
    }
}
if (selectStop)
{
    // Boardings and alightings at the stop per line, from the published arc flows of this input.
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
    JsonArray Lines(string measure, Func<(int Tail, int Head, double Seconds, double Cost, string? Run, int Stop, string Measure), bool> at) => new(arcs
        .Select((arc, index) => (arc, index)).Where(x => x.arc.Measure == measure && at(x.arc))
        .GroupBy(x => x.arc.Run!, StringComparer.Ordinal)
        .Select(g => (JsonNode?)new JsonObject { ["run"] = g.Key, ["passengers"] = g.Sum(x => linkFlows[x.index]) }).ToArray());
    var selection = new JsonObject
    {
        ["stopId"] = args[3],
        ["boardings"] = Lines("embark_flow", arc => arc.Tail == BoardSide(selected)),
        ["alightings"] = Lines("alight_flow", arc => arc.Head == ArriveSide(selected)),
        ["connections"] = new JsonArray()
    };
    Console.Out.Write(selection.ToJsonString());
    return 0;
}
var outgoing = new List<int>[nodes];
for (int n = 0; n < nodes; n++) outgoing[n] = [];
for (int a = 0; a < arcs.Count; a++) outgoing[arcs[a].Tail].Add(a);
var flows = new double[arcs.Count];
var skims = new JsonArray();
double servedPassengers = 0, unservedPassengers = 0;
foreach (var group in demand.GroupBy(d => d.Origin, StringComparer.Ordinal))
{
    int origin = Origin(zoneIndex[group.Key]);
    var cost = Enumerable.Repeat(double.PositiveInfinity, nodes).ToArray();
    var via = Enumerable.Repeat(-1, nodes).ToArray();
    var queue = new PriorityQueue<int, double>();
    cost[origin] = 0; queue.Enqueue(origin, 0);
    while (queue.TryDequeue(out int node, out double reached))
    {
        if (reached > cost[node]) continue;
        foreach (int a in outgoing[node])
            if (reached + arcs[a].Cost < cost[arcs[a].Head]) { cost[arcs[a].Head] = reached + arcs[a].Cost; via[arcs[a].Head] = a; queue.Enqueue(arcs[a].Head, cost[arcs[a].Head]); }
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
            ["passengers"] = d.Passengers, ["expectedGeneralizedSeconds"] = served ? cost[destination] : null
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
        ["method"] = "all-or-nothing least generalized cost",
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

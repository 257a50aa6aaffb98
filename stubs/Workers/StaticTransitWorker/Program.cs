// Stand-in for the static transit worker that TransportMethodsService starts as
// `BrasaRix.StaticTransitWorker <input.json> <result.pending.json>` (BRASARIX_STATICTRANSIT_WORKER)
// for the "transit" method. The input names a saved transit design version in "source" (the
// project, its expected id and revision, the period, the reviewed segment times, access and walks)
// and carries "demand" rows in passengers per hour between zones, with optional "users". It builds
// the version's frequency network (NativeTransitImport) and loads the demand with the static
// frequency-based transit assignment stand-in; it writes the snapshot identity and the arc
// passengers per hour of each user class under "assignment".
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.StaticTransitWorker;
using StaticMultimodal.Equilibrium_GPT;

if (args.Length != 2) { Console.Error.WriteLine("usage: <input.json> <result.json>"); return 2; }
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var input = JsonNode.Parse(File.ReadAllBytes(args[0]))!.AsObject();
try
{
    var request = input["source"].Deserialize<NativeTransitRequest>(web) ?? throw new InvalidDataException("Native TPL source required.");
    var snapshot = NativeTransitImport.Load(request);
    var network = snapshot.Network;
    var users = input["users"]?.Deserialize<TransitUser_GPT[]>(web) is { Length: > 0 } given ? given : [new TransitUser_GPT("passengers", 1, 1, 1)];
    var zones = network.Zones.Select((zone, index) => (zone, index)).ToDictionary(x => x.zone, x => x.index, StringComparer.Ordinal);
    var trips = new List<StaticTrip_GPT>();
    double unrouted = 0;
    foreach (var row in input["demand"]?.AsArray() ?? [])
    {
        string origin = row!["origin"]!.GetValue<string>(), destination = row["destination"]!.GetValue<string>();
        double passengers = row["passengersPerHour"]?.GetValue<double>() ?? row["passengers"]?.GetValue<double>() ?? 0;
        if (!double.IsFinite(passengers) || passengers < 0) throw new InvalidDataException("Demand must be finite and non-negative.");
        if (origin == destination || passengers == 0) continue;
        // Zones without reviewed access stay outside the network; their demand is reported unrouted.
        if (!zones.TryGetValue(origin, out int o) || !zones.TryGetValue(destination, out int d)) { unrouted += passengers; continue; }
        trips.Add(new StaticTrip_GPT(row["user"]?.GetValue<string>() ?? users[0].Id, network.Origins[o], network.Destinations[d], passengers));
    }
    var result = new FrequencyTransit_GPT(network, users).Solve_GPT(trips);
    var output = new JsonObject
    {
        ["schema"] = "brasarix-static-transit/1",
        ["snapshot"] = JsonSerializer.SerializeToNode(snapshot with { Network = null! }, web),
        ["zones"] = JsonSerializer.SerializeToNode(network.Zones, web),
        ["runs"] = JsonSerializer.SerializeToNode(network.Runs, web),
        ["assignment"] = new JsonObject
        {
            ["converged"] = result.Converged,
            ["iterations"] = result.Iterations,
            ["flowResidual"] = result.FlowResidual,
            ["conservationError"] = result.ConservationError,
            ["users"] = JsonSerializer.SerializeToNode(users.Select(u => u.Id).ToArray(), web),
            ["passengersPerHour"] = JsonSerializer.SerializeToNode(result.PassengersPerHour, web),
            ["unroutedPassengersPerHour"] = unrouted
        }
    };
    File.WriteAllText(args[1], output.ToJsonString());
    if (!result.Converged) Console.Error.WriteLine($"The transit loading did not converge: a share {result.ConservationError:G3} of the demand reaches no destination.");
    return result.Converged ? 0 : 1;
}
catch (Exception error) when (error is InvalidDataException or InvalidOperationException or JsonException or Microsoft.Data.Sqlite.SqliteException)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}

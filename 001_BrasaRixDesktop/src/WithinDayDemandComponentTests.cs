/*
 * Checks how demand components turn hourly origin–destination rates into per-interval vehicle
 * releases, and how the simulation kernel uses them. RunAsync builds the three-component plan from
 * Plan and queries DemandComponentReleases over five-minute intervals. It then runs
 * WithinDaySubnetworkSimulation once per calculation method and writes the JSON results under
 * parent. Each passed assertion increments the shared checks counter, and the first failure throws
 * InvalidDataException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class WithinDayDemandComponentTests {
    internal static Task RunAsync(string parent) {
        Directory.CreateDirectory(parent);
        int checks = 0;
        JsonObject plan = Plan();
        // The 43 boundaries from 0 to 12600 s give 42 intervals. Indices 0–35 cover the 10800 s
        // period at 12 per hour, and 36–41 lie past endSeconds.
        double[] collection = Enumerable.Range(0, 43).Select(k => k * 300.0).ToArray();
        DemandComponentReleases releases = new(plan, collection);
        for (int window = 0; window < 3; window++)
            for (int c = 0; c < 3; c++) {
                // Component hour(c+1) carries (c+1)×100 veh/h and is active only in hour c. For
                // example, hour2 must release 200 vehicles across intervals 12–23 and none
                // elsewhere.
                Check(Enumerable.Range(window * 12, 12).Sum(k => releases.Visit(plan["visits"]![c]!, k)),
                    c == window ? (c + 1) * 100 : 0, "Independent hourly OD gates");
            }
        for (int window = 0; window < 3; window++) {
            Check(Enumerable.Range(window * 12, 12).Sum(k => releases.Origin("A", 600, k)),
                (window + 1) * 100, "DNL component origin releases");
        }
        Check(Enumerable.Range(36, 6).Sum(k => releases.Origin("A", 600, k)), 0, "No clearance releases");
        // This one interval straddles 08:00 at 3600 s. hour1 gives 100 s × 100/3600 = 2.78
        // vehicles before the boundary, and hour2 gives 100 s × 200/3600 = 5.56 after it.
        DemandComponentReleases crossing = new(plan, [3500, 3700]);
        Check(crossing.Visit(plan["visits"]![0]!, 0), 5.0 / 1.8, "First profile crossing");
        Check(crossing.Visit(plan["visits"]![1]!, 0), 10.0 / 1.8, "Second profile crossing");
        // With hour2 left out, the origin total over all intervals must be 100 + 300 = 400.
        plan["componentIds"] = new JsonArray("hour1", "hour3");
        DemandComponentReleases filtered = new(plan, collection);
        Check(Enumerable.Range(0, 42).Sum(k => filtered.Origin("A", 600, k)), 400, "Exclusion before aggregation");
        plan["componentIds"] = new JsonArray("unknown");
        // The Exception thrown after a successful construction is not an InvalidDataException, so
        // it escapes the catch and ends the run. Only rejection counts as a check.
        try { _ = new DemandComponentReleases(plan, collection); throw new Exception("Unknown component accepted"); }
        catch (InvalidDataException) { checks++; }
        JsonArray full = new();
        foreach (string method in new[] { "dnl", "tre", "due" }) {
            JsonObject execution = Plan();
            execution["calculationMethod"] = method;
            if (method == "tre") execution["physicalLoadingOnly"] = true;
            JsonObject result = WithinDaySubnetworkSimulation.Run(execution, CancellationToken.None);
            Check(result["summary"]!["totalDemand"]!.GetValue<double>(), 600, method + " full kernel demand");
            // If the summary has no physicalResidual, the value defaults to 1 and fails the 1e-6
            // bound.
            Ensure((result["summary"]!["physicalResidual"]?.GetValue<double>() ?? 1) < 1e-6, method + " physical conservation");
            File.WriteAllText(Path.Combine(parent, "component-" + method + ".json"), result.ToJsonString());
            full.Add(new JsonObject { ["method"] = method, ["totalVehicles"] = 600 });
        }
        JsonObject dnl = Plan(); dnl["calculationMethod"] = "dnl"; dnl["componentIds"] = new JsonArray("hour2");
        JsonObject filteredResult = WithinDaySubnetworkSimulation.Run(dnl, CancellationToken.None);
        Check(filteredResult["summary"]!["totalDemand"]!.GetValue<double>(), 200, "Filtered DNL full kernel");
        // Without component sections, and with no componentId on the visit, 600 veh/h over three
        // hours must total 1800 vehicles.
        JsonObject legacy = Plan(); legacy.Remove("demandComponents"); legacy.Remove("componentStaticRouting");
        legacy["visits"] = new JsonArray(new JsonObject { ["origin"] = "A", ["destination"] = "D", ["vehiclesPerHour"] = 600.0 });
        DemandComponentReleases compatibility = new(legacy, collection);
        Check(Enumerable.Range(0, 42).Sum(k => compatibility.Visit(legacy["visits"]![0]!, k)), 1800, "Legacy uniform compatibility");
        File.WriteAllText(Path.Combine(parent, "dynamic-component-acceptance.json"), JsonSerializer.Serialize(new { passed = true, checks, fullKernelResults = full }));
        Console.WriteLine($"Dynamic component demand: {checks} checks passed.");
        return Task.CompletedTask;
        // Check uses an absolute tolerance of 1e-7 and adds the actual value to the failure text.
        void Ensure(bool ok, string text) { if (!ok) throw new InvalidDataException(text); checks++; }
        void Check(double actual, double expected, string text) => Ensure(Math.Abs(actual - expected) < 1e-7, text + ": " + actual);
    }

    /// <summary>
    /// The value is 1.0 only at index hour. Profile(1) therefore activates the step ending 08:00,
    /// which is 07:00–08:00 from startTimeSeconds 25200.
    /// </summary>
    internal static JsonObject Profile(int hour) => new() {
        ["end_time"] = new JsonArray("07:00:00", "08:00:00", "09:00:00", "10:00:00", "11:00:00"),
        ["end_value"] = new JsonArray(Enumerable.Range(0, 5).Select(i => (JsonNode)JsonValue.Create(i == hour ? 1.0 : 0.0)).ToArray())
    };
    /// <summary>
    /// Component hourN gets Profile(N), an A→D visit at N×100 veh/h, and matching movements and
    /// terminal rates. The aggregate staticRouting and the link's staticVehiclesPerHour equal their
    /// 600 veh/h sum.
    /// </summary>
    internal static JsonObject Plan() {
        JsonArray components = new(), visits = new(), routing = new();
        for (int i = 1; i <= 3; i++) {
            string id = "hour" + i; double value = i * 100;
            components.Add(new JsonObject { ["id"] = id, ["profile"] = Profile(i) });
            visits.Add(new JsonObject { ["componentId"] = id, ["origin"] = "A", ["destination"] = "D", ["vehiclesPerHour"] = value });
            routing.Add(new JsonObject { ["componentId"] = id, ["staticRouting"] = new JsonObject{["movements"]=new JsonArray(new JsonObject{["incoming"]=-1,["outgoing"]=0,["vehiclesPerHour"]=value},new JsonObject{["incoming"]=0,["outgoing"]=-1,["vehiclesPerHour"]=value})},
                ["staticTerminalRates"] = new JsonArray(new JsonObject{["node"]="A",["originVehiclesPerHour"]=value,["destinationVehiclesPerHour"]=0.0},new JsonObject{["node"]="D",["originVehiclesPerHour"]=0.0,["destinationVehiclesPerHour"]=value}) });
        }
        return new JsonObject {
            ["sourceRevision"] = 1L, ["sourceStaticRunId"] = "fixture", ["sourceKey"] = "fixture",
            ["startTimeSeconds"] = 25200.0, ["startSeconds"] = 0.0, ["endSeconds"] = 10800.0, ["periodSeconds"] = 10800.0,
            ["demandComponents"] = components, ["visits"] = visits, ["componentStaticRouting"] = routing,
            ["network"] = new JsonObject {["links"] = new JsonArray(new JsonObject { ["id"]="ad", ["tail"]="A", ["head"]="D", ["sourceOrdinal"]=0, ["leng"]=100.0, ["sped"]=36.0, ["capa"]=5000.0, ["staticVehiclesPerHour"]=600.0 })},
            ["staticRouting"] = new JsonObject{ ["schema"]="brasarix.static-dnl-movements/1", ["units"]="vehicles/hour",
                ["movements"]=new JsonArray(new JsonObject{["incoming"]=-1,["outgoing"]=0,["vehiclesPerHour"]=600.0},new JsonObject{["incoming"]=0,["outgoing"]=-1,["vehiclesPerHour"]=600.0}) }
        };
    }
}

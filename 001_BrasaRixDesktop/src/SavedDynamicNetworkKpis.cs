/*
 * Computes network-wide indicators for a saved dynamic run and caches them in a network-kpis.json
 * file next to the run's output. Read takes a lock per project and run id, then ReadCore runs.
 * ReadCore returns the cached result when its source hash matches the run's recorded output hash.
 * Otherwise it rehashes both files, measures every road's entry and exit curves, combines them
 * with summary totals, and writes the cache. Select turns the result into a catalog or a metrics
 * reply. ReadNativeEvidence builds the same road curves plus origin curves and a piecewise-linear
 * cumulative curve, without cache or lock.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>Returns current saved-run indicators by reducing the retained GLTM curves natively.</summary>
internal static class SavedDynamicNetworkKpis
{
    /// <summary>
    /// Holds one lock object per "project|runId" key. Entries are never removed, so the dictionary
    /// grows with each distinct run read.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new();

    internal static JsonElement Read(string project, JsonElement run, string command)
    {
        // Serializing calls for the same run keeps two concurrent misses from recomputing and
        // writing the same cache file together.
        lock (Gates.GetOrAdd(project + "|" + run.GetProperty("id").GetString(), _ => new object())) return ReadCore(project, run, command);
    }

    private static JsonElement ReadCore(string project, JsonElement run, string command)
    {
        var output = TransitSimulationService_GPT.Contained_GPT(project, run.GetProperty("output").GetProperty("path").GetString()!);
        var input = TransitSimulationService_GPT.Contained_GPT(project, run.GetProperty("input").GetProperty("path").GetString()!);
        var cache = Path.Combine(Path.GetDirectoryName(output)!, "network-kpis.json");
        var outputHash = run.GetProperty("output").GetProperty("sha256").GetString();
        if (File.Exists(cache))
        {
            var cached = ResultBlob.Read(cache, 268435456L);
            // A hit trusts the stored source hash and does not rehash the files. A cache written
            // for different output bytes counts as a miss.
            if (cached.GetProperty("source").GetString() == outputHash) return Select(cached, command);
        }
        // Hash returns lowercase hex and this comparison is ordinal, so a recorded hash in
        // uppercase would always fail here. Hash also throws on empty or oversized files.
        if (SavedSimulationFiles.Hash(output) != outputHash || SavedSimulationFiles.Hash(input) != run.GetProperty("input").GetProperty("sha256").GetString())
            throw new InvalidDataException("The saved simulation changed.");
        using var activity = SimulationActivity.Begin("Loading saved network indicators");
        activity.Note("Reading retained GLTM curves and publishing network aggregates.");
        var data = ResultBlob.Read(output, 268435456L);
        // Nothing is cached for this case, so every later call repeats the rehashing and the read.
        if (!NativeGltmArchive.IsNative(data)) return JsonSerializer.SerializeToElement(new { available = false, reason = "Network indicators are unavailable in this historical result." });
        var network = JsonNode.Parse(File.ReadAllText(input))!.AsObject();
        using var reader = new NativeGltmArchive.Reader(data.GetProperty("nativeCurves"), project);
        var links = network["network"]!["links"]!.AsArray().ToDictionary(l => l!["id"]!.ToString(), l => l!);
        var arcs = new List<DynamicPerformance.Arc>();
        foreach (var value in reader.Roads)
        {
            var link = links[value.GetProperty("id").GetString()!];
            var index = value.GetProperty("linkIndex").GetInt32();
            // Both lengths are divided by 1000 (2500 becomes 2.5). The entry and exit curves come
            // from the road's linkIndex in the archive.
            var road = new DynamicPerformance.Road(value.GetProperty("id").GetString()!, link["sourceOrdinal"]!.GetValue<int>(), link["tail"]!.ToString(), link["head"]!.ToString(), link["leng"]!.GetValue<double>() / 1000d, value.GetProperty("numericalLengthMetres").GetDouble() / 1000d, value.GetProperty("freeRunningTimeSeconds").GetDouble(), link["capa"]!.GetValue<double>(), Curve(reader.Entry(index)), Curve(reader.Exit(index)));
            arcs.Add(DynamicPerformance.Measure(road, reader.Start, reader.End));
        }
        JsonElement summary = data.GetProperty("summary");
        // A missing or non-numeric summary key counts as 0.
        double Number(string key) { return summary.TryGetProperty(key, out var value) && value.TryGetDouble(out var number) ? number : 0d; }
        double hours = arcs.Sum(a => a.CompletedCohortHours), km = arcs.Sum(a => a.VehicleKm);
        // For example, totalDemand 1000 and remainingAtOrigins 120 give admitted 880. Speed is
        // vehicle-km over completed cohort hours: 500 km over 10 h gives 50. It is null when the
        // hours are zero.
        var saved = new JsonObject { ["startSeconds"]=reader.Start, ["endSeconds"]=reader.End, ["requested"]=Number("totalDemand"), ["admitted"]=Number("totalDemand") - Number("remainingAtOrigins"), ["arrived"]=Number("completedVolume"), ["vehicles"]=Number("remainingInNetwork"), ["waiting"]=Number("remainingAtOrigins"), ["vehicleHours"]=arcs.Sum(a=>a.VehicleHours), ["vehicleKm"]=km, ["delayHours"]=arcs.Sum(a=>a.DelayHours), ["speedKph"]=hours>0 ? km/hours : null, ["residual"]=Number("conservationResidualVehicles") };
        // Compute receives the partly built object, so it sees every key set above it but not
        // "available".
        saved["networkPerformance"] = JsonSerializer.SerializeToNode(DynamicNetworkPerformance.Compute(saved, arcs));
        saved["available"] = true;
        // originSeconds falls back to 0 when the input has no startTimeSeconds.
        var kpis = JsonSerializer.SerializeToElement(new { source = outputHash, metrics = saved, originSeconds = network["startTimeSeconds"]?.GetValue<double>() ?? 0d });
        ResultBlob.Write(cache, kpis);
        activity.Complete("Saved network indicators ready");
        return Select(kpis, command);
    }

    private static DynamicPerformance.Curve Curve(NativeGltmArchive.Curve curve)
    {
        // curve.All() is read as alternating time and value pairs. [0,0,60,12] gives t=[0,60] and
        // c=[0,12]. A trailing odd element is dropped by the integer division.
        var values = curve.All(); var t = new double[values.Length / 2]; var c = new double[t.Length];
        for (var i = 0; i < t.Length; i++) { t[i] = values[2*i]; c[i] = values[2*i+1]; }
        return new DynamicPerformance.Curve(t, c);
    }

    /// <summary>
    /// The catalog command gets fixed settings and an empty kpis list. Every other command gets a
    /// clone of metrics, which is detached from the source document.
    /// </summary>
    private static JsonElement Select(JsonElement saved, string command) => command == "dynamic_kpi_catalog" ? JsonSerializer.SerializeToElement(new { available = true, indicatorsAvailable = true, historyPoints = 60, minimumAgeSeconds = 5, originSeconds = saved.GetProperty("originSeconds"), kpis = Array.Empty<object>() }) : saved.GetProperty("metrics").Clone();

    /// <summary>
    /// Unlike ReadCore, this skips the hash checks and the IsNative test, so an output without
    /// nativeCurves throws at GetProperty.
    /// </summary>
    internal static DynamicPerformance.Evidence ReadNativeEvidence(string projectDirectory, JsonElement run)
    {
        var data = ResultBlob.Read(TransitSimulationService_GPT.Contained_GPT(projectDirectory, run.GetProperty("output").GetProperty("path").GetString()!), 268435456L);
        using var input = JsonDocument.Parse(File.ReadAllText(TransitSimulationService_GPT.Contained_GPT(projectDirectory, run.GetProperty("input").GetProperty("path").GetString()!)));
        using var reader = new NativeGltmArchive.Reader(data.GetProperty("nativeCurves"), projectDirectory);
        var network = JsonNode.Parse(input.RootElement.GetRawText())!.AsObject();
        var links = network["network"]!["links"]!.AsArray().ToDictionary(l => l!["id"]!.ToString(), l => l!);
        var roads = reader.Roads.Select(value => {
            var id = value.GetProperty("id").GetString()!;
            var link = links[id];
            var index = value.GetProperty("linkIndex").GetInt32();
            return new DynamicPerformance.Road(id, link["sourceOrdinal"]!.GetValue<int>(), link["tail"]!.ToString(), link["head"]!.ToString(), link["leng"]!.GetValue<double>()/1000d, value.GetProperty("numericalLengthMetres").GetDouble()/1000d, value.GetProperty("freeRunningTimeSeconds").GetDouble(), link["capa"]!.GetValue<double>(), Curve(reader.Entry(index)), Curve(reader.Exit(index)));
        }).ToArray();
        var origins = reader.Origins.Select(o => new DynamicPerformance.Origin(o.GetProperty("node").GetString()!, Curve(reader.Curves[o.GetProperty("departures").GetInt32()]), Curve(reader.Curves[o.GetProperty("admissions").GetInt32()]))).ToList();
        // Maps each time to the summed change in slope at that instant. Add accumulates, so
        // changes from different roads at the same time merge.
        var changes = new SortedDictionary<double, double>();
        void Add(double t, double slope) => changes[t] = changes.GetValueOrDefault(t) + slope;
        foreach (var road in roads)
        {
            var turns = reader.Turns[road.Id];
            if (!turns.Any(p => p.GetProperty("choices").EnumerateArray().Any(c => c.GetProperty("arc").GetString() == "")))
                continue;
            // The breakpoints are the exit curve's times, the turn record times and the run end,
            // deduplicated and sorted.
            var times = road.Exit.Times.Concat(turns.Select(p => p.GetProperty("time").GetDouble())).Append(reader.End).Distinct().Order().ToArray();
            var previous = 0.0;
            for (var i = 0; i < times.Length - 1; i++)
            {
                var terminal = NativeGltmArchive.Reader.Choices(turns, times[i]).Where(c => c.GetProperty("arc").GetString() == "").Sum(c => c.GetProperty("share").GetDouble());
                // Each interval's rate is the exit curve's slope times the summed share of the
                // selected choices at the interval start. A rise of 30 over 60 s at share 0.5
                // gives 0.25 per second. Only the change from the previous rate is stored.
                var rate = (road.Exit.Value(times[i + 1]) - road.Exit.Value(times[i])) / (times[i + 1] - times[i]) * terminal;
                Add(times[i], rate - previous);
                previous = rate;
            }
            // Brings this road's contribution back to zero slope after the run end.
            Add(reader.End, -previous);
        }
        var policyClock = reader.Descriptor.GetProperty("routing").GetProperty("policyClock").EnumerateArray().Select(t => t.GetDouble()).ToArray();
        var releases = new DemandComponentReleases(network, policyClock);
        // Only visits whose origin equals their destination are used, grouped by origin.
        if (network["visits"] is JsonArray visits)
            foreach (var group in visits.Where(v => v!["origin"]!.ToString() == v["destination"]!.ToString()).GroupBy(v => v!["origin"]!.ToString()))
            {
                var counts = new double[policyClock.Length];
                var previous = 0.0;
                for (var i = 0; i < policyClock.Length - 1; i++)
                {
                    // Here rate is volume per clock interval, accumulated into counts. The slope
                    // divides it by the interval length, so 30 over 600 s gives 0.05.
                    var rate = group.Sum(v => releases.Visit(v!, i)); counts[i + 1] = counts[i] + rate;
                    var slope = rate / (policyClock[i + 1] - policyClock[i]); Add(policyClock[i], slope - previous); previous = slope;
                }
                Add(reader.End, -previous);
                var curve = new DynamicPerformance.Curve(policyClock, counts);
                // The same curve serves as both departures and admissions, under an id prefixed
                // "local:".
                origins.Add(new DynamicPerformance.Origin("local:" + group.Key, curve, curve));
            }
        var bounds = changes.Keys.ToArray(); var second = new double[bounds.Length]; var slopeValue = 0.0;
        // Integrates the piecewise-constant slope, updating the slope after each point. Changes
        // {0:+0.5, 60:-0.5} give second=[0,30]. With no changes, the curve is empty.
        for (var i = 0; i < bounds.Length; i++) { if (i > 0) second[i] = second[i-1] + slopeValue * (bounds[i] - bounds[i-1]); slopeValue += changes[bounds[i]]; }
        return new DynamicPerformance.Evidence(roads, origins.ToArray(), new DynamicPerformance.Curve(bounds, second), reader.End);
    }
}

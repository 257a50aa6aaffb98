/*
 * Runs a lane-level microscopic simulation of a subnetwork described by a JSON plan and returns a
 * JSON summary of vehicle counts and performance. It builds one lane segment per link lane and
 * connects lanes between links, keeping only signal-listed movements on regulated links. It then
 * creates timed departures, either by spreading fractional boundary volumes over clock bins or
 * from a native source. Each departure gets a random route from turn shares, waits in a per-link
 * queue, and enters the simulator when a lane accepts it, with the simulator stepping 0.1 s up to
 * endSeconds. Progress, trajectory, terminal-count and performance observers are fed during the
 * loop, and the counts are split around startSeconds so the window can be checked for
 * conservation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

static class MicroscopicSubnetworkSimulation
{
    /// <summary>
    /// Passes no trajectory writer and no project directory, and sends progress to the current
    /// activity through SimulateNative.
    /// </summary>
    internal static JsonObject Simulate(JsonObject plan) => SimulateWithTrajectories(plan, null);

    internal static JsonObject SimulateWithTrajectories(JsonObject plan, MicroscopicTrajectories.Writer? trajectories) =>
        SimulateNative(plan, trajectories, null);

    /// <summary>
    /// The progress callback is skipped when SimulationActivity.Current is null.
    /// </summary>
    internal static JsonObject SimulateNative(
        JsonObject plan,
        MicroscopicTrajectories.Writer? trajectories,
        string? projectDirectory) =>
        SimulateCore(
            plan,
            trajectories,
            projectDirectory,
            sample => SimulationActivity.Current?.Update(sample));

    /// <summary>
    /// Same run as SimulateNative, except that each progress sample goes to
    /// SimulationProgressProtocol.Write.
    /// </summary>
    internal static JsonObject SimulateWorker(
        JsonObject plan,
        MicroscopicTrajectories.Writer? trajectories,
        string? projectDirectory) =>
        SimulateCore(
            plan,
            trajectories,
            projectDirectory,
            BrasaRix.SimulationMonitoring.SimulationProgressProtocol.Write);

    static JsonObject SimulateCore(
        JsonObject plan,
        MicroscopicTrajectories.Writer? trajectories,
        string? projectDirectory,
        System.Action<BrasaRix.SimulationMonitoring.SimulationProgressSample> progress)
    {
        // The native source exists only when the plan has a nativeSource entry, and the using
        // disposes it when the method returns. When present it supplies the departures, travel
        // times and turn choices.
        using var nativeSource = plan["nativeSource"] == null
            ? null
            : new NativeGltmMicro.Source(plan, projectDirectory);
        var links = plan["network"]["links"].AsArray();
        var clock = Numbers(plan["clock"]);
        // Clock entries are bin boundaries, so [0, 300, 600] gives 2 bins.
        var bins = clock.Length - 1;
        var movementSignals = MicroscopicMovementSignals.Read(plan["movementSignals"]);
        var movementGates = movementSignals?.Gates();
        // Collects (from link, from lane, to link) triples from all controllers. These triples
        // prune connections on regulated links.
        var allowedMovements = movementSignals == null ? null : movementSignals.Controllers
            .SelectMany(static controller => controller.Movements)
            .Select(static movement => (movement.FromLinkIndex, movement.FromLane, movement.ToLinkIndex))
            .ToHashSet();
        var lanes = new List<MicroscopicSimulation.LaneSegment>();
        var connections = new List<MicroscopicSimulation.LaneConnection>();
        for (var i = 0; i < links.Count; i++)
        {
            var link = links[i]!;
            for (var lane = 0; lane < link["lanes"]!.GetValue<int>(); lane++)
            {
                // Lane ids are "link:lane". Dividing by 3.6 turns km/h into m/s, so 50 gives
                // 13.89.
                lanes.Add(new($"{i}:{lane}", i.ToString(System.Globalization.CultureInfo.InvariantCulture), lane,
                    link["leng"].GetValue<double>(), link["sped"].GetValue<double>() / 3.6));
            }
        }
        for (var from = 0; from < links.Count; from++)
        {
            var regulated = movementGates?.ContainsKey(from.ToString(System.Globalization.CultureInfo.InvariantCulture)) == true;
            foreach (var to in BrasaRix.Desktop.MicroscopicMovementSignals.Targets(plan, from))
            for (var fromLane = 0; fromLane < links[from]!["lanes"].GetValue<int>(); fromLane++)
            {
                // A regulated link gets a lane connection only for listed movements. An
                // unregulated link connects every from lane to every lane of each target.
                if (regulated && !allowedMovements!.Contains((from, fromLane, to))) { continue; }
                for (var toLane = 0; toLane < links[to]!["lanes"].GetValue<int>(); toLane++)
                {
                    connections.Add(new($"{from}:{fromLane}", $"{to}:{toLane}"));
                }
            }
        }
        var simulator = new MicroscopicSimulation.HighPerformance.CompactTimeStepSimulator(
            new(lanes, connections),
            0.1,
            new() { EnableParallelLaneUpdates = false, DirectSignalGates_GPT = movementGates });
        var departures = new List<(double Time, int Zone, int Order)>();
        var order = 0;
        // Holds one per-bin volume array per link. It is left empty when the native source
        // generates the departures.
        var boundary = nativeSource == null
            ? Enumerable.Range(0, links.Count).Select(j => Numbers(plan["boundaryVolumes"][j])).ToArray()
            : [];
        // A single remainder carries across all bins and links, taken bin by bin and then road by
        // road. From carry 0.4 and volume 1.8, count is floor(2.2)=2, departures fall at fractions
        // 0.33 and 0.89 of the bin, and carry becomes 0.2.
        var carry = 0.0;
        if (nativeSource == null)
        for (var b = 0; b < bins; b++)
        for (var j = 0; j < links.Count; j++)
        {
            var volume = boundary[j][b];
            var before = carry;
            var count = (int)Math.Floor(before + volume + 1e-9);
            for (var n = 1; n <= count; n++)
            {
                // With zero volume, any departure released by carry alone is placed at the end of
                // the bin.
                var fraction = volume > 0 ? (n - before) / volume : 1;
                departures.Add((clock[b] + Math.Clamp(fraction, 0, 1) * (clock[b + 1] - clock[b]), j, order++));
            }
            carry = Math.Max(0, before + volume - count);
        }
        // Ties on time keep generation order, so equal-time departures enter queues in a stable
        // sequence.
        departures.Sort((a, b) => a.Time != b.Time ? a.Time.CompareTo(b.Time) : a.Order.CompareTo(b.Order));
        var queues = Enumerable.Range(0, links.Count).Select(_ => new Queue<MicroscopicSimulation.VehicleState>()).ToArray();
        var clockTimer = System.Diagnostics.Stopwatch.StartNew();
        var start = plan["startSeconds"].GetValue<double>();
        var end = plan["endSeconds"].GetValue<double>();
        if (nativeSource != null)
            departures = NativeGltmMicro.Departures(plan, end);
        MicroscopicSubnetworks.ValidateInterval(start, end, clock[^1]);
        // Departures later than endSeconds are dropped, with a small tolerance.
        departures = departures.Where(d => d.Time <= end + 1e-8).ToList();
        // Only departures strictly after startSeconds count as scheduled for the window. Earlier
        // ones belong to the initial state.
        var scheduledCorridorVehicles = departures.Count(d => d.Time > start + 1e-8);
        var stopTime = end;
        // The sample interval is at least 1 s and grows so that a long window yields about 18000
        // samples; a 36000 s window gives 2 s.
        var reportInterval = Math.Max(1, Math.Ceiling((end - start) / 18000));
        var departureIndex = 0;
        var admittedVehicles = 0;
        var nextReport = start;
        // The value -1 marks that the snapshot at startSeconds has not been taken yet.
        var initialVehicles = -1;
        var initialWaitingVehicles = 0;
        var admittedInitialVehicles = 0;
        var initialCompleted = 0;
        double nextProgress = 0;
        var performance = new BrasaRix.Desktop.MicroscopicPerformance(plan, simulator);
        // A fixed seed makes route draws repeat for the same plan and departure order.
        var failureCalibration = new Random(1741);
        var terminalCounts = new BrasaRix.Desktop.MicroscopicCentroidProjection.Recorder(plan, simulator);
        // Maps a time to its bin, clamped to the valid range. With clock [0, 300, 600], t=300
        // gives 1, t=450 gives 1, t=600 is clamped to 1, and t=-5 is clamped to 0.
        int Bin(double t)
        {
            var exact = Array.BinarySearch(clock, t);
            return Math.Clamp(exact >= 0 ? exact : ~exact - 1, 0, bins - 1);
        }
        // Time is rounded to 0.1 s so that summed step errors do not skip the stop time.
        while (Math.Round(simulator.Time, 1) <= stopTime + 1e-7)
        {
            // Progress is reported at most every 0.25 s of wall-clock time.
            if (clockTimer.Elapsed.TotalSeconds >= nextProgress)
            {
                progress?.Invoke(new(
                    Phase: "micro",
                    SimulatedSeconds: Math.Round(simulator.Time, 1),
                    HorizonSeconds: stopTime,
                    Vehicles: simulator.VehicleCount));
                nextProgress = clockTimer.Elapsed.TotalSeconds + .25;
            }
            // A run longer than five minutes of wall-clock time throws.
            if (clockTimer.Elapsed.TotalMinutes > 5)
                throw MicroscopicSubnetworks.Failure("Subnetwork simulation exceeded five minutes.");
            // Releases every departure due at or before the current rounded simulation time.
            while (departureIndex < departures.Count && departures[departureIndex].Time <= Math.Round(simulator.Time, 1) + 1e-8)
            {
                var departure = departures[departureIndex++];
                List<string> route = [];
                var (location, node) = (departure.Time, departure.Zone);
                var guard = 0;
                // Builds a route link by link. Each pass advances the arrival time by the link
                // travel time, then draws the next link by subtracting turn shares from a uniform
                // roll. With roll 0.7 and shares 0.5 and 0.3, the second road is chosen. If the
                // shares sum to no more than the roll, the route ends.
                while (true)
                {
                    // Caps routes at 10000 links so that cyclic turn tables cannot loop forever.
                    if (guard++ >= 10000) throw MicroscopicSubnetworks.Failure("A subnetwork route exceeds the supported length.");
                    route.Add(node.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    var interval = Bin(location);
                    // ReadNumber falls back to free-flow time when the plan value is missing,
                    // non-finite or not positive. A 500 m link at 50 km/h gives 500*3.6/50 = 36 s.
                    location += nativeSource?.TravelTime(node, location)
                        ?? ReadNumber(plan["flows"][node]["meanTravelTimeSeconds"][interval],
                            links[node]!["leng"].GetValue<double>() * 3.6 / links[node]!["sped"].GetValue<double>());
                    var roll = failureCalibration.NextDouble();
                    var selected = -1;
                    // Turn shares are looked up in the bin of the time the vehicle leaves the
                    // link.
                    var turns = nativeSource?.Choices(node, location)
                        ?? plan["turns"][node][Bin(location)].AsArray().Select(c =>
                            (Road: c!["road"].GetValue<int>(), Share: c["share"].GetValue<double>()));
                    foreach (var (road, share) in turns)
                    {
                        roll -= share;
                        if (roll < 0) { selected = road; break; }
                    }
                    if (selected < 0) break;
                    node = selected;
                }
                performance.Schedule($"corridor-{departure.Order}", departure.Time, route);
                var speed = links[departure.Zone]!["sped"].GetValue<double>() / 3.6;
                // The vehicle is queued at lane 0 of its entry link. The admission loop below
                // rewrites its lane before each insertion attempt.
                queues[departure.Zone].Enqueue(new($"corridor-{departure.Order}", "car",
                    new() { DesiredSpeed = speed }, route, $"{departure.Zone}:0",
                    0, 0, 4.5));
            }
            // Only the head of each queue is tried in a step, against lanes in order, and the
            // first lane that accepts wins. A blocked head holds back its whole link queue for
            // that step.
            for (var j = 0; j < queues.Length; j++)
            {
                if (!queues[j].TryPeek(out var entering)) continue;
                for (var lane = 0; lane < links[j]!["lanes"]!.GetValue<int>(); lane++)
                {
                    entering.LaneId = $"{j}:{lane}";
                    if (!simulator.TryAddVehicle(entering)) continue;
                    queues[j].Dequeue();
                    admittedVehicles++;
                    terminalCounts.Admit(j);
                    trajectories?.Admit(j);
                    break;
                }
            }
            // Snapshot taken once, at the first step at or after startSeconds. It records vehicles
            // in the network, vehicles waiting, and vehicles already finished.
            if (initialVehicles < 0 && Math.Round(simulator.Time, 1) >= start - 1e-7)
            {
                initialVehicles = simulator.VehicleCount;
                initialWaitingVehicles = queues.Sum(q => q.Count);
                admittedInitialVehicles = admittedVehicles;
                initialCompleted = admittedVehicles - simulator.VehicleCount;
            }
            // The loop stops before stepping past the stop time, so the final state is at
            // endSeconds.
            if (Math.Round(simulator.Time, 1) >= stopTime - 1e-7) break;
            // Trajectories and terminal counts are sampled every reportInterval simulated seconds
            // from startSeconds on.
            if (Math.Round(simulator.Time, 1) >= nextReport - 1e-7)
            {
                trajectories?.Observe(simulator);
                terminalCounts.Observe();
                nextReport += reportInterval;
            }
            // Performance sees each state before the step, together with the step length.
            performance.Observe(simulator, simulator.TimeStep);
            simulator.StepSimulation();
        }
        // Final samples capture the state at the stop time, which the loop exit skipped.
        trajectories?.Observe(simulator);
        terminalCounts.Observe();
        progress?.Invoke(new(
            Phase: "micro",
            SimulatedSeconds: Math.Round(simulator.Time, 1),
            HorizonSeconds: stopTime,
            Vehicles: simulator.VehicleCount));
        var waiting = queues.Sum(q => q.Count);
        var admitted = admittedVehicles;
        // Vehicles that were admitted and are no longer in the simulator are counted as completed.
        var completed = admitted - simulator.VehicleCount;
        // conservationResidual is zero when the initial vehicles, initial waiting vehicles and
        // window departures equal the window completions plus the vehicles remaining and waiting.
        // roundingResidual compares the vehicles expected by endSeconds, prorating the bin that
        // contains the end, with the departures scheduled.
        var results = new JsonObject
        {
            ["terminalCounts"] = terminalCounts.Export(admitted, completed),
            ["model"] = "IDM/MOBIL",
            ["duration"] = Math.Round(simulator.Time, 1),
            ["startSeconds"] = start,
            ["endSeconds"] = end,
            ["initializedFromSeconds"] = 0,
            ["summary"] = new JsonObject
            {
                ["totalCalculationSeconds"] = clockTimer.Elapsed.TotalSeconds,
                ["sourceBoundaryVehicles"] = plan["boundaryVehicles"].DeepClone(),
                ["scheduledVehicles"] = departures.Count,
                ["admittedVehicles"] = admitted,
                ["initialVehicles"] = initialVehicles,
                ["initialWaitingVehicles"] = initialWaitingVehicles,
                ["scheduledWindowVehicles"] = scheduledCorridorVehicles,
                ["admittedWindowVehicles"] = admitted - admittedInitialVehicles,
                ["completedWindowVehicles"] = completed - initialCompleted,
                ["conservationResidual"] = initialVehicles + initialWaitingVehicles
                    + scheduledCorridorVehicles - (completed - initialCompleted)
                    - simulator.VehicleCount - waiting,
                ["intervalCompleted"] = Math.Abs(Math.Round(simulator.Time, 1) - end) < .00001,
                ["completedVehicles"] = completed,
                ["remainingVehicles"] = simulator.VehicleCount,
                ["waitingVehicles"] = waiting,
                ["complete"] = waiting + simulator.VehicleCount == 0,
                ["stepSeconds"] = .1,
                ["trajectorySampleSeconds"] = reportInterval,
                ["demandQuantization"] = nativeSource == null
                    ? "shared-fractional-remainder/time-bin-road-order"
                    : "native-total-rank/largest-access-deficit",
                ["roundingResidual"] = (nativeSource == null
                    ? plan["boundaryVolumes"].AsArray().Sum(a => Numbers(a)
                        .Select((v, k) => v * Math.Clamp((end - clock[k]) / (clock[k + 1] - clock[k]), 0, 1))
                        .Sum())
                    : plan["boundaryCurves"].AsArray()
                        .Sum(a => NativeGltmResults.Value(Numbers(a), end))) - departures.Count
            }
        };
        // A zero-length final observation closes the performance record before Complete reads it.
        performance.Observe(simulator, 0);
        var dynamicResults = performance.Complete();
        // Copies odIntervalMinutes from the plan, or 5 when the plan lacks it.
        results["summary"]!["odIntervalMinutes"] = plan["odIntervalMinutes"]?.DeepClone() ?? 5;
        if (movementSignals != null)
            results["movementSignals"] = movementSignals.ToJson();
        DynamicPerformanceStore.Attach(results, dynamicResults.Item1, dynamicResults.Item2);
        return results;
    }

    /// <summary>
    /// Throws if the node is null or holds a non-numeric entry.
    /// </summary>
    static double[] Numbers(JsonNode? values) => values!.AsArray().Select(v => v!.GetValue<double>()).ToArray();

    /// <summary>
    /// Accepts only a finite positive number and returns the fallback otherwise.
    /// </summary>
    static double ReadNumber(JsonNode? value, double fallback) =>
        value is JsonValue j && j.TryGetValue<double>(out var number) && double.IsFinite(number) && number > 0
            ? number : fallback;
}

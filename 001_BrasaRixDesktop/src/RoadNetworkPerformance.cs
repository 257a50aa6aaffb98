/*
 * Computes network-wide road time totals for a saved assignment run and serves them as JSON.
 * ReadAsync checks the caller's expected project id and revision, then returns the stored view for
 * the run, calling ReadOrPublish in a read-write transaction when the read-only lookup finds none.
 * Compute reads the run's accounting, its final arc flows and times, and optional saved signal and
 * maneuver metadata. It sums flow-weighted running time and a zero-flow reference time with
 * compensated summation. Failed checks set a reason string, so the result reports available false
 * instead of throwing; TimeBreakdown adds the per-component split when both evidence blocks are
 * usable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SignalAssignment_GPT;
using BrasaRix.SignalSupply_GPT;
namespace BrasaRix.Desktop;

internal static class RoadNetworkPerformance
{
    /// <summary>
    /// Splits per-hour vehicle-seconds into running, signal, maneuver and authored-turn parts. The
    /// signal part is the sum of flow times signal delay over the diagnostics, and running is
    /// totalRate minus that sum: with totalRate 1000, signal 200, served 50 and hours 2, running is
    /// 800, or 16 s per vehicle and 1600 vehicle-seconds per period.
    /// </summary>
    internal static object TimeBreakdown(JsonElement savedSignal, JsonElement savedManeuvers,
        double hours, double served, double totalRate)
    {
        // Returns null when nothing was served, so per-vehicle fields serialize as null instead of
        // dividing by zero.
        double? Mean(double rate) => served > 0 ? rate / served : null;
        var plan = JsonSerializer.Deserialize<SignalPlan_GPT>(savedSignal.GetProperty("plan"), SignalSettings_GPT.Json_GPT)
            ?? throw new System.IO.InvalidDataException("Missing saved signal plan.");
        SignalSettings_GPT.Validate_GPT(plan);
        // An approach without lane groups expects one diagnostic keyed with a null group id; a
        // grouped approach expects one diagnostic per group id.
        var expected = new HashSet<(int, string?)>();
        foreach (var j in plan.Intersections) foreach (var a in j.Approaches)
        {
            if (a.LaneGroups == null) expected.Add((a.LinkOrdinal, null));
            else foreach (var g in a.LaneGroups) expected.Add((a.LinkOrdinal, g.Id));
        }
        var seen = new HashSet<(int, string?)>();
        double signal = 0;
        foreach (var d in savedSignal.GetProperty("diagnostics").EnumerateArray())
        {
            var key = (d.GetProperty("linkOrdinal").GetInt32(),
                d.TryGetProperty("groupId", out var g) && g.ValueKind == JsonValueKind.String ? g.GetString() : null);
            // A key outside the plan fails the first test, and a repeated key fails seen.Add.
            if (!expected.Contains(key) || !seen.Add(key))
                throw new System.IO.InvalidDataException("Invalid signal time component coverage.");
            double f = d.GetProperty("flow").GetDouble(), delay = d.GetProperty("signalDelaySeconds").GetDouble();
            // Testing the sum catches NaN or infinity in either value.
            if (!double.IsFinite(f + delay) || f < 0 || delay < 0)
                throw new System.IO.InvalidDataException("Invalid signal time components.");
            signal += f * delay;
        }
        // Diagnostics absent for some planned key are only detected here, after the loop.
        if (!expected.SetEquals(seen)) throw new System.IO.InvalidDataException("Incomplete signal time components.");
        double maneuver = savedManeuvers.GetProperty("maneuverVehicleSecondsPerHour").GetDouble();
        double authored = savedManeuvers.GetProperty("authoredTurnVehicleSecondsPerHour").GetDouble();
        // A negative value means the saved signal delay exceeds the total rate, which is rejected
        // below.
        double running = totalRate - signal;
        if (!double.IsFinite(maneuver + authored + running) || maneuver < 0 || authored < 0 || running < 0)
            throw new System.IO.InvalidDataException("Invalid separate time components.");
        // Road service adds the maneuver and authored turn rates on top of totalRate; period
        // values multiply each per-hour rate by hours.
        return new
        {
            available = true, accounting = "assigned-road-travel-and-separate-turn-costs",
            runningSecondsPerVehicle = Mean(running), maneuverSecondsPerVehicle = Mean(maneuver),
            signalSecondsPerVehicle = Mean(signal), authoredTurnSecondsPerVehicle = Mean(authored),
            roadServiceSecondsPerVehicle = Mean(totalRate + maneuver + authored),
            runningVehicleSecondsPerPeriod = running * hours,
            maneuverVehicleSecondsPerPeriod = maneuver * hours,
            signalVehicleSecondsPerPeriod = signal * hours,
            authoredTurnVehicleSecondsPerPeriod = authored * hours,
            roadServiceVehicleSecondsPerPeriod = (totalRate + maneuver + authored) * hours
        };
    }

    /// <summary>
    /// Runs on the thread pool and rejects the call when the store's current project id or revision
    /// differs from what the caller expects.
    /// </summary>
    internal static Task<JsonElement> ReadAsync(string path, JsonElement args) => Task.Run(async () =>
    {
        var current = await BrasaRixProjectStore.InspectAsync(path);
        string run = MatrixNativeCommands.Required(args, "runId");
        if (MatrixNativeCommands.Required(args, "expectedProjectId") != current.ProjectId ||
            args.GetProperty("expectedRevision").GetInt64() != current.Revision)
            throw new InvalidOperationException("The source project changed. Refresh Results Studio before continuing.");
        JsonElement? view;
        // The first attempt uses a read-only connection and a deferred transaction, so a view that
        // is already published needs no write lock.
        using (var db = BrasaRixProjectStore.OpenConnection(current.DatabasePath, Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly))
        {
            db.Open();
            using var probe = db.BeginTransaction(true);
            RoadPerformanceStore.ValidateRun(db, probe, current.ProjectId, current.Revision, run);
            SignalSupplyStore_GPT.RequireRunCurrent_GPT(db, probe, current.ProjectDirectory, run);
            view = RoadPerformanceStore.ReadPublished(db, probe, run);
        }
        if (!view.HasValue)
        {
            // The run is validated again on the new connection because the database may have
            // changed after the read-only connection closed.
            using var db = BrasaRixProjectStore.OpenConnection(current.DatabasePath, Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite);
            db.Open();
            using var tx = db.BeginTransaction();
            RoadPerformanceStore.ValidateRun(db, tx, current.ProjectId, current.Revision, run);
            SignalSupplyStore_GPT.RequireRunCurrent_GPT(db, tx, current.ProjectDirectory, run);
            view = RoadPerformanceStore.ReadOrPublish(db, tx, run);
            // Without the commit, anything ReadOrPublish wrote would be rolled back when the
            // transaction is disposed.
            tx.Commit();
        }
        return JsonSerializer.SerializeToElement(new {
            projectId = current.ProjectId,
            revision = current.Revision,
            runId = run,
            view
        });
    });

    /// <summary>
    /// Builds the performance view for one run inside the caller's transaction and returns an
    /// unavailable result with a reason instead of throwing for bad data.
    /// </summary>
    internal static JsonElement Compute(SqliteConnection db, SqliteTransaction tx, string runId)
    {
        // Binding every command to tx keeps all reads in the same transaction as the caller.
        SqliteCommand Query(string sql) { var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql; return c; }
        double horizon; double served; int stored;
        using (var c = Query("SELECT source_revision,period_hours,served_vehicle_rate,road_arcs FROM ms_assignment_runs WHERE run_id=$run"))
        {
            c.Parameters.AddWithValue("$run", runId);
            using var r = c.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException("This run is absent or belongs to an older network revision.");
            // stored is the arc count recorded for the run and is compared with the rows actually
            // read below.
            horizon = r.GetDouble(1); served = r.GetDouble(2); stored = r.GetInt32(3);
        }
        JsonElement? signalEvidence = null, maneuverEvidence = null;
        // Checking sqlite_master first means a database without the method table yields no
        // evidence instead of a query error.
        using (var c = Query("SELECT 1 FROM sqlite_master WHERE type='table' AND name='ms_assignment_method_GPT'"))
        {
            if (c.ExecuteScalar() != null)
            {
                c.CommandText = "SELECT metadata_json FROM ms_assignment_method_GPT WHERE run_id=$run";
                c.Parameters.AddWithValue("$run", runId);
                if (c.ExecuteScalar() is string metadata)
                    using (var saved = JsonDocument.Parse(metadata))
                    {
                        // Clone keeps the elements usable after the JsonDocument is disposed.
                        if (saved.RootElement.TryGetProperty("signalSupply", out var s)) signalEvidence = s.Clone();
                        if (saved.RootElement.TryGetProperty("maneuverSupply", out var m)) maneuverEvidence = m.Clone();
                    }
            }
        }

        var roads = new Dictionary<int, Road>();
        string? reason = null;
        // reason stays null only while every check passes; the arc loop still reads all rows after
        // a reason is set.
        if (!double.IsFinite(horizon) || horizon <= 0 || !double.IsFinite(served) || served < 0 || stored < 0) reason = "invalid-run-accounting";
        using (var c = Query(@"SELECT arc.link_ordinal,arc.flow_vehicles_per_hour,arc.travel_time_seconds,link.leng,link.sped
FROM ms_assignment_arcs arc LEFT JOIN links link ON link.ordinal=arc.link_ordinal
WHERE arc.run_id=$run ORDER BY arc.link_ordinal"))
        {
            c.Parameters.AddWithValue("$run", runId);
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                double flow = r.GetDouble(1), travel = r.GetDouble(2);
                double free = 0;
                // Rows with invalid numbers are not added to roads.
                if (!double.IsFinite(flow) || flow < 0 || !double.IsFinite(travel) || travel < 0) reason = "invalid-final-arc-results";
                else
                {
                    if (flow > 0)
                    {
                        // Only positive-flow arcs need a link length and speed; zero-flow arcs
                        // keep a free time of 0.
                        if (r.IsDBNull(3) || r.IsDBNull(4)) { reason = "missing-positive-flow-road"; continue; }
                        double length = r.GetDouble(3), speed = r.GetDouble(4);
                        if (!double.IsFinite(length) || !double.IsFinite(speed) || length <= 0 || speed <= 0)
                        { reason = "invalid-zero-flow-reference"; continue; }
                        // For example, length 500 and speed 36 give 3.6 * 500 / 36 = 50 seconds.
                        free = 3.6 * length / speed;
                    }
                    if (!roads.TryAdd(r.GetInt32(0), new(flow, travel, free))) reason = "duplicate-road-result";
                }
            }
        }
        // Row-count mismatches only set a reason when no earlier check already did.
        if (roads.Count != stored && reason == null) reason = "incomplete-final-road-results";
        var running = new Sum();
        var neutral = new Sum();
        int controlled = 0;
        try
        {
            // Approaches without lane groups are keyed by link; each lane group gets its own
            // entry, holding a copy of the approach with the group's saturation flow and stages
            // and no lane groups.
            var flowApproaches = new Dictionary<int, (SignalJunction_GPT Junction, SignalApproach_GPT Approach)>();
            var laneApproaches = new Dictionary<(int Link, string Group), (SignalJunction_GPT Junction, SignalApproach_GPT Approach)>();
            SignalPlan_GPT? plan = null;
            // Evaluates the signal cost kernel at flow 0 for the given base time, giving the
            // zero-flow reference time through a controlled approach.
            double Zero(SignalJunction_GPT j, SignalApproach_GPT a, double time) => new SignalCostKernel_GPT(plan!, j, a, time,
                double.PositiveInfinity, 0, 1, 0, double.PositiveInfinity).Evaluate_GPT(0);
            if (signalEvidence.HasValue)
            {
                var payload = signalEvidence.Value;
                plan = JsonSerializer.Deserialize<SignalPlan_GPT>(payload.GetProperty("plan"), SignalSettings_GPT.Json_GPT)
                    ?? throw new System.IO.InvalidDataException("Missing saved signal plan.");
                SignalSettings_GPT.Validate_GPT(plan);
                foreach (var j in plan.Intersections) foreach (var a in j.Approaches)
                {
                    // Dictionary.Add throws ArgumentException on a repeated link or group key,
                    // which the catch below turns into a reason.
                    if (!roads.ContainsKey(a.LinkOrdinal)) throw new System.IO.InvalidDataException("Missing controlled road result.");
                    if (a.LaneGroups == null) flowApproaches.Add(a.LinkOrdinal, (j, a));
                    else foreach (var g in a.LaneGroups) laneApproaches.Add((a.LinkOrdinal, g.Id),
                        (j, a with { SaturationFlow = g.SaturationFlow, StageIds = g.StageIds, LaneGroups = null }));
                }
            }
            // Each positive-flow arc adds flow times its final time to running, and flow times its
            // reference time to neutral; the reference is the kernel result on flow-controlled
            // approaches and the free time elsewhere.
            foreach (var (link, arc) in roads)
            {
                if (arc.Flow == 0) continue;
                running.Add(arc.Flow * arc.Time);
                double delayed = flowApproaches.TryGetValue(link, out var resolved)
                    ? Zero(resolved.Junction, resolved.Approach, arc.FreeTime) : arc.FreeTime;
                neutral.Add(arc.Flow * delayed);
            }
            if (laneApproaches.Count > 0)
            {
                var covered = new HashSet<(int, string)>();
                foreach (var d in signalEvidence.Value.GetProperty("diagnostics").EnumerateArray())
                {
                    // Diagnostics without a group id belong to flow-controlled approaches and are
                    // skipped here.
                    if (!d.TryGetProperty("groupId", out var g) || g.ValueKind == JsonValueKind.Null) continue;
                    var key = (d.GetProperty("linkOrdinal").GetInt32(), g.GetString()!);
                    if (!laneApproaches.TryGetValue(key, out var resolved) || !covered.Add(key))
                        throw new System.IO.InvalidDataException("Invalid saved signal-service coverage.");
                    double f = d.GetProperty("flow").GetDouble();
                    double t = d.GetProperty("runningSeconds").GetDouble() + d.GetProperty("signalDelaySeconds").GetDouble();
                    if (!double.IsFinite(f) || f < 0 || !double.IsFinite(t) || t < 0)
                        throw new System.IO.InvalidDataException("Invalid saved signal-service result.");
                    // The lane-group reference uses base time 0, and controlled counts the
                    // lane-group diagnostics that were accepted.
                    running.Add(f * t); neutral.Add(f * Zero(resolved.Junction, resolved.Approach, 0)); controlled++;
                }
                // Every lane group in the plan must appear exactly once in the diagnostics.
                if (covered.Count != laneApproaches.Count)
                    throw new System.IO.InvalidDataException("Incomplete saved signal-service results.");
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException
            or KeyNotFoundException or InvalidOperationException or JsonException) { reason ??= "incomplete-signal-reference"; }
        double run0 = running.Value, neutral0 = neutral.Value;
        // Products with horizon are checked because the totals below multiply by it, and positive
        // running time with no served vehicles is inconsistent.
        if (!double.IsFinite(run0) || !double.IsFinite(neutral0) || !double.IsFinite(run0 * horizon) || !double.IsFinite(neutral0 * horizon)
            || (served == 0 && run0 > 0)) reason ??= "invalid-network-time-accounting";
        // For example, run0 12000 with served 100 gives 2 minutes per served user, and run0 15000
        // over neutral0 12000 gives a congestion index of 1.25.
        double? lat = served > 0 ? run0 / served / 60 : null, leg = neutral0 > 0 ? run0 / neutral0 : null;
        if (lat is { } linkLatency && !double.IsFinite(linkLatency) || leg is { } ratio && !double.IsFinite(ratio))
            reason ??= "invalid-network-time-accounting";
        object time = new { available = false, accounting = "missing-component-accounting" };
        // The breakdown is attempted only when no reason is set, both evidence blocks exist and
        // the maneuver block has available set to true; its failures become
        // incomplete-component-accounting.
        if (reason == null && signalEvidence.HasValue && maneuverEvidence.HasValue &&
            maneuverEvidence.Value.TryGetProperty("available", out var loaded) && loaded.ValueKind == JsonValueKind.True)
            { try { time = TimeBreakdown(signalEvidence.Value, maneuverEvidence.Value, horizon, served, run0); }
              catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or KeyNotFoundException or JsonException)
              { time = new { available = false, accounting = "incomplete-component-accounting" }; } }
        // Vehicle hours scale per-hour seconds by the horizon: 7200 vehicle-seconds per hour over
        // 2 hours gives 4 vehicle-hours.
        return JsonSerializer.SerializeToElement(reason == null ? new {
            available = true, accounting = "assigned-road-arcs-and-signal-services", scopeHours = horizon,
            assignedRoadArcs = roads.Count, moving = roads.Values.Count(r => r.Flow > 0), signalCalibratedArcs = controlled,
            servedVehicleRate = served,
            summedRoadServiceSeconds = run0, neutralLinkSeconds = neutral0,
            totalVehicleHours = run0 * horizon / 3600,
            zeroFlowVehicleHours = neutral0 * horizon / 3600,
            meanMinutesPerServedUser = lat, congestionIndex = leg,
            timeAndSignalDelayBreakdown = time
        } : (object)new { available = false, accounting = reason });
    }
    /// <summary>
    /// Holds one arc's flow, final travel time and free time, keyed by link ordinal in roads.
    /// </summary>
    private sealed record Road(double Flow, double Time, double FreeTime);
    /// <summary>
    /// Compensated summation: correction collects the low-order bits that plain addition drops.
    /// Adding 1 twice to 1e16 leaves value at 1e16 but correction at 2, so Value returns 1e16 + 2
    /// where plain addition returns 1e16.
    /// </summary>
    private struct Sum
    {
        private double value, correction;
        internal void Add(double term)
        {
            double sum = value + term;
            // The smaller-magnitude operand is the one that loses bits, so the lost part is
            // recovered by subtracting the sum from the larger operand first.
            correction += Math.Abs(value) >= Math.Abs(term) ? (value - sum) + term : (term - sum) + value;
            value = sum;
        }
        internal readonly double Value => value + correction;
    }
}

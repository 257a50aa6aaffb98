// DynamicPerformance.cs
using System.Text.Json;
using System.Text.Json.Nodes;
using DynamicAssignment;
using DynamicAssignment.Akw_GPT;
using DynamicAssignment.FunctionalTime;

namespace BrasaRix.Desktop;

/// <summary>Replays the inherited functional-time solution without resolving routing or traffic.</summary>
internal static class DynamicPerformance
{
    /// <summary>
    /// Caps the samples in NetworkMovements: intervals are clamped to at most 1200, so at most 1201
    /// points are returned, both ends included.
    /// </summary>
    internal const int MaximumMovementPoints = 1201;

    /// <summary>
    /// Horizon is the last clock boundary in both builders; Arrivals is a cumulative count of
    /// vehicles that have finished, sampled on the times where its rate changes.
    /// </summary>
    internal sealed record Evidence(Road[] Roads, Origin[] Origins, Curve Arrivals, double Horizon);

    /// <summary>
    /// LengthKm scales completed vehicles into VehicleKm, while NumericalLengthKm divides peak
    /// stock into Density; in Gltm the latter is free seconds times sped over 3600, and in Akw both
    /// are leng over 1000.
    /// </summary>
    internal sealed record Road(string Id, int Ordinal, string Tail, string Head,
        double LengthKm, double NumericalLengthKm, double FreeSeconds, double Capacity, Curve Entry, Curve Exit);

    /// <summary>
    /// Requested minus Admitted at a time is the number waiting at that origin; Aggregate sums this
    /// difference for backlog and integrates it for waiting hours.
    /// </summary>
    internal sealed record Origin(string Id, Curve Requested, Curve Admitted);

    /// <summary>
    /// A piecewise-linear cumulative curve; Times must be ascending for the binary searches, and
    /// values are held constant before the first and after the last breakpoint.
    /// </summary>
    internal sealed record Curve(double[] Times, double[] Values)
    {
        /// <summary>
        /// Interpolates between the two breakpoints around t; for example Times [0,10] and Values
        /// [0,20] at t=4 give ~k-1=0 and 0+20*4/10=8.
        /// </summary>
        internal double Value(double t)
        {
            if (t <= Times[0]) return Values[0];
            if (t >= Times[^1]) return Values[^1];
            int k = Array.BinarySearch(Times, t);
            if (k >= 0) return Values[k];
            k = ~k - 1;
            return Values[k] + (Values[k + 1] - Values[k])
                * (t - Times[k]) / (Times[k + 1] - Times[k]);
        }

        /// <summary>
        /// Finds the earliest time the curve reaches count, assuming nondecreasing Values; low ends
        /// at the first index with Values[low]&gt;=count. Example: Times [0,5,8,12], Values
        /// [0,10,10,20], count 15 gives low=3 and 8+(15-10)*4/10=10. A count above the final value
        /// is never reached, hence infinity.
        /// </summary>
        internal double Inverse(double count)
        {
            if (count <= Values[0]) return Times[0];
            if (count > Values[^1]) return double.PositiveInfinity;
            int low = 1, high = Values.Length - 1;
            while (low < high)
            {
                int mid = low + (high - low) / 2;
                if (Values[mid] >= count) high = mid; else low = mid + 1;
            }
            return Times[low - 1] + (count - Values[low - 1])
                * (Times[low] - Times[low - 1]) / (Values[low] - Values[low - 1]);
        }

        /// <summary>
        /// Trapezoid area under the curve, with the flat extensions outside the breakpoints added
        /// separately as rectangles. Example: Times [0,10], Values [0,10], from -5 to 15 gives 0
        /// before, 5*10=50 after and 50 inside, 100 in total.
        /// </summary>
        internal double Integral(double from, double to)
        {
            if (to <= from) return 0;
            double result = Math.Max(0, Math.Min(to, Times[0]) - from) * Values[0]
                + Math.Max(0, to - Math.Max(from, Times[^1])) * Values[^1];
            from = Math.Max(from, Times[0]); to = Math.Min(to, Times[^1]);
            if (to <= from) return result;
            int k = Array.BinarySearch(Times, from);
            // An exact hit on from is skipped because its value is already the starting trapezoid
            // corner.
            k = k >= 0 ? k + 1 : ~k; double area = 0, previousTime = from, previousValue = Value(from);
            for (; k < Times.Length && Times[k] < to; k++)
            {
                area += (previousValue + Values[k]) * .5 * (Times[k] - previousTime);
                previousTime = Times[k]; previousValue = Values[k];
            }
            return result + area + (previousValue + Value(to)) * .5 * (to - previousTime);
        }

        /// <summary>
        /// Yields breakpoint values strictly between from and to; the search finds the first value
        /// above from, so it assumes sorted Values.
        /// </summary>
        internal IEnumerable<double> Ranks(double from, double to)
        {
            int lo = 0, hi = Values.Length;
            while (lo < hi) { int m = lo + (hi - lo) / 2; if (Values[m] <= from) lo = m + 1; else hi = m; }
            while (lo < Values.Length && Values[lo] < to) yield return Values[lo++];
        }

        internal static Curve From(PiecewiseAffineProfile p)
            => new([.. p.Times], [.. p.Values]);
    }

    /// <summary>
    /// Builds evidence from the plan's links and a solved load: each road takes its entry and exit
    /// curves from the load. The network's arrivals curve is assembled from slope changes, from
    /// road exits weighted by routing shares and from same-place visits.
    /// </summary>
    internal static Evidence Gltm(JsonObject plan, AggregateGltmResult load,
        AggregateDynamicRouting routing, double[] clock)
    {
        var roads = plan["network"]!["links"]!.AsArray().Select(l =>
        {
            string id = l!["id"]!.ToString();
            return new Road(id, l["sourceOrdinal"]!.GetValue<int>(),
                l["tail"]!.ToString(), l["head"]!.ToString(), l["leng"]!.GetValue<double>() / 1000,
                load.FreeRunningTimes[id] * l["sped"]!.GetValue<double>() / 3600,
                load.FreeRunningTimes[id], l["capa"]!.GetValue<double>(),
                Curve.From(load.Entries[id]), Curve.From(load.Exits[id]));
        }).ToArray();
        var origins = load.OriginDepartures.Select(p => new Origin(p.Key,
            Curve.From(p.Value), Curve.From(load.OriginAdmissions[p.Key]))).ToArray();
        // Maps a time to a change in the network arrival rate; Post adds to any change already at
        // that time, so coinciding events accumulate instead of overwriting.
        SortedDictionary<double, double> slopeChanges = [];
        void Post(double t, double change) => slopeChanges[t] = slopeChanges.GetValueOrDefault(t) + change;
        foreach (var road in roads)
        {
            // Only roads whose share for the empty key at their head is positive in some clock
            // step feed the arrivals curve.
            if (!Enumerable.Range(0, clock.Length - 1).Any(k =>
                    routing.GetShare(road.Head, road.Id, "", k) > 0)) continue;
            // Merging exit breakpoints with the clock gives segments on which both the exit rate
            // and the step's share are constant.
            double[] joint = [.. road.Exit.Times.Concat(clock).Distinct().Order()];
            double union = 0;
            for (int i = 0; i < joint.Length - 1; i++)
            {
                int step = Array.BinarySearch(clock, joint[i]);
                // Times before the first boundary use step 0, and times at or past the last use
                // the final step.
                step = Math.Clamp(step >= 0 ? step : ~step - 1, 0, clock.Length - 2);
                // Rate of vehicles leaving into arrivals on this segment; union keeps the previous
                // segment's rate so only the difference is posted.
                double volume = (road.Exit.Value(joint[i + 1]) - road.Exit.Value(joint[i]))
                    / (joint[i + 1] - joint[i]) * routing.GetShare(road.Head, road.Id, "", step);
                Post(joint[i], volume - union);
                union = volume;
            }
            // Cancels the last rate so the road adds no arrivals after the clock ends.
            Post(clock[^1], -union);
        }
        // Visits whose origin equals their destination are grouped by place; each group becomes an
        // origin whose requested and admitted curves coincide, so it never waits, and its release
        // rate is posted as arrivals too.
        DemandComponentReleases releases = new(plan, clock);
        if (plan["visits"] is JsonArray visits)
        {
            foreach (var group in visits.Where(v => v!["origin"]!.ToString()
                         == v["destination"]!.ToString()).GroupBy(v => v!["origin"]!.ToString()))
            {
                double[] cumulative = new double[clock.Length];
                double slope = 0;
                for (int k = 0; k < clock.Length - 1; k++)
                {
                    double visitsInStep = group.Sum(v => releases.Visit(v, k));
                    cumulative[k + 1] = cumulative[k] + visitsInStep;
                    double releaseSlope = visitsInStep / (clock[k + 1] - clock[k]);
                    // Posts the jump from the previous step's rate; a group releasing 6 in a
                    // 60-second step and then 0 posts +0.1 and then -0.1.
                    Post(clock[k], releaseSlope - slope); slope = releaseSlope;
                }
                Post(clock[^1], -slope);
                var local = new Curve(clock, cumulative);
                origins = [.. origins, new Origin("local:" + group.Key, local, local)];
            }
        }
        // Integrates the rate changes into the cumulative arrivals curve; the array named backlog
        // holds those counts. Example: changes {0:+2, 10:-2} give times [0,10], values [0,20], and
        // the rate returns to 0.
        var times = slopeChanges.Keys.ToArray();
        var backlog = new double[times.Length];
        double current = 0;
        for (int i = 0; i < times.Length; i++)
        {
            // Uses the rate in force before times[i], so the change posted at times[i] only
            // affects later segments.
            if (i > 0) backlog[i] = backlog[i - 1] + current * (times[i] - times[i - 1]);
            current += slopeChanges[times[i]];
        }
        return new([.. roads], [.. origins], new Curve(times, backlog), clock[^1]);
    }

    internal static Evidence Akw(JsonObject plan, AkwNetworkResult_GPT physical,
        double[] clock, Dictionary<string, (double[] Entry, double[] Exit)> terminals)
    {
        // Entry and exit curves share the arc's cumulative vehicle counts on different time
        // arrays; FreeSeconds is 3.6*leng/sped, which is seconds for metres and km per hour.
        var roads = plan["network"]!["links"]!.AsArray().Select(l =>
        {
            string id = l!["id"]!.ToString(); var a = physical.Arcs[id];
            return new Road(id, l["sourceOrdinal"]!.GetValue<int>(),
                l["tail"]!.ToString(), l["head"]!.ToString(), l["leng"]!.GetValue<double>() / 1000,
                l["leng"]!.GetValue<double>() / 1000, 3.6 * l["leng"]!.GetValue<double>()
                    / l["sped"]!.GetValue<double>(), l["capa"]!.GetValue<double>(),
                new Curve([.. a.EntryTimesSeconds], [.. a.CumulativeVehicles]),
                new Curve([.. a.ExitTimesSeconds], [.. a.CumulativeVehicles]));
        }).ToArray();
        // Turns per-step volumes into a cumulative curve on the clock starting at 0, so volumes
        // needs at least clock.Length-1 entries.
        Curve Cumulative(double[] volumes)
        {
            double[] values = new double[clock.Length];
            for (int k = 1; k < values.Length; k++) values[k] = values[k - 1] + volumes[k - 1];
            return new(clock, values);
        }
        // Requested and admitted are both built from entry volumes, so these origins never show
        // waiting.
        var origins = terminals.Select(p
            => new Origin(p.Key, Cumulative(p.Value.Entry), Cumulative(p.Value.Entry))).ToArray();
        // Arrivals are the cumulative sum of every terminal's exit volumes per clock step.
        double[] exterior = new double[clock.Length];
        foreach (var (_, leaving) in terminals.Values)
            for (int k = 0; k < clock.Length - 1; k++) exterior[k] += leaving[k];
        return new(roads, origins, Cumulative(exterior), clock[^1]);
    }

    internal sealed record Arc(int Ordinal, double Entries, double Exits, double EntryRate, double ExitRate,
        double Vehicles, double PeakVehicles, double PeakTime, double Density, double VehicleHours, double VehicleKm,
        double DelayHours, double? TravelSeconds, double? DelaySeconds, double ReferenceSeconds,
        double CompletedCohortVehicles, double CompletedCohortHours, double? Congestion,
        double QueueVehicles, double QueueHours, double QueueDuration, double CapacityRatio);

    /// <summary>
    /// Vehicles and Waiting are end-of-period stocks; Residual is the vehicle balance computed in
    /// Aggregate and is zero when flows close.
    /// </summary>
    internal sealed record Period(double StartSeconds, double EndSeconds,
        double Requested, double Admitted, double Arrived, double Vehicles, double Waiting,
        double PeakVehicles, double PeakTime, double VehicleHours, double VehicleKm, double DelayHours,
        double OriginWaitingHours, double? SpeedKph, double Residual, Arc[] Arcs)
    {
        public int IntervalSeconds { get; init; }
    }

    /// <summary>
    /// Counts are relative to the first sample, so the first point is always zero.
    /// </summary>
    internal readonly record struct MovementPoint(double Time, double Admitted, double Arrived);

    /// <summary>
    /// Build sets Version to 1 and NativeSnapshot to 2; ClearanceTime is null unless Build finds
    /// the network empty.
    /// </summary>
    internal sealed record Snapshot(int Version, double OriginSeconds, double Horizon, double DemandEnd,
        double? ClearanceTime, Period[] Periods, Period Whole, string QueueDefinition)
    {
        internal MovementPoint[] Movements { get; init; } = [];
    }

    /// <summary>
    /// Summarises the whole range from start to horizon as one period with terminalPeak set; it has
    /// no reporting periods and no clearance time.
    /// </summary>
    internal static Snapshot NativeSnapshot(JsonObject plan, Evidence evidence)
    {
        double start = plan["startSeconds"]!.GetValue<double>();
        return new(2, plan["startTimeSeconds"] is { } t
                ? JsonSerializer.Deserialize<double>(t) : 0, evidence.Horizon,
            plan["endSeconds"]!.GetValue<double>(), null, [], Aggregate(
                evidence, start, evidence.Horizon, terminalPeak: true),
            "eligible-to-exit FIFO stock; native GLTM curves retain their original resolution")
        { Movements = NetworkMovements(evidence, start, evidence.Horizon) };
    }

    /// <summary>Zero-based network cumulative movements, capped until the displayed final clock.</summary>
    internal static MovementPoint[] NetworkMovements(Evidence evidence, double start, double end)
    {
        // One interval per started second, clamped to 1..1200; for example start 0 and end 3600
        // give 1200 intervals of 3 seconds, and a 0.4-second range gives 1.
        int intervals = (int)Math.Clamp(Math.Ceiling(end - start), 1, MaximumMovementPoints - 1);
        double admittedStart = evidence.Origins.Sum(o => o.Admitted.Value(start));
        double arrivedStart = evidence.Arrivals.Value(start);
        return Enumerable.Range(0, intervals + 1).Select(i =>
        {
            // The last point is set to end exactly instead of being recomputed, which can round.
            double time = i == intervals ? end : start + (end - start) * i / intervals;
            return new MovementPoint(time,
                evidence.Origins.Sum(o => o.Admitted.Value(time)) - admittedStart,
                evidence.Arrivals.Value(time) - arrivedStart);
        }).ToArray();
    }

    /// <summary>
    /// Aggregates 60-second periods, then merges each road's periods and the network totals into a
    /// whole-run summary.
    /// </summary>
    internal static Snapshot Build(JsonObject plan, Evidence evidence)
    {
        double end = JsonSerializer.Deserialize<double>(plan["endSeconds"]!);
        double start = JsonSerializer.Deserialize<double>(plan["startSeconds"]!);
        var clock = ReportingClock(plan, evidence.Horizon, 60);
        var periods = clock.Zip(clock.Skip(1)).Select(p => Aggregate(evidence, p.First, p.Second)
            with { IntervalSeconds = 60 }).ToArray();
        var arcs = new Arc[evidence.Roads.Length];
        for (int i = 0; i < arcs.Length; i++)
            arcs[i] = CombineArcs([.. periods.Select(p => p.Arcs[i])], start, evidence.Horizon);
        var whole = Combine(periods, 0) with { Arcs = arcs };
        // ClearanceTime is set only when the last period ends with no vehicles on roads and none
        // waiting at origins.
        return new(1, JsonSerializer.Deserialize<double>(plan["startTimeSeconds"] ?? (JsonNode)0),
            evidence.Horizon, end, whole.Vehicles + whole.Waiting <= 1e-7
                ? LastCompletion(evidence, end) : null, periods, whole, "eligible-to-exit FIFO stock; entry curve shifted by the numerical free-running time")
        { Movements = NetworkMovements(evidence, start, evidence.Horizon) };
    }

    /// <summary>
    /// Sums flows and hours, takes end stocks from the last period and the peak from the period
    /// with the highest peak; periods must not be empty.
    /// </summary>
    internal static Period Combine(Period[] periods, int step)
    {
        var peak = periods.MaxBy(p => p.PeakVehicles)!;
        double travel = periods.Sum(p => p.VehicleKm), speedHours = periods.Sum(p => p.SpeedKph > 0 ? p.VehicleKm
                / p.SpeedKph.Value : 0), first = periods[0].StartSeconds, last = periods[^1].EndSeconds;
        double requested = periods.Sum(p => p.Requested), admitted = periods.Sum(p => p.Admitted),
            arrived = periods.Sum(p => p.Arrived), vehicles = periods[^1].Vehicles, waiting = periods[^1].Waiting;
        // Ties select the earliest occurrence of the same maximum backlog.
        double completed = peak.PeakVehicles, peakTime = peak.PeakTime;
        double vehicleHours = periods.Sum(p => p.VehicleHours), km = travel, delay = periods.Sum(p => p.DelayHours),
            originWaiting = periods.Sum(p => p.OriginWaitingHours);
        // Speed is total km over the km/speed hours of periods that have a speed; 10 km at 50 and
        // 10 km at 25 give 20/0.6, about 33.3.
        double? speed = speedHours > 0 ? km / speedHours : null;
        return new(first, last, requested, admitted, arrived, vehicles, waiting, completed, peakTime,
            vehicleHours, km, delay, originWaiting, speed, periods.Sum(p => p.Residual), [])
        { IntervalSeconds = step };
    }

    /// <summary>
    /// Merges one road's periods: entry and exit rates use the whole range, and travel time is
    /// cohort hours over cohort vehicles. Example: 100 vehicles and 5 hours give 180 seconds; with
    /// a 120-second reference the delay is 60 and the ratio 1.5. Null travel time makes the delay
    /// and ratio null through nullable arithmetic.
    /// </summary>
    internal static Arc CombineArcs(Arc[] arcs, double start, double end)
    {
        var peak = arcs.MaxBy(a => a.PeakVehicles)!;
        double entries = arcs.Sum(a => a.Entries);
        double exits = arcs.Sum(a => a.Exits);
        double completedCohortVehicles = arcs.Sum(a => a.CompletedCohortVehicles);
        double completedCohortHours = arcs.Sum(a => a.CompletedCohortHours);
        double? completedCohortSeconds = completedCohortVehicles > 0
            ? completedCohortHours * 3600 / completedCohortVehicles
            : null;
        double? travelSeconds = completedCohortSeconds;
        return new(arcs[0].Ordinal, entries, exits, entries * 3600 / (end - start),
            exits * 3600 / (end - start), arcs[^1].Vehicles, peak.PeakVehicles, peak.PeakTime,
            arcs.Max(a => a.Density), arcs.Sum(a => a.VehicleHours), arcs.Sum(a => a.VehicleKm),
            arcs.Sum(a => a.DelayHours), travelSeconds,
            travelSeconds - arcs[0].ReferenceSeconds, arcs[0].ReferenceSeconds,
            completedCohortVehicles, completedCohortHours,
            travelSeconds / arcs[0].ReferenceSeconds,
            arcs.Max(a => a.QueueVehicles), arcs.Sum(a => a.QueueHours),
            arcs.Sum(a => a.QueueDuration), arcs.Average(a => a.CapacityRatio));
    }

    /// <summary>Reporting boundaries from the plan start up to the horizon.</summary>
    internal static double[] ReportingClock(JsonObject plan, double horizon, int step = 300)
    {
        // Boundaries are start plus multiples of step below the horizon, then the horizon itself;
        // start 0, horizon 150, step 60 give [0,60,120,150], and Distinct drops a repeated horizon
        // such as 120.
        double start = JsonSerializer.Deserialize<double>(plan["startSeconds"]!);
        return Enumerable.Range(0, (int)Math.Ceiling((horizon - start) / step))
            .Select(i => start + i * (double)step).Append(horizon).Distinct().Order().ToArray();
    }

    /// <summary>
    /// Latest exit breakpoint on any road where its exit count rises, but no earlier than end.
    /// </summary>
    private static double LastCompletion(Evidence evidence, double end)
    {
        double value = end;
        foreach (var road in evidence.Roads)
            for (int i = 1; i < road.Exit.Times.Length; i++)
                if (road.Exit.Values[i] > road.Exit.Values[i - 1])
                    value = Math.Max(value, road.Exit.Times[i]);
        return value;
    }

    /// <summary>Closed-form integrals and interior stock extrema for one constant period.</summary>
    internal static Period Aggregate(Evidence data, double start, double end,
        bool terminalPeak = false)
    {
        // Period totals are curve differences between end and start; the peak stock depends on
        // terminalPeak.
        var arcs = data.Roads.Select(r => Measure(r, start, end)).ToArray();
        double requested = data.Origins.Sum(o => o.Requested.Value(end) - o.Requested.Value(start));
        double admitted = data.Origins.Sum(o => o.Admitted.Value(end) - o.Admitted.Value(start));
        double arrived = data.Arrivals.Value(end) - data.Arrivals.Value(start);
        double backlog = Math.Max(0, data.Origins.Sum(o => o.Requested.Value(end) - o.Admitted.Value(end)));
        // Origin waiting integrated over the period, in vehicle-hours, floored at zero.
        double hours = Math.Max(0, data.Origins.Sum(o => o.Requested.Integral(start, end) - o.Admitted.Integral(start, end)) / 3600);
        double arcVhours = arcs.Sum(a => a.VehicleHours), arcKm = arcs.Sum(a => a.VehicleKm);
        // Vehicles already on roads at start, used as the fixed starting level of the terminal
        // peak.
        double network = data.Roads.Sum(r => r.Entry.Value(start) - r.Exit.Value(start));
        // With terminalPeak, stock is the road level at start plus admissions minus arrivals after
        // start; otherwise each road's entry minus exit is summed from its own value at start.
        var (peak, peakTime) = terminalPeak ? PeakStock(data.Origins.Select(o => (o.Admitted, 1.0))
                .Append((data.Arrivals, -1.0)), start, end, network, fixedInitial: true)
            : PeakStock(data.Roads.SelectMany(r => new[] { (r.Entry, 1.0), (r.Exit, -1.0) }), start, end, 0, fixedInitial: false);
        double initial = data.Origins.Sum(o => o.Requested.Value(start) - o.Admitted.Value(start));
        // Residual balances start stock (roads plus waiting) plus requested against arrivals and
        // end stock; 5+2+10-8-6-3=0, for example.
        return new(start, end, requested, admitted, arrived, arcs.Sum(a => a.Vehicles), backlog,
            peak, peakTime, arcVhours, arcKm, arcs.Sum(a => a.DelayHours), hours,
            arcs.Sum(a => a.CompletedCohortHours) > 0
                ? arcKm / arcs.Sum(a => a.CompletedCohortHours) : null,
            network + initial + requested - arrived - arcs.Sum(a => a.Vehicles) - backlog, arcs);
    }

    private static (double Peak, double Time) PeakStock(
        IEnumerable<(Curve Curve, double Sign)> curves, double start, double end,
        double initial, bool fixedInitial)
    {
        // Event sweep over breakpoints: the queue holds each curve's next breakpoint, and slope is
        // the summed signed rate in force.
        var pending = new PriorityQueue<(Curve Curve, int Index, double Sign, double Slope), double>();
        double value = initial, slope = 0;
        foreach (var (c, sign) in curves)
        {
            if (!fixedInitial) value += sign * c.Value(start);
            int k = Array.BinarySearch(c.Times, start);
            k = k >= 0 ? k + 1 : ~k;
            // A curve with no breakpoint after start is flat for the period and adds no slope.
            if (k >= c.Times.Length) continue;
            if (k == 0)
            {
                // Start precedes the first breakpoint, so the curve is flat until Times[0].
                if (c.Times[0] < end) pending.Enqueue((c, 0, sign, 0), c.Times[0]);
            }
            else
            {
                double activeStart = Math.Max(start, c.Times[k - 1]);
                // Rate of the segment containing start; clamping to the segment's start only
                // matters before Times[0], which k>0 excludes.
                double rate = (c.Values[k] - c.Value(activeStart))
                    / (c.Times[k] - activeStart) * sign;
                slope += rate;
                if (c.Times[k] < end) pending.Enqueue((c, k, sign, rate), c.Times[k]);
            }
        }
        // Stock is linear between breakpoints, so its peak can only be at start, a breakpoint or
        // end; strict comparisons keep the earliest.
        double peak = value, peakTime = start, at = start;
        while (pending.TryDequeue(out var item, out double next))
        {
            value += slope * (next - at); at = next;
            if (value > peak) { peak = value; peakTime = next; }
            int k = item.Index + 1;
            double nextSlope = k < item.Curve.Times.Length
                ? item.Sign * (item.Curve.Values[k] - item.Curve.Values[item.Index])
                    / (item.Curve.Times[k] - next) : 0;
            slope += nextSlope - item.Slope;
            if (k < item.Curve.Times.Length && item.Curve.Times[k] < end)
                pending.Enqueue((item.Curve, k, item.Sign, nextSlope), item.Curve.Times[k]);
        }
        // Extends the stock from the last event to end for the final peak check.
        value += slope * (end - at);
        return value > peak ? (value, end) : (peak, peakTime);
    }

    internal static Arc Measure(Road road, double start, double end)
    {
        var entry = road.Entry; var exit = road.Exit;
        // ring is the entry count at end, and entries and leaving are the period's increases.
        double e0 = entry.Value(start), ring = entry.Value(end), exits = exit.Value(end),
            entries = ring - e0, leaving = exits - exit.Value(start);
        // vt is the area between entry and exit, the vehicle-hours spent on the road in the
        // period.
        double vh = entry.Integral(start, end) / 3600, vt = (entry.Integral(start, end) - exit.Integral(start, end)) / 3600;
        var (queueValue, queueTime, queueVehicles, queueHours, queueDuration) = MeasureQueue(entry, exit,
            road.FreeSeconds, start, end);
        // The cohort counts vehicles entering in the period, up to the final exit total, so only
        // vehicles with an exit time are counted.
        double horizon = Math.Min(ring, exit.Values[^1]);
        double completed = Math.Max(0, horizon - e0), completedHours = 0; double? meanSeconds = null;
        if (completed > 0)
        {
            double travelSeconds = TravelTimeIntegral(entry, exit, e0, horizon);
            completedHours = travelSeconds / 3600;
            meanSeconds = travelSeconds / completed;
        }
        // The entry curve shifted by free time is the exit a free-flow run would give; vh*3600
        // minus its area is the free-flow vehicle-seconds, and delay is the extra over that,
        // floored at zero.
        double entryCount = entry.Integral(start - road.FreeSeconds, end - road.FreeSeconds);
        double fifoTravelHours = (vh * 3600 - entryCount) / 3600;
        return new(road.Ordinal, entries, leaving, entries * 3600 / (end - start), leaving * 3600 / (end - start),
            Math.Max(0, ring - exits), queueValue, queueTime, road.NumericalLengthKm > 0 ? queueValue / road.NumericalLengthKm : 0,
            vt, completed * road.LengthKm, Math.Max(0, vt - fifoTravelHours), meanSeconds, meanSeconds - road.FreeSeconds,
            road.FreeSeconds, completed, completedHours,
            road.FreeSeconds > 0 ? meanSeconds / road.FreeSeconds : null, queueVehicles, queueHours, queueDuration,
            road.Capacity > 0 ? entries * 3600 / (end - start) / road.Capacity : 0);
    }

    /// <summary>Exact queue Q(t)=F(t-w)-G(t).</summary>
    private static (double Value, double Time, double Average, double PersistentHours, double PersistentSeconds)
        MeasureQueue(Curve entry, Curve exit, double free, double start, double end)
    {
        // Cursors start at the first breakpoint after start; the shifted entry stream uses
        // breakpoints after start-free, which land after start once free is added.
        int ei = FirstAfter(entry.Times, start), xi = FirstAfter(exit.Times, start),
            ds = FirstAfter(entry.Times, start - free);
        int es = 0, xs = 0, ds2 = 0;
        double max = 0, time = start, average = 0, previousTime = double.NegativeInfinity;
        double next = start, currentQueue = 0, previousStatus = 0,
            persistentSeconds = 0;
        // Visits start, every breakpoint of entry, exit and free-shifted entry inside the range,
        // then end, in time order.
        while (true)
        {
            double et = ei < entry.Times.Length && entry.Times[ei] < end ? entry.Times[ei] : double.PositiveInfinity;
            double xt = xi < exit.Times.Length && exit.Times[xi] < end ? exit.Times[xi] : double.PositiveInfinity;
            double dt = ds < entry.Times.Length && entry.Times[ds] < end - free
                ? entry.Times[ds] + free : double.PositiveInfinity;
            double boundary = Math.Min(next, Math.Min(et, Math.Min(xt, dt)));
            if (double.IsPositiveInfinity(boundary)) break;
            if (boundary == et) ei++;
            if (boundary == xt) xi++;
            if (boundary == dt) ds++;
            // next yields start first, then end, then stops.
            if (boundary == next) next = next == start && start < end ? end : double.PositiveInfinity;
            // Coinciding boundaries from several streams are handled once.
            if (boundary == previousTime) continue;
            double exited = ValueAtIncreasingTime(exit, boundary, ref xs);
            // Stock on the road, entry minus exit; its maximum and time are returned first.
            double queue = Math.Max(0, ValueAtIncreasingTime(entry, boundary, ref es) - exited);
            if (queue > max) { max = queue; time = boundary; }
            // Vehicles that would have left under free flow but have not, the queue whose peak,
            // area and duration are reported.
            double delayed = Math.Max(0, ValueAtIncreasingTime(entry, boundary - free, ref ds2) - exited);
            currentQueue = Math.Max(currentQueue, delayed);
            if (!double.IsNegativeInfinity(previousTime))
            {
                // Trapezoid of the queue over the step in vehicle-hours; a queue rising from 0 to
                // 4 over 60 seconds adds 2*60/3600. That step adds 60 persistent seconds.
                average += (previousStatus + delayed) * .5 * (boundary - previousTime) / 3600;
                if (previousStatus > 1e-8 || delayed > 1e-8) persistentSeconds += boundary - previousTime;
            }
            previousTime = boundary;
            previousStatus = delayed;
        }
        return (max, time, currentQueue, average, persistentSeconds);
    }

    /// <summary>Total travel time as the area between the two cumulative curves.</summary>
    private static double TravelTimeIntegral(Curve entry, Curve exit, double first, double last)
    {
        // Integrates exit time minus entry time over vehicle rank; non-monotone curves fall back
        // to midpoints between ranked breakpoints with binary-search inverses.
        if (!Nondecreasing(entry.Values) || !Nondecreasing(exit.Values))
        {
            double[] ranks = [.. entry.Ranks(first, last).Concat(exit.Ranks(first, last))
                .Append(first).Append(last).Distinct().Order()];
            double area = 0;
            for (int i = 1; i < ranks.Length; i++)
            {
                double rank = (ranks[i - 1] + ranks[i]) * .5;
                area += (ranks[i] - ranks[i - 1]) * (exit.Inverse(rank) - entry.Inverse(rank));
            }
            return area;
        }
        // Merge walk over both curves' breakpoints in count space; between them both inverses are
        // linear, so the midpoint times width is exact. Entry rising 0..10 over 0..10 s and exit
        // over 30..40 s give 10*30=300 seconds.
        int a = FirstAfter(entry.Values, first), x = FirstAfter(exit.Values, first), ua = 1, ux = 1;
        double lower = first, result = 0;
        while (lower < last)
        {
            double vertical = a < entry.Values.Length ? entry.Values[a] : last;
            double horizontal = x < exit.Values.Length ? exit.Values[x] : last;
            double upper = Math.Min(last, Math.Min(vertical, horizontal));
            // Both cursors advance when breakpoints coincide; past the end they yield last, which
            // closes the loop.
            if (vertical == upper) a++; if (horizontal == upper) x++;
            // Skips zero-width slices from repeated breakpoint values.
            if (upper == lower) continue;
            double rank = (upper + lower) * .5;
            result += (upper - lower) * (TimeAtIncreasingCount(exit, rank, ref ux)
                - TimeAtIncreasingCount(entry, rank, ref ua));
            lower = upper;
        }
        return result;
    }

    private static bool Nondecreasing(double[] values)
    {
        // Any drop makes the curve unusable for the forward-only merge walk.
        for (int i = 1; i < values.Length; i++) if (values[i] < values[i - 1]) return false;
        return true;
    }

    /// <summary>
    /// Index of the first element greater than value, or the length if none; [0,10,20] and 10 give
    /// 2.
    /// </summary>
    private static int FirstAfter(double[] sorted, double value)
    {
        int lo = 0, hi = sorted.Length;
        while (lo < hi) { int m = lo + (hi - lo) / 2;
            if (sorted[m] <= value) lo = m + 1; else hi = m; }
        return lo;
    }

    /// <summary>
    /// Like Curve.Value, but upper only moves forward, so callers must pass nondecreasing times
    /// with their own cursor.
    /// </summary>
    private static double ValueAtIncreasingTime(Curve curve, double time, ref int upper)
    {
        double[] times = curve.Times, values = curve.Values;
        if (time <= times[0]) return values[0];
        if (time >= times[^1]) return values[^1];
        while (times[upper] < time) upper++;
        if (times[upper] == time) return values[upper];
        int lower = upper - 1;
        return values[lower] + (values[upper] - values[lower])
            * (time - times[lower]) / (times[upper] - times[lower]);
    }

    /// <summary>
    /// Inverse with a forward-only cursor for increasing counts; the count lies in (values[0],
    /// values[^1]] past the guards.
    /// </summary>
    private static double TimeAtIncreasingCount(Curve curve, double count, ref int upper)
    {
        double[] times = curve.Times, values = curve.Values;
        if (count <= values[0]) return times[0];
        if (count > values[^1]) return double.PositiveInfinity;
        while (values[upper] < count) upper++;
        int lower = upper - 1;
        return times[lower] + (count - values[lower])
            * (times[upper] - times[lower]) / (values[upper] - values[lower]);
    }
}

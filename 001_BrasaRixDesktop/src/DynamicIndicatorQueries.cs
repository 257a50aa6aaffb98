using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Reflection;

namespace BrasaRix.Desktop;

// Archived dynamic results are reduced at the requested aggregation and the
// reduced view is paged.
internal static class DynamicIndicatorQueries
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Derived results live only as long as their State instance.
    /// </summary>
    private static readonly ConditionalWeakTable<DynamicIndicatorArchive.State, Derived> Cache = [];

    internal static JsonElement Read(
        string project,
        JsonElement run,
        DynamicIndicatorArchive.State state,
        string command,
        JsonElement args,
        Func<Dictionary<int, (double? Capacity, double? Speed)>> readRoads)
    {
        var performance = state.Performance;
        var native = performance.Version == 2;
        // Only the catalogue may take arcAggregationSeconds instead of aggregationSeconds. The
        // default is 300.
        var step = Int(args, command == "dynamic_kpi_catalog" &&
            args.TryGetProperty("arcAggregationSeconds", out _)
                ? "arcAggregationSeconds"
                : "aggregationSeconds",
            300);
        // The step must be a positive multiple of 60, so 120 passes and 90 fails. This also keeps
        // the divisions by step from being by zero.
        if (step < 60 || step % 60 != 0) throw new InvalidDataException("Invalid result aggregation.");
        var (first, last) = (performance.Whole.StartSeconds, performance.Whole.EndSeconds);
        var derived = Cache.GetOrCreateValue(state);
        if (command == "dynamic_kpi_network_movements")
        {
            Lazy<DynamicPerformance.MovementPoint[]> movements;
            // The lock only publishes the Lazy. Its factory runs later, outside the lock, and at
            // most once per state. A factory that throws has its exception cached and rethrown on
            // every later request for this state.
            lock (derived)
                movements = derived.Movements ??= new(() =>
                {
                    if (performance.Movements.Length > 0) return performance.Movements;
                    if (native) return DynamicPerformance.NetworkMovements(Curves(), first, last);
                    // The running totals live in captured variables, so ToArray must run inside
                    // the factory. Enumerating the sequence a second time would add every period
                    // again. For example, admitted values 10 and 5 ending at 300 and 600 give
                    // points (first,0), (300,10) and (600,15).
                    double admitted = 0, arrived = 0;
                    return performance.Periods
                        .Select(p => new DynamicPerformance.MovementPoint(p.EndSeconds,
                            admitted += p.Admitted, arrived += p.Arrived))
                        .Prepend(new DynamicPerformance.MovementPoint(first, 0, 0)).ToArray();
                });
            return JsonSerializer.SerializeToElement(new { movements = movements.Value }, Json);
        }
        // There are ceil((last - first) / step) ranges, and the last one is clipped to last. For
        // example, 0 to 1000 at step 300 gives four ranges, the last being 900 to 1000. When last
        // equals first there are no ranges.
        var ranges = Enumerable.Range(0,
                (int)Math.Ceiling((last - first) / step))
            .Select(i => (Start: first + i * (double)step,
                End: Math.Min(last, first + (i + 1d) * step))).ToArray();
        if (command == "dynamic_kpi_catalog")
        {
            var catalog = JsonSerializer.SerializeToNode(
                    performance with
                    {
                        Periods = [],
                        Whole = performance.Whole with { Arcs = [] }
                    },
                    Json)!.AsObject();
            // With web defaults, Periods serializes as "periods", so this replaces the emptied
            // list with the computed ranges.
            catalog["periods"] = JsonSerializer.SerializeToNode(
                ranges.Select((p, i) => new
                {
                    index = i,
                    period = i,
                    start = p.Start,
                    end = p.End,
                    step,
                    intervalSeconds = step
                }));
            catalog["nativeCurves"] = native;
            catalog["minimumAggregationSeconds"] = 60;
            catalog["available"] = true;
            catalog["runId"] = run.GetProperty("id").GetString();
            catalog["odIntervalMinutes"] = state.OdMinutes;
            return JsonSerializer.SerializeToElement(catalog);
        }
        // Any negative period means the whole run. Indexes past the last range are rejected.
        var period = Int(args, "period", -1);
        if (period >= ranges.Length) throw new InvalidDataException("Unknown result interval.");
        var range = period < 0 ? (first, last) : ranges[period];
        if (command == "dynamic_od_page")
        {
            var key = (period, step);
            var source = derived.Demand.GetOrAdd(key, _ => new(() =>
                Group(state.Demand, period, step, first, range))).Value;
            // Only the current (period, step) OD table is kept. Others are dropped after this one
            // is built. The period index is in the key because the same index covers a different
            // range under a different step.
            foreach (var item in derived.Demand.Keys)
                if (item.Item1 != key.Item1 || item.Item2 != key.Item2)
                    derived.Demand.TryRemove(item, out _);
            return OdPage(source, run.GetProperty("id").GetString()!, args);
        }
        DynamicPerformance.Period measured;
        if (period < 0) measured = performance.Whole;
        else if (native)
            measured = DynamicPerformance.Aggregate(Curves(), range.Item1, range.Item2,
                true) with { IntervalSeconds = step };
        else
        {
            // Only stored periods lying wholly inside the range count. A period that straddles
            // either edge is left out entirely. Arcs are merged per ordinal.
            var periods = performance.Periods
                .Where(p => p.StartSeconds >= range.Item1 &&
                    p.EndSeconds <= range.Item2).ToArray();
            measured = DynamicPerformance.Combine(periods, step) with
            {
                Arcs = periods.SelectMany(p => p.Arcs)
                    .GroupBy(a => a.Ordinal)
                    .Select(g => DynamicPerformance.CombineArcs(
                        g.ToArray(), range.Item1, range.Item2)).ToArray()
            };
        }
        // The arc table returns before network performance, so readRoads is not called.
        if (command == "dynamic_arc_page")
            return ArcResultsTable.Page(measured.Arcs.Select(
                    a => JsonSerializer.SerializeToNode(a, Json)!.AsObject()),
                args, null);
        var result = JsonSerializer.SerializeToNode(
            measured with { Arcs = [] }, Json)!.AsObject();
        // Network performance is built once per range and reused. This reads the roads once per
        // range.
        var network = derived.Network.GetOrAdd(range, _ =>
            new(() => Network(measured, state.Demand, readRoads))).Value;
        // A fresh node is parsed so the result owns its copy of the cached value.
        result["networkPerformance"] = JsonNode.Parse(network.GetRawText());
        // An ordinal with no matching arc yields "arc": null.
        if (args.TryGetProperty("ordinal", out var ordinal))
            result["arc"] = JsonSerializer.SerializeToNode(
                measured.Arcs.FirstOrDefault(a => a.Ordinal == ordinal.GetInt32()),
                Json);
        result["available"] = true;
        return JsonSerializer.SerializeToElement(result);

        DynamicPerformance.Evidence Curves()
        {
            Lazy<DynamicPerformance.Evidence> curves;
            lock (derived)
                curves = derived.Curves ??= new(() =>
                    SavedDynamicNetworkKpis.ReadNativeEvidence(project, run));
            return curves.Value;
        }
    }

    // Adds the mean travel time and delay of the cohorts that departed within
    // the period and completed their trips.
    private static JsonElement Network(
        DynamicPerformance.Period period,
        DynamicOdMetrics.Cohorts demand,
        Func<Dictionary<int, (double? Capacity, double? Speed)>> readRoads)
    {
        var result = JsonNode.Parse(DynamicNetworkPerformance.Compute(
            JsonSerializer.SerializeToNode(
                    period with { Arcs = [] }, Json)!.AsObject(),
            period.Arcs, readRoads()).GetRawText())!.AsObject();
        // A cohort counts when it departed in [start, end) and completed at least one trip. A
        // travel moment of 6000 seconds over 10 completions gives 10 minutes.
        var served = demand.Values.Where(r =>
            r.Start >= period.StartSeconds && r.Start < period.EndSeconds &&
            r.Completed > 0).ToArray();
        var completed = served.Sum(r => r.Completed);
        if (completed > 0)
        {
            result["meanMinutesPerServedUser"] =
                served.Sum(r => r.TravelMoment) / completed / 60;
            // Delay is given only when every served cohort has a reference. Otherwise it is null,
            // while time is still given.
            result["meanDelayMinutesPerServedUser"] = served.All(
                    r => r.ReferenceMoment != null && r.ReferenceWeight > 0)
                ? served.Sum(r => r.TravelMoment -
                    r.Completed * r.ReferenceMoment!.Value / r.ReferenceWeight) / completed / 60
                : null;
            // This assumes Compute's output has metricAvailability and labels objects.
            result["metricAvailability"]!["meanMinutesPerServedUser"] = true;
            result["metricAvailability"]!["meanDelayMinutesPerServedUser"] = true;
            result["labels"]!["meanMinutesPerServedUser"] = "Completed-cohort mean travel time";
            result["labels"]!["meanDelayMinutesPerServedUser"] = "Completed-cohort mean delay";
        }
        return JsonSerializer.SerializeToElement(result);
    }

    // Pro-rates the OD cohorts by their overlap with the requested range;
    // waiting is the released demand not yet admitted.
    private static DynamicOdMetrics.Row[] Group(
        DynamicOdMetrics.Cohorts demand, int period, int step,
        double origin, (double Start, double End) range)
    {
        var map = new Dictionary<(string Origin, string Destination, int Interval), Totals>();
        var scope = demand.Scope;
        var micro = demand.Method == "micro";
        foreach (var r in demand.Values)
        {
            // The fraction is the cohort's overlap with the range over its own duration. A cohort
            // from 0 to 600 against a range from 300 to 900 contributes 0.5.
            var fraction = period < 0 ? 1 : Math.Max(0,
                Math.Min(r.End, range.End) - Math.Max(r.Start, range.Start)) /
                (r.End - r.Start);
            if (fraction <= 0) continue;
            // For the whole run, each cohort goes into a step-sized departure interval, so origin
            // 0, step 300 and start 650 give interval 2. A single period collapses everything to
            // interval 0.
            var key = (r.Origin, r.Destination,
                period < 0 ? (int)((r.Start - origin) / step) : 0);
            if (!map.TryGetValue(key, out var t)) map.Add(key, t = new());
            t.Start = Math.Min(t.Start, r.Start); t.End = Math.Max(t.End, r.End);
            t.Released += r.Released * fraction; t.Admitted += r.Admitted * fraction;
            t.Completed += r.Completed * fraction;
            t.Waiting += Math.Max(0, r.Released - r.Admitted) * fraction;
            t.InNetwork += Math.Max(0, r.Admitted - r.Completed) * fraction;
            t.Travel += r.TravelMoment * fraction; t.Distance += r.DistanceMoment * fraction;
            // Micro results weight the reference time by completed trips, and others weight it by
            // released trips. The reference is a weighted mean, over the cohorts that have one, of
            // each cohort's reference moment divided by its weight.
            var weight = (micro ? r.Completed : r.Released) * fraction;
            if (r.ReferenceMoment is { } reference && r.ReferenceWeight > 0)
            {
                t.ReferenceWeight += weight;
                t.Reference += reference / r.ReferenceWeight * weight;
                t.AnyReference = true;
            }
            t.OriginWaiting += r.WaitingMoment * fraction;
        }
        return map.Select(p =>
        {
            var t = p.Value;
            var mean = t.Completed > 0 ? t.Travel / t.Completed : (double?)null;
            var reference = t.AnyReference && t.ReferenceWeight > 0
                ? t.Reference / t.ReferenceWeight : (double?)null;
            return new DynamicOdMetrics.Row(p.Key.Origin, p.Key.Destination, p.Key.Interval,
                t.Start, t.End, t.Released, t.Admitted, t.Completed, t.Waiting, t.InNetwork,
                mean, reference, mean - reference,
                t.Completed > 0 ? t.Distance / t.Completed : null,
                t.Admitted > 0 ? t.OriginWaiting / t.Admitted : 0,
                t.Completed >= t.Released - 1e-7 ? "completed" :
                    t.Admitted == 0 ? "waiting" : "incomplete", scope);
        }).OrderBy(r => r.Origin, StringComparer.Ordinal)
            .ThenBy(r => r.Destination, StringComparer.Ordinal)
            .ThenBy(r => r.DepartureInterval).ToArray();
    }

    private static JsonElement OdPage(DynamicOdMetrics.Row[] source,
        string run, JsonElement args)
    {
        var columns = DynamicPerformanceStore.Columns;
        IEnumerable<DynamicOdMetrics.Row> view = source;
        if (args.TryGetProperty("search", out var search) &&
            search.TryGetProperty("value", out var text))
        {
            var term = text.GetString();
            if (term is { Length: > 0 })
            {
                if (term.Length > 200) throw new InvalidDataException("OD search is too long.");
                view = view.Where(row =>
                    Contains(row.Origin, term) || Contains(row.Destination, term));
            }
        }
        if (args.TryGetProperty("filters", out var filters))
            foreach (var filter in filters.EnumerateObject())
            {
                var index = Array.IndexOf(columns, filter.Name);
                if (index < 0) throw new InvalidDataException("Unknown OD column.");
                if (filter.Value.ValueKind == JsonValueKind.String)
                {
                    var term = filter.Value.GetString()!;
                    if (term.Length > 200) throw new InvalidDataException("OD filter is too long.");
                    // A text filter matches against the invariant-culture text of the cell.
                    view = view.Where(row => Contains(
                        Convert.ToString(ValueAt(row, index), CultureInfo.InvariantCulture), term));
                }
                else
                    foreach (var condition in filter.Value.EnumerateObject())
                    {
                        // Bounds are inclusive and combine with the other filters. Null and string
                        // cells never pass a numeric bound.
                        if (condition.Name is not ("min" or "max") ||
                            !condition.Value.TryGetDouble(out var number) || !double.IsFinite(number))
                            throw new InvalidDataException("Invalid OD filter.");
                        var minimum = condition.Name == "min";
                        view = view.Where(row =>
                        {
                            var value = ValueAt(row, index);
                            return value is not null and not string &&
                                (minimum ? Convert.ToDouble(value) >= number
                                    : Convert.ToDouble(value) <= number);
                        });
                    }
            }
        var offset = Int(args, "start", 0);
        var length = Int(args, "length", 100);
        // A page holds 1 to 1000 rows. An offset past the end returns no rows.
        if (offset < 0 || length < 1 || length > 1000) throw new InvalidDataException("Invalid OD page.");
        // The filtered view is materialized once, so recordsFiltered and paging see the same rows.
        var rows = ReferenceEquals(view, source) ? source : view.ToArray();
        IOrderedEnumerable<DynamicOdMetrics.Row>? ordered = null;
        if (args.TryGetProperty("order", out var order))
            foreach (var o in order.EnumerateArray().Take(3))
            {
                var index = o.GetProperty("column").GetInt32();
                var direction = o.GetProperty("dir").GetString();
                if (index < 0 || index >= columns.Length || direction is not ("asc" or "desc"))
                    throw new InvalidDataException("Invalid OD order.");
                // Index and direction are declared inside the loop, so each comparer keeps its own
                // column and direction.
                Comparer<object?> compare = Comparer<object?>.Create((a, b) =>
                {
                    // Nulls sort last in both directions because they are handled before the sign
                    // is flipped.
                    if (a is null) return b is null ? 0 : 1;
                    if (b is null) return -1;
                    var result = a is string left && b is string right
                        ? StringComparer.Ordinal.Compare(left, right)
                        : Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
                    return direction == "asc" ? result : -result;
                });
                ordered = ordered is null
                    ? rows.OrderBy(row => ValueAt(row, index), compare)
                    : ordered.ThenBy(row => ValueAt(row, index), compare);
            }
        // The key columns break ties so paging stays stable. With no order given, rows keep the
        // origin, destination and interval order set by Group.
        IEnumerable<DynamicOdMetrics.Row> od = ordered is null ? rows : ordered
            .ThenBy(r => r.Origin, StringComparer.Ordinal)
            .ThenBy(r => r.Destination, StringComparer.Ordinal)
            .ThenBy(r => r.DepartureInterval);
        return JsonSerializer.SerializeToElement(new
        {
            valid = true,
            draw = Int(args, "draw", 0),
            recordsTotal = source.Length,
            recordsFiltered = rows.Length,
            data = od.Skip(offset).Take(length).Select(row =>
                columns.Select((name, i) => (name, value: ValueAt(row, i)))
                    .ToDictionary(p => p.name, p => p.value)),
            runId = run
        });
    }

    /// <summary>
    /// A missing property gives the fallback. A present non-integer value throws.
    /// </summary>
    private static int Int(JsonElement args, string name, int fallback) =>
        args.TryGetProperty(name, out var value) ? value.GetInt32() : fallback;

    private sealed class Totals
    {
        /// <summary>
        /// Infinite bounds let the first cohort set Start and End.
        /// </summary>
        internal double Start = double.PositiveInfinity, End = double.NegativeInfinity;
        internal double Released, Admitted, Completed, Waiting, InNetwork, Travel,
            Reference, ReferenceWeight, Distance, OriginWaiting;
        internal bool AnyReference;
    }

    private sealed class Derived
    {
        internal Lazy<DynamicPerformance.Evidence>? Curves;
        internal Lazy<DynamicPerformance.MovementPoint[]>? Movements;
        internal readonly ConcurrentDictionary<(double Start, double End), Lazy<JsonElement>> Network = [];
        internal readonly ConcurrentDictionary<(int Period, int Step), Lazy<DynamicOdMetrics.Row[]>> Demand = [];
    }

    /// <summary>
    /// Indexes are positions in DynamicPerformanceStore.Columns, and the two lists pair by
    /// position.
    /// </summary>
    internal static object? ValueAt(DynamicOdMetrics.Row row, int i) => i switch
    {
        0 => row.Origin, 1 => row.Destination, 2 => row.DepartureInterval,
        3 => row.StartSeconds, 4 => row.EndSeconds, 5 => row.Requested,
        6 => row.Admitted, 7 => row.Arrived, 8 => row.Waiting, 9 => row.InNetwork,
        10 => row.MeanSeconds, 11 => row.ReferenceSeconds, 12 => row.DelaySeconds,
        13 => row.MeanDistanceKm,
        14 => row.Admitted > 0 ? row.OriginWaitingSeconds : null,
        15 => row.Status, 16 => row.Scope,
        _ => throw new InvalidDataException("Unknown OD column.")
    };

    /// <summary>
    /// A null cell never matches.
    /// </summary>
    internal static bool Contains(string? value, string text) =>
        value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
}

/*
 * Turns a within-day assignment time profile into validated interval bands and then into a flat
 * list of clock times in seconds. A profile is a JSON array of rows, each with a start, an end and
 * an interval count. Normalize checks and rebuilds these rows, Clock expands them into boundary
 * times padded past the simulation end, and UniformStep reports whether those times are evenly
 * spaced. EquivalentConfiguration compares two configurations by the clock their profiles produce
 * rather than by their raw JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class WithinDayTimeProfile_GPT
{
    internal const string Invalid = "Use contiguous time bands from the reference start to the simulation end, with a positive interval count and whole-second intervals.";

    /// <summary>
    /// Splits [0, end] into one band of 900-second intervals plus a one-interval remainder band.
    /// For example, end = 2000 gives (0, 1800, 2) and (1800, 2000, 1); end = 600 gives only (0,
    /// 600, 1); end = 0 gives an empty array.
    /// </summary>
    internal static JsonArray Default(double end)
    {
        var rows = new JsonArray();
        var fifteen = (int)Math.Floor(end / 900);
        if (fifteen > 0) rows.Add(Row(0, fifteen * 900, fifteen));
        if (end > fifteen * 900) rows.Add(Row(fifteen * 900, end, 1));
        return rows;
    }

    private static JsonObject Row(double start, double end, int count) => new() { ["startSeconds"] = start, ["endSeconds"] = end, ["intervalCount"] = count };

    /// <summary>
    /// Bands must follow one another with no gap, starting at 0 and ending exactly at end. Starts,
    /// ends and counts must be whole numbers, and each interval must be at least one whole second
    /// wide. Missing or mistyped properties surface as the same Invalid error.
    /// </summary>
    internal static JsonArray Normalize(JsonNode? value, double end)
    {
        if (value is not JsonArray rows || rows.Count <= 0 || !double.IsFinite(end) || end <= 0) throw WithinDayStaticSource.Error(Invalid);
        var result = new JsonArray();
        double expected = 0;
        try
        {
            foreach (var node in rows)
            {
                var start = node!["startSeconds"]!.GetValue<double>();
                var finish = node["endSeconds"]!.GetValue<double>();
                var count = JsonSerializer.Deserialize<double>(node["intervalCount"]!);
                var width = (finish - start) / count;
                // Summing the four values rejects NaN or infinity in any one of them in a single
                // test; 1e-9 allows for rounding when the width comes from a division.
                if (!double.IsFinite(start + finish + count + width) || start != expected || finish <= start || finish > end ||
                    count is < 1 or > int.MaxValue || count != Math.Truncate(count) || start != Math.Truncate(start) || finish != Math.Truncate(finish) ||
                    width < 1 || Math.Abs(width - Math.Round(width)) > 1e-9) throw WithinDayStaticSource.Error(Invalid);
                result.Add(Row(start, finish, (int)count));
                expected = finish;
            }
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException or NullReferenceException or OverflowException or JsonException) { throw WithinDayStaticSource.Error(Invalid); }
        if (expected != end) throw WithinDayStaticSource.Error(Invalid);
        return result;
    }

    /// <summary>
    /// Without a profile, the clock ticks every 900 seconds up to the first multiple at or beyond
    /// end + clearance: end 2000 with clearance 1800 gives 0, 900, …, 4500. With bands (0,1800,2)
    /// and (1800,2000,1) it gives 0, 900, 1800, 2000, then 2200 to 3600 in 200-second steps, then
    /// 3800.
    /// </summary>
    internal static double[] Clock(JsonObject plan, double clearance)
    {
        double end = plan["endSeconds"]!.GetValue<double>();
        if (plan["assignmentTimeProfile"] is null)
            return Enumerable.Range(0, (int)Math.Ceiling((end + clearance) / 900) + 1).Select(k => k * 900.0).ToArray();
        var rows = Normalize(plan["assignmentTimeProfile"], end);
        var result = new List<double> { 0 };
        double width = 0;
        foreach (var node in rows)
        {
            var start = node!["startSeconds"]!.GetValue<double>();
            var finish = node["endSeconds"]!.GetValue<double>();
            var count = node["intervalCount"]!.GetValue<int>();
            width = (finish - start) / count;
            for (var k = 1; k <= count; k++) result.Add(start + k * width);
        }
        // Pads past end using the width of the last band; the exact end + clearance is then added
        // once, even when it falls off that step.
        for (var t = end + width; t < end + clearance; t += width) result.Add(t);
        if (clearance > 0) result.Add(end + clearance);
        return result.ToArray();
    }

    /// <summary>
    /// Reads clock[1], so the clock needs at least two entries; returns null as soon as any gap
    /// differs from the first by 1e-9 or more.
    /// </summary>
    internal static double? UniformStep(double[] clock)
    {
        var step = clock[1] - clock[0];
        return clock.Zip(clock.Skip(1)).All(p => Math.Abs(p.Second - p.First - step) < 1e-9) ? step : null;
    }

    internal static bool EquivalentConfiguration(JsonObject before, JsonObject after)
    {
        // Drops metadata fields and fills in derived values, so that configurations producing the
        // same threshold, the same clock and an aliased routing method compare equal.
        JsonObject Scientific(JsonObject definition)
        {
            var clone = definition.DeepClone().AsObject();
            foreach (var property in new[] { "name", "version", "savedUtc", "subnetworkAreaId" }) clone.Remove(property);
            if (WithinDayConfiguration_GPT.Method(clone) == "due") clone.Remove("freeFlowThresholdPercent");
            else clone["freeFlowThresholdPercent"] = WithinDayConfiguration_GPT.FreeFlowThreshold(clone);
            if (WithinDayConfiguration_GPT.Method(clone) == "dnl") clone.Remove("assignmentTimeProfile");
            else clone["assignmentTimeProfile"] = JsonSerializer.SerializeToNode(Clock(clone, 1800));
            if (clone["routingMethod"]?.ToString() == "dsp-layer-15") clone["routingMethod"] = "dsp-layer";
            return clone;
        }
        return JsonNode.DeepEquals(Scientific(before), Scientific(after));
    }
}

/*
 * Simulates vehicles passing through one road link over a series of equal time intervals and
 * returns the cumulative inflow and outflow curves as a JSON element. RunTrajectoryLink reads and
 * validates its arguments with ReadArray, ReadNumber and ReadOptionalNumber. These throw
 * ArgumentException, which is turned into an error result shaped by Error. Each interval first
 * computes the vehicles leaving from the upstream curve and then the vehicles entering from the
 * downstream curve.
 */
#nullable enable

using System;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;


/// <summary>Server-side traffic timeline and full-sample editing service.</summary>
internal static class BrasaRixTrafficFlowService
{
    /// <summary>
    /// Upper limit on the number of demand intervals in one request.
    /// </summary>
    internal const int MaximumIntervals = 20_000;

    /// <summary>
    /// Link transmission on one link with a triangular fundamental diagram: the cumulative inflow
    /// is limited by the link's receiving flow (cumulative outflow one backward-wave time ago plus
    /// the jam storage), the cumulative outflow by the sending flow (cumulative inflow one
    /// free-flow time ago), the capacity and the downstream supply of each interval.
    /// </summary>
    internal static JsonElement RunTrajectoryLink(JsonElement arguments)
    {
        // Only ArgumentException from the readers becomes an invalid_arguments result. Any other
        // exception propagates.
        try
        {
            double[] demand = ReadArray(arguments, "upstreamDemand");
            // When downstreamSupply is absent, every interval gets infinite supply, so only
            // capacity limits the outflow. When it is present but not an array, ReadArray throws.
            double[] supply = arguments.TryGetProperty("downstreamSupply", out _)
                ? ReadArray(arguments, "downstreamSupply") : Enumerable.Repeat(double.PositiveInfinity, demand.Length).ToArray();
            double step = ReadNumber(arguments, "intervalSeconds");
            double length = ReadNumber(arguments, "lengthMeters");
            double speed = ReadNumber(arguments, "freeFlowSpeedMetersPerSecond");
            double capacity = ReadNumber(arguments, "capacityVehiclesPerHour");
            double jamDensity = ReadOptionalNumber(arguments, "jamDensityVehiclesPerKilometre", 150d);
            if (demand.Length == 0 || demand.Length > MaximumIntervals || supply.Length != demand.Length)
                return Error("invalid_profile", $"upstreamDemand needs 1 to {MaximumIntervals} intervals and downstreamSupply the same count.");
            // Requires the jam storage in vehicles to exceed the vehicles on the link at capacity
            // in free flow, which keeps the backward-wave time positive. For example, 1000 m, 20
            // m/s, 1800 veh/h and 150 veh/km give a storage of 150 against a load of 0.5 veh/s ×
            // 50 s = 25.
            if (step <= 0 || length <= 0 || speed <= 0 || capacity <= 0 || jamDensity * length / 1000d <= capacity / 3600d * length / speed)
                return Error("invalid_link", "The interval, length, speed and capacity must be positive and the jam storage larger than the free-flow load.");
            double storage = jamDensity * length / 1000d;
            // With the numbers above: 150 × 3600 / 1800 − 1000 / 20 = 300 − 50 = 250 s.
            double waveSeconds = storage * 3600d / capacity - length / speed;
            // Capacity converted to vehicles per interval, for example 1800 veh/h over 60 s gives
            // 30.
            double perStep = capacity / 3600d * step;
            // Entry 0 is time zero with no vehicles, and entry t is the end of interval t, hence
            // one more entry than there are intervals.
            var inflow = new double[demand.Length + 1];
            var outflow = new double[demand.Length + 1];
            // Reads a cumulative curve at any time by linear interpolation between interval ends.
            // Times at or before zero read 0, and every query in the loop is for a time earlier
            // than now.
            double At(double[] curve, double seconds)
            {
                // For example, 90 s with a 60 s step gives position 1.5, index 1, and the value
                // curve[1] + 0.5 × (curve[2] − curve[1]).
                double position = seconds / step;
                if (position <= 0) return 0;
                int index = Math.Min((int)position, curve.Length - 2);
                return curve[index] + (curve[index + 1] - curve[index]) * Math.Min(1d, position - index);
            }
            for (int t = 1; t <= demand.Length; t++)
            {
                double now = t * step;
                // Vehicles that entered at least one free-flow travel time ago and have not yet
                // left.
                double sending = At(inflow, now - length / speed) - outflow[t - 1];
                // The vehicles leaving are limited by sending, by capacity and by this interval's
                // downstream supply in vehicles. Negative sending and negative supply count as
                // zero.
                double leaving = Math.Min(Math.Max(0, sending), Math.Min(perStep, Math.Max(0, supply[t - 1]) / 3600d * step));
                outflow[t] = outflow[t - 1] + leaving;
                // Uses outflow[t], which was written just above, so this interval's departures can
                // free room for arrivals.
                double receiving = At(outflow, now - waveSeconds) + storage - inflow[t - 1];
                // Demand in veh/h is converted to vehicles per interval. A negative demand is
                // clamped to zero on the next line, so the cumulative curves never decrease.
                double entering = Math.Min(demand[t - 1] / 3600d * step, Math.Min(perStep, Math.Max(0, receiving)));
                inflow[t] = inflow[t - 1] + Math.Max(0, entering);
            }
            // vehiclesOnLink pairs the two curves point by point, so it also has intervals + 1
            // entries.
            return JsonSerializer.SerializeToElement(new
            {
                ok = true,
                intervals = demand.Length,
                backwardWaveSeconds = waveSeconds,
                cumulativeInflow = inflow,
                cumulativeOutflow = outflow,
                vehiclesOnLink = inflow.Zip(outflow, (a, b) => a - b).ToArray()
            });
        }
        catch (ArgumentException exception)
        {
            return Error("invalid_arguments", exception.Message);
        }
    }

    /// <summary>
    /// An empty array passes this reader and is rejected afterwards by the interval-count check.
    /// </summary>
    private static double[] ReadArray(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Array)
            throw new ArgumentException(propertyName + " must be an array of finite numbers.");
        double[] result = new double[value.GetArrayLength()];
        int index = 0;
        foreach (JsonElement item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number ||
                !item.TryGetDouble(out double number) ||
                !double.IsFinite(number))
                throw new ArgumentException(propertyName + " must contain only finite numbers.");
            result[index++] = number;
        }
        return result;
    }

    private static double ReadNumber(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDouble(out double number) ||
            !double.IsFinite(number))
            throw new ArgumentException(propertyName + " must be a finite number.");
        return number;
    }

    /// <summary>
    /// A property that is present but invalid, including JSON null, throws instead of falling back
    /// to the default.
    /// </summary>
    private static double ReadOptionalNumber(
        JsonElement parent, string propertyName, double defaultValue) =>
        parent.TryGetProperty(propertyName, out _) ? ReadNumber(parent, propertyName)
                                                   : defaultValue;

    /// <summary>
    /// Every failure returns {ok: false, error: {code, message}}, which mirrors the ok flag of a
    /// success result.
    /// </summary>
    private static JsonElement Error(string code, string message) =>
        JsonSerializer.SerializeToElement(
            new { ok = false, error = new { code, message } });
}

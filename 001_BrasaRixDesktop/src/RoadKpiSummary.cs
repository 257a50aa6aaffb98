/*
 * Builds one JSON summary of network-average road KPIs from per-arc records and trip totals.
 * Network sums are computed first. Averages divide them by a trip-based basis and are null when
 * that basis or a needed sum is missing. Three histograms bucket the arcs by delay, time ratio and
 * capacity ratio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>Assignment network-average arc KPIs from optional per-arc outputs.</summary>
internal static class RoadKpiSummary
{
    /// <summary>Aggregates that depend on an optional per-arc value are null when any arc with flow lacks it.</summary>
    internal static JsonElement Compute(
        IReadOnlyList<Arc> arcs,
        double served, double unserved, double intrazonal, double demand,
        double hours, string scopeLabel, bool demandRates = true)
    {
        double VehicleHours = arcs.Sum(a => a.VehicleHours);
        // Arcs with zero flow may lack distance and add nothing. One flowing arc without it makes
        // the total null.
        double? VehicleKm = arcs.All(a => a.Flow == 0 || a.VehicleKm.HasValue)
            ? arcs.Sum(a => a.VehicleKm ?? 0d) : null;
        double? DelayHours = arcs.All(a => a.Flow == 0 || a.DelayHours.HasValue)
            ? arcs.Sum(a => a.DelayHours ?? 0d) : null;
        // This is null whenever DelayHours is null, because of lifted nullable subtraction.
        double? FreeFlowHours = VehicleHours - DelayHours;
        // With demandRates true, served is treated as a rate over the period. For example, served
        // 1000 trips and hours 2 give a basis of 2000, so 500 vehicle-hours average 15 minutes.
        double DemandRateBasis = served * (demandRates ? hours : 1d);
        bool CapacityKnown = arcs.Any(a => a.CapacityRatio.HasValue);
        // A null ratio fails the pattern match, so only arcs with a known ratio above 1 are
        // counted.
        var Oversaturated = arcs.Where(a => a.CapacityRatio is > 1).ToArray();

        object Histogram(Func<Arc, double?> value, double[] bounds, string unit)
            => new
            {
                unit,
                buckets = Enumerable.Range(0, bounds.Length + 1).Select(i =>
                {
                    // bounds of length n give n+1 buckets. The first bucket has no lower edge and
                    // the last has no upper edge.
                    double? lower = i == 0 ? null : bounds[i - 1], upper = i == bounds.Length ? null : bounds[i];
                    Arc[] members = arcs.Where(a =>
                    {
                        double? item = value(a);
                        // The lower edge is exclusive and the upper edge inclusive. A 10-second
                        // delay lands in (0,10], and zero or negative delays land in the first
                        // bucket.
                        return item is { } number && double.IsFinite(number) &&
                            (lower is null || number > lower) && (upper is null || number <= upper);
                    }).ToArray();
                    // A missing length or distance adds 0 to the bucket sums. lengthUnknown counts
                    // every arc without a length, not just the arcs in this bucket.
                    return new { lower, upper, links = members.Length,
                        lengthKm = members.Sum(a => a.LengthKm ?? 0d), vehicleKm = members.Sum(a => a.VehicleKm ?? 0d) };
                }).ToArray(),
                unknown = arcs.Count(a => value(a) is not { } number || !double.IsFinite(number)),
                lengthUnknown = arcs.Count(a => a.LengthKm is null) };
        // A null sum makes any average derived from it null. oversaturatedLengthKm is also null
        // when an oversaturated arc lacks a length.
        return JsonSerializer.SerializeToElement(new
        {
            known = true,
            schemaVersion = 1,
            scope = scopeLabel,
            hours,
            vehicleHours = VehicleHours,
            freeFlowVehicleHours = FreeFlowHours,
            vehicleDistanceKm = VehicleKm,
            delayVehicleHours = DelayHours,
            averageTravelTimeMinutes = DemandRateBasis > 0 ? VehicleHours * 60 / DemandRateBasis : (double?)null,
            averageDelayMinutes = DemandRateBasis > 0 ? DelayHours * 60 / DemandRateBasis : null,
            averageSpeedKmh = VehicleHours > 0 ? VehicleKm / VehicleHours : null,
            travelTimeFreeFlowRatio = FreeFlowHours > 0 ? VehicleHours / FreeFlowHours : null,
            completionRate = served + unserved > 0 ? served / (served + unserved) : (double?)null,
            flowConservationError = served + unserved + intrazonal - demand,
            oversaturatedLinks = CapacityKnown ? Oversaturated.Length : (int?)null,
            oversaturatedLengthKm = CapacityKnown && Oversaturated.All(a => a.LengthKm.HasValue)
                ? Oversaturated.Sum(a => a.LengthKm.Value) : (double?)null,
            capacityKnownLinks = arcs.Count(a => a.CapacityRatio.HasValue),
            travelTimeHistogram = Histogram(a => a.Time - a.Reference, [0,10,30,60,120,300], "seconds"),
            timeRatioHistogram = Histogram(a => a.Reference > 0 ? a.Time / a.Reference : null, [1,1.25,1.5,2,3], "ratio"),
            capacityRatioHistogram = Histogram(a => a.CapacityRatio, [0.5,0.75,1,1.25,1.5], "ratio")
        });
    }

    /// <summary>One assigned link record; optional outputs are null when unavailable.</summary>
    internal sealed record Arc(
        double Flow, double? Time, double? Reference, double? LengthKm,
        double? CapacityRatio, double VehicleHours, double? VehicleKm, double? DelayHours);
}

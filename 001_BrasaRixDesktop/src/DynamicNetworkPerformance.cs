/*
 * Builds a road KPI summary for one saved period from dynamic arc aggregates. Compute maps each
 * arc into a RoadKpiSummary.Arc, passes period counters and the observed hours to
 * RoadKpiSummary.Compute, then adds a congestion index, aliased fields, availability flags and
 * labels before returning the result as a JsonElement.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>Read-only road KPI adapter over saved dynamic temporal aggregates.</summary>
internal static class DynamicNetworkPerformance
{
    /// <summary>
    /// The period must carry numeric endSeconds, startSeconds, arrived, waiting, vehicles and
    /// requested, since each is read with a null-forgiving cast.
    /// </summary>
    internal static JsonElement Compute(JsonObject period,
        IReadOnlyList<DynamicPerformance.Arc> arcs,
        IReadOnlyDictionary<int, (double? LengthKm, double? DirectionalCapacityVehiclesPerLanePerHour)>? roads = null)
    {
        // For example, startSeconds 0 and endSeconds 5400 give 1.5 observed hours.
        double observedHours = ((double)period["endSeconds"]! - (double)period["startSeconds"]!) / 3600d;
        // Arc length prefers the supplied road length, else VehicleKm per completed cohort
        // vehicle, else null. The capacity ratio is dropped when a roads table is given but the
        // arc's capacity is missing or not positive.
        var result = JsonSerializer.SerializeToNode(
            RoadKpiSummary.Compute(arcs.Select(a => new RoadKpiSummary.Arc(
                a.EntryRate,
                a.TravelSeconds,
                a.ReferenceSeconds,
                roads?.GetValueOrDefault(a.Ordinal).LengthKm is { } lengthKm
                    ? lengthKm
                    : a.CompletedCohortVehicles > 0d ? a.VehicleKm / a.CompletedCohortVehicles : null,
                roads is null ? a.CapacityRatio : roads.GetValueOrDefault(a.Ordinal).DirectionalCapacityVehiclesPerLanePerHour > 0d
                    ? a.CapacityRatio
                    : null,
                a.VehicleHours,
                a.VehicleKm,
                a.DelayHours)).ToArray(),
                served: (double)period["arrived"]!,
                unserved: (double)period["waiting"]! + (double)period["vehicles"]!,
                intrazonal: 0d, demand: (double)period["requested"]!,
                hours: observedHours, scopeLabel: "Saved temporal aggregates. Distance and congestion use completed arc-entry cohorts; vehicle-hours cover the selected observation period.", demandRates: false))!.AsObject();
        // Performance fractions require demand-to-service classification; temporal flow
        // aggregates are not a substitute for that accounting.
        var totalArcHours = arcs.Sum(a => a.CompletedCohortHours);
        // For example, 10 completed vehicles with 360 reference seconds give 1 free-flow hour, so
        // 1.5 cohort hours yield an index of 1.5.
        var freeFlowHours = arcs.Sum(a => a.CompletedCohortVehicles * a.ReferenceSeconds / 3600d);
        // The index is null when either sum is zero, which avoids division by zero.
        result["congestionIndex"] = totalArcHours > 0 && freeFlowHours > 0 ? totalArcHours / freeFlowHours : null;
        // DeepClone is needed because a JsonNode can belong to only one parent.
        result["vehicleKilometres"] = result["vehicleDistanceKm"]?.DeepClone();
        result["meanSpeedKph"] = period["speedKph"]?.DeepClone();
        result["demandAvailable"] = false;
        result["metricAvailability"] = new JsonObject { ["meanMinutesPerServedUser"] = false, ["meanDelayMinutesPerServedUser"] = false, ["zeroFlowVehicleHours"] = false, ["servedDemandShare"] = false, ["demandAccountingResidual"] = false };
        result["labels"] = new JsonObject { ["vehicleKilometres"] = "Completed-cohort vehicle-kilometres", ["meanSpeedKph"] = "Completed-cohort mean speed", ["congestionIndex"] = "Completed-cohort congestion index", ["overloadedArcCount"] = "Links with mean flow above capacity", ["overloadedLengthKm"] = "Road length with mean flow above capacity" };
        return JsonSerializer.SerializeToElement(result);
    }
}

/*
 * Parses, validates and previews a transit service plan held as JSON. Parse caps the raw size,
 * deserializes with web defaults that reject unknown members, and runs ValidateShape, which throws
 * InvalidDataException through Fail at the first broken rule. Evaluate re-runs that validation,
 * then uses caller-supplied distances to derive per-period supply, protected-stop coverage and a
 * paired-direction fleet estimate. It collects issues instead of throwing and returns everything
 * as a JsonElement. Evaluate's dictionary lookups and null-forgiving operators rely on validation
 * having passed.
 */
using System.IO;
using System.Text.Json;
using BrasaRix.TransitOperations;

namespace BrasaRix.Desktop;

/// <summary>
/// Small service-plan model and deterministic preview. It has no
/// routing, assignment, benefit, or generalised-cost claim. Distances are
/// supplied by the caller.
/// </summary>
internal static class TransitDesignModel
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching. Disallow makes any JSON
    /// property without a matching member a deserialization error, which Parse reports as an
    /// invalid plan.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    internal static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, Options);

    internal static TransitDesignPlan Parse(JsonElement value)
    {
        // The limit counts characters of the raw JSON text and is checked before any
        // deserialization work.
        if (value.GetRawText().Length > 8_000_000)
            throw new InvalidDataException("The service plan is too large for this editor.");
        TransitDesignPlan? plan;
        // JsonException is rewrapped so callers only need to handle InvalidDataException for bad
        // input.
        try { plan = JsonSerializer.Deserialize<TransitDesignPlan>(value, Options); }
        catch (JsonException ex) { throw new InvalidDataException("Invalid service plan: " + ex.Message); }
        // A literal JSON null deserializes to null rather than throwing, so it is rejected here.
        if (plan is null) throw new InvalidDataException("A service plan is required.");
        ValidateShape(plan);
        return plan;
    }

    /// <summary>
    /// Checks run in order and Fail throws, so each later check can assume that earlier collections
    /// are non-null and within their size limits.
    /// </summary>
    internal static void ValidateShape(TransitDesignPlan plan)
    {
        TransitBusAccess.Validate(plan.BusAccess);
        Text(plan.Name, "Plan name");
        Text(plan.DayType, "Service day / calendar assumption");
        if (plan.Notes is null || plan.Notes.Length > 20_000) Fail("Supply plan notes (at most 20,000 characters).");
        if (plan.Periods is null || plan.Periods.Length is < 1 or > 96 || plan.Periods.Any(x => x is null))
            Fail("Supply 1–96 service periods.");
        if (plan.Vehicles is null || plan.Vehicles.Length is < 1 or > 100 || plan.Vehicles.Any(x => x is null))
            Fail("Supply 1–100 vehicle types.");
        if (plan.Patterns is null || plan.Patterns.Length is < 1 or > 1000 || plan.Patterns.Any(x => x is null))
            Fail("Supply 1–1,000 directional patterns.");
        if (plan.ProtectedStopIds is null || plan.ProtectedStopIds.Length > 10_000)
            Fail("Invalid protected-stop list.");
        // Unique also applies Text to every ID, so IDs must be non-blank and at most 300
        // characters, compared ordinally.
        Unique(plan.Periods.Select(x => x.Id), "period");
        Unique(plan.Vehicles.Select(x => x.Id), "vehicle");
        Unique(plan.Patterns.Select(x => x.Id), "pattern");
        Unique(plan.ProtectedStopIds, "protected stop");
        // After sorting by start, previous holds the prior period's end. Touching periods pass:
        // 0–360 then 360–600 is accepted, because 360 < 360 is false. The initial -1 leaves the
        // first period bounded only by start >= 0.
        var previous = -1;
        foreach (var period in plan.Periods.OrderBy(p => p.StartMinute))
        {
            if (period.StartMinute is < 0 or > 2880 || period.EndMinute > 2880 ||
                period.StartMinute >= period.EndMinute || period.StartMinute < previous)
                Fail("Periods must not overlap and must lie within one 00:00–48:00 service day.");
            previous = period.EndMinute;
        }
        foreach (var vehicle in plan.Vehicles)
        {
            Text(vehicle.Name, "Vehicle name");
            // Capacity must be positive, while an available fleet of zero is allowed.
            if (vehicle.Capacity is <= 0 or > 10_000 || vehicle.Available is < 0 or > 100_000)
                Fail("Invalid capacity or available fleet.");
            if (vehicle.SeatedCapacity is < 0 || vehicle.SeatedCapacity > vehicle.Capacity)
                Fail("Seated capacity must be between zero and total vehicle capacity.");
        }
        // Duplicates were already rejected by Unique, so ToDictionary cannot throw on a repeated
        // pattern ID here.
        var periodIds = plan.Periods.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        var vehicleIds = plan.Vehicles.Select(v => v.Id).ToHashSet(StringComparer.Ordinal);
        var patternIds = plan.Patterns.ToDictionary(p => p.Id, StringComparer.Ordinal);
        foreach (var pattern in plan.Patterns)
        {
            TransitDesignDrawing.Validate(pattern);
            Text(pattern.Name, "Pattern name");
            if (pattern.SourceRouteId is not null) Text(pattern.SourceRouteId, "Source route");
            // There is one segment per consecutive stop pair, so a pattern with 5 stops needs
            // exactly 4 segment IDs.
            if (pattern.StopIds is null || pattern.StopIds.Length is < 2 or > 2000 ||
                pattern.SegmentIds is null || pattern.SegmentIds.Length != pattern.StopIds.Length - 1)
                Fail("Each pattern needs ordered stops and one directed segment per stop pair.");
            foreach (var stop in pattern.StopIds) Text(stop, "Stop ID");
            foreach (var segment in pattern.SegmentIds) Text(segment, "Segment ID");
            // A null vehicle type becomes the empty string, which never matches because vehicle
            // IDs are non-blank.
            if (!vehicleIds.Contains(pattern.VehicleTypeId ?? "")) Fail("Choose a known vehicle type for " + pattern.Id);
            // Running time must be above zero, while layover may be zero; both are capped at 2880
            // minutes.
            PositiveOptional(pattern.RunningMinutes, false, "Running time including dwell");
            PositiveOptional(pattern.TurnaroundMinutes, true, "Terminal layover/recovery");
            var timing = pattern.RoadAlignment;
            if (timing is not null)
            {
                if (timing.LinkIds is null || timing.LinkIds.Length is < 1 or > 5000)
                    Fail("Supply 1–5000 directed road links for calendar timing.");
                foreach (var link in timing.LinkIds) Text(link, "Road link ID");
                PositiveOptional(timing.FixedMinutes, true, "Fixed stop/junction minutes");
                Text(timing.Evidence, "Road alignment and delay evidence");
            }
            if (pattern.CalendarTiming is not null)
            {
                // Calendar timing stays valid only while the alignment hash and the running time
                // match the values it was computed from.
                if (pattern.RoadAlignment is null ||
                    pattern.CalendarTiming.AlignmentHash != CalendarTransitService.AlignmentHash(pattern.RoadAlignment) ||
                    pattern.RunningMinutes != pattern.CalendarTiming.RunningMinutes)
                    Fail("Calendar timing is stale after editing road alignment or running time; recalculate or clear its reference.");
            }
            // Periods cannot overlap, so a pattern with calendar timing may have nonzero frequency
            // only in the single period whose bounds equal the timing's period.
            if (pattern.CalendarTiming is { } timed && plan.Periods.Where(t => pattern.Frequencies?.GetValueOrDefault(t.Id) > 0)
                .Any(t => t.StartMinute != timed.PeriodStart || t.EndMinute != timed.PeriodEnd))
                Fail("Calendar timing belongs to another service period; recalculate or clear its reference.");
            // The note must be present even for "unknown", although it may then be blank.
            if (pattern.EngineeringStatus is not ("unknown" or "reviewed" or "infeasible") ||
                pattern.EngineeringNote is null || pattern.EngineeringNote.Length > 10_000)
                Fail("Invalid engineering review.");
            if (pattern.EngineeringStatus != "unknown" && string.IsNullOrWhiteSpace(pattern.EngineeringNote))
                Fail("Record evidence for the engineering review.");
            // SetEquals requires exactly one frequency key per period and no extra keys, so
            // Evaluate can index Frequencies by any period ID.
            if (pattern.Frequencies is null || !periodIds.SetEquals(pattern.Frequencies.Keys) ||
                pattern.Frequencies.Values.Any(f => !double.IsFinite(f) || f < 0 || f > 3600))
                Fail("Supply a non-negative frequency (departures/hour) for every period; use zero for no service.");
            // Pairing must be mutual and may not point to the pattern itself; a reverse ID naming
            // an unknown pattern also fails.
            if (pattern.ReversePatternId is not null &&
                (pattern.ReversePatternId == pattern.Id ||
                 !patternIds.TryGetValue(pattern.ReversePatternId, out var reverse) ||
                 reverse.ReversePatternId != pattern.Id))
                Fail("Direction pairs must refer to one another.");
        }
    }

    /// <summary>
    /// Distances are keyed by pattern ID, and a missing or null entry means the length is unknown.
    /// Source issues are copied first so the result keeps them ahead of the new findings.
    /// </summary>
    internal static JsonElement Evaluate(TransitDesignPlan plan, IReadOnlyDictionary<string, double?> distances,
        IReadOnlyList<TransitDesignIssue> sourceIssues)
    {
        ValidateShape(plan);
        var issues = new List<TransitDesignIssue>(sourceIssues);
        var supply = new List<TransitDesignSupply>();
        var fleet = new List<TransitDesignFleet>();
        var vehicles = plan.Vehicles.ToDictionary(v => v.Id);
        var pairsByPattern = plan.Patterns.ToDictionary(p => p.Id);
        foreach (var pattern in plan.Patterns)
        {
            if (pattern.EngineeringStatus == "infeasible")
                issues.Add(new TransitDesignIssue("engineering", pattern.Id, "violation",
                    "The recorded engineering review rejects this pattern: " + pattern.EngineeringNote));
            else if (pattern.EngineeringStatus == "unknown")
                issues.Add(new TransitDesignIssue("engineering_pending", pattern.Id, "missing",
                    "Review bus-link access, stops and vehicle compatibility."));
            // An unknown distance is reported once per pattern and then propagated as null into
            // that pattern's service-kilometre figures.
            if (!distances.TryGetValue(pattern.Id, out var km) || km is null)
                issues.Add(new TransitDesignIssue("distance_missing", pattern.Id, "missing", "Segment lengths are unavailable; service kilometres remain unknown."));
            if (pattern.RunningMinutes is null)
                issues.Add(new TransitDesignIssue("running_time_missing", pattern.Id, "missing", "Enter one-way running time including dwell."));
            foreach (var period in plan.Periods)
            {
                // Despite its name, vehiclesPerHour holds frequency times period length in hours,
                // i.e. departures in the whole period. For example, 6 per hour over minutes
                // 420–540 gives 6*120/60 = 12, which yields 12×capacity places, 12×km service
                // kilometres and 12×running/60 vehicle hours.
                var vehiclesPerHour = pattern.Frequencies![period.Id] * (period.EndMinute - period.StartMinute) / 60;
                supply.Add(new TransitDesignSupply(pattern.Id, period.Id, vehiclesPerHour,
                    vehiclesPerHour * vehicles[pattern.VehicleTypeId!].Capacity,
                    vehiclesPerHour == 0 ? 0 : km is null ? null : km.Value * vehiclesPerHour,
                    vehiclesPerHour == 0 ? 0 : pattern.RunningMinutes is null ? null : pattern.RunningMinutes.Value * vehiclesPerHour / 60));
            }
        }
        // Each protected stop is tested against each period: some pattern visiting the stop must
        // have nonzero frequency in that period.
        foreach (var stop in plan.ProtectedStopIds)
            foreach (var period in plan.Periods)
                if (!plan.Patterns.Any(p => p.StopIds!.Contains(stop) && p.Frequencies![period.Id] > 0))
                    issues.Add(new TransitDesignIssue("protected_stop", stop + "/" + period.Id, "violation", "Protected stop has no active service in this period. This test does not establish useful OD accessibility."));
        foreach (var period in plan.Periods)
        {
            // Fleet is totalled per vehicle type and per period. A null total marks it unknown and
            // absorbs later additions, because null plus a number is null.
            var fleetByVehicle = plan.Vehicles.ToDictionary(v => v.Id, _ => (double?)0);
            var handled = new HashSet<string>();
            foreach (var pattern in plan.Patterns)
            {
                // Handled ensures a direction pair is counted once; the reverse pattern is marked
                // when its partner is processed.
                if (!handled.Add(pattern.Id)) continue;
                var hourly = pattern.Frequencies![period.Id];
                // An unpaired pattern with service makes its vehicle type's whole fleet figure
                // unknown for that period.
                if (pattern.ReversePatternId is null)
                {
                    if (hourly > 0)
                    {
                        fleetByVehicle[pattern.VehicleTypeId!] = null;
                        issues.Add(new TransitDesignIssue("circulation_pending", pattern.Id + "/" + period.Id, "missing", "Unpaired service needs a circulation model; fleet is unknown."));
                    }
                    continue;
                }
                var reverse = pairsByPattern[pattern.ReversePatternId];
                handled.Add(reverse.Id);
                var oppositeHourly = reverse.Frequencies![period.Id];
                // A pair with no service in either direction contributes nothing and raises no
                // issue.
                if (hourly == 0 && oppositeHourly == 0) continue;
                // A simple cycle needs the same vehicle type, equal frequencies, and terminals
                // that swap: each direction starts where the other ends.
                var timingAligned = pattern.VehicleTypeId == reverse.VehicleTypeId && hourly == oppositeHourly &&
                    pattern.StopIds![0] == reverse.StopIds![^1] && pattern.StopIds[^1] == reverse.StopIds[0];
                if (!timingAligned || pattern.RunningMinutes is null || reverse.RunningMinutes is null ||
                    pattern.TurnaroundMinutes is null || reverse.TurnaroundMinutes is null)
                {
                    fleetByVehicle[pattern.VehicleTypeId!] = null;
                    fleetByVehicle[reverse.VehicleTypeId!] = null;
                    issues.Add(new TransitDesignIssue(timingAligned ? "cycle_missing" : "pair_mismatch", pattern.Id + "/" + period.Id, "missing",
                        timingAligned
                        ? "Both running times and both terminal layover/recovery times are required for fleet estimation."
                        : "Unequal direction frequencies, vehicle types or terminals require detailed circulation; paired-cycle fleet is unavailable."));
                    continue;
                }
                // Example: running times of 40 and 38 plus layovers of 5 and 7 give a 90-minute
                // cycle. At 6 per hour, this needs ceil(6*90/60) = 9 vehicles, added to that
                // type's total.
                var cycleMinutes = pattern.RunningMinutes!.Value + reverse.RunningMinutes.Value +
                    pattern.TurnaroundMinutes.Value + reverse.TurnaroundMinutes.Value;
                fleetByVehicle[pattern.VehicleTypeId!] = fleetByVehicle[pattern.VehicleTypeId!] +
                                                        Math.Ceiling(hourly * cycleMinutes / 60);
            }
            foreach (var vehicle in plan.Vehicles)
            {
                var value = fleetByVehicle[vehicle.Id];
                fleet.Add(new TransitDesignFleet(vehicle.Id, period.Id, value, vehicle.Available));
                // When the fleet is unknown (null), the comparison is false, so no fleet_exceeded
                // issue is raised.
                if (value > vehicle.Available)
                    issues.Add(new TransitDesignIssue("fleet_exceeded", vehicle.Id + "/" + period.Id, "violation", $"Preliminary fleet {value} exceeds available fleet {vehicle.Available}."));
            }
        }
        // This issue is always added, so status can only be "violations" or "incomplete".
        issues.Add(new TransitDesignIssue("passenger_evaluation_unavailable", "plan", "missing",
            "Passenger assignment is not connected: travel benefits, loads, denied boarding and unmet demand are unavailable."));
        return Json(new
        {
            status = issues.Any(i => i.Severity is "error" or "violation") ? "violations" : "incomplete",
            structurallyValid = !issues.Any(i => i.Severity == "error"),
            supply,
            fleet,
            issues,
            passengerEvaluation = "unavailable",
            nonClaims = new[]
            {
                "Frequency-derived departures and place supply are period estimates, not a timetable.",
                "Fleet uses paired, regular directions with equal frequencies; no interlining, depot movements, reserve fleet or period-transition circulation.",
                "Segment length is taken from the source in metres; geometry alone does not prove a legal vehicle path.",
                "Engineering review is user-recorded evidence, not an automatic street or terminal feasibility certificate."
            }
        });
    }

    private static void Text(string value, string field)
    {
        // Text rejects null, empty or whitespace-only values and values longer than 300
        // characters.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 300)
            Fail(field + " is required (at most 300 characters).");
    }

    private static void Unique(IEnumerable<string> values, string field)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            Text(value, field);
            if (!seen.Add(value)) Fail("Duplicate " + field + ": " + value);
        }
    }

    private static void PositiveOptional(double? value, bool zero, string field)
    {
        // A null value is accepted as not yet supplied. The zero flag decides whether 0 is
        // allowed, and the upper bound is 2880 minutes.
        if (value is { } contributor)
        {
            if (!double.IsFinite(contributor) || (zero ? contributor < 0 : contributor <= 0) || contributor > 2880)
                Fail("Invalid " + field);
        }
    }

    /// <summary>
    /// DoesNotReturn tells nullable flow analysis that code after a Fail call is unreachable, so
    /// members checked just before are treated as non-null afterwards.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void Fail(string message) => throw new InvalidDataException(message);
}

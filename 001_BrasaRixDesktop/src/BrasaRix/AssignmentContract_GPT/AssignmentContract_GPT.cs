/*
 * Reads JSON arguments into two solver settings: tuning options for the adaptive contraction
 * distance-logit fixed-point method, and the clock period of a static assignment. Option parsing
 * collects every numeric property first, then consumes known keys through range-checked lookups,
 * so leftovers show up as unknown names. The period either falls back to a 07:00 start with an end
 * derived from the hours, or is built from both clock strings and must agree with periodHours.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Text.Json;
using ImplicitAssignment_GPT;
using StaticMultimodal;
using StaticMultimodal.Equilibrium_GPT;

namespace BrasaRix.AssignmentContract_GPT;

/// <summary>
/// The defaults equal the fallbacks Read passes to Option, so a missing fixedPointOptions and an
/// empty object give the same options.
/// </summary>
internal sealed record DistanceLogitOptions_GPT(
    int AndersonMemorySize = 5,
    double AndersonRegularization = 1e-12,
    double MinimumDamping = 0.00001,
    double MaximumDamping = 1,
    double SufficientDecrease = 1e-4,
    double BacktrackingFactor = 0.5,
    double AlphaChange = 0.1,
    int MaximumBacktrackingIterations = 1000)
{
    internal const string Method = "adaptive_contraction_distance_logit";

    internal static DistanceLogitOptions_GPT Read(JsonElement args)
    {
        if (!args.TryGetProperty("fixedPointOptions", out var value))
            return new DistanceLogitOptions_GPT();
        // Supplying fixedPointOptions requires algorithm to be exactly Method and the value to be
        // a JSON object.
        if (!args.TryGetProperty("algorithm", out var algorithm) || algorithm.GetString() != Method ||
            value.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Fixed-point options require AdaptiveContraction.");
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        // TryAdd rejects a repeated property name, so duplicates throw instead of the last one
        // winning.
        foreach (var property in value.EnumerateObject())
            if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetDouble(out var number) ||
                !double.IsFinite(number) || !values.TryAdd(property.Name, number))
                throw new ArgumentException($"Invalid fixed-point option: {property.Name}");
        double Option(string key, double fallback, double min, double max, bool integral = false)
        {
            // Remove consumes the key, so anything still in values after every Option call is an
            // unrecognised name.
            if (!values.Remove(key, out var number)) return fallback;
            // With integral set, a value such as 5.5 fails because truncation gives 5.
            if (number < min || number > max || (integral && number != Math.Truncate(number)))
                throw new ArgumentException($"Invalid fixed-point option: {key}");
            return number;
        }
        var options = new DistanceLogitOptions_GPT((int)Option("andersonMemorySize", 5, 0, 50, true),
            Option("andersonRegularization", 1e-12, 0, 1), Option("minimumDamping", 1e-5, 1e-12, 1),
            Option("maximumDamping", 1, 1e-12, 1), Option("sufficientDecrease", 1e-4, 0, 1),
            Option("backtrackingFactor", 0.5, 1e-12, 1 - 1e-12), Option("alphaChange", 0.1, 0, 1),
            (int)Option("maximumBacktrackingIterations", 1000, 1, 100000, true));
        // Each bound is valid on its own, but the pair is cross-checked: minimum 0.5 with maximum
        // 0.1 throws.
        if (values.Count != 0 || options.MaximumDamping < options.MinimumDamping)
            throw new ArgumentException("Invalid AdaptiveContraction options or damping bounds.");
        return options;
    }
}

internal readonly record struct StaticAssignmentPeriod(string Start, string End, double Hours)
{
    internal static StaticAssignmentPeriod Legacy(double hours) =>
        new("07:00", AssignmentMethods_GPT.PeriodEnd_GPT(hours), hours);
    internal static StaticAssignmentPeriod Read(JsonElement args)
    {
        double hours = args.GetProperty("periodHours").GetDouble();
        bool hasStart = args.TryGetProperty("periodStart", out var start);
        bool hasEnd = args.TryGetProperty("periodEnd", out var end);
        // Only when neither clock field is present does the legacy 07:00 start apply; one without
        // the other throws.
        if (!hasStart && !hasEnd) return Legacy(hours);
        if (!hasStart || !hasEnd || start.ValueKind != JsonValueKind.String || end.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Specify both the start and end of the static assignment period.");
        var period = FromClock(start.GetString()!, end.GetString()!);
        // For example, 07:00 to 09:30 gives 2.5 hours, so periodHours must be 2.5 within 1e-9.
        if (!double.IsFinite(hours) || Math.Abs(period.Hours - hours) > 1e-9)
            throw new InvalidDataException("Static assignment duration does not match the specified period.");
        return period;
    }
    internal static StaticAssignmentPeriod FromClock(string start, string end)
    {
        // Requiring last after first rejects zero-length and overnight periods such as 22:00 to
        // 02:00.
        if (!TimeSpan.TryParseExact(start, @"hh\:mm", CultureInfo.InvariantCulture, out var first) ||
            !TimeSpan.TryParseExact(end, @"hh\:mm", CultureInfo.InvariantCulture, out var last) || last <= first)
            throw new InvalidDataException("The static assignment period must end after it starts on the same day.");
        return new(start, end, (last - first).TotalHours);
    }
}

/*
 * Generates weighted sample vehicles from an archive's admission curves and follows each one road
 * by road until it exits, leaves the archive's time range, or never leaves a road. The constructor
 * indexes roads by id, keeps only origins that admit some flow, and attaches each origin's
 * first-road choices. Window is meant to be called with moving time spans. It keeps the vehicles
 * already built and a per-origin sample cursor, so each call only adds the samples admitted up to
 * the new end. Seeds come from the origin node and sample number, so a rebuilt vehicle takes the
 * same route again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal sealed class NativeGltmVehicles
{
    private readonly NativeGltmArchive.Reader reader;
    private readonly Dictionary<string, int> roadIndices;
    private readonly Origin[] origins;
    /// <summary>
    /// Next sample number to generate for each origin, indexed by the origin's position in
    /// reader.Origins, not its position in the filtered origins array.
    /// </summary>
    private readonly long[] nextSamples;
    private readonly List<Vehicle> vehicles = new();
    /// <summary>
    /// Start of the last requested window; a request that starts earlier than this rebuilds all
    /// vehicles from sample zero.
    /// </summary>
    private double retainedSince = double.NegativeInfinity;

    internal NativeGltmVehicles(NativeGltmArchive.Reader reader)
    {
        this.reader = reader;
        roadIndices = reader.Roads
            .Select((road, index) => (road, index))
            .ToDictionary(item => item.road.GetProperty("id").GetString()!, item => item.index,
                StringComparer.Ordinal);
        Dictionary<string, JsonElement[]> displayChoices = reader.Descriptor.GetProperty("routing")
            .GetProperty("origins").EnumerateArray()
            .ToDictionary(item => item.GetProperty("node").GetString()!,
                item => item.GetProperty("changes").EnumerateArray().ToArray(),
                StringComparer.Ordinal);
        // Index keeps each origin's position in reader.Origins, so dropping zero-total origins and
        // sorting by node does not shift slots in nextSamples.
        origins = reader.Origins.Select((origin, index) =>
        {
            string node = origin.GetProperty("node").GetString()!;
            var admissions = reader.Curves[origin.GetProperty("admissions").GetInt32()];
            return new Origin(node, admissions,
                displayChoices.GetValueOrDefault(node, Array.Empty<JsonElement>()),
                admissions.CountAt(admissions.Count - 1), index);
        }).Where(origin => origin.Total > 0d).OrderBy(origin => origin.Node, StringComparer.Ordinal).ToArray();
        nextSamples = new long[reader.Origins.Length];
    }

    internal Vehicle[] Window(double start, double end)
    {
        if (start < retainedSince)
        {
            vehicles.Clear();
            Array.Clear(nextSamples);
        }
        // Vehicles whose last leg ended at or before start can no longer appear. A last leg with
        // no End stays, because comparing null with start is false.
        vehicles.RemoveAll(vehicle => vehicle.Legs.Length == 0 || vehicle.Legs[^1].End <= start);
        retainedSince = start;
        foreach (var origin in origins)
        {
            double end0 = origin.Admissions.Value(end);
            long sample = nextSamples[origin.Index];
            for (; sample < Math.Ceiling(origin.Total); sample++)
            {
                // Each unit of admitted flow becomes one vehicle, and the last vehicle carries any
                // fraction. For example, Total 2.5 gives samples 0, 1 and 2 with weights 1, 1 and
                // 0.5, placed at quantiles 0.5, 1.5 and 2.25.
                double weight = Math.Min(1d, origin.Total - sample);
                double quantile = sample + weight / 2d;
                if (quantile > end0) break;
                double entered = origin.Admissions.Inverse(quantile);
                ulong seed = Seed(origin.Node, sample);
                string roadId = Choose(origin.Choices, entered, ref seed);
                string id = origin.Index + ":" + sample;
                var legs = Follow(roadId, entered, seed);
                // A vehicle that already exited before start is skipped but still consumed: the
                // cursor moves past it, so later windows never build it.
                if (legs.Length is 0 || legs[^1].End is double exit && exit <= start) continue;
                vehicles.Add(new Vehicle(id, weight, legs));
            }
            // Saves where this origin stopped, which is the first sample whose quantile lies
            // beyond the admissions at end.
            nextSamples[origin.Index] = sample;
        }
        // Each returned vehicle keeps only the legs that overlap [start, end]; the stored vehicles
        // keep all their legs.
        return vehicles
            .Select(vehicle => vehicle with
            {
                Legs = vehicle.Legs.Where(leg => leg.Start <= end &&
                    (leg.End ?? double.PositiveInfinity) > start).ToArray()
            })
            .Where(vehicle => vehicle.Legs.Length > 0)
            .ToArray();
    }

    private Leg[] Follow(string roadId, double entered, ulong random)
    {
        var legs = new List<Leg>();
        var sameTime = new HashSet<int>();
        while (roadId.Length > 0 && entered <= reader.End)
        {
            if (!roadIndices.TryGetValue(roadId, out int road))
                throw new InvalidDataException("A saved vehicle choice targets an unknown road.");
            // A vehicle leaves a road at the time the road's cumulative exits reach the cumulative
            // entries seen when it entered.
            double enteredQuantile = reader.Entry(road).Value(entered);
            double exited = reader.Exit(road).Inverse(enteredQuantile);
            if (double.IsNaN(exited) || exited < entered - 1e-7)
                throw new InvalidDataException("Saved vehicle entry and exit times are inconsistent.");
            // Exit times up to 1e-7 before entry pass the check above and are clamped to the entry
            // time.
            exited = Math.Max(entered, exited);
            legs.Add(new Leg(road, entered, double.IsFinite(exited) ? exited : null));
            if (!double.IsFinite(exited) || exited >= reader.End) break;
            // sameTime holds the roads crossed at one instant. Entering a road twice without time
            // moving on means a zero-time loop, and time moving on clears the set.
            if (exited == entered && !sameTime.Add(road))
                throw new InvalidDataException("Saved vehicle choices contain a zero-time cycle.");
            if (exited > entered) sameTime.Clear();
            roadId = Choose(reader.Turns[roadId], exited, ref random);
            entered = exited;
        }
        return legs.ToArray();
    }

    private static string Choose(JsonElement[] changes, double time, ref ulong random)
    {
        if (changes.Length == 0) throw new InvalidDataException("Saved vehicle routing is unavailable.");
        JsonElement[] choices = NativeGltmArchive.Reader.Choices(changes, time);
        double total = choices.Sum(choice => choice.GetProperty("share").GetDouble());
        if (!(total > 0d)) throw new InvalidDataException("Saved vehicle routing has no positive choice.");
        // random is passed by ref, so each call advances the caller's state and successive choices
        // on one route differ.
        random += 11400714819323198485UL;
        ulong mixed = random;
        mixed = (mixed ^ (mixed >> 30)) * 13787848793156543929UL;
        mixed = (mixed ^ (mixed >> 27)) * 10723151780598845931UL;
        // The mixed bits are scaled to a point in [0, total), then shares are subtracted in order.
        // For example, shares 1 and 3 with point 2.5 leave 1.5 and then -1.5, so the second arc is
        // chosen.
        double cumulative = ((mixed ^ (mixed >> 31)) >> 11) * 1.1102230246251565e-16 * total;
        foreach (var choice in choices)
        {
            cumulative -= choice.GetProperty("share").GetDouble();
            if (cumulative < 0d) return choice.GetProperty("arc").GetString()!;
        }
        // Used only if rounding leaves the point at or above the summed shares.
        return choices[^1].GetProperty("arc").GetString()!;
    }

    private static ulong Seed(string origin, long sample)
    {
        ulong hash = 14695981039346656037;
        // Hashes the node's characters and then mixes in the sample number, so one origin and
        // sample always yield the same seed.
        foreach (char value in origin) hash = (hash ^ value) * 1099511628211;
        return hash ^ unchecked((ulong)sample);
    }

    internal sealed record Leg(int Road, double Start, double? End);
    internal sealed record Vehicle(string Id, double Weight, Leg[] Legs);
    private sealed record Origin(string Node, NativeGltmArchive.Curve Admissions, JsonElement[] Choices,
        double Total, int Index);
}

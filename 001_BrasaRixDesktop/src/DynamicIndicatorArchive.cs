/*
 * Saves a simulation's indicator state (reporting periods, per-arc figures, origin–destination
 * cohorts and cumulative movements) as a gzip-compressed binary file, and loads it back with
 * validation. Write streams the record to a temporary file, hashes it, moves it into place and
 * returns a JSON pointer. Open takes that pointer, checks the digest, parses the file and rebuilds
 * derived values. Both share a size-limited cache keyed by file identity plus digest, and the
 * field order in Write and Open must match exactly.
 */
namespace BrasaRix.Desktop;

using Microsoft.Extensions.Caching.Memory;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

internal static class DynamicIndicatorArchive
{
    /// <summary>
    /// Holds parsed states process-wide; each entry carries the estimate from Remember, and those
    /// estimates are capped at 512 MiB in total.
    /// </summary>
    private static readonly MemoryCache Retained = new(new MemoryCacheOptions { SizeLimit = 512L * 1024 * 1024 });
    /// <summary>
    /// Makes the cache check, the parse and the insert in Open happen as one step, so concurrent
    /// loads of one file parse it once.
    /// </summary>
    private static readonly object LoadGate = new();
    private static readonly byte[] Signature = "MSDYIND1"u8.ToArray();

    /// <summary>
    /// File.Move is called without overwrite, so it throws if the state file already exists in the
    /// directory; the finally block then deletes the temporary file.
    /// </summary>
    internal static JsonObject Write(string project, string directory, State state)
    {
        var path = Path.Combine(directory, "indicator-state.bin");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionLevel.Fastest))
            using (var buffer = new BufferedStream(gzip, 131072))
            using (var writer = new BinaryWriter(buffer))
            {
                writer.Write(Signature);
                var p = state.Performance;
                writer.Write(p.Version); writer.Write(p.OriginSeconds); writer.Write(p.Horizon); writer.Write(p.DemandEnd);
                // A null clearance time is stored as NaN, and Optional turns it back into null on
                // read.
                writer.Write(p.ClearanceTime ?? double.NaN); writer.Write(p.QueueDefinition); writer.Write(state.OdMinutes);
                writer.Write(p.Periods.Length); foreach (var period in p.Periods) WritePeriod(writer, period);
                // The whole-run period is stored only when there are no periods; otherwise Open
                // rebuilds it by combining them.
                if (p.Periods.Length == 0) WritePeriod(writer, p.Whole);
                writer.Write(state.Demand.Method);
                var ids = new Dictionary<string, int>(StringComparer.Ordinal);
                // Interns terminal names to dense indices in first-seen order, so each cohort
                // stores two ints; e.g. cohorts (A,B) then (B,C) give A=0, B=1, C=2, and TryAdd
                // skips repeats.
                foreach (var c in state.Demand.Values) { ids.TryAdd(c.Origin, ids.Count); ids.TryAdd(c.Destination, ids.Count); }
                writer.Write(ids.Count); foreach (var id in ids.Keys) writer.Write(id);
                writer.Write(state.Demand.Values.Count);
                foreach (var c in state.Demand.Values)
                {
                    // This order must match the Cohort constructor arguments in Open, which C#
                    // evaluates left to right.
                    writer.Write(ids[c.Origin]); writer.Write(ids[c.Destination]); writer.Write(c.Interval);
                    writer.Write(c.Start); writer.Write(c.End); writer.Write(c.Released); writer.Write(c.Admitted);
                    writer.Write(c.Completed); writer.Write(c.TravelMoment); writer.Write(c.ReferenceMoment ?? double.NaN); writer.Write(c.ReferenceWeight);
                    writer.Write(c.DistanceMoment); writer.Write(c.WaitingMoment);
                }
                // A byte 1 flags movements only when there are any; for an empty array nothing is
                // written and Open reads an empty array.
                if (p.Movements.Length != 0)
                {
                    writer.Write((byte)1); writer.Write(p.Movements.Length);
                    foreach (var movement in p.Movements) { writer.Write(movement.Time); writer.Write(movement.Admitted); writer.Write(movement.Arrived); }
                }
            }

            // Hashing runs after the using block has flushed and closed the streams, so the digest
            // covers exactly the compressed bytes Open verifies.
            var digest = SavedSimulationFiles.Hash(temporary);
            File.Move(temporary, path);
            // The key is taken after the move, so length and timestamps describe the final file,
            // as Open computes them.
            Remember(Key(path, digest), state);
            return new JsonObject { ["path"] = Path.GetRelativePath(project, path), ["sha256"] = digest };
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Writes only stored fields; ReadPeriod recomputes rates, cohort times, ratios and period sums
    /// from them.
    /// </summary>
    private static void WritePeriod(BinaryWriter writer, DynamicPerformance.Period period)
    {
        writer.Write(period.StartSeconds); writer.Write(period.EndSeconds); writer.Write(period.IntervalSeconds);
        writer.Write(period.Requested); writer.Write(period.Admitted); writer.Write(period.Arrived);
        writer.Write(period.Vehicles); writer.Write(period.Waiting); writer.Write(period.PeakVehicles);
        writer.Write(period.PeakTime); writer.Write(period.OriginWaitingHours); writer.Write(period.Residual);
        writer.Write(period.Arcs.Length);
        foreach (var arc in period.Arcs)
        {
            writer.Write(arc.Ordinal); writer.Write(arc.Entries); writer.Write(arc.Exits);
            writer.Write(arc.Vehicles); writer.Write(arc.PeakVehicles); writer.Write(arc.PeakTime);
            writer.Write(arc.Density); writer.Write(arc.VehicleHours); writer.Write(arc.VehicleKm);
            writer.Write(arc.DelayHours); writer.Write(arc.ReferenceSeconds);
            writer.Write(arc.CompletedCohortVehicles); writer.Write(arc.CompletedCohortHours);
            writer.Write(arc.QueueVehicles); writer.Write(arc.QueueHours); writer.Write(arc.QueueDuration); writer.Write(arc.CapacityRatio);
        }
    }

    /// <summary>
    /// Resolves the pointer's path through Contained_GPT, then returns the cached state or parses
    /// and verifies the file; malformed input ends in InvalidDataException or IOException, never a
    /// partial state.
    /// </summary>
    internal static State Open(string project, System.Text.Json.JsonElement pointer)
    {
        var path = TransitSimulationService_GPT.Contained_GPT(project, pointer.GetProperty("path").GetString());
        var digest = pointer.GetProperty("sha256").GetString()!;
        var key = Key(path, digest);
        lock (LoadGate)
        {
            // A hit hands back the shared cached instance, not a copy.
            if (Retained.TryGetValue(key, out State? cached) && cached is not null) return cached;
            using var file = SavedSimulationFiles.Open(path);
            // Hashes the whole compressed file and compares it case-insensitively with the stored
            // hex digest before any parsing; the stream is rewound afterwards.
            if (!Convert.ToHexString(SHA256.HashData(file)).Equals(digest, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The saved simulation indicator state changed.");
            file.Position = 0;
            using var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress);
            using var buffer = new BufferedStream(gzip, 131072);
            using var reader = new BinaryReader(buffer);
            if (!reader.ReadBytes(Signature.Length).SequenceEqual(Signature)) throw new InvalidDataException("Invalid simulation indicator state.");
            int version = reader.ReadInt32(); double origin = reader.ReadDouble(), horizon = reader.ReadDouble(), demandEnd = reader.ReadDouble();
            var clearance = Optional(reader); var definition = reader.ReadString(); var od = reader.ReadInt32();
            // Counts are bounded before allocation, so a corrupt length cannot request an
            // oversized array.
            var periods = new DynamicPerformance.Period[Count(reader, 100000)];
            for (int i = 0; i < periods.Length; ++i) periods[i] = ReadPeriod(reader);
            var whole = periods.Length == 0 ? ReadPeriod(reader) : Whole(periods);
            var method = reader.ReadString();
            var ids = new string[Count(reader, 1000000)];
            for (int i = 0; i < ids.Length; ++i) ids[i] = reader.ReadString();
            var cohortCount = Count(reader, 20000000);
            // Capacity is capped, so a large declared count grows the list only as cohorts are
            // actually read.
            var cohorts = new List<DynamicOdMetrics.Cohort>(Math.Min(cohortCount, 65536));
            // The unsigned comparison rejects negative indices as well as those past the table's
            // end.
            string Id() { var index = reader.ReadInt32(); if ((uint)index >= (uint)ids.Length) throw new InvalidDataException("Invalid simulation terminal index."); return ids[index]; }
            for (int i = 0; i < cohortCount; ++i) cohorts.Add(new DynamicOdMetrics.Cohort(Id(), Id(), reader.ReadInt32(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), Optional(reader), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()));
            DynamicPerformance.MovementPoint[] movements = [];
            // Reads the buffered stream directly, so end of data shows as -1 instead of an
            // exception.
            var marker = buffer.ReadByte();
            if (marker == 1)
            {
                movements = new DynamicPerformance.MovementPoint[Count(reader, 1201)];
                double previous = double.NegativeInfinity;
                for (int i = 0; i < movements.Length; ++i)
                {
                    var time = reader.ReadDouble(); var admitted = reader.ReadDouble(); var arrived = reader.ReadDouble();
                    // Points must be finite, with strictly increasing times.
                    if (!double.IsFinite(time) || !double.IsFinite(admitted) || !double.IsFinite(arrived) || time <= previous) throw new InvalidDataException("Invalid cumulative network movements.");
                    movements[i] = new DynamicPerformance.MovementPoint(time, admitted, arrived); previous = time;
                }
                marker = buffer.ReadByte();
            }
            // Nothing may follow the optional movements; trailing bytes mean the layout does not
            // match.
            if (marker != -1) throw new InvalidDataException("Unexpected simulation indicator state data.");
            var performance = new DynamicPerformance.Snapshot(version, origin, horizon, demandEnd, clearance, periods, whole, definition) { Movements = movements };
            var parsed = new State(performance, new DynamicOdMetrics.Cohorts(method, cohorts), od);
            // Recomputing the key detects a file replaced or modified during reading, even after
            // the digest passed.
            var after = Key(path, digest);
            if (after != key) throw new IOException("The simulation indicator state changed during reading.");
            Remember(key, parsed);
            return parsed;
        }
    }

    /// <summary>
    /// Reads one period and derives per-arc values; e.g. over 0–900 s, 150 entries give 150 × 3600
    /// / 900 = 600 per hour.
    /// </summary>
    private static DynamicPerformance.Period ReadPeriod(BinaryReader reader)
    {
        double start = reader.ReadDouble(), end = reader.ReadDouble(); int interval = reader.ReadInt32();
        // Finite bounds and a positive duration keep the rate divisions below from dividing by
        // zero.
        if (!double.IsFinite(start + end) || end <= start) throw new InvalidDataException("Invalid simulation reporting period.");
        double demand = reader.ReadDouble(), accepted = reader.ReadDouble(), arrivals = reader.ReadDouble(), vehicles = reader.ReadDouble(), waiting = reader.ReadDouble(), peak = reader.ReadDouble(), peakTime = reader.ReadDouble(), originWaiting = reader.ReadDouble(), residual = reader.ReadDouble();
        var arcs = new DynamicPerformance.Arc[Count(reader, 1000000)];
        double vehicleHours = 0, distance = 0, delayHours = 0, cohortHours = 0;
        for (int i = 0; i < arcs.Length; ++i)
        {
            int ordinal = reader.ReadInt32(); double entry = reader.ReadDouble(), exit = reader.ReadDouble(), vehiclesValue = reader.ReadDouble(), peakValue = reader.ReadDouble(), peakMoment = reader.ReadDouble(), density = reader.ReadDouble();
            double hours = reader.ReadDouble(), km = reader.ReadDouble(), delay = reader.ReadDouble(), reference = reader.ReadDouble(), completedVehicles = reader.ReadDouble(), completedHours = reader.ReadDouble();
            double queueVehicles = reader.ReadDouble(), queueHours = reader.ReadDouble(), queueDuration = reader.ReadDouble(), capacityRatio = reader.ReadDouble();
            // Mean cohort travel time; e.g. 2 completed hours over 120 vehicles gives 60 s. With
            // no completed vehicles it stays null, so the difference and ratio are null too.
            double? cohortSeconds = completedVehicles > 0 ? completedHours * 3600.0 / completedVehicles : null;
            arcs[i] = new DynamicPerformance.Arc(ordinal, entry, exit, entry * 3600.0 / (end - start), exit * 3600.0 / (end - start), vehiclesValue, peakValue, peakMoment, density, hours, km, delay, cohortSeconds, cohortSeconds - reference, reference, completedVehicles, completedHours, reference > 0 ? cohortSeconds / reference : null, queueVehicles, queueHours, queueDuration, capacityRatio);
            vehicleHours += hours; distance += km; delayHours += delay; cohortHours += completedHours;
        }
        // Vehicle hours, distance and delay are sums over the arcs; distance per completed cohort
        // hour is null when there are no cohort hours.
        return new DynamicPerformance.Period(start, end, demand, accepted, arrivals, vehicles, waiting, peak, peakTime, vehicleHours, distance, delayHours, originWaiting, cohortHours > 0 ? distance / cohortHours : null, residual, arcs) { IntervalSeconds = interval };
    }

    /// <summary>
    /// Totals come from Combine; arcs are grouped by ordinal across periods and combined over the
    /// span from the first start to the last end. Needs at least one period, which Open guarantees.
    /// </summary>
    private static DynamicPerformance.Period Whole(DynamicPerformance.Period[] periods)
    {
        double start = periods[0].StartSeconds, end = periods[^1].EndSeconds;
        return DynamicPerformance.Combine(periods, 0) with
        {
            Arcs = periods.SelectMany(p => p.Arcs).GroupBy(a => a.Ordinal)
                .Select(g => DynamicPerformance.CombineArcs([.. g], start, end)).ToArray()
        };
    }

    /// <summary>
    /// NaN marks a missing value, so a genuine NaN also reads back as null.
    /// </summary>
    private static double? Optional(BinaryReader reader) { double value = reader.ReadDouble(); return double.IsNaN(value) ? null : value; }
    /// <summary>
    /// Rejects negative counts and counts above the caller's limit.
    /// </summary>
    private static int Count(BinaryReader reader, int limit) { int value = reader.ReadInt32(); if (value < 0 || value > limit) throw new InvalidDataException("Invalid indicator state count."); return value; }
    /// <summary>
    /// Ties a cached state to the full path, length, UTC write and creation times, and digest; a
    /// change to any of them misses the cache.
    /// </summary>
    private static (string Path, long Length, DateTime Modified, DateTime Created, string Digest) Key(string path, string digest) { var info = new FileInfo(path); return (info.FullName, info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc, digest); }

    internal sealed record State(DynamicPerformance.Snapshot Performance, DynamicOdMetrics.Cohorts Demand, int OdMinutes);

    /// <summary>
    /// Sizes an entry as a fixed base plus amounts per cohort, per movement and per arc, counting
    /// whole-run arcs with period arcs.
    /// </summary>
    private static void Remember(object key, State state)
    {
        // E.g. 1,000 cohorts, no movements, and 10 periods of 50 arcs plus 50 whole-run arcs:
        // 65,536 + 128,000 + 550 × 200 = 303,536.
        long size = 64L * 1024 + state.Demand.Values.Count * 128L + state.Performance.Movements.Length * 24L +
            (state.Performance.Whole.Arcs.Length + state.Performance.Periods.Sum(p => (long)p.Arcs.Length)) * 200L;
        Retained.Set(key, state, new MemoryCacheEntryOptions { Size = size });
    }
}

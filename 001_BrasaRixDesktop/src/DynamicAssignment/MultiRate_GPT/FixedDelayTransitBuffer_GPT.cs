/*
 * Delays a nondecreasing cumulative admitted-count curve by a fixed positive delay, so callers can
 * read how many units have arrived by a given time. The constructor picks one of two stores. With
 * a horizon, it uses a power-of-two ring of per-second counts indexed by masking. Without one, it
 * uses a growing ring of time, count and outgoing-rate knots that form a piecewise-linear curve.
 * Entries go in through Enter_GPT or Continue_GPT, and reads come out through Eligible_GPT,
 * ArrivalRate_GPT and NextArrival_GPT; in knot mode reads must come in nondecreasing delayed time,
 * because both entries and reads discard head knots that fall out of the delay window.
 */
namespace DynamicAssignment.MultiRate_GPT;

public sealed class FixedDelayTransitBuffer_GPT
{
    private readonly double delay;
    private double[] times;
    private double[] counts;
    private double[] rates;
    private readonly double[] unitCounts;
    private readonly int unitDelayCeiling;
    private readonly double unitFraction;
    private int unitLastTime;
    private double unitLastCount;
    /// <summary>
    /// Starts at one because the zeroed arrays already hold an implicit knot at time 0 with count
    /// 0, so no entry may precede time 0.
    /// </summary>
    private int count = 1;
    /// <summary>
    /// Last delayed query time; negative infinity lets the first query through, and later queries
    /// may not go back before it.
    /// </summary>
    private double lastQuery = double.NegativeInfinity;
    public int PeakKnots_GPT { get; private set; } = 1;

    // Network-unit assignments use dense integer-second events only. Peak memory
    // is the admitted event rate times the fixed delay, not the route lifetime.
    public int RetainedKnots_GPT => unitCounts is null
        ? count : Math.Min(unitLastTime + 1, unitCounts.Length);
    public int AllocatedSlots_GPT => unitCounts?.Length ?? times.Length;

    private int head;
    private double continuationRate;
    /// <summary>
    /// Outgoing rate of the last dropped head, which is the rate into the current head;
    /// NextArrival_GPT compares it with the head's own rate.
    /// </summary>
    private double leftRate;
    /// <summary>
    /// While set, Enter_GPT closes each arc at continuationRate instead of its measured slope.
    /// </summary>
    private bool continuing;

    public FixedDelayTransitBuffer_GPT(
        double delaySeconds, int? unitClockHorizonSeconds = null)
    {
        if (!double.IsFinite(delaySeconds) || delaySeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(delaySeconds));
        }
        delay = delaySeconds;
        if (unitClockHorizonSeconds is { } horizon)
        {
            if (horizon < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(unitClockHorizonSeconds));
            }
            // The ring covers the delay window plus margin, or the whole horizon if that is
            // shorter; delay 2.3 with horizon 3600 gives need 6 and capacity 8.
            int need = (int)Math.Min(
                (long)horizon + 2,
                Math.Ceiling(delaySeconds) + 3);
            int capacity = 8;
            while (capacity < need && capacity < 1 << 29)
            {
                capacity *= 2;
            }
            // Doubling stops at 2^29 slots, and a delay needing more is rejected.
            if (capacity < need)
            {
                throw new ArgumentOutOfRangeException(nameof(delaySeconds));
            }
            unitCounts = new double[capacity];
            times = counts = rates = Array.Empty<double>();
            unitDelayCeiling = (int)Math.Min(
                int.MaxValue, Math.Ceiling(delaySeconds));
            // Fraction of a second to step forward from tick floor(time) - ceiling(delay); a delay
            // of 2.3 gives ceiling 3 and fraction 0.7.
            unitFraction = unitDelayCeiling - delaySeconds;
            return;
        }
        times = new double[8];
        counts = new double[8];
        rates = new double[8];
    }

    // Fill the skipped integer knots in O(skip), bounded by the delay window.
    public void EnterOnUnitClock_GPT(double time, double cumulativeCount)
    {
        if (unitCounts is null) { Enter_GPT(time, cumulativeCount); return; }
        // Masking requires a power-of-two capacity; skipped ticks hold the previous count, and
        // starting no more than one ring length back bounds the loop, since older slots would be
        // overwritten anyway.
        int t = (int)time, mask = unitCounts.Length - 1;
        for (int i = Math.Max(unitLastTime + 1, t - unitCounts.Length + 1);
            i < t; i++)
        {
            unitCounts[i & mask] = unitLastCount;
        }
        unitCounts[t & mask] = cumulativeCount;
        unitLastTime = t;
        unitLastCount = cumulativeCount;
        PeakKnots_GPT = Math.Max(
            PeakKnots_GPT, Math.Min(t + 1, unitCounts.Length));
    }

    /// <summary>
    /// Ticks at or before zero read 0, and ticks at or after the newest entry read the last count,
    /// so the curve stays flat past it.
    /// </summary>
    private double UnitCount_GPT(int tick) => tick <= 0
        ? 0
        : tick < unitLastTime ? unitCounts![tick & (unitCounts.Length - 1)]
        : unitLastCount;

    // Exactly Eligible_GPT(time) at time-delay. Two array reads and a lerp.
    public double EligibleOnUnitClock_GPT(double time)
    {
        if (unitCounts is null) { return Eligible_GPT(time); }
        if (time <= delay) { return 0; }
        // With time 10 and delay 2.3, tick is 7 and the result is count(7) + 0.7 * (count(8) -
        // count(7)), the curve at 7.7.
        int tick = (int)time - unitDelayCeiling;
        double a = UnitCount_GPT(tick);
        return unitFraction == 0
            ? a : a + (UnitCount_GPT(tick + 1) - a) * unitFraction;
    }

    /// <summary>
    /// Wrapping by mask works because the knot arrays start at 8 and only ever double.
    /// </summary>
    private int At_GPT(int offset) =>
        (head + offset) & (times.Length - 1);

    private void DropHead_GPT()
    {
        // The rate between the two dropped knots is the rate leaving at that
        // head's time, including any future open continuation.
        leftRate = rates[head];
        head = At_GPT(1);
        count--;
    }

    public void Enter_GPT(double time, double cumulativeCount)
    {
        if (unitCounts is not null)
        {
            // Unit mode takes only whole, nondecreasing seconds and counts; a repeated second
            // overwrites its tick.
            if (!double.IsFinite(time) || time != Math.Floor(time)
                || time < unitLastTime || !double.IsFinite(cumulativeCount)
                || cumulativeCount < unitLastCount)
            {
                throw new ArgumentException(
                    "Finite nondecreasing counts on the integer-second clock required.");
            }
            EnterOnUnitClock_GPT(time, cumulativeCount);
            return;
        }
        int last = At_GPT(count - 1);
        if (!double.IsFinite(time)
            || !double.IsFinite(cumulativeCount)
            || time < times[last]
            || cumulativeCount < counts[last])
        {
            throw new ArgumentException(
                "Chronological finite nondecreasing admitted counts required.");
        }
        // A repeated time with the same count is ignored; a different count at the same time would
        // need an infinite rate.
        if (time == times[last])
        {
            if (cumulativeCount != counts[last])
            {
                throw new ArgumentException(
                    "A count change requires positive duration.");
            }
            return;
        }
        // When the ring is full, it is unwrapped into arrays twice the size so the oldest knot
        // lands at index 0.
        if (count == times.Length)
        {
            var newTimes = new double[times.Length * 2];
            var newCounts = new double[newTimes.Length];
            var newRates = new double[newTimes.Length];
            for (int i = 0; i < count; i++)
            {
                int source = At_GPT(i);
                newTimes[i] = times[source];
                newCounts[i] = counts[source];
                newRates[i] = rates[source];
            }
            times = newTimes;
            counts = newCounts;
            rates = newRates;
            head = 0;
            last = At_GPT(count - 1);
        }
        // A fixed open feedback share materializes once as the prior arc's
        // rate, then continues automatically as volume is added over time.
        rates[last] = continuing
            ? continuationRate
            : (cumulativeCount - counts[last]) / (time - times[last]);
        int index = At_GPT(count++);
        times[index] = time;
        counts[index] = cumulativeCount;
        // The new last knot carries the continuation rate so reads past it extrapolate; otherwise
        // the curve is flat until the next entry.
        rates[index] = continuing ? continuationRate : 0;
        if (!continuing) { continuationRate = 0; }
        PeakKnots_GPT = Math.Max(PeakKnots_GPT, count);
        // A head knot is dropped once the next knot lies at or before time - delay, and at least
        // one knot always remains.
        double cutoff = Math.Max(0, time - delay);
        while (count > 1 && times[At_GPT(1)] <= cutoff)
        {
            DropHead_GPT();
        }
    }

    public double Eligible_GPT(double time)
    {
        if (unitCounts is not null)
        {
            double delayed = Math.Max(0, time - delay);
            int whole = (int)Math.Floor(delayed);
            // Ticks more than one ring length behind the newest entry have been overwritten.
            if (whole < unitLastTime - unitCounts.Length + 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(time), "Query precedes the in-flight window.");
            }
            double a = UnitCount_GPT(whole);
            return a + (UnitCount_GPT(whole + 1) - a)
                * (delayed - whole);
        }
        double query = Math.Max(0, time - delay);
        if (!double.IsFinite(query) || query < lastQuery)
        {
            throw new ArgumentException(
                "Chronological arrival queries required.");
        }
        lastQuery = query;
        // time - delay >= times.head exactly when times.head + delay <= time,
        // so no front arrival is skipped.
        while (count > 1 && times[At_GPT(1)] + delay <= time)
        {
            DropHead_GPT();
        }
        // Before the head's time the result is the head's count; with knots (0,0) and (10,50),
        // delay 4 and time 9, the result is 0 + 5 * 5 = 25.
        query = Math.Max(query, times[head]);
        return counts[head]
             + rates[head] * Math.Max(0, query - times[head]);
    }

    public double NextArrival_GPT(double time)
    {
        if (unitCounts is not null)
        {
            // The per-second store has no rate-change knots, so it reports no event.
            return double.PositiveInfinity;
        }
        for (int i = 0; i < count; i++)
        {
            int index = At_GPT(i);
            // A knot counts only if the rate into it differs from the rate out of it beyond a
            // relative tolerance with a floor of 1; the first such arrival after time is returned.
            double left = i == 0 ? leftRate : rates[At_GPT(i - 1)];
            double arrival = times[index] + delay;
            if (arrival > time
                && Math.Abs(left - rates[index])
                 > 7.105427357601002e-15
                   * Math.Max(
                        1,
                        Math.Max(Math.Abs(left), Math.Abs(rates[index]))))
            {
                return arrival;
            }
        }
        return double.PositiveInfinity;
    }

    // dD/dT admission continuation. Finite-dose appending cannot
    // express a feedback-shared rate that changes at each time-step.
    public void Continue_GPT(
        double time, double cumulativeCount, double vehiclesPerSecond)
    {
        if (!double.IsFinite(vehiclesPerSecond) || vehiclesPerSecond < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(vehiclesPerSecond));
        }
        if (unitCounts is not null)
        {
            throw new InvalidOperationException(
                "Continuation requires the piecewise-linear knot curve.");
        }
        // Enter_GPT closes the prior arc first, then the new knot's outgoing rate is replaced, and
        // later entries reuse that rate for the arcs they close.
        Enter_GPT(time, cumulativeCount);
        continuationRate = vehiclesPerSecond;
        rates[At_GPT(count - 1)] = vehiclesPerSecond;
        continuing = true;
    }

    public void EndContinuation_GPT()
    {
        // Flattens the curve after the last knot, while arcs already closed keep their rates.
        continuing = false;
        continuationRate = 0;
        if (unitCounts is not null) { return; }
        rates[At_GPT(count - 1)] = 0;
    }

    public double ArrivalRate_GPT(double time)
    {
        // Called for its side effects, the query-order check and dropping stale heads, so
        // rates[head] is the rate at time - delay.
        Eligible_GPT(time);
        if (time < delay)
        {
            return 0;
        }
        if (unitCounts is not null)
        {
            int whole = (int)Math.Floor(time - delay);
            // The difference between adjacent ticks is the per-second slope that Eligible_GPT
            // interpolates along at that point.
            return UnitCount_GPT(whole + 1) - UnitCount_GPT(whole);
        }
        return rates[head];
    }
}

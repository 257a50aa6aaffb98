// Stand-in for the DynamicAssignment engine: a continuous piecewise-affine function of time,
// used for cumulative count curves.
namespace DynamicAssignment.FunctionalTime;

/// <summary>
/// A continuous piecewise-affine profile given by knots (time, value). Times are non-decreasing;
/// before the first knot and after the last the profile is constant.
/// </summary>
public sealed class PiecewiseAffineProfile
{
    private readonly double[] times;
    private readonly double[] values;

    public PiecewiseAffineProfile(IEnumerable<double> times, IEnumerable<double> values)
    {
        this.times = times?.ToArray() ?? throw new ArgumentNullException(nameof(times));
        this.values = values?.ToArray() ?? throw new ArgumentNullException(nameof(values));
        if (this.times.Length == 0 || this.times.Length != this.values.Length)
            throw new ArgumentException("A profile needs one value for each of at least one time.");
        for (int i = 0; i < this.times.Length; i++)
        {
            if (!double.IsFinite(this.times[i]) || !double.IsFinite(this.values[i]))
                throw new ArgumentException("Profile knots must be finite.");
            if (i > 0 && this.times[i] < this.times[i - 1])
                throw new ArgumentException("Profile times must not decrease.");
        }
    }

    public IReadOnlyList<double> Times => times;
    public IReadOnlyList<double> Values => values;
    public double EndTime => times[^1];

    /// <summary>Linear interpolation between knots; the right-most knot wins at a repeated time.</summary>
    public double ValueAt(double time)
    {
        if (time <= times[0]) return time < times[0] ? values[0] : values[LastIndexAt(0)];
        if (time >= times[^1]) return values[^1];
        int i = SegmentStart(time);
        double t0 = times[i], t1 = times[i + 1];
        return t1 <= t0 ? values[i + 1] : values[i] + (values[i + 1] - values[i]) * (time - t0) / (t1 - t0);
    }

    /// <summary>The slope of the segment starting at or containing the time; zero outside the knots.</summary>
    public double RightSlopeAt(double time)
    {
        if (time < times[0] || time >= times[^1]) return 0;
        int i = SegmentStart(time);
        double dt = times[i + 1] - times[i];
        return dt > 0 ? (values[i + 1] - values[i]) / dt : 0;
    }

    /// <summary>The pointwise sum over the union of both knot sets.</summary>
    public PiecewiseAffineProfile Add(PiecewiseAffineProfile other)
    {
        ArgumentNullException.ThrowIfNull(other);
        var union = times.Concat(other.times).Distinct().Order().ToArray();
        return new PiecewiseAffineProfile(union, union.Select(t => ValueAt(t) + other.ValueAt(t)));
    }

    // Index i of the segment [times[i], times[i+1]) that holds the time, for times[0] <= time < times[^1].
    private int SegmentStart(double time)
    {
        int low = 0, high = times.Length - 1;
        while (high - low > 1)
        {
            int middle = (low + high) >> 1;
            if (times[middle] <= time) low = middle; else high = middle;
        }
        return low;
    }

    private int LastIndexAt(int index)
    {
        while (index + 1 < times.Length && times[index + 1] == times[index]) index++;
        return index;
    }
}

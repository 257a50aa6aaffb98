// Stand-in for the DynamicAssignment engine: FIFO cohort travel times from cumulative curves.
using DynamicAssignment.FunctionalTime;

namespace DynamicAssignment.MultiRate_GPT;

public static class GltmCohortMetrics_GPT
{
    /// <summary>
    /// Mean travel time of the vehicles entering in each interval [times[i], times[i+1]], by FIFO
    /// between the entry and exit curves: (1/ΔN)·∫(X⁻¹(n) − E⁻¹(n))dn over the cohort's counts.
    /// Null when nobody entered or the cohort has not fully left by the end of the exit curve.
    /// The callback receives (interval, entered, exited).
    /// </summary>
    public static double?[] MeanTravelSeconds_GPT(PiecewiseAffineProfile entry, PiecewiseAffineProfile exit,
        IReadOnlyList<double> times, Action<int, double, double> observe)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(exit);
        var result = new double?[Math.Max(0, times.Count - 1)];
        double exited = exit.Values[^1];
        for (int i = 0; i + 1 < times.Count; i++)
        {
            double n0 = entry.ValueAt(times[i]), n1 = entry.ValueAt(times[i + 1]);
            observe?.Invoke(i, n1 - n0, Math.Max(0, exit.ValueAt(times[i + 1]) - exit.ValueAt(times[i])));
            if (!(n1 - n0 > 1e-12) || n1 > exited + 1e-9) continue;
            var levels = entry.Values.Concat(exit.Values).Where(v => v > n0 && v < n1).Append(n0).Append(n1).Distinct().Order().ToArray();
            double area = 0;
            for (int k = 1; k < levels.Length; k++)
            {
                double a = levels[k - 1], b = levels[k];
                double delayA = After(exit, a) - After(entry, a), delayB = Before(exit, b) - Before(entry, b);
                area += (delayA + delayB) / 2 * (b - a);
            }
            result[i] = area / (n1 - n0);
        }
        return result;
    }

    // Earliest time the curve reaches the level (left limit of the inverse).
    internal static double Before(PiecewiseAffineProfile p, double level)
    {
        var t = p.Times; var v = p.Values;
        if (level <= v[0]) return t[0];
        for (int i = 1; i < t.Count; i++)
            if (v[i] >= level) return v[i] == v[i - 1] ? t[i - 1] : t[i - 1] + (t[i] - t[i - 1]) * (level - v[i - 1]) / (v[i] - v[i - 1]);
        return double.PositiveInfinity;
    }

    // Latest time the curve is still at the level (right limit of the inverse).
    internal static double After(PiecewiseAffineProfile p, double level)
    {
        var t = p.Times; var v = p.Values;
        for (int i = t.Count - 1; i > 0; i--)
            if (v[i - 1] <= level) return v[i] == v[i - 1] ? t[i] : t[i - 1] + (t[i] - t[i - 1]) * (level - v[i - 1]) / (v[i] - v[i - 1]);
        return t[0];
    }
}

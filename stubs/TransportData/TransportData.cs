// Stand-in for the TransportData library: the fundamental diagram of a road, a plain directed
// graph with arc kinds and stars, step/linear time profiles, and the separable cost interface.
namespace TransportData;

/// <summary>
/// Parameters of a road's flow-density relation: free speed vmax and backward wave speed jwav in
/// km/h, capacity qmax in veh/h, jam density kmax in veh/km, the shape exponents of the free
/// (gipo) and congested (gipe) branches and the capacity drop fraction.
/// </summary>
public sealed class FundamentalDiagram
{
    public double vmax;
    public double qmax;
    public double jwav;
    public double kmax;
    public double gipo = 1;
    public double gipe = 1;
    public double drop;

    /// <summary>Critical density: the free branch reaches qmax at gipo·qmax/vmax.</summary>
    internal double CriticalDensity => vmax > 0 ? gipo * qmax / vmax : 0;

    /// <summary>Density on the free branch for a flow: q = qmax·(1 − (1 − k/kc)^gipo).</summary>
    internal double FreeDensity(double flow)
    {
        double ratio = Math.Clamp(qmax > 0 ? flow / qmax : 0, 0, 1);
        return CriticalDensity * (1 - Math.Pow(1 - ratio, 1 / Math.Max(gipo, 1e-9)));
    }

    /// <summary>Density on the congested branch for a flow: q = qmax·(1 − ((k − kc)/(kmax − kc))^gipe).</summary>
    internal double CongestedDensity(double flow)
    {
        double ratio = Math.Clamp(qmax > 0 ? flow / qmax : 0, 0, 1);
        double critical = Math.Min(CriticalDensity, kmax);
        return critical + (kmax - critical) * Math.Pow(1 - ratio, 1 / Math.Max(gipe, 1e-9));
    }
}

/// <summary>Kinds of arcs in a multimodal graph.</summary>
public enum LinkEnum
{
    Road,
    Walk,
    Bo,
    Fo,
    Wait,
    FixedTransitRoute_IMP,
    FixedTransitAccess_IMP
}

/// <summary>A directed graph held as parallel arrays, with forward and backward stars.</summary>
public sealed class TransportGraph
{
    public int nNodes;
    public int nLinks;
    public int[] tail;
    public int[] head;
    public LinkEnum[] kind;
    /// <summary>Fixed running time per arc.</summary>
    public double[] time;
    /// <summary>Flow-dependent cost coefficients per arc (zero for fixed costs).</summary>
    public double[] alfa;
    public double[] gama;
    /// <summary>Outgoing arcs of each node.</summary>
    public int[][] n_fs;
    /// <summary>Incoming arcs of each node.</summary>
    public int[][] n_bs;

    public TransportGraph(int nodes, int[] tail, int[] head, LinkEnum[] kind, double[] time)
    {
        if (nodes < 0) throw new ArgumentOutOfRangeException(nameof(nodes));
        int links = tail.Length;
        if (head.Length != links || kind.Length != links || time.Length != links)
            throw new ArgumentException("Arc arrays must have the same length.");
        for (int a = 0; a < links; a++)
            if ((uint)tail[a] >= (uint)nodes || (uint)head[a] >= (uint)nodes)
                throw new ArgumentException("Arc endpoint outside the graph.");
        nNodes = nodes; nLinks = links;
        this.tail = tail; this.head = head; this.kind = kind; this.time = time;
        alfa = new double[links]; gama = new double[links];
        n_fs = Enumerable.Range(0, nodes).Select(n => Enumerable.Range(0, links).Where(a => tail[a] == n).ToArray()).ToArray();
        n_bs = Enumerable.Range(0, nodes).Select(n => Enumerable.Range(0, links).Where(a => head[a] == n).ToArray()).ToArray();
    }
}

/// <summary>Network-level containers.</summary>
public static class TransportNetwork
{
    /// <summary>
    /// A time profile given by knot end times and values. As a step profile, value i holds on
    /// (end_time[i-1], end_time[i]] and the first value holds up to end_time[0]; as a linear
    /// profile the values are interpolated between knots. Outside the knots the profile is zero.
    /// </summary>
    public sealed class TimeProfile
    {
        public readonly List<double> end_time = new();
        public readonly List<double> end_value = new();

        public double GetValue(double time, bool stepwise = true)
        {
            Validate();
            int n = end_time.Count;
            if (time > end_time[n - 1]) return 0;
            if (stepwise)
            {
                for (int i = 0; i < n; i++) if (time <= end_time[i]) return end_value[i];
                return 0;
            }
            if (time <= end_time[0]) return end_value[0];
            for (int i = 1; i < n; i++)
                if (time <= end_time[i])
                {
                    double span = end_time[i] - end_time[i - 1];
                    return span <= 0 ? end_value[i] : end_value[i - 1] + (end_value[i] - end_value[i - 1]) * (time - end_time[i - 1]) / span;
                }
            return 0;
        }

        /// <summary>The integral over [from, to]. A cyclic profile repeats with the period of its last end time.</summary>
        public double GetIntegralValue(double from, double to, bool cyclic, bool stepwise)
        {
            Validate();
            if (to <= from) return 0;
            if (cyclic)
            {
                double period = end_time[^1];
                if (!(period > 0)) throw new InvalidOperationException("A cyclic profile needs a positive period.");
                double total = 0, full = Integral(0, period, stepwise);
                double start = Math.Floor(from / period);
                for (double cycle = start; cycle * period < to; cycle++)
                {
                    double a = Math.Max(from, cycle * period) - cycle * period, b = Math.Min(to, (cycle + 1) * period) - cycle * period;
                    total += a <= 0 && b >= period ? full : Integral(a, b, stepwise);
                }
                return total;
            }
            return Integral(from, to, stepwise);
        }

        private double Integral(double from, double to, bool stepwise)
        {
            // Break points are the knots inside the window; each piece is integrated exactly.
            var points = end_time.Where(t => t > from && t < to).Prepend(from).Append(to).Distinct().Order().ToArray();
            double sum = 0;
            for (int i = 1; i < points.Length; i++)
            {
                double a = points[i - 1], b = points[i];
                if (a >= end_time[^1]) continue;
                sum += stepwise ? GetValue(b, true) * (b - a) : (GetValue(a, false) + GetValue(b, false)) / 2 * (b - a);
            }
            return sum;
        }

        private void Validate()
        {
            if (end_time.Count == 0 || end_time.Count != end_value.Count)
                throw new InvalidOperationException("A time profile needs one value per end time.");
            for (int i = 1; i < end_time.Count; i++)
                if (end_time[i] < end_time[i - 1]) throw new InvalidOperationException("Profile end times must not decrease.");
        }
    }
}

/// <summary>A flow-dependent arc cost that is separable by arc.</summary>
public interface ISeparableSupply_GPT
{
    double Evaluate_GPT(double flow);
    double Derivative_GPT(double flow);
    double Integral_GPT(double lower, double upper);
}

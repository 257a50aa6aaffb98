// Stand-in for the DynamicAssignment engine: the network loading shared by the loader stand-ins.
// Each road is a bottleneck with a free-flow delay and a storage limit; nodes split flow by the
// routing shares and hold a sending input back (FIFO) when one of its outputs cannot receive.
// Computed step by step on a time grid from the arcs, the routing and the origin volumes.
using DynamicAssignment.FunctionalTime;
using DynamicAssignment.MultiRate_GPT;

namespace DynamicAssignment;

internal sealed class CumulativeLoading
{
    internal long Events { get; private set; }
    internal long StoredKnots { get; private set; }
    internal long IdleSteps { get; private set; }
    internal long MergedKnots { get; private set; }

    private sealed class Curve
    {
        internal readonly List<double> T = new(), V = new();
        internal List<bool>? Flags;
        internal long Merged;

        internal double Last => V[^1];

        internal void Add(double time, double value, bool flag = true)
        {
            int n = T.Count;
            // A knot on the line through the last two is dropped, keeping the curve exact.
            if (n >= 2 && (Flags is null || Flags[^1] == flag && Flags[^2] == flag))
            {
                double t0 = T[n - 2], v0 = V[n - 2], t1 = T[n - 1], v1 = V[n - 1];
                if (t1 > t0 && time > t1 && Math.Abs((v1 - v0) / (t1 - t0) - (value - v1) / (time - t1)) <= 1e-12 * Math.Max(1, Math.Abs(value)))
                {
                    T[n - 1] = time; V[n - 1] = value; Merged++;
                    return;
                }
            }
            T.Add(time); V.Add(value); Flags?.Add(flag);
        }

        internal double At(double time)
        {
            if (time <= T[0]) return V[0];
            if (time >= T[^1]) return V[^1];
            int i = T.BinarySearch(time);
            if (i >= 0) return V[i];
            i = ~i;
            return V[i - 1] + (V[i] - V[i - 1]) * (time - T[i - 1]) / (T[i] - T[i - 1]);
        }

        internal PiecewiseAffineProfile Profile() => new(T, V);
    }

    private sealed class Road
    {
        internal required string Id;
        internal int Tail, Head;
        internal double Free, Capacity, Storage;
        internal FixedSignalGate_GPT? Gate;
        internal readonly Curve Entry = new(), Exit = new() { Flags = new() };
        internal double Sending, Flow, Desired, Admitted;
        internal readonly Curve DesiredCurve = new(), AdmittedCurve = new();
    }

    /// <summary>
    /// Loads the network over the grid. share(node, input, interval, output) gives the split of an
    /// input ("" for the origin) to an output ("" for the exit); shares are normalised per input.
    /// </summary>
    internal AggregateGltmResult Run(DynamicAssignmentNetwork network, double[] clock, IReadOnlyList<double> grid,
        IEnumerable<AggregateGltmArc> arcs, IReadOnlyDictionary<string, FixedSignalGate_GPT>? gates,
        IReadOnlyDictionary<string, IReadOnlyList<double>> originVolumes, Func<string, string, int, string, double> share,
        double completedBefore, CancellationToken token, Action<long, double>? progress)
    {
        ArgumentNullException.ThrowIfNull(network);
        if (clock is null || clock.Length < 2) throw new ArgumentException("A loading clock needs at least two times.");
        for (int k = 1; k < clock.Length; k++) if (!(clock[k] > clock[k - 1])) throw new ArgumentException("The loading clock must increase.");
        if (grid.Count < 2 || grid[0] != clock[0] || grid[^1] != clock[^1]) throw new ArgumentException("The loading grid must span the clock.");
        var parameters = arcs.ToDictionary(a => a.ArcId, StringComparer.Ordinal);
        if (parameters.Count != network.Arcs.Count || network.Arcs.Any(a => !parameters.ContainsKey(a.Id)))
            throw new ArgumentException("Every network arc needs physical parameters.");
        var nodes = network.Nodes.ToArray();
        var nodeIndex = nodes.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => p.i, StringComparer.Ordinal);
        var roads = network.Arcs.Select(a =>
        {
            var p = parameters[a.Id];
            bool isVirtual = p.Performance != AggregateLinkPerformance.Physical;
            if (!(p.LengthMetres > 0) || !(p.Diagram.vmax > 0)) throw new ArgumentException("Arc length and free speed must be positive: " + a.Id);
            var road = new Road
            {
                Id = a.Id, Tail = nodeIndex[a.TailNodeId], Head = nodeIndex[a.HeadNodeId],
                Free = p.LengthMetres * 3.6 / p.Diagram.vmax,
                Capacity = isVirtual ? double.PositiveInfinity : p.Diagram.qmax / 3600,
                Storage = isVirtual ? double.PositiveInfinity : p.LengthMetres * p.Diagram.kmax / 1000,
                Gate = gates?.GetValueOrDefault(a.Id)
            };
            if (!isVirtual && !(road.Capacity > 0 && road.Storage > 0)) throw new ArgumentException("Arc capacity and jam density must be positive: " + a.Id);
            road.Entry.Add(clock[0], 0); road.Exit.Add(clock[0], 0, true);
            road.DesiredCurve.Add(clock[0], 0); road.AdmittedCurve.Add(clock[0], 0);
            return road;
        }).ToArray();
        var roadIndex = roads.Select((r, i) => (r.Id, i)).ToDictionary(p => p.Id, p => p.i, StringComparer.Ordinal);
        var incoming = nodes.Select(n => network.GetIncomingArcs(n).Select(a => roadIndex[a.Id]).ToArray()).ToArray();
        var outgoing = nodes.Select(n => network.GetOutgoingArcs(n).Select(a => roadIndex[a.Id]).ToArray()).ToArray();
        var volumes = nodes.Select(n => originVolumes.TryGetValue(n, out var v) ? v : null).ToArray();
        foreach (var v in volumes) if (v is not null && v.Count != clock.Length - 1) throw new ArgumentException("Origin volumes need one value per clock interval.");
        var queue = nodes.Select(_ => new Curve()).ToArray();
        var departures = nodes.Select(_ => new Curve()).ToArray();
        var admissions = nodes.Select(_ => new Curve()).ToArray();
        for (int n = 0; n < nodes.Length; n++) { queue[n].Add(clock[0], 0); departures[n].Add(clock[0], 0); admissions[n].Add(clock[0], 0); }
        var waiting = outgoing.Select(o => new double[o.Length]).ToArray();
        double released = 0, absorbed = 0, residual = 0;
        // Normalised split rows per node, input and output for the current clock interval.
        double[][][] rows = new double[nodes.Length][][];
        int interval = -1;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        for (int s = 1; s < grid.Count; s++)
        {
            token.ThrowIfCancellationRequested();
            double t = grid[s - 1], next = grid[s], dt = next - t;
            if (!(dt > 0)) throw new ArgumentException("The loading grid must increase.");
            int k = Math.Min(clock.Length - 2, Math.Max(0, Array.BinarySearch(clock, t) is var b && b >= 0 ? b : ~b - 1));
            if (k != interval)
            {
                interval = k;
                for (int n = 0; n < nodes.Length; n++)
                {
                    string node = nodes[n];
                    var inputs = incoming[n].Select(r => roads[r].Id).Append("").ToArray();
                    var outputs = outgoing[n].Select(r => roads[r].Id).Append("").ToArray();
                    rows[n] = inputs.Select(input =>
                    {
                        var row = outputs.Select(output => Math.Max(0, share(node, input, k, output))).ToArray();
                        double sum = row.Sum();
                        if (!(sum > 0) || !double.IsFinite(sum)) { Array.Clear(row); row[^1] = 1; }
                        else for (int o = 0; o < row.Length; o++) row[o] /= sum;
                        return row;
                    }).ToArray();
                }
            }
            // Sending: what has had time to cross the road, up to capacity or the green service.
            foreach (var road in roads)
            {
                double allowance = road.Gate is null ? road.Capacity * dt : road.Gate.ServiceVehicles_GPT(t, next, road.Capacity * 3600);
                double crossed = road.Entry.At(Math.Min(t, next - road.Free));
                road.Sending = Math.Max(0, Math.Min(allowance, crossed - road.Exit.Last));
                road.Flow = allowance;
            }
            double span = clock[k + 1] - clock[k];
            bool idle = true;
            var entering = new double[roads.Length];
            for (int n = 0; n < nodes.Length; n++)
            {
                Events++;
                double release = volumes[n] is { } v ? v[k] * dt / span : 0;
                var ins = incoming[n]; var outs = outgoing[n]; var row = rows[n];
                // Released vehicles join the origin queue of their output; the share to the exit
                // completes at once. Each output's queue is served first in, first out.
                var queued = waiting[n];
                for (int o = 0; o < outs.Length; o++) queued[o] += release * row[^1][o];
                absorbed += release * row[^1][^1];
                double[] sending = new double[ins.Length];
                for (int i = 0; i < ins.Length; i++) sending[i] = roads[ins[i]].Sending;
                // Receiving: capacity and the room left on the road.
                var ratio = new double[outs.Length + 1];
                for (int o = 0; o < outs.Length; o++)
                {
                    var road = roads[outs[o]];
                    double receiving = Math.Min(road.Capacity * dt, Math.Max(0, road.Storage - (road.Entry.Last - road.Exit.Last)));
                    double demand = queued[o];
                    for (int i = 0; i < sending.Length; i++) demand += sending[i] * row[i][o];
                    ratio[o] = demand > receiving ? receiving / demand : 1;
                }
                ratio[^1] = 1;
                for (int i = 0; i < sending.Length; i++)
                {
                    if (sending[i] <= 0) { roads[ins[i]].Sending = 0; continue; }
                    double fraction = 1;
                    for (int o = 0; o < ratio.Length; o++) if (row[i][o] > 0) fraction = Math.Min(fraction, ratio[o]);
                    double flow = sending[i] * fraction;
                    if (flow > 0) idle = false;
                    for (int o = 0; o < outs.Length; o++) entering[outs[o]] += flow * row[i][o];
                    absorbed += flow * row[i][^1];
                    roads[ins[i]].Sending = flow;
                }
                double admitted = release * row[^1][^1];
                for (int o = 0; o < outs.Length; o++)
                {
                    double flow = queued[o] * ratio[o];
                    if (flow > 0) idle = false;
                    entering[outs[o]] += flow; admitted += flow;
                    queued[o] = Math.Max(0, queued[o] - flow);
                    var road = roads[outs[o]];
                    road.Desired += release * row[^1][o]; road.Admitted += flow;
                }
                admissions[n].Add(next, admissions[n].Last + admitted);
                released += release;
                departures[n].Add(next, departures[n].Last + release);
                queue[n].Add(next, queued.Sum());
            }
            double inNetwork = 0;
            for (int r = 0; r < roads.Length; r++)
            {
                var road = roads[r];
                road.Exit.Add(next, road.Exit.Last + road.Sending, road.Flow > 0);
                road.Entry.Add(next, road.Entry.Last + entering[r]);
                road.DesiredCurve.Add(next, road.Desired); road.AdmittedCurve.Add(next, road.Admitted);
                inNetwork += road.Entry.Last - road.Exit.Last;
            }
            if (idle) IdleSteps++;
            residual = Math.Max(residual, Math.Abs(released - absorbed - inNetwork - waiting.Sum(w => w.Sum())));
            if (progress is not null && (s % 1000 == 0 || s == grid.Count - 1)) progress(Events, watch.Elapsed.TotalSeconds);
        }
        StoredKnots = roads.Sum(r => (long)r.Entry.T.Count + r.Exit.T.Count) + queue.Sum(q => (long)q.T.Count);
        MergedKnots = roads.Sum(r => r.Entry.Merged + r.Exit.Merged);
        double remainingOnRoads = roads.Sum(r => r.Entry.Last - r.Exit.Last);
        var result = AggregateGltmResultFactory_GPT.Create_GPT(
            roads.ToDictionary(r => r.Id, r => r.Entry.Profile()),
            roads.ToDictionary(r => r.Id, r => r.Exit.Profile()),
            nodes.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => queue[p.i].Profile()),
            nodes.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => departures[p.i].Profile()),
            nodes.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => admissions[p.i].Profile()),
            completedBefore + absorbed, Math.Max(0, waiting.Sum(w => w.Sum())), Math.Max(0, remainingOnRoads), residual,
            released + completedBefore,
            roads.ToDictionary(r => r.Id, r => r.Free),
            roads.ToDictionary(r => r.Id, r => (IReadOnlyList<bool>)r.Exit.Flags!.ToArray()));
        result.OriginArcQueues = roads.ToDictionary(r => r.Id, r => (r.DesiredCurve.Profile(), r.AdmittedCurve.Profile()), StringComparer.Ordinal);
        return result;
    }

    /// <summary>The clock boundaries refined so that no step exceeds the given length.</summary>
    internal static double[] Grid(double[] clock, double step)
    {
        if (!(step > 0)) throw new ArgumentOutOfRangeException(nameof(step));
        var grid = new List<double> { clock[0] };
        for (int k = 0; k + 1 < clock.Length; k++)
        {
            int parts = Math.Max(1, (int)Math.Ceiling((clock[k + 1] - clock[k]) / step - 1e-9));
            for (int i = 1; i <= parts; i++) grid.Add(i == parts ? clock[k + 1] : clock[k] + (clock[k + 1] - clock[k]) * i / parts);
        }
        return grid.ToArray();
    }
}

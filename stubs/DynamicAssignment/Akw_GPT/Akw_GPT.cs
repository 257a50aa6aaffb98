// Stand-in for the DynamicAssignment engine: the arc performance layer and the temporal gradient
// equilibrium of the within-day DUE simulation. Each arc is a FIFO bottleneck with a free-flow
// time; the equilibrium iterates DestinationPolicyEngine with this layer as the physical model.
using TransportData;

namespace DynamicAssignment.Akw_GPT;

/// <summary>Free-flow time and capacity of an arc.</summary>
public sealed record AkwArcParameters_GPT(string ArcId, double LengthMetres, FundamentalDiagram Diagram, double FreeSeconds, double CapacityPerSecond)
{
    /// <summary>From a length in metres and a fundamental diagram; optional free time and capacity override the diagram's.</summary>
    public static AkwArcParameters_GPT FromGentile_GPT(string arcId, double lengthMetres, FundamentalDiagram diagram, double? freeSeconds, double? capacityVehiclesPerHour)
    {
        ArgumentNullException.ThrowIfNull(diagram);
        if (!(lengthMetres > 0) || !(diagram.vmax > 0) || !(diagram.qmax > 0)) throw new ArgumentException("Arc length, speed and capacity must be positive: " + arcId);
        return new(arcId, lengthMetres, diagram, freeSeconds ?? lengthMetres * 3.6 / diagram.vmax, (capacityVehiclesPerHour ?? diagram.qmax) / 3600);
    }
}

/// <summary>Cumulative vehicles against entry and exit times at each clock point.</summary>
public sealed class AkwArcResult_GPT
{
    internal AkwArcResult_GPT(double[] entry, double[] exit, double[] cumulative) { EntryTimesSeconds = entry; ExitTimesSeconds = exit; CumulativeVehicles = cumulative; }
    public double[] EntryTimesSeconds { get; }
    public double[] ExitTimesSeconds { get; }
    public double[] CumulativeVehicles { get; }

    /// <summary>The cumulative count at a time, interpolated on the given times (entry or exit).</summary>
    public double CountAt_GPT(double[] times, double time)
    {
        if (time < times[0]) return 0;
        for (int i = times.Length - 1; i >= 0; i--)
        {
            if (times[i] > time) continue;
            if (i == times.Length - 1 || times[i + 1] <= times[i]) return CumulativeVehicles[i];
            return CumulativeVehicles[i] + (CumulativeVehicles[i + 1] - CumulativeVehicles[i]) * (time - times[i]) / (times[i + 1] - times[i]);
        }
        return 0;
    }
}

public sealed class AkwNetworkResult_GPT
{
    internal AkwNetworkResult_GPT(IReadOnlyDictionary<string, AkwArcResult_GPT> arcs) { Arcs = arcs; }
    public IReadOnlyDictionary<string, AkwArcResult_GPT> Arcs { get; }
}

public sealed class LayerAkwResult_GPT
{
    internal LayerAkwResult_GPT(AkwNetworkResult_GPT physical, IArcTemporalKernel profiles) { Physical_GPT = physical; Profiles_GPT = profiles; }
    public AkwNetworkResult_GPT Physical_GPT { get; }
    /// <summary>The arc kernel of this evaluation.</summary>
    public IArcTemporalKernel Profiles_GPT { get; }
}

/// <summary>Arc performance: the exit time of the cohort entering at each clock point.</summary>
public sealed class LayerAkwPerformance_GPT
{
    private readonly DynamicAssignmentNetwork network;
    private readonly double[] clock;
    private readonly Dictionary<string, AkwArcParameters_GPT> arcs;

    public LayerAkwPerformance_GPT(DynamicAssignmentNetwork network, double[] clock, IEnumerable<AkwArcParameters_GPT> arcs)
    {
        this.network = network ?? throw new ArgumentNullException(nameof(network));
        this.clock = clock?.ToArray() ?? throw new ArgumentNullException(nameof(clock));
        this.arcs = arcs.ToDictionary(a => a.ArcId, StringComparer.Ordinal);
        foreach (var arc in network.Arcs) if (!this.arcs.ContainsKey(arc.Id)) throw new ArgumentException("Every network arc needs parameters: " + arc.Id);
    }

    public Action<int, int>? Progress_GPT { get; set; }

    /// <summary>
    /// Entries per arc and interval (the last slot is past the horizon) give the exit times by a
    /// FIFO bottleneck: T[k] = max(t[k] + free, T[k−1] + entered/capacity).
    /// </summary>
    public LayerAkwResult_GPT Evaluate_GPT(IReadOnlyDictionary<string, double[]> entries, CancellationToken token)
    {
        var result = new Dictionary<string, AkwArcResult_GPT>(StringComparer.Ordinal);
        int done = 0;
        foreach (var arc in network.Arcs)
        {
            token.ThrowIfCancellationRequested();
            var p = arcs[arc.Id];
            var volumes = entries.TryGetValue(arc.Id, out var v) ? v : Array.Empty<double>();
            var cumulative = new double[clock.Length];
            var exit = new double[clock.Length];
            for (int k = 0; k < clock.Length; k++)
            {
                if (k > 0) cumulative[k] = cumulative[k - 1] + Math.Max(0, k - 1 < volumes.Length ? volumes[k - 1] : 0);
                double free = clock[k] + p.FreeSeconds;
                exit[k] = k == 0 ? free : Math.Max(free, exit[k - 1] + (cumulative[k] - cumulative[k - 1]) / p.CapacityPerSecond);
            }
            result[arc.Id] = new AkwArcResult_GPT(clock.ToArray(), exit, cumulative);
            Progress_GPT?.Invoke(++done, network.Arcs.Count);
        }
        var kernel = new IntervalKernel(network, clock, (id, k) =>
        {
            var r = result[id];
            return k >= clock.Length - 1 ? (r.ExitTimesSeconds[^1], r.ExitTimesSeconds[^1]) : (r.ExitTimesSeconds[k], r.ExitTimesSeconds[k + 1]);
        });
        return new LayerAkwResult_GPT(new AkwNetworkResult_GPT(result), kernel);
    }
}

public sealed record TemporalGradientOptions_GPT(int MaximumIterations, int Workers, double RelativeGapTolerance, double PhysicalResidualTolerance);

public sealed record TemporalGradientIteration_GPT(int Iteration, int GradientUpdates, double RelativeGap, double PhysicalResidual,
    double CompletedVolume, double ConservationResidualVehicles, double PhysicalDefectVehicles,
    double TreeSeconds, double ForwardSeconds, double AuditSeconds);

public sealed record TemporalGradientResponse_GPT(double UnassignedVolume);

public sealed class TemporalGradientResult_GPT
{
    internal TemporalGradientResult_GPT() { }
    public IReadOnlyList<TemporalGradientIteration_GPT> History { get; internal init; } = [];
    public TemporalGradientIteration_GPT FinalDiagnostic => History[^1];
    public IArcTemporalKernel Kernel { get; internal init; } = null!;
    public IReadOnlyDictionary<(string Destination, string Arc), double[]> CommodityArcEntryVolumes { get; internal init; } = null!;
    public IReadOnlyDictionary<string, double[]> ArcEntryVolumes { get; internal init; } = null!;
    public TemporalGradientResponse_GPT Response { get; internal init; } = null!;
    public DynamicEquilibriumStatus Status { get; internal init; }
    public string StopReason { get; internal init; } = "";
}

public sealed class TemporalGradientEquilibrium_GPT
{
    private readonly DynamicAssignmentNetwork network;
    private readonly int slots;
    private readonly Func<IReadOnlyDictionary<string, double[]>, LayerAkwResult_GPT> evaluate;
    private readonly Func<IArcTemporalKernel> profiles;
    private readonly TemporalGradientOptions_GPT options;

    /// <summary>slots is the number of clock points: the intervals plus the overflow slot.</summary>
    public TemporalGradientEquilibrium_GPT(DynamicAssignmentNetwork network, int slots,
        Func<IReadOnlyDictionary<string, double[]>, LayerAkwResult_GPT> evaluate, Func<IArcTemporalKernel> profiles, TemporalGradientOptions_GPT options)
    {
        this.network = network ?? throw new ArgumentNullException(nameof(network));
        if (slots < 2) throw new ArgumentOutOfRangeException(nameof(slots));
        this.slots = slots;
        this.evaluate = evaluate ?? throw new ArgumentNullException(nameof(evaluate));
        this.profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public CancellationToken Cancellation_GPT { get; init; }
    public Action<int, string>? Progress_GPT { get; init; }
    public Action<int, int>? Destinations_GPT { get; init; }
    public Action<TemporalGradientIteration_GPT>? Iteration_GPT { get; init; }
    /// <summary>Average nodes settled and arcs scanned per shortest-policy scan.</summary>
    public double DspSettledNodes_GPT { get; private set; }
    public double DspScannedArcs_GPT { get; private set; }

    public TemporalGradientResult_GPT Solve_GPT(DynamicOdDemand[] demand)
    {
        ArgumentNullException.ThrowIfNull(demand);
        var token = Cancellation_GPT;
        var destinations = demand.Select(d => d.DestinationNodeId).Distinct().ToArray();
        double total = demand.Sum(d => d.Volume);
        // The empty network gives the free-flow kernel.
        evaluate(network.Arcs.ToDictionary(a => a.Id, _ => new double[slots], StringComparer.Ordinal));
        var kernel = profiles();
        Progress_GPT?.Invoke(0, "dsp-trees");
        var policy = DestinationPolicyEngine.AllOrNothing(network, kernel, slots, destinations, Destinations_GPT, token);
        long scans = 0, settled = 0, scanned = 0;
        void Count(DestinationPolicy searched)
        {
            scans += searched.Scans; settled += searched.SettledNodes; scanned += searched.ScannedArcs;
            DspSettledNodes_GPT = scans > 0 ? (double)settled / scans : 0; DspScannedArcs_GPT = scans > 0 ? (double)scanned / scans : 0;
        }
        Count(policy);
        var history = new List<TemporalGradientIteration_GPT>();
        CommodityFlows flows = null!; Dictionary<string, double[]> entries = null!;
        double gap = double.NaN; int updates = 0; string reason = "iteration-limit";
        int limit = Math.Max(1, options.MaximumIterations);
        for (int iteration = 1; iteration <= limit; iteration++)
        {
            token.ThrowIfCancellationRequested();
            var forward = System.Diagnostics.Stopwatch.StartNew();
            Progress_GPT?.Invoke(iteration, "commodity-load");
            flows = DestinationPolicyEngine.Propagate(network, kernel, slots, demand, policy, null, token);
            entries = network.Arcs.ToDictionary(a => a.Id, _ => new double[slots], StringComparer.Ordinal);
            foreach (var ((_, arc), values) in flows.ArcEntries) for (int k = 0; k < slots; k++) entries[arc][k] += values[k];
            Progress_GPT?.Invoke(iteration, "physical-load");
            evaluate(entries);
            kernel = profiles();
            double forwardSeconds = forward.Elapsed.TotalSeconds;
            var trees = System.Diagnostics.Stopwatch.StartNew();
            Progress_GPT?.Invoke(iteration, "dsp-trees");
            var target = DestinationPolicyEngine.AllOrNothing(network, kernel, slots, destinations, Destinations_GPT, token);
            Count(target);
            double treeSeconds = trees.Elapsed.TotalSeconds;
            var audit = System.Diagnostics.Stopwatch.StartNew();
            Progress_GPT?.Invoke(iteration, "audit");
            gap = DestinationPolicyEngine.RelativeGap(network, kernel, slots, demand, policy);
            double residual = Math.Abs(total - flows.Completed - flows.Unassigned);
            bool converged = double.IsFinite(gap) && gap <= options.RelativeGapTolerance && residual <= options.PhysicalResidualTolerance * Math.Max(1, total);
            if (converged) reason = "relative-gap";
            else if (iteration < limit) { policy = DestinationPolicy.Mix(policy, target, GradientProjectionGraph_GPT.Step_GPT(iteration)); updates++; }
            var point = new TemporalGradientIteration_GPT(iteration, updates, gap, residual, flows.Completed, residual, flows.Unassigned,
                treeSeconds, forwardSeconds, audit.Elapsed.TotalSeconds);
            history.Add(point);
            Iteration_GPT?.Invoke(point);
            if (converged) break;
        }
        return new TemporalGradientResult_GPT
        {
            History = history,
            Kernel = kernel,
            CommodityArcEntryVolumes = flows.ArcEntries.ToDictionary(p => p.Key, p => p.Value),
            ArcEntryVolumes = entries,
            Response = new TemporalGradientResponse_GPT(flows.Unassigned),
            Status = reason == "relative-gap" ? DynamicEquilibriumStatus.Converged : DynamicEquilibriumStatus.IterationLimit,
            StopReason = reason
        };
    }
}

/// <summary>The averaging step of the gradient projection on the destination policies.</summary>
public static class GradientProjectionGraph_GPT
{
    /// <summary>The share moved towards the shortest policy after an iteration: 1/(iteration+1).</summary>
    internal static double Step_GPT(int iteration) => 1.0 / (iteration + 1);
}

// Stand-in for the DynamicAssignment engine: the cumulative curves and mass balance of one
// aggregate network loading.
using DynamicAssignment.FunctionalTime;

namespace DynamicAssignment;

/// <summary>Cumulative entry/exit curves per arc and queue/departure/admission curves per origin node.</summary>
public sealed class AggregateGltmResult
{
    internal AggregateGltmResult() { }

    public IReadOnlyDictionary<string, PiecewiseAffineProfile> Entries { get; internal init; } = null!;
    public IReadOnlyDictionary<string, PiecewiseAffineProfile> Exits { get; internal init; } = null!;
    public IReadOnlyDictionary<string, PiecewiseAffineProfile> OriginQueues { get; internal init; } = null!;
    public IReadOnlyDictionary<string, PiecewiseAffineProfile> OriginDepartures { get; internal init; } = null!;
    public IReadOnlyDictionary<string, PiecewiseAffineProfile> OriginAdmissions { get; internal init; } = null!;
    public double CompletedVolume { get; internal init; }
    public double RemainingAtOrigins { get; internal init; }
    public double RemainingInNetwork { get; internal init; }
    public double MaximumConservationResidual { get; internal init; }
    public double OriginDemand { get; internal init; }
    /// <summary>Free-flow running time per arc, in seconds.</summary>
    public IReadOnlyDictionary<string, double> FreeRunningTimes { get; internal init; } = null!;
    /// <summary>Per arc, one flag for each exit knot telling whether the exit could send at that knot.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<bool>> ExitOpportunities { get; internal init; } = null!;
    /// <summary>Vehicles added or removed by rounding of sending flows; zero when none.</summary>
    public double SendingRoundoffAdjustmentVehicles { get; internal init; }
    /// <summary>Per arc, the cumulative vehicles released into it at its origin and those admitted, when the loading kept them.</summary>
    internal IReadOnlyDictionary<string, (PiecewiseAffineProfile Released, PiecewiseAffineProfile Admitted)>? OriginArcQueues { get; set; }
}

public static class AggregateGltmResultFactory_GPT
{
    /// <summary>Packs the curves and totals of a loading into a result.</summary>
    public static AggregateGltmResult Create_GPT(
        IReadOnlyDictionary<string, PiecewiseAffineProfile> entries,
        IReadOnlyDictionary<string, PiecewiseAffineProfile> exits,
        IReadOnlyDictionary<string, PiecewiseAffineProfile> originQueues,
        IReadOnlyDictionary<string, PiecewiseAffineProfile> originDepartures,
        IReadOnlyDictionary<string, PiecewiseAffineProfile> originAdmissions,
        double completedVolume, double remainingAtOrigins, double remainingInNetwork,
        double maximumConservationResidual, double originDemand,
        IReadOnlyDictionary<string, double> freeRunningTimes,
        IReadOnlyDictionary<string, IReadOnlyList<bool>> exitOpportunities,
        double sendingRoundoffAdjustmentVehicles = 0)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(exits);
        if (entries.Count != exits.Count || entries.Keys.Any(k => !exits.ContainsKey(k)))
            throw new ArgumentException("Every arc needs both an entry and an exit curve.");
        foreach (var value in new[] { completedVolume, remainingAtOrigins, remainingInNetwork, maximumConservationResidual, originDemand })
            if (!double.IsFinite(value)) throw new ArgumentException("Loading totals must be finite.");
        return new AggregateGltmResult
        {
            Entries = Copy(entries),
            Exits = Copy(exits),
            OriginQueues = Copy(originQueues),
            OriginDepartures = Copy(originDepartures),
            OriginAdmissions = Copy(originAdmissions),
            CompletedVolume = completedVolume,
            RemainingAtOrigins = remainingAtOrigins,
            RemainingInNetwork = remainingInNetwork,
            MaximumConservationResidual = maximumConservationResidual,
            OriginDemand = originDemand,
            FreeRunningTimes = new Dictionary<string, double>(freeRunningTimes ?? new Dictionary<string, double>(), StringComparer.Ordinal),
            ExitOpportunities = new Dictionary<string, IReadOnlyList<bool>>(exitOpportunities ?? new Dictionary<string, IReadOnlyList<bool>>(), StringComparer.Ordinal),
            SendingRoundoffAdjustmentVehicles = sendingRoundoffAdjustmentVehicles
        };
    }

    private static Dictionary<string, PiecewiseAffineProfile> Copy(IReadOnlyDictionary<string, PiecewiseAffineProfile>? source) =>
        source is null ? new(StringComparer.Ordinal) : source.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
}

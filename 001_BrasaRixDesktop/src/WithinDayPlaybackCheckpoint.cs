using System;
using System.Linq;
using BrasaRix.TransitOperations;
using DynamicAssignment;
using DynamicAssignment.FunctionalTime;

namespace BrasaRix.Desktop;

/// <summary>One uninterrupted GLTM physical loading retained as a ready playback snapshot.</summary>
/// <remarks>It requires positive demand, entry and exit profiles ending at the horizon, and conservation within tolerance; otherwise the loading is not captured.</remarks>
internal sealed class WithinDayPlaybackCheckpoint
{
    private readonly double horizon;
    internal const string Notice = "Calculation time limit reached. Playback shows the last complete physical loading; dynamic equilibrium is not certified.";

    public WithinDayPlaybackCheckpoint(double horizon)
    {
        this.horizon = horizon;
    }

    internal AggregateGltmResult Physical { get; private set; }
    internal AggregateDynamicRouting Routing { get; private set; }
    internal int Evaluation { get; private set; }
    internal string Adapter { get; private set; }

    /// <summary>
    /// False until a loading is accepted.
    /// </summary>
    internal bool Available => Physical != null;

    internal void Capture(AggregateGltmResult physical, AggregateDynamicRouting routing, int evaluation, string adapter)
    {
        // Captures are refused unless profiles end exactly at the horizon and the residual stays
        // within 1e-6 times max(1, demand): demand 5000 allows 0.005. A refused capture keeps the
        // previous snapshot.
        if (physical.OriginDemand <= 0 ||
            physical.Entries.Count <= 0 ||
            physical.Entries.Values.Any(profile => profile.EndTime != horizon) ||
            physical.Exits.Values.Any(profile => profile.EndTime != horizon) ||
            physical.MaximumConservationResidual > 1e-6 * Math.Max(1.0, physical.OriginDemand))
            return;
        // The four values are replaced together, so they always describe the same loading.
        Physical = physical;
        Routing = routing;
        Evaluation = evaluation;
        Adapter = adapter;
    }
}

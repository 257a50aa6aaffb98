/*
 * Turns simulation progress samples into prefixed one-line JSON and parses such lines back. Write
 * skips a repeat of the same phase within a quarter second unless destinations reach their total.
 * It then hands the line to the observer set by Observe in the current async flow, or to stderr
 * when none is set. The throttle state is process-wide and guarded by one lock.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrasaRix.SimulationMonitoring;

/// <summary>Structured progress emitted by a simulation model.</summary>
internal sealed record SimulationProgressSample(
    string Phase,
    int? Iteration = null,
    int? Evaluation = null,
    int? LoadingEvaluation = null,
    int? Destinations = null,
    int? TotalDestinations = null,
    double? SimulatedSeconds = null,
    double? HorizonSeconds = null,
    long? Events = null,
    double? RelativeGap = null,
    int? Vehicles = null);

/// <summary>One process-wide bounded progress protocol shared by model runtime and GUI.</summary>
internal static class SimulationProgressProtocol
{
    internal const string Prefix = "BRASARIX_PROGRESS ";
    private static readonly object Gate = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Because the observer is async-local, one set by Observe reaches only code in that async
    /// flow, and other flows still write to stderr.
    /// </summary>
    private static readonly AsyncLocal<Action<string>?> Observer = new();
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private static double last;
    private static string? phase;

    internal static IDisposable Observe(Action<string> observer)
    {
        Action<string>? previous = Observer.Value;
        Observer.Value = observer;
        return new Restore(previous);
    }

    private sealed class Restore(Action<string>? previous) : IDisposable
    {
        /// <summary>
        /// Disposing puts back the prior observer, so nested Observe scopes unwind correctly when
        /// they are disposed innermost first.
        /// </summary>
        public void Dispose() => Observer.Value = previous;
    }

    internal static void Write(SimulationProgressSample sample)
    {
        try
        {
            lock (Gate)
            {
                double now = Clock.Elapsed.TotalSeconds;
                // For example, phase "routing" again 0.1 s after the last line with Destinations 3
                // of 10 is dropped, while 10 of 10 is written so the final count is not lost.
                if (phase == sample.Phase && now - last < .25 && (sample.Destinations is null || sample.Destinations != sample.TotalDestinations))
                    return;
                // Only written lines update the throttle state, so a dropped sample does not push
                // back the next allowed time.
                phase = sample.Phase; last = now;
                string line = Prefix + JsonSerializer.Serialize(sample, Json);
                Action<string>? observer = Observer.Value;
                if (observer is null)
                    Console.Error.WriteLine(line); // stdout protocol remains untouched
                else
                    observer(line);
            }
        }
        catch (IOException)
        {
            /* Closed stderr must not cancel or fail a completed simulation. */
        }
    }

    internal static bool TryRead(string line, out SimulationProgressSample? sample)
    {
        sample = null;
        if (!line.StartsWith(Prefix, StringComparison.Ordinal) || line.Length > 4096)
            return false;
        try
        {
            sample = JsonSerializer.Deserialize<SimulationProgressSample>(line[Prefix.Length..]);
            // A sample whose phase is null or outside this set is rejected even when its JSON
            // parses.
            return sample is not null && sample.Phase is "preparing" or "assignment" or "destinations" or "saving" or "results" or "routing" or "physical" or "boundary" or "micro" or "audit" or "trees";
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

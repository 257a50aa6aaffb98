/*
 * Tracks the progress of one simulation run and turns it into a single localized status line.
 * Begin makes a new instance current for the async flow and registers it with
 * StudioActivityStatus. Samples then arrive through Update, either directly or through DrainAsync
 * parsing worker output. Render and Fraction read the same state under one lock. Complete or Fail
 * sets the outcome that Dispose reports, after which the previously current instance is restored.
 * RunAsync wraps a background task in this lifecycle.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using BrasaRix.SimulationMonitoring;

namespace BrasaRix.Desktop;

/// <summary>
/// Exposes the work actually being completed by a simulation study without relying on free wall-clock
/// watchdogs. Every lock is brief: an assignment never waits for the window to read integer counters.
/// </summary>
internal sealed class SimulationActivity : IDisposable {
    /// <summary>
    /// The innermost activity begun in the current async flow, or null when none is active.
    /// </summary>
    internal static SimulationActivity? Current => Ambient.Value;

    /// <summary>
    /// AsyncLocal scopes the current activity per async flow: work started after Begin sees it, but
    /// assignments made inside child flows do not propagate back.
    /// </summary>
    private static readonly AsyncLocal<SimulationActivity?> Ambient = new();
    private readonly object gate = new();
    /// <summary>
    /// Captured at construction so Dispose can restore it; nesting behaves like a stack only when
    /// instances are disposed in reverse order.
    /// </summary>
    private readonly SimulationActivity? previous;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// A 32-hex-digit identifier that keys every StudioActivityStatus call for this run.
    /// </summary>
    private readonly string id = "simulation:" + Guid.NewGuid().ToString("N");
    private readonly string title;
    private SimulationProgressSample sample = new("preparing", null, null, null, null, null, null, null, null, null,
        null);
    private SimulationProgressSample? lastCounters;
    /// <summary>
    /// Array.BinarySearch in Render assumes these interval boundaries are in ascending order.
    /// </summary>
    private double[]? reportingClock;
    /// <summary>
    /// Both values are seconds on clock; updated minus phaseStarted is the window used for the
    /// throughput and remaining-time figures.
    /// </summary>
    private double updated;
    private double phaseStarted;
    private string? outcome;
    private bool failed;
    private bool disposed;

    /// <summary>
    /// Registering in the constructor means Begin alone starts tracking, with no separate start
    /// call.
    /// </summary>
    private SimulationActivity(string title) {
        this.title = title;
        previous = Ambient.Value;
        Ambient.Value = this;
        StudioActivityStatus.AttachMonitor(id, title, this);
    }

    internal static SimulationActivity Begin(string title) => new(title);

    internal void Update(SimulationProgressSample value) {
        lock (gate) {
            if (disposed) {
                return;
            }
            // Example: with 500 destinations shown, a sample of 480 for the same phase, evaluation
            // and iteration is dropped. A sample of 0 is not dropped here because the pattern
            // requires more than zero.
            if (value.Phase == sample.Phase && value.Evaluation == sample.Evaluation &&
                value.Iteration == sample.Iteration &&
                value.LoadingEvaluation == sample.LoadingEvaluation && value.Destinations is > 0 and var
                    destinations && sample.Destinations > destinations) {
                // Concurrent pathfinding buffers can finish out of order. Never move the visible counter
                // backwards merely because an older buffer reported after a newer one.
                return;
            }
            // Example: destinations dropping from 800 to 0 within the same evaluation starts a new
            // pass, so its rate is not measured from the older start.
            if (sample.Phase != value.Phase || sample.Evaluation != value.Evaluation ||
                sample.Iteration != value.Iteration || sample.LoadingEvaluation != value.LoadingEvaluation ||
                (value.Destinations is 0 && sample.Destinations > 0)) {
                // Physical-count heartbeats reuse the current evaluation. Only a genuine change of that
                // boundary resets the local throughput phase.
                phaseStarted = clock.Elapsed.TotalSeconds;
            }
            sample = value;
            // Refreshed even when counters are unchanged, so identical heartbeats still keep the
            // stale-update notice away.
            updated = clock.Elapsed.TotalSeconds;
            // Phase-only samples, such as those sent by Phase, leave lastCounters alone, so the
            // final line after Dispose still shows counts.
            if (value.Iteration.HasValue || value.Evaluation.HasValue || value.LoadingEvaluation.HasValue ||
                value.Destinations.HasValue || value.SimulatedSeconds.HasValue) {
                lastCounters = value;
            }
        }
    }

    internal void SetIntervals(double[] clock) {
        lock (gate) {
            // Copied so that later changes to the caller's array cannot alter the rendered
            // interval count.
            reportingClock = (double[])clock.Clone();
        }
    }

    internal void Phase(string phase) {
        Update(new SimulationProgressSample(phase, null, null, null, null, null, null, null, null, null, null));
    }

    internal void Note(string message) => StudioActivityStatus.Note(id, title, message);

    /// <summary>
    /// Complete and Fail only record the outcome; it is read and reported by Dispose.
    /// </summary>
    internal void Complete(string message) => outcome = message;

    internal void Fail(Exception error) {
        failed = true;
        outcome = error.Message;
    }

    internal string Render(bool detail = false) {
        SimulationProgressSample current;
        List<string> parts;
        lock (gate) {
            // After Dispose, the last sample that had counters is shown instead of a trailing
            // phase-only sample.
            current = disposed && lastCounters != null ? lastCounters : sample;
            parts = [StudioLocalization.Text(current.Phase switch {
                "trees" => "Computing shortest trees",
                "assignment" => "Assignment",
                "destinations" => "Processing destinations",
                "saving" => "Saving results",
                "results" => "Loading saved results…",
                "physical" => "Physical network loading",
                "routing" => "Updating routes",
                "boundary" => "Preparing boundary demand",
                "micro" => "Road microsimulation",
                "audit" => "Checking convergence",
                _ => "Preparing simulation"
            })];
            if (current.Iteration is { } iteration and >= 0) {
                parts.Add(StudioLocalization.Format("Iteration {0}", current.Iteration));
            }
            if (current.LoadingEvaluation is > 0)
                parts.Add(StudioLocalization.Format("Loading evaluation {0}", current.LoadingEvaluation));
            if (current.Evaluation is { } evaluation and >= 0) {
                parts.Add(StudioLocalization.Format("Physical evaluation {0}", current.Evaluation));
            }
            // Destinations are shown only when 0 ≤ done ≤ total and the total is positive.
            if (current.Destinations is { } destinations and >= 0 &&
                current.TotalDestinations is > 0 and var total && destinations <= total) {
                parts.Add(StudioLocalization.Format("Destinations {0}/{1}", current.Destinations, current.TotalDestinations));
                double elapsed = updated - phaseStarted;
                // Example: 300 destinations 12 s after the phase started gives "25.0
                // destinations/s". Using updated rather than the current time keeps the rate from
                // decaying between reports.
                if (!disposed && elapsed >= .1 && current.Destinations is > 0) {
                    parts.Add(StudioLocalization.Format("{0} destinations/s",
                        (current.Destinations.Value / elapsed).ToString("0.0")));
                }
            }
            if (current.SimulatedSeconds is >= 0 and var simulated && current.HorizonSeconds is > 0 and var horizon &&
                double.IsFinite(simulated) && double.IsFinite(horizon)) {
                parts.Add(StudioLocalization.Format("Simulated {0}/{1} s",
                    simulated.ToString("0.0"), horizon.ToString("0.0")));
            }
            if (current.Phase == "physical" && reportingClock is { Length: > 1 } && current.SimulatedSeconds is { } physicalSeconds) {
                int interval = Array.BinarySearch(reportingClock, physicalSeconds);
                // Example: for boundaries [0, 900, 1800, 3600], 1000 s misses, so the search
                // returns ~2; ~~2 − 1 = 1 gives "Intervals 1/3". 1800 is found at index 2, and
                // 4000 gives 3. A value below the first boundary gives −1, which the clamp turns
                // into 0.
                interval = interval >= 0 ? interval : ~interval - 1;
                parts.Add(StudioLocalization.Format("Intervals {0}/{1}",
                    Math.Clamp(interval, 0, reportingClock.Length - 1), reportingClock.Length - 1));
            } else if (current.Phase != "physical" && detail && current.Events is >= 0 and var events) {
                parts.Add(StudioLocalization.Format("{0} events", events.ToString("0")));
            }
            if (current.Vehicles is >= 0 and var vehicles) {
                parts.Add(StudioLocalization.Format("{0} vehicles in network", vehicles));
            }
            if (current.RelativeGap is { } gap && double.IsFinite(gap)) {
                parts.Add(StudioLocalization.Format("Relative gap {0}", gap.ToString("G4")));
            }
            // Simulated time takes precedence over destinations when both are present.
            double? phaseProgress = current.SimulatedSeconds is > 0 and var phaseSeconds && current.HorizonSeconds is > 0 and var phaseHorizon
                ? phaseSeconds / phaseHorizon
                : current.Destinations is > 0 and var phaseDestinations && current.TotalDestinations is > 0 and var phaseTotal
                    ? phaseDestinations / (double)phaseTotal
                    : null;
            double phaseElapsed = updated - phaseStarted;
            // The estimate needs at least 1 s of phase time and an update less than 5 s old.
            // Example: 40% done after 20 s gives 20 × 0.6 / 0.4 = 30 s.
            if (!disposed && phaseProgress is { } observedPhaseProgress && observedPhaseProgress is > 0 and < 1 &&
                phaseElapsed >= 1 && clock.Elapsed.TotalSeconds - updated < 5) {
                double remaining = phaseElapsed * (1 - observedPhaseProgress) / observedPhaseProgress;
                // Guards TimeSpan.FromSeconds, which throws for values beyond its range.
                if (double.IsFinite(remaining) && remaining < TimeSpan.MaxValue.TotalSeconds) {
                    parts.Add(StudioLocalization.Format("Estimated phase remaining {0}",
                        TimeSpan.FromSeconds(remaining).ToString(@"hh\:mm\:ss")));
                }
            }
            parts.Add(StudioLocalization.Format("Elapsed {0}", TimeSpan.FromSeconds(clock.Elapsed.TotalSeconds).ToString(@"hh\:mm\:ss")));
            // Without detail, the age of the last update appears only once it reaches 5 s,
            // signalling a quiet engine.
            if (detail || clock.Elapsed.TotalSeconds - updated >= 5) {
                parts.Add(StudioLocalization.Format("Last engine update {0} s ago", (clock.Elapsed.TotalSeconds - updated).ToString("0")));
            }
        }
        return string.Join(" · ", parts);
    }

    internal double? Fraction {
        get {
            lock (gate) {
                // Reads the live sample rather than lastCounters and clamps to [0, 1]. Unlike the
                // estimate in Render, a progress of 0 is returned.
                return sample.SimulatedSeconds is >= 0 and var simulated && sample.HorizonSeconds is > 0 and var horizon
                    ? Math.Clamp(simulated / horizon, 0, 1)
                    : sample.Destinations is >= 0 and var destinations && sample.TotalDestinations is > 0 and var total
                        ? Math.Clamp(destinations / (double)total, 0, 1)
                        : null;
            }
        }
    }

    /// <summary>Selects a concise explanation from a worker's stderr while skipping progress protocol records.</summary>
    internal static string WorkerFailure(string output) {
        // Takes the first trimmed, non-blank line that is neither a progress record nor a
        // stack-frame line beginning with "at ".
        string? diagnostic = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim())
            .FirstOrDefault(line => !SimulationProgressProtocol.TryRead(line, out _) && !line.StartsWith("at ", StringComparison.Ordinal));
        if (diagnostic == null) {
            return StudioLocalization.Text("The worker failed. See the saved report.");
        }
        if (diagnostic.StartsWith("System.IO.InvalidDataException: ", StringComparison.Ordinal)) {
            // Removing the exception-type prefix lets the known messages below match exactly.
            diagnostic = diagnostic["System.IO.InvalidDataException: ".Length..];
        }
        if (diagnostic is "The reconstructed graph assigns flow to a road absent from the saved result."
            or "A saved road is absent from the reconstructed static graph."
            or "Recovered implicit state does not reproduce the selected saved static result.") {
            return StudioLocalization.Text(
                "The saved assignment cannot be reproduced with the current network. Recalculate it before analysing links or recovering its routes.");
        }
        // Unrecognised diagnostics are cut to 600 characters.
        return diagnostic.Length <= 600 ? diagnostic : diagnostic[..600];
    }

    /// <summary>
    /// Reads until end of stream, feeding progress records to Update. Every line is kept, progress
    /// lines included, in a tail suitable for WorkerFailure.
    /// </summary>
    internal async Task<string> DrainAsync(StreamReader reader, int retainedCharacters = 65_536) {
        var tail = new System.Text.StringBuilder();
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line) {
            if (SimulationProgressProtocol.TryRead(line, out var progress)) {
                Update(progress);
            }
            tail.AppendLine(line);
            if (tail.Length > retainedCharacters) {
                // Keeps only the last retainedCharacters characters. Example: 65,600 characters
                // with the default limit drops the first 64, which can cut a line midway.
                tail.Remove(0, tail.Length - retainedCharacters);
            }
        }
        return tail.ToString();
    }

    public void Dispose() {
        lock (gate) {
            if (disposed) {
                return;
            }
            // Setting the flag under the lock makes a second Dispose return early and stops later
            // Updates. The status report and clock stop happen outside the lock.
            disposed = true;
        }
        clock.Stop();
        // Without a Complete or Fail call, the outcome reported is "Completed".
        StudioActivityStatus.Finish(id, outcome ?? "Completed", failed, true);
        // The previous activity is restored only when this one is still current in the disposing
        // flow; otherwise the ambient value is left unchanged.
        if (ReferenceEquals(Ambient.Value, this)) {
            Ambient.Value = previous;
        }
    }

    internal static async Task<T> RunAsync<T>(string title, Func<Task<T>> action) {
        using var monitor = Begin(title);
        try {
            // Task.Run captures the execution context, so the action sees this monitor as Current.
            return await Task.Run(action).ConfigureAwait(false);
        }
        catch (Exception error) {
            // Fail runs before the using block disposes the monitor, so Dispose reports the
            // failure; the exception is then rethrown unchanged.
            monitor.Fail(error);
            throw;
        }
    }

    /// <summary>
    /// Formats with the current culture, so digit grouping and the decimal mark follow the user's
    /// settings.
    /// </summary>
    internal static string FormatNumber(double x, string format = "0") => x.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
}

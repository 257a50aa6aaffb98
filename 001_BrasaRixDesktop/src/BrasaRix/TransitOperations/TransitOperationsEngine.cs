/*
 * Reads and checks an operational study, then runs the requested scheduling stage under a time
 * budget. Read deserializes the study with the shared Json options and rejects anything the
 * schedulers would mishandle: missing trips, duplicate ids, non-finite times, negative layovers or
 * deadheads, a fleet below one, bad crew rules. Run may build blocks, then always audits them and
 * may cut duties, and returns the result as a JsonElement. Blocks reads the "blocks" array back
 * out of such a result, so a later "crew" run can reuse the blocks of an earlier "vehicles" run.
 */
using System.Diagnostics;
using System.Text.Json;
using static BrasaRix.TransitOperations.AutomaticTransitDesign_GPT;

namespace BrasaRix.TransitOperations;

/// <summary>
/// Reads an operational study and runs its scheduling stages: "vehicles" builds vehicle blocks,
/// "crew" cuts the current blocks into duties, "joint" does both in one run. Results are JSON so
/// they can be saved and their blocks read back by Blocks.
/// </summary>
public static class TransitOperationsEngine
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options read
    /// studies, write results and read blocks back, so property names round-trip.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static OperationalStudy Read(string text)
    {
        // The JSON literal null deserializes to null rather than throwing, hence the fallback.
        var study = JsonSerializer.Deserialize<OperationalStudy>(text, Json)
            ?? throw new InvalidDataException("The operational study is empty.");
        if (string.IsNullOrWhiteSpace(study.Name)) throw new InvalidDataException("The operational study needs a name.");
        // The null-conditional is needed because a missing "operations" member leaves Operations
        // null despite its non-nullable type.
        var vehicles = study.Operations?.Vehicles ?? throw new InvalidDataException("The operational study has no vehicle data.");
        // A null Trips array and an empty one are both rejected by this pattern.
        if (vehicles.Trips is not { Length: > 0 }) throw new InvalidDataException("The operational study has no trips.");
        // A NaN layover would make every Chains_GPT comparison false and put each trip on its own
        // vehicle.
        if (!double.IsFinite(vehicles.MinimumLayoverSeconds) || vehicles.MinimumLayoverSeconds < 0)
            throw new InvalidDataException("The minimum layover must be a finite, non-negative number of seconds.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var trip in vehicles.Trips)
        {
            // Unique ids matter because the audit and crew scheduler build dictionaries keyed by
            // Id, and ToDictionary throws on duplicates.
            if (string.IsNullOrEmpty(trip.Id) || !ids.Add(trip.Id)) throw new InvalidDataException("Trip ids must be present and unique.");
            if (string.IsNullOrEmpty(trip.StartStop) || string.IsNullOrEmpty(trip.EndStop)) throw new InvalidDataException($"Trip {trip.Id} needs its first and last stop.");
            // A trip that ends when it starts is allowed.
            if (!double.IsFinite(trip.StartSeconds) || !double.IsFinite(trip.EndSeconds) || trip.EndSeconds < trip.StartSeconds)
                throw new InvalidDataException($"Trip {trip.Id} must end after it starts.");
        }
        // The "== true" lets a study with no deadhead list pass.
        if (vehicles.Deadheads?.Any(d => !double.IsFinite(d.Seconds) || d.Seconds < 0) == true)
            throw new InvalidDataException("Deadhead times must be finite and non-negative.");
        // The pattern matches only a present value below 1; a null Fleet stays unbounded.
        if (vehicles.Fleet is < 1) throw new InvalidDataException("The fleet needs at least one vehicle.");
        // Crew rules are checked only when present; a zero sign-on is allowed, a zero duty length
        // is not.
        if (study.Operations.Crew is { } crew && (!double.IsFinite(crew.MaximumDutySeconds) || crew.MaximumDutySeconds <= 0 || !double.IsFinite(crew.SignOnSeconds) || crew.SignOnSeconds < 0))
            throw new InvalidDataException("Crew rules need a positive duty length and a non-negative sign-on time.");
        return study;
    }

    /// <summary>
    /// Seconds is the calculation's time budget; the run fails when it is used up.
    /// </summary>
    public static JsonElement Run(OperationalStudy study, string operation, double seconds, VehicleBlock_GPT[]? blocks, CancellationToken cancel)
    {
        if (!double.IsFinite(seconds) || seconds <= 0) throw new InvalidDataException("The time limit must be a positive number of seconds.");
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // Capped near 2,147,483.6 seconds so the millisecond count stays within Int32; a request
        // of 1e9 seconds is clamped to that.
        budget.CancelAfter(TimeSpan.FromSeconds(Math.Min(seconds, int.MaxValue / 1000.0)));
        var clock = Stopwatch.StartNew();
        var problem = study.Operations.Vehicles;
        try
        {
            // For these stages the incoming blocks only seed the scheduler, which keeps them when
            // they audit valid and use no more vehicles.
            if (operation is "vehicles" or "joint") blocks = VehicleScheduler_GPT.Solve_GPT(problem, blocks, budget.Token);
            else if (operation != "crew") throw new InvalidDataException("Unknown operational scheduling stage.");
            // Reached only by "crew" with no blocks supplied.
            if (blocks is null) throw new InvalidOperationException("Run the vehicle stage before the crew stage.");
            // Every stage audits its blocks, including blocks a caller supplies for "crew", so an
            // unknown trip id is reported here instead of failing on the dictionary lookup in
            // CrewScheduler_GPT.
            var audit = VehicleScheduleAudit_GPT.Verify_GPT(problem, blocks);
            if (!audit.Valid) throw new InvalidDataException("The vehicle schedule failed verification: " + string.Join(" ", audit.Issues));
            Duty_GPT[]? duties = null;
            if (operation is "crew" or "joint")
                duties = CrewScheduler_GPT.Solve_GPT(problem, study.Operations.Crew ?? throw new InvalidDataException("The operational study has no crew rules."), blocks, budget.Token);
            // For "vehicles", duties and crews serialize as null.
            return JsonSerializer.SerializeToElement(new
            {
                operation,
                vehicles = blocks.Length,
                blocks,
                duties,
                crews = duties?.Length,
                elapsedSeconds = clock.Elapsed.TotalSeconds
            }, Json);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // The filter makes only the budget's own expiry a timeout; a cancellation by the
            // caller's token propagates unchanged.
            throw new TimeoutException("The calculation exceeded its time limit.");
        }
    }

    /// <summary>
    /// The blocks a result carries, or null when it has none.
    /// </summary>
    public static VehicleBlock_GPT[]? Blocks(JsonElement result) =>
        result.ValueKind == JsonValueKind.Object && result.TryGetProperty("blocks", out var value) && value.ValueKind == JsonValueKind.Array
            ? value.Deserialize<VehicleBlock_GPT[]>(Json)
            : null;
}

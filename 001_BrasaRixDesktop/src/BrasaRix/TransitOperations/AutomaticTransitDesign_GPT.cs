namespace BrasaRix.TransitOperations;

/// <summary>
/// Vehicle and crew scheduling for timetabled transit trips. Times are seconds after the start of
/// the service day. A vehicle may chain trip B after trip A when it reaches B's first stop (at once
/// when A ends there, else through a listed deadhead) with at least the minimum layover to spare.
/// </summary>
public static class AutomaticTransitDesign_GPT
{
    public sealed record Trip_GPT(string Id, string StartStop, string EndStop, double StartSeconds, double EndSeconds);

    public sealed record Deadhead_GPT(string From, string To, double Seconds);

    /// <summary>
    /// Fleet is the number of vehicles available; null leaves it unbounded.
    /// </summary>
    public sealed record VehicleProblem_GPT(
        Trip_GPT[] Trips,
        double MinimumLayoverSeconds,
        Deadhead_GPT[]? Deadheads = null,
        int? Fleet = null);

    /// <summary>
    /// A duty may last at most MaximumDutySeconds from sign-on to sign-off; SignOnSeconds is added
    /// before the first trip and after the last one. Duties change at trip ends only.
    /// </summary>
    public sealed record CrewRules_GPT(double MaximumDutySeconds, double SignOnSeconds = 0);

    public sealed record VehicleBlock_GPT(string Id, string[] TripIds);

    public sealed record Duty_GPT(string Id, string BlockId, string[] TripIds, double StartSeconds, double EndSeconds);

    public sealed record Audit_GPT(bool Valid, string[] Issues);

    /// <summary>
    /// Seconds a vehicle needs to go from the end of one trip to the start of the next, or null when
    /// no deadhead joins the two stops.
    /// </summary>
    internal static double? Transfer_GPT(VehicleProblem_GPT problem, Trip_GPT from, Trip_GPT to)
    {
        if (string.Equals(from.EndStop, to.StartStop, StringComparison.Ordinal)) return 0;
        var deadhead = problem.Deadheads?.FirstOrDefault(d =>
            string.Equals(d.From, from.EndStop, StringComparison.Ordinal) &&
            string.Equals(d.To, to.StartStop, StringComparison.Ordinal));
        return deadhead?.Seconds;
    }

    internal static bool Chains_GPT(VehicleProblem_GPT problem, Trip_GPT from, Trip_GPT to) =>
        Transfer_GPT(problem, from, to) is { } transfer &&
        from.EndSeconds + transfer + problem.MinimumLayoverSeconds <= to.StartSeconds;

    public static class VehicleScheduleAudit_GPT
    {
        /// <summary>
        /// Every trip must stand in exactly one block, every block must chain its trips in time
        /// order, and the blocks must not outnumber the fleet.
        /// </summary>
        public static Audit_GPT Verify_GPT(VehicleProblem_GPT problem, VehicleBlock_GPT[] blocks)
        {
            var issues = new List<string>();
            var trips = problem.Trips.ToDictionary(t => t.Id, StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var block in blocks)
            {
                Trip_GPT? previous = null;
                foreach (var id in block.TripIds)
                {
                    if (!trips.TryGetValue(id, out var trip)) { issues.Add($"Block {block.Id} names unknown trip {id}."); continue; }
                    if (!seen.Add(id)) issues.Add($"Trip {id} is served by more than one block.");
                    if (previous is not null && !Chains_GPT(problem, previous, trip))
                        issues.Add($"Block {block.Id} cannot run trip {id} after trip {previous.Id}.");
                    previous = trip;
                }
            }
            foreach (var trip in problem.Trips)
                if (!seen.Contains(trip.Id)) issues.Add($"Trip {trip.Id} is not served.");
            if (problem.Fleet is { } fleet && blocks.Length > fleet)
                issues.Add($"The schedule needs {blocks.Length} vehicles; the fleet has {fleet}.");
            return new Audit_GPT(issues.Count == 0, issues.ToArray());
        }
    }

    public static class VehicleScheduler_GPT
    {
        /// <summary>
        /// Trips in start order go to the open block whose last trip ends latest while still
        /// chaining; a trip no block can take opens a new block. A valid earlier schedule with no
        /// more vehicles is kept instead.
        /// </summary>
        public static VehicleBlock_GPT[] Solve_GPT(VehicleProblem_GPT problem, VehicleBlock_GPT[]? start, CancellationToken cancel)
        {
            var open = new List<List<Trip_GPT>>();
            foreach (var trip in problem.Trips.OrderBy(t => t.StartSeconds).ThenBy(t => t.Id, StringComparer.Ordinal))
            {
                cancel.ThrowIfCancellationRequested();
                List<Trip_GPT>? best = null;
                foreach (var block in open)
                    if (Chains_GPT(problem, block[^1], trip) && (best is null || block[^1].EndSeconds > best[^1].EndSeconds))
                        best = block;
                if (best is null) open.Add(best = new List<Trip_GPT>());
                best.Add(trip);
            }
            var blocks = open.Select((b, i) => new VehicleBlock_GPT("vehicle:" + (i + 1), b.Select(t => t.Id).ToArray())).ToArray();
            if (start is not null && start.Length <= blocks.Length && VehicleScheduleAudit_GPT.Verify_GPT(problem, start).Valid)
                return start;
            return blocks;
        }
    }

    public static class CrewScheduler_GPT
    {
        /// <summary>
        /// Walks each block in order and starts a new duty when the next trip would carry the duty
        /// past its maximum length. A single trip longer than a duty fails.
        /// </summary>
        public static Duty_GPT[] Solve_GPT(VehicleProblem_GPT problem, CrewRules_GPT rules, VehicleBlock_GPT[] blocks, CancellationToken cancel)
        {
            var trips = problem.Trips.ToDictionary(t => t.Id, StringComparer.Ordinal);
            var duties = new List<Duty_GPT>();
            foreach (var block in blocks)
            {
                var piece = new List<Trip_GPT>();
                void Close()
                {
                    if (piece.Count == 0) return;
                    duties.Add(new Duty_GPT("duty:" + (duties.Count + 1), block.Id, piece.Select(t => t.Id).ToArray(),
                        piece[0].StartSeconds - rules.SignOnSeconds, piece[^1].EndSeconds + rules.SignOnSeconds));
                    piece = new List<Trip_GPT>();
                }
                foreach (var id in block.TripIds)
                {
                    cancel.ThrowIfCancellationRequested();
                    var trip = trips[id];
                    if (trip.EndSeconds - trip.StartSeconds + 2 * rules.SignOnSeconds > rules.MaximumDutySeconds)
                        throw new InvalidDataException($"Trip {id} is longer than a crew duty.");
                    if (piece.Count > 0 && trip.EndSeconds - piece[0].StartSeconds + 2 * rules.SignOnSeconds > rules.MaximumDutySeconds)
                        Close();
                    piece.Add(trip);
                }
                Close();
            }
            return duties.ToArray();
        }
    }
}

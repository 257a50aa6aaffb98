/*
 * Turns a signal timing snapshot into per-junction controllers, where each movement points to
 * links and lanes in the Micro plan, and exposes the controllers as time-based gates. Freeze keeps
 * only the intersections that have an approach on a plan link. It then checks them against the
 * database inside one transaction and hands Build a matcher backed by that database. Build checks
 * approaches and turns against the plan, expands lane groups into one movement per lane, and
 * derives the phases from stage start and green times. Gates groups movements by incoming link and
 * uses PhaseAt to answer whether a lane's turn to a road is green at a given time.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using ImplicitAssignment_GPT;
using BrasaRix.SignalSupply_GPT;

namespace BrasaRix.Desktop;

internal sealed record MicroscopicMovementSignals(int Version, string SupplyHash, MicroscopicMovementSignals.Controller[] Controllers)
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading, so ToJson and Read
    /// round-trip with each other.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal JsonNode ToJson() => JsonSerializer.SerializeToNode(this, Json)!;
    internal static MicroscopicMovementSignals? Read(JsonNode? node) => node == null ? null : JsonSerializer.Deserialize<MicroscopicMovementSignals>(node, Json);
    internal static MicroscopicMovementSignals Freeze(JsonObject plan, SignalSnapshot_GPT snapshot, SqliteConnection db)
    {
        // With no intersections, the result is an empty version 1 set carrying the snapshot hash,
        // and the database is never touched.
        if (snapshot.Plan.Intersections.Length == 0) return new MicroscopicMovementSignals(1, snapshot.Hash, []);
        // Junctions are kept only because of their approaches; a turn into a plan link does not
        // keep a junction on its own.
        var ordinals = plan["network"]!["links"]!.AsArray().Select(link => link!["sourceOrdinal"]!.GetValue<int>()).ToHashSet();
        var junctions = snapshot.Plan.Intersections.Where(junction => junction.Approaches.Any(approach => ordinals.Contains(approach.LinkOrdinal))).ToArray();
        if (junctions.Length == 0) return new MicroscopicMovementSignals(1, snapshot.Hash, []);
        // The validation and every matcher lookup run inside this transaction, which stays open
        // until Build returns.
        using var transaction = db.BeginTransaction(deferred: true);
        var result = snapshot with { Plan = snapshot.Plan with { Intersections = junctions } };
        // Only InvalidDataException is turned into a user-facing failure; any other exception
        // passes through unchanged.
        try { SignalSupplyStore_GPT.ValidateNetwork_GPT(db, transaction, result.Plan); } catch (InvalidDataException) { throw MicroscopicSubnetworks.Failure("The Micro signal plan does not match the current road network."); }
        using var command = db.CreateCommand(); command.Transaction = transaction;
        // One prepared command is reused, and the matcher only rebinds $ordinal on each call.
        command.CommandText = "SELECT element_id,tail,head FROM links WHERE ordinal=$ordinal"; var ordinal = command.Parameters.Add("$ordinal", SqliteType.Integer);
        // A match needs three things: the row exists, the end facing the junction (head when
        // incoming, tail when outgoing) equals the node, and the road identity built from
        // element_id (null allowed), ordinal, tail and head equals the expected id.
        return Build(plan, result, (id, expected, node, incoming) => { ordinal.Value = id; using var reader = command.ExecuteReader(); return reader.Read() && reader.GetString(incoming ? 2 : 1) == node && SignalSupplyStore_GPT.RoadIdentity_GPT(reader.IsDBNull(0) ? null : reader.GetString(0), id, reader.GetString(1), reader.GetString(2)) == expected; });
    }
    internal static MicroscopicMovementSignals Build(JsonObject plan, SignalSnapshot_GPT snapshot, Func<int, string, string, bool, bool> matches)
    {
        var links = plan["network"]!["links"]!.AsArray();
        // Maps each link's sourceOrdinal to its position in the links array; movements store these
        // positions.
        var rows = links.Select((row, i) => (row, i)).ToDictionary(item => item.row!["sourceOrdinal"]!.GetValue<int>(), item => item.i);
        var controllers = new List<Controller>();
        foreach (var junction in snapshot.Plan.Intersections)
        {
            var movements = new List<(Movement movement, string[] stages)>();
            foreach (var incoming in junction.Approaches)
            {
                // Approaches on links outside the plan are skipped without error.
                if (!rows.TryGetValue(incoming.LinkOrdinal, out var fromLink)) continue;
                if (!matches(incoming.LinkOrdinal, incoming.LinkId, junction.NodeId, true) || links[fromLink]!["head"]!.ToString() != junction.NodeId) throw MicroscopicSubnetworks.Failure("A Micro signal approach no longer matches the project road.");
                var targets = Targets(plan, fromLink).ToHashSet();
                // Missing lane groups are accepted only when the reference sends no vehicles from
                // this link.
                if (incoming.LaneGroups == null) { if (targets.Count > 0) throw MicroscopicSubnetworks.Failure("Micro movement signals require explicit lane groups and turn destinations."); continue; }
                var lanes = links[fromLink]!["lanes"]!.GetValue<int>();
                // The sorted lane ids must be exactly 1..lanes, so each lane appears once; with 3
                // lanes, {1,2},{3} passes and {1,2},{2,3} fails.
                if (!incoming.LaneGroups.SelectMany(group => group.LaneIds).Order().SequenceEqual(Enumerable.Range(1, lanes))) throw MicroscopicSubnetworks.Failure("Micro signal lane groups must match the incoming road lanes.");
                var served = new HashSet<int>();
                foreach (var group in incoming.LaneGroups)
                {
                    foreach (var turn in group.Movements)
                    {
                        if (!rows.TryGetValue(turn.LinkOrdinal, out var destination)) continue;
                        if (!matches(turn.LinkOrdinal, turn.LinkId, junction.NodeId, false) || links[destination]!["tail"]!.ToString() != junction.NodeId) throw MicroscopicSubnetworks.Failure("A Micro signal turn no longer matches the project road.");
                        served.Add(destination);
                        // Lane ids are converted to zero-based, and every lane in the group gets
                        // the group's stage ids for this turn.
                        foreach (var lane in group.LaneIds) movements.Add((new Movement(fromLink, lane - 1, destination), group.StageIds));
                    }
                }
                // Every destination the reference uses must be served; extra served turns are
                // allowed.
                if (!targets.IsSubsetOf(served)) throw MicroscopicSubnetworks.Failure("The reference sends vehicles to a turn missing from the Micro signal plan.");
            }
            if (movements.Count == 0) continue;
            if (junction.Stages.Any(stage => stage.StartSeconds == null)) throw MicroscopicSubnetworks.Failure("Micro movement signals require explicit stage start times.");
            var stages = junction.Stages.OrderBy(stage => stage.StartSeconds).ToArray();
            // Boundaries are each stage's start and end plus 0, kept only below the cycle. For
            // example, with cycle 60, A at 0+30 and B at 30+25, the phases start at 0 (A), 30 (B)
            // and 55 (all 'r'). Where stages overlap, the earliest-starting stage decides.
            var phases = stages.SelectMany(stage => new[] { stage.StartSeconds!.Value, stage.StartSeconds.Value + stage.GreenSeconds }).Append(0).Where(t => t < junction.CycleSeconds).Distinct().Order()
                .Select(t => { var active = stages.FirstOrDefault(stage => t >= stage.StartSeconds!.Value && t < stage.StartSeconds.Value + stage.GreenSeconds); return new Phase(t, new string(movements.Select(m => active != null && m.stages.Contains(active.Id, StringComparer.Ordinal) ? 'G' : 'r').ToArray())); }).ToArray();
            controllers.Add(new Controller(junction.NodeId, junction.CycleSeconds, junction.OffsetSeconds ?? 0, movements.Select(m => m.movement).ToArray(), phases));
        }
        return new MicroscopicMovementSignals(1, snapshot.Hash, controllers.ToArray());
    }
    /// <summary>
    /// Turn bins are indexed by link position, and each candidate's road is also a link position,
    /// which is compared with the served destinations.
    /// </summary>
    internal static IEnumerable<int> Targets(JsonObject plan, int from) => plan["turns"]![from]!.AsArray().SelectMany(bin => bin!.AsArray()).Select(c => c!["road"]!.GetValue<int>()).Distinct();

    internal static int PhaseAt(Controller controller, double seconds)
    {
        // C# % keeps the sign of the dividend, so with offset 10 and cycle 60, time 5 gives -5,
        // which is shifted to 55.
        var t = (seconds - controller.OffsetSeconds) % controller.CycleSeconds;
        if (t < 0) t += controller.CycleSeconds;
        if (t >= controller.CycleSeconds - 1e-9) t = 0;
        int low = 0, high = controller.Phases.Length;
        // Finds the last phase whose start is at or before t; this depends on Phases being sorted
        // and starting at 0.
        while (low + 1 < high) { int mid = (low + high) / 2; if (controller.Phases[mid].StartSeconds <= t + 1e-9) low = mid; else high = mid; }
        return low;
    }
    internal Dictionary<string, Func<int, string, double, bool>> Gates()
    {
        var result = new Dictionary<string, Func<int, string, double, bool>>(StringComparer.Ordinal);
        foreach (var controller in Controllers)
            foreach (var group in controller.Movements.Select((movement, index) => (movement, index)).GroupBy(row => row.movement.FromLinkIndex))
            {
                var indices = group.ToDictionary(row => (row.movement.FromLane, RoadId(row.movement.ToLinkIndex)), row => row.index);
                // Lookups are keyed by the incoming link position, and an unknown lane or
                // destination is never green.
                result.Add(RoadId(group.Key), (lane, to, seconds) => indices.TryGetValue((lane, to), out var index) && controller.Phases[PhaseAt(controller, seconds)].States[index] == 'G');
            }
        return result;
    }
    /// <summary>
    /// Invariant culture keeps the gate keys the same in every locale.
    /// </summary>
    static string RoadId(int index) => index.ToString(CultureInfo.InvariantCulture);

    internal sealed record Movement(int FromLinkIndex, int FromLane, int ToLinkIndex);
    /// <summary>
    /// States holds one character per movement, in the same order as Controller.Movements.
    /// </summary>
    internal sealed record Phase(double StartSeconds, string States);
    internal sealed record Controller(string NodeId, double CycleSeconds, double OffsetSeconds, Movement[] Movements, Phase[] Phases);
}

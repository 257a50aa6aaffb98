/*
 * Finds which served origin-destination pairs of a saved static assignment pass over selected
 * roads, or lists the served pairs towards one destination. Pairs come from derived OD results, or
 * else from ms_assignment_od. The run's source revision must be among the revisions the current
 * project includes. A reference trace builds outgoing lists from the assignment network using the
 * run's arc times, then runs one Dijkstra search per origin zone and walks each path back. The
 * result is stored under reports/critical-links with a SHA-256 of its compact text, and returned.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class CriticalLinks
{
    /// <summary>
    /// Reference trace of a saved static run: each served OD pair is routed on the run's loaded
    /// link times (shortest path between the zones' nodes), and the pairs whose route crosses a
    /// selected link are reported with their flows. An OD trace (destinationOnly) lists the
    /// served pairs towards one destination zone instead. The report is cached under
    /// reports/critical-links, hashed as ReadCached checks it.
    /// </summary>
    private static async Task<JsonElement> AnalyzeAsync(string path, JsonElement args, bool destinationOnly)
    {
        var project = await BrasaRixProjectStore.InspectAsync(path);
        if (args.GetProperty("expectedProjectId").GetString() != project.ProjectId || args.GetProperty("expectedRevision").GetInt64() != project.Revision)
            throw new InvalidOperationException(StudioLocalization.Text("The source project changed. Refresh Results Studio before continuing."));
        var runId = args.GetProperty("runId").GetString() ?? throw new InvalidDataException("Missing assignment.");
        var pairs = new List<(string Origin, string Destination, double Vehicles)>();
        // Derived results are preferred, and only pairs with served vehicles above zero are kept.
        if (await AssignmentOdResults.LoadDerivedAsync(path, runId) is { } derived)
            pairs.AddRange(derived.Rows.Where(row => row.Served > 0).Select(row => (row.Origin, row.Destination, row.Served!.Value)));
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        // Each command gets $run bound and is disposed by its caller.
        SqliteCommand Command(string sql)
        {
            var command = db.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$run", runId);
            return command;
        }
        // A missing run reads as null and fails the pattern, so it is rejected like a run from an
        // excluded revision.
        using (var run = Command("SELECT source_revision FROM ms_assignment_runs WHERE run_id=$run"))
            if (run.ExecuteScalar() is not long revision || !AssignmentRevisions.Read(db, project.Revision).Includes(revision))
                throw new InvalidOperationException(StudioLocalization.Text("The saved assignment cannot be reproduced with the current network. Recalculate it before analysing links or recovering its routes."));
        // The database table is read only when the derived results gave no pairs and the table
        // exists.
        if (pairs.Count == 0 && AssignmentOdStore.Exists(db))
        {
            using var od = Command("SELECT origin,destination,served FROM ms_assignment_od WHERE run_id=$run AND served>0");
            using var rows = od.ExecuteReader();
            while (rows.Read()) pairs.Add((rows.GetString(0), rows.GetString(1), rows.GetDouble(2)));
        }
        JsonArray odPairs;
        int[] members = [];
        if (destinationOnly)
        {
            // The destination is compared as text, and members stay empty in this mode.
            var destination = args.GetProperty("destination").ToString();
            odPairs = [.. pairs.Where(pair => pair.Destination == destination).OrderByDescending(pair => pair.Vehicles)
                .Select(pair => (JsonNode)new JsonObject { ["origin"] = pair.Origin, ["destination"] = pair.Destination, ["vehicles"] = pair.Vehicles })];
        }
        else
        {
            // Ordinals are made distinct; an empty selection throws.
            members = [.. args.GetProperty("members").EnumerateArray().Select(member => member.GetInt32()).Distinct()];
            if (members.Length == 0) throw new InvalidDataException(StudioLocalization.Text("Select at least one road."));
            var seconds = new Dictionary<int, double>();
            using (var arcs = Command("SELECT link_ordinal,travel_time_seconds FROM ms_assignment_arcs WHERE run_id=$run"))
            using (var rows = arcs.ExecuteReader())
                while (rows.Read()) if (!rows.IsDBNull(1)) seconds[rows.GetInt32(0)] = rows.GetDouble(1);
            // The graph is the assignment's own: its arcs carry the run's loaded times here.
            var network = AssignmentNativeCommands.ReadNetwork(project);
            var outgoing = Enumerable.Range(0, network.NodeCount).Select(_ => new List<(int Head, int Ordinal, double Seconds)>()).ToArray();
            foreach (var arc in network.Arcs)
                if (seconds.TryGetValue(arc.Ordinal, out double time)) outgoing[arc.Tail].Add((arc.Head, arc.Ordinal, Math.Max(time, 0)));
            var zoneNodes = network.ZoneNodes;
            var selected = members.ToHashSet();
            var found = new List<(string Origin, string Destination, double Vehicles)>();
            // Each origin zone is searched once and serves all its destinations; origins without a
            // zone node are skipped.
            foreach (var group in pairs.GroupBy(pair => pair.Origin))
            {
                if (!zoneNodes.TryGetValue(group.Key, out int origin)) continue;
                // Dijkstra from the origin; each node remembers the link it was reached by.
                var cost = Enumerable.Repeat(double.PositiveInfinity, network.NodeCount).ToArray();
                // via keeps the previous node and the link ordinal used to reach each node.
                var via = Enumerable.Repeat((Node: -1, Ordinal: -1), network.NodeCount).ToArray();
                var queue = new PriorityQueue<int, double>();
                cost[origin] = 0; queue.Enqueue(origin, 0);
                while (queue.TryDequeue(out int node, out double reached))
                {
                    // Stale queue entries are skipped, because improved costs are enqueued again
                    // rather than updated in place.
                    if (reached > cost[node]) continue;
                    foreach (var arc in outgoing[node])
                        if (reached + arc.Seconds < cost[arc.Head]) { cost[arc.Head] = reached + arc.Seconds; via[arc.Head] = (node, arc.Ordinal); queue.Enqueue(arc.Head, cost[arc.Head]); }
                }
                foreach (var pair in group)
                {
                    // Destinations with no zone node, or ones the search never reached, are
                    // skipped.
                    if (!zoneNodes.TryGetValue(pair.Destination, out int node) || double.IsPositiveInfinity(cost[node])) continue;
                    // The path is walked back from the destination and the pair is added at the
                    // first selected link. For a path origin→A by link 7 and A→destination by link
                    // 9 with {9} selected, it matches on the first step. A pair whose destination
                    // is its origin node is never added.
                    for (; node != origin; node = via[node].Node)
                        if (selected.Contains(via[node].Ordinal)) { found.Add(pair); break; }
                }
            }
            odPairs = [.. found.OrderByDescending(pair => pair.Vehicles)
                .Select(pair => (JsonNode)new JsonObject { ["origin"] = pair.Origin, ["destination"] = pair.Destination, ["vehicles"] = pair.Vehicles })];
        }
        // The vehicle total sums the listed pairs only.
        var result = new JsonObject
        {
            ["schema"] = "brasarix.critical-links/2", ["projectId"] = project.ProjectId, ["revision"] = project.Revision,
            ["sourceStaticRunId"] = runId, ["analysisMode"] = destinationOnly ? "destination_trace" : "reference_trace",
            ["evaluated"] = DateTimeOffset.UtcNow.ToString("O"),
            ["members"] = new JsonArray([.. members.Select(member => (JsonNode)member)]),
            ["odPairs"] = odPairs,
            ["vehicles"] = odPairs.Sum(pair => pair!["vehicles"]!.GetValue<double>())
        };
        var compact = result.ToJsonString();
        var folder = Path.Combine(project.ProjectDirectory, "reports", "critical-links");
        Directory.CreateDirectory(folder);
        // The file name is the first 32 hex digits of the hash of run, members and mode; for
        // example, run r with members [3,8] hashes "r|3,8|False". The stored sha256 covers the
        // compact result text that ReadCached checks.
        await File.WriteAllTextAsync(Path.Combine(folder, WithinDayStaticSource.Hash(Encoding.UTF8.GetBytes(runId + "|" + string.Join(',', members) + "|" + destinationOnly))[..32] + ".json"),
            new JsonObject { ["sha256"] = WithinDayStaticSource.Hash(Encoding.UTF8.GetBytes(compact)), ["result"] = JsonNode.Parse(compact) }.ToJsonString());
        return JsonSerializer.SerializeToElement(result);
    }
}

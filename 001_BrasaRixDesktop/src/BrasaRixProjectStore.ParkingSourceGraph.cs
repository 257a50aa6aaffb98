/*
 * Builds a car routing graph for the parking kernel from a project's SQLite database, opened
 * read-only. The graph holds georeferenced nodes, car-usable roads with free-flow minutes and
 * capacities, turns, zones and BPR parameters. Input the graph cannot represent raises an error
 * instead of being dropped, except roads closed to cars, which are counted. Every query shares one
 * connection and transaction, and a local helper loads each entity table as parsed JSON up to a
 * row cap. A second method runs a polygon-geometry script in a bundled Node runtime, exchanging
 * JSON over stdin and stdout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    public static async Task<ParkingSourceGraph> ReadParkingSourceGraphAsync(string path)
    {
        // A relative path is rejected before any file is touched, so the directory lookup below
        // only ever sees a fully qualified path.
        if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("Use an absolute source project folder.");
        string directory = ResolveProjectDirectory(path);
        await using var db = OpenConnection(Path.Combine(directory, DatabaseFileName), SqliteOpenMode.ReadOnly);
        await db.OpenAsync();
        // One transaction spans every read below, including the local Objects helper, so nodes,
        // roads, turns and zones all come from the same database snapshot.
        using var tx = db.BeginTransaction();
        ProjectState state = await ReadStateAsync(db, default, tx);
        var nodes = new List<ParkingSourceNode>();
        // Nodes without numeric lon and lat are skipped here; a road that references such a node
        // is rejected by the endpoint check further down.
        foreach (JsonElement n in Objects("nodes", 10_000))
        {
            JsonElement v = J(n);
            if (v.TryGetProperty("lon", out var lo) && lo.ValueKind == JsonValueKind.Number && v.TryGetProperty("lat", out var la) && la.ValueKind == JsonValueKind.Number)
            {
                double lon = NumberRequired(v, "lon");
                double lat = NumberRequired(v, "lat");
                if (Math.Abs(lon) > 180 || Math.Abs(lat) > 90) throw new InvalidDataException("Expected WGS84 source nodes.");
                nodes.Add(new ParkingSourceNode(StringRequired(v, "id"), lon, lat));
            }
        }
        // Link type ids whose JSON has a numeric car.routing value; only links of these types can
        // become car roads.
        var car = new HashSet<string>();
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx; c.CommandText = "SELECT element_id,json FROM ltyps";
            using var r = c.ExecuteReader();
            while (r.Read()) using (var d = JsonDocument.Parse(r.GetString(1))) if (d.RootElement.TryGetProperty("car", out var co) && co.ValueKind == JsonValueKind.Object && co.TryGetProperty("routing", out var ro) && ro.ValueKind == JsonValueKind.Number) car.Add(r.GetString(0));
        }
        var roads = new List<ParkingSourceRoad>();
        int omitted = 0;
        foreach (JsonElement l in Objects("links", 5_000))
        {
            JsonElement v = J(l);
            // A link is counted as omitted when its type is not car-routable, when access.car is
            // false, or when access_rules.car.allowed is false.
            if (!car.Contains(StringRequired(v, "ltyp")) || (v.TryGetProperty("access", out var av) && av.ValueKind == JsonValueKind.Object && av.TryGetProperty("car", out var ca) && ca.ValueKind == JsonValueKind.False) || (v.TryGetProperty("access_rules", out var ar) && ar.ValueKind == JsonValueKind.Object && ar.TryGetProperty("car", out var cr) && cr.ValueKind == JsonValueKind.Object && cr.TryGetProperty("allowed", out var a2) && a2.ValueKind == JsonValueKind.False)) { omitted++; continue; }
            double length = NumberRequired(v, "leng"), speed = NumberRequired(v, "sped"), capacity = NumberRequired(v, "capa");
            if (length <= 0 || speed <= 0 || capacity <= 0) throw new InvalidDataException("Car roads need positive length (m), speed (km/h), capacity (vehicles/h). No road was silently removed.");
            // Free-flow time in minutes is length divided by speed, times 0.06, since one km/h
            // covers 1000 m in 60 minutes; for example 1000 m at 60 km/h gives 1000 / 60 × 0.06 =
            // 1 minute.
            roads.Add(new ParkingSourceRoad(StringRequired(v, "id"), StringRequired(v, "tail"), StringRequired(v, "head"), length / speed * 0.06, capacity));
        }
        if (roads.Count == 0 || nodes.Count == 0) throw new InvalidDataException("No usable car road network.");
        var ids = new HashSet<string>(nodes.Select(n => n.Id));
        // Duplicate node ids make the set smaller than the list. Roads are also rejected when an
        // endpoint is missing or when a road starts and ends at the same node.
        if (ids.Count != nodes.Count || roads.Any(r => !ids.Contains(r.From) || !ids.Contains(r.To) || r.From == r.To)) throw new InvalidDataException("Road endpoints need unique georeferenced source nodes.");
        // Any row at all in the restrictions table aborts the import, because only directed roads
        // and node-triple turns are supported.
        if (Objects("restrictions", 1000).Length != 0) throw new InvalidDataException("Conditional/general restrictions require explicit preprocessing; this importer supports directed roads and node-triple turns only.");
        var turns = Objects("turns", 10_000).Select(J).Select(p => new ParkingSourceTurn(StringRequired(p,"from"), StringRequired(p,"via"), StringRequired(p,"to"), NumberRequired(p,"delay"))).ToArray();
        if (turns.Any(t => !ids.Contains(t.Via))) throw new InvalidDataException("Turn references an unknown road node.");
        var zones = Objects("zones", 2000).Select(J).Select(p => Zone(p, ids)).ToArray();
        // These BPR defaults apply unless the project's infos field supplies alfaBPR or betaBPR
        // under params.traffic_assignment.
        double alpha = 0.15, beta = 4;
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx; c.CommandText = "SELECT json FROM project_fields WHERE name='infos'";
            if (c.ExecuteScalar() is string s) using (var d = JsonDocument.Parse(s))
            {
                if (d.RootElement.TryGetProperty("params", out var p) && p.TryGetProperty("traffic_assignment", out var traffic))
                {
                    if (traffic.TryGetProperty("alfaBPR", out _)) alpha = NumberRequired(traffic, "alfaBPR");
                    if (traffic.TryGetProperty("betaBPR", out _)) beta = NumberRequired(traffic, "betaBPR");
                    // A missing gamaBPR or a value of zero is accepted; any nonzero value aborts
                    // the import.
                    if (traffic.TryGetProperty("gamaBPR", out _) && NumberRequired(traffic, "gamaBPR") != 0) throw new InvalidDataException("The parking kernel supports gamma=0 BPR only.");
                }
            }
        }
        return new ParkingSourceGraph(state.ProjectId, state.Name, state.Revision, nodes.ToArray(), roads.ToArray(), zones, turns, alpha, beta, omitted);

        JsonElement[] Objects(string name, int limit)
        {
            // The table name is concatenated directly into the SQL, so every caller passes a fixed
            // literal.
            using var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = "SELECT " + EntityJsonExpression(db, "", forceFullJson: true) + " FROM " + name;
            using var r = c.ExecuteReader(); var result = new List<JsonElement>();
            // A row is parsed before the cap is checked, so the error fires on reading row limit +
            // 1.
            while (r.Read()) { var document = JsonDocument.Parse(r.GetString(0)); if (result.Count >= limit) throw new InvalidDataException(name + " exceed the configured limit."); result.Add(document.RootElement); }
            return result.ToArray();
        }
    }

    private static async Task<JsonNode> RunPolygonWorkerAsync(JsonObject input, CancellationToken token)
    {
        string root = Path.GetDirectoryName(typeof(BrasaRixProjectStore).Assembly.Location);
        var start = new ProcessStartInfo(Path.Combine(root, "NodeRuntime", "node.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add("-e");
        start.ArgumentList.Add(ResultsResources.Read("polygon-geometry.cjs"));
        start.ArgumentList.Add(Path.Combine(root, "EvteRiaRoot", "Libs", "unpkg.com_@turf_turf@7.3.0_turf.min.js"));
        using var process = Process.Start(start) ?? throw new IOException("The polygon worker could not start.");
        // Cancelling the token kills the worker and its entire process tree, which also ends the
        // pending reads and the wait.
        using var registration = token.Register(() => process.Kill(true));
        // Both output streams start draining before any input is written, so a full pipe cannot
        // stall the worker while this method is still writing.
        Task<string> output = process.StandardOutput.ReadToEndAsync(token);
        Task<string> error = process.StandardError.ReadToEndAsync(token);
        await process.StandardInput.WriteAsync(input.ToJsonString().AsMemory(), token);
        // Closing stdin signals end of input; without it the worker could wait for more data
        // forever.
        process.StandardInput.Close();
        await process.WaitForExitAsync(token);
        // On a nonzero exit code, the worker's stderr text becomes the exception message.
        if (process.ExitCode != 0) throw new InvalidDataException(await error);
        return JsonNode.Parse(await output) ?? throw new InvalidDataException("The polygon worker returned no geometry.");
    }
}

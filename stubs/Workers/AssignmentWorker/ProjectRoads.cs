// Stand-in for the assignment worker's project reader: the road graph, the zones and the hourly
// road-user demand read straight from a project database (plain columns of the project tables),
// and the OD indicators of a finished run (shortest routes on its final link times).
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.AssignmentWorker;

internal sealed record ProjectRoads(int Nodes, RoadArc[] Arcs, int[] Ordinals, double[] Meters, int Links,
    string[] ZoneIds, Dictionary<string, int> ZoneNodes, Dictionary<string, string> ZoneNames, string[] NodeIds)
{
    /// <summary>
    /// Each link with a positive length and speed is one arc from tail to head, its free-flow time
    /// length over speed (at least one second); a zone loads at its node. Schema is "main" or the
    /// name the project database is attached under.
    /// </summary>
    internal static ProjectRoads Read(SqliteConnection db, string schema)
    {
        var nodes = new Dictionary<string, int>(StringComparer.Ordinal);
        int Node(string id) => nodes.TryGetValue(id, out int index) ? index : nodes[id] = nodes.Count;
        var arcs = new List<RoadArc>();
        var ordinals = new List<int>();
        var meters = new List<double>();
        int links = 0;
        using (var read = db.CreateCommand())
        {
            read.CommandText = $"SELECT ordinal,CAST(tail AS TEXT),CAST(head AS TEXT),capa,sped,leng FROM {schema}.links ORDER BY ordinal";
            using var rows = read.ExecuteReader();
            while (rows.Read())
            {
                links++;
                if (rows.IsDBNull(1) || rows.IsDBNull(2) || rows.IsDBNull(4) || rows.IsDBNull(5)) continue;
                double speed = rows.GetDouble(4), length = rows.GetDouble(5);
                if (!(speed > 0) || !(length > 0)) continue;
                bool capped = !rows.IsDBNull(3) && rows.GetDouble(3) > 0;
                arcs.Add(new RoadArc(Node(rows.GetString(1)), Node(rows.GetString(2)), Math.Max(1, length / (speed / 3.6)),
                    capped ? rows.GetDouble(3) : double.PositiveInfinity, capped ? .15 : 0, 4));
                ordinals.Add(rows.GetInt32(0));
                meters.Add(length);
            }
        }
        var zoneIds = new List<string>();
        var zoneNodes = new Dictionary<string, int>(StringComparer.Ordinal);
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var read = db.CreateCommand())
        {
            read.CommandText = $"SELECT CAST(element_id AS TEXT),CAST(node AS TEXT),name FROM {schema}.zones ORDER BY ordinal";
            using var rows = read.ExecuteReader();
            while (rows.Read())
            {
                string id = rows.GetString(0);
                zoneIds.Add(id);
                names[id] = rows.IsDBNull(2) ? id : rows.GetString(2);
                if (!rows.IsDBNull(1) && nodes.TryGetValue(rows.GetString(1), out int node)) zoneNodes[id] = node;
            }
        }
        return new ProjectRoads(Math.Max(1, nodes.Count), arcs.ToArray(), ordinals.ToArray(), meters.ToArray(), links, zoneIds.ToArray(), zoneNodes, names,
            nodes.OrderBy(node => node.Value).Select(node => node.Key).ToArray());
    }

    /// <summary>The project identity row; a run refuses a project other than the one it was asked for.</summary>
    internal static (string Id, long Revision) Identity(SqliteConnection db, string schema)
    {
        using var read = db.CreateCommand();
        read.CommandText = $"SELECT project_id,revision FROM {schema}.project_state LIMIT 1";
        using var rows = read.ExecuteReader();
        if (!rows.Read()) throw new InvalidDataException("The project identity is missing.");
        return (rows.GetString(0), rows.GetInt64(1));
    }

    /// <summary>
    /// Hourly vehicles of the chosen road users: each user's inline OD matrix (pairs or dense
    /// cells in zone order) times its demand multiplier.
    /// </summary>
    internal static List<(string Origin, string Destination, double Vehicles)> Demand(SqliteConnection db, string schema, IReadOnlyList<string> components, string[] zones)
    {
        if (components.Count == 0 || components.Distinct(StringComparer.Ordinal).Count() != components.Count)
            throw new InvalidDataException("Choose distinct prepared demand components.");
        string? Json(string table, string id)
        {
            using var read = db.CreateCommand();
            read.CommandText = $"SELECT json FROM {schema}.{table} WHERE CAST(element_id AS TEXT)=$id";
            read.Parameters.AddWithValue("$id", id);
            return read.ExecuteScalar() as string;
        }
        var demand = new List<(string, string, double)>();
        foreach (var id in components)
        {
            var user = JsonNode.Parse(Json("users", id) ?? throw new InvalidDataException("Unknown demand component."))!.AsObject();
            var properties = user["properties"] as JsonObject ?? user;
            double multiplier = properties["dmul"]?.GetValue<double>() ?? 1;
            string matrixId = properties["odmx"]?.ToString() ?? throw new InvalidDataException("The road user has no demand matrix.");
            var matrix = JsonNode.Parse(Json("odmxs", matrixId) ?? throw new InvalidDataException("Unknown demand matrix."))!.AsObject();
            matrix = matrix["properties"] as JsonObject ?? matrix;
            if (matrix["pairs"] is JsonArray pairs)
                foreach (var pair in pairs)
                    demand.Add((pair!["orig"]!.ToString(), pair["dest"]!.ToString(), pair["flow"]!.GetValue<double>() * multiplier));
            else if (matrix["matrix"] is JsonArray dense && dense.Count == zones.Length)
                for (int o = 0; o < zones.Length; o++)
                    for (int d = 0; d < zones.Length; d++)
                        demand.Add((zones[o], zones[d], dense[o]![d]!.GetValue<double>() * multiplier));
            else throw new InvalidDataException("The assignment worker reads inline road-user matrices only.");
        }
        if (demand.Any(item => !double.IsFinite(item.Item3) || item.Item3 < 0)) throw new InvalidDataException("Demand must be finite and nonnegative.");
        return demand.Where(item => item.Item3 > 0).ToList();
    }

    /// <summary>
    /// One OD row a zone pair with demand: the shortest route on the run's final link times
    /// (minimum and, at equilibrium, mean time), its length, and the free-flow shortest time.
    /// Values follow the caller's slots: demand, served, unserved, minimum, mean and free-flow
    /// seconds, minimum and mean km, minimum and mean cost, largest path share, reference cost;
    /// NaN where the value is not known.
    /// </summary>
    internal string OdRows(IEnumerable<(string Origin, string Destination, double Vehicles)> demand, double[] seconds,
        Action<string, string, string, string, string, int, double[]> receive)
    {
        var graph = new RoadEquilibrium(Nodes, Arcs);
        var free = Arcs.Select(arc => arc.FreeSeconds).ToArray();
        var pairs = demand.GroupBy(item => (item.Origin, item.Destination)).Select(g => (g.Key.Origin, g.Key.Destination, Vehicles: g.Sum(item => item.Vehicles)));
        var trees = new Dictionary<int, ((int[] Previous, double[] Seconds) Loaded, (int[] Previous, double[] Seconds) Free)>();
        foreach (var (origin, destination, vehicles) in pairs)
        {
            string Name(string zone) => ZoneNames.GetValueOrDefault(zone, zone);
            var values = Enumerable.Repeat(double.NaN, 12).ToArray();
            values[0] = vehicles;
            bool connected = ZoneNodes.TryGetValue(origin, out int from) & ZoneNodes.TryGetValue(destination, out int to);
            if (!connected || from == to)
            {
                // Demand within one zone is not loaded on the network: neither served nor unserved.
                if (!connected) { values[1] = 0; values[2] = vehicles; }
                receive(origin, destination, Name(origin), Name(destination), connected ? "intrazonal" : "unconnected", -1, values);
                continue;
            }
            if (!trees.TryGetValue(from, out var tree)) trees[from] = tree = (graph.Tree(from, seconds), graph.Tree(from, free));
            if (double.IsPositiveInfinity(tree.Loaded.Seconds[to]))
            {
                values[1] = 0; values[2] = vehicles;
                receive(origin, destination, Name(origin), Name(destination), "unreachable", 0, values);
                continue;
            }
            double meters = 0;
            for (int node = to; tree.Loaded.Previous[node] >= 0; node = Arcs[tree.Loaded.Previous[node]].Tail) meters += Meters[tree.Loaded.Previous[node]];
            values[1] = vehicles; values[2] = 0;
            values[3] = values[4] = tree.Loaded.Seconds[to];
            values[5] = tree.Free.Seconds[to];
            values[6] = values[7] = meters / 1000;
            receive(origin, destination, Name(origin), Name(destination), "served", -1, values);
        }
        return "Shortest routes on the final link times of the assignment; mean values equal the minimum at equilibrium.";
    }
}

// Stand-in for the assignment worker's in-process session run, which the desktop program loads
// from this assembly (AssignmentOdMemoryRuntime binds SessionRoadAssignment.Run). The request is
// the saved study's settings with the checked project path and identity; the run reads the road
// graph and the road-user or published matrix demand from the project, solves the static equilibrium with the same
// solver as --static-assignment, and writes the run, its link flows, convergence and method into
// the session's memory database (the project stays attached read-only). It returns the run
// summary, no flow checkpoint (the link rows stand in the memory database) and the OD demand the
// session's OD pages read. The saved signal plan in the request prices its controlled approaches
// as in --static-assignment, and the method records it under signalSupply with the supply hash.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.AssignmentWorker;

internal static class SessionRoadAssignment
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>A connection to the session's shared-cache memory database with the project attached read-only as "project".</summary>
    internal static SqliteConnection Open(string database, string projectPath)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.Memory, Cache = SqliteCacheMode.Shared, Pooling = false }.ToString());
        db.Open();
        using var attach = db.CreateCommand();
        attach.CommandText = "ATTACH DATABASE $file AS project;";
        attach.Parameters.AddWithValue("$file", new Uri(Path.Combine(Path.GetFullPath(projectPath), "project.sqlite")).AbsoluteUri + "?mode=ro");
        attach.ExecuteNonQuery();
        return db;
    }

    internal static (string Result, Lazy<byte[]> Checkpoint, string? Demand) Run(string request, string database, Action<string>? progress)
    {
        var settings = JsonNode.Parse(request)!.AsObject();
        string path = settings["projectPath"]!.GetValue<string>();
        using var db = Open(database, path);
        var identity = ProjectRoads.Identity(db, "project");
        if (identity.Id != settings["expectedProjectId"]?.GetValue<string>() || identity.Revision != settings["expectedRevision"]?.GetValue<long>())
            throw new InvalidOperationException("The project changed. Refresh it before assigning traffic.");
        // Demand comes from the study's road users or from the layers of its published matrix run.
        var components = settings["componentIds"]?.AsArray().Select(id => id!.GetValue<string>()).ToArray();
        string matrixRunId = components is null ? settings["matrixRunId"]?.GetValue<string>() ?? throw new InvalidDataException("Choose a demand matrix and at least one layer.") : "model-users";
        double? share = components is null ? settings["dailyPeakShare"]?.GetValue<double>() ?? .15 : null, persons = components is null ? settings["personsPerCar"]?.GetValue<double>() ?? 1.2 : null;
        components ??= settings["layerIds"]?.AsArray().Select(id => id!.GetValue<string>()).ToArray() ?? [];
        var roads = ProjectRoads.Read(db, "project");
        double hours = settings["periodHours"]?.GetValue<double>() ?? 2;
        var demand = share is double daily && persons is double occupancy
            ? PublishedMatrix.Demand(db, "project", identity.Id, matrixRunId, components, daily, occupancy, hours, roads.ZoneIds)
            : ProjectRoads.Demand(db, "project", components, roads.ZoneIds);
        double total = demand.Sum(item => item.Vehicles), intrazonal = 0, unconnected = 0;
        var od = new Dictionary<(int, int), double>();
        foreach (var (origin, destination, vehicles) in demand)
        {
            if (!roads.ZoneNodes.TryGetValue(origin, out int from) || !roads.ZoneNodes.TryGetValue(destination, out int to)) unconnected += vehicles;
            else if (from == to) intrazonal += vehicles;
            else od[(from, to)] = od.GetValueOrDefault((from, to)) + vehicles;
        }
        string algorithm = settings["algorithm"]?.GetValue<string>() ?? "luce";
        bool logit = settings["choiceModel"]?.GetValue<string>() == "logit";
        int iterations = settings["maxIterations"]?.GetValue<int>() ?? 10000;
        double gapTolerance = settings["gapTolerance"]?.GetValue<double>() ?? 1e-8, seconds = settings["maxSeconds"]?.GetValue<double>() ?? 180;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var arcs = Program.Signals(settings["signalPlan"], roads.Arcs, roads.Ordinals);
        var solution = new RoadEquilibrium(roads.Nodes, arcs).Solve(od.Select(pair => new RoadDemand(pair.Key.Item1, pair.Key.Item2, pair.Value)).ToArray(),
            logit, settings["dispersionSeconds"]?.GetValue<double>() ?? 0, iterations, gapTolerance, seconds,
            step => progress?.Invoke("BRASARIX_PROGRESS " + JsonSerializer.Serialize(new { Phase = "assignment", step.Iteration, step.RelativeGap })));
        string start = settings["periodStart"]?.GetValue<string>() ?? "07:00";
        string end = settings["periodEnd"]?.GetValue<string>()
            ?? TimeSpan.ParseExact(start, @"hh\:mm", CultureInfo.InvariantCulture).Add(TimeSpan.FromHours(hours)).ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        string runId = Guid.NewGuid().ToString("N");
        double unserved = solution.Unserved + unconnected;
        var method = new JsonObject
        {
            ["algorithm"] = algorithm, ["choiceModel"] = logit ? "logit" : "deterministic", ["converged"] = solution.Converged, ["stop"] = solution.Stop,
            ["maximumSweeps"] = iterations, ["targetGap"] = gapTolerance, ["maximumSeconds"] = seconds, ["sessionOnly"] = true,
            ["diagnostics"] = new JsonObject { ["outer"] = solution.Iterations, ["paths"] = solution.Paths, ["solverStopReason"] = solution.Stop },
            ["worker"] = "BrasaRix.AssignmentWorker"
        };
        if (settings["expectedSupplyHash"] is { } hash)
            method["signalSupply"] = new JsonObject { ["hash"] = hash.DeepClone(), ["plan"] = settings["signalPlan"]?.DeepClone(), ["diagnostics"] = Program.SignalDiagnostics(arcs, roads.Ordinals, solution.Flows) };
        using (var tx = db.BeginTransaction())
        {
            void Execute(string sql, params (string Name, object? Value)[] values)
            {
                using var command = db.CreateCommand();
                command.Transaction = tx;
                command.CommandText = sql;
                foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
            Execute("""
                CREATE TABLE IF NOT EXISTS main.ms_assignment_runs(run_id TEXT PRIMARY KEY,project_id TEXT,source_revision INTEGER,matrix_run_id TEXT,
                  created_utc TEXT,period_start TEXT,period_end TEXT,layer_ids_json TEXT,daily_peak_share REAL,persons_per_car REAL,
                  period_hours REAL,daily_person_trips REAL,peak_vehicle_rate REAL,intrazonal_vehicle_rate REAL,
                  served_vehicle_rate REAL,unserved_vehicle_rate REAL,relative_gap REAL,iterations INTEGER,elapsed_seconds REAL,
                  graph_nodes INTEGER,graph_arcs INTEGER,road_arcs INTEGER);
                CREATE TABLE IF NOT EXISTS main.ms_assignment_arcs(run_id TEXT,link_ordinal INTEGER,flow_vehicles_per_hour REAL,travel_time_seconds REAL,
                  PRIMARY KEY(run_id,link_ordinal)) WITHOUT ROWID;
                CREATE TABLE IF NOT EXISTS main.ms_assignment_convergence(run_id TEXT,iteration INTEGER,relative_gap REAL,residual_norm REAL,
                  solver_rmse REAL,solution_norm REAL,convergence_rate REAL,elapsed_milliseconds REAL,total_link_cost REAL,
                  total_average_cost REAL,total_zero_cost REAL,total_served REAL,total_unserved REAL,traffic_index REAL,
                  user_average_cost REAL,PRIMARY KEY(run_id,iteration)) WITHOUT ROWID;
                CREATE TABLE IF NOT EXISTS main.ms_assignment_method_GPT(run_id TEXT PRIMARY KEY,metadata_json TEXT);
                """);
            Execute("INSERT INTO main.ms_assignment_runs VALUES($run,$project,$revision,$matrix,$created,$start,$end,$layers,$share,$persons,$hours,NULL,$peak,$intrazonal,$served,$unserved,$gap,$iterations,$elapsed,$nodes,$arcs,$links)",
                ("$run", runId), ("$project", identity.Id), ("$revision", identity.Revision), ("$matrix", matrixRunId), ("$share", share), ("$persons", persons), ("$created", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)),
                ("$start", start), ("$end", end), ("$layers", JsonSerializer.Serialize(components)), ("$hours", hours), ("$peak", total), ("$intrazonal", intrazonal),
                ("$served", solution.Served), ("$unserved", unserved), ("$gap", solution.RelativeGap), ("$iterations", solution.Iterations),
                ("$elapsed", watch.Elapsed.TotalSeconds), ("$nodes", roads.Nodes), ("$arcs", roads.Arcs.Length), ("$links", roads.Links));
            for (int arc = 0; arc < roads.Arcs.Length; arc++)
                Execute("INSERT INTO main.ms_assignment_arcs VALUES($run,$ordinal,$flow,$seconds)", ("$run", runId), ("$ordinal", roads.Ordinals[arc]), ("$flow", solution.Flows[arc]), ("$seconds", solution.Seconds[arc]));
            foreach (var step in solution.History)
                Execute("INSERT INTO main.ms_assignment_convergence(run_id,iteration,relative_gap,elapsed_milliseconds,total_link_cost,total_served,total_unserved) VALUES($run,$iteration,$gap,$elapsed,$cost,$served,$unserved)",
                    ("$run", runId), ("$iteration", step.Iteration), ("$gap", step.RelativeGap), ("$elapsed", step.ElapsedMilliseconds), ("$cost", step.TotalLinkCost),
                    ("$served", solution.Served), ("$unserved", unserved));
            Execute("INSERT INTO main.ms_assignment_method_GPT VALUES($run,$json)", ("$run", runId), ("$json", method.ToJsonString()));
            tx.Commit();
        }
        var result = new JsonObject
        {
            ["assignmentRunId"] = runId, ["projectId"] = identity.Id, ["sourceRevision"] = identity.Revision, ["matrixRunId"] = matrixRunId,
            ["periodStart"] = start, ["periodEnd"] = end, ["periodHours"] = hours, ["peakVehicleRate"] = total, ["served"] = solution.Served,
            ["unserved"] = unserved, ["intrazonal"] = intrazonal, ["relativeGap"] = solution.RelativeGap, ["iterations"] = solution.Iterations,
            ["elapsedSeconds"] = watch.Elapsed.TotalSeconds, ["roadArcs"] = roads.Links, ["graphArcs"] = roads.Arcs.Length, ["graphNodes"] = roads.Nodes, ["method"] = method
        };
        var pairs = new JsonArray(demand.Select(item => (JsonNode)new JsonArray(item.Origin, item.Destination, item.Vehicles)).ToArray());
        return (result.ToJsonString(Json), null!, new JsonObject { ["runId"] = runId, ["pairs"] = pairs }.ToJsonString());
    }
}

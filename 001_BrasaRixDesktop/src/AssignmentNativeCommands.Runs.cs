/*
 * Runs and reads back the static peak-period road assignment. RunPeakAsync first checks the
 * caller's project id and revision. It then builds the road graph with ReadNetwork, streams demand
 * into origin and destination node pairs, solves them in an external worker process through
 * RunWorker and audits the returned gap with AuditGap. If the project and signal supply are still
 * unchanged, it saves the run, its arc flows, its convergence history and its method metadata in
 * one SQLite transaction. CatalogAsync lists saved runs with a stale flag, and ResultsAsync
 * returns one run's arc results as a plain list or as a feature collection.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using BrasaRix.AssignmentContract_GPT;
using BrasaRix.SignalSupply_GPT;
using SignalAssignment_GPT;

namespace BrasaRix.Desktop;

internal static partial class AssignmentNativeCommands
{
    /// <summary>
    /// Adds this part's four command names to the shared check; the |= keeps a true that the caller
    /// or another part has already set.
    /// </summary>
    static partial void HandlesRuns(string command, ref bool handled) =>
        handled |= command is "assignment_catalog" or "run_peak_assignment" or "assignment_results" or "assignment_features";

    /// <summary>
    /// The ??= keeps a reply that an earlier part already produced; an unlisted command leaves
    /// reply null, so a later part or the unknown-command error can take it.
    /// </summary>
    static partial void DispatchRuns(string command, JsonElement args, ref Task<JsonElement>? reply) => reply ??= command switch
    {
        "assignment_catalog" => CatalogAsync(ProjectPath(args)),
        "run_peak_assignment" => RunPeakAsync(args),
        "assignment_results" => ResultsAsync(args, false),
        "assignment_features" => ResultsAsync(args, true),
        _ => null
    };

    /// <summary>
    /// Looks the name up in sqlite_master, so reads on a project that has never saved an assignment
    /// find no table instead of failing on a missing one.
    /// </summary>
    static bool HasTable(SqliteConnection db, string table)
    {
        using var command = db.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name";
        command.Parameters.AddWithValue("$name", table);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Lists the project's saved runs, newest first by created_utc and then by run id, each with a
    /// stale flag and a method object; a project without the runs table yields an empty list.
    /// </summary>
    static async Task<JsonElement> CatalogAsync(string path)
    {
        var project = await BrasaRixProjectStore.InspectAsync(path);
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        var runs = new JsonArray();
        if (HasTable(db, "ms_assignment_runs"))
        {
            // A run is marked stale when its source revision is not one that the
            // AssignmentRevisions read for the current project revision includes.
            var revisions = AssignmentRevisions.Read(db, project.Revision);
            // The method table is optional; without it the query selects NULL in its place, so the
            // last column is always the metadata slot that Row skips.
            bool methods = HasTable(db, "ms_assignment_method_GPT");
            using var read = db.CreateCommand();
            read.CommandText = "SELECT r.*," + (methods ? "m.metadata_json" : "NULL") + " FROM ms_assignment_runs r"
                + (methods ? " LEFT JOIN ms_assignment_method_GPT m ON m.run_id=r.run_id" : "")
                + " WHERE r.project_id=$project ORDER BY r.created_utc DESC,r.run_id";
            read.Parameters.AddWithValue("$project", project.ProjectId);
            using var rows = read.ExecuteReader();
            while (rows.Read())
            {
                var run = Row(rows);
                run["stale"] = !revisions.Includes(run["sourceRevision"]!.GetValue<long>());
                // A null metadata column becomes an empty method object.
                var method = rows.IsDBNull(rows.FieldCount - 1) ? new JsonObject() : JsonNode.Parse(rows.GetString(rows.FieldCount - 1))!.AsObject();
                // The catalogue keeps the maneuver totals but not the complete movement ledger.
                if (method["maneuverSupply"] is JsonObject supply) supply.Remove("diagnostics");
                run["method"] = method;
                runs.Add(run);
            }
        }
        return JsonSerializer.SerializeToElement(new JsonObject { ["ok"] = true, ["projectId"] = project.ProjectId, ["revision"] = project.Revision, ["runs"] = runs }, JsonOptions);
    }

    /// <summary>One saved run row with its columns in camelCase; layer ids are parsed.</summary>
    static JsonObject Row(SqliteDataReader rows)
    {
        var run = new JsonObject();
        // Stops before the last column, which holds the method metadata the caller reads itself.
        for (int column = 0; column < rows.FieldCount - 1; column++)
        {
            string name = rows.GetName(column);
            // Snake-case column names become camelCase with the first part left as it is, e.g.
            // source_revision becomes sourceRevision.
            string key = string.Concat(name.Split('_').Select((part, index) => index == 0 ? part : char.ToUpperInvariant(part[0]) + part[1..]));
            // runId is always read as text, and layer_ids_json (key layerIdsJson) is stored parsed
            // under layerIds. Other integers and reals keep their number type, and any other value
            // is written as invariant-culture text.
            if (key == "runId") run[key] = rows.GetString(column);
            else if (rows.IsDBNull(column)) run[key] = null;
            else if (key == "layerIdsJson") run["layerIds"] = JsonNode.Parse(rows.GetString(column));
            else run[key] = rows.GetValue(column) switch
            {
                long number => JsonValue.Create(number),
                double number => JsonValue.Create(number),
                var other => JsonValue.Create(Convert.ToString(other, CultureInfo.InvariantCulture))
            };
        }
        return run;
    }

    static async Task<JsonElement> ResultsAsync(JsonElement args, bool features)
    {
        // The run id may come as assignmentRunId or as runId; when neither property exists,
        // GetProperty throws.
        string runId = (args.TryGetProperty("assignmentRunId", out var id) ? id : args.GetProperty("runId")).GetString()
            ?? throw new ArgumentException("assignmentRunId is required.");
        // The run's summary fields and stale flag come from the catalogue, so an id not saved for
        // this project is refused as absent.
        var catalog = await CatalogAsync(ProjectPath(args));
        var run = catalog.GetProperty("runs").EnumerateArray().FirstOrDefault(r => r.GetProperty("runId").GetString() == runId);
        if (run.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("The assignment run is absent.");
        bool stale = run.GetProperty("stale").GetBoolean();
        // Feature output refuses stale runs, whose link ordinals would be joined to the current
        // links table; the plain arc list still returns them, with stale set to true.
        if (features && stale) throw new InvalidOperationException("This assignment belongs to an older network revision.");
        var project = await BrasaRixProjectStore.InspectAsync(ProjectPath(args));
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        using var read = db.CreateCommand();
        // The LEFT JOIN keeps arcs whose ordinal matches no current link; their linkId comes back
        // null.
        read.CommandText = "SELECT arc.link_ordinal,CAST(link.element_id AS TEXT),arc.flow_vehicles_per_hour,arc.travel_time_seconds "
            + "FROM ms_assignment_arcs arc LEFT JOIN links link ON link.ordinal=arc.link_ordinal WHERE arc.run_id=$run ORDER BY arc.link_ordinal";
        read.Parameters.AddWithValue("$run", runId);
        var arcs = new JsonArray();
        using (var rows = read.ExecuteReader())
            while (rows.Read())
            {
                var arc = new JsonObject
                {
                    ["linkOrdinal"] = rows.GetInt32(0),
                    ["linkId"] = rows.IsDBNull(1) ? null : rows.GetString(1),
                    ["flowVehiclesPerHour"] = rows.GetDouble(2),
                    ["travelTimeSeconds"] = rows.IsDBNull(3) ? null : rows.GetDouble(3)
                };
                // In feature mode each arc becomes a Feature with the arc values as its properties
                // and a null geometry.
                arcs.Add(features ? new JsonObject { ["type"] = "Feature", ["properties"] = arc, ["geometry"] = null } : arc);
            }
        // The reply starts from the catalogue row and adds the arc list under features or arcs.
        var result = JsonNode.Parse(run.GetRawText())!.AsObject();
        result["ok"] = true;
        result[features ? "features" : "arcs"] = arcs;
        if (features) result["type"] = "FeatureCollection";
        return JsonSerializer.SerializeToElement(result, JsonOptions);
    }

    /// <summary>
    /// Null when the property is missing or is not a JSON string.
    /// </summary>
    static string? Text(JsonElement args, string name) =>
        args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Returns the fallback when the property is missing or is not a JSON number, so a quoted value
    /// such as "0.2" is ignored.
    /// </summary>
    static double Number(JsonElement args, string name, double fallback) =>
        args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : fallback;

    /// <summary>
    /// Null when the property is missing or is not an array; a null item inside the array throws
    /// with the property name.
    /// </summary>
    static string[]? Strings(JsonElement args, string name) =>
        args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(item => item.GetString() ?? throw new ArgumentException(name)).ToArray() : null;

    static async Task<JsonElement> RunPeakAsync(JsonElement args)
    {
        // Retired and research methods are refused before anything is read.
        AssignmentMethods_GPT.RequireOperational_GPT(args);
        var settings = AssignmentMethods_GPT.Read_GPT(args);
        var variant = AssignmentMethods_GPT.ReadVariant_GPT(args);
        // With periodHours present the period is read from the arguments; otherwise
        // StaticAssignmentPeriod.Legacy is used with 2.
        var period = args.TryGetProperty("periodHours", out _) ? StaticAssignmentPeriod.Read(args) : StaticAssignmentPeriod.Legacy(2);
        string path = ProjectPath(args);
        var project = await BrasaRixProjectStore.InspectAsync(path);
        string? expectedId = Text(args, "expectedProjectId") ?? Text(args, "projectId");
        // Both an expected project id and an expected revision are required, each under either of
        // two names, and both must equal the project as inspected now. GetInt64 throws if the
        // revision is not an integer.
        long? expectedRevision = args.TryGetProperty("expectedRevision", out var revision) || args.TryGetProperty("revision", out revision) ? revision.GetInt64() : null;
        if (expectedId is null || expectedRevision is null || expectedId != project.ProjectId || expectedRevision != project.Revision)
            throw new InvalidOperationException("The project changed. Refresh it before assigning traffic.");
        // The run prices the signal plan the client loaded, which must still be the saved one.
        if (Text(args, "expectedSupplyHash") is { } expectedSupply) SignalSupplyStore_GPT.RequireCurrent_GPT(project.ProjectDirectory, expectedSupply);
        // The supply read here is checked again by its hash just before saving.
        var supply = SignalSupplyStore_GPT.Read_GPT(project.ProjectDirectory);
        // watch times the run from the network read onward and is reported as elapsed seconds; the
        // execution stopwatch below times only the solver and the audit.
        var watch = Stopwatch.StartNew();
        var network = ReadNetwork(project);
        // Demand comes either from the model's road users (componentIds) or from the daily
        // person layers of a published matrix run, turned into hourly cars.
        var demand = new Dictionary<(int, int), double>();
        // total counts every vehicle offered. intrazonal counts those whose two zones share a
        // node, and unconnected counts those with a missing zone or a zone without a node; only
        // the rest enter demand.
        double intrazonal = 0, unconnected = 0, total = 0;
        void Add(string? originZone, string? destinationZone, double vehicles)
        {
            total += vehicles;
            if (originZone is null || destinationZone is null || !network.ZoneNodes.TryGetValue(originZone, out int origin)
                || !network.ZoneNodes.TryGetValue(destinationZone, out int destination)) { unconnected += vehicles; return; }
            if (origin == destination) { intrazonal += vehicles; return; }
            // Repeated pairs accumulate: 10 and then 5 vehicles for the same pair give 15.
            demand[(origin, destination)] = demand.GetValueOrDefault((origin, destination)) + vehicles;
        }
        string matrixRunId;
        string[] layers;
        double? dailyPeakShare = null, personsPerCar = null;
        if (Strings(args, "componentIds") is { } components)
        {
            // Road-user demand is saved under the fixed matrix id model-users, with the component
            // ids as its layers; the peak share and persons per car stay null.
            matrixRunId = "model-users";
            layers = components;
            await ModelDemand.StreamAsync(path, project.Revision, components, (_, origin, destination, flow) => Add(origin, destination, flow));
        }
        else
        {
            matrixRunId = Text(args, "matrixRunId") ?? throw new ArgumentException("Choose a published demand matrix or road users.");
            // The layer ids may be given as layerIds or as vehicleClassIds.
            layers = Strings(args, "layerIds") ?? Strings(args, "vehicleClassIds") ?? throw new ArgumentException("Choose the car-demand layers.");
            // Without explicit values the automatic assignment defaults apply: 15 % of daily
            // trips in the peak and 1.2 persons per car.
            dailyPeakShare = Number(args, "dailyPeakShare", .15);
            personsPerCar = Number(args, "personsPerCar", 1.2);
            // This stream reports zone positions. ElementAtOrDefault turns a position past the end
            // of the zone list into null, which Add counts as unconnected.
            await PeakAssignmentDemand.StreamAsync(path, matrixRunId, layers, new(dailyPeakShare.Value, personsPerCar.Value, period.Hours),
                (origin, destination, vehicles) => Add(network.ZoneIds.ElementAtOrDefault(origin), network.ZoneIds.ElementAtOrDefault(destination), vehicles));
        }
        // The execution covers the solver and an independent audit of its gap on the returned times.
        var cpu = Process.GetCurrentProcess().TotalProcessorTime; var pause = GC.GetTotalPauseDuration(); long allocated = GC.GetTotalAllocatedBytes();
        var execution = Stopwatch.StartNew();
        var solution = RunWorker(network, demand, settings, variant, supply.Plan);
        // The audit gap is computed here from the returned flows and times and is stored alongside
        // the worker's own relativeGap.
        double solverSeconds = execution.Elapsed.TotalSeconds, auditGap = AuditGap(network, demand, solution);
        double served = solution["served"]!.GetValue<double>();
        // Demand dropped before solving as unconnected is added to the worker's unserved figure.
        double unserved = solution["unserved"]!.GetValue<double>() + unconnected;
        // The run is saved only if the project is still the one the demand and network came from.
        var after = await BrasaRixProjectStore.InspectAsync(path);
        // If the project id or revision changed while the worker ran, the run stops here before
        // anything is written.
        if (after.ProjectId != project.ProjectId || after.Revision != project.Revision)
            throw new InvalidOperationException("The project changed during the assignment; the result was not saved.");
        // The hash of the supply read before solving is checked again before any write.
        SignalSupplyStore_GPT.RequireCurrent_GPT(project.ProjectDirectory, supply.Hash);
        string runId = Guid.NewGuid().ToString("N");
        // flows and seconds run parallel to network.Arcs: index i belongs to the i-th arc written
        // into the worker request.
        var flows = solution["flows"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
        var seconds = solution["seconds"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
        var history = solution["history"]!.AsArray();
        double gap = solution["relativeGap"]!.GetValue<double>();
        int iterations = solution["iterations"]!.GetValue<int>();
        bool converged = solution["converged"]!.GetValue<bool>();
        // The display name is the Torch name for Torch algorithms, otherwise the name of the
        // catalogue entry whose id matches, otherwise the algorithm id itself.
        string name = AssignmentMethods_GPT.IsTorch_GPT(settings.Algorithm) ? AssignmentMethods_GPT.TorchName_GPT(settings.Algorithm)
            : JsonSerializer.SerializeToNode(AssignmentMethods_GPT.Catalog_GPT(), JsonOptions)!["algorithms"]!.AsArray()
                .FirstOrDefault(m => m!["id"]!.GetValue<string>() == settings.Algorithm)?["name"]?.GetValue<string>() ?? settings.Algorithm;
        // The method object records the settings, the solver outcome, the signal supply and the
        // execution costs; it is stored as the run's metadata and returned unchanged.
        var method = new JsonObject
        {
            ["algorithm"] = settings.Algorithm, ["name"] = name, ["profile"] = settings.Profile,
            ["choiceModel"] = variant.ChoiceModel, ["pathRepresentation"] = variant.Paths, ["dispersionSeconds"] = variant.DispersionSeconds,
            ["converged"] = converged, ["stop"] = solution["stop"]!.GetValue<string>(),
            ["maximumSweeps"] = settings.MaximumIterations, ["targetGap"] = settings.GapTolerance,
            ["maximumSeconds"] = settings.Seconds, ["workers"] = settings.Workers,
            ["options"] = new JsonObject { ["zeroAcyclicArcs"] = false, ["gapTolerance"] = settings.GapTolerance, ["maximumIterations"] = settings.MaximumIterations, ["seconds"] = settings.Seconds, ["workers"] = settings.Workers },
            ["diagnostics"] = new JsonObject { ["outer"] = iterations, ["paths"] = solution["paths"]!.DeepClone(), ["solverStopReason"] = solution["stop"]!.DeepClone() },
            ["reduction"] = new JsonObject { ["principalNetworkOnly"] = settings.PrincipalNetworkOnly },
            ["elasticDemand"] = settings.DemandLaw is null ? null : new JsonObject { ["law"] = JsonSerializer.SerializeToNode(settings.DemandLaw, JsonOptions) },
            ["signalSupply"] = new JsonObject { ["hash"] = supply.Hash, ["plan"] = JsonSerializer.SerializeToNode(supply.Plan, SignalSettings_GPT.Json_GPT), ["diagnostics"] = solution["signal"]!.DeepClone() },
            ["worker"] = "BrasaRix.AssignmentWorker", ["solverSeconds"] = solverSeconds,
            ["execution"] = new JsonObject { ["phase"] = "solver-and-independent-audit", ["wallSeconds"] = execution.Elapsed.TotalSeconds, ["auditRelativeGap"] = auditGap,
                ["cpuSeconds"] = (Process.GetCurrentProcess().TotalProcessorTime - cpu).TotalSeconds, ["gcPauseSeconds"] = (GC.GetTotalPauseDuration() - pause).TotalSeconds,
                ["allocatedBytes"] = GC.GetTotalAllocatedBytes() - allocated, ["processorCount"] = Environment.ProcessorCount }
        };
        // The write connection opens only after solving. Tables are created if absent, and every
        // row of the run commits in one transaction, so a failure leaves no partial run.
        using (var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadWrite))
        {
            db.Open();
            using var tx = db.BeginTransaction();
            Execute(db, tx, """
                CREATE TABLE IF NOT EXISTS ms_assignment_runs(run_id TEXT PRIMARY KEY,project_id TEXT,source_revision INTEGER,matrix_run_id TEXT,
                  created_utc TEXT,period_start TEXT,period_end TEXT,layer_ids_json TEXT,daily_peak_share REAL,persons_per_car REAL,
                  period_hours REAL,daily_person_trips REAL,peak_vehicle_rate REAL,intrazonal_vehicle_rate REAL,
                  served_vehicle_rate REAL,unserved_vehicle_rate REAL,relative_gap REAL,iterations INTEGER,elapsed_seconds REAL,
                  graph_nodes INTEGER,graph_arcs INTEGER,road_arcs INTEGER);
                CREATE TABLE IF NOT EXISTS ms_assignment_arcs(run_id TEXT,link_ordinal INTEGER,flow_vehicles_per_hour REAL,travel_time_seconds REAL,
                  PRIMARY KEY(run_id,link_ordinal)) WITHOUT ROWID;
                CREATE TABLE IF NOT EXISTS ms_assignment_convergence(run_id TEXT,iteration INTEGER,relative_gap REAL,residual_norm REAL,
                  solver_rmse REAL,solution_norm REAL,convergence_rate REAL,elapsed_milliseconds REAL,total_link_cost REAL,
                  total_average_cost REAL,total_zero_cost REAL,total_served REAL,total_unserved REAL,traffic_index REAL,
                  user_average_cost REAL,PRIMARY KEY(run_id,iteration)) WITHOUT ROWID;
                CREATE TABLE IF NOT EXISTS ms_assignment_method_GPT(run_id TEXT PRIMARY KEY,metadata_json TEXT);
                """);
            // daily_person_trips reverses the peak conversion as total * hours * persons per car /
            // peak share: 300 vehicles per hour over 2 hours at 1.2 persons and 0.15 share gives
            // 4800. It is null for road-user demand.
            Execute(db, tx, "INSERT INTO ms_assignment_runs VALUES($run,$project,$revision,$matrix,$created,$start,$end,$layers,$share,$persons,$hours,$daily,$peak,$intrazonal,$served,$unserved,$gap,$iterations,$elapsed,$nodes,$graphArcs,$roadArcs)",
                ("$run", runId), ("$project", project.ProjectId), ("$revision", project.Revision), ("$matrix", matrixRunId),
                ("$created", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)), ("$start", period.Start), ("$end", period.End),
                ("$layers", JsonSerializer.Serialize(layers)), ("$share", dailyPeakShare), ("$persons", personsPerCar), ("$hours", period.Hours),
                ("$daily", dailyPeakShare is double share && personsPerCar is double persons ? (object)(total * period.Hours * persons / share) : null),
                ("$peak", total), ("$intrazonal", intrazonal), ("$served", served), ("$unserved", unserved), ("$gap", gap),
                ("$iterations", iterations), ("$elapsed", watch.Elapsed.TotalSeconds), ("$nodes", network.NodeCount),
                ("$graphArcs", network.Arcs.Count), ("$roadArcs", network.Links));
            // One prepared insert is reused for every arc, with only the ordinal, flow and time
            // values rebound on each row.
            using (var insert = db.CreateCommand())
            {
                insert.Transaction = tx;
                insert.CommandText = "INSERT INTO ms_assignment_arcs VALUES($run,$ordinal,$flow,$seconds)";
                var ordinal = insert.Parameters.Add("$ordinal", SqliteType.Integer);
                var flow = insert.Parameters.Add("$flow", SqliteType.Real);
                var time = insert.Parameters.Add("$seconds", SqliteType.Real);
                insert.Parameters.AddWithValue("$run", runId);
                // Arc i is saved under its link ordinal, with flows[i] and seconds[i].
                for (int arc = 0; arc < network.Arcs.Count; arc++)
                {
                    ordinal.Value = network.Arcs[arc].Ordinal; flow.Value = flows[arc]; time.Value = seconds[arc];
                    insert.ExecuteNonQuery();
                }
            }
            // Each history step gets its own convergence row. served and unserved are the run's
            // final totals, repeated on every row, and the columns not listed stay null.
            foreach (var step in history)
                Execute(db, tx, "INSERT INTO ms_assignment_convergence(run_id,iteration,relative_gap,elapsed_milliseconds,total_link_cost,total_served,total_unserved) VALUES($run,$iteration,$gap,$elapsed,$cost,$served,$unserved)",
                    ("$run", runId), ("$iteration", step!["iteration"]!.GetValue<int>()), ("$gap", step["relativeGap"]!.GetValue<double>()),
                    ("$elapsed", step["elapsedMilliseconds"]!.GetValue<double>()), ("$cost", step["totalLinkCost"]!.GetValue<double>()),
                    ("$served", served), ("$unserved", unserved));
            Execute(db, tx, "INSERT INTO ms_assignment_method_GPT VALUES($run,$json)", ("$run", runId), ("$json", method.ToJsonString()));
            tx.Commit();
        }
        // The reply repeats the saved summary figures and carries the method object.
        var result = new JsonObject
        {
            ["assignmentRunId"] = runId, ["projectId"] = project.ProjectId, ["sourceRevision"] = project.Revision,
            ["matrixRunId"] = matrixRunId, ["periodStart"] = period.Start, ["periodEnd"] = period.End, ["periodHours"] = period.Hours,
            ["peakVehicleRate"] = total, ["served"] = served, ["unserved"] = unserved, ["intrazonal"] = intrazonal,
            ["relativeGap"] = gap, ["iterations"] = iterations, ["elapsedSeconds"] = watch.Elapsed.TotalSeconds,
            ["roadArcs"] = network.Links, ["graphArcs"] = network.Arcs.Count, ["graphNodes"] = network.NodeCount, ["method"] = method
        };
        return JsonSerializer.SerializeToElement(new JsonObject { ["ok"] = true, ["result"] = result }, JsonOptions);
    }

    /// <summary>
    /// Runs one statement inside the given transaction; a null value is bound as DBNull, so it is
    /// stored as SQL NULL.
    /// </summary>
    static void Execute(SqliteConnection db, SqliteTransaction tx, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Tail and Head are dense node indices; FreeSeconds is the uncongested travel time; Capacity
    /// is positive infinity when the link has none.
    /// </summary>
    internal sealed record RoadArc(int Ordinal, int Tail, int Head, double FreeSeconds, double Capacity);

    /// <summary>
    /// NodeCount counts the distinct endpoints of kept links, while Links counts every row of
    /// links, including those left out of Arcs. ZoneIds keeps the zone order, and ZoneNodes maps a
    /// zone id to its node index only when that node is an arc endpoint.
    /// </summary>
    internal sealed record RoadNetwork(int NodeCount, List<RoadArc> Arcs, int Links, string[] ZoneIds, Dictionary<string, int> ZoneNodes);

    /// <summary>
    /// Each project link is one directed arc from tail to head; its free-flow time is length over
    /// speed, at least one second. Links without a positive length and speed cannot be travelled
    /// and stay out of the graph. A zone loads and unloads at its node.
    /// </summary>
    internal static RoadNetwork ReadNetwork(BrasaRixProjectIdentity project)
    {
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        var nodes = new Dictionary<string, int>(StringComparer.Ordinal);
        // Node ids get dense indices in first-seen order, so a first link from A to B makes A
        // index 0 and B index 1.
        int Node(string id) => nodes.TryGetValue(id, out int index) ? index : nodes[id] = nodes.Count;
        var arcs = new List<RoadArc>();
        int links = 0;
        using (var read = db.CreateCommand())
        {
            // Endpoints are cast to text, so numeric and text ids map through one dictionary and
            // can match the zone node strings read later.
            read.CommandText = "SELECT ordinal,CAST(tail AS TEXT),CAST(head AS TEXT),capa,sped,leng FROM links ORDER BY ordinal";
            using var rows = read.ExecuteReader();
            while (rows.Read())
            {
                links++;
                // Rows missing the tail, head, speed or length are counted in links but skipped.
                if (rows.IsDBNull(1) || rows.IsDBNull(2) || rows.IsDBNull(4) || rows.IsDBNull(5)) continue;
                double speed = rows.GetDouble(4), length = rows.GetDouble(5);
                // Written as !(x > 0), so NaN is rejected as well.
                if (!(speed > 0) || !(length > 0)) continue;
                // A missing or non-positive capacity becomes positive infinity.
                double capacity = rows.IsDBNull(3) || !(rows.GetDouble(3) > 0) ? double.PositiveInfinity : rows.GetDouble(3);
                // Free time is length divided by speed over 3.6, with a floor of one second:
                // length 500 at speed 36 gives 50 seconds, and length 5 at speed 36 gives 0.5,
                // raised to 1.
                arcs.Add(new RoadArc(rows.GetInt32(0), Node(rows.GetString(1)), Node(rows.GetString(2)), Math.Max(1, length / (speed / 3.6)), capacity));
            }
        }
        var zoneIds = new List<string>();
        var zoneNodes = new Dictionary<string, int>(StringComparer.Ordinal);
        using (var read = db.CreateCommand())
        {
            // Each zone's entity JSON comes from EntityJsonExpression; its node is looked up under
            // properties when that object exists, else on the root.
            read.CommandText = "SELECT CAST(element_id AS TEXT)," + BrasaRixProjectStore.EntityJsonExpression(db, "", false) + " FROM zones ORDER BY ordinal";
            using var rows = read.ExecuteReader();
            while (rows.Read())
            {
                string id = rows.GetString(0);
                zoneIds.Add(id);
                using var entity = JsonDocument.Parse(rows.GetString(1));
                var properties = entity.RootElement.TryGetProperty("properties", out var inner) ? inner : entity.RootElement;
                // The node may be a string or a number and is matched by its text against the link
                // endpoint ids; a zone whose node is on no kept arc gets no entry.
                if (properties.TryGetProperty("node", out var node) && node.ValueKind is JsonValueKind.String or JsonValueKind.Number
                    && nodes.TryGetValue(node.ToString(), out int index))
                    zoneNodes[id] = index;
            }
        }
        return new RoadNetwork(nodes.Count, arcs, links, zoneIds.ToArray(), zoneNodes);
    }

    /// <summary>
    /// Relative gap of the worker's flows recomputed here: total travel time over the returned arc
    /// times against the demand on their shortest paths (0 when nothing travels).
    /// </summary>
    static double AuditGap(RoadNetwork network, Dictionary<(int, int), double> demand, JsonObject solution)
    {
        var flows = solution["flows"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
        var seconds = solution["seconds"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
        // total is the sum of flow times arc seconds over all arcs.
        double total = network.Arcs.Select((_, arc) => flows[arc] * seconds[arc]).Sum(), shortest = 0;
        // A lookup yields an empty group for a node without outgoing arcs, so the search needs no
        // check for missing keys.
        var outgoing = network.Arcs.Select((arc, index) => (arc.Tail, index)).ToLookup(pair => pair.Tail, pair => pair.index);
        // One Dijkstra search per origin node serves all of that origin's destinations.
        foreach (var group in demand.GroupBy(pair => pair.Key.Item1))
        {
            // The array has at least one slot, so an empty graph still gives a valid array.
            var cost = Enumerable.Repeat(double.PositiveInfinity, Math.Max(1, network.NodeCount)).ToArray();
            var queue = new PriorityQueue<int, double>();
            cost[group.Key] = 0; queue.Enqueue(group.Key, 0);
            while (queue.TryDequeue(out int node, out double reached))
                if (reached <= cost[node])
                    foreach (int arc in outgoing[node])
                        if (reached + seconds[arc] < cost[network.Arcs[arc].Head]) { cost[network.Arcs[arc].Head] = reached + seconds[arc]; queue.Enqueue(network.Arcs[arc].Head, reached + seconds[arc]); }
            // Demand to an unreachable destination adds nothing to the shortest total.
            shortest += group.Where(pair => double.IsFinite(cost[pair.Key.Item2])).Sum(pair => pair.Value * cost[pair.Key.Item2]);
        }
        // The gap is (total - shortest) / total, clamped at 0: a total of 1000 and a shortest
        // total of 900 give 0.1.
        return total > 0 ? Math.Max(0, (total - shortest) / total) : 0;
    }

    /// <summary>
    /// Writes the graph, the hourly demand and the controls to a request file, runs the
    /// assignment worker on it and reads its result file. Arcs carry their link ordinal so the
    /// worker prices the approaches the signal plan controls.
    /// </summary>
    static JsonObject RunWorker(RoadNetwork network, Dictionary<(int, int), double> demand, AssignmentSettings_GPT settings, AssignmentVariant_GPT variant, SignalPlan_GPT signals)
    {
        // BRASARIX_ASSIGNMENT_WORKER, when set and non-empty, replaces the worker path under the
        // app's AssignmentWorker folder.
        string worker = Environment.GetEnvironmentVariable("BRASARIX_ASSIGNMENT_WORKER") is { Length: > 0 } configured
            ? Path.GetFullPath(configured) : Path.Combine(AppContext.BaseDirectory, "AssignmentWorker", "BrasaRix.AssignmentWorker.exe");
        if (!File.Exists(worker)) throw new FileNotFoundException("Assignment worker is missing.", worker);
        // Each call gets its own temp folder, so concurrent runs share no request or result files;
        // the folder is removed in finally, and an IOException there is ignored.
        string folder = Path.Combine(Path.GetTempPath(), "brasarix-assignment-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            string request = Path.Combine(folder, "request.json"), result = Path.Combine(folder, "result.json");
            File.WriteAllText(request, new JsonObject
            {
                ["nodes"] = Math.Max(1, network.NodeCount),
                ["arcs"] = new JsonArray(network.Arcs.Select(arc => (JsonNode)new JsonObject
                {
                    ["ordinal"] = arc.Ordinal, ["tail"] = arc.Tail, ["head"] = arc.Head, ["freeSeconds"] = arc.FreeSeconds,
                    ["capacity"] = double.IsFinite(arc.Capacity) ? arc.Capacity : null, ["alpha"] = double.IsFinite(arc.Capacity) ? .15 : 0, ["beta"] = 4
                }).ToArray()),
                ["signalPlan"] = JsonSerializer.SerializeToNode(signals, SignalSettings_GPT.Json_GPT),
                ["demand"] = new JsonArray(demand.Select(pair => (JsonNode)new JsonArray(pair.Key.Item1, pair.Key.Item2, pair.Value)).ToArray()),
                ["controls"] = new JsonObject
                {
                    ["algorithm"] = settings.Algorithm, ["choiceModel"] = variant.ChoiceModel,
                    ["dispersionSeconds"] = variant.DispersionSeconds, ["maxIterations"] = settings.MaximumIterations,
                    ["gapTolerance"] = variant.ChoiceModel == "logit" ? variant.ResidualTolerance : settings.GapTolerance,
                    ["maxSeconds"] = settings.Seconds
                }
            }.ToJsonString());
            var start = new ProcessStartInfo(worker) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add("--static-assignment"); start.ArgumentList.Add(request); start.ArgumentList.Add(result);
            using var process = Process.Start(start) ?? throw new InvalidOperationException("The assignment worker did not start.");
            // Stderr is drained asynchronously while stdout is read to its end, so neither
            // redirected pipe can fill up and block the worker.
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit code or a missing result file raises an error that carries the
            // worker's stderr.
            if (process.ExitCode != 0 || !File.Exists(result))
                throw new InvalidDataException("The assignment worker failed: " + errors.Result.Trim());
            return JsonNode.Parse(File.ReadAllText(result))!.AsObject();
        }
        finally { try { Directory.Delete(folder, true); } catch (IOException) { } }
    }
}

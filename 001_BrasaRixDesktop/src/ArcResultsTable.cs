/*
 * Serves paged, filtered and sorted tables of per-arc assignment results. Requests carry draw,
 * start, length, search, filters and order, and answers carry valid, draw, recordsTotal,
 * recordsFiltered and data. Page does this in memory over JSON rows and maps alternate metric
 * names onto the shared column list. ReadStaticAsync checks the run against the project database
 * and publishes its results in a write transaction when ReadPublished finds none, then passes a
 * deferred read transaction to ReadStaticPage, which builds parameterised SQL. Both paths require
 * start ≥ 0 and a length from 1 to 1000, and reject unknown filter columns or bad order entries
 * with InvalidDataException.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class ArcResultsTable
{
    /// <summary>
    /// Order requests refer to columns by their index in this array, so reordering it changes what
    /// a client's sort means. Entry 0 is also Page's default sort key, and every returned row
    /// carries each name as a key.
    /// </summary>
    internal static readonly string[] Columns =
    [
        "ordinal", "flow", "travelTimeSeconds", "referenceSeconds", "delaySeconds",
        "congestionRatio", "capacityVehiclesPerHour", "volumeCapacityRatio",
        "vehicleKilometres", "vehicleHours", "delayVehicleHours", "entries", "exits",
        "entryRate", "exitRate", "vehicles", "peakVehicles", "density", "queueVehicles",
        "queueDuration", "completedCohortVehicles", "completedCohortHours",
        "referenceSpeedKph", "freeFlowSpeedKph", "peakTime", "queueHours", "overloaded",
        "periodHours", "scope"
    ];

    /// <summary>
    /// The JsonObjects from source are changed in place, because renamed metrics and null padding
    /// are written straight into them.
    /// </summary>
    internal static JsonElement Page(
        IEnumerable<JsonObject> source,
        JsonElement args,
        string[]? columns = null)
    {
        columns ??= Columns;
        var rows = source.ToArray();
        foreach (var row in rows)
        {
            // Rows that carry travelSeconds use the alternate metric names. Each value is
            // deep-cloned because a JsonNode can have only one parent, so assigning the same node
            // under a second key would throw.
            if (row.ContainsKey("travelSeconds"))
            {
                row["travelTimeSeconds"] = row["travelSeconds"]?.DeepClone();
                row["delaySeconds"] = row["delaySeconds"]?.DeepClone();
                row["congestionRatio"] = row["congestion"]?.DeepClone();
                row["volumeCapacityRatio"] = row["capacityRatio"]?.DeepClone();
                row["vehicleKilometres"] = row["vehicleKm"]?.DeepClone();
                row["delayVehicleHours"] = row["delayHours"]?.DeepClone();
                // For example, capacityRatio 1.2 gives true and 1.0 gives false, while a missing
                // or non-numeric ratio gives null.
                row["overloaded"] = row["capacityRatio"] is JsonValue capacity
                    && capacity.TryGetValue<double>(out var ratio)
                    ? JsonValue.Create(ratio > 1)
                    : null;
            }
            // Padding absent columns with null makes each row serialise with the full column set.
            foreach (var column in columns)
            {
                if (!row.ContainsKey(column)) row[column] = null;
            }
        }
        // Counted before any filtering, so recordsTotal reports every row given.
        var total = (long)rows.Length;
        IEnumerable<JsonObject> filtered = rows;
        // Search only looks at identifier-like names that appear in columns; with the default
        // list, only "ordinal" qualifies. It is a case-insensitive substring match, so "12" finds
        // 12, 112 and 1203.
        if (args.TryGetProperty("search", out var search)
            && search.TryGetProperty("value", out var searchValue)
            && searchValue.GetString() is { Length: > 0 } value)
            filtered = filtered.Where(r => columns.Where(c =>
                c is "ordinal" or "origin" or "destination"
                    or "origin_name" or "destination_name")
                .Any(c => r[c]?.ToString().Contains(
                    value, StringComparison.OrdinalIgnoreCase) == true));
        // Each filter wraps the previous sequence in another Where, so all filters must hold
        // together.
        if (args.TryGetProperty("filters", out var filters))
            foreach (var filter in filters.EnumerateObject())
            {
                if (!columns.Contains(filter.Name)) throw new InvalidDataException(
                    "Unknown result column.");
                if (filter.Value.ValueKind == JsonValueKind.String)
                {
                    var text = filter.Value.GetString()!;
                    filtered = filtered.Where(r => r[filter.Name]?.ToString()
                        .Contains(text, StringComparison.OrdinalIgnoreCase) == true);
                    continue;
                }
                // A bound object such as {"min":0.5,"max":1} keeps values in [0.5, 1]. Rows whose
                // value is null or not numeric are dropped.
                foreach (var bound in filter.Value.EnumerateObject())
                {
                    var number = bound.Value.GetDouble();
                    if (!double.IsFinite(number) || bound.Name is not
                        ("min" or "max")) throw
                        new InvalidDataException("Invalid arc filter.");
                    filtered = filtered.Where(r => r[filter.Name] is JsonValue value
                        && value.TryGetValue<double>(out var observed) && (bound.Name ==
                        "min" ? observed >= number : observed <= number));
                }
            }
        // Materialising here runs the Where chain once and fixes the count used for
        // recordsFiltered.
        var ordered = filtered.ToArray();
        IOrderedEnumerable<JsonObject>? sorted = null;
        if (args.TryGetProperty("order", out var order))
            foreach (var item in order.EnumerateArray())
            {
                var column = item.GetProperty("column").GetInt32();
                if (column < 0 || column >= columns.Length) throw
                    new InvalidDataException("Invalid result order.");
                var direction = item.GetProperty("dir").GetString();
                if (direction is not ("asc" or "desc")) throw
                    new InvalidDataException("Invalid arc order.");
                // The sort key is the number when the value reads as a double, 1 or 0 for
                // booleans, the text otherwise, and null for a missing value.
                Func<JsonObject, IComparable> key = row => row[columns[column]]
                    as JsonValue is { } observed ? observed.TryGetValue<double>(
                        out var number) ? number : observed.TryGetValue<bool>(out var
                        boolean) ? boolean ? 1 : 0 : observed.ToString() : null!;
                // The first order entry starts an OrderBy and later entries add ThenBy, so earlier
                // entries in the array take priority.
                sorted = sorted is null
                    ? direction == "asc"
                        ? ordered.OrderBy(key)
                        : ordered.OrderByDescending(key)
                    : direction == "asc"
                        ? sorted.ThenBy(key)
                        : sorted.ThenByDescending(key);
            }
        var start = args.TryGetProperty("start", out var startValue)
            ? startValue.GetInt32() : 0;
        var length = args.TryGetProperty("length", out var lengthValue)
            ? lengthValue.GetInt32() : 100;
        if (start < 0 || length is < 1 or > 1000) throw
            new InvalidDataException("Invalid arc page.");
        // With no order given, rows sort by the ordinal's text using ordinal comparison, so "10"
        // comes before "9".
        return JsonSerializer.SerializeToElement(new
        {
            valid = true,
            draw = args.TryGetProperty("draw", out var draw) ? draw.GetInt32() : 0,
            recordsTotal = total,
            recordsFiltered = (long)ordered.Length,
            data = (sorted ?? ordered.OrderBy(
                r => r[columns[0]]?.ToString(), StringComparer.Ordinal))
                .Skip(start).Take(length)
        });
    }

    /// <summary>
    /// Task.Run moves the whole inspect, validate and query sequence off the caller's thread.
    /// </summary>
    internal static Task<JsonElement> ReadStaticAsync(
        string path,
        JsonElement args) => Task.Run(async () =>
    {
        var identity = await BrasaRixProjectStore.InspectAsync(path);
        SimulationStudies.Check(identity, JsonSerializer.SerializeToNode(
            args)!.AsObject());
        var run = args.GetProperty("runId").GetString()!;
        // A read-only connection is tried first, so a run that is already published is served
        // without opening a writable connection.
        using (var read = BrasaRixProjectStore.OpenConnection(
            identity.DatabasePath, SqliteOpenMode.ReadOnly))
        {
            read.Open();
            // The deferred transaction keeps validation, counts and page reads on one consistent
            // view of the database.
            using var snapshot = read.BeginTransaction(deferred: true);
            RoadPerformanceStore.ValidateRun(read, snapshot, identity.ProjectId,
                identity.Revision, run);
            if (RoadPerformanceStore.ReadPublished(read, snapshot, run).HasValue)
                return ReadStaticPage(read, snapshot, run, args);
        }
        // Otherwise the run is validated again inside the write transaction before ReadOrPublish,
        // and the work is committed before any reading starts.
        using var db = BrasaRixProjectStore.OpenConnection(
            identity.DatabasePath, SqliteOpenMode.ReadWrite);
        db.Open();
        using (var tx = db.BeginTransaction())
        {
            RoadPerformanceStore.ValidateRun(db, tx, identity.ProjectId,
                identity.Revision, run);
            RoadPerformanceStore.ReadOrPublish(db, tx, run);
            tx.Commit();
        }
        // A fresh deferred transaction after the commit lets the page queries see the committed
        // results.
        using var snapshotReader = db.BeginTransaction(deferred: true);
        return ReadStaticPage(db, snapshotReader, run, args);
    });

    private static JsonElement ReadStaticPage(
        SqliteConnection db,
        SqliteTransaction tx,
        string run,
        JsonElement args)
    {
        // Only ordinal and flow are real columns; every other name is pulled from metrics_json.
        // Names are spliced into SQL here, and they come only from filter names checked against
        // Columns or from Columns itself.
        static string Column(string name) => name switch
        {
            "ordinal" => "k.link_ordinal",
            "flow" => "a.flow_vehicles_per_hour",
            _ => $"json_extract(k.metrics_json,'$.{name}')"
        };
        var start = args.TryGetProperty("start", out var startValue)
            ? startValue.GetInt32() : 0;
        var length = args.TryGetProperty("length", out var lengthValue)
            ? lengthValue.GetInt32() : 100;
        if (start < 0 || length is < 1 or > 1000) throw
            new InvalidDataException("Invalid arc page.");
        StaticResultArchive.Use(db, tx, run);
        RoadPerformanceStore.PrepareDirectArcs(db, tx, run);
        List<string> tests = [];
        using var query = db.CreateCommand();
        query.Transaction = tx;
        query.Parameters.AddWithValue("$run", run);
        // Each condition gets a numbered parameter ($filter0, $filter1 and so on) in place of
        // $value, so user values are bound and never concatenated into SQL.
        void Filter(string syntax, object value)
        {
            var name = "$filter" + tests.Count;
            tests.Add(syntax.Replace("$value", name, StringComparison.Ordinal));
            query.Parameters.AddWithValue(name, value);
        }
        List<string> order = [];
        // Search matches the ordinal as a text substring, so "12" finds 12, 112 and 1203.
        if (args.TryGetProperty("search", out var search)
            && search.TryGetProperty("value", out var searchValue)
            && searchValue.GetString() is { Length: > 0 } value)
            Filter("instr(CAST(k.link_ordinal AS TEXT),$value)>0", value);
        if (args.TryGetProperty("filters", out var filters))
            foreach (var filter in filters.EnumerateObject())
            {
                if (!Columns.Contains(filter.Name, StringComparer.Ordinal))
                    throw new InvalidDataException("Unknown result column.");
                var expression = Column(filter.Name);
                if (filter.Value.ValueKind == JsonValueKind.String)
                {
                    // SQLite's json_extract returns 1 or 0 for JSON booleans, so this CASE turns
                    // them back into 'true' and 'false' text for the text filter to match.
                    if (filter.Name == "overloaded")
                        expression = $"CASE {expression} WHEN 0 THEN 'false' "
                            + "WHEN 1 THEN 'true' END";
                    // Lowering both sides makes the substring match case-insensitive.
                    Filter($"instr(lower(CAST({expression} AS TEXT)),lower($value))>0",
                        filter.Value.GetString()!);
                    continue;
                }
                foreach (var bound in filter.Value.EnumerateObject())
                {
                    var number = bound.Value.GetDouble();
                    if (!double.IsFinite(number) || bound.Name is not ("min" or "max"))
                        throw new InvalidDataException("Invalid arc filter.");
                    // A NULL metric fails either comparison, so arcs missing that metric drop out
                    // under any bound.
                    Filter(expression + (bound.Name == "min" ? ">=" : "<=")
                        + "$value", number);
                }
            }
        if (args.TryGetProperty("order", out var orderArg))
            foreach (var item in orderArg.EnumerateArray())
            {
                var column = item.GetProperty("column").GetInt32();
                var direction = item.GetProperty("dir").GetString();
                if (column < 0 || column >= Columns.Length
                    || direction is not ("asc" or "desc"))
                    throw new InvalidDataException("Invalid arc order.");
                order.Add(Column(Columns[column]) + " " + direction);
            }
        // link_ordinal is appended last as a tie-breaker, so rows with equal sort values keep the
        // same order from one page to the next.
        order.Add("k.link_ordinal");
        var where = tests.Count == 0 ? "" : " AND " + string.Join(" AND ", tests);
        // One statement returns both counts: the first ignores the filters and becomes
        // recordsTotal, while the second applies the same WHERE text used for the page.
        query.CommandText = "SELECT (SELECT COUNT(*) FROM ms_assignment_arc_kpis k "
            + "JOIN ms_assignment_arcs a ON a.run_id=k.run_id "
            + "AND a.link_ordinal=k.link_ordinal WHERE k.run_id=$run),"
            + "(SELECT COUNT(*) FROM ms_assignment_arc_kpis k JOIN "
            + "ms_assignment_arcs a ON a.run_id=k.run_id AND a.link_ordinal="
            + "k.link_ordinal WHERE k.run_id=$run" + where + ")";
        long total, filtered;
        using (var read = query.ExecuteReader())
        {
            read.Read();
            total = read.GetInt64(0);
            filtered = read.GetInt64(1);
        }
        // The command is reused, so $run and the filter parameters stay bound; only $length and
        // $start are added for this query.
        query.CommandText = "SELECT k.link_ordinal,k.metrics_json,"
            + "a.flow_vehicles_per_hour FROM ms_assignment_arc_kpis k "
            + "JOIN ms_assignment_arcs a ON a.run_id=k.run_id "
            + "AND a.link_ordinal=k.link_ordinal WHERE k.run_id=$run"
            + where + " ORDER BY " + string.Join(",", order)
            + " LIMIT $length OFFSET $start";
        query.Parameters.AddWithValue("$length", length);
        query.Parameters.AddWithValue("$start", start);
        List<JsonObject> data = new(length);
        using (var read = query.ExecuteReader())
            while (read.Read())
            {
                // The parsed metrics_json becomes the row, and ordinal and flow from the table
                // then overwrite any keys of the same name.
                var row = JsonNode.Parse(read.GetString(1))!.AsObject();
                row["ordinal"] = read.GetInt32(0);
                row["flow"] = read.GetDouble(2);
                foreach (var column in Columns)
                    if (!row.ContainsKey(column)) row[column] = null;
                data.Add(row);
            }
        return JsonSerializer.SerializeToElement(new
        {
            valid = true,
            draw = args.TryGetProperty("draw", out var draw) ? draw.GetInt32() : 0,
            recordsTotal = total,
            recordsFiltered = filtered,
            data
        });
    }
}

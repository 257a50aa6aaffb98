/*
 * Serves one page of an assignment run's origin–destination indicators as JSON with draw,
 * recordsTotal, recordsFiltered, data, complete, scope and runId. ReadAsync validates the request
 * and asks LoadDerivedAsync for an in-memory archive, then checks that the run belongs to the
 * project's revision lineage. If an archive came back, PageDerived searches, filters, sorts and
 * pages its rows with LINQ. Otherwise the page comes from SQL on ms_assignment_od, with totals and
 * scope taken from ms_assignment_od_catalog. Archives are cached per project directory, revision
 * and run. Both paths pass their page through Hardship, which can add car monetary costs.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using static BrasaRix.Desktop.AssignmentOdStore;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class AssignmentOdResults
{
    /// <summary>
    /// Wrapping the read in Lazy means that a stored entry starts
    /// AssignmentOdMemoryRuntime.ReadAsync at most once, and every caller for that key awaits the
    /// same task. Because Revision is part of the key, a project change gets a fresh entry instead
    /// of reusing a stale one.
    /// </summary>
    private static readonly ConcurrentDictionary<(string ProjectDirectory, long Revision, string Run), Lazy<Task<Archive>>>
        Derived = new();
    /// <summary>
    /// Drops the cached archive for this key, so the next LoadDerivedAsync for it reads the archive
    /// again.
    /// </summary>
    internal static void Release(string project, long revision, string run)
    {
        Derived.TryRemove((project, revision, run), out _);
    }

    /// <summary>
    /// Returns null when Exists reports true and the catalog has a row for runId, so ReadAsync uses
    /// the stored SQL table. Otherwise it returns the cached archive, or reads and caches a new
    /// one.
    /// </summary>
    internal static async Task<Archive> LoadDerivedAsync(string projectPath, string runId)
    {
        var project = await BrasaRixProjectStore.InspectAsync(projectPath);
        using (var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadWrite))
        {
            db.Open();
            if (Exists(db, null))
            {
                using var fixedTime = db.CreateCommand();
                fixedTime.CommandText = "SELECT 1 FROM ms_assignment_od_catalog WHERE run_id=$run";
                fixedTime.Parameters.AddWithValue("$run", runId);
                // ExecuteScalar yields null when no catalog row matches, so any matching row ends
                // the method with a null result.
                if (fixedTime.ExecuteScalar() is not null) return null;
            }
        }

        var key = (project.ProjectDirectory, project.Revision, runId);
        var entry = Derived.GetOrAdd(key, _ =>
            new Lazy<Task<Archive>>(() => AssignmentOdMemoryRuntime.ReadAsync(
                project.ProjectDirectory, project.ProjectId, project.Revision, runId)));
        try
        {
            // Concurrent callers with the same key await this one shared task.
            var archive = await entry.Value;
            // After a successful load, older revisions' archives for the same directory are
            // evicted. Entries still pending or already faulted are skipped. TryRemove(pair)
            // removes an entry only if its value is still the one enumerated.
            foreach (var pair in Derived.Where(pair => pair.Key.ProjectDirectory == key.ProjectDirectory &&
                pair.Key.Revision < key.Revision && pair.Value.IsValueCreated &&
                pair.Value.Value.IsCompletedSuccessfully))
                Derived.TryRemove(pair);
            return archive;
        }
        catch
        {
            // Removes the key only while it still maps to this failed entry, so the next call
            // retries the read and does not get the cached fault. A replacement added by another
            // caller is left in place.
            Derived.TryRemove(new KeyValuePair<(string ProjectDirectory, long Revision, string Run),
                Lazy<Task<Archive>>>(key, entry));
            throw;
        }
    }

    /// <summary>
    /// Task.Run keeps the synchronous SQLite reads and JSON work off the caller's thread.
    /// </summary>
    internal static Task<JsonElement> ReadAsync(string projectPath, JsonElement args) => Task.Run(async () =>
    {
        var project = await BrasaRixProjectStore.InspectAsync(projectPath);
        SimulationStudies.Check(project, JsonSerializer.SerializeToNode(args).AsObject());
        // GetProperty throws when runId is absent; the ?? covers an explicit JSON null.
        var runId = args.GetProperty("runId").GetString() ?? throw new InvalidDataException("Missing assignment.");
        var derived = await LoadDerivedAsync(projectPath, runId);
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadWrite);
        db.Open();
        // Every command made by Command is enlisted in this transaction. It is committed only at
        // the end of the SQL path. The derived and empty-catalog returns dispose it uncommitted.
        using var tx = db.BeginTransaction();
        // $run is bound by Command. The run passes only if source_revision is stored as an integer
        // that the project's current revision lineage includes. A missing row or a null value
        // fails the check.
        using (var check = Command(
                   "SELECT source_revision FROM ms_assignment_runs WHERE run_id=$run AND project_id=$project"))
        {
            check.Parameters.AddWithValue("$project", project.ProjectId);
            object saved = check.ExecuteScalar();
            bool belongs = saved is long lineage && AssignmentRevisions.Read(db, project.Revision, tx).Includes(lineage);
            if (!belongs) throw new InvalidOperationException(
                "The source project changed. Refresh Results Studio before continuing.");
        }
        // Defaults are draw 0, start 0 and length 100. GetInt32 throws on non-integer values, and
        // length must be between 1 and 1000.
        var draw = args.TryGetProperty("draw", out var drawValue) ? drawValue.GetInt32() : 0;
        var start = args.TryGetProperty("start", out var startValue) ? startValue.GetInt32() : 0;
        var length = args.TryGetProperty("length", out var lengthValue) ? lengthValue.GetInt32() : 100;
        if (draw < 0 || start < 0 || length < 1 || length > 1000)
            throw new InvalidDataException("Invalid OD page.");
        // A userClass that is not a JSON string counts as absent. The only value accepted is
        // "car".
        var userClass = args.TryGetProperty("userClass", out var classValue) &&
            classValue.ValueKind == JsonValueKind.String ? classValue.GetString() : null;
        if (userClass is not (null or "car")) throw new InvalidDataException("Invalid OD user class.");
        // Monetary evidence is opened only when a user class was requested, so Hardship leaves
        // pages unchanged otherwise.
        var monetary = userClass is null ? null : OdMonetaryEvidence.Open(project.ProjectDirectory, runId);
        if (derived is not null)
        {
            return Hardship(PageDerived(derived, args, runId, draw, start, length));
        }
        // scope stays null when Exists reports false or the catalog has no row for the run, which
        // leads to the empty page below.
        long count = 0; string scope = null;
        if (Exists(db, tx))
        {
            using var meta = Command(
                "SELECT row_count,scope FROM ms_assignment_od_catalog WHERE run_id=$run");
            using var meter = meta.ExecuteReader();
            if (meter.Read())
            {
                count = meter.GetInt64(0);
                scope = meter.GetString(1);
            }
        }
        // This page reports complete=false and carries the message in scope. It skips Hardship
        // because it has no rows.
        if (scope is null)
            return JsonSerializer.SerializeToElement(new
            {
                draw,
                recordsTotal = 0,
                recordsFiltered = 0,
                data = Array.Empty<object>(),
                complete = false,
                scope = "OD indicators were not stored for this run. Run the assignment to save them.",
                runId
            });
        // The run clause is always first, so clauses.Count > 1 means the user added search or
        // filter predicates.
        var clauses = new List<string> { "run_id=$run" };
        var parameters = new List<(string Name, object Value)>();
        if (args.TryGetProperty("search", out var searchValue)
            && searchValue.TryGetProperty("value", out var text))
        {
            var search = text.GetString();
            if (!string.IsNullOrEmpty(search))
            {
                // AddTextPredicate builds an origin LIKE clause, which is taken back out here and
                // wrapped with the other three columns. All four share one parameter: search "A_1"
                // becomes $p0 = "%A\_1%" and "(origin LIKE $p0 ESCAPE '\' OR destination LIKE $p0
                // ESCAPE '\' OR …)".
                int before = clauses.Count;
                AddTextPredicate("origin", search);
                var originSearch = clauses[before];
                clauses.RemoveAt(before);
                var term = parameters[^1].Name;
                clauses.Add("(" + originSearch + " OR destination LIKE " + term +
                            " ESCAPE '\\' OR origin_name LIKE " + term +
                            " ESCAPE '\\' OR destination_name LIKE " + term + " ESCAPE '\\')");
            }
        }
        if (args.TryGetProperty("filters", out var filters))
            foreach (var filter in filters.EnumerateObject())
            {
                // Filter names are checked against Columns before being concatenated into SQL.
                // Filter values go in only as parameters.
                if (!Columns.Contains(filter.Name))
                    throw new InvalidDataException("Unknown OD filter column.");
                // A string filter is a substring match, and an empty string adds nothing. Any
                // other value is enumerated as an object of min/max bounds.
                if (filter.Value.ValueKind == JsonValueKind.String)
                {
                    var term = filter.Value.GetString();
                    if (term.Length > 0) AddTextPredicate(filter.Name, term);
                    continue;
                }
                foreach (var bound in filter.Value.EnumerateObject())
                {
                    if (bound.Name is not ("min" or "max") ||
                        !bound.Value.TryGetDouble(out var threshold) ||
                        !double.IsFinite(threshold))
                        throw new InvalidDataException("Invalid OD numerical filter.");
                    // Names come from parameters.Count, so they stay unique. For example, a search
                    // takes $p0 and a later min bound takes $p1.
                    var name = "$p" + parameters.Count;
                    parameters.Add((name, threshold));
                    // Giving both min and max yields an inclusive range, such as Demand>=$p1 AND
                    // Demand<=$p2.
                    clauses.Add(filter.Name + (bound.Name == "min" ? ">=" : "<=") + name);
                }
            }
        var order = new List<string>();
        // Only the first three sort entries are used. Each column is an index into Columns, so the
        // column name never comes straight from the request.
        if (args.TryGetProperty("order", out var sorts))
            foreach (var item in sorts.EnumerateArray().Take(3))
            {
                var column = item.GetProperty("column").GetInt32();
                var dir = item.GetProperty("dir").GetString();
                if (column < 0 || column >= Columns.Length || dir is not ("asc" or "desc"))
                    throw new InvalidDataException("Invalid OD ordering.");
                var field = Columns[column];
                order.Add(field + " " + dir + " NULLS LAST");
            }
        // origin and destination are always the last sort keys, so rows that tie on the requested
        // keys still page in a fixed order.
        order.Add("origin");
        order.Add("destination");
        var where = string.Join(" AND ", clauses);
        // Without user predicates, the filtered total equals the catalog's row_count, and the
        // COUNT query is skipped.
        long filtered = count;
        if (clauses.Count > 1)
            using (var total = Command("SELECT COUNT(*) FROM ms_assignment_od WHERE " + where))
            {
                BindParameters(total);
                filtered = (long)total.ExecuteScalar();
            }
        using var query = Command(
            "SELECT " + string.Join(',', Columns) + " FROM ms_assignment_od WHERE " + where +
            " ORDER BY " + string.Join(',', order) + " LIMIT $length OFFSET $start");
        BindParameters(query);
        query.Parameters.AddWithValue("$length", length);
        query.Parameters.AddWithValue("$start", start);
        var rows = new List<Dictionary<string, object>>();
        using var reader = query.ExecuteReader();
        while (reader.Read())
        {
            var row = new Dictionary<string, object>();
            for (int column = 0; column < Columns.Length; column++)
                row[Columns[column]] = reader.IsDBNull(column) ? null : reader.GetValue(column);
            rows.Add(row);
        }
        tx.Commit();
        return Hardship(JsonSerializer.SerializeToElement(new
        {
            draw,
            recordsTotal = count,
            recordsFiltered = filtered,
            data = rows,
            complete = true,
            scope,
            runId
        }));

        // Only changes the page when the evidence holds a car class. The page is reparsed as a
        // mutable JsonNode, monetaryCurrency is added, and each row gets actualMonetaryCost looked
        // up by its origin and destination.
        JsonElement Hardship(JsonElement page)
        {
            if (monetary?.HasClass("car") != true) return page;
            var result = JsonNode.Parse(page.GetRawText())!.AsObject();
            result["monetaryCurrency"] = monetary.Currency;
            foreach (var node in result["data"]!.AsArray())
                node!["actualMonetaryCost"] = monetary.Amount(
                    node["origin"]!.ToString(), node["destination"]!.ToString(), "car");
            return JsonSerializer.SerializeToElement(result);
        }

        // Backslash is escaped first so the escapes added for % and _ are not doubled. For
        // example, "50%_x" becomes "%50\%\_x%". Terms longer than 200 characters are rejected.
        void AddTextPredicate(string field, string text)
        {
            if (text.Length > 200) throw new InvalidDataException("OD search is too long.");
            var name = "$p" + parameters.Count;
            parameters.Add((name,
                "%" + text.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%"));
            clauses.Add(field + " LIKE " + name + " ESCAPE '\\'");
        }

        void BindParameters(SqliteCommand target)
        {
            foreach (var parameter in parameters)
                target.Parameters.AddWithValue(parameter.Name, parameter.Value);
        }

        // Every SQL text in this method references $run, so binding it here covers all commands.
        SqliteCommand Command(string sql)
        {
            var command = db.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            command.Parameters.AddWithValue("$run", runId);
            return command;
        }
    });

    /// <summary>
    /// Applies the same request rules as the SQL path to the archive in memory. Search and text
    /// filters are case-insensitive substring matches on the four name columns. Numeric bounds on a
    /// missing value compare false, so those rows drop out, as they do in SQL.
    /// </summary>
    private static JsonElement PageDerived(Archive archive, JsonElement args, string runId,
        int draw, int start, int length)
    {
        IEnumerable<AssignmentOdRow> source = archive.Rows;
        if (args.TryGetProperty("search", out var searchValue) &&
            searchValue.TryGetProperty("value", out var textValue))
        {
            var text = textValue.GetString();
            if (!string.IsNullOrEmpty(text))
            {
                if (text.Length > 200) throw new InvalidDataException("OD search is too long.");
                source = source.Where(row =>
                    Contains(row.Origin, text) || Contains(row.Destination, text) ||
                    Contains(row.OriginName, text) || Contains(row.DestinationName, text));
            }
        }
        if (args.TryGetProperty("filters", out var filters))
            foreach (var filter in filters.EnumerateObject())
            {
                int column = Array.IndexOf(Columns, filter.Name);
                if (column < 0) throw new InvalidDataException("Unknown OD filter column.");
                if (filter.Value.ValueKind == JsonValueKind.String)
                {
                    var term = filter.Value.GetString();
                    if (term.Length > 200) throw new InvalidDataException("OD search is too long.");
                    if (term.Length > 0)
                        source = source.Where(row =>
                        {
                            // A text filter on a numeric column matches the invariant formatting
                            // of the number. For example, term "2.5" matches 12.5.
                            var value = Text(row, column) ??
                                Number(row, column)?.ToString(CultureInfo.InvariantCulture);
                            return Contains(value, term);
                        });
                    continue;
                }
                foreach (var bound in filter.Value.EnumerateObject())
                {
                    if (bound.Name is not ("min" or "max") ||
                        !bound.Value.TryGetDouble(out double threshold) || !double.IsFinite(threshold))
                        throw new InvalidDataException("Invalid OD numerical filter.");
                    source = bound.Name == "min"
                        ? source.Where(row => Number(row, column) >= threshold)
                        : source.Where(row => Number(row, column) <= threshold);
                }
            }
        // The filtered rows are materialised once so later counting and sorting do not re-run the
        // filters. With no filters, the archive's own array is reused.
        var filtered = ReferenceEquals(source, archive.Rows) ? archive.Rows : source.ToArray();
        IOrderedEnumerable<AssignmentOdRow> ordered = null;
        // The first call starts the ordering with OrderBy or OrderByDescending, and each later
        // call appends ThenBy or ThenByDescending, so keys apply in the order they are added.
        void Then<T>(Func<AssignmentOdRow, T> key, bool desc, IComparer<T> comparer = null) =>
            ordered = ordered is null
                ? desc ? filtered.OrderByDescending(key, comparer) : filtered.OrderBy(key, comparer)
                : desc ? ordered.ThenByDescending(key, comparer) : ordered.ThenBy(key, comparer);
        if (args.TryGetProperty("order", out var orderValue))
            foreach (var item in orderValue.EnumerateArray().Take(3))
            {
                var column = item.GetProperty("column").GetInt32();
                var direction = item.GetProperty("dir").GetString();
                if (column < 0 || column >= Columns.Length || direction is not ("asc" or "desc"))
                    throw new InvalidDataException("Invalid OD ordering.");
                bool desc = direction == "desc";
                switch (column)
                {
                    case 0 or 1 or 2 or 3 or 7: Then(row => Text(row, column), desc, StringComparer.Ordinal); break;
                    default:
                        // Sorting on "is null" ascending first puts false before true, so missing
                        // values go last in either direction, matching NULLS LAST in the SQL path.
                        Then(row => Number(row, column) is null, false);
                        Then(row => Number(row, column), desc);
                        break;
                }
            }
        // The fixed tie-breakers also make sure ordered is set even when no order was requested.
        Then(row => row.Origin, false, StringComparer.Ordinal);
        Then(row => row.Destination, false, StringComparer.Ordinal);
        // Each row becomes a dictionary keyed by column name. It holds the text value when Text
        // returns one; otherwise it holds Number, which may be null.
        var data = ordered.Skip(start).Take(length).Select(row => Columns.Select((name, i) =>
            (name, value: Text(row, i) is null ? (object)Number(row, i) : Text(row, i))).ToDictionary()).ToArray();
        return JsonSerializer.SerializeToElement(new
        {
            draw,
            recordsTotal = archive.Rows.Length,
            recordsFiltered = filtered.Length,
            data,
            complete = true,
            scope = archive.Scope,
            runId
        });
    }

    /// <summary>
    /// Indices 0–3 and 7 are the text columns; every other index returns null here and is handled
    /// by Number.
    /// </summary>
    internal static string Text(AssignmentOdRow row, int column) => column switch
    {
        0 => row.Origin,
        1 => row.Destination,
        2 => row.OriginName,
        3 => row.DestinationName,
        7 => row.Status,
        _ => null
    };

    /// <summary>
    /// Columns 4–6 and 8–21 are numeric, and PathCount is widened to double so one type covers
    /// every column.
    /// </summary>
    internal static double? Number(AssignmentOdRow row, int column) => column switch
    {
        4 => row.Demand,
        5 => row.Served,
        6 => row.Unserved,
        8 => row.MinimumSeconds,
        9 => row.MeanSeconds,
        10 => row.FreeFlowSeconds,
        11 => row.MinimumDistanceKm,
        12 => row.MeanDistanceKm,
        13 => row.MinimumCost,
        14 => row.MeanCost,
        15 => row.DelaySeconds,
        16 => row.CongestionRatio,
        17 => row.DelayVehicleHoursPerHour,
        18 => row.PathCount is null ? null : row.PathCount.Value,
        19 => row.LargestPathShare,
        20 => row.ReferenceCost,
        21 => row.CostIncrease,
        _ => null
    };

    /// <summary>
    /// A null value never matches, so rows missing that field are excluded by a search or text
    /// filter.
    /// </summary>
    internal static bool Contains(string value, string text) =>
        value is not null && value.Contains(text, StringComparison.OrdinalIgnoreCase);
}

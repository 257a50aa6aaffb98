/*
 * Reads one page of a collection table from the project's SQLite database. Everything happens
 * inside one read-only deferred transaction, so the revision check, both counts and the page rows
 * come from a single transaction. QueryTableAsync reuses one command for three statements: an
 * unfiltered count, a filtered count, and the ordered page. BuildTableConditions binds its filter
 * parameters onto that shared command before the second statement. Each page row is shaped by
 * TableRow from the entity JSON, and the filtered count with the page data can be remembered in
 * the optional focus cache under the project directory and revision.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>Pages of a collection table: counts, filters, search, order and the page rows.</summary>
internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Reads one page. Rows are the entity properties plus "id", "index" (the ordinal) and
    /// "__brasaRixRowKey". Natural order is by ordinal; a sorted column puts empty values last and
    /// breaks ties by ordinal, as row location does.
    /// </summary>
    internal static Task<BrasaRixTableResult> QueryTableAsync(
        string projectPath,
        BrasaRixTableQuery query,
        int draw,
        long? expectedRevision = null,
        CancellationToken cancellationToken = default,
        long? fixedFilterCount = null,
        BrasaRixTableFocusCache? cache = null) => Task.Run(async () =>
    {
        ValidateTableQuery(query);
        var projectDirectory = ResolveProjectDirectory(projectPath);
        var databasePath = Path.Combine(projectDirectory, DatabaseFileName);
        await using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(cancellationToken);
        // The state read and every later statement run in this transaction, so a revision that
        // passes the check is the one the counts and rows are read from.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var state = await ReadStateAsync(connection, cancellationToken, transaction);
        // A null expected revision skips the check; a mismatch throws instead of returning rows
        // from a newer revision.
        if (expectedRevision is not null && expectedRevision.Value != state.Revision)
            throw new InvalidOperationException($"The project changed from revision {expectedRevision.Value} to {state.Revision}. Reload it before browsing its tables.");

        // The first COUNT runs before any parameter is added; the conditions built next then stay
        // bound for both the filtered count and the page query.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The collection name goes into the SQL as a quoted identifier, since table names cannot
        // be bound as parameters.
        var table = QuoteIdentifier(query.Collection);
        command.CommandText = $"SELECT COUNT(*) FROM {table};";
        var total = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);

        var conditions = BuildTableConditions(connection, query, command);
        // Conditions are joined with AND; with none the WHERE clause is dropped and the filtered
        // count equals the total.
        var where = conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions);
        command.CommandText = $"SELECT COUNT(*) FROM {table} AS entity{where};";
        var filtered = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);

        string order;
        // A blank column or "index" sorts by ordinal, and DESC applies only to an explicit
        // "index", so a blank column with OrderDescending still sorts ascending.
        if (string.IsNullOrWhiteSpace(query.OrderColumn) || query.OrderColumn == "index")
            order = "entity.ordinal" + (query.OrderColumn == "index" && query.OrderDescending ? " DESC" : " ASC");
        else
        {
            command.Parameters.AddWithValue("$orderPath", BuildJsonPath(query.OrderColumn));
            var expression = TableOrderExpression(connection, query.OrderColumn, "$orderPath");
            // "(expr) IS NULL" sorts 0 before 1, so empty values come last in both directions.
            // Ties on the case-insensitive value fall back to ordinal ascending, which keeps page
            // boundaries stable between requests.
            order = $"({expression}) IS NULL, {expression} COLLATE NOCASE {(query.OrderDescending ? "DESC" : "ASC")}, entity.ordinal ASC";
        }
        // Start and Length become OFFSET and LIMIT; for example, Start 50 and Length 25 return
        // positions 50 to 74 of the filtered, ordered set.
        command.Parameters.AddWithValue("$start", query.Start);
        command.Parameters.AddWithValue("$length", query.Length);
        command.CommandText = $"SELECT entity.element_id, entity.ordinal, {EntityJsonExpression(connection, "entity", includeGeometry: false)} FROM {table} AS entity{where} ORDER BY {order} LIMIT $length OFFSET $start;";
        var rows = new JsonArray();
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken))
                rows.Add(TableRow(reader.IsDBNull(0) ? null : reader.GetString(0), reader.GetInt64(1), reader.GetString(2)));
        var data = JsonSerializer.SerializeToElement(rows);
        // Only the filtered count and the page data are cached, keyed with the project directory
        // and the revision read above.
        cache?.Remember(projectDirectory, state.Revision, query, filtered, data);
        return new BrasaRixTableResult(state.Revision, draw, total, filtered, data);
    }, cancellationToken);

    /// <summary>The zero-based position of an element in the filtered, ordered table, or null.</summary>
    internal static Task<long?> LocateTableRowAsync(
        string projectPath,
        BrasaRixTableQuery query,
        string elementId,
        long? expectedRevision = null,
        CancellationToken cancellationToken = default,
        BrasaRixTableFocusCache? cache = null)
        => Task.Run(() => LocateTableRowAsync(query, elementId, projectPath, cancellationToken, expectedRevision, cache), cancellationToken);

    /// <summary>One table row: the entity's properties with its id, ordinal and row key.</summary>
    private static JsonObject TableRow(string? elementId, long ordinal, string entityJson)
    {
        // A parse result that is not an object becomes an empty object, giving a row with only id,
        // index and row key.
        var entity = JsonNode.Parse(entityJson) as JsonObject ?? new JsonObject();
        // A feature's "properties" object supplies the columns; without one, the entity's own
        // members are used.
        var source = entity["properties"] as JsonObject ?? entity;
        var row = new JsonObject();
        foreach (var (name, value) in source)
            if (!ReferenceEquals(source, entity) || name is not ("geometry" or "type")) row[name] = value?.DeepClone();
        // A property named "id" is kept; otherwise the element id is used, then the entity's
        // top-level id.
        row["id"] ??= elementId ?? entity["id"]?.DeepClone();
        // The ordinal always overwrites any property named "index".
        row["index"] = ordinal;
        // Rows without an element id get the ordinal prefix plus the ordinal, so ordinal 12 gives
        // the prefix followed by "12".
        row["__brasaRixRowKey"] = elementId ?? PresentationOrdinalPrefix + ordinal.ToString(CultureInfo.InvariantCulture);
        return row;
    }

    /// <summary>The fixed filter, global search, column searches and value filters, bound on the command.</summary>
    private static List<string> BuildTableConditions(SqliteConnection connection, BrasaRixTableQuery query, SqliteCommand command)
    {
        var conditions = new List<string>();
        if (query.FixedFilter is { } fixedFilter)
        {
            // A fixed filter with an empty value list matches nothing.
            if (fixedFilter.Values.Count == 0) conditions.Add("0 = 1");
            else
            {
                var names = new List<string>();
                // Duplicates are removed ordinally before naming. For example, ["a","b","a"] binds
                // $fixed0='a' and $fixed1='b' and yields IN ($fixed0, $fixed1).
                foreach (var value in fixedFilter.Values.Distinct(StringComparer.Ordinal))
                {
                    var name = "$fixed" + names.Count.ToString(CultureInfo.InvariantCulture);
                    names.Add(name);
                    command.Parameters.AddWithValue(name, value);
                }
                command.Parameters.AddWithValue("$fixedPath", BuildJsonPath(fixedFilter.Column));
                conditions.Add($"{TableFieldExpression(connection, fixedFilter.Column, "$fixedPath")} IN ({string.Join(", ", names)})");
            }
        }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var search = query.Search.Trim();
            // An "id:" prefix switches to an exact element-id match; "id: R12 " binds "R12".
            if (search.StartsWith("id:", StringComparison.OrdinalIgnoreCase))
            {
                command.Parameters.AddWithValue("$exactId", search[3..].Trim());
                conditions.Add("entity.element_id = $exactId");
            }
            else
            {
                // Structured stores compare against the search_text column with the term lowered
                // here; other stores lower both the raw json and the term in SQL. Both forms are
                // plain substring matches through instr.
                command.Parameters.AddWithValue("$globalSearch", IsStructured(connection) ? search.ToLowerInvariant() : search);
                conditions.Add(IsStructured(connection) ? "instr(entity.search_text, $globalSearch) > 0" : "instr(lower(entity.json), lower($globalSearch)) > 0");
            }
        }
        // Only columns with a non-blank search take part, and each is numbered so its path and
        // term parameters have distinct names.
        var columnFilters = query.Columns.Where(column => !string.IsNullOrWhiteSpace(column.Search)).ToArray();
        for (var index = 0; index < columnFilters.Length; index++)
        {
            var path = "$columnPath" + index.ToString(CultureInfo.InvariantCulture);
            var term = "$columnSearch" + index.ToString(CultureInfo.InvariantCulture);
            command.Parameters.AddWithValue(path, BuildJsonPath(columnFilters[index].Name));
            command.Parameters.AddWithValue(term, $"%{columnFilters[index].Search.Trim()}%");
            // The field is cast to TEXT so numeric values can also match the case-insensitive
            // LIKE.
            conditions.Add($"CAST({TableFieldExpression(connection, columnFilters[index].Name, path)} AS TEXT) LIKE {term} COLLATE NOCASE");
        }
        var filters = query.Filters ?? [];
        for (var index = 0; index < filters.Count; index++)
        {
            var filter = filters[index];
            var path = "$filterPath" + index.ToString(CultureInfo.InvariantCulture);
            var value = "$filterValue" + index.ToString(CultureInfo.InvariantCulture);
            command.Parameters.AddWithValue(path, BuildJsonPath(filter.Column));
            var expression = TableFieldExpression(connection, filter.Column, path);
            // Integers are bound as long when they fit, otherwise as double, and booleans as 1 or
            // 0; null, object and array values give null.
            object? bound = filter.Value.ValueKind switch
            {
                JsonValueKind.String => filter.Value.GetString(),
                JsonValueKind.Number => filter.Value.TryGetInt64(out var integer) ? integer : filter.Value.GetDouble(),
                JsonValueKind.True => 1L,
                JsonValueKind.False => 0L,
                _ => null
            };
            // Ordering comparisons reject a string value before any SQL is built.
            if (bound is string && filter.Operator is "lt" or "<" or "le" or "lte" or "<=" or "gt" or ">" or "ge" or "gte" or ">=")
                throw new ArgumentException($"The table filter on '{filter.Column}' compares numbers and needs a numeric value.");
            // Any operator outside these lists throws.
            var condition = filter.Operator switch
            {
                "eq" or "=" or "==" => $"{expression} = {value}",
                "ne" or "!=" or "<>" => $"({expression} IS NULL OR {expression} <> {value})",
                "lt" or "<" => $"{expression} < {value}",
                "le" or "lte" or "<=" => $"{expression} <= {value}",
                "gt" or ">" => $"{expression} > {value}",
                "ge" or "gte" or ">=" => $"{expression} >= {value}",
                "contains" => $"CAST({expression} AS TEXT) LIKE '%' || {value} || '%' COLLATE NOCASE",
                "starts_with" => $"CAST({expression} AS TEXT) LIKE {value} || '%' COLLATE NOCASE",
                "is_null" => $"{expression} IS NULL",
                "not_null" => $"{expression} IS NOT NULL",
                _ => throw new ArgumentException($"Unsupported table filter operator '{filter.Operator}'.")
            };
            // The value is bound only when the chosen SQL uses it, so is_null and not_null accept
            // a null value while "eq" with null throws.
            if (condition.Contains(value, StringComparison.Ordinal))
            {
                if (bound is null) throw new ArgumentException($"The table filter on '{filter.Column}' needs a value.");
                command.Parameters.AddWithValue(value, bound);
            }
            conditions.Add(condition);
        }
        return conditions;
    }
}

/*
 * Serves paged, filtered and sorted views of one project collection from its SQLite database, and
 * finds the zero-based row position of one element under the same filter and sort. Both methods
 * run on the thread pool and open their own read-only connection. Each refuses to work unless the
 * stored project id matches the query, the revision matches any expected one, and the search
 * indexes exist. QueryTableAsync counts all rows and the filtered rows, asks the planner for a
 * result mode, and then builds one page statement whose SQL depends on that mode. An optional
 * focus cache can supply a precomputed source and sort, and both methods store into it after a
 * successful read.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ImplicitAssignment;
using Microsoft.Data.Sqlite;
using TransportData;
using StaticMultimodal;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Returns one page of rows with total and filtered counts, and echoes the caller's draw number
    /// in the result. Mutually strategies need fixedFilterCount, because their filtered count is
    /// not recomputed here.
    /// </summary>
    internal static Task<BrasaRixTableResult> QueryTableAsync(
        string projectPath,
        BrasaRixTableQuery query,
        int draw,
        long? expectedRevision = null,
        CancellationToken cancellationToken = default,
        long? fixedFilterCount = null,
        BrasaRixTableFocusCache? focusCache = null)
    {
        return Task.Run(async () =>
        {
            var databasePath = Path.Combine(projectPath, DatabaseFileName);
            using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
            await connection.OpenAsync(cancellationToken);

            // The revision read here is checked against expectedRevision, passed to the focus
            // cache and returned, so a caller holding an older revision gets an exception instead
            // of rows from a changed project.
            var state = await ReadStateAsync(connection, cancellationToken);
            if (!string.Equals(state.ProjectId, query.ProjectId, StringComparison.Ordinal))
                throw new InvalidOperationException("The requested table belongs to another project.");
            if (expectedRevision.HasValue && expectedRevision.Value != state.Revision)
                throw new InvalidOperationException("The project changed. Reload the table.");
            if (!IsStructured(connection))
                throw new InvalidOperationException("The project database requires native search indexes. Reopen it to prepare them.");

            var collection = BrasaRixTableCatalog.RequireCollection(query.CollectionName);
            var strategy = BrasaRixTableQueryPlanner.Plan(query);
            var fromClause = BrasaRixTableFromClause(query);
            var arguments = new List<(string Name, object Value)>();
            // The filter builder appends its named parameters to arguments. The same list binds
            // the filtered count and, unless it is replaced below, the page statement.
            var filterClause = BuildTableFilterClause(connection, collection, query, arguments, strategy);

            using var countCommand = connection.CreateCommand();
            // The total count ignores the filter and binds no parameters.
            countCommand.CommandText = $"SELECT COUNT(*) FROM {fromClause};";
            using var scalarCountReader = await countCommand.ExecuteReaderAsync(cancellationToken);
            if (!await scalarCountReader.ReadAsync(cancellationToken))
                throw new InvalidDataException("The project returned an empty SQLite result.");
            var totalCount = scalarCountReader.GetInt64(0);

            long filteredCount;
            // Select mode that keeps its selection reports every row as filtered, so no second
            // count runs. Mutually strategies take the count captured by the caller and throw
            // without it.
            if (query.Mode == BrasaRixTableFilterMode.Select && !query.ClearSelectedIds)
                filteredCount = totalCount;
            else if (strategy.Kind == BrasaRixTableQueryKind.Mutually)
                filteredCount = fixedFilterCount
                    ?? throw new InvalidOperationException("The bidirectional count must be captured first.");
            else
            {
                // All other strategies count with the filter applied, binding every collected
                // argument.
                using var filteredCommand = connection.CreateCommand();
                filteredCommand.CommandText =
                    "SELECT COUNT(*) FROM " + fromClause + filterClause + ";";
                foreach (var argument in arguments)
                    filteredCommand.Parameters.AddWithValue(argument.Name, argument.Value);
                using var filteredCountReader = await filteredCommand.ExecuteReaderAsync(cancellationToken);
                if (!await filteredCountReader.ReadAsync(cancellationToken))
                    throw new InvalidDataException("The project returned an empty SQLite result.");
                filteredCount = filteredCountReader.GetInt64(0);
            }

            // A property sort expression, when set, takes precedence over the catalog's column
            // sort, and the planner then adapts it to the strategy.
            var sortExpression = BrasaRixTableQueryPlanner.SortExpression(
                query,
                strategy,
                query.PropertySortExpression
                    ?? BrasaRixTableCatalog.SortExpression(query.SortColumn, collection));
            var columns = BrasaRixTableFromSchema.ProjectedColumns(query, query.SelectColumns);
            var selectedColumns = string.Join(", ", columns.Select(QuoteIdentifier));
            // Mutually strategies read from a subquery aliased q, so their select list is
            // qualified with that alias.
            var selectPrefix = strategy.Kind == BrasaRixTableQueryKind.Mutually
                ? "q."
                : "";
            var selectList = string.Join(
                ", ",
                columns.Select(column => selectPrefix + QuoteIdentifier(column)));
            // The query record is copied with the projected columns, so the planner and the cache
            // both receive the exact column set.
            query = query with { ProjectedColumns = columns };
            var sortDirection = query.SortDescending ? "DESC" : "ASC";
            // This is a separate copy because a focus-cache hit and the inline-focus rebuild
            // replace it, while arguments stays as built.
            var filteredArguments = arguments.ToList();

            // This is the row count at or above which a RestoreFocus request binds a clamped start
            // and length. It is also passed to the planner.
            const long focusSelectionThreshold = 500;

            // This value is nonzero only for Select mode with a kept selection. It is the
            // selected-id count, capped by the filtered count and raised to at least 1. With 3 ids
            // and 10,000 filtered rows it is 3, and with 0 ids it is still 1.
            var focusFilterMode = query.Mode == BrasaRixTableFilterMode.Select
                && !query.ClearSelectedIds
                && query.SelectedIds.HasValue
                ? Math.Max(
                    1,
                    Math.Min(
                        query.SelectedIds.Value.Count,
                        (int)Math.Min(int.MaxValue, filteredCount)))
                : 0;
            // The page length is clamped into [0, filteredCount], so a request for 50 rows over 20
            // matches is planned as 20.
            var pageSizeForPlan = Math.Min((long)Math.Max(0, query.Length), Math.Max(0L, filteredCount));

            // The selected count prefers SelectedElementIds, then SelectedIds, then 0.
            var plan = BrasaRixTableQueryPlanner.Plan(query, new BrasaRixTableQueryContext(
                connection is SqliteConnection ? TableKind.SQLite : TableKind.HugeOrdinalRun,
                totalCount,
                filteredCount,
                pageSizeForPlan,
                query.SelectedElementIds?.Count ?? query.SelectedIds?.Count ?? 0,
                focusSelectionThreshold,
                focusFilterMode));

            // The cache is consulted only for windowed or around-selected results. Bidirectional
            // strategies, and Unidirectional ones that restore focus, are passed allowRestoreFocus
            // false.
            if (focusCache is not null
                && plan.Result.Mode is BrasaRixTableResultMode.WindowResult
                    or BrasaRixTableResultMode.AroundSelected
                && focusCache.TryGet(
                    state.Revision, x => query.With(x), filteredCount, sortExpression, collection,
                    out var cachedIndex,
                    allowRestoreFocus:
                        (!query.RestoreFocus || strategy.Kind != BrasaRixTableQueryKind.Unidirectional)
                        && strategy.Kind != BrasaRixTableQueryKind.Bidirectional))
            {
                // On a hit, the cached source already carries the filter and order. The arguments
                // and filter clause are therefore emptied, and the count, columns, source, sort
                // and query shape all come from the cache.
                filteredCount = cachedIndex!.OrderedCount;
                filteredArguments = [];
                selectedColumns = cachedIndex.SelectColumnList;
                selectList = cachedIndex.SelectList;
                fromClause = cachedIndex.FromClause;
                filterClause = "";
                sortExpression = cachedIndex.SortExpression;
                query = cachedIndex.QueryShape;
            }

            using (var pageCommand = connection.CreateCommand())
            {
                // WHERE 0 keeps the column shape but returns no rows.
                if (plan.Result.Mode == BrasaRixTableResultMode.Empty)
                    pageCommand.CommandText = $"SELECT {selectList} FROM {fromClause} WHERE 0;";
                else if (plan.Result.Mode == BrasaRixTableResultMode.WindowResult)
                {
                    // The inner query numbers every filtered row from 0 in sort order as
                    // study_display_order. LIMIT and OFFSET then cut out the requested page.
                    pageCommand.CommandText =
                        $"SELECT {selectList} FROM (SELECT {selectedColumns}, (ROW_NUMBER() OVER (ORDER BY {sortExpression}) - 1) AS study_display_order FROM {fromClause} {filterClause}) ORDER BY {sortExpression} LIMIT $length OFFSET $start;";
                    foreach (var argument in filteredArguments)
                        pageCommand.Parameters.AddWithValue(argument.Name, argument.Value);
                }
                else if (plan.Result.Mode == BrasaRixTableResultMode.AroundSelected)
                {
                    // Here the page is chosen by a range of display order rather than by OFFSET,
                    // and both bounds are inclusive.
                    pageCommand.CommandText =
                        $"SELECT {selectList} FROM (SELECT {selectedColumns}, (ROW_NUMBER() OVER (ORDER BY {sortExpression}) - 1) AS study_display_order FROM {fromClause} {filterClause}) q WHERE study_display_order BETWEEN $startOrder AND $endOrder ORDER BY study_display_order;";
                    foreach (var argument in filteredArguments)
                        pageCommand.Parameters.AddWithValue(argument.Name, argument.Value);
                }
                else
                {
                    // Any $focus parameter makes the filter rebuild with focus values inlined. The
                    // assignment inside the call gives the builder a new empty list and also makes
                    // it the list bound below.
                    if (filteredArguments.Any(argument => argument.Name.StartsWith("$focus", StringComparison.Ordinal)))
                    {
                        filterClause = BuildTableFilterClause(
                            connection, collection, query,
                            filteredArguments = [], strategy, inlineFocusValues: true);
                    }
                    pageCommand.CommandText =
                        $"SELECT {selectList} FROM {fromClause} {filterClause} ORDER BY {sortExpression} LIMIT $length OFFSET $start;";
                    foreach (var argument in filteredArguments)
                        pageCommand.Parameters.AddWithValue(argument.Name, argument.Value);
                }

                // With 500 or more filtered rows and RestoreFocus, start and length are clamped
                // into [0, filteredCount] whatever the mode. For example, Start 900 over 600 rows
                // binds 600.
                var useIndexedSelectionTransform = filteredCount >= focusSelectionThreshold
                    && query.RestoreFocus;
                if (useIndexedSelectionTransform)
                {
                    pageCommand.Parameters.AddWithValue(
                        "$start",
                        Math.Min(Math.Max(0L, query.Start), Math.Max(0L, filteredCount)));
                    pageCommand.Parameters.AddWithValue(
                        "$length",
                        Math.Min((long)Math.Max(0, query.Length), Math.Max(0L, filteredCount)));
                }
                else if (plan.Result.Mode == BrasaRixTableResultMode.WindowResult
                    || plan.Result.Mode == BrasaRixTableResultMode.GlobalResult)
                {
                    // A negative start or length becomes 0, and there is no upper clamp. An offset
                    // past the end returns no rows, which the empty-page check below turns into an
                    // exception when filteredCount is positive.
                    pageCommand.Parameters.AddWithValue("$start", Math.Max(0L, query.Start));
                    pageCommand.Parameters.AddWithValue("$length", Math.Max(0, query.Length));
                }
                else if (plan.Result.Mode == BrasaRixTableResultMode.AroundSelected)
                {
                    // Bounds are inclusive. Start 95 and Length 10 over 100 rows give endExclusive
                    // 100, $startOrder 95 and $endOrder 99. A start past the end is pulled back:
                    // Start 120 over 100 rows binds 99 and 120 and returns row 99.
                    var endExclusive = Math.Min(
                        filteredCount,
                        Math.Max(query.Start, 0L) + Math.Max(query.Length, 0));
                    pageCommand.Parameters.AddWithValue(
                        "$startOrder",
                        Math.Min(Math.Max(0L, query.Start), Math.Max(0L, filteredCount - 1L)));
                    pageCommand.Parameters.AddWithValue(
                        "$endOrder",
                        Math.Max(Math.Max(0L, query.Start), endExclusive - 1));
                }

                using var reader = await pageCommand.ExecuteReaderAsync(cancellationToken);
                var records = new List<Dictionary<string, object?>>();
                // Values are read by position, so this list, with the supplemental columns
                // appended, must name the selected columns in order. Lookups on each record ignore
                // case.
                var recordColumns = query.SelectColumns is null ? BrasaRixTableCatalog.DefaultColumns : query.SelectColumns.ToArray();
                recordColumns = [.. recordColumns, .. query.SupplementalColumns];
                while (await reader.ReadAsync(cancellationToken))
                {
                    var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    for (var index = 0; index < recordColumns.Length; index++)
                        values[recordColumns[index]] = reader.GetValue(index);
                    records.Add(values);
                }

                // A page that comes back empty while rows match is raised as an error rather than
                // returned as an empty result.
                if (records.Count == 0
                    && filteredCount > 0)
                    throw new InvalidOperationException(
                        "The requested SQLite window returned no rows.");

                // RevisionCheckRequired is always set, and Revision is the one read at the start.
                var result = new BrasaRixTableResult
                {
                    Draw = draw,
                    TotalCount = totalCount,
                    FilteredCount = filteredCount,
                    Columns = recordColumns,
                    Data = records,
                    RevisionCheckRequired = true,
                    Revision = state.Revision
                };
                // The store uses the query and sort that actually ran, which after a cache hit are
                // the cached ones, together with the still-open connection.
                focusCache?.Store(
                    state.Revision,
                    query,
                    filteredCount,
                    sortExpression,
                    collection,
                    connection);
                return result;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the zero-based position of elementId within the filtered, sorted rows, or null when
    /// no row has that id. It applies the same project, revision and index checks as
    /// QueryTableAsync.
    /// </summary>
    internal static Task<long?> LocateTableRowAsync(
      string projectPath,
      BrasaRixTableQuery query,
      string elementId,
      long? expectedRevision = null,
      CancellationToken cancellationToken = default,
      BrasaRixTableFocusCache? focusCache = null)
    {
        return Task.Run<long?>(async () =>
        {
            var databasePath = Path.Combine(projectPath, DatabaseFileName);
            using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
            await connection.OpenAsync(cancellationToken);

            var state = await ReadStateAsync(connection, cancellationToken);
            if (!string.Equals(state.ProjectId, query.ProjectId, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "The requested table belongs to another project.");
            if (expectedRevision.HasValue && expectedRevision.Value != state.Revision)
                throw new InvalidOperationException(
                    "The project changed. Reload the table before searching.");
            if (!IsStructured(connection))
                throw new InvalidOperationException(
                    "The project database requires native search indexes. Reopen it to prepare them.");

            var collection = BrasaRixTableCatalog.RequireCollection(query.CollectionName);
            // Where mode reads through a subquery aliased q, and other modes read the base table
            // as t.
            var qualifier = query.Mode == BrasaRixTableFilterMode.Where ? "q" : "t";
            var idColumn = qualifier + ".element_id";
            var strategy = BrasaRixTableQueryPlanner.Plan(query);
            var arguments = new List<(string Name, object Value)>();
            var filterClause = BuildTableFilterClause(
                connection, collection, query, arguments, strategy);
            var sortExpression = BrasaRixTableQueryPlanner.SortExpression(
                query,
                strategy,
                query.PropertySortExpression
                    ?? BrasaRixTableCatalog.SortExpression(
                        query.SortColumn, collection));
            var fromClause = BrasaRixTableFromClause(query);

            // When the sort does not already use the id column, the primary key is appended as a
            // tie-breaker, so rows with equal sort keys still get fixed positions.
            var idSortClause = sortExpression.Contains(idColumn, StringComparison.Ordinal)
                ? string.Empty
                : ", t." + QuoteIdentifier(collection.PrimaryKeyColumn);

            using var command = connection.CreateCommand();
            // ROW_NUMBER counts from 1, so 1 is subtracted to make positions zero-based, matching
            // study_display_order.
            command.CommandText =
                "SELECT position FROM (SELECT " + idColumn + ", ROW_NUMBER() OVER (ORDER BY "
                + sortExpression + idSortClause + ") - 1 AS position FROM " + fromClause + filterClause
                + ") WHERE " + idColumn + " = $elementId;";
            command.Parameters.AddWithValue("$elementId", elementId);
            foreach (var argument in arguments)
                command.Parameters.AddWithValue(argument.Name, argument.Value);

            var result = await command.ExecuteScalarAsync(cancellationToken);
            // A missing row for the id and a null position both map to null.
            if (result is null or DBNull)
                return null;
            var position = Convert.ToInt64(result, CultureInfo.InvariantCulture);

            // The entry is stored with a filtered count of 0, since no count is taken here.
            focusCache?.Store(state.Revision, query, 0, sortExpression, collection, connection);
            return position;
        }, cancellationToken);
    }
}

/*
 * Finds where one row sits in a filtered and sorted table view, and writes a whole project model
 * into the project's SQLite database. Locating first finds the target row under the view's
 * filters, then counts the matching rows that sort before it. It can shorten that count with an
 * anchor from a focus cache, and it stores each new result back in that cache. Saving replaces the
 * model inside one transaction and commits it. It then runs a passive WAL checkpoint and builds
 * the returned snapshot by either a full reload or an identity-only read.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Returns the zero-based position of the element within the query's filtered, ordered rows, or
    /// null when no row passing the filters has that element. When expectedRevision is given and
    /// differs from the stored revision, it throws instead of returning a position computed against
    /// changed data.
    /// </summary>
    private static async Task<long?> LocateTableRowAsync(
        BrasaRixTableQuery query,
        string? elementId,
        string projectPath,
        CancellationToken cancellationToken,
        long? expectedRevision,
        BrasaRixTableFocusCache? focusCache)
    {
        ValidateTableQuery(query);
        if (string.IsNullOrWhiteSpace(elementId))
        {
            throw new ArgumentException("The table element identifier is required.", nameof(elementId));
        }

        string projectDirectory = ResolveProjectDirectory(projectPath);
        string databasePath = Path.Combine(projectDirectory, DatabaseFileName);
        await using SqliteConnection connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(cancellationToken);
        ProjectState state = await ReadStateAsync(connection, cancellationToken);
        if (expectedRevision is not null && expectedRevision.Value != state.Revision)
        {
            throw new InvalidOperationException($"The project changed from revision {expectedRevision.Value} to {state.Revision}. Reload it before browsing its tables.");
        }

        await using SqliteCommand command = connection.CreateCommand();
        List<string> conditions = new();
        // An empty allow-list matches nothing, rather than being treated as no filter.
        if (query.FixedFilter?.Values is { Count: 0 })
        {
            conditions.Add("0 = 1");
        }

        // Each value gets its own parameter, so three values produce IN ($fixed0, $fixed1,
        // $fixed2).
        if (query.FixedFilter is { Values.Count: > 0 } fixedFilter)
        {
            List<string> names = new();
            for (int index = 0; index < fixedFilter.Values.Count; index++)
            {
                string parameter = $"$fixed{index}";
                names.Add(parameter);
                command.Parameters.AddWithValue(parameter, fixedFilter.Values[index]);
            }

            command.Parameters.AddWithValue("$fixedPath", BuildJsonPath(fixedFilter.Column));
            conditions.Add($"{TableFieldExpression(connection, fixedFilter.Column, "$fixedPath")} IN ({string.Join(", ", names)})");
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            string search = query.Search.Trim();
            // An "id:" prefix switches to exact matching on element_id: "ID: abc " is trimmed to
            // "ID: abc", then [3..] gives " abc", which is trimmed to "abc".
            if (search.StartsWith("id:", StringComparison.OrdinalIgnoreCase))
            {
                command.Parameters.AddWithValue("$exactId", search[3..].Trim());
                conditions.Add("entity.element_id = $exactId");
            }
            else
            {
                // Structured databases search search_text, so only the term is lowercased here.
                // Otherwise both the raw JSON and the term are lowercased in SQL for each row.
                command.Parameters.AddWithValue("$globalSearch", IsStructured(connection) ? search.ToLowerInvariant() : search);
                conditions.Add(IsStructured(connection) ? "instr(entity.search_text, $globalSearch) > 0" : "instr(lower(entity.json), lower($globalSearch)) > 0");
            }
        }

        // Columns with a blank search are dropped first, so the indexes used in parameter names
        // stay contiguous.
        BrasaRixTableColumnQuery[] columnFilters = query.Columns.Where(column => !string.IsNullOrWhiteSpace(column.Search)).ToArray();
        for (int index = 0; index < columnFilters.Length; index++)
        {
            string pathParameter = $"$columnPath{index}";
            string searchParameter = $"$columnSearch{index}";
            command.Parameters.AddWithValue(pathParameter, BuildJsonPath(columnFilters[index].Name));
            // The term is wrapped in % for substring matching, and the LIKE below is
            // case-insensitive via COLLATE NOCASE.
            command.Parameters.AddWithValue(searchParameter, $"%{columnFilters[index].Search.Trim()}%");
            conditions.Add($"CAST({TableFieldExpression(connection, columnFilters[index].Name, pathParameter)} AS TEXT) LIKE {searchParameter} COLLATE NOCASE");
        }

        // When the identifier yields a presentation ordinal, the row is matched by ordinal among
        // rows that have no element_id.
        bool hasPresentationOrdinal = TryReadPresentationOrdinal(elementId, out long locateOrdinal);
        command.Parameters.AddWithValue("$locateElementId", hasPresentationOrdinal ? locateOrdinal : elementId);
        string locateCondition = hasPresentationOrdinal ? "entity.element_id IS NULL AND entity.ordinal = $locateElementId" : "entity.element_id = $locateElementId";
        string filterClause = conditions.Count == 0 ? "" : " AND " + string.Join(" AND ", conditions);
        // A blank order column or "index" means natural ordinal order, with no extra sort column
        // selected.
        bool defaultOrder = string.IsNullOrWhiteSpace(query.OrderColumn) || query.OrderColumn == "index";
        string? orderExpression = null;
        if (!defaultOrder)
        {
            command.Parameters.AddWithValue("$orderPath", BuildJsonPath(query.OrderColumn!));
            orderExpression = TableOrderExpression(connection, query.OrderColumn!, "$orderPath");
        }

        // The first query confirms that the target passes every filter and reads its sort key,
        // which later rows are compared against.
        command.CommandText = $"SELECT entity.ordinal{(orderExpression is null ? "" : ", " + orderExpression)} FROM {QuoteIdentifier(query.Collection)} AS entity WHERE {locateCondition}{filterClause} LIMIT 1;";
        object? targetOrder = null;
        long targetOrdinal;
        await using (SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            // The element is absent or filtered out, so no counting happens.
            if (!await reader.ReadAsync(cancellationToken))
            {
                return null;
            }

            targetOrdinal = reader.GetInt64(0);
            if (orderExpression is not null)
            {
                targetOrder = reader.IsDBNull(1) ? null : reader.GetValue(1);
            }
        }

        // A cache hit for this directory, revision, query and ordinal skips the count.
        if (focusCache is not null
            && focusCache.TryLocate(projectDirectory, state.Revision, query, targetOrdinal, out long? cachedIndex))
        {
            return cachedIndex;
        }

        command.Parameters.AddWithValue("$targetOrdinal", targetOrdinal);
        string precedingCondition;
        if (orderExpression is null)
        {
            // In natural order, preceding rows have lower ordinals, or higher ones only when
            // "index" is explicitly descending. For example, ascending with target ordinal 40
            // counts matching rows whose ordinal is below 40.
            precedingCondition = query.OrderColumn == "index" && query.OrderDescending ? "entity.ordinal > $targetOrdinal" : "entity.ordinal < $targetOrdinal";
        }
        else if (targetOrder is null)
        {
            // The target has a null key, so every non-null row precedes it, and null rows are
            // ordered by ordinal. This places nulls last in both directions.
            precedingCondition = $"{orderExpression} IS NOT NULL OR entity.ordinal < $targetOrdinal";
        }
        else
        {
            // Keys compare case-insensitively and ties fall back to ascending ordinal. Null-keyed
            // rows make both comparisons null, so they are not counted and stay after the target.
            command.Parameters.AddWithValue("$targetOrder", targetOrder);
            string comparison = query.OrderDescending ? ">" : "<";
            precedingCondition = $"{orderExpression} COLLATE NOCASE {comparison} $targetOrder COLLATE NOCASE OR\r\n(" + $"{orderExpression} COLLATE NOCASE = $targetOrder COLLATE NOCASE AND entity.ordinal < $targetOrdinal)";
        }

        long anchorRank = 0L;
        int rankSign = 1;
        // The anchor is used only when it is closer to the target than the target is to zero. The
        // count then covers just the ordinal span between the two, which replaces the full
        // preceding condition.
        if (focusCache is not null
            && focusCache.TryGetNaturalAnchor(
                projectDirectory,
                state.Revision,
                query,
                out long anchorOrdinal,
                out long verifiedAnchorRank)
            && Math.Abs(targetOrdinal - anchorOrdinal) < targetOrdinal)
        {
            command.Parameters.AddWithValue("$anchorOrdinal", anchorOrdinal);
            anchorRank = verifiedAnchorRank;
            // With target 900, an anchor at 950 of rank 500, and 30 matching rows in [900, 950),
            // the result is 500 - 30 = 470. With target 1000, the rows in [950, 1000) are added
            // instead.
            rankSign = targetOrdinal < anchorOrdinal ? -1 : 1;
            precedingCondition = targetOrdinal < anchorOrdinal
                ? "entity.ordinal >= $targetOrdinal AND entity.ordinal < $anchorOrdinal"
                : "entity.ordinal >= $anchorOrdinal AND entity.ordinal < $targetOrdinal";
        }

        // The preceding condition is parenthesised because it may contain OR, which would
        // otherwise escape the AND-ed filters.
        string precedingClause = conditions.Count == 0
            ? $" WHERE {precedingCondition}"
            : $" WHERE {string.Join(" AND ", conditions)} AND ({precedingCondition})";
        // The command is reused, so the filter parameters bound for the first query stay valid for
        // this count.
        command.CommandText = $"SELECT COUNT(*) FROM {QuoteIdentifier(query.Collection)} AS entity{precedingClause};";
        long rowIndex = anchorRank
                        + rankSign * Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
        // The computed position becomes an anchor for later lookups at the same revision.
        focusCache?.RememberNaturalAnchor(projectDirectory, state.Revision, query, targetOrdinal, rowIndex);
        return rowIndex;
    }

    /// <summary>
    /// Writes the whole model and returns a snapshot of the saved project. Non-object models are
    /// rejected before the database is touched. expectedRevision and deferSearchIndexes are passed
    /// to ReplaceModelAsync.
    /// </summary>
    private static async Task<BrasaRixProjectSnapshot> SaveAsync(
        JsonElement model,
        string projectPath,
        CancellationToken cancellationToken,
        IProgress<BrasaRixProjectWriteProgress>? progress,
        long? expectedRevision = null,
        bool deferSearchIndexes = false,
        bool reloadModel = false)
    {
        if (model.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("The project model must be a JSON object.", nameof(model));
        }

        string projectDirectory = ResolveProjectDirectory(projectPath);
        string databasePath = Path.Combine(projectDirectory, DatabaseFileName);
        // The schema is brought current before the read-write connection opens.
        await EnsureCurrentSchemaAsync(databasePath, cancellationToken);
        await using SqliteConnection connection = OpenConnection(databasePath, SqliteOpenMode.ReadWrite);
        await connection.OpenAsync(cancellationToken);
        // SQLite enables foreign key enforcement per connection, so it is switched on before any
        // writes.
        await ExecuteNonQueryAsync(connection, "PRAGMA foreign_keys = ON;", cancellationToken);
        Stopwatch clock = Stopwatch.StartNew();
        // Every report carries elapsed seconds from the same stopwatch, and it does nothing when
        // progress is null.
        void Report(string phase, string message, long? completed = null, long? total = null)
            => progress?.Report(new BrasaRixProjectWriteProgress(phase, message, completed, total, clock.Elapsed.TotalSeconds));

        // The entity count is computed once and used as the total in the first and last reports.
        long totalEntities = CountModelEntities(model);
        Report("preparing", "Reading current project identity", 0L, totalEntities);
        using SqliteTransaction transaction = connection.BeginTransaction();
        try
        {
            // All replacement happens inside the transaction, so a failure leaves the previous
            // revision intact.
            await ReplaceModelAsync(
                connection,
                transaction,
                model,
                expectedRevision,
                deferSearchIndexes,
                fresh: false,
                totalEntities,
                Report,
                cancellationToken);
            Report("committing", "Publishing the durable database revision");
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // Any failure, cancellation included, rolls back and then rethrows the original
            // exception.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }

        Report("checkpointing", "Finalizing durable database files");
        // The data is already committed at this point, so a checkpoint problem is reported as a
        // warning string instead of failing the save.
        string? maintenanceWarning = await PostCommitMaintenance.RunAsync(
            () => ExecuteNonQueryAsync(connection, "PRAGMA wal_checkpoint(PASSIVE);", cancellationToken));
        if (maintenanceWarning is not null)
        {
            Report("checkpoint-warning", maintenanceWarning);
        }

        BrasaRixProjectSnapshot savedProject;
        if (reloadModel)
        {
            Report("loading", "Validating the completed project");
            // CancellationToken.None keeps post-commit reads from being cancelled after the data
            // is committed.
            savedProject = await LoadAsync(projectDirectory, CancellationToken.None);
        }
        else
        {
            Report("validating", "Reading the completed project identity");
            BrasaRixProjectIdentity identity = await InspectAsync(projectDirectory, CancellationToken.None);
            using JsonDocument emptyModel = JsonDocument.Parse("{}");
            savedProject = new BrasaRixProjectSnapshot(
                identity.ProjectDirectory,
                identity.DatabasePath,
                identity.ProjectId,
                identity.Name,
                identity.Revision,
                emptyModel.RootElement.Clone());
        }

        // Completion is reported with the completed and total counts both equal to the entity
        // count.
        Report("completed", "Project database ready", totalEntities, totalEntities);
        return savedProject;
    }
}

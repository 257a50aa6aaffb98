/*
 * Saves demand edits into a project's SQLite database: one demand matrix descriptor in odmxs, or
 * the whole users and tpros collections. Each save opens a transaction and checks the caller's
 * project id and revision. It then deletes the affected rows together with their search, spatial
 * and statistics data, rewrites them through WriteCollectionAsync, rebuilds statistics, raises the
 * revision, commits and returns a fresh InspectAsync result. The same partial class also decides
 * whether a connection uses the structured row format and builds SQL expressions and insert
 * bindings for that format. It also builds and drops the derived name indexes and FTS5 search
 * tables of the model collections.
 */
using System.Buffers.Binary;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using BrasaRix.TransitOperations;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Reads an element's id, preferring properties.id over a top-level id. For
    /// {"id":1,"properties":{"id":"a"}} the result is "a". If properties.id exists but is an array,
    /// object or null, the result is null and the top-level id is not tried.
    /// </summary>
    private static string? ReadElementId(JsonElement element)
    {
        // Arrays, strings and other non-objects have no id.
        if (element.ValueKind != JsonValueKind.Object) { return null; }
        if (element.TryGetProperty("properties", out var properties)
            && properties.ValueKind == JsonValueKind.Object
            && properties.TryGetProperty("id", out var nested))
        {
            return ReadScalarId(nested);
        }
        return element.TryGetProperty("id", out var direct) ? ReadScalarId(direct) : null;
    }

    /// <summary>
    /// Strings are returned unquoted, while numbers and booleans keep their raw JSON text, so 1.0
    /// stays "1.0" and true becomes "true". Null, arrays and objects give null.
    /// </summary>
    private static string? ReadScalarId(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => null
        };

    /// <summary>
    /// Wraps a name in double quotes and doubles any embedded quote, so a"b becomes "a""b". Every
    /// collection and index name spliced into SQL in this file passes through here.
    /// </summary>
    private static string QuoteIdentifier(string identifier)
        => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    // The transactional overload enlists the command in the active transaction,
    // while the plain overload runs outside any transaction.
    private static async Task ExecuteNonQueryAsync(
        SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<object?> ExecuteScalarAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return await command.ExecuteScalarAsync(cancellationToken);
    }

    private static async Task ExecuteNonQueryAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with a pending transaction
        // unless the command is given that transaction.
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static void DeleteDatabaseFiles(string databasePath)
    {
        // Remove WAL sidecars with their primary database. A retained -wal could otherwise
        // be interpreted against a freshly opened legacy project and make the save fail by frame/page mismatch.
        foreach (var path in new[] { databasePath, databasePath + "-wal", databasePath + "-shm" })
        {
            // Each file is checked first, so a database without sidecars is removed without error.
            if (File.Exists(path)) { File.Delete(path); }
        }
    }

    // Replaces a single demand matrix descriptor within one transaction.
    internal static Task<BrasaRixProjectIdentity> SaveDemandMatrixAsync(
        string path, string projectId, long revision, string matrixId,
        bool replace, JsonObject patch)
        => Task.Run(async () =>
        {
            var folder = ResolveProjectDirectory(path);
            await using var connection = OpenConnection(
                Path.Combine(folder, DatabaseFileName), SqliteOpenMode.ReadWrite);
            connection.Open();
            await using var transaction = connection.BeginTransaction();
            // The state is read inside the same transaction as the writes, so the check and the
            // changes commit or roll back together.
            var state = await ReadStateAsync(connection, CancellationToken.None, transaction);
            // Optimistic check: the caller passes the id and revision it loaded. On a mismatch the
            // transaction is disposed uncommitted and nothing is written.
            if (state.ProjectId != projectId || state.Revision != revision)
            { throw new InvalidOperationException("The demand project changed. Reload before saving."); }

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // On a structured database the codec's expression rebuilds the entity JSON; otherwise
            // the stored json column is read.
            command.CommandText = "SELECT ordinal," + EntityJsonExpression(connection)
                + " FROM odmxs WHERE element_id=$id";
            command.Parameters.AddWithValue("$id", matrixId);
            int ordinal;
            JsonObject descriptor;
            using (var reader = command.ExecuteReader())
            {
                bool exists = reader.Read();
                // replace must match what is stored: replace=true needs an existing row and
                // replace=false needs none. Creating an id that already exists fails, and so does
                // replacing a missing one.
                if (exists != replace) { throw new InvalidOperationException("The demand matrix identity changed."); }
                ordinal = exists ? reader.GetInt32(0) : -1;
                // A new matrix starts from an empty JsonObject, and ordinal -1 marks it as new.
                descriptor = exists ? JsonNode.Parse(reader.GetString(1))!.AsObject() : [];
            }
            if (ordinal < 0)
            {
                // The next ordinal is one past the largest, or 0 for an empty table. With ordinals
                // 0, 1 and 4 a new matrix gets 5.
                command.CommandText = "SELECT COALESCE(MAX(ordinal),-1)+1 FROM odmxs";
                ordinal = Convert.ToInt32(command.ExecuteScalar());
            }
            // Read before the delete below, so the set still contains matrixId.
            var existingIds = await ReadExistingEntityIdsAsync(connection, transaction, "odmxs", CancellationToken.None);
            // matrix and pairs survive only if the patch supplies them again. Other stored
            // properties stay unless the patch overwrites them, and a null patch value is stored
            // as JSON null rather than removing the key.
            descriptor.Remove("matrix");
            descriptor.Remove("pairs");
            // DeepClone is needed because a node that already belongs to the patch cannot be given
            // a second parent.
            foreach (var property in patch) { descriptor[property.Key] = property.Value?.DeepClone(); }

            // Invalidate only after the replacement descriptor is built.
            command.CommandText = "DROP TABLE IF EXISTS odmxs_search;"
                + " DELETE FROM spatial_index WHERE spatial_id IN (SELECT s.spatial_id FROM spatial_entities s"
                + " JOIN odmxs o ON o.internal_id=s.internal_id WHERE s.collection_name='odmxs' AND o.element_id=$id);"
                + " DELETE FROM spatial_entities WHERE collection_name='odmxs'"
                + " AND internal_id IN (SELECT internal_id FROM odmxs WHERE element_id=$id);"
                + " DELETE FROM odmxs WHERE element_id=$id";
            // The whole odmxs search table is dropped, not just this row. The spatial index and
            // entity rows are found by joining on odmxs, so they must be deleted before the odmxs
            // row itself.
            command.ExecuteNonQuery();
            command.CommandText = "SELECT 1 FROM collection_catalog WHERE name='odmxs'";
            // If odmxs is not yet catalogued, it is registered one past the largest ordinal across
            // collection_catalog and project_fields. This keeps it from colliding with either.
            if (command.ExecuteScalar() is null)
            {
                command.CommandText = "INSERT INTO collection_catalog(name,ordinal,value_kind) SELECT "
                    + "'odmxs',COALESCE(MAX(ordinal),-1)+1,'object' FROM (SELECT ordinal FROM collection_catalog"
                    + " UNION ALL SELECT ordinal FROM project_fields)";
                command.ExecuteNonQuery();
            }
            // Writes the single-entry object {matrixId: descriptor}. The ordinal found above is
            // passed along, so the row takes the replaced matrix's position or the next free one.
            await WriteCollectionAsync(
                connection, transaction, "odmxs", "object", 0,
                JsonSerializer.SerializeToElement(new JsonObject { [matrixId] = descriptor }), existingIds,
                null, CancellationToken.None, ordinal, false);

            // Statistics for odmxs are cleared and then rebuilt for that collection only.
            command.CommandText = "DELETE FROM collection_statistics WHERE collection_name='odmxs'";
            command.ExecuteNonQuery();
            await RebuildCollectionStatisticsAsync(
                connection, transaction, CancellationToken.None, ["odmxs"]);
            // The revision is raised inside the transaction, so it only changes if the commit
            // succeeds.
            AdvanceDemandRevision(connection, transaction, revision);
            transaction.Commit();
            // Runs after the commit, so the returned identity carries the new revision.
            return await InspectAsync(folder);
        });

    /// <summary>
    /// Replaces the users and tpros collections wholesale. Unchanged collections are skipped, and
    /// the revision rises only when at least one collection is rewritten.
    /// </summary>
    internal static Task<BrasaRixProjectIdentity> SaveDemandCollectionsAsync(
        string path, string projectId, long revision, JsonElement collections)
        => Task.Run(async () =>
        {
            // Bring a legacy project to the current schema before the ordinary
            // transactional replacement below.
            var folder = ResolveProjectDirectory(path);
            var database = Path.Combine(folder, DatabaseFileName);
            // Runs before the connection below opens, outside the save transaction.
            await EnsureCurrentSchemaAsync(database, CancellationToken.None);

            await using var connection = OpenConnection(
                database, SqliteOpenMode.ReadWrite);
            connection.Open();
            await using var transaction = connection.BeginTransaction();
            var state = await ReadStateAsync(connection, CancellationToken.None, transaction);
            if (state.ProjectId != projectId || state.Revision != revision)
            { throw new InvalidOperationException("The demand project changed. Reload before saving."); }

            var changed = new List<string>();
            foreach (var field in collections.EnumerateObject())
            {
                // Any other key, or a non-object value, aborts the whole save. Collections handled
                // earlier in the loop are rolled back because the commit is never reached.
                if (field.Name is not ("users" or "tpros") || field.Value.ValueKind != JsonValueKind.Object)
                { throw new InvalidDataException("Only demand associations and temporal profiles may be replaced."); }

                // A collection counts as unchanged only if every stored row has a requested entry
                // with deep-equal JSON and the counts match. With {a,b} stored and {a,b,c}
                // requested, every row matches but 2≠3, so the collection is rewritten.
                bool identical = true;
                int persistedCount = 0;
                await using (var reader = connection.CreateCommand())
                {
                    reader.Transaction = transaction;
                    reader.CommandText = "SELECT element_id,"
                        + EntityJsonExpression(connection)
                        + " FROM " + QuoteIdentifier(field.Name);
                    await using var rows = reader.ExecuteReader();
                    while (rows.Read())
                    {
                        persistedCount++;
                        using var persisted = JsonDocument.Parse(rows.GetString(1));
                        if (!field.Value.TryGetProperty(rows.GetString(0), out var requested)
                            || !JsonElement.DeepEquals(persisted.RootElement, requested))
                        { identical = false; }
                    }
                }
                // Skipped collections keep their rows, indexes and statistics untouched.
                if (identical && persistedCount == field.Value.EnumerateObject().Count()) { continue; }
                changed.Add(field.Name);
                var existingIds = await ReadExistingEntityIdsAsync(connection, transaction, field.Name, CancellationToken.None);

                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "SELECT ordinal FROM collection_catalog WHERE name=$name";
                command.Parameters.AddWithValue("$name", field.Name);
                // An already catalogued collection keeps its ordinal. Otherwise it takes the next
                // ordinal after both collection_catalog and project_fields.
                var catalogOrdinal = command.ExecuteScalar();
                int projectOrdinal;
                if (catalogOrdinal is null)
                {
                    command.CommandText = "SELECT COALESCE(MAX(ordinal),-1)+1 FROM (SELECT ordinal FROM collection_catalog"
                        + " UNION ALL SELECT ordinal FROM project_fields)";
                    projectOrdinal = Convert.ToInt32(command.ExecuteScalar());
                }
                else { projectOrdinal = Convert.ToInt32(catalogOrdinal); }
                command.CommandText =
                    $"DROP TABLE IF EXISTS {QuoteIdentifier(field.Name + "_search")};"
                    + " DELETE FROM spatial_index WHERE spatial_id IN"
                    + " (SELECT spatial_id FROM spatial_entities WHERE collection_name=$name);"
                    + " DELETE FROM spatial_entities WHERE collection_name=$name;"
                    + " DELETE FROM collection_statistics WHERE collection_name=$name;"
                    + $" DELETE FROM {QuoteIdentifier(field.Name)};"
                    + " DELETE FROM collection_catalog WHERE name=$name;"
                    + " DELETE FROM project_fields WHERE name=$name;";
                // Clears the search table, spatial rows, statistics, entity rows, catalog entry
                // and project_fields entry of this collection. WriteCollectionAsync then recreates
                // it from scratch at projectOrdinal.
                command.ExecuteNonQuery();

                await WriteCollectionAsync(
                    connection, transaction, field.Name, "object", projectOrdinal,
                    field.Value, existingIds, null, CancellationToken.None, 0, true);
            }
            await RebuildCollectionStatisticsAsync(connection, transaction, CancellationToken.None, changed);
            // A save that changes nothing still commits but leaves the revision, so the caller's
            // revision stays valid.
            if (changed.Count > 0)
            {
                AdvanceDemandRevision(connection, transaction, revision);
            }

            transaction.Commit();
            return await InspectAsync(folder);
        });

    /// <summary>
    /// Sets revision+1 on the singleton state row and journals that same revision with an ISO 8601
    /// round-trip timestamp. Both demand save paths record the operation as
    /// save_demand_collections.
    /// </summary>
    private static void AdvanceDemandRevision(
        SqliteConnection connection, SqliteTransaction transaction, long revision)
    {
        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = "UPDATE project_state SET revision=$revision,updated_utc=$time"
            + " WHERE singleton=1; INSERT INTO change_journal(revision,operation,created_utc)"
            + " VALUES($revision,'save_demand_collections',$time)";
        // checked makes a revision at long.MaxValue throw OverflowException instead of wrapping to
        // a negative value.
        update.Parameters.AddWithValue("$revision", checked(revision + 1L));
        update.Parameters.AddWithValue("$time", DateTimeOffset.UtcNow.ToString("O"));
        update.ExecuteNonQuery();
    }

    /// <summary>
    /// True when the physical format version read for this connection is 3. A version of 2, for
    /// example, gives false.
    /// </summary>
    internal static bool IsStructured(SqliteConnection connection)
        => ConnectionFormats.GetValue(connection, db =>
        {
            using var command = db.CreateCommand();
            // When the current static assignment session storage uses this same database file, the
            // version is read from the schema named project. Otherwise it comes from the main
            // schema.
            command.CommandText = StaticAssignmentSessionStorage.Current is { } storage
                && new SqliteConnectionStringBuilder(db.ConnectionString).DataSource
                    == storage.Database
                ? "PRAGMA project.user_version;" : "PRAGMA user_version;";
            return new PhysicalFormat(Convert.ToInt32(command.ExecuteScalar()));
        }).Version == 3;

    /// <summary>
    /// Reads the main schema's user_version directly on each call, without going through
    /// ConnectionFormats.
    /// </summary>
    private static async Task<int> ReadPhysicalVersionAsync(SqliteConnection connection, CancellationToken cancellationToken)
        => Convert.ToInt32(await ExecuteScalarAsync(connection, "PRAGMA user_version;", cancellationToken));

    /// <summary>
    /// Only alias and includeGeometry shape the result. On a legacy database, alias "e" gives
    /// "e.json" and an empty alias gives "json".
    /// </summary>
    internal static string EntityJsonExpression(
        SqliteConnection connection, string alias = "", bool includeGeometry = true,
        bool forceFullJson = false, bool includeHistory = false, bool includeNode = false, bool claimed = false, bool azimuth = false)
        => IsStructured(connection)
            ? BrasaRixRowCodec.JsonExpression(alias, includeGeometry)
            : alias.Length == 0 ? "json" : alias + ".json";

    /// <summary>
    /// Structured codec fields are read from a table aliased entity, so the surrounding query must
    /// use that alias. Other fields fall back to the indexed column expression, and then to the
    /// parameter-based one.
    /// </summary>
    private static string TableFieldExpression(SqliteConnection connection, string field, string parameter)
        => IsStructured(connection) && BrasaRixRowCodec.Fields.Contains(field, StringComparer.Ordinal)
            ? "entity." + QuoteIdentifier(field)
            : IndexedTableColumnExpression(field) ?? TableColumnExpression(parameter);

    /// <summary>
    /// Both strings are parsed, so whitespace and formatting differences do not count. Invalid JSON
    /// in either one throws.
    /// </summary>
    private static bool JsonSemanticallyEqual(string first, string second)
    {
        using var a = JsonDocument.Parse(first);
        using var b = JsonDocument.Parse(second);
        return JsonElement.DeepEquals(a.RootElement, b.RootElement);
    }

    /// <summary>
    /// The first call for a command creates its binding. Later calls reuse it and only assign
    /// values, and a call for a different collection throws.
    /// </summary>
    private static void ConfigureStructuredInsert(
        SqliteCommand command, string collection, BrasaRixRowCodec.Row row)
    {
        if (!StructuredInsertBindings.TryGetValue(command, out var binding))
        {
            binding = CreateStructuredInsertBinding(command, collection);
            StructuredInsertBindings.Add(command, binding);
        }
        else if (binding.Collection != collection)
        { throw new InvalidOperationException("A structured insert command must remain bound to its collection."); }

        var parameters = binding.Parameters;
        parameters[0].Value = row.Json;
        parameters[1].Value = row.Layout;
        // DBNull binds SQL NULL for a missing geometry.
        parameters[2].Value = (object?)row.Geometry ?? DBNull.Value;
        parameters[3].Value = row.SearchText;
        for (int field = 0; field < row.Values.Length; field++)
        { parameters[field + 4].Value = row.Values[field]; }
    }

    /// <summary>
    /// Builds the INSERT for the codec's fields in codec order and collects its parameters in the
    /// order that ConfigureStructuredInsert fills them by index.
    /// </summary>
    private static StructuredInsertBinding CreateStructuredInsertBinding(SqliteCommand command, string collection)
    {
        // The collection and field identifiers are quoted here, while every row
        // value is bound through a native SqliteParameter.
        var fields = BrasaRixRowCodec.Fields;
        var columns = string.Join(",", fields.Select(QuoteIdentifier));
        var values = string.Join(",", fields.Select(f => "$field_" + f));
        var sql = $"INSERT INTO {QuoteIdentifier(collection)}"
            + "(internal_id,element_id,ordinal,json,entity_revision,field_layout,geometry,search_text," + columns + ") "
            + $"VALUES($internalId,$elementId,$ordinal,$json,$entityRevision,$layout,$geometry,$search,{values});";
        if (command.CommandText != sql) { command.CommandText = sql; }

        // The order is json, layout, geometry, search, then one parameter per codec field. Missing
        // parameters are added holding DBNull; $internalId, $elementId, $ordinal and
        // $entityRevision are not in the binding and are set elsewhere.
        IEnumerable<string> names =
        [
            "$json", "$layout", "$geometry", "$search",
            .. fields.Select(f => "$field_" + f)
        ];
        // The exact ordered set is reused for every row.
        return new StructuredInsertBinding(collection,
            names.Select(name => command.Parameters.Contains(name)
                ? command.Parameters[name] : command.Parameters.AddWithValue(name, DBNull.Value)).ToArray());
    }

    // Builds the name indexes of every model collection and the link type, tail and head indexes.
    private static async Task BuildStructuredNavigationIndexesAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        CancellationToken cancellationToken, Action<string, int, int>? progress = null)
    {
        (string Label, string Sql)[] linkIndexes =
        [
            ("link type", "CREATE INDEX IF NOT EXISTS ix_links_ltyp_asc ON links((ltyp IS NULL), ltyp COLLATE NOCASE ASC, ordinal);"),
            ("descending link type", "CREATE INDEX IF NOT EXISTS ix_links_ltyp_desc ON links((ltyp IS NULL), ltyp COLLATE NOCASE DESC, ordinal);"),
            ("link type ordinal", "CREATE INDEX IF NOT EXISTS ix_links_ltyp_ordinal ON links(ltyp, ordinal);"),
            ("link tail", "CREATE INDEX IF NOT EXISTS ix_links_tail ON links(tail);"),
            ("link head", "CREATE INDEX IF NOT EXISTS ix_links_head ON links(head);"),
            ("link type/name", "CREATE INDEX IF NOT EXISTS ix_links_ltyp_name_asc ON links(ltyp, (name IS NULL), name COLLATE NOCASE ASC, ordinal);"),
            ("descending link type/name", "CREATE INDEX IF NOT EXISTS ix_links_ltyp_name_desc ON links(ltyp, (name IS NULL), name COLLATE NOCASE DESC, ordinal);")
        ];
        // Two name indexes per model collection plus the seven link indexes. With five
        // collections, progress counts to 17.
        int total = ModelCollections.Count * 2 + linkIndexes.Length;
        int completed = 0;
        foreach (var collection in ModelCollections.Keys)
        {
            var table = QuoteIdentifier(collection);
            foreach (var direction in new[] { "ASC", "DESC" })
            {
                progress?.Invoke($"Building {collection} name {direction.ToLowerInvariant()} index", completed, total);
                // The name index sorts (name IS NULL) ascending in both directions, so unnamed
                // rows come after named ones, and ordinal breaks ties between equal names.
                await ExecuteNonQueryAsync(connection, transaction,
                    $"CREATE INDEX IF NOT EXISTS {QuoteIdentifier("ix_" + collection + "_name_" + direction)} "
                    + $"ON {table} ((name IS NULL), name COLLATE NOCASE {direction}, ordinal);", cancellationToken);
                completed++;
            }
        }
        foreach (var (label, sql) in linkIndexes)
        {
            progress?.Invoke("Building " + label + " index", completed, total);
            await ExecuteNonQueryAsync(connection, transaction, sql, cancellationToken);
            completed++;
        }
        // Once the file holds planner statistics, an index without its own statistics loses to
        // the analysed ones, so each navigation index is analysed on its own (the table rows are
        // not rescanned for the other indexes).
        await using var statistics = connection.CreateCommand();
        statistics.Transaction = transaction;
        // sqlite_stat1 exists only after an earlier ANALYZE.
        statistics.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='sqlite_stat1';";
        if (Convert.ToInt64(await statistics.ExecuteScalarAsync(cancellationToken), System.Globalization.CultureInfo.InvariantCulture) > 0)
        {
            // Split(' ')[5] takes the sixth word of each statement, which is the index name: in
            // "CREATE INDEX IF NOT EXISTS ix_links_tail ON ..." it is ix_links_tail. This depends
            // on the exact spacing of the statements above.
            var names = ModelCollections.Keys.SelectMany(collection => new[] { "ix_" + collection + "_name_ASC", "ix_" + collection + "_name_DESC" })
                .Concat(linkIndexes.Select(index => index.Sql.Split(' ')[5]));
            foreach (var name in names)
                await ExecuteNonQueryAsync(connection, transaction, "ANALYZE " + QuoteIdentifier(name) + ";", cancellationToken);
        }
        progress?.Invoke("Native navigation indexes ready", completed, total);
    }

    /// <summary>
    /// The FTS5 table uses external content: it reads search_text from the collection table by
    /// rowid and is not updated when rows change. The save methods therefore drop it when they
    /// rewrite rows.
    /// </summary>
    private static async Task BuildStructuredSearchIndexAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string collection, CancellationToken cancellationToken, bool compactSearch = false)
    {
        // A trigram FTS5 table over search_text, rebuilt from the collection rows. The compact
        // form stores no posting detail and no column sizes, as search_text is the only column.
        var ftsTable = QuoteIdentifier(collection + "_search");
        // 'rebuild' repopulates the whole index from the content table, so a table that already
        // existed is refreshed as well.
        await ExecuteNonQueryAsync(connection, transaction, $"CREATE VIRTUAL TABLE IF NOT EXISTS "
            + $"{ftsTable} USING fts5(search_text, content='{collection}', content_rowid='rowid', "
            + $"tokenize='trigram'{(compactSearch ? ", detail=none, columnsize=0" : "")});" +
            $"INSERT INTO {ftsTable}({ftsTable}) VALUES('rebuild');", cancellationToken);
    }

    /// <summary>
    /// Builds the navigation indexes first, then one search table per model collection.
    /// </summary>
    private static async Task BuildStructuredIndexesAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        CancellationToken cancellationToken, bool reportProgress = false, bool compactSearch = false)
    {
        // No progress callback is passed here, so only the per-collection timings below are
        // reported.
        await BuildStructuredNavigationIndexesAsync(connection, transaction, cancellationToken);
        foreach (var collection in ModelCollections.Keys)
        {
            var timer = Stopwatch.StartNew();
            await BuildStructuredSearchIndexAsync(connection, transaction,
                collection, cancellationToken, compactSearch);
            // With reportProgress set, prints lines such as "Catalog indexes links: 1.23s".
            if (reportProgress) { Console.WriteLine($"Catalog indexes {collection}: {timer.Elapsed.TotalSeconds:F2}s"); }
        }
    }

    // Search tables and navigation indexes are derived projections; drop them all so they
    // can be rebuilt afterward.
    private static async Task DropStructuredDerivedIndexesAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // IF EXISTS lets this run when some or all of the derived objects were never built.
        foreach (var collection in ModelCollections.Keys)
        {
            await ExecuteNonQueryAsync(connection, transaction,
                "DROP TABLE IF EXISTS " + QuoteIdentifier(collection + "_search") + ";", cancellationToken);
            foreach (var direction in new[] { "ASC", "DESC" })
            {
                await ExecuteNonQueryAsync(connection, transaction,
                    "DROP INDEX IF EXISTS " + QuoteIdentifier("ix_" + collection + "_name_" + direction) + ";", cancellationToken);
            }
        }
        // These names must stay in step with the link index statements built in
        // BuildStructuredNavigationIndexesAsync.
        foreach (var name in new[] { "ix_links_ltyp_asc", "ix_links_ltyp_desc",
            "ix_links_ltyp_ordinal", "ix_links_tail", "ix_links_head",
            "ix_links_ltyp_name_asc", "ix_links_ltyp_name_desc" })
        {
            await ExecuteNonQueryAsync(connection, transaction,
                "DROP INDEX IF EXISTS " + QuoteIdentifier(name) + ";", cancellationToken);
        }
    }
}

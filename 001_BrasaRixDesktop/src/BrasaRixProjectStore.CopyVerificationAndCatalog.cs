/*
 * Checks that a copied project database matches its source, and describes the model tables for a
 * catalog view. VerifyProjectCopyAsync opens both databases read-only, each inside one
 * transaction, so every read on a side sees the same state. It first compares project state, then
 * every model collection row by row, then the metadata tables, and finally runs table queries on
 * the target. It checks those queries against direct SQL scans and against the same queries run on
 * the source. Any disagreement throws InvalidDataException, and progress and timings go to the
 * console. ModelTableCatalogAsync reports row counts and, for one chosen collection, the attribute
 * names and JSON types found in its stored rows.
 */
using System.IO.Compression;
using System.Diagnostics;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Throws on the first difference and returns normally only when everything matched. When
    /// independentImports is true, the source search text is lowercased before comparison, and
    /// project_state.updated_utc and change_journal.created_utc are not compared.
    /// </summary>
    internal static async Task VerifyProjectCopyAsync(string sourcePath, string targetPath, bool independentImports = false)
    {
        using var source = OpenConnection(Path.Combine(ResolveProjectDirectory(sourcePath), DatabaseFileName), SqliteOpenMode.ReadOnly);
        using var target = OpenConnection(Path.Combine(ResolveProjectDirectory(targetPath), DatabaseFileName), SqliteOpenMode.ReadOnly);
        await source.OpenAsync(); await target.OpenAsync();
        // Every command below is attached to one of these transactions. Microsoft.Data.Sqlite
        // requires that while a transaction is open on a connection, so all reads on a side come
        // from the same transaction.
        using var sourceSnapshot = source.BeginTransaction(deferred: true);
        using var targetSnapshot = target.BeginTransaction(deferred: true);
        var sourceState = await ReadStateAsync(source, CancellationToken.None, sourceSnapshot);
        var targetState = await ReadStateAsync(target, CancellationToken.None, targetSnapshot);
        // The target must pass IsStructured, while the source may not; that difference decides
        // below whether search_text is compared at all.
        if (sourceState != targetState || !IsStructured(target)) throw new InvalidDataException("Project identity, revision or target schema mismatch.");
        var timer = Stopwatch.StartNew();
        var hasSearch = IsStructured(source);
        // The leading comma lets the optional column be spliced straight after the entity JSON
        // expression.
        var searchColumn = hasSearch ? ",search_text" : "";
        long total = 0;
        long linkCount = 0;
        foreach (var collection in ModelCollections.Keys)
        {
            await using var sourceCommand = source.CreateCommand();
            await using var targetCommand = target.CreateCommand();
            sourceCommand.Transaction = sourceSnapshot; targetCommand.Transaction = targetSnapshot;
            // Both sides are ordered by ordinal, so rows are paired by position. Columns 0 to 3
            // are identity and revision, column 4 is the entity JSON, and column 5, when present,
            // is the search text.
            sourceCommand.CommandText = $"SELECT internal_id,element_id,ordinal,entity_revision,{EntityJsonExpression(source, "", true)}{searchColumn} FROM {QuoteIdentifier(collection)} ORDER BY ordinal;";
            targetCommand.CommandText = $"SELECT internal_id,element_id,ordinal,entity_revision,{EntityJsonExpression(target, "", true)}{searchColumn} FROM {QuoteIdentifier(collection)} ORDER BY ordinal;";
            await using var sourceReader = await sourceCommand.ExecuteReaderAsync(); await using var targetReader = await targetCommand.ExecuteReaderAsync();
            long rows = 0;
            while (await sourceReader.ReadAsync())
            {
                if (!await targetReader.ReadAsync()) throw new InvalidDataException("Missing target row in " + collection + ".");
                // Equals on the boxed values also compares their types, so a value stored as text
                // on one side and as an integer on the other counts as a change.
                for (var i=0;i<4;i++) if (!Equals(sourceReader.GetValue(i), targetReader.GetValue(i))) throw new InvalidDataException("Changed identity/revision in " + collection + ".");
                // The JSON is compared by meaning rather than as text, so differences in layout or
                // formatting alone do not fail.
                if (!JsonSemanticallyEqual(sourceReader.GetString(4), targetReader.GetString(4))) throw new InvalidDataException($"Changed attributes/geometry in {collection} at ordinal {sourceReader.GetInt64(2)}.");
                if (hasSearch)
                {
                    // For example, with independentImports a source value of "Via Roma" must
                    // appear in the target as "via roma".
                    var expected = independentImports ? sourceReader.GetString(5).ToLowerInvariant() : sourceReader.GetString(5);
                    if (expected != targetReader.GetString(5)) throw new InvalidDataException($"Changed search text in {collection} at ordinal {sourceReader.GetInt64(2)}.");
                }
                rows++;
            }
            // A target row left over after the source runs out also fails, so the row counts must
            // match exactly.
            if (await targetReader.ReadAsync()) throw new InvalidDataException("Unexpected target row in " + collection + ".");
            // The links row count is kept to place the last ordinal page in the workload below.
            if (collection == "links") linkCount = rows;
            total += rows;
            Console.WriteLine($"Verified {collection}: {rows:N0} complete rows");
        }
        // Each metadata table is paired with a column to order by, so rows line up by position
        // just as in the collections.
        foreach (var (table, order) in new[]{("project_state","singleton"),("sqlite_sequence","name"),("project_fields","ordinal"),("collection_catalog","ordinal"),("change_journal","sequence"),("collection_statistics","collection_name"),("spatial_entities","spatial_id"),("spatial_index","spatial_id")})
        {
            await using var sourceCommand = source.CreateCommand(); await using var targetCommand = target.CreateCommand();
            sourceCommand.Transaction = sourceSnapshot; targetCommand.Transaction = targetSnapshot;
            // Only these project_state columns are compared; for every other table, all columns
            // are compared.
            var columns = table == "project_state" ? "singleton,project_id,name,revision,created_utc,updated_utc" : "*";
            sourceCommand.CommandText = targetCommand.CommandText = $"SELECT {columns} FROM {QuoteIdentifier(table)} ORDER BY {QuoteIdentifier(order)};";
            await using var sourceReader = await sourceCommand.ExecuteReaderAsync(); await using var targetReader = await targetCommand.ExecuteReaderAsync();
            while (await sourceReader.ReadAsync())
            {
                if (!await targetReader.ReadAsync() || sourceReader.FieldCount != targetReader.FieldCount) throw new InvalidDataException("Metadata row mismatch in " + table + ".");
                // Without independentImports every column is compared. With it, only the two
                // import timestamps named here are skipped.
                for (var i=0;i<sourceReader.FieldCount;i++) if (!independentImports || !(table=="project_state" && sourceReader.GetName(i)=="updated_utc") && !(table=="change_journal" && sourceReader.GetName(i)=="created_utc")) if (!Equals(sourceReader.GetValue(i), targetReader.GetValue(i))) throw new InvalidDataException("Changed metadata in " + table + ".");
            }
            if (await targetReader.ReadAsync()) throw new InvalidDataException("Unexpected metadata in " + table + ".");
        }
        // Exercise DataTables searches with exact, mixed-case and punctuated
        // names; type filters use actual stored edge categories, and exact IDs
        // verify stable-ID table selection.
        var searches = new HashSet<string>(StringComparer.Ordinal) { "road", "name", "123", "via", "zzzz_missing", "A\"B", "STRAßE" };
        // The samples are taken from the target, and each one switches on an extra workload case
        // only when it is found.
        string? sampledName = null; string? sampledId = null; var sampledTypes = new List<string>();
        await using (var named = target.CreateCommand())
        {
            named.Transaction = targetSnapshot;
            // Takes up to 8 text names longer than two characters, in ordinal order. The first
            // becomes sampledName, and the first non-null element_id becomes sampledId.
            named.CommandText = "SELECT name,element_id FROM links WHERE typeof(name)='text' AND length(name)>2 ORDER BY ordinal LIMIT 8;";
            await using var names = await named.ExecuteReaderAsync();
            while (await names.ReadAsync())
            {
                sampledName ??= names.GetString(0);
                if (!names.IsDBNull(1)) sampledId ??= names.GetString(1);
                // The set uses ordinal comparison, so a sampled name equal to one of the fixed
                // terms is run only once.
                searches.Add(names.GetString(0));
            }
        }
        await using (var types = target.CreateCommand())
        {
            types.Transaction = targetSnapshot;
            // Picks the two most frequent ltyp values, with ties broken by value, and casts them
            // to text so they can be used as filter strings.
            types.CommandText = "SELECT CAST(ltyp AS TEXT) FROM links WHERE ltyp IS NOT NULL GROUP BY ltyp ORDER BY COUNT(*) DESC,ltyp LIMIT 2;";
            await using var reader = await types.ExecuteReaderAsync();
            while (await reader.ReadAsync()) sampledTypes.Add(reader.GetString(0));
        }
        string? broadestSearch = null; long broadestCount = 0;
        // Terms starting with "id:", ignoring case and leading spaces, are left out because the
        // instr count below only models text search; stable IDs are checked separately.
        foreach (var search in searches.Where(value => !value.TrimStart().StartsWith("id:", StringComparison.OrdinalIgnoreCase)))
        {
            await using var linksOracle = target.CreateCommand();
            linksOracle.Transaction = targetSnapshot;
            // The parameter is lowered in .NET and search_text is compared as stored, as the table
            // query and the page scans below do.
            linksOracle.CommandText = "SELECT count(*) FROM links WHERE instr(search_text,$search)>0;";
            linksOracle.Parameters.AddWithValue("$search", search.Trim().ToLowerInvariant());
            // This count is the expected RecordsFiltered value for the table query on the same
            // term.
            var expected = Convert.ToInt64(await linksOracle.ExecuteScalarAsync());
            // Uses a strict greater-than, so among terms with equal counts the first one
            // enumerated stays the broadest.
            if (expected > broadestCount) { broadestSearch = search; broadestCount = expected; }
            var queryTimer = Stopwatch.StartNew();
            var search1 = await QueryTableAsync(targetPath, new BrasaRixTableQuery("links",0,25,search,Array.Empty<BrasaRixTableColumnQuery>(),"name",false), 1, targetState.Revision);
            queryTimer.Stop();
            if (search1.RecordsFiltered != expected) throw new InvalidDataException($"Catalog search '{search}' returned {search1.RecordsFiltered} rows; complete scalar scan expects {expected}.");
            // The same command is reused with its $search parameter unchanged. The ordering puts
            // null names last, then sorts by name ignoring case, then by ordinal; for names "b",
            // NULL and "A" the expected order is A, b, NULL.
            linksOracle.CommandText = "SELECT ordinal FROM links AS entity WHERE instr(entity.search_text,$search)>0 ORDER BY (entity.name IS NULL),entity.name COLLATE NOCASE,entity.ordinal LIMIT 25;";
            var expectedOrdinals = new List<int>();
            await using (var ordinals = linksOracle.ExecuteReader())
                while (await ordinals.ReadAsync()) expectedOrdinals.Add(ordinals.GetInt32(0));
            // Each returned row carries its ordinal under "index", which is what is compared here.
            var actualOrdinals = search1.Data.EnumerateArray().Select(row => row.GetProperty("index").GetInt32()).ToArray();
            if (!expectedOrdinals.SequenceEqual(actualOrdinals)) throw new InvalidDataException("Catalog search page or ordering disagrees with the complete scalar scan.");
            Console.WriteLine($"Verified catalog search: {expected:N0} matches, {queryTimer.Elapsed.TotalMilliseconds:F2}ms");
        }
        // The deep page runs only when the broadest term matches more than one page of 25 rows.
        if (broadestSearch != null && broadestCount > 25)
        {
            // Start beyond the sorted title prefix for broad address terms,
            // forcing the deep exact-digest verification path. Searches whose
            // first matching title rows use another collation remain covered
            // by the relative-start cases above.
            var deepStart = (int)Math.Min(5_000, broadestCount - 25);
            var queryTimer = Stopwatch.StartNew();
            var deep = await QueryTableAsync(targetPath, new BrasaRixTableQuery("links",deepStart,25,broadestSearch,Array.Empty<BrasaRixTableColumnQuery>(),"name",false), 1, targetState.Revision);
            queryTimer.Stop();
            await using var oracle = target.CreateCommand();
            oracle.Transaction = targetSnapshot;
            oracle.CommandText = "SELECT ordinal FROM links AS entity WHERE instr(entity.search_text,$search)>0 ORDER BY (entity.name IS NULL),entity.name COLLATE NOCASE,entity.ordinal LIMIT 25 OFFSET $offset;";
            oracle.Parameters.AddWithValue("$search", broadestSearch.Trim().ToLowerInvariant());
            oracle.Parameters.AddWithValue("$offset", deepStart);
            var expected = new List<int>();
            await using (var reader = oracle.ExecuteReader())
                while (await reader.ReadAsync()) expected.Add(reader.GetInt32(0));
            var actual = deep.Data.EnumerateArray().Select(row => row.GetProperty("index").GetInt32()).ToArray();
            // Both the filtered count and the exact ordinal sequence of the page must match the
            // direct scan.
            if (deep.RecordsFiltered != broadestCount || !expected.SequenceEqual(actual)) throw new InvalidDataException("Deep catalog search page or ordering disagrees with the complete scalar scan.");
            Console.WriteLine($"Verified deep catalog search at {deepStart:N0}: {broadestCount:N0} matches, {queryTimer.Elapsed.TotalMilliseconds:F2}ms");
        }
        // These cases are not checked against SQL. Each one is run on both target and source and
        // must give the same page. For the last ordinal page, 1,000 links give a start of 975 and
        // 10 links give 0; the start is also capped at int.MaxValue.
        var workload = new List<(string Name, BrasaRixTableQuery Query)>
        {
            ("first ordinal page", new BrasaRixTableQuery("links", 0, 25, null, Array.Empty<BrasaRixTableColumnQuery>(), "index", false)),
            ("last ordinal page", new BrasaRixTableQuery("links", (int)Math.Min(int.MaxValue, Math.Max(0, linkCount - 25)), 25, null, Array.Empty<BrasaRixTableColumnQuery>(), "index", false)),
            ("name ascending", new BrasaRixTableQuery("links",0, 25, null,Array.Empty<BrasaRixTableColumnQuery>(),"name",false)),
            ("name descending", new BrasaRixTableQuery("links",0, 25, null,Array.Empty<BrasaRixTableColumnQuery>(),"name",true)),
            ("type ascending", new BrasaRixTableQuery("links",0, 25, null,Array.Empty<BrasaRixTableColumnQuery>(),"ltyp",false)),
            ("type descending", new BrasaRixTableQuery("links",0, 25, null,Array.Empty<BrasaRixTableColumnQuery>(),"ltyp",true))
        };
        if (sampledTypes.Count > 0)
        {
            // Only the most frequent sampled type is used here; both sampled types are used
            // together in the multiple-type case.
            workload.Add(("single type filter", new BrasaRixTableQuery("links", 0, 25, null,Array.Empty<BrasaRixTableColumnQuery>(),"index",false,new BrasaRixTableFixedFilter("ltyp",[sampledTypes[0]]))));
            workload.Add(("type filter and name sort", new BrasaRixTableQuery("links", 0, 25, null,Array.Empty<BrasaRixTableColumnQuery>(),"name",true,new BrasaRixTableFixedFilter("ltyp",[sampledTypes[0]]))));
        }
        if (sampledTypes.Count > 1) workload.Add(("multiple type filter", new BrasaRixTableQuery("links",0, 25,null,Array.Empty<BrasaRixTableColumnQuery>(),"index",false,new BrasaRixTableFixedFilter("ltyp",sampledTypes))));
        if (sampledName != null) workload.Add(("name column search", new BrasaRixTableQuery("links", 0, 25, null, [new BrasaRixTableColumnQuery("name", sampledName)],"name",false)));
        // Prefixing the sampled element_id with "id:" selects the row by stable ID instead of by
        // text search.
        if (sampledId != null) workload.Add(("exact stable ID", new BrasaRixTableQuery("links", 0, 25, "id:" + sampledId,Array.Empty<BrasaRixTableColumnQuery>(),"index",false)));
        var slowestMilliseconds = 0d; string? slowestName = null;
        foreach (var (search, query) in workload)
        {
            var queryTimer = Stopwatch.StartNew();
            // Only the target query is timed; the source query runs afterwards just to produce the
            // expected page.
            var targetPage = await QueryTableAsync(targetPath, query, 1, targetState.Revision);
            queryTimer.Stop();
            // The source is queried at its own revision, which equals the target's because the
            // states already matched.
            VerifyTablePageEqual(await QueryTableAsync(sourcePath, query, 1, sourceState.Revision), targetPage, search);
            if (queryTimer.Elapsed.TotalMilliseconds > slowestMilliseconds)
            {
                slowestMilliseconds = queryTimer.Elapsed.TotalMilliseconds; slowestName = search;
            }
            Console.WriteLine($"Verified catalog workload {search}: {targetPage.RecordsFiltered:N0} matches, {queryTimer.Elapsed.TotalMilliseconds:F2}ms");
        }
        if (sampledId != null)
        {
            // Reads the sampled entity from both projects by stable ID; if either read returns
            // null, or the two JSON values differ in meaning, verification fails.
            var sourceEntity = await ReadEntityAsync(sourcePath, "links", sampledId, sourceState.Revision);
            var all = await ReadEntityAsync(targetPath, "links", sampledId, targetState.Revision);
            if (sourceEntity is null || all is null || !JsonSemanticallyEqual(sourceEntity.Value.GetRawText(), all.Value.GetRawText())) throw new InvalidDataException("Stable-ID table selection changed the selected entity.");
            Console.WriteLine("Verified stable-ID table selection: " + sampledId);
        }
        Console.WriteLine($"Verified catalog workload: {workload.Count:N0} cases; slowest target query {slowestName}: {slowestMilliseconds:F2}ms");
        Console.WriteLine($"Verified complete rows: {total:N0}, {timer.Elapsed.TotalSeconds:F2}s");
    }

    /// <summary>
    /// Compares total count, filtered count and page data; the data is compared as JSON by meaning.
    /// The message reports both sides' counts as total/filtered, so a maintainer can see which
    /// count drifted.
    /// </summary>
    static void VerifyTablePageEqual(BrasaRixTableResult expected, BrasaRixTableResult actual, string scenario)
    {
        var dataEqual = JsonSemanticallyEqual(expected.Data.GetRawText(), actual.Data.GetRawText());
        if (expected.RecordsTotal != actual.RecordsTotal || expected.RecordsFiltered != actual.RecordsFiltered || !dataEqual)
            throw new InvalidDataException($"Catalog workload disagrees with the source for {scenario}: " +
                $"counts {expected.RecordsTotal}/{expected.RecordsFiltered} versus {actual.RecordsTotal}/{actual.RecordsFiltered}; " +
                $"data equal={dataEqual}.");
    }

    /// <summary>
    /// Runs on the thread pool. With selected null it returns row counts for every collection and
    /// no columns; with a collection name, it returns that collection alone together with its
    /// columns.
    /// </summary>
    internal static Task<object> ModelTableCatalogAsync(string path, string? selected, long revision) => Task.Run<object>(async () =>
    {
        // Checks the name against ModelCollections before the database is opened, and before the
        // name is placed into SQL through QuoteIdentifier.
        if (selected != null && !ModelCollections.ContainsKey(selected)) throw new ArgumentException("Unsupported table collection.");
        await using var db = OpenConnection(Path.Combine(ResolveProjectDirectory(path), DatabaseFileName), SqliteOpenMode.ReadOnly);
        await db.OpenAsync(); IsStructured(db);
        // The revision check and all reads below share this transaction.
        await using var transaction = db.BeginTransaction();
        // A caller holding an older revision is refused instead of being given a catalog from a
        // newer state.
        if ((await ReadStateAsync(db, CancellationToken.None, transaction)).Revision != revision) throw new InvalidOperationException("Project revision changed.");
        var tables = new List<object>();
        foreach (var name in selected is null ? ModelCollections.Keys : [selected])
        {
            await using var counter = db.CreateCommand();
            counter.Transaction = transaction;
            counter.CommandText = "SELECT entity_count FROM collection_statistics WHERE collection_name = $collection;";
            counter.Parameters.AddWithValue("$collection", name);
            // A collection with no statistics row yields null here, which Convert.ToInt64 turns
            // into 0.
            var count = Convert.ToInt64(await counter.ExecuteScalarAsync());
            var columns = new List<object>();
            var truncated = false;
            if (selected != null)
            {
                await using var command = db.CreateCommand();
                command.Transaction = transaction;
                // Scan every stored attribute object. Use nested scalar fields
                // such as "properties.subtype" when a catch-all geometry/Tag
                // object hides more specific top-level data fields.
                command.CommandText =
                    "WITH rows AS (SELECT " + EntityJsonExpression(db, "entity", false) + " AS value FROM " + QuoteIdentifier(name) + " AS entity),\n" +
                    "fields AS (SELECT field.key, field.type FROM rows, json_each(CASE WHEN json_type(rows.value, '$.properties') = 'object'\n" +
                    "  THEN json_extract(rows.value, '$.properties') ELSE rows.value END) AS field)\n" +
                    "SELECT key, group_concat(DISTINCT type) FROM fields GROUP BY key ORDER BY key LIMIT 257;";
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // The 257th key sets truncated and is not added, so at most 256 columns are
                    // returned.
                    if (columns.Count == 256) { truncated = true; break; }
                    var key = reader.GetString(0); if (key == "geometry") continue;
                    // For example, a stored type list of "integer,real" becomes the array
                    // ["integer","real"].
                    columns.Add(new
                    {
                        name = key,
                        // List every scalar type present in the dictionary.
                        // Preserving int+float columns prevents a derived
                        // metric from appearing integral because of its
                        // truncated first values.
                        type = reader.GetString(1).Split(',')
                    });
                }
            }
            // Collections that were not selected report an empty column list with truncated set to
            // false.
            tables.Add(new { table = name, rowCount = count, columns, truncated });
        }
        // The returned description is fixed: only "index" is listed as sortable, the page limit is
        // 200, and length and speed units are stated as text.
        return new { tables, sortableFields = new[]{"index"}, pageLimit=200, semanticSearch="All saved rows; top-level field names. Use dotted paths for nested scalar fields.", unitConventions=new{ length="length in metres", speed="speed in kilometres per hour" } };
    });
}

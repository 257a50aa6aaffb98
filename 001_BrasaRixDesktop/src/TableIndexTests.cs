/*
 * Runs the project store's table queries end to end against small JSON link models and throws
 * InvalidOperationException at the first mismatch. RunAsync builds a six-link project and records
 * the count and row JSON of every query in a fixed list. It then requires those same strings after
 * a save with deferred indexes, and again after explicit index preparation, so the fallback and
 * indexed paths must agree. Each query also passes through VerifyPagesAndFocusAsync, which
 * compares small pages and row location, with and without a BrasaRixTableFocusCache, against the
 * full result. SQLite query plans, typed-ID ordering and the cache's key boundaries are checked
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BrasaRix.Desktop;

namespace BrasaRix.Desktop;
internal static class TableIndexTests
{
    /// <summary>
    /// parentPath receives the project directories created here and by VerifyTypedIdsAsync. The
    /// model document is disposed in the finally block, so every element taken from it is used only
    /// inside the try.
    /// </summary>
    internal static async Task RunAsync(string parentPath)
    {
        // Six links built around name ordering: b and e differ only by case, f holds a number, c
        // has a null property name but a root-level name, and d has no name. By ltyp, a, b, d and
        // f are road and c and e are footway.
        var model = JsonDocument.Parse("{\"links\":[\r\n  {\"properties\":{\"id\":\"a\",\"name\":\"beta\",\"ltyp\":\"road\"}},\r\n  {\"properties\":{\"id\":\"b\",\"name\":\"Alpha\",\"ltyp\":\"road\"}},\r\n  {\"name\":\"fallback\",\"properties\":{\"id\":\"c\",\"name\":null,\"ltyp\":\"footway\"}},\r\n  {\"properties\":{\"id\":\"d\",\"ltyp\":\"road\"}},\r\n  {\"properties\":{\"id\":\"e\",\"name\":\"alpha\",\"ltyp\":\"footway\"}},\r\n  {\"properties\":{\"id\":\"f\",\"name\":7,\"ltyp\":\"road\"}}\r\n]}");
        try
        {
            var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(parentPath, "Table indexes"), "table-indexes", "Table indexes", model.RootElement);
            var queries = new List<BrasaRixTableQuery>();
            // Twelve sort queries, one for each direction, for sorting by name or ltyp, and for no
            // type filter, road only, or both types. An empty array becomes a null filter, and the
            // search here is an empty string rather than null.
            foreach (var descending in new[] { false, true })
                foreach (var column in new[] { "name", "ltyp" })
                    foreach (var filter in new[] { Array.Empty<string>(), ["road"], ["road", "footway"] })
                        queries.Add(new("links", 0, 25, "", Array.Empty<BrasaRixTableColumnQuery>(), column, descending, filter.Length == 0 ? null : new("ltyp", filter)));
            // Six more queries with null search: no order column with descending true, and index
            // ascending, each under no filter, road only, and a list naming road twice so
            // duplicate filter values are covered.
            foreach (var filter in new BrasaRixTableFixedFilter?[]
            {
                null, new("ltyp", ["road"]), new("ltyp", ["road","footway","road"])
            })
            {
                queries.Add(new("links", 0, 25, null, Array.Empty<BrasaRixTableColumnQuery>(), null, true, filter));
                queries.Add(new("links", 0, 25, null, Array.Empty<BrasaRixTableColumnQuery>(), "index", false, filter));
            }
            // Equals 18 here and marks the first of eight targeted queries. Later checks reach
            // them by this index, by queries[^4] and by TakeLast(3), so the order of the following
            // adds must not change.
            var columnSearchIndex = queries.Count;
            // Column search on name; after indexing it must return exactly b and e, the two case
            // variants of Alpha.
            queries.Add(new("links", 0, 25, null, [new("name", "alp")], "name"));
            // This query and the next put LIKE wildcard characters into a column search; both must
            // count five rows.
            queries.Add(new("links", 0, 25, null, [new("name", "%")], "name"));
            queries.Add(new("links", 0, 25, null, [new("name", "_")], "name"));
            queries.Add(new("links", 0, 25, "Alpha", Array.Empty<BrasaRixTableColumnQuery>(), "index"));
            // Three id: searches follow: lower-case b, which must find row b; upper-case B, which
            // must find nothing; and b under a footway-only filter, which excludes it because b is
            // a road.
            queries.Add(new("links", 0, 25, "id:b", Array.Empty<BrasaRixTableColumnQuery>(), "index"));
            queries.Add(new("links", 0, 25, "id:B", Array.Empty<BrasaRixTableColumnQuery>(), "index"));
            queries.Add(new("links", 0, 25, "id:b", Array.Empty<BrasaRixTableColumnQuery>(), "index", false, new("ltyp", ["footway"])));
            // An id search containing a quote and SQL text must match no rows, showing the id is
            // bound as a value.
            queries.Add(new("links", 0, 25, "id:b' OR 1=1--", Array.Empty<BrasaRixTableColumnQuery>(), "index"));

            // For each query, holds the filtered count and raw row JSON from the freshly created
            // project; both later passes compare against these strings verbatim.
            var before = new List<string>();
            var name = await BrasaRixProjectStore.QueryTableAsync(project.ProjectDirectory, queries[0], 1, project.Revision);
            // queries[0] is ascending name with no filter. The number 7 (f) comes first, Alpha (b)
            // precedes alpha (e) as a case-insensitive tie kept in insertion order, then beta (a),
            // then c through its root name, and d last with no name.
            if (!name.Data.EnumerateArray().Select(row => row.GetProperty("id").GetString()!).SequenceEqual(["f","b","e","a","c","d"]))
                throw new InvalidOperationException("Name ordering must preserve numeric classes, case-insensitive ties, root fallback and null-last semantics.");
            foreach (var query in queries)
            {
                var result = await BrasaRixProjectStore.QueryTableAsync(project.ProjectDirectory, query, 1, project.Revision);
                before.Add($"{result.RecordsFiltered}:{result.Data.GetRawText()}");
                await VerifyPagesAndFocusAsync(project.ProjectDirectory, project.Revision, query, result);
            }

            // Saves the same model again with mutable index creation deferred; the returned path,
            // directory and revision are used for the checks that follow.
            var deferred = await BrasaRixProjectStore.SaveModelAsync(project.ProjectDirectory, model.RootElement, project.Revision, deferMutableIndexes: true);
            using (var connection = new SqliteConnection($"Data Source={deferred.DatabasePath};Mode=ReadOnly;Pooling=False"))
            {
                connection.Open();
                using var pending = connection.CreateCommand();
                // Counts tables whose names match '%_search'; any such table would mean search
                // indexes were built during the deferred save.
                pending.CommandText = "SELECT COUNT(*) FROM sqlite_schema WHERE type='table' AND name LIKE '%_search';";
                if (Convert.ToInt32(pending.ExecuteScalar()) != 0)
                    throw new InvalidOperationException("Deferred desktop publication must not wait for search indexes.");
            }
            // While those tables are absent, every query must reproduce its recorded count and
            // JSON exactly and pass the same paging and focus checks.
            for (var index = 0; index < queries.Count; index++)
            {
                var result = await BrasaRixProjectStore.QueryTableAsync(deferred.ProjectDirectory, queries[index], 1, deferred.Revision);
                if (before[index] != $"{result.RecordsFiltered}:{result.Data.GetRawText()}")
                    throw new InvalidOperationException("Table queries must retain exact fallback semantics while search indexes are pending.");
                await VerifyPagesAndFocusAsync(deferred.ProjectDirectory, deferred.Revision, queries[index], result);
            }

            // Opened before index preparation and reused afterwards, so the row snapshots on both
            // sides come from one read-only connection; it also runs the plan checks below.
            using var db = new SqliteConnection($"Data Source={project.DatabasePath};Mode=ReadOnly;Pooling=False");
            db.Open();
            using (var fixture = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly))
            {
                fixture.Open();
                // A narrow box near 9 degrees east, and a box whose west edge 179 lies east of its
                // east edge -179, crossing the dateline; both must give the same plan shape.
                foreach (var region in new (double West, double East)[] { (9, 9.001), (179, -179) })
                {
                    using var command = BrasaRixProjectStore.CreateViewportCommand(
                        fixture,
                        "links",
                        new(region.West, 45, region.East, 45.001, ["links"], 1000),
                        1001);
                    // Prefixing EXPLAIN QUERY PLAN keeps the store's SQL and bound parameters but
                    // returns plan rows, whose detail text is in column index 3.
                    command.CommandText = "EXPLAIN QUERY PLAN " + command.CommandText;
                    using var reader = command.ExecuteReader();
                    var rtree = new List<string>();
                    while (reader.Read()) rtree.Add(reader.GetString(3));
                    // Exactly three plan rows are required: the first must use the spatial R-tree
                    // with the expected constraint string, and the second must look up rows by
                    // integer primary key, so the spatial filter runs before the join.
                    if (rtree.Count != 3 || !rtree[0].Contains("spatial VIRTUAL TABLE INDEX 2:") || !rtree[0].Contains("D3B2")
                        || !rtree[1].Contains("indexed USING INTEGER PRIMARY KEY"))
                        throw new InvalidOperationException("Viewport lookup must constrain the R-tree before joining collection identities, including dateline queries.");
                }
            }
            // Joins every row's json in ordinal order, so any rewrite of model rows by index
            // preparation changes this string.
            var snapshot = JsonSnapshot(db);
            // Builds the indexes that the deferred save left pending.
            await BrasaRixProjectStore.PrepareTableIndexesAsync(project.ProjectDirectory);
            // Repeated startup preparation must remain idempotent.
            await BrasaRixProjectStore.PrepareTableIndexesAsync(project.ProjectDirectory);
            // InspectAsync must still report the revision returned by the deferred save.
            if (JsonSnapshot(db) != snapshot || (await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory)).Revision != deferred.Revision)
                throw new InvalidOperationException("Index preparation must not change model rows or revision.");
            // Third pass, on the indexed database: results must equal the strings recorded on the
            // first pass.
            for (var index = 0; index < queries.Count; index++)
            {
                var result = await BrasaRixProjectStore.QueryTableAsync(project.ProjectDirectory, queries[index], 1, deferred.Revision);
                if (before[index] != $"{result.RecordsFiltered}:{result.Data.GetRawText()}")
                    throw new InvalidOperationException("Indexed ordering/filtering must preserve JSON compatibility semantics.");
                await VerifyPagesAndFocusAsync(project.ProjectDirectory, deferred.Revision, queries[index], result);
            }
            // Besides matching the recorded strings, the alp column search must give these
            // specific values: two rows, b then e.
            var columnSearch = await BrasaRixProjectStore.QueryTableAsync(project.ProjectDirectory, queries[columnSearchIndex], 1, deferred.Revision);
            if (columnSearch.RecordsFiltered != 2 || !columnSearch.Data.EnumerateArray().Select(row => row.GetProperty("id").GetString()!).SequenceEqual(["b","e"]))
                throw new InvalidOperationException("Column FTS candidates must preserve exact field-specific substring results and ordering.");
            // Takes the % and _ queries that follow the alp query. None of the fixture's names
            // contain these characters, so a literal match would find nothing, and a count of five
            // shows they act as wildcards.
            foreach (var wildcard in queries.Skip(columnSearchIndex + 1).Take(2))
                if ((await BrasaRixProjectStore.QueryTableAsync(project.ProjectDirectory, wildcard, 1, deferred.Revision)).RecordsFiltered != 5)
                    throw new InvalidOperationException("Column wildcard searches must preserve their established LIKE semantics.");
            // queries[^4] is the lower-case id:b search; only row b may match.
            var idSearch = await BrasaRixProjectStore.QueryTableAsync(project.ProjectDirectory, queries[^4], 1, deferred.Revision);
            if (idSearch.RecordsFiltered != 1 || idSearch.Data[0].GetProperty("id").GetString() != "b")
                throw new InvalidOperationException("Exact ID search must address canonical identity.");
            // The last three queries are upper-case B, b under the footway filter, and the quoted
            // text; each must match nothing.
            foreach (var query in queries.TakeLast(3))
                if ((await BrasaRixProjectStore.QueryTableAsync(project.ProjectDirectory, query, 1, deferred.Revision)).RecordsFiltered != 0)
                    throw new InvalidOperationException("Exact ID search must be case-sensitive, parameterized and respect layer membership.");
            // Start 1, length 3, index order, with road listed twice. The count stays 6 and the
            // rows are b, c, d: a is skipped and no row is repeated.
            var merged = await BrasaRixProjectStore.QueryTableAsync(project.ProjectDirectory, new("links", 1, 3, null, Array.Empty<BrasaRixTableColumnQuery>(), "index", false, new("ltyp", ["road", "footway", "road"])), 1, deferred.Revision);
            if (merged.RecordsFiltered != 6 || !merged.Data.EnumerateArray().Select(r => r.GetProperty("id").GetString()!).SequenceEqual(["b", "c", "d"]))
                throw new InvalidOperationException("Merged link-type paging must preserve natural order, offsets and set membership without duplicate rows.");
            // Descending natural order is f, e, d, c, b, a; skipping one and taking three gives e,
            // d, c.
            var descendingMerged = await BrasaRixProjectStore.QueryTableAsync(project.ProjectDirectory, new("links", 1, 3, null, Array.Empty<BrasaRixTableColumnQuery>(), "index", true, new("ltyp", ["road", "footway"])), 1, deferred.Revision);
            if (!descendingMerged.Data.EnumerateArray().Select(r => r.GetProperty("id").GetString()!).SequenceEqual(["e", "d", "c"]))
                throw new InvalidOperationException("Merged link-type paging must preserve descending natural order.");
            // For each of these four orderings, including a column search sorted by name
            // descending, every returned row's position must equal what LocateTableRowAsync
            // reports for its id.
            foreach (var query in new[]
                     {
                         new BrasaRixTableQuery("links", 0, 25, null, Array.Empty<BrasaRixTableColumnQuery>(), "index"),
                         new BrasaRixTableQuery("links", 0, 25, null, Array.Empty<BrasaRixTableColumnQuery>(), "index", true,
                             new BrasaRixTableFixedFilter("ltyp", ["road"])),
                         new BrasaRixTableQuery("links", 0, 25, null, Array.Empty<BrasaRixTableColumnQuery>(), "name"),
                         new BrasaRixTableQuery("links", 0, 25, null, [new("name", "alp")], "name", true)
                     })
            {
                var locatedRows = (await BrasaRixProjectStore.QueryTableAsync(project.ProjectDirectory, query, 1, deferred.Revision)).Data.EnumerateArray().ToArray();
                for (var position = 0; position < locatedRows.Length; position++)
                    if (await BrasaRixProjectStore.LocateTableRowAsync(project.ProjectDirectory, query, locatedRows[position].GetProperty("id").GetString()!, deferred.Revision) != position)
                        throw new InvalidOperationException("Stable-ID table location must match the active filter and ordering.");
            }
            // b is a road link, so under a footway-only filter its location must be null rather
            // than a position.
            if (null != await BrasaRixProjectStore.LocateTableRowAsync(project.ProjectDirectory, new BrasaRixTableQuery("links", 0, 25, null, Array.Empty<BrasaRixTableColumnQuery>(), "index", false, new("ltyp", ["footway"])), "b", deferred.Revision))
                throw new InvalidOperationException("Table location must not expose a row excluded by the active layer filter.");
            using (var command = db.CreateCommand())
            {
                // A hand-written form of multi-type paging: one ltyp branch per type yields
                // ordinals, which are unioned and paged by a large OFFSET, and only then joined
                // back to links for json.
                command.CommandText = """
                    EXPLAIN QUERY PLAN
                    WITH selected(ordinal) AS MATERIALIZED (
                      SELECT entity.ordinal FROM links AS entity WHERE entity.ltyp = 'road'
                      UNION ALL
                      SELECT entity.ordinal FROM links AS entity WHERE entity.ltyp = 'footway'
                      ORDER BY ordinal LIMIT 25 OFFSET 100000
                    )
                    SELECT entity.ordinal, entity.json
                    FROM selected
                    JOIN links AS entity ON entity.ordinal = selected.ordinal
                    ORDER BY selected.ordinal;
                    """;
                using var reader = command.ExecuteReader();
                var lines = new List<string>();
                while (reader.Read()) lines.Add(reader.GetString(3));
                // The plan must read the ltyp/ordinal index at least twice (once per branch),
                // materialize the CTE, and join back through the ordinal unique index.
                if (lines.Count(line => line.Contains("ix_links_ltyp_ordinal")) < 2
                    || !lines.Any(line => line.Contains("MATERIALIZE selected"))
                    || !lines.Any(line => line.Contains("ux_links_ordinal")))
                    throw new InvalidOperationException("Multi-type paging must materialize only selected ordinals before reconstructing entity JSON.");
            }
            // For name and ltyp in both directions, the null-last, case-insensitive,
            // ordinal-tiebroken ORDER BY must be served by an index whose name starts with the
            // given prefix.
            foreach (var field in new[] { ("name", "ix_links_name_"), ("ltyp", "ix_links_ltyp_") })
                foreach (var direction in new[] { "ASC", "DESC" })
                {
                    using var command = db.CreateCommand();
                    var expression = "entity." + field.Item1;
                    // (expr IS NULL) yields 0 or 1 and sorts ascending, so non-null values come
                    // before nulls in either direction, matching the null-last order checked
                    // earlier.
                    command.CommandText = $"EXPLAIN QUERY PLAN SELECT entity.json FROM links AS entity ORDER BY ({expression} IS NULL), {expression} COLLATE NOCASE {direction}, entity.ordinal LIMIT 25;";
                    using var reader = command.ExecuteReader();
                    var lines = new List<string>();
                    while (reader.Read()) lines.Add(reader.GetString(3));
                    // A TEMP B-TREE step would mean SQLite sorts the rows itself instead of
                    // reading them in index order.
                    if (!lines.Any(line => line.Contains(field.Item2)) || lines.Any(line => line.Contains("TEMP B-TREE")))
                        throw new InvalidOperationException(field.Item1 + " sorting must use its matching native index without a temporary sort.");
                }
            // Both remaining checks use their own project or cache and do not depend on the state
            // above.
            await VerifyTypedIdsAsync(parentPath);
            VerifyFocusCacheBoundaries();
        }
        finally { model.Dispose(); }
    }

    /// <summary>
    /// Compares every two-row page of query against slices of full, then checks LocateTableRowAsync
    /// against positions in full. full must be the complete filtered result; that holds for the
    /// callers here because each asks for 25 rows and the fixture has six.
    /// </summary>
    private static async Task VerifyPagesAndFocusAsync(string projectPath, long revision, BrasaRixTableQuery query, BrasaRixTableResult full)
    {
        // Filled first by the full query, then reused for every warm page, focus lookup and anchor
        // page below.
        var cache = new BrasaRixTableFocusCache();
        await BrasaRixProjectStore.QueryTableAsync(projectPath, query, 1, revision, cache: cache);
        // Starts run from 0 to RecordsFiltered+1 and back down; with six rows that is 0 to 7
        // twice, so the last two starts give empty pages, and the downward sweep uses a cache that
        // has already seen higher offsets.
        foreach (var start in Enumerable.Range(0, (int)full.RecordsFiltered + 2).Concat(Enumerable.Range(0, (int)full.RecordsFiltered + 2).Reverse()))
            // Alternate cold and warm caches; both must be pure equivalents of
            // unbounded OFFSET/LIMIT for every offset, including empty pages.
            foreach (var pageCache in new BrasaRixTableFocusCache?[] { null, cache })
            {
                var page = await BrasaRixProjectStore.QueryTableAsync(
                    projectPath,
                    query with { Start = start, Length = 2 },
                    2,
                    revision,
                    cache: pageCache);
                // The expected page is a Skip/Take slice of full and is empty for a start past the
                // end; RecordsTotal and RecordsFiltered must still equal full's.
                var expected = full.Data.EnumerateArray().Skip(start).Take(2).Select(row => row.GetRawText());
                if (page.RecordsTotal != full.RecordsTotal || page.RecordsFiltered != full.RecordsFiltered
                    || !page.Data.EnumerateArray().Select(row => row.GetRawText()).SequenceEqual(expected))
                    throw new InvalidOperationException("Filtered/materialized paging must preserve counts, offsets and empty pages.");
            }

        // A collision-free ID set exercises focus inclusion, exclusion and a
        // not-found ID against the uncached scan.
        foreach (var id in new[] { "a", "f", "b", "e", "c", "d", "absent", "a" })
        {
            // Position of id in full, or null when the id is absent or filtered out;
            // SingleOrDefault relies on the fixture's ids being unique.
            var expectedPosition = full.Data.EnumerateArray().Select((row, position) => (row, position))
                .Where(item => item.row.GetProperty("id").GetString() == id).Select(item => (long?)item.position)
                .SingleOrDefault();
            foreach (var focusCache in new BrasaRixTableFocusCache?[] { null, cache })
            {
                var found = await BrasaRixProjectStore.LocateTableRowAsync(
                    projectPath,
                    query with { Start = 0, Length = 1 },
                    id,
                    revision,
                    cache: focusCache);
                if (found != expectedPosition)
                    throw new InvalidOperationException("Cached and uncached focus must match filtered/sorted page positions, including excluded and absent IDs.");
            }
            // Anchor paging applies only to ids that appear in the result.
            if (expectedPosition is not {} position)
                continue;
            // The page starts one row before the located row, clamped at zero: position 0 gives
            // start 0, and position 3 gives start 2.
            var before = (int)Math.Max(0, position - 1);
            var page = await BrasaRixProjectStore.QueryTableAsync(projectPath, query with { Start = before, Length = 2 }, 3, revision, cache: cache);
            if (!page.Data.EnumerateArray().Select(row => row.GetRawText())
                .SequenceEqual(full.Data.EnumerateArray().Skip(before).Take(2).Select(row => row.GetRawText())))
                throw new InvalidOperationException("Anchor paging around a located row must match uncached results.");
        }
    }

    /// <summary>
    /// Builds a nine-link project whose property ids mix a number, numeric-looking text, two case
    /// variants, booleans and nulls. It then checks the id sort in both directions and that each
    /// non-null id locates at its sorted position.
    /// </summary>
    private static async Task VerifyTypedIdsAsync(string parentPath)
    {
        // Equal SQLite comparison classes are ordered by typed JSON value,
        // while text/null keep their established ascending embedded-null-last
        // order. The distinct string case is a stable tie, not an id alias.
        using var model = JsonDocument.Parse("{\"links\":[\r\n  {\"properties\":{\"id\":9}}, {\"properties\":{\"id\":\"12\"}},\r\n  {\"properties\":{\"id\":\"Alpha\"}}, {\"properties\":{\"id\":\"alpha\"}},\r\n  {\"properties\":{\"id\":true}}, {\"properties\":{\"id\":false}},\r\n  {\"id\":\"fallback\",\"properties\":{\"id\":null}}, {\"properties\":{}},\r\n  {\"properties\":{\"id\":null}}\r\n]}");
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(parentPath, "Typed ID ordering"), "typed-ids", "Typed ID ordering", model.RootElement);
        foreach (var descending in new[] { false, true })
        {
            var query = new BrasaRixTableQuery("links", 0, 25, null, Array.Empty<BrasaRixTableColumnQuery>(), "id", descending);
            var result = await BrasaRixProjectStore.QueryTableAsync(project.ProjectDirectory, query, 1, project.Revision);
            // Ascending order is false(5), true(4), 9(0), then the texts "12"(1), Alpha(2),
            // alpha(3) and the root fallback(6), then the null or missing ids 7 and 8. Descending
            // reverses the non-null part but keeps Alpha before alpha, and keeps 7 and 8 last.
            int[] expected = descending ? [6,2,3,1,0,4,5,7,8] : [5,4,0,1,2,3,6,7,8];
            if (!result.Data.EnumerateArray().Select(row => row.GetProperty("index").GetInt32()).SequenceEqual(expected))
                throw new InvalidOperationException("ID ordering must retain JSON numeric/boolean/string classes, case ties, null-last and root fallback; canonical text identity is not the sort key.");
            // Each returned identity remains addressable by its exact bound key.
            foreach (var id in new[] { "9", "12", "Alpha", "alpha", "true", "false" })
            {
                // Maps each text key to the row holding it: "true" and "false" must find the
                // boolean ids and "9" the number, so lookup goes through text identity. The
                // default arm covers "false".
                var ordinal = id switch { "9" => 0, "12" => 1, "Alpha" => 2, "alpha" => 3, "true" => 4, _ => 5 };
                var located = await BrasaRixProjectStore.LocateTableRowAsync(project.ProjectDirectory, query, id, project.Revision);
                // For example, ascending, "9" is ordinal 0 at position 2; descending, it is at
                // position 4.
                if (located != Array.IndexOf(expected, ordinal))
                    throw new InvalidOperationException("Typed-ID rank must retain SQLite comparison classes and stable case-insensitive ties.");
            }
        }
    }

    /// <summary>
    /// Tests BrasaRixTableFocusCache alone, with no database: natural anchors and complete results
    /// must be keyed by project name, revision and every query field except Start and Length.
    /// </summary>
    private static void VerifyFocusCacheBoundaries()
    {
        var cache = new BrasaRixTableFocusCache();
        var query = new BrasaRixTableQuery("links", 0, 25, null, Array.Empty<BrasaRixTableColumnQuery>(), "index", false,
            new BrasaRixTableFixedFilter("ltyp", ["road"]));
        // Stores ordinal 42 with rank 7 for the road-filtered natural-order query; the lookup
        // below changes only Start and Length and must get both values back.
        cache.RememberNaturalAnchor("project", 1, query, 42, 7);
        if (!cache.TryGetNaturalAnchor("project", 1, query with { Start = 6, Length = 2 }, out var ordinal, out var rank)
            || ordinal != 42 || rank != 7)
            throw new InvalidOperationException("Natural anchor must retain ordinal and rank independently of page bounds.");
        // Each variant changes one query field (search, direction, order column, collection,
        // filter or column searches), and none may hit the anchor.
        foreach (var changed in new[] { query with { Search = "alpha" }, query with { OrderDescending = true }, query with { OrderColumn = "name" },
                     query with { Collection = "nodes" }, query with { FixedFilter = null }, query with { Columns = [new("name", "a")] } })
            if (cache.TryGetNaturalAnchor("project", 1, changed, out _, out _))
                throw new InvalidOperationException("Natural anchor leaked across query identities.");
        if (cache.TryGetNaturalAnchor("other", 1, query, out _, out _) || cache.TryGetNaturalAnchor("project", 2, query, out _, out _))
            throw new InvalidOperationException("Natural anchor leaked across project/revision boundaries.");

        var searched = new BrasaRixTableQuery("links", 0, 25, "alpha", Array.Empty<BrasaRixTableColumnQuery>(), "name", false,
            new BrasaRixTableFixedFilter("ltyp", ["road"]));
        // A two-row complete result whose rows carry index 9 and then 2.
        using var complete = JsonDocument.Parse("[{\"index\":9},{\"index\":2}]");
        cache.Remember("project", 1, searched, 2, complete.RootElement);
        // TryLocate takes a row's index. Index 2 sits at position 1 despite Start 100, and index 8
        // is missing from a remembered complete result, so it succeeds as an exclusion with a null
        // position rather than a miss.
        if (!cache.TryLocate("project", 1, searched with { Start = 100, Length = 1 }, 2, out var located) || located != 1
            || !cache.TryLocate("project", 1, searched, 8, out var excluded) || excluded != null)
            throw new InvalidOperationException("Complete-result cache must ignore page bounds but retain exact global positions and exclusions.");
        foreach (var changed in new[] { searched with { Search = "beta" }, searched with { OrderDescending = true }, searched with { OrderColumn = "id" },
                     searched with { Collection = "nodes" }, searched with { FixedFilter = null }, searched with { Columns = [new("name", "a")] } })
            if (cache.TryLocate("project", 1, changed, 2, out _))
                throw new InvalidOperationException("Focus cache leaked across query identities.");
        if (cache.TryLocate("other-project", 1, searched, 2, out _) || cache.TryLocate("project", 2, searched, 2, out _))
            throw new InvalidOperationException("Focus cache leaked across project/revision boundaries.");

        var bounded = new BrasaRixTableFocusCache();
        // Four Remember calls that must not be cached: total 3 for a two-row array, a page
        // starting at 1, no search text, and a total of 1001. A fresh cache keeps earlier entries
        // from answering these lookups.
        foreach (var (incomplete, total) in new[] { (searched, 3L), (searched with { Start = 1 }, 2L), (searched with { Search = null }, 2L), (searched, 1001L) })
        {
            bounded.Remember("project", 1, incomplete, total, complete.RootElement);
            if (bounded.TryLocate("project", 1, incomplete, 2, out _))
                throw new InvalidOperationException("Partial, unfiltered and oversized results must not enter the bounded focus cache.");
        }
    }

    /// <summary>
    /// Reads the model rows' json through the given connection, newline-joined in ordinal order, as
    /// one string for equality checks.
    /// </summary>
    private static string JsonSnapshot(SqliteConnection db)
    {
        using var command = db.CreateCommand();
        command.CommandText = "SELECT group_concat(json, char(10)) FROM (SELECT json FROM links ORDER BY ordinal);";
        return (string)command.ExecuteScalar()!;
    }
}

/*
 * Imports a staged OSM extract into the project database in three phases. First, one transaction
 * checks the project revision, merges the road-type catalog, drops the identity and derived
 * indexes, and empties the nodes, links, signals and stops collections along with their spatial
 * rows. Next, split nodes from the compact node index and ways from the stage database stream
 * through one writer per collection, committing every 250000 written rows and collecting link arcs
 * that touch turn-restriction via nodes. Finally, a last transaction writes turn restrictions,
 * rebuilds indexes and statistics, and advances the revision with a change-journal entry.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    private static async Task ImportStreamingOsmPbfCoreAsync(
        string databasePath,
        string stagePath,
        StagedOsm staged,
        IReadOnlyDictionary<string, JsonElement> osmRoadCatalog,
        string? studyCountry,
        long expectedRevision,
        Action<string, string, long?, long?> report,
        CancellationToken cancellationToken)
    {
        await using SqliteConnection connection = OpenConnection(databasePath, SqliteOpenMode.ReadWrite);
        await connection.OpenAsync(cancellationToken);
        string journalMode = (string)await ExecuteScalarAsync(connection, "PRAGMA journal_mode=OFF;", cancellationToken);
        if (!"off".Equals(journalMode, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The private OSM database build could not disable its journal.");
        // A negative cache_size is in KiB, so -131072 is 128 MiB, the figure quoted in the
        // progress message; EXCLUSIVE locking holds the file lock for the whole import.
        await ExecuteNonQueryAsync(connection, "PRAGMA synchronous=OFF; PRAGMA cache_size=-131072; PRAGMA temp_store=MEMORY; PRAGMA threads=0; PRAGMA locking_mode=EXCLUSIVE;", cancellationToken);
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT json_extract(json, '$.study_area.country') FROM project_fields WHERE name='infos';";
            // The stored study-area country is queried only when the caller passed none; a missing
            // or non-text value leaves it null.
            studyCountry ??= command.ExecuteScalar() as string;
        }
        ProjectState current;
        Dictionary<string, OsmRoadType> roadTypes;
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            // The revision is compared before anything is written, so an import prepared against
            // an older project state stops without touching the collections.
            current = await ReadStateAsync(connection, cancellationToken, transaction);
            if (current.Revision != expectedRevision)
                throw new InvalidOperationException($"The project changed from revision {expectedRevision} to {current.Revision}. Reload it before importing.");
            UpsertOsmRoadTypeCatalog(connection, transaction, osmRoadCatalog);
            // The ltyps statistic is rebuilt only when the catalog supplied entries.
            if (osmRoadCatalog.Count > 0)
                await RebuildCollectionStatisticAsync(connection, transaction, "ltyps", cancellationToken);
            // Road types are read back after the upsert, so the map holds both existing and newly
            // merged entries.
            roadTypes = ReadOsmRoadTypes(connection, transaction);
            report("writing", "Preparing native OSM collections (128 MiB private SQLite cache)", 0, staged.Links);
            // Indexes are dropped before the bulk insert so they are not maintained row by row;
            // the two identity indexes are recreated after the write phase.
            await DropStructuredDerivedIndexesAsync(connection, transaction, cancellationToken);
            foreach (string name in new[] { "nodes", "links", "signals", "stops" })
            {
                await ExecuteNonQueryAsync(connection, transaction, $"DROP INDEX IF EXISTS {QuoteIdentifier("ux_" + name + "_element_id")}; " +
                    $"DROP INDEX IF EXISTS {QuoteIdentifier("ux_" + name + "_ordinal")};", cancellationToken);
                // Spatial index rows are deleted before spatial_entities because the subquery
                // finds them through that table.
                await ExecuteNonQueryAsync(connection, transaction, $"DELETE FROM spatial_index WHERE spatial_id IN " +
                    $"(SELECT spatial_id FROM spatial_entities WHERE collection_name='{name}'); " +
                    $"DELETE FROM spatial_entities WHERE collection_name='{name}'; DELETE FROM {QuoteIdentifier(name)};"
                    , cancellationToken);
                await EnsureCollectionCatalogEntryAsync(connection, transaction, name, cancellationToken);
            }
            transaction.Commit();
        }
        using SqliteConnection stageConnection = OpenConnection(stagePath, SqliteOpenMode.ReadOnly);
        stageConnection.Open();
        CompactOsmNodeIndex nodeData = staged.NodeData;
        // Only node members with role via are collected; link arcs are later kept only when one of
        // their ends is in this set.
        HashSet<long> turnViaIds = staged.Restrictions
            .SelectMany(relation => relation.Members)
            .Where(member => member.Role == "via" && member.Type == "node")
            .Select(member => member.Reference)
            .ToHashSet();
        List<OsmTurnArc> turnArcs = [];
        // Column positions are resolved once so every link row can read tail and head by index.
        int tailField = Array.IndexOf(BrasaRixRowCodec.Fields, "tail");
        int headField = Array.IndexOf(BrasaRixRowCodec.Fields, "head");
        SqliteTransaction batch = connection.BeginTransaction();
        Dictionary<string, OsmCollectionWriter> writers = new(StringComparer.Ordinal);
        long written = 0;
        // Threshold on the running written count; each batch commit moves it 250000 rows past the
        // count at that moment.
        long nextBatch = 250000;
        // Writers are paused before the commit and resumed after the new transaction begins, since
        // the transaction they wrote under is committed and disposed in between. Example: if
        // written reaches 250002, the batch commits and nextBatch becomes 500002.
        void CommitBatch(string message, long done, long total)
        {
            report("writing", message, done, total);
            foreach (var writer in writers.Values)
                writer.BreakTransactionForLargeWrite();
            batch.Commit();
            batch.Dispose();
            batch = connection.BeginTransaction();
            foreach (var writer in writers.Values)
                writer.ResumeTransactionAfterLargeWrite();
            nextBatch = written + 250000;
        }
        try
        {
            // Writers are created inside the try so the finally block disposes whichever ones
            // exist if construction or writing fails.
            foreach (string name in new[] { "nodes", "links", "signals", "stops" })
                writers[name] = new OsmCollectionWriter(connection, name);
            long scanned = 0;
            foreach ((long position, OsmNodeData osmNode) in nodeData.EnumerateAvailable())
            {
                cancellationToken.ThrowIfCancellationRequested();
                scanned++;
                // Progress is reported once per 100000 scanned nodes, counting skipped nodes as
                // well.
                if (scanned % 100000 == 0)
                    report("writing-nodes", "Scanning and writing native OSM nodes", scanned, nodeData.AvailableCount);
                // Only split nodes become network nodes; signals and stops are drawn from those
                // same nodes.
                if (!IsSplitNode(osmNode))
                    continue;
                Dictionary<string, string> nodeTags = DeserializeTags(osmNode.TagsJson);
                // The node position in invariant text is the row key, and the bounding box
                // collapses to the single point.
                writers["nodes"].Insert(position.ToString(CultureInfo.InvariantCulture), BuildPointRow(position, osmNode, nodeTags), osmNode.Longitude, osmNode.Latitude, osmNode.Longitude, osmNode.Latitude);
                written++;
                if (nodeTags.GetValueOrDefault("highway") == "traffic_signals")
                {
                    writers["signals"].Insert(position.ToString(CultureInfo.InvariantCulture), BuildPointRow(position, osmNode, nodeTags), osmNode.Longitude, osmNode.Latitude, osmNode.Longitude, osmNode.Latitude);
                    written++;
                }
                if (nodeTags.GetValueOrDefault("highway") == "bus_stop")
                {
                    writers["stops"].Insert(position.ToString(CultureInfo.InvariantCulture), BuildPointRow(position, osmNode, nodeTags), osmNode.Longitude, osmNode.Latitude, osmNode.Longitude, osmNode.Latitude);
                    written++;
                }
                // The threshold is tested once per node, so a batch can overshoot it by up to
                // three rows.
                if (written >= nextBatch)
                    CommitBatch("Saving a private OSM node batch", scanned, nodeData.AvailableCount);
            }
            report("writing-nodes", "Native OSM nodes ready", scanned, nodeData.AvailableCount);
            // Timings are summed over all writers, so they total work across collections.
            report("node-write-timing", FormattableString.Invariant($"Native node SQL writes completed: data {writers.Values.Sum(writer => writer.DataSeconds):F2}s; spatial {writers.Values.Sum(writer => writer.SpatialSeconds):F2}s; combined {writers.Values.Sum(writer => writer.CombinedSeconds):F2}s"), scanned, nodeData.AvailableCount);
            using SqliteCommand ways = stageConnection.CreateCommand();
            // Ways are read in id order, so links are written in a fixed order from run to run.
            ways.CommandText = "SELECT id,tags,refs FROM ways ORDER BY id;";
            using SqliteDataReader wayReader = ways.ExecuteReader();
            long nextLinkReport = 10000;
            // Link progress is reported only when this way added links and the count has passed
            // the next 10000 mark; the batch check covers every row kind a way produced.
            void AfterWay(long linksBefore)
            {
                long links = writers["links"].Count;
                if (links > linksBefore && links >= nextLinkReport)
                {
                    report("writing-links", "Writing native OSM links", links, staged.Links);
                    nextLinkReport = links + 10000;
                }
                if (written >= nextBatch)
                    CommitBatch("Saving a private OSM link batch", links, staged.Links);
            }
            while (wayReader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                long wayId = wayReader.GetInt64(0);
                string tagsJson = wayReader.GetString(1);
                // References are delta-decoded, and those without coordinates are dropped before
                // the way is written.
                long[] refs = [.. OsmPbfReader.DecodeReferenceDeltas((byte[])wayReader[2]).Where(nodeData.HasCoordinates)];
                long before = writers["links"].Count;
                // WriteOsmWay hands each row it produces to this callback, and the table name
                // selects the writer.
                WriteOsmWay(wayId, JsonSerializer.Deserialize<Dictionary<string, string>>(tagsJson)!, refs, nodeData, roadTypes, studyCountry, (tableName, row, minX, minY, maxX, maxY) =>
                {
                    writers[tableName].Insert(row.Cells[row.Fields.IndexOf("id")], row, minX, minY, maxX, maxY);
                    written++;
                    if (tableName == "links")
                    {
                        // Tail and head are parsed as invariant integers; an arc is recorded only
                        // when either end is a via node, which keeps the arc list small.
                        long tail = Convert.ToInt64(row.Cells[tailField], CultureInfo.InvariantCulture);
                        long head = Convert.ToInt64(row.Cells[headField], CultureInfo.InvariantCulture);
                        if (turnViaIds.Contains(tail) || turnViaIds.Contains(head))
                            turnArcs.Add(new OsmTurnArc(wayId, tail, head));
                    }
                });
                AfterWay(before);
            }

            // This commit flushes the rows written since the last batch commit.
            batch.Commit();
            report("write-timing", FormattableString.Invariant($"Native SQL writes completed: data {writers.Values.Sum(writer => writer.DataSeconds):F2}s; spatial {writers.Values.Sum(writer => writer.SpatialSeconds):F2}s; combined {writers.Values.Sum(writer => writer.CombinedSeconds):F2}s"), written, written);
        }
        finally
        {
            // Writers and the current batch are disposed on every exit, including cancellation and
            // failure.
            foreach (var writer in writers.Values)
                writer.Dispose();
            batch.Dispose();
        }
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            // Restrictions are resolved against the collected arcs; relations that cannot be
            // matched are written as unresolved rather than dropped.
            var (turnRows, unresolved) = ConvertOsmTurnRestrictions(staged.Restrictions, turnArcs);
            await WriteOsmTurnCollectionsAsync(connection, transaction, turnRows, unresolved, cancellationToken);
            report("turn-restrictions", $"OSM turns: {turnRows.Count} mapped rules; {unresolved.Count} unresolved relations", turnRows.Count, default(long?));

            foreach (string name in new[] { "nodes", "links", "signals", "stops" })
            {
                report("identity-indexes", "Building native identity indexes for " + name, 0, default(long?));
                // Index creation runs after all rows exist, so duplicate element ids or ordinals
                // surface here as an error. The element_id index is partial and ignores nulls.
                await ExecuteNonQueryAsync(connection, transaction, $"CREATE UNIQUE INDEX {QuoteIdentifier("ux_" + name + "_element_id")} ON {QuoteIdentifier(name)}(element_id) WHERE element_id IS NOT NULL; " +
                    $"CREATE UNIQUE INDEX {QuoteIdentifier("ux_" + name + "_ordinal")} ON {QuoteIdentifier(name)}(ordinal);", cancellationToken);
                report("statistics", "Updating native statistics for " + name, 0, default(long?));
                await RebuildCollectionStatisticAsync(connection, transaction, name, cancellationToken);
            }
            report("indexing", "Building native navigation indexes", staged.Links, staged.Links);
            await BuildStructuredNavigationIndexesAsync(connection, transaction, cancellationToken, (step, done, total) => report(step, "Native navigation indexes", done, total));
            // A checked increment throws on overflow instead of wrapping to a negative revision.
            long revision = checked(current.Revision + 1);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            string updatedUtc = now.ToString("O", CultureInfo.InvariantCulture);
            // The revision bump and its journal entry share the transaction with the index builds,
            // so they commit together.
            await ExecuteNonQueryAsync(connection, transaction, $"UPDATE project_state SET revision={revision},updated_utc={QuoteSql(updatedUtc)} WHERE singleton=1; " +
                $"INSERT INTO change_journal(revision,operation,created_utc) VALUES({revision},'import_osm_pbf_native',{QuoteSql(updatedUtc)});", cancellationToken);
            report("committing", "Committing the private native OSM build", staged.Links, staged.Links);
            transaction.Commit();
        }
    }
}

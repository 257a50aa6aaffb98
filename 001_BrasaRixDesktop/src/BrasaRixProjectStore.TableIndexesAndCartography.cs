/*
 * Builds sort indexes for the links table and a cached, spatially indexed copy of large building
 * layers. PrepareTableIndexesAsync either delegates to the structured index builder inside one
 * transaction or adds plain indexes on the links table. PrepareBuildingCartographyAsync lets one
 * preparation run at a time through BuildingPreparation and turns I/O, permission and SQLite
 * errors into a null result. BuildBuildingCartography checks the requested revision and the layer
 * size, and reuses a cache file whose name holds a content stamp. Otherwise it writes a new cache
 * file to a temporary path, moves it into place, and then removes cache files from older
 * assignment revisions.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    internal static async Task PrepareTableIndexesAsync(string projectPath)
    {
        var identity = await InspectAsync(projectPath, default);
        await using var connection = OpenConnection(identity.DatabasePath, SqliteOpenMode.ReadWrite);
        await connection.OpenAsync();
        if (IsStructured(connection))
        {
            using var transaction = connection.BeginTransaction();
            await BuildStructuredIndexesAsync(connection, transaction, CancellationToken.None, false, false);
            await transaction.CommitAsync(default);
            return;
        }
        foreach (var field in new[] { "name", "ltyp" })
        {
            // The index is declared on links directly, so the "entity." prefix used by table
            // queries is stripped to leave a bare column expression.
            var column = IndexedTableColumnExpression(field).Replace("entity.", "", StringComparison.Ordinal);
            foreach (var direction in new[] { "ASC", "DESC" })
            {
                await using var command = connection.CreateCommand();
                command.CommandTimeout = 0;
                // The leading (column IS NULL) key is always ascending, so non-null values come
                // before nulls in both directions; ordinal breaks ties so each sort order is
                // stable.
                command.CommandText = $"CREATE INDEX IF NOT EXISTS ix_links_table_{field}_{direction.ToLowerInvariant()} " +
                    $"ON links (({column} IS NULL), {column} COLLATE NOCASE {direction}, ordinal);";
                await command.ExecuteNonQueryAsync();
            }
            if (field == "ltyp")
            {
                // Link types are also filtered by membership, not only sorted.
                await using var membership = connection.CreateCommand();
                membership.CommandTimeout = 0;
                membership.CommandText = "CREATE INDEX IF NOT EXISTS ix_links_table_ltyp_membership ON links (" + column + ", ordinal);";
                await membership.ExecuteNonQueryAsync();
            }
            Console.WriteLine("Prepared links table indexes: " + field);
        }
    }

    static async Task<string?> PrepareBuildingCartographyAsync(string directory, long revision, CancellationToken stop)
    {
        // The wait sits outside the try block, so a cancelled wait throws without calling Release
        // for a slot it never took.
        await BuildingPreparation.WaitAsync(stop);
        try
        {
            return BuildBuildingCartography(directory, revision, stop);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException)
        {
            Trace.TraceWarning("Building cartography unavailable: {0}", exception.Message);
            return null;
        }
        finally
        {
            BuildingPreparation.Release();
        }
    }

    static string? BuildBuildingCartography(string directory, long revision, CancellationToken stop)
    {
        using var source = OpenConnection(Path.Combine(directory, DatabaseFileName), SqliteOpenMode.ReadOnly);
        source.Open();
        var entityJson = EntityJsonExpression(source, "b", true);
        // Running the revision check, the statistics query and the building scan in one read
        // transaction keeps them on a single consistent view of the database.
        using var transaction = source.BeginTransaction(deferred: true);
        using var query = source.CreateCommand();
        query.Transaction = transaction;
        query.CommandText = "SELECT revision FROM project_state WHERE singleton=1";
        // A revision other than the one requested means the project has moved on, so no map is
        // built for this request.
        if (Convert.ToInt64(query.ExecuteScalar()) != revision)
            return null;
        // Small building layers are drawn directly; only large ones get a prepared map.
        query.CommandText = "SELECT spatial_entity_count FROM collection_statistics WHERE collection_name='buildings'";
        if (Convert.ToInt64(query.ExecuteScalar()) < 10000L)
            return null;
        var assignmentRevision = AssignmentRevisions.Read(source, revision, transaction).First;
        query.CommandText = "SELECT project_id || '/' || created_utc || '/' || COALESCE((SELECT MAX(created_utc) FROM change_journal WHERE revision=$r),'') FROM project_state WHERE singleton=1";
        query.Parameters.AddWithValue("$r", assignmentRevision);
        // The stamp is the first 20 hex characters (10 bytes) of the SHA-256 of project id,
        // creation time and the latest journal time for the assignment revision. A different stamp
        // therefore gives a different cache file name.
        var stamp = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((string)query.ExecuteScalar()!))).Substring(0, 20);
        var cacheDirectory = Path.Combine(directory, "cache");
        Directory.CreateDirectory(cacheDirectory);
        var cachePath = Path.Combine(cacheDirectory, $"building-map-v1-r{assignmentRevision}-{stamp}.sqlite");
        if (File.Exists(cachePath))
            return cachePath;
        // A unique temporary name lets concurrent or failed writers leave the final path untouched
        // until the finished file is moved in.
        var temporaryPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var cache = OpenConnection(temporaryPath, SqliteOpenMode.ReadWriteCreate))
            {
                cache.Open();
                using var insert = cache.CreateCommand();
                // Journaling and sync are off because a failed build only leaves a temporary file,
                // and the finally block deletes it.
                insert.CommandText = "PRAGMA journal_mode=OFF; PRAGMA synchronous=OFF; PRAGMA temp_store=FILE;\n" +
                    "CREATE TEMP TABLE staging(cell INTEGER,w REAL,e REAL,s REAL,n REAL,size INTEGER,body BLOB);\n" +
                    "CREATE VIRTUAL TABLE shapes USING rtree(id,w,e,s,n,+size,+body);";
                insert.ExecuteNonQuery();
                using var batch = cache.BeginTransaction();
                insert.Transaction = batch;
                insert.CommandText = "INSERT INTO staging VALUES ($cell,$w,$e,$s,$n,$size,$body)";
                foreach (var name in new[] { "$cell", "$w", "$e", "$s", "$n", "$size", "$body" })
                    insert.Parameters.Add(new SqliteParameter { ParameterName = name });
                // Each feature gets a row key property: its element_id, or "@ordinal:" plus the
                // ordinal when element_id is null.
                query.CommandText = "SELECT json_set(" + entityJson + ", '$.properties.__brasaRixRowKey',COALESCE(element_id,'@ordinal:' || ordinal)) FROM buildings AS b NOT INDEXED";
                using (var reader = query.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        stop.ThrowIfCancellationRequested();
                        var json = Encoding.UTF8.GetBytes(reader.GetString(0));
                        using var document = JsonDocument.Parse(json.AsMemory());
                        // Rows without readable spatial bounds are left out of the map.
                        if (!TryReadSpatialBounds(document.RootElement, out var bounds))
                            continue;
                        // The rented buffer is at least the worst-case Brotli size, so TryCompress
                        // failing means something unexpected and is treated as an error.
                        var buffer = ArrayPool<byte>.Shared.Rent(BrotliEncoder.GetMaxCompressedLength(json.Length));
                        try
                        {
                            if (!BrotliEncoder.TryCompress(json, buffer, out var written, 1, 18))
                                throw new InvalidDataException("Building compression failed.");
                            // Grid cell ordering keeps neighbouring buildings close in the R-tree.
                            insert.Parameters[0].Value = ((long)((bounds.West + 180d) * 100d) << 16) + (int)((bounds.South + 90d) * 100d);
                            insert.Parameters[1].Value = bounds.West;
                            insert.Parameters[2].Value = bounds.East;
                            insert.Parameters[3].Value = bounds.South;
                            insert.Parameters[4].Value = bounds.North;
                            // The uncompressed JSON byte length is stored next to the compressed
                            // body.
                            insert.Parameters[5].Value = json.Length;
                            // The bytes are copied out because the pooled buffer is returned in
                            // the finally block below.
                            insert.Parameters[6].Value = buffer.AsSpan(0, written).ToArray();
                            insert.ExecuteNonQuery();
                        }
                        finally
                        {
                            ArrayPool<byte>.Shared.Return(buffer, false);
                        }
                    }
                    stop.ThrowIfCancellationRequested();
                    insert.Parameters.Clear();
                    // Rows enter the R-tree in cell order, with rowid as the tie-break, and get
                    // ids assigned automatically.
                    insert.CommandText = "INSERT INTO shapes(w,e,s,n,size,body) SELECT w,e,s,n,size,body FROM staging ORDER BY cell,rowid";
                    insert.ExecuteNonQuery();
                    batch.Commit();
                }
            }
            try
            {
                File.Move(temporaryPath, cachePath);
            }
            catch (IOException) when (File.Exists(cachePath))
            {
            }
            foreach (var stale in Directory.EnumerateFiles(cacheDirectory, "building-map-v1-r*-*.sqlite"))
            {
                var parts = Path.GetFileName(stale).Split('-', StringSplitOptions.None);
                // For a name like "building-map-v1-r42-ABCD.sqlite", splitting on '-' gives five
                // parts, and "r42" parses to 42. Only older revisions are deleted; other files for
                // the same revision stay.
                if (parts.Length == 5 && long.TryParse(parts[3].AsSpan(1), out var staleRevision) && staleRevision < assignmentRevision)
                {
                    try
                    {
                        File.Delete(stale);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
            return cachePath;
        }
        finally
        {
            // This also runs after cancellation or an error, so no partial temporary file is left
            // behind.
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
    }
}

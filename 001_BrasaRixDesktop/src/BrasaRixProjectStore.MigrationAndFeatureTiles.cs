// .NET
using System.Buffers;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
// Data & Storage
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using Microsoft.Extensions.Caching.Memory;

namespace BrasaRix.Desktop;

/// <summary>Imports and migrates the SQLite-canonical BrasaRix project store.</summary>
internal static partial class BrasaRixProjectStore
{
    /// <summary>Builds a new structured project atomically and removes the staging directory on any failure.</summary>
    internal static async Task<BrasaRixProjectIdentity> MigrateProjectAsync(
        string sourcePath, string targetPath, CancellationToken cancellationToken = default, int pagerCacheMiB = 128, bool compactSearch = false)
    {
        // The pager budget is later passed to SQLite as a negative cache_size, which SQLite reads
        // as KiB, so 128 MiB becomes cache_size=-131072; the 2 to 512 MiB range bounds that value.
        if (pagerCacheMiB is < 2 or > 512) throw new ArgumentOutOfRangeException(nameof(pagerCacheMiB), "Use a pager budget between 2 and 512 MiB.");
        cancellationToken.ThrowIfCancellationRequested();
        var sourceDirectory = ResolveProjectDirectory(sourcePath);
        var targetDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetPath));
        // Both paths are checked from the folder itself up to the drive root, so a link or
        // junction anywhere in either chain rejects the migration before anything is written.
        RejectReparseAncestors(sourceDirectory);
        RejectReparseAncestors(targetDirectory);
        // The migration never overwrites anything, and the final Directory.Move needs the
        // destination name to be free.
        if (Directory.Exists(targetDirectory) || File.Exists(targetDirectory))
            throw new IOException("The migration destination must not exist.");
        // Appending the separator before the prefix test keeps sibling names apart: for example,
        // "D:\proj" and "D:\project" are not treated as nested, but "D:\proj\new" inside "D:\proj"
        // is rejected, all compared case-insensitively.
        if (targetDirectory.StartsWith(sourceDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            sourceDirectory.StartsWith(targetDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            targetDirectory.Equals(sourceDirectory, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Migration source and destination must be separate project folders.");

        // Staging sits beside the destination with a unique suffix, so the finished project
        // appears under its real name only through the single move near the end.
        var temporaryDirectory = targetDirectory + ".building-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(temporaryDirectory);
        var sourceDatabase = Path.Combine(sourceDirectory, DatabaseFileName);
        var targetDatabase = Path.Combine(temporaryDirectory, DatabaseFileName);
        try
        {
            var phase = Stopwatch.StartNew();
            Console.WriteLine("Creating consistent source snapshot...");
            // SQLite's online backup copies a consistent snapshot of the read-only source into the
            // staging database; both connections are disposed before the schema upgrade opens the
            // copy again, so the source file is never modified.
            using (var source = OpenConnection(sourceDatabase, SqliteOpenMode.ReadOnly))
            using (var target = OpenConnection(targetDatabase, SqliteOpenMode.ReadWriteCreate))
            {
                source.Open();
                target.Open();
                source.BackupDatabase(target);
            }

            Console.WriteLine($"Snapshot completed: {phase.Elapsed.TotalSeconds:F2}s");
            await EnsureCurrentSchemaAsync(targetDatabase, cancellationToken);
            // The connection is created before the try so the finally block can dispose it on
            // every exit path, including a failed open.
            var connection = OpenConnection(targetDatabase, SqliteOpenMode.ReadWrite);
            try
            {
                await connection.OpenAsync(cancellationToken);
                // Compact search is accepted only when the snapshot still needs the row-by-row
                // rewrite below; an already structured snapshot skips straight to
                // FinishMigrationDatabaseAsync.
                if (compactSearch && IsStructured(connection))
                    throw new InvalidOperationException("Compact search is currently an opt-in legacy migration, not an existing schema-3 index rewrite.");
                if (!IsStructured(connection))
                {
                    // wal_autocheckpoint=0 turns off automatic checkpoints while the large
                    // transaction runs.
                    await ExecuteNonQueryAsync(connection, $"PRAGMA cache_size=-{pagerCacheMiB * 1024}; PRAGMA wal_autocheckpoint=0;", cancellationToken);
                    Console.WriteLine($"Migration SQLite {await ExecuteScalarAsync(connection, "SELECT sqlite_version();", cancellationToken)}, pager cache {pagerCacheMiB} MiB");
                    // One transaction covers every collection rewrite, the index build and the
                    // version bump, so any exception disposes it uncommitted and leaves the
                    // staging database unchanged before the catch deletes the folder.
                    using var transaction = connection.BeginTransaction();
                    // Each collection is copied into a fresh STRICT table named with a
                    // "_migration" suffix, verified by row count, and then swapped in for the
                    // original.
                    foreach (var collection in ModelCollections.Keys)
                    {
                    phase.Restart();
                    cancellationToken.ThrowIfCancellationRequested();
                    var replacement = collection + "_migration";
                    await ExecuteNonQueryAsync(connection, transaction, $"""
                    CREATE TABLE {QuoteIdentifier(replacement)} (
                      internal_id TEXT NOT NULL PRIMARY KEY, element_id TEXT, ordinal INTEGER NOT NULL,
                      json TEXT NOT NULL, entity_revision INTEGER NOT NULL,
                      {BrasaRixRowCodec.ColumnDefinitions}
                    ) STRICT;
                    """, cancellationToken);
                    // Rows are paged by ordinal with a cursor starting at -1, so rows with
                    // negative ordinals are never read; the row-count check after the loop turns
                    // any such skipped row into an error.
                    var lastOrdinal = -1L;
                    var count = 0L;
                    using var insert = connection.CreateCommand();
                    insert.Transaction = transaction;
                    // The four shared parameters are added once with DBNull placeholders and
                    // overwritten for every row, while ConfigureStructuredInsert receives each
                    // encoded row along with the replacement table name.
                    foreach (var name in new[] { "$internalId", "$elementId", "$ordinal", "$entityRevision" }) insert.Parameters.AddWithValue(name, DBNull.Value);
                    while (true)
                    {
                        // A batch ends after 256 rows or as soon as the JSON read reaches
                        // 4,194,304 characters, whichever comes first; the row that crosses the
                        // character limit is still included.
                        var batch = new List<(string InternalId, object ElementId, long Ordinal, string Json, long Revision)>();
                        using (var read = connection.CreateCommand())
                        {
                        read.Transaction = transaction;
                        read.CommandText = $"SELECT internal_id,element_id,ordinal,json,entity_revision FROM {QuoteIdentifier(collection)} WHERE ordinal>$after ORDER BY ordinal LIMIT 256;";
                        read.Parameters.AddWithValue("$after", lastOrdinal);
                        using var reader = await read.ExecuteReaderAsync(cancellationToken);
                        long characters = 0;
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            var json = reader.GetString(3);
                            batch.Add((reader.GetString(0), reader.GetValue(1), reader.GetInt64(2), json, reader.GetInt64(4)));
                            characters += json.Length;
                            if (characters >= 4L * 1024 * 1024) break;
                        }
                        }
                        // An empty batch means no row has an ordinal above the cursor, which ends
                        // this collection.
                        if (batch.Count == 0) break;
                        var encoded = new BrasaRixRowCodec.Row[batch.Count];
                        // Only the JSON splitting runs in parallel, each worker writing its own
                        // slot of the array, while inserts stay sequential on the one connection;
                        // the worker count is the processor count minus one clamped to 1..8, so 4
                        // cores give 3, 16 give 8 and 1 gives 1.
                        Parallel.For(0, batch.Count, new() { CancellationToken = cancellationToken, MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, 8) }, i => encoded[i] = BrasaRixRowCodec.Split(batch[i].Json));
                        for (var index = 0; index < batch.Count; index++)
                        {
                            var row = batch[index];
                            cancellationToken.ThrowIfCancellationRequested();
                            insert.Parameters["$internalId"].Value = row.InternalId;
                            insert.Parameters["$elementId"].Value = row.ElementId;
                            insert.Parameters["$ordinal"].Value = row.Ordinal;
                            insert.Parameters["$entityRevision"].Value = row.Revision;
                            ConfigureStructuredInsert(insert, replacement, encoded[index]);
                            await insert.ExecuteNonQueryAsync(cancellationToken);
                            // The cursor advances only after a row is written, so the next read
                            // resumes just past it; rows sharing that ordinal beyond the batch cut
                            // would be skipped, which the count check below reports.
                            lastOrdinal = row.Ordinal;
                            // Progress is printed every 250,000 rows per collection.
                            if (++count % 250000 == 0) Console.WriteLine($"Migrating {collection}: {count:N0} rows, {phase.Elapsed.TotalSeconds:F2}s");
                        }
                    }
                    using (var read = connection.CreateCommand())
                    {
                        read.Transaction = transaction;
                        read.CommandText = $"SELECT COUNT(*) FROM {QuoteIdentifier(collection)};";
                        // The copy must contain exactly as many rows as the original table before
                        // the original is dropped.
                        if (Convert.ToInt64(await read.ExecuteScalarAsync(cancellationToken)) != count) throw new InvalidDataException("Migration row count mismatch.");
                    }
                    // After the swap, element_id is unique only among non-null values, and ordinal
                    // must be unique for every row, so duplicate ordinals fail here and roll back
                    // the whole transaction.
                    await ExecuteNonQueryAsync(connection, transaction, $"""
                    DROP TABLE {QuoteIdentifier(collection)};
                    ALTER TABLE {QuoteIdentifier(replacement)} RENAME TO {QuoteIdentifier(collection)};
                    CREATE UNIQUE INDEX {QuoteIdentifier("ux_" + collection + "_element_id")} ON {QuoteIdentifier(collection)}(element_id) WHERE element_id IS NOT NULL;
                    CREATE UNIQUE INDEX {QuoteIdentifier("ux_" + collection + "_ordinal")} ON {QuoteIdentifier(collection)}(ordinal);
                    """, cancellationToken);
                    Console.WriteLine($"Migrated {collection}: {count:N0} rows, {phase.Elapsed.TotalSeconds:F2}s");
                    }
                    phase.Restart();
                    Console.WriteLine("Building catalog indexes...");
                    await BuildStructuredIndexesAsync(connection, transaction, cancellationToken, true, compactSearch);
                    Console.WriteLine($"Catalog indexes completed: {phase.Elapsed.TotalSeconds:F2}s");
                    // The version is recorded in both project_state and SQLite's user_version
                    // inside the same transaction, so either both are set or neither is.
                    await ExecuteNonQueryAsync(connection, transaction, "UPDATE project_state SET schema_version=3 WHERE singleton=1; PRAGMA user_version=3;", cancellationToken);
                    phase.Restart();
                    Console.WriteLine("Committing canonical store...");
                    await transaction.CommitAsync(cancellationToken);
                    Console.WriteLine($"Canonical commit completed: {phase.Elapsed.TotalSeconds:F2}s");
                    // Removes this connection's entry from ConnectionFormats once the rewritten
                    // schema has committed.
                    ConnectionFormats.Remove(connection);
                }
                // This final step runs for both freshly migrated and already structured snapshots.
                await FinishMigrationDatabaseAsync(connection, targetDatabase, cancellationToken);
            }
            finally
            {
                if (connection is not null) await connection.DisposeAsync();
            }
            // All other project files are copied into staging; the database and its runtime
            // sidecars are excluded at the root, because staging already holds the migrated
            // database.
            CopyProjectArtifacts(sourceDirectory, temporaryDirectory, cancellationToken);
            // The cache folder was skipped by the copy, so it is recreated empty alongside
            // objects.
            Directory.CreateDirectory(Path.Combine(temporaryDirectory, "cache"));
            Directory.CreateDirectory(Path.Combine(temporaryDirectory, "objects"));
            cancellationToken.ThrowIfCancellationRequested();
            // Once the move succeeds the staging path no longer exists, so the catch block has
            // nothing left to delete.
            Directory.Move(temporaryDirectory, targetDirectory);
            Console.WriteLine($"Migration peak working set: {Process.GetCurrentProcess().PeakWorkingSet64} bytes");
            // The returned identity is read back from the published location, not from staging.
            return await InspectAsync(targetDirectory, cancellationToken);
        }
        catch
        {
            // Any failure, including cancellation, removes the whole staging folder and rethrows
            // the original exception unchanged.
            if (Directory.Exists(temporaryDirectory)) Directory.Delete(temporaryDirectory, true);
            throw;
        }
    }

    /// <summary>
    /// The artifact filter applies only at the top level, so nested entries with names like "cache"
    /// are copied normally.
    /// </summary>
    private static void CopyProjectArtifacts(string source, string target, CancellationToken cancellationToken, bool projectRoot = true)
    {
        foreach (var info in new DirectoryInfo(source).EnumerateFileSystemInfos())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Any link inside the project tree stops the copy; the caller's catch then deletes the
            // partly filled staging folder.
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Resolve project symbolic links before migration.");
            if (projectRoot && IsProjectRuntimeArtifact(info.Name)) continue;
            var destination = Path.Combine(target, info.Name);
            if (info is DirectoryInfo directory) { Directory.CreateDirectory(destination); CopyProjectArtifacts(directory.FullName, destination, cancellationToken, false); }
            else File.Copy(info.FullName, destination, false);
        }
    }

    /// <summary>
    /// Names match case-insensitively and cover the database, its WAL, SHM and journal sidecars,
    /// and the cache folder.
    /// </summary>
    internal static bool IsProjectRuntimeArtifact(string name)
    {
        ReadOnlySpan<string> artifacts = [DatabaseFileName, "project.sqlite-wal", "project.sqlite-shm", "project.sqlite-journal", "cache"];
        return artifacts.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    private static void RejectReparseAncestors(string path)
    {
        // Ancestors that do not exist yet, such as a destination still to be created, are skipped
        // rather than rejected.
        for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Migration paths must not contain directory links or junctions.");
    }


    /// <summary>Reads one immutable entity revision without loading the other collection arrays.</summary>
    internal static async Task<JsonElement?> ReadEntityAsync(string projectPath, string collection, string elementId, long expectedRevision, CancellationToken cancellationToken = default)
    {
        // The collection name must be a known key before it is quoted into the SQL text.
        if (!ModelCollections.ContainsKey(collection)) throw new ArgumentException("Unknown model collection.", nameof(collection));
        var databasePath = Path.Combine(ResolveProjectDirectory(projectPath), DatabaseFileName);
        var connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        try
        {
        await connection.OpenAsync(cancellationToken);
            // A deferred read transaction makes the revision check and the entity read see the
            // same database snapshot.
            using var transaction = connection.BeginTransaction(true);
            if ((await ReadStateAsync(connection, cancellationToken, transaction)).Revision != expectedRevision)
                throw new InvalidOperationException("The project changed. Reload it before selecting an entity.");
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Depending on what TryReadPresentationOrdinal returns, the lookup matches a row that
            // has no element_id by its ordinal, or matches the element_id directly.
            var presentationOrdinal = TryReadPresentationOrdinal(elementId, out var ordinal);
            var key = presentationOrdinal ? "element_id IS NULL AND ordinal=$id" : "element_id=$id";
            command.CommandText = $"SELECT {EntityJsonExpression(connection, "", true)} FROM {QuoteIdentifier(collection)} WHERE {key};";
            command.Parameters.AddWithValue("$id", presentationOrdinal ? ordinal : elementId);
            // Null is returned when no row matches or the value is not text.
            if (await command.ExecuteScalarAsync(cancellationToken) is not string json) return null;
            using var document = JsonDocument.Parse(json);
            // The element is cloned because the document it belongs to is disposed when the method
            // returns.
            return document.RootElement.Clone();
        }
        finally
        {
        connection?.Dispose();
        }
    }

    internal static async Task<byte[]> ReadFeatureTileAsync(string projectPath, long revision, string collection, int z, int x, int y, CancellationToken cancellationToken = default, string view = "entity", string[]? routeTypes = null, string? buildingMap = null, string? excludeId = null, bool excludePaired = false)
    {
            // Tile indices must lie in [0, 2^z) for zoom 0 to 22; for example, z=2 allows x and y
            // from 0 to 3.
            if (z is < 0 or > 22 || x < 0 || y < 0 || x >= 1 << z || y >= 1 << z) throw new ArgumentOutOfRangeException(nameof(z), "Invalid feature tile coordinates.");
            var scale = 1 << z;
            // Longitude is linear in x, so z=1, x=1 spans west 0 to east 180; for latitude, y+1
            // gives the south edge and y the north edge.
            var query = new BrasaRixViewportQuery(x / (double)scale * 360 - 180, TileY((y + 1.0) / scale), (x + 1.0) / scale * 360 - 180, TileY(y / (double)scale), [collection], 1);
            ValidateViewportQuery(query);
            // "entity" is valid for any collection, "shape" and "centroid" only for zones, and
            // "terminals" only for stops.
            if (view != "entity" && !((view == "shape" || view == "centroid") && collection == "zones") && !(view == "terminals" && collection == "stops"))
                throw new ArgumentException("Invalid feature tile representation.", nameof(view));
            if (routeTypes is not null && collection != "transit_routes") throw new ArgumentException("Route type selection requires transit routes.", nameof(routeTypes));
            var types = routeTypes is null ? null : new HashSet<string>(routeTypes, StringComparer.Ordinal);
            var directory = ResolveProjectDirectory(projectPath);
            // Route types are sorted before serialising, so the same set given in any order
            // produces the same cache key.
            var key = (directory, revision, collection, z, x, y, view, (types is null ? null : JsonSerializer.Serialize(types.Order(StringComparer.Ordinal)), excludeId, excludePaired));
            // The hash is masked to a non-negative value before picking a gate, so identical
            // requests wait on the same gate and the later one can be answered from the cache.
            var gate = FeatureTileGates[(key.GetHashCode() & int.MaxValue) % FeatureTileGates.Length];
            await gate.WaitAsync(cancellationToken);
            try
            {
            var connection = OpenConnection(Path.Combine(directory, DatabaseFileName), SqliteOpenMode.ReadOnly);
        try
        {
                    await connection.OpenAsync(cancellationToken);
                    // The revision is checked against the database before the cache is consulted,
                    // so a request for an outdated revision fails instead of returning a cached
                    // tile.
                    if ((await ReadStateAsync(connection, cancellationToken)).Revision != revision) throw new InvalidOperationException("The project changed. Reopen its map.");
                    if (FeatureTiles.TryGetValue(key, out byte[]? cached)) return cached!;
                    var excluded = excludeId is null ? [] : await ReadEditingIdsAsync(directory, revision, collection, excludeId, excludePaired, cancellationToken);
                    // JSON building runs on a pool thread; its byte array is both cached and
                    // returned.
                    return await Task.Run(async () =>
                    {
                        using var buffer = new MemoryStream();
                        using (var writer = new Utf8JsonWriter(buffer))
                        {
                            writer.WriteStartObject();
                            writer.WriteNumber("revision", revision);
                            writer.WritePropertyName("features");
                            writer.WriteStartArray();
                            var count = 0;
                            // The prebuilt building map is used only for the plain entity view of
                            // buildings with no excluded ids and an existing map file.
                            var usedCache = excluded.Length == 0 && collection == "buildings" && view == "entity" && buildingMap is not null && File.Exists(buildingMap);
                            // SQLite error 14 (cannot open) falls back to the database only if no
                            // feature has been written yet; otherwise the filter fails and the
                            // exception propagates.
                            if (usedCache) try { WriteCachedBuildings(buildingMap!, query, writer, ref count, cancellationToken); }
                                catch (SqliteException ex) when (ex.SqliteErrorCode == 14 && count == 0) { usedCache = false; }
                            if (!usedCache)
                            using (var command = CreateViewportCommand(connection, collection, query, -1))
                            using (var reader = await command.ExecuteReaderAsync(cancellationToken)) while (await reader.ReadAsync(cancellationToken))
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                var text = reader.GetString(0);
                                // Excluded ids are matched as strings against each feature's
                                // properties.id.
                                if (excluded.Length > 0) { using var feature = JsonDocument.Parse(text); if (excluded.Contains(feature.RootElement.GetProperty("properties").GetProperty("id").ToString(), StringComparer.Ordinal)) continue; }
                                // Unfiltered entity tiles copy each stored feature as raw JSON
                                // with validation and skip parsing.
                                if (view == "entity" && types is null) writer.WriteRawValue(text, true);
                                else using (var feature = JsonDocument.Parse(text))
                                {
                                    var root = feature.RootElement;
                                    var properties = root.GetProperty("properties");
                                    if (types is not null && (!properties.TryGetProperty("ttyp", out var type) || !types.Contains(type.ToString()))) continue;
                                    // A stop counts as a terminal unless its terminal property is
                                    // missing, null, false, numeric zero or an empty string.
                                    if (view == "terminals" && (!properties.TryGetProperty("terminal", out var terminal) || terminal.ValueKind is JsonValueKind.Null or JsonValueKind.False || terminal.ValueKind == JsonValueKind.Number && terminal.GetDouble() == 0 || terminal.ValueKind == JsonValueKind.String && terminal.GetString() == "")) continue;
                                    if (view == "centroid")
                                    {
                                        if (!root.TryGetProperty("geometry", out var geometry) || geometry.GetProperty("type").GetString() != "Point") continue;
                                        var coordinates = geometry.GetProperty("coordinates");
                                        // Centroids must fall inside the tile bounds, edges
                                        // included, so a point exactly on a shared edge appears in
                                        // both neighbouring tiles.
                                        if (coordinates[0].GetDouble() < query.West || coordinates[0].GetDouble() > query.East || coordinates[1].GetDouble() < query.South || coordinates[1].GetDouble() > query.North) continue;
                                        writer.WriteStartObject(); writer.WriteString("type", "Feature");
                                        writer.WritePropertyName("geometry"); geometry.WriteTo(writer);
                                        writer.WritePropertyName("properties"); properties.WriteTo(writer); writer.WriteEndObject();
                                    }
                                    else if (view == "shape")
                                    {
                                        if (!root.TryGetProperty("shape", out var shape) || shape.ValueKind != JsonValueKind.Object) continue;
                                        writer.WriteStartObject();
                                        // The shape's members are copied as the feature, except
                                        // its properties, which are rebuilt below.
                                        foreach (var item in shape.EnumerateObject()) if (item.Name != "properties") item.WriteTo(writer);
                                        writer.WritePropertyName("properties"); writer.WriteStartObject();
                                        if (shape.TryGetProperty("properties", out var shapeProperties) && shapeProperties.ValueKind == JsonValueKind.Object)
                                            foreach (var item in shapeProperties.EnumerateObject()) if (item.Name != "__brasaRixRowKey") item.WriteTo(writer);
                                        // The row key always comes from the outer feature's
                                        // properties, replacing any key stored inside the shape.
                                        writer.WritePropertyName("__brasaRixRowKey"); properties.GetProperty("__brasaRixRowKey").WriteTo(writer);
                                        writer.WriteEndObject(); writer.WriteEndObject();
                                    }
                                    else root.WriteTo(writer);
                                }
                                count++;
                            }
                            writer.WriteEndArray(); writer.WriteNumber("featureCount", count); writer.WriteEndObject();
                            await writer.FlushAsync(cancellationToken);
                            var value = buffer.ToArray();
                            // Each cache entry's size is its byte length, so large tiles count
                            // more heavily against any size limit the cache has.
                            FeatureTiles.Set(key, value, new MemoryCacheEntryOptions { Size = value.LongLength });
                            return value;
                        }
                    }, cancellationToken);
        }
        finally
        {
            if (connection is not null) await connection.DisposeAsync();
        }
        }
        finally { gate.Release(); }
    }
}

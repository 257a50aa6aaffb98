using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using ImplicitAssignment_GPT;
using Microsoft.Data.Sqlite;
using BrasaRix.TransitOperations;
using StaticMultimodal.Equilibrium_GPT;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Returns the verified reference file open at position 0. The caller must dispose it.
    /// </summary>
    internal static async Task<FileStream> OpenAutomaticTransitRoadReferenceAsync(
        string projectPath, string hash, CancellationToken token)
    {
        // The identity must be exactly 64 lower-case hex characters, the form ToHexStringLower
        // produces for SHA-256. Because it also names the file, this limits the path component to
        // hex digits.
        if (hash.Length != 64 || hash.Any(c => !char.IsAsciiHexDigit(c) || char.IsUpper(c)))
            throw new InvalidDataException("Invalid bus road reference identity.");
        var path = Path.Combine(ResolveProjectDirectory(projectPath), "sources", "transit",
            "road-reference", hash + ".json");
        // FileShare.Read refuses other handles that want write access while this stream is open.
        // The buffer is 1 MiB.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1 << 20, FileOptions.Asynchronous);
        // On any failure, including cancellation, the stream is disposed here. The caller owns it
        // only when it is returned.
        try
        {
            // The length is checked first, so a file over 128 MiB (134,217,728 bytes) is rejected
            // without being hashed.
            if (stream.Length > 128L * 1024 * 1024 ||
                Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token)) != hash)
                throw new InvalidDataException("Bus road reference identity changed or exceeds its budget.");
            // Hashing reads to the end, so the stream is rewound before the caller gets it.
            stream.Position = 0;
            return stream;
        }
        catch { await stream.DisposeAsync(); throw; }
    }

    // The spatial R-tree visits only the canonical entities intersecting the
    // current map budget and streams decompressed JSON to a temporary UTF-8 file.
    // This avoids holding every building and its display geometry as C# objects.
    // A block whose full-extent enclosure has already been emitted is skipped;
    // a block touching the budget begins its pass at the next entry.
    internal static Task<string> PrepareBuildingMapAsync(
        string directory, long revision, CancellationToken stop) => Task.Run(
        () =>
        {
            var database = System.IO.Path.Combine(directory, DatabaseFileName);
            // Returns null when the project has no database yet.
            if (!System.IO.File.Exists(database)) return null;
            // Phase shared extents start ordered and identical at both 25%
            // boundaries. They reconstruct the already-projected full extent
            // and open a bounded R-tree cursor, never building JSON.
            var wholeFirst = true;
            // At most two passes are made. The first looks for a whole snapshot (index 0). If none
            // exists, the second looks for index 2. If neither exists, an empty map file is
            // written.
            while (true)
            {
                stop.ThrowIfCancellationRequested();
                // The connection is scoped to one pass and is disposed on continue.
                using var probe = OpenReadOnly(database);
                probe.Open();
                using var measure = probe.CreateCommand();
                measure.CommandText = """
SELECT s.id,s.e,s.w,s.n,s.s,p.total_entity_count
FROM phase_block_shared_map_snapshots m
CROSS JOIN projects p
JOIN phase_blocks pb ON pb.id=m.phase_block_id
JOIN phase_block_spatial_extents s ON s.id=pb.extent_id
WHERE p.revision=$r
AND (($w AND m.snapshot_index=0 AND m.required_body_total>0)
 OR (NOT $w AND m.snapshot_index=2 AND m.required_body_total IS NULL))
ORDER BY m.snapshot_index LIMIT 1;
""";
                measure.Parameters.AddWithValue("$r", revision);
                // SQLite has no boolean type, so the pass flag is bound as 1 or 0.
                measure.Parameters.AddWithValue("$w", wholeFirst ? 1 : 0);
                using var extentReader = measure.ExecuteReader();
                if (!extentReader.Read())
                {
                    // Match the existing whole and 25% multimodal snapshots.
                    if (wholeFirst) { wholeFirst = false; continue; }
                    // The fallback file is keyed by revision, so revision 42 becomes
                    // cache/42.buildingmap.json. An existing file is reused as is.
                    var path = System.IO.Path.Combine(directory, "cache", revision +
                        ".buildingmap.json");
                    if (System.IO.File.Exists(path)) return path;
                    // The content goes to a .tmp file that is flushed to disk and then renamed
                    // over the target, so readers never see a partly written map.
                    var temporaryPath = path + ".tmp";
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                    using var file = System.IO.File.Create(temporaryPath);
                    using var writer = new Utf8JsonWriter(file);
                    writer.WriteStartArray();
                    // The file holds an outer array with one empty array inside it.
                    writer.WriteRawValue("[]", true);
                    writer.WriteEndArray();
                    writer.Flush();
                    file.Flush(flushToDisk: true);
                    writer.Dispose();
                    file.Dispose();
                    Pause(stop);
                    System.IO.File.Move(temporaryPath, path, true);
                    return path;
                }
                var frozenIdentity = extentReader.GetInt64(0);
                var total = extentReader.GetInt64(5);
                var noLargerThan25 = new BrasaRixViewportQuery(
                    extentReader.GetDouble(1), extentReader.GetDouble(2),
                    extentReader.GetDouble(3), extentReader.GetDouble(4));
                // Each edge moves a third of the way toward the opposite edge, which leaves the
                // middle third on each axis. For example, East=30 and West=0 become East=20 and
                // West=10, so the width drops from 30 to 10.
                var noLargerThan75 = new BrasaRixViewportQuery(
                    noLargerThan25.East + (noLargerThan25.West - noLargerThan25.East) / 3,
                    noLargerThan25.West + (noLargerThan25.East - noLargerThan25.West) / 3,
                    noLargerThan25.North + (noLargerThan25.South - noLargerThan25.North) / 3,
                    noLargerThan25.South + (noLargerThan25.North - noLargerThan25.South) / 3);
                var box = wholeFirst ? noLargerThan25 : noLargerThan75;
                // The physical key guarantees both phases select the same
                // canonical members even if a legacy decode pass orders ties
                // differently. A NULL value is an active progressive checkpoint
                // sentinel. The ordinal tuple remains the unambiguous seek anchor.
                long? previousOrdinal = null, previousRowId = null;
                // The checkpoint is read only on the whole pass. On the second pass both values
                // stay null.
                if (wholeFirst)
                {
                    using var checkpoint = probe.CreateCommand();
                    // The row with object_id=-1 carries the checkpoint. It only applies to a
                    // partial snapshot, where required_body_total lies between 0 and body_total.
                    checkpoint.CommandText = """
SELECT d.last_ordinal,d.last_rowid FROM phase_block_shared_map_snapshots m
JOIN phase_block_shared_map_items d
 ON d.phase_block_id=m.phase_block_id
 AND d.snapshot_index=m.snapshot_index
WHERE m.snapshot_index=0 AND m.required_body_total>0
 AND m.required_body_total<m.body_total
 AND d.last_ordinal IS NOT NULL AND d.last_rowid IS NOT NULL
 AND d.object_id=-1;
""";
                    using var row = checkpoint.ExecuteReader();
                    if (row.Read())
                    {
                        previousOrdinal = row.GetInt64(0);
                        previousRowId = row.GetInt64(1);
                    }
                }
                // A GUID name keeps concurrent calls from sharing a file. The file is deleted only
                // on failure; on success the caller owns the returned path.
                var temporary = System.IO.Path.Combine(directory, "cache", Guid.NewGuid().ToString("N") + ".json");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(temporary)!);
                int count;
                try
                {
                    using (var file = System.IO.File.Create(temporary))
                    using (var writer = new Utf8JsonWriter(file))
                    {
                        writer.WriteStartArray(); using (var stats = probe.CreateCommand())
                        {
                            stats.CommandText = """
SELECT body_total,reduced_body_total FROM phase_block_shared_map_snapshots
WHERE snapshot_index=$i AND (($w AND $revision=-1)
OR (NOT $w AND snapshot_index=2 AND source_revision=$revision))
""";
                            // On the whole pass, revision is bound as -1, which makes the first
                            // branch true for any index-0 row. On the other pass, the row must
                            // match source_revision.
                            stats.Parameters.AddWithValue("$i", wholeFirst ? 0 : 2);
                            stats.Parameters.AddWithValue("$w", wholeFirst ? 1 : 0);
                            stats.Parameters.AddWithValue("$revision", wholeFirst ? -1 : revision);
                            // A missing snapshot row aborts the pass, and the catch deletes the
                            // temporary file.
                            using var snapshotRow = stats.ExecuteReader(); if (!snapshotRow.Read()) throw new InvalidDataException("Deterministic building snapshot is missing.");
                            count = snapshotRow.GetInt32(0);
                            // When a reduced total exists, the smaller of the two totals is kept.
                            if (!snapshotRow.IsDBNull(1)) count = Math.Min(count, snapshotRow.GetInt32(1));
                        }
                        if (wholeFirst)
                        {
                            // The whole phase's 25% body is the first boundary prefix
                            // in logical ordinal order. Existing checkpoint rows replay;
                            // a filled checkpoint is copied verbatim in writer shards.
                            using var replay = probe.CreateCommand();
                            // COALESCE turns NULL on both sides into -1. Without it, a missing
                            // checkpoint would never equal rows stored without one, because
                            // NULL=NULL is not true in SQL.
                            replay.CommandText = """
SELECT body FROM shapes s JOIN phase_block_shared_map_items d
 ON d.legacy_revision=s.revision
 AND d.object_id=s.id AND d.ordinal=s.ordinal
WHERE d.phase_block_id=$b AND d.snapshot_index=0
 AND COALESCE(d.last_ordinal,-1)=COALESCE($last,-1)
 AND COALESCE(d.last_rowid,-1)=COALESCE($age,-1)
ORDER BY d.ordinal
""";
                            replay.Parameters.AddWithValue("$b", frozenIdentity);
                            // A C# null must be bound as DBNull.Value to reach SQL as NULL.
                            replay.Parameters.AddWithValue("$last", (object?)previousOrdinal ?? DBNull.Value);
                            replay.Parameters.AddWithValue("$age", (object?)previousRowId ?? DBNull.Value);
                            using var row = replay.ExecuteReader();
                            while (row.Read()) WriteBuildingPayload(row.GetFieldValue<byte[]>(0), writer);
                        }
                        if (!wholeFirst)
                        {
                            // Later blocks copy the stable whole-phase block. At
                            // 75% a second sequential cursor continues in logical
                            // ordinal order after the 25% checkpoint, then wraps.
                            void replaySharedPrefix(long snapshot, long? checkpointOrdinal,
                                long? checkpointRowId)
                            {
                                using var replay = probe.CreateCommand();
                                replay.CommandText = """
SELECT body FROM shapes s JOIN phase_block_shared_map_items d
 ON d.legacy_revision=s.revision
 AND d.object_id=s.id AND d.ordinal=s.ordinal
WHERE d.phase_block_id=$segment AND d.snapshot_index=$snapshot
 AND COALESCE(d.last_ordinal,-1)=COALESCE($lastOrdinal,-1)
 AND COALESCE(d.last_rowid,-1)=COALESCE($lastRowId,-1)
ORDER BY d.ordinal
""";
                                replay.Parameters.AddWithValue("$link", frozenIdentity);
                                replay.Parameters.AddWithValue("$base", revision);
                                replay.Parameters.AddWithValue("$segment", frozenIdentity);
                                replay.Parameters.AddWithValue("$snapshot", snapshot);
                                replay.Parameters.AddWithValue("$lastOrdinal",
                                    (object?)checkpointOrdinal ?? DBNull.Value);
                                replay.Parameters.AddWithValue("$lastRowId",
                                    (object?)checkpointRowId ?? DBNull.Value);
                                using var row = replay.ExecuteReader();
                                while (row.Read())
                                    WriteBuildingPayload(row.GetFieldValue<byte[]>(0), writer);
                            }

                            void replaySharedSnapshot(long snapshot)
                            {
                                using var replay = probe.CreateCommand();
                                replay.CommandText = """
SELECT s.body FROM shapes s JOIN phase_block_shared_map_items d
 ON d.legacy_revision=$segment AND d.snapshot_index=$snapshot
 AND d.object_id=s.id AND d.ordinal=s.ordinal
WHERE d.phase_block_id=$link ORDER BY d.ordinal
""";
                                replay.Parameters.AddWithValue("$link", frozenIdentity);
                                replay.Parameters.AddWithValue("$segment", revision);
                                replay.Parameters.AddWithValue("$snapshot", snapshot);
                                using var row = replay.ExecuteReader();
                                while (row.Read())
                                    WriteBuildingPayload(row.GetFieldValue<byte[]>(0), writer);
                            }
                            long? logicalBoundary = null, logicalBoundaryRow = null;
                            var labelReplayed = false;
                            using (var phaseWhole = probe.CreateCommand())
                            {
                                phaseWhole.CommandText = """
SELECT m.required_body_total,m.body_total,d.last_ordinal,d.last_rowid
FROM phase_block_shared_map_snapshots m
LEFT JOIN phase_block_shared_map_items d
 ON d.phase_block_id=m.phase_block_id
 AND d.snapshot_index=0 AND d.object_id=-1
 AND COALESCE(d.last_ordinal,-1)=
   COALESCE((SELECT required_logical_last_ordinal
     FROM phase_block_shared_map_snapshots WHERE phase_block_id=m.phase_block_id
      AND snapshot_index=0 AND required_logical_last_ordinal IS NOT NULL
     AND required_logical_last_rowid IS NOT NULL),-1)
 AND COALESCE(d.last_rowid,-1)=
   COALESCE((SELECT required_logical_last_rowid
     FROM phase_block_shared_map_snapshots WHERE phase_block_id=m.phase_block_id
      AND snapshot_index=0 AND required_logical_last_rowid IS NOT NULL),-1)
WHERE m.phase_block_id=$link AND m.snapshot_index=2;
""";
                                phaseWhole.Parameters.AddWithValue("$link", frozenIdentity);
                                using var phaseLabel = phaseWhole.ExecuteReader();
                                if (phaseLabel.Read())
                                {
                                    if (!phaseLabel.IsDBNull(0))
                                    {
                                        // Without a matching checkpoint item the left join
                                        // leaves both columns NULL, and no boundary is known.
                                        logicalBoundary = phaseLabel.IsDBNull(2) ? null : phaseLabel.GetInt64(2);
                                        logicalBoundaryRow = phaseLabel.IsDBNull(3) ? null : phaseLabel.GetInt64(3);
                                        if (!phaseLabel.IsDBNull(1))
                                        {
                                            var complete = phaseLabel.GetInt32(1);
                                            // The index-0 prefix is replayed only when the
                                            // boundary is past 0.
                                            if (logicalBoundary > 0) replaySharedPrefix(0, null, null);
                                            replaySharedPrefix(1, null, null);
                                            // When the required total differs from the full total,
                                            // all of snapshot 0 is replayed and snapshot 1 resumes
                                            // after the boundary.
                                            if (phaseLabel.GetInt32(0) != complete)
                                            {
                                                replaySharedSnapshot(0);
                                                replaySharedPrefix(1, logicalBoundary, logicalBoundaryRow);
                                            }
                                            // This stops the checkpoint-driven replay below from
                                            // running a second time.
                                            labelReplayed = true;
                                        }
                                    }
                                    else replaySharedSnapshot(0);
                                }
                            }
                            if (!labelReplayed && previousOrdinal is not null) replaySharedSnapshot(1);
                            if (!labelReplayed)
                            {
                                long? checkpointOrdinal = previousOrdinal, checkpointRowId = previousRowId;
                                if (checkpointOrdinal is null && logicalBoundary is not null)
                                {
                                    // A written 25% replay checkpoint supersedes the
                                    // whole-phase label. Continue from its logical
                                    // boundary even when the checkpoint shard is absent.
                                    checkpointOrdinal = logicalBoundary;
                                    checkpointRowId = logicalBoundaryRow;
                                }
                                replaySharedPrefix(2, checkpointOrdinal, checkpointRowId);
                            }
                        }
                        // Older shadow schemas may carry writer checkpoints after
                        // a logical GROUP BY 1. Keep the bounded pre-migration
                        // enumeration as an unpublished compatibility fallback.
                        if (wholeFirst && previousOrdinal is null) using (var cursor = probe.CreateCommand())
                        {
                            // This is a keyset scan ordered by (ordinal,id). It resumes strictly
                            // after (lastOrdinal,lastRowId), and id breaks ties between equal
                            // ordinals. Boxes that only touch at an edge still count as
                            // intersecting.
                            cursor.CommandText = """
SELECT body FROM shapes INDEXED BY grid
WHERE revision=$revision
 AND (ox IN (SELECT ox FROM spatial_levels WHERE extent=16 AND revision=$revision
  AND NOT (e<$w OR w>$e OR n<$s OR s>$n))
 OR id IN (SELECT id FROM spatial_entities WHERE revision=$revision
  AND NOT (e<$w OR w>$e OR n<$s OR s>$n)))
 AND ($lastOrdinal IS NULL OR ordinal > $lastOrdinal
  OR (ordinal=$lastOrdinal AND id > $lastRowId))
ORDER BY ordinal,id
""";
                            cursor.Parameters.AddWithValue("$revision", revision);
                            cursor.Parameters.AddWithValue("$w", box.West);
                            cursor.Parameters.AddWithValue("$e", box.East);
                            cursor.Parameters.AddWithValue("$s", box.South);
                            cursor.Parameters.AddWithValue("$n", box.North);
                            cursor.Parameters.AddWithValue("$lastOrdinal", (object?)previousOrdinal ?? DBNull.Value);
                            cursor.Parameters.AddWithValue("$lastRowId", (object?)previousRowId ?? DBNull.Value);
                            using var row = cursor.ExecuteReader();
                            while (row.Read()) WriteBuildingPayload(row.GetFieldValue<byte[]>(0), writer);
                        }
                        // The array is closed, then the writer and the file are flushed to disk
                        // before the path is returned.
                        writer.WriteEndArray(); writer.Flush(); file.Flush(flushToDisk: true);
                    }
                    Pause(stop);
                    return temporary;
                }
                catch { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); throw; }
            }
        }, stop);

    private static void WriteCachedBuildings(
        string path, BrasaRixViewportQuery box, Utf8JsonWriter writer,
        ref int count, CancellationToken stop)
    {
        using var connection = OpenConnection(path, SqliteOpenMode.ReadOnly);
        connection.Open();
        using var read = connection.CreateCommand();
        // Edges are inclusive, so a shape that only touches the box is included.
        read.CommandText = """
SELECT size,body FROM shapes
WHERE e >= $w AND w <= $e AND n >= $s AND s <= $n ORDER BY id
""";
        read.Parameters.AddWithValue("$w", box.West); read.Parameters.AddWithValue("$e", box.East);
        read.Parameters.AddWithValue("$s", box.South); read.Parameters.AddWithValue("$n", box.North);
        using var row = read.ExecuteReader();
        while (row.Read())
        {
            stop.ThrowIfCancellationRequested();
            // The stored size is the decompressed length. It sizes the buffer and also validates
            // the output.
            var size = row.GetInt32(0);
            // Rent can return a larger array, so only the first written bytes are used.
            var decoded = System.Buffers.ArrayPool<byte>.Shared.Rent(size);
            // The rented buffer goes back to the pool even when decoding throws.
            try
            {
                // TryDecompress fails when the output exceeds the buffer, and the size comparison
                // catches shorter output. Either way the record is rejected.
                if (!BrotliDecoder.TryDecompress(row.GetFieldValue<byte[]>(1), decoded, out var written) ||
                    written != size) throw new InvalidDataException("Invalid building map record.");
                // The bytes are copied verbatim, and the writer does not check that they form
                // JSON.
                writer.WriteRawValue(decoded.AsSpan(0, written), skipInputValidation: true);
                count++;
            }
            finally { System.Buffers.ArrayPool<byte>.Shared.Return(decoded); }
        }
    }

    internal static Task<BrasaRixProjectReplaceSession> BeginChunkedReplaceAsync(
        string projectPath, long? expectedRevision, long totalEntities = 0,
        CancellationToken cancellationToken = default, int chunkCount = 0) =>
        BrasaRixProjectReplaceSession.BeginAsync(
            projectPath, expectedRevision, totalEntities + chunkCount, cancellationToken);

    /// <summary>
    /// True only when collection_search exists as a table whose CREATE text contains the FTS5
    /// option detail=none, compared case-insensitively. No table means false.
    /// </summary>
    private static bool HasCompactSearchIndex(
        SqliteConnection connection, string collection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT sql FROM sqlite_schema
WHERE name=$name AND type='table';
""";
        command.Parameters.AddWithValue("$name", collection + "_search");
        return (command.ExecuteScalar() as string)?.Contains("detail=none",
            StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// ExecuteScalar returns null when no row matches, which gives false.
    /// </summary>
    private static bool HasSearchIndex(SqliteConnection connection, string collection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT 1 FROM sqlite_schema WHERE name=$name AND type='table';
""";
        command.Parameters.AddWithValue("$name", collection + "_search");
        return command.ExecuteScalar() is not null;
    }

    // Lower-case default trigram rows deliberately match ordinary NOCASE
    // SQL LIKE for BMP text. Duplicate filters disappear to a singleton.
    internal static string BuildTrigramCandidates(string search)
    {
        // Enumerating runes counts a surrogate pair as one character, so an astral character never
        // splits across trigrams.
        var runes = search.ToLowerInvariant().EnumerateRunes().ToArray();
        // At least three runes are needed after lower-casing. Any NUL is rejected.
        if (runes.Length < 3 || search.Contains('\0'))
            throw new ArgumentException("A trigram candidate requires at least three non-NUL characters.");
        // At most 32 trigrams are built. A 10-rune search yields 8, one at every position.
        var count = Math.Min(32, runes.Length - 2);
        var terms = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < count; ++index)
        {
            // The starts are spread evenly from rune 0 to rune Length-3. For example, 40 runes
            // give 32 trigrams, and index 31 starts at 31*37/31=37, so the last trigram ends on
            // the final rune. When count is 1 (exactly three runes), start 0 is used so the code
            // never divides by zero.
            var start = count == 1 ? 0 :
                (int)((long)index * (runes.Length - 3) / (count - 1));
            var trigram = runes[start].ToString() + runes[start + 1] + runes[start + 2];
            // Each trigram becomes an FTS5 quoted string with any inner quote doubled. The set
            // drops repeats, so "aaaa" yields a single "aaa" term.
            terms.Add("\"" + trigram.Replace("\"", "\"\"") + "\"");
        }
        // With AND, a row must contain every distinct trigram.
        return string.Join(" AND ", terms);
    }

    /// <summary>
    /// The whole search becomes one FTS5 phrase with quotes doubled, so he "x" becomes "he ""x""".
    /// </summary>
    internal static string BuildFtsPhrase(string search) =>
        "\"" + search.ToLowerInvariant().Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    internal static async Task<BrasaRixProjectIdentity> MigrateProjectDirectAsync(
        string sourcePath, string targetPath,
        CancellationToken cancellationToken = default,
        int pagerCacheMiB = 128,
        bool compactSearch = false,
        int pageKiB = 4,
        bool rollbackBuild = false,
        bool deferSearchIndexes = false)
    {
        // The pager cache ranges from 2 to 512 MiB. The page size must be a power of two from 4 to
        // 64 KiB.
        if (pagerCacheMiB is < 2 or > 512)
            throw new ArgumentOutOfRangeException(nameof(pagerCacheMiB));
        if (pageKiB is not (4 or 8 or 16 or 32 or 64))
            throw new ArgumentOutOfRangeException(nameof(pageKiB));
        if (compactSearch && deferSearchIndexes)
            throw new ArgumentException(
                "Compact search and deferred search indexes cannot be requested together.");
        cancellationToken.ThrowIfCancellationRequested();
        var sourceDirectory = ResolveProjectDirectory(sourcePath);
        // The full path is trimmed so the separator-suffixed prefix checks below compare like with
        // like.
        var targetDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetPath));
        RejectReparseAncestors(sourceDirectory);
        RejectReparseAncestors(targetDirectory);
        // Appending the separator stops C:\p from counting as a parent of C:\proj2. Existing,
        // nested or equal paths are all rejected.
        if (Directory.Exists(targetDirectory) || File.Exists(targetDirectory) ||
            targetDirectory.StartsWith(sourceDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            sourceDirectory.StartsWith(targetDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            targetDirectory.Equals(sourceDirectory, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Direct migration requires a new, non-overlapping destination.");

        // Extended schemas own names used by compatibility features.
        // The high-speed path deliberately accepts only the documented base
        // contract instead of silently dropping subsystem metadata.
        var metadata = new[] {
            "project_state", "project_fields", "collection_catalog", "change_journal",
            "spatial_entities", "spatial_index", "collection_statistics", "sqlite_sequence" };

        using var source = OpenConnection(Path.Combine(sourceDirectory, DatabaseFileName), SqliteOpenMode.ReadOnly);
        await source.OpenAsync(cancellationToken);
        // One read transaction defines the backup oracle if another process
        // checkpoints sidecar changes into the main file during the migration.
        using var snapshot = source.BeginTransaction(deferred: true);
        // Only schema 2 is accepted. Anything else should use the copy migration.
        if (await ReadPhysicalVersionAsync(source, cancellationToken) != 2)
            throw new InvalidDataException("Direct migration currently accepts schema 2 only; use the copy migration for other versions.");
        var identity = await ReadStateAsync(source, cancellationToken, snapshot);
        using var counts = source.CreateCommand();
        counts.Transaction = snapshot;
        // These totals only drive progress output. A collection with no row counts as 0.
        counts.CommandText = "SELECT collection_name,entity_count FROM collection_statistics;";
        var collectionTotals = new Dictionary<string, long>(StringComparer.Ordinal);
        using (var reader = await counts.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken))
                collectionTotals[reader.GetString(0)] = reader.GetInt64(1);

        // Derived search indexes are disposable, but every user-visible
        // checkpoint, spatial document and model bundle must be preserved.
        var auxiliary = ModelCollections.Keys.Concat(metadata).Concat([
            "spatial_index_node", "spatial_index_rowid",
            "spatial_index_parent", "sqlite_stat1"]).ToHashSet(StringComparer.Ordinal);
        // Indexes are not listed, so only tables, views and triggers can trip this check. Every
        // listed object must be an allowed table.
        using (var schema = source.CreateCommand())
        {
            schema.Transaction = snapshot;
            schema.CommandText = "SELECT type,name FROM sqlite_schema WHERE type IN ('table','view','trigger');";
            using var reader = schema.ExecuteReader();
            while (reader.Read())
            {
                if (reader.GetString(0) != "table" || !auxiliary.Contains(reader.GetString(1)))
                    throw new InvalidDataException("Direct migration encountered an extension schema object; use the preserving copy migration.");
            }
        }
        foreach (var collection in ModelCollections.Keys)
        {
            using var command = source.CreateCommand();
            command.Transaction = snapshot;
            command.CommandText = "SELECT * FROM " + QuoteIdentifier(collection) + " LIMIT 0;";
            using var reader = command.ExecuteReader();
            // Exactly five columns with these names are required, in any order.
            if (reader.FieldCount != 5 || !Enumerable.Range(0, 5).Select(reader.GetName).ToHashSet(StringComparer.Ordinal).SetEquals(
                ["internal_id", "element_id", "ordinal", "json", "entity_revision"]))
                throw new InvalidDataException("Direct migration encountered extended collection columns; use the preserving copy migration.");
        }

        // The build directory sits beside the target, so the final Directory.Move stays on the
        // same volume.
        var temporaryDirectory = targetDirectory + ".building-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(temporaryDirectory);
        var database = Path.Combine(temporaryDirectory, DatabaseFileName);
        try
        {
            await using (var target = OpenConnection(database, SqliteOpenMode.ReadWriteCreate))
            {
                await target.OpenAsync(cancellationToken);
                var phase = Stopwatch.StartNew();
                // The page size takes effect only before the first table exists, so it must
                // precede schema creation. It is verified afterwards.
                await ExecuteNonQueryAsync(target, "PRAGMA page_size=" + (pageKiB * 1024) +
                    ";", cancellationToken);
                await InitializeSchemaAsync(target, identity.ProjectId, identity.Name, cancellationToken);
                if (Convert.ToInt32(await ExecuteScalarAsync(target, "PRAGMA page_size;", cancellationToken)) != pageKiB * 1024)
                    throw new InvalidOperationException("The fresh database did not adopt the requested page size.");
                var journalMode = rollbackBuild ? "DELETE" : "WAL";
                // journal_mode returns the mode actually in force, usually in lower case, so the
                // comparison ignores case.
                var mode = (string)await ExecuteScalarAsync(target, "PRAGMA journal_mode=" + journalMode + ";", cancellationToken);
                if (!journalMode.Equals(mode, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The private target did not adopt the requested journal mode.");
                // A negative cache_size counts KiB, so 128 MiB becomes -131072. With
                // wal_autocheckpoint=0 the WAL grows until the explicit TRUNCATE checkpoint at the
                // end.
                await ExecuteNonQueryAsync(target, "PRAGMA synchronous=" +
                    (rollbackBuild ? "EXTRA" : "FULL") + "; PRAGMA cache_size=-" +
                    pagerCacheMiB * 1024 + "; PRAGMA wal_autocheckpoint=0;",
                    cancellationToken);
                // SQLite reports FULL as 2 and EXTRA as 3.
                if (Convert.ToInt32(await ExecuteScalarAsync(
                        target, "PRAGMA synchronous;", cancellationToken)) !=
                    (rollbackBuild ? 3 : 2))
                    throw new InvalidOperationException("The private target did not adopt the required durability level.");
                var version = await ExecuteScalarAsync(target, "SELECT sqlite_version();", cancellationToken);
                Console.WriteLine($"Direct migration SQLite {version}, pager cache {pagerCacheMiB} MiB");
                Console.WriteLine($"Direct database page size: {pageKiB} KiB");
                Console.WriteLine("Build journal: " + journalMode + ", synchronous=" +
                    (rollbackBuild ? "EXTRA" : "FULL"));
                Console.WriteLine($"Fresh schema completed: {phase.Elapsed.TotalSeconds:F2}s; source held as read-only snapshot");

                // All copying runs in one transaction, so nothing is committed unless every table
                // and index succeeds.
                using var transaction = target.BeginTransaction();
                phase.Restart();
                foreach (var table in metadata)
                {
                    // Whatever rows the fresh schema holds are cleared first, so each table ends
                    // up as an exact copy of the source.
                    await ExecuteNonQueryAsync(target, transaction, "DELETE FROM " + QuoteIdentifier(table) + ";", cancellationToken);
                    using var copy = source.CreateCommand();
                    copy.Transaction = snapshot;
                    copy.CommandText = "SELECT * FROM " + QuoteIdentifier(table) + ";";
                    using var reader = await copy.ExecuteReaderAsync(cancellationToken);
                    using var insert = target.CreateCommand();
                    insert.Transaction = transaction;
                    // Column names come from the source, so the target must have columns with the
                    // same names.
                    var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).Select(QuoteIdentifier).ToArray();
                    var parameters = Enumerable.Range(0, reader.FieldCount).Select(index => "$p" + index).ToArray();
                    insert.CommandText = $"INSERT INTO {QuoteIdentifier(table)}({string.Join(',', names)}) VALUES({string.Join(',', parameters)});";
                    // Parameters are created once and refilled by position for each row. NULL
                    // arrives as DBNull from GetValue.
                    foreach (var parameter in parameters) insert.Parameters.AddWithValue(parameter, DBNull.Value);
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        for (var index = 0; index < reader.FieldCount; ++index)
                            insert.Parameters[index].Value = reader.GetValue(index);
                        await insert.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
                Console.WriteLine($"Source metadata and spatial index copied: {phase.Elapsed.TotalSeconds:F2}s");

                foreach (var table in ModelCollections.Keys)
                {
                    phase.Restart();
                    var total = collectionTotals.GetValueOrDefault(table);
                    var nextProgressReport = TimeSpan.FromSeconds(10);
                    Console.WriteLine($"Migrating {table}: 0/{total:N0} rows (0.0%)");
                    // The unique indexes are dropped for the bulk load and recreated afterwards.
                    // Duplicate element_id or ordinal values then fail at recreation and abort the
                    // migration.
                    await ExecuteNonQueryAsync(target, transaction, $"DROP INDEX {QuoteIdentifier("ux_" + table + "_element_id")}; DROP INDEX {QuoteIdentifier("ux_" + table + "_ordinal")};", cancellationToken);
                    using var read = source.CreateCommand();
                    read.Transaction = snapshot;
                    read.CommandText = "SELECT internal_id,element_id,ordinal,json,entity_revision FROM " + QuoteIdentifier(table) + " ORDER BY ordinal;";
                    using var reader = await read.ExecuteReaderAsync(cancellationToken);
                    using var insert = target.CreateCommand();
                    insert.Transaction = transaction;
                    foreach (var name in new[] { "$internalId", "$elementId", "$ordinal", "$entityRevision" })
                        insert.Parameters.AddWithValue(name, DBNull.Value);
                    long count = 0;
                    while (true)
                    {
                        // A verified Brotli stream is a recompressed equivalent. Bounded
                        // batches keep memory fixed while letting declaration parsing
                        // scale instead of waiting for SQLite's single writer.
                        var batch = new List<(string Id, object Element, long Ordinal, string Json, long Revision)>();
                        long batchCharacters = 0;
                        // A batch ends at 256 rows or about 4M UTF-16 characters, whichever comes
                        // first. A single oversized row still forms its own batch.
                        while (batch.Count < 256 && await reader.ReadAsync(cancellationToken))
                        {
                            var json = reader.GetString(3);
                            batch.Add((reader.GetString(0), reader.GetValue(1), reader.GetInt64(2), json, reader.GetInt64(4)));
                            batchCharacters += json.Length;
                            if (batchCharacters >= 4L * 1024 * 1024) break;
                        }
                        if (batch.Count == 0) break;
                        var encoded = new BrasaRixRowCodec.Row[batch.Count];
                        // Encoding uses one to eight threads and leaves one core free. Inserts
                        // stay sequential on the single target connection.
                        Parallel.For(0, batch.Count, new ParallelOptions
                        {
                            CancellationToken = cancellationToken,
                            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, 8)
                        }, index => encoded[index] = BrasaRixRowCodec.Split(batch[index].Json));
                        // Recompressed value equality is the verification. Reopening
                        // and decoding every reader row would roughly double runtime.
                        for (var index = 0; index < batch.Count; ++index)
                        {
                            insert.Parameters["$internalId"].Value = batch[index].Id;
                            insert.Parameters["$elementId"].Value = batch[index].Element;
                            insert.Parameters["$ordinal"].Value = batch[index].Ordinal;
                            insert.Parameters["$entityRevision"].Value = batch[index].Revision;
                            ConfigureStructuredInsert(insert, table, encoded[index]);
                            await insert.ExecuteNonQueryAsync(cancellationToken);
                            ++count;
                        }
                        // Progress is checked only between batches, at most once every 10 seconds.
                        if (phase.Elapsed >= nextProgressReport)
                        {
                            // The percentage is capped at 100 because the stored totals can differ
                            // from the rows actually read. A total of 0 shows 0%.
                            var percent = total > 0 ? Math.Min(100, count * 100.0 / total) : 0;
                            Console.WriteLine($"Migrating {table}: {count:N0}/{total:N0} rows ({percent:F1}%), elapsed {phase.Elapsed:hh\\:mm\\:ss}");
                            nextProgressReport = phase.Elapsed + TimeSpan.FromSeconds(10);
                        }
                    }
                    await ExecuteNonQueryAsync(target, transaction,
                        $"CREATE UNIQUE INDEX {QuoteIdentifier("ux_" + table + "_element_id")} ON {QuoteIdentifier(table)}(element_id) WHERE element_id IS NOT NULL; CREATE UNIQUE INDEX {QuoteIdentifier("ux_" + table + "_ordinal")} ON {QuoteIdentifier(table)}(ordinal);",
                        cancellationToken);
                    Console.WriteLine($"Migrated {table}: {count:N0} rows, {phase.Elapsed.TotalSeconds:F2}s");
                }
                phase.Restart();
                if (deferSearchIndexes)
                    await BuildStructuredNavigationIndexesAsync(
                        target, transaction, cancellationToken);
                else
                    await BuildStructuredIndexesAsync(target, transaction, cancellationToken,
                        reportProgress: true,
                        compactSearch: compactSearch);
                Console.WriteLine($"Catalog indexes completed: {phase.Elapsed.TotalSeconds:F2}s");
                // The version bump commits together with the copied data.
                await ExecuteNonQueryAsync(target, transaction,
                    "UPDATE project_state SET schema_version=3;",
                    cancellationToken);
                phase.Restart();
                Console.WriteLine("Committing canonical store...");
                if (rollbackBuild)
                    Console.WriteLine("Private rollback journal: " +
                        (File.Exists(database + "-journal")
                            ? new FileInfo(database + "-journal").Length : 0) + " bytes");
                await transaction.CommitAsync(cancellationToken);
                Console.WriteLine($"Canonical commit completed: {phase.Elapsed.TotalSeconds:F2}s");
                // The journal mode cannot change inside a transaction, so WAL is restored only
                // after the commit.
                if (rollbackBuild)
                {
                    phase.Restart();
                    var restored = (string)await ExecuteScalarAsync(
                        target, "PRAGMA journal_mode=WAL;", cancellationToken);
                    if (!"wal".Equals(restored, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Could not restore WAL before publication.");
                    await ExecuteNonQueryAsync(
                        target, "PRAGMA synchronous=FULL;", cancellationToken);
                    Console.WriteLine($"Restored runtime WAL: {phase.Elapsed.TotalSeconds:F2}s");
                }
                // The database is checkpointed and checked before any artifacts are copied.
                await FinishMigrationDatabaseAsync(target, database, cancellationToken);
            }

            CopyProjectArtifacts(sourceDirectory, temporaryDirectory, cancellationToken, projectRoot: true);
            Directory.CreateDirectory(Path.Combine(temporaryDirectory, "cache"));
            Directory.CreateDirectory(Path.Combine(temporaryDirectory, "objects"));
            // This is the last cancellation point, because the move below publishes the target.
            cancellationToken.ThrowIfCancellationRequested();
            Directory.Move(temporaryDirectory, targetDirectory);
            Console.WriteLine($"Migration peak working set: {Process.GetCurrentProcess().PeakWorkingSet64} bytes");
            return await InspectAsync(targetDirectory, cancellationToken);
        }
        catch
        {
            if (Directory.Exists(temporaryDirectory))
                Directory.Delete(temporaryDirectory, true);
            throw;
        }
    }

    private static async Task FinishMigrationDatabaseAsync(
        SqliteConnection connection, string database, CancellationToken cancellationToken)
    {
        var phase = Stopwatch.StartNew();
        var walPath = database + "-wal";
        Console.WriteLine($"Checkpointing canonical store: " +
            $"{(File.Exists(walPath) ? new FileInfo(walPath).Length : 0)} WAL bytes");
        using (var checkpoint = connection.CreateCommand())
        {
            // TRUNCATE returns busy, log frames and checkpointed frames. Success needs busy=0 and
            // every frame checkpointed.
            checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            using var result = await checkpoint.ExecuteReaderAsync(cancellationToken);
            if (!await result.ReadAsync(cancellationToken) || result.GetInt32(0) != 0 ||
                result.GetInt64(1) != result.GetInt64(2))
                throw new IOException("The private migration checkpoint did not complete; the target will not be published.");
        }
        Console.WriteLine($"Canonical checkpoint completed: {phase.Elapsed.TotalSeconds:F2}s");
        phase.Restart();
        // quick_check returns a single "ok" row only when no problem is found.
        if ((string)await ExecuteScalarAsync(connection, "PRAGMA quick_check;",
            cancellationToken) != "ok")
            throw new InvalidDataException("Migrated project structural verification failed.");
        Console.WriteLine($"Publication structural verification completed: {phase.Elapsed.TotalSeconds:F2}s");
    }
}

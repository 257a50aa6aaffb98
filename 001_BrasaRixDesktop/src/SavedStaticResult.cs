/*
 * Loads a saved simulation result and keeps its small metadata in memory, while the map's feature
 * rows stay on disk as byte ranges. Read streams the file once, hashing it and tokenizing it, and
 * records where each top-level value, each map child and each feature row starts and ends. Only
 * after the SHA-256 matches are the metadata ranges re-read and parsed. The returned map object is
 * linked to its reader through a weak table, so WritePage and Graphics can later serve rows from
 * the still-open file. Archive inputs are parsed whole, but their features are detached in the
 * same way, and unchanged files reuse their index from a size-bounded cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Caching.Memory;

namespace BrasaRix.Desktop;

internal sealed class SavedStaticResult
{
    /// <summary>
    /// Keys are the map objects handed to callers. The weak table keeps each reader, and with it
    /// the open file, reachable for as long as its map object is reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<JsonObject, SavedStaticResult> Owners = new();
    /// <summary>
    /// Holds, for archive inputs, the features array that was taken out of the map, together with
    /// its hash.
    /// </summary>
    private static readonly ConditionalWeakTable<JsonObject, MemoryResult> MemoryOwners = new();
    /// <summary>
    /// With SizeLimit set, every entry needs a Size; entries are sized as metadata bytes plus 24
    /// per row, so the limit roughly caps retained metadata.
    /// </summary>
    private static readonly MemoryCache RecentlyRead = new(new MemoryCacheOptions { SizeLimit = 64L * 1024 * 1024 });
    private readonly FileStream file;
    private readonly string hash;
    /// <summary>
    /// Sorted by strictly increasing Ordinal, which Read enforces; WritePage relies on this for its
    /// binary search.
    /// </summary>
    private readonly Row[] rows;

    private SavedStaticResult(FileStream file, Row[] rows, string hash)
    {
        this.file = file;
        this.rows = rows;
        this.hash = hash;
    }

    internal static JsonObject Read(string path, string expectedHash)
    {
        // Archives are checked against the hash of the whole file before they are parsed, with the
        // parse capped at 256 MiB.
        if (ResultBlob.IsArchive(path))
        {
            var archiveBytes = File.ReadAllBytes(path);
            if (!Convert.ToHexString(SHA256.HashData(archiveBytes)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Saved result checksum mismatch.");
            var archiveResult = ResultBlob.ReadObject(path, 256L * 1024 * 1024);
            if (archiveResult["map"] is JsonObject archiveMap && archiveMap["features"] is JsonArray features)
            {
                // Callers see an empty features array; the real rows are served from MemoryOwners
                // by WritePage and Graphics.
                archiveMap["features"] = new JsonArray();
                MemoryOwners.Add(archiveMap, new MemoryResult(expectedHash, features));
            }
            return archiveResult;
        }
        // Normalizing the path lets relative and absolute spellings of one file share a cache
        // entry.
        path = Path.GetFullPath(path);
        var info = new FileInfo(path);
        info.Refresh();
        var cacheKey = (path, expectedHash);
        // A hit needs the same length, write time and creation time as when the entry was stored;
        // otherwise the file is indexed again.
        if (RecentlyRead.TryGetValue(cacheKey, out CachedResult? cached)
            && cached is not null
            && info.Length == cached.Length
            && info.LastWriteTimeUtc == cached.Written
            && info.CreationTimeUtc == cached.Created)
        {
            // The template is cloned so caller edits don't leak into the cache, and the new map is
            // registered with the same reader, so several maps can share one open file.
            var reusedTemplate = cached.Template.DeepClone().AsObject();
            if (reusedTemplate["map"] is JsonObject reusedMap) Owners.Add(reusedMap, cached.Archive);
            return reusedTemplate;
        }
        // FileShare.Delete lets the file be removed or replaced while this handle stays open for
        // later positional reads.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 128 * 1024, FileOptions.SequentialScan);
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var chunk = new byte[128 * 1024];
            // live counts buffered bytes not yet consumed by the reader, and stream is the file
            // offset of chunk[0], so stream plus a buffer index gives an absolute file offset.
            int live = 0, read;
            long stream = 0;
            var state = default(JsonReaderState);
            var rows = new List<Row>();
            var fields = new List<Field>();
            string? name = null;
            string? mapChild = null;
            // A value of -1 means no value, child or row is currently open.
            long start = -1, childStart = -1, row = -1;
            int ordinal = -1;
            long metadataBytes = 0;
            bool hasMap = false, inMap = false, inFeatures = false, inProperties = false, readingOrdinal = false, complete = false;
            do
            {
                // A full buffer means one token did not fit. The buffer doubles from 128 KiB to
                // 256 KiB, 512 KiB and 1 MiB; a token that still fills 1 MiB fails.
                if (live == chunk.Length)
                {
                    if (chunk.Length >= 1024 * 1024) throw new InvalidDataException("A saved result JSON token is too large.");
                    Array.Resize(ref chunk, chunk.Length * 2);
                }
                read = file.Read(chunk, live, chunk.Length - live);
                // Only the newly read bytes are hashed, so the digest covers each file byte
                // exactly once in this single pass.
                sha.AppendData(chunk, live, read);
                live += read;
                // The read is the final block only at end of file, and the saved state carries
                // partial-token progress across refills.
                var reader = new Utf8JsonReader(chunk.AsSpan(0, live), read == 0, state);
                while (reader.Read())
                {
                    var type = reader.TokenType;
                    var depth = reader.CurrentDepth;
                    var tokenStart = stream + reader.TokenStartIndex;
                    var tokenEnd = stream + reader.BytesConsumed;
                    if (type == JsonTokenType.PropertyName)
                    {
                        // Depth 1 holds root property names, depth 2 holds map children, depth 4
                        // holds a feature's own keys and depth 5 holds keys inside its properties
                        // object.
                        if (depth == 1) name = reader.GetString();
                        else if (inMap && depth == 2) mapChild = reader.GetString();
                        else if (inFeatures && depth == 4) inProperties = reader.ValueTextEquals("properties");
                        else if (inProperties && depth == 5 && reader.ValueTextEquals("ordinal")) readingOrdinal = true;
                        continue;
                    }
                    // The first value token after a root name marks where that value starts; only
                    // an object under "map" turns on map tracking.
                    if (depth == 1 && name is not null && start < 0) { start = tokenStart; inMap = name == "map" && type == JsonTokenType.StartObject; if (inMap) hasMap = true; }
                    if (inMap && depth == 2 && mapChild is not null && childStart < 0) { childStart = tokenStart; if (mapChild == "features" && type == JsonTokenType.StartArray) inFeatures = true; }
                    if (inFeatures && depth == 3 && type == JsonTokenType.StartObject) { row = tokenStart; ordinal = -1; }
                    // The flag makes the token right after "ordinal" its value; GetInt32 throws
                    // unless that value is a number that fits an int.
                    if (readingOrdinal) { ordinal = reader.GetInt32(); readingOrdinal = false; }
                    if (inFeatures && depth == 3 && type == JsonTokenType.EndObject)
                    {
                        // For example, ordinals 4 then 4 fail, because each row must exceed the
                        // previous one; rows without an ordinal, or longer than 64 MiB, fail too.
                        if (row < 0 || ordinal < 0 || (rows.Count > 0 && ordinal <= rows[^1].Ordinal) || tokenEnd - row > 64 * 1024 * 1024) throw new InvalidDataException("Saved map rows must have increasing source ordinals and bounded geometry.");
                        rows.Add(new Row(row, checked((int)(tokenEnd - row)), ordinal));
                        row = -1;
                        inProperties = false;
                    }
                    // These tokens finish a value: a scalar, or the closing token of a container,
                    // which the reader reports at the container's own depth.
                    bool bounded = type is JsonTokenType.EndObject or JsonTokenType.EndArray or JsonTokenType.String or JsonTokenType.Number or JsonTokenType.True or JsonTokenType.False or JsonTokenType.Null;
                    if (inMap && depth == 2 && childStart >= 0 && bounded)
                    {
                        // The features range is not stored as a field because its rows are indexed
                        // one by one.
                        if (!inFeatures) RememberField(mapChild!, childStart, tokenEnd, true, ref metadataBytes, ref fields);
                        inFeatures = false;
                        mapChild = null;
                        childStart = -1;
                    }
                    if (depth == 1 && start >= 0 && bounded)
                    {
                        // The map itself is not stored; its children were stored individually as
                        // map fields.
                        if (!inMap) RememberField(name!, start, tokenEnd, false, ref metadataBytes, ref fields);
                        name = null;
                        start = -1;
                        inMap = false;
                    }
                    if (depth == 0 && type == JsonTokenType.EndObject) complete = true;
                }
                // Unconsumed bytes, such as a partial token, move to the front of the buffer and
                // stream advances past what was consumed.
                int consumed = checked((int)reader.BytesConsumed);
                state = reader.CurrentState;
                Array.Copy(chunk, consumed, chunk, 0, live - consumed);
                live -= consumed;
                stream += consumed;
            } while (read != 0);
            // Leftover bytes or a missing root close mean the file was truncated.
            if (live != 0 || !complete) throw new InvalidDataException("Incomplete saved simulation.");
            // The checksum is verified before any metadata is parsed or returned.
            if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The saved simulation could not be read.");
            var shell = new JsonObject();
            var template = new JsonObject();
            // The reader is built first so its positional reads can fetch each recorded field
            // range.
            var archive = new SavedStaticResult(file, rows.ToArray(), expectedHash);
            foreach (var field in fields)
            {
                var nodeBytes = archive.Bytes(field.Offset, field.Length);
                var node = JsonNode.Parse(nodeBytes);
                (field.Map ? template : shell)[field.Name] = node;
            }
            // With a map, the reader keeps the file open to serve rows later; without one there is
            // nothing to page, so the handle is closed.
            if (hasMap)
            {
                template["features"] = new JsonArray();
                shell["map"] = template;
                Owners.Add(template, archive);
                // The entry is cached only if the file's stats did not change during the read, so
                // the cached index matches the bytes that were hashed.
                var current = new FileInfo(path);
                if (current.Length == info.Length && current.LastWriteTimeUtc == info.LastWriteTimeUtc && current.CreationTimeUtc == info.CreationTimeUtc)
                    RecentlyRead.Set(
                        cacheKey,
                        new CachedResult(current.Length, current.LastWriteTimeUtc, current.CreationTimeUtc, shell.DeepClone().AsObject(), archive),
                        new MemoryCacheEntryOptions { Size = metadataBytes + rows.Count * 24L, SlidingExpiration = TimeSpan.FromMinutes(5) });
            }
            else file.Dispose();
            return shell;
        }
        catch
        {
            // Any failure closes the handle before the exception is rethrown.
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Prefers in-memory archive features, serializing each row again; otherwise streams on-disk
    /// rows; returns null for maps that did not come from Read.
    /// </summary>
    internal static RoadResultGraphics.Manifest? Graphics(JsonObject map, string projectPath)
        => MemoryOwners.TryGetValue(map, out var memory)
            ? RoadResultGraphics.Prepare(projectPath, memory.Hash,
                () => memory.Features.Select(row => new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(row))),
                () => map["skipped"]?.GetValue<int>() ?? 0)
            : !Owners.TryGetValue(map, out var archive) ? null : RoadResultGraphics.Prepare(projectPath, archive.hash,
                () => archive.FeatureRows(),
                () => map["skipped"]?.GetValue<int>() ?? 0);

    /// <summary>
    /// Groups neighbouring rows into reads whose span stays within 4 MiB and yields slices of each
    /// shared buffer. A row larger than that is still read on its own, because end starts at first
    /// + 1. The file is read only while the sequence is enumerated.
    /// </summary>
    private IEnumerable<ArraySegment<byte>> FeatureRows()
    {
        for (int first = 0; first < rows.Length;)
        {
            int end = first + 1;
            while (end < rows.Length && rows[end].Offset + rows[end].Length - rows[first].Offset <= 4L * 1024 * 1024) end++;
            var bytes = Bytes(rows[first].Offset, checked((int)(rows[end - 1].Offset + rows[end - 1].Length - rows[first].Offset)));
            for (int i = first; i < end; i++)
                yield return new ArraySegment<byte>(bytes, checked((int)(rows[i].Offset - rows[first].Offset)), rows[i].Length);
            first = end;
        }
    }

    /// <summary>
    /// Positional reads leave the stream position unchanged and loop over short reads; a zero-byte
    /// read means the file is now shorter than the recorded range.
    /// </summary>
    private byte[] Bytes(long offset, int length)
    {
        var result = new byte[length];
        int done = 0;
        while (done < length)
        {
            int read = RandomAccess.Read(file.SafeFileHandle, result.AsSpan(done), offset + done);
            if (read == 0) throw new EndOfStreamException();
            done += read;
        }
        return result;
    }

    /// <summary>
    /// Writes the map's non-paging fields, then up to limit features whose ordinal is greater than
    /// afterOrdinal; returns false for unknown maps.
    /// </summary>
    internal static bool WritePage(Utf8JsonWriter writer, JsonObject map, JsonElement args)
    {
        if (MemoryOwners.TryGetValue(map, out var memory))
        {
            if (args.TryGetProperty("runId", out var supplied)
                && supplied.GetString() != map["runId"]?.GetValue<string>())
                throw new InvalidOperationException("Result source changed during loading.");
            int memoryAfter = args.TryGetProperty("afterOrdinal", out var afterValue) ? afterValue.GetInt32() : -1;
            int memoryLimit = args.TryGetProperty("limit", out var limitValue) ? limitValue.GetInt32() : 5000;
            if (memoryAfter < -1 || memoryLimit is < 1 or > 10000) throw new InvalidDataException("Invalid results page bounds.");
            // Taking limit + 1 rows detects whether more remain. For example, with afterOrdinal
            // 10, limit 2 and ordinals 11, 12 and 13, rows 11 and 12 are written, hasMore is true
            // and nextOrdinal is 12.
            var selected = memory.Features.Where(row => row!["properties"]!["ordinal"]!.GetValue<int>() > memoryAfter).Take(memoryLimit + 1).ToArray();
            writer.WriteStartObject();
            foreach (var field in map)
                if (field.Key is not ("features" or "hasMore" or "nextOrdinal" or "skipped" or "completeSavedMap"))
                {
                    writer.WritePropertyName(field.Key);
                    if (field.Value is null) writer.WriteNullValue(); else field.Value.WriteTo(writer);
                }
            writer.WritePropertyName("features");
            writer.WriteStartArray();
            foreach (var feature in selected.Take(memoryLimit)) feature!.WriteTo(writer);
            writer.WriteEndArray();
            writer.WriteBoolean("hasMore", selected.Length > memoryLimit);
            writer.WriteBoolean("completeSavedMap", true);
            writer.WriteNumber("nextOrdinal", selected.Length == 0 ? memoryAfter : selected[Math.Min(selected.Length, memoryLimit) - 1]!["properties"]!["ordinal"]!.GetValue<int>());
            // The skipped count is reported only on the first page, where afterOrdinal is -1.
            writer.WriteNumber("skipped", memoryAfter == -1 ? map["skipped"]?.GetValue<int>() ?? 0 : 0);
            writer.WriteEndObject();
            return true;
        }
        if (!Owners.TryGetValue(map, out var archive)) return false;
        int after = args.TryGetProperty("afterOrdinal", out var afterPage) ? afterPage.GetInt32() : -1;
        int limit = args.TryGetProperty("limit", out var limitPage) ? limitPage.GetInt32() : 5000;
        if (after < -1 || limit is < 1 or > 10000) throw new InvalidDataException("Invalid results page bounds.");
        if (args.TryGetProperty("runId", out var runId) && runId.GetString() != map["runId"]?.GetValue<string>()) throw new InvalidOperationException("Result source changed during loading.");
        int first = 0, high = archive.rows.Length;
        // Finds the first row whose ordinal exceeds after; for ordinals [2, 5, 9] and after 5,
        // first becomes 2.
        while (first < high) { int middle = first + (high - first) / 2; if (archive.rows[middle].Ordinal <= after) first = middle + 1; else high = middle; }
        int count = first;
        long chunkBytes = 0;
        // The page grows while it stays under limit and the byte span stays within 8 MiB; the
        // first row is always taken, however large it is.
        for (; count < archive.rows.Length && count - first < limit; count++)
        {
            long candidate = archive.rows[count].Offset + archive.rows[count].Length - archive.rows[first].Offset;
            if (count > first && candidate > 8L * 1024 * 1024) break;
            chunkBytes = candidate;
        }
        writer.WriteStartObject();
        foreach (var field in map)
            if (field.Key is not ("features" or "hasMore" or "nextOrdinal" or "skipped" or "completeSavedMap"))
            {
                writer.WritePropertyName(field.Key);
                if (field.Value is null) writer.WriteNullValue(); else field.Value.WriteTo(writer);
            }
        writer.WritePropertyName("features");
        writer.WriteStartArray();
        if (count > first)
        {
            // One read covers the whole span, and each row is written as raw JSON from its slice,
            // leaving out the separators between rows.
            var bytes = archive.Bytes(archive.rows[first].Offset, checked((int)chunkBytes));
            for (int i = first; i < count; i++)
                writer.WriteRawValue(bytes.AsSpan(checked((int)(archive.rows[i].Offset - archive.rows[first].Offset)), archive.rows[i].Length));
        }
        writer.WriteEndArray();
        writer.WriteBoolean("hasMore", count < archive.rows.Length);
        writer.WriteBoolean("completeSavedMap", true);
        // Without rows, nextOrdinal echoes after, so the client's cursor stays in place.
        writer.WriteNumber("nextOrdinal", count > first ? archive.rows[count - 1].Ordinal : after);
        writer.WriteNumber("skipped", after == -1 ? map["skipped"]?.GetValue<int>() ?? 0 : 0);
        writer.WriteEndObject();
        return true;
    }

    /// <summary>
    /// Offset is the absolute file position of a feature object's opening brace, and Length runs
    /// through its closing brace.
    /// </summary>
    private readonly record struct Row(long Offset, int Length, int Ordinal);
    /// <summary>
    /// Map selects whether the parsed value goes into the map template or into the top-level shell.
    /// </summary>
    private readonly record struct Field(string Name, long Offset, int Length, bool Map);
    private sealed record MemoryResult(string Hash, JsonArray Features);
    private sealed record CachedResult(long Length, DateTime Written, DateTime Created, JsonObject Template, SavedStaticResult Archive);

    /// <summary>
    /// Caps the total metadata at 32 MiB and the field count at 256 before recording the range.
    /// </summary>
    private static void RememberField(string name, long start, long end, bool map, ref long metadataBytes, ref List<Field> fields)
    {
        if ((metadataBytes += end - start) > 32L * 1024 * 1024 || fields.Count >= 256) throw new InvalidDataException("Saved result metadata exceeds its bounded reader.");
        fields.Add(new Field(name, start, checked((int)(end - start)), map));
    }
}

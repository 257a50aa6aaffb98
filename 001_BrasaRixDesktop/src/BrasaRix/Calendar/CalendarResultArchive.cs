/*
 * Keeps per-day calendar results, a recovery checkpoint and a modal state snapshot as entries of
 * one zip archive, results.bin, where each entry is a gzip-compressed binary record that starts
 * with an eight-byte ASCII header. Readers resolve a requested path first as a loose file and
 * otherwise as the entry with that file name inside results.bin in the same folder. Writers go
 * through Builder, which loads the archive into memory, replaces entries there, and on Commit
 * writes the whole archive to a temporary file that is then moved over results.bin. MigrateLegacy
 * folds older loose JSON day files into the archive, re-reads and verifies them, and only then
 * deletes the originals.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrasaRix.Desktop;

namespace BrasaRix.Calendar;

internal static class CalendarResultArchive
{
    private static readonly object CacheLock = new();
    /// <summary>
    /// Single-slot cache of the most recently read archive, reused only while full path, length and
    /// UTC write time all still match the file on disk.
    /// </summary>
    private static (string Path, long Length, DateTime Written, byte[] Data)? Cached;

    /// <summary>
    /// One day's result: its metadata JSON plus the arc records in stored order.
    /// </summary>
    internal sealed record Day(JsonElement Metadata, CalendarArc[] Arcs);

    /// <summary>Converts all legacy per-day archives into one migration transaction.</summary>
    internal static object MigrateLegacy(string folder)
    {
        // Files are sorted ordinally and initial.json is put in front, so the initial state is
        // written first and the days follow in name order.
        List<string> oldFiles = Directory.GetFiles(folder, "day-*.json").OrderBy(path => path, StringComparer.Ordinal).ToList();
        string initial = Path.Combine(folder, "initial.json");
        if (File.Exists(initial)) oldFiles.Insert(0, initial);
        // With nothing to migrate, no archive is created or touched.
        if (oldFiles.Count == 0) return new { migrated = false, fileCount = 0L, byteCount = 0L };

        var verification = new List<(string Path, int Day, byte[] Digest, long Length, DateTime Written)>();
        Checkpoint? migratedCheckpoint = null;
        using (var builder = new Builder(folder))
        {
            foreach (string file in oldFiles)
            {
                var info = new FileInfo(file);
                // The day number is the text after the "day-" prefix; a remainder that is not an
                // integer throws before Commit, so results.bin stays unchanged.
                int day = Path.GetFileName(file) == "initial.json" ? -1 : int.Parse(Path.GetFileNameWithoutExtension(file)[4..]);
                Day old = ReadDay(file);
                // The digest covers the normalized metadata and arcs, and is kept with the file's
                // length and write time so the archived copy can be checked against it later.
                byte[] digest = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { old.Metadata, Arcs = old.Arcs }, CalendarFiles.Json));
                verification.Add((file, day, digest, info.Length, info.LastWriteTimeUtc));
                builder.WriteDay(day, old.Metadata, old.Arcs);
                using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(file));
                // A checkpoint is taken only when it has both flows and costs; a later file that
                // carries one overrides earlier ones, so the last in order wins.
                if (document.RootElement.TryGetProperty("checkpoint", out JsonElement saved)
                    && saved.TryGetProperty("flows", out JsonElement flows)
                    && saved.TryGetProperty("costs", out JsonElement costs))
                    migratedCheckpoint = new(document.RootElement.GetProperty("fingerprint").GetString()!, saved.GetProperty("days").GetInt32(), JsonSerializer.Deserialize<double[]>(flows)!, JsonSerializer.Deserialize<double[]>(costs)!);
            }
            // Every day and the checkpoint land in results.bin in one write; if anything above
            // throws, disposing the builder drops the in-memory archive.
            builder.Commit(migratedCheckpoint);
        }
        foreach (var item in verification)
        {
            // Reading the .bin name resolves to the archive entry just committed, because no loose
            // .bin file exists next to the legacy JSON.
            Day migrated = ReadDay(Path.Combine(folder, item.Day < 0 ? "initial.bin" : $"day-{item.Day:D4}.bin"));
            byte[] migratedDigest = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { migrated.Metadata, Arcs = migrated.Arcs }, CalendarFiles.Json));
            // The length and write-time checks also abort if a legacy file changed after it was
            // read, before anything is deleted.
            if (!migratedDigest.AsSpan().SequenceEqual(item.Digest) || new FileInfo(item.Path).Length != item.Length || new FileInfo(item.Path).LastWriteTimeUtc != item.Written)
                throw new InvalidDataException("Calendar archive migration verification failed.");
        }
        if (migratedCheckpoint is not null)
        {
            // The saved array lengths are passed as the expected ones, so only a matching
            // checkpoint is accepted.
            var migrated = ReadCheckpoint(folder, migratedCheckpoint.Flows.Length, migratedCheckpoint.Costs.Length);
            if (migrated!.Fingerprint != migratedCheckpoint.Fingerprint || migrated.Days != migratedCheckpoint.Days || !migrated.Flows.AsSpan().SequenceEqual(migratedCheckpoint.Flows) || !migrated.Costs.AsSpan().SequenceEqual(migratedCheckpoint.Costs))
                throw new InvalidDataException("Calendar recovery checkpoint changed during migration.");
        }
        // Originals are removed only after every day and the checkpoint have verified.
        foreach (var item in verification) File.Delete(item.Path);
        // byteCount reports the size of the resulting archive, not of the deleted files.
        return new { migrated = true, dayCount = verification.Count(item => item.Day >= 0), fileCount = verification.Count, byteCount = new FileInfo(Path.Combine(folder, "results.bin")).Length };
    }

    internal static string DayPath(string folder, int day)
    {
        // Example: day 7 becomes "day-0007"; any negative day maps to "initial".
        string name = day < 0 ? "initial" : $"day-{day:D4}";
        string binary = Path.Combine(folder, name + ".bin");
        string legacy = Path.Combine(folder, name + ".json");
        // A legacy JSON file wins over the binary name, so folders that were never migrated still
        // read.
        return File.Exists(legacy) ? legacy : binary;
    }

    /// <summary>
    /// An existing file is its own storage; otherwise the path is looked up inside results.bin in
    /// the same directory.
    /// </summary>
    internal static string StoragePath(string path)
        => File.Exists(path) ? path : Path.Combine(Path.GetDirectoryName(path)!, "results.bin");

    private static byte[] Bytes(string path)
    {
        var info = new FileInfo(path);
        lock (CacheLock)
        {
            // A hit returns the same array instance, so callers wrap it in read-only streams and
            // never modify it.
            if (Cached is { } cached && cached.Path == info.FullName && cached.Length == info.Length && cached.Written == info.LastWriteTimeUtc)
                return cached.Data;
            byte[] data = File.ReadAllBytes(path);
            Cached = (info.FullName, info.Length, info.LastWriteTimeUtc, data);
            return data;
        }
    }

    internal static bool Exists(string path)
    {
        if (File.Exists(path)) return true;
        string archive = StoragePath(path);
        if (!File.Exists(archive)) return false;
        using var memory = new MemoryStream(Bytes(archive), writable: false);
        using var zip = new ZipArchive(memory, ZipArchiveMode.Read);
        // Entries are named by the bare file name only, so any directory part of the path is
        // ignored.
        return zip.GetEntry(Path.GetFileName(path)) is not null;
    }

    private static Stream Open(string path)
    {
        if (File.Exists(path)) return File.OpenRead(path);
        string archive = StoragePath(path);
        // The zip and its backing stream are disposed on return, so the entry is copied into a
        // separate stream the caller owns.
        using var memory = new MemoryStream(Bytes(archive), writable: false);
        using var zip = new ZipArchive(memory, ZipArchiveMode.Read);
        using Stream entry = zip.GetEntry(Path.GetFileName(path))?.Open() ?? throw new FileNotFoundException("The calendar day is absent.", path);
        var copy = new MemoryStream();
        entry.CopyTo(copy);
        copy.Position = 0;
        return copy;
    }

    internal static Day ReadDay(string path)
    {
        // Legacy JSON days rebuild metadata from named properties; summary and arcs are required,
        // and the other properties become null when absent.
        if (Path.GetExtension(path) == ".json")
        {
            using JsonDocument legacyDocument = JsonDocument.Parse(File.ReadAllBytes(path));
            JsonElement root = legacyDocument.RootElement;
            JsonElement? Optional(string name) => root.TryGetProperty(name, out JsonElement value) ? value : null;
            return new(JsonSerializer.SerializeToElement(new { fingerprint = Optional("fingerprint"), summary = root.GetProperty("summary"), diagnostics = Optional("diagnostics"), modalOds = Optional("modalOds"), transitLoads = Optional("transitLoads"), suspendedPatterns = Optional("suspendedPatterns") }, CalendarFiles.Json), JsonSerializer.Deserialize<CalendarArc[]>(root.GetProperty("arcs"), CalendarFiles.Json)!);
        }
        using Stream raw = Open(path);
        using var gzip = new GZipStream(raw, CompressionMode.Decompress);
        using var buffered = new BufferedStream(gzip, 131072);
        using var reader = new BinaryReader(buffered, Encoding.UTF8);
        // Layout: magic, int32 metadata length, UTF-8 JSON metadata, int32 arc count, then each
        // arc's fields in the order WriteDayData writes them.
        RequireMagic(reader, "MSDAY001");
        int metadataLength = reader.ReadInt32();
        // Two bytes is the smallest JSON object ("{}"); the upper bound caps metadata at 16 MiB.
        if (metadataLength is < 2 or > 16_777_216) throw new InvalidDataException("Invalid calendar metadata length.");
        using JsonDocument document = JsonDocument.Parse(reader.ReadBytes(metadataLength));
        int count = Count(reader);
        CalendarArc[] arcs = new CalendarArc[count];
        for (int i = 0; i < count; i++)
            arcs[i] = new(reader.ReadInt32(), reader.ReadDouble(), Nullable(reader), reader.ReadBoolean(), reader.ReadDouble(), reader.ReadDouble(), Nullable(reader), reader.ReadBoolean());
        RequireEnd(reader);
        // Clone lets the metadata outlive the disposed document.
        return new(document.RootElement.Clone(), arcs);
    }

    private static void WriteDayData(BinaryWriter writer, object metadata, IReadOnlyList<CalendarArc> arcs)
    {
        writer.Write(Encoding.ASCII.GetBytes("MSDAY001"));
        byte[] metadataBytes = JsonSerializer.SerializeToUtf8Bytes(metadata, CalendarFiles.Json);
        writer.Write(metadataBytes.Length);
        writer.Write(metadataBytes);
        writer.Write(arcs.Count);
        foreach (CalendarArc arc in arcs)
        {
            writer.Write(arc.Ordinal);
            writer.Write(arc.Flow);
            // Nullable doubles are stored as a presence flag and, only when present, the value.
            Nullable(writer, arc.TimeSeconds);
            writer.Write(arc.Closed);
            writer.Write(arc.CapacityFactor);
            writer.Write(arc.TimeFactor);
            Nullable(writer, arc.BusTimeSeconds);
            writer.Write(arc.BusPriority);
        }
    }

    internal sealed record Checkpoint(string Fingerprint, int Days, double[] Flows, double[] Costs);

    /// <summary>
    /// Holds the whole archive in memory; nothing on disk changes until Commit, and disposing
    /// without Commit discards all writes.
    /// </summary>
    internal sealed class Builder : IDisposable
    {
        private readonly string path;
        private readonly MemoryStream memory = new();
        private ZipArchive? archive;
        /// <summary>
        /// When set, WriteDay passes the serialized metadata and the arcs through this hook and
        /// stores what it returns.
        /// </summary>
        internal Func<JsonElement, IReadOnlyList<CalendarArc>, JsonElement>? EnrichMetadata { get; set; }

        internal Builder(string folder)
        {
            path = Path.Combine(folder, "results.bin");
            // Existing entries are carried over so that entries which are not rewritten survive
            // the commit.
            if (File.Exists(path)) memory.Write(Bytes(path));
            else using (new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true)) { }
            memory.Position = 0;
            archive = new ZipArchive(memory, ZipArchiveMode.Update, leaveOpen: true);
        }

        private void Entry(string name, Action<BinaryWriter> write)
        {
            // Deleting the old entry first makes a rewrite replace it instead of adding a
            // duplicate name.
            archive!.GetEntry(name)?.Delete();
            using Stream stream = archive.CreateEntry(name, CompressionLevel.NoCompression).Open();
            using var gzip = new GZipStream(stream, CompressionLevel.Fastest);
            using var buffered = new BufferedStream(gzip, 131072);
            // Disposal runs writer, buffer, gzip, then entry stream, so buffered bytes are flushed
            // and the gzip trailer is written before the entry closes.
            using var writer = new BinaryWriter(buffered, Encoding.UTF8, leaveOpen: true);
            write(writer);
        }

        internal void WriteDay(int day, object metadata, IReadOnlyList<CalendarArc> arcs)
            => Entry(day < 0 ? "initial.bin" : $"day-{day:D4}.bin", writer => WriteDayData(writer, EnrichMetadata is null ? metadata : EnrichMetadata(JsonSerializer.SerializeToElement(metadata, CalendarFiles.Json), arcs), arcs));

        internal void WriteState<T>(T state)
            => Entry("modal-checkpoint.bin", writer =>
            {
                writer.Write(Encoding.ASCII.GetBytes("MSMOD001"));
                // The state goes through JSON first, and ResultBlob stores that element in its own
                // binary form.
                ResultBlob.WriteValue(writer, JsonSerializer.SerializeToElement(state, CalendarFiles.Json));
            });

        internal void Commit(Checkpoint? checkpoint)
        {
            // A second Commit does nothing, because the first one clears archive.
            if (archive is null) return;
            if (checkpoint is not null)
            {
                var saved = checkpoint;
                Entry("checkpoint.bin", writer =>
                {
                    // Equal lengths use MSCKP001 with one count, which ReadCheckpoint reuses for
                    // costs; e.g. 10 flows and 4 costs write MSCKP002 with counts 10 and 4.
                    bool modern = saved.Flows.Length != saved.Costs.Length;
                    writer.Write(Encoding.ASCII.GetBytes(modern ? "MSCKP002" : "MSCKP001"));
                    writer.Write(saved.Fingerprint);
                    writer.Write(saved.Days);
                    writer.Write(saved.Flows.Length);
                    if (modern) writer.Write(saved.Costs.Length);
                    foreach (double value in saved.Flows) writer.Write(value);
                    foreach (double value in saved.Costs) writer.Write(value);
                });
            }
            // Disposing the zip writes its central directory into memory; the bytes are not a
            // complete archive before this.
            archive.Dispose();
            archive = null;
            // A unique temporary name keeps concurrent commits from writing into the same file.
            string temporary = path + ".writing-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072))
                {
                    memory.Position = 0;
                    memory.CopyTo(stream);
                    // Flushing to disk before the move means results.bin is only replaced by
                    // content that was fully written.
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                // Cleans up the temporary file when writing or moving failed.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        public void Dispose()
        {
            archive?.Dispose();
            memory.Dispose();
        }
    }

    /// <summary>
    /// Returns null when no checkpoint exists; the counts must equal the expected ones, and
    /// expectedCosts defaults to expectedPaths.
    /// </summary>
    internal static Checkpoint? ReadCheckpoint(string folder, int expectedPaths, int? expectedCosts = null)
    {
        string path = Path.Combine(folder, "checkpoint.bin");
        if (!Exists(path)) return null;
        using Stream raw = Open(path);
        using var gzip = new GZipStream(raw, CompressionMode.Decompress);
        using var buffered = new BufferedStream(gzip, 131072);
        using var reader = new BinaryReader(buffered, Encoding.UTF8);
        string version = Encoding.ASCII.GetString(reader.ReadBytes(8));
        if (version is not ("MSCKP001" or "MSCKP002")) throw new InvalidDataException("Invalid calendar checkpoint header.");
        string fingerprint = reader.ReadString();
        int days = reader.ReadInt32();
        int lengths = Count(reader), costs = version == "MSCKP002" ? Count(reader) : lengths;
        if (lengths != expectedPaths || costs != (expectedCosts ?? expectedPaths) || days < 0)
            throw new InvalidDataException("The calendar checkpoint does not match its assignment state.");
        var flows = new double[lengths]; var traffic = new double[costs];
        for (int i = 0; i < lengths; i++) flows[i] = reader.ReadDouble();
        for (int i = 0; i < costs; i++) traffic[i] = reader.ReadDouble();
        RequireEnd(reader);
        // A positive day count needs its last completed day to be present, loose or archived; e.g.
        // days = 3 requires day-0002.
        if (days > 0 && !Exists(DayPath(folder, days - 1))) throw new InvalidDataException("The recovery checkpoint references a missing day.");
        return new(fingerprint, days, flows, traffic);
    }

    internal static T? ReadState<T>(string folder)
    {
        string path = Path.Combine(folder, "modal-checkpoint.bin");
        // Returns default for T when no state was saved.
        if (!Exists(path)) return default;
        using Stream raw = Open(path);
        using var gzip = new GZipStream(raw, CompressionMode.Decompress);
        using var expanded = new MemoryStream();
        // The whole decompressed entry is loaded into memory before parsing.
        gzip.CopyTo(expanded); expanded.Position = 0;
        using var reader = new BinaryReader(expanded, Encoding.UTF8);
        RequireMagic(reader, "MSMOD001");
        using var value = new MemoryStream();
        using (var writer = new Utf8JsonWriter(value)) ResultBlob.ReadValue(reader, writer);
        RequireEnd(reader);
        // GetBuffer can be longer than the data written, so the span is cut to Length.
        return JsonSerializer.Deserialize<T>(value.GetBuffer().AsSpan(0, checked((int)value.Length)), CalendarFiles.Json);
    }

    private static int Count(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        // Rejects lengths that no array could hold before any allocation happens.
        if (count < 0 || count > Array.MaxLength) throw new InvalidDataException("Invalid calendar array length.");
        return count;
    }

    private static double? Nullable(BinaryReader reader) => reader.ReadBoolean() ? reader.ReadDouble() : null;

    private static void Nullable(BinaryWriter writer, double? value)
    {
        writer.Write(value.HasValue);
        if (value.HasValue) writer.Write(value.Value);
    }

    private static void RequireMagic(BinaryReader reader, string magic)
    {
        byte[] actual = reader.ReadBytes(8);
        if (!actual.SequenceEqual(Encoding.ASCII.GetBytes(magic))) throw new InvalidDataException("Unsupported calendar archive format.");
    }

    private static void RequireEnd(BinaryReader reader)
    {
        // Reading one more byte from the base stream finds any data left after the expected end.
        if (reader.BaseStream.ReadByte() != -1) throw new InvalidDataException("Unexpected calendar archive content.");
    }
}

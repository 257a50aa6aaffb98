/*
 * Packs a directory into a zip in which files of 1024 bytes or more with identical length and
 * SHA-256 are stored once, with a JSON index that lists every logical path, its source member,
 * length, hash and timestamp. It also restores and checks such archives. ReadPlan is the shared
 * gate: it checks entry names, the index and the stored entries against each other before Extract,
 * VerifyDirectory or PackUpdate use the result. PackUpdate builds a partial archive holding only
 * content the base release lacks, plus an update record mapping the other target paths to base
 * paths. ExtractUpdate rebuilds the target from that archive and an installed baseline directory.
 * Both writers build a temporary file and move it into place only when the archive is complete.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrasaRix.Packaging;

internal static class PayloadArchive
{
    /// <summary>
    /// Reserved entry name; IsMetadata rejects it as a payload path, so a payload file can never
    /// shadow the index.
    /// </summary>
    internal const string IndexName = ".brasarix-payload.json";
    internal const string Schema = "brasarix.payload/2";
    /// <summary>
    /// Skipped by Pack when at the source root, and ignored on disk by VerifyDirectory unless the
    /// index lists it.
    /// </summary>
    private const string InstallerReceipt = "installation-deduplication.json";
    private const string UpdateName = ".brasarix-update.json";
    private const string UpdateSchema = "brasarix.update/1";
    /// <summary>
    /// camelCase names are used both to write and to read the index and update records, so both
    /// sides must keep this policy.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Path is the logical file; Source equals Path for content stored in the archive, otherwise it
    /// names the stored member whose bytes are copied. Sha256 is lowercase hex, and
    /// LastWriteUtcTicks of 0 makes Timestamp fall back to the entry time.
    /// </summary>
    internal sealed record Member(
        string Path,
        string Source,
        long Length,
        string Sha256,
        long LastWriteUtcTicks = 0);

    private sealed record Index(string Schema, Member[] Files);

    /// <summary>
    /// Aliases counts members copied from another member; SharedBytes is their total length, which
    /// the archive does not store again.
    /// </summary>
    internal sealed record PackReport(
        int Files,
        int StoredFiles,
        int Aliases,
        long ExpandedBytes,
        long SharedBytes,
        long ArchiveBytes,
        string Sha256);

    /// <summary>
    /// Indexed is false for archives with no index, whose members carry an empty hash; Entries is
    /// keyed case-insensitively with trailing slashes trimmed.
    /// </summary>
    private sealed record Plan(
        bool Indexed,
        Member[] Files,
        Dictionary<string, ZipArchiveEntry> Entries);

    internal static PackReport Pack(
        string directory,
        string output,
        Action<string>? progress = null)
    {
        // Both paths are made absolute so the containment test below compares like with like.
        directory = Path.GetFullPath(directory);
        output = Path.GetFullPath(output);
        // The separator is appended before the prefix test, so an output of "C:\src2\a.zip" is not
        // taken to be inside "C:\src".
        if (!Directory.Exists(directory) || File.Exists(output) || Directory.Exists(output)
            || output.StartsWith(
                directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("Use an existing source directory and a new archive outside it.");

        var names = new List<string>();
        var sourceFiles = new Dictionary<string, FileInfo>(StringComparer.Ordinal);
        void Collect(DirectoryInfo parent)
        {
            foreach (var item in parent.EnumerateFileSystemInfos())
            {
                // Links and junctions are refused before recursion, so a linked directory is never
                // entered.
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Payload sources must not contain links: " + item.FullName);
                if (item is DirectoryInfo child)
                    Collect(child);
                else
                {
                    var relative = Path.GetRelativePath(directory, item.FullName)
                        .Replace('\\', '/');
                    // Only a receipt at the source root matches, because the whole relative path
                    // is compared; a receipt in a subfolder is packed.
                    if (relative.Equals(InstallerReceipt, StringComparison.OrdinalIgnoreCase))
                        continue;
                    names.Add(relative);
                    sourceFiles.Add(relative, (FileInfo)item);
                    if (names.Count % 1000 == 0) progress?.Invoke(
                        "Collected payload files: " + names.Count);
                }
            }
        }
        // The root itself must not be a link either, since Collect only checks its children.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Use the physical payload source directory.");
        progress?.Invoke("Reading payload inventory");
        Collect(new DirectoryInfo(directory));
        // Names are validated before the metadata check, so case-only duplicates and
        // file/directory collisions are reported first.
        ValidateNames(names);
        progress?.Invoke("Payload inventory: " + names.Count + " files");
        if (names.Any(IsMetadata))
            throw new InvalidDataException(
                "The payload source contains reserved package metadata.");
        // Shallower paths come first, then ordinal order, so the first copy of repeated content,
        // which becomes the stored owner, is the shallowest one and the result is deterministic.
        names = [.. names
            .OrderBy(name => name.Count(c => c == '/'))
            .ThenBy(name => name, StringComparer.Ordinal)];
        var members = new List<Member>();
        var unique = new Dictionary<(long Length, string Sha256), string>();
        foreach (var name in names)
        {
            using var input = sourceFiles[name].OpenRead();
            var length = input.Length;
            var digest = Digest(input);
            string owner = name;
            // Files under 1024 bytes are always stored. Example: "big.bin" and "x/big.bin" with
            // the same 4096 bytes give "x/big.bin" the Source "big.bin".
            if (length >= 1024)
            {
                if (unique.TryGetValue((length, digest), out var existing))
                    owner = existing;
                else
                    unique.Add((length, digest), name);
            }
            members.Add(new(
                name, owner, length, digest,
                sourceFiles[name].LastWriteTimeUtc.Ticks));
            if (members.Count % 1000 == 0)
                progress?.Invoke("Hashed payload files: " + members.Count + "/" + names.Count);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // A unique temporary name keeps a failed build from leaving a file at the output path; the
        // finally block removes it, and after a successful move it no longer exists.
        var partial = output + ".building-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var archive = ZipFile.Open(partial, ZipArchiveMode.Create))
            {
                var stored = 0;
                // Only owners get entries; aliases exist only in the index.
                foreach (var member in members.Where(member => member.Source == member.Path))
                {
                    var entry = archive.CreateEntry(
                        member.Path,
                        CompressionLevel.Optimal);
                    var timestamp = new DateTimeOffset(
                        member.LastWriteUtcTicks,
                        TimeSpan.Zero);
                    // Zip timestamps only cover 1980 to 2107, so other times are clamped to
                    // 1980-01-01; the exact ticks stay in the index.
                    entry.LastWriteTime = timestamp.Year is >= 1980 and <= 2107
                        ? timestamp
                        : new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    // The file is reopened and its length and hash rechecked, so a change since
                    // hashing aborts the build instead of storing data that contradicts the index.
                    using var input = File.OpenRead(Contained(directory, member.Path));
                    using var target = entry.Open();
                    if (input.Length != member.Length
                        || CopyAndHash(input, target) != member.Sha256)
                        throw new IOException(
                            "Payload source changed while packaging: " + member.Path);
                    if (++stored % 1000 == 0)
                        progress?.Invoke("Stored unique payload files: " + stored);
                }
                // The index is written after all content, in ordinal path order, and its stream is
                // disposed in the finally before the archive closes.
                var index = archive.CreateEntry(
                    IndexName,
                    CompressionLevel.Optimal)
                    .Open();
                try
                {
                    JsonSerializer.Serialize(
                        index,
                        new Index(
                            Schema,
                            [.. members.OrderBy(member => member.Path, StringComparer.Ordinal)]),
                        Json);
                }
                finally { index.Dispose(); }
            }
            // Move without overwrite fails if something appeared at the output path meanwhile.
            File.Move(partial, output);
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }

        using var final = File.OpenRead(output);
        // Example: three 2048-byte files, two identical, give Files 3, StoredFiles 2, Aliases 1,
        // ExpandedBytes 6144 and SharedBytes 2048.
        return new(
            members.Count,
            members.Count(member => member.Source == member.Path),
            members.Count(member => member.Source != member.Path),
            members.Sum(member => member.Length),
            members.Where(member => member.Source != member.Path).Sum(member => member.Length),
            final.Length,
            Digest(final));
    }

    /// <summary>
    /// Full extraction: without an update record, ReadPlan rejects any archive that carries one.
    /// </summary>
    internal static void Extract(ZipArchive archive, string destination, params string[] required) =>
        Extract(archive, destination, null, null, required);

    private static void Extract(
        ZipArchive archive,
        string destination,
        Update? update,
        string? baseline,
        string[] required)
    {
        // The destination must be new, so extraction never overwrites or mixes with existing
        // files.
        destination = Path.GetFullPath(destination);
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException("Extraction destination must not already exist.");
        var plan = ReadPlan(archive, update);
        var logical = plan.Files.Select(member => member.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Required names are matched case-insensitively against logical paths, aliases included.
        if (required.Any(name => !logical.Contains(name)))
            throw new InvalidDataException("The installation package is incomplete.");
        // Every path is checked for containment before the destination is created, so a bad name
        // fails without leaving a partial directory.
        foreach (var member in plan.Files)
            _ = Contained(destination, member.Path);
        Directory.CreateDirectory(destination);
        // Stored and reused owners are written first, so every alias source exists before the
        // second loop copies it.
        foreach (var member in plan.Files.Where(member => member.Path == member.Source))
        {
            var file = Contained(destination, member.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // A member missing from the archive can only be a reused baseline file here, since
            // ReadPlan demands one of the two for every owner.
            using (var source = plan.Entries.TryGetValue(member.Path, out var entry)
                ? entry.Open()
                : OpenBaselineMember(baseline!, update!.Reuse[member.Path]))
            using (var target = new FileStream(
                file,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                var digest = CopyAndHash(source, target);
                // Archives with no index have no hashes, so only length is checked for them.
                if (target.Length != member.Length
                    || (plan.Indexed && digest != member.Sha256))
                    throw new InvalidDataException("Corrupt payload member: " + member.Path);
            }
            // The timestamp is set after the streams are disposed, once writing is finished.
            File.SetLastWriteTimeUtc(file, Timestamp(member, plan));
        }
        // Aliases are copied from the owner already extracted under the destination, never from
        // the archive.
        foreach (var member in plan.Files.Where(member => member.Path != member.Source))
        {
            var file = Contained(destination, member.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.Copy(Contained(destination, member.Source), file, overwrite: false);
            File.SetLastWriteTimeUtc(file, Timestamp(member, plan));
        }
    }

    internal static void VerifyDirectory(ZipArchive archive, string directory)
    {
        // The update record is read if present, so both full and update archives can be verified.
        var plan = ReadPlan(archive, ReadUpdate(archive));
        directory = Path.GetFullPath(directory);
        var expected = plan.Files.Select(member => member.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The on-disk receipt is dropped unless the index lists it; both sets compare
        // case-insensitively and must match exactly.
        var actual = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(directory, path).Replace('\\', '/'))
            .Where(path =>
                !path.Equals(InstallerReceipt, StringComparison.OrdinalIgnoreCase)
                || expected.Contains(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!expected.SetEquals(actual))
            throw new InvalidDataException("The extracted payload file inventory differs.");
        foreach (var member in plan.Files)
        {
            using var input = File.OpenRead(Contained(directory, member.Path));
            var digest = Digest(input);
            if (input.Length != member.Length)
                throw new InvalidDataException("Extracted payload length differs: " + member.Path);
            // Indexed plans compare with the recorded hash; those without an index rehash the
            // matching entry instead.
            if (plan.Indexed)
            {
                if (digest != member.Sha256)
                    throw new InvalidDataException(
                        "Extracted payload hash differs: " + member.Path);
            }
            else
            {
                using var source = plan.Entries[member.Path].Open();
                if (digest != Digest(source))
                    throw new InvalidDataException(
                        "Extracted legacy payload differs: " + member.Path);
            }
        }
    }

    private static Plan ReadPlan(ZipArchive archive, Update? update = null)
    {
        // Entry count is capped before any per-entry work.
        if (archive.Entries.Count > 300000)
            throw new InvalidDataException("Payload entry limit exceeded.");
        var entries = new Dictionary<string, ZipArchiveEntry>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            // Directory entries such as "lib/" are keyed as "lib", so they also take part in the
            // duplicate test.
            var normalized = entry.FullName.TrimEnd('/');
            ValidateName(normalized);
            if (!entries.TryAdd(normalized, entry))
                throw new InvalidDataException("Duplicate package entry: " + normalized);
        }
        // The update record must be present exactly when the caller supplied an update, so full
        // and update archives cannot be swapped.
        if (entries.ContainsKey(UpdateName) != (update is not null))
            throw new InvalidDataException("Use the update setup with its required installed version.");
        if (!entries.TryGetValue(IndexName, out var indexEntry))
        {
            if (update is not null)
                throw new InvalidDataException("The update is missing its target inventory.");
            // Without an index each file entry is its own source, with an empty hash and the
            // entry's own time.
            var legacy = entries
                .Where(pair => !pair.Value.FullName.EndsWith('/'))
                .Select(pair => new Member(
                    pair.Key,
                    pair.Key,
                    pair.Value.Length,
                    "",
                    pair.Value.LastWriteTime.UtcDateTime.Ticks))
                .ToArray();
            ValidateNames(legacy.Select(member => member.Path));
            return new(false, legacy, entries);
        }
        // The index is size-capped before it is deserialized.
        if (indexEntry.Length > 64L * 1024 * 1024)
            throw new InvalidDataException("Payload index limit exceeded.");
        using var stream = indexEntry.Open();
        var index = JsonSerializer.Deserialize<Index>(stream, Json)
            ?? throw new InvalidDataException("Missing payload index.");
        if (index.Schema != Schema || index.Files is null
            || index.Files.Length > 300000 || index.Files.Any(member => member is null))
            throw new InvalidDataException("Unsupported payload index.");
        ValidateNames(index.Files.Select(member => member.Path));
        // Duplicates were already rejected, so this case-insensitive map cannot throw on keys.
        var logical = index.Files.ToDictionary(
            member => member.Path,
            StringComparer.OrdinalIgnoreCase);
        if (logical.Keys.Any(IsMetadata))
            throw new InvalidDataException("Reserved payload member.");
        foreach (var member in index.Files)
        {
            ValidateName(member.Source);
            if (member.LastWriteUtcTicks < 0
                || member.LastWriteUtcTicks > DateTime.MaxValue.Ticks)
                throw new InvalidDataException("Invalid payload timestamp.");
            if (member.Length < 0 || member.Sha256 is null
                || member.Sha256.Length != 64
                || !member.Sha256.All(c =>
                    c is >= '0' and <= '9' or >= 'a' and <= 'f'))
                throw new InvalidDataException("Invalid payload content identity.");
            // Every member, owners included, must point to an owner spelled exactly as Source,
            // with the same length and hash; an alias of an alias fails because its target's
            // Source differs from its Path.
            if (!logical.TryGetValue(member.Source, out var root)
                || root.Path != member.Source
                || root.Source != root.Path
                || root.Length != member.Length
                || root.Sha256 != member.Sha256)
                throw new InvalidDataException("Invalid payload alias: " + member.Path);
            if (member.Source != member.Path && entries.ContainsKey(member.Path))
                throw new InvalidDataException("Payload alias collides with stored data.");
        }
        // Expected entries: the metadata files plus each owner found in the archive with a
        // matching length.
        var stored = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            IndexName
        };
        if (update is not null) stored.Add(UpdateName);
        var reused = new HashSet<string>(StringComparer.Ordinal);
        // Each owner is either stored with the right length, or, for an update, reused from the
        // baseline and absent from the archive; anything else fails.
        foreach (var member in index.Files.Where(member => member.Source == member.Path))
            if (entries.TryGetValue(member.Path, out var entry)
                && entry.Length == member.Length)
                stored.Add(member.Path);
            else if (update?.Reuse.ContainsKey(member.Path) == true
                && !entries.ContainsKey(member.Path))
                reused.Add(member.Path);
            else
                throw new InvalidDataException(
                    "Missing or invalid payload data: " + member.Path);
        // An entry the index does not account for, including a directory entry, makes the archive
        // invalid.
        if (!stored.SetEquals(entries.Keys))
            throw new InvalidDataException("Payload index and stored files differ.");
        // The update's reuse keys must match exactly the owners left out of the archive.
        if (update is not null && !reused.SetEquals(update.Reuse.Keys))
            throw new InvalidDataException("Update reuse inventory differs.");
        return new(true, index.Files, entries);
    }

    /// <summary>
    /// Rejects case-insensitive duplicates and any path that is also a directory of another; for
    /// "a/b/c" the prefixes "a" and "a/b" must not be files.
    /// </summary>
    private static void ValidateNames(IEnumerable<string> names)
    {
        var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            ValidateName(name);
            if (!all.Add(name))
                throw new InvalidDataException("Duplicate payload path: " + name);
        }
        foreach (var name in all)
        {
            var separator = name.IndexOf('/');
            while (separator >= 0)
            {
                if (all.Contains(name[..separator]))
                    throw new InvalidDataException("Payload file/directory collision.");
                separator = name.IndexOf('/', separator + 1);
            }
        }
    }

    /// <summary>
    /// Rejects control characters, the characters Windows forbids in names, paths over 2048
    /// characters and Windows device names.
    /// </summary>
    private static void ValidateName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 2048
            || name.Any(c => c < ' ' || "<>:\\|?*\"".Contains(c)))
            throw new InvalidDataException("Invalid payload path.");
        foreach (var component in name.Split('/'))
        {
            // The stem before the first dot is checked, so "con.txt" and "COM1.log" fail while
            // "COM0" passes because only digits 1 to 9 count.
            var stem = component.Split('.')[0];
            bool reserved =
                new[] { "CON", "PRN", "AUX", "NUL" }.Contains(
                    stem, StringComparer.OrdinalIgnoreCase)
                || stem.Length == 4
                    && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                        || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                    && stem[3] is >= '1' and <= '9';
            // An empty component catches leading, trailing or doubled slashes; trailing spaces and
            // dots are refused as well.
            if (component.Length == 0 || component is "." or ".."
                || component.EndsWith(' ') || component.EndsWith('.')
                || reserved)
                throw new InvalidDataException("Invalid payload path component.");
        }
    }

    /// <summary>
    /// Resolves name under directory and requires the result to start with the directory plus a
    /// separator, compared case-insensitively.
    /// </summary>
    private static string Contained(string directory, string name)
    {
        ValidateName(name);
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(directory, name));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Payload path escapes the installation.");
        return path;
    }

    /// <summary>
    /// Lowercase hex, the same form the index stores and IsHash accepts.
    /// </summary>
    private static string Digest(Stream stream) =>
        Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();

    /// <summary>
    /// Recorded ticks win; otherwise the time of the Source entry is used, so an alias takes its
    /// owner's time; with neither, the Unix epoch.
    /// </summary>
    private static DateTime Timestamp(Member member, Plan plan) =>
        member.LastWriteUtcTicks > 0
            ? new(member.LastWriteUtcTicks, DateTimeKind.Utc)
            : plan.Entries.GetValueOrDefault(member.Source)?
                .LastWriteTime.UtcDateTime
            ?? DateTime.UnixEpoch;

    /// <summary>
    /// Copies and hashes in one pass with a pooled 1 MiB buffer returned in the finally block, so
    /// each payload is read only once.
    /// </summary>
    private static string CopyAndHash(Stream source, Stream target)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            int read;
            while ((read = source.Read(buffer)) != 0)
            {
                target.Write(buffer, 0, read);
                hash.AppendData(buffer, 0, read);
            }
            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    /// <summary>
    /// BaseSha256 and TargetSha256 hash the whole release archive files; Reuse maps each target
    /// owner that is not shipped to a baseline path with the same content.
    /// </summary>
    internal sealed record Update(
        string Schema,
        string BaseSha256,
        string TargetSha256,
        Dictionary<string, string> Reuse);

    internal sealed record UpdateReport(
        string BaseSha256,
        string TargetSha256,
        int Files,
        int StoredFiles,
        long ArchiveBytes,
        string Sha256);

    internal static UpdateReport PackUpdate(
        string baseZip,
        string targetZip,
        string output)
    {
        using var basePack = File.OpenRead(baseZip);
        using var targetPack = File.OpenRead(targetZip);
        var baseSha = Digest(basePack);
        var targetSha = Digest(targetPack);
        if (baseSha == targetSha)
            throw new InvalidDataException("Choose two different qualified releases.");
        // Both streams were read to the end for hashing and must be rewound before opening them as
        // archives.
        basePack.Position = targetPack.Position = 0;
        using var baseArchive = new ZipArchive(basePack, ZipArchiveMode.Read);
        using var targetArchive = new ZipArchive(targetPack, ZipArchiveMode.Read);
        // Plans are read without an update, so neither input may itself be an update archive.
        var basePlan = ReadPlan(baseArchive);
        var targetPlan = ReadPlan(targetArchive);
        if (!basePlan.Indexed || !targetPlan.Indexed)
            throw new InvalidDataException("Updates require two indexed full payloads.");
        var baseLogical = basePlan.Files.ToDictionary(
            file => file.Path, StringComparer.Ordinal);
        // Content is looked up over all base members, aliases included, keyed by length and hash.
        var baseContent = basePlan.Files.ToLookup(
            file => (file.Length, file.Sha256));
        var reuse = new Dictionary<string, string>(StringComparer.Ordinal);
        var upload = new List<Member>();
        foreach (var file in targetPlan.Files.Where(file => file.Path == file.Source))
        {
            var content = (file.Length, file.Sha256);
            // The same path with the same content is preferred, then any base path with that
            // content, else the file ships. Example: target "b.dll" matching base "a.dll" gives
            // Reuse["b.dll"] = "a.dll"; no size threshold applies here.
            if (baseLogical.TryGetValue(file.Path, out var previous)
                && previous.Length == content.Length
                && previous.Sha256 == content.Sha256)
            {
                reuse.Add(file.Path, previous.Path);
            }
            else if (baseContent[content].FirstOrDefault() is { } duplicate)
                reuse.Add(file.Path, duplicate.Path);
            else
                upload.Add(file);
        }
        output = Path.GetFullPath(output);
        if (File.Exists(output) || Directory.Exists(output))
            throw new IOException("Use a new update archive path.");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        var partial = output + ".building-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var archive = ZipFile.Open(partial, ZipArchiveMode.Create))
            {
                foreach (var member in upload)
                {
                    // Shipped content is rehashed against the target index while copying.
                    using var source = targetPlan.Entries[member.Path].Open();
                    using var target = archive.CreateEntry(
                        member.Path, CompressionLevel.Optimal).Open();
                    if (CopyAndHash(source, target) != member.Sha256)
                        throw new InvalidDataException(
                            "Target payload data differs: " + member.Path);
                }
                // The target index is copied byte for byte, so the update carries the full target
                // inventory, aliases included.
                using (var source = targetPlan.Entries[IndexName].Open())
                using (var target = archive.CreateEntry(
                    IndexName, CompressionLevel.Optimal).Open())
                    source.CopyTo(target);
                var metadata = archive.CreateEntry(
                    UpdateName, CompressionLevel.Optimal).Open();
                try
                {
                    JsonSerializer.Serialize(
                        metadata,
                        new Update(UpdateSchema, baseSha, targetSha, reuse),
                        Json);
                }
                finally { metadata.Dispose(); }
            }
            File.Move(partial, output);
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
        using var final = File.OpenRead(output);
        return new(
            baseSha,
            targetSha,
            targetPlan.Files.Length,
            upload.Count,
            final.Length,
            Digest(final));
    }

    /// <summary>
    /// Returns null when the archive has no update record. Only the Reuse values are name-checked
    /// here; its keys are matched against the index by ReadPlan.
    /// </summary>
    internal static Update? ReadUpdate(ZipArchive archive)
    {
        var entry = archive.GetEntry(UpdateName);
        if (entry is null) return null;
        if (entry.Length > 32L * 1024 * 1024)
            throw new InvalidDataException("Update index limit exceeded.");
        using var input = entry.Open();
        var update = JsonSerializer.Deserialize<Update>(input, Json);
        if (update is null || update.Schema != UpdateSchema
            || !IsHash(update.BaseSha256) || !IsHash(update.TargetSha256)
            || update.BaseSha256 == update.TargetSha256
            || update.Reuse is null || update.Reuse.Count > 300000)
            throw new InvalidDataException("Invalid update identity.");
        foreach (var logicalPath in update.Reuse.Values)
            ValidateName(logicalPath);
        return update;
    }

    internal static void ExtractUpdate(
        ZipArchive archive,
        string baseline,
        string destination,
        params string[] required)
    {
        var update = ReadUpdate(archive)
            ?? throw new InvalidDataException("Expected a partial update archive.");
        var response = new DirectoryInfo(baseline);
        // The baseline directory must be named by the first 16 hex characters of the base archive
        // hash, compared case-insensitively, must exist and must not be a link.
        if (!response.Name.Equals(
                update.BaseSha256[..16], StringComparison.OrdinalIgnoreCase)
            || !response.Exists
            || (response.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException(
                "The required installed version is unavailable. Use the complete Windows installer.");
        Extract(
            archive,
            destination,
            update,
            response.FullName,
            required);
    }

    /// <summary>
    /// Refuses a linked file or any linked directory between the file and the baseline; the walk
    /// stops at the baseline path or the volume root.
    /// </summary>
    private static Stream OpenBaselineMember(string baseline, string path)
    {
        var file = new FileInfo(Contained(baseline, path));
        if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException(
                "A required installed file is unavailable. Use the complete Windows installer: "
                + path);
        var ancestor = file.Directory;
        while (ancestor is not null
            && !ancestor.FullName.Equals(baseline, StringComparison.OrdinalIgnoreCase))
        {
            if ((ancestor.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException(
                    "The installed file is redirected. Use the complete Windows installer: "
                    + path);
            ancestor = ancestor.Parent;
        }
        return file.OpenRead();
    }

    /// <summary>
    /// Case-insensitive, matching how entries and logical paths are compared elsewhere.
    /// </summary>
    private static bool IsMetadata(string name) =>
        name.Equals(IndexName, StringComparison.OrdinalIgnoreCase)
        || name.Equals(UpdateName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only lowercase hex of 64 characters passes, the form Digest produces.
    /// </summary>
    private static bool IsHash(string? value) =>
        value is not null && value.Length == 64
        && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}

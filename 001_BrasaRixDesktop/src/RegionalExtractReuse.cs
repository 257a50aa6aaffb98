using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace BrasaRix.Desktop;

/// <summary>
/// Reuse of a regional study-area extract. An extract is keyed by everything that produced it
/// (extract format, region, exact polygon text, source content hash, size, time, name and URL)
/// and is trusted only after its bytes hash to the committed manifest. A project keeps its own
/// verified copy; a shared folder lets other projects reuse it under a per-key lock.
/// </summary>
internal static class RegionalExtractReuse
{
    internal const string ExtractFile = "study-area-osm.json";
    internal const string DiagnosticsFile = "study-area-osm.diagnostics.json";
    internal const string MetaFile = "study-area-osm.meta.json";
    private const int BufferBytes = 1024 * 1024;

    internal sealed record Digest(string sha256, long bytes);

    internal sealed record Identity(int extractVersion, string region, string polygon, string sourceSha256, long sourceBytes,
        DateTime sourceModifiedUtc, string sourceFileName, string sourceUrl);

    /// <summary>The committed content of one extract: its key and the digests of both files.</summary>
    internal sealed record Manifest(string key, int extractVersion, string extractSha256, long extractBytes,
        string diagnosticsSha256, long diagnosticsBytes, int quarantinedFeatures);

    internal static string Key(Identity identity)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(identity))).ToLowerInvariant();

    /// <summary>SHA-256 of a stream from its start, read in bounded buffers; progress gets the bytes done.</summary>
    internal static async Task<Digest> HashAsync(Stream stream, CancellationToken cancellationToken = default, Action<long>? progress = null)
    {
        if (stream.CanSeek) stream.Position = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferBytes];
        long done = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = await stream.ReadAsync(buffer.AsMemory(0, BufferBytes), cancellationToken);
            if (read == 0) break;
            hash.AppendData(buffer, 0, read);
            done += read;
            progress?.Invoke(done);
        }
        return new Digest(Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(), done);
    }

    internal static async Task<Digest> HashFileAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return await HashAsync(stream, cancellationToken);
    }

    /// <summary>Publishes a freshly built extract into the project cache and returns its manifest.</summary>
    internal static async Task<Manifest> CommitFreshAsync(string partialExtract, string diagnosticsJson, string cacheDirectory, Identity identity, int quarantinedFeatures, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(cacheDirectory);
        var extract = await HashFileAsync(partialExtract, cancellationToken);
        var diagnosticsBytes = new UTF8Encoding(false).GetBytes(diagnosticsJson);
        var manifest = new Manifest(Key(identity), identity.extractVersion, extract.sha256, extract.bytes,
            Convert.ToHexString(SHA256.HashData(diagnosticsBytes)).ToLowerInvariant(), diagnosticsBytes.LongLength, quarantinedFeatures);
        File.Delete(Path.Combine(cacheDirectory, MetaFile));
        await WriteAtomicAsync(Path.Combine(cacheDirectory, DiagnosticsFile), diagnosticsBytes, cancellationToken);
        File.Move(partialExtract, Path.Combine(cacheDirectory, ExtractFile), true);
        await WriteMetaAsync(cacheDirectory, manifest, cancellationToken);
        return manifest;
    }

    /// <summary>The project's own copy, when its meta, key and both file digests still match.</summary>
    internal static async Task<Manifest?> TryLocalAsync(string cacheDirectory, Identity identity, CancellationToken cancellationToken = default)
    {
        var manifest = await ReadMetaAsync(cacheDirectory, cancellationToken);
        return manifest is not null && manifest.key == Key(identity) && manifest.extractVersion == identity.extractVersion
            && await VerifyAsync(cacheDirectory, manifest, cancellationToken) ? manifest : null;
    }

    /// <summary>True when the project holds an extract written by an older extract format.</summary>
    internal static async Task<bool> HasObsoleteFormatAsync(string cacheDirectory, int currentVersion, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(cacheDirectory, MetaFile);
        if (!File.Exists(path)) return false;
        try
        {
            var node = JsonNode.Parse(await File.ReadAllTextAsync(path, cancellationToken));
            return node?["extractVersion"]?.GetValue<int>() is { } version && version < currentVersion;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException) { return false; }
    }

    /// <summary>Copies a verified project extract into the shared folder; false when the project copy does not verify.</summary>
    internal static async Task<bool> PublishSharedAsync(string sharedDirectory, string cacheDirectory, Manifest manifest, CancellationToken cancellationToken = default)
    {
        if (!await VerifyAsync(cacheDirectory, manifest, cancellationToken)) return false;
        Directory.CreateDirectory(sharedDirectory);
        await using var gate = await LockAsync(sharedDirectory, manifest.key, cancellationToken);
        var entry = Path.Combine(sharedDirectory, manifest.key);
        Directory.CreateDirectory(entry);
        File.Delete(Path.Combine(entry, MetaFile));
        await CopyVerifiedAsync(cacheDirectory, entry, manifest, cancellationToken);
        await WriteMetaAsync(entry, manifest, cancellationToken);
        return true;
    }

    /// <summary>
    /// Takes the shared extract for this identity into the project cache. The local meta is written
    /// last, only after both copied files verify; any failure leaves no partial file and no meta.
    /// </summary>
    internal static async Task<Manifest?> TrySharedAsync(string sharedDirectory, string cacheDirectory, Identity identity, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var key = Key(identity);
        var entry = Path.Combine(sharedDirectory, key);
        if (!Directory.Exists(entry)) return null;
        await using var gate = await LockAsync(sharedDirectory, key, cancellationToken);
        var manifest = await ReadMetaAsync(entry, cancellationToken);
        if (manifest is null || manifest.key != key || manifest.extractVersion != identity.extractVersion || !await VerifyAsync(entry, manifest, cancellationToken)) return null;
        Directory.CreateDirectory(cacheDirectory);
        File.Delete(Path.Combine(cacheDirectory, MetaFile));
        try { await CopyVerifiedAsync(entry, cacheDirectory, manifest, cancellationToken); }
        catch (InvalidDataException) { return null; }
        await WriteMetaAsync(cacheDirectory, manifest, cancellationToken);
        return manifest;
    }

    private static async Task<bool> VerifyAsync(string directory, Manifest manifest, CancellationToken cancellationToken)
    {
        foreach (var (name, sha256, bytes) in new[] { (ExtractFile, manifest.extractSha256, manifest.extractBytes), (DiagnosticsFile, manifest.diagnosticsSha256, manifest.diagnosticsBytes) })
        {
            var path = Path.Combine(directory, name);
            if (!File.Exists(path) || new FileInfo(path).Length != bytes) return false;
            if ((await HashFileAsync(path, cancellationToken)).sha256 != sha256) return false;
        }
        return true;
    }

    /// <summary>Each file is copied to an owned partial, verified, then moved into place.</summary>
    private static async Task CopyVerifiedAsync(string from, string to, Manifest manifest, CancellationToken cancellationToken)
    {
        foreach (var (name, sha256) in new[] { (ExtractFile, manifest.extractSha256), (DiagnosticsFile, manifest.diagnosticsSha256) })
        {
            var partial = Path.Combine(to, name + "." + Guid.NewGuid().ToString("N") + ".partial");
            try
            {
                await using (var input = new FileStream(Path.Combine(from, name), FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes, FileOptions.Asynchronous))
                await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferBytes, FileOptions.Asynchronous))
                    await input.CopyToAsync(output, cancellationToken);
                if ((await HashFileAsync(partial, cancellationToken)).sha256 != sha256) throw new InvalidDataException("A copied extract file does not match its manifest.");
                File.Move(partial, Path.Combine(to, name), true);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
    }

    private static async Task<Manifest?> ReadMetaAsync(string directory, CancellationToken cancellationToken)
    {
        var path = Path.Combine(directory, MetaFile);
        if (!File.Exists(path)) return null;
        try
        {
            var node = JsonNode.Parse(await File.ReadAllTextAsync(path, cancellationToken));
            var manifest = node?["manifest"]?.Deserialize<Manifest>();
            return manifest is not null && node!["extractVersion"]?.GetValue<int>() == manifest.extractVersion ? manifest : null;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    private static Task WriteMetaAsync(string directory, Manifest manifest, CancellationToken cancellationToken)
        => WriteAtomicAsync(Path.Combine(directory, MetaFile), JsonSerializer.SerializeToUtf8Bytes(new { extractVersion = manifest.extractVersion, manifest }), cancellationToken);

    private static async Task WriteAtomicAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        var partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try { await File.WriteAllBytesAsync(partial, bytes, cancellationToken); File.Move(partial, path, true); }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>An exclusive lock file per key, kept between uses; waiting honours cancellation.</summary>
    private static async Task<FileStream> LockAsync(string sharedDirectory, string key, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(sharedDirectory);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try { return new FileStream(Path.Combine(sharedDirectory, key + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { await Task.Delay(25, cancellationToken); }
        }
    }
}

/// <summary>
/// A remembered source checksum. The version identifies the exact file instance and its last
/// change (volume, file id, size, change and write times), so any rewrite or replacement, even one
/// that restores the size and write time, forces a fresh hash. Where the system cannot report a
/// change time no version is given and the source is always hashed.
/// </summary>
internal static partial class RegionalPbfSourceDigest
{
    internal sealed record FileVersion(ulong Volume, string FileId, long Length, long ChangeTicks, long WriteTicks);

    internal static FileVersion? TryGetVersion(FileStream stream)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var handle = stream.SafeFileHandle;
        if (!GetFileInformationByHandleEx(handle, 0, out FileBasicInfo basic, Marshal.SizeOf<FileBasicInfo>())) return null;
        if (!GetFileInformationByHandleEx(handle, 18, out FileIdInfo id, Marshal.SizeOf<FileIdInfo>())) return null;
        return new FileVersion(id.VolumeSerialNumber, Convert.ToHexString(id.FileId), stream.Length, basic.ChangeTime, basic.LastWriteTime);
    }

    internal static async Task<RegionalExtractReuse.Digest?> ReadAsync(string receiptPath, FileVersion? version, CancellationToken cancellationToken = default)
    {
        if (version is null || !File.Exists(receiptPath)) return null;
        try
        {
            var node = JsonNode.Parse(await File.ReadAllTextAsync(receiptPath, cancellationToken));
            return node?["version"]?.Deserialize<FileVersion>() == version ? node?["digest"]?.Deserialize<RegionalExtractReuse.Digest>() : null;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    internal static async Task RememberAsync(string receiptPath, FileVersion? version, RegionalExtractReuse.Digest digest, CancellationToken cancellationToken = default)
    {
        if (version is null) return;
        var partial = receiptPath + "." + Guid.NewGuid().ToString("N") + ".partial";
        try { await File.WriteAllBytesAsync(partial, JsonSerializer.SerializeToUtf8Bytes(new { version, digest }), cancellationToken); File.Move(partial, receiptPath, true); }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>The content digest of a leased source.</summary>
    internal static Task<RegionalExtractReuse.Digest> DigestAsync(this FileStream stream, CancellationToken cancellationToken = default)
        => RegionalExtractReuse.HashAsync(stream, cancellationToken);

    [StructLayout(LayoutKind.Sequential)]
    private struct FileBasicInfo { public long CreationTime, LastAccessTime, LastWriteTime, ChangeTime; public uint FileAttributes; }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileIdInfo { public ulong VolumeSerialNumber; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] FileId; }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetFileInformationByHandleEx(SafeFileHandle file, int informationClass, out FileBasicInfo information, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int informationClass, out FileIdInfo information, int size);
}

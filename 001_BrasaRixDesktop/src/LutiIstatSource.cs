/*
 * Returns the 2021 ISTAT census boundaries for one region as a JSON element holding the source
 * URL, hash, a base64 zip of the shapefile parts, the cache path and the cache file time. Project
 * luti-sources zips are first copied into the ApplicationDownloads ISTAT folder. Work is
 * serialised by this class's own static semaphore. The archive is downloaded only when the cache
 * lacks it. Validate runs on freshly downloaded bytes before they are written and again on the
 * cached file before use, so copied-in archives get the same layout checks.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class LutiIstatSource
{
    /// <summary>
    /// Redirects are disabled, so a moved resource surfaces as a failed status, with a 90-second
    /// timeout.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(90)
    };
    private static readonly SemaphoreSlim Gate = new(1, 1);

    internal static async Task<JsonElement> ReadAsync(string projectDirectory, int region)
    {
        if (region is < 1 or > 20)
            throw new InvalidDataException("Select an ISTAT region from 1 to 20.");
        // Region 3 yields R03_21.zip, whose shapefile parts Validate expects to be named
        // R03_21_WGS84.
        var url = $"https://www.istat.it/storage/cartografia/basi_territoriali/2021/R{region:00}_21.zip";
        var folder = ApplicationDownloads.Folder("ISTAT", null);
        Directory.CreateDirectory(folder);
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The source cache must be a physical folder.");
        var path = Path.Combine(folder, $"R{region:00}_21.zip");
        await Gate.WaitAsync();
        try
        {
            var local = Path.Combine(projectDirectory, "luti-sources");
            if (Directory.Exists(local))
                foreach (var zip in Directory.EnumerateFiles(local, "*.zip"))
                {
                    var name = Path.GetFileName(zip);
                    var target = Path.Combine(folder, name);
                    if (!File.Exists(target)) File.Copy(zip, target);
                }
            // Presence of the file alone decides whether to download, with no age or content check
            // at this point.
            if (!File.Exists(path))
            {
                using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength > 128L << 20)
                    throw new InvalidDataException("ISTAT archive exceeds 128 MB.");
                await using var stream = await response.Content.ReadAsStreamAsync();
                using (var bytes = new MemoryStream())
                {
                    var buffer = new byte[64 * 1024];
                    int read;
                    while ((read = await stream.ReadAsync(buffer)) > 0)
                    {
                        if (bytes.Length + read > 128L << 20)
                            throw new InvalidDataException("ISTAT archive exceeds 128 MB.");
                        await bytes.WriteAsync(buffer.AsMemory(0, read));
                    }
                    // Validation runs before the bytes are written, so an archive with the wrong
                    // layout never takes the cache name.
                    using (var downloaded = new ZipArchive(new MemoryStream(bytes.ToArray()), ZipArchiveMode.Read))
                        Validate(downloaded, region);
                    var temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".partial");
                    try
                    {
                        await File.WriteAllBytesAsync(temporary, bytes.ToArray());
                        File.Move(temporary, path);
                    }
                    finally
                    {
                        if (File.Exists(temporary)) File.Delete(temporary);
                    }
                }
            }
            // These checks apply to the cached file whatever its origin, whether downloaded,
            // copied from the project or already present.
            if (new FileInfo(path).Length > 128L << 20 || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Invalid ISTAT source cache.");
            var data = await File.ReadAllBytesAsync(path);
            using var archive = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            Validate(archive, region);
            using var shapeBytes = new MemoryStream();
            using (var output = new ZipArchive(shapeBytes, ZipArchiveMode.Create, true))
                foreach (var entry in archive.Entries.Where(e => new[] { ".shp", ".dbf", ".prj", ".cpg" }.Contains(Path.GetExtension(e.FullName).ToLowerInvariant())))
                {
                    await using var stream = entry.Open();
                    // entry.Name is the last path segment, so folders inside the source archive
                    // are flattened.
                    await using var target = output.CreateEntry(entry.Name, CompressionLevel.Fastest).Open();
                    await stream.CopyToAsync(target);
                }
            // The anonymous members become the JSON property names. region and path take the names
            // of the local variables.
            return LutiService.Json(new
            {
                ok = true,
                source = url,
                sourceYear = 2021,
                region,
                sha256 = Convert.ToHexString(SHA256.HashData(data)),
                shapeZip = Convert.ToBase64String(shapeBytes.ToArray()),
                path,
                retrievedUtc = File.GetLastWriteTimeUtc(path).ToString("O")
            });
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Validate rejects an archive whose declared uncompressed entries total over 512 MB or that
    /// lacks the region's .shp. It then requires the matching .dbf and .prj, comparing entry file
    /// names without regard to case.
    /// </summary>
    private static void Validate(ZipArchive archive, int region)
    {
        if (archive.Entries.Sum(e => e.Length) > 512L << 20 ||
            !archive.Entries.Any(e => e.Name.Equals($"R{region:00}_21_WGS84.shp", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Unexpected ISTAT 2021 archive layout.");
        foreach (var extension in new[] { ".dbf", ".prj" })
            if (!archive.Entries.Any(e => e.Name.Equals($"R{region:00}_21_WGS84{extension}", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Incomplete ISTAT geometry archive.");
    }
}

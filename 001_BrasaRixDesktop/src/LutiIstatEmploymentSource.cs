/*
 * Builds a JSON package for one ISTAT region from the 2011 employment-by-activity tables and the
 * 2011 census geometry. Both archives are held in the ApplicationDownloads ISTAT folder. Zip files
 * in the project's luti-sources folder are copied there first, so an archive placed in the project
 * is used in place of a download with the same name. A static semaphore lets only one ReadAsync
 * run at a time within this class. AcquireAsync returns a cached archive or downloads it under a
 * 128 MB cap and publishes it by renaming a temporary file. ReadAsync then extracts the region's
 * text tables and repacks the shapefile parts into a base64 zip with hashes of both sources.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class LutiIstatEmploymentSource
{
    /// <summary>
    /// With redirects turned off, a 3xx response fails EnsureSuccessStatusCode and is not followed.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(180)
    };
    private static readonly SemaphoreSlim Gate = new(1, 1);

    internal static async Task<JsonObject> ReadAsync(string projectDirectory, int region)
    {
        // The range check runs before any folder or network work, so region 0 or 21 fails at once.
        if (region is < 1 or > 20) throw new InvalidDataException("Select an ISTAT region from 1 to 20.");
        var folder = ApplicationDownloads.Folder("ISTAT", null);
        Directory.CreateDirectory(folder);
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The source cache must be a physical folder.");
        // The region is zero-padded to two digits, so region 5 gives R05_11_WGS84.zip.
        var geometryUrl = $"https://www.istat.it/storage/cartografia/basi_territoriali/WGS_84_UTM/2011/R{region:00}_11_WGS84.zip";
        await Gate.WaitAsync();
        try
        {
            var local = Path.Combine(projectDirectory, "luti-sources");
            // Cached files are never overwritten, so a file already in the cache wins over a
            // project copy with the same name.
            if (Directory.Exists(local))
                foreach (var zip in Directory.EnumerateFiles(local, "*.zip"))
                {
                    var target = Path.Combine(folder, Path.GetFileName(zip));
                    if (!File.Exists(target)) File.Copy(zip, target);
                }
            var employment = await AcquireAsync(folder, "dati-sce_2011.zip",
                "https://www.istat.it/storage/cartografia/variabili-censuarie/dati-sce_2011.zip");
            var geometry = await AcquireAsync(folder, $"R{region:00}_11_WGS84.zip", geometryUrl);
            using var source = new ZipArchive(new MemoryStream(employment), ZipArchiveMode.Read);
            var tables = new List<string>();
            // Region 4 reads two tables, with codes 21 and 22. Every other region reads one table
            // named after its own number, so region 9 reads 09_AttEcon_SCE_2011.txt.
            foreach (var code in region == 4 ? new[] { 21, 22 } : new[] { region })
            {
                // Backslashes are normalised so Windows-style entry paths match. SingleOrDefault
                // throws if more than one entry has the suffix.
                var entry = source.Entries.SingleOrDefault(e =>
                    e.FullName.Replace('\\', '/').EndsWith($"/Sez_AttivitaEconomica/{code:00}_AttEcon_SCE_2011.txt", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("Missing regional ISTAT employment table.");
                // Length is the entry's declared uncompressed size, checked before the text is
                // read into memory.
                if (entry.Length > 128L << 20) throw new InvalidDataException("Regional employment table exceeds 128 MB.");
                // The final true lets a byte order mark override the UTF-8 default.
                using var reader = new StreamReader(entry.Open(), Encoding.UTF8, true);
                tables.Add(await reader.ReadToEndAsync());
            }
            using var shapesArchive = new ZipArchive(new MemoryStream(geometry), ZipArchiveMode.Read);
            // The declared uncompressed sizes of all entries are summed and capped at 512 MB
            // before anything is extracted.
            if (shapesArchive.Entries.Sum(entry => entry.Length) > 512L << 20)
                throw new InvalidDataException("Oversized regional geometry.");
            // Only the last path segment is compared, so the parts may sit in any folder. A .cpg
            // file is copied when present but is not required.
            foreach (var extension in new[] { ".shp", ".dbf", ".prj" })
                if (!shapesArchive.Entries.Any(entry => entry.FullName.Replace('\\', '/').Split('/').Last().Equals($"R{region:00}_11_WGS84{extension}", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Incomplete ISTAT 2011 geometry.");
            using var shapeBytes = new MemoryStream();
            // leaveOpen is true, so shapeBytes stays readable after disposal writes the zip
            // directory. ToArray is called only after this block ends.
            using (var target = new ZipArchive(shapeBytes, ZipArchiveMode.Create, true))
                foreach (var entry in shapesArchive.Entries.Where(e =>
                    new[] { ".shp", ".dbf", ".prj", ".cpg" }.Contains(Path.GetExtension(e.FullName).ToLowerInvariant())))
                {
                    await using var input = entry.Open();
                    // Entries are written under their bare file names, which flattens any folders
                    // in the source archive.
                    await using var output = target.CreateEntry(entry.FullName.Replace('\\', '/').Split('/').Last(), CompressionLevel.Fastest).Open();
                    await input.CopyToAsync(output);
                }
            // retrievedUtc is the cached employment archive's last-write time, not the time of
            // this call.
            return new JsonObject
            {
                ["source"] = "https://www.istat.it/storage/cartografia/variabili-censuarie/dati-sce_2011.zip",
                ["geometrySource"] = geometryUrl,
                ["sourceYear"] = 2011,
                ["region"] = region,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(employment)),
                ["geometrySha256"] = Convert.ToHexString(SHA256.HashData(geometry)),
                ["retrievedUtc"] = File.GetLastWriteTimeUtc(Path.Combine(folder, "dati-sce_2011.zip")).ToString("O"),
                ["activityTables"] = new JsonArray([.. tables.Select(t => JsonValue.Create(t))]),
                ["shapeZip"] = Convert.ToBase64String(shapeBytes.ToArray())
            };
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task<byte[]> AcquireAsync(string folder, string name, string url)
    {
        var path = Path.Combine(folder, name);
        if (File.Exists(path))
        {
            // A cached file over 128 MB or behind a reparse point is an error and is not
            // downloaded again.
            if (new FileInfo(path).Length > 128L << 20 || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Invalid ISTAT cache.");
            return await File.ReadAllBytesAsync(path);
        }
        using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // The declared length is checked first, and the running total is checked again while
        // reading, because the header may be absent.
        if (response.Content.Headers.ContentLength > 128L << 20) throw new InvalidDataException("ISTAT archive exceeds 128 MB.");
        await using var stream = await response.Content.ReadAsStreamAsync();
        using var bytes = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            // With 127.98 MB already buffered, a full 64 KB chunk brings the total past 128 MB and
            // aborts before the write.
            if (bytes.Length + read > 128L << 20) throw new InvalidDataException("ISTAT archive exceeds 128 MB.");
            await bytes.WriteAsync(buffer.AsMemory(0, read));
        }
        var result = bytes.ToArray();
        // Opening the bytes as a zip confirms they are a readable archive. An archive with no
        // entries is rejected before it reaches the cache.
        using (var downloaded = new ZipArchive(new MemoryStream(result), ZipArchiveMode.Read))
            if (downloaded.Entries.Count == 0) throw new InvalidDataException("Empty ISTAT archive.");
        // The data is written to a uniquely named .partial file and then moved, so the cache name
        // only appears once the content is complete. File.Move without overwrite throws if the
        // name already exists, and the finally block removes any leftover temporary file.
        var temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            await File.WriteAllBytesAsync(temporary, result);
            File.Move(temporary, path);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return result;
    }
}

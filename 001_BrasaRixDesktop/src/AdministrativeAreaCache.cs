/*
 * Caches resolved administrative-area results as gzip-compressed JSON files in the application
 * download folder, keyed by a SHA-256 hash of the request and of the relevant files in the runtime
 * and source directories. `Key` computes the hash, `SaveAsync` writes the key and the result
 * together through a temporary file, and `ReadAsync` returns the stored result only when the
 * embedded key matches and the result reports ok. `ApplicationDownloads.Folder` chooses the root
 * from an environment variable, a settings file or a default. The test classes redirect that root
 * to a scratch folder to check invalidation and corruption handling, and resolve two NUTS3
 * selections to check municipality membership.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrasaRix.Result;

namespace BrasaRix.Desktop;

static class AdministrativeAreaCache
{
    /// <summary>
    /// The key material is a version prefix, the serialized selection and custom footprint, each
    /// directory's full path, and the name, size and UTC write ticks of its .py, .zip, .gz and
    /// .json files in ordinal order. Editing such a file usually changes its size or time, so the
    /// hash and the cached file name change with it. A missing directory adds only its path, and
    /// the result is 64 uppercase hex characters.
    /// </summary>
    internal static string Key(JsonElement selection, object? custom, string runtime, string sourceDirectory)
    {
        var material = new StringBuilder("administrative-area.v1\n");
        material.Append(JsonSerializer.Serialize(selection)).Append('\n').Append(JsonSerializer.Serialize(custom));
        foreach (var directory in new[] { runtime, sourceDirectory })
        {
            material.Append('\n').Append(Path.GetFullPath(directory));
            if (!Directory.Exists(directory)) continue;
            // Request and response files named *.input.json or *.output.json are excluded, so
            // writing them does not invalidate cached geometry.
            foreach (var file in Directory.EnumerateFiles(directory)
                .Where(path => Path.GetExtension(path) is ".py" or ".zip" or ".gz" or ".json")
                .Where(path => !path.EndsWith(".input.json", StringComparison.Ordinal) && !path.EndsWith(".output.json", StringComparison.Ordinal))
                .Order(StringComparer.Ordinal))
            {
                var item = new FileInfo(file);
                material.Append('\n').Append(item.Name).Append(':').Append(item.Length).Append(':').Append(item.LastWriteTimeUtc.Ticks);
            }
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString())));
    }

    /// <summary>
    /// Returns null when the file is missing, cannot be decompressed or parsed, lacks the expected
    /// properties, stores another key, or holds a result whose ok flag is false.
    /// </summary>
    internal static async Task<JsonElement?> ReadAsync(string key, CancellationToken token)
    {
        var path = Path.Combine(ApplicationDownloads.Folder("AdministrativeAreas"), key + ".json.gz");
        if (!File.Exists(path)) return null;
        try
        {
            await using var file = File.OpenRead(path);
            await using var decompressed = new GZipStream(file, CompressionMode.Decompress);
            using var document = await JsonDocument.ParseAsync(decompressed, cancellationToken: token);
            var root = document.RootElement;
            if (root.GetProperty("key").GetString() != key || !root.GetProperty("result").GetProperty("ok").GetBoolean())
                return null;
            // Cloning keeps the element usable after the `JsonDocument` is disposed.
            return root.GetProperty("result").Clone();
        }
        catch (Exception error) when (error is InvalidDataException or JsonException or KeyNotFoundException) { return null; }
    }

    /// <summary>
    /// The result is written to a uniquely named .partial file and then moved over the target, so a
    /// reader never sees a partly written cache file.
    /// </summary>
    internal static async Task SaveAsync(string key, JsonElement result, CancellationToken token)
    {
        var directory = ApplicationDownloads.Folder("AdministrativeAreas");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, key + ".json.gz");
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            // The nested using blocks close and flush the gzip stream before the move.
            await using (var file = File.Create(temporary))
            await using (var compressed = new GZipStream(file, CompressionLevel.Fastest))
                await JsonSerializer.SerializeAsync(compressed, new { key, result }, cancellationToken: token);
            File.Move(temporary, target, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

static class AdministrativeAreaCacheTests
{
    /// <summary>
    /// Points the download folder at a scratch directory through the environment variable and
    /// restores the previous value afterwards.
    /// </summary>
    internal static async Task Run(string output)
    {
        var root = Path.Combine(output, "boundary-cache-check");
        Directory.CreateDirectory(root);
        var prior = Environment.GetEnvironmentVariable("BRASARIX_DOWNLOAD_DIRECTORY");
        Environment.SetEnvironmentVariable("BRASARIX_DOWNLOAD_DIRECTORY", root);
        try
        {
            var runtime = Path.Combine(root, "runtime"); Directory.CreateDirectory(runtime);
            var sources = Path.Combine(root, "sources"); Directory.CreateDirectory(sources);
            File.WriteAllText(Path.Combine(runtime, "administrative-registry-2026.json"), "first");
            var selection = JsonSerializer.SerializeToElement(new { country = "IT", nuts1 = "ITF1", nuts3 = "ITF14", istat = "IT_069002" });
            string Key(object? custom = null) => AdministrativeAreaCache.Key(selection, custom, runtime, sources);
            var key = Key();
            var result = JsonSerializer.SerializeToElement(new { ok = true, selection, municipalities = new { type = "Feature" }, provenance = new { registry = "fixture" } });
            if (await AdministrativeAreaCache.ReadAsync(key, CancellationToken.None) != null) throw new Exception("Unexpected initial cache.");
            await AdministrativeAreaCache.SaveAsync(key, result, CancellationToken.None);
            var read = await AdministrativeAreaCache.ReadAsync(key, CancellationToken.None);
            if (read?.GetRawText() != result.GetRawText()) throw new Exception("Cache changed geometry or provenance.");
            // Request files must not change the key, because `Key` skips *.input.json.
            File.WriteAllText(Path.Combine(sources, "administrative-request.input.json"), "temporary request");
            if (key != Key()) throw new Exception("Request file invalidated source geometry.");
            if (key == Key(new { name = "different footprint" })) throw new Exception("Custom footprints collided.");
            // The new content has a different length, so the key must change and the old entry
            // must no longer be found.
            File.WriteAllText(Path.Combine(runtime, "administrative-registry-2026.json"), "changed registry");
            if (key == Key()) throw new Exception("Registry update did not invalidate geometry.");
            if (await AdministrativeAreaCache.ReadAsync(Key(), CancellationToken.None) != null) throw new Exception("Stale geometry was reused.");
            // Plain text under the old key cannot be decompressed, so `ReadAsync` has to report a
            // miss.
            File.WriteAllText(Path.Combine(root, "AdministrativeAreas", key + ".json.gz"), "corrupt cache");
            if (await AdministrativeAreaCache.ReadAsync(key, CancellationToken.None) != null) throw new Exception("Corrupt geometry was accepted.");
        }
        finally { Environment.SetEnvironmentVariable("BRASARIX_DOWNLOAD_DIRECTORY", prior); }
    }
}

static class AdministrativeBoundaryTests
{
    /// <summary>
    /// For each selection, the number of distinct istat codes and the feature count must both equal
    /// the expected value, so duplicates also fail; code 058117 must be absent, and for ITI44 code
    /// 059018 must be present.
    /// </summary>
    internal static async Task RunAsync(string evteRiaRoot, string outputPath)
    {
        var evidence = new List<object>();
        foreach (var item in new[] { (Selection: "ITI44", Expected: 33), (Selection: "ITI41", Expected: 60) })
        {
            var watch = Stopwatch.StartNew();
            var result = await AutomaticZoningService.DispatchAsync("resolve_administrative_area", JsonSerializer.SerializeToElement(new { selection = new { country = "IT", nuts2 = "ITI4", nuts3 = item.Selection } }), evteRiaRoot);
            var municipalities = result.GetProperty("municipalities").GetProperty("features");
            var codes = municipalities.EnumerateArray().Select(feature => feature.GetProperty("properties").GetProperty("istat_code").GetString()!).ToHashSet();
            if (codes.Count != item.Expected || municipalities.GetArrayLength() != item.Expected || codes.Contains("058117")) throw new InvalidOperationException("Administrative membership failed for " + item.Selection);
            if (item.Selection == "ITI44" && !codes.Contains("059018")) throw new InvalidOperationException("Ponza was excluded from Latina.");
            evidence.Add(new { selection = item.Selection, municipalities = codes.Count, seconds = watch.Elapsed.TotalSeconds, provenance = result.GetProperty("provenance").Clone() });
        }
        // An istat code outside the chosen NUTS3 area must be rejected with
        // `InvalidDataException`; a normal return throws instead.
        try { await AutomaticZoningService.DispatchAsync("resolve_administrative_area", JsonSerializer.SerializeToElement(new { selection = new { country = "IT", nuts2 = "ITI4", nuts3 = "ITI44", istat = "IT_058117" } }), evteRiaRoot); throw new InvalidOperationException("Ardea was accepted inside Latina."); }
        catch (InvalidDataException) { }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        await File.WriteAllTextAsync(outputPath, JsonSerializer.Serialize(new { ok = true, cases = evidence }));
    }
}

static class ApplicationDownloads
{
    /// <summary>
    /// Precedence: the BRASARIX_DOWNLOAD_DIRECTORY variable, then the "directory" property of
    /// downloads.json, then a Download folder next to the settings. A relative or blank result
    /// throws, and for an absolute root such as /data the category "AdministrativeAreas" gives
    /// /data/AdministrativeAreas.
    /// </summary>
    internal static string Folder(string category, string? settingsPath = null)
    {
        var settings = Path.GetDirectoryName(ProjectWorkingDirectory.SettingsPath)!;
        settingsPath ??= Path.Combine(settings, "downloads.json");
        var directory = Environment.GetEnvironmentVariable("BRASARIX_DOWNLOAD_DIRECTORY");
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Path.Combine(settings, "Download");
            if (File.Exists(settingsPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                directory = document.RootElement.GetProperty("directory").GetString()!;
            }
        }
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory)) throw new InvalidDataException("The download folder must be an absolute path.");
        return Path.Combine(Path.GetFullPath(directory), category);
    }
}

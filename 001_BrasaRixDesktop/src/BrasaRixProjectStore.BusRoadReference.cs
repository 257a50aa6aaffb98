/*
 * Builds a content-addressed road-reference JSON for external bus legs. Each stop-to-stop leg is
 * validated and widened into a longitude/latitude window buffered by 10 km. A primary regional PBF
 * and any secondary PBFs are gathered and hashed, and pinned secondaries must match their expected
 * hash. The sources, windows and excluded way ids then go to the PBF converter, which writes a
 * temporary file that is renamed to its SHA-256. The source streams stay open until the very end,
 * and a descriptor of the result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using MicroscopicSimulation.HighPerformance;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
static async Task<object?> BuildExternalBusRoadReferenceAsync(string region, string projectPath, string? localSourcePath,
    JsonElement corridors, JsonElement? additionalPbfSources,
    JsonElement existingWayIds,
    System.Threading.CancellationToken token, IProgress<BrasaRixProjectWriteProgress>? progress)
{
    // Limits the input before any file work: at most 4,000 legs and 500,000 excluded way ids.
    if (corridors.ValueKind != JsonValueKind.Array || corridors.GetArrayLength() > 4_000 ||
        existingWayIds.ValueKind != JsonValueKind.Array || existingWayIds.GetArrayLength() > 500_000) throw new InvalidDataException(
        "External bus context exceeds the acquisition budget.");
    var windows = new List<(double West,double South,double East,double North)>();
    foreach (var leg in corridors.EnumerateArray())
    {
        if (leg.ValueKind != JsonValueKind.Array || leg.GetArrayLength() != 2)
            throw new InvalidDataException("Two original stop coordinates are required for each bus context leg.");
        // Each point must itself be a JSON array of numbers; any other shape throws from
        // EnumerateArray or GetDouble.
        var points = leg.EnumerateArray().Select(p => p.EnumerateArray().Select(v => v.GetDouble()).ToArray()).ToArray();
        if (points.Any(p => p.Length != 2 || p.Any(v => !double.IsFinite(v)) ||
            Math.Abs(p[0]) > 180d || Math.Abs(p[1]) > 85d)) throw new InvalidDataException(
            "Invalid external bus context coordinates.");
        double fromLongitude = points[0][0], fromLatitude = points[0][1], toLongitude = points[1][0], toLatitude = points[1][1];
        // Cosine of the mean latitude, since (a+b)/2 degrees times π/180 equals (a+b)·π/360. For
        // example, two stops at 45° give about 0.707.
        double latitude = Math.Cos((fromLatitude + toLatitude) * Math.PI / 360d);
        // Flat-earth distance at 111,195 m per degree, with longitude shrunk by the cosine. One
        // degree of longitude apart at 45° gives about 78.6 km.
        double meters = Math.Sqrt(Math.Pow((fromLongitude - toLongitude) * latitude, 2) + Math.Pow(fromLatitude - toLatitude, 2)) * 111_195d;
        if (meters > 200_000d) throw new InvalidDataException("An external bus context leg exceeds 200 km; no broad acquisition was attempted.");
        // Converts 10 km into degrees on each axis. At 45° the buffer is about 0.127° of longitude
        // and 0.0899° of latitude.
        double buffer = 10_000d / (111_195d * latitude), verticalBuffer = 10_000d / 111_195d;
        windows.Add((Math.Min(fromLongitude, toLongitude) - buffer, Math.Min(fromLatitude, toLatitude) - verticalBuffer,
            Math.Max(fromLongitude, toLongitude) + buffer, Math.Max(fromLatitude, toLatitude) + verticalBuffer));
    }
    // String ids use their text and numeric ids use their raw JSON, so "123" and 123 become the
    // same key.
    var excluded = existingWayIds.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText()).ToHashSet();
    var regional = RegionalPbfSources.ForRegion(region);
    string root = SharedRegionalPbfDirectory(projectPath, regional.CacheName);
    string source = localSourcePath is null
        ? Path.Combine(root, regional.CacheName + "-latest.osm.pbf")
        : Path.GetFullPath(localSourcePath);
    // Only an explicitly supplied path is checked against the region's known file name. The
    // default cache path is built from the cache name itself.
    if (localSourcePath is not null) RegionalPbfSources.ValidateKnownFileName(regional, source);
    if (!File.Exists(source)) throw new FileNotFoundException("The retained regional PBF is required for physical transit context.", source);
    var sources = new List<string> { source };
    var sourceIdentities = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    if (additionalPbfSources is { } additional)
    {
        if (additional.ValueKind != JsonValueKind.Array || additional.GetArrayLength() > 8)
            throw new InvalidDataException("Invalid pinned secondary PBF sources.");
        foreach (var boundary in additional.EnumerateArray())
        {
            string sourceId = boundary.GetProperty("sourceId").GetString()!;
            string secondary = Path.GetFullPath(boundary.GetProperty("path").GetString()!);
            string expectedHash = boundary.GetProperty("expectedSha256").GetString()!;
            // A secondary is accepted only for an IT region with a listed sourceId and a
            // 64-character lowercase hex hash, and only if its file exists.
            if (sourceId is not ("IT/centro" or "IT/sud" or "IT/nord-est" or "IT/nord-ovest" or "IT/isole") ||
                !region.StartsWith("IT", StringComparison.Ordinal) || expectedHash.Length != 64 ||
                expectedHash.Any(c => !char.IsAsciiHexDigit(c) || char.IsUpper(c)) || !File.Exists(secondary))
                throw new InvalidDataException("A pinned registered secondary PBF source is missing or invalid.");
            // Case-insensitive, so it also rejects a secondary that equals the primary path.
            if (sources.Contains(secondary, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Duplicate pinned PBF source path.");
            sources.Add(secondary);
            sourceIdentities.Add(secondary, expectedHash);
        }
    }
    else if (region.StartsWith("IT", StringComparison.Ordinal))
        foreach (var sourceId in new[] { "centro", "sud", "nord-est", "nord-ovest", "isole" })
        {
            // Unpinned fallback: any cached Italian subregion file present on disk is added, with
            // no expected hash.
            string secondary = Path.Combine(root, sourceId + "-latest.osm.pbf");
            if (File.Exists(secondary) && !sources.Contains(secondary, StringComparer.OrdinalIgnoreCase)) sources.Add(secondary);
        }
    var identities = new List<object>();
    var sourceStreams = new List<FileStream>();
    try
    {
        foreach (string sourcePath in sources)
        {
            // Streams are opened with FileShare.Read and kept open through conversion, so other
            // writers are blocked until the outer finally runs.
            var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
            sourceStreams.Add(stream);
            string sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token));
            // Only pinned secondaries are compared. The primary and discovered files are just
            // recorded.
            if (sourceIdentities.TryGetValue(sourcePath, out string? expectedSha256) && sha256 != expectedSha256)
                throw new InvalidDataException("Pinned secondary PBF source identity changed.");
            identities.Add(new { name = Path.GetFileName(sourcePath), sha256, bytes = stream.Length });
        }

        string directory = Path.Combine(ResolveProjectDirectory(projectPath), "sources", "transit", "road-reference");
        Directory.CreateDirectory(directory);
        string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Conversion runs on the thread pool and writes straight to the temporary path.
            var (ways, nodes) = await Task.Run(() => PbfOsmRuntime.ConvertPbfToRoadGraphJson(
                sources, temporary, windows.ToArray(), excluded, token), token);
            // The size limit is checked only after the whole file has been written. On failure the
            // inner finally deletes it.
            if (new FileInfo(temporary).Length > 128L * 1024 * 1024)
                throw new InvalidDataException("External bus reference exceeds 128 MiB.");
            await using var hashStream = File.OpenRead(temporary);
            string sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(hashStream, token));
            // Disposed explicitly so the handle is closed before the file is moved or deleted. The
            // later await using dispose then has nothing left to do.
            await hashStream.DisposeAsync();
            string final = Path.Combine(directory, sha256 + ".json");
            // Content addressing means an identical earlier output is kept as is and the new copy
            // is discarded.
            if (File.Exists(final)) File.Delete(temporary); else File.Move(temporary, final);
            return new { schema = "brasarix.bus-road-reference/1", sha256, ways, nodes,
                sources = identities, windowBufferMeters = 10000d,
                relativePath = Path.GetRelativePath(ResolveProjectDirectory(projectPath), final),
                downloadUrl = "/brasarix/road-reference?projectPath=" + Uri.EscapeDataString(projectPath) + "&sha256=" + sha256 };
        }
        finally
        {
            // Removes the temporary file after an exception or a duplicate. After a successful
            // Move it no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    finally
    {
        // Runs even when hashing or conversion fails, closing every stream opened so far.
        foreach (var sourceStream in sourceStreams) await sourceStream.DisposeAsync();
    }
}
}

/*
 * Adds a cached study-area boundary polygon to a project model, but only when at least one zone is
 * flagged as an OSM demand zone and the boundary metadata file exists. Otherwise the model comes
 * back unchanged. Before the metadata is used, the code rejects symbolic links on its path,
 * enforces a 16 MB size cap and requires its region to match the model's study area. The result is
 * a copy of the model with a lutiAllocationBoundary object holding the geometry, the relative
 * source path and a SHA-256 of the bytes read.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class LutiAllocationSource
{
    internal static async Task<JsonElement> AttachAsync(string projectDirectory, JsonElement model)
    {
        // A zone counts only when properties.osm_demand_zone is the JSON literal true, so a string
        // "true" does not trigger the lookup.
        if (!model.TryGetProperty("zones", out var zones) ||
            !zones.EnumerateArray().Any(z => z.TryGetProperty("properties", out var p) && p.TryGetProperty("osm_demand_zone", out var osm) && osm.ValueKind == JsonValueKind.True))
            return model;
        var path = Path.Combine(projectDirectory, "cache", "regional-pbf", "study-area-osm.meta.json");
        if (!File.Exists(path)) return model;
        // Each level from the file up to, but not including, projectDirectory is checked for a
        // reparse point. The loop ends on an ordinal, case-insensitive text match with
        // projectDirectory.
        for (var current = path; !string.Equals(current, projectDirectory, StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current)!)
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("The LUTI extraction boundary cannot pass through a symbolic link.");
        if (new FileInfo(path).Length > 16L << 20) throw new InvalidDataException("Extraction boundary exceeds 16 MB.");
        var bytes = await File.ReadAllBytesAsync(path);
        using var doc = JsonDocument.Parse(bytes);
        var meta = doc.RootElement;
        // A missing infos, study_area or region raises the same mismatch error as a differing
        // region value.
        if (!model.TryGetProperty("infos", out var infos) || !infos.TryGetProperty("study_area", out var area) ||
            !area.TryGetProperty("region", out var region) || meta.GetProperty("region").GetString() != region.GetString())
            throw new InvalidDataException("The extraction boundary region does not match the project.");
        // The polygon is stored as JSON text inside a string property, so it is parsed a second
        // time into a node.
        var polygon = JsonNode.Parse(meta.GetProperty("polygon").GetString()!) ?? throw new InvalidDataException("Missing extraction boundary.");
        // The model is re-parsed into a mutable JsonObject because a JsonElement cannot be edited
        // in place.
        var document = JsonNode.Parse(model.GetRawText())!.AsObject();
        document["lutiAllocationBoundary"] = new JsonObject
        {
            ["geometry"] = polygon,
            ["source"] = "cache/regional-pbf/study-area-osm.meta.json",
            ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes))
        };
        return JsonSerializer.SerializeToElement(document, LutiService.JsonOptions);
    }
}

/*
 * Turns an import_geojson_file request, which names a local file, into an import_geojson request
 * that carries the parsed GeoJSON. Any other command passes through with its arguments cloned. The
 * path is made absolute and limited to .geojson or .json. The file must exist, stay under the size
 * cap and parse with an object or array root. Optional string arguments override defaults taken
 * from the file name.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixAgentCommandAdapter
{
    // Browser File objects do not expose a path. Read the named local file here,
    // then pass the existing import_geojson contract its GeoJSON content.
    internal const long MaximumGeoJsonBytes = 16L * 1024 * 1024;

    internal static async Task<PreparedAgentCommand> PrepareAsync(string command, JsonElement arguments)
    {
        // Clone gives the returned element its own copy, so it stays usable after the caller's
        // document is disposed.
        if (!string.Equals(command, "import_geojson_file", StringComparison.Ordinal))
            return new PreparedAgentCommand(command, arguments.Clone());

        if (arguments.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("GeoJSON import arguments must be an object.");
        string? filePath = ReadString(arguments, "filePath");
        if (string.IsNullOrWhiteSpace(filePath))
            throw new InvalidOperationException("filePath is required for GeoJSON import.");
        string fullPath = Path.GetFullPath(filePath);
        string extension = Path.GetExtension(fullPath);
        if (!extension.Equals(".geojson", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("GeoJSON import accepts only .geojson or .json files.");

        var file = new FileInfo(fullPath);
        if (!file.Exists) throw new FileNotFoundException("The GeoJSON file was not found.", fullPath);
        // The length is read from disk before any text, so an oversized file is never loaded.
        if (file.Length > MaximumGeoJsonBytes)
            throw new InvalidOperationException("The GeoJSON file exceeds the 16 MiB desktop safety limit.");

        using JsonDocument geojson = JsonDocument.Parse(await File.ReadAllTextAsync(fullPath));
        // A scalar root such as a number or string is valid JSON but is rejected here.
        if (geojson.RootElement.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
            throw new InvalidOperationException("The GeoJSON root must be an object or array.");

        // expectedProjectId and expectedRevision stay null when absent. Clone copies the GeoJSON
        // out of the document, which the using declaration disposes when the method returns.
        var mapped = new Dictionary<string, object?>
        {
            ["layerId"] = ReadString(arguments, "layerId") ?? CreateLayerId(file.Name),
            ["name"] = ReadString(arguments, "name") ?? Path.GetFileNameWithoutExtension(file.Name),
            ["groupId"] = ReadString(arguments, "groupId") ?? "imported_layers",
            ["deckId"] = ReadString(arguments, "deckId") ?? "default",
            ["expectedProjectId"] = ReadString(arguments, "expectedProjectId"),
            ["expectedRevision"] = ReadString(arguments, "expectedRevision"),
            ["sourceFile"] = file.Name,
            ["geojson"] = geojson.RootElement.Clone()
        };
        var mappedJson = JsonSerializer.SerializeToElement(mapped);
        return new PreparedAgentCommand("import_geojson", mappedJson);
    }

    /// <summary>
    /// Both an absent property and JSON null yield null, which lets the caller apply its default.
    /// Any other non-string value throws instead of being converted.
    /// </summary>
    private static string? ReadString(JsonElement arguments, string propertyName) =>
        arguments.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind != JsonValueKind.Null
            ? value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : throw new InvalidOperationException($"{propertyName} must be a string.")
            : null;

    /// <summary>
    /// Example: "My Roads!!.geojson" gives the stem "my roads!!". Each run of characters outside
    /// a-z, 0-9, '_', '.' and '-' becomes one underscore, giving "my_roads_". Trimming the edge
    /// punctuation leaves "my_roads". An empty result becomes "imported_layer", and ids over 128
    /// characters are cut and trimmed again.
    /// </summary>
    private static string CreateLayerId(string fileName)
    {
        string stem = Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant();
        string sanitized = UnsafeLayerIdCharacters().Replace(stem, "_").Trim('_', '.', '-');
        sanitized = RepeatedUnderscores().Replace(sanitized, "_");
        if (string.IsNullOrWhiteSpace(sanitized)) sanitized = "imported_layer";
        if (!char.IsLetterOrDigit(sanitized[0])) sanitized = "layer_" + sanitized;
        return sanitized.Length <= 128 ? sanitized : sanitized[..128].TrimEnd('_', '.', '-');
    }

    [GeneratedRegex("[^a-z0-9_.-]+")]
    private static partial Regex UnsafeLayerIdCharacters();

    [GeneratedRegex("_+")]
    private static partial Regex RepeatedUnderscores();
}

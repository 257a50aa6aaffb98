/*
 * Loads a gzip-compressed JSON catalogue embedded in the assembly and answers territorial queries
 * from it. The catalogue is parsed once, on first use, and every method reads that same document.
 * Its "units" object maps an identifier to an array of level, country and name, and its
 * "municipalities" object maps a province identifier to rows of id and name. Catalogue lists every
 * unit, Options lists the children of one parent, and Members checks a whole selection against the
 * units before returning the municipality rows it covers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrasaRix.Desktop;

internal static class EuropeanAreaCatalogue
{
    /// <summary>
    /// Parsing happens on the first read of Value and the result is reused; if the resource is
    /// absent, that first read throws.
    /// </summary>
    private static readonly Lazy<JsonDocument> Data = new(() =>
    {
        using Stream compressed = typeof(EuropeanAreaCatalogue).Assembly
            .GetManifestResourceStream("BrasaRix.Desktop.Results.european-areas-2024.json.gz")
            ?? throw new InvalidDataException("The European area catalogue is missing.");
        using GZipStream source = new(compressed, CompressionMode.Decompress);
        return JsonDocument.Parse(source);
    });

    internal static object Catalogue()
    {
        JsonElement units = Data.Value.RootElement.GetProperty("units");
        // Each unit becomes a feature-shaped object with only properties, wrapped in the same
        // ok/data envelope that Options uses.
        return new
        {
            ok = true,
            data = units.EnumerateObject()
                .Select(item => new
                {
                    type = "Feature",
                    properties = new
                    {
                        id = item.Name,
                        level = item.Value[0].GetInt32(),
                        country = item.Value[1].GetString(),
                        name = item.Value[2].GetString()
                    }
                }).ToArray()
        };
    }

    internal static object[] Members(JsonElement selection)
    {
        // A missing or null field becomes an empty string, and an empty string means that level
        // was not chosen.
        string country = selection.TryGetProperty("country", out JsonElement value) ? value.GetString() ?? "" : "";
        string region = selection.TryGetProperty("region", out value) ? value.GetString() ?? "" : "";
        string province = selection.TryGetProperty("province", out value) ? value.GetString() ?? "" : "";
        string municipality = selection.TryGetProperty("municipality", out value) ? value.GetString() ?? "" : "";
        JsonElement catalogue = Data.Value.RootElement;
        JsonElement units = catalogue.GetProperty("units");
        // The region must exist at level 2 under the given country; a province, if given, must
        // exist at level 3 and start with the region id, so region "AB1" accepts "AB12" but
        // rejects "AC12".
        if (!units.TryGetProperty(region, out JsonElement regionItem)
            || regionItem[0].GetInt32() != 2
            || regionItem[1].GetString() != country
            || (province.Length > 0
                && (!units.TryGetProperty(province, out JsonElement provinceItem)
                    || provinceItem[0].GetInt32() != 3
                    || !province.StartsWith(region, StringComparison.Ordinal))))
            throw new InvalidDataException("Administrative identifiers do not match the local NUTS 2024 catalogue.");
        // With a province, only that province's rows are used; without one, every province whose
        // key starts with the region is included, and the rows are then narrowed to the chosen
        // municipality if there is one.
        object[] members = catalogue.GetProperty("municipalities").EnumerateObject()
            .Where(item => province.Length > 0 ? item.Name == province : item.Name.StartsWith(region, StringComparison.Ordinal))
            .SelectMany(item => item.Value.EnumerateArray()
                .Where(row => municipality.Length == 0 || row[0].GetString() == municipality)
                .Select(row => (object)new
                {
                    id = row[0].GetString(),
                    name = row[1].GetString(),
                    region,
                    province = item.Name
                }))
            .ToArray();
        // A municipality id must resolve to exactly one row, and an empty result is also rejected.
        if (members.Length == 0 || (municipality.Length > 0 && members.Length != 1))
            throw new InvalidDataException("The selected municipality does not belong to its administrative parents.");
        return members;
    }

    internal static object Options(JsonElement args)
    {
        // Level is required and GetProperty throws if it is absent; parent is optional.
        int level = args.GetProperty("level").GetInt32();
        string parent = args.TryGetProperty("parent", out JsonElement value) ? value.GetString() ?? "" : "";
        if (!IsValidQuery(level, parent))
            throw new InvalidDataException("Invalid territorial catalogue selection.");
        return new { ok = true, data = Options(level, parent) };
    }

    /// <summary>
    /// The parent length must match the level: level 0 takes an empty parent, level 2 two
    /// characters, level 3 four and level 4 five, so level 3 with "AB12" passes.
    /// </summary>
    internal static bool IsValidQuery(int level, string parent) =>
        level is 0 or 2 or 3 or 4 && parent.Length == (level == 0 ? 0 : level == 2 ? 2 : level == 3 ? 4 : 5);

    internal static Option[] Options(int level, string parent)
    {
        JsonElement root = Data.Value.RootElement;
        // Level 4 reads municipality rows keyed by the parent, and an unknown parent gives an
        // empty list instead of an error.
        if (level == 4)
        {
            if (!root.GetProperty("municipalities").TryGetProperty(parent, out JsonElement rows))
                return Array.Empty<Option>();
            return rows.EnumerateArray()
                .Select(item => new Option(item[0].GetString(), item[1].GetString()))
                .ToArray();
        }
        // The prefix test with an empty parent matches every unit, so level 0 returns all level-0
        // units.
        return root.GetProperty("units").EnumerateObject()
            .Where(item => item.Name.StartsWith(parent, StringComparison.Ordinal) && item.Value[0].GetInt32() == level)
            .Select(item => new Option(item.Name, item.Value[2].GetString()))
            .ToArray();
    }

    /// <summary>
    /// Serialized as value/text pairs.
    /// </summary>
    internal sealed record Option(
        [property: JsonPropertyName("value")] string Value,
        [property: JsonPropertyName("text")] string Text);
}

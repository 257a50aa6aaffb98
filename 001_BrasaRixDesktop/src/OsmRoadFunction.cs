/*
 * Decides whether an OSM road way of a lower class counts as functionally secondary, and builds
 * the road type used for such ways. Classify rejects unsupported source types, restricted motor
 * access and some tag combinations. It resolves a country through ResolveCountry and matches
 * reference tags against that country's pattern; Italy may also match by name. A match yields a
 * Classification naming the matching tag. DeriveType creates or refreshes the osm_secondary_ type
 * and stores the source it copied in osm_functional_source, so a later refresh can tell user edits
 * from inherited values.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BrasaRix.Desktop;

internal static class OsmRoadFunction
{
    /// <summary>
    /// Stamped into every Classification that Classify returns.
    /// </summary>
    public const int Version = 2;
    /// <summary>
    /// Only these highway values can be promoted; Classify returns null for any other.
    /// </summary>
    internal static readonly string[] SourceTypes =
    [
        "tertiary", "tertiary_link", "unclassified", "residential", "road"
    ];

    /// <summary>
    /// Keyed by normalized two-letter code, so a country without an entry never classifies. For
    /// example, NL accepts only 401 to 999: "N401" matches and "N400" does not. IE needs three
    /// digits starting 1 to 9, so "R110" matches and "R12" does not.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Regex> ReferencePatterns =
        new Dictionary<string, Regex>
        {
            ["IT"] = Pattern(@"^s\.?\s*p\.?\s*[-/]?\s*[0-9]+[a-z]*(?:[ /.-].*)?$"),
            ["FR"] = Pattern(@"^(?:D|M)\s*[0-9]+[a-z]*(?:[ /.-].*)?$"),
            ["DE"] = Pattern(@"^(?:K|L|S|St)\s*[0-9]+[a-z]*$"),
            ["GB"] = Pattern(@"^B\s*[0-9]+[a-z]*$"),
            ["IE"] = Pattern(@"^R\s*[1-9][0-9]{2}[a-z]*$"),
            ["NL"] = Pattern(@"^N\s*(?:40[1-9]|4[1-9][0-9]|[5-9][0-9]{2})[a-z]*$"),
            ["ES"] = Pattern(@"^[A-Z]{1,3}-[0-9]+[a-z]*$")
        };
    private static readonly Regex ProvincialName =
        Pattern(@"^strada\s+provinciale(?:\s|$)");

    /// <summary>
    /// Matching is case-insensitive, so both "sp 12" and "SP12" satisfy the IT pattern.
    /// </summary>
    private static Regex Pattern(string value) => new(
        value, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Trims and uppercases before checking, so " fr " gives "FR", while null, "F1" or "FRA" give
    /// null.
    /// </summary>
    private static string NormalizeCountry(string value)
    {
        value = value?.Trim().ToUpperInvariant();
        if (value?.Length != 2 || value.Any(c => c is < 'A' or > 'Z')) return null;
        // UK and EL are alternative spellings of the GB and GR codes.
        return value switch { "UK" => "GB", "EL" => "GR", _ => value };
    }

    // Explicit country tags win over the study country; conflicting tags resolve to none.
    internal static string ResolveCountry(
        IReadOnlyDictionary<string, string> tags, string studyCountry)
    {
        // Invalid values drop out and duplicates collapse, so addr:country=fr together with
        // ISO3166-1=FR counts once.
        var explicitCountries = new[]
        {
            "ISO3166-1:alpha2", "ISO3166-1", "addr:country", "is_in:country_code"
        }.Select(key => NormalizeCountry(tags.GetValueOrDefault(key))).Where(value => value is not null).ToHashSet(StringComparer.Ordinal);
        var network = tags.GetValueOrDefault("network");
        // A network such as "IT:SP" contributes IT, but only when the third character is a colon.
        if (network is { Length: > 2 } && network[2] == ':' &&
            NormalizeCountry(network[..2]) is { } networkCountry)
            explicitCountries.Add(networkCountry);
        // Two different explicit countries, such as addr:country=DE with network FR:..., give null
        // rather than falling back to the study country.
        if (explicitCountries.Count > 1) return null;
        return explicitCountries.Count == 1
            ? explicitCountries.First()
            : NormalizeCountry(studyCountry);
    }

    internal static Classification Classify(IReadOnlyDictionary<string, string> tags,
        string sourceType, string studyCountry = null)
    {
        if (!SourceTypes.Contains(sourceType, StringComparer.Ordinal)) return null;
        // The first present key wins in this order, so motorcar=yes with access=no still passes.
        var access = tags.GetValueOrDefault("motorcar") ?? tags.GetValueOrDefault("motor_vehicle")
            ?? tags.GetValueOrDefault("vehicle") ?? tags.GetValueOrDefault("access");
        if (access is "no" or "private" or "destination" or "customers" or "delivery")
            return null;
        // Any conditional restriction on these keys excludes the way, whatever its value.
        if (tags.GetValueOrDefault("noexit") == "yes" ||
            tags.GetValueOrDefault("area") == "yes" ||
            new[] { "motorcar", "motor_vehicle", "vehicle", "access" }
                .Any(key => tags.ContainsKey(key + ":conditional")))
            return null;

        var country = ResolveCountry(tags, studyCountry);
        // Spain additionally needs one of the listed ref:colour values; a missing colour rejects
        // the way.
        if (country is null || !ReferencePatterns.TryGetValue(country, out var reference) ||
            (country == "ES" && tags.GetValueOrDefault("ref:colour") is not
                ("green" or "brown" or "yellow" or "gray" or "grey" or "purple")))
            return null;
        // Keys are tried in this order and the first match wins. A value may hold several refs
        // separated by semicolons, each trimmed, so FR "A 1;D 45" matches on "D 45" and evidence
        // keeps the whole value.
        foreach (var key in new[] { "ref", "official_ref", "nat_ref" })
            if (tags.TryGetValue(key, out var value) &&
                value.Split(';').Any(part => reference.IsMatch(part.Trim())))
                return new(Version, sourceType, "secondary", country, key, value);
        // An Italian way with no matching ref can still qualify when its name or official name
        // begins with the words "strada provinciale".
        if (country == "IT")
            foreach (var key in new[] { "name", "official_name" })
                if (tags.TryGetValue(key, out var value) &&
                    ProvincialName.IsMatch(value.Trim()))
                    return new(Version, sourceType, "secondary", country, key, value);
        return null;
    }

    internal static string TypeId(string sourceType) => "osm_secondary_" + sourceType;

    internal static JsonObject DeriveType(JsonObject source, JsonObject existing,
        string sourceType)
    {
        // Works on a clone so neither input is mutated; starting from existing keeps user fields
        // that the source lacks.
        var result = (JsonObject)(existing ?? source).DeepClone();
        if (existing is not null)
        {
            // An existing type without osm_functional_source is user-owned, so deriving over it
            // fails instead of overwriting it.
            if (existing["osm_functional_source"] is not JsonObject previous)
                throw new InvalidOperationException(
                    "Functional road type collides with an existing custom type: " +
                    TypeId(sourceType));
            MergeInheritedFields(result, existing, previous, source);
        }
        result["id"] = TypeId(sourceType);
        result["deck"] = "links_secondary";
        result["osm_functional_source"] = source.DeepClone();
        return result;
    }

    /// <summary>
    /// Visits each field of the previous or current source. If existing still matches previous in
    /// presence and value, it takes the source value, or removes the field when the source dropped
    /// it. Otherwise the edited value stays, and objects present in all three are merged
    /// recursively. For example, previous 50, existing 50 and source 60 gives 60, while existing 40
    /// stays 40.
    /// </summary>
    private static void MergeInheritedFields(JsonObject result, JsonObject existing,
        JsonObject previous, JsonObject source)
    {
        foreach (var name in previous.Concat(source).Select(pair => pair.Key).Distinct(StringComparer.Ordinal))
        {
            var existingPresent = existing.ContainsKey(name);
            if (existingPresent == previous.ContainsKey(name) &&
                JsonNode.DeepEquals(existing[name], previous[name]))
            {
                if (source.ContainsKey(name))
                    result[name] = source[name]?.DeepClone();
                else result.Remove(name);
            }
            // Nested objects are merged field by field instead of replacing the
            // whole object and losing unrelated previously imported parameters.
            else if (existing[name] is JsonObject child && previous[name] is JsonObject previousChild &&
                     source[name] is JsonObject sourceChild)
                MergeInheritedFields((JsonObject)result[name], child, previousChild, sourceChild);
        }
    }

    /// <summary>
    /// Classify always sets level to "secondary"; evidence is the matching tag key and value is
    /// that tag's full text.
    /// </summary>
    internal sealed record Classification(int version, string sourceType,
        string level, string country, string evidence, string value);
}

namespace BrasaRix.Desktop;

/// <summary>One regional OpenStreetMap extract: where it is downloaded from and the name it is cached under.</summary>
internal sealed record RegionalPbfSource(string CacheName, string Url)
{
    /// <summary>The file name the provider publishes, e.g. "corse-latest.osm.pbf".</summary>
    internal string ProviderFileName => Url[(Url.LastIndexOf('/') + 1)..];
}

/// <summary>
/// Maps an administrative (NUTS) region to the smallest regional extract that covers it. Italy is
/// split into five macro-areas, Corsica and the Balearic Islands have their own extracts, and the
/// rest of France, Spain and mainland Portugal use the national extract. Regions no extract here
/// covers (the Canary Islands, Madeira, the Azores) are refused.
/// </summary>
internal static class RegionalPbfSources
{
    private const string Provider = "https://download.geofabrik.de/europe/";

    internal static RegionalPbfSource ForRegion(string region)
    {
        if (string.IsNullOrWhiteSpace(region) || region.Length < 3 || !region.All(char.IsAsciiLetterOrDigit))
            throw new InvalidDataException("Choose a supported administrative region.");
        region = region.ToUpperInvariant();
        string? italy = region.Length >= 3 && region.StartsWith("IT", StringComparison.Ordinal) ? region[2] switch
        {
            'C' => "nord-ovest",
            'H' => "nord-est",
            'I' => "centro",
            'F' => "sud",
            'G' => "isole",
            _ => null
        } : null;
        if (italy is not null) return new RegionalPbfSource(italy, Provider + "italy/" + italy + "-latest.osm.pbf");
        if (region.StartsWith("FRM", StringComparison.Ordinal)) return new RegionalPbfSource("france-corse", Provider + "france/corse-latest.osm.pbf");
        if (region.StartsWith("FR", StringComparison.Ordinal) && !region.StartsWith("FRY", StringComparison.Ordinal)) return new RegionalPbfSource("france", Provider + "france-latest.osm.pbf");
        if (region.StartsWith("ES53", StringComparison.Ordinal)) return new RegionalPbfSource("spain-islas-baleares", Provider + "spain/islas-baleares-latest.osm.pbf");
        if (region.StartsWith("ES", StringComparison.Ordinal) && !region.StartsWith("ES7", StringComparison.Ordinal)) return new RegionalPbfSource("spain", Provider + "spain-latest.osm.pbf");
        if (region.StartsWith("PT1", StringComparison.Ordinal)) return new RegionalPbfSource("portugal", Provider + "portugal-latest.osm.pbf");
        throw new InvalidDataException($"No regional OpenStreetMap extract is configured for region {region}.");
    }

    /// <summary>A local file must carry the cached or the published name of this region's extract.</summary>
    internal static void ValidateKnownFileName(RegionalPbfSource source, string path)
    {
        var name = Path.GetFileName(path);
        if (!string.Equals(name, source.CacheName + "-latest.osm.pbf", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(name, source.ProviderFileName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The selected file is not the {source.CacheName} OpenStreetMap extract.");
    }
}

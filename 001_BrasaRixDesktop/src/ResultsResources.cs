namespace BrasaRix.Desktop;

/// <summary>
/// Reads the studio pages' scripts, styles and data shipped in the executable under
/// "BrasaRix.Desktop.Results.&lt;name&gt;". A missing resource throws, so a broken build shows
/// at once instead of serving an empty page.
/// </summary>
internal static class ResultsResources
{
    internal static string Read(string name)
    {
        using var stream = typeof(ResultsResources).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Results." + name)
            ?? throw new FileNotFoundException("Studio resource is missing: " + name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

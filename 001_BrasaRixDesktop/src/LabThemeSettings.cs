namespace BrasaRix.Desktop;

/// <summary>
/// Lab captions take the application caption palette, so a theme change restyles every module
/// header at once.
/// </summary>
internal static class LabThemeSettings
{
    internal static event Action? Changed
    {
        add => ApplicationThemeSettings.Changed += value;
        remove => ApplicationThemeSettings.Changed -= value;
    }

    /// <summary>The caption colour of a module's header.</summary>
    internal static string Colour(string module) => ApplicationThemeSettings.Palette.Caption;

    /// <summary>The text colour on a caption: the palette's caption ink, else white or black by luminance.</summary>
    internal static string Ink(string colour)
    {
        if (string.Equals(colour, ApplicationThemeSettings.Palette.Caption, StringComparison.OrdinalIgnoreCase))
            return ApplicationThemeSettings.Palette.CaptionInk;
        var hex = colour.TrimStart('#');
        if (hex.Length == 8) hex = hex[2..];
        var red = Convert.ToInt32(hex[..2], 16);
        var green = Convert.ToInt32(hex[2..4], 16);
        var blue = Convert.ToInt32(hex[4..6], 16);
        return 0.299 * red + 0.587 * green + 0.114 * blue < 150 ? "#FFFFFF" : "#000000";
    }
}

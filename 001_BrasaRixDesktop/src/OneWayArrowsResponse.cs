using System.Reflection;

namespace BrasaRix.Desktop;

internal static class OneWayArrowsResponse
{
    // Appends the embedded road arrow contrast script to the overlay source.
    internal static string ComposeOverlay(string source)
    {
        // When binary arrows are drawn, only a direction mask of exactly 1 draws
        // an arrow; an unexpected gate shape fails instead of being patched.
        if (source.Contains("function brasaRixBinaryArrows(", StringComparison.Ordinal))
        {
            // The old gate drew fractional masks such as 0.7. The replacement draws only exactly
            // 1.
            const string oldGate =
                "if((data.attributes.getDirectionMask?.value[i]??0)<.5)continue;";
            const string binaryGate =
                "if((data.attributes.getDirectionMask?.value[i]??0)!==1)continue;";
            if (source.Contains(oldGate, StringComparison.Ordinal))
                source = source.Replace(oldGate, binaryGate, StringComparison.Ordinal);
            else if (!source.Contains(binaryGate, StringComparison.Ordinal))
                throw new InvalidOperationException("Direction-symbol integration changed.");
        }
        using Stream support = typeof(OneWayArrowsResponse).Assembly.GetManifestResourceStream(
            "BrasaRix.Desktop.Results.road-arrow-contrast.js")
            ?? throw new InvalidOperationException("Road arrow contrast resource is missing.");
        using StreamReader reader = new(support);
        // The newline keeps the appended script off the overlay's last line.
        return source + "\n" + reader.ReadToEnd();
    }
}

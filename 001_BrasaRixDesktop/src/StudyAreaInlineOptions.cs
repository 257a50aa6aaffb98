/*
 * Rewrites a script source so that it returns transportation_osm_popup_schema early when
 * settings.schemaOnly is set, placing that check just before the popup line it anchors on.
 */
using System;
using System.Windows;

namespace BrasaRix.Desktop;

internal static class StudyAreaInlineOptions
{
    internal static string Compose(string source)
    {
        // The anchor uses "\n", so CRLF sources are normalized first or the anchor would not
        // match.
        source = source.Replace("\r\n", "\n", StringComparison.Ordinal);
        const string popup = "  const popup = showPopupId(transportation_osm_popup_schema, b);";
        if (!source.Contains(popup, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Study-area form integration changed.");
        }
        return source.Replace(popup,
                              "  if (settings.schemaOnly) return transportation_osm_popup_schema;\n" +
                              popup, StringComparison.Ordinal);
    }
}

/*
 * Returns the embedded transit-pages.js resource wrapped in a script element, read again on every
 * access.
 */
namespace BrasaRix.Desktop;

internal static class TransitLabEntry
{
    internal static string Script
    {
        get
        {
            using var s = typeof(TransitLabEntry).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Simulation.transit-pages.js")!;
            using var r = new StreamReader(s);
            return "<script>" + r.ReadToEnd() + "</script>";
        }
    }
}

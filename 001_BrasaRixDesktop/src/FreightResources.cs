/*
 * Looks up one of five fixed freight asset names in the assembly's embedded resources and returns
 * its text after StudioLocalizedMarkup.Prepare.
 */
using System.IO;
namespace BrasaRix.Desktop
{
    static class FreightResources
    {
        internal static string Read(string name)
        {
            // Any other name, or a resource that is not embedded, throws FileNotFoundException.
            if (name != "index.html" && name != "freight.js" && name != "methods.js" &&
                name != "freight.css" && name != "entry.js")
                throw new FileNotFoundException();
            using Stream stream = typeof(FreightResources).Assembly.GetManifestResourceStream(
                "BrasaRix.Desktop.Freight." + name) ?? throw new FileNotFoundException();
            using var reader = new StreamReader(stream);
            return StudioLocalizedMarkup.Prepare(name, reader.ReadToEnd());
        }
    }
}

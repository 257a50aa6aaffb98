/*
 * Assembles one JavaScript bundle for the shared map. Each source listed in the embedded
 * shared-map-sources.json is read from cityRoot in list order. The web and maps configuration
 * files are spliced in verbatim as object literals, and the embedded host script comes last.
 * Everything is wrapped in a single strict-mode function that runs at once.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop
{
    internal static class SharedLabMapRuntime
    {
        internal static String Read(String cityRoot)
        {
            StringBuilder script = new StringBuilder("(() => {\n'use strict';\n");
            foreach (String source in JsonSerializer.Deserialize<String[]>(Resource("shared-map-sources.json")))
            {
                String text = File.ReadAllText(Path.Combine(cityRoot, source));
                // Only DeckOverlay.js is passed through ComposeOverlay before it is appended;
                // every other source goes in unchanged.
                script.AppendLine(source == "GIS/Layers/DeckOverlay.js" ? OneWayArrowsResponse.ComposeOverlay(text) : text);
            }
            script.Append("app.web = ").Append(File.ReadAllText(Path.Combine(cityRoot, "WebsiteCreation/Configuration/web.json"))).AppendLine(";");
            script.Append("app.maps = ").Append(File.ReadAllText(Path.Combine(cityRoot, "GIS/Configuration/maps.json"))).AppendLine(";");
            script.AppendLine(Resource("shared-map-host.js"));
            return script.AppendLine("})();").ToString();
        }

        internal static String Resource(String name)
        {
            // Resource names are the given file name prefixed with BrasaRix.Desktop.Results.
            using (Stream stream = typeof(SharedLabMapRuntime).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Results." + name))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}

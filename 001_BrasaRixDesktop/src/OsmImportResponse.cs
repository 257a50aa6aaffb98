/*
 * Rewrites the importer JavaScript by exact text substitution, replacing the regional
 * fetch-and-prepare block with a desktop preparation call. It also makes importOSM return early
 * once a desktop model is prepared, applying it for the demand filter tag. The text then passes
 * through two further importer composers and gains a source hash field. Two embedded scripts are
 * appended, and the caller's scripts run only inside a browser guard.
 */
namespace BrasaRix.Desktop;

static class OsmImportResponse
{
    internal static string Compose(string importer,params string[] documentScripts)
    {
        int replacementStart=importer.IndexOf("const response = await fetch(result.url, {cache: \"no-store\"});",StringComparison.Ordinal);
        int replacementEnd=importer.IndexOf("prepared = prepareRegionalOsmImport(inputData);",StringComparison.Ordinal);
        // Throws when the fetch marker is missing, the prepare marker is missing or precedes it,
        // or the importOSM header is absent.
        if(replacementStart<0||replacementEnd<replacementStart||!importer.Contains("async function importOSM(tag, callBack) {",StringComparison.Ordinal))throw new InvalidOperationException("The regional OSM import integration changed.");
        // The span runs from the fetch line through the end of the prepare statement, so both
        // markers are removed.
        importer=importer[..replacementStart]+"automaticSource.regional_extract_url = result.url;\n"+
            "prepared = await prepareDesktopRegionalOsm(projectPath, map.file, result.extractKey, automaticSource.study_area?.country, demandSettings, run);"+
            importer[(replacementEnd+"prepared = prepareRegionalOsmImport(inputData);".Length)..];
        importer=importer.Replace("async function importOSM(tag, callBack) {",
            "async function importOSM(tag, callBack) {\n    if(prepared?.desktopModel){if(tag===OSM_DEMAND_FILTER)applyDesktopRegionalOsm(netw,prepared.desktopModel);return true;}",StringComparison.Ordinal);
        importer=AutomaticImportPolicyResponse.ComposeImporter(importer);importer=RoadOnlyConstruction.ComposeImporter(importer);
        importer=importer.Replace("osm_source_url: result.sourceUrl, osm_extract:","osm_source_url: result.sourceUrl, osm_source_sha256: result.sourceSha256, osm_extract:",StringComparison.Ordinal);
        return importer+"\n"+ResultsResources.Read("osm-directional-lanes.js")+"\n"+ResultsResources.Read("regional-osm-stream.js")
            +"\nif (typeof window !== 'undefined' && typeof document !== 'undefined') {\n"+string.Join("\n",documentScripts)+"\n}\n";
    }
}

/*
 * Turns the report's pedestrian flow entries into map features by copying the matching physical
 * link from the walking source file. Each copy has its line reversed when the direction is -1, and
 * its properties replaced by id, direction and passengers. An empty array comes back when the
 * report has no flows or the input has no walking source. The source must belong to the same
 * project directory, and every flow must be valid, or the whole call throws.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;

namespace BrasaRix.Desktop;

internal static class TransitPedestrianProjection_GPT
{
    internal static JsonArray Project_GPT(BrasaRixProjectIdentity project, JsonObject input, JsonObject report)
    {
        var features = new JsonArray();
        if (report["pedestrianFlows"] is not JsonArray flows || input["walkingSource"] is not JsonNode sourceNode) return features;
        var source = sourceNode.Deserialize<TransitPedestrianSource_GPT>(JsonSerializerOptions.Web)!;
        // Both paths are made absolute and compared ignoring case, so "C:\Sim\A" and "c:\sim\a\."
        // count as the same project.
        if (!string.Equals(Path.GetFullPath(source.ProjectDirectory), Path.GetFullPath(project.ProjectDirectory), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The selected result belongs to another simulation input.");
        using var stream = File.OpenRead(source.SourceFile_GPT());
        using var document = JsonDocument.Parse(stream);
        // ToDictionary throws if two links share an id.
        var features_GPT1 = document.RootElement.GetProperty("physicalLinks").EnumerateArray().ToDictionary(f => f.GetProperty("properties").GetProperty("id").GetString()!, f => f);
        foreach (var item in flows)
        {
            var id = item!["physicalArcId"]!.ToString();
            var passengers = item["passengers"]!.GetValue<double>();
            var direction = item["direction"]!.GetValue<int>();
            // One bad entry rejects the whole projection rather than skipping it.
            if (!double.IsFinite(passengers) || passengers < 0 || direction is not (-1 or 1) || !features_GPT1.TryGetValue(id, out var original)) throw new InvalidDataException("The simulation returned no usable results.");
            // Reparsing the raw text gives a mutable copy, independent of the read-only document.
            var feature = JsonNode.Parse(original.GetRawText())!.AsObject();
            // Only LineString geometries are reversed; any other type keeps its coordinate order.
            if (direction < 0 && feature["geometry"]?["type"]?.ToString() == "LineString")
                feature["geometry"]!["coordinates"] = new JsonArray(feature["geometry"]!["coordinates"]!.AsArray().Reverse().Select(c => c!.DeepClone()).ToArray());
            feature["properties"] = new JsonObject { ["id"] = id, ["physicalArcId"] = id, ["direction"] = direction, ["passengers"] = passengers };
            features.Add(feature);
        }
        return features;
    }
}

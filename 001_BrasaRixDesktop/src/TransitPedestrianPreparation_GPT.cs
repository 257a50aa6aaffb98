using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>
/// Gives a schedule input its pedestrian network: the project's road links are written once per
/// preparation as "physicalLinks" under scenarios/transit-simulation, and the input's walkingSource
/// names that file by relative path and SHA-256, which TransitPedestrianSource_GPT checks again
/// before every use. Stops are anchored at run time to the nearest permitted walking node.
/// </summary>
internal static class TransitPedestrianPreparation_GPT
{
    internal static async Task Prepare_GPT(BrasaRixProjectIdentity project, JsonObject prepared)
    {
        var links = new JsonArray();
        await using (var database = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly))
        {
            database.Open();
            await using var command = database.CreateCommand();
            command.CommandText = "SELECT element_id,json FROM links WHERE element_id IS NOT NULL ORDER BY ordinal";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var feature = JsonNode.Parse(reader.GetString(1))!.AsObject();
                // Links without a line geometry cannot carry pedestrian flows on the map.
                if (feature["geometry"]?["type"]?.ToString() != "LineString") continue;
                feature["properties"]!["id"] = reader.GetString(0);
                links.Add(feature);
            }
        }
        string directory = TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, "scenarios/transit-simulation");
        Directory.CreateDirectory(directory);
        string file = Path.Combine(directory, "walking-" + Guid.NewGuid().ToString("N") + ".json");
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new JsonObject { ["physicalLinks"] = links });
        await File.WriteAllBytesAsync(file, bytes);
        prepared["walkingSource"] = JsonSerializer.SerializeToNode(new TransitPedestrianSource_GPT(project.ProjectDirectory,
            Path.GetRelativePath(project.ProjectDirectory, file), Convert.ToHexString(SHA256.HashData(bytes))), JsonSerializerOptions.Web);
        if (prepared["provenance"] is not JsonObject provenance) prepared["provenance"] = provenance = new JsonObject();
        provenance["pedestrianStopAnchors"] = "nearest-permitted-walking-node";
    }
}

/*
 * Acceptance test for terrain enrichment: builds a small GeoJSON model from points.json, stores it
 * as a project, runs the worker's build, then enriches and restores. It checks the revision step,
 * Z on ground and attribute-only nodes, no Z on bridge geometry, refusal of a stale revision, and
 * that restore returns the original model and spatial count. A failed check throws; success prints
 * a JSON summary.
 */
namespace BrasaRix.Desktop;

using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

internal static class TerrainProjectTests
{
    internal static async Task RunAsync(string parent)
    {
        // A random GUID suffix keeps repeated runs from sharing project files.
        var root = Path.Combine(Path.GetFullPath(parent), "terrain-native-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // points.json must hold at least three coordinate arrays; each is deep-cloned because a
        // JsonNode can be attached to only one parent.
        var coordinate = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(parent, "points.json")))!.AsArray();
        // Link a joins nodes 1 and 2 on the ground, while link bridge joins 2 and 3 with osm
        // bridge=yes; both links reuse coordinates 0 and 1 as geometry.
        var model = new JsonObject { ["nodes"] = new JsonArray(Node("1", 0), Node("2", 1), Node("3", 2)),
            ["links"] = new JsonArray(Link("a", "1", "2", false), Link("bridge", "2", "3", true)) };
        // Node 4 has only lon and lat properties from coordinate 2 and no geometry, so enrichment
        // has to create its Point.
        model["nodes"]!.AsArray().Add(new JsonObject {["properties"] = new JsonObject {
            ["id"] = "4", ["lon"] = coordinate[2]![0]!.DeepClone(), ["lat"] = coordinate[2]![1]!.DeepClone() }});
        await BrasaRixProjectStore.CreateAsync(Path.Combine(root, "project"), "terrain-test", "Terrain acceptance",
            System.Text.Json.JsonSerializer.SerializeToElement(model), null);
        var project = await BrasaRixProjectStore.InspectAsync(Path.Combine(root, "project"));
        var run = Guid.NewGuid().ToString("N");
        // Disposing right after the build closes the Python process before enrichment starts.
        await using (var worker = new TerrainWorker())
            await worker.RequestAsync(new { command = "build", sourceDirectory = Path.Combine(parent, "source"),
                outputDirectory = Path.Combine(project.ProjectDirectory, "terrain", run),
                bounds = System.Text.Json.JsonSerializer.Deserialize<double[]>(await File.ReadAllTextAsync(Path.Combine(parent, "bounds.json"))),
                margin = 0, projectId = project.ProjectId, revision = project.Revision });
        var args = TerrainService.Json(new { runId = run, projectId = project.ProjectId, revision = project.Revision });
        var enriched = await BrasaRixProjectStore.EnrichTerrainAsync(project, args, _ => { }, CancellationToken.None);
        var updated = await BrasaRixProjectStore.LoadAsync(project.ProjectDirectory);
        Check(updated.Revision == project.Revision + 1, "Z assignment must publish one revision.");
        var nodes = updated.Model.GetProperty("nodes");
        // Index 0 is node 1, index 1 is node 2 on the bridge, index 3 is node 4; a length of 3
        // means a Z value was appended.
        Check(nodes[0].GetProperty("geometry").GetProperty("coordinates").GetArrayLength() == 3, "Ground node must acquire Z.");
        Check(nodes[1].GetProperty("geometry").GetProperty("coordinates").GetArrayLength() == 2, "Bridge endpoint must not acquire ground Z.");
        Check(nodes[3].GetProperty("geometry").GetProperty("coordinates").GetArrayLength() == 3, "Attribute-only point must acquire a spatial geometry and Z.");
        // Three original nodes plus the new point gives 4.
        Check(SpatialCount(project.DatabasePath) == 4, "Spatial index must include the new point.");
        Check(updated.Model.GetProperty("links")[1].GetProperty("geometry").GetProperty("coordinates")[0].GetArrayLength() == 2, "Bridge must not acquire ground Z.");
        // The original project object still carries the old revision, which must be refused with
        // InvalidOperationException; success throws a plain Exception that escapes the catch.
        try { await BrasaRixProjectStore.EnrichTerrainAsync(project, args, _ => { }, CancellationToken.None); throw new Exception("Stale revision accepted."); }
        catch (InvalidOperationException) { }
        // Restore needs a fresh inspection because enrichment advanced the revision.
        var restore = await BrasaRixProjectStore.RestoreTerrainAsync(
            await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory),
            TerrainService.Json(new { runId = run, changeId = enriched.GetProperty("changeId").GetString() }));
        Check(System.Text.Json.JsonElement.DeepEquals((await BrasaRixProjectStore.LoadAsync(project.ProjectDirectory)).Model,
            System.Text.Json.JsonSerializer.SerializeToElement(model)), "Recovery must preserve original model byte semantics.");
        Check(SpatialCount(project.DatabasePath) == 3, "Recovery must remove the point's added spatial index.");
        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new {
            ok = true,
            project = project.ProjectDirectory,
            run,
            enriched,
            restore
        }));

        JsonObject Node(string id, int index) => new() {
            ["type"] = "Feature", ["properties"] = new JsonObject { ["id"] = id },
            ["geometry"] = new JsonObject {
                ["type"] = "Point", ["coordinates"] = coordinate[index]!.DeepClone() } };
        JsonObject Link(string id, string tail, string head, bool bridge) => new() {
            ["type"] = "Feature",
            ["properties"] = new JsonObject { ["id"] = id, ["tail"] = tail, ["head"] = head,
                ["osm"] = new JsonObject { ["bridge"] = bridge ? "yes" : "no" } },
            ["geometry"] = new JsonObject { ["type"] = "LineString",
                ["coordinates"] = new JsonArray(coordinate[0]!.DeepClone(), coordinate[1]!.DeepClone()) }
        };
    }
    private static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
    /// <summary>
    /// Opens the database read-only; a missing statistics row yields 0 because Convert.ToInt64 maps
    /// null to zero.
    /// </summary>
    private static long SpatialCount(string database)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder {
            DataSource = database, Mode = SqliteOpenMode.ReadOnly }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT spatial_entity_count FROM collection_statistics WHERE collection_name='nodes'";
        return Convert.ToInt64(command.ExecuteScalar());
    }
}

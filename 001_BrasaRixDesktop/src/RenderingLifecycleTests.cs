/*
 * Runs the project rendering lifecycle end to end and then chains the cache shape and incremental
 * change suites. A model of 10,001 nodes and 10,001 links is created, opened three times at once,
 * and its cache is checked for complete contents and reused unchanged on reopen. A chunked save
 * must produce a new revision with its own prepared cache. A second project makes cache
 * preparation fail after a save: the save must still stand, and opening that project must fail
 * with an IOException. A JSON result file is written only if every step passes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class RenderingLifecycleTests
{
    internal static async Task RunAsync(string parent)
    {
        Directory.CreateDirectory(parent);
        // Nodes and links step 0.000001 degrees apart, so every feature has distinct coordinates.
        // The total of 20,002 features exceeds the viewport limit that VerifyCompleteCache's
        // message refers to.
        var model = JsonSerializer.SerializeToElement(new
        {
            nodes = Enumerable.Range(0, 10_001).Select(i => new { properties = new { id = "n" + i }, geometry = new { type = "Point", coordinates = new[] { 11 + i * .000001, 42.7 } } }),
            links = Enumerable.Range(0, 10_001).Select(i => new { properties = new { id = "l" + i, kind = "road" }, geometry = new { type = "LineString", coordinates = new[] { new[] { 11 + i * .000001, 42.7 }, new[] { 11 + i * .000001, 42.70001 } } } }),
        });
        var created = await BrasaRixProjectStore.CreateAsync(Path.Combine(parent, "legacy-no-cache"), "rendering-lifecycle", "Rendering lifecycle", model);
        var loaded = await BrasaRixProjectStore.LoadAsync(created.ProjectDirectory);
        var originalModel = loaded.Model;
        // Three concurrent opens must each report the created revision and the full per-collection
        // counts.
        Assert((await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => ProjectRenderingLifecycle.OpenAsync(created.ProjectDirectory)))).All(s => s.Revision == created.Revision && s.Projection.CollectionCounts["nodes"] == 10_001 && s.Projection.CollectionCounts["links"] == 10_001), "Concurrent opening must preserve full collection totals.");
        VerifyCompleteCache(created.ProjectDirectory, created.Revision, 20_002);
        var cachePath = BrasaRixRenderCache.CachePath(created.ProjectDirectory, created.Revision);
        var cacheTime = File.GetLastWriteTimeUtc(cachePath);
        // The file write time and SHA-256 hash are recorded so that the next open can be shown to
        // leave the cache file untouched.
        var cacheHash = SHA256.HashData(await File.ReadAllBytesAsync(cachePath));
        var progressRows = new List<BrasaRixProjectWriteProgress>();
        await ProjectRenderingLifecycle.OpenAsync(created.ProjectDirectory, new CaptureProgress(progressRows));
        // Even when the cache is reused, the last progress report must be the completion phase.
        Assert(progressRows.LastOrDefault()?.Phase == "cache-preparing-completed", "Reusing a prepared map must finish the progress indicator explicitly.");
        var afterHash = SHA256.HashData(await File.ReadAllBytesAsync(cachePath));
        Assert(cacheTime == File.GetLastWriteTimeUtc(cachePath) && cacheHash.SequenceEqual(afterHash), "Reopening a prepared revision must reuse its cache.");
        var stableModelBeforeCache = originalModel;
        loaded = await BrasaRixProjectStore.LoadAsync(created.ProjectDirectory);
        Assert(JsonElement.DeepEquals(stableModelBeforeCache, loaded.Model), "Map preparation must not change the canonical model.");
        var changed = JsonNode.Parse(model.GetRawText())!;
        // This moves the first link's end longitude, so the saved revision differs from the first.
        changed["links"]![0]!["geometry"]!["coordinates"]![1]![0] = 11.0000001;
        var changedModel = JsonSerializer.SerializeToElement<JsonNode>(changed);
        // The chunked replace is bound to the current revision and a total of 20,002 features.
        // Nodes go in chunk 0 and the changed links in chunk 1.
        await using (var session = await BrasaRixProjectStore.BeginChunkedReplaceAsync(created.ProjectDirectory, created.Revision, 20_002))
        {
            await session.WriteCollectionChunkAsync("nodes", "array", 0, 0, model.GetProperty("nodes"), true, CancellationToken.None);
            await session.WriteCollectionChunkAsync("links", "array", 1, 0, changedModel.GetProperty("links"), true, CancellationToken.None);
            var completed = await ProjectRenderingLifecycle.CompleteAsync(session, null, false);
            Assert(completed.Status == null && completed.Identity.Revision == created.Revision + 1, "Full save must prepare its new revision.");
            VerifyCompleteCache(completed.Identity.ProjectDirectory, completed.Identity.Revision, 20_002);
        }
        Assert((await ProjectRenderingLifecycle.OpenAsync(created.ProjectDirectory)).Revision == created.Revision + 1, "Cold-open projection must use the saved revision.");
        var failedCreated = await BrasaRixProjectStore.CreateAsync(Path.Combine(parent, "cache-failure"), "cache-failure", "Cache failure", JsonSerializer.SerializeToElement(new { nodes = Array.Empty<object>() }));
        // A directory placed at the next revision's cache path blocks the cache file from being
        // written there, which forces preparation to fail after the model commits.
        Directory.CreateDirectory(BrasaRixRenderCache.CachePath(failedCreated.ProjectDirectory, failedCreated.Revision + 1));
        await using (var session = await BrasaRixProjectStore.BeginChunkedReplaceAsync(failedCreated.ProjectDirectory, failedCreated.Revision, 1))
        {
            var node = JsonSerializer.SerializeToElement(new[] { new { properties = new { id = "new-node" }, geometry = new { type = "Point", coordinates = new[] { 11.0, 42.7 } } } });
            await session.WriteCollectionChunkAsync("nodes", "array", 0, 0, node, true);
            // A failed cache must still report a status that begins with "Project saved." and must
            // leave the model at the new revision.
            Assert((await ProjectRenderingLifecycle.CompleteAsync(session, null, false)).Status?.StartsWith("Project saved.") == true, "A cache failure must explicitly preserve save success.");
            Assert((await BrasaRixProjectStore.InspectAsync(failedCreated.ProjectDirectory)).Revision == failedCreated.Revision + 1, "A cache failure must not roll back a committed model.");
        }
        var rejected = false;
        // Without a prepared cache for the current revision, opening must throw rather than fall
        // back to a partial map.
        try { await ProjectRenderingLifecycle.OpenAsync(failedCreated.ProjectDirectory); } catch (IOException) { rejected = true; }
        Assert(rejected, "Opening must not silently advertise an incomplete fallback map after preparation failure.");
        await RenderCacheShapeTests.RunAsync(parent);
        await IncrementalProjectChangesTests.RunAsync(parent);
        await File.WriteAllTextAsync(Path.Combine(parent, "rendering-lifecycle-result.json"), JsonSerializer.Serialize(new { passed = true, liveColdFeatures = 10_001, savedColdFeatures = 10_001, attempts = 3, cacheReuseWorked = true, saveCachePrepared = true, cacheFailurePreservesSave = true, implicitFallbackRejected = true }));
    }

    /// <summary>
    /// Checks one revision's cache against an expected feature count. The manifest must report
    /// every source feature, and zoom-11 tiles must hold all nodes and at least one segment per
    /// link.
    /// </summary>
    private static void VerifyCompleteCache(string path, long revision, long expected)
    {
        using var cache = BrasaRixRenderCache.Open(path, revision);
        Assert(cache?.Manifest.SourceFeatures == expected, "Prepared cartography must include every source feature, beyond the viewport limit.");
        using var connection = new SqliteConnection($"Data Source={BrasaRixRenderCache.CachePath(path, revision)};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // The data column holds network channels and the points column holds node and stop
        // channels, and each column is decoded separately.
        command.CommandText = "SELECT data,points FROM tiles WHERE z=11;";
        using var reader = command.ExecuteReader();
        var nodeSegments = new HashSet<BrasaRixRenderCache.Segment>();
        var networkSegments = new HashSet<BrasaRixRenderCache.Segment>();
        while (reader.Read())
        {
            foreach (var column in new[] { 0, 1 })
                foreach (var (channel, segments) in BrasaRixRenderCache.Decode((byte[])reader[column]))
                {
                    Assert(column == 0 ? !channel.StartsWith("nodes:") : channel.StartsWith("nodes:") || channel.StartsWith("stops:"), "Native point and network channels must be disjoint.");
                    if (channel.StartsWith("nodes:")) nodeSegments.UnionWith(segments);
                    if (channel.StartsWith("links:")) networkSegments.UnionWith(segments);
                }
        }
        // Nodes are counted by distinct segments, so expected / 2 (10,001 here) must match
        // exactly. Links may be split at tile edges, so only a lower bound is required for them.
        Assert(nodeSegments.Count == expected / 2 && networkSegments.Count >= expected / 2, "Detailed tiles must retain the complete network and nodes.");
    }

    private static void Assert(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

    /// <summary>
    /// Collects every progress report in order so that the last phase can be inspected.
    /// </summary>
    private sealed class CaptureProgress(List<BrasaRixProjectWriteProgress> rows) : IProgress<BrasaRixProjectWriteProgress> { public void Report(BrasaRixProjectWriteProgress value) => rows.Add(value); }
}

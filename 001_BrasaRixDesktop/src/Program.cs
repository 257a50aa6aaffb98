/*
 * Test child that opens a chunked replace session at the project's current revision and writes a
 * one-megabyte field without committing. It then writes a readiness marker file and blocks
 * forever, so the session stays uncommitted while the process lives.
 */
using System.IO;
using System.Text.Json;

namespace BrasaRix.Desktop;

static class ProjectSaveCrashChildTests
{
    internal static async Task RunAsync(string project)
    {
        var revision = await BrasaRixProjectStore.InspectAsync(project);
        await using var session = await BrasaRixProjectStore.BeginChunkedReplaceAsync(
            project, revision.Revision, 0L, CancellationToken.None);
        await session.WriteFieldAsync("uncommitted", 0, JsonSerializer.SerializeToElement(new string('y', 1_048_576)));
        await File.WriteAllTextAsync(Path.Combine(project, "child-ready.txt"), "Uncommitted transaction owns this test child.");
        await Task.Delay(Timeout.InfiniteTimeSpan);
    }
}

/*
 * Routes a chunked project-replacement protocol onto replace sessions from BrasaRixProjectStore,
 * then checks that the saved project reopens with the expected contents. Each command arrives as a
 * name plus JSON arguments. A begin command opens a session and returns a generated id, and every
 * later command must carry that id. Values, fields and collection chunks are streamed into the
 * matching session until a complete or abort command removes it. Completion runs the rendering
 * lifecycle and returns the project identity, while VerifySavedAsync reads the project back and
 * writes a verification report into the output directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal sealed class OsmWebViewProjectPersistence : IAsyncDisposable {
    private string project;
    private string output;
    /// <summary>
    /// Open sessions keyed by the 32-digit hex Guid handed to the caller; an entry lives from begin
    /// until complete, abort or disposal.
    /// </summary>
    private readonly Dictionary<string,BrasaRixProjectStore.BrasaRixProjectReplaceSession> sessions = new();

    public OsmWebViewProjectPersistence(
        string project,
        string output) {
        this.project = project;
        this.output = output;
    }

    /// <summary>
    /// Lets a caller test a command before calling DispatchAsync, which does no such filtering
    /// itself.
    /// </summary>
    internal bool Handles(string command) =>
        command is "begin_project_replace" or "abort_project_replace" or
        "append_project_field" or "append_project_value" or
        "append_project_collection" or "complete_project_replace" or
        "begin_project_value" or "complete_project_value";

    internal async Task<object?> DispatchAsync(
        string command,
        JsonElement args,
        IProgress<BrasaRixProjectWriteProgress>? lifecycleProgress = null,
        bool deferRendering = false) {
        // Only the project path given to the constructor is accepted; the session starts from the
        // caller's expected revision and declared entity total, and the reply reports zero
        // entities done.
        if (command == "begin_project_replace") {
            if (args.GetProperty("projectPath").GetString() != project)
                throw new InvalidDataException("Unexpected fixture project.");
            var total = args.GetProperty("totalEntities").GetInt64();
            var session = await BrasaRixProjectStore.BeginChunkedReplaceAsync(
                project,
                args.GetProperty("expectedRevision").GetInt64(),
                total);
            var id = Guid.NewGuid().ToString("N");
            sessions.Add(id, session);
            return new { ok = true, writeSessionId = id, totalEntities = total, entityIndex = 0 };
        }
        // Every command other than begin needs a sessionId from an earlier begin; an unknown id
        // throws rather than starting a new session.
        var sessionId = args.GetProperty("sessionId").GetString()!;
        if (!sessions.TryGetValue(sessionId, out var value))
            throw new InvalidDataException("No fixture replacement session.");
        if (command == "begin_project_value")
            return await value.BeginValueAsync(
                args.GetProperty("kind").GetString()!,
                args,
                CancellationToken.None);
        if (command == "append_project_value") {
            return await value.AppendValueChunkAsync(
                args.GetProperty("sequence").GetInt32(),
                args.GetProperty("text").GetString()!,
                args.GetProperty("sha256").GetString()!,
                CancellationToken.None);
        }
        if (command == "complete_project_value") {
            var progress = await value.CompleteValueAsync(
                args.GetProperty("chunks").GetInt32(),
                args.GetProperty("totalBytes").GetInt64(),
                CancellationToken.None);
            return new {
                ok = true,
                completed = progress.Completed,
                total = progress.Total
            };
        }
        if (command == "append_project_field") {
            await value.WriteFieldAsync(
                args.GetProperty("name").GetString()!,
                args.GetProperty("ordinal").GetInt32(),
                args.GetProperty("value"),
                CancellationToken.None);
            return new { ok = true };
        }
        if (command == "append_project_collection") {
            // The collection name, value kind, ordinals and firstChunk flag place this slice
            // within the session's write; its completed and total progress is echoed back so the
            // caller can track how far the replacement has got.
            var progress = await value.WriteCollectionChunkAsync(
                args.GetProperty("collection").GetString()!,
                args.GetProperty("valueKind").GetString()!,
                args.GetProperty("propertyOrdinal").GetInt32(),
                args.GetProperty("startOrdinal").GetInt32(),
                args.GetProperty("value"),
                args.GetProperty("firstChunk").GetBoolean(),
                CancellationToken.None);
            return new {
                ok = true,
                completed = progress.Completed,
                total = progress.Total
            };
        }
        // Any command reaching this point ends the session. It is removed from the map first so
        // the id cannot be used again, and the await using disposes it on both the abort and the
        // completion path, including when CompleteAsync throws.
        sessions.Remove(sessionId);
        await using (value) {
            if (command == "abort_project_replace") return new { ok = true };
            // lifecycleProgress and deferRendering are passed straight through; the returned
            // identity supplies the directory, database path, id, name and revision, and detail is
            // always null.
            var (lifecycle, identity) = await ProjectRenderingLifecycle.CompleteAsync(
                value,
                lifecycleProgress,
                deferRendering);
            return new {
                ok = true,
                projectDirectory = identity.ProjectDirectory,
                databasePath = identity.DatabasePath,
                projectId = identity.ProjectId,
                name = identity.Name,
                revision = identity.Revision,
                detail = (JsonElement?)null,
                lifecycle
            };
        }
    }

    /// <summary>
    /// Reopens the project cold and requires revision 2 and exact zone, node and link counts; a
    /// missing collection counts as 0 and so fails. It then requires at least one catalog run with
    /// 1000 zones and at least one layer, and only when both checks pass writes
    /// saved-project-verification.json to the output directory.
    /// </summary>
    internal async Task VerifySavedAsync() {
        var snapshot = await ProjectRenderingLifecycle.OpenAsync(project);
        if (snapshot.Revision != 2 ||
            snapshot.Projection.CollectionCounts.GetValueOrDefault("zones") != 1000 ||
            snapshot.Projection.CollectionCounts.GetValueOrDefault("nodes") != 178247 ||
            snapshot.Projection.CollectionCounts.GetValueOrDefault("links") != 323555)
            throw new InvalidDataException("Cold project open lost model counts or revision.");
        var catalog = await MatrixStore.CatalogAsync(project);
        if (!catalog.Runs.Any(run => run.ZoneCount == 1000 && run.Layers.Count > 0))
            throw new InvalidDataException("No saved provincial matrix catalog.");
        File.WriteAllText(
            Path.Combine(output, "saved-project-verification.json"),
            JsonSerializer.Serialize(new {
                ok = true,
                revision = snapshot.Revision,
                counts = snapshot.Projection.CollectionCounts,
                catalog,
                renderCachePath = BrasaRixRenderCache.CachePath(project, snapshot.Revision)
            }));
    }

    /// <summary>
    /// Disposes sessions that were never completed or aborted, then clears the map so a second
    /// dispose finds nothing to release.
    /// </summary>
    public async ValueTask DisposeAsync() {
        foreach (var session in sessions.Values)
            await session.DisposeAsync();
        sessions.Clear();
    }
}

namespace BrasaRix.Desktop;

/// <summary>
/// Opening a project for the map and finishing a save both end with the complete map cache of the
/// current revision: an open reuses or prepares it, a save prepares it after the commit and
/// reports a failed preparation without undoing the save.
/// </summary>
internal static class ProjectRenderingLifecycle
{
    /// <summary>The rendering projection of the current revision, once its map cache is ready.</summary>
    internal static async Task<BrasaRixRenderingSnapshot> OpenAsync(string projectPath, IProgress<BrasaRixProjectWriteProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var snapshot = await BrasaRixProjectStore.OpenForRenderingAsync(projectPath, cancellationToken);
        var manifest = await BrasaRixRenderCache.PrepareAsync(snapshot.ProjectDirectory, progress, cancellationToken);
        if (manifest.Revision != snapshot.Revision)
            throw new IOException("The project changed while its map was prepared. Reopen it.");
        return snapshot;
    }

    /// <summary>
    /// Commits the save, then prepares the new revision's map. Status is null when everything
    /// completed, or the warning to show when the save stands but its map or maintenance did not.
    /// </summary>
    internal static async Task<(string? Status, BrasaRixProjectIdentity Identity)> CompleteAsync(
        BrasaRixProjectStore.BrasaRixProjectReplaceSession session, IProgress<BrasaRixProjectWriteProgress>? progress, bool deferRenderCache, CancellationToken cancellationToken = default)
    {
        var identity = await session.CommitAsync(progress, cancellationToken);
        var status = session.MaintenanceWarning;
        if (deferRenderCache) return (status, identity);
        try { await BrasaRixRenderCache.PrepareAsync(identity.ProjectDirectory, progress, cancellationToken); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            status = "Project saved. The map of the saved revision could not be prepared and will be prepared when the project is opened: " + exception.Message;
        }
        return (status, identity);
    }
}

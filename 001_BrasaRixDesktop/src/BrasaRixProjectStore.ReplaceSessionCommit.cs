/*
 * Finishes a chunked project replacement. CommitAsync rejects the commit unless every declared
 * entity arrived and no value is pending or rejected. It then rebuilds collection statistics and,
 * for structured databases, navigation indexes, writes the revision and a journal row, and commits
 * the transaction. After the commit it checkpoints, closes and vacuums the database on a worker
 * task and returns the project identity. A save keeps the old revision number only when it is
 * presentation-only.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.ActionModel;
using BrasaRix.DataManagement;
using BrasaRix.Network;
using BrasaRix.Simulation;
using BrasaRix.Spatial;
using BrasaRix.Visualization;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    internal sealed partial class BrasaRixProjectReplaceSession : IAsyncDisposable
    {
        public async Task<BrasaRixProjectIdentity> CommitAsync(
            IProgress<BrasaRixProjectWriteProgress>? progress,
            CancellationToken cancellationToken)
        {
            // The incomplete-value check runs before the completed check, so a rejected stream
            // reports invalid data even on a finished session.
            if (pendingValue is not null || valueStreamFailed) throw new InvalidDataException("An incomplete or rejected project value cannot be committed.");
            if (completed) throw new InvalidOperationException("The project replacement session is already complete.");
            // For example, 998 written of 1000 declared throws here, before any statistics or
            // index work is done.
            if (writtenEntities != totalEntities) throw new InvalidDataException($"The project replacement received {writtenEntities} of {totalEntities} declared entities.");
            Report(progress, "save-statistics", "Rebuilding saved collection statistics");
            await RebuildCollectionStatisticsAsync(connection, transaction, cancellationToken);
            // The navigation indexes are rebuilt inside the same transaction
            // before the revision becomes durable, so a reopened project sees
            // indexes that match the collection that was just written.
            Report(progress, "save-navigation-indexes", "Building saved navigation indexes");
            if (IsStructured(connection)) await BuildStructuredNavigationIndexesAsync(connection, transaction, cancellationToken);
            Report(progress, "save-revision", "Preparing saved project revision");
            // The flag can only narrow here. It stays true only if the field keys, collection keys
            // and total entity count all match the originals; existing collections of 40 and 60
            // ids require exactly 100 written entities.
            presentationOnly = presentationOnly
                && savedFields.SetEquals(originalFields.Keys)
                && savedCollections.SetEquals(originalCollections.Keys)
                && writtenEntities == existingIds.Values.Sum(static item => (long)item.Count);
            // Checked arithmetic throws OverflowException at long.MaxValue instead of wrapping to
            // a negative revision.
            long revision = presentationOnly ? state.Revision : checked(state.Revision + 1);
            // A missing layers field is parsed as "{}", and JSON that is not an object falls back
            // to an empty object, so Record always receives a JsonObject.
            var savedLayers = JsonNode.Parse(originalFields.GetValueOrDefault("layers", "{}")) as JsonObject ?? new JsonObject();
            ProjectLayerHistory.Record(connection, transaction, savedLayers, revision);
            await using (SqliteCommand revisionCommand = connection.CreateCommand())
            {
                revisionCommand.Transaction = transaction;
                revisionCommand.CommandText = "UPDATE project_state SET revision=$revision, updated_utc=$updated WHERE singleton=1;";
                revisionCommand.Parameters.AddWithValue("$revision", revision);
                revisionCommand.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                await revisionCommand.ExecuteNonQueryAsync(cancellationToken);
            }
            await using (SqliteCommand journal = connection.CreateCommand())
            {
                journal.Transaction = transaction;
                journal.CommandText = "INSERT INTO change_journal(revision, operation, created_utc) VALUES ($revision, $operation, $created);";
                // The operation name records whether this revision number was reused for a
                // presentation save or newly issued for a replacement.
                journal.Parameters.AddWithValue("$operation", presentationOnly ? "save_model_presentation_chunked" : "replace_model_projection_chunked");
                journal.Parameters.AddWithValue("$revision", revision);
                journal.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                await journal.ExecuteNonQueryAsync(cancellationToken);
            }
            Report(progress, "save-commit", "Committing the saved project");
            await transaction.CommitAsync(cancellationToken);
            // This is set only after CommitAsync succeeds, so a failed commit leaves the session
            // not completed.
            completed = true;
            Report(progress, "save-checkpoint", "Finalizing saved database files");
            // Maintenance runs after the data is durable, and its outcome goes to
            // MaintenanceWarning rather than failing the save.
            MaintenanceWarning = await PostCommitMaintenance.RunAsync(() => Task.Run(() =>
            {
                CheckpointForArchive(connection);
                connection.Close();
                // Clearing the pool releases pooled handles on the file before it is vacuumed.
                SqliteConnection.ClearPool(connection);
                // A vacuum exception is discarded, so the committed save still returns its
                // identity.
                try { VacuumDatabaseFile(databasePath); } catch { }
            }));
            Report(progress, "save-database-ready", "Saved database ready");
            return new BrasaRixProjectIdentity(
                projectDirectory, Path.Combine(projectDirectory, DatabaseFileName), state.ProjectId, state.Name, revision,
                3);
        }
    }
    private sealed partial record PendingEntityMutation(
        string Operation, string Collection, string ElementId, JsonElement? Entity);
    /// <summary>
    /// Revision is the base value that CommitAsync either reuses or increments by one.
    /// </summary>
    private sealed record ProjectState(
        string ProjectId, string Name, long Revision);
    private sealed partial record PendingCollectionElement(
        string ElementId, int Ordinal, string Json, BrasaRixSpatialExtent Bounds, JsonElement Source = default);
    private sealed partial record ExistingEntityIds(
        Dictionary<string, ExistingEntity> ByElementId, Dictionary<int, ExistingEntity> ByOrdinal);
}

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Ordinals run consecutively from startOrdinal, and the return value counts the elements read.
    /// For example, startOrdinal 10 with three elements writes ordinals 10 to 12 and returns 3. An
    /// empty collection returns 0, but its catalog row is still written when insertCatalog is set.
    /// </summary>
    private static async Task<int> InsertCollectionElementsAsync(
        SqliteConnection connection,
        string collection,
        ExistingEntityIds existingIds,
        Action<int>? onProgress,
        int startOrdinal,
        bool insertCatalog,
        SqliteTransaction? transaction,
        int propertyOrdinal,
        string valueKind,
        JsonElement value,
        CancellationToken cancellationToken)
    {
        if (insertCatalog)
        {
            await using var catalog = connection.CreateCommand();
            // Shares the element rows' transaction, so the catalog entry and the elements commit
            // or roll back together.
            catalog.Transaction = transaction;
            catalog.CommandText = "INSERT INTO collection_catalog(name, ordinal, value_kind) VALUES ($name, $ordinal, $kind);";
            catalog.Parameters.AddWithValue("$name", collection);
            catalog.Parameters.AddWithValue("$ordinal", propertyOrdinal);
            catalog.Parameters.AddWithValue("$kind", valueKind);
            await catalog.ExecuteNonQueryAsync(cancellationToken);
        }

        await using var insertCommand = connection.CreateCommand();
        insertCommand.Transaction = transaction;
        // A table name cannot be bound as a parameter, so the collection name goes through
        // QuoteIdentifier.
        insertCommand.CommandText =
            "INSERT INTO " + QuoteIdentifier(collection) +
            "(internal_id, element_id, ordinal, json, entity_revision) " +
            "VALUES ($internalId, $elementId, $ordinal, $json, $entityRevision);";
        // Parameters exist up front so each row only assigns values by name.
        foreach (var name in new[] { "$internalId", "$elementId", "$ordinal", "$json", "$entityRevision" })
            insertCommand.Parameters.AddWithValue(name, DBNull.Value);

        await using var spatialEntityCommand = CreateSpatialInsertCommand(connection, transaction, collection);
        var batch = new List<PendingCollectionElement>(256);
        var batchCharacters = 0L;

        async Task FlushEntityBatch()
        {
            if (batch.Count == 0) return;
            cancellationToken.ThrowIfCancellationRequested();

            while (batch.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var elementInsertCommand = insertCommand;
                // The internal id is the stored one for the element id (or ordinal), else the
                // element id, else "@ordinal:N".
                ExistingEntity? previous = batch[0].ElementId is not null && existingIds.ByElementId.TryGetValue(batch[0].ElementId, out var byId) ? byId
                    : existingIds.ByOrdinal.TryGetValue(batch[0].Ordinal, out var byOrdinal) ? byOrdinal : null;
                var internalId = previous?.InternalId ?? batch[0].ElementId ?? PresentationOrdinalPrefix + batch[0].Ordinal;
                elementInsertCommand.Parameters["$internalId"].Value = internalId;
                elementInsertCommand.Parameters["$elementId"].Value = (object?)batch[0].ElementId ?? DBNull.Value;
                elementInsertCommand.Parameters["$ordinal"].Value = batch[0].Ordinal;
                elementInsertCommand.Parameters["$json"].Value = batch[0].Json;
                elementInsertCommand.Parameters["$entityRevision"].Value = batch[0].EntityRevision;
                // A structured file keeps the split row: the codec columns and the remaining JSON.
                if (IsStructured(connection)) ConfigureStructuredInsert(elementInsertCommand, collection, BrasaRixRowCodec.Split(batch[0].Json));
                await elementInsertCommand.ExecuteNonQueryAsync(cancellationToken);
                if (batch[0].Bounds is { } bounds)
                {
                    spatialEntityCommand.Parameters["$internalId"].Value = internalId;
                    spatialEntityCommand.Parameters["$west"].Value = bounds.West;
                    spatialEntityCommand.Parameters["$east"].Value = bounds.East;
                    spatialEntityCommand.Parameters["$south"].Value = bounds.South;
                    spatialEntityCommand.Parameters["$north"].Value = bounds.North;
                    await spatialEntityCommand.ExecuteNonQueryAsync(cancellationToken);
                }

                batch.RemoveAt(0);
            }

            // Only pending elements count toward the size limit.
            batchCharacters = 0;
        }

        var insertedCount = 0;
        if (valueKind == "array")
        {
            var ordinal = startOrdinal;
            foreach (var rowElement in value.EnumerateArray())
            {
                BrasaRixProjectStore.AddCollectionElement(batch, ref batchCharacters, BrasaRixProjectStore.ReadElementId(rowElement), ordinal++, rowElement);
                // Flushes at 256 elements or 4,194,304 JSON characters, whichever comes first.
                if (batch.Count >= 256 || batchCharacters >= 4 * 1024 * 1024)
                    await FlushEntityBatch();
            }
            // Writes the remainder that stayed below both limits.
            await FlushEntityBatch();
            insertedCount = ordinal - startOrdinal;
        }
        else
        {
            // Any kind other than "array" is read as an object keyed by element id.
            var ordinal = startOrdinal;
            foreach (var property in value.EnumerateObject())
            {
                BrasaRixProjectStore.AddCollectionElement(batch, ref batchCharacters, property.Name, ordinal++, property.Value);
                if (batch.Count >= 256 || batchCharacters >= 4 * 1024 * 1024)
                    await FlushEntityBatch();
            }
            await FlushEntityBatch();
            insertedCount = ordinal - startOrdinal;
        }

        return insertedCount;
    }
}

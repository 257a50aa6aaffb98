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
                // Written as a single-row insert writes it: the stored or own internal id, the split
                // row in a structured file, and the spatial rows.
                await InsertCollectionElementAsync(connection, collection, batch[0], BrasaRixRowCodec.Split(batch[0].Json), existingIds, elementInsertCommand, spatialEntityCommand, cancellationToken);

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

/*
 * Looks up one element of a project collection by element id inside the caller's SQLite
 * transaction, returning its internal id, ordinal, revision and JSON text, or null when nothing
 * matches.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    internal static async Task<(string InternalId, int Ordinal, long EntityRevision, string Json)?> ReadCollectionItemJsonAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string collection,
        string elementId,
        CancellationToken cancellationToken)
    {
        // Collections listed as inline maps are read whole and searched in memory, using ordinal,
        // case-sensitive matching.
        if (InlineMapCollections.Contains(collection, StringComparer.Ordinal))
        {
            var items = await ReadInlineMapCollectionAsync(connection, transaction, collection, cancellationToken);
            // Null items or items without an "id" never match, and FindIndex gives -1 when none
            // do.
            var index = items.ToList().FindIndex(item => string.Equals(item?["id"]?.GetValue<string>(), elementId, StringComparison.Ordinal));
            // For inline items the element id serves as internal id, the list position is the
            // ordinal and the revision is 0.
            return index >= 0
                ? (elementId, index, 0L, items[index]!.ToJsonString())
                : null;
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The collection name is quoted into the SQL text, while the element id is bound as $id.
        command.CommandText = $"SELECT internal_id,ordinal,entity_revision,{EntityJsonExpression(connection, "", true)} FROM {QuoteIdentifier(collection)} WHERE element_id=$id;";
        command.Parameters.AddWithValue("$id", elementId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }
        // Only the first matching row is read, with columns in SELECT order.
        return (reader.GetString(0), reader.GetInt32(1), reader.GetInt64(2), reader.GetString(3));
    }
}

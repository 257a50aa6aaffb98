/*
 * Checks a workspace metadata JSON object and writes it into the project's SQLite database,
 * guarded by the revision the caller last saw. The object must hold exactly the keys layers,
 * decks, views and visible. Each layer must be an explicitly sourced, unmanaged addition whose
 * name is not a model collection, and each visibility value must be a Boolean. A single
 * transaction then compares revisions, upserts the fields, records layer history, advances the
 * revision and writes a journal entry. Any failure rolls it all back and rethrows.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    public static async Task<BrasaRixProjectIdentity> SaveWorkspaceMetadataAsync(JsonElement metadata, string projectPath, long expectedRevision, CancellationToken cancellationToken = default)
    {
        var allowed = new HashSet<string>(["layers", "decks", "views", "visible"], StringComparer.Ordinal);
        // A JSON object can repeat a name, so the count of four plus set equality means each
        // allowed key appears exactly once; for example layers, decks, views, views has four
        // members but lacks visible and fails.
        if (metadata.ValueKind != JsonValueKind.Object || metadata.EnumerateObject().Count() != allowed.Count
            || !allowed.SetEquals(metadata.EnumerateObject().Select(static field => field.Name))
            || metadata.EnumerateObject().Any(field => !allowed.Contains(field.Name)))
            throw new InvalidDataException("Workspace metadata must contain only layers, decks, views and visible objects.");
        foreach (var layer in metadata.GetProperty("layers").EnumerateObject())
        {
            // A layer's key must equal its own id string, and source must be present and neither
            // false nor null.
            if (ModelCollections.ContainsKey(layer.Name) || layer.Value.ValueKind != JsonValueKind.Object || !layer.Value.TryGetProperty("id", out var id) || id.GetString() != layer.Name
                || !layer.Value.TryGetProperty("source", out var source) || source.ValueKind is JsonValueKind.False or JsonValueKind.Null)
                throw new InvalidDataException("Workspace metadata can save only explicitly sourced additional layers.");
            // Only a literal managed:true is rejected; a missing or non-true managed value lets
            // the layer pass.
            if (!layer.Value.TryGetProperty("managed", out var managed) || managed.ValueKind != JsonValueKind.True)
                continue;
            throw new InvalidDataException("Workspace metadata can save only explicitly sourced additional layers.");
        }
        foreach (var visible in metadata.GetProperty("visible").EnumerateObject())
        {
            if (visible.Value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                throw new InvalidDataException("Layer visibility must be Boolean.");
        }
        var projectDirectory = ResolveProjectDirectory(projectPath);
        var path = Path.Combine(projectDirectory, DatabaseFileName);
        await EnsureCurrentSchemaAsync(path, cancellationToken);
        await using var connection = OpenConnection(path, SqliteOpenMode.ReadWrite);
        await connection.OpenAsync(cancellationToken);
        if (!IsStructured(connection))
            throw new InvalidOperationException("Workspace metadata requires a schema-3 project.");
        // FULL synchronous mode makes SQLite flush the commit to disk before CommitAsync returns.
        await ExecuteNonQueryAsync(connection, "PRAGMA synchronous=FULL;", cancellationToken);
        using var transaction = connection.BeginTransaction();
        BrasaRixProjectIdentity identity;
        try
        {
            var state = await ReadStateAsync(connection, cancellationToken, transaction);
            // The layer set is read before any write, so the history entry reflects the pre-save
            // state.
            var before = ProjectLayerHistory.ReadLayers(connection, transaction);
            // Comparing inside the transaction ties the check to the increment below; a caller
            // holding revision 4 while the store is at 5 gets this error and nothing is written.
            if (state.Revision != expectedRevision)
                throw new InvalidOperationException($"The project changed from revision {expectedRevision} to {state.Revision}. Reload it before saving.");
            JsonObject information;
            await using (var readInformation = connection.CreateCommand())
            {
                readInformation.Transaction = transaction;
                readInformation.CommandText = "SELECT json FROM project_fields WHERE name='infos';";
                // A missing infos row yields a null scalar, which is parsed as an empty object.
                var parsed = JsonNode.Parse((string)await readInformation.ExecuteScalarAsync(cancellationToken) ?? "{}") as JsonObject;
                if (parsed == null) throw new InvalidDataException("Project information is not an object.");
                information = parsed;
            }
            // Visibility is not stored as its own row; it replaces only the visible member of
            // infos and leaves the other members as they were.
            information["visible"] = JsonNode.Parse(metadata.GetProperty("visible").GetRawText());
            foreach (var field in new[] { "layers", "decks", "views", "infos" })
            {
                var json = field == "infos" ? information.ToJsonString() : metadata.GetProperty(field).GetRawText();
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // A new name gets an ordinal one past the current maximum, or 0 on an empty table;
                // an existing row keeps its ordinal and only its json changes.
                command.CommandText = "INSERT INTO project_fields(name,ordinal,json) VALUES($name,(SELECT COALESCE(MAX(ordinal),-1)+1 FROM project_fields),$json) ON CONFLICT(name) DO UPDATE SET json=excluded.json;";
                command.Parameters.AddWithValue("$name", field);
                command.Parameters.AddWithValue("$json", json);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            // At long.MaxValue this throws OverflowException, which rolls the transaction back.
            var nextRevision = checked(state.Revision + 1);
            ProjectLayerHistory.Record(connection, transaction, before, nextRevision);
            var now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText = "UPDATE project_state SET revision=$revision,updated_utc=$now WHERE singleton=1; INSERT INTO change_journal(revision,operation,created_utc) VALUES($revision,'save_workspace_metadata',$now);";
                update.Parameters.AddWithValue("$revision", nextRevision);
                update.Parameters.AddWithValue("$now", now);
                await update.ExecuteNonQueryAsync(cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
            // The identity reports schema 3, the only schema this method accepts.
            identity = new BrasaRixProjectIdentity(projectDirectory, path, state.ProjectId, state.Name, nextRevision, 3);
        }
        catch (Exception)
        {
            // CancellationToken.None lets the rollback still run when the failure was itself a
            // cancellation.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
        return identity;
    }
}

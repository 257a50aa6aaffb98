/*
 * Saves edited project information into a project's SQLite database with an optimistic concurrency
 * check. Each method validates the input, finds the database through
 * BrasaRixProjectStore.InspectAsync and opens a non-pooled read-write connection. Inside one
 * transaction it confirms that the stored project id and revision still match what the caller
 * supplied. SaveJsonAsync replaces the whole 'infos' JSON document and picks one of two journal
 * operation names. SaveAsync patches only name, description and notes. Both increment the
 * revision, add a change_journal row, commit, and then inspect the project again to return its
 * updated identity.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class ProjectInformationEdit
{
    internal static Task<BrasaRixProjectIdentity> SaveJsonAsync(string path, string expectedId, long revision, JsonElement information)
    {
        return System.Threading.Tasks.Task.Run(async () =>
        {
            // Rejects anything other than a JSON object, and any raw text longer than 64 MiB,
            // before it is parsed.
            if (information.ValueKind != JsonValueKind.Object || information.GetRawText().Length > 64 * 1024 * 1024) throw new InvalidDataException("Invalid project information.");
            JsonObject value = JsonNode.Parse(information.GetRawText())!.AsObject();
            // A missing or null name becomes empty and is rejected on the next line. Writing the
            // trimmed name back keeps the stored JSON consistent with project_state.name.
            string name = value["name"]?.GetValue<string>()?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(name) || name.Length > 200) throw new InvalidDataException("Invalid project information.");
            value["name"] = name;
            BrasaRixProjectIdentity before = await BrasaRixProjectStore.InspectAsync(path);
            using SqliteConnection db = new(new SqliteConnectionStringBuilder { DataSource = before.DatabasePath, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
            db.Open();
            using SqliteTransaction tx = db.BeginTransaction();
            using SqliteCommand query = db.CreateCommand();
            query.Transaction = tx;
            query.CommandText = "SELECT project_id,revision FROM project_state WHERE singleton=1";
            // A mismatched id or revision throws, and disposing the uncommitted transaction rolls
            // back. This stops a stale caller from overwriting a newer edit.
            using (SqliteDataReader reader = query.ExecuteReader())
                if (!reader.Read() || reader.GetString(0) != expectedId || reader.GetInt64(1) != revision) throw new InvalidOperationException("The selected project changed.");
            query.CommandText = "SELECT json FROM project_fields WHERE name='infos'";
            JsonObject current = JsonNode.Parse((string?)query.ExecuteScalar()!)!.AsObject();
            // An identical document returns early, so no revision bump or journal row is written.
            if (JsonNode.DeepEquals(current, value)) return before;
            string[] metadata = ["name", "description", "notes"];
            // Copies the new name, description and notes onto a clone of the old document. For
            // example, if only description changed, both clones end up equal and the operation is
            // save_workspace_metadata. A difference in any other key gives
            // edit_project_information.
            JsonObject oldMetadata = current.DeepClone().AsObject(), newMetadata = value.DeepClone().AsObject();
            foreach (string property in metadata)
            {
                oldMetadata.Remove(property);
                if (newMetadata[property] is JsonNode node) oldMetadata[property] = node.DeepClone();
            }
            string operation = JsonNode.DeepEquals(oldMetadata, newMetadata) ? "save_workspace_metadata" : "edit_project_information";
            query.CommandText = "UPDATE project_fields SET json=$json WHERE name='infos'; UPDATE project_state SET name=$name,revision=revision+1,updated_utc=$utc WHERE singleton=1; INSERT INTO change_journal(revision,operation,created_utc) VALUES($revision,$operation,$utc)";
            query.Parameters.AddWithValue("$json", value.ToJsonString());
            query.Parameters.AddWithValue("$name", name);
            query.Parameters.AddWithValue("$utc", DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            // checked makes a revision of long.MaxValue throw instead of wrapping. The journal
            // revision equals the incremented project_state revision.
            query.Parameters.AddWithValue("$revision", checked(revision + 1));
            query.Parameters.AddWithValue("$operation", operation);
            query.ExecuteNonQuery();
            tx.Commit();
            return await BrasaRixProjectStore.InspectAsync(path);
        });
    }

    internal static Task<BrasaRixProjectIdentity> SaveAsync(string path, string expectedId, long revision, JsonElement information)
    {
        return Task.Run(async () =>
        {
            // GetProperty throws if any of the three keys is absent. A JSON null reads as an empty
            // string.
            string name = information.GetProperty("name").GetString()?.Trim() ?? "";
            string description = information.GetProperty("description").GetString() ?? "";
            string notes = information.GetProperty("notes").GetString() ?? "";
            if (string.IsNullOrWhiteSpace(name) || name.Length > 200 || description.Length > 16000 || notes.Length > 64000)
                throw new InvalidDataException("Invalid project information.");
            BrasaRixProjectIdentity before = await BrasaRixProjectStore.InspectAsync(path);
            using SqliteConnection db = new(new SqliteConnectionStringBuilder
            {
                DataSource = before.DatabasePath,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false
            }.ToString());
            db.Open();
            using SqliteTransaction tx = db.BeginTransaction();
            using SqliteCommand check = db.CreateCommand();
            check.Transaction = tx;
            check.CommandText = "SELECT project_id,revision FROM project_state WHERE singleton=1";
            using (SqliteDataReader reader = check.ExecuteReader())
                if (!reader.Read() || reader.GetString(0) != expectedId || reader.GetInt64(1) != revision)
                    throw new InvalidOperationException("The selected project changed.");
            using SqliteCommand save = db.CreateCommand();
            save.Transaction = tx;
            // json_set overwrites or adds only these three paths and leaves the other keys in
            // infos untouched. Unlike SaveJsonAsync, there is no equality check, so an unchanged
            // save still bumps the revision.
            save.CommandText = """
            UPDATE project_fields SET json=json_set(json,'$.name',$name,'$.description',$description,'$.notes',$notes) WHERE name='infos';
            UPDATE project_state SET name=$name,revision=revision+1,updated_utc=$utc WHERE singleton=1;
            INSERT INTO change_journal(revision,operation,created_utc) VALUES($revision,'save_workspace_metadata',$utc);
            """;
            save.Parameters.AddWithValue("$name", name);
            save.Parameters.AddWithValue("$description", description);
            save.Parameters.AddWithValue("$notes", notes);
            save.Parameters.AddWithValue("$revision", checked(revision + 1));
            // The second inspection after commit returns the identity that reflects the new
            // revision.
            save.Parameters.AddWithValue("$utc", DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)); save.ExecuteNonQuery(); tx.Commit(); return await BrasaRixProjectStore.InspectAsync(path); });
    }
}

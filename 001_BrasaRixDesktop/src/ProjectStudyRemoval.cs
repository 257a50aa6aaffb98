/*
 * Deletes a saved simulation definition picked from the project overview, once the project id,
 * revision and row name still match what the request expected. It finds the overview's "saved" row
 * by key and reads the item's kind and id from that row's "open" object. It then hands off to a
 * kind-specific delete handler, adding the expected project id and revision. Micro and dynamic
 * subnetworks also get their current version from SQLite. Static studies and transit inputs get a
 * lowercase hex SHA-256 of the file on disk as the expected fingerprint. Any other kind throws.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

static class ProjectStudyRemoval
{
    internal static async Task<object?> RemoveAsync(JsonElement request)
    {
        var project = request.GetProperty("projectPath").GetString()!;
        var identity = await BrasaRixProjectStore.InspectAsync(project);
        // A mismatch on either the id or the revision rejects the request before the overview is
        // read.
        if (identity.ProjectId != request.GetProperty("expectedProjectId").GetString()
            || identity.Revision != request.GetProperty("expectedRevision").GetInt64())
            throw new InvalidOperationException("The selected project changed.");
        var overview = await Task.Run(() => ProjectOverview.Read(project, identity.ProjectId));
        // Single throws when no row, or more than one row, carries the requested key.
        var row = overview["saved"]!.AsArray().OfType<JsonObject>()
            .Single(row => row["key"]!.ToString() == request.GetProperty("key").GetString());
        if (row["name"]!.ToString() != request.GetProperty("name").GetString())
            throw new InvalidOperationException("The saved simulation changed. Select it again.");
        var open = row["open"]!.AsObject();
        var kind = open["kind"]!.ToString();
        var id = open["id"]!.ToString();
        var args = new JsonObject
        {
            ["expectedProjectId"] = identity.ProjectId,
            ["expectedRevision"] = identity.Revision
        };
        if (kind is "micro" or "dynamic")
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = identity.DatabasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString());
            connection.Open();
            using var query = connection.CreateCommand();
            // The table name comes from a fixed pair chosen by kind, and only id and project are
            // bound as parameters. deleted=0 leaves soft-deleted rows out.
            query.CommandText = "SELECT version FROM "
                + (kind == "micro" ? "ms_micro_subnetworks" : "ms_within_day_subnetworks")
                + " WHERE id=$id AND project_id=$project AND deleted=0";
            query.Parameters.AddWithValue("$id", id);
            query.Parameters.AddWithValue("$project", identity.ProjectId);
            args["id"] = id;
            // ExecuteScalar returns null when no row matches, and Convert.ToInt32(null) gives 0,
            // so a missing subnetwork is sent with version 0.
            args["version"] = Convert.ToInt32(query.ExecuteScalar());
            return kind == "micro"
                ? await MicroscopicSubnetworks.DispatchAsync(project, "subnetwork_delete",
                    JsonSerializer.SerializeToElement(args))
                : await WithinDaySubnetworks.DispatchAsync(project, "within_day_delete",
                    JsonSerializer.SerializeToElement(args));
        }
        if (kind == "static-study")
        {
            // Static studies take the file path from the row itself, while transit inputs take it
            // from the row's "open" object.
            var path = ProjectItemTargets.ContainedPath(project, row["path"]!.ToString());
            args["studyId"] = id;
            args["expectedStudyFingerprint"] = Convert.ToHexString(
                SHA256.HashData(await File.ReadAllBytesAsync(path))).ToLowerInvariant();
            return await StaticSimulationDefinitions.DispatchAsync(project, "static_study_delete",
                JsonSerializer.SerializeToElement(args));
        }
        if (kind == "transit-input")
        {
            var path = open["path"]!.ToString();
            var fullPath = ProjectItemTargets.ContainedPath(project, path);
            args["mode"] = open["mode"]!.DeepClone();
            args["operation"] = "delete";
            args["inputPath"] = path;
            // The hash is taken over the resolved full path, but inputPath is passed on as the
            // stored, unresolved value.
            args["expectedInputSha256"] = Convert.ToHexString(
                SHA256.HashData(await File.ReadAllBytesAsync(fullPath))).ToLowerInvariant();
            return await TransitSimulationSetup.DispatchAsync(project, args);
        }
        throw new InvalidOperationException("This item is not a saved simulation definition.");
    }
}

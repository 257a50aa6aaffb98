/*
 * Checks building-polygon editing end to end against a real project store. It creates a project
 * with two adjacent rectangles, applies upserts and deletes through ApplyEntityMutationsAsync,
 * reads the stored JSON back from SQLite, and throws on the first unmet expectation. Change and
 * each direct call pass the revision that was last stored, so the steps must run in order. It
 * covers shared-vertex moves, undo, overlap clipping and rejection, holes, self-crossing repair,
 * redo after delete and rejection of a collapsed ring, then writes acceptance.json.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class PolygonEditingTests
{
    internal static async Task RunAsync(string output)
    {
        Directory.CreateDirectory(output);
        JsonNode first = Polygon("a", 12, 12.002);
        JsonNode second = Polygon("b", 12.002, 12.004);
        JsonElement network = JsonSerializer.SerializeToElement(new
        {
            buildings = new[] { first, second },
            traffic = Array.Empty<object>(),
            pedestrian = Array.Empty<object>(),
            presentation = Array.Empty<object>(),
            dispatch = Array.Empty<object>(),
            macrozone = Array.Empty<object>(),
            report = new { },
            options = new { }
        });
        BrasaRixProjectSnapshot project = await BrasaRixProjectStore.CreateAsync(
            Path.Combine(output, "project"), "polygon-edit", "Polygon editing", network);
        long revision = project.Revision;
        // Sends one upsert keyed by the entity's properties.id at the last known revision and
        // keeps the revision returned. overlap goes in as the final flag and is set only by the
        // overlap cases.
        async Task<BrasaRixEntityMutationResult> Change(JsonNode entity, bool overlap = false)
        {
            BrasaRixEntityMutationResult result = await BrasaRixProjectStore.ApplyEntityMutationsAsync(
                project.ProjectDirectory, revision,
                JsonSerializer.SerializeToElement(new[]
                {
                    new
                    {
                        operation = "upsert",
                        collection = "buildings",
                        entityId = entity["properties"]!["id"]!.ToString(),
                        entity
                    }
                }),
                null, default, false, true, false, true, true, overlap);
            revision = result.Project.Revision;
            return result;
        }
        // Reads a stored building as JSON over a read-only connection. The cast assumes a row
        // exists for the id.
        JsonNode Read(string id)
        {
            using (Microsoft.Data.Sqlite.SqliteConnection connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly))
            {
                connection.Open();
                using Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT " + BrasaRixProjectStore.EntityJsonExpression(connection, "", true) + " FROM buildings WHERE element_id=$id";
                command.Parameters.AddWithValue("$id", id);
                return JsonNode.Parse((string)command.ExecuteScalar()!)!;
            }
        }
        // Ring index 2 of "a" is its corner (12.002, 42.002), which "b" holds at index 3. Moving
        // it to 12.0023 should upsert both buildings, giving two history changes.
        first["geometry"]!["coordinates"]![0]![2] = new JsonArray(12.0023, 42.002);
        BrasaRixEntityMutationResult shared = await Change(first);
        if (shared.HistoryChanges.Count != 2 || Read("b")["geometry"]!["coordinates"]![0]![3]![0]!.GetValue<double>() != 12.0023)
        {
            throw new Exception("The shared vertex did not move in the adjacent polygon.");
        }
        // Undo is built by upserting each history change's OldJson back into its collection.
        var reverse = shared.HistoryChanges.Select(change => new
        {
            operation = "upsert",
            collection = change.Collection,
            entityId = JsonNode.Parse(change.OldJson)!["properties"]!["id"]!.ToString(),
            entity = JsonNode.Parse(change.OldJson)!
        });
        BrasaRixEntityMutationResult undone = await BrasaRixProjectStore.ApplyEntityMutationsAsync(
            project.ProjectDirectory, revision, JsonSerializer.SerializeToElement(reverse),
            null, default, false, true, false, true, false, false);
        revision = undone.Project.Revision;
        if (!JsonNode.DeepEquals(Read("b"), second)) throw new Exception("Undo did not restore the adjacent polygon.");

        // "c" spans 12.003 to 12.006 and overlaps "b", which ends at 12.004. With the overlap flag
        // set, every stored x must end up at or above 12.004; the bound leaves room for
        // floating-point error.
        await Change(Polygon("c", 12.003, 12.006), true);
        if (Read("c")["geometry"]!["coordinates"]![0]!.AsArray().Any(point => point![0]!.GetValue<double>() < 12.003999999))
        {
            throw new Exception("The new polygon overlaps an existing polygon.");
        }
        long beforeFailure = revision;
        try
        {
            // "covered" lies entirely inside "a" and must fail with InvalidDataException. The
            // plain Exception thrown on acceptance is not caught and ends the run.
            await Change(Polygon("covered", 12.0002, 12.0008), true);
            throw new Exception("Covered polygon was accepted.");
        }
        catch (InvalidDataException)
        {
        }
        if ((await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory)).Revision != beforeFailure)
        {
            throw new Exception("A rejected polygon changed the project revision.");
        }

        // Adds an inner ring from 12.0005 to 12.001, inside "a" (12 to 12.002). Restoring the
        // single OldJson afterwards must remove the hole again.
        JsonNode candidateHole = Read("a");
        candidateHole["geometry"]!["coordinates"]!.AsArray().Add(
            JsonSerializer.SerializeToNode(new[]
            {
                new[] { 12.0005, 42.0005 }, new[] { 12.001, 42.0005 },
                new[] { 12.001, 42.001 }, new[] { 12.0005, 42.001 }, new[] { 12.0005, 42.0005 }
            }));
        BrasaRixEntityMutationResult hole = await Change(candidateHole);
        if (Read("a")["geometry"]!["coordinates"]!.AsArray().Count != 2) throw new Exception("The polygon hole was not stored.");
        JsonNode oldWithHole = JsonNode.Parse(hole.HistoryChanges.Single().OldJson)!;
        await Change(oldWithHole);
        if (Read("a")["geometry"]!["coordinates"]!.AsArray().Count != 1)
        {
            throw new Exception("The polygon hole could not be undone.");
        }
        // The ring crosses itself in a bow-tie. The store must repair it into a MultiPolygon and
        // report a repair for "repair".
        JsonNode selfCrossing = Polygon("repair", 12.01, 12.012);
        selfCrossing["geometry"]!["coordinates"]![0] = JsonSerializer.SerializeToNode(new[]
        {
            new[] { 12.01, 42.0 }, new[] { 12.012, 42.002 }, new[] { 12.01, 42.002 },
            new[] { 12.012, 42.0 }, new[] { 12.01, 42.0 }
        });
        BrasaRixEntityMutationResult repaired = await Change(selfCrossing);
        if (repaired.GeometryRepairs?.Single().ElementId != "repair"
            || Read("repair")["geometry"]!["type"]!.ToString() != "MultiPolygon")
        {
            throw new Exception("Crossed polygon was not repaired and reported.");
        }
        // Deletes the repaired building and upserts its stored form again, as a redo would. The
        // result must match that form exactly.
        JsonNode expected = Read("repair");
        BrasaRixEntityMutationResult deleted = await BrasaRixProjectStore.ApplyEntityMutationsAsync(
            project.ProjectDirectory, revision,
            JsonSerializer.SerializeToElement(new[] { new { operation = "delete", collection = "buildings", entityId = "repair" } }),
            null, default, false, true, false, true, false, false);
        revision = deleted.Project.Revision;
        await Change(expected);
        if (!JsonNode.DeepEquals(Read("repair"), expected)) throw new Exception("Redo did not preserve repaired polygon geometry after reopening its database.");

        // The hole reaches 12.025, past the outer east edge at 12.024, so it must be clipped. A
        // repair must be reported and the stored geometry must differ from what was sent.
        JsonNode partialHole = Polygon("repair-hole", 12.02, 12.024);
        partialHole["geometry"]!["coordinates"]!.AsArray().Add(
            JsonSerializer.SerializeToNode(new[]
            {
                new[] { 12.022, 42.0005 }, new[] { 12.025, 42.0005 },
                new[] { 12.025, 42.0015 }, new[] { 12.022, 42.0015 }, new[] { 12.022, 42.0005 }
            }));
        BrasaRixEntityMutationResult repairedHole = await Change(partialHole);
        if (repairedHole.GeometryRepairs?.Single().ElementId != "repair-hole"
            || JsonNode.DeepEquals(Read("repair-hole")["geometry"], partialHole["geometry"]))
        {
            throw new Exception("A crossing hole was not clipped and repaired.");
        }
        // Every point lies on latitude 42.0, so the ring has no area. It must be rejected, and the
        // revision must stay unchanged.
        JsonNode invalid = Polygon("invalid", 12.03, 12.032);
        invalid["geometry"]!["coordinates"]![0] = JsonSerializer.SerializeToNode(new[]
        {
            new[] { 12.03, 42.0 }, new[] { 12.031, 42.0 }, new[] { 12.032, 42.0 }, new[] { 12.03, 42.0 }
        });
        long beforeInvalid = revision;
        try
        {
            await Change(invalid);
            throw new Exception("A collapsed polygon was accepted.");
        }
        catch (InvalidDataException)
        {
        }
        if ((await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory)).Revision != beforeInvalid)
        {
            throw new Exception("A failed repair changed the project.");
        }
        // The flags are literal; the file is written only when every check above passed without
        // throwing.
        File.WriteAllText(Path.Combine(output, "acceptance.json"), JsonSerializer.Serialize(new
        {
            passed = true,
            topology = true,
            overlapRejected = true,
            sharedMove = true,
            undo = true,
            hole = true,
            holeUndo = true,
            repair = true,
            repairRedo = true,
            repairedHole = true,
            invalidRejected = true,
            revision
        }));
    }

    /// <summary>
    /// Builds a closed rectangular ring between latitude 42.0 and 42.002, with the first point
    /// repeated last. For example, Polygon("a", 12, 12.002) gives corners at x 12 and 12.002.
    /// </summary>
    internal static JsonNode Polygon(string id, double west, double east) => JsonSerializer.SerializeToNode(new
    {
        type = "Feature",
        properties = new { id, source = "manual" },
        geometry = new { type = "Polygon", coordinates = new[] { new[] { new[] { west, 42.0 }, new[] { east, 42.0 }, new[] { east, 42.002 }, new[] { west, 42.002 }, new[] { west, 42.0 } } } }
    })!;
}

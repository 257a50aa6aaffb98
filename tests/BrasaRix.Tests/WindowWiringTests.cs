/*
 * Exercises the desktop command handlers end to end against a fresh project in a unique temporary
 * folder. Each test creates the project through BrasaRixProjectStore and then dispatches commands
 * by name, passing the project's id and current revision with every call. Results are checked in
 * the JSON the handlers return. The matrix test chains two commands, feeding the revision returned
 * by the first into the second. The activity test writes a scenario file to disk, then lists it,
 * opens it and looks up a run that does not exist.
 */
using System.Text.Json;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

/// <summary>The studio windows' commands, sent to their handlers under the names the windows send and read.</summary>
public sealed class WindowWiringTests
{
    /// <summary>
    /// The random Guid segment gives each call its own path under the temp directory, so tests
    /// never share a project folder; nothing here deletes it afterwards.
    /// </summary>
    private static string Project() => Path.Combine(Path.GetTempPath(), "brasarix-wiring-" + Guid.NewGuid().ToString("N"), "project");

    /// <summary>
    /// Turns anonymous objects and JsonNode values into the JsonElement form both dispatchers take
    /// as arguments.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public async Task MatrixStudioPreparesAnHourlyMatrixAndSavesItsEditedCells()
    {
        var path = Project();
        var zones = new[] { new { properties = new { id = "A" } }, new { properties = new { id = "B" } } };
        var daily = new { name = "Daily persons", unit = "daily_person_trips", pairs = new[] { new { orig = "A", dest = "B", flow = 12000 } } };
        var project = await BrasaRixProjectStore.CreateAsync(path, "matrix-studio", "Matrix Studio", Json(new { zones, odmxs = new { daily } }));
        // Prepare hourly: 12000 daily trips × 0.15 ÷ 1.2 persons per car ÷ 3 hours = 500 vehicles an hour.
        var id = "matrix_" + Guid.NewGuid().ToString("N");
        var prepared = await ModelDemandCommands.DispatchAsync("demand_matrix_prepare", Json(new
        {
            projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision,
            sourceMatrixId = "daily", newMatrixId = id, name = "Daily persons · veh/h", dailyPeakShare = 0.15, personsPerCar = 1.2, periodHours = 3.0
        }));
        Assert.Equal(500, prepared.GetProperty("matrices").GetProperty(id).GetProperty("total").GetDouble(), 6);
        // Save matrix on the opened matrix replaces its cells in place.
        var saved = await ModelDemandCommands.DispatchAsync("demand_matrix_edit", Json(new
        {
            projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = prepared.GetProperty("revision").GetInt64(),
            sourceMatrixId = (string?)id, newMatrixId = id, replaceExisting = true, name = "Daily persons · veh/h",
            cells = new[] { new { originId = "A", destinationId = "B", value = 450.0 } }
        }));
        // The edit saved a single cell, A to B, with 450, so the matrix total equals that value;
        // the earlier 500 no longer counts because the edit targets the same id with
        // replaceExisting.
        Assert.Equal(450, saved.GetProperty("matrices").GetProperty(id).GetProperty("total").GetDouble(), 6);
        // The edit passed the prepare's returned revision as expectedRevision, and it must commit
        // a revision beyond it.
        Assert.True(saved.GetProperty("committedRevision").GetInt64() > prepared.GetProperty("revision").GetInt64());
    }

    [Fact]
    public async Task ActivityDemandWindowListsAndOpensASavedScenario()
    {
        var path = Project();
        var project = await BrasaRixProjectStore.CreateAsync(path, "activity-window", "Activity window", Json(new { }));
        var folder = Path.Combine(path, "demand", "native-abm", "scenarios", "first");
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, "scenario.json"), JsonSerializer.Serialize(new
        {
            contract = "activity-demand.native-scenario.v1", source = new { project_id = project.ProjectId, revision = project.Revision },
            persons = 12, zones = 2, facilities = 3, controls = new { }, suggestedAssignmentBbox = new[] { 13.0, 45.0, 13.1, 45.1 }, inputSha256 = "00"
        }));
        // Merges each command's own arguments with the path, id and revision every call needs; the
        // JsonNode round trip allows keys to be added to an anonymous object.
        Task<JsonElement> Read(string command, object extra)
        {
            var args = System.Text.Json.Nodes.JsonNode.Parse(JsonSerializer.Serialize(extra))!.AsObject();
            args["projectPath"] = path; args["expectedProjectId"] = project.ProjectId; args["expectedRevision"] = project.Revision;
            return ActivityDemandCommands.DispatchAsync(command, Json(args), "");
        }
        var catalogue = await Read("activity_demand_catalog", new { offset = 0 });
        // The scenario written above is the only one, and no runs exist, so the catalog reports
        // one scenario and zero runs.
        Assert.Equal((1, 0), (catalogue.GetProperty("totalScenarios").GetInt32(), catalogue.GetProperty("totalRuns").GetInt32()));
        // The scenario is opened by the path the catalog reports, not one built by the test, so
        // the two commands must agree on it.
        var inputPath = catalogue.GetProperty("scenarios")[0].GetProperty("inputPath").GetString()!;
        var scenario = await Read("activity_demand_scenario", new { inputPath });
        Assert.Equal(inputPath, scenario.GetProperty("scenarioPath").GetString());
        Assert.Equal(12, scenario.GetProperty("persons").GetInt32());
        // A result is looked up by its run id; this project has published none.
        var missing = await Assert.ThrowsAsync<InvalidDataException>(() => Read("activity_demand_result", new { runId = "absent" }));
        Assert.Equal("Unknown published ABM run in this project.", missing.Message);
    }
}

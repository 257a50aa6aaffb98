/*
 * Runs an end-to-end acceptance pass over the externalities pipeline against a fresh project built
 * from fixture files in the parent folder. It builds terrain, runs urban geometry and emissions
 * through ExternalitiesService commands, and polls the jobs until they finish. It then plants a
 * synthetic assignment run in the project database, checks that assignment-based emissions and
 * stale-revision rejection behave, and optionally runs a dispersion scenario named by an
 * environment variable. The steps must run in order, because each one feeds ids, run names or
 * ledger paths to the next. Any failed expectation throws, and success prints one JSON summary
 * line.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class ExternalitiesTests
{
    /// <summary>
    /// Expects parent to hold urban-model.json, bounds.json, activity.json, fleet-profile.json and
    /// a source folder. Any missing file makes the read throw before anything is checked.
    /// </summary>
    internal static async Task RunAsync(string parent)
    {
        // A GUID suffix gives each run its own project folder under the absolute parent path, so
        // repeated runs never reuse an existing project.
        string project = Path.Combine(Path.GetFullPath(parent), "urban-native-" + Guid.NewGuid().ToString("N"));
        string source = File.ReadAllText(Path.Combine(
            parent, "urban-model.json"));
        using JsonDocument document = JsonDocument.Parse(source);
        BrasaRixProjectSnapshot original = await BrasaRixProjectStore.CreateAsync(
            project, "urban-test", "Urban geometry acceptance", document.RootElement);
        // The identity supplies the project id, revision and database path. Every later command
        // passes these back so the service can check that the project and revision match.
        BrasaRixProjectIdentity identity = await BrasaRixProjectStore.InspectAsync(
            project);
        // The terrain run name is shared: the build writes to project/terrain/run, and the
        // geometry start later refers to it as terrainRun.
        string run = Guid.NewGuid().ToString("N");
        // await using disposes the worker as soon as the build request returns, so the terrain
        // worker is closed before the geometry job starts.
        await using (TerrainWorker worker = new("terrain.py"))
        {
            await worker.RequestAsync(new
            {
                command = "build",
                sourceDirectory = Path.Combine(parent, "source"),
                outputDirectory = Path.Combine(project, "terrain", run),
                modelBounds = JsonSerializer.Deserialize<double[]>(File.ReadAllText(
                    Path.Combine(parent, "bounds.json"))),
                boundsEpsg = 0,
                elevationMode = "synthetic MSL",
                projectId = identity.ProjectId,
                modelRevision = identity.Revision
            });
        }
        // Geometry runs as a background job: the start call returns only a job id, and the result
        // is read from job status later.
        JsonElement start = await ExternalitiesService.DispatchAsync(
            "start_externalities_geometry", TerrainService.Json(new
            {
                projectDirectory = project,
                projectId = identity.ProjectId,
                modelRevision = identity.Revision,
                terrainRun = run
            }));
        string job = start.GetProperty("jobId").GetString()!;
        // Polling waits 100 ms before each status query and gives up 60 seconds after starting, so
        // there are about 600 polls at most.
        DateTime deadline = DateTime.UtcNow.AddSeconds(60);
        JsonElement state;
        do
        {
            await Task.Delay(100);
            state = await ExternalitiesService.DispatchAsync("externalities_job",
                TerrainService.Json(new { projectDirectory = project, jobId = job }));
            // The deadline is checked after each query and before the running test, so an overrun
            // throws even when that last response has already left the running state.
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Urban geometry timed out.");
        } while (state.GetProperty("state").GetString() == "running");
        // Any state other than running or completed ends up here, and the raw job JSON becomes the
        // failure message to help diagnosis.
        Check(state.GetProperty("state").GetString() == "completed",
            state.GetRawText());
        JsonElement result = state.GetProperty("result");
        string runId = result.GetProperty("runId").GetString()!;
        // The urban fixture is expected to produce exactly 10 geometry sections.
        Check(result.GetProperty("sections").GetInt32() == 10,
            "Unexpected geometry section count.");
        // An offset of 3 into the receptor layer must still leave results unreturned, so the
        // fixture needs more receptors than one bounded page shows.
        JsonElement view = await ExternalitiesService.DispatchAsync(
            "externalities_view", TerrainService.Json(new
            {
                projectDirectory = project,
                runId,
                layer = "receptors",
                offset = 3
            }));
        Check(view.GetProperty("truncated").GetBoolean(),
            "Bounded receptor query must report truncation.");
        JsonElement emissions = await ExternalitiesService.DispatchAsync(
            "compute_externalities_emissions", TerrainService.Json(new
            {
                projectDirectory = project,
                geometryRun = runId,
                projectId = identity.ProjectId,
                modelRevision = identity.Revision,
                activity = Path.Combine(parent, "activity.json")
            }));
        // With activity.json the NOx total must equal 720 g within 0.001 g, so emissions
        // redistributed across links must add back up to the input mass.
        Check(Math.Abs(emissions.GetProperty("totalMassGrams")
                   .GetProperty("NOx").GetDouble() - 720) < 0.001,
            "Native emissions must conserve mass.");
        using (SqliteConnection connection = BrasaRixProjectStore.OpenConnection(
            identity.DatabasePath, SqliteOpenMode.ReadWrite))
        {
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            // Adds a synthetic assignment: a run row with source_revision 1 and a 2-hour period
            // (07:00 to 09:00), plus one arc per row of the existing links table, keyed by its
            // ordinal, at 1800 veh/h and 36 s travel time.
            command.CommandText = """
                CREATE TABLE ms_assignment_runs(run_id TEXT,project_id TEXT,source_revision INTEGER,period_start TEXT,period_end TEXT,period_hours REAL,relative_gap REAL,served_vehicle_rate REAL,unserved_vehicle_rate REAL,intrazonal_vehicle_rate REAL,road_arcs INTEGER,matrix_run_id TEXT);
                CREATE TABLE ms_assignment_arcs(run_id TEXT,link_ordinal INTEGER,flow_vehicles_per_hour REAL,travel_time_seconds REAL);
                INSERT INTO ms_assignment_runs VALUES('acceptance','urban-test',1,'07:00','09:00',2,.001,1800,0,0,1,'synthetic');
                INSERT INTO ms_assignment_arcs SELECT 'acceptance',ordinal,1800,36 FROM links;
                """;
            // Both CREATE TABLE statements and both INSERTs run in this one call. The using block
            // closes the connection before the store reads the run back.
            command.ExecuteNonQuery();
        }
        JsonElement assigned = await BrasaRixProjectStore
            .ReadExternalitiesAssignmentAsync(identity, "acceptance");
        // The first arc must come back with link id "road", which shows that the stored ordinal is
        // translated back to the model's link identity.
        Check(assigned.GetProperty("arcs")[0].GetProperty("linkId").GetString() == "road",
            "Assignment must map source ordinal to public/native identity.");
        // Repeats the emission calculation with the synthetic assignment and the fleet profile, in
        // place of the plain activity file.
        JsonElement assignmentEmissions = await ExternalitiesService.DispatchAsync(
            "compute_externalities_emissions", TerrainService.Json(new
            {
                projectDirectory = project,
                geometryRun = runId,
                projectId = identity.ProjectId,
                modelRevision = identity.Revision,
                assignmentRun = "acceptance",
                activity = Path.Combine(parent, "fleet-profile.json")
            }));
        // 1800 veh/h over the 2-hour period is 3600 vehicle passages per link, and the expected
        // NOx total is again 720 g.
        Check(Math.Abs(assignmentEmissions.GetProperty("totalMassGrams")
                   .GetProperty("NOx").GetDouble() - 720) < 0.001,
            "Native assignment emission adapter must conserve mass over two hours.");
        using (JsonDocument assignedLedger = JsonDocument.Parse(File.ReadAllText(
            assignmentEmissions.GetProperty("path").GetString()!)))
        {
            Check(assignedLedger.RootElement.GetProperty("assignmentSource")
                .GetProperty("zeroFlowLinks").GetInt32() == 0,
                "Assignment quality must persist.");
            // With the saved 36 s travel time, 20 km/h matches a link length of 200 m (20000 m /
            // 3600 s × 36 s).
            Check(Math.Abs(assignedLedger.RootElement.GetProperty("records")[0]
                    .GetProperty("averageSpeedKmh").GetDouble() - 20)
                < 0.001,
                "Speed must use native link length and saved time.");
        }
        using (SqliteConnection connection = BrasaRixProjectStore.OpenConnection(
            identity.DatabasePath, SqliteOpenMode.ReadWrite))
        {
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            // Setting source_revision to 0 makes the assignment run disagree with the project
            // revision.
            command.CommandText = "UPDATE ms_assignment_runs SET source_revision=0";
            command.ExecuteNonQuery();
        }
        try
        {
            // The read must now throw InvalidOperationException. The plain Exception below is not
            // caught by that handler, so quiet acceptance of the old run fails the test.
            await BrasaRixProjectStore.ReadExternalitiesAssignmentAsync(
                identity, "acceptance");
            throw new Exception("Stale assignment accepted.");
        }
        catch (InvalidOperationException) { }
        // Dispersion is optional. When the variable is unset or blank, this whole block is
        // skipped, dispersionResult stays null and the workflow tests after it do not run.
        string? scenarioPath =
            Environment.GetEnvironmentVariable("BRASARIX_DISPERSION_SCENARIO");
        JsonElement? dispersionResult = null;
        if (!string.IsNullOrWhiteSpace(scenarioPath))
        {
            JsonObject scenario = JsonNode.Parse(File.ReadAllText(scenarioPath)!)!
                .AsObject();
            string? method = scenario["method"]?.GetValue<string>();
            // These flags decide where emission uses sit in the scenario: typicalDays for the
            // canyon and street methods, windCases for the directional method.
            bool canyonScenario = method == "canyon_territorial_screening_reference";
            bool streetScenario = method == "street_network_planning_reference";
            if (method == "berkowicz_1997_directional_reference"
                || canyonScenario
                || streetScenario)
            {
                // Only scenarios that ask for case-specific constant rates are rewritten. All
                // others go to the service unchanged.
                if (scenario["emissionApplication"]?.GetValue<string>()
                    == "case_specific_constant_rates")
                {
                    string assignedLedgerPath = assignmentEmissions.GetProperty("path")
                        .GetString()!;
                    // Builds a zero-emission copy of the assignment ledger: every record keeps its
                    // fields but has its mass and rate values set to 0.
                    JsonObject assignedLedger = JsonNode.Parse(
                        File.ReadAllText(assignedLedgerPath))!.AsObject();
                    foreach (JsonNode record in assignedLedger["records"]!.AsArray())
                        foreach (string name in new[]
                            { "massGrams", "gramsPerSecond", "gramsPerSecondPerMetre" })
                            record[name] = 0;
                    // Pollutant keys are copied into an array first, so the object is not changed
                    // while its own keys are being enumerated.
                    foreach (string pollutant in assignedLedger["totalMassGrams"]!
                        .AsObject().Select(value => value.Key).ToArray())
                        assignedLedger["totalMassGrams"]![pollutant] = 0;
                    // The zero ledger is written next to the assignment ledger under a fresh GUID
                    // name, so the real ledger is left untouched.
                    string zeroLedgerPath = Path.Combine(
                        Path.GetDirectoryName(assignedLedgerPath)!,
                        "emissions-" + Guid.NewGuid().ToString("N") + ".json");
                    File.WriteAllText(
                        zeroLedgerPath, assignedLedger.ToJsonString());
                    foreach (JsonNode use in scenario[
                        canyonScenario || streetScenario ? "typicalDays" : "windCases"]!.AsArray())
                    {
                        string? emissionPath = use["emissionPath"]?.GetValue<string>();
                        // Each case must name a placeholder, and it is swapped for a real ledger
                        // path. Any other value, including a missing one, throws, so a scenario
                        // cannot silently point at an unknown file.
                        use["emissionPath"] = emissionPath switch
                        {
                            "native-assignment" => assignedLedgerPath,
                            "native-zero" => zeroLedgerPath,
                            _ => throw new InvalidDataException(
                                "Directional acceptance requires native-assignment/native-zero ledger placeholders.")
                        };
                    }
                    // The rewritten scenario goes to a new file in parent, and scenarioPath is
                    // reassigned so that the dispersion start below uses this copy.
                    scenarioPath = Path.Combine(
                        parent, "directional-native-scenario-"
                        + Guid.NewGuid().ToString("N") + ".json");
                    File.WriteAllText(scenarioPath, scenario.ToJsonString());
                }
            }
            // The assignment ledger is always passed as the emission artifact. Cases that were
            // rewritten carry their own per-case ledger paths inside the scenario.
            JsonElement started = await ExternalitiesService.DispatchAsync(
                "start_externalities_dispersion", TerrainService.Json(new {
                    projectDirectory = project,
                    geometryRun = runId,
                    projectId = identity.ProjectId,
                    modelRevision = identity.Revision,
                    emissionArtifact = assignmentEmissions.GetProperty("path").GetString(),
                    scenarioPath = scenarioPath
                }));
            string dispersionJob = started.GetProperty("jobId").GetString()!;
            // The same 100 ms and 60-second polling pattern as the geometry job, reusing the
            // deadline variable.
            deadline = DateTime.UtcNow.AddSeconds(60);
            JsonElement dispersionState;
            do
            {
                await Task.Delay(100);
                dispersionState = await ExternalitiesService.DispatchAsync(
                    "externalities_job", TerrainService.Json(new {
                        projectDirectory = project,
                        jobId = dispersionJob
                    }));
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("Dispersion acceptance timed out.");
            } while (dispersionState.GetProperty("state").GetString() == "running");
            Check(dispersionState.GetProperty("state").GetString() == "completed",
                dispersionState.GetRawText());
            dispersionResult = dispersionState.GetProperty("result");
            // The page offset is 2 for the street scenario and 3 otherwise, and either way the
            // view must report truncation.
            JsonElement dispersionView = await ExternalitiesService.DispatchAsync(
                "externalities_dispersion_view", TerrainService.Json(new {
                    projectDirectory = project,
                    runId,
                    dispersionRunId = dispersionJob,
                    offset = streetScenario ? 2 : 3
                }));
            Check(dispersionView.GetProperty("truncated").GetBoolean(),
                "Dispersion view must paginate.");
            JsonElement firstDispersionProperties = dispersionView
                .GetProperty("features")[0].GetProperty("properties");
            // The first feature must carry a non-negative reference maximum while its
            // concentration and exposure stay null, keeping reference output apart from real
            // concentration or exposure fields.
            Check(firstDispersionProperties.GetProperty("referenceMaxUgM3").GetDouble()
                  >= 0 &&
                  firstDispersionProperties.GetProperty("concentration")
                        .ValueKind == JsonValueKind.Null &&
                  firstDispersionProperties.GetProperty("exposure")
                        .ValueKind == JsonValueKind.Null,
                "Reference must not become actual concentration or exposure.");
            if (streetScenario)
            {
                JsonElement dispersionResultValue = dispersionResult.Value;
                // The street fixture is expected to keep exactly 1 street and 2 buildings in the
                // stored result.
                Check(dispersionResultValue.GetProperty("streetCount").GetInt32()
                          == 1
                      && dispersionResultValue.GetProperty("buildingCount")
                          .GetInt32() == 2,
                    "Street and building support counts must persist.");
                // The "from-right" case must map to zero in both the emissions and concentration
                // layers, with every feature's mapValue exactly 0.
                foreach (string layer in new[] { "emissions", "concentration" })
                {
                    JsonElement zero = await ExternalitiesService.DispatchAsync(
                        "externalities_dispersion_view", TerrainService.Json(new {
                            projectDirectory = project,
                            runId,
                            dispersionRunId = dispersionJob,
                            layer,
                            caseId = "from-right"
                        }));
                    Check(zero.GetProperty("features").EnumerateArray().All(
                            feature => feature.GetProperty("properties")
                                .GetProperty("mapValue").GetDouble() == 0),
                        "Zero-emission/zero-background case must persist through both native maps.");
                }
                // Every typical day must close its pollutant budget, with an absolute residual
                // below 1e-9 g/s.
                foreach (JsonElement day in dispersionResult.Value
                    .GetProperty("typicalDayEvidence").EnumerateArray())
                {
                    Check(Math.Abs(day.GetProperty("budget")
                            .GetProperty("residualGramsPerSecond").GetDouble())
                          < 1e-9, "Network pollutant budget must close.");
                }
            }
            if (canyonScenario)
            {
                // No caseId is passed, so this queries the concentration layer as a whole.
                JsonElement coupled = await ExternalitiesService.DispatchAsync(
                    "externalities_dispersion_view", TerrainService.Json(new {
                        projectDirectory = project,
                        runId,
                        dispersionRunId = dispersionJob,
                        layer = "concentration"
                    }));
                JsonElement[] coupledProperties = coupled.GetProperty("features")
                    .EnumerateArray().Select(feature => feature.GetProperty("properties"))
                    .ToArray();
                Check(coupledProperties.Any(properties => properties.GetProperty(
                        "resultSupport").GetString() == "territorial"),
                    "Coupled map must retain territorial samples.");
                // Exactly four facade-supported features must remain, alongside at least one
                // territorial one.
                JsonElement[] coupledFacades = coupledProperties.Where(properties =>
                    properties.GetProperty("resultSupport").GetString() == "facade")
                    .ToArray();
                Check(coupledFacades.Length == 4,
                    "Coupled map must retain four distinct wall receptors.");
                foreach (JsonElement receptor in coupledFacades)
                    foreach (JsonElement reference in receptor
                        .GetProperty("referenceCases").EnumerateArray())
                    {
                        // With a single street, every reference case must give 0 from other roads,
                        // and the reference value must equal the local canyon value exactly.
                        Check(reference.GetProperty("otherRoadsUgM3").GetDouble() == 0,
                            "A single local street must not be counted again in other-road dispersion.");
                        Check(reference.GetProperty("referenceUgM3").GetDouble()
                              == reference.GetProperty("localCanyonUgM3").GetDouble(),
                            "Local-only coupling must reproduce the canyon result.");
                    }
            }
            if (dispersionResult?.GetProperty("method").GetString()
                == "berkowicz_1997_directional_reference")
            {
                // Reuses the first feature from the paginated view. The first case must be
                // positive and the second exactly zero, which fits the native-zero ledger
                // substitution.
                JsonElement referenceCases = firstDispersionProperties
                    .GetProperty("referenceCases");
                Check(referenceCases.GetArrayLength() == 2 &&
                      referenceCases[0].GetProperty("referenceUgM3").GetDouble() > 0 &&
                      referenceCases[1].GetProperty("referenceUgM3").GetDouble() == 0,
                    "Independent canyon day ledgers must reach facade results.");
                // The zero case's id is taken from the result itself, and both of its layers must
                // map to exactly 0.
                foreach (string layer in new[] { "emissions", "concentration" })
                {
                    JsonElement all = await ExternalitiesService.DispatchAsync(
                        "externalities_dispersion_view", TerrainService.Json(new {
                            projectDirectory = project,
                            runId,
                            dispersionRunId = dispersionJob,
                            layer,
                            caseId = referenceCases[1].GetProperty("caseId").GetString()
                        }));
                    Check(all.GetProperty("features").EnumerateArray().All(
                            feature => feature.GetProperty("properties")
                                .GetProperty("mapValue").GetDouble() == 0),
                        "Zero-emission day maps must preserve zero.");
                }
            }
            if (dispersionResult?.GetProperty("method").GetString()
                == "berkowicz_1997_crosswind_reference")
            {
                // The analytical crosswind case must place the first receptor at 0 m above ground.
                Check(firstDispersionProperties.GetProperty("heightAboveGroundM")
                          .GetDouble() == 0,
                    "The analytical canyon case is a ground-wall reference.");
                JsonElement crosswindCases = firstDispersionProperties
                    .GetProperty("referenceCases");
                // There must be exactly two cases whose direct facade values differ.
                Check(crosswindCases.GetArrayLength() == 2
                      && crosswindCases[0].GetProperty("directUgM3").GetDouble() !=
                         crosswindCases[1].GetProperty("directUgM3").GetDouble(),
                    "Reversing roof wind must reverse the direct facade contribution.");
                if (dispersionResult.Value.TryGetProperty("planningClimate",
                        out JsonElement climate) && climate.ValueKind == JsonValueKind.Object)
                {
                    // Expected covered mean = Σ reference × coveredWeight. For example, references
                    // 4 and 0 with weights 0.5 and 0.5 give 2.
                    double expected = 0;
                    foreach (JsonElement item in crosswindCases.EnumerateArray())
                        expected += item.GetProperty("referenceUgM3").GetDouble()
                            * item.GetProperty("coveredWeight").GetDouble();
                    Check(Math.Abs(firstDispersionProperties.GetProperty(
                        "referenceCoveredMeanUgM3").GetDouble() - expected) < 1e-8,
                        "Planning mean must use case frequencies.");
                    // The annual mean must equal the covered mean only when the climatology is
                    // complete. Otherwise it must be null.
                    if (climate.GetProperty("complete").GetBoolean())
                        Check(Math.Abs(firstDispersionProperties.GetProperty(
                            "referenceMeanUgM3").GetDouble() - expected) < 1e-8,
                        "Complete climatology must publish the annual reference mean.");
                    else
                        Check(firstDispersionProperties.GetProperty("referenceMeanUgM3")
                            .ValueKind == JsonValueKind.Null,
                        "Missing weather days cannot become an annual mean.");
                }
                else
                    Check(firstDispersionProperties.GetProperty("referenceMeanUgM3")
                        .ValueKind == JsonValueKind.Null,
                        "Unweighted wind cases cannot become a time average.");
                string caseId = crosswindCases[0].GetProperty("caseId").GetString()!;
                JsonElement map = await ExternalitiesService.DispatchAsync(
                    "externalities_dispersion_view", TerrainService.Json(new {
                        projectDirectory = project,
                        runId,
                        dispersionRunId = dispersionJob,
                        layer = "concentration",
                        caseId,
                        offset = 3
                    }));
                Check(map.GetProperty("truncated").GetBoolean(),
                    "Environmental maps must paginate.");
                // The first feature's mapValue must equal that case's reference value exactly, not
                // within a tolerance, so the map shows the selected case as-is.
                Check(map.GetProperty("features")[0].GetProperty("properties")
                      .GetProperty("mapValue").GetDouble() ==
                      crosswindCases[0].GetProperty("referenceUgM3").GetDouble(),
                    "Map must use the selected case without interpolation.");
                JsonElement emissionsMap = await ExternalitiesService.DispatchAsync(
                    "externalities_dispersion_view", TerrainService.Json(new {
                        projectDirectory = project,
                        runId,
                        dispersionRunId = dispersionJob,
                        layer = "emissions",
                        caseId
                    }));
                // The emissions map for that case must have a single feature carrying 0.1 g/s,
                // within 1e-8.
                Check(emissionsMap.GetProperty("features").GetArrayLength() == 1
                    && Math.Abs(emissionsMap.GetProperty("features")[0]
                        .GetProperty("properties").GetProperty("gramsPerSecond")
                        .GetDouble() - 0.1) < 1e-8,
                        "Emission map must preserve source inventory.");
            }
            // After one geometry run and one dispersion run, the catalog must list exactly one of
            // each in separate arrays.
            JsonElement catalog = await ExternalitiesService.DispatchAsync(
                "externalities_catalog", TerrainService.Json(new { projectDirectory = project }));
            Check(catalog.GetProperty("runs").GetArrayLength() == 1
                  && catalog.GetProperty("dispersionRuns").GetArrayLength() == 1,
                  "Geometry and dispersion catalogues must remain distinct.");
        }
        // The workflow tests run only when a dispersion result exists and includes a windMethod
        // property.
        if (dispersionResult is { } dispersion
            && dispersion.TryGetProperty("windMethod", out _))
        {
            await ExternalitiesWorkflowTests.RunAsync(identity, runId,
                dispersion.GetProperty("runId").GetString()!);
        }

        // Reloads the project from disk: the revision must be unchanged and the model must be
        // deep-equal to the source JSON, so no step above may write back into the model.
        BrasaRixProjectSnapshot loaded = await BrasaRixProjectStore.LoadAsync(project);
        Check(loaded.Revision == identity.Revision &&
              JsonElement.DeepEquals(loaded.Model, document.RootElement),
              "Externalities must preserve the source model.");
        try
        {
            // A model revision one below the current one must be rejected with
            // InvalidOperationException. The plain Exception thrown on acceptance is not caught
            // here and fails the test.
            await ExternalitiesService.DispatchAsync("start_externalities_geometry",
                TerrainService.Json(new {
                    projectDirectory = project,
                    projectId = identity.ProjectId,
                    modelRevision = identity.Revision - 1
                }));
            throw new Exception("Stale revision accepted.");
        }
        catch (InvalidOperationException) { }
        // On success, prints a single JSON line with ok = true and the collected results.
        // dispersionResult serializes as null when no scenario was given.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            ok = true,
            project,
            result,
            emissions,
            assignmentEmissions,
            dispersionResult
        }));
    }
    /// <summary>
    /// Throws InvalidOperationException, the same type the two stale-input handlers above swallow.
    /// Neither of those try blocks calls Check, so a failed check is never hidden by them.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}

/*
 * Runs an acceptance pass for automatic public-transport preparation and writes the outcome to an
 * evidence folder. Each step is checked by a local Assert that counts the check and throws on the
 * first failure, which ends the run. It first checks connector rounding, artifact size limits,
 * localized texts, and that cleanup still runs when publication fails. Then, for two fixture
 * towns, it builds a project, fills its native matrix store, checks how demand is selected and
 * converted, writes a small transit feed and the report that points to it, and starts a real
 * two-stage assignment job. It polls that job until it finishes and records the result.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class AutomaticTransitBootstrapTests
{
    internal static async Task RunAsync(string evidence)
    {
        var checks = 0;
        Directory.CreateDirectory(evidence);
        // Every call adds to the count, pass or fail, so the final count is the number of checks
        // run. A failed check throws with its message instead of returning.
        void Assert(bool value, string message)
        {
            checks++;
            if (!value) throw new InvalidOperationException(message);
        }
        // One settings record is shared by every preparation and demand read below. The arguments
        // are positional, so a change to the record's parameter order changes what these values
        // mean.
        var settings = new AutomaticAssignmentJobs_GPT.Settings_GPT(true, 0.15, 1.2, 1000, 2, 1e-8, 30, 100, 1500,
            null, 100, 300, 14400, 900, 1800, 300, 1e-4, 1000, 10, 60, null, null, 900,
            "region", false, 1, false);
        // A 1.01 connector value rounds up to 2, not down to 1. The rounding errs toward the
        // longer value.
        Assert(AutomaticTransitBootstrap.Quantize(1.01, 900) == 2, "Conservative connector rounding");
        Assert(!AutomaticTransitBootstrap.Quantize(double.PositiveInfinity, 900).HasValue, "Unavailable direction retained");
        // Rounding 1.01 up gives 2, which is above the 1.1 limit, so no value is returned at all.
        Assert(!AutomaticTransitBootstrap.Quantize(1.01, 1.1).HasValue, "Rounding cannot exceed walking limit");
        Assert(TransitSimulationService_GPT.MaximumArtifactBytes_GPT("input.json") == 64L * 1024 * 1024, "Input size gate unchanged");
        // The result path nests a 32-character folder under results/transport-methods, which gets
        // the 256 MiB budget instead of the 64 MiB input budget.
        Assert(TransitSimulationService_GPT.MaximumArtifactBytes_GPT(Path.Combine("results", "transport-methods", new string('a', 32), "result.json")) == 256L * 1024 * 1024, "Native result reopening uses bounded result budget");
        // Exercise the studio languages through the runtime localization, not
        // through English-only source keys.
        var originalLanguage = StudioLocalization.Language;
        // Each non-English language must return a translated title and failure message. English is
        // exempt because its text is the source key itself.
        foreach (var code in new[] { "it", "en", "fr", "de", "es", "nl", "pt", "ru", "ja", "zh", "ko", "tr" })
        {
            StudioLocalization.SetLanguage(code, false);
            Assert(code == "en" || StudioLocalization.Text("Initial public transport") != "Initial public transport", "Localized automatic study title");
            Assert(code == "en" || StudioLocalization.Message("Automatic public-transport preparation failed. See the project report.") !=
                "Automatic public-transport preparation failed. See the project report.", "Localized preparation failure");
        }
        // The original language is restored so later output and other checks are not left in the
        // last language tried.
        StudioLocalization.SetLanguage(originalLanguage, false);
        // A failure during publication must still run the job cleanup.
        var blocker = Path.Combine(evidence, "publication-blocker");
        // A plain file is written at the path handed to RunAsync as the publication target.
        File.WriteAllText(blocker, "fixture");
        var cleaned = false;
        // The publication delegate always throws an IOException. The cleanup delegate only sets a
        // flag. The call is awaited without a catch, so the check also needs RunAsync to finish
        // without passing that failure on.
        await AutomaticTransitBootstrap.RunAsync(new BrasaRixProjectIdentity(
            evidence, "", "fixture", "fixture", 1, 1), settings, default,
            blocker, new JsonObject { ["jobId"] = "fixture", ["state"] = "running" },
            new List<AutomaticAssignmentJobs_GPT.TransitInput_GPT> { new("frequency", "already-explicit", "digest") },
            () => Task.FromException(new IOException("Forced publication failure")),
            () => cleaned = true);
        Assert(cleaned, "Job cleanup survives publication failure");
        var fixtures = new JsonArray();
        foreach (var town in new[] { "alpha", "beta" })
        {
            var path = Path.Combine(evidence, town);
            Directory.CreateDirectory(path);
            var ids = new[] { $"{town}-west", $"{town}-east" };
            var nodeIds = new[] { $"{town}-n1", $"{town}-n2" };
            // Both towns use the same two points, about 0.02 degrees of longitude apart. The stops
            // in the feed below use these same coordinates.
            var coords = new[] { new[] { 12.0, 42.0 }, new[] { 12.02, 42.0 } };
            // Three matrices: total is the parent of the modal children.
            var matrixRefs = new JsonObject
            {
                ["total"] = new JsonObject
                {
                    ["model"] = new JsonObject { ["osm_workflow"] = "network_first_v1" },
                    ["nativeMatrix"] = new JsonObject { ["runId"] = "pending", ["layerId"] = "total" }
                },
                ["car"] = new JsonObject
                {
                    ["mode"] = "car",
                    ["parent_odmx"] = "total",
                    ["nativeMatrix"] = new JsonObject { ["runId"] = "pending", ["layerId"] = "car" }
                },
                // A child without a mode must not enter the modal-share matrix.
                ["unknown-child"] = new JsonObject
                {
                    ["parent_odmx"] = "total",
                    ["nativeMatrix"] = new JsonObject { ["runId"] = "pending", ["layerId"] = "car" }
                }
            };
            // This relative path is stored in the model's OSM source report, and the feed report
            // is written to it later.
            var reportRelative = "reports/automatic-source.json";
            var model = JsonSerializer.SerializeToNode(new
            {
                nodes = nodeIds.Select((id, i) => Feature("Point", coords[i], new { id, lon = coords[i][0], lat = coords[i][1] })).ToArray(),
                edges = new object[]
                {
                    Feature("LineString", coords, new
                    {
                        id = $"{town}-road", startNodeId = nodeIds[0], endNodeId = nodeIds[1],
                        roadClass = "residential", lengthMeters = 1652, maximumSpeedKph = 30,
                        capacityPerHour = 1000, lanes = 1, bidirectional = true
                    })
                },
                zones = ids.Select((id, i) => Feature("Point", coords[i], new
                {
                    id, nodeId = nodeIds[i], connected = true,
                    connectors = new
                    {
                        fromZone = new { edgeId = nodeIds[i], fraction = 0, connectorTime = 0 },
                        toZone = new { edgeId = nodeIds[i], fraction = 0, connectorTime = 0 }
                    }
                })).ToArray(),
                assignment = new
                {
                    roadDefaults = new
                    {
                        residential = new { lanes = 1 },
                        tertiary = new { lanes = 1 },
                        secondary = new { lanes = 1 },
                        maximumSpeedKph = 30,
                        capacityPerHour = 1000
                    }
                },
                sourceReports = new
                {
                    demand = new { transit = new { assumedShare = 0.15, peakHours = 4, intrazonalMinutes = 0 } },
                    osm = new { relativePath = reportRelative }
                },
                odmxs = matrixRefs
            })!.AsObject();
            // A third, external zone is added after serialization, so it sits at index 2. It has
            // no connected flag and a null connector. The matrix run below uses only the first two
            // zones, so this zone stays off the matrix axis.
            model["zones"]!.AsArray().Add(JsonSerializer.SerializeToNode(Feature("Point", new[] { 12.04, 42.0 }, new
            {
                id = $"{town}-external", nodeId = $"{town}-external-node", coordinates = new[] { 12.04, 42.0 }, connectors = new { fromZone = (object?)null }
            })));
            // Create and validate through the real project store, then fill the
            // native matrix stores.
            var created = await BrasaRixProjectStore.CreateAsync(path, $"{town}-project", town, Json(model));
            // Each layer's scale matches the row sums given at completion: 1030 for total and 700
            // for car.
            var header = Json((object)(new[]
            {
                new { id = "total", dimension = "daily_person_trips", scale = 1030 },
                new { id = "car", dimension = "daily_person_trips", scale = 700 }
            }));
            // The matrix axis is the first two zones only, in model order, so origin and
            // destination indexes 0 and 1 mean the west and east zones.
            var run = await MatrixStore.BeginAsync(path, created.Revision,
                Json((object)model["zones"]!.AsArray().Take(2).ToArray()), header);
            // A cell with destinationIndex -1 and state complete closes that origin's row. Origin
            // 1 to 0 in the total layer is marked unavailable and has no value. The total layer's
            // 1030 splits into 30 intrazonal and 1000 from west to east.
            await MatrixStore.AppendAsync(path, run, Json((object)new object[]
            {
                new { layerId = "total", originIndex = 0, destinationIndex = 0, value = 30 },
                new { layerId = "total", originIndex = 0, destinationIndex = 1, value = 1000 },
                new { layerId = "total", originIndex = 0, destinationIndex = -1, state = "complete" },
                new { layerId = "total", originIndex = 1, destinationIndex = 0, state = "unavailable" },
                new { layerId = "total", originIndex = 1, destinationIndex = -1, state = "complete" },
                new { layerId = "car", originIndex = 0, destinationIndex = 1, value = 700 },
                new { layerId = "car", originIndex = 0, destinationIndex = -1, state = "complete" },
                new { layerId = "car", originIndex = 1, destinationIndex = -1, state = "complete" }
            }));
            await MatrixStore.CompleteAsync(path, run, Json((object)new
            {
                rowSums = new { total = 1030, car = 700 }
            }));
            // The matrix references were created with a pending run id. Every one of them now
            // points at the run that was just completed.
            foreach (var kv in matrixRefs) kv.Value!["nativeMatrix"]!["runId"] = run;
            // A JsonNode can have only one parent, so the model gets a clone and matrixRefs stays
            // free to reuse.
            model["odmxs"] = matrixRefs.DeepClone();
            await BrasaRixProjectStore.SaveModelAsync(path, Json(model), created.Revision, null, default, true);
            var snapshot = await BrasaRixProjectStore.InspectAsync(path);

            // The two modal children share the total parent. The unknown-child has no mode, and
            // car is not transit. So only total is selected, and the demand is not modal.
            var demand = AutomaticTransitBootstrap.SelectDemand(model, snapshot);
            Assert(demand.Zones.SequenceEqual(ids) && demand.Layers.SequenceEqual(new[] { "total" }) && !demand.Modal,
                "Select parent once, map territorial axis with external zone");
            // The accessible sets for both zones contain both ids. The expected intrazonal 0.15
            // and admitted 5 are in the same 3 to 100 ratio as the 30 and 1000 cells. The
            // unavailable cell is counted as one pair and not as passengers.
            var read = AutomaticTransitBootstrap.ReadDemand(snapshot, demand, settings,
                new(0.10, 15, 60, 80), ids.ToHashSet(), ids.ToHashSet(), default);
            // Unavailable demand remains outside the admitted passengers.
            Assert(Math.Abs(read.Report["admittedPassengersPerHour"]!.GetValue<double>() - 5.0) < 1e-10, "Daily persons -> assumed share -> peak -> hourly passengers; no car occupancy");
            Assert(read.Report["unavailableMatrixLayerPairs"]!.GetValue<long>() == 1, "Unavailable demand remains explicit");
            Assert(Math.Abs(read.Report["intrazonalPassengersPerHour"]!.GetValue<double>() - 0.15) < 1e-10, "Intrazonal demand remains accounted separately");
            // With an empty first zone set nothing is admitted. All 5 passengers show up as
            // excluded for lack of access, rather than being spread over other pairs.
            var none = AutomaticTransitBootstrap.ReadDemand(snapshot, demand, settings,
                new(0.10, 15, 60, 80), new HashSet<string>(), ids.ToHashSet(), default);
            Assert(none.Demand.Count == 0 && none.Report["excludedNoAccessPassengersPerHour"]!.GetValue<double>() == 5,
                "No access is accounted without renormalization");
            // The transit layer reuses the car layer's 700-trip cell from the same run.
            model["odmxs"]!.AsObject()["transit"] = new JsonObject
            {
                ["mode"] = "transit",
                ["nativeMatrix"] = new JsonObject { ["runId"] = run, ["layerId"] = "car" }
            };
            // Declared transit matrices win before the total/parent fallback and
            // are not multiplied by the configured assumed transit share.
            var declared = AutomaticTransitBootstrap.SelectDemand(model, snapshot);
            Assert(declared.Modal, "Declared transit matrices take precedence");
            // The expected 35 is higher than the 5 above even though the cell holds 700 trips
            // instead of 1000, because the assumed share is not applied to declared transit
            // demand.
            Assert(Math.Abs(AutomaticTransitBootstrap.ReadDemand(snapshot, declared, settings,
                new(0.10, 15, 60, 80), ids.ToHashSet(), ids.ToHashSet(), default).Report["admittedPassengersPerHour"]!.GetValue<double>() - 35.0) < 1e-10,
                "Declared transit demand is not multiplied by assumed share");
            // The transit entry is removed so that the job started below sees the total/parent
            // selection again.
            model["odmxs"]!.AsObject().Remove("transit");

            var feedPath = Path.Combine(path, "sources", "service.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(feedPath)!);
            // Writes a minimal GTFS feed: one bus route (route_type 3), a service that runs every
            // day, and three trips.
            using (var archive = ZipFile.Open(feedPath, ZipArchiveMode.Create))
            {
                static void Entry(string name, string value, ZipArchive archive)
                {
                    using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                    writer.Write(value);
                }
                Entry("agency.txt", "agency_id,agency_name,agency_url,agency_timezone\na,Fixture,https://example.invalid,Europe/Rome\n", archive);
                Entry("stops.txt", $"stop_id,stop_name,stop_lat,stop_lon\n{town}-A,West,42,12\n{town}-B,East,42,12.02\n", archive);
                Entry("routes.txt", "route_id,agency_id,route_short_name,route_type\nline,a,L,3\n", archive);
                Entry("calendar.txt", "service_id,monday,tuesday,wednesday,thursday,friday,saturday,sunday,start_date,end_date\ns,1,1,1,1,1,1,1,20260101,20261231\n", archive);
                Entry("trips.txt", "route_id,service_id,trip_id\nline,s,t1\nline,s,t2\nline,s,t3\n", archive);
                // Hours 7, 8 and 9 make trips t1 to t3. Each leaves stop A on the hour and reaches
                // stop B five minutes later. The pickup and drop-off types allow boarding only at
                // A and alighting only at B.
                Entry("stop_times.txt", "trip_id,arrival_time,departure_time,stop_id,stop_sequence,pickup_type,drop_off_type\n" +
                    string.Concat(Enumerable.Range(7, 3).Select(h => $"t{h-6},{h:00}:00:00,{h:00}:00:00,{town}-A,1,0,1\nt{h-6},{h:00}:05:00,{h:00}:05:00,{town}-B,2,1,0\n")), archive);
            }
            // The feed's digest is stored as lowercase hex next to its path in the source report,
            // so the preparation can match the report to the archive it names.
            var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(feedPath))).ToLowerInvariant();
            Directory.CreateDirectory(Path.Combine(path, "reports"));
            File.WriteAllText(Path.Combine(path, reportRelative), JsonSerializer.Serialize(new
            {
                artifactPath = feedPath,
                artifactSha256 = sha, validityStart = "2026-10-19"
            }));

            // The start command carries the project id and revision seen in the last inspection.
            // They tie the job to the saved model state.
            var started = await AssignmentNativeCommands.DispatchAsync("automatic_assignment_start", Json(new
            {
                projectPath = path, expectedProjectId = snapshot.ProjectId, expectedRevision = snapshot.Revision
            }));
            string jobId = started.GetProperty("jobId").GetString()!;
            JsonElement status = default;
            // A completion proof is per platform job. This old proof cannot release
            // the newly started lock, even though its project, scope and revision match.
            AutomaticAssignmentJobs_GPT.Complete_GPT(path, "previous-job-id");
            status = await AssignmentNativeCommands.DispatchAsync("automatic_assignment_status", Json(new { projectPath = path, jobId }));
            Assert(status.GetProperty("job").GetProperty("state").GetString() == "running", "An old completion cannot release a newer job");
            // Poll until the job leaves the running state.
            var timer = Stopwatch.StartNew();
            // Status is polled every 100 ms. A job still running after more than three minutes
            // fails the run with a timeout, not an assertion.
            while (true)
            {
                await Task.Delay(100);
                status = await AssignmentNativeCommands.DispatchAsync("automatic_assignment_status", Json(new
                {
                    projectPath = path, jobId
                }));
                var state = status.GetProperty("job").GetProperty("state").GetString();
                if (state != "running") break;
                if (timer.Elapsed.TotalMinutes > 3) throw new TimeoutException("Automatic two-assignment acceptance timed out.");
            }
            var job = status.GetProperty("job");
            var stages = job.GetProperty("stages").EnumerateArray().ToArray();
            // On failure, the raw job JSON becomes the message, so the stage details appear in the
            // exception.
            Assert(job.GetProperty("state").GetString() == "completed" && stages.Length == 2 && stages.All(s => s.GetProperty("state").GetString() == "saved"), job.GetRawText());
            Assert(stages.Select(s => s.GetProperty("method").GetString()).SequenceEqual(new[] { "luce", "transit_frequency" }), "Existing portfolio ordering");
            // The transit stage's requested 5 equals the admitted passengers checked earlier from
            // the same matrix, and none of it may be left unserved.
            Assert(Math.Abs(stages[1].GetProperty("requested").GetDouble() - 5.0) < 1e-10 &&
                stages[1].GetProperty("unserved").GetDouble() == 0, "Automatic passengers published by original worker");
            // The stage's input path is relative to the project folder, and the request written
            // there is parsed again from disk.
            var request = JsonNode.Parse(File.ReadAllText(Path.Combine(path, stages[1].GetProperty("inputPath").GetString()!)));
            Assert(request!["model"]!["frequencyPermissions"]!.AsArray().Count > 0, "Occurrence permissions retained through the worker request");
            fixtures.Add(new JsonObject { ["projectPath"] = path, ["jobId"] = jobId, ["requested"] = 5 });
        }
        // This file is written only after every check in both towns has passed, so passed is
        // always true when it exists.
        File.WriteAllText(Path.Combine(evidence, "acceptance.json"), new JsonObject
        {
            ["passed"] = true, ["checks"] = checks, ["fixtures"] = fixtures
        }.ToJsonString());
        Console.WriteLine($"PASS {checks} automatic passenger preparation and two-project end-to-end checks.");
    }

    /// <summary>
    /// Serializes any object, including anonymous types, straight to a JsonElement for the store
    /// and command calls.
    /// </summary>
    internal static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// Builds a GeoJSON Feature shape with the given geometry type, coordinates and properties.
    /// </summary>
    internal static object Feature(string type, object coordinates, object properties) =>
        new { type = "Feature", geometry = new { type, coordinates }, properties };
}

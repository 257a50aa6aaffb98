/*
 * Drives the native numerics service end to end through its JSON command dispatcher against a
 * newly created project, and fails on the first broken expectation. Each scenario stages input
 * with a begin command and ordered append blocks, starts work with complete or a demand begin,
 * polls status until the job leaves the running state, pages the results, and then aborts the
 * session. Matrix runs go through MatrixStore begin, complete and abort, and some stored rows are
 * checked directly in the project SQLite file. The local helpers share the project path, its
 * revision and a counter of passed checks, and that counter ends up in a JSON report. A finally
 * block aborts every outstanding operation, so a failed check does not leave sessions open for
 * later suites.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BrasaRix.Desktop;

namespace BrasaRix.Desktop;

/// <summary>
/// Runs headless integration checks of native staging, routing, demand and matrix storage, writing
/// all artifacts under the caller's parent directory.
/// </summary>
internal static class NativeBaseModelNumericsTests
{
    internal static async Task RunAsync(string parent)
    {
        // A GUID suffix in "N" format gives each run its own project folder, so repeated runs
        // never reuse an existing project.
        string path = Path.Combine(parent, "native-demand-" + Guid.NewGuid().ToString("N"));
        // The three zone ids a, b and c set the zone count of 3 that every begin payload below
        // declares and that the 3x3 matrix assertions rely on.
        var zones = new[] { new { id = "a" }, new { id = "b" }, new { id = "c" } };
        var project = await BrasaRixProjectStore.CreateAsync(
            path, "native-demand", "Native demand", Json(new { zones }));
        // Counts passed assertions, including expected rejections; the final report records this
        // value.
        int checks = 0;
        // Throws on the first false condition, so later steps never run against a broken state.
        void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
            checks++;
        }
        // Passes only when the action throws InvalidOperationException, InvalidDataException or
        // ArgumentException. Any other exception type propagates unchanged, and a call that
        // completes normally fails the suite with the given message.
        async Task Rejects(Func<Task> action, string message)
        {
            try { await action(); }
            catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException)
            {
                checks++;
                return;
            }
            throw new InvalidOperationException(message);
        }
        // Builds a minimal one-mode skim begin payload. The revision defaults to the project's
        // current one, and a caller can pass another value to test stale-revision handling. 64L <<
        // 20 is 67,108,864 bytes, a 64 MiB working-set limit.
        object SkimBegin(long? revision = null) => new
        {
            command = "begin",
            operationId = Guid.NewGuid().ToString("N"),
            projectPath = path,
            projectId = project.ProjectId,
            expectedRevision = revision ?? project.Revision,
            zoneCount = 3,
            skimZoneCount = 3,
            zoneIds = new[] { "a", "b", "c" },
            modeIds = new[] { "walk" },
            demandThresholdSeconds = 30,
            costColumns = 2,
            matrixSelectionColumns = 1,
            maxWorkingSetBytes = 64L << 20,
            maximumBatchRecords = 2
        };
        // Matches SkimBegin but turns on candidate access. The candidate count is a parameter so
        // that an oversized value can test budget admission.
        object AccessSkimBegin(int candidates = 3) => new
        {
            command = "begin",
            operationId = Guid.NewGuid().ToString("N"),
            projectPath = path,
            projectId = project.ProjectId,
            expectedRevision = project.Revision,
            zoneCount = 3,
            skimZoneCount = 3,
            zoneIds = new[] { "a", "b", "c" },
            modeIds = new[] { "walk" },
            demandThresholdSeconds = 30,
            costColumns = 2,
            matrixSelectionColumns = 1,
            maxWorkingSetBytes = 64L << 20,
            maximumBatchRecords = 2,
            candidateAccess = true,
            maximumAccessMinutes = 5,
            accessCandidateCount = candidates
        };
        // Stages a complete three-zone network without starting computation. Block 0 holds arcs
        // forming the cycle 0→1→2→0 and block 1 holds one anchor row per zone for mode 0. The
        // caller decides whether to complete or to abort the session.
        async Task<string> CompleteFixtureAsync()
        {
            var start = await DispatchAsync("native_base_model_skims", SkimBegin());
            string id = start.GetProperty("sessionId").GetString()!;
            await DispatchAsync("native_base_model_skims", new
            {
                command = "append", sessionId = id, block = 0, section = "arcs", row = 0,
                values = new[] { new[] { 0, 1, 60 }, new[] { 1, 2, 60 }, new[] { 2, 0, 60 } }
            });
            await DispatchAsync("native_base_model_skims", new
            {
                command = "append", sessionId = id, block = 1, section = "anchors",
                row = 0, mode = 0, values = new[] { new[] { 0, 0, 0 }, new[] { 1, 0, 0 }, new[] { 2, 0, 0 } }
            });
            return id;
        }
        // Stages the candidate-access variant in blocks 0 to 2: arcs, one access origin per zone,
        // then one candidate per zone. With missingOrigin set, zone 1's origin row is null, so
        // that zone should end up disconnected.
        async Task<string> AccessFixtureAsync(bool missingOrigin = false)
        {
            var start = await DispatchAsync("native_base_model_skims", AccessSkimBegin(3));
            string id = start.GetProperty("sessionId").GetString()!;
            await DispatchAsync("native_base_model_skims", new
            {
                command = "append", sessionId = id, block = 0,
                section = "arcs", row = 0,
                values = new[] { new[] { 0, 1, 60, 60 }, new[] { 1, 2, 60, 60 }, new[] { 2, 0, 60, 60 } }
            });
            await DispatchAsync("native_base_model_skims", new
            {
                command = "append", sessionId = id, block = 1,
                section = "accessOrigins", row = 0,
                values = new int[]?[] { new[] { 0, 0 }, missingOrigin ? null : new[] { 1, 0 }, new[] { 2, 0 } }
            });
            await DispatchAsync("native_base_model_skims", new
            {
                command = "append", sessionId = id, block = 2,
                section = "accessCandidates", row = 0,
                values = new[] { new[] { 0, 0, 0 }, new[] { 0, 1, 1 }, new[] { 0, 2, 2 } }
            });
            return id;
        }
        // Polls status every 5 ms and gives up after 30 seconds of running. Only a completed job
        // is paged; any other terminal status returns with an empty record list.
        async Task<(JsonElement Status, List<JsonElement> Results)> CompleteAsync(string id, JsonElement started)
        {
            string job = started.GetProperty("jobId").GetString()!;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            JsonElement status;
            do
            {
                status = await DispatchAsync("native_base_model_status",
                    new { sessionId = id, jobId = job });
                // Any status other than running ends polling, so failed and cancelled jobs also
                // return here, and callers check the status themselves.
                if (status.GetProperty("status").GetString() != "running") break;
                if (DateTime.UtcNow >= deadline) throw new TimeoutException(
                    "Native numerical fixture exceeded its bounded deadline.");
                await Task.Delay(5);
            } while (true);
            var records = new List<JsonElement>();
            if (status.GetProperty("status").GetString() == "completed")
            {
                int offset = 0;
                while (true)
                {
                    var page = await DispatchAsync("native_base_model_result",
                        new { sessionId = id, jobId = job, offset });
                    // Each serialized page must stay within 512 * 1024 = 524,288 UTF-8 bytes.
                    Check(System.Text.Encoding.UTF8.GetByteCount(page.GetRawText()) <= 512 * 1024,
                        "Result pages are bounded.");
                    // Clone keeps each record usable after the page's underlying JSON document is
                    // no longer referenced.
                    records.AddRange(page.GetProperty("records").EnumerateArray().Select(value => value.Clone()));
                    if (page.GetProperty("done").GetBoolean()) break;
                    int next = page.GetProperty("nextOffset").GetInt32();
                    // Requiring nextOffset to grow strictly prevents an endless loop when the
                    // service repeats a page.
                    Check(next > offset, "Result pagination must advance.");
                    offset = next;
                }
            }
            return (status, records);
        }

        // Checks that the embedded script served to the browser contains the opt-out condition,
        // then writes a copy next to the test outputs.
        string doc = ResultsResources.Read("automatic-assignment.js");
        Check(doc.Contains("sourceOptions.runAutomaticSimulations !== false", StringComparison.Ordinal),
            "The served embedded automatic-simulation wrapper must honor the public opt-out; rebuild the desktop assembly.");
        File.WriteAllText(Path.Combine(parent, "served-automatic-assignment.js"), doc);
        // The capability checks depend on the configured version string: an unrecognised string
        // and a version differing only in its last component must report unavailable, while the
        // two listed versions must report available. The last setting stays in force for the rest
        // of the suite.
        NativeBaseModelNumericsService.ConfigureBrowserVersion("unqualified-test-version");
        var unqualified = await DispatchAsync(
            "native_base_model_capability", new { });
        Check(!unqualified.GetProperty("available").GetBoolean(), "Unqualified browsers must retain the JS path.");
        await Rejects(() => DispatchAsync("native_base_model_skims", SkimBegin()),
            "Unqualified browsers cannot start native computation.");
        NativeBaseModelNumericsService.ConfigureBrowserVersion("156.0.4314.58");
        var exactNew = await DispatchAsync("native_base_model_capability", new { });
        Check(exactNew.GetProperty("available").GetBoolean(), "The qualified 156 browser must advertise native computation.");
        NativeBaseModelNumericsService.ConfigureBrowserVersion("156.0.4314.59");
        var nearby = await DispatchAsync("native_base_model_capability", new { });
        Check(!nearby.GetProperty("available").GetBoolean(), "Unverified nearby browser versions must remain unqualified.");
        NativeBaseModelNumericsService.ConfigureBrowserVersion("154.0.4258.62");
        var capability = await DispatchAsync("native_base_model_capability", new { });
        Check(capability.GetProperty("available").GetBoolean(), "Qualified browser must advertise native computation.");
        // Two output layer ids, so a central run over three zones stores two layers of three
        // origin rows each.
        var layers = Json(new[] { new { id = "osm_work_model" }, new { id = "osm_work_model_mode_walk" } });

        try
        {
            var explicitCapability = await DispatchAsync("native_base_model_capability", new { });
            Check(explicitCapability.GetProperty("available").GetBoolean(), "Native capability is explicit.");
            // A begin whose expected revision is one ahead of the stored project must be refused.
            await Rejects(() => DispatchAsync(
                "native_base_model_skims", SkimBegin(project.Revision + 1)), "Stale revision accepted.");
            var malformed = await DispatchAsync(
                "native_base_model_skims", SkimBegin());
            string malformedId = malformed.GetProperty("sessionId").GetString()!;
            // While the first session is still open, a second begin must be refused, which shows
            // that admission holds budget per session.
            await Rejects(() => DispatchAsync(
                "native_base_model_skims", SkimBegin()), "Concurrent host budget accepted.");
            // Block 1 sent before block 0 must fail, because appends are accepted only in block
            // order.
            await Rejects(() => DispatchAsync("native_base_model_skims", new
                {
                    command = "append", sessionId = malformedId, block = 1, section = "arcs",
                    row = 0, values = new[] { new[] { 0, 1, 60 } }
                }), "Out-of-order input accepted.");
            await DispatchAsync("native_base_model_abort", new { sessionId = malformedId });
            // Aborting the only open session must leave no active operations.
            Check(!NativeBaseModelNumericsService.HasActiveOperations, "Aborted input session releases its budget.");
            // Abort is idempotent: a second abort of a released session reports already_released,
            // and an unknown session id reports not_started instead of throwing.
            var repeated = await DispatchAsync("native_base_model_abort", new { sessionId = malformedId });
            Check(repeated.GetProperty("status").GetString() == "already_released", "Repeated owned abort is harmless.");
            var unknown = await DispatchAsync(
                "native_base_model_abort", new { sessionId = Guid.NewGuid().ToString("N") });
            Check(unknown.GetProperty("status").GetString() == "not_started",
                "Lost begin before admission has an idempotent no-op abort.");

            // Each entry here must be refused as accessLimitsMinutes: an empty list, a negative
            // value, a single 6 above the 5-minute maximum, and two limits for a one-mode session.
            double[][] validLimits = [[], [-1], [6], [1, 2]];
            foreach (var bad in validLimits)
            {
                // A serialize and deserialize round trip turns the anonymous payload into a
                // mutable dictionary, so one key can be replaced with a bad value.
                var invalidLimits = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                    JsonSerializer.Serialize(AccessSkimBegin(3)))!;
                invalidLimits["accessLimitsMinutes"] = Json(bad);
                await Rejects(() => DispatchAsync(
                    "native_base_model_skims", invalidLimits), "Invalid modal access limits accepted.");
            }

            // Fixed one-zone-per-block per-mode access, including car recovery
            // searched through the staged network.
            foreach (double connector in new[] { 1.0, 7.0 })
            {
                // Two modes with access limits of 3.6 minutes for walk and 36 for car. Each pass
                // runs the same network with a connector value of 1.0, then 7.0, in the second
                // column of every access origin row.
                var modalBegin = await DispatchAsync("native_base_model_skims", new
                {
                    command = "begin",
                    operationId = Guid.NewGuid().ToString("N"),
                    projectPath = path,
                    projectId = project.ProjectId,
                    expectedRevision = project.Revision,
                    zoneCount = 3,
                    skimZoneCount = 3,
                    zoneIds = new[] { "a", "b", "c" },
                    modeIds = new[] { "walk", "car" },
                    demandThresholdSeconds = 180,
                    costColumns = 3,
                    matrixSelectionColumns = 5,
                    maxWorkingSetBytes = 64L << 20,
                    maximumBatchRecords = 2,
                    candidateAccess = true,
                    perModeAccess = true,
                    maximumAccessMinutes = 36,
                    accessLimitsMinutes = new[] { 3.6, 36 },
                    accessCandidateCount = 6
                });
                string modalAccessId = modalBegin.GetProperty("sessionId").GetString()!;
                await DispatchAsync("native_base_model_skims", new
                {
                    command = "append", sessionId = modalAccessId, block = 0,
                    section = "arcs", row = 0,
                    values = new[] { new[] { 0, 1, 600, 600, 60 }, new[] { 1, 2, 1200, 1200, 60 },
                        new[] { 2, 0, 600, 600, 60 } }
                });
                await DispatchAsync("native_base_model_skims", new
                {
                    command = "append", sessionId = modalAccessId, block = 1,
                    section = "accessOrigins", row = 0,
                    values = Enumerable.Range(0, 3).Select(_ => new double[] { 0, connector }).ToArray()
                });
                await DispatchAsync("native_base_model_skims", new
                {
                    command = "append", sessionId = modalAccessId, block = 2,
                    section = "accessCandidates", row = 0,
                    values = Enumerable.Range(0, 2).SelectMany(mode => Enumerable.Range(0, 3).Select(
                        origin => new[] { mode, origin, 1 })).ToArray()
                });
                var modalStarted = await DispatchAsync(
                    "native_base_model_skims", new { command = "complete", sessionId = modalAccessId });
                var modalFinished = await CompleteAsync(modalAccessId, modalStarted);
                Check(modalFinished.Status.GetProperty("status").GetString() == "completed",
                    "Per-mode access completes.");
                // Results[1] is the second returned record, and its anchors list holds one entry
                // per mode: index 0 for walk and index 1 for car.
                var anchors = modalFinished.Results[1].GetProperty("anchors");
                Check(anchors[0].ValueKind == JsonValueKind.Null,
                    "Car recovery must not broaden walking access.");
                // Car anchors must be present exactly when the connector is 1.0 and absent when it
                // is 7.0.
                Check((anchors[1].ValueKind != JsonValueKind.Null) == (connector == 1),
                    "Car recovery includes the initial snap in both directional budgets.");
                if (connector == 1)
                {
                    // With connector 1.0, the asserted car outward and return times are 11 and 31.
                    Check(anchors[1][1].GetDouble() == 11.0 && anchors[1][2].GetDouble() == 31.0,
                        "Actual outward/return times are preserved.");
                }
                // The session is aborted at the end of each pass so that the next begin is
                // admitted.
                await DispatchAsync("native_base_model_abort", new { sessionId = modalAccessId });
            }

            // Central scenario: skims, then a committed demand run into a new matrix store run,
            // then a sensitivity run on the same skims.
            string id = await CompleteFixtureAsync();
            var started = await DispatchAsync(
                "native_base_model_skims", new { command = "complete", sessionId = id });
            var central = await CompleteAsync(id, started);
            Check(central.Status.GetProperty("status").GetString() == "completed", "Native skims complete.");
            // A skim completion must return exactly one compact summary record of kind skims, not
            // a dense matrix.
            Check(central.Results.Count == 1 && central.Results[0].GetProperty("kind").GetString() == "skims",
                "No dense skim response.");
            Check(central.Results[0].GetProperty("unavailablePairs")[0].GetInt64() == 0L,
                "Connected routing pairs retained.");

            // The string returned by BeginAsync is the matrix run id that the demand payload
            // passes as matrixStoreRunId.
            var begin = await MatrixStore.BeginAsync(path, project.Revision, Json(zones),
                layers, CancellationToken.None, null);
            string run = begin;
            central = await CompleteAsync(id,
                await DispatchAsync("native_base_model_demand", DemandBegin(id, run, true)));
            Check(central.Status.GetProperty("status").GetString() == "completed",
                "Native full demand completes.");
            // Progress is counted in origins: all 3 of 3 origins finished.
            Check(central.Status.GetProperty("completedOrigins").GetInt32() == 3
                    && central.Status.GetProperty("totalOrigins").GetInt32() == 3,
                "Native demand exposes completed ordered-origin progress.");
            Check(central.Status.GetProperty("metrics").GetProperty("matrixAppendSeconds").GetDouble() >= 0
                    && central.Status.GetProperty("metrics").GetProperty("numericalSeconds").GetDouble() >= 0,
                "Completed demand exposes separate nonnegative numerical and durable-append timings.");
            var summary = central.Results.Single(value => value.GetProperty("kind").GetString() == "purpose");
            // 60 equals the sum of the attraction values 10 + 20 + 30 in DemandBegin.
            Check(summary.GetProperty("generatedTotal").GetDouble() == 60, "Generated totals retained.");
            Check(central.Results.All(value => !value.TryGetProperty("pairs", out _) &&
                !value.TryGetProperty("minutes", out _)), "No dense OD/skim metadata leakage.");
            var uncommitted = await MatrixStore.CatalogAsync(path, CancellationToken.None);
            // Until MatrixStore.CompleteAsync is called the catalog lists no runs, and a release
            // abort before that point must be refused.
            Check(uncommitted.Runs.Count == 0, "Native arithmetic does not publish matrices early.");
            await Rejects(() => DispatchAsync("native_base_model_abort",
                new { sessionId = id, release = true }), "Unpublished run was released as complete.");
            // A null run and commitMatrices set to false make this a sensitivity run. It must
            // report zero append time, leave storedRecords unchanged and produce the same purpose
            // summary.
            var sensitivity = await CompleteAsync(id,
                await DispatchAsync("native_base_model_demand", DemandBegin(id, null, false)));
            Check(sensitivity.Status.GetProperty("status").GetString() == "completed",
                "Native sensitivity completes.");
            Check(sensitivity.Status.GetProperty("metrics").GetProperty("matrixAppendSeconds").GetDouble() == 0
                    && sensitivity.Status.GetProperty("completedOrigins").GetInt32() == 3,
                "Sensitivity progress is independent and has no matrix append time.");
            Check(sensitivity.Status.GetProperty("storedRecords").GetInt64()
                    == central.Status.GetProperty("storedRecords").GetInt64(), "Sensitivity does not append matrix cells.");
            Check(JsonElement.DeepEquals(summary, sensitivity.Results.Single(value =>
                value.GetProperty("kind").GetString() == "purpose")),
                "Identical central and sensitivity inputs have identical aggregates.");
            var complete = await MatrixStore.CompleteAsync(path, run, null, CancellationToken.None);
            // Each layer must hold 9 cells, one per ordered pair of the 3 zones.
            Check(complete.Layers.All(layer => layer.StoredCells == 9L),
                "Every central matrix cell is durably stored.");
            // After publication, a release abort must keep the run, so the catalog holds exactly
            // one run.
            await DispatchAsync("native_base_model_abort",
                new { sessionId = id, release = true });
            var catalog = await MatrixStore.CatalogAsync(path, CancellationToken.None);
            Check(catalog.Runs.Count == 1, "Explicit completed release preserves published run.");
            // Reinspecting the project shows that numerical work did not change its revision.
            var identity = await BrasaRixProjectStore.InspectAsync(path, CancellationToken.None);
            Check(identity.Revision == project.Revision,
                "Numerical service leaves model revision/save contract unchanged.");

            // Access-candidate validation.
            await Rejects(() => DispatchAsync(
                "native_base_model_skims", AccessSkimBegin(100_000_000)),
                "Access candidate allocation exceeded the admitted budget.");
            // Candidate access session that only checks input validation and is aborted without
            // computing.
            var accessStart = await DispatchAsync(
                "native_base_model_skims", AccessSkimBegin(3));
            string invalidAccessId = accessStart.GetProperty("sessionId").GetString()!;
            // Complete before any access blocks are appended must fail.
            await Rejects(() => DispatchAsync("native_base_model_skims",
                new { command = "complete", sessionId = invalidAccessId }),
                "Incomplete access inputs accepted.");
            // Two identical candidate triples in one block must be refused.
            await Rejects(() => DispatchAsync("native_base_model_skims", new
            {
                command = "append", sessionId = invalidAccessId, block = 0,
                section = "accessCandidates", row = 0, values = new[] { new[] { 0, 0, 0 }, new[] { 0, 0, 0 } }
            }), "Duplicate access candidates accepted.");
            await DispatchAsync("native_base_model_abort",
                new { sessionId = invalidAccessId });

            // Direct-versus-candidate comparison: the candidate-access demand must produce the
            // same purpose summary as the central run.
            string accessId = await AccessFixtureAsync();
            var accessCentral = await CompleteAsync(accessId, await DispatchAsync(
                "native_base_model_skims", new { command = "complete", sessionId = accessId }));
            Check(accessCentral.Status.GetProperty("status").GetString() == "completed",
                "Native candidate access completes.");
            Check(accessCentral.Results[0].GetProperty("unavailablePairs")[0].GetInt64() == 0L,
                "Candidate access retains connected skim pairs.");
            var accessBegin = await MatrixStore.BeginAsync(path, project.Revision, Json(zones),
                layers, CancellationToken.None, null);
            string accessRun = accessBegin;
            var accessDemand = await CompleteAsync(accessId,
                await DispatchAsync("native_base_model_demand", DemandBegin(accessId, accessRun, true)));
            Check(accessDemand.Status.GetProperty("status").GetString() == "completed",
                "Candidate-access demand completes.");
            Check(JsonElement.DeepEquals(summary, accessDemand.Results.Single(value =>
                value.GetProperty("kind").GetString() == "purpose")),
                "Equivalent direct and candidate access have exact aggregate metadata.");
            // Joins the two runs' rows on layer and origin. All 2 layers × 3 origins = 6 rows must
            // match in payload, sealed flag and stored count.
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(path, "project.sqlite") + ";Mode=ReadOnly"))
            {
                connection.Open();
                using var compare = connection.CreateCommand();
                compare.CommandText = """
                    SELECT COUNT(*) FROM ms_matrix_rows a JOIN ms_matrix_rows b
                    ON a.layer_id=b.layer_id AND a.origin=b.origin
                    WHERE a.run_id=$direct AND b.run_id=$access AND a.payload=b.payload
                      AND a.sealed=b.sealed AND a.stored=b.stored
                    """;
                compare.Parameters.AddWithValue("$direct", run);
                compare.Parameters.AddWithValue("$access", accessRun);
                Check((long)compare.ExecuteScalar()! == 6, "Candidate access stores byte-identical rows, status, sealing and counts.");
            }
            // Aborting this unpublished candidate run must leave only the earlier published run in
            // the catalog.
            await DispatchAsync("native_base_model_abort", new { sessionId = accessId });
            catalog = await MatrixStore.CatalogAsync(path, CancellationToken.None);
            Check(catalog.Runs.Count == 1, "Aborting candidate access preserves only the prior published run.");

            string missingAccessId = await AccessFixtureAsync(true);
            var missingAccess = await CompleteAsync(missingAccessId, await DispatchAsync(
                "native_base_model_skims", new { command = "complete", sessionId = missingAccessId }));
            // With zone 1 lacking an access origin, the pairs that touch zone 1 are its 3 outgoing
            // plus 3 incoming minus the self pair, giving 5 unavailable pairs, and zone index 1 is
            // listed as unconnected.
            Check(missingAccess.Status.GetProperty("status").GetString() == "completed"
                    && missingAccess.Results[0].GetProperty("unavailablePairs")[0].GetInt64() == 5L
                    && missingAccess.Results[0].GetProperty("unconnectedZones")[0].GetInt32() == 1,
                "Null access origin remains unavailable.");
            await DispatchAsync("native_base_model_abort",
                new { sessionId = missingAccessId });

            // Cancellation releases a real owned numerical session.
            string cancelledId = await CompleteFixtureAsync();
            await DispatchAsync("native_base_model_skims",
                new { command = "complete", sessionId = cancelledId });
            await DispatchAsync("native_base_model_abort",
                new { sessionId = cancelledId });
            Check(!NativeBaseModelNumericsService.HasActiveOperations,
                "Cancellation joins and releases the owned computation.");
            // Any status query on the released session must fail; the job id value does not matter
            // here.
            await Rejects(() => DispatchAsync("native_base_model_status",
                new { sessionId = cancelledId, jobId = "old" }), "Released session remains usable.");
            var typedBegin = await MatrixStore.BeginAsync(path, project.Revision, Json(zones),
                Json(new[] { new { id = "typed" } }), CancellationToken.None, null);
            string typedRun = typedBegin;
            // The two cells differ only in the value 99, and the failing append must leave zero
            // rows for the run, so the earlier valid cell in the same block is not kept either.
            await Rejects(() => MatrixStore.AppendNativeDemandAsync(path, typedRun, new[]
            {
                new NativeDemandCell("typed", 0, 0, 1, "value"),
                new NativeDemandCell("typed", 0, 99, 1, "value")
            }, CancellationToken.None), "Typed append accepted invalid suffix.");
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(path, "project.sqlite") + ";Mode=ReadOnly"))
            {
                connection.Open();
                using var count = connection.CreateCommand();
                count.CommandText = "SELECT COUNT(*) FROM ms_matrix_rows WHERE run_id=$run";
                count.Parameters.AddWithValue("$run", typedRun);
                Check((long)count.ExecuteScalar()! == 0L, "Typed block failure rolls back its whole prefix.");
            }
            // Discards the unused typed run so that it does not remain in the project.
            await MatrixStore.AbortAsync(path, typedRun, CancellationToken.None);

            // Further suites share the same parent directory and run while the service is still
            // configured with a qualified browser version.
            await MatrixNativeOriginTests.RunAsync(parent);
            await TransitBaseModelSkimsTests.RunIntegrationAsync(parent);

            // Makes sure the parent directory exists before the report is written.
            Directory.CreateDirectory(parent);
            string auxPath = Path.Combine(parent, "native-base-model-tests.json");
            string auxText = System.Text.Json.JsonSerializer.Serialize(new
            {
                pass = true, checks, scope = "headless native staging/routing/demand/store integration; no live GUI"
            }, new JsonSerializerOptions { WriteIndented = true });
            // The report records the pass flag, the number of checks and a fixed scope string.
            await File.WriteAllTextAsync(auxPath, auxText);
            Console.WriteLine($"Native base-model numerical integration: {checks} checks PASS.");
        }
        finally
        {
            // Runs on success and on failure alike, so no session or job outlives the suite.
            await NativeBaseModelNumericsService.AbortAllAsync();
        }
    }

    /// <summary>
    /// Serializes any payload to a JsonElement with default options, so the anonymous property
    /// names go out exactly as written.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Converts the anonymous arguments to JSON and hands them to the service dispatcher, just as a
    /// client command would arrive.
    /// </summary>
    internal static Task<JsonElement> DispatchAsync(string command, object args)
        => NativeBaseModelNumericsService.DispatchAsync(command, Json(args));

    /// <summary>
    /// Demand payload for a purpose with three attractions and main-bound values. The central flag
    /// sets commitMatrices, and run is null for sensitivity runs that must not write to a matrix
    /// store.
    /// </summary>
    internal static object DemandBegin(string id, string? run, bool central)
        => new
            {
            skimSessionId = id,
            matrixStoreRunId = run,
            commitMatrices = central,
            computeAccessibility = true,
            actions = new[] { new { utilityLibraryId = "walk", before = 0.1, after = 0.0 } },
            purposes = new[] { new { id = "osm_work", scale = 1.0,
                dispersion = 0.1, computeAccessibility = true,
                attractions = new[] { 10.0, 20, 30 }, mainBound = new[] { 1.0, 2, 3 },
                Representation = "minimum_time" } }
        };
}

/*
 * Drives the transport-methods dispatcher end to end against a real project folder and counts each
 * passing assertion. RunAsync exports absolute worker paths as environment variables and snapshots
 * the project identity. It then sends each request through TransportMethodsService with that
 * identity attached. Freight examples are run, awaited and published. Tampered copies of their
 * stored files are fed to FreightMatrixPublication to check labelling, zero demand, unavailable
 * skims and rejection paths. Multimodal and transit runs, paging limits, cancellation and the
 * unchanged revision follow. IntegrationAsync exposes the same dispatcher as a line-per-request
 * JSON loop over standard input and output.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class TransportMethodsTests
{
    /// <summary>
    /// projectPath is both the project to inspect and the base against which relative inputPath
    /// values such as "request.json" and "multimodal.json" are sent; calendarWorker is optional and
    /// its variable is only set when given.
    /// </summary>
    internal static async Task RunAsync(string projectPath, string freightWorker, string transitWorker, string? calendarWorker = null)
    {
        // GetFullPath fixes each worker path against the current directory now, so workers started
        // later do not depend on where they are launched from.
        Environment.SetEnvironmentVariable("BRASARIX_FREIGHT_WORKER", Path.GetFullPath(freightWorker));
        Environment.SetEnvironmentVariable("BRASARIX_STATICTRANSIT_WORKER", Path.GetFullPath(transitWorker));
        if (calendarWorker is not null)
            Environment.SetEnvironmentVariable("BRASARIX_CALENDAR_WORKER", Path.GetFullPath(calendarWorker));
        // The id and revision captured here go into every dispatched request and are compared with
        // a fresh inspection at the end.
        var project = await BrasaRixProjectStore.InspectAsync(projectPath);
        int checks = 0;
        // checks is incremented before the test, so the first false assertion throws with its
        // message and aborts the whole run.
        void Ok(bool ok, string message) { checks++; if (!ok) throw new Exception(message); }
        // Identity keys are written after the caller's fields, so they overwrite any same-named
        // key; new { runId = "x" } becomes runId plus projectPath, expectedProjectId and
        // expectedRevision.
        JsonElement Arguments(object extra)
        {
            var obj = JsonSerializer.SerializeToNode(extra)!.AsObject();
            obj["projectPath"] = projectPath;
            obj["expectedProjectId"] = project.ProjectId;
            obj["expectedRevision"] = project.Revision;
            return JsonSerializer.SerializeToElement(obj);
        }
        // Operation names are prefixed here, so "job" is sent as the command
        // "transport_methods_job".
        Task<JsonElement> Dispatch(string op, object extra) => TransportMethodsService.DispatchAsync("transport_methods_" + op, Arguments(extra));
        // Polls at most 1200 times with 50 ms pauses, so it waits at least 60 seconds before
        // timing out. It returns the first status whose state is not "running", failed runs
        // included, so callers must still check "published".
        async Task<JsonElement> WaitAsync(string id)
        {
            for (int i = 0; i < 1200; i++)
            {
                var status = await Dispatch("job", new { runId = id });
                if (status.GetProperty("status").GetProperty("state").GetString() != "running") return status;
                await Task.Delay(50);
            }
            throw new TimeoutException();
        }
        // Only InvalidOperationException or InvalidDataException count as the expected rejection.
        // Any other exception propagates. An action that succeeds throws with the given name.
        async Task ExpectFailureAsync(Func<Task> action, string name)
        {
            try { await action(); }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException) { checks++; return; }
            throw new Exception(name);
        }
        var catalog = await Dispatch("catalog", new { });
        // Exactly three entries with these ids must report workerReady.
        Ok(catalog.GetProperty("methods").EnumerateArray().Where(m => m.GetProperty("id").GetString() is "freight" or "transit" or "multimodal")
            .Count(m => m.GetProperty("workerReady").GetBoolean()) == 3,
            "Freight and static transit/multimodal workers available");
        // Single throws unless the catalog lists exactly one multimodal method.
        var mmMethod = catalog.GetProperty("methods").EnumerateArray()
            .Single(m => m.GetProperty("id").GetString() == "multimodal");
        Ok(mmMethod.GetProperty("measurementContext").GetString() == "BrasaRix Calendar Multimodal",
            "Joint equilibrium belongs to Calendar");

        // Every example runs through the freight method; only the two feedback examples are
        // expected to support matrix publication.
        foreach (string example in new[] { "mrio-feedback", "urban-feedback", "routing", "osm-activities" })
        {
        var preview = await Dispatch("example", new { example });
        string input = preview.GetProperty("inputPath").GetString()!;
        // prepare reports the input's SHA-256. A start that names any other hash must be refused,
        // so start re-verifies the input rather than trusting the preview.
        var freightPreview = await Dispatch("prepare", new { method = "freight", inputPath = input });
        string hash = freightPreview.GetProperty("inputSha256").GetString()!;
        await ExpectFailureAsync(async () =>
            await Dispatch("start", new { method = "freight", inputPath = input, expectedInputSha256 = "changed" }),
            "Changed input accepted");
        var started = await Dispatch("start", new { method = "freight", inputPath = input, expectedInputSha256 = hash });
        string id = started.GetProperty("runId").GetString()!;
        var done = await WaitAsync(id);
        Ok(done.GetProperty("status").GetProperty("published").GetBoolean(), done.GetRawText());
        var result = await Dispatch("result", new { runId = id });
        Ok(result.GetProperty("value").GetProperty("schema").GetString() == "brasarix.freight-result/1",
            "Freight result protocol");
        // Cancelling an already finished run must leave its state "completed".
        var late = await Dispatch("cancel", new { runId = id });
        Ok(late.GetProperty("status").GetProperty("state").GetString() == "completed", "Late cancellation preserves publication");
        if (example is "mrio-feedback" or "urban-feedback")
        {
            var published = await Dispatch("publish_matrices", new { runId = id });
            string matrixId = published.GetProperty("matrixRunId").GetString()!;
            // A second publication of the same run must report alreadyPublished and return the
            // same matrix run id.
            var repeated = await Dispatch("publish_matrices", new { runId = id });
            Ok(repeated.GetProperty("alreadyPublished").GetBoolean()
                && repeated.GetProperty("matrixRunId").GetString() == matrixId, "Idempotent matrix publication");
            var catalogMatrix = await MatrixStore.CatalogAsync(projectPath);
            var matrix = catalogMatrix.Runs.Single(r => r.RunId == matrixId);
            var total = matrix.Layers.Single(l => l.Id == "total");
            // The "part-" layers must sum to the "total" layer within 1e-9.
            Ok(Math.Abs(matrix.Layers.Where(l => l.Id.StartsWith("part-")).Sum(l => l.Total) - total.Total) < 1e-9,
                "Components partition the total");
            // The stored result is read straight from
            // results/transport-methods/<runId>/result.json, bypassing the result operation.
            var raw = ResultBlob.ReadObject(Path.Combine(projectPath, "results", "transport-methods", id, "result.json"));
            var publishedAssigned = raw!["result"]!["feedback"]!["assignedDemand"]!.AsArray();
            Ok(Math.Abs(publishedAssigned.Sum(l => l!["vehicles"]!.GetValue<double>()) - total.Total) < 1e-9,
                "Exactly assigned vehicle ledger published");
            var window = await MatrixStore.WindowAsync(projectPath, matrixId, "total", 0, 128, 0, 128);
            // Row and column margins of the fetched window must each sum to the layer total.
            Ok(Math.Abs(window.RowMargins.Sum(m => m.Total) - total.Total) < 1e-9
                && Math.Abs(window.ColumnMargins.Sum(m => m.Total) - total.Total) < 1e-9,
                "Matrix Studio margins conserve vehicles");
            // Rows must keep the source zone order P, A, B, and the total keeps its
            // vehicles/weekday unit.
            Ok(window.Rows.Select(a => a.Id).SequenceEqual(new[] { "P", "A", "B" })
                && total.Unit == "vehicles/weekday", "Source axes and vehicle period preserved");
            Ok(matrix.Layers.Any(l => l.Id == "travelMinutes" && l.Unit == "minute")
                && matrix.Layers.Any(l => l.Id == "distanceKm" && l.Unit == "km"), "Assigned skim units preserved");

            var frozen = JsonNode.Parse(File.ReadAllText(Path.Combine(projectPath, "results", "transport-methods", id, "input.json")))!.AsObject();
            // The copy is marked not converged and given a contradictory demandAtReturnedCosts
            // value; publication must still use the assigned demand.
            var invalid = raw.DeepClone().AsObject();
            invalid["result"]!["feedback"]!["converged"] = false;
            // Published mappings are authoritative; a mutated diagnostic at the
            // returned cost cannot change the immutable DemandAtCosts records.
            invalid["result"]!["demandAtReturnedCosts"] = new JsonObject { ["total"] = 999999 };
            // A fresh 32-character "N" formatted GUID lets the catalog lookup below find exactly
            // this publication through report.transportMethods.studyRunId.
            string counterId = Guid.NewGuid().ToString("N");
            await FreightMatrixPublication.PublishAsync(project, counterId, hash, "test-result", frozen, invalid);
            var counterRun = (await MatrixStore.CatalogAsync(projectPath)).Runs.Single(r =>
                r.Report is { } rep && rep.TryGetProperty("transportMethods", out var tm)
                && tm.GetProperty("studyRunId").GetString() == counterId);
            // Every layer name must start with "Not converged" while the total stays equal to the
            // converged run's total.
            Ok(counterRun.Layers.All(l => l.Name.StartsWith("Not converged"))
                && Math.Abs(counterRun.Layers.Single(l => l.Id == "total").Total - total.Total) < 1e-9,
                "Nonconverged assigned state retained and visibly labelled");

            // Demand that every published cost proves disconnected remains an
            // observed legal state: published zeros and coordinates, not an error.
            var zeroInput = frozen.DeepClone().AsObject();
            // The operation drops the "-feedback" suffix, so "mrio-feedback" becomes "mrio" and
            // "urban-feedback" becomes "urban".
            zeroInput["operation"] = example.Replace("-feedback", "");
            if (example == "mrio-feedback")
            {
                // P maps to Z1 with weight 1 and to Z0 with weight 0; A maps to Z1 and B to Z2. Z0
                // carries nothing but must still appear as a target zone.
                zeroInput["mrio"]!["crosswalk"] = JsonSerializer.SerializeToNode(
                    new { P = new { Z1 = 1.0, Z0 = 0.0 }, A = new { Z1 = 1.0 }, B = new { Z2 = 1.0 } });
            }
            var zeroResult = raw.DeepClone().AsObject();
            // An empty vehicleLegs array replaces the whole result, so no demand is assigned.
            zeroResult["result"] = new JsonObject { ["vehicleLegs"] = new JsonArray() };
            string zeroId = Guid.NewGuid().ToString("N");
            await FreightMatrixPublication.PublishAsync(project, zeroId, hash, "zero-result", zeroInput, zeroResult);
            var zeroCatalog = await MatrixStore.CatalogAsync(projectPath);
            var zero = zeroCatalog.Runs.Single(r => r.Report is { } rep && rep.TryGetProperty("transportMethods", out var tm)
                && tm.GetProperty("studyRunId").GetString() == zeroId);
            var zeroWindow = await MatrixStore.WindowAsync(projectPath, zero.RunId, "total", 0, 128, 0, 128);
            // All three zones must survive, with every layer total and every window cell equal to
            // zero.
            Ok(zero.ZoneCount == 3 && zero.Layers.All(l => l.Total == 0)
                && zeroWindow.Cells.All(c => c.Value == 0), "Fixed all-zero demand retains complete axes and known zeros");
            if (example == "mrio-feedback")
                Ok(zeroWindow.Rows.Select(z => z.Id).SequenceEqual(new[] { "Z1", "Z0", "Z2" }),
                    "MRIO crosswalk retains unused target zones");

            var invalidLeg = raw.DeepClone().AsObject();
            // The first assigned leg gets an origin that no zone declares, which publication must
            // refuse.
            invalidLeg["result"]!["feedback"]!["assignedDemand"]![0]!["origin"] = "undeclared";
            await ExpectFailureAsync(async () =>
                await FreightMatrixPublication.PublishAsync(project, Guid.NewGuid().ToString("N"), hash, "invalid", frozen, invalidLeg),
                "Undeclared leg zone accepted");
            // Publishing again under the run id already published through the dispatcher must be
            // rejected.
            await ExpectFailureAsync(async () =>
                await FreightMatrixPublication.PublishAsync(project, id, hash, "altered-result", frozen, raw.AsObject()),
                "Changed result silently republished");
            var unavailable = raw.DeepClone().AsObject();
            // A non-finite travel time in the first skim cell must surface as status
            // "unavailable", not as a value.
            unavailable["result"]!["feedback"]!["supply"]!["skim"]!["travelMinutes"]![0]![0] = "Infinity";
            string unavailableId = Guid.NewGuid().ToString("N");
            await FreightMatrixPublication.PublishAsync(project, unavailableId, hash, "unavailable", frozen, unavailable);
            var unavailableRun = (await MatrixStore.CatalogAsync(projectPath)).Runs.Single(r => r.Report is { } rep && rep.TryGetProperty("transportMethods", out var tm)
                && tm.GetProperty("studyRunId").GetString() == unavailableId);
            var pair = await MatrixStore.WindowAsync(projectPath, unavailableRun.RunId, "travelMinutes", 0, 1, 0, 1);
            Ok(pair.Cells.Single().Status == "unavailable", "Unavailable skim is not a zero cost");

            // The manifest is given a revision one below the project's; the finally block restores
            // the original text so later examples see an unaltered run.
            string manifestPath = Path.Combine(projectPath, "results", "transport-methods", id, "manifest.json");
            string originalManifest = File.ReadAllText(manifestPath);
            var staleManifest = JsonNode.Parse(originalManifest)!;
            staleManifest["sourceRevision"] = project.Revision - 1;
            try
            {
                File.WriteAllText(manifestPath, staleManifest.ToJsonString());
                await ExpectFailureAsync(async () => await Dispatch("publish_matrices", new { runId = id }), "Stale source study published");
            }
            finally { File.WriteAllText(manifestPath, originalManifest); }

            string inputFile = Path.Combine(projectPath, "results", "transport-methods", id, "input.json");
            string originalInput = File.ReadAllText(inputFile);
            try
            {
                // Appending one space changes the frozen input's bytes, so publishing from it must
                // fail; the original text is restored afterwards.
                File.WriteAllText(inputFile, originalInput + " ");
                await ExpectFailureAsync(async () => await Dispatch("publish_matrices", new { runId = id }), "Altered frozen input published");
            }
            finally { File.WriteAllText(inputFile, originalInput); }
        }
        else
        {
            // For routing and osm-activities, publish_matrices must refuse to produce OD demand.
            await ExpectFailureAsync(async () => await Dispatch("publish_matrices", new { runId = id }),
                "Unsupported model published as freight OD demand");
        }
        }

        // The multimodal study runs only when multimodal.json exists in the project folder.
        string? movedProject = Path.Combine(projectPath, "multimodal.json");
        if (File.Exists(movedProject))
        {
            var preview = await Dispatch("prepare", new { method = "multimodal", inputPath = "multimodal.json" });
            var started = await Dispatch("start", new { method = "multimodal", inputPath = "multimodal.json",
                expectedInputSha256 = preview.GetProperty("inputSha256").GetString() });
            string id = started.GetProperty("runId").GetString()!;
            var done = await WaitAsync(id);
            Ok(done.GetProperty("status").GetProperty("published").GetBoolean(), "Calendar worker publishes joint equilibrium");
            var result = await Dispatch("result", new { runId = id });
            Ok(result.GetProperty("value").GetProperty("converged").GetBoolean(), "Moved equilibrium converges through native service");
            var raw = ResultBlob.ReadObject(Path.Combine(projectPath, "results", "transport-methods", id, "result.json"));
            // The stored result must match expected-multimodal.json exactly under
            // JsonNode.DeepEquals.
            var expectedObserved = JsonNode.Parse(File.ReadAllText(Path.Combine(projectPath, "expected-multimodal.json")))!;
            Ok(JsonNode.DeepEquals(raw, expectedObserved), "Worker and native publication preserve the complete numerical report");
        }

        var transitPreview = await Dispatch("prepare", new { method = "transit", inputPath = "request.json" });
        var transit = await Dispatch("start", new { method = "transit", inputPath = "request.json",
            expectedInputSha256 = transitPreview.GetProperty("inputSha256").GetString() });
        string transitId = transit.GetProperty("runId").GetString()!;
        var transitDone = await WaitAsync(transitId);
        Ok(transitDone.GetProperty("status").GetProperty("published").GetBoolean(), transitDone.GetRawText());
        // pointer, offset and limit request a slice of one vector in the result; exactly two
        // elements must come back.
        var page = await Dispatch("result", new { runId = transitId, pointer = "/assignment/passengersPerHour/0", offset = 0, limit = 2 });
        Ok(page.GetProperty("value").GetArrayLength() == 2, "Bounded vector page");
        // limit 501 must be refused.
        await ExpectFailureAsync(async () => await Dispatch("result", new { runId = transitId, limit = 501 }), "Unbounded result query");
        // A relative path that climbs out of the project must be refused at prepare.
        await ExpectFailureAsync(async () => await Dispatch("prepare", new { method = "transit", inputPath = "../outside.json" }), "Outside project input");
        var stale = JsonSerializer.SerializeToNode(Arguments(new { }))!.AsObject();
        // A revision one ahead of the real one must make even the catalog call fail.
        stale["expectedRevision"] = project.Revision + 1;
        await ExpectFailureAsync(async () => await TransportMethodsService.DispatchAsync("transport_methods_catalog", JsonSerializer.SerializeToElement(stale)), "Stale identity");

        // A second transit run reuses the earlier hash and is cancelled at once. "completed" is
        // also accepted because the run may finish before the cancel arrives.
        var cancelStarted = await Dispatch("start", new { method = "transit", inputPath = "request.json",
            expectedInputSha256 = transitPreview.GetProperty("inputSha256").GetString() });
        string cancelId = cancelStarted.GetProperty("runId").GetString()!;
        await Dispatch("cancel", new { runId = cancelId });
        var cancelStatus = await WaitAsync(cancelId);
        string cancelState = cancelStatus.GetProperty("status").GetProperty("state").GetString()!;
        Ok(cancelState is "cancelled" or "completed", "Cancellation reaches a terminal state");

        var afterProject = await BrasaRixProjectStore.InspectAsync(projectPath);
        // Running studies and publishing matrices must not change the project revision.
        Ok(afterProject.Revision == project.Revision, "Model revision unchanged by independent studies");
        Console.WriteLine($"PASS: {checks} transport-method semantic checks; native and standalone results persisted inside {projectPath}");
    }

    /// <summary>
    /// Reads requests until end of input, one JSON object per line with "command" and "arguments".
    /// Each request gets one reply line: { ok: true, value } or { ok: false, error }. Malformed
    /// lines and dispatcher failures both produce the error form, and the loop continues.
    /// </summary>
    internal static async Task IntegrationAsync()
    {
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                string command = document.RootElement.GetProperty("command").GetString()!;
                var arguments = document.RootElement.GetProperty("arguments");
                var value = await TransportMethodsService.DispatchAsync(command, arguments);
                Console.WriteLine(JsonSerializer.Serialize(new { ok = true, value }));
            }
            catch (Exception ex) { Console.WriteLine(JsonSerializer.Serialize(new { ok = false, error = ex.Message })); }
        }
    }
}

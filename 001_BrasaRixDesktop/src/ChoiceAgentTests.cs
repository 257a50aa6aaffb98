/*
 * Runs one end-to-end contract test of ChoiceAgentService through the same tool calls an agent
 * would make, and throws on the first failed check. It creates a throwaway study, imports and
 * configures an example source, and runs three analysis jobs. It then exports results, probes
 * stale-revision, path-traversal and cancellation handling, joins modelled supply from a nested
 * extension run, and can add a historical questionnaire case. All calls share one mutable `args`
 * object whose `studyId` and `revision` are refreshed after every write, so each write must be
 * adopted before the next one or it would present an old revision. On success it prints a JSON
 * summary with the check count and elapsed time.
 */
namespace BrasaRix.Desktop;

using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Agent-visible native contract test.</summary>
internal static class ChoiceAgentTests
{
    internal static async Task RunAsync(string parent, string example, string? questionnaireManifest = null)
    {
        // A fresh GUID-named folder per run, so repeated runs never reuse an earlier study's
        // revision or results.
        string root = Path.Combine(parent, "choice-agent-" + Guid.NewGuid().ToString("N"));
        JsonObject args = new()
        {
            ["studyPath"] = root,
            ["action"] = "create" };
        // One service instance serves every call and is disposed in the finally block, including
        // after a failed check.
        ChoiceAgentService service = new(AppContext.BaseDirectory);
        // Counts passed checks, including the two expected rejections, for the final summary.
        int checks = 0;
        void Check(bool value, string description)
        { if (!value) throw new InvalidOperationException(description); checks++; }
        // Every write returns a new revision, and later calls present it from `args`. The values
        // are cloned because a JsonNode can belong to only one parent.
        void Adopt(JsonObject result)
        { args["studyId"] = result["studyId"]!.DeepClone(); args["revision"] = result["revision"]!.DeepClone(); }
        // Starts a job, checks that a retry is idempotent, polls it to a terminal state and adopts
        // the published revision. It returns the final job status.
        async Task<JsonObject> RunOperation(string op, JsonNode? specification = null)
        {
            // The request is a clone so `operation`, `requestId` and `specification` never leak
            // into the shared `args`.
            JsonObject request = (JsonObject)args.DeepClone();
            request["operation"] = op;
            // A new request id per operation. The duplicate call below reuses this same id and
            // must map to the same job.
            request["requestId"] = Guid.NewGuid().ToString("N");
            if (specification is not null) request["specification"] = specification.DeepClone();
            JsonObject status = await service.CallAsync("choice_start", request).ConfigureAwait(false);
            JsonObject duplicate = await service.CallAsync("choice_start", request).ConfigureAwait(false);
            Check(status["jobId"]!.ToString() == duplicate["jobId"]!.ToString(), "Retry starts only one job.");
            JsonObject query = new() { ["studyPath"] = root, ["jobId"] = status["jobId"]!.DeepClone() };
            // Polls every 50 ms for at most five minutes. A job still running at the deadline
            // fails the next check because its status is not "completed".
            DateTime deadline = DateTime.UtcNow.AddMinutes(5);
            do { await Task.Delay(50).ConfigureAwait(false); status = await service.CallAsync("choice_job", query).ConfigureAwait(false); }
            while (status["status"]!.ToString() == "running" && DateTime.UtcNow < deadline);
            Check(status["status"]!.ToString() == "completed", op + " completed.");
            // Without this, the next write would send the pre-job revision and be treated as
            // stale.
            Adopt((JsonObject)status["result"]!);
            return status;
        }
        Stopwatch watch = Stopwatch.StartNew();
        try
        {
            // Create and list templates.
            JsonObject created = await service.CallAsync("choice_workspace", args).ConfigureAwait(false);
            Adopt(created);
            // A newly created study must report revision 0, which is also the value used later to
            // force a stale write.
            Check(created["revision"]!.GetValue<long>() == 0, "New study starts at zero.");
            JsonObject templates = await service.CallAsync("choice_templates", new()).ConfigureAwait(false);
            Check(templates["rp"] is JsonObject && templates["families"]!.AsArray().Count == 5,
                "Templates and all model families discoverable.");

            // Import and configure. Source path is consumed once; the source file is never changed.
            args["action"] = "import";
            ChoiceStudyDocument original = ChoiceStudyStore.Open(example);
            string originalPath = ChoiceStudyStore.Contained(example, original.SourceRelativePath);
            string originalHash = ChoiceStudyStore.Hash(originalPath);
            args["sourcePath"] = originalPath;
            Adopt(await service.CallAsync("choice_workspace", args).ConfigureAwait(false));
            // Later workspace calls reuse `args`, so a leftover `sourcePath` would travel with the
            // configure request.
            args.Remove("sourcePath");
            // Hashing before and after the import shows the import reads the file without writing
            // to it.
            Check(ChoiceStudyStore.Hash(originalPath) == originalHash, "Original source unchanged.");
            JsonObject sheets = await service.CallAsync("choice_inspect", args).ConfigureAwait(false);
            Check(sheets["sheets"]!.AsArray().Count > 0, "Native source inspection.");
            args["action"] = "configure";
            // Reuses the example study's own form, so the prepared cohort matches that example.
            args["form"] = original.Form.DeepClone();
            Adopt(await service.CallAsync("choice_workspace", args).ConfigureAwait(false));
            args.Remove("form"); args.Remove("action");
            JsonObject prepared = await service.CallAsync("choice_prepare", args).ConfigureAwait(false);
            // The example is expected to prepare exactly 180 records.
            Check(prepared["ok"]!.GetValue<bool>() && prepared["records"]!.GetValue<int>() == 180,
                "Common synthetic cohort ready.");

            // Three sequential analysis goals.
            await RunOperation("compare").ConfigureAwait(false);
            JsonObject compared = await service.CallAsync("choice_result", args).ConfigureAwait(false);
            // The serialized result must not contain a `respondentGroups` key anywhere, not just
            // omit it at the top level.
            Check(compared["report"] is JsonObject && !compared.ToJsonString().Contains("respondentGroups"),
                "Aggregate report only.");
            await RunOperation("design", templates["design"]).ConfigureAwait(false);
            JsonObject withDesign = await service.CallAsync("choice_result", args).ConfigureAwait(false);
            Check(withDesign["report"]!["tasks"]!.AsArray().Count == 16, "SP tasks saved.");
            await RunOperation("starting", templates["starting"]).ConfigureAwait(false);
            JsonObject all = await service.CallAsync("choice_results", args).ConfigureAwait(false);
            // Three completed operations (compare, design, starting) must leave three stored
            // results rather than one overwritten result.
            Check(all["results"]!.AsArray().Count == 3, "All historical reports retained.");

            // Local exports.
            foreach (string format in new[] { "html", "json", "specification" })
            {
                JsonObject exportArgs = (JsonObject)args.DeepClone();
                exportArgs["format"] = format;
                JsonObject exported = await service.CallAsync("choice_export", exportArgs).ConfigureAwait(false);
                // The returned export path is resolved against the study root with `Contained`,
                // and the file must exist there.
                Check(File.Exists(ChoiceStudyStore.Contained(root, exported["path"]!.GetValue<string>())), "Local " + format + " export.");
            }

            // Stale revision is rejected atomically, and path traversal is rejected without output.
            JsonObject stale = (JsonObject)args.DeepClone();
            // Revision 0 is long out of date by now, so this configure must be refused with
            // InvalidDataException.
            stale["revision"] = 0;
            stale["action"] = "configure";
            stale["form"] = original.Form.DeepClone();
            // The "accepted" exception is not an InvalidDataException, so it escapes the catch and
            // fails the test. Only the expected rejection counts as a pass.
            try { await service.CallAsync("choice_workspace", stale).ConfigureAwait(false); throw new Exception("Stale write accepted."); }
            catch (InvalidDataException) { checks++; }
            JsonObject traversal = (JsonObject)args.DeepClone();
            // A result path that climbs out of the study folder must be refused before anything is
            // read or written.
            traversal["resultPath"] = "../outside.json";
            try { await service.CallAsync("choice_result", traversal).ConfigureAwait(false); throw new Exception("Path traversal accepted."); }
            catch (InvalidDataException) { checks++; }

            // Cancel, not advance; the study revision remains the last completed result.
            JsonObject cancelStart = (JsonObject)args.DeepClone();
            cancelStart["operation"] = "compare";
            // A fixed request id, distinct from the GUIDs used by RunOperation, so this start
            // cannot be matched to an earlier job.
            cancelStart["requestId"] = "cancel-fixture";
            JsonObject cancelJob = await service.CallAsync("choice_start", cancelStart).ConfigureAwait(false);
            JsonObject cancelArgs = new() { ["studyPath"] = root, ["jobId"] = cancelJob["jobId"]!.DeepClone() };
            // Cancellation is requested right after the start. The loop then waits until the job
            // leaves "running".
            await service.CallAsync("choice_cancel", cancelArgs).ConfigureAwait(false);
            do { await Task.Delay(50).ConfigureAwait(false); cancelJob = await service.CallAsync("choice_job", cancelArgs).ConfigureAwait(false); }
            while (cancelJob["status"]!.ToString() == "running");
            Check(cancelJob["status"]!.ToString() == "cancelled", "Cancellation is terminal.");
            // The on-disk revision must still equal the last adopted one, so the cancelled job
            // published nothing.
            Check(ChoiceStudyStore.Open(root).Revision == args["revision"]!.GetValue<long>(),
                "Cancelled job did not publish.");

            // Native RP/SP design and starting-destination model through the authoring runner.
            string fixture = Path.Combine(root, "integration-fixtures");
            Directory.CreateDirectory(fixture);
            // The nested run writes `supply-project` and `supply-interviews.csv` into this folder,
            // and the supply steps below depend on both. It must therefore run first.
            await ChoiceExtensionTests.RunAsync(fixture, new ChoiceAuthoringRunner(AppContext.BaseDirectory))
                .ConfigureAwait(false);

            // Published supply catalogue, followed by a derived source.
            string supplyProject = Path.Combine(fixture, "supply-project");
            JsonObject supplyArgs = (JsonObject)args.DeepClone();
            supplyArgs["projectPath"] = supplyProject;
            JsonObject supplyCatalog = await service.CallAsync("choice_supply_catalog", supplyArgs).ConfigureAwait(false);
            Check(supplyCatalog["ok"]!.GetValue<bool>(), "Published supply catalog accessible.");
            MatrixStoreCatalog storeCatalog = await MatrixStore.CatalogAsync(supplyProject,
                CancellationToken.None).ConfigureAwait(false);
            // `Single` throws unless the project holds exactly one matrix run, which the nested
            // run creates.
            string run = storeCatalog.Runs.Single().RunId;
            args["action"] = "import";
            args["sourcePath"] = Path.Combine(fixture, "supply-interviews.csv");
            JsonObject importedSource = await service.CallAsync("choice_workspace", args).ConfigureAwait(false);
            Adopt(importedSource); args.Remove("sourcePath");
            // A long-layout form with `Mode` as the alternative column matches the interview CSV
            // written by the nested run.
            ChoiceForm supplyForm = new() { Layout = "long", Alternative = "Mode" };
            args["action"] = "configure";
            args["form"] = JsonSerializer.SerializeToNode(supplyForm);
            Adopt(await service.CallAsync("choice_workspace", args).ConfigureAwait(false));
            args.Remove("action"); args.Remove("form");
            JsonObject supplyRequest = new()
            {
                ["projectPath"] = supplyProject,
                ["projectId"] = supplyCatalog["projectId"]!.DeepClone(),
                ["revision"] = supplyCatalog["revision"]!.DeepClone(),
                ["runId"] = run,
                ["originColumn"] = "Origin",
                ["destinationColumn"] = "Destination",
                ["scenario"] = "base",
                ["period"] = "AM",
                ["bindings"] = JsonSerializer.SerializeToNode(new[]
                {
                    new ChoiceSupplyBinding
                    {
                        // Interview rows whose Mode is "car" take the `time` layer. Factor 1/60
                        // turns the stored seconds into minutes in column ModelTime.
                        SourceValue = "car",
                        Layer = "time",
                        Column = "ModelTime",
                        TargetUnit = "min/one-way",
                        Factor = 1d / 60 }
                })
            };
            // The whole supply request is passed as the operation's specification.
            await RunOperation("supply", supplyRequest).ConfigureAwait(false);
            ChoiceStudyDocument withSupply = ChoiceStudyStore.Open(root);
            // After the supply job, the study's source must point under `sources/modelled-`, and
            // the form must carry a `Supply` object.
            Check(withSupply.Form["Supply"] is JsonObject && withSupply.SourceRelativePath.StartsWith("sources/modelled-"),
                "Derived source and provenance persisted.");
            JsonObject persisted = await service.CallAsync("choice_workspace", new()
            {
                ["studyPath"] = root,
                ["action"] = "open"
            }).ConfigureAwait(false);
            // "a,unknown,car" is a raw row of the interview CSV, and the reopened workspace must
            // not echo row-level data.
            Check(!persisted.ToJsonString().Contains("a,unknown,car", StringComparison.Ordinal), "Joined source rows stay local.");

            // This optional stage uses only the first case listed in the manifest.
            if (questionnaireManifest is not null)
            {
                JsonNode selection = JsonNode.Parse(File.ReadAllText(questionnaireManifest))!;
                JsonNode selected = selection["cases"]![0]!;
                args["action"] = "import";
                args["sourcePath"] = Path.Combine(selection["root"]!.ToString(),
                    selected["folder"]!.ToString(), selected["filename"]!.ToString());
                JsonObject importedHistorical = await service.CallAsync("choice_workspace", args).ConfigureAwait(false);
                Adopt(importedHistorical); args.Remove("sourcePath");
                ChoiceStudyDocument historicalDocument = ChoiceStudyStore.Open(root);
                ChoiceForm historical = JsonSerializer.Deserialize<ChoiceForm>(historicalDocument.Form)!;
                // Site and year come from the manifest case and overwrite whatever the import
                // inferred.
                historical.Site = selected["site"]!.ToString(); historical.Year = selected["year"]!.ToString();
                Check(historical.Survey is not null, "Historical workbook recognized on import.");
                args["action"] = "configure";
                args["form"] = JsonSerializer.SerializeToNode(historical);
                Adopt(await service.CallAsync("choice_workspace", args).ConfigureAwait(false));
                args.Remove("action"); args.Remove("form");
                await RunOperation("questionnaire").ConfigureAwait(false);
                JsonObject historicalReport = await service.CallAsync("choice_result", args).ConfigureAwait(false);
                Check(historicalReport["report"]!["contractVersion"]!.ToString()
                    == "brasarix.mobility-examples-audit.v1",
                    "Historical aggregate report through agent.");
            }

            // Sends a JSON-RPC `tools/list` request straight to the MCP handler, without any
            // transport.
            JsonNode tools = await ChoiceMcpServer.HandleAsync(service, (JsonObject)JsonNode.Parse(
                "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}")!).ConfigureAwait(false);
            Check(tools["result"]!["tools"]!.AsArray().Count == 11, "All eleven MCP tools discoverable.");

            Console.WriteLine(JsonSerializer.Serialize(new
            {
                ok = true,
                checks,
                elapsedSeconds = watch.Elapsed.TotalSeconds,
                studyPath = root,
                sourceUnchanged = ChoiceStudyStore.Hash(originalPath) == originalHash
            }));
        }
        finally { service.Dispose(); }
    }
}

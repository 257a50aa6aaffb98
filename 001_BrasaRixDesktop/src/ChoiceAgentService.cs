/*
 * Handles named choice-study tool calls, each with a JSON argument object, against a study folder
 * given by the caller and a worker runner built from the installation path. Every tool except the
 * template one first validates the study root, and most then check the caller's study id and
 * revision against the stored study. Short actions run inline and return a study summary or a
 * worker reply. "choice_start" launches a background job kept in a shared dictionary under a lock,
 * which callers later poll or cancel by job id. The job calls the worker, then re-checks the
 * revision under the lock before it saves the outcome.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Workbench;

namespace BrasaRix.Desktop;

internal sealed class ChoiceAgentService : IDisposable
{
    /// <summary>
    /// Used to build the runner, and by Root to refuse any study folder at or below the
    /// installation.
    /// </summary>
    private string installationPath;
    private readonly ChoiceAuthoringRunner runner;
    /// <summary>
    /// Guards the jobs dictionary and each job's State and Result. Workspace writes and the commit
    /// of background results also hold it, so they cannot interleave.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by the upper-cased root, a colon and the caller's requestId. A repeated start with the
    /// same request id therefore finds the existing job, while lookups by job id scan the values.
    /// </summary>
    private readonly Dictionary<string, Job> jobs = [];
    public ChoiceAgentService(string installation)
    {
        installationPath = installation;
        runner = new ChoiceAuthoringRunner(installationPath);
    }

    /// <summary>
    /// The study must have a recorded source, and the file's current hash must still equal the
    /// saved hash, so the worker never reads a file that changed after import. Format is the
    /// extension without its dot: "data.csv" gives "csv".
    /// </summary>
    internal static JsonObject SourceRequest(string root, ChoiceStudyDocument saved, string operation)
    {
        if (saved.SourceRelativePath is null || saved.SourceSha256 is null) throw new InvalidDataException("source_required");
        var source = ChoiceStudyStore.Contained(root, saved.SourceRelativePath);
        if (ChoiceStudyStore.Hash(source) != saved.SourceSha256) throw new InvalidDataException("source_changed");
        return new JsonObject { ["operation"] = operation, ["sourceFileSha256"] = saved.SourceSha256,
            ["source"] = new JsonObject { ["path"] = source, ["relativePath"] = saved.SourceRelativePath, ["format"] = Path.GetExtension(source)[1..]} };
    }

    /// <summary>
    /// Returns the string value only when it is present and non-empty, otherwise throws with the
    /// key plus "_required", for example "jobId_required".
    /// </summary>
    private static string Required(JsonObject a, string key) => a[key]?.GetValue<string>() is { Length: > 0 } value
        ? value : throw new InvalidDataException(key + "_required");
    /// <summary>
    /// Requires an absolute path and normalises it without a trailing separator, so the same folder
    /// always yields the same root text. The Contained call on study.json is made only for its
    /// checks; its result is discarded.
    /// </summary>
    private string Root(JsonObject a)
    {
        var root = Required(a, "studyPath");
        if (!Path.IsPathFullyQualified(root)) throw new InvalidDataException("absolute_study_path_required");
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var installation = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installationPath));
        // The separator suffix stops a sibling folder from matching. With the installation at
        // C:\App, the root C:\App2 passes, while C:\App\data is refused.
        if (root.Equals(installation, StringComparison.OrdinalIgnoreCase) ||
            root.StartsWith(installation + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("installation_is_not_study_storage");
        ChoiceStudyStore.Contained(root, "study.json");
        return root;
    }
    /// <summary>
    /// Optimistic concurrency: the caller must echo the id and revision from its last study reply.
    /// A missing revision reads as null and never matches, so the caller must reopen.
    /// </summary>
    private static ChoiceStudyDocument Guard(string root, JsonObject a)
    {
        var saved = ChoiceStudyStore.Open(root);
        if (a["studyId"]?.ToString() != saved.Id || a["revision"]?.GetValue<long>() != saved.Revision)
            throw new InvalidDataException("study_revision_changed_reopen");
        return saved;
    }
    /// <summary>
    /// Allows only one running job per study root. Each shown caller holds gate while calling it.
    /// </summary>
    private void Idle(string root)
    {
        if (jobs.Values.Any(j => j.Root.Equals(root, StringComparison.OrdinalIgnoreCase) && j.State == "running"))
            throw new InvalidDataException("study_job_running");
    }
    /// <summary>
    /// The reply shape for workspace actions and completed jobs. The form is deep-cloned so the
    /// reply shares no nodes with the document.
    /// </summary>
    private static JsonObject Document(ChoiceStudyDocument d) => new() { ["ok"] = true, ["studyId"] = d.Id,
        ["revision"] = d.Revision, ["name"] = d.Name, ["form"] = d.Form.DeepClone(), ["sourcePath"] = d.SourceRelativePath,
        ["sourceSha256"] = d.SourceSha256, ["resultPath"] = d.ResultRelativePath };
    /// <summary>
    /// A worker reply counts as success only when "ok" is true. The worker's error text is passed
    /// through, or "worker_rejected" when it gives none.
    /// </summary>
    private static void Check(JsonObject reply)
    {
        if (reply["ok"]?.GetValue<bool>() != true) throw new InvalidDataException(reply["error"]?.ToString() ?? "worker_rejected");
    }
    /// <summary>
    /// Runs on the thread pool, so the synchronous file work and the blocking inspection during
    /// import stay off the caller's thread.
    /// </summary>
    internal Task<JsonObject> CallAsync(string tool, JsonObject a) => Task.Run(() => CallCoreAsync(tool, a));
    private async Task<JsonObject> CallCoreAsync(string tool, JsonObject a)
    {
        // Needs no study. It returns defaults for the form, the worker's template, a sample
        // design, starting values and the model family names.
        if (tool == "choice_templates")
        {
            var defaults = new JsonObject { ["ok"] = true, ["form"] = JsonSerializer.SerializeToNode(new ChoiceForm()) };
            var rp = await runner.RunAsync(new JsonObject { ["operation"] = "rp_template" });
            defaults["rp"] = rp["template"]?.DeepClone();
            defaults["design"] = JsonNode.Parse("""{"alternatives":["car","transit","cycle"],"tasks":8,"blocks":2,"seed":2026,"attributes":[{"name":"time","unit":"min","scale":60,"levels":[10,20,40],"prior":0,"direction":"negative"},{"name":"cost","unit":"EUR","scale":10,"levels":[0,3,6],"prior":0,"direction":"negative"}]}""");
            defaults["starting"] = JsonNode.Parse("""{"target":"destination","betaPerMinute":0.04,"alternatives":[{"code":"centre","timeMinutes":15,"attraction":200,"constant":0,"available":true},{"code":"north","timeMinutes":30,"attraction":100,"constant":0,"available":true}]}""");
            defaults["families"] = new JsonArray("conditional_logit", "nested_logit", "mixed_logit", "random_forest", "gradient_boosting");
            return defaults;
        }
        var root = Root(a);
        if (tool is "choice_job" or "choice_cancel")
            lock (gate)
            {
                // A job must match both the id and the root, so one study cannot read or cancel
                // another's jobs. Cancel only signals the token; the state changes once the work
                // observes it.
                var job = jobs.Values.SingleOrDefault(j => j.Id == Required(a, "jobId") && j.Root.Equals(root, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("job_not_found");
                if (tool == "choice_cancel" && job.State == "running") job.Cancellation.Cancel();
                return Status(job);
            }
        if (tool == "choice_start") lock (gate)
        {
            var key = root.ToUpperInvariant() + ":" + Required(a, "requestId");
            var request = a.ToJsonString();
            if (jobs.TryGetValue(key, out var known))
            {
                // The stored and new requests are compared as serialized text, so the same id with
                // any different JSON, even reordered properties, is rejected.
                if (known.Request != request) throw new InvalidDataException("request_id_conflict");
                return Status(known);
            }
            var guarded = Guard(root, a); Idle(root);
            // Counts every job held by this instance, finished or not, because this class only
            // adds to the dictionary.
            if (jobs.Count >= 100) throw new InvalidDataException("application_job_limit_restart");
            string operation = Required(a, "operation");
            if (operation is not ("compare" or "questionnaire" or "design" or "starting" or "supply"))
                throw new InvalidDataException("unsupported_operation");
            var job = new Job { Root = root, Request = request };
            jobs.Add(key, job);
            // The job works on a deep copy, so later edits to the caller's object cannot change
            // what it runs or re-checks.
            var frozen = a.DeepClone().AsObject();
            // Work is never awaited here. Callers learn the outcome only through Status.
            job.Work = Task.Run(async () =>
            {
                try
                {
                    var derived = await ExecuteAsync(root, guarded, frozen, job.Cancellation.Token);
                    lock (gate)
                    {
                        // A cancel that arrives after the worker finished but before this commit
                        // still discards the result.
                        job.Cancellation.Token.ThrowIfCancellationRequested();
                        // Re-validates with the frozen arguments. If the study was saved
                        // meanwhile, the revision differs and the throw marks the job failed with
                        // nothing saved.
                        var current = Guard(root, frozen);
                        if (operation == "supply")
                        {
                            // A supply job makes the derived CSV the study's source, re-hashing it
                            // from disk, stores its provenance and inspection, and resets Sheet to
                            // empty.
                            var path = derived["derivedSource"].GetValue<string>();
                            var form = JsonSerializer.Deserialize<ChoiceForm>(current.Form) ?? new ChoiceForm();
                            form.Supply = derived["provenance"].DeepClone().AsObject(); form.Sheet = "";
                            form.Inspection = derived["sheets"].DeepClone().AsArray();
                            current = ChoiceStudyStore.Save(root, current with
                            {
                                SourceRelativePath = path, SourceSha256 = ChoiceStudyStore.Hash(ChoiceStudyStore.Contained(root, path)),
                                Form = JsonSerializer.SerializeToNode(form)!.AsObject()
                            });
                        }
                        else current = ChoiceStudyStore.SaveResult(root, current, derived);
                        job.Result = Document(current); job.State = "completed";
                    }
                }
                catch (OperationCanceledException) { lock (gate) job.State = "cancelled"; }
                catch (Exception)
                {
                    // Every other failure, whether a worker rejection, a revision change or a
                    // parse error, gets one generic message; exception details are not returned.
                    lock (gate)
                    {
                        job.State = "failed";
                        job.Result = new JsonObject
                        {
                            ["ok"] = false,
                            ["error"] = "analysis_rejected_or_study_changed",
                            ["guidance"] = "Reopen the study; review source, mapping, specification and availability. No result was selected."
                        };
                    }
                }
            });
            return Status(job);
        }
        if (tool == "choice_workspace") lock (gate)
        {
            switch (Required(a, "action"))
            {
                // Create and open need no revision, but create is refused while a job runs for
                // this root.
                case "create": Idle(root); return Document(ChoiceStudyStore.Create(root));
                case "open": return Document(ChoiceStudyStore.Open(root));
            }
            // Configure and import need the current revision and no running job.
            var saved = Guard(root, a); Idle(root);
            if (Required(a, "action") == "configure")
            {
                var form = a["form"]?.Deserialize<ChoiceForm>() ?? throw new InvalidDataException("form_required");
                return Document(ChoiceStudyStore.Save(root, saved with { Name = form.Name,
                    Form = JsonSerializer.SerializeToNode(form)!.AsObject() }));
            }
            if (Required(a, "action") == "import")
            {
                // Clears the result path because results belong to the old source. The inspection
                // runs synchronously while gate is held, and the study is saved only after Check
                // accepts it.
                var (path, hash) = ChoiceStudyStore.Import(root, Required(a, "sourcePath"));
                var candidate = saved with { SourceRelativePath = path, SourceSha256 = hash, ResultRelativePath = null };
                var inspection = runner.RunAsync(SourceRequest(root, candidate, "inspect")).GetAwaiter().GetResult();
                Check(inspection);
                var form = JsonSerializer.Deserialize<ChoiceForm>(saved.Form) ?? new ChoiceForm();
                form.Inspection = inspection["sheets"].DeepClone().AsArray();
                form.Survey = inspection["survey"]?.DeepClone().AsObject();
                return Document(ChoiceStudyStore.Save(root, candidate with
                { Form = JsonSerializer.SerializeToNode(form)!.AsObject() }));
            }
            throw new InvalidDataException("unsupported_workspace_action");
        }
        // The remaining tools need the current revision but do not wait for running jobs.
        var doc = Guard(root, a);
        if (tool == "choice_inspect") return await runner.RunAsync(SourceRequest(root, doc, "inspect"));
        if (tool == "choice_prepare")
        {
            var form = JsonSerializer.Deserialize<ChoiceForm>(doc.Form) ?? new ChoiceForm();
            return await runner.RunAsync(ChoiceStudioRequests.AnalysisRequest(root, doc, form, false));
        }
        if (tool == "choice_supply_catalog")
        {
            // Reads only the project's identity and matrix catalog; the study is not changed.
            string project = Required(a, "projectPath");
            var identity = await BrasaRixProjectStore.InspectAsync(project);
            return new JsonObject { ["ok"] = true, ["projectId"] = identity.ProjectId, ["revision"] = identity.Revision,
                ["catalog"] = JsonSerializer.SerializeToNode(await MatrixStore.CatalogAsync(project)) };
        }
        if (tool == "choice_results")
        {
            var directory = ChoiceStudyStore.Contained(root, "results");
            var results = new JsonArray();
            // Files are taken in reverse name order, at most 100, using each artifact's stored
            // revision and report fields.
            if (Directory.Exists(directory)) foreach (var path in Directory.EnumerateFiles(directory, "*.json").OrderDescending().Take(100))
            {
                string id = "results/" + Path.GetFileName(path);
                var value = ChoiceStudyStore.ReadResult(root, id);
                results.Add(new JsonObject { ["path"] = id, ["studyRevision"] = value["studyRevision"]?.DeepClone(),
                    ["contractVersion"] = value["report"]?["contractVersion"]?.DeepClone(), ["kind"] = value["report"]?["kind"]?.DeepClone() });
            }
            return new JsonObject { ["ok"] = true, ["results"] = results, ["limit"] = 100 };
        }
        if (tool is "choice_result" or "choice_export")
        {
            // An explicit resultPath wins; otherwise the study's current result is used.
            var path = a["resultPath"]?.GetValue<string>() ?? doc.ResultRelativePath ?? throw new InvalidDataException("result_required");
            var artifact = ChoiceStudyStore.ReadResult(root, path);
            // Refuses an artifact whose recorded study id differs from the open study.
            if (artifact["studyId"]?.ToString() != doc.Id) throw new InvalidDataException("result_study_mismatch");
            if (tool == "choice_result") return new JsonObject { ["ok"] = true, ["report"] = artifact["report"].DeepClone(),
                ["sourceStudyRevision"] = artifact["studyRevision"].DeepClone(), ["currentRevision"] = doc.Revision };
            string format = Required(a, "format");
            if (format is not ("html" or "json" or "specification")) throw new InvalidDataException("unsupported_export_format");
            // A fresh random name means an export never overwrites an earlier one.
            string relative = "exports/" + Guid.NewGuid().ToString("N") + (format == "html" ? ".html" : ".json");
            // Specification export falls back to the artifact's form when the report has no
            // specification.
            string text = format switch { "html" => ChoiceStudioRequests.ExportHtml(artifact),
                "specification" => (artifact["report"]?["specification"] ?? artifact["form"]).ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                _ => artifact["report"].ToJsonString(new JsonSerializerOptions { WriteIndented = true })};
            Directory.CreateDirectory(ChoiceStudyStore.Contained(root, "exports"));
            File.WriteAllText(ChoiceStudyStore.Contained(root, relative), text);
            // The hash is computed from the file as written.
            return new JsonObject { ["ok"] = true, ["path"] = relative,
                ["sha256"] = ChoiceStudyStore.Hash(ChoiceStudyStore.Contained(root, relative)) };
        }
        throw new InvalidDataException("unknown_choice_tool");
    }

    /// <summary>
    /// Called only under gate. The result is cloned so callers cannot alter the stored one.
    /// </summary>
    private static JsonObject Status(Job j) => new() { ["ok"] = true, ["jobId"] = j.Id, ["status"] = j.State,
        ["cancellationRequested"] = j.Cancellation.IsCancellationRequested, ["result"] = j.Result?.DeepClone() };

    /// <summary>
    /// Runs outside gate and builds a worker request for the operation. Only supply does more than
    /// one worker call.
    /// </summary>
    private async Task<JsonObject> ExecuteAsync(string root, ChoiceStudyDocument doc, JsonObject a, CancellationToken token)
    {
        string operation = Required(a, "operation");
        var form = JsonSerializer.Deserialize<ChoiceForm>(doc.Form) ?? new ChoiceForm();
        JsonObject request;
        if (operation is "design" or "starting")
            request = new JsonObject { ["operation"] = operation, ["specification"] = a["specification"].DeepClone() };
        else if (operation == "compare")
            request = ChoiceStudioRequests.AnalysisRequest(root, doc, form, true);
        else
        {
            request = SourceRequest(root, doc, operation == "supply" ? "supply_keys" : "questionnaire");
            // int.Parse throws on a non-numeric Year, which ends the job as failed.
            if (operation == "questionnaire") { request["site"] = form.Site; request["year"] = int.Parse(form.Year); }
        }
        if (operation != "supply")
        {
            var reply = await runner.RunAsync(request, token); Check(reply); return reply;
        }
        // Supply checks the project identity against the specification, then asks the worker for
        // origin-destination pairs. It reads modelled values for them, joins those into the
        // interview data, writes the result as a new source and inspects it.
        var supply = a["specification"].AsObject();
        string project = Required(supply, "projectPath");
        var identity = await BrasaRixProjectStore.InspectAsync(project, token);
        if (identity.ProjectId != Required(supply, "projectId") || identity.Revision != supply["revision"].GetValue<long>())
            throw new InvalidDataException("supply_revision_changed");
        request["sheet"] = form.Sheet; request["originColumn"] = Required(supply, "originColumn");
        request["destinationColumn"] = Required(supply, "destinationColumn");
        if (form.Layout == "long") request["alternativeColumn"] = form.Alternative;
        var keys = await runner.RunAsync(request, token); Check(keys);
        var snapshot = await ChoiceSupplySource.ReadAsync(project, Required(supply, "runId"),
            keys["pairs"].AsArray(), JsonSerializer.Deserialize<List<ChoiceSupplyBinding>>(supply["bindings"]),
            Required(supply, "scenario"), Required(supply, "period"), token);
        // Confirms the snapshot came from the same project revision validated above.
        if (snapshot["readRevision"].GetValue<long>() != identity.Revision) throw new InvalidDataException("supply_revision_changed");
        request["operation"] = "supply_join"; request["snapshot"] = snapshot;
        var joined = await runner.RunAsync(request, token); Check(joined);
        // Checked before any file is written, so a cancelled job leaves no derived source behind.
        token.ThrowIfCancellationRequested();
        string relative = "sources/modelled-" + Guid.NewGuid().ToString("N") + ".csv";
        string target = ChoiceStudyStore.Contained(root, relative);
        File.WriteAllText(target, joined["csv"].GetValue<string>());
        var provenance = joined["provenance"].DeepClone().AsObject();
        // Links the derived file to the interview source it was built from.
        provenance["interviewSourceSha256"] = doc.SourceSha256;
        File.WriteAllText(target + ".provenance.json", provenance.ToJsonString());
        // Inspects the derived file with its freshly computed hash, so the hash check in
        // SourceRequest passes.
        var derived = await runner.RunAsync(SourceRequest(root, doc with
        { SourceRelativePath = relative, SourceSha256 = ChoiceStudyStore.Hash(target) }, "inspect"), token); Check(derived);
        return new JsonObject { ["derivedSource"] = relative, ["provenance"] = provenance, ["sheets"] = derived["sheets"].DeepClone() };
    }

    /// <summary>
    /// Only signals cancellation to running jobs; it does not wait for their work to end.
    /// </summary>
    public void Dispose()
    {
        lock (gate) foreach (var job in jobs.Values) if (job.State == "running") job.Cancellation.Cancel();
    }

    /// <summary>
    /// Fields are read and changed under gate. Id is random and separate from the request key.
    /// </summary>
    private sealed class Job
    {
        internal string Id = Guid.NewGuid().ToString("N"), Root = "", State = "running", Request = "";
        internal CancellationTokenSource Cancellation = new(); internal Task? Work;
        internal JsonObject? Result;
    }
}

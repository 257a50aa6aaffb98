/*
 * Takes a GTFS feed from import to a published transit study. A feed is copied into its own folder
 * under the project, inspected and then prepared by an external Node script, and the prepared
 * result is saved as a JSON study under scenarios/transit-simulation. The project id and revision
 * are captured at inspection in Feed_GPT and checked again before preparing, before writing and
 * just before publishing, so any change to the project in between aborts the run.
 * NativeRequest_GPT separately builds a request from a saved plan, checking its patterns, access,
 * walks, demand and segment times against one another.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BrasaRix.Desktop;

internal static class TransitPreparation_GPT
{
    /// <summary>
    /// Hours take one to three digits, so times past midnight are valid: "25:30:15" gives 25*3600 +
    /// 30*60 + 15 = 91815. Hours have no upper cap beyond 999.
    /// </summary>
    internal static int Seconds_GPT(string value)
    {
        if (!Regex.IsMatch(value, @"^\d{1,3}:\d{2}:\d{2}$")) throw new InvalidDataException("Indica gli orari come HH:mm:ss, anche oltre le 24:00.");
        int[] parts = value.Split(':').Select(int.Parse).ToArray();
        if (parts[1] > 59 || parts[2] > 59) throw new InvalidDataException("Minuti e secondi devono essere inferiori a 60.");
        return parts[0] * 3600 + parts[1] * 60 + parts[2];
    }
    /// <summary>
    /// A comma is turned into a dot before an invariant-culture parse, so "2,5" reads as 2.5. NaN
    /// and infinities are rejected. With zero set, 0 is accepted; otherwise the value must be
    /// strictly positive. The label begins the error message.
    /// </summary>
    internal static double Number_GPT(string text, string label, bool zero = false)
    {
        if (!double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value) || (zero ? value < 0 : value <= 0)) throw new InvalidDataException(label + ": indica un valore " + (zero ? "non negativo." : "positivo."));
        return value;
    }
    internal static async Task<TransitPreparation_GPT.Feed_GPT> InspectFeed_GPT(string project, string file, CancellationToken token = default)
    {
        // Every inspection gets a fresh GUID-named folder, so repeated imports never share or
        // overwrite a feed.zip.
        BrasaRixProjectIdentity identity = await BrasaRixProjectStore.InspectAsync(project); string folder = TransitSimulationService_GPT.Contained_GPT(identity.ProjectDirectory, Path.Combine("scenarios", "transit-preparation", Guid.NewGuid().ToString("N"))); Directory.CreateDirectory(folder);
        // The size is checked before any bytes are copied, and CreateNew makes the copy fail
        // rather than replace an existing file.
        using (FileStream source = new(file, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (source.Length > 256L * 1024 * 1024) throw new InvalidDataException("Il feed supera il limite di importazione di 256 MB."); using FileStream target = new(Path.Combine(folder, "feed.zip"), FileMode.CreateNew, FileAccess.Write); await source.CopyToAsync(target, token); }
        // Inspection receives only the copied zip path. Its response becomes the feed's Catalog,
        // which PrepareFeed_GPT later reads for sourceSha256.
        JsonObject request = new() { ["gtfsZip"] = Path.Combine(folder, "feed.zip") }; JsonObject response = await Node_GPT(folder, request, "inspect", token);
        return new TransitPreparation_GPT.Feed_GPT(folder, identity.ProjectId, identity.Revision, response);
    }
    /// <summary>
    /// With no saved model, the other overload sends the project's infrastructure network inline.
    /// </summary>
    internal static Task<string> PrepareFeed_GPT(string project, TransitPreparation_GPT.Feed_GPT feed, JsonObject config, CancellationToken token = default) => PrepareFeed_GPT(project, feed, config, token, null);
    internal static async Task<string> PrepareFeed_GPT(string project, TransitPreparation_GPT.Feed_GPT feed, JsonObject config, CancellationToken token, JsonObject? savedModel)
    {
        // A Feed_GPT captured at an older revision, or for another project, is refused here.
        BrasaRixProjectIdentity identity = await BrasaRixProjectStore.InspectAsync(project); if (identity.ProjectId != feed.ProjectId || identity.Revision != feed.Revision) throw new InvalidOperationException("Il progetto è cambiato: rileggi la fonte prima di preparare lo studio.");
        string folder = TransitSimulationService_GPT.Contained_GPT(identity.ProjectDirectory, feed.Folder);
        // The config is cloned so the caller's object stays unchanged. The zip path and expected
        // hash are set from the inspected feed, and any caller-supplied infrastructure keys are
        // dropped so only this method supplies them.
        JsonObject request = config.DeepClone().AsObject(); request["gtfsZip"] = Path.Combine(folder, "feed.zip"); request["expectedSourceSha256"] = feed.Catalog["sourceSha256"]!.DeepClone(); request.Remove("savedInfrastructureSupport");
        request.Remove("infrastructureNetwork");
        if (savedModel == null) request["infrastructureNetwork"] = TransitInfrastructureProjection.ReadNetwork(identity);
        // When a saved model is given, the config file is written by AutomaticTransitPayload
        // instead of the default writer, with the request, model and source hash.
        JsonObject response = await Node_GPT(folder, request, "prepare", token, savedModel == null ? null : (@file, cancellation) => AutomaticTransitPayload.WriteSupportAsync(identity, savedModel, request, feed.Catalog["sourceSha256"]!.ToString(), @file, cancellation));
        TransitInfrastructureArtifact.NormalizePrepared(identity, folder, response);
        // The response must contain a provenance object. These fields are stamped after
        // normalization, and the source artifact is stored relative to the project directory.
        response["provenance"]!["projectId"] = identity.ProjectId; response["provenance"]!["sourceRevision"] = identity.Revision; response["provenance"]!["sourceArtifact"] = Path.GetRelativePath(identity.ProjectDirectory, Path.Combine(folder, "feed.zip"));
        return await Save_GPT(identity, response, token);
    }
    /// <summary>
    /// Publishes a study atomically. The JSON goes to a .pending file, the identity is re-read, and
    /// only then is it moved to its final GUID name without overwrite. The finally block deletes a
    /// leftover .pending on any failure. The returned path is relative to the project directory.
    /// </summary>
    internal static async Task<string> Save_GPT(BrasaRixProjectIdentity expected, JsonObject request, CancellationToken token = default, bool compact = false)
    {
        token.ThrowIfCancellationRequested(); BrasaRixProjectIdentity fresh = await BrasaRixProjectStore.InspectAsync(expected.ProjectDirectory);
        if (fresh.ProjectId != expected.ProjectId || fresh.Revision != expected.Revision) throw new InvalidOperationException("Il progetto è cambiato durante la preparazione: studio non pubblicato.");
        // A schedule-mode request that names no assignment, schedule or continuation method
        // defaults to simple-deterministic with one iteration. An existing controls object keeps
        // its other keys; a controls value that is not an object is replaced.
        if (request["model"]?["mode"]?.ToString() == "schedule" && request["assignmentMethod"] == null && request["scheduleMethod"] == null && request["policyContinuation"] == null)
        {
            request["assignmentMethod"] = "simple-deterministic";
            JsonObject controls = request["controls"] as JsonObject ?? (JsonObject)(request["controls"] = new JsonObject());
            controls["maximumIterations"] = 1;
        }
        // Freezing and validation run after the defaults are filled in, so the validators see the
        // final request.
        TransitInfrastructureProjection.FreezeNative(fresh, request);
        await TransitInfrastructureArtifact.ValidateAsync(fresh, request);
        TransitSimulationService_GPT.ValidateBoundary_GPT(fresh, request);
        string folder = TransitSimulationService_GPT.Contained_GPT(fresh.ProjectDirectory, "scenarios/transit-simulation"); Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json"), pending = file + ".pending";
        try
        {
            // Compact output copies the shared options and only turns off indentation.
            using (FileStream stream = new(pending, FileMode.CreateNew, FileAccess.Write)) await JsonSerializer.SerializeAsync(stream, request, compact ? new JsonSerializerOptions(TransportMethodsService.Options) { WriteIndented = false } : TransportMethodsService.Options, token);
            BrasaRixProjectIdentity current = await BrasaRixProjectStore.InspectAsync(expected.ProjectDirectory);
            if (current.ProjectId != expected.ProjectId || current.Revision != expected.Revision) throw new InvalidOperationException("Il progetto è cambiato: studio non pubblicato.");
            token.ThrowIfCancellationRequested(); File.Move(pending, file, false);
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
        return Path.GetRelativePath(fresh.ProjectDirectory, file);
    }
    internal static async Task<JsonObject> Node_GPT(string folder, JsonObject input, string operation, CancellationToken token, Func<string, CancellationToken, Task>? writeRequest = null)
    {
        // The BRASARIX_TRANSIT_NODE environment variable overrides the bundled node.exe.
        string node = Environment.GetEnvironmentVariable("BRASARIX_TRANSIT_NODE") ?? Path.Combine(AppContext.BaseDirectory, "NodeRuntime", "node.exe"), script = Path.Combine(AppContext.BaseDirectory, "TransitPreparation_GPT", "prepare_GPT.cjs");
        // A globally installed/private root may be outside the application
        // directory. Fail before creating sensitive temporary files rather
        // than handing Node a relative script path from the bridge's cwd.
        if (!Path.IsPathFullyQualified(node) || !File.Exists(node)) throw new FileNotFoundException("Il runtime di importazione GTFS non è presente nell’installazione.");
        // The GUID stem names every per-call file (config, output, runtime script and logs), so
        // calls sharing one feed folder, such as inspect then prepare, never collide.
        string stem = Guid.NewGuid().ToString("N"), config = Path.Combine(folder, stem + ".config.json");
        if (writeRequest == null) await NodeJsonPayload.WriteAsync(config, input, token);
        else await writeRequest(config, token);
        // Defaults to 300 seconds. A present value must be an integer, and zero or negative values
        // are rejected.
        int timeout = input["nativePreparationTimeoutSeconds"]?.GetValue<int>() ?? 300;
        if (timeout < 1) throw new InvalidDataException("A positive transit preparation timeout is required.");
        ProcessStartInfo start = new(node) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each path as one argument, so spaces need no manual quoting. The
        // script receives the script path, the config path, the output path and the operation, in
        // that order.
        foreach (string argument in new[] { script, config, Path.Combine(folder, stem + ".json"), operation }) start.ArgumentList.Add(argument);
        // The child inherits this process's environment except this variable.
        start.Environment.Remove("BRASARIX_TRANSIT_CITY");
        string root = Path.Combine(Path.GetDirectoryName(script)!, "EvteRiaRoot", "TransportModel", "ImportTransit.js"), runtime = Path.Combine(folder, stem + ".transit-runtime.js");
        // The import module beside the script is passed through GtfsImportResponse.ComposeTransit.
        // A per-call copy is written, and its path reaches the child through an environment
        // variable.
        await File.WriteAllTextAsync(runtime, GtfsImportResponse.ComposeTransit(await File.ReadAllTextAsync(root, token)), token);
        start.Environment["BRASARIX_TRANSIT_IMPORT_SCRIPT"] = runtime;
        using Process process = Process.Start(start) ?? throw new IOException("Impossibile avviare l’importazione GTFS.");
        // Both streams are read before waiting, so a child that fills a pipe buffer cannot stall
        // the wait.
        Task<string> output = process.StandardOutput.ReadToEndAsync(),
                     error = process.StandardError.ReadToEndAsync();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source fires on either caller cancellation or the timeout. The catch below
        // tells them apart by checking the caller's token.
        deadline.CancelAfter(TimeSpan.FromSeconds(timeout));
        try
        {
            try { await process.WaitForExitAsync(deadline.Token); }
            catch (OperationCanceledException cancelled)
            {
                // The whole process tree is killed, then waited for without a token, so the
                // streams close and the log tasks below can complete.
                if (!process.HasExited) process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None);
                // Caller cancellation surfaces as the original OperationCanceledException; only
                // the deadline becomes a TimeoutException.
                if (token.IsCancellationRequested) throw;
                throw new TimeoutException($"GTFS {operation} exceeded its configured {timeout}-second budget. See retained process logs.", cancelled);
            }
        }
        finally
        {
            // Logs are written in the finally block, so they are kept after timeouts and failures
            // too.
            string logs = Path.Combine(folder, stem + ".stdout.log");
            await File.WriteAllTextAsync(logs, await output);
            logs = Path.Combine(folder, stem + ".stderr.log");
            await File.WriteAllTextAsync(logs, await error);
        }
        string text = await error;
        // On a non-zero exit, stderr becomes the error message, cut to its last 4000 characters.
        if (process.ExitCode != 0) throw new InvalidDataException(text.Length <= 4000 ? text : text[^4000..]);
        return TransitSimulationService_GPT.Read_GPT(Path.Combine(folder, stem + ".json"));
    }
    /// <summary>
    /// The dispatcher's JsonElement result is re-parsed into a mutable JsonObject.
    /// </summary>
    internal static async Task<JsonObject> Designs_GPT(string project) => JsonNode.Parse((await TransitDesignService.DispatchAsync("transit_design_catalog", JsonSerializer.SerializeToElement(new
        {
            projectPath = project
        }))).GetRawText())!.AsObject();
    internal static async Task<JsonObject> Design_GPT(string project, string version)
    {
        JsonElement value = await TransitDesignService.DispatchAsync("transit_design_load", JsonSerializer.SerializeToElement(new
        {
            projectPath = project,
            versionId = version
        }));
        // A plan flagged stale relative to the current project revision is refused.
        if (value.GetProperty("stale").GetBoolean()) throw new InvalidOperationException("Il piano appartiene a una revisione precedente: aggiorna prima il piano.");
        return JsonNode.Parse(value.GetProperty("document").GetRawText())!.AsObject();
    }
    internal static JsonObject NativeRequest_GPT(BrasaRixProjectIdentity project, JsonObject document, string period, JsonArray times, JsonArray demand, double alight, string qualification, JsonArray? access = null, JsonArray? walks = null)
    {
        if (document["projectId"]?.GetValue<string>() != project.ProjectId || document["sourceRevision"]?.GetValue<long>() != project.Revision) throw new InvalidDataException("Il piano non appartiene alla revisione corrente.");
        // A pattern is active when its frequency for the period is above zero. Each pattern must
        // carry a frequency for that period.
        JsonNode[] patterns = document["plan"]!["patterns"]!.AsArray().Where(p => p!["frequencies"]![period]!.GetValue<double>() > 0).ToArray()!;
        // Every active pattern must be in reviewed status, not just some of them.
        if (patterns.Length == 0 || patterns.Any(p => p["engineeringStatus"]!.GetValue<string>() != "reviewed")) throw new InvalidDataException("Seleziona una fascia con percorsi attivi e verificati tecnicamente.");
        HashSet<string> stopIds = [.. patterns.SelectMany(p => p["stopIds"]!.AsArray().Select(s => s!.GetValue<string>())).Distinct()];
        // Without explicit access, each active stop becomes its own zone with zero access and
        // egress seconds.
        JsonArray accessEntries = (access?.DeepClone().AsArray()) ?? JsonSerializer.SerializeToNode(stopIds.Select(s => new { zone = s, stop = s, accessSeconds = 0, egressSeconds = 0 }))!.AsArray();
        // Each access entry needs a non-blank zone, an active stop and non-negative seconds, and
        // no zone–stop pair may repeat.
        if (accessEntries.Count == 0 || accessEntries.Any(a => string.IsNullOrWhiteSpace(a!["zone"]?.GetValue<string>()) || !stopIds.Contains(a["stop"]!.GetValue<string>()) || a["accessSeconds"]!.GetValue<int>() < 0 || a["egressSeconds"]!.GetValue<int>() < 0) || accessEntries.Select(a => (a!["zone"]!.GetValue<string>(), a["stop"]!.GetValue<string>())).Distinct().Count() != accessEntries.Count) throw new InvalidDataException("Accessi zona–fermata duplicati, non validi o fuori dal servizio attivo.");
        // Demand endpoints are zone names, not stop ids.
        HashSet<string> endpoints = [.. accessEntries.Select(a => a!["zone"]!.GetValue<string>())];
        JsonArray walkEntries = walks ?? new JsonArray();
        if (walkEntries.Any(w => !stopIds.Contains(w!["from"]!.GetValue<string>()) || !stopIds.Contains(w["to"]!.GetValue<string>()) || w["from"]!.GetValue<string>() == w["to"]!.GetValue<string>() || w["seconds"]!.GetValue<int>() <= 0)) throw new InvalidDataException("Percorsi pedonali non validi o fuori dal servizio attivo.");
        if (demand.Count == 0 || demand.Any(d => !endpoints.Contains(d!["origin"]!.GetValue<string>()) || !endpoints.Contains(d["destination"]!.GetValue<string>()) || !double.IsFinite(d["passengersPerHour"]!.GetValue<double>()) || d["passengersPerHour"]!.GetValue<double>() <= 0)) throw new InvalidDataException("La domanda deve collegare estremi accessibili con passeggeri/ora positivi.");
        // Together with the exactly-one check below, equal counts make times and active patterns
        // match one to one.
        if (times.Count != patterns.Length) throw new InvalidDataException("Servono i tempi di tutti i percorsi attivi.");
        foreach (JsonNode pattern in patterns)
        {
            JsonNode?[] selected = [.. times.Where(t => t!["patternId"]!.GetValue<string>() == pattern["id"]!.GetValue<string>())];
            if (selected.Length != 1) throw new InvalidDataException("Tempi duplicati o mancanti per un percorso.");
            JsonNode time = selected[0]!;
            double[] segments = [.. time["segmentSeconds"]!.AsArray().Select(s => s!.GetValue<double>())];
            // A pattern with 4 stops needs 3 finite, non-negative segment times, plus non-blank
            // evidence.
            if (segments.Length != pattern["stopIds"]!.AsArray().Count - 1 || segments.Any(s => !double.IsFinite(s) || s < 0) || string.IsNullOrWhiteSpace(time["evidence"]?.GetValue<string>())) throw new InvalidDataException("Controlla tempi dei tratti ed evidenza.");
            JsonNode? runningMinutes = pattern["runningMinutes"];
            // The tolerance is relative. For 20 running minutes (1200 s) the sum may differ by
            // 0.0012 s; below one second the tolerance floors at 1e-6 s.
            if (runningMinutes != null && Math.Abs(segments.Sum() - runningMinutes.GetValue<double>() * 60) > 1e-6 * Math.Max(1, runningMinutes.GetValue<double>() * 60)) throw new InvalidDataException("La somma dei tempi deve coincidere con i minuti salvati nel piano, comprese le soste.");
        }
        // Walks are rebuilt with only from, to and seconds. The demand-scope text records whether
        // access was explicit.
        return new JsonObject { ["nativeSource"] = new JsonObject { ["projectPath"] = project.ProjectDirectory, ["expectedProjectId"] = project.ProjectId, ["expectedRevision"] = project.Revision, ["versionId"] = document["versionId"]!.DeepClone(), ["periodId"] = period, ["waitingAssumption"] = "exponential", ["times"] = times.DeepClone(), ["access"] = accessEntries, ["walks"] = JsonSerializer.SerializeToNode(walkEntries.Select(w => new { from = w!["from"]!.GetValue<string>(), to = w["to"]!.GetValue<string>(), seconds = w["seconds"]!.GetValue<int>() })), ["alightSeconds"] = alight }, ["demand"] = demand.DeepClone(), ["provenance"] = new JsonObject { ["qualification"] = qualification, ["demandScope"] = access == null ? "Stop-to-stop demand with zero access/egress." : "Zone demand with explicit access/egress seconds.", ["walkingLinks"] = walkEntries.Count } };
    }
    /// <summary>
    /// Ties an inspected feed folder and its catalog to the project id and revision seen at
    /// inspection.
    /// </summary>
    internal sealed record Feed_GPT(string Folder, string ProjectId, long Revision, JsonObject Catalog);
}

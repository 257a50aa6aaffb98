/*
 * Loads saved calibration reports from a chosen project folder, or imports one aggregate JSON
 * result, and reduces either to a bounded, whitelisted JSON shape. Asking for the catalog inspects
 * the project, records its id and revision in a guard, lists the reports and issues a fresh source
 * token. A report read must echo that token, and it checks the project revision both before and
 * after the read, so a change in between raises an error instead of returning data. Read and
 * imported results both pass through Wrap and ProjectAnalysis, which copy only named fields, clip
 * strings and cap collection sizes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;
internal sealed class InterviewReportSession(string projectPath)
{
    /// <summary>
    /// Current project folder; when null the catalog is empty and reads fail in CheckRevisionAsync.
    /// </summary>
    private string? folder = projectPath;
    /// <summary>
    /// Token returned with each catalog; report reads must send it back, so a read against an older
    /// catalog is refused.
    /// </summary>
    private string token = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Project id and revision captured by the last catalog; null blocks every report read.
    /// </summary>
    private BehaviouralProjectGuard? guard;
    internal async Task<System.Text.Json.JsonElement> SelectFolderAsync(string path)
    {
        var previous = folder; folder = Path.GetFullPath(path);
        // On any failure the previous folder comes back and the guard is cleared, so reads stay
        // refused until a catalog succeeds again.
        try { return await CatalogAsync(); } catch { folder = previous; guard = null; throw; }
    }
    internal async Task<System.Text.Json.JsonElement> DispatchAsync(string command, System.Text.Json.JsonElement args)
    {
        if (command == "report_catalog") return await CatalogAsync();
        if (command != "report_read") throw new InvalidDataException("Unknown interview report command.");
        // The token only changes when CatalogAsync succeeds, so a client holding a token from an
        // earlier catalog must refresh first.
        if (guard is null || !args.TryGetProperty("sourceToken", out var suppliedToken) || suppliedToken.GetString() != token) throw new InvalidOperationException("The report source changed; refresh its catalog.");
        // Checked before the read so a stale guard is never used, and again after it so a project
        // changed during the read is not reported as current.
        await CheckRevisionAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var read = await BehaviouralAnalysisService.ReadSavedCalibrationReportAsync(guard, args.GetProperty("resultPath").GetString(), timeout.Token);
        var result = RequireSuccess(read);
        await CheckRevisionAsync();
        // Only the inner result, project and creation date are kept, and Wrap filters the result
        // again.
        return Wrap(result.GetProperty("result"), result.GetProperty("reportProject"), result.GetProperty("createdAt"), "project_catalog");
    }
    private async Task CheckRevisionAsync()
    {
        if (folder is null) throw new InvalidOperationException("Select a BrasaRix project containing calibration results");
        var current = await BrasaRixProjectStore.InspectAsync(folder);
        // A missing guard gives the same error as a changed project, so CatalogAsync must have run
        // first.
        if (guard is null || current.ProjectId != guard.ProjectId || current.Revision != guard.Revision) throw new InvalidOperationException("The project changed; refresh the report catalog.");
    }
    private async Task<System.Text.Json.JsonElement> CatalogAsync()
    {
        // With no folder, the current token is returned with an empty list, and no guard is set.
        if (folder is null) return System.Text.Json.JsonSerializer.SerializeToElement(new { sourceToken = token, project = (object?)null, reports = System.Array.Empty<object>(), available = true });
        var identity = await BrasaRixProjectStore.InspectAsync(folder);
        // The guard is replaced before listing, so the listing call and later checks compare
        // against this inspection.
        guard = new BehaviouralProjectGuard(identity.ProjectId, identity.Revision, folder);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var result = RequireSuccess(await BehaviouralAnalysisService.ListSavedCalibrationReportsAsync(guard, timeout.Token));
        // The token rotates only after the revision is confirmed unchanged, which makes every
        // earlier token invalid.
        await CheckRevisionAsync(); token = Guid.NewGuid().ToString("N");
        return System.Text.Json.JsonSerializer.SerializeToElement(new { sourceToken = token, project = result.GetProperty("project"), reports = result.GetProperty("reports") });
    }
    internal async Task<System.Text.Json.JsonElement> ImportAsync(string path)
    {
        var file = new FileInfo(path);
        // 8_388_608 bytes is 8 MiB; empty files and reparse points such as symbolic links are
        // rejected before opening.
        if (file.Length is <= 0 or > 8_388_608 || (file.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Select a non-empty aggregate JSON result under 8 MiB.");
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked again on the opened handle, since the file can change between the
        // FileInfo check and the open.
        if (stream.Length > 8_388_608) throw new InvalidDataException("The result exceeds 8 MiB.");
        // Depth is capped at 32 so a deeply nested document fails during parsing.
        using var document = await System.Text.Json.JsonDocument.ParseAsync(stream,new System.Text.Json.JsonDocumentOptions{MaxDepth=32});
        // A report envelope with the matching contract is unwrapped to its analysis; any other
        // root is treated as the analysis itself and validated by ProjectAnalysis.
        var root=document.RootElement;var analysis=root.TryGetProperty("contractVersion",out var contract)&&contract.GetString()=="brasarix.behavioural-report.v1"?root.GetProperty("analysis"):root;
        // Absent project or createdAt become default elements, which Wrap turns into an empty
        // object and null.
        return Wrap(analysis,root.TryGetProperty("project",out var project)?project:default,root.TryGetProperty("createdAt",out var date)?date:default,"imported_aggregate_result");
    }
    /// <summary>
    /// stale starts false and loadedAt is stamped in UTC; createdAt is kept only when it is a JSON
    /// string.
    /// </summary>
    private static System.Text.Json.JsonElement Wrap(System.Text.Json.JsonElement analysis,System.Text.Json.JsonElement project,System.Text.Json.JsonElement date,string source)=>System.Text.Json.JsonSerializer.SerializeToElement(new{analysis=(object)ProjectAnalysis(analysis),source,project=(object)Scalars(project,"id","revision"),createdAt=date.ValueKind==System.Text.Json.JsonValueKind.String?date.GetString():null,loadedAt=DateTimeOffset.UtcNow,stale=false});
    private static System.Text.Json.JsonElement RequireSuccess(System.Text.Json.JsonElement result)
    {
        // A missing or false "ok" throws; a non-boolean "ok" also throws, from GetBoolean.
        if(!result.TryGetProperty("ok",out var ok)||!ok.GetBoolean())throw new InvalidDataException("The calibration catalog/result could not be read safely. Verify the selected project and result format.");
        return result;
    }
    internal static JsonObject ProjectAnalysis(System.Text.Json.JsonElement input)
    {
        // Only three operations and three statuses are accepted; anything else, including a
        // non-object input, is rejected before any field is copied.
        if(input.ValueKind!=System.Text.Json.JsonValueKind.Object||!input.TryGetProperty("contractVersion",out var c)||c.GetString()!="brasarix.behavioural.v1"||!input.TryGetProperty("operation",out var op)||op.GetString() is not("calibrate-mode-choice-interviews" or "calibrate-category-index" or "calibrate-origin-constrained-gravity")||!input.TryGetProperty("calibrationStatus",out var status)||status.GetString() is not("completed" or "completed_with_warnings" or "rejected"))throw new InvalidDataException("This is not a supported aggregate calibration result. Import interviews through the data-mapping workflow first.");
        var o=Scalars(input,"contractVersion","operation","calibrationStatus");
        var q=Child(input,"quality");
        var qo=Scalars(q,"records","completeRecords","rowsSilentlyDropped","samplingWeights","categoryCells","odCells","origins","destinations","observedTrips");
        // issueCounts appears only when present as an object, while evidenceOriginCounts is always
        // added, empty if absent.
        if(Child(q,"issueCounts").ValueKind==System.Text.Json.JsonValueKind.Object)qo["issueCounts"]=Counts(Child(q,"issueCounts"));
        qo["evidenceOriginCounts"]=Counts(Child(q,"evidenceOriginCounts"));
        qo["chosenCounts"]=Rows(q,"chosenCounts","code","count");
        qo["availabilityCounts"]=Rows(q,"availabilityCounts","code","available","unavailable","unknown");
        qo["attributeOriginCounts"]=Rows(q,"attributeOriginCounts","name","observed","network","site","assumed");
        o["quality"]=qo;
        // Each distribution keeps summary scalars plus its bins as lower, upper and count rows.
        var distributions=new JsonArray();foreach(var item in Array(Child(input,"descriptive"),"distributions")){var distribution=Scalars(item,"name","unit","population","count","missing","mean","median");distribution["bins"]=Rows(item,"bins","lower","upper","count");distributions.Add(distribution);}
        o["descriptive"]=new JsonObject{["distributions"]=distributions};
        var validation=Child(input,"validation");var v=Scalars(validation,"training","comparison","accuracy","log_loss","meanAbsoluteError","rootMeanSquaredError","observedTrips","predictedTrips","trainingTrips","holdoutTrips","holdoutLogLoss","rootMeanSquaredShareError","observedMeanImpedance","predictedMeanImpedance","optimizerEvaluations","converged");v["by_alternative"]=Rows(validation,"by_alternative","code","observed","predicted","recall","precision");v["diagnostics"]=Scalars(Child(validation,"diagnostics"),"engine","converged","hessian_condition_number","iterations");o["validation"]=v;
        // A rejected calibration may lack a model; any other status needs a model object with a
        // modelId.
        var model=Child(input,"model");if((status.GetString()!="rejected")&&(model.ValueKind!=System.Text.Json.JsonValueKind.Object||!model.TryGetProperty("modelId",out _)))throw new InvalidDataException("A completed calibration result must include its model artifact.");
        var m=Scalars(model,"modelId","family","target","beta","betaStandardError","inputFingerprint","transferValidated","licensedReuseEligible","policyValidated","splitSeed","splitRule");m["betaApproximate95"]=Interval(model,"betaApproximate95");
        var spec=Child(model,"specification");var s=Scalars(spec,"id","tripUnit","exposureUnit","impedanceUnit","constraint","friction","referenceAlternative");s["alternatives"]=Rows(spec,"alternatives","code","label");s["attributes"]=Rows(spec,"attributes","name","unit","scale","expectedDirection");m["specification"]=s;
        var coefficients=new JsonArray();foreach(var coefficient in Array(model,"coefficients")){var item=Scalars(coefficient,"name","value","bootstrapStandardError","expectedDirection","matchesExpectedDirection");item["bootstrapPercentile95"]=Interval(coefficient,"bootstrapPercentile95");coefficients.Add(item);}m["coefficients"]=coefficients;
        // Only the first 12 category names of a cell are kept, each copied as a scalar.
        var cells=new JsonArray();foreach(var cell in Array(model,"cells")){var item=Scalars(cell,"rate","trainingObservations","holdoutObservations");var categories=Child(cell,"categories");item["categories"]=categories.ValueKind==System.Text.Json.JsonValueKind.Object?Scalars(categories,categories.EnumerateObject().Take(12).Select(x=>x.Name).ToArray()):new JsonObject();item["bootstrapPercentile95"]=Interval(cell,"bootstrapPercentile95");cells.Add(item);}m["cells"]=cells;o["model"]=m;
        o["uncertainty"]=Scalars(Child(input,"uncertainty"),"method","attempts","successful","exploratory","approximate","intervalsAvailable","standardErrorAvailable");
        // Non-string items are skipped and each text is clipped to 512 characters.
        foreach(var collection in new[]{"limitations","validationProtocol","directionWarnings"}){var text=new JsonArray();foreach(var item in Array(input,collection))if(item.ValueKind==System.Text.Json.JsonValueKind.String)text.Add(Clip(item.GetString()));o[collection]=text;}
        return o;
    }
    /// <summary>
    /// A 600-character string becomes its first 512 characters plus an ellipsis, 513 in all; null
    /// becomes empty.
    /// </summary>
    private static string Clip(string? value)=>(value?.Length??0)>512?value![..512]+"…":value??string.Empty;
    /// <summary>
    /// Returns a default (Undefined) element when the value is not an object or lacks the name, so
    /// lookups can chain through missing parts.
    /// </summary>
    private static System.Text.Json.JsonElement Child(System.Text.Json.JsonElement value,string name)=>value.ValueKind==System.Text.Json.JsonValueKind.Object&&value.TryGetProperty(name,out var child)?child:default;
    /// <summary>
    /// A missing or non-array child yields nothing, but an array of 201 or more items throws
    /// instead of being cut short.
    /// </summary>
    private static IEnumerable<System.Text.Json.JsonElement> Array(System.Text.Json.JsonElement value,string name){var child=Child(value,name);if(child.ValueKind!=System.Text.Json.JsonValueKind.Array)return Enumerable.Empty<System.Text.Json.JsonElement>();if(child.GetArrayLength()>200)throw new InvalidDataException("An aggregate result collection exceeds the 200-item report limit.");return child.EnumerateArray();}
    /// <summary>
    /// Only strings, finite numbers and booleans are copied; nulls, objects, arrays and absent
    /// names are left out, and keys and strings are clipped.
    /// </summary>
    private static JsonObject Scalars(System.Text.Json.JsonElement value,params string[] names){var o=new JsonObject();foreach(var name in names){var item=Child(value,name);if(item.ValueKind==System.Text.Json.JsonValueKind.String)o[Clip(name)]=Clip(item.GetString());else if(item.ValueKind==System.Text.Json.JsonValueKind.Number&&item.TryGetDouble(out var number)&&double.IsFinite(number))o[Clip(name)]=number;else if(item.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)o[Clip(name)]=item.GetBoolean();}return o;}
    /// <summary>
    /// Keeps at most the first 64 properties, and only non-negative integer values:
    /// {"a":3,"b":-1,"c":2.5} becomes {"a":3}.
    /// </summary>
    private static JsonObject Counts(System.Text.Json.JsonElement value){var o=new JsonObject();if(value.ValueKind==System.Text.Json.JsonValueKind.Object)foreach(var item in value.EnumerateObject().Take(64))if(item.Value.TryGetInt64(out var number)&&number>=0)o[Clip(item.Name)]=number;return o;}
    /// <summary>
    /// Each array item becomes an object of the listed scalar fields, within the 200-item limit of
    /// Array.
    /// </summary>
    private static JsonArray Rows(System.Text.Json.JsonElement value,string name,params string[] fields){var rows=new JsonArray();foreach(var item in Array(value,name))rows.Add(Scalars(item,fields));return rows;}
    /// <summary>
    /// Needs exactly two finite numbers with low not above high: [0.1,0.2] is kept, while [0.2,0.1]
    /// or a three-item array gives null.
    /// </summary>
    private static JsonArray? Interval(System.Text.Json.JsonElement value,string name){var child=Child(value,name);return child.ValueKind==System.Text.Json.JsonValueKind.Array&&child.GetArrayLength()==2&&child[0].TryGetDouble(out var low)&&child[1].TryGetDouble(out var high)&&double.IsFinite(low)&&double.IsFinite(high)&&low<=high?new JsonArray(low,high):null;}
}

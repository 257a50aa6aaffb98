/*
 * Backs a folder-based parking study: it checks that a folder holds a parking module, reads and
 * saves the study JSON, and routes JSON operation requests arriving at DispatchAsync. Saves use a
 * hash of the study as an optimistic concurrency token, hold a lock file while writing, and write
 * through temp files. Project import goes catalog, then preview, then import, and the import step
 * must match the previewed hash. Evaluate and optimize start background jobs kept in an in-memory
 * dictionary, with at most one running job per folder. Finished jobs are written as run files
 * under parking-runs, which Read lists and which the job operation can read back.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;

namespace BrasaRix.Desktop;

internal static class ParkingLabService
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names. Hash serializes with these options too,
    /// so changing them changes every stored hash and breaks expectedHash checks against studies
    /// saved earlier.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// State is volatile because the background task writes it while dispatch threads read it.
    /// Result or Error is set before State changes, so a poller that sees the final state also sees
    /// its payload.
    /// </summary>
    private sealed class Job { internal required string Id, Directory, InputHash, Operation; internal required ParkingDesign_GPT.Study_GPT Study; internal CancellationTokenSource Cancellation = new(); internal volatile string State = "running"; internal object? Result; internal string? Error; }
    private static readonly ConcurrentDictionary<string, Job> Jobs = new();
    /// <summary>
    /// Makes the check for a running job in the folder and the insert one step, so two concurrent
    /// evaluate calls on one folder cannot both pass the check.
    /// </summary>
    private static readonly object JobGate = new();
    internal static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, JsonOptions);
    /// <summary>
    /// Produces 64 lowercase hex characters. It is both the save concurrency token and the snapshot
    /// file name under parking-versions.
    /// </summary>
    internal static string Hash(ParkingDesign_GPT.Study_GPT study) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(study, JsonOptions))).ToLowerInvariant();
    /// <summary>
    /// Returns the trimmed full path, so "C:\S\A\" and "C:\S\A" give the same directory string for
    /// the job ownership comparisons.
    /// </summary>
    internal static string DirectoryFor(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("Use an absolute Parking folder.");
        string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Walks from the folder up to the root and rejects a reparse point at any existing level,
        // not only at the leaf.
        for (DirectoryInfo? item = new(directory); item != null; item = item.Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked study directories are not supported.");
        string manifest = Path.Combine(directory, "module.msmodule");
        // A missing manifest, a null deserialization or any other module type all give the same
        // error.
        if (!File.Exists(manifest) || JsonSerializer.Deserialize<ModuleProjectManifest>(File.ReadAllText(manifest), JsonOptions)?.ModuleType != "parking_design") throw new InvalidDataException("Open or create a Parking study first.");
        return directory;
    }
    /// <summary>
    /// Study, source and inputHash are null when parking-study.json is absent. Runs lists at most
    /// 100 run ids, newest write first.
    /// </summary>
    internal static object Read(string path)
    {
        string directory = DirectoryFor(path);
        string studyPath = Path.Combine(directory, "parking-study.json");
        var study = File.Exists(studyPath) ? JsonSerializer.Deserialize<ParkingDesign_GPT.Study_GPT>(File.ReadAllText(studyPath), JsonOptions) : null;
        string runs = Path.Combine(directory, "parking-runs");
        string examplePath = Path.Combine(directory, "EXAMPLE.json");
        JsonElement? exampleManifest = File.Exists(examplePath) ? JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(examplePath)) : null;
        return new
        {
            study,
            source = ReadSource(directory, study?.Id),
            inputHash = study == null ? null : Hash(study),
            exampleManifest,
            runs = Directory.Exists(runs)
                ? new DirectoryInfo(runs).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).Take(100).Select(f => Path.GetFileNameWithoutExtension(f.Name)).ToArray()
                : Array.Empty<string>()
        };
    }
    /// <summary>
    /// Returns null when the source file is missing or was recorded for a different study id. A
    /// file without a studyId property throws rather than returning null.
    /// </summary>
    internal static JsonElement? ReadSource(string directory, string? studyId)
    {
        string path = Path.Combine(directory, "parking-source.json");
        if (!File.Exists(path)) return null;
        JsonElement source = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(path));
        return source.GetProperty("studyId").GetString() == studyId ? source : null;
    }
    /// <summary>
    /// Both preview and import rebuild the preview from the import request. Import then requires
    /// the caller's previewHash to equal the fresh one, so it stores only what was reviewed.
    /// </summary>
    private static async Task<JsonElement> ProjectOperationAsync(JsonElement args)
    {
        string op = args.GetProperty("operation").GetString()!;
        if (op == "project-catalog") return Json(await ParkingProjectSource.CatalogAsync(args.GetProperty("projectPath").GetString()!));
        JsonElement preview = await ParkingProjectSource.PreviewAsync(JsonSerializer.Deserialize<ParkingProjectRequest>(args.GetProperty("importRequest"), JsonOptions)!);
        if (op == "project-preview") return preview;
        if (args.GetProperty("previewHash").GetString() != preview.GetProperty("previewHash").GetString()) throw new InvalidDataException("The reviewed import changed. Preview it again before creating the study.");
        string directory = DirectoryFor(args.GetProperty("moduleProjectPath").GetString()!);
        var reviewed = JsonSerializer.Deserialize<ParkingDesign_GPT.Study_GPT>(preview.GetProperty("study"), JsonOptions)!;
        // A null expectedHash means the folder must not yet hold a study, and Save also refuses an
        // import source when one exists.
        Save(directory, reviewed, null, preview.GetProperty("source"));
        return Json(Read(directory));
    }
    /// <summary>
    /// Validates before touching the folder, then under the lock checks hash, identity and import
    /// rules before any file is written.
    /// </summary>
    internal static object Save(string path, ParkingDesign_GPT.Study_GPT study, string? expectedHash, JsonElement? importSource = null)
    {
        ParkingDesign_GPT.Contract_GPT.Validate_GPT(study, new ParkingDesign_GPT.Controls_GPT(2000, 1e-7));
        string directory = DirectoryFor(path);
        // FileShare.None makes a second concurrent Save fail to open the lock file instead of
        // waiting. The using releases it when Save returns.
        using var exclusiveWriter = new FileStream(Path.Combine(directory, "parking-write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string studyPath = Path.Combine(directory, "parking-study.json");
        var current = File.Exists(studyPath) ? JsonSerializer.Deserialize<ParkingDesign_GPT.Study_GPT>(File.ReadAllText(studyPath), JsonOptions) : null;
        // On a first save no file exists, so expectedHash must be null. After that it must equal
        // the hash of the study currently on disk.
        if ((current == null ? null : Hash(current)) != expectedHash) throw new InvalidDataException("The study changed. Reopen before saving.");
        if (current != null && current.Id != study.Id) throw new InvalidDataException("Use a new study folder for a different study identity.");
        if (importSource != null && current != null) throw new InvalidDataException("Import into a new empty Parking study; existing studies are preserved.");
        if (importSource is not null)
        {
            JsonElement source = importSource.Value;
            if (source.GetProperty("studyId").GetString() != study.Id) throw new InvalidDataException("Source belongs to another study.");
            var graph = JsonSerializer.Deserialize<ParkingSourceGraph>(source.GetProperty("graph"), JsonOptions)!;
            // The digest is recomputed from the deserialized graph, so an edited graph or a
            // different version string is rejected before the source is written.
            if (source.GetProperty("version").GetString() != "brasarix.parking-project.v1" || source.GetProperty("sourceHash").GetString() != ParkingProjectSource.Digest(graph)) throw new InvalidDataException("Imported source snapshot is unsupported or its checksum does not match.");
            Atomic(Path.Combine(directory, "parking-source.json"), source.GetRawText());
        }
        string inputHash = Hash(study);
        string text = JsonSerializer.Serialize(study, JsonOptions);
        string versions = Path.Combine(directory, "parking-versions");
        Directory.CreateDirectory(versions);
        string snapshot = Path.Combine(versions, inputHash + ".json");
        // Snapshots are content-addressed, so saving an identical study again keeps the existing
        // file.
        if (!File.Exists(snapshot)) File.WriteAllText(snapshot, text);
        // The study file is replaced last, after the source and the snapshot are in place.
        Atomic(studyPath, text);
        return new { study, inputHash };
    }
    /// <summary>
    /// Writes to a unique sibling temp file and moves it over the target. The finally removes the
    /// temp file only when the write or move failed.
    /// </summary>
    private static void Atomic(string path, string text)
    {
        string destination = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(destination, text);
            File.Move(destination, path, overwrite: true);
        }
        finally { if (File.Exists(destination)) File.Delete(destination); }
    }
    /// <summary>
    /// Task.Run keeps the synchronous file I/O and validation off the caller's thread. Exceptions
    /// surface through the returned task.
    /// </summary>
    internal static Task<JsonElement> DispatchAsync(JsonElement args) => Task.Run(() => DispatchCoreAsync(args));
    private static Task<JsonElement> DispatchCoreAsync(JsonElement args)
    {
        string? op = args.GetProperty("operation").GetString();
        // Operations before the DirectoryFor call below need no study folder.
        if (op == "capabilities") return Task.FromResult(Json(ParkingCapabilities.Describe()));
        if (op?.StartsWith("inventory-", StringComparison.Ordinal) == true) return Task.FromResult(ParkingInventoryService.Dispatch(args));
        if (op?.StartsWith("city-", StringComparison.Ordinal) == true) return Task.FromResult(ParkingCityService.Dispatch(args));
        if (op?.StartsWith("day-", StringComparison.Ordinal) == true) return Task.FromResult(ParkingDayService.Dispatch(args));
        if (op is "project-catalog" or "project-preview" or "project-import") return ProjectOperationAsync(args);
        if (op == "example") return Task.FromResult(Json(ParkingDesign_GPT.ParkingDesign_GPT.Example_GPT()));
        if (op == "validate")
        {
            ParkingDesign_GPT.Contract_GPT.Validate_GPT(JsonSerializer.Deserialize<ParkingDesign_GPT.Study_GPT>(args.GetProperty("study"), JsonOptions)!,new ParkingDesign_GPT.Controls_GPT(2000,1e-7));
            return Task.FromResult(Json(new { valid=true }));
        }
        string directory = DirectoryFor(args.GetProperty("moduleProjectPath").GetString()!);
        if (op == "read") return Task.FromResult(Json(Read(directory)));
        if (op == "save")
        {
            var incoming=JsonSerializer.Deserialize<ParkingDesign_GPT.Study_GPT>(args.GetProperty("study"),JsonOptions)!;
            // A missing or non-string expectedHash becomes null, which Save reads as "no study
            // saved yet".
            string? expected=args.TryGetProperty("expectedHash", out var h)&&h.ValueKind==JsonValueKind.String?h.GetString():null;
            return Task.FromResult(Json(Save(directory,incoming,expected,args.TryGetProperty("source", out var source) && source.ValueKind == JsonValueKind.Object ? source : null)));
        }
        if (op is "job" or "cancel")
        {
            string id=args.GetProperty("jobId").GetString()!;
            // Accepts only the 32-hex-digit "N" form, so the id is plain hex before it becomes
            // part of the run file path.
            if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid job identifier.");
            // The in-memory entry takes precedence. Cancel only signals the token, so the returned
            // state can still be "running" until the background task observes it.
            if (Jobs.TryGetValue(id,out Job? existing)) { if(!string.Equals(existing.Directory,directory,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Job belongs to another study."); if(op=="cancel"&&existing.State=="running") existing.Cancellation.Cancel(); return Task.FromResult(Json(new{jobId=id,state=existing.State,inputHash=existing.InputHash,operation=existing.Operation,study=existing.Study,result=existing.Result,error=existing.Error})); }
            string runPath=Path.Combine(directory,"parking-runs",id+".json");
            // Once no in-memory entry exists, only "job" falls back to the run file. A cancel for
            // such an id ends in the unknown-run error.
            if(op=="job"&&File.Exists(runPath)) return Task.FromResult(Json(JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(runPath))));
            throw new InvalidDataException("Unknown study run.");
        }
        if (op is not ("evaluate" or "optimize")) throw new InvalidDataException("Unknown Parking operation.");
        var study=JsonSerializer.Deserialize<ParkingDesign_GPT.Study_GPT>(args.GetProperty("study"),JsonOptions)!;
        // The default controls match those used by validate and Save.
        var controls=args.TryGetProperty("controls", out var c)?JsonSerializer.Deserialize<ParkingDesign_GPT.Controls_GPT>(c, JsonOptions)!:new ParkingDesign_GPT.Controls_GPT(2000,1e-7);
        var search=args.TryGetProperty("search", out var s)?JsonSerializer.Deserialize<ParkingDesign_GPT.Search_GPT>(s, JsonOptions):null;
        ParkingDesign_GPT.Contract_GPT.Validate_GPT(study, controls);
        if (op=="optimize" && search is null) throw new InvalidDataException("Supply reviewed tariff/space alternatives for design.");
        // The hash is taken from the submitted study, so it identifies this run's input even if
        // the saved study changes later.
        var current=new Job{Id=Guid.NewGuid().ToString("N"),Directory=directory,InputHash=Hash(study),Operation=op,Study=study};
        lock(JobGate)
        {
            if (Jobs.Values.Any(j=>string.Equals(j.Directory,directory,StringComparison.OrdinalIgnoreCase)&&j.State=="running")) throw new InvalidDataException("A calculation is already running in this study.");
            Jobs[current.Id]=current;
        }
        // Fire-and-forget: the outcome is recorded only on the Job object and in the run file.
        _ = Task.Run(() =>
        {
            // The cancellation check after the solver means a cancel that arrives late still gives
            // "cancelled" and writes no run file. The file is written before State becomes
            // "completed", so a poller seeing completed finds it on disk.
            try { object result=op=="optimize"?ParkingDesign_GPT.ParkingDesign_GPT.Optimize_GPT(study,search,controls,current.Cancellation.Token):ParkingDesign_GPT.ParkingEquilibrium_GPT.Evaluate_GPT(study,controls,current.Cancellation.Token); current.Cancellation.Token.ThrowIfCancellationRequested(); string manifest=Path.Combine(directory,"parking-runs"); Directory.CreateDirectory(manifest); var attempt=new { jobId=current.Id,state="completed",inputHash=current.InputHash,solver="parking-capacitated-fw-v1_GPT",completedAt=DateTimeOffset.UtcNow,operation=op,study,source=ReadSource(directory,study.Id),controls,search,result}; Atomic(Path.Combine(manifest,current.Id+".json"),JsonSerializer.Serialize(attempt,JsonOptions)); current.Result=result; current.State="completed"; }
            catch(OperationCanceledException) { current.State="cancelled"; }
            catch(Exception exception) { current.Error=exception.Message; current.State="failed"; }
        });
        // Returns at once with the new id. Callers poll with the job operation to get the result.
        return Task.FromResult(Json(new { jobId=current.Id, state="running", inputHash=current.InputHash }));
    }
}

/*
 * Imports a precomputed flood GeoJSON, pulls the selected assignment's road geometry page by page,
 * and runs an external Node script that writes screened candidate roads. Drainage commands pass
 * straight to DrainageService. Imports hold their own gate, so a flood import and a SWMM run can
 * overlap. A study folder keeps the source copy, input.json, result.json and, written last, the
 * manifest. Later draft requests turn reviewed candidates into closure events, validate them
 * through a calendar preview, and save them beside the study without changing the calendar.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using BrasaRix.Calendar;
using System.Text.Json.Nodes;
namespace BrasaRix.Desktop;
// A flood study imports an already computed GeoJSON source declared in EPSG:4326 and
// screens it against the assignment's road geometry into bounded candidates. Candidates
// reach the calendar only through a reviewed draft that passes the calendar preview.
internal static class FloodScenarioService {
    /// <summary>
    /// This gate is separate from DrainageService's, so it serializes flood imports only.
    /// </summary>
    static readonly SemaphoreSlim Gate=new(1,1);
    internal static bool Handles(string command)=>DrainageService.Handles(command)||command is "flood_catalog" or "flood_import" or "flood_read" or "flood_calendar_draft";
    /// <summary>
    /// Drainage commands are delegated before this method resolves the project, since
    /// DrainageService does that itself.
    /// </summary>
    internal static async Task<JsonElement> DispatchAsync(string path,string command,JsonElement args){if(DrainageService.Handles(command))return await DrainageService.DispatchAsync(path,command,args);var p=await CivilScenarioStore.Project(path,args);
        if(command=="flood_catalog")return CivilScenarioStore.Json(new{flood=CivilScenarioStore.List(p,"flood")});
        // The study manifest and its stored result.json are returned together.
        if(command=="flood_read")return CivilScenarioStore.Json(new{manifest=CivilScenarioStore.Read(p,"flood",CivilScenarioStore.Text(args,"studyId",120)),result=CalendarFiles.Read<JsonElement>(Path.Combine(CivilScenarioStore.Folder(path,"flood",CivilScenarioStore.Text(args,"studyId",120)),"result.json"))});
        if(command=="flood_calendar_draft")return await Draft(p,path,args);
        if(command!="flood_import")throw new InvalidDataException("Unknown flood operation.");
        // The source engine defaults to the map-based label. Any other engine must come with a
        // model reference of at most 500 non-control characters. The CRS is only declared here and
        // is never checked against the file's coordinates.
        var name=CivilScenarioStore.Text(args,"name",120);var sourceRunId=CivilScenarioStore.Text(args,"sourceRunId",120);var sourceEngine=args.TryGetProperty("sourceEngine",out _)?CivilScenarioStore.Text(args,"sourceEngine",120):"Mappa di allagamento";if(sourceEngine is not("Mappa di allagamento" or "HEC-RAS" or "SWMM"))throw new InvalidDataException("Unknown flood source engine.");string modelReference=(args.TryGetProperty("modelReference",out var reference)?reference.GetString():"")?.Trim()??"";if(modelReference.Length>500||modelReference.Any(char.IsControl)||(sourceEngine!="Mappa di allagamento"&&string.IsNullOrWhiteSpace(modelReference)))throw new InvalidDataException("Identify the model/plan and mapped result time for a solver-derived flood map.");if(CivilScenarioStore.Text(args,"sourceCrs",120)!="EPSG:4326")throw new InvalidDataException("Declare a source transformed to EPSG:4326 longitude/latitude.");
        // The length check comes before the gate, so oversized files do not wait in line.
        var sourcePath=Path.GetFullPath(CivilScenarioStore.Text(args,"sourcePath",4096));var file=new FileInfo(sourcePath);if(!file.Exists||file.Length>10*1024*1024)throw new InvalidDataException("Select a GeoJSON source of at most 10 MiB.");
        // Parsing throws on malformed JSON before any folder is created.
        await Gate.WaitAsync();try{var bytes=await File.ReadAllBytesAsync(sourcePath);if(bytes.Length>10*1024*1024)throw new InvalidDataException("Flood source exceeds 10 MiB.");using var source=JsonDocument.Parse(bytes);
        // Pages of up to 5000 roads are fetched starting after ordinal -1, and each feature is
        // cloned so it outlives its page. Usable plus skipped roads may total 50,000, so ten full
        // pages pass but one more road fails.
        var roads=new List<JsonElement>();int cursor=-1,skipped=0;while(true){var page=await ResultsStore.DispatchAsync(path,"map",CivilScenarioStore.Json(new{projectId=p.ProjectId,revision=p.Revision,runId=sourceRunId,afterOrdinal=cursor,limit=5000}));roads.AddRange(page.GetProperty("features").EnumerateArray().Select(f=>f.Clone()));skipped+=page.GetProperty("skipped").GetInt32();if(roads.Count+skipped>50_000)throw new InvalidDataException("Use a pilot with at most 50,000 directed roads.");if(!page.GetProperty("hasMore").GetBoolean())break;cursor=page.GetProperty("nextOrdinal").GetInt32();}
        if(roads.Count==0)throw new InvalidDataException("The selected assignment has no usable road geometry.");
        // input.json bundles the parsed source with the road features for the script, and
        // result.json is read back only after the script exits successfully.
        var id=Guid.NewGuid().ToString("N");var folder=CivilScenarioStore.Folder(path,"flood",id);Directory.CreateDirectory(folder);await File.WriteAllBytesAsync(Path.Combine(folder,"source.geojson"),bytes);CalendarFiles.Write(Path.Combine(folder,"input.json"),new{source=source.RootElement,roads});await Calculate(folder);var result=CalendarFiles.Read<JsonElement>(Path.Combine(folder,"result.json"));
        var manifest=CivilScenarioStore.Json(new{studyId=id,name,projectId=p.ProjectId,revision=p.Revision,sourceRunId,createdAt=DateTimeOffset.UtcNow.ToString("O"),sourceFileName=Path.GetFileName(sourcePath),sourceCrs="EPSG:4326",sourceEngine,modelReference,sha256=Convert.ToHexStringLower(SHA256.HashData(bytes)),roadSegments=roads.Count,skippedRoads=skipped,candidateCount=result.GetProperty("candidates").GetArrayLength(),calendarUpdated=false});await CivilScenarioStore.Project(path,args);CalendarFiles.Write(Path.Combine(folder,"manifest.json"),manifest);return CivilScenarioStore.Json(new{manifest,result});}
        finally{Gate.Release();}
    }
    // Adapter boundary: flood.cjs reads the source and road geometry from input.json and writes
    // the candidates for operator review to result.json.
    static async Task Calculate(string folder){var node=Environment.GetEnvironmentVariable("BRASARIX_CIVIL_NODE")??Path.Combine(AppContext.BaseDirectory,"NodeRuntime","node.exe");var assets=Path.Combine(AppContext.BaseDirectory,"CivilRuntime");
        // An environment override may replace the bundled Node path, but it must be fully
        // qualified and point at an existing file.
        if(!Path.IsPathFullyQualified(node)||!File.Exists(node))throw new FileNotFoundException("The installed civil module requires the bundled Node runtime.");
        // The script receives its input, output and the geometry library path as separate
        // arguments.
        var info=new ProcessStartInfo(node){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true};foreach(var value in new[]{Path.Combine(assets,"flood.cjs"),Path.Combine(folder,"input.json"),Path.Combine(folder,"result.json"),Path.Combine(assets,"turf.cjs")})info.ArgumentList.Add(value);
        using var process=Process.Start(info)??throw new InvalidOperationException("Cannot start flood screening.");var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // On timeout the process tree is killed and awaited before the TimeoutException is thrown.
        try{await process.WaitForExitAsync(timeout.Token);}catch(OperationCanceledException){if(!process.HasExited)process.Kill(true);await process.WaitForExitAsync();throw new TimeoutException("Flood screening exceeded two minutes.");}await output;
        // Up to 2000 characters of stderr go into the failure message.
        var problems=await error;if(process.ExitCode!=0)throw new InvalidDataException("Flood screening failed: "+problems[..Math.Min(problems.Length,2000)]);
    }
    // Builds and saves a draft that adds one closure per reviewed road to the calendar scenario,
    // after validating it with a read-only calendar preview.
    static async Task<JsonElement> Draft(BrasaRixProjectIdentity p,string path,JsonElement args){var id=CivilScenarioStore.Text(args,"studyId",120);var study=CivilScenarioStore.Read(p,"flood",id);var folder=CivilScenarioStore.Folder(path,"flood",id);var result=CalendarFiles.Read<JsonElement>(Path.Combine(folder,"result.json"));var selected=args.GetProperty("reviewedLinkIds").EnumerateArray().Select(v=>v.GetString()??"").ToArray();var candidates=result.GetProperty("candidates").EnumerateArray().Select(v=>v.GetProperty("linkId").GetString()).ToHashSet(StringComparer.Ordinal);if(selected.Length is<1 or>100||selected.Distinct().Count()!=selected.Length||selected.Any(v=>string.IsNullOrEmpty(v)||!candidates.Contains(v)))throw new InvalidDataException("Select 1–100 distinct screened roads after reviewing their physical exposure.");
        var reviewEvidence=CivilScenarioStore.Text(args,"reviewEvidence",2000);
        // Dates must be exactly yyyy-MM-dd, and ParseExact throws on any other form.
        var start=DateOnly.ParseExact(CivilScenarioStore.Text(args,"start",120),"yyyy-MM-dd");var end=DateOnly.ParseExact(CivilScenarioStore.Text(args,"end",120),"yyyy-MM-dd");var scenario=JsonSerializer.Deserialize<CalendarScenario>(args.GetProperty("scenario"),CalendarFiles.ScenarioJson)??throw new InvalidDataException("Missing calendar.");
        // The end date is exclusive, so a calendar whose last day is D accepts closures ending on
        // D+1.
        if(scenario.SourceRunId!=study.GetProperty("sourceRunId").GetString())throw new InvalidDataException("The calendar must use the flood study's saved assignment.");if(start<scenario.Start||end>scenario.End.AddDays(1))throw new InvalidDataException("Closure dates must fit inside the calendar horizon; end is exclusive.");
        // One closure per reviewed road, with IDs derived from the study.
        var generated=selected.Select((link,index)=>new CalendarEvent("flood-"+id[..8]+"-"+index,"Allagamento · "+link[..Math.Min(link.Length,90)],start,end,"closure",link,1,null,null)).ToArray();var updated=scenario with{Events=scenario.Events.Concat(generated).ToArray()};
        // Reuse the calendar engine validation as a read-only preview.
        var calendarArgs=JsonNode.Parse(args.GetRawText())!.AsObject();calendarArgs["scenario"]=JsonSerializer.SerializeToNode(updated,CalendarFiles.Json);await CalendarService.DispatchAsync(path,"calendar_preview",CivilScenarioStore.Json(calendarArgs));
        // Each generated event is named from the first eight characters of the study ID plus its
        // selection index, is labelled with up to 90 characters of the link, and carries value 1.
        // The preview's return value is discarded, so only its exceptions block the draft. The
        // draft is saved as its own file, and the calendar is left unchanged.
        var draftId=Guid.NewGuid().ToString("N");var draft=CivilScenarioStore.Json(new{draftId,studyId=id,projectId=p.ProjectId,revision=p.Revision,createdAt=DateTimeOffset.UtcNow.ToString("O"),reviewEvidence,selectedLinkIds=selected,scenario=updated});await CivilScenarioStore.Project(path,args);CalendarFiles.Write(Path.Combine(folder,"draft-"+draftId+".json"),draft);return draft;}
}

/*
 * Serves four hydraulic commands for a project folder: listing imported EPANET models, importing
 * an .inp file as a new model, running a simulation, and reading a model with one result frame.
 * Each command first checks the caller's expected project id and revision against the stored
 * project. Import and run check again after the external worker finishes, so a project change
 * during the work fails the request. The EPANET work is done by a Node worker started by Worker,
 * which writes JSON files that this code reads back. Models live under model/hydraulic/<guid> with
 * source.inp, network.json, manifest.json and a runs folder.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace BrasaRix.Desktop;

internal static class HydraulicService
{
    /// <summary>
    /// Has one permit, so at most one import or run proceeds at a time in this process. Catalog and
    /// read do not take it.
    /// </summary>
    static readonly SemaphoreSlim Gate=new(1,1);
    /// <summary>
    /// Web defaults use camelCase names, so members such as p.ProjectId are written as projectId,
    /// the name later lookups use.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web);
    internal static JsonElement Json(object value)=>JsonSerializer.SerializeToElement(value,JsonOptions);
    internal static bool Handles(string command)=>command is "hydraulic_catalog" or "hydraulic_import" or "hydraulic_run" or "hydraulic_read";
    static string Text(JsonElement a,string key)=>MatrixNativeCommands.Required(a,key);
    /// <summary>
    /// The "N" format accepts only 32 hex digits without hyphens, so ids like ".." or ones
    /// containing separators are rejected before the path is built.
    /// </summary>
    static string Folder(string root,string id)
    {
        if (!Guid.TryParseExact(id,"N",out _)) throw new InvalidDataException("Invalid hydraulic model identity.");
        return ActivityDemandService.Contained(root,Path.Combine(root,"model","hydraulic",id));
    }
    /// <summary>
    /// GetProperty throws if expectedProjectId or expectedRevision is absent, so callers must
    /// always send both.
    /// </summary>
    static async Task<BrasaRixProjectIdentity> Project(string path,JsonElement args)
    {
        BrasaRixProjectIdentity p=await BrasaRixProjectStore.InspectAsync(path);
        if(args.GetProperty("expectedProjectId").GetString()!=p.ProjectId||args.GetProperty("expectedRevision").GetInt64()!=p.Revision)
            throw new InvalidOperationException("The project changed. Refresh Hydraulic Studio.");
        return p;
    }
    /// <summary>
    /// Clone gives an element that does not depend on the parsed document.
    /// </summary>
    static JsonElement Read(string path)=>JsonDocument.Parse(File.ReadAllText(path)).RootElement.Clone();
    static void Write(string path,object value)=>File.WriteAllText(path,JsonSerializer.Serialize(value,JsonOptions));
    internal static async Task<JsonElement> DispatchAsync(string path,string command,JsonElement args)
    {
        BrasaRixProjectIdentity p=await Project(path,args);
        string root=ActivityDemandService.Contained(path,Path.Combine(path,"model","hydraulic"));
        // Lists only folders named as N-format guids that have a manifest for this project id.
        // Revision is not compared, so models from older revisions still appear. A missing root
        // yields an empty list.
        if(command=="hydraulic_catalog")return Json(new{models=Directory.Exists(root)?Directory.EnumerateDirectories(root).Where(d=>Guid.TryParseExact(Path.GetFileName(d),"N",out _)).Select(d=>Path.Combine(Folder(path,Path.GetFileName(d)),"manifest.json")).Where(File.Exists).Select(Read).Where(m=>m.GetProperty("projectId").GetString()==p.ProjectId).ToArray():Array.Empty<JsonElement>()});
        if(command=="hydraulic_import")
        {
            string source=Path.GetFullPath(Text(args,"sourcePath"));var fi=new FileInfo(source);
            // The size limit is 16 × 1024 × 1024 = 16,777,216 bytes, and an empty file is
            // rejected.
            if(!fi.Exists||fi.Length<1||fi.Length>16*1024*1024||!source.EndsWith(".inp",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Select an EPANET .inp file up to 16 MiB.");
            string crs=Text(args,"sourceCrs");if(crs is not("EPSG:4326" or "unknown"))throw new InvalidDataException("This first release maps declared WGS84 coordinates. Other coordinate systems remain unavailable on the map.");
            string name=Text(args,"name").Trim();if(name.Length is < 1 or > 160)throw new InvalidDataException("Model name must have 1–160 characters.");
            await Gate.WaitAsync();try{
            // The source is copied into the model folder, and later commands hash and run this
            // copy.
            Guid id=Guid.NewGuid();string newId=id.ToString("N");string folder=Folder(path,newId);Directory.CreateDirectory(folder);string copy=Path.Combine(folder,"source.inp");await File.WriteAllBytesAsync(copy,await File.ReadAllBytesAsync(source));string network=Path.Combine(folder,"network.json");
            await Worker("inspect",copy,network);JsonElement v=Read(network);
            // Coordinates are validated only for EPSG:4326. Link coordinates may be null as a
            // whole, and null node coordinates pass inside ValidateCoordinate.
            if(crs=="EPSG:4326"){foreach(var nd in v.GetProperty("nodes").EnumerateArray())ValidateCoordinate(nd.GetProperty("coordinates"));foreach(var ln in v.GetProperty("links").EnumerateArray()){var c=ln.GetProperty("coordinates");if(c.ValueKind!=JsonValueKind.Null)foreach(var pnt in c.EnumerateArray())ValidateCoordinate(pnt);}}
            object created=new{modelId=newId,name,p.ProjectId,p.Revision,sourceCrs=crs,sourceName=Path.GetFileName(source),inputSha256=v.GetProperty("inputSha256").GetString(),createdUtc=DateTimeOffset.UtcNow,nodes=v.GetProperty("nodes").GetArrayLength(),links=v.GetProperty("links").GetArrayLength()};
            // If the project changed while the worker ran, this throws before the manifest exists,
            // and the catalog then skips the folder.
            await Project(path,args);Write(Path.Combine(folder,"manifest.json"),created);return Json(created);
            }finally{Gate.Release();}
        }
        string modelId=Text(args,"modelId"),model=Folder(path,modelId),src=Path.Combine(model,"source.inp"),meta=Path.Combine(model,"manifest.json");
        JsonElement manifest=Read(meta);
        // Any revision change makes older models unusable here until they are imported again.
        if(manifest.GetProperty("projectId").GetString()!=p.ProjectId||manifest.GetProperty("revision").GetInt64()!=p.Revision)throw new InvalidOperationException("Model belongs to another project revision. Import it again on the current revision.");
        // The hash is written as lowercase hex and compared with the inputSha256 the worker
        // reported at import.
        string sha=Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(src))).ToLowerInvariant();if(sha!=manifest.GetProperty("inputSha256").GetString())throw new InvalidDataException("The preserved EPANET source was changed. Import it as a new model.");
        string runs=Path.Combine(model,"runs");
        if(command=="hydraulic_run")
        {
            await Gate.WaitAsync();try{
            // Each run gets its own guid-named folder under runs.
            Guid rid=Guid.NewGuid();string runId=rid.ToString("N");string runDir=Path.Combine(runs,runId);Directory.CreateDirectory(runDir);string result=Path.Combine(runDir,"result.json");
            // The result must report the same source hash that was computed above.
            await Worker("run",src,result);await Project(path,args);JsonElement r=Read(result);if(r.GetProperty("inputSha256").GetString()!=sha)throw new InvalidDataException("Result source mismatch.");
            // The run manifest is written last, and read lists only runs that have one.
            Write(Path.Combine(runDir,"manifest.json"),new{id=runId,modelId,projectId=p.ProjectId,revision=p.Revision,inputSha256=sha,createdUtc=DateTimeOffset.UtcNow});
            return Json(new{runId,frames=r.GetProperty("frames").GetArrayLength(),engine=r.GetProperty("engine").GetString()});
            }finally{Gate.Release();}
        }
        if(command!="hydraulic_read")throw new InvalidDataException("Unknown hydraulic command.");
        // Runs are ordered newest first by comparing the createdUtc values as strings.
        JsonElement[] runners=Directory.Exists(runs)? Directory.EnumerateDirectories(runs).Select(d=>Path.Combine(d,"manifest.json")).Where(File.Exists).Select(Read).OrderByDescending(v=>v.GetProperty("createdUtc").GetString()).ToArray():Array.Empty<JsonElement>();
        // Without a runId the newest run is selected. A runId that matches no run is rejected
        // below.
        string? requested=args.TryGetProperty("runId",out var rp)?rp.GetString():null;JsonElement? run=string.IsNullOrEmpty(requested)?runners.FirstOrDefault():runners.FirstOrDefault(v=>v.GetProperty("id").GetString()==requested);
        JsonElement? frame=null;JsonElement? units=null;int count=0;string? engineValue=null;double[] times=Array.Empty<double>();string[] warnings=Array.Empty<string>();
        if(run is {ValueKind:JsonValueKind.Object}selected)
        {
            JsonElement fr=Read(Path.Combine(runs,selected.GetProperty("id").GetString()!,"result.json"));string rsha=fr.GetProperty("inputSha256").GetString()!;if(rsha!=sha)throw new InvalidDataException("Result source mismatch.");
            if(fr.TryGetProperty("warnings",out var warningValues))warnings=warningValues.EnumerateArray().Select(x=>x.GetString()!).ToArray();
            // The frame defaults to 0 and must be in 0..count−1, so with 24 frames 23 is the last
            // valid index. Only that frame's data is returned, while times holds the seconds of
            // every frame.
            JsonElement fr0=fr.GetProperty("frames");count=fr0.GetArrayLength();int frame0=args.TryGetProperty("frame",out var f)?f.GetInt32():0;if(frame0<0||frame0>=count)throw new InvalidDataException("Invalid hydraulic frame.");frame=fr0[frame0].Clone();units=fr.GetProperty("units").Clone();engineValue=fr.GetProperty("engine").GetString();times=fr0.EnumerateArray().Select(x=>x.GetProperty("seconds").GetDouble()).ToArray();
        }else if(!string.IsNullOrEmpty(requested))throw new InvalidDataException("Unknown run.");
        // The whole network and the run list are returned even when no run exists, with frames =
        // 0.
        return Json(new{model=manifest,network=Read(Path.Combine(model,"network.json")),runs=runners,frame,units, engine=engineValue,frames=count,times,warnings});
    }
    internal static async Task Worker(string command,string input,string output)
    {
        // Environment variables can override where the Node executable and worker runtime are
        // found.
        string node=Environment.GetEnvironmentVariable("BRASARIX_HYDRAULIC_NODE")??Path.Combine(AppContext.BaseDirectory,"NodeRuntime","node.exe"),runtime=Environment.GetEnvironmentVariable("BRASARIX_HYDRAULIC_RUNTIME")??Path.Combine(AppContext.BaseDirectory,"HydraulicRuntime");
        if(!Path.IsPathFullyQualified(node)||!File.Exists(node))throw new FileNotFoundException("Hydraulic Studio requires the bundled Node runtime.");
        var info=new ProcessStartInfo(node){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // ArgumentList passes each value as its own argument, so paths with spaces reach the
        // worker intact.
        foreach(string a in new[]{Path.Combine(runtime,"src","worker.mjs"),command,input,output})info.ArgumentList.Add(a);
        using var child=Process.Start(info)??throw new InvalidOperationException("Cannot start EPANET.");
        // Both streams are read before waiting, so a full output pipe cannot stall the child.
        Task<string> out0=child.StandardOutput.ReadToEndAsync(),err0=child.StandardError.ReadToEndAsync();
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(45));
        // After 45 seconds the whole process tree is killed and awaited before the
        // TimeoutException is thrown.
        try{await child.WaitForExitAsync(timeout.Token);}
        catch(OperationCanceledException){child.Kill(entireProcessTree:true);await child.WaitForExitAsync();throw new TimeoutException("EPANET exceeded the 45-second limit for this release.");}
        // Standard output is drained but not used. At most 2000 characters of stderr go into the
        // error.
        await out0;string err=await err0;if(child.ExitCode!=0)throw new InvalidDataException("EPANET: "+err[..Math.Min(2000,err.Length)]);
    }
    /// <summary>
    /// Takes element 0 as longitude, limited to ±180, and element 1 as latitude, limited to ±85.
    /// For example, [10, 86] is rejected, and null is accepted.
    /// </summary>
    internal static void ValidateCoordinate(JsonElement c){if(c.ValueKind==JsonValueKind.Null)return;if(!double.IsFinite(c[0].GetDouble())||!double.IsFinite(c[1].GetDouble())||Math.Abs(c[0].GetDouble())>180||Math.Abs(c[1].GetDouble())>85)throw new InvalidDataException("Coordinates are not valid WGS84 longitude/latitude.");}
}

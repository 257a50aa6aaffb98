/*
 * Runs an external Python activity-based demand worker on a project's scenario files and publishes
 * its output as per-mode, five-minute departure matrices. RunAsync lets one run through at a time,
 * checks project identity and reads the zone order from the project database. It then copies the
 * inputs into a fresh work folder inside the project, writes a request file and launches the
 * worker under a ten-minute limit. PublishAsync checks the worker's publication JSON against the
 * project and its zones, then streams sparse cells into MatrixStore in batches. Any failure there
 * aborts the open store publication.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class ActivityDemandService
{
    /// <summary>
    /// One-slot gate shared by all callers, so RunAsync calls run one after another; it is released
    /// in the finally block on every exit path, while PublishAsync alone does not take it.
    /// </summary>
    internal static readonly SemaphoreSlim ComputationGate = new(1, 1);
    /// <summary>
    /// LayerId groups rows by mode and start minute: a car row starting at minute 480 gets
    /// "abm:car:0480", so each mode and five-minute slot becomes one matrix layer.
    /// </summary>
    private sealed record Departure(string Origin, string Destination, string Mode, int Start, int End, string Unit, double Volume)
    { internal string LayerId => $"abm:{Mode}:{Start:0000}"; }
    /// <summary>
    /// Serialised with Json and passed to MatrixStore.BeginAsync as the layer definitions;
    /// expectedTotal is the sum of the layer's row volumes.
    /// </summary>
    private sealed record Layer(string id, string name, string unit, string kind, string implicitStatus, double expectedTotal);
    internal static JsonElement Json(object? value) => JsonSerializer.SerializeToElement(value, WebJson);
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    internal static async Task<MatrixStoreRun> RunAsync(string projectPath,string inputPath,string? resultPath=null,CancellationToken token=default,IProgress<string>? progress=null,string? pythonOverride=null,JsonElement? outerLoop=null,string? expectedProjectId=null,long? expectedRevision=null)
    {
        await ComputationGate.WaitAsync(token);
        try
        {
        var project=await BrasaRixProjectStore.InspectAsync(projectPath);
        if(expectedProjectId!=null && (project.ProjectId!=expectedProjectId || project.Revision!=expectedRevision))
            throw new InvalidOperationException("The project changed before the ABM job started.");
        string root=project.ProjectDirectory;
        // Both files must resolve inside the project folder and not pass through a link, or
        // Contained throws.
        inputPath=Contained(root,inputPath);
        if(resultPath!=null)resultPath=Contained(root,resultPath);
        var zones=new List<string>();
        using(var db=BrasaRixProjectStore.OpenConnection(project.DatabasePath,SqliteOpenMode.ReadOnly))
        {
            await db.OpenAsync(token);
            using var cmd=db.CreateCommand();
            // The ordinal order of this list is what the worker receives, and PublishAsync accepts
            // only zone ids from this set.
            cmd.CommandText="SELECT element_id FROM zones ORDER BY ordinal";
            using var reader=await cmd.ExecuteReaderAsync(token);
            while(await reader.ReadAsync(token))zones.Add(reader.GetString(0));
        }
        // Python is chosen from the override first, then the environment variable, then the
        // installation's runtime configuration; a configuration load error is rethrown as
        // InvalidOperationException.
        string? configuredPython=pythonOverride ?? Environment.GetEnvironmentVariable("BRASARIX_ACTIVITY_PYTHON");
        if(string.IsNullOrWhiteSpace(configuredPython))
        {
            try { configuredPython=BehaviouralRuntimeConfiguration.Load(AppContext.BaseDirectory).PythonExecutable; }
            catch(InvalidDataException exc){ throw new InvalidOperationException("Il runtime Python per la domanda ABM non è configurato in questa installazione.",exc); }
        }
        string python=configuredPython!;
        // Only an existing absolute path is accepted, so a bare command name is never resolved
        // through the search path.
        if(!Path.IsPathFullyQualified(python)||!File.Exists(python))throw new InvalidDataException("The configured ABM Python executable must be an existing absolute path.");
        string worker=Path.Combine(AppContext.BaseDirectory,"ActivityDemandRuntime","native_worker.py");
        if(!File.Exists(worker))throw new InvalidDataException("The ABM worker is missing from this installation.");
        // Each run gets its own 32-hex-digit folder under demand/native-abm; passing it through
        // Contained rejects it if a parent folder is a link.
        string work=Contained(root,Path.Combine(root,"demand","native-abm",Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(work);
        string copiedInput=Path.Combine(work,"request-input.json");
        // The worker reads copies, not the caller's files; inputs are capped at 64 MiB and results
        // at 256 MiB, and CreateNew fails rather than overwrite an existing copy.
        await CopyLimitedAsync(inputPath,copiedInput,64L*1024*1024,token);
        string? copiedResult=null;
        if(resultPath!=null){copiedResult=Path.Combine(work,"request-result.json");await CopyLimitedAsync(resultPath,copiedResult,256L*1024*1024,token);}
        string request=Path.Combine(work,"request.json");
        var boundary = new {
            input=copiedInput,
            result=copiedResult,
            projectId=project.ProjectId,
            revision=project.Revision,
            zones,
            threads=42
        };
        await File.WriteAllTextAsync(request,Json(boundary).GetRawText(),token);
        string publication=Path.Combine(work,"publication.json");
        progress?.Report(resultPath==null ? "Generazione delle giornate e degli spostamenti…" : "Verifica del risultato e dei suoi dati di origine…");
        // This linked token trips on caller cancellation or after ten minutes; the catch below
        // tells the two apart.
        using var processTimeout=CancellationTokenSource.CreateLinkedTokenSource(token);
        processTimeout.CancelAfter(TimeSpan.FromMinutes(10));
        var start=new ProcessStartInfo(python){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Path.GetDirectoryName(worker)!};
        // "-B" stops Python writing bytecode files; the worker gets the request path and the path
        // where it must write the publication.
        foreach(string a in new[]{"-B",worker,request,publication})start.ArgumentList.Add(a);
        using var process=Process.Start(start)??throw new InvalidOperationException("Cannot start ABM worker.");
        // Both pipes are drained concurrently and before waiting, so a worker that fills one pipe
        // buffer cannot stall.
        var eTask=DrainAsync(process.StandardError);
        var oTask=DrainAsync(process.StandardOutput);
        try{await process.WaitForExitAsync(processTimeout.Token);}
        catch(OperationCanceledException)
        {
            // The whole process tree is killed and awaited, and the drain tasks finished, before
            // reporting a timeout (caller did not cancel) or rethrowing the cancellation.
            if(!process.HasExited)process.Kill(entireProcessTree:true);
            await process.WaitForExitAsync(CancellationToken.None);
            await Task.WhenAll(eTask,oTask);
            if(!token.IsCancellationRequested)throw new TimeoutException("ABM exceeded the ten-minute native prototype limit.");
            throw;
        }
        await oTask;
        string err=await eTask;
        // The message carries at most the first 12,000 characters of standard error.
        if(process.ExitCode!=0)throw new InvalidDataException("ABM validation/generation failed: "+err);
        using var doc=JsonDocument.Parse(await File.ReadAllTextAsync(publication,token));
        progress?.Report("Pubblicazione delle matrici per modo e fascia di cinque minuti…");
        // The artifacts path is stored relative to the project root, e.g.
        // "demand/native-abm/<folder>".
        return await PublishAsync(root,project.ProjectId,project.Revision,zones,doc.RootElement,Path.GetRelativePath(root,work),token,outerLoop);
        }
        finally{ComputationGate.Release();}
    }
    internal static async Task<MatrixStoreRun> PublishAsync(string projectPath,string projectId,long revision,IReadOnlyCollection<string> currentZones,JsonElement payload,string artifacts,CancellationToken token=default,JsonElement? outerLoop=null)
    {
        // Holds an id only while a MatrixStore publication is open and not completed, so the catch
        // knows whether to abort.
        string? publicationId=null;
        try
        {
            string contract=payload.GetProperty("contract").GetString()!;
            if(contract!="activity-demand.native-publication.v1")throw new InvalidDataException("Unknown ABM publication contract.");
            var source=payload.GetProperty("source");
            if(source.GetProperty("project_id").GetString()!=projectId || source.GetProperty("revision").GetInt64()!=revision)
                throw new InvalidDataException("ABM source identity/revision mismatch.");
            var zoneArray=payload.GetProperty("zoneIds").EnumerateArray().Select(x=>x.GetString()!).ToArray();
            var known=currentZones.ToHashSet(StringComparer.Ordinal);
            // Zones must be non-empty, unique under ordinal comparison and all known; their order
            // in zoneIds, not project order, fixes row and column indexes.
            if(zoneArray.Length==0||zoneArray.Distinct(StringComparer.Ordinal).Count()!=zoneArray.Length||zoneArray.Any(z=>!known.Contains(z)))
                throw new InvalidDataException("Unknown or duplicate ABM zones.");
            var index=zoneArray.Select((id,i)=>(id,i)).ToDictionary(x=>x.id,x=>x.i,StringComparer.Ordinal);
            var dep=payload.GetProperty("rows").EnumerateArray().Select(r=>new Departure(r.GetProperty("origin_zone").GetString()!,r.GetProperty("destination_zone").GetString()!,r.GetProperty("mode").GetString()!,r.GetProperty("start_min").GetInt32(),r.GetProperty("end_min").GetInt32(),r.GetProperty("unit").GetString()!,r.GetProperty("volume").GetDouble())).ToArray();
            foreach(var r in dep)
            {
                // A car row with start 475, end 480, unit vehicle_trips and volume 3 passes; start
                // 1440 fails because end 1445 exceeds 1440, and volume 2.5 fails as non-integral.
                bool ok=index.ContainsKey(r.Origin)&&index.ContainsKey(r.Destination)&& r.Mode is "car" or "walk" or "bike" or "transit" &&
                    r.Start>=0&&r.Start%5==0&&r.End==r.Start+5&&r.End<=1440&&r.Unit==(r.Mode=="car"?"vehicle_trips":"person_trips")&&double.IsFinite(r.Volume)&&r.Volume>0&&r.Volume==Math.Floor(r.Volume);
                if(!ok)throw new InvalidDataException("Invalid ABM departure period, unit, zone or volume.");
            }
            // Each layer, origin and destination may appear once, so no matrix cell is written
            // twice.
            if(dep.Select(r=>(r.LayerId,r.Origin,r.Destination)).Distinct().Count()!=dep.Length)throw new InvalidDataException("Duplicate ABM departure cells.");
            var manifest=payload.GetProperty("manifest");
            // Compared with exact double equality: the sum of every row must equal
            // selected_person_trips and car rows alone must equal selected_car_vehicle_trips.
            if(dep.Sum(r=>r.Volume)!=manifest.GetProperty("selected_person_trips").GetDouble() ||
               dep.Where(r=>r.Mode=="car").Sum(r=>r.Volume)!=manifest.GetProperty("selected_car_vehicle_trips").GetDouble())
                throw new InvalidDataException("ABM export totals disagree.");
            // Layers follow the first appearance of each LayerId in the rows and are named like
            // "ABM · Auto · 08:00–08:05".
            var layers=dep.GroupBy(r=>r.LayerId).Select(g=>{var r=g.First();return new Layer(g.Key,$"ABM · {ModeLabel(r.Mode)} · {Clock(r.Start)}–{Clock(r.End)}",r.Unit,"activity_departure_volume","zero",g.Sum(x=>x.Volume));}).ToList();
            // A day without rows still publishes one layer with no values, so BeginAsync always
            // receives at least one layer.
            if(layers.Count==0)layers.Add(new Layer("abm:empty-day","ABM · giornata senza spostamenti","person_trips","activity_departure_volume","zero",0));
            // Checked before anything is written; the long cast keeps the product from
            // overflowing, and e.g. 100 layers with 500 zones give 25,000,000 cells and are
            // rejected.
            if(layers.Count*(long)zoneArray.Length*zoneArray.Length>20_000_000)throw new InvalidDataException("Native ABM publication exceeds the explicit 20 million matrix-cell limit.");
            // Groups rows by layer and origin row index so each matrix row is found with one
            // lookup.
            var lookup=dep.GroupBy(r=>(r.LayerId,index[r.Origin])).ToDictionary(g=>g.Key,g=>g.ToArray());
            string id = await MatrixStore.BeginAsync(projectPath,revision,Json(zoneArray.Select(z=>new{id=z,name=z}).ToArray()),Json(layers),token,projectId);
            publicationId = id;
            var building = new List<object>();
            foreach(var layer in layers)
            {
                for(int row=0; row<zoneArray.Length; row++)
                {
                    token.ThrowIfCancellationRequested();
                    // A row emits one value entry per cell, then a "complete" marker with column
                    // -1; rows without cells get only the marker.
                    if(lookup.TryGetValue((layer.id,row),out var cells))foreach(var c in cells)
                    {
                        building.Add(new{layerId=layer.id,row,column=index[c.Destination],value=c.Volume,sparse="value"});
                        // Flushing at 50,000 entries bounds memory for large matrices.
                        if(building.Count>=50000){await MatrixStore.AppendAsync(projectPath,id,Json(building),token);building.Clear();}
                    }
                    building.Add(new{layerId=layer.id,row,column=-1,sparse="complete"});
                    if(building.Count>=50000){await MatrixStore.AppendAsync(projectPath,id,Json(building),token);building.Clear();}
                }
            }
            // Sends the last partial batch.
            if(building.Count>0)await MatrixStore.AppendAsync(projectPath,id,Json(building),token);
            var summary=Json(new{activityDemand=new{contract="activity-demand.native-run.v1",source,artifacts,outerLoop,hashes=payload.GetProperty("artifactHashes"),summary=payload.GetProperty("summary"),scenarioProvenance=payload.GetProperty("scenarioProvenance"),execution=payload.GetProperty("execution"),zones=zoneArray.Length,projectZones=currentZones.Count,classes=dep.Select(r=>new{id=r.LayerId,r.Mode,r.Start,r.End,r.Unit}).Distinct().ToArray(),export=manifest,validated=true,nativeRuntime=true,holdout="retained; excluded from road loading by the assignment adapter",continuity="Scenario population and selected zones only; omitted periods have zero generated departures.",future=false,trafficAssignment=false,frictionFit=false}});
            var complete=await MatrixStore.CompleteAsync(projectPath,id,summary,token);
            // Cleared once completed so the catch never aborts a finished publication.
            publicationId=null;
            return complete;
        }
        catch(Exception)
        {
            // Abort uses CancellationToken.None so cleanup still runs when the failure was a
            // cancellation.
            if(publicationId!=null)await MatrixStore.AbortAsync(projectPath,publicationId,CancellationToken.None);
            throw;
        }
    }
    internal static string Contained(string root,string path)
    {
        root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        path=Path.GetFullPath(path);
        // The separator in the prefix rejects the root itself and siblings such as "proj2" beside
        // "proj"; the comparison ignores case.
        if(!path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose an ABM scenario saved inside this project folder.");
        // Walks from the path up to the root inclusive; any existing file or folder along the way
        // that is a reparse point is refused, while parts not yet created are skipped.
        for(string? candidate=path;candidate!=null&&candidate.Length>=root.Length;candidate=Path.GetDirectoryName(candidate))
            if((File.Exists(candidate)||Directory.Exists(candidate))&&(File.GetAttributes(candidate)&FileAttributes.ReparsePoint)!=0)
                throw new InvalidDataException("Linked ABM paths are not supported.");
        return path;
    }
    private static async Task CopyLimitedAsync(string source,string target,long limit,CancellationToken token)
    {
        using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);
        // The size is checked before the target is created, so an oversized source leaves no
        // partial copy.
        if(input.Length>limit)throw new InvalidDataException("ABM file exceeds the explicit native size limit.");
        using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        await input.CopyToAsync(output,token);
    }
    private static async Task<string> DrainAsync(StreamReader reader)
    {
        var text=new StringBuilder();
        var buffer=new char[4096];
        int n;
        while((n=await reader.ReadAsync(buffer))>0)
            if(text.Length<12000)text.Append(buffer,0,Math.Min(n,12000-text.Length));
        return text.ToString();
    }
    /// <summary>
    /// Unknown modes are returned unchanged as their own label.
    /// </summary>
    internal static string ModeLabel(string mode)=>mode switch{"car"=>"Auto","walk"=>"Piedi","bike"=>"Bici","transit"=>"Trasporto pubblico",_=>mode};
    /// <summary>
    /// 485 minutes gives "08:05" and 1440 gives "24:00".
    /// </summary>
    private static string Clock(int minutes)=>$"{minutes/60:00}:{minutes%60:00}";
}

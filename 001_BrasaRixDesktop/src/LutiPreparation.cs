/*
 * Builds a prepared LUTI scenario for a project by checking options, gathering the model source
 * and ISTAT region data, and running a bundled Node script in a new work folder. ReadPath keeps
 * project-relative paths inside the project folder and rejects symbolic links along the way, and
 * OptionsAsync reads an options file through it. RunAsync runs Node with a twenty-minute limit and
 * validates the output against the scenario and road models. It renames the pending file to
 * scenario.json only if the project's identity and revision did not change during the run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;
namespace BrasaRix.Desktop;
internal static class LutiPreparation
{
    internal static string ReadPath(string project,string relative)
    {
        // The trailing separator is trimmed so the prefix test below sees the root exactly once.
        // For example, root "C:\p\" becomes "C:\p", so "C:\p\a" passes and "C:\pa\x" fails.
        string full=Path.GetFullPath(project).TrimEnd(Path.DirectorySeparatorChar),path=Path.GetFullPath(Path.Combine(full,relative));
        if(!path.StartsWith(full+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Choose a file inside this project.");
        // Walks from the target up to the root, stopping before it. Each existing component is
        // checked for a reparse point, and components that do not exist yet are skipped.
        for(string? probe=path;probe!=null&&!string.Equals(probe,full,StringComparison.OrdinalIgnoreCase);probe=Path.GetDirectoryName(probe))
            if((File.Exists(probe)||Directory.Exists(probe))&&(File.GetAttributes(probe)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("LUTI paths cannot pass through symbolic links.");
        return path;
    }
    internal static async Task<JsonObject> OptionsAsync(string project,string path)
    {
        path=ReadPath(project,path);
        // 16<<20 is 16,777,216 bytes.
        if(new FileInfo(path).Length>16<<20)throw new InvalidDataException("Preparation options exceed 16 MB.");
        // A document that parses to JSON null gives a null here, which is reported as missing
        // options.
        return JsonNode.Parse(await File.ReadAllTextAsync(path))?.AsObject() ?? throw new InvalidDataException("Preparation options are required.");
    }
    internal static int[] AutomaticRegions(JsonElement model)
    {
        // Any study area whose country is not "IT" yields no regions, which is not an error.
        if(!model.TryGetProperty("infos",out var info)||
           !info.TryGetProperty("study_area",out var area)||
           !area.TryGetProperty("country",out var country)||country.GetString()!="IT")return[];
        string value="";
        // Only the first of these properties that holds a string is used.
        foreach(var name in new[]{"region","province","code"})
            if(area.TryGetProperty(name,out var item)&&item.ValueKind==JsonValueKind.String){value=item.GetString()!;break;}
        // Maps four-character code prefixes to region numbers 1 to 20. ITH1 and ITH2 both map to
        // 4.
        var regions=new Dictionary<string,int>{{"ITC1",1},{"ITC2",2},{"ITC4",3},{"ITH1",4},{"ITH2",4},{"ITH3",5},{"ITH4",6},
        {"ITC3",7},{"ITH5",8},{"ITI1",9},{"ITI2",10},{"ITI3",11},{"ITI4",12},{"ITF1",13},{"ITF2",14},{"ITF3",15},
        {"ITF4",16},{"ITF5",17},{"ITF6",18},{"ITG1",19},{"ITG2",20}};
        // Only the first four characters are looked up; for example, "ITC45" becomes "ITC4" and
        // gives 3. Shorter values fail.
        if(value.Length<4||!regions.TryGetValue(value[..4],out var region))
            throw new InvalidDataException("Unknown Italian study-area region; choose ISTAT regions explicitly.");
        return[region];
    }
    internal static async Task<string> RunAsync(BrasaRixProjectIdentity project,JsonObject options,string sharedRoot,CancellationToken token)
    {
        var allowed=new[]{"name","year","years","mode","householdSize","vacancyRate","annualCongestion","istatRegions","includeEmployment",
        "demand","solver","marketParameters","annualCalendar","omi"};
        // Any top-level key outside the allowed list rejects the whole request.
        if(options.Any(p=>!allowed.Contains(p.Key)))throw new InvalidDataException("Unknown LUTI preparation option.");
        // A key that is present with a JSON null value also counts as missing, because the indexer
        // returns null.
        foreach(var required in new[]{"name","year","years","mode","householdSize","vacancyRate","annualCongestion","istatRegions","includeEmployment"})
            if(options[required]==null)throw new InvalidDataException("Missing explicit preparation option: "+required);
        // Keys are only checked when marketParameters is an object.
        if(options["marketParameters"] is JsonObject parameters&&parameters.Any(p=>!new[]{"accessibilitySensitivity","rentSensitivity","annualMovingShare","annualPriceAdjustment"}.Contains(p.Key)))
            throw new InvalidDataException("Unknown market parameter.");
        JsonElement model=await BrasaRixProjectStore.ReadLutiSourceAsync(project.ProjectDirectory,project.Revision);
        model=await LutiAllocationSource.AttachAsync(project.ProjectDirectory,model);
        // The string "auto" derives the regions from the model. Otherwise the value must be an
        // array of integers.
        int[] regions=options["istatRegions"] is JsonValue regionValue && regionValue.TryGetValue(out string? automatic) && automatic=="auto"
            ? AutomaticRegions(model)
            : options["istatRegions"]!.AsArray().Select(n=>n!.GetValue<int>()).ToArray();
        // Duplicate or out-of-range numbers fail, while an empty list is accepted.
        if(regions.Distinct().Count()!=regions.Length||regions.Any(r=>r<1||r>20))throw new InvalidDataException("Invalid ISTAT regions.");
        if(options["includeEmployment"]!.GetValue<bool>() && regions.Length==0)throw new InvalidDataException("Employment requires an ISTAT region.");
        // The environment variable overrides the bundled runtime, but either path must be absolute
        // and must exist.
        string node=Environment.GetEnvironmentVariable("BRASARIX_LUTI_NODE")??Path.Combine(AppContext.BaseDirectory,"NodeRuntime","node.exe");
        if(!Path.IsPathFullyQualified(node)||!File.Exists(node))throw new InvalidOperationException("The packaged LUTI Node runtime is unavailable.");
        // Each run gets its own GUID-named folder, and ReadPath rejects links on the way there.
        string work=ReadPath(project.ProjectDirectory,Path.Combine("scenarios","luti","prepared",Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(work);
        foreach(var support in new[]{"prepare-native.cjs","prepare-worker.js","italy-data.js","allocation.js","employment.js","road-supply.js"})
            await File.WriteAllTextAsync(Path.Combine(work,support),LutiResources.Read(support),token);
        await File.WriteAllTextAsync(Path.Combine(work,"d3.min.js"),ResultsResources.Read("d3.min.js"),token);
        // 2000 zones give 2000 × 2000 = 4,000,000 origin-destination cells.
        if(model.GetProperty("zones").GetArrayLength()>2000)throw new InvalidDataException("LUTI preparation exceeds the four-million-cell dense OD limit; no automatic zone subset is selected.");
        var istat=new JsonArray();
        foreach(int region in regions)
        {
            token.ThrowIfCancellationRequested();
            JsonElement raw=await LutiIstatSource.ReadAsync(project.ProjectDirectory,region);
            // The raw element is copied into a mutable node so employment data can be attached.
            var spatial=JsonNode.Parse(raw.GetRawText())!.AsObject();
            if(options["includeEmployment"]!.GetValue<bool>()) spatial["employment"]=await LutiIstatEmploymentSource.ReadAsync(project.ProjectDirectory,region);
            istat.Add(spatial);
        }
        var data=options.DeepClone().AsObject();
        // With no regions, "istat" is written as JSON null instead of an empty array.
        data["model"]=JsonNode.Parse(model.GetRawText());data["istat"]=istat.Count==0?null:istat;
        string request=Path.Combine(work,"request.json"),pending=Path.Combine(work,"scenario.pending.json");
        await File.WriteAllTextAsync(request,new JsonObject{["data"]=data,["options"]=options.DeepClone()}.ToJsonString(),token);
        var start=new ProcessStartInfo(node){UseShellExecute=false,CreateNoWindow=true,
            RedirectStandardError=true,RedirectStandardOutput=true,WorkingDirectory=work};
        // The arguments are the entry script, the request file, the pending output path and the
        // shared root.
        foreach(string argument in new[]{Path.Combine(work,"prepare-native.cjs"),request,pending,sharedRoot})start.ArgumentList.Add(argument);
        using var process=Process.Start(start)??throw new InvalidOperationException("Cannot start LUTI preparation.");
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromMinutes(20));
        // Both pipes are drained before the wait, so a full output buffer cannot stall the child
        // process.
        var errors=process.StandardError.ReadToEndAsync();var output=process.StandardOutput.ReadToEndAsync();
        try{await process.WaitForExitAsync(timeout.Token);}
        catch(OperationCanceledException e)
        {
            // The linked token fires on either caller cancellation or the timeout. The process
            // tree is killed and waited for without a token, so it has exited before anything is
            // thrown.
            if(!process.HasExited)process.Kill(entireProcessTree:true);
            await process.WaitForExitAsync();
            // If the caller did not cancel, the twenty-minute limit caused the stop. Otherwise the
            // original cancellation is rethrown with its stack trace.
            if(!token.IsCancellationRequested)throw new TimeoutException("LUTI preparation exceeded twenty minutes.");
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
        }
        await output;
        // A nonzero exit reports the child's standard error text as the message.
        if(process.ExitCode!=0)throw new InvalidDataException(await errors);
        var result=JsonNode.Parse(await File.ReadAllTextAsync(pending,token))!.AsObject();
        var scenario=JsonSerializer.Deserialize<LandUseTransport_GPT.Scenario_GPT>(result["scenario"],LutiService.JsonOptions)!;
        LandUseTransport_GPT.FixedUseModel_GPT.Validate_GPT(scenario);
        // Coupling is optional. When it is present, it is validated against the scenario.
        LandUseTransport.RoadFeedback_GPT.RoadCoupling_GPT? map=
            result["coupling"]==null?null:JsonSerializer.Deserialize
            <LandUseTransport.RoadFeedback_GPT.RoadCoupling_GPT>(result["coupling"],LutiService.JsonOptions);
        if(map!=null)LandUseTransport.RoadFeedback_GPT.AnnualRoadModel_GPT.Validate_GPT(scenario,map);
        if(result["annualCalendar"]!=null)
        {
            // A calendar is only valid together with road coupling.
            if(map==null)throw new InvalidDataException("Annual calendar requires road equilibrium.");
            LandUseTransport.RoadFeedback_GPT.AnnualRoadModel_GPT.ValidateCalendar_GPT(scenario,map,JsonSerializer.Deserialize
                <LandUseTransport.RoadFeedback_GPT.YearCalendar_GPT>(result["annualCalendar"],LutiService.JsonOptions));
        }
        // The project is re-inspected without cancellation. Output from an outdated revision is
        // never published.
        var current=await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory,CancellationToken.None);
        if(current.ProjectId!=project.ProjectId || current.Revision!=project.Revision)throw new InvalidOperationException("Project changed while preparing LUTI; scenario not published.");
        result["provenance"]!["projectId"]=project.ProjectId;result["provenance"]!["sourceRevision"]=project.Revision;
        // The stamped result overwrites the pending file. A cancellation after this point leaves
        // only scenario.pending.json behind.
        await File.WriteAllTextAsync(pending,result.ToJsonString(),token);token.ThrowIfCancellationRequested();
        // The rename publishes the scenario. The result is relative to the project, for example
        // scenarios\luti\prepared\<guid>\scenario.json.
        string final=Path.Combine(work,"scenario.json");File.Move(pending,final);return Path.GetRelativePath(project.ProjectDirectory,final);
    }
}

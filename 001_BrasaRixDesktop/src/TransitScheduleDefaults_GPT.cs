/*
 * Finds or builds a frequency-mode transit simulation for a project and turns it into a
 * schedule-mode initial timetable assignment. PrepareAsync gets a source through
 * ProjectSourceAsync, which reuses the newest matching saved simulation from FindSource or
 * bootstraps a new one. It then hashes and reads that source, checks the referenced source
 * artifact against its recorded hash, and runs a supply-only schedule preparation in a fresh
 * scenario folder. The prepared result takes walking, user and demand settings from the source, is
 * pinned to the simple-deterministic method with one iteration, and is saved.
 * UsesRetiredInitialMethod recognises initial timetable inputs that have no recorded schedule
 * method and use another method.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.AssignmentContract_GPT;

namespace BrasaRix.Desktop;

// Source identity uses a typed project identity; studioDeleted/supplyOnly stay excluded.
internal static class TransitScheduleDefaults_GPT
{
    /// <summary>
    /// Web defaults, with camelCase property names, shape how the hourly demand record is
    /// serialized into the prepared input.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// True only when all four conditions hold: schedule mode, provenance flagged as an initial
    /// timetable, no scheduleMethodSelected entry, and an assignment method other than
    /// simple-deterministic. PrepareAsync sets scheduleMethodSelected, so its own output never
    /// matches.
    /// </summary>
    internal static bool UsesRetiredInitialMethod(JsonObject input)
    {
        return input["model"]?["mode"]?.ToString()=="schedule"
            && input["provenance"]?["initialTimetable"]?.GetValue<bool>() == true
            && input["provenance"]?["scheduleMethodSelected"] == null
            && input["assignmentMethod"]?.ToString()!="simple-deterministic";
    }

    /// <summary>
    /// Scans saved simulations newest first by last write time. It returns the first one that is in
    /// frequency mode, is not deleted or supply-only, has a source artifact, belongs to this
    /// project, matches the project revision when requireCurrent is set, and has a positive
    /// requested total. Studio-prefixed ids take precedence over the plain ones, and a missing
    /// requested value compares false, so that file is skipped. The result is a path relative to
    /// the project directory, or null when the folder or a match is absent.
    /// </summary>
    internal static string FindSource(BrasaRixProjectIdentity project,bool requireCurrent=true)
    {
        string folder=Path.Combine(project.ProjectDirectory,"scenarios","transit-simulation");if(!Directory.Exists(folder))return null;
        foreach(string file in Directory.EnumerateFiles(folder,"*.json").OrderByDescending(File.GetLastWriteTimeUtc)){JsonObject value=TransitSimulationService_GPT.ReadView_GPT(file);JsonNode provenance=value["provenance"];
            if(value["model"]?["mode"]?.ToString()!="frequency"||provenance?["studioDeleted"]?.GetValue<bool>()==true||provenance?["supplyOnly"]?.GetValue<bool>()==true||provenance?["sourceArtifact"]==null||(provenance?["studioProjectId"] ?? provenance?["projectId"])?.ToString()!=project.ProjectId||(requireCurrent&&(provenance?["studioRevision"] ?? provenance?["sourceRevision"])?.GetValue<long>()!=project.Revision))continue;double? requested=value["presentationSummary"]?["requested"]?.GetValue<double>();if(requested>0)return Path.GetRelativePath(project.ProjectDirectory,file);}
        return null;
    }

    internal static async Task<string> ProjectSourceAsync(BrasaRixProjectIdentity project)
    {
        // When no source can be reused, a new one is bootstrapped into a uniquely named reports
        // folder using the project's assignment settings, and Task.Run keeps that work off the
        // calling thread.
        string existing=FindSource(project);if(existing!=null)return existing;var ids=AutomaticModelConfiguration.ReadAssignmentSettings(project.ProjectDirectory);string folder=Path.Combine(project.ProjectDirectory,"reports","transit-preparation",Guid.NewGuid().ToString("N"));
        var input=await Task.Run(()=>AutomaticTransitBootstrap.PrepareAsync(project,ids,folder,CancellationToken.None));
        return input.Path;
    }

    internal static async Task<string> PrepareAsync(BrasaRixProjectIdentity project,int intervalSeconds=900)
    {
        // The hash is taken over the exact bytes that are parsed next, so the hourly demand record
        // identifies the file content actually used.
        string sourcePath=await ProjectSourceAsync(project),full=TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory,sourcePath);byte[] bytes=await File.ReadAllBytesAsync(full);string sourceHash=Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var source=JsonNode.Parse(bytes)!.AsObject();
        var model=source["model"]!.AsObject();var provenance=source["provenance"]!;int start=provenance["periodStart"]!.GetValue<int>(),end=provenance["periodEnd"]!.GetValue<int>();
        // Total passengers sums every demand row. Linked counts distinct ids that appear as either
        // origin or destination, so rows A→B and B→A give 2.
        var rows=model["demand"]!.AsArray();double total=rows.Sum(d=>d!["passengers"]!.GetValue<double>());int linked=rows.SelectMany(d=>new[]{d!["origin"]!.ToString(),d["destination"]!.ToString()}).Distinct().Count();
        var hourly=new TransitHourlyDemand_GPT(project.ProjectDirectory,sourcePath,sourceHash,start,end,intervalSeconds,total,rows.Count(d=>d!["passengers"]!.GetValue<double>()>0),linked);hourly.Validate();
        // Fails before any folder is created if the artifact no longer hashes to the recorded
        // sourceSha256, compared case-insensitively.
        string artifactPath=TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory,provenance["sourceArtifact"]!.ToString());using(var y=File.OpenRead(artifactPath))if(!Convert.ToHexString(SHA256.HashData(y)).Equals(provenance["sourceSha256"]!.ToString(),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Source changed: save a new simulation.");
        string folder=TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory,"scenarios/transit-preparation/"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
        // Transfer time falls back to 60 seconds when the source model has none.
        var config=new JsonObject{["mode"]="schedule",["supplyOnly"]=true,["gtfsZip"]=artifactPath,["expectedSourceSha256"]=provenance["sourceSha256"]!.DeepClone(),["serviceDate"]=provenance["serviceDate"]!.DeepClone(),["periodStart"]=FormatClock(start),["periodEnd"]=FormatClock(end),["routeIds"]=provenance["routeIds"]?.DeepClone(),["vehicleCapacity"]=provenance["vehicleCapacity"]!.DeepClone(),["transferSeconds"]=model["transferSeconds"]?.DeepClone() ?? 60,["routeCapacities"]=provenance["capacityOverrides"]?["routes"]?.DeepClone(),["tripCapacities"]=provenance["capacityOverrides"]?["trips"]?.DeepClone(),["demand"]=new JsonArray()};
        // Assigning null through the indexer still stores the key, so absent optional settings are
        // removed here rather than passed on as explicit nulls.
        foreach(string unavailable in new[]{"routeIds","routeCapacities","tripCapacities"})if(config[unavailable]==null)config.Remove(unavailable);
        var currentModel=await BrasaRixProjectStore.ReadAutomaticTransitModelAsync(project,default,false,false);
        // The callback writes support data for the current project model and the source hash into
        // whichever file and token the preparation step supplies.
        var prepared=await TransitPreparation_GPT.Node_GPT(folder,config,"prepare",default,
            (file,token)=>AutomaticTransitPayload.WriteSupportAsync(project,currentModel,config,provenance["sourceSha256"]!.ToString(),file,token));
        TransitInfrastructureArtifact.NormalizePrepared(project,folder,prepared);
        var prepared2=prepared["model"]!.AsObject();
        // Source settings are copied only when present, so a prepared value is kept wherever the
        // source has none.
        foreach(string key in new[]{"access","walks","users","unservedPenaltySeconds"}){var old=model[key];if(old!=null)prepared2[key]=old.DeepClone();}
        prepared2["terminalWalkSeconds"]=3600;
        // Removing scheduleMethod and allowing a single iteration makes the run one deterministic
        // pass.
        prepared["hourlyDemand"]=JsonSerializer.SerializeToNode(hourly,Json);prepared.Remove("scheduleMethod");prepared["assignmentMethod"]="simple-deterministic";prepared["controls"]=new JsonObject{["maximumIterations"]=1,["tolerance"]=0.0001};
        // projectId, sourceRevision and sourceArtifact use the same keys FindSource checks, but
        // this schedule-mode output is never returned by it because FindSource requires frequency
        // mode.
        var meta=prepared["provenance"]!.AsObject();meta.Remove("supplyOnly");meta["projectId"]=project.ProjectId;meta["sourceRevision"]=project.Revision;meta["sourceArtifact"]=provenance["sourceArtifact"]!.DeepClone();meta["studyName"]=StudioLocalization.Text("Initial timetable assignment");
        // The selected schedule method becomes the method of this initial run.
        meta["initialTimetable"]=true;meta["scheduleMethodSelected"]="simple-deterministic";
        prepared["walkingLimits"]=new JsonObject{["accessEgressSeconds"]=900,["transferSeconds"]=300};
        meta["qualification"]=StudioLocalization.Text("Initial project passenger demand with a uniform temporal profile; not calibrated. Advanced demand settings are optional.");
        foreach(string key in new[]{"demandScope","automaticDemand","walkingAccess"})meta[key]=provenance[key]?.DeepClone();meta["demandSourceQualification"]=provenance["qualification"]?.DeepClone();
        // Total demand is treated as a per-hour rate: with 1200 passengers and hourly.Hours of 2,
        // passengersInPeriod is 2400.
        meta["temporalAssumption"]=new JsonObject{["kind"]="uniform-hourly-rate",["intervalSeconds"]=intervalSeconds,["cohortTiming"]="interval midpoint",["periodStart"]=start,["periodEnd"]=end,["passengersPerHour"]=total,["passengersInPeriod"]=total*hourly.Hours,["allOdPairsRetained"]=true};
        await TransitPedestrianPreparation_GPT.Prepare_GPT(project,prepared);
        return await TransitPreparation_GPT.Save_GPT(project,prepared,default,true);
    }
    /// <summary>
    /// Hours are not wrapped at 24: 27000 gives 07:30:00 and 90000 gives 25:00:00.
    /// </summary>
    internal static string FormatClock(int seconds) => $"{seconds/3600:00}:{seconds/60%60:00}:{seconds%60:00}";
}

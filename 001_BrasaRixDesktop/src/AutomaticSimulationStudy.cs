/*
 * Turns a saved automatic car-assignment result into a selected static-simulation study, without
 * running a new assignment. AdoptLatestAsync reads the latest completed automatic job and the
 * project's car matrix layers, then builds the settings that PublishAsync checks against the saved
 * assignment run. PublishAsync finds or creates the study through a pointer file and reuses an
 * unchanged study run when it already shows that assignment. Otherwise it saves the study, records
 * the run with results read from ResultsStore, and selects the study. Calls to PublishAsync go
 * through one shared semaphore, so they run one at a time.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>
/// Publishes the current automatic car assignment as an ordinary static-simulation
/// study and delegates projection, convergence evaluation, selection, and results
/// to the existing immutable result pipeline.
/// </summary>
internal static class AutomaticSimulationStudy
{
    /// <summary>
    /// Lets one publish at a time do its read, compare, save and pointer-write sequence, so two
    /// callers cannot both create a study or overwrite each other's pointer.
    /// </summary>
    static readonly SemaphoreSlim Gate=new(1,1);

    static JsonElement J(JsonNode? value)=>JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// The dispatcher returns a JsonElement; re-parsing its raw text yields a mutable JsonObject
    /// that later steps can edit and embed.
    /// </summary>
    static async Task<JsonObject> Results(string path,string command,JsonObject args)
        =>JsonNode.Parse((await ResultsStore.DispatchAsync(path,command,J(args))).GetRawText())!.AsObject();

    internal static async Task<JsonObject> PublishAsync(
        BrasaRixProjectIdentity project,JsonElement request,JsonObject calculated)
    {
        // The wait comes before the try, so Release runs only after the gate was actually taken.
        await Gate.WaitAsync();
        try
        {
            var path=project.ProjectDirectory;
            var binding=new JsonObject{["projectPath"]=path,["expectedProjectId"]=project.ProjectId,
                ["expectedRevision"]=project.Revision};
            // The request is copied, and its project-binding keys are removed, so settings holds
            // only study settings; these are validated and later DeepEquals-compared with the
            // saved study's settings.
            var settings=JsonNode.Parse(request.GetRawText())!.AsObject();
            foreach(var name in new[]{"projectPath","expectedProjectId","expectedRevision"})settings.Remove(name);
            SimulationStudies.Validate("static",settings);
            // assignmentRunId wins over runId; if neither is present, there is nothing to publish.
            var assignmentId=calculated["assignmentRunId"]?.ToString()??calculated["runId"]?.ToString()
                ??throw new InvalidDataException("Automatic assignment has no saved result.");
            var catalogue=await Results(path,"catalog",[]);
            // Single throws when the run is missing from the catalogue or appears more than once.
            var assignment=catalogue["runs"]!.AsArray().Single(r=>r!["runId"]!.ToString()==assignmentId);
            // The doubles are compared exactly, so a period of 3 against a saved 3.0 matches, but
            // any rounding difference rejects the publish.
            if(assignment["stale"]!.GetValue<bool>()
                ||assignment["matrixRunId"]!.ToString()!=settings["matrixRunId"]!.ToString()
                ||assignment["dailyPeakShare"]!.GetValue<double>()!=settings["dailyPeakShare"]!.GetValue<double>()
                ||assignment["personsPerCar"]!.GetValue<double>()!=settings["personsPerCar"]!.GetValue<double>()
                ||assignment["periodHours"]!.GetValue<double>()!=settings["periodHours"]!.GetValue<double>()
                ||assignment["method"]?["algorithm"]?.ToString()!=settings["algorithm"]!.ToString())
                throw new InvalidOperationException("Automatic simulation settings do not match the saved assignment.");
            var studies=JsonNode.Parse((await StaticSimulationDefinitions.DispatchAsync(
                path,"static_study_catalog",J(binding))).GetRawText())!["studies"]!.AsArray();
            var pointerPath=Path.Combine(path,"reports","automatic-assignment","static-simulation.json");
            JsonObject? study=null;
            if(File.Exists(pointerPath))
            {
                var pointer=JsonNode.Parse(File.ReadAllText(pointerPath))!;
                // A pointer file that exists but is malformed throws; it is not silently replaced.
                if(pointer["schema"]?.ToString()!="brasarix.automatic-static-simulation/1"
                    ||pointer["projectId"]?.ToString()!=project.ProjectId
                    ||!Guid.TryParseExact(pointer["studyId"]?.ToString(),"N",out _))
                    throw new InvalidDataException("The automatic simulation reference is invalid.");
                // A pointer to a study that is no longer listed leaves study null, so a fresh
                // study is created below.
                study=studies.FirstOrDefault(s=>s!["id"]!.ToString()==pointer["studyId"]!.ToString())?.AsObject();
            }
            // Reuse is considered only for a non-stale study whose stored settings equal the new
            // ones node for node.
            if(study?["stale"]?.GetValue<bool>()==false && JsonNode.DeepEquals(study["settings"],settings))
            {
                // The study's first run counts only if it is not stale, its results are current,
                // and its result catalogue's first run is this same assignment.
                if(study["runs"]!.AsArray().FirstOrDefault() is JsonObject existing
                    &&existing["stale"]?.GetValue<bool>()!=true
                    &&(existing["resultsCurrent"]?.GetValue<bool>()??false)
                    &&SimulationStudies.Result(path,
                        study["id"]!.ToString(),existing["id"]!.ToString())["catalog"]!["runs"]![0]!["runId"]!.ToString()==assignmentId)
                    // An unchanged selected saved result is an idempotent adoption,
                    // not a newly created simulation run.
                    return new(){["studyId"]=study["id"]!.DeepClone(),
                        ["runId"]=existing["id"]!.DeepClone(),
                        ["assignmentRunId"]=assignmentId,["unchanged"]=true};
            }
            var create=binding.DeepClone().AsObject();create["settings"]=settings;
            if(study is not null)
            {
                // For an existing study, its id, fingerprint and name go into the save request, so
                // it keeps its identity.
                create["studyId"]=study["id"]!.DeepClone();
                create["expectedStudyFingerprint"]=study["fingerprint"]!.DeepClone();
                create["name"]=study["name"]!.DeepClone();
            }
            else
            {
                // A new study is named from the assignment's creation time, parsed invariantly and
                // shown in local time, such as "… · 05/03/2024 14:30".
                var created=DateTimeOffset.Parse(assignment["createdUtc"]!.ToString(),
                    CultureInfo.InvariantCulture);
                create["name"]=$"{StudioLocalization.Text("Static assignment")} · {created.ToLocalTime():dd/MM/yyyy HH:mm}";
            }
            study=JsonNode.Parse((await StaticSimulationDefinitions.DispatchAsync(path,"static_study_save",
                J(create))).GetRawText())!.AsObject();
            // The pointer is written only after the save succeeds, so it always names a study the
            // save returned.
            TransportMethodsService.WriteAtomicJson(pointerPath,new JsonObject{
                ["schema"]="brasarix.automatic-static-simulation/1",
                ["projectId"]=project.ProjectId,["studyId"]=study["id"]!.DeepClone()});
            var run=binding.DeepClone().AsObject();run["studyId"]=study["id"]!.DeepClone();
            // The first callback hands back a copy of the study settings; the second assembles
            // results from the saved assignment instead of computing new ones.
            var response=await SimulationStudies.RunAsync(path,run,static s=>
                Task.FromResult(s["settings"]!.DeepClone().AsObject()),async(_,_)=>
            {
                // The published catalogue is narrowed to just this assignment run.
                catalogue["runs"]=new JsonArray(assignment.DeepClone());
                var read=binding.DeepClone().AsObject();read["runId"]=assignmentId;
                // afterOrdinal -1 starts at the first map entry; pages hold up to 10000 entries.
                read["limit"]=10000;read["afterOrdinal"]=-1;
                var map=await Results(path,"map",read);
                // Later pages are read with afterOrdinal set to the caller's cursor, on a clone,
                // so the shared read request stays at -1.
                SavedSimulationPublication.Register(map,async(int cursor)=>
                {
                    var endpoint=read.DeepClone().AsObject();
                    endpoint["afterOrdinal"]=cursor;
                    return await Results(path,"map",endpoint);
                });
                var results=new JsonObject{["catalog"]=catalogue,["map"]=map,["convergence"]=await Results(path,
                    "convergence",read)};
                results["response"]=new JsonObject{["ok"]=true,["result"]=calculated.DeepClone()};
                // Only an explicit converged=false gives "limited"; a missing flag counts as
                // completed.
                results["state"]=calculated["method"]?["converged"]?.GetValue<bool>()==false?"limited":"completed";
                results["source"]="automatic-saved-assignment";
                return results;
            });
            var select=binding.DeepClone().AsObject();select["studyId"]=study["id"]!.DeepClone();
            await StaticSimulationDefinitions.DispatchAsync(path,"static_study_select",J(select));
            return new JsonObject{["studyId"]=study["id"]!.DeepClone(),
                ["runId"]=response["run"]!["id"]!.DeepClone(),["assignmentRunId"]=assignmentId};
        }finally{Gate.Release();}
    }

    /// <summary>
    /// Adopts the newest completed automatic model as this project's selected
    /// static simulation. Reuses (and atomically updates) the deterministic
    /// study; all projections, metrics, and convergence remain in its existing
    /// immutable results database.
    /// </summary>
    internal static async Task<JsonObject> AdoptLatestAsync(string path)
    {
        var project=await BrasaRixProjectStore.InspectAsync(path,default);
        var root=Path.Combine(path,"reports","automatic-assignment");
        // The job id becomes a directory name, so it must be a 32-hex-digit GUID before being
        // combined into a path.
        var jobId=JsonNode.Parse(File.ReadAllText(Path.Combine(root,"latest.json")))!["jobId"]!.ToString();
        if(!Guid.TryParseExact(jobId,"N",out _))throw new InvalidDataException("Invalid automatic job identifier.");
        var manifest=JsonNode.Parse(File.ReadAllText(Path.Combine(root,jobId,"manifest.json")))!;
        // The job must belong to this project at its current revision and be completed.
        if(manifest["projectId"]!.ToString()!=project.ProjectId||manifest["sourceRevision"]!.GetValue<long>()!=project.Revision
            ||manifest["state"]?.ToString()!="completed")throw new InvalidOperationException("Choose completed current automatic results.");
        // Exactly one "luce" stage must exist; its result is the calculated assignment handed to
        // PublishAsync.
        var result=manifest["stages"]!.AsArray().Single(s=>s!["method"]!.ToString()=="luce")!["result"]!.AsObject();
        var settings=manifest["settings"]!;var layerIds=new JsonArray();string? matrixRunId=null;
        using(var c=BrasaRixProjectStore.OpenConnection(project.DatabasePath,Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly))
        {
            c.Open();using var cm=c.CreateCommand();
            // Rows are read in ordinal order, so layerIds follow the stored layer order.
            cm.CommandText="SELECT "+BrasaRixProjectStore.EntityJsonExpression(c,"",true)+" FROM odmxs ORDER BY ordinal";
            using var r=cm.ExecuteReader();
            while(r.Read())
            {
                // Only car layers that carry a native matrix take part.
                var layer=JsonNode.Parse(r.GetString(0))!;if(layer["mode"]?.ToString()!="car")continue;
                if(layer["nativeMatrix"] is not JsonObject m)continue;
                // Every qualifying layer must come from the same matrix run; with none,
                // matrixRunId stays null.
                var run=m["runId"]!.ToString();if(matrixRunId is not null&&matrixRunId!=run)throw new InvalidDataException("Automatic car layers must share one matrix run.");
                matrixRunId=run;layerIds.Add(m["layerId"]!.DeepClone());
            }
        }
        // These options must match the saved assignment's fields in PublishAsync. periodHours is
        // fixed at 3, and maxIterations takes the job's staticIterations.
        var options=new JsonObject{["matrixRunId"]=matrixRunId,["layerIds"]=layerIds,
            ["dailyPeakShare"]=settings["dailyPeakShare"]!.DeepClone(),
            ["personsPerCar"]=settings["personsPerCar"]!.DeepClone(),["periodHours"]=3,
            ["algorithm"]="luce",["choiceModel"]="deterministic",
            ["pathRepresentation"]="implicit",["profile"]="sparse",
            ["workers"]=settings["workers"]!.DeepClone(),
            ["gapTolerance"]=settings["gapTolerance"]!.DeepClone(),
            ["maxSeconds"]=settings["maxSeconds"]!.DeepClone(),
            ["maxIterations"]=settings["staticIterations"]!.DeepClone()};
        return await PublishAsync(project,J(options),result);
    }
}

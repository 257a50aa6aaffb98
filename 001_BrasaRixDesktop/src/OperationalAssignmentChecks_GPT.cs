/*
 * Runs the operational assignment contract checks: each passing assertion or expected rejection
 * adds one to a counter, and the first failure throws and ends the run. The method catalog must
 * match an exact ordered list. Four methods must still parse, but validation, launch and rerun
 * must reject them with the policy message. A rerun of a hand-built historical study must not
 * touch its files. Eight primary methods must validate, and the policy message must be translated
 * in every non-English language. A host study is written into the project, a JSON summary goes to
 * the evidence folder, and the count is printed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.AssignmentContract_GPT;

namespace BrasaRix.Desktop;

static class OperationalAssignmentChecks_GPT
{
    internal static async Task RunAsync(string projectPath,string evidence)
    {
        int checks=0;
        // Throws with the label as message on the first false condition, so later checks never run
        // after a failure.
        void Check(bool value,string label){checks++;if(!value)throw new InvalidOperationException(label);}
        // Counts only an ArgumentException whose message is exactly the policy text; any other
        // exception propagates, and normal completion reaches the throw below.
        async Task Rejected(Func<Task> action)
        {
            try{await action();}
            catch(ArgumentException exception) when(exception.Message=="Check the simulation parameters."){checks++;return;}
            throw new InvalidOperationException("Research method was not rejected at the operational boundary.");
        }
        var catalog=await AssignmentNativeCommands.DispatchAsync("assignment_methods",JsonSerializer.SerializeToElement(new{}));
        var ids=catalog.GetProperty("catalog").GetProperty("methods").EnumerateArray().Select(static m=>m.GetProperty("id").GetString()).ToArray();
        // SequenceEqual is order-sensitive, so reordering, adding or removing any catalog method
        // fails this check.
        Check(ids.SequenceEqual(["adaptive_contraction_distance_logit","torch_logit_anderson","torch_logit_cg","torch_logit_lsmr","managed_path","managed_link","rg_diagonal","rg_bisection","tapas","algorithm_b","gradient_projection","fw","luce","rigid_capacity"]),"Operational catalog");
        var identity=await BrasaRixProjectStore.InspectAsync(projectPath);
        var history=Path.Combine(evidence,"historical-fixtures");
        foreach(string method in new[]{"msa","vc_pbcd","tapas_bisection","algorithm_b_bisection"})
        {
            var settings=new JsonObject{["algorithm"]=method,["pathRepresentation"]=method=="vc_pbcd"||method=="rg_bisection"?"explicit":"implicit"};
            var element=SimulationStudies.Element(settings);
            Check(AssignmentMethods_GPT.Read_GPT(element).Algorithm==method,"Scientific parser retained");
            await Rejected(()=>{SimulationStudies.Validate("static",settings);return Task.CompletedTask;});
            // Deep-cloned so adding projectPath leaves settings unchanged for the study.json
            // written later.
            var launch=settings.DeepClone().AsObject();launch["projectPath"]=projectPath;
            await Rejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",SimulationStudies.Element(launch)));
            string id=Guid.NewGuid().ToString("N");
            // Fixtures live under evidence/historical-fixtures, and fresh "N"-format GUIDs (32 hex
            // digits, no hyphens) give each method its own study and run folder.
            string folder=Path.Combine(history,"studies","simulations",id);string runId=Guid.NewGuid().ToString("N");
            string runFolder=Path.Combine(folder,"runs",runId);Directory.CreateDirectory(runFolder);
            var study=new JsonObject{["schema"]="brasarix.named-simulation/1",["id"]=id,["kind"]="static",["settings"]=settings.DeepClone()};
            File.WriteAllText(Path.Combine(folder,"study.json"),study.ToJsonString());
            File.WriteAllText(Path.Combine(runFolder,"input.json"),"{}");File.WriteAllText(Path.Combine(runFolder,"result.json"),"{\"fixtureValue\":123.5}");
            string hash(string file)=>Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(runFolder,file+".json")))).ToLowerInvariant();
            File.WriteAllText(Path.Combine(runFolder,"run.json"),new JsonObject{["id"]=runId,["state"]="completed",["inputSha256"]=hash("input"),["resultSha256"]=hash("result")}.ToJsonString());
            File.WriteAllText(Path.Combine(folder,"current-result.json"),new JsonObject{["schema"]="brasarix.current-simulation-result/1",["studyId"]=id,["runId"]=runId}.ToJsonString());
            // Snapshot of every file under the study folder with its content hash, compared after
            // the rejected rerun.
            var before=Directory.GetFiles(folder,"*",SearchOption.AllDirectories).ToDictionary(p=>p,p=>Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p))));
            // entered must stay false: the run callback is never invoked if rejection happens
            // before any run work.
            bool entered=false;await Rejected(()=>SimulationStudies.RunAsync(history,new JsonObject{["studyId"]=id},_=>{entered=true;return Task.FromResult(new JsonObject());},static(_,_)=>Task.FromResult(new JsonObject())));
            // Passes only if every snapshotted file still exists with an identical hash and no
            // file was added.
            Check(!entered&&before.All(p=>File.Exists(p.Key)&&Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p.Key)))==p.Value)&&Directory.GetFiles(folder,"*",SearchOption.AllDirectories).Length==before.Count,"Rejected rerun preserves historical bytes and current pointer");
            // The stored result must still read back its fixtureValue of 123.5 alongside the
            // study's original algorithm.
            var historical=SimulationStudies.Result(history,id,runId);Check(historical["fixtureValue"]!.GetValue<double>()==123.5&&historical["study"]!["settings"]!["algorithm"]!.ToString()==method,"Historical result remains readable");
        }
        foreach(string method in new[]{"rg","rg_diagonal","rg_bisection","tapas","algorithm_b","luce","gradient_projection","rigid_capacity"})
        {
            // Names starting with "rg" get explicit paths and the rest implicit, e.g.
            // "rg_diagonal" is explicit and "tapas" is implicit.
            var settings=new JsonObject{["algorithm"]=method,["pathRepresentation"]=method.StartsWith("rg",StringComparison.Ordinal)?"explicit":"implicit",
                ["periodHours"]=2.0,["componentIds"]=new JsonArray("car")};
            // Not wrapped in Check, so any exception here ends the whole run.
            AssignmentMethods_GPT.RequireOperational_GPT(SimulationStudies.Element(settings));
            Check(SimulationStudies.Validate("static",settings)["algorithm"]!.ToString()==method,"Primary method remains accepted");
        }
        // Saved and restored in finally, with persist:false, so the loop leaves no language change
        // behind.
        string previousLanguage=StudioLocalization.Language;
        try
        {
            foreach(string language in new[]{"it","en","fr","de","es","nl","pt","ru","ja","zh","ko","tr"})
            {
                StudioLocalization.SetLanguage(language,persist:false);
                // English is skipped because the key is English text; every other language must
                // return a different string.
                Check(language=="en"||StudioLocalization.Text("Check the simulation parameters.")!="Check the simulation parameters.","Reviewed localized policy message: "+language);
            }
        }finally{StudioLocalization.SetLanguage(previousLanguage,persist:false);}

        string hostId=Guid.NewGuid().ToString("N");
        // Unlike the fixtures, this study is written inside the project, stamped with the project
        // id and revision from InspectAsync.
        string hostFolder=Path.Combine(projectPath,"studies","simulations",hostId);Directory.CreateDirectory(hostFolder);
        string hostPath=Path.Combine(hostFolder,"study.json");
        var host=new JsonObject{["schema"]="brasarix.named-simulation/1",["id"]=hostId,["kind"]="static",["name"]="Historical VC fixture",
            ["projectId"]=identity.ProjectId,["sourceRevision"]=identity.Revision,["settings"]=new JsonObject{["algorithm"]="vc_pbcd",["choiceModel"]="deterministic",
            ["pathRepresentation"]="explicit",["periodHours"]=2.0,["componentIds"]=new JsonArray("car")}};
        File.WriteAllText(hostPath,host.ToJsonString());
        File.WriteAllText(Path.Combine(evidence,"contract-acceptance.json"),JsonSerializer.Serialize(new{authoringRejected=true,operationalChecks=checks,vcHistoricalRecordsPreserved=false,primaryChoicesAccepted=true}));
        Console.WriteLine($"PASS {checks} operational contract and historical preservation checks.");
    }
}

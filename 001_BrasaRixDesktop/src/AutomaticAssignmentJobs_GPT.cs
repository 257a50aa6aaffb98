using BrasaRix.TransitOperations;
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite; using System.IO.Compression; using System.Net.Http; using System.Net.Http.Json;
using System.Text.Json; using System.Text.Json.Nodes; using BrasaRix.SignalSupply_GPT;
namespace BrasaRix.Desktop;
 internal static partial class AutomaticAssignmentJobs_GPT {
 internal sealed record Settings_GPT(bool Enabled=true,double DailyPeakShare=.15,double PersonsPerCar=1.2,int StaticIterations=1000,int Workers=8,double GapTolerance=1e-8,double MaxSeconds=180,int MaximumRegionLinks=100,double RegionRadiusMetres=1500,double[]? DynamicAreaBbox=null,int DynamicMaximumEvaluations=100,double DynamicIntervalSeconds=300,double DynamicClearanceSeconds=14400,int DynamicTimeoutSeconds=900,int StaticTimeoutSeconds=1800,double StochasticDispersionSeconds=300,double StochasticResidualTolerance=.0001,int StochasticIterations=1000,double StochasticReferenceDistanceKm=10,double StochasticMinimumDispersionSeconds=60,string? TransitFrequencyInputPath=null,string? TransitScheduleInputPath=null,int TransitTimeoutSeconds=900,string DynamicScope="region",bool DynamicLoadingOnly=false,double DynamicMaximumStepSeconds=1,bool RoadOnly=false);
 internal sealed record TransitInput_GPT(string Mode,string Path,string Sha256);
 private sealed record Job_GPT(string Id,CancellationTokenSource Cancel,FileStream Lease);
 /// <summary>
 /// Keyed by project directory, compared without regard to case.
 /// </summary>
 private static readonly ConcurrentDictionary<string,Job_GPT> Jobs=new(StringComparer.OrdinalIgnoreCase);
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
 internal static bool Handles_GPT(string c)=>c.StartsWith("automatic_assignment_",StringComparison.Ordinal);
 private static string Root(string p)=>Path.Combine(p,"reports","automatic-assignment");
 private static string SettingsFile(string p)=>Path.Combine(Root(p),"settings.json");
 private static JsonElement Element(object o)=>JsonSerializer.SerializeToElement(o,new JsonSerializerOptions(Json){WriteIndented=false});
 private static Settings_GPT ReadSettings(string p)=>AutomaticModelConfiguration.ReadAssignmentSettings(p);
 private static void Validate(Settings_GPT s)=>AutomaticModelConfiguration.ValidateAssignmentSettings(s);
 /// <summary>
 /// Removes the entry only if it still holds this exact job, so a late completion from an older job
 /// never drops a newer job for the same project. Disposing the lease releases active.lock.
 /// </summary>
 internal static void Complete_GPT(string path,string? expectedJobId=null){if(Jobs.TryGetValue(path,out var job)&&(expectedJobId==null||job.Id==expectedJobId)&&Jobs.TryRemove(new KeyValuePair<string,Job_GPT>(path,job))){job.Lease.Dispose();job.Cancel.Dispose();}}
 private static void Identity(BrasaRixProjectIdentity p,JsonElement a){if(a.GetProperty("expectedProjectId").GetString()!=p.ProjectId||a.GetProperty("expectedRevision").GetInt64()!=p.Revision)throw new InvalidOperationException("Project identity/revision changed. Refresh before running simulations.");}
 internal static Task<JsonElement> Dispatch_GPT(string command, JsonElement args) => AutomaticModelConfiguration.DispatchAsync(command, args);
 internal static async Task<JsonElement> DispatchLegacy_GPT(string command,JsonElement args){var p=await BrasaRixProjectStore.InspectAsync(MatrixNativeCommands.Required(args,"projectPath"));string root=Root(p.ProjectDirectory);
 if(command=="automatic_assignment_settings")return Element(new{ok=true,settings=ReadSettings(p.ProjectDirectory)});
 if(command=="automatic_assignment_save_settings"){Identity(p,args);var saved=JsonSerializer.Deserialize<Settings_GPT>(args.GetProperty("settings"),Json)!;Validate(saved);Write(SettingsFile(p.ProjectDirectory),saved);return Element(new{ok=true,settings=saved});}
 // A manifest still marked running is reported as interrupted only when this process holds no live
 // job with that id and either the lock can be opened exclusively (or is absent) or latest.json
 // names another job. The manifest is re-read before each step because the job may finish
 // meanwhile. The change is only in this reply and is never written back.
 if(command=="automatic_assignment_status"){string? id=args.TryGetProperty("jobId",out var j)?j.GetString():null;if(id==null&&File.Exists(Path.Combine(root,"latest.json")))id=(JsonNode.Parse(ReadText(Path.Combine(root,"latest.json")))!)["jobId"]!.GetValue<string>();if(id==null)return Element(new{ok=true,manifest=(object?)null,job=(object?)null});if(!Guid.TryParseExact(id,"N",out _))throw new ArgumentException("Invalid simulation job identity.");string path=Path.Combine(root,id,"manifest.json");var m=JsonNode.Parse(ReadText(path))!;if(m["projectId"]!.GetValue<string>()!=p.ProjectId)throw new InvalidOperationException("Simulation job belongs to another project.");if(m["state"]!.GetValue<string>()=="running"){if(!Jobs.TryGetValue(p.ProjectDirectory,out var live)||live.Id!=id){m=JsonNode.Parse(ReadText(path))!;if(m["state"]!.GetValue<string>()=="running"){bool locked=false;try{using var f=new FileStream(Path.Combine(root,"active.lock"),FileMode.Open,FileAccess.Read,FileShare.None);}catch(IOException){locked=File.Exists(Path.Combine(root,"active.lock"));}string? latestJob=File.Exists(Path.Combine(root,"latest.json"))?JsonNode.Parse(ReadText(Path.Combine(root,"latest.json")))!["jobId"]!.GetValue<string>():null;if(!locked||latestJob!=id){m=JsonNode.Parse(ReadText(path))!;if(m["state"]!.GetValue<string>()=="running")m["state"]="interrupted";}}}}
 // While region.json exists, a running "rg" method is reported as "tre_gltm".
 if(m["state"]!.GetValue<string>()=="running"&&m["currentMethod"]?.GetValue<string>()=="rg"&&File.Exists(Path.Combine(root,id,"region.json")))m["currentMethod"]="tre_gltm";
 // The job is stale once the project revision or the signal supply hash differs from the values
 // recorded when it started.
 return Element(new{ok=true,manifest=m,job=m,stale=m["sourceRevision"]!.GetValue<long>()!=p.Revision||m["supplyHash"]!.GetValue<string>()!=SignalSupplyStore_GPT.Read_GPT(p.ProjectDirectory).Hash});}
 // Only cancel and start check the expected project id and revision; settings and status replies
 // are given without that check. A cancel whose jobId does not match the live job is ignored and
 // still returns ok.
 Identity(p,args);if(command=="automatic_assignment_cancel"){if(Jobs.TryGetValue(p.ProjectDirectory,out var running)&&running.Id==args.GetProperty("jobId").GetString())running.Cancel.Cancel();return Element(new{ok=true});}
 if(command!="automatic_assignment_start")throw new ArgumentException("Unknown automatic simulation command.");
 // RoadOnly always comes from the project's construction, not from the saved settings. A disabled
 // setting skips only guided starts; a direct start still runs.
 var s=ReadSettings(p.ProjectDirectory)with{RoadOnly=RoadOnlyConstruction.Read(p)};Validate(s);if(args.TryGetProperty("guided",out var guided)&&guided.GetBoolean()&&!s.Enabled)return Element(new{ok=true,skipped=true});
 var transitInputs=new List<TransitInput_GPT>();
 // The path must resolve inside the project directory, and its demand must have at least one entry
 // with more than zero passengers.
 foreach(var (mode,path)in new[]{("frequency",s.TransitFrequencyInputPath)}){if(!s.RoadOnly&&!string.IsNullOrWhiteSpace(path)){string full=TransitSimulationService_GPT.Contained_GPT(p.ProjectDirectory,path);var obj=TransitSimulationService_GPT.Read_GPT(full);if(obj["assignmentMethod"]?.GetValue<string>()!="simple-deterministic"||obj["model"]?["mode"]?.GetValue<string>()!=mode||obj["model"]?["demand"] is not JsonArray demand||demand.Count==0||!demand.Any(d=>(d?["passengers"]?.GetValue<double>()??0)>0))throw new InvalidDataException("Automatic transit input must be a newly prepared uncapacitated deterministic "+mode+" model with positive passenger demand.");
// Reject transit input prepared for a different project or stale revision.
string? provenanceProject=obj["provenance"]?["projectId"]?.GetValue<string>();if(provenanceProject!=null&&provenanceProject!=p.ProjectId)throw new InvalidOperationException("Prepared transit input belongs to another project or revision.");long? provenanceRevision=obj["provenance"]?["sourceRevision"]?.GetValue<long>();if(provenanceRevision!=null&&provenanceRevision!=p.Revision)throw new InvalidOperationException("Prepared transit input belongs to another project or revision.");
// The stored path is relative to the project, and the hash comes from the worker's prepare step.
var prepared=await TransportMethodsService.DispatchAsync("transport_methods_prepare",Element(new{projectPath=p.ProjectDirectory,expectedProjectId=p.ProjectId,expectedRevision=p.Revision,method="transit-simple",inputPath=full}));if(!prepared.GetProperty("available").GetBoolean())throw new FileNotFoundException("Transit assignment worker is missing.");transitInputs.Add(new(mode,Path.GetRelativePath(p.ProjectDirectory,full),prepared.GetProperty("inputSha256").GetString()!));}}
 var refs=new List<(string Run,string Layer)>();using(var connection=BrasaRixProjectStore.OpenConnection(p.DatabasePath,SqliteOpenMode.ReadOnly)){connection.Open();using var cmd=connection.CreateCommand();cmd.CommandText="SELECT "+BrasaRixProjectStore.EntityJsonExpression(connection,"",true)+" FROM odmxs ORDER BY ordinal";using var rd=cmd.ExecuteReader();while(rd.Read()){using var d=JsonDocument.Parse(rd.GetString(0));if(d.RootElement.TryGetProperty("mode",out var mode)&&mode.GetString()=="car"&&d.RootElement.TryGetProperty("nativeMatrix",out var nm))refs.Add((nm.GetProperty("runId").GetString()!,nm.GetProperty("layerId").GetString()!));}}
 // Duplicate run/layer pairs are collapsed before counting. For example, 3 odmxs rows pointing at
 // the same pair count as 1 layer.
 refs=refs.Distinct().ToList();if(refs.Count==0||refs.Count>32||refs.Select(r=>r.Run).Distinct().Count()!=1)throw new InvalidOperationException("Automatic assignment requires 1–32 linked car-person layers from one published matrix run.");
 // The environment variable, when set, replaces the bundled worker path.
 string? worker=Environment.GetEnvironmentVariable("BRASARIX_ASSIGNMENT_WORKER")??Path.Combine(AppContext.BaseDirectory,"AssignmentWorker","BrasaRix.AssignmentWorker.exe");if(!File.Exists(worker))throw new FileNotFoundException("Assignment worker is missing.",worker);Directory.CreateDirectory(root);
 // The lock file with FileShare.None keeps other processes out, and the dictionary keeps this
 // process to one job per project. If the job directory, the signal supply hash, the manifest or
 // latest.json fails, both are released before rethrowing so the project is not left locked.
 FileStream lease;try{lease=new FileStream(Path.Combine(root,"active.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){throw new InvalidOperationException("Automatic simulations are already running in this project.");}var job=new Job_GPT(Guid.NewGuid().ToString("N"),new CancellationTokenSource(),lease);if(!Jobs.TryAdd(p.ProjectDirectory,job)){lease.Dispose();job.Cancel.Dispose();throw new InvalidOperationException("Automatic simulations are already running in this project.");}string directory=Path.Combine(root,job.Id);JsonObject manifest;try{Directory.CreateDirectory(directory);manifest=new JsonObject{["schema"]="brasarix.automatic-assignment/1",["jobId"]=job.Id,["projectId"]=p.ProjectId,["sourceRevision"]=p.Revision,["supplyHash"]=SignalSupplyStore_GPT.Read_GPT(p.ProjectDirectory).Hash,["state"]="running",["createdUtc"]=DateTimeOffset.UtcNow.ToString("O"),["settings"]=JsonSerializer.SerializeToNode(s,Json),["transitInputs"]=JsonSerializer.SerializeToNode(transitInputs,Json),["stages"]=new JsonArray()};Write(Path.Combine(directory,"manifest.json"),manifest);Write(Path.Combine(root,"latest.json"),new{jobId=job.Id});}catch{Jobs.TryRemove(p.ProjectDirectory,out _);job.Lease.Dispose();job.Cancel.Dispose();throw;}
 StudioActivityStatus.Report("assignment:"+job.Id,"Assegnazioni automatiche",s.RoadOnly?"Private road assignment":"Preparazione delle simulazioni stradali e TPL",false);
 // Runs in the background without being awaited; the completion callback passes the job id so it
 // can release only this job's lease and token.
 _=Task.Run(()=>AutomaticTransitBootstrap.RunAsync(p,s,job.Cancel.Token,directory,manifest,transitInputs,()=>Run_GPT(p,s,refs,worker,job,directory,manifest,transitInputs),()=>Complete_GPT(p.ProjectDirectory,job.Id)));
 return Element(new{ok=true,jobId=job.Id,directory});}
 private static Task Run_GPT(BrasaRixProjectIdentity p,Settings_GPT s,List<(string Run,string Layer)> refs,string worker,Job_GPT job,string directory,JsonObject manifest,List<TransitInput_GPT> transitInputs) => AutomaticModelConfiguration.RunAsync(p,s,refs,worker,job.Id,job.Cancel.Token,directory,manifest,transitInputs);
}

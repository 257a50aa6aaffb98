/*
 * Routes named native peer actions and their JSON payloads to a per-folder NativePeerStore, and
 * wraps each result in a `{success, result}` element. Stores are cached by normalized folder root
 * and capped at 32. Prepare, seal, input and extract actions go through StartJob, which runs them
 * on the thread pool and records their progress in a shared job table. Callers poll that table
 * with native-job and clear finished entries with native-job-cancel. A repeat request for a key
 * whose job is still running gets the existing job id back.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static class NativePeerFileService {
  /// <summary>
  /// Keyed by the root from NativePeerContract.Root and compared case-insensitively, so folder
  /// paths differing only in letter case share one store; entries stay until CloseStoresForTests.
  /// </summary>
  static readonly ConcurrentDictionary<string,NativePeerStore> Stores=new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Held across lookup, count check and insert so two callers cannot create two stores for one
  /// folder or push past the cap.
  /// </summary>
  static readonly object StoreGate=new();
  /// <summary>
  /// Keyed by each job's generated Id, while Job.Key names the work; StartJob locks this dictionary
  /// itself around its lookup, prune and insert.
  /// </summary>
  static readonly ConcurrentDictionary<string,Job> Jobs=new();

  /// <summary>
  /// State moves from "running" to "complete" or "failed"; Phase is whatever the action reports,
  /// then ends as "complete" or "failed"; Completed and Total are written and read with
  /// Interlocked.
  /// </summary>
  sealed class Job(string key) {
    internal readonly string Id=Guid.NewGuid().ToString("D");
    internal readonly string Key=key;
    /// <summary>
    /// Volatile because the worker thread writes State and Phase while polling threads read them.
    /// </summary>
    internal volatile string State="running";
    internal volatile string Phase="preparing";
    internal long Completed;
    internal long Total;
    internal object? Result;
  }

  /// <summary>
  /// An already open folder is returned even when 32 stores are open; only a new folder past the
  /// cap throws.
  /// </summary>
  internal static NativePeerStore Store(string folder) {
    folder=NativePeerContract.Root(folder);
    lock(StoreGate) {
      if(Stores.TryGetValue(folder,out var existing))return existing;
      if(Stores.Count>=32)throw new IOException("Close other native peer stores before opening more");
      return Stores[folder]=new NativePeerStore(folder);
    }
  }
  /// <summary>
  /// Disposes every cached store and empties the cache, so a later Store call opens a fresh
  /// instance.
  /// </summary>
  internal static void CloseStoresForTests() {
    lock(StoreGate) {
      foreach(var store in Stores.Values)store.Dispose();
      Stores.Clear();
    }
  }

  /// <summary>
  /// Returns an anonymous `{jobId}` right away; the action gets a progress callback taking a phase,
  /// a completed count and a total.
  /// </summary>
  static object StartJob(string key,Func<Action<string,long,long>,object> action) {
    lock(Jobs) {
      // Only a running job blocks a new one; once a job for this key has finished, the same key
      // starts a fresh job.
      var active=Jobs.Values.FirstOrDefault(a=>a.Key==key&&a.State=="running");
      if(active!=null)return new {jobId=active.Id};
      // Pruning frees room from finished jobs only: with 256 entries of which 200 are finished,
      // 128 are removed and the new job fits; if all 256 are running, the next line throws.
      if(Jobs.Count>=256)
        foreach(var pair in Jobs.Where(pair=>pair.Value.State!="running").Take(128))Jobs.TryRemove(pair.Key,out _);
      if(Jobs.Count>=256)throw new IOException("Native background work capacity reached");
      var job=new Job(key);Jobs[job.Id]=job;
      // Not awaited, so the caller gets the id before the work starts.
      _=Task.Run(()=>{try{
          job.Result=action((phase,completed,total)=>{job.Phase=phase;Interlocked.Exchange(ref job.Completed,completed);Interlocked.Exchange(ref job.Total,total);});
          // Result is set before State becomes "complete". Any exception marks the job "failed"
          // and its message is not kept.
          job.Phase="complete";job.State="complete";}catch{job.Phase="failed";job.State="failed";}});
      return new {jobId=job.Id};
    }
  }

  /// <summary>
  /// Text throws if the property is absent, and throws InvalidDataException if it is JSON null.
  /// </summary>
  static string Text(JsonElement value,string name)=>value.GetProperty(name).GetString()??throw new InvalidDataException("Missing native peer argument");
  /// <summary>
  /// Returns null both for an absent property and for an explicit JSON null.
  /// </summary>
  static string? Optional(JsonElement value,string name)=>value.TryGetProperty(name,out var v)&&v.ValueKind!=JsonValueKind.Null?v.GetString():null;
  static long Number(JsonElement value,string name)=>value.GetProperty(name).GetInt64();
  /// <summary>
  /// Serialized with the contract's JSON options so every reply has the same envelope shape.
  /// </summary>
  static JsonElement Success(object result)=>JsonSerializer.SerializeToElement(new {success=true,result},NativePeerContract.Json);

  /// <summary>
  /// Runs on the thread pool, and every action needs a "folder". Exceptions surface through the
  /// returned task rather than as a failure envelope.
  /// </summary>
  internal static Task<JsonElement> DispatchAsync(string action,JsonElement payload)=>Task.Run(()=>{
    if(action=="native-pairing-open"){
      var store=Store(Text(payload,"folder"));
      // deadlineSeconds is optional and becomes 0 when absent.
      return Success(store.PairingOpen(Text(payload,"pairingId"),Text(payload,"key"),Optional(payload,"sourcePath"),Optional(payload,"projectId"),Optional(payload,"nativeProjectId"),payload.TryGetProperty("deadlineSeconds",out var deadline)?deadline.GetInt32():0));
    }
    if(action=="native-pairing-close")return Success(Store(Text(payload,"folder")).PairingClose(Text(payload,"pairingId")));
    // From here on the folder's store is opened or reused before the action name is checked, so an
    // unsupported action still counts toward the 32-store cap.
    var store2=Store(Text(payload,"folder"));
    if(action=="native-prepare-start"){
      var nativeId=Text(payload,"nativeId");
      var revision=Number(payload,"revision");
      // Recipient ids are normalized with NativePeerContract.Id, and the job is keyed by
      // checkpoint, so one prepare per checkpoint runs at a time.
      var recipients=payload.GetProperty("recipients").EnumerateArray().Select(item=>NativePeerContract.Id(item.GetString())).ToArray();
      return Success(StartJob(Text(payload,"checkpoint"),p=>store2.Prepare(nativeId,revision,recipients,p)));
    }
    // All three are keyed by id; seal ignores the progress callback, while input and extract both
    // run Assemble.
    if(action is "native-seal" or "native-input" or "native-extract"){
      var id=Text(payload,"id");
      return Success(StartJob(id,p=>action=="native-seal"?store2.SealInventory(id):store2.Assemble(id,p)));
    }
    // Remaining actions run synchronously inside this task; those returning nothing go through Do
    // and report `{ok:true}`.
    object result=action switch{
      "native-init"=>store2.Initialize(Text(payload,"projectId"),Optional(payload,"key"),Optional(payload,"sourcePath"),Optional(payload,"nativeProjectId")),
      "native-state"=>store2.Binding(),
      "native-bind"=>store2.BindAccount(Text(payload,"accountId")),
      "native-bootstrap-key"=>store2.BootstrapKey(Text(payload,"key"),Optional(payload,"nativeProjectId")),
      "native-pairing"=>Pairing(store2.Binding()),
      "native-versions"=>new{versions=store2.Versions()},
      "native-offers"=>new{offers=store2.Offers(Text(payload,"accountId"),payload.TryGetProperty("latest",out var latest)&&latest.GetBoolean())},
      "native-target"=>Do(()=>store2.Target(Text(payload,"checkpoint"),Text(payload,"accountId"))),
      "native-receipt"=>Do(()=>store2.Acknowledge(Text(payload,"checkpoint"),Text(payload,"accountId"),Text(payload,"manifestHash"))),
      "native-manifest"=>store2.ManifestPage(Text(payload,"checkpoint"),Number(payload,"cursor"),64),
      "native-incoming"=>store2.BeginIncoming(JsonSerializer.Deserialize<NativePeerHeader>(payload.GetProperty("header"),NativePeerContract.Json)!,Text(payload,"senderId")),
      "native-inventory"=>store2.AppendManifest(Text(payload,"checkpoint"),Number(payload,"cursor"),payload.GetProperty("records")),
      "native-needed"=>store2.Needed(Text(payload,"checkpoint"),Optional(payload,"after")??""),
      "native-begin-block"=>store2.BeginBlock(Text(payload,"checkpoint"),Text(payload,"hash"),Text(payload,"session")),
      "native-read-block"=>checked(store2.ReadBlock(Text(payload,"checkpoint"),Text(payload,"hash"),(int)Number(payload,"offset"),(int)Number(payload,"count"))),
      "native-write-block"=>store2.WriteBlock(Text(payload,"checkpoint"),Text(payload,"hash"),Text(payload,"session"),checked((int)Number(payload,"offset")),Text(payload,"data")),
      "native-adopt"=>store2.Adopt(Text(payload,"checkpoint")),
      "native-job"=>JobState(Text(payload,"id")),
      "native-job-cancel"=>CancelJob(Text(payload,"id")),
      _=>throw new InvalidDataException("Unsupported native peer operation")
    };
    return Success(result!);
  });

  /// <summary>
  /// The state of a background job started by StartJob; an unknown id reads as missing.
  /// </summary>
  static object JobState(string id)=>Jobs.TryGetValue(NativePeerContract.Id(id),out var job)?(object)new{jobId=job.Id,state=job.State,phase=job.Phase,completed=Interlocked.Read(ref job.Completed),total=Interlocked.Read(ref job.Total),result=job.State=="complete"?job.Result:null}:new{jobId=id,state="missing",phase="missing",completed=0L,total=0L,result=(object?)null};
  /// <summary>
  /// A running job cannot be interrupted; a finished one is forgotten.
  /// </summary>
  static object CancelJob(string id)=>Jobs.TryGetValue(NativePeerContract.Id(id),out var job)&&job.State!="running"&&Jobs.TryRemove(id,out _)?(object)new{cancelled=true,state=job.State}:new{cancelled=false,state=job?.State??"missing"};
  /// <summary>
  /// Adapts a void store call to the reply shape by returning `{ok:true}` after it completes.
  /// </summary>
  static object Do(Action action){action();return new{ok=true};}
  /// <summary>
  /// Projects the binding onto four fields, including its key, for the native-pairing reply.
  /// </summary>
  static object Pairing(NativePeerBinding binding)=>new{format=binding.Format,id=binding.ProjectId,key=binding.Key,nativeProjectId=binding.NativeProjectId};
}

/*
 * Tests the results store and recovery end to end on a backup copy of a reference project.
 * Visibility-only and no-op saves must keep the revision and leave results current. An
 * artificially bumped revision must first show as stale and then be recovered, while tampered
 * results or real model edits must make recovery throw InvalidDataException. Direct and chunked
 * saves are both covered, and each step builds on the state left by the one before, so their order
 * matters.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace BrasaRix.Desktop;
internal static class ResultsPresentationTests{
internal static async Task RunAsync(string reference,string parent){
var path=Path.Combine(parent,"presentation-copy"); Directory.CreateDirectory(path);
using(var source=BrasaRixProjectStore.OpenConnection(Path.Combine(reference,"project.sqlite"),SqliteOpenMode.ReadOnly))
using(var target=BrasaRixProjectStore.OpenConnection(Path.Combine(path,"project.sqlite"),SqliteOpenMode.ReadWriteCreate)){source.Open();target.Open();source.BackupDatabase(target);}
var before=await BrasaRixProjectStore.LoadAsync(path);var model=JsonNode.Parse(before.Model.GetRawText())!;model["infos"]!["visible"]!["roads"]=false;
var saved=await BrasaRixProjectStore.SaveModelAsync(path,JsonSerializer.SerializeToElement(model),before.Revision,null,default,false,true);
Check(saved.Revision==before.Revision,"Visibility must preserve the numerical model revision.");
var visibility=await BrasaRixProjectStore.LoadAsync(path);Check(!visibility.Model.GetProperty("infos").GetProperty("visible").GetProperty("roads").GetBoolean(),"Visibility must still persist.");
saved=await BrasaRixProjectStore.SaveModelAsync(path,saved.Model,saved.Revision,null,default,false,true);
Check(saved.Revision==before.Revision,"A no-op save must preserve result compatibility.");
var current=await ready();
Check(!current.GetProperty("runs")[0].GetProperty("stale").GetBoolean(),"Static results must survive visibility saves.");
Check((await ready()).GetProperty("analysisSnapshotCount").GetInt32()==1,"Dynamic and microscopic snapshots must survive visibility saves.");
var reshownSource=saved.Model;
var reshown=JsonNode.Parse(reshownSource.GetRawText())!;reshown["infos"]!["visible"]!["roads"]=true;
Check(await ChunkSave(path,JsonSerializer.SerializeToElement(reshown),saved.Revision)==saved.Revision,"Chunked desktop saves must preserve visibility-only revisions.");
Check(!(await ready()).GetProperty("runs")[0].GetProperty("stale").GetBoolean(),"Chunked saves must preserve static results.");
// Raising the stored revision with raw SQL makes the results look stale without any model change,
// which is the case RecoverAsync repairs.
mutate("UPDATE project_state SET revision=revision+1");
var legacyStale=await ready();
Check(legacyStale.GetProperty("runs")[0].GetProperty("stale").GetBoolean(),"Legacy revision must first be detected as stale.");
await ResultsPresentationRecovery.RecoverAsync(path,reference);
var recovered=await ready();
Check(!recovered.GetProperty("runs")[0].GetProperty("stale").GetBoolean(),"Verified legacy visibility saves must be recoverable.");
Check((await ready()).GetProperty("analysisSnapshotCount").GetInt32()==1,"Recovery must restore the saved analysis.");
// A one-unit flow change on one arc must break the table hash. The next statement undoes it, so
// the later rejections come only from model edits.
mutate("UPDATE ms_assignment_arcs SET flow_vehicles_per_hour=flow_vehicles_per_hour+1 WHERE link_ordinal=0");
await Reject(()=>ResultsPresentationRecovery.RecoverAsync(path,reference));
mutate("UPDATE ms_assignment_arcs SET flow_vehicles_per_hour=flow_vehicles_per_hour-1 WHERE link_ordinal=0");
var current2=await BrasaRixProjectStore.LoadAsync(path);var changedNetwork=JsonNode.Parse(current2.Model.GetRawText())!;
changedNetwork["links"]![0]!["properties"]!["capa"]=900;
var afterNetworkEdit=await BrasaRixProjectStore.SaveModelAsync(path,JsonSerializer.SerializeToElement(changedNetwork),current2.Revision,null,default,false,true);
Check(afterNetworkEdit.Revision==current2.Revision+1,"Capacity changes must advance the model revision.");
var invalidated=await ready();
Check(invalidated.GetProperty("runs")[0].GetProperty("stale").GetBoolean(),"Capacity changes must invalidate old results.");
// This is rejected because the project fields now differ from the reference beyond visibility.
await Reject(()=>ResultsPresentationRecovery.RecoverAsync(path,reference));
// Whatever the capacity value, the added demandScale change keeps the fields different from the
// reference, so recovery must reject again.
changedNetwork["links"]![0]!["properties"]!["capa"]=1800;changedNetwork["infos"]!["demandScale"]=2;
var afterModelEdit=await BrasaRixProjectStore.SaveModelAsync(path,JsonSerializer.SerializeToElement(changedNetwork),afterNetworkEdit.Revision,null,default,false,true);
await Reject(()=>ResultsPresentationRecovery.RecoverAsync(path,reference));
var current3=await BrasaRixProjectStore.LoadAsync(path);var chunked=JsonNode.Parse(current3.Model.GetRawText())!;chunked["links"]![0]!["properties"]!["capa"]=1200;
Check(await ChunkSave(path,JsonSerializer.SerializeToElement(chunked),current3.Revision)==current3.Revision+1,"Chunked network edits must advance the revision.");
Console.WriteLine("Results presentation checks passed: visibility, no-op saves, legacy recovery, changed results, capacity and model parameters.");
// ready fetches the catalog through ResultsStore; the checks read runs[0].stale and
// analysisSnapshotCount from it.
async Task<JsonElement> ready()=>await ResultsStore.DispatchAsync(path,"catalog",JsonSerializer.SerializeToElement(new{}));
// mutate writes outside the store API and outside any transaction, standing for an external edit
// to the database file.
void mutate(string text){using var db=BrasaRixProjectStore.OpenConnection(Path.Combine(path,"project.sqlite"),SqliteOpenMode.ReadWrite);db.Open();using var command=db.CreateCommand();command.CommandText=text;command.ExecuteNonQuery();}
}
/// <summary>
/// Replays a model through a chunked replace session. Nodes and links each go as one whole chunk
/// and every other top-level property as a field, with one ordinal counter shared across properties
/// in enumeration order. total is the node count plus the link count, e.g. 10 nodes and 14 links
/// give 24.
/// </summary>
static async Task<long> ChunkSave(string path,JsonElement model,long revision){
int total=model.GetProperty("nodes").GetArrayLength()+model.GetProperty("links").GetArrayLength();
var session=await BrasaRixProjectStore.BeginChunkedReplaceAsync(path,revision,total);
try{
var ordinal=0;
foreach(var property in model.EnumerateObject()){
if(property.Name is "nodes" or "links")await session.WriteCollectionChunkAsync(property.Name,"array",ordinal,0,property.Value,true);
else await session.WriteFieldAsync(property.Name,ordinal,property.Value);
ordinal++;
}
return (await session.CompleteAsync()).Revision;
}finally{await session.DisposeAsync();}}
static async Task Reject(Func<Task<object>> operation){
// Only InvalidDataException counts as a rejection. Success falls through to the throw below, and
// any other exception propagates.
try{await operation();}catch(InvalidDataException){return;}
throw new InvalidOperationException("Recovery accepted incompatible evidence.");
}
/// <summary>
/// Throws with the message when the condition is false; the discard is needed because a throw
/// expression must sit inside an expression.
/// </summary>
static void Check(bool ok,string message)=>_=ok?0:throw new InvalidOperationException(message);
}

/*
 * Re-stamps saved assignment runs and result snapshots with a project's current revision when that
 * revision moved on without a real model change, after proving this against a reference copy of
 * the project. All work runs inside one transaction on the current database. It rechecks the
 * stored revision, compares the model fields with visibility removed, finds the run ids common to
 * both databases and hashes each result table in both. It writes an evidence row and updates
 * source_revision only if every check matches; any mismatch throws before commit, so disposing the
 * transaction rolls everything back.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace BrasaRix.Desktop;
internal static class ResultsPresentationRecovery{
internal static async Task<object> RecoverAsync(string projectPath, string referencePath){
var current=await BrasaRixProjectStore.InspectAsync(projectPath);
var reference=await BrasaRixProjectStore.InspectAsync(referencePath);
var signalNow=BrasaRix.SignalSupply_GPT.SignalSupplyStore_GPT.Read_GPT(projectPath);
var signalReference=BrasaRix.SignalSupply_GPT.SignalSupplyStore_GPT.Read_GPT(referencePath);
// Recovery is refused outright when the signal supply read from the two project folders hashes
// differently.
if(signalNow.Hash!=signalReference.Hash)throw new InvalidDataException("Signal supply differs from the reference snapshot.");
using var db=BrasaRixProjectStore.OpenConnection(current.DatabasePath,SqliteOpenMode.ReadWrite);
using var reference2=BrasaRixProjectStore.OpenConnection(reference.DatabasePath,SqliteOpenMode.ReadOnly);
db.Open();reference2.Open();
using var tx=db.BeginTransaction();
using(var revisionNow=db.CreateCommand()){revisionNow.Transaction=tx;revisionNow.CommandText="SELECT revision FROM project_state";if(Convert.ToInt64(revisionNow.ExecuteScalar())!=current.Revision)throw new InvalidOperationException("Project changed during recovery.");}
var fields=LoadFields(db);var referenceFields=LoadFields(reference2);
// Fields match only if both sides have the same names and each value is deep-equal after
// LoadFields has dropped infos.visible. A field present in only one project fails either the count
// or the lookup.
if(fields.Count!=referenceFields.Count||fields.Any(pair=>!referenceFields.TryGetValue(pair.Key,out var value)||!JsonNode.DeepEquals(pair.Value,value)))throw new InvalidDataException("The saved models differ beyond layer visibility; results cannot be recovered.");
// Only runs saved in both databases are verified and re-stamped; runs that exist only in the
// current project keep their old source_revision.
var matchingRuns=RunIds(db);matchingRuns.IntersectWith(RunIds(reference2));if(matchingRuns.Count==0)throw new InvalidDataException("No matching saved assignments in the reference.");
var evidence=new Dictionary<string,string>();
var collections=new List<string>{"collection_catalog","ms_matrix_runs","ms_matrix_axes","ms_matrix_layers","ms_matrix_rows","ms_assignment_runs","ms_assignment_arcs","ms_assignment_convergence","ms_assignment_method_GPT","ms_result_snapshots"};
using(var names=db.CreateCommand()){names.Transaction=tx;names.CommandText="SELECT name FROM collection_catalog ORDER BY name";using var reader=names.ExecuteReader();while(reader.Read()){var collection=reader.GetString(0);if(collection.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='_'))throw new InvalidDataException("Invalid collection name.");collections.Add(collection);}}
foreach(var collection in collections){
// Columns that legitimately differ between the copies are left out of the hash: project_id
// everywhere, source_revision on runs and snapshots, snapshot_id on snapshots, and ordinal in the
// catalog.
var ignored=collection=="ms_assignment_runs"?new[]{"project_id","source_revision"}:collection=="ms_result_snapshots"?new[]{"project_id","source_revision","snapshot_id"}:collection=="collection_catalog"?new[]{"ordinal"}:new[]{"project_id"};
var hash=TableHash(db,collection,ignored);
if(hash!=TableHash(reference2,collection,ignored))throw new InvalidDataException("Reference evidence differs: "+collection);
evidence.Add(collection,hash);
}
var bindings=new Dictionary<string,List<object>>();
// Records the id and the pre-update source_revision of each row about to be re-stamped, limited to
// the matching set for runs, so the evidence keeps the old values.
foreach(var spec in new[]{("ms_assignment_runs","run_id"),("ms_result_snapshots","snapshot_id")}){
using var updates=db.CreateCommand();updates.Transaction=tx;updates.CommandText=$"SELECT {spec.Item2},source_revision FROM {spec.Item1} WHERE project_id=$project";updates.Parameters.AddWithValue("$project",current.ProjectId);
var rows=new List<object>();
using(var reader=updates.ExecuteReader()){while(reader.Read()){if(spec.Item1!="ms_assignment_runs"||matchingRuns.Contains(reader.GetString(0)))rows.Add(new{id=reader.GetString(0),revision=reader.GetInt64(1)});}bindings.Add(spec.Item1,rows);}}
var id=Guid.NewGuid().ToString("N");
var evidenceText=JsonSerializer.Serialize(new{reference=Path.GetFullPath(referencePath),referenceProject=reference.ProjectId,referenceRevision=reference.Revision,recoveredRevision=current.Revision,basis="verified-layer-visibility-only",
assignmentRuns=matchingRuns,evidence,snapshots=bindings});
// One batch creates the audit table on first use, stores the evidence row and re-stamps every
// snapshot of the project, not only those tied to matching runs.
using var mark=db.CreateCommand();mark.Transaction=tx;mark.CommandText="CREATE TABLE IF NOT EXISTS ms_result_revision_recovery (\n  recovery_id TEXT PRIMARY KEY, created_utc TEXT NOT NULL, evidence_json TEXT NOT NULL);\nINSERT INTO ms_result_revision_recovery VALUES ($id,$utc,$evidence);\nUPDATE ms_result_snapshots SET source_revision=$revision WHERE project_id=$project;";
mark.Parameters.AddWithValue("$id",id);mark.Parameters.AddWithValue("$utc",DateTimeOffset.UtcNow.ToString("O",CultureInfo.InvariantCulture));mark.Parameters.AddWithValue("$evidence",evidenceText);mark.Parameters.AddWithValue("$revision",current.Revision);mark.Parameters.AddWithValue("$project",current.ProjectId);mark.ExecuteNonQuery();
foreach(var run in matchingRuns){using var update=db.CreateCommand();update.Transaction=tx;update.CommandText="UPDATE ms_assignment_runs SET source_revision=$revision WHERE project_id=$project AND run_id=$run";update.Parameters.AddWithValue("$revision",current.Revision);update.Parameters.AddWithValue("$project",current.ProjectId);update.Parameters.AddWithValue("$run",run);update.ExecuteNonQuery();}
tx.Commit();
return new{recoveryId=id,projectId=current.ProjectId,recoveredRevision=current.Revision,assignmentRuns=bindings.ToDictionary(pair=>pair.Key,pair=>pair.Value.Count),evidence};
// Reads every model field except id and removes infos.visible from each, so toggling layer
// visibility never counts as a difference. Local functions capture db and tx: commands on db get
// tx, while the read-only reference has no transaction.
Dictionary<string,JsonNode> LoadFields(SqliteConnection connection){
using var command=connection.CreateCommand();if(connection==db)command.Transaction=tx;command.CommandText="SELECT name,json FROM project_fields WHERE name<>'id' ORDER BY name";
var values=new Dictionary<string,JsonNode>();using var reader=command.ExecuteReader();
while(reader.Read()){var name=reader.GetString(0);var value=JsonNode.Parse(reader.GetString(1))!;if(name=="infos"&&value is JsonObject infos)infos.Remove("visible");values.Add(name,value);}
return values;}
HashSet<string> RunIds(SqliteConnection connection){
using var command=connection.CreateCommand();if(connection==db)command.Transaction=tx;command.CommandText="SELECT run_id FROM ms_assignment_runs";
using var reader=command.ExecuteReader();var values=new HashSet<string>(StringComparer.Ordinal);while(reader.Read())values.Add(reader.GetString(0));return values;}
// Hashes a table with SHA-256 over its column list and its rows sorted by every kept column, so
// the order rows are stored in does not matter.
string TableHash(SqliteConnection connection,string table,params string[] ignored){
using var headings=connection.CreateCommand();if(connection==db)headings.Transaction=tx;headings.CommandText="PRAGMA table_info(\""+table+"\")";
var columns=new List<string>();using(var reader2=headings.ExecuteReader()){while(reader2.Read())if(!ignored.Contains(reader2.GetString(1)))columns.Add(reader2.GetString(1));}
if(columns.Count==0)return "absent";
var select=string.Join(",",columns.Select(column=>"\""+column.Replace("\"","\"\"")+"\""));
using var query=connection.CreateCommand();if(connection==db)query.Transaction=tx;string where="";
// For run-keyed tables only matching runs are hashed. The lazy Select adds $run0, $run1 and so on
// to the command while string.Join enumerates it, so names and parameters line up. matchingRuns is
// non-empty here, so the IN list is never empty.
if(table is "ms_assignment_runs" or "ms_assignment_arcs" or "ms_assignment_convergence" or "ms_assignment_method_GPT"){var parameters=matchingRuns.Order(StringComparer.Ordinal).Select((id,index)=>{var name="$run"+index;query.Parameters.AddWithValue(name,id);return name;});where=" WHERE run_id IN ("+string.Join(",",parameters)+")";}
query.CommandText=$"SELECT {select} FROM \"{table}\"{where} ORDER BY {select}";
using var hashing=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);hashing.AppendData(Encoding.UTF8.GetBytes(select+"\n"));
// Each row goes in as a JSON array of its values plus a newline, so a row (3, 'a') contributes
// [3,"a"] and a line break.
using var reader3=query.ExecuteReader();while(reader3.Read()){var values=new object?[reader3.FieldCount];reader3.GetValues(values);hashing.AppendData(JsonSerializer.SerializeToUtf8Bytes(values));hashing.AppendData(new byte[]{0x0a});}
return Convert.ToHexStringLower(hashing.GetHashAndReset());}
}
}

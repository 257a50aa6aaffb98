/*
 * Serves vehicle trajectories stored in a read-only SQLite file inside a project, in two steps
 * that must run in order. Register checks that the descriptor's path lies under the project
 * directory and that the file matches its SHA-256. It then reads the sorted clock and caches a
 * Source under a key derived from project id, revision, path and hash, and returns that key.
 * DispatchAsync takes the key back, rechecks project identity, revision, file size and timestamp,
 * then returns either two neighbouring frames of vehicle states or per-link speed, density and
 * flow series. The cache is shared static state guarded by Sync.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;
/// <summary>
/// Clock holds the file's distinct sample times in ascending order. Lengths is indexed by link
/// index in the order of input.network.links.
/// </summary>
internal static class LegacyMicroscopicSqliteTrajectories{private sealed record Source(string ProjectId,long Revision,string Path,string Hash,long Length,DateTime Modified,double[] Clock,double[]Lengths);
/// <summary>
/// The cache holds at most 8 sources. Connections are read-only and unpooled, so each one closes
/// its file when disposed.
/// </summary>
private static readonly Dictionary<string,Source> Sources=[];static readonly object Sync=new();internal const string Schema="brasarix.microscopic-trajectories/1";private static SqliteConnection Open(string path){var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());c.Open();return c;}
/// <summary>
/// Produces lowercase hex so it can be compared directly with the descriptor's sha256 string.
/// </summary>
internal static string Hash(string path){using var input=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();}
/// <summary>
/// The separator appended to the project prefix stops a sibling such as "proj2" from passing as
/// inside "proj". A cached source is reused without rehashing while its length and UTC write time
/// are unchanged; otherwise the whole file is hashed again and the clock reread. Fewer than two
/// clock values, or a non-finite one, is rejected. At 8 entries one key is removed before the new
/// one is stored.
/// </summary>
internal static JsonObject Register(BrasaRixProjectIdentity project,JsonElement descriptor,JsonElement input){if(descriptor.GetProperty("schema").GetString()!=Schema)throw new InvalidDataException("Unsupported microscopic trajectory data.");var path=Path.GetFullPath(Path.Combine(project.ProjectDirectory,descriptor.GetProperty("path").GetString()!));if(!path.StartsWith(Path.GetFullPath(project.ProjectDirectory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Trajectory data must belong to this project.");var hash=descriptor.GetProperty("sha256").GetString()??"";var info=new FileInfo(path);var key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{project.ProjectId}:{project.Revision}:{path}:{hash}"))).ToLowerInvariant();Source? qualified;lock(Sync)Sources.TryGetValue(key,out qualified);if(qualified is null||qualified.Length!=info.Length||qualified.Modified!=info.LastWriteTimeUtc){if(Hash(path)!=hash)throw new InvalidDataException("Microscopic trajectory checksum changed.");using var connection=Open(path);using var command=connection.CreateCommand();command.CommandText="SELECT t FROM clock ORDER BY t";using var reader=command.ExecuteReader();var clock=new List<double>();while(reader.Read())clock.Add(reader.GetDouble(0));if(clock.Count<2||clock.Any(t=>!double.IsFinite(t)))throw new InvalidDataException("Invalid microscopic trajectory clock.");qualified=new(project.ProjectId,project.Revision,path,hash,info.Length,info.LastWriteTimeUtc,[..clock],[..input.GetProperty("network").GetProperty("links").EnumerateArray().Select(l=>l.GetProperty("leng").GetDouble())]);lock(Sync){if(Sources.Count>=8)Sources.Remove(Sources.Keys.First());Sources[key]=qualified;}}
// The caller must pass this key as samplingKey to DispatchAsync.
return new(){["key"]=key,["clock"]=JsonSerializer.SerializeToNode(qualified.Clock)};}
/// <summary>
/// Listed failures are logged with their detail but surface only as one localized message, and
/// other exception types propagate unchanged.
/// </summary>
internal static async Task<JsonElement> DispatchAsync(string path,string command,JsonElement args){try{return await DispatchCoreAsync(path,command,args);}catch(Exception exception)when(exception is InvalidDataException or IOException or SqliteException or InvalidOperationException or KeyNotFoundException or JsonException){System.Diagnostics.Trace.TraceWarning("Microscopic trajectory sampling: {0}",exception.Message);throw new InvalidOperationException(StudioLocalization.Text("Saved reference results are missing or incompatible."));}}
/// <summary>
/// The caller's expectedProjectId and expectedRevision must equal the project's current values, so
/// results from an edited project are refused.
/// </summary>
private static async Task<JsonElement> DispatchCoreAsync(string path,string command,JsonElement args){var project=await BrasaRixProjectStore.InspectAsync(path);if(args.GetProperty("expectedProjectId").GetString()!=project.ProjectId||args.GetProperty("expectedRevision").GetInt64()!=project.Revision)throw new InvalidOperationException("The project changed. Refresh Results Studio.");
Source? sourceValue;
// An unknown key leaves sourceValue null and is rejected just below.
lock(Sync)
Sources.TryGetValue(args.GetProperty("samplingKey").GetString()!,out sourceValue);
// A key registered for another project, another revision or a path outside this project is refused
// the same way as a missing one.
if(sourceValue is null||sourceValue.ProjectId!=project.ProjectId||sourceValue.Revision!=project.Revision||!sourceValue.Path.StartsWith(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The microscopic result is unavailable. Reopen its map.");
// Only size and write time are compared here; the content hash is checked in Register.
var file=new FileInfo(sourceValue.Path);if(!file.Exists||sourceValue.Length!=file.Length||sourceValue.Modified!=file.LastWriteTimeUtc)throw new InvalidDataException("Microscopic trajectory data changed. Reopen its map.");
// The time is clamped to the clock range and the nearest earlier sample is found. With Clock
// [0,10,20] and t0=15, BinarySearch returns ~2, so center is 1 and frames at 10 and 20 are
// returned. If t0=25, it clamps to 20 at index 2, and only that one frame is returned. A link
// index outside Lengths, or a non-finite position or speed, aborts the whole request.
using var connection=Open(sourceValue.Path);if(command=="micro_trajectory_sample"){var t0=args.GetProperty("time").GetDouble();if(!double.IsFinite(t0))throw new InvalidDataException("Invalid microscopic sampling time.");t0=Math.Clamp(t0,sourceValue.Clock[0],sourceValue.Clock[^1]);var center=Array.BinarySearch(sourceValue.Clock,t0);if(center<0)center=Math.Max(0,~center-1);var frames=new JsonArray();for(var q=center;q<=Math.Min(center+1,sourceValue.Clock.Length-1);q++){using var c=connection.CreateCommand();c.CommandText="SELECT vehicle,link,lane,position,speed FROM trajectory WHERE t=$t ORDER BY vehicle";c.Parameters.AddWithValue("$t",sourceValue.Clock[q]);using var r=c.ExecuteReader();var rows=new JsonArray();while(r.Read()){var li=r.GetInt32(1);var pos=r.GetDouble(3);var speed=r.GetDouble(4);if(li<0||li>=sourceValue.Lengths.Length||!double.IsFinite(pos)||!double.IsFinite(speed))throw new InvalidDataException("Invalid microscopic trajectory state.");rows.Add(new JsonObject{["vehicleId"]=r.GetString(0),["userGroupId"]="car",["linkId"]=li.ToString(CultureInfo.InvariantCulture),["laneIndex"]=r.GetInt32(2),["position"]=pos,["speed"]=speed});}frames.Add(new JsonObject{["time"]=sourceValue.Clock[q],["vehicles"]=rows});}return JsonSerializer.SerializeToElement(new JsonObject{["frames"]=frames,["time"]=t0});}
// Any other command is treated as a link series. Per clock time, density is count×1000 divided by
// the link length, and speed is the SQL average scaled by 3.6. For example, 3 vehicles on a
// 500-long link averaging 10 give density 6, speed 36 and flow 216. A time with no vehicles gives
// a null speed and zero density and flow.
var link=args.GetProperty("linkIndex").GetInt32();if(link<0||link>=sourceValue.Lengths.Length)throw new InvalidDataException("Unknown microscopic road.");using var cmd=connection.CreateCommand();cmd.CommandText="SELECT t,COUNT(*),AVG(speed) FROM trajectory WHERE link=$link GROUP BY t ORDER BY t";cmd.Parameters.AddWithValue("$link",link);using var rd=cmd.ExecuteReader();var present=new Dictionary<double,(long Count,double Speed)>();while(rd.Read())present.Add(rd.GetDouble(0),(rd.GetInt64(1),rd.GetDouble(2)*3.6));var speeds=new JsonArray();var density=new JsonArray();var flow=new JsonArray();foreach(var t in sourceValue.Clock){present.TryGetValue(t,out var measured);var D=measured.Count*1000d/sourceValue.Lengths[link];speeds.Add(measured.Count>0?JsonValue.Create(measured.Speed):null);density.Add(D);flow.Add(measured.Count>0?D*measured.Speed:0);}return JsonSerializer.SerializeToElement(new JsonObject{["method"]="micro",["kind"]="link",["originSeconds"]=0,["clock"]=JsonSerializer.SerializeToNode(sourceValue.Clock),["start"]=sourceValue.Clock[0],["end"]=sourceValue.Clock[^1],["speed"]=speeds,["density"]=density,["flow"]=flow,["exactBoundaryCounts"]=false});}}

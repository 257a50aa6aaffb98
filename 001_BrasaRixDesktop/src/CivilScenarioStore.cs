/*
 * Stores and reads civil scenario manifests under a project's scenarios folder, keyed by kind and
 * a 32-hex-digit id. Project checks the caller's expected project id and revision before any work
 * is done. Folder is where kind and id are checked, and List and Read build every scenario path
 * through it. Text checks short user-entered strings.
 */
using System.IO;
using System.Text.Json;
using BrasaRix.Calendar;
namespace BrasaRix.Desktop;
/// <summary>Central, project-contained civil scenario storage for governed operational analyses.</summary>
internal static class CivilScenarioStore
{
 internal static JsonElement Json(object value)=>JsonSerializer.SerializeToElement(value,CalendarFiles.Json);
 internal static async Task<BrasaRixProjectIdentity> Project(string path,JsonElement args)
 {
  var identity=await BrasaRixProjectStore.InspectAsync(path);
  // Both properties must be present, because GetProperty throws when one is missing. Any mismatch
  // means the caller has to inspect the project again before retrying.
  if(args.GetProperty("expectedProjectId").GetString()!=identity.ProjectId||
     args.GetProperty("expectedRevision").GetInt64()!=identity.Revision)
   throw new InvalidOperationException("The project changed; refresh before continuing.");
  return identity;
 }
 internal static string Folder(string project,string kind,string id)
 {
  // Only three kinds pass. The id must be exactly 32 hex digits with no hyphens (format N), so
  // values such as ".." or a braced GUID are rejected before any path is built.
  if((kind!="worksites"&&kind!="flood"&&kind!="drainage")||!Guid.TryParseExact(id,"N",out _))throw new InvalidDataException("Invalid civil scenario identity.");
  return ActivityDemandService.Contained(project,Path.Combine(project,"scenarios",kind,id));
 }
 internal static object[] List(BrasaRixProjectIdentity p,string kind)
 {
  // This call runs only to check kind, so an unknown kind throws before any directory is read.
  Folder(p.ProjectDirectory,kind,Guid.Empty.ToString("N"));
  var root=Path.Combine(p.ProjectDirectory,"scenarios",kind);
  // A kind that has no scenarios yet yields an empty list rather than an error.
  if(!Directory.Exists(root))return Array.Empty<object>();
  // Skips folders without a manifest or from another project and keeps the newest 100 by
  // createdAt text. Older revisions are still listed but marked stale.
  return Directory.EnumerateDirectories(root).Where(f=>Guid.TryParseExact(Path.GetFileName(f),"N",out _)).Select(f=>Folder(p.ProjectDirectory,kind,Path.GetFileName(f))).Where(f=>File.Exists(Path.Combine(f,"manifest.json"))).Select(f=>CalendarFiles.Read<JsonElement>(Path.Combine(f,"manifest.json"))).Where(m=>m.GetProperty("projectId").GetString()==p.ProjectId).OrderByDescending(m=>m.GetProperty("createdAt").GetString()).Take(100).Select(m=>new{manifest=m,stale=m.GetProperty("revision").GetInt64()!=p.Revision}).ToArray();
 }
 internal static JsonElement Read(BrasaRixProjectIdentity p,string kind,string id)
 {
  var manifest=CalendarFiles.Read<JsonElement>(Path.Combine(Folder(p.ProjectDirectory,kind,id),"manifest.json"));
  // List only marks an older revision stale, but reading a single plan demands an exact match on
  // both project id and revision.
  if(manifest.GetProperty("projectId").GetString()!=p.ProjectId||manifest.GetProperty("revision").GetInt64()!=p.Revision)throw new InvalidOperationException("This plan belongs to a different project or revision.");
  return manifest;
 }
 internal static string Text(JsonElement args,string key,int maximum=120)
 {
  var value=MatrixNativeCommands.Required(args,key).Trim();
  // Length is measured after trimming, so "  Ponte  " passes as "Ponte". An inner tab or newline,
  // as in "A\tB", is rejected.
  if(value.Length>maximum||value.Any(char.IsControl))throw new InvalidDataException("Invalid "+key+".");
  return value;
 }
}

/*
 * Records which project was last opened in a working directory and later restores or clears it,
 * using one small JSON marker file. The marker normally sits in the validated working directory,
 * but the BRASARIX_LAST_PROJECT_FILE environment variable can point it at an absolute path
 * instead. Remember writes the marker, FindAsync reads it back and confirms it against the project
 * store, and Forget deletes it only when it still names the given project.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
namespace BrasaRix.Desktop;
internal static class LastWorkspaceProject{private const string FileName=".brasarix-last-project.json";
/// <summary>
/// Web defaults serialize the record as camelCase and read property names case-insensitively.
/// </summary>
private static readonly JsonSerializerOptions Options=new(JsonSerializerDefaults.Web);
/// <summary>
/// A relative override path throws rather than being resolved against the current directory.
/// </summary>
private static string MarkerPath(string workingDirectory){var external=Environment.GetEnvironmentVariable("BRASARIX_LAST_PROJECT_FILE");if(!string.IsNullOrWhiteSpace(external)){if(!Path.IsPathFullyQualified(external))throw new InvalidDataException("Use an absolute startup preference path.");return Path.GetFullPath(external);}return Path.Combine(ProjectWorkingDirectory.Validate(workingDirectory),FileName);}
/// <summary>
/// The JSON goes to a uniquely named temp file that is then moved over the marker, so readers never
/// see a half-written marker; the finally block removes the temp file if the move did not happen.
/// </summary>
internal static void Remember(string workingDirectory,string projectPath,string projectId){if(string.IsNullOrWhiteSpace(projectId)||!Path.IsPathFullyQualified(projectPath))throw new InvalidDataException("A saved project identity is required.");var path=MarkerPath(workingDirectory);Directory.CreateDirectory(Path.GetDirectoryName(path)!);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temp,JsonSerializer.Serialize(new Marker(1,Path.GetFullPath(projectPath),projectId),Options));File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
/// <summary>
/// Every outcome reports available=true, and a missing, malformed, wrong-version or mismatched
/// marker, or any listed I/O, JSON or SQLite error, yields project=null instead of throwing. A
/// marker counts only if the store's project id at that path still equals the saved one.
/// </summary>
internal static async Task<object?> FindAsync(string workingDirectory){try{var path=MarkerPath(workingDirectory);if(!File.Exists(path))return new{available=true,project=(object?)null};var marker=JsonSerializer.Deserialize<Marker>(await File.ReadAllTextAsync(path),Options);if(marker is null||marker.Version!=1||string.IsNullOrWhiteSpace(marker.ProjectPath)||string.IsNullOrWhiteSpace(marker.ProjectId)||!Path.IsPathFullyQualified(marker.ProjectPath))return new{available=true,project=(object?)null};var project=await BrasaRixProjectStore.InspectAsync(marker.ProjectPath);if(project.ProjectId!=marker.ProjectId)return new{available=true,project=(object?)null};return new{available=true,project=(object?)new{projectId=project.ProjectId,name=project.Name,path=project.ProjectDirectory,revision=project.Revision,migrated=true,recovered=false}};}catch(Exception exception)when(exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException or Microsoft.Data.Sqlite.SqliteException){Trace.TraceWarning("Last project is unavailable: {0}",exception.Message);return new{available=true,project=(object?)null};}}
/// <summary>
/// The marker is deleted only when both the id and the full path match, with paths compared
/// case-insensitively, so a marker naming a different project survives.
/// </summary>
internal static void Forget(string workingDirectory,string projectPath,string projectId){var path=MarkerPath(workingDirectory);if(!File.Exists(path))return;var marker=JsonSerializer.Deserialize<Marker>(File.ReadAllText(path),Options);if(marker?.ProjectId==projectId&&!string.IsNullOrWhiteSpace(marker?.ProjectPath)&&!string.IsNullOrWhiteSpace(projectPath)&&string.Equals(Path.GetFullPath(marker.ProjectPath),Path.GetFullPath(projectPath),StringComparison.OrdinalIgnoreCase))File.Delete(path);}
/// <summary>
/// FindAsync accepts only Version 1.
/// </summary>
private sealed record Marker(int Version,string ProjectPath,string ProjectId);}

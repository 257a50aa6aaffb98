/*
 * Handles the web page's request to open a project folder in the system shell. TryHandle filters
 * incoming messages for the "open_project_folder" command and passes the arguments to Open. Open
 * checks that the path is absolute, holds project.sqlite, and stores the project id the page
 * expected, and only then launches the folder. Every outcome is posted back to the page with the
 * request id and a fixed prefix.
 */
namespace BrasaRix.Desktop;

using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class ProjectFolderCommands
{
    /// <summary>
    /// Marks failures whose message may be passed to the page. Any other exception is reported with
    /// a generic message instead.
    /// </summary>
    private sealed class FolderException(string message):InvalidOperationException(message);
    /// <summary>
    /// The optional launch delegate replaces Process.Start, so a caller can capture the start info
    /// without opening anything.
    /// </summary>
    internal static JsonObject Open(JsonElement arguments,Action<ProcessStartInfo>? launch=null)
    {
        var requested=arguments.GetProperty("projectPath").GetString();
        if(string.IsNullOrWhiteSpace(requested)||!Path.IsPathFullyQualified(requested))
            throw new FolderException(StudioLocalization.Text("The project folder is unavailable."));
        var folder=Path.GetFullPath(requested);
        var database=Path.Combine(folder,"project.sqlite");
        if(!Directory.Exists(folder)||!File.Exists(database))
            throw new FolderException(StudioLocalization.Text("The project folder is unavailable."));
        var builder=new SqliteConnectionStringBuilder{DataSource=database,Mode=SqliteOpenMode.ReadOnly,
            Pooling=false};
        // The connection is scoped to this block so the database is closed before the folder is
        // opened.
        using(var connection=new SqliteConnection(builder.ToString())){
            connection.Open();
            using var command=connection.CreateCommand();
            command.CommandText="SELECT project_id FROM project_state WHERE singleton=1";
            var expectedId=arguments.GetProperty("expectedProjectId").GetString();
            // A blank expected id is rejected outright. A missing project_state row yields null,
            // which never equals a non-blank id.
            if(string.IsNullOrWhiteSpace(expectedId)
                 ||!string.Equals(command.ExecuteScalar() as string,expectedId,StringComparison.Ordinal))
                throw new FolderException(
                    StudioLocalization.Text("The selected project does not match this folder."));
        }
        // UseShellExecute makes the operating system open the folder with its default handler
        // rather than trying to run it as a program.
        var startInfo=new ProcessStartInfo{FileName=folder,UseShellExecute=true};
        if(launch is null)Process.Start(startInfo);else launch(startInfo);
        return new JsonObject{["ok"]=true,["projectPath"]=folder};
    }
    internal static bool TryHandle(WebView2 browser,string requestJson)
    {
        // The cheap substring check skips JSON parsing for unrelated messages. Returning false
        // leaves the message for other handlers, and true means a response was posted.
        if(!requestJson.Contains("open_project_folder",StringComparison.Ordinal))return false;
        JsonDocument document;try{document=JsonDocument.Parse(requestJson);}catch(JsonException){return false;}
        using(document){
            var root=document.RootElement;
            if(root.ValueKind!=JsonValueKind.Object||
                !root.TryGetProperty("command",out var command)||
                command.ValueKind!=JsonValueKind.String||
                command.GetString()!="open_project_folder")return false;
            var requestId=root.TryGetProperty("requestId",out var id)&&id.ValueKind==JsonValueKind.String
                ?id.GetString():null;
            // A missing "arguments", "projectPath" or "expectedProjectId" property throws
            // KeyNotFoundException, and that ends up as the generic message.
            JsonObject result;try{result=Open(root.GetProperty("arguments"));}catch(Exception exception){
                var message=exception is FolderException?exception.Message:StudioLocalization.Text(
                    "The project folder could not be opened.");
                result=new JsonObject{["ok"]=false,["error"]=new JsonObject{
                    ["code"]="project_folder_unavailable",["message"]=message}};
            }
            // The requestId is echoed back, or null when it is absent or not a string, so the page
            // can match the reply to its request.
            var response=new JsonObject{["requestId"]=requestId,["result"]=result};
            browser.CoreWebView2.PostWebMessageAsString(
                "desktop-project-response:"+response.ToJsonString());return true;
        }
    }
}

/*
 * Runs an end-to-end check of the choice tools: a native agent service answers commands behind a
 * named-pipe bridge, and an MCP server type loaded by reflection forwards its tool calls to that
 * pipe through a dispatch delegate. Every JSON-RPC message goes through the server's non-public
 * HandleAsync, and every tool reply must carry matching text and structured content. The run
 * creates a study, starts a design job twice, swaps in a new server connection, polls the job,
 * then reads, lists and exports results and probes rejections. Any failed check throws
 * InvalidOperationException; passing runs print a JSON summary.
 */
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class ChoiceIntegrationTests
{
    internal static async Task RunAsync(string parent)
    {
        string root = Path.Combine(parent,"integrated-choice-"+Guid.NewGuid().ToString("N"));
        // Declared before the bridge, so `await using` disposes the bridge first and this service
        // last.
        await using var native=new BrasaRixNativeAgentService();
        Assembly asm=Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory,"BrasaRix.Mcp.dll"));
        Type type=asm.GetType("BrasaRix.Mcp.BrasaRixMcpServer",true)!;
        // HandleAsync takes a JSON-RPC string and yields a Task<string>, as the cast in Rpc relies
        // on.
        MethodInfo handle=type.GetMethod("HandleAsync",BindingFlags.Instance|BindingFlags.NonPublic)!;
        string pipeName="BrasaRix.ChoiceIntegration."+Guid.NewGuid().ToString("N");
        // Adapts the native service to the bridge's handler, turning an unhandled command into an
        // exception rather than an empty result.
        async Task<JsonElement> Native(string command,JsonElement args)
        {
            NativeAgentDispatchResult r=await native.TryDispatchAsync(command,args);
            if(!r.Handled) throw new InvalidOperationException("Native choice command was not handled.");
            return r.Result;
        }
        await using var bridge=new BrasaRixAgentBridge(Native,pipeName);
        // Must run before the first Dispatch, or ConnectAsync waits its 10000 ms and then throws.
        bridge.Start();
        async Task<JsonNode> Dispatch(string command,JsonObject args)
        {
            // Each call opens its own connection and exchanges exactly one request line and one
            // reply line.
            await using NamedPipeClientStream pipe=new(".",pipeName,PipeDirection.InOut,PipeOptions.Asynchronous);
            await pipe.ConnectAsync(10000);
            using StreamReader reader=new(pipe,Encoding.UTF8,false,-1,leaveOpen:true);
            // A UTF8Encoding without BOM keeps stray bytes out of the first JSON line, and
            // AutoFlush sends the line before the reader blocks.
            await using var writer=new StreamWriter(pipe,new UTF8Encoding(false),-1,leaveOpen:true){AutoFlush=true};
            // Arguments are cloned because a JsonNode with a parent cannot be attached to a second
            // object.
            await writer.WriteLineAsync(new JsonObject{["requestId"]=Guid.NewGuid().ToString("N"),["command"]=command,["arguments"]=args.DeepClone()}.ToJsonString());
            JsonNode response=JsonNode.Parse((await reader.ReadLineAsync())!)!;
            // A missing or false "ok" counts as rejection.
            if(response["ok"]?.GetValue<bool>()!=true) throw new InvalidOperationException("Native pipe rejected the request.");
            return response["result"]!.DeepClone();
        }
        Func<string,JsonObject,Task<JsonNode>> dispatch=Dispatch;
        // Each call builds a new server through its non-public constructor around the same
        // dispatch delegate, so a later call models a reconnect over the same bridge.
        object Connection()=>Activator.CreateInstance(type,BindingFlags.Instance|BindingFlags.NonPublic,null,new object[]{dispatch},null)!;
        object connection=Connection();
        // checks counts passed checks for the final summary.
        int checks=0;void Check(bool value,string message){if(!value)throw new InvalidOperationException(message);checks++;}
        int id=0;
        async Task<JsonObject> Rpc(string method,JsonObject? parameters=null)
        {
            // id is shared, so request ids keep rising across connections.
            var msg=new JsonObject{["jsonrpc"]="2.0",["id"]=++id,["method"]=method};if(parameters!=null)msg["params"]=parameters.DeepClone();
            JsonObject response=JsonNode.Parse(await(Task<string>)handle.Invoke(connection,new object[]{msg.ToJsonString()})!)!.AsObject();
            Check(response["error"]==null,"Unexpected JSON-RPC failure.");return response["result"]!.AsObject();
        }
        async Task<JsonObject> Tool(string command,JsonObject args,bool error=false)
        {
            JsonObject result=await Rpc("tools/call",new JsonObject{["name"]="brasarix_"+command,["arguments"]=args.DeepClone()});
            // error=true marks the negative probes, whose replies must set isError.
            Check(result["isError"]!.GetValue<bool>()==error,"Unexpected tool error state: "+command);
            // The first content item's text, parsed, must deep-equal structuredContent.
            Check(JsonNode.DeepEquals(JsonNode.Parse(result["content"]![0]!["text"]!.GetValue<string>()),result["structuredContent"]),"Text and structured result differ.");
            return result["structuredContent"]!.AsObject();
        }
        var tools=(await Rpc("tools/list"))["tools"]!.AsArray();
        foreach(JsonNode item in ChoiceToolContract.Tools()){
            string name="brasarix_"+item["name"]!.GetValue<string>();
            // Each contract tool must appear exactly once under its brasarix_ name.
            Check(tools.Count(t=>t!["name"]!.GetValue<string>()==name)==1,"Choice tool is missing or duplicated.");
        }
        JsonObject templates=await Tool("choice_templates",new JsonObject());Check(templates["families"]!.AsArray().Count==5,"Choice families were lost.");
        JsonObject workspace=await Tool("choice_workspace",new JsonObject{["studyPath"]=root,["action"]="create"});
        var guarded=new JsonObject{["studyPath"]=root,["studyId"]=workspace["studyId"]!.DeepClone(),["revision"]=workspace["revision"]!.DeepClone()};
        // A fixed requestId makes the second start a retry of the first.
        var request=(JsonObject)guarded.DeepClone();request["operation"]="design";request["requestId"]="integrated-design";request["specification"]=templates["design"]!.DeepClone();
        JsonObject started=await Tool("choice_start",request), duplicate=await Tool("choice_start",request);
        Check(duplicate["jobId"]!.ToString()==started["jobId"]!.ToString(),"Retry duplicated a job.");
        // The running job must survive the server object being replaced.
        connection=Connection();
        var query=new JsonObject{["studyPath"]=root,["jobId"]=started["jobId"]!.DeepClone()};JsonObject progress;DateTime deadline=DateTime.UtcNow.AddMinutes(2);
        // Polls every 50 ms, at least once, until the status leaves "running" or two minutes pass;
        // a timeout leaves "running" and fails the next check.
        do{await Task.Delay(50);progress=await Tool("choice_job",query);}while(progress["status"]!.ToString()=="running"&&DateTime.UtcNow<deadline);
        Check(progress["status"]!.ToString()=="completed","Integrated design job did not complete after reconnect.");
        JsonObject reopened=await Tool("choice_workspace",new JsonObject{["studyPath"]=root,["action"]="open"});
        // A 270,000-character sourcePath must pass through the pipe and still reopen the same
        // study.
        JsonObject large=await Tool("choice_workspace",new JsonObject{["studyPath"]=root,["action"]="open",["sourcePath"]=new string('x',270_000)});
        Check(large["studyId"]!.ToString()==reopened["studyId"]!.ToString(),"Choice transport lost the original request-size allowance.");
        // Later guarded calls use the revision returned by the reopen.
        guarded["revision"]=reopened["revision"]!.DeepClone();
        JsonObject design=await Tool("choice_result",guarded);Check(design["report"]!["tasks"]!.AsArray().Count==16,"Design result was not persisted.");
        JsonObject saved=await Tool("choice_results",guarded);Check(saved["results"]!.AsArray().Count==1,"Saved result catalog is incorrect.");
        var export=(JsonObject)guarded.DeepClone();export["format"]="json";JsonObject exported=await Tool("choice_export",export);
        // The export path is relative to the study root.
        Check(File.Exists(Path.Combine(root,exported["path"]!.ToString())),"Export was not saved.");
        // Revision 0 is stale here, so the configure action must be refused with an error result.
        var revision=(JsonObject)guarded.DeepClone();revision["revision"]=0;revision["action"]="configure";revision["form"]=templates["form"]!.DeepClone();
        JsonObject stale=await Tool("choice_workspace",revision,true);Check(stale["error"]!["code"]!.ToString()=="choice_operation_rejected","Stale revision was not rejected safely.");
        var unsafePath=(JsonObject)guarded.DeepClone();unsafePath["resultPath"]="../outside.json";
        JsonObject rejected=await Tool("choice_result",unsafePath,true);
        // The comparison ignores case, so the root path in any casing fails the check.
        Check(!rejected.ToJsonString().Contains(root,StringComparison.OrdinalIgnoreCase),"Failure exposed local path details.");
        await Tool("choice_cancel",query);
        JsonObject final=await Tool("choice_job",query);
        // Cancelling a finished job must leave its status "completed".
        Check(final["status"]!.ToString()=="completed","Cancelling completed work changed the saved result.");
        Console.WriteLine(JsonSerializer.Serialize(new{success=true,checks,studyPath=root,server="brasarix",tools=11}));
    }
}

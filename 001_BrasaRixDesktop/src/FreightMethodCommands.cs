/*
 * Routes freight commands for the desktop app. It first checks that the project on disk still
 * matches the caller's id and revision. Then it either opens a file picker that returns a JSON
 * path relative to the project, or passes the command to TransportMethodsService with method
 * forced to "freight". For job-scoped commands it loads the job manifest first and rejects studies
 * that are not freight. Catalog results are cut down to freight entries, and three records hold
 * vehicle, zone and background-traffic data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace BrasaRix.Desktop;
internal static class FreightMethods {
 internal static bool Handles(string command)=>command==
"freight_methods_choose"||TransportMethodsService.Handles(command);
 internal static async Task<JsonElement> DispatchAsync(
string command,JsonElement args,Window owner){
  var identity=await BrasaRixProjectStore.InspectAsync(
   MatrixNativeCommands.Required(args,"projectPath"));
  // If the id or revision does not match, this throws before any dialog opens or any service call
  // runs, so the caller cannot act on a project that changed after it last read it.
  if(MatrixNativeCommands.Required(args,"expectedProjectId")!=
   identity.ProjectId||args.GetProperty("expectedRevision").GetInt64()
   !=identity.Revision)
   throw new InvalidOperationException(
    "Project identity/revision changed; refresh before this operation.");
  if(command=="freight_methods_choose"){
   var dialog=new OpenFileDialog{Title=StudioLocalization.Text(
    "Scegli scenario merci"),InitialDirectory=identity.ProjectDirectory,
    Filter="JSON (*.json)|*.json",CheckFileExists=true};
   var ok=dialog.ShowDialog(owner)==true;
   // If the dialog is cancelled, rel stays null and the response carries a null relativePath.
   string? rel=ok?ActivityDemandService.Contained(identity.ProjectDirectory,
    dialog.FileName):null;
   return JsonSerializer.SerializeToElement(new{relativePath=rel==null?null:
    Path.GetRelativePath(identity.ProjectDirectory,rel)});
  }
  var bound=JsonNode.Parse(args.GetRawText())!.AsObject();
  bound["method"]="freight";
  // The manifest lookup is given the unmodified args, so the check compares the method stored in
  // the job itself, not the injected value.
  if(command=="transport_methods_job"||command=="transport_methods_cancel"||
   command=="transport_methods_result"||command=="transport_methods_publish_matrices"){
   var job=(await Task.Run(()=>TransportMethodsService.DispatchAsync(
    "transport_methods_job",args))).GetProperty("manifest");
   if(job.GetProperty("method").GetString()!="freight")
    throw new InvalidDataException("A freight study is required.");
  }
  var result=await Task.Run(()=>TransportMethodsService.DispatchAsync(
   command,JsonSerializer.SerializeToElement(bound)));
  if(command=="transport_methods_catalog"){
   // Nodes are deep-cloned because a JsonNode can belong to only one parent array; "designs" is
   // dropped entirely from the freight view.
   var value=JsonNode.Parse(result.GetRawText())!.AsObject();
   value["runs"]=new JsonArray(value["runs"]!.AsArray().Where(r=>
    r?["manifest"]?["method"]?.GetValue<string>()=="freight")
    .Select(r=>r!.DeepClone()).ToArray());
   value["methods"]=new JsonArray(value["methods"]!.AsArray().Where(r=>
    r?["id"]?.GetValue<string>()=="freight")
    .Select(r=>r!.DeepClone()).ToArray());
   value.Remove("designs");
   return JsonSerializer.SerializeToElement(value);
  }return result;
 }
}
internal sealed record FreightVehicle(string Class,double Pcu,
 double WeightTonnes,double AxleTonnes,double HeightMeters,
 double WidthMeters,double LengthMeters,double MaximumSpeedKph);
internal sealed record FreightZone(string Id,string Node,
 double OutMinutes,double InMinutes,double AccessKm,
 double IntrazonalMinutes,double IntrazonalKm,double PortalWeight,
 string Evidence);
internal sealed record FreightBackground(string ProjectId,
 long SourceRevision,string Period,string Unit,
 Dictionary<string,double> LinkPcuPerHour,bool MissingLinksAreZero,
 string Evidence);

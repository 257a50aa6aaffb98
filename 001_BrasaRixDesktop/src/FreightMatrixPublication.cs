/*
 * Checks a freight result envelope against its input, sums its vehicle legs into sparse
 * origin-destination matrix layers, and publishes them to the project's matrix store as one run.
 * PublishAsync first checks the protocol, operation, vehicle class and period. It then builds the
 * zone axis, a total layer and one layer per chain and leg purpose, and for feedback runs adds
 * travel-time and distance skim layers. Under a static gate it rechecks the project revision and
 * returns a matching earlier run if one exists. Otherwise it stages, appends and completes a new
 * run, aborting the staging area if any step after BeginAsync throws.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.Json.Nodes; using System.Text.Json.Serialization; using System.Threading; using System.Threading.Tasks;
namespace BrasaRix.Desktop;
internal static class FreightMatrixPublication
{
 /// <summary>
 /// Serialises the revision check, catalog lookup and staged write across concurrent calls in this
 /// process.
 /// </summary>
 private static readonly SemaphoreSlim Gate=new(1,1);
 /// <summary>
 /// Cells is keyed by origin and destination axis index, and absent keys mean zero. Chain and
 /// Purpose are null for the total and skim layers.
 /// </summary>
 private sealed record Layer(string Id,string Name,string Unit,string Kind,string? Chain,string? Purpose,Dictionary<(int O,int D),double> Cells);
 private static JsonElement Json(object value)=>JsonSerializer.SerializeToElement(value,TransportMethodsService.Options);
 /// <summary>
 /// Any missing, null or empty string value is rejected with the same error.
 /// </summary>
 private static string Text(JsonNode? node)=>node?.GetValue<string>() is {Length:>0} text ? text : throw new InvalidDataException("Missing freight identity.");
 internal static async Task<object> PublishAsync(BrasaRixProjectIdentity project,string studyRunId,string inputHash,string resultHash,JsonObject input,JsonObject envelope)
 {
  // staging holds the store's staging ID once BeginAsync returns. completed stays false until
  // CompleteAsync returns, so the finally block aborts only an unfinished run.
  string? staging=null;bool completed=false;
   if(Text(envelope["schema"])!="brasarix.freight-result/1") throw new InvalidDataException("Unsupported freight result protocol.");
   string operation=Text(input["operation"]);if(operation is not ("mrio" or "mrio-feedback" or "urban" or "urban-feedback")) throw new InvalidDataException("Matrix publication requires MRIO or CityGoods vehicle demand.");
   // The operation's prefix picks the source object ("urban" or "mrio"), and the "-feedback"
   // suffix picks the assigned-demand path.
   bool urban=operation.StartsWith("urban");bool feedback=operation.EndsWith("-feedback");var source=input[urban? "urban":"mrio"]!.AsObject();var result=envelope["result"]!.AsObject();
   // Urban sources carry the vehicle class and period themselves, while MRIO sources carry them
   // under directRoadPolicy.
   var policyNode=urban?source:source["directRoadPolicy"]!.AsObject();var vehicleClass=Text(policyNode["vehicleClass"]);var period=Text(policyNode["period"]);
   // converged is null for non-feedback runs. A feedback run without the flag is rejected, but
   // false is accepted and marked in every layer name.
   var feedbackNode=feedback?result["feedback"]!.AsObject():null;bool? converged=feedbackNode?["converged"]?.GetValue<bool>();if(feedback && converged==null) throw new InvalidDataException("Missing feedback convergence certificate.");
   // Feedback runs publish the demand the assignment loaded, not the generated legs.
   var legs=(feedback?feedbackNode!["assignedDemand"]!:result["vehicleLegs"]!).AsArray();
   string[] axisIds;
   if(feedback)axisIds=input["network"]!["zones"]!.AsArray().Select(n=>Text(n)).ToArray();
   else if(urban)axisIds=source["zones"]!.AsArray().Select(n=>Text(n)).ToArray();
   else{var regions=source["accounts"]!.AsArray().Select(a=>Text(a!["region"])).Concat(source["destinations"]!.AsArray().Select(n=>Text(n))).Distinct(StringComparer.Ordinal);
    // MRIO axes are the distinct account regions and destinations in first-seen order. With a
    // crosswalk, each region is replaced by its mapped zone keys, so A→{z1,z2} and B→{z2,z3} give
    // the axis z1, z2, z3.
    axisIds=source["crosswalk"] is JsonObject map ? regions.SelectMany(r=>map[r]!.AsObject().Select(x=>x.Key)).Distinct(StringComparer.Ordinal).ToArray() : regions.ToArray();}
   // Duplicate IDs would make the index lookup below ambiguous.
   if(axisIds.Length==0 || axisIds.Distinct(StringComparer.Ordinal).Count()!=axisIds.Length) throw new InvalidDataException("Nonempty unique freight axes required.");
   var order=axisIds.Select((id,i)=>(id,i)).ToDictionary(x=>x.id,x=>x.i,StringComparer.Ordinal);
   var parts=urban?new[]{"portal-departure","service","portal-return-payload-unknown"}:new[]{"direct-loaded","dedicated-empty-return"};
   var chains=urban?new[]{Text(source["chain"])}:source["commodityMapping"]!.AsArray().Select(m=>Text(m!["commodity"])).Distinct(StringComparer.Ordinal).ToArray();
   string mark=converged==false?"Not converged · ":"";
   var layers=new List<Layer>{new("total",$"{mark}Total vehicle legs · {vehicleClass} · {period}",$"vehicles/{period}","freight_vehicles",null,null,new())};
   var lookup=new Dictionary<(string Chain,string Purpose),Layer>();
   // IDs are numbered in creation order, chain by chain: two commodities with the two MRIO parts
   // give part-0001 to part-0004. dedicated-empty-return falls through to "Empty return legs".
   foreach(var chain in chains)foreach(var part in parts){string label=part switch{"portal-departure"=>"First legs","service"=>"Service legs","portal-return-payload-unknown"=>"Return legs","direct-loaded"=>"Loaded legs",_=>"Empty return legs"};var layer=new Layer($"part-{lookup.Count+1:D4}",$"{mark}{label} · {chain} · {vehicleClass} · {period}",$"vehicles/{period}","freight_vehicles",chain,part,new());lookup.Add((chain,part),layer);layers.Add(layer);}
   foreach(var leg in legs.Cast<JsonObject>()){
    if(Text(leg["vehicleClass"])!=vehicleClass||Text(leg["period"])!=period)throw new InvalidDataException("Vehicle class or period differs from the source scenario.");
    if(!order.TryGetValue(Text(leg["origin"]),out int o)||!order.TryGetValue(Text(leg["destination"]),out int d))throw new InvalidDataException("Vehicle leg outside declared source axes.");
    if(!lookup.TryGetValue((Text(leg["chain"]),Text(leg["purpose"])),out var part))throw new InvalidDataException("Undeclared freight chain or leg purpose.");
    double vehicles=leg["vehicles"]!.GetValue<double>();if(!double.IsFinite(vehicles)||vehicles<0)throw new InvalidDataException("Finite nonnegative vehicle demand required.");
    // Each nonzero leg is added to both the total layer and its component layer, so the total
    // stays the sum of the components. Zero legs create no cell.
    if(vehicles!=0)foreach(var target in new[]{layers[0],part})target.Cells[(o,d)]=target.Cells.GetValueOrDefault((o,d))+vehicles;
   }
   if(feedback){
    // Skim zones must equal the axis in the same order, because skim rows and columns are read by
    // axis index.
    var skim=feedbackNode!["supply"]!["skim"]!;if(!skim["zones"]!.AsArray().Select(n=>Text(n)).SequenceEqual(axisIds)||Text(skim["vehicleClass"])!=vehicleClass||Text(skim["period"])!=period)throw new InvalidDataException("Returned skim axes/class/period mismatch.");
    // The string "Infinity" marks an unreachable pair and becomes positive infinity. Zeros are not
    // stored, which matches the sparse cells.
    foreach(var raw in new[]{("travelMinutes","minute","Assigned travel time"),("distanceKm","km","Assigned distance")}){var(key,unit,name)=raw;var rows=skim[key]!.AsArray();if(rows.Count!=axisIds.Length)throw new InvalidDataException("Invalid skim dimensions.");var layer=new Layer(key,$"{mark}{name} · {vehicleClass} · {period}",unit,"skim",null,null,new());for(int i=0;i<axisIds.Length;i++){var row=rows[i]!.AsArray();if(row.Count!=axisIds.Length)throw new InvalidDataException("Invalid skim dimensions.");for(int j=0;j<axisIds.Length;j++){double cost=row[j] is JsonValue v&&v.TryGetValue<string>(out var text)&&text=="Infinity"?double.PositiveInfinity:row[j]!.GetValue<double>();if(double.IsNaN(cost)||cost<0)throw new InvalidDataException("Invalid skim value.");if(cost!=0)layer.Cells[(i,j)]=cost;}}layers.Add(layer);}
   }
   // Totals skip infinite skim cells, but finite cells can still sum to infinity, for example two
   // values near double.MaxValue. That case is rejected.
   var total=layers.ToDictionary(l=>l.Id,l=>l.Cells.Values.Where(double.IsFinite).Sum());if(total.Values.Any(t=>!double.IsFinite(t)))throw new InvalidDataException("Freight matrix totals overflowed.");
   // The studyRunId, version and both fingerprints set here are what the lookup below matches on a
   // later call. Layers lists only the component layers.
   var transport=Json(new{TransportMethods=new{Version="freight-matrices-v1",StudyRunId=studyRunId,InputSha256=inputHash,ResultSha256=resultHash,Source=operation,ScenarioSha256=Text(input["scenario"]),Evidence=Text(input["evidence"]),VehicleClass=vehicleClass,Period=period,PeriodHours=feedback?input["network"]!["periodHours"]?.GetValue<double>():null,Convention=feedback?"exact assignedDemand":"generated vehicleLegs",ConvergenceCertificate=converged,Iterations=feedbackNode?["iterations"]?.GetValue<int>(),CostResidual=feedbackNode?["costResidual"]?.GetValue<double>(),DemandResidual=feedbackNode?["demandResidual"]?.GetValue<double>(),NetworkBinding="Scenario zone IDs retained. Assignment on another road network requires an explicit compatible zoning/crosswalk and period conversion.",Semantics="Total is the sum of disjoint component layers; never add the total to its components. Counts are vehicle legs, not tours or tonnes. No TPL demand exchange.",Layers=layers.Where(l=>l.Purpose!=null).Select(l=>new{l.Id,l.Chain,l.Purpose}),IncludedLayers="total"}});
   await Gate.WaitAsync();try{
    var current=await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory);
    // Stops if the project's ID or revision differs from the identity the caller passed.
    if(current.ProjectId!=project.ProjectId||current.Revision!=project.Revision)throw new InvalidOperationException("Project changed before matrix publication.");
    // Earlier runs of the same study and format version make a repeated publish return the
    // existing run.
    var existing=(await MatrixStore.CatalogAsync(project.ProjectDirectory)).Runs.Where(r=>{if(r.Report is{}report&&report.TryGetProperty("transportMethods",out var v))return v.GetProperty("studyRunId").GetString()==studyRunId&&v.GetProperty("version").GetString()=="freight-matrices-v1";return false;}).ToArray();
    if(existing.Length>0)
    {
     var run0=existing[0];var meta=run0.Report!.Value.GetProperty("transportMethods");
     // A repeat must match the revision and both hashes. Otherwise it throws rather than returning
     // matrices built from other data.
     if(run0.SourceRevision!=project.Revision||meta.GetProperty("inputSha256").GetString()!=inputHash||meta.GetProperty("resultSha256").GetString()!=resultHash)throw new InvalidDataException("Previously published study fingerprints changed.");
     // Single throws unless the run has exactly one total layer.
     return new{StudyRunId=studyRunId,MatrixRunId=run0.RunId,AlreadyPublished=true,Converged=converged,TotalTrips=run0.Layers.Single(l=>l.Id=="total").Total};
    }
    // The header is written before any row, using totals already computed from the cells.
    staging=await MatrixStore.BeginAsync(project.ProjectDirectory,project.Revision,Json(axisIds.Select(id=>new{Id=id,Label=id})),Json(layers.Select(l=>new{Id=l.Id,Name=l.Name,Unit=l.Unit,Kind=l.Kind,Semantics="zero",Total=total[l.Id]})),leaseProjectId:project.ProjectId);
    var rows=new List<object>();
    // Sends the buffered rows and clears the buffer. It does nothing when the buffer is empty.
    async Task FlushAsync(){if(rows.Count==0)return;await MatrixStore.AppendAsync(project.ProjectDirectory,staging,Json(rows));rows.Clear();}
    // Rows are written layer by layer, with origins ascending and destinations ascending within
    // each origin. Every origin, including one with no cells, ends with a D=-1 row marked
    // complete, so 3 zones and 2 layers give 6 such rows. Infinite cells are written with a null
    // value as unavailable, and the buffer is flushed at 20000 rows.
    foreach(var layer in layers){var rowsByOrigin=layer.Cells.GroupBy(c=>c.Key.O).ToDictionary(g=>g.Key,g=>g.OrderBy(c=>c.Key.D));for(int origin=0;origin<axisIds.Length;origin++){if(rowsByOrigin.TryGetValue(origin,out var cells)){foreach(var cell in cells){rows.Add(new{Layer=layer.Id,O=origin,D=cell.Key.D,V=double.IsFinite(cell.Value)?(double?)cell.Value:null,Availability=double.IsFinite(cell.Value)?"value":"unavailable"});if(rows.Count>=20000)await FlushAsync();}}rows.Add(new{Layer=layer.Id,O=origin,D=-1,Availability="complete"});if(rows.Count>=20000)await FlushAsync();}}
    await FlushAsync();
    // completed is set only after CompleteAsync returns, so a failure inside it still aborts the
    // staging area.
    await MatrixStore.CompleteAsync(project.ProjectDirectory,staging,transport);completed=true;
    return new{StudyRunId=studyRunId,MatrixRunId=staging,AlreadyPublished=false,Converged=converged,TotalTrips=total["total"]};
   }finally{try{if(staging!=null && !completed)await MatrixStore.AbortAsync(project.ProjectDirectory,staging);}finally{Gate.Release();}}
 }
}

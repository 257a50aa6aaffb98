/*
 * Runs an end-to-end acceptance test of native peak road assignment against a synthetic four-node
 * project with two parallel two-link routes from a to d. It writes the project and a completed
 * 20000-trip car matrix under a fresh directory, points BRASARIX_ASSIGNMENT_WORKER at the given
 * worker, and sends requests through AssignmentNativeCommands.DispatchAsync. Each Check increments
 * a shared counter and throws on failure. The test asserts converged runs, conserved and mapped
 * flows, persisted run identity, and the rejection of invalid requests, then checks that a model
 * edit marks every run stale. The optional flags hand off to stochastic or implicit-distance
 * checks, and the previous worker variable is restored in every case.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;
internal static class AssignmentPortfolioTests_GPT
{
    internal static async Task Run_GPT(string parent,string worker,string? transitWorker=null,bool primaryOnly=false,bool stochasticOnly=false,bool implicitDistanceOnly=false)
    {
        // The environment variable is captured before anything is changed so the finally block can
        // restore it; if it was unset, restoring null removes it again.
        string root=Path.GetFullPath(parent), previous=Environment.GetEnvironmentVariable("BRASARIX_ASSIGNMENT_WORKER")!;
        // A GUID subfolder keeps repeated runs under the same parent from sharing project or
        // evidence files.
        root=Path.Combine(root,"assignment-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        var jsonOptions=new JsonSerializerOptions(JsonSerializerDefaults.Web); int checks=0;
        // Nodes a, b, c and d as longitude/latitude pairs; b and c are the midpoints of two routes
        // to d, and c is offset in latitude.
        var coords=new Dictionary<string,double[]>{["a"]=new double[]{13,45},["b"]=new double[]{13.01,45},["c"]=new double[]{13.01,45.005},["d"]=new double[]{13.02,45}};
        JsonElement Json(object value)=>JsonSerializer.SerializeToElement(value,jsonOptions);
        // checks counts every assertion, including those made inside ExpectRejected, and is
        // written to the evidence file at the end.
        void Check(bool value,string text){checks++;if(!value)throw new InvalidOperationException(text);}
        // Only ArgumentException, InvalidOperationException and InvalidDataException count as a
        // rejection; any other exception propagates and fails the whole run.
        async Task ExpectRejected(Func<Task> action){bool rejected=false;try{await action();}catch(Exception exception) when(exception is ArgumentException||exception is InvalidOperationException||exception is InvalidDataException){rejected=true;}Check(rejected,"Expected rejected request");}
        // Serializing to a JsonObject rather than a JsonElement lets callers add, overwrite or
        // remove request fields before dispatch.
        static JsonObject AsNode_GPT(object value,JsonSerializerOptions options)=>JsonSerializer.SerializeToNode(value,options)!.AsObject();
        // Builds a one-lane road feature whose geometry runs from the tail node's coordinates to
        // the head node's, so tail and head must be keys of coords.
        object Road(string id,string tail,string head,double length)=>new{type="Feature",properties=new{id,tail,head,name=id,functionType="road",leng=length,lanes=1,sped=36,capa=1000},geometry=new{type="LineString",coordinates=new[]{coords[tail],coords[head]}}};
        // Zones carry zero production and attraction, so all demand in the test comes from the
        // stored matrix.
        object Zone(string id,string node)=>new{type="Feature",properties=new{id,node,demand=new{car=new{destination=node,productionPerHour=0,attractionPerHour=0}}},geometry=new{type="Point",coordinates=coords[node]}};
        // The links are ordered ab, bd, ac, cd, with lengths 100, 100, 200 and 200; the flow
        // checks later rely on returned arcs keeping this order.
        var model=Json(new{
            nodes=coords.Select(p=>new{type="Feature",properties=new{id=p.Key,longitude=p.Value[0],latitude=p.Value[1]},geometry=new{type="Point",coordinates=p.Value}}).ToArray(),
            links=new[]{Road("ab","a","b",100),Road("bd","b","d",100),Road("ac","a","c",200),Road("cd","c","d",200)},
            turns=new[]{new{origin="a",destination="b",receiving="d",penaltySeconds=0}},
            zones=new[]{Zone("origin","a"),Zone("destination","d")},
            linkTypes=new{road=new{lanes=new{count=1},speedKmh=36,capacityPerHour=1000}},
            parameters=new{assignment=new{defaults=new{perceivedTimeValue=0.15,perceivedDistanceValue=4,maxChange=0}}},
            odmxs=new{car=new{mode="car",nativeMatrix=new{status="pending",layerId="car"}}}
        });
        // The project is created from the model before the matrix is written, because the matrix
        // run is tied to project.Revision.
        var path=Path.Combine(root,"project"); var project=await BrasaRixProjectStore.CreateAsync(path,"assignment-portfolio-test","Assignment acceptance · synthetic",model,null);
        var matrix=await MatrixStore.BeginAsync(path,project.Revision,model.GetProperty("zones"),Json(new[]{new{vehicleClassId="car",trafficInUnits="daily_person_trips",totalVehicles=20000}}));
        // One cell carries all 20000 trips from zone index 0 (origin) to index 1 (destination);
        // the rows with destinationIndex -1 mark each origin row complete.
        await MatrixStore.AppendAsync(path,matrix,Json(new object[]{new{vehicleClassId="car",originIndex=0,destinationIndex=1,value=20000},new{vehicleClassId="car",originIndex=0,destinationIndex=-1,status="complete"},new{vehicleClassId="car",originIndex=1,destinationIndex=-1,status="complete"}}));
        var convert=Json(new{peakSpecific=new{car=20000},note="Synthetic fixture"}); await MatrixStore.CompleteAsync(path,matrix,convert);
        // The model is reparsed into a mutable node so the completed matrix run id can be attached
        // and the same tree can be edited and saved again later.
        var updated=JsonNode.Parse(model.GetRawText())!; updated["odmxs"]!["car"]!["nativeMatrix"]!["runId"]=matrix;
        if(stochasticOnly||implicitDistanceOnly){
        // Two hourly matrices for the same origin–destination pair, 600 and 2000 vehicles per
        // hour, give the stochastic checks an uncongested and a congested case.
        updated["odmxs"]!["hourly"]=new JsonObject{["name"]="Hourly car demand",["unit"]="vehicles/hour",["pairs"]=new JsonArray(new JsonObject{["orig"]="origin",["dest"]="destination",["flow"]=600})};
        updated["odmxs"]!["congested"]=new JsonObject{["name"]="Congested equilibrium demand",["unit"]="vehicles/hour",["pairs"]=new JsonArray(new JsonObject{["orig"]="origin",["dest"]="destination",["flow"]=2000})};
        updated["tpros"]=new JsonObject{["morning"]=new JsonObject{["name"]="Morning",["end_time"]=new JsonArray("07:00:00","09:00:00"),["end_value"]=new JsonArray(0,1)}};
        updated["users"]=new JsonObject{["road-user"]=new JsonObject{["name"]="Road user",["odmx"]="hourly",["tpro"]="morning",["tsys"]="CAR",["dmul"]=1,["pceu"]=1},["congested-user"]=new JsonObject{["name"]="Congested road user",["odmx"]="congested",["tpro"]="morning",["tsys"]="CAR",["dmul"]=1,["pceu"]=1}};
        }
        // "users" is created above when stochasticOnly or implicitDistanceOnly is set, so this line
        // always finds the node.
        if(implicitDistanceOnly){updated["users"]!["congested-user"]!["attr"]=new JsonObject{["teta"]=200,["tetaZeroFlow"]=25,["mdev"]=5};}
        // The returned revision is the one every later request must quote as expectedRevision.
        var save=await BrasaRixProjectStore.SaveModelAsync(path,Json(updated),project.Revision);
        Environment.SetEnvironmentVariable("BRASARIX_ASSIGNMENT_WORKER",Path.GetFullPath(worker));
        try
        {
        var methods=await AssignmentNativeCommands.DispatchAsync("assignment_methods",Json(new{}));
        // Both flagged modes return right after their checks; the finally block still restores the
        // variable, but no evidence file is written.
        if(implicitDistanceOnly){await StochasticRoadProductChecks_GPT.CompareImplicitDistance_GPT(path,project.ProjectId,save.Revision,root,methods.GetProperty("catalog"));return;}
        if(stochasticOnly){await StochasticRoadProductChecks_GPT.Run_GPT(path,project.ProjectId,save.Revision,matrix,root,methods.GetProperty("catalog"));return;}
        // The method catalog must list exactly 14 methods.
        Check(methods.GetProperty("catalog").GetProperty("methods").GetArrayLength()==14,"Requested variants are operational");
        foreach(string method in new[]{"implicit","explicit"}){
            bool rejected=false;
            // itapas must be refused for both path representations when read through the contract,
            // and only an ArgumentException counts here.
            try{AssignmentContract_GPT.AssignmentMethods_GPT.Read_GPT(Json(new{algorithm="itapas",pathRepresentation=method}));}
            catch(ArgumentException){rejected=true;}
            Check(rejected,"Research-only method cannot be executed through the public contract");
        }
        // Request defaults are chosen so served flow is predictable: 20000 daily trips × 0.2 peak
        // share ÷ 1 person per car ÷ 2 hours = 2000 vehicles per hour.
        JsonObject Request(string algorithm,string profile="sparse",int workers=2)=>AsNode_GPT(new{projectPath=path,projectId=project.ProjectId,expectedRevision=save.Revision,matrixRunId=matrix,vehicleClassIds=new[]{"car"},dailyPeakShare=0.2,personsPerCar=1,periodHours=2,algorithm,profile,workers,gapTolerance=1e-8,maxSeconds=15,maxIterations=10000},jsonOptions);
        var results=new List<JsonElement>();
        foreach(string algorithm in new[]{"luce"}){
            foreach(string profile in new[]{"sparse","dense"}){
        var response=await AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(Request(algorithm,profile)));
        var result=response.GetProperty("result"); results.Add(result.Clone());
        var diagnostics=result.GetProperty("method");
        Check(diagnostics.GetProperty("converged").GetBoolean(),algorithm+" converged");
        // The fixture's only turn (a to b to d) has a zero penalty, and the solver's options must
        // still report zeroAcyclicArcs as false.
        Check(!diagnostics.GetProperty("options").GetProperty("zeroAcyclicArcs").GetBoolean(),"One-second floor removes zero-cost turns");
        Check(Math.Abs(result.GetProperty("served").GetDouble()-2000)<1e-8,"Demand conservation");
        var read=await AssignmentNativeCommands.DispatchAsync("assignment_results",Json(new{projectPath=path,assignmentRunId=result.GetProperty("assignmentRunId").GetString()}));
        Check(read.GetProperty("method").GetProperty("algorithm").GetString()==algorithm,"Identity survives reload");
        Check(read.GetProperty("arcs").GetArrayLength()==4,"Road ordinal mapping");
        var arcs=read.GetProperty("arcs").EnumerateArray().Select(a=>a.GetProperty("flowVehiclesPerHour").GetDouble()).ToArray();
        // Because the arcs come back in link order, arcs[0]=ab and arcs[2]=ac must sum to the 2000
        // demand, and each route's two links must carry equal flow.
        Check(Math.Abs(arcs[0]+arcs[2]-2000)<1e-7&&Math.Abs(arcs[0]-arcs[1])<1e-7&&Math.Abs(arcs[2]-arcs[3])<1e-7,"Mapped road conservation");
            }
        }
        var three=Request("luce");three["periodHours"]=3;
        var longData=await AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(three));
        var threeHourResult=longData.GetProperty("result");
        Check(threeHourResult.GetProperty("method").GetProperty("converged").GetBoolean(),"Three-hour LUCE converged");
        // The peak total is 20000 × 0.2 = 4000, so a three-hour window serves 4000 ÷ 3 ≈ 1333.33
        // vehicles per hour instead of 2000.
        Check(Math.Abs(threeHourResult.GetProperty("served").GetDouble()-4000d/3d)<1e-7,"Same peak total spread over three hours");
        var catalog=await AssignmentNativeCommands.DispatchAsync("assignment_catalog",Json(new{projectPath=path}));
        var savedWindow=catalog.GetProperty("runs").EnumerateArray().Single(r=>r.GetProperty("runId").GetString()==threeHourResult.GetProperty("assignmentRunId").GetString());
        // The stored window must start at 07:00 and end three hours later at 10:00.
        Check(savedWindow.GetProperty("periodStart").GetString()=="07:00"&&savedWindow.GetProperty("periodEnd").GetString()=="10:00"&&savedWindow.GetProperty("periodHours").GetDouble()==3,"Saved period matches numerical duration");
        var invalidPeriod=Request("luce");invalidPeriod["periodHours"]=4;
        // Four hours is expected to be rejected, although two and three hours are accepted above.
        await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(invalidPeriod)));
        var cap=Request("luce");cap["maxIterations"]=1;cap["gapTolerance"]=1e-12;
        var capped=await AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(cap));
        var cappedDiagnostics=capped.GetProperty("result").GetProperty("method");
        // With one iteration and a 1e-12 tolerance, the run may stop early; its converged flag
        // must still agree with its own relativeGap.
        Check(cappedDiagnostics.GetProperty("converged").GetBoolean()==(capped.GetProperty("result").GetProperty("relativeGap").GetDouble()<=1e-12),"Reported convergence matches independent gap");
        Check(cappedDiagnostics.GetProperty("converged").GetBoolean()||cappedDiagnostics.GetProperty("stop").GetString()=="maximum-sweeps","Explicit cap reason");
        // This stripped MSA request is kept as a base: the requests built from it below are
        // reparsed copies, so msa itself stays unchanged.
        var msa=Request("msa");foreach(string key in new[]{"profile","workers","gapTolerance","maxSeconds"})msa.Remove(key);msa["maxIterations"]=1;
        await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(msa)));
        var complete=await AssignmentNativeCommands.DispatchAsync("assignment_catalog",Json(new{projectPath=path}));
        // Four runs are expected at this point: sparse and dense LUCE, the three-hour run and the
        // capped run; the MSA request above must add none.
        Check(complete.GetProperty("runs").GetArrayLength()==4,"Four LUCE results persisted atomically");
        // Algorithm names are matched case-sensitively, so "LUCE" is expected to fail even though
        // "luce" works.
        foreach(string invalid in new[]{"unknown","LUCE","hybrid"})await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(Request(invalid))));
        // A revision one below the saved one must be refused as out of date.
        JsonObject wrong=Request("luce");wrong["expectedRevision"]=save.Revision-1;
        await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(wrong)));
        wrong=Request("luce");wrong["expectedProjectId"]="wrong";
        await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(wrong)));
        wrong=Request("tapas");wrong["workers"]=0;
        await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(wrong)));
        wrong=Request("tapas");wrong["layerIds"]=new JsonArray((JsonNode)"absent");
        await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(wrong)));
        await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(Request("msa"))));
        var afterFailures=await AssignmentNativeCommands.DispatchAsync("assignment_catalog",Json(new{projectPath=path}));
        // The count is still four, so none of the rejected requests above may have left a partial
        // run in the catalog.
        Check(afterFailures.GetProperty("runs").GetArrayLength()==4,"Rejected requests leave no partial rows");
        foreach(string research in new[]{"vc_pbcd","msa"})await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(Request(research))));
        wrong=Request("luce");wrong["choiceModel"]="logit";wrong["dispersionSeconds"]=20;
        await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(wrong)));
        // Reparsing makes a deep copy, so the logit and dispersion edits below do not leak into
        // msa or into each other.
        wrong=JsonNode.Parse(msa.ToJsonString())!.AsObject();wrong["choiceModel"]="logit";
        await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(wrong)));
        wrong["dispersionSeconds"]=-1;
        await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(wrong)));
        // An explicit path representation with maximumPaths set to 0 must be refused.
        wrong=JsonNode.Parse(msa.ToJsonString())!.AsObject();wrong["pathRepresentation"]="explicit";wrong["maximumPaths"]=0;
        await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(wrong)));
        if(primaryOnly)
        {
        Check(methods.GetProperty("catalog").GetProperty("defaults").GetProperty("algorithm").GetString()=="luce","Primary implicit default is LUCE");
        // RG runs here with 8 workers, an explicit path representation and a looser 1e-7
        // tolerance.
        var primary=Request("rg","sparse",8);primary["pathRepresentation"]="explicit";primary["gapTolerance"]=1e-7;
        var result=await AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(primary));
        var value=result.GetProperty("result");
        Check(value.GetProperty("method").GetProperty("converged").GetBoolean(),"Primary managed RG converged at 1e-7");
        Check(value.GetProperty("relativeGap").GetDouble()<=1e-7,"Primary RG independent network certificate");
        // The reported iteration count must equal the solver's outer-iteration count.
        Check(value.GetProperty("iterations").GetInt32()==value.GetProperty("method").GetProperty("diagnostics").GetProperty("outer").GetInt32(),"Initial RG certificate is not an extra iteration");
        var reloaded=await AssignmentNativeCommands.DispatchAsync("assignment_results",Json(new{projectPath=path,assignmentRunId=value.GetProperty("assignmentRunId").GetString()}));var read=reloaded;
        Check(read.GetProperty("method").GetProperty("algorithm").GetString()=="rg","Primary RG survives native save and reload");
        foreach(string algorithm in new[]{"rg_diagonal","rg_bisection","tapas","tapas_bisection","algorithm_b","algorithm_b_bisection"}){
        // Names starting with "rg" get explicit paths and all others get implicit paths, each on a
        // single worker.
        var next=Request(algorithm,"sparse",1);next["pathRepresentation"]=algorithm.StartsWith("rg",StringComparison.Ordinal)?"explicit":"implicit";next["maxIterations"]=10000;next["gapTolerance"]=1e-7;
        var completed=await AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(next));
        var completedResult=completed.GetProperty("result");
        Check(completedResult.GetProperty("method").GetProperty("algorithm").GetString()==algorithm,"Saved method identity: "+algorithm);
        Check(completedResult.GetProperty("method").GetProperty("converged").GetBoolean(),"New method converges: "+algorithm);
        }
        // These flows come from the reloaded RG run, not the last variant in the loop, and are
        // checked with the same route-conservation rule as the LUCE runs.
        var flows=read.GetProperty("arcs").EnumerateArray().Select(a=>a.GetProperty("flowVehiclesPerHour").GetDouble()).ToArray();
        Check(Math.Abs(flows[0]+flows[2]-2000)<1e-7&&Math.Abs(flows[0]-flows[1])<1e-7&&Math.Abs(flows[2]-flows[3])<1e-7,"Primary RG mapped demand conservation");
        }
        else
        {
        // When primaryOnly is false, the shared project and revision are passed on to the
        // automatic-assignment integration tests, together with the optional transit worker.
        await AutomaticAssignmentIntegrationTests_GPT.Run_GPT(path,project.ProjectId,save.Revision,transitWorker);
        }
        // Changing the first link's capacity and saving against save.Revision creates a new model
        // revision, so every run computed earlier now refers to an outdated model.
        updated["links"]![0]!["properties"]!["capa"]=900;
        await BrasaRixProjectStore.SaveModelAsync(path,Json(updated),save.Revision);
        var stale=await AssignmentNativeCommands.DispatchAsync("assignment_catalog",Json(new{projectPath=path}));
        Check(stale.GetProperty("runs").EnumerateArray().All(r=>r.GetProperty("stale").GetBoolean()),"Stale method results remain marked");
        // Features of a stale run are expected to be refused, using the first sparse LUCE run as
        // the probe.
        await ExpectRejected(()=>AssignmentNativeCommands.DispatchAsync("assignment_features",Json(new{projectPath=path,assignmentRunId=results[0].GetProperty("assignmentRunId").GetString()})));
        // The evidence file records the final check count and every LUCE result gathered in the
        // sparse/dense loop.
        File.WriteAllText(Path.Combine(root,"acceptance_GPT.json"),JsonSerializer.Serialize(new{checks,results},new JsonSerializerOptions(jsonOptions){WriteIndented=true}));
        Console.WriteLine($"PASS {checks} native assignment portfolio checks; evidence {root}");
        }finally{Environment.SetEnvironmentVariable("BRASARIX_ASSIGNMENT_WORKER",previous);}
    }
}

/*
 * Runs two end-to-end acceptance checks of the freight pipeline and prints a JSON manifest when
 * every check passes. The first builds a three-node synthetic project. It then drives the service
 * commands through `FreightService.DispatchAsync`, in this order: catalog, start, source, prepare,
 * job polling, result and cancel. It also checks network compilation, restrictions, background
 * traffic, matrix publication and stale-revision handling against hand-computed numbers. The
 * second copies an existing project and builds a synthetic scenario on three named zones. It
 * checks connectivity and the background cost effect, runs one job, and confirms that the source
 * project is left unchanged. Both write a fixture file that holds the project path, run id and
 * scenario.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static class FreightProjectTests
{
    /// <summary>
    /// Counts passed assertions: each `Check` or `Near`, each rejection seen by `Reject` or
    /// `RejectSync`, and the manual stale-publication catch. It is static and never reset here, so
    /// the count reported in the manifest covers every call made in the process.
    /// </summary>
    private static int checks;
    internal static async Task RunAsync(string folder)
    {
        string full = Path.GetFullPath(folder);
        // A fresh GUID-named folder under the given folder keeps each run's project and fixture
        // apart from earlier runs.
        string root=Path.Combine(full,"freight-native-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // The fixture is three nodes on a line with two-way 1 km links. It also has one 0.1 km
        // shortcut from n0 to n2 tagged `motorroad="no"`, which is the one link the restrictions
        // are expected to exclude.
        JsonElement model=FreightService.Json(new
        {
            nodes_geojson=new object[]{NodeFeature("n0",13),NodeFeature("n1",13.01),NodeFeature("n2",13.02)},
            links_geojson=new object[]{LinkFeature("01","n0","n1",1),LinkFeature("10","n1","n0",1),LinkFeature("12","n1","n2",1),LinkFeature("21","n2","n1",1),LinkFeature("forbidden","n0","n2",.1,new{motorroad="no"})},
            establishments_geojson=new object[]{NodeFeature("portal",13),NodeFeature("shop1",13.01),NodeFeature("shop2",13.02)},
            turns=new{fixture=new{via=new{node=1},delay=60,physicalLength=1000}}
        });
        BrasaRixProjectSnapshot project=await BrasaRixProjectStore.CreateAsync(Path.Combine(root,"project"),"freight-fixture","Freight acceptance fixture",model);
        // The two shops have sizes 4 and 2 employees, at a rate of 2 movements per employee. The
        // portal zone is the only one whose eighth argument is 1.
        var scenario=new FreightScenario("Synthetic native test","retail","day",8,
            new[]{new FreightTransport_GPT.Establishment_GPT("a","shop1","shop",4,"employees","synthetic"),new FreightTransport_GPT.Establishment_GPT("b","shop2","shop",2,"employees","synthetic")},
            new[]{new FreightTransport_GPT.MovementRate_GPT("shop","retail","day","employees",2,"synthetic rate")},
            new(){{"shop",null}},
            new[]{new FreightZone("portal","n0",.1,.2,.05,1,.1,1,"synthetic access"),new FreightZone("shop1","n1",.1,.2,.05,1,.1,0,"synthetic access"),new FreightZone("shop2","n2",.1,.2,.05,1,.1,0,"synthetic access")},
            new FreightVehicle("light_goods",1.5,3.5,2,2.5,2.1,6,90),"M2",2,new double[]{0,1},.05,10,"Synthetic engineering fixture; not calibrated.");
        string path=project.ProjectDirectory;
        JsonElement catalog=await Command("freight_catalog",new{projectPath=path});
        Check(catalog.GetProperty("runs").GetArrayLength()==0,"empty catalog");
        // A wrong project id, and on the next line a revision one ahead of the real one, must both
        // be refused before any job starts.
        await Reject(()=>Command("freight_start",new{projectPath=path,expectedProjectId="wrong",expectedRevision=project.Revision,scenario}));
        await Reject(()=>Command("freight_start",new{projectPath=path,expectedProjectId=project.ProjectId,expectedRevision=project.Revision+1,scenario}));
        JsonElement source=await Command("freight_source",new{projectPath=path,expectedProjectId=project.ProjectId,expectedRevision=project.Revision});
        Check(source.GetProperty("zones").GetArrayLength()==3,"source axes");
        JsonElement prepared=await Command("freight_prepare",new{projectPath=path,expectedProjectId=project.ProjectId,expectedRevision=project.Revision,scenario});
        // 12 activity trips equals (4 + 2) employees times the rate of 2. The single exclusion is
        // the forbidden n0→n2 shortcut.
        Check(prepared.GetProperty("activityTrips").GetDouble()==12 && prepared.GetProperty("exclusions").GetInt32()==1,"generation and restrictions");
        JsonElement snapshot=await BrasaRixProjectStore.ReadFreightSourceAsync(path,project.Revision);
        // Compiles the network directly from the stored source snapshot, without going through the
        // command layer, so the skims can be checked number by number.
        var network=FreightNetwork.Build(snapshot,scenario,project.Revision.ToString(),null);
        var skim=network.Adapter.Skim_GPT(network.Supply.FreeTime);
        // With the shortcut excluded, portal to shop2 goes n0→n1→n2 over two links with
        // `time_s=60`, which is 2 minutes. The remaining 0.3 of the expected 2.3 comes from the
        // zone connectors.
        Near(skim.TravelMinutes[0,2],2.3,"freight prohibition and asymmetric connector impedance");
        // The distance is 2 km of links plus connector distance, giving 2.1 km on the same route.
        Near(skim.DistanceKm[0,2],2.1,"same-route physical distance");
        JsonNode? bad=JsonNode.Parse(snapshot.GetRawText())!;
        // A turns array holding one empty object must make `Build` throw.
        bad["turns"]=new JsonArray(new JsonObject());
        RejectSync(()=>FreightNetwork.Build(JsonSerializer.SerializeToElement(bad),scenario,"1",null));
        // A 60-second delay on n0→n1→n2 should add exactly 1 minute, so 2.3 becomes 3.3.
        bad["turns"]=JsonNode.Parse("[{\"from\":\"n0\",\"via\":\"n1\",\"to\":\"n2\",\"delay\":60}]");
        var withTurn=FreightNetwork.Build(JsonSerializer.SerializeToElement(bad),scenario,"1",null);
        Near(withTurn.Adapter.Skim_GPT(withTurn.Supply.FreeTime).TravelMinutes[0,2],3.3,"native turn seconds converted to minutes");
        Check(withTurn.AppliedTurns==1 && withTurn.TransitionCount>0,"turn topology expanded");
        // A delay of -1 is expected to forbid the turn outright. That leaves portal to shop2
        // unreachable, so its skim is positive infinity.
        bad["turns"]![0]!["delay"]=-1;
        var forbidden=FreightNetwork.Build(JsonSerializer.SerializeToElement(bad),scenario,"1",null);
        Check(double.IsPositiveInfinity(forbidden.Adapter.Skim_GPT(forbidden.Supply.FreeTime).TravelMinutes[0,2]),"native forbidden turn");
        // Puts 1200 pcu/h on the forward direction of link "01", above its 1000 pcu/h capacity.
        // The skim at zero freight demand should then be slower than the free-flow skim.
        var background=new FreightBackground(project.ProjectId,project.Revision,scenario.Period,"pcu/hour",new(){{"01:forward",1200}},true,"Synthetic immutable background");
        var backgroundNetwork=FreightNetwork.Build(snapshot,scenario with{Background=background},project.Revision.ToString(),project.ProjectId);
        Check(backgroundNetwork.Adapter.Skim_GPT(backgroundNetwork.Adapter.Costs_GPT(new double[backgroundNetwork.Supply.FreeTime.Length])).TravelMinutes[0,2]>skim.TravelMinutes[0,2],"background affects skims");
        // Each of the next three builds must throw: when the background's revision does not match,
        // when `MissingLinksAreZero` is false, and when a link key is unknown.
        RejectSync(()=>FreightNetwork.Build(snapshot,scenario with{Background=background with{SourceRevision=project.Revision+1}},project.Revision.ToString(),project.ProjectId));
        RejectSync(()=>FreightNetwork.Build(snapshot,scenario with{Background=background with{MissingLinksAreZero=false}},project.Revision.ToString(),project.ProjectId));
        RejectSync(()=>FreightNetwork.Build(snapshot,scenario with{Background=background with{LinkPcuPerHour=new(){{"unknown",5}}}},project.Revision.ToString(),project.ProjectId));
        // The test vehicle has the second argument 2.1. A `maxheight` of 2.0 must therefore yield
        // a restriction.
        Check(FreightNetwork.Restriction(FreightService.Json(new{maxheight="2.0"}),scenario.Vehicle)!=null,"height restriction");
        // A `:conditional` tag with a time window must still count as a restriction and not be
        // skipped.
        Check(FreightNetwork.Restriction(FreightService.Json(new System.Collections.Generic.Dictionary<string,string>{{"goods:conditional","yes @ (08:00-10:00)"}}),scenario.Vehicle)!=null,"conditional cannot be ignored");
        // A specific `access=yes` is expected to override `motor_vehicle=no`, so no restriction
        // results.
        Check(FreightNetwork.Restriction(FreightService.Json(new{motor_vehicle="no",access="yes"}),scenario.Vehicle)==null,"specific permission precedence");
        RejectSync(()=>FreightService.Validate(scenario with{Establishments=new[]{scenario.Establishments[0] with{Size=null}}}));
        RejectSync(()=>FreightService.Validate(scenario with{Zones=new[]{scenario.Zones[0],scenario.Zones[0]}}));
        // The token is cancelled before the skim starts, so the skim must throw rather than
        // finish.
        var cancelled=new CancellationTokenSource();
        cancelled.Cancel();
        RejectSync(()=>network.Adapter.Skim_GPT(network.Supply.FreeTime,cancelled.Token));
        JsonElement started=await Command("freight_start",new{projectPath=path,expectedProjectId=project.ProjectId,expectedRevision=project.Revision,scenario});
        string id=started.GetProperty("jobId").GetString()!;
        // A 40-second wall-clock deadline guards the polling loop. Each pass waits 20 ms before
        // reading the job state.
        var deadline=DateTime.UtcNow.AddSeconds(40);
        JsonElement job;
        do
        {
            await Task.Delay(20);
            job=await Command("freight_job",new{projectPath=path,jobId=id});
            if(DateTime.UtcNow>deadline)throw new TimeoutException();
        }while(job.GetProperty("state").GetString()=="running");
        Check(job.GetProperty("completed").GetBoolean(),job.GetRawText());
        string runId=job.GetProperty("runId").GetString()!;
        JsonElement result=await Command("freight_result",new{projectPath=path,runId,limit=2});
        JsonElement results=result.GetProperty("summary");
        Check(!result.GetProperty("oldResult").GetBoolean(),"native metre-based result version persisted");
        JsonElement coordinator=result.GetProperty("coordinator");
        // The coordinator must hold one history entry per iteration that the summary reports.
        Check(coordinator.GetProperty("method").GetString()=="demand-supply-v1" && coordinator.GetProperty("iterations").GetArrayLength()==results.GetProperty("iterations").GetInt32(),"coordinator history persisted and exposed");
        // Each iteration stores costs and demand as separate arrays of length 3.
        Check(coordinator.GetProperty("iterations")[0].GetProperty("costs").GetArrayLength()==3 && coordinator.GetProperty("iterations")[0].GetProperty("demand").GetArrayLength()==3,"cost and demand channels remain distinct");
        // The test expects 6 tours and 18 directed freight distance. The published "total" and
        // "first" matrices below must match these, 18 and 6.
        Near(results.GetProperty("vehiclesOneWay").GetDouble(),6,"tours");
        Near(results.GetProperty("directedFreightDistance").GetDouble(),18,"expected legs");
        // `limit=2` caps the returned rows at 2, while `links` must read 10.
        Check(result.GetProperty("rows").GetArrayLength()==2 && result.GetProperty("links").GetInt32()==10,"bounded link result");
        Near((await MatrixStore.WindowAsync(path,runId,"total",0,3,0,3)).Total,18,"published matrix total");
        Near((await MatrixStore.WindowAsync(path,runId,"first",0,3,0,3)).Total,6,"published first legs");
        // Publishing a run must not bump the project revision.
        Check((await BrasaRixProjectStore.InspectAsync(path)).Revision==project.Revision,"source revision preserved");
        JsonElement afterPublish=await Command("freight_catalog",new{projectPath=path});
        Check(afterPublish.GetProperty("runs").GetArrayLength()==1,"atomic catalog publication");
        await Reject(()=>Command("freight_result",new{projectPath=path,runId="missing"}));
        // Points every zone at a node that does not exist. The job is still accepted, but it must
        // end in state "failed" and add nothing to the catalog.
        var missingNode=await Command("freight_start",new{projectPath=path,expectedProjectId=project.ProjectId,expectedRevision=project.Revision,scenario=scenario with{Zones=scenario.Zones.Select(z=>z with{Node="missing"}).ToArray()}});
        string badId=missingNode.GetProperty("jobId").GetString()!;
        do
        {
            await Task.Delay(20);
            job=await Command("freight_job",new{projectPath=path,jobId=badId});
        }while(job.GetProperty("state").GetString()=="running");
        Check(job.GetProperty("state").GetString()=="failed","invalid supply is not published");
        Check((await MatrixStore.CatalogAsync(path)).Runs.Count==1,"failure leaves no published matrix");
        // Taking the computation gate first keeps the new job queued behind it. The cancel then
        // reaches it before any work runs. The `finally` block releases the gate even if a check
        // throws.
        await FreightService.ComputationGate.WaitAsync();
        try
        {
            string pendingId=(await Command("freight_start",new{projectPath=path,expectedProjectId=project.ProjectId,expectedRevision=project.Revision,scenario})).GetProperty("jobId").GetString()!;
            await Command("freight_cancel",new{projectPath=path,jobId=pendingId});
            do
            {
                await Task.Delay(20);
                job=await Command("freight_job",new{projectPath=path,jobId=pendingId});
            }while(job.GetProperty("state").GetString()=="running");
            Check(job.GetProperty("state").GetString()=="cancelled","cancel queued calculation");
            Check((await MatrixStore.CatalogAsync(path)).Runs.Count==1,"cancel leaves no published matrix");
        }
        finally{FreightService.ComputationGate.Release();}
        // Opens a staging publication by hand so the revision check at completion can be
        // exercised.
        string staging=await MatrixStore.BeginAsync(path,project.Revision,FreightService.Json(new[]{new{id="portal"}}),FreightService.Json(new[]{new{id="test"}}));
        await MatrixStore.AppendAsync(path,staging,FreightService.Json(new[]{new{matrix="test",origin=0,destination=-1,value="complete"}}));
        // Writes to `project_state` directly to advance the revision behind the store's back. The
        // staged publication now refers to an older revision.
        using(var connection=BrasaRixProjectStore.OpenConnection(project.DatabasePath,Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite))
        {
            connection.Open();using var command=connection.CreateCommand();
            command.CommandText="UPDATE project_state SET revision=revision+1";command.ExecuteNonQuery();
        }
        // `CompleteAsync` must refuse with `InvalidOperationException`. Success, or any other
        // exception, escapes and fails the run.
        try{await MatrixStore.CompleteAsync(path,staging);throw new Exception("Stale publication accepted");}
        catch(InvalidOperationException){checks++;}
        // The refused staging is aborted explicitly, so the catalog still holds only the one
        // earlier run.
        await MatrixStore.AbortAsync(path,staging);
        Check((await MatrixStore.CatalogAsync(path)).Runs.Count==1,"stale publication leaves no result");
        JsonElement stale=await Command("freight_result",new{projectPath=path,runId});
        // Because the revision has moved, the earlier run must still be readable but flagged
        // `stale`.
        Check(stale.GetProperty("stale").GetBoolean(),"old result remains visible as stale");
        string fixture=Path.Combine(root,"fixture.json");
        JsonElement fixtureJson=FreightService.Json(new{projectPath=path,runId,scenario});
        await File.WriteAllTextAsync(fixture,fixtureJson.GetRawText());
        JsonElement manifest=FreightService.Json(new{passed=true,checks,projectPath=path,fixture=Path.Combine(root,"fixture.json"),runId});
        Console.WriteLine(manifest.GetRawText());
    }
    /// <summary>
    /// Throws on the first failing condition, so the run stops there and no manifest is printed.
    /// </summary>
    private static void Check(bool condition,string message){checks++;if(!condition)throw new Exception(message);}
    /// <summary>
    /// Uses an absolute tolerance of 1e-6, which suits values like 2.3 and 18.
    /// </summary>
    private static void Near(double value,double expected,string message)=>Check(Math.Abs(value-expected)<1e-6,message);
    private static void RejectSync(Action action)
    {
        // Only argument, cancellation, invalid-operation and invalid-data exceptions count as a
        // proper rejection. Any other exception propagates, and a normal return throws "Invalid
        // input accepted".
        try{action();}catch(Exception e)when(e is ArgumentException or OperationCanceledException or InvalidOperationException or InvalidDataException){checks++;return;}
        throw new Exception("Invalid input accepted");
    }
    private static async Task Reject(Func<Task<JsonElement>> action)
    {
        // Same contract as `RejectSync`, but for commands, and `OperationCanceledException` is not
        // accepted here.
        try{await action();}catch(Exception e)when(e is ArgumentException or InvalidOperationException or InvalidDataException){checks++;return;}
        throw new Exception("Invalid input accepted");
    }
    /// <summary>
    /// Places a point at longitude x and latitude 45, so node and establishment features line up by
    /// their x value.
    /// </summary>
    internal static object NodeFeature(string id,double x) => new{type="Feature",properties=new{id},geometry=new{type="Point",coordinates=new double[]{x,45}}};
    /// <summary>
    /// Length is given in km and stored as `length_m = km*1000`. Travel time is fixed at 60 s and
    /// capacity at 1000 pcu/h. Every link shares the same two-point geometry whatever its
    /// endpoints.
    /// </summary>
    internal static object LinkFeature(string id,string tail,string head,double km,object? osm=null) => new{type="Feature",properties=new{id,id_tail=tail,id_head=head,mode="road",length_m=km*1000,time_s=60,capacity_pcu_h=1000,osm=osm??new{}},geometry=new{type="LineString",coordinates=new double[][]{new double[]{13,45},new double[]{13.01,45}}}};
    /// <summary>
    /// Serializes the anonymous argument object and sends it through the same dispatcher the
    /// commands use.
    /// </summary>
    internal static Task<JsonElement> Command(string command,object args) => FreightService.DispatchAsync(command,FreightService.Json(args));
}

internal static class FreightRealNetworkTests
{
    internal static async Task RunAsync(string sourcePath,string outputFolder)
    {
        var source=await BrasaRixProjectStore.InspectAsync(sourcePath);
        // Reads the source model tied to the inspected project id and revision. All later work
        // runs on a copy, so the original can be checked at the end.
        JsonElement model=await BrasaRixProjectStore.ReadFreightSourceAsync(sourcePath,source.Revision,projectId:source.ProjectId);
        string root=Path.Combine(Path.GetFullPath(outputFolder),"freight-real-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // An uppercase hex SHA-256 of the model's raw JSON text identifies exactly which source
        // the manifest describes.
        string sourceHash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(model.GetRawText())));
        var copy=await BrasaRixProjectStore.CreateAsync(Path.Combine(root,"project"),"freight-real-"+Guid.NewGuid().ToString("N"),"Gorizia road network / synthetic freight acceptance",model);
        string[] selected=["osm_13757939527","osm_331527219","osm_271808753"];
        var all=model.GetProperty("zones").EnumerateArray().Select(FreightNetwork.Properties).ToDictionary(p=>FreightNetwork.Text(p,"id"));
        string evidence=$"Synthetic acceptance assumptions on {source.ProjectId}, revision {source.Revision}; car anchors reused for this test only, not validated freight access.";
        // Each selected zone borrows its car access node and forward/backward values. Access km is
        // set to 0. Only the first zone gets the flag value 1 that the portal has in the synthetic
        // fixture. An id missing from the source throws `InvalidDataException`.
        var axes=selected.Select((id,i)=>{if(!all.TryGetValue(id,out var z))throw new InvalidDataException("Named acceptance zone not in this source: "+id);var car=z.GetProperty("osm_demand_access").GetProperty("car");return new FreightZone(id,FreightNetwork.Text(car,"node"),FreightNetwork.Number(car,"forward"),FreightNetwork.Number(car,"backward"),0,1,.1,i==0?1:0,evidence+" Access km assumed zero; minute access retained.");}).ToArray();
        var scenario=new FreightScenario("Gorizia / synthetic freight on full road network","test","test-eight-hours",8,
            new[]{new FreightTransport_GPT.Establishment_GPT("synthetic-a",selected[1],"test",10,"establishments",evidence),new FreightTransport_GPT.Establishment_GPT("synthetic-b",selected[2],"test",5,"establishments",evidence)},
            new[]{new FreightTransport_GPT.MovementRate_GPT("test","test","test-eight-hours","establishments",2,evidence)},new(){{"test",null}},axes,
            new FreightVehicle("light_goods",1.5,3.5,2,2.5,2.1,6,80),"M2",2,new double[]{0,1},.05,10,evidence);
        // Builds the network for the copy's revision and id, not the source's, because the
        // background below must match the copy.
        var network=FreightNetwork.Build(model,scenario,copy.Revision.ToString(),copy.ProjectId);
        var baseline=network.Adapter.Skim_GPT(network.Adapter.Costs_GPT(new double[network.Supply.FreeTime.Length]));
        // Every pair among the three zones must have a finite zero-demand travel time before any
        // job is started.
        for(int r=0;r<3;r++)for(int h=0;h<3;h++)if(!double.IsFinite(baseline.TravelMinutes[r,h]))throw new InvalidOperationException("Named source zones are disconnected on reviewed test vehicle graph.");
        // Fixes background flow on every arc whose id does not start with "zone-" at 0.7 of that
        // arc's capacity. For example, a 1000 pcu/h arc gets 700.
        var background=network.ArcIds.Select((id,a)=>(id,a)).Where(x=>!x.id.StartsWith("zone-")).ToDictionary(x=>x.id,x=>.7*network.Supply.Capacity[x.a]);
        scenario=scenario with{Background=new FreightBackground(copy.ProjectId,copy.Revision,scenario.Period,"pcu/hour",background,false,evidence+" Fixed background equals 70% of each retained road capacity; not observed traffic.")};
        var congestedNetwork=FreightNetwork.Build(model,scenario,copy.Revision.ToString(),copy.ProjectId);
        var congestedSkim=congestedNetwork.Adapter.Skim_GPT(congestedNetwork.Adapter.Costs_GPT(new double[congestedNetwork.Supply.FreeTime.Length]));
        // Zone 0 to zone 1 must be strictly slower with this background than at baseline.
        if(congestedSkim.TravelMinutes[0,1]<=baseline.TravelMinutes[0,1])throw new InvalidOperationException("Expected a positive synthetic background cost effect.");
        // The stopwatch times only the span from the start command to the job reaching a terminal
        // state, matching the manifest's `interval` text.
        var end=System.Diagnostics.Stopwatch.StartNew();
        var started=await FreightService.DispatchAsync("freight_start",FreightService.Json(new{projectPath=copy.ProjectDirectory,projectId=copy.ProjectId,sourceRevision=copy.Revision,scenario}));
        string jobId=started.GetProperty("jobId").GetString()!;
        var deadline=DateTime.UtcNow.AddMinutes(3);JsonElement job;
        // Polls every 100 ms with a 3-minute deadline. The timeout carries the last job JSON.
        do{await Task.Delay(100);job=await FreightService.DispatchAsync("freight_job",FreightService.Json(new{path=copy.ProjectDirectory,jobId}));if(DateTime.UtcNow>deadline)throw new TimeoutException(job.GetRawText());}while(job.GetProperty("state").GetString()=="running");
        end.Stop();if(!job.GetProperty("completed").GetBoolean())throw new InvalidOperationException(job.GetRawText());
        string runId=job.GetProperty("runId").GetString()!;
        var result=await FreightService.DispatchAsync("freight_result",FreightService.Json(new{path=copy.ProjectDirectory,runId,links=5}));
        var summary=result.GetProperty("summary");
        // Requires exactly 45 vehicle legs and a summary that reports the background as provided.
        if(Math.Abs(summary.GetProperty("vehicleLegs").GetDouble()-45)>1e-6 || !summary.GetProperty("backgroundProvided").GetBoolean())throw new InvalidOperationException("Real-network acceptance ledger failed.");
        var unchanged=await BrasaRixProjectStore.InspectAsync(sourcePath);
        // The original project's id and revision must be the same as before the run.
        if(unchanged.ProjectId!=source.ProjectId||unchanged.Revision!=source.Revision)throw new InvalidOperationException("Original source changed during acceptance.");
        // Records the source identity and hash, network counts, the two zone 0 to 1 travel times,
        // the summary and the timing, so the run can be audited.
        var manifest=FreightService.Json(new{passed=true,sourceProjectId=source.ProjectId,sourceRevision=source.Revision,sourceHash,carNodes=model.GetProperty("nodes").GetArrayLength(),carLinks=model.GetProperty("links").GetArrayLength(),zones=selected,backgroundLinks=background.Count,turns=network.AppliedTurns,excludedTurns=network.ExcludedTurns,loops=network.PhysicalLoops,exclusions=network.Exclusions.Length,baselineOneMinutes=baseline.TravelMinutes[0,1],backgroundOneMinutes=congestedSkim.TravelMinutes[0,1],projectPath=copy.ProjectDirectory,runId,summary,evidence,seconds=end.Elapsed.TotalSeconds,interval="Native freight_start through persisted terminal job; includes validation, network compilation, iterations, publication and 100 ms polling; excludes process startup, source import/clone and preliminary skims."});
        await File.WriteAllTextAsync(Path.Combine(root,"acceptance.json"),manifest.GetRawText());
        string fixture=Path.Combine(root,"fixture.json");
        var fixtureJson=FreightService.Json(new{projectPath=copy.ProjectDirectory,runId,scenario});
        await File.WriteAllTextAsync(fixture,fixtureJson.GetRawText());
        Console.WriteLine(manifest.GetRawText());
    }
}

/*
 * Runs freight studies for a project behind a JSON command interface: it lists candidate sources,
 * validates and prepares scenarios, starts background runs, reports job status, and reads
 * published runs. DispatchAsync inspects the project, checks the identity and revision the caller
 * expects, and routes each command. freight_start records a Job in the shared Jobs table and
 * returns at once. Run then waits on ComputationGate, rebuilds the network, iterates demand
 * against supply, and stages matrices and a report through MatrixStore. Callers poll freight_job
 * with the returned id, and freight_result and freight_matrix later read the published run.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>
/// Holds process-wide state, so jobs and the computation gate are shared by every dispatch call.
/// </summary>
internal static class FreightService
{
    internal static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, Options);
    /// <summary>
    /// The web defaults give camel-case names matched without regard to case. Unknown properties
    /// make deserialization fail, so a misspelt scenario field is refused rather than ignored. NaN
    /// and Infinity are accepted as named number literals.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
    /// <summary>
    /// State and Stage are written by the background Run task and read by freight_job polls, hence
    /// volatile. State moves from "running" to "completed", "cancelled" or "failed".
    /// </summary>
    private sealed class Job { internal required string ProjectPath, ProjectId; internal required long Revision; internal string? RunId, Error; internal CancellationTokenSource Cancellation = new(); internal volatile string State = "running", Stage = "Preparing"; }
    /// <summary>
    /// Keyed by a 32-hex-digit GUID string issued by freight_start.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Job> Jobs = new();
    /// <summary>
    /// A single permit, so at most one freight computation runs at a time across all jobs; later
    /// jobs wait in Run.
    /// </summary>
    internal static readonly SemaphoreSlim ComputationGate = new(1, 1);
    /// <summary>
    /// Returned with each prepare response and embedded in every published report, so results carry
    /// their modelling limits.
    /// </summary>
    internal static readonly string[] Assumptions =
    [
        "Expected vehicle legs, not individual itineraries. Return payload is unknown.",
        "Single freight class and chain; optional fixed background PCU/hour affects congestion but is not re-routed. Fixed BPR alpha=0.15, beta=4; capacities are directional PCU/hour.",
        "Intrazonal legs are retained but not loaded on road links. Separate origin/sink connectors prevent centroid shortcuts.",
        "Native road lengths are metres, computational distances km and times minutes. Native from/via/to turn delays and prohibitions are respected. Unmapped restriction relations and conditional/class-specific turns are refused. Unknown conditional, dimensional and access restrictions are conservatively excluded.",
        "Missing OSM limits are unknown, not a legal access certificate. Zone freight anchors and access impedance require review.",
        "Activity rates and vehicle/stop assumptions require local calibration. Dense processing is bounded to a 256 MiB estimate; no silent sampling or zoning aggregation."
    ];
    /// <summary>
    /// Lists exactly the command names that DispatchAsync routes.
    /// </summary>
    internal static bool Handles(string command) => command is "freight_catalog" or "freight_prepare" or "freight_source" or "freight_cancel" or "freight_result" or "freight_matrix" or "freight_start" or "freight_job";

    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
        var project = await BrasaRixProjectStore.InspectAsync(MatrixNativeCommands.Required(args, "projectPath"));
        // Commands that read the source or compute must match the caller's project ID and
        // revision, so a study built on an older view of the project is refused.
        if (command is "freight_source" or "freight_prepare" or "freight_start")
            if (MatrixNativeCommands.Required(args, "expectedProjectId") != project.ProjectId || args.GetProperty("expectedRevision").GetInt64() != project.Revision)
                throw new InvalidOperationException("The project changed; refresh the freight study.");
        if (command is "freight_job" or "freight_cancel")
        {
            // A job is visible only from the project that started it: both the project ID and the
            // directory must match, with the path compared without regard to case.
            if (!Jobs.TryGetValue(MatrixNativeCommands.Required(args, "jobId"), out var existing) || existing.ProjectId != project.ProjectId || !string.Equals(existing.ProjectPath, project.ProjectDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Unknown freight job in this project.");
            // Cancellation only signals the token; Run notices it and sets State itself, so this
            // response may still say "running".
            if (command == "freight_cancel" && existing.State == "running") existing.Cancellation.Cancel();
            return Json(new { ok = true, existing.State, existing.Stage, RunId=existing.RunId, Error=existing.Error, Revision=existing.Revision, Completed=existing.State == "completed" });
        }
        if (command == "freight_source")
        {
            var model = await BrasaRixProjectStore.ReadFreightSourceAsync(project.ProjectDirectory, project.Revision, expectedProjectId: project.ProjectId, includeSupply: false);
            // Offset and limit are validated before paging; the full count is reported separately
            // as candidateCount.
            int o = Offset(args), l = Limit(args);
            // Buildings are all candidates, while nodes qualify only with a shop, amenity, office,
            // craft or industrial key, either directly or inside an osm object. Each copy gets a
            // collection-prefixed id, so node 42 becomes "nodes:42" and cannot collide with
            // building 42.
            var candidates = new[] { "buildings", "nodes" }.SelectMany(collection => model.GetProperty(collection).EnumerateArray().Select(FreightNetwork.Properties).Where(p => collection == "buildings" || new[] { "shop", "amenity", "office", "craft", "industrial" }.Any(k => p.TryGetProperty(k, out _) || p.TryGetProperty("osm", out var osm) && osm.TryGetProperty(k, out _))).Select(p => { var o = JsonNode.Parse(p.GetRawText())!.AsObject(); o["sourceCollection"] = collection; o["sourceId"] = FreightNetwork.Text(p, "id"); o["id"] = collection + ":" + FreightNetwork.Text(p, "id"); return o; })).ToArray();
            // The zone node is read from network_node, with the node property passed as the
            // alternative.
            return Json(new{ok=true,projectId=project.ProjectId,revision=project.Revision,
                zones=model.GetProperty("zones").EnumerateArray().Select(FreightNetwork.Properties).Select(p=>new{id=FreightNetwork.Text(p,"id"),name=FreightNetwork.Text(p,"name"),node=FreightNetwork.Text(p,"network_node",FreightNetwork.Text(p,"node"))}),
                candidateCount=candidates.Length,offset=o,candidates=candidates.Skip(o).Take(l),
                warning="OSM buildings/POIs are candidates, not an establishment census. Review category, zone, size, units, duplicates and rate evidence before generation."});
        }
        if (command is "freight_prepare" or "freight_start")
        {
            // Validation runs here and again inside Run, so bad input fails fast before any job is
            // created.
            var s = args.GetProperty("scenario").Deserialize<FreightScenario>(Options) ?? throw new InvalidDataException("A scenario is required.");
            var movements = Validate(s);
            if (command == "freight_prepare")
            {
                var source = await BrasaRixProjectStore.ReadFreightSourceAsync(project.ProjectDirectory, project.Revision, expectedProjectId: project.ProjectId, includeOsm: true);
                var u = FreightNetwork.Build(source, s, project.Revision.ToString(), project.ProjectId);
                // A dry run: builds the network without assigning anything. It reports counts, up
                // to 30 exclusions and the same dense-size estimate Validate enforces, for example
                // 100 zones × 100 × 1024 = 10,240,000 bytes.
                return Json(new{ok=true,project.ProjectId,project.Revision,ActivityTrips=movements.Sum(m=>m.Count),movements=movements.Length,zones=s.Zones.Length,arcs=u.ArcIds.Length,exclusions=u.Exclusions.Length,Sample=u.Exclusions.Take(30),u.AppliedTurns,u.ExcludedTurns,u.TransitionCount,background=s.Background is not null,denseBytes=(long)s.Zones.Length*s.Zones.Length*1024,rationale=Assumptions});
            }
            var job = new Job { ProjectId = project.ProjectId, ProjectPath = project.ProjectDirectory, Revision=project.Revision };
            // The job is registered before the task starts, so an immediate freight_job poll finds
            // it. The task is not awaited; callers follow it by polling.
            string jobId=Guid.NewGuid().ToString("N");Jobs[jobId]=job;_=Task.Run(()=>Run(job,s));return Json(new{ok=true,JobId=jobId,State="running",Completed=false});
        }
        // Only runs of this project whose report has a freight section count as freight runs.
        var runs=(await MatrixStore.CatalogAsync(project.ProjectDirectory)).Runs.Where(r=>r.ProjectId==project.ProjectId&&r.Report is {} rr&&rr.TryGetProperty("freight",out _)).ToArray();
        // A run is stale when built from another revision. oldResult marks reports that lack
        // nativeNetworkVersion.
        if(command=="freight_catalog")return Json(new{ok=true,project.ProjectId,project.Revision,project.Name,runs=runs.Select(r=>new{r.RunId,r.SourceRevision,r.CreatedUtc,stale=r.SourceRevision!=project.Revision,oldResult=!r.Report!.Value.GetProperty("freight").TryGetProperty("nativeNetworkVersion",out _),summary=r.Report!.Value.GetProperty("freight").GetProperty("summary")})});
        string runId=MatrixNativeCommands.Required(args,"runId");var run=runs.SingleOrDefault(r=>r.RunId==runId)??throw new InvalidDataException("Unknown published freight run.");
        // The window is at most 20 × 20 cells, fewer when the run has fewer zones; both starts
        // default to 0.
        if(command=="freight_matrix")return Json(await MatrixStore.WindowAsync(project.ProjectDirectory,runId,MatrixNativeCommands.Required(args,"layerId"),args.TryGetProperty("rowStart",out var rsr)?rsr.GetInt32():0,Math.Min(20,run.ZoneCount),args.TryGetProperty("colStart",out var csr)?csr.GetInt32():0,Math.Min(20,run.ZoneCount)));
        if(command!="freight_result")throw new InvalidDataException("Unknown freight operation.");
        // Link rows are paged like candidates; the total link count is returned alongside.
        var r=run.Report!.Value.GetProperty("freight");var links=r.GetProperty("links");int offset=Offset(args);
        return Json(new{ok=true,runId,oldResult=!r.TryGetProperty("nativeNetworkVersion",out _),run.SourceRevision,stale=run.SourceRevision!=project.Revision,scenario=r.GetProperty("scenario"),summary=r.GetProperty("summary"),
            coordinator=r.TryGetProperty("coordinator",out var cn)?cn:(JsonElement?)null,inputSha256=r.GetProperty("inputSha256"),assumptions=r.GetProperty("assumptions"),
            exclusions=r.GetProperty("exclusions"),links=links.GetArrayLength(),offset,rows=links.EnumerateArray().Skip(offset).Take(Limit(args))});
    }
    /// <summary>
    /// Defaults to 0; negative values are rejected rather than clamped.
    /// </summary>
    private static int Offset(JsonElement args)
    {
        int offset = args.TryGetProperty("offset",out var value)?value.GetInt32():0;
        if(offset<0)throw new ArgumentException("Negative offset.");
        return offset;
    }
    /// <summary>
    /// Defaults to 200 rows; values outside 1..1000 are rejected rather than clamped.
    /// </summary>
    private static int Limit(JsonElement args)
    {
        int limit = args.TryGetProperty("limit",out var value)?value.GetInt32():200;
        if(limit<1||limit>1000)throw new ArgumentException("Limit must be 1..1000.");
        return limit;
    }
    internal static FreightTransport_GPT.Movement_GPT[] Validate(FreightScenario s)
    {
        // Each text field and input collection must be present; blank text counts as missing.
        if(new[]{s.Name,s.Chain,s.Period,s.Evidence}.Any(string.IsNullOrWhiteSpace)||s.Zones is null||s.Establishments is null||s.Rates is null||s.Hierarchy is null||s.Vehicle is null||s.StopProbabilities is null)throw new InvalidDataException("Complete study inputs and evidence are required.");
        // The dense estimate is n² × 1024 bytes against 256 MiB, so 512 zones gives exactly
        // 268,435,456 and passes, while 513 fails.
        int n=s.Zones.Length;if(n<2||(long)n*n*1024>268_435_456)throw new InvalidDataException("Select 2..512 study zones; dense working-set estimate exceeds 256 MiB beyond this size.");
        if(s.Zones.Select(z=>z.Id).Distinct().Count()!=n||s.Establishments.Length==0||s.Establishments.Select(e=>e.Id).Distinct().Count()!=s.Establishments.Length)throw new InvalidDataException("Unique zones and nonempty unique establishment IDs required.");
        // The feedback iteration limit must be 1..50, and the method one of M1, M2 or sequential.
        if(s.FeedbackIterations is < 1 or > 50 || s.Method is not ("M1"or"M2"or"sequential"))throw new InvalidDataException("Invalid method or feedback iteration limit (1..50).");
        FreightTransport_GPT.Numerics_GPT.Nonnegative_GPT([s.Beta],"Distribution beta");FreightTransport_GPT.Numerics_GPT.Positive_GPT(s.PeriodHours,"Period hours");
        var movements=FreightTransport_GPT.Generation_GPT.Generate_GPT(s.Establishments,s.Rates,s.Hierarchy,s.Chain,s.Period);
        var zones=s.Zones.ToDictionary(z=>z.Id);
        // Every generated movement must fall in a known zone with zero portal weight, so service
        // zones and portals never overlap. Total movements and total portal weight must both be
        // positive.
        if(movements.Any(m=>!zones.ContainsKey(m.Zone)||zones[m.Zone].PortalWeight>0)||movements.Sum(m=>m.Count)<=0||s.Zones.Sum(z=>z.PortalWeight)<=0)throw new InvalidDataException("Activities need service zones; distinct portals and positive generated movements are required.");
        // The sequential method needs a stop-count distribution of 1..100 entries summing to one
        // within 1e-10. The other methods need a finite mean of at least one stop instead.
        if(s.Method=="sequential"){FreightTransport_GPT.Numerics_GPT.Nonnegative_GPT(s.StopProbabilities,"Stop probabilities");if(s.StopProbabilities.Length==0||s.StopProbabilities.Length>100||Math.Abs(s.StopProbabilities.Sum()-1)>1e-10)throw new InvalidDataException("Supply probabilities P(S=1)..P(S=K), K<=100, summing to one.");}else if(!double.IsFinite(s.MeanStops)||s.MeanStops<1)throw new InvalidDataException("Mean stops must be at least one.");
        return movements;
    }
    private static async Task Run(Job job,FreightScenario s)
    {
        // Set once the matrix store hands back a staging id, so finally knows whether there is
        // something to abort.
        string? staging=null;
        var token=job.Cancellation.Token;
        // WaitAsync can throw on cancellation before the permit is taken; this flag keeps finally
        // from releasing a permit never held.
        bool ownsGate=false;
        try{
            job.Stage="Waiting for freight computation";await ComputationGate.WaitAsync(token);ownsGate=true;
            // Validates again and reads the source at the revision captured when the job was
            // created, not the project's current one.
            var movements=Validate(s);var source=await BrasaRixProjectStore.ReadFreightSourceAsync(job.ProjectPath,job.Revision,token,expectedProjectId:job.ProjectId,includeOsm:true);var network=FreightNetwork.Build(source,s,job.Revision.ToString(),job.ProjectId);token.ThrowIfCancellationRequested();
            // amounts[i] sums movement counts generated in zone i; portals[i] is that zone's
            // portal weight, both in axis order.
            double[] amounts=s.Zones.Select(z=>movements.Where(m=>m.Zone==z.Id).Sum(m=>m.Count)).ToArray(),portals=s.Zones.Select(z=>z.PortalWeight).ToArray();
            // at maps a zone id to its matrix index, used to place assigned legs back into
            // matrices.
            string[] axis=s.Zones.Select(z=>z.Id).ToArray();var at=axis.Select((id,i)=>(id,i)).ToDictionary(x=>x.id,x=>x.i);
            job.Stage="CityGoods / network assignment";FreightTransport.Assignment_GPT.FreightAssignmentResult_GPT? assigned=null;
            DemandSupplyEquilibrium_GPT.Controls_GPT controls = new(s.FeedbackIterations,1e-5,1e-5,0.5,DemandSupplyEquilibrium_GPT.Averaging_GPT.Method_of_successive_averages);
            // Starts from a skim of costs at zero link flow. Each round, the demand callback turns
            // the chosen method's first, service and return matrices into purpose-labelled legs
            // from positive cells only. The supply callback assigns them and keeps the latest
            // assignment in assigned, which the summary and link rows read. The progress callback
            // rewrites Stage with the iteration and residuals.
            var coordinator=FreightTransport.Equilibrium_GPT.FreightCoordinator_GPT.Run_GPT(network.Adapter.Skim_GPT(network.Adapter.Costs_GPT(new double[network.Supply.FreeTime.Length]),token),skim=>{token.ThrowIfCancellationRequested();var legs=new List<FreightTransport_GPT.FreightLeg_GPT>();
                    var result=s.Method switch{"M1"=>FreightTransport_GPT.CityGoods_GPT.M1_GPT(amounts,portals,s.MeanStops,skim.GeneralizedCost,s.Beta,20000,1e-10,token),"M2"=>FreightTransport_GPT.CityGoods_GPT.M2_GPT(amounts,portals,s.MeanStops,skim.GeneralizedCost,s.Beta,token),_=>FreightTransport_GPT.CityGoods_GPT.Sequential_GPT(amounts,portals,s.StopProbabilities,skim.GeneralizedCost,s.Beta,token)};
                    foreach(var part in new[]{("first",result.FirstLegs),("service",result.ServiceLegs),("return",result.ReturnLegs)})for(int i=0;i<axis.Length;i++)for(int j=0;j<axis.Length;j++)if(part.Item2[i,j]>0)legs.Add(new(axis[i],axis[j],s.Vehicle.Class,s.Period,s.Chain,part.Item2[i,j],part.Item1,null,s.Evidence));return legs.ToArray();},
                    supply=>{assigned=network.Adapter.Assign_GPT(supply,100,1e-6,token);return assigned.Response;},controls,1e-6,token,iteration=>{job.Stage=$"Demand/supply equilibrium {iteration.Number}/{s.FeedbackIterations}: costs {iteration.CostResidual:G3}, demand {iteration.DemandResidual:G3}";});
            // One matrix per purpose plus their total, all zero-filled at zone-axis size.
            var feedback=coordinator.Feedback;var matrices=new Dictionary<string,double[,]>();foreach(var p in new[]{"first","service","return","total"})matrices[p]=new double[axis.Length,axis.Length];
            // Assigned legs accumulate into the matrix named by their purpose label and into the
            // total.
            foreach(var leg in feedback.AssignedDemand){int i=at[leg.Origin],j=at[leg.Destination];matrices[leg.Purpose][i,j]+=leg.Vehicles;matrices["total"][i,j]+=leg.Vehicles;}
            // The travel-time skim from the final supply state is published as its own layer.
            matrices["minutes"]=feedback.Supply.Skim.TravelMinutes;
            // dailyLinkVehicleKm sums vehicles per hour times arc length over arcs, then scales by
            // period hours; 10 vehicles/hour on a 2 km arc over 8 hours gives 160.
            var summary=new{s.Name,s.Method,s.Period,s.PeriodHours,s.Vehicle.Class,s.Establishments.Length,ActivityTrips=amounts.Sum(),vehiclesOneWay=matrices["first"].Cast<double>().Sum(),directedFreightDistance=matrices["total"].Cast<double>().Sum(),IntrazonalVehicles=assigned.IntrazonalVehicles,feedback.Iterations,feedback.Converged,CostResidual=feedback.CostResidual,DemandResidual=feedback.DemandResidual,finalSupplyResidual=feedback.Supply.AssignmentGap,stop=assigned.StopReason,exclusions=network.Exclusions.Length,network.AppliedTurns,network.ExcludedTurns,network.TransitionCount,network.PhysicalLoops,background=s.Background is not null,dailyLinkVehicleKm=assigned.LinkVehiclesPerHour.Zip(network.ArcKm).Sum(x=>x.Item1*x.Item2)*s.PeriodHours};
            var inputElement=Json(s);
            // The hash covers this serialized scenario text, so identical scenarios serialized
            // with these options give identical inputSha256 values.
            var input=inputElement.GetRawText();
            var linkMinutes=network.Adapter.Costs_GPT(assigned.LinkPcuPerHour);
            // Each link row adds fixed background PCU to assigned freight PCU, and travelMinutes
            // comes from costs at freight PCU.
            var report=Json(new{freight=new{nativeNetworkVersion="metres-turns-fixed-background-v2",turns=source.GetProperty("turns"),scenario=s,summary,coordinator=new{method="demand-supply-v1",controls,coordinator.Audit.StopReason,models=coordinator.Audit.AssignedDemand.Select(d=>d.ModelId),iterations=coordinator.Audit.History},inputSha256=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))),assumptions=Assumptions,exclusions=network.Exclusions,links=network.ArcIds.Select((id,a)=>new{id,vehicles=assigned.LinkVehiclesPerHour[a],freightPcu=assigned.LinkPcuPerHour[a],backgroundPcu=network.BackgroundPcuPerHour[a],totalPcu=assigned.LinkPcuPerHour[a]+network.BackgroundPcuPerHour[a],travelMinutes=linkMinutes[a]})}});
            job.Stage="Publishing matrices";
            // Each layer's grandTotal skips non-finite cells. The minutes layer is marked as a
            // skim, the others as vehicles per period.
            var zonePayload=Json(s.Zones.Select(z=>new{id=z.Id,name=z.Id}));var layers=Json(matrices.Select(m=>new{layerId=m.Key,baseMeasure=m.Key,units=m.Key=="minutes"?"skim":"freight_vehicles",temporalUnit=m.Key=="minutes"?"minute":"vehicles/"+s.Period,accumulation="zero",grandTotal=matrices[m.Key].Cast<double>().Where(double.IsFinite).Sum()}));
            // The staging id returned here later becomes the published RunId.
            string staged=await MatrixStore.BeginAsync(job.ProjectPath,job.Revision,zonePayload,layers,token,job.ProjectId);staging=staged;var rows=new List<object>();
            // Only nonzero cells are written, and non-finite values become null with state
            // "unavailable". After each origin row a destination -1 marker records that row as
            // complete. Rows are flushed once the buffer passes 20,000 entries.
            foreach(var(key,matrix)in matrices)
                for(int i=0;i<axis.Length;i++){for(int j=0;j<axis.Length;j++)if(matrix[i,j]!=0)rows.Add(new{layerId=key,origin=i,destination=j,value=double.IsFinite(matrix[i,j])?(double?)matrix[i,j]:null,cellState=double.IsFinite(matrix[i,j])?"value":"unavailable"});rows.Add(new{layerId=key,origin=i,destination=-1,cellState="complete"});if(rows.Count>20000){await MatrixStore.AppendAsync(job.ProjectPath,staged,Json(rows),token);rows.Clear();}}
            // Sends whatever remains after the last full batch.
            if(rows.Count>0)await MatrixStore.AppendAsync(job.ProjectPath,staged,Json(rows),token);
            // The run counts as completed only after CompleteAsync returns, so an earlier failure
            // leaves staging to be aborted in finally.
            await MatrixStore.CompleteAsync(job.ProjectPath,staged,report,token);job.RunId=staged;job.State="completed";
        }catch(OperationCanceledException){job.State="cancelled";}catch(Exception exception){job.Error=exception.Message;job.State="failed";}
        finally{try{if(staging is not null&&job.State!="completed")await MatrixStore.AbortAsync(job.ProjectPath,staging);}catch(Exception cleanup){job.Error=(job.Error??("Cancelled"))+"; staging cleanup: "+cleanup.Message;}if(ownsGate)ComputationGate.Release();}
    }
    /// <summary>
    /// Reads one JSON request per line from standard input until end of input and writes one JSON
    /// reply line per request. Each line carries a command and arguments, and any exception becomes
    /// an ok=false reply with its message instead of ending the loop.
    /// </summary>
    internal static async Task IntegrationAsync()
    {
        for(string? line=await Console.In.ReadLineAsync();line is not null;line=await Console.In.ReadLineAsync()){try{using var doc=JsonDocument.Parse(line);var root=doc.RootElement;Console.WriteLine((await DispatchAsync(root.GetProperty("command").GetString()!,root.GetProperty("arguments"))).GetRawText());}catch(Exception exception){Console.WriteLine(Json(new{ok=false,error=exception.Message}).GetRawText());}}
    }
}

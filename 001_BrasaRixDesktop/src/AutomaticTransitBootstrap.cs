/*
 * Builds an automatic public-transport assignment input for a project and runs the assignment
 * portfolio whether or not that build succeeds. RunAsync decides if preparation is needed and
 * records its outcome in the shared job manifest. PrepareAsync chains the steps: it loads and
 * checks the scenario profile, verifies the dated service archive, prepares the feed, computes
 * walking connectors in an external node process, aggregates passenger demand from the matrix
 * store and saves and registers the request. Guard re-inspects the project before and after the
 * long steps, so a revision change during preparation aborts it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BaseModelNumerics_GPT;
using Microsoft.Data.Sqlite;
using BrasaRix.AssignmentContract_GPT;
using StaticMultimodal.Equilibrium_GPT;

namespace BrasaRix.Desktop;

internal static class AutomaticTransitBootstrap
{
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Streams the file through SHA-256 and returns lowercase hex; PrepareAsync compares the result
    /// with the digest recorded in the source report.
    /// </summary>
    private static string Hash(string path){using var s=File.OpenRead(path);return Convert.ToHexStringLower(SHA256.HashData(s));}
    private static JsonElement J(object value)=>JsonSerializer.SerializeToElement(value,Json);
    private static void Write(string file,JsonNode value)=>TransportMethodsService.WriteAtomicJson(file,value);
    /// <summary>
    /// Throws if cancellation was requested or if the project's id or revision no longer match the
    /// identity captured when the job began.
    /// </summary>
    private static async Task Guard(BrasaRixProjectIdentity p,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        BrasaRixProjectIdentity current=await BrasaRixProjectStore.InspectAsync(p.ProjectDirectory,token);
        if(current.ProjectId!=p.ProjectId||current.Revision!=p.Revision)throw new InvalidOperationException("Project changed during automatic passenger preparation.");
    }

    /// <summary>
    /// Mutates the caller's manifest and inputs list. complete runs in the finally block on every
    /// path, including the road-only early return and failures.
    /// </summary>
    internal static async Task RunAsync(BrasaRixProjectIdentity p,AutomaticAssignmentJobs_GPT.Settings_GPT settings,CancellationToken token,string directory,JsonObject manifest,
        List<AutomaticAssignmentJobs_GPT.TransitInput_GPT> inputs,Func<Task> runPortfolio,Action complete)
    {
        try
        {
            // Road-only jobs skip transit entirely but still run the portfolio.
            if(settings.RoadOnly)
            {
                manifest["automaticTransitPreparation"]=new JsonObject{["state"]="disabled",["reason"]="road_only"};
                await runPortfolio();
                return;
            }
            Exception? preparationError=null;
            // Preparation runs only when no caller-supplied input already has the frequency mode;
            // otherwise the portfolio runs with the inputs as given and this block does not
            // rewrite the manifest.
            if(inputs.All(static input=>input.Mode!="frequency"))
            {
                StudioActivityStatus.Report("assignment:"+manifest["jobId"]!.ToString(),"Assegnazioni automatiche","Preparazione dei servizi di trasporto pubblico",false);
                try
                {
                    // Errors are captured rather than rethrown so the road portfolio still runs; a
                    // cancellation is replaced by one tied to this job's token.
                    AutomaticAssignmentJobs_GPT.TransitInput_GPT transit=await PrepareAsync(p,settings,directory,token);
                    inputs.Add(transit);
                    manifest["transitInputs"]=JsonSerializer.SerializeToNode(inputs,Json);
                    manifest["automaticTransitPreparation"]=new JsonObject
                    {
                        ["state"]="prepared",
                        ["reportPath"]=Path.GetRelativePath(p.ProjectDirectory,Path.Combine(directory,"transit-preparation.json"))
                    };
                }
                catch(OperationCanceledException){preparationError=new OperationCanceledException(token);}
                catch(Exception error){preparationError=error;}
                // Only the exception message is persisted in the error report; the manifest
                // receives a localized generic message.
                if(preparationError is not null)
                {
                    Write(Path.Combine(directory,"transit-preparation-error.json"),new JsonObject{["detail"]=preparationError.Message});
                    manifest["automaticTransitPreparation"]=new JsonObject
                    {
                        ["state"]=token.IsCancellationRequested?"cancelled" : "failed",
                        ["error"]=StudioLocalization.Message("Automatic public-transport preparation failed. See the project report.")
                    };
                }
                // Persisted before runPortfolio so the recorded preparation state is on disk while
                // the portfolio runs.
                Write(Path.Combine(directory,"manifest.json"),manifest);
            }
            await runPortfolio();
            // Skipped on cancellation, so a cancelled job keeps whatever stage states the
            // portfolio left.
            if(preparationError is not null&&!token.IsCancellationRequested)
            {
                // The transit portfolio stage primarily stays "not_configured" when the bootstrap fails; correct
                // only that state so a successful transit result from another source is never masked.
                JsonObject? transit=manifest["stages"]!.AsArray().OfType<JsonObject>().LastOrDefault(stage=>stage["method"]?.ToString()=="transit_frequency");
                // The last matching stage is used, and only a not_configured state is rewritten,
                // dropping its status field.
                if(transit is not null&&transit["state"]?.ToString()=="not_configured")
                {
                    transit["state"]="failed";transit.Remove("status");
                    transit["error"]=StudioLocalization.Message("Automatic public-transport preparation failed. See the project report.");
                }
                Write(Path.Combine(directory,"manifest.json"),manifest);
            }
        }
        catch(Exception error)
        {
            // Reached for failures outside the captured preparation, including those thrown by
            // runPortfolio.
            manifest["state"]=token.IsCancellationRequested?"cancelled" : "failed";
            manifest["error"]=StudioLocalization.Message("Automatic public-transport preparation failed. See the project report.");
            // A failure to write the manifest is only logged, so the original error is still
            // reported and complete still runs.
            try{Write(Path.Combine(directory,"manifest.json"),manifest);}catch(Exception writeError){Console.Error.WriteLine("Automatic job status publication: "+writeError.Message);}
            Console.Error.WriteLine("Automatic initial assignments: "+error.Message);
        }
        finally{complete();}
    }

    /// <summary>
    /// Returns the frequency input's saved path and the worker's input digest. period defaults to
    /// 07:00–10:00 when null.
    /// </summary>
    internal static async Task<AutomaticAssignmentJobs_GPT.TransitInput_GPT> PrepareAsync(BrasaRixProjectIdentity p,AutomaticAssignmentJobs_GPT.Settings_GPT settings,string directory,CancellationToken token,StaticAssignmentPeriod? period=null)
    {
        await Guard(p,token);Directory.CreateDirectory(directory);
        JsonObject model=await BrasaRixProjectStore.ReadAutomaticTransitModelAsync(p,token,false,false);
        var path=Path.Combine(p.ProjectDirectory,"reports","automatic-assignment","transit-profile.json");
        // A missing profile file yields the record defaults; an existing one is deserialized and
        // must pass Validate.
        var profile=File.Exists(path)? JsonSerializer.Deserialize<Profile>(File.ReadAllText(path),Json)!:new();
        Validate(profile);
        // The profile is written only after validation and only when absent, so defaults are
        // persisted once and an edited file is never overwritten.
        if(!File.Exists(path)){Directory.CreateDirectory(Path.GetDirectoryName(path)!);Write(path,JsonSerializer.SerializeToNode(profile,Json)!);}
        DemandSource demandSource=SelectDemand(model,p);
        // The public-transport source must be a saved object; either snake_case or camelCase
        // report path keys are accepted.
        JsonObject source=model["infos"]?["public_transport"] as JsonObject?? throw new InvalidDataException("Automatic public transport needs a saved dated service source.");
        string? relative=source["report_path"]?.ToString()??source["reportPath"]?.ToString()??throw new InvalidDataException("Automatic public transport source report is missing.");
        JsonObject report=TransitSimulationService_GPT.Read_GPT(TransitSimulationService_GPT.Contained_GPT(p.ProjectDirectory,relative));
        string archive=TransitSimulationService_GPT.Contained_GPT(p.ProjectDirectory,report["archivePath"]!.ToString());
        // The archive must still hash to the digest in its report; the hex comparison ignores
        // case.
        if(!Hash(archive).Equals(report["sha256"]!.ToString(),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Transit source digest changed.");
        // The report's service date takes precedence over the source's; with neither, preparation
        // stops.
        string date=report["serviceDate"]?.ToString()??source["service_date"]?.ToString()??throw new InvalidDataException("Explicit source service date is required.");
        var feed=await TransitPreparation_GPT.InspectFeed_GPT(p.ProjectDirectory,archive,token);
        // Supply-only request with empty demand. For the default period the worker receives
        // 07:00:00 to 10:00:00, since seconds are appended to each HH:mm bound.
        var raw=new JsonObject{
            ["mode"]="frequency",["supplyOnly"]=true,["nativePreparationTimeoutSeconds"]=settings.TransitTimeoutSeconds,["serviceDate"]=date,
            ["periodStart"]=(period?.Start??"07:00")+":00",["periodEnd"]=(period?.End??"10:00")+":00",["vehicleCapacity"]=profile.VehicleCapacity,
            ["transferSeconds"]=profile.TransferSeconds,["waitingAssumption"]="exponential",["demand"]=new JsonArray(),
            ["qualification"]=StudioLocalization.Text("Initial synthetic passenger scenario; not calibrated. Demand coverage is reported separately.")};
        string relativeInput=await TransitPreparation_GPT.PrepareFeed_GPT(p.ProjectDirectory,feed,raw,token,model);
        JsonObject input=TransitSimulationService_GPT.Read_GPT(Path.Combine(p.ProjectDirectory,relativeInput));
        JsonObject supply=input["model"]!.AsObject();
        TransitBaseModelSkims.Stop[] stops=JsonSerializer.Deserialize<TransitBaseModelSkims.Stop[]>(supply["stops"],Json)!;
        // Stops listed as non-boarding are forwarded to the walking step, which marks them closed
        // to boarding and alighting.
        JsonArray all=input["provenance"]?["nonBoardingStopIds"]?.AsArray()??new JsonArray();
        HashSet<string> nonBoardingStops=all.Select(static stop=>stop!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
        Walking walking=await WalkingAsync(p,model,demandSource.Zones,stops,directory,token,nonBoardingStops);
        // Access search memory is capped at 512 MiB even when the adaptive plan allows more.
        long accessBudget=Math.Min(512L*1024*1024,MatrixStore.AdaptiveMemoryPlan(p.ProjectDirectory,demandSource.Zones.Length,1,null).WorkingBytes);
        // Connectors whose access or egress time cannot be quantized within the walk limit are
        // dropped, so every stored connector has both times.
        var access=TransitBaseModelSkims.BuildWalkingAccess(new BaseModelNumerics_GPT.DirectedGraph_GPT(walking.NodeCount,walking.Tails,walking.Heads,walking.Seconds),
            demandSource.Zones,walking.Zones,stops,walking.Stops,profile.MaximumWalkMinutes,accessBudget,settings.Workers,token)
            .Select(a=>new{zone=a.Zone,stop=a.Stop,access=Quantize(a.AccessSeconds,profile.MaximumWalkMinutes*60),egress=Quantize(a.EgressSeconds,profile.MaximumWalkMinutes*60)})
            .Where(a=>a.access is not null&&a.egress is not null).ToArray();
        supply["access"]=JsonSerializer.SerializeToNode(access,Json);
        // Zones that keep at least one connector become the admissible demand origins and
        // destinations.
        HashSet<string> originZones=access.Where(static a=>a.access is not null).Select(static a=>a.zone).ToHashSet(StringComparer.Ordinal);
        HashSet<string> destinationZones=access.Where(static a=>a.egress is not null).Select(static a=>a.zone).ToHashSet(StringComparer.Ordinal);
        PassengerDemand passenger=ReadDemand(p,demandSource,settings,profile,originZones,destinationZones,token);
        // The demand report is written before the empty-demand check so transit-preparation.json
        // exists when that check throws.
        Write(Path.Combine(directory,"transit-preparation.json"),passenger.Report);
        if(passenger.Demand.Count==0)throw new InvalidDataException("No positive project passenger demand has directed walking access to dated transit services; see transit-preparation.json.");
        // The supply-only request becomes a full assignment request: demand is attached, the
        // method is fixed and the supply-only marker is removed from provenance.
        supply["demand"]=passenger.Demand;input["assignmentMethod"]="simple-deterministic";input.Remove("scheduleMethod");
        JsonObject provenance=input["provenance"]!.AsObject();provenance.Remove("supplyOnly");
        provenance["projectId"]=p.ProjectId;provenance["sourceRevision"]=p.Revision;provenance["studyName"]=StudioLocalization.Text("Initial public transport");
        // demandScope records whether demand came from linked transit layers or from aggregate
        // layers scaled by the assumed share.
        provenance["automaticProfile"]="bravinor-workflow/1";provenance["demandScope"]=demandSource.Modal?"project linked transit matrices" : "project aggregate matrices with an assumed initial transit share";
        provenance["automaticDemand"]=passenger.Report.DeepClone();
        provenance["walkingAccess"]=new JsonObject{["method"]="existing EvteRia walking graph / TransitBaseModelSkims.BuildWalkingAccess",
            ["maximumMinutes"]=profile.MaximumWalkMinutes,["maxSnapMetres"]=walking.MaxSnapMetres,["walkSpeedKph"]=walking.WalkSpeedKph,["connectors"]=access.Length,
            ["quantization"]="ceil to the existing integer-second worker contract; less than one extra second per connector; never exceed the walking limit"};
        await Guard(p,token);
        // The serialized request must not exceed 64 MiB.
        if(JsonSerializer.SerializeToUtf8Bytes(input,Json).Length>64L*1024*1024)throw new InvalidDataException("Automatic passenger request exceeds the existing 64 MiB worker budget.");
        string path_=await TransitPreparation_GPT.Save_GPT(p,input,token,true);
        // The worker must report itself available; its inputSha256 becomes the returned input
        // digest.
        JsonElement prepared=await TransportMethodsService.DispatchAsync("transport_methods_prepare",J(new {projectDirectory=p.ProjectDirectory,projectId=p.ProjectId,revision=p.Revision,identifier="transit-simple",input=path_}));
        if(!prepared.GetProperty("available").GetBoolean())throw new FileNotFoundException("The passenger assignment worker is missing.");
        // A second revision check after dispatch ensures the registered input still matches the
        // current project revision.
        await Guard(p,token);
        return new("frequency",path_,prepared.GetProperty("inputSha256").GetString()!);
    }

    /// <summary>
    /// Accepted ranges: share in (0, 1], walk limit in (0, 60] minutes, transfer 0–3600 seconds,
    /// capacity finite and positive. The record defaults pass.
    /// </summary>
    internal static void Validate(Profile p){if(!double.IsFinite(p.AssumedTransitShare)||p.AssumedTransitShare<=0||p.AssumedTransitShare>1||
        !double.IsFinite(p.MaximumWalkMinutes)||p.MaximumWalkMinutes<=0||p.MaximumWalkMinutes>60||p.TransferSeconds is<0or>3600||!double.IsFinite(p.VehicleCapacity)||p.VehicleCapacity<=0)throw new InvalidDataException("Invalid initial public-transport scenario assumptions.");}
    /// <summary>
    /// Rounds up to whole seconds and rejects values past the limit: with a 900 s limit, 299.2
    /// gives 300, while 900.4 gives 901 and returns null, as do NaN and negatives.
    /// </summary>
    internal static int? Quantize(double seconds,double limit)=>double.IsFinite(seconds)&&seconds>=0&&Math.Ceiling(seconds)<=limit?checked((int)Math.Ceiling(seconds)):null;

    /// <summary>
    /// Chooses one matrix run: linked transit layers when any exist, otherwise aggregate top-level
    /// layers of the network-first workflow.
    /// </summary>
    internal static DemandSource SelectDemand(JsonObject model,BrasaRixProjectIdentity project)
    {
        // odmxs may be keyed as an object or listed as an array; anything else yields no rows.
        JsonObject[] rows=(model["odmxs"] switch{JsonObject objects=>objects.Select(static x=>x.Value).ToArray(),JsonArray arrays=>arrays.ToArray(),_=>[]})
            .OfType<JsonObject>().ToArray();
        JsonObject[] modal=rows.Where(static x=>x["mode"]?.ToString()=="transit"&&x["nativeMatrix"] is JsonObject).ToArray();
        JsonObject[] selected=(modal.Length!=0?modal:rows.Where(static x=>x["mode"]==null&&x["parent_odmx"]==null&&x["model"]?["osm_workflow"]?.ToString()=="network_first_v1"&&x["nativeMatrix"] is JsonObject).ToArray())
            .Select(static x=>x["nativeMatrix"]!.AsObject()).ToArray();
        // Every selected layer must come from the same runId, otherwise the layers cannot be
        // summed.
        if(selected.Length==0||selected.Select(static x=>x["runId"]!.ToString()).Distinct().Count()!=1)throw new InvalidDataException("Initial transit requires linked transit or aggregate purpose layers from one published project run.");
        string run=selected[0]["runId"]!.ToString();
        using SqliteConnection c=MatrixStore.OpenAssignmentRead(project.ProjectDirectory);using SqliteTransaction t=c.BeginTransaction();
        var manifest=MatrixStore.ReadAssignmentRun(c,t,run);
        if(manifest.ProjectId!=project.ProjectId)throw new InvalidDataException("Passenger matrix belongs to another project.");
        using SqliteCommand command=c.CreateCommand();command.Transaction=t;command.CommandText="SELECT zone_id FROM ms_matrix_axes WHERE run_id=$run ORDER BY ordinal";command.Parameters.AddWithValue("$run",run);
        using var reader=command.ExecuteReader();var zones=new List<string>();
        while(reader.Read())zones.Add(reader.GetString(0));
        HashSet<string> ids=model["zones"]!.AsArray().Select(static z=>z!["properties"]!["id"]!.ToString()).ToHashSet(StringComparer.Ordinal);
        // The run's ordered zone axis must match its recorded count and fingerprint, and every
        // zone must exist in the saved model.
        if(zones.Count!=manifest.ZoneCount||MatrixStore.Fingerprint(zones)!=manifest.ZoneFingerprint||zones.Any(z=>!ids.Contains(z)))throw new InvalidDataException("Passenger matrix axes differ from the saved territorial zones.");
        // Layer ids are de-duplicated; the zone array keeps the axis ordinal order used as matrix
        // indices later.
        return new(run,selected.Select(static x=>x["layerId"]!.ToString()).Distinct(StringComparer.Ordinal).ToArray(),[.. zones],modal.Length!=0);
    }

    /// <summary>
    /// Sums the selected layers into one n-by-n daily matrix, scales it to hourly peak passengers
    /// and splits pairs into admitted, excluded and intrazonal.
    /// </summary>
    internal static PassengerDemand ReadDemand(BrasaRixProjectIdentity p,DemandSource source,AutomaticAssignmentJobs_GPT.Settings_GPT settings,Profile profile,
        HashSet<string> origins,HashSet<string> destinations,CancellationToken token)
    {
        using SqliteConnection c=MatrixStore.OpenAssignmentRead(p.ProjectDirectory);using SqliteTransaction t=c.BeginTransaction();
        // The run is read again and checked against the DemandSource, so a changed run aborts
        // before any cells are read.
        var manifest=MatrixStore.ReadAssignmentRun(c,t,source.Run);int n=manifest.ZoneCount;
        if(manifest.ProjectId!=p.ProjectId||n!=source.Zones.Length)throw new InvalidDataException("Passenger matrix identity changed.");
        // Eight bytes per cell within 256 MiB caps n at 5792 zones; 5793 squared times 8 exceeds
        // the limit.
        if(checked((long)n*n*8)>256L*1024*1024)throw new InvalidDataException("Initial passenger demand exceeds its 256 MiB aggregation budget.");
        double[] values=new double[checked(n*n)];double totalDaily=0;long unavailableCount=0;
        foreach(string id in source.Layers)
        {
            MatrixStoreLayer layer=manifest.Layers.Single(l=>l.Id==id);
            // Only daily person-trip units with no missing cells and implicit zero cells are
            // accepted, so absent cells can be read as zero.
            if(layer.Unit is not("daily_person_trips" or "person/day" or "people/day" or "persons/day")
                ||layer.MissingCells!=0||layer.ImplicitStatus!="zero")throw new InvalidDataException("Initial passengers require complete daily-person matrices with implicit zero cells.");
            double layerActual=0;long layerUnavailable=0;
            // The uint casts reject negative indices as well as those at or above n. Unavailable
            // cells are counted but not summed; null values add nothing.
            void Add(int o,int d,double? value,string status)
            {
                if((uint)o>=n||(uint)d>=n||status=="missing")throw new InvalidDataException("Passenger matrix cell is missing or out of range.");
                if(status=="unavailable"){layerUnavailable++;return;}
                if(value is null)return;
                if(!double.IsFinite(value.Value)||value.Value<0)throw new InvalidDataException("Invalid passenger matrix value.");
                values[checked(o*n+d)]+=value.Value;layerActual+=value.Value;
            }
                using var cells=c.CreateCommand();cells.Transaction=t;cells.Parameters.AddWithValue("$run",source.Run);cells.Parameters.AddWithValue("$layer",id);
                // Storage versions 2 and 3 keep one encoded row per origin; other versions store
                // individual cells.
                if(manifest.StorageVersion is 2 or 3)
                {
                    cells.CommandText="SELECT origin,sealed,stored,payload FROM ms_matrix_rows WHERE run_id=$run AND layer_id=$layer ORDER BY origin";
                    // Rows must arrive sealed and in order 0, 1, ..., n-1 with none skipped; the
                    // decoded stored-cell count must match the row's stored column.
                    using var reader=cells.ExecuteReader();for(int expected=0;expected<n;expected++)
                    {
                        token.ThrowIfCancellationRequested();if(!reader.Read()||reader.GetInt32(0)!=expected||reader.GetInt32(1)!=1)throw new InvalidDataException("Incomplete passenger matrix row.");
                        byte[] payload=MatrixRowEnvelope.DecodeForValidation((byte[])reader.GetValue(3),n,manifest.StorageVersion,token);
                        if(MatrixRowCodec.Validate(payload,n).Stored!=reader.GetInt32(2))throw new InvalidDataException("Passenger row cell count differs.");
                        for(int d=0;d<n;d++){var cell=MatrixRowCodec.ReadCell(payload,d);Add(expected,d,cell.Value,cell.Status);}
                    }
                    // A row beyond n-1 means the run has more origins than its manifest declares.
                    if(reader.Read())throw new InvalidDataException("Unexpected passenger matrix origin.");
                }
                else
                {
                    // Only nonnegative destinations are read in cell storage.
                    cells.CommandText="SELECT origin,destination,value,status FROM ms_matrix_cells WHERE run_id=$run AND layer_id=$layer AND destination>=0 ORDER BY origin,destination";
                    using(var r=cells.ExecuteReader())while(r.Read()){token.ThrowIfCancellationRequested();Add(r.GetInt32(0),r.GetInt32(1),r.IsDBNull(2)?null:r.GetDouble(2),r.GetString(3));}
                }
                // The tolerance is relative: a layer total of 1,000,000 allows a gap of 0.01,
                // while totals under 1 allow 1e-8. Unavailable counts must match exactly.
                if(Math.Abs(layerActual-layer.Total)>1e-8*Math.Max(1,Math.Abs(layer.Total))||layerUnavailable!=layer.UnavailableCells)throw new InvalidDataException("Passenger matrix totals/statuses differ from its published certificate.");
                totalDaily+=layerActual;unavailableCount+=layerUnavailable;
        }
        // Linked transit layers are used in full; aggregate layers are scaled by the profile's
        // assumed share.
        double share=source.Modal?1:profile.AssumedTransitShare;
        // Divides by the three hours reported as periodHours: share 0.10 with DailyPeakShare 0.3
        // gives 0.01, so 1000 daily trips become 10 passengers per hour.
        double rateMultiplier=share*settings.DailyPeakShare/3;var rows=new JsonArray();
        double total=0,excluded=0,retained=0;
        for(int o=0;o<n;o++)for(int d=0;d<n;d++)
        {
            // Zero-rate pairs are skipped; a non-finite rate after scaling stops the aggregation.
            double r=values[o*n+d]*rateMultiplier;if(!(r>0))continue;if(!double.IsFinite(r))throw new InvalidDataException("Passenger rate overflow.");
            // Intrazonal pairs are only counted, pairs without origin access or destination egress
            // are counted as excluded, and only the rest become demand rows.
            if(o==d)retained+=r;
            else if(!origins.Contains(source.Zones[o])||!destinations.Contains(source.Zones[d]))excluded+=r;
            else{total+=r;rows.Add(new JsonObject{["origin"]=source.Zones[o],["destination"]=source.Zones[d],["passengers"]=r});}
        }
        // potentialPassengersPerHour counts all scaled demand, so it equals admitted plus excluded
        // plus intrazonal; excluded demand is not redistributed.
        return new(rows,new JsonObject{
            ["schema"]="brasarix.automatic-transit-demand/1",["projectId"]=p.ProjectId,["sourceRevision"]=p.Revision,["matrixRunId"]=source.Run,
            ["layerIds"]=JsonSerializer.SerializeToNode(source.Layers,(JsonSerializerOptions?)null),["zoneCount"]=n,["linkedTransitDemand"]=source.Modal,
            ["assumedTransitShare"]=share,["dailyPeakShare"]=settings.DailyPeakShare,["periodHours"]=3,["dailyPersonTrips"]=totalDaily,
            ["potentialPassengersPerHour"]=totalDaily*rateMultiplier,["admittedPassengersPerHour"]=total,["excludedNoAccessPassengersPerHour"]=excluded,
            ["intrazonalPassengersPerHour"]=retained,["unavailableMatrixLayerPairs"]=unavailableCount,["demandPairs"]=rows.Count,
            ["qualification"]=source.Modal?"Synthetic project transit demand; not empirical calibration.":
                "Independent initial potential-demand scenario with an assumed share; not calibrated modal choice or a joint road/transit equilibrium. No renormalization of excluded demand."});
    }

    /// <summary>
    /// Writes a walking request, runs the bundled script in an external node process and reads the
    /// walking graph and anchors it writes.
    /// </summary>
    private static async Task<Walking> WalkingAsync(BrasaRixProjectIdentity project,JsonObject model,string[] zoneIds,TransitBaseModelSkims.Stop[] stops,string directory,CancellationToken token,IReadOnlySet<string>? nonBoardingStops=null)
    {
        string request=Path.Combine(directory,"walking-input.json");
        string output=Path.Combine(directory,"walking-output.json");JsonArray stopRows=JsonSerializer.SerializeToNode(stops,Json)!.AsArray();
        // Stops listed as non-boarding are closed to both boarding and alighting in the request.
        foreach(JsonObject stop in stopRows.OfType<JsonObject>())if((nonBoardingStops?.Contains(stop["id"]!.ToString())??false)){stop["boarding"]=false;stop["alighting"]=false;}
        await AutomaticTransitPayload.WriteWalkingAsync(project,model,new JsonObject{["runtimeRoot"]=AppContext.BaseDirectory,
            ["zoneIds"]=JsonSerializer.SerializeToNode(zoneIds,Json),["stops"]=stopRows},request,token);
        // BRASARIX_TRANSIT_NODE overrides the bundled node executable.
        string nodeExecutable=Environment.GetEnvironmentVariable("BRASARIX_TRANSIT_NODE")??Path.Combine(AppContext.BaseDirectory,"NodeRuntime","node.exe");
        string script=Path.Combine(AppContext.BaseDirectory,"TransitPreparation_GPT","automatic-walking_GPT.cjs");
        ProcessStartInfo info=new(nodeExecutable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // The heap limit comes from the project's demand memory setting, rounded up, defaulting to
        // 512 MB.
        double memoryMegabytes=Math.Ceiling(model["infos"]?["params"]?["osm_demand"]?["max_working_megabytes"]?.GetValue<double>()??512);
        if(!double.IsFinite(memoryMegabytes)||memoryMegabytes<=0||memoryMegabytes>int.MaxValue)throw new InvalidDataException("Invalid walking preparation memory budget.");
        info.ArgumentList.Add("--max-old-space-size="+((int)memoryMegabytes).ToString(CultureInfo.InvariantCulture));
        info.ArgumentList.Add(script);info.ArgumentList.Add(request);info.ArgumentList.Add(output);
        using var process=Process.Start(info)??throw new IOException("Automatic walking preparation could not start.");
        // Both redirected streams are drained concurrently before waiting for exit, so a full pipe
        // cannot block the child.
        Task<string> standardOutput=process.StandardOutput.ReadToEndAsync();
        Task<string> standardError=process.StandardError.ReadToEndAsync();
        // The wait ends on the job token or after five minutes, whichever comes first.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(5));
        try{await process.WaitForExitAsync(deadline.Token);}
        catch(OperationCanceledException)
        {
            // The whole process tree is killed and reaped before the cancellation is rethrown.
            if(!process.HasExited)process.Kill(true);
            await process.WaitForExitAsync();
            throw;
        }
        await standardOutput;string error=await standardError;
        // Only the last 3000 characters of standard error are kept in the exception.
        if(process.ExitCode!=0)throw new InvalidDataException(error.Length>3000?error[^3000..]:error);
        // Output larger than 128 MiB is rejected before deserialization.
        if(new FileInfo(output).Length>128L*1024*1024)throw new InvalidDataException("Walking preparation exceeds its output budget.");
        await using FileStream resultStream=File.OpenRead(output);
        return (await JsonSerializer.DeserializeAsync<Walking>(resultStream,Json,token))!;
    }
    /// <summary>
    /// Defaults: 10% transit share, 15-minute walk limit, 60-second transfers, 80 passengers per
    /// vehicle.
    /// </summary>
    internal sealed record Profile(double AssumedTransitShare=.10,double MaximumWalkMinutes=15,int TransferSeconds=60,double VehicleCapacity=80);
    /// <summary>
    /// Zones are in matrix axis order; Modal is true when linked transit layers were chosen.
    /// </summary>
    internal sealed record DemandSource(string Run,string[] Layers,string[] Zones,bool Modal);
    /// <summary>
    /// Tails, Heads and Seconds are parallel arrays describing directed edges over NodeCount nodes;
    /// Zones and Stops anchor project zones and transit stops to that graph.
    /// </summary>
    private sealed record Walking(int NodeCount,int[] Tails,int[] Heads,double[] Seconds,TransitBaseModelSkims.WalkingAnchor[] Zones,TransitBaseModelSkims.WalkingAnchor[] Stops,double MaxSnapMetres,double WalkSpeedKph);
    internal sealed record PassengerDemand(JsonArray Demand,JsonObject Report);
}

/*
 * Cuts a subnetwork out of a saved static assignment and turns it into a within-day dynamic plan,
 * then loads that plan with a GLTM network loader and builds archive, summary and indicator JSON.
 * PrepareAsync either derives demand through WithinDayImplicitDemand or, when a route archive
 * exists and the cut is partial or static routing is requested, hands over to Prepare. Prepare
 * splits each saved route into the runs that stay inside the selection. Both paths finish in Plan,
 * which copies the selected links and the nodes they touch. RunCore consumes such a plan: it
 * records every physical loading into a checkpoint so a cancelled run can fall back to the last
 * complete loading, checks conservation, and returns either per-road coupling costs or the full
 * structured result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TransportData;
using DynamicAssignment;
using BrasaRix.Desktop.Gltm;
using BrasaRix.SimulationMonitoring;

namespace BrasaRix.Desktop;

/// <summary>
/// Holds no state; the JSON plan object is the only link between preparation and running.
/// </summary>
internal static class WithinDaySubnetworkSimulation
{
    internal static async Task<JsonObject> PrepareAsync(BrasaRixProjectIdentity project,WithinDayStaticSource.Source source,int[] members,double start,double end,bool staticRouting=false)
    {
        // True when the selection equals the source ordinal list as sorted sequences, so order is
        // ignored but duplicates count: members [3,1] match source [1,3], while [1,1,3] does not.
        bool whole=members.Order().SequenceEqual(source.Input["sourceOrdinals"].AsArray().Select(n=>n.GetValue<int>()).Order());
        // Phase label: routing or preparing for the whole network, boundary for a partial cut.
        SimulationActivity.Current?.Phase(whole ? (staticRouting?"routing":"preparing") : "boundary");
        // A saved route archive is used for every partial cut and for static routing; the whole
        // network without static routing takes the implicit-demand path even when an archive
        // exists.
        if(source.Archive!=null&&(!whole||staticRouting)) return Prepare(source,members,start,end,staticRouting);
        JsonObject demand=await WithinDayImplicitDemand.PrepareAsync(project,source,members,staticRouting);
        // Visits are deep-cloned because a JsonNode can have only one parent and demand itself is
        // attached to the plan later. The initialization text records which of the three cases
        // produced the demand.
        JsonObject plan=Plan(source,members,start,end,demand["visits"].AsArray().DeepClone().AsArray(),whole
            ? (staticRouting
                ? "Saved static routing proportions and terminal demand on the entire reference road network."
                : "Complete saved source OD demand at physical zone access nodes; no boundary extraction or static route recovery. Local demand with coincident access nodes is retained as zero-arc demand.")
            : "Uniform static-bush boundary rates from the source period origin; one-way boundary coupling, no exterior dynamic feedback. A conserved route decomposition is used, not unique observed itinerary proportions.");
        // Per-component routing, when the demand preparation produced it, is copied so the plan
        // holds its own nodes.
        if(demand["componentStaticRouting"] is JsonArray components)
            plan["componentStaticRouting"]=components.DeepClone();
        if(staticRouting)
        {
            plan["staticRouting"]=demand["staticRouting"].DeepClone();
            plan["staticTerminalRates"]=demand["staticTerminalRates"].DeepClone();
            plan["odPaths"]=demand["odPaths"]?.DeepClone();
            // Once the routing outputs are copied into the plan, these keys are removed so
            // demandPreparation keeps only the remaining diagnostics rather than a second copy of
            // the large arrays.
            foreach(string p in new[]{"visits","staticRouting","staticTerminalRates","selectedRoadRates","members","componentStaticRouting","odPaths"}) demand.Remove(p);
        }
        plan["demandPreparation"]=demand.DeepClone();
        return plan;
    }
    internal static JsonObject Prepare(WithinDayStaticSource.Source source,int[] members,double start,double end,bool staticRouting=false)
    {
        // Prepare needs the archive; PrepareAsync checks this before calling, but a direct caller
        // gets this error.
        if(source.Archive==null) throw WithinDayStaticSource.Error("This static result has no saved route flows. Choose a static execution with a route archive.");
        var selected=members.ToHashSet();
        // Every source link indexed by sourceOrdinal; ToDictionary throws on a duplicate ordinal,
        // and later lookups throw for a member absent from the source network.
        var all=source.Input["network"]["links"].AsArray().ToDictionary(l=>l!["sourceOrdinal"]!.GetValue<int>());
        // Route flow crossing each selected road, summed over all routes so it can be checked
        // against the saved link flows afterwards.
        var reaggregated=members.ToDictionary(i=>i,_=>0.0);
        JsonArray visits=new();
        // The static-routing collectors exist only when staticRouting is set: frozen gathers every
        // segment, componentRouting keeps one router per componentId.
        StaticDnlRouting_GPT? frozen=staticRouting?new():null;
        var componentRouting=new Dictionary<string,StaticDnlRouting_GPT>(StringComparer.Ordinal);
        JsonArray odPaths=new();
        JsonArray paths=source.Archive["paths"]!.AsArray();
        // More than one million paths, or a route longer than 10 000 roads, stops preparation with
        // an error.
        if(paths.Count>1_000_000) throw WithinDayStaticSource.Error("The static route archive is too large.");
        foreach(JsonNode? path in paths)
        {
            double rate=path!["vehiclesPerHour"]!.GetValue<double>();
            // NaN, infinite or negative flows abort; zero flows are skipped, so they produce no
            // visits and add nothing to the re-aggregation.
            if(!double.IsFinite(rate)||rate<0) throw WithinDayStaticSource.Error("The saved static route flows are incompatible with this subnetwork.");
            if(rate==0) continue;
            var ids=path["roadOrdinals"]!.AsArray().Select(r=>r!.GetValue<int>()).ToArray();
            if(ids.Length>10_000) throw WithinDayStaticSource.Error("A saved static route exceeds the supported length.");
            var segment=new List<int>();
            int visit=0;
            // Closes the current run of consecutive selected roads as one visit. Example: route
            // [5,7,9,12] with selection {7,9} yields one visit [7,9] from the tail of 7 to the
            // head of 9; selection {5,9} yields visit 0 as [5] and visit 1 as [9], because road 7
            // breaks the run.
            void FlushSegment()
            {
                if(segment.Count==0) return;
                JsonNode first=all[segment[0]]!,last=all[segment[^1]]!;
                // A run whose first tail equals its last head would give a visit with origin equal
                // to destination, so it is rejected.
                if(first["tail"]!.ToString()==last["head"]!.ToString()) throw WithinDayStaticSource.Error("A closed route visit cannot be represented by this Within-day cut.");
                // The visit copies the road list because segment is cleared and reused for the
                // next run.
                visits.Add(new JsonObject{["componentId"]=path!["componentId"]?.DeepClone(),["sourcePathIndex"]=path!["index"].DeepClone(),["sourceOrigin"]=path!["origin"].DeepClone(),["sourceDestination"]=path!["destination"].DeepClone(),["visit"]=visit++,["origin"]=first["tail"]!.DeepClone(),["destination"]=last["head"]!.DeepClone(),["vehiclesPerHour"]=rate,["roadOrdinals"]=JsonSerializer.SerializeToNode(segment.ToList())});
                frozen?.Add(segment,rate);
                // odPaths takes a copy of each raw visit before any whole-network grouping, so it
                // keeps per-route detail that visits may later lose.
                if(staticRouting){odPaths.Add(visits[^1]!.DeepClone());}
                if(staticRouting&&path!["componentId"] is JsonNode componentNode)
                {
                    string component=componentNode.ToString();
                    // Routers are created on first use of a componentId; visits without one go
                    // only to the overall frozen router.
                    if(!componentRouting.TryGetValue(component,out StaticDnlRouting_GPT? router)) componentRouting[component]=router=new();
                    router.Add(segment,rate);
                }
                segment.Clear();
            }
            foreach(int roadOrdinal in ids)
            {
                // Each occurrence counts, so a road that a route crosses twice receives the rate
                // twice.
                if(selected.Contains(roadOrdinal)){reaggregated[roadOrdinal]+=rate;segment.Add(roadOrdinal);continue;}
                FlushSegment();
            }
            // Flushes the last run when the route ends inside the selection.
            FlushSegment();
        }
        foreach(int member in members)
        {
            double target=all[member]!["staticVehiclesPerHour"]!.GetValue<double>();
            // Every member's re-aggregated flow must match its saved static flow within 1e-6
            // relative, or 1e-6 absolute for targets below 1: a target of 500 allows 0.0005. A
            // mismatch means the archive routes do not reproduce this network's saved flows.
            if(Math.Abs(reaggregated[member]-target)>1e-6*Math.Max(1,target)) throw WithinDayStaticSource.Error("The saved static route flows are incompatible with this subnetwork.");
        }
        // Same whole-network test as in PrepareAsync; partial cuts keep every visit but are
        // limited to 100 000.
        if(members.Order().SequenceEqual(source.Input["sourceOrdinals"].AsArray().Select(n=>n.GetValue<int>()).Order()))
        {
            // For the whole network, visits collapse to one entry per componentId, origin and
            // destination with summed rates; road lists and source path fields are dropped.
            visits=new(visits.GroupBy(v=>(componentId:v!["componentId"]?.ToString(),origin:v!["origin"]!.ToString(),destination:v!["destination"]!.ToString())).Select(g=>(JsonNode)new JsonObject{["componentId"]=g.Key.componentId,["origin"]=g.Key.origin,["destination"]=g.Key.destination,["vehiclesPerHour"]=g.Sum(v=>v!["vehiclesPerHour"]!.GetValue<double>())}).ToArray());
        }
        else if(visits.Count>100_000) throw WithinDayStaticSource.Error("The subnetwork has too many routed boundary visits.");
        // The initialization text here describes path-based boundary rates; Plan may still replace
        // it.
        var plan=Plan(source,members,start,end,visits,"Uniform static-path boundary rates from the source period origin; one-way boundary coupling, no exterior dynamic feedback.");
        if(staticRouting)
        {
            // The frozen router holds every segment with its rate, exported as the plan's static
            // routing.
            plan["staticRouting"]=frozen!.Export();
            plan["odPaths"]=odPaths;
            // Per-node totals: each visit adds its rate to the origin side of its origin node and
            // the destination side of its destination node. Example: visits A→B at 10 and B→C at 4
            // give A (10,0), B (4,10), C (0,4).
            var terminals=new Dictionary<string,(double Origin,double Destination)>();
            foreach(JsonNode? visit in visits)
            {
                string origin=visit!["origin"]!.ToString(),destination=visit["destination"]!.ToString();double rate=visit["vehiclesPerHour"]!.GetValue<double>();
                var a=terminals.GetValueOrDefault(origin);terminals[origin]=(a.Origin+rate,a.Destination);
                var b=terminals.GetValueOrDefault(destination);terminals[destination]=(b.Origin,b.Destination+rate);
            }
            // Ordered by node id so the output is stable; Terminals builds the same shape for each
            // component.
            plan["staticTerminalRates"]=new JsonArray(terminals.OrderBy(p=>p.Key).Select(p=>(JsonNode)new JsonObject{["node"]=p.Key,["originVehiclesPerHour"]=p.Value.Origin,["destinationVehiclesPerHour"]=p.Value.Destination}).ToArray());
            // Each component gets its own exported router and terminal rates computed only from
            // visits carrying its componentId.
            if(componentRouting.Count>0)plan["componentStaticRouting"]=new JsonArray(componentRouting.OrderBy(p=>p.Key).Select(p=>(JsonNode)new JsonObject{["componentId"]=p.Key,["staticRouting"]=p.Value.Export(),["staticTerminalRates"]=Terminals(visits.Where(v=>v!["componentId"]?.ToString()==p.Key))}).ToArray());
            // With static routing the demand is carried by staticRouting and the terminal rates,
            // so the returned plan has no visits.
            plan["visits"]=new JsonArray();
        }
        return plan;
    }
    private static JsonObject Plan(WithinDayStaticSource.Source source,int[] members,double start,double end,JsonArray visits,string initialization)
    {
        // Plan skeleton shared by both preparation paths; it reads the same source link index as
        // Prepare.
        var all=source.Input["network"]["links"].AsArray().ToDictionary(l=>l!["sourceOrdinal"]!.GetValue<int>());
        // Selected links in ascending ordinal order, deep-cloned so the plan does not take nodes
        // away from source.Input.
        var links=members.Order().Select(i=>all[i]!.DeepClone()).ToArray();
        // Only nodes touched by a selected link enter the subnetwork.
        var nodes=links.SelectMany(l=>new[]{l!["tail"]!.GetValue<string>(),l["head"]!.GetValue<string>()}).ToHashSet();
        var network=new JsonObject{["nodes"]=new JsonArray(source.Input["network"]["nodes"].AsArray().Where(n=>nodes.Contains(n!["id"]!.GetValue<string>())).Select(n=>(JsonNode)n!.DeepClone()).ToArray()),["links"]=new JsonArray(links)};
        // startTimeSeconds is the source period origin, while startSeconds and endSeconds are the
        // requested window.
        var plan=new JsonObject{["network"]=network,["sourceOrdinals"]=JsonSerializer.SerializeToNode(members.Order().ToArray()),["visits"]=visits,["startSeconds"]=start,["endSeconds"]=end,["periodSeconds"]=source.PeriodSeconds,["sourceStaticRunId"]=source.Id,["sourceKey"]=source.Key,["startTimeSeconds"]=source.OriginSeconds,["initialization"]=initialization};
        WithinDayDemandComponents.CopySource(plan,source);
        // When CopySource leaves a non-empty demandComponents array, the initialization text is
        // replaced to describe per-component profiles.
        if(plan["demandComponents"] is JsonArray components&&components.Count>0)plan["initialization"]="Saved per-component hourly rates and model temporal profiles on the source period clock; one-way boundary coupling without exterior dynamic feedback.";
        return plan;
    }

    /// <summary>
    /// Same accumulation as the terminal loop in Prepare, applied to any subset of visits and
    /// ordered by node id.
    /// </summary>
    private static JsonArray Terminals(IEnumerable<JsonNode?> visits)
    {
        var totals=new Dictionary<string,(double Origin,double Destination)>();
        foreach(JsonNode? visit in visits)
        {
            string origin=visit!["origin"]!.ToString(),destination=visit["destination"]!.ToString();double rate=visit["vehiclesPerHour"]!.GetValue<double>();
            var a=totals.GetValueOrDefault(origin);totals[origin]=(a.Origin+rate,a.Destination);
            var b=totals.GetValueOrDefault(destination);totals[destination]=(b.Origin,b.Destination+rate);
        }
        return new(totals.OrderBy(p=>p.Key).Select(p=>(JsonNode)new JsonObject{["node"]=p.Key,["originVehiclesPerHour"]=p.Value.Origin,["destinationVehiclesPerHour"]=p.Value.Destination}).ToArray());
    }

    internal static JsonObject Run(JsonObject plan,CancellationToken token) => RunCore(plan,token,null);

    /// <summary>
    /// Same computation as Run, but the native curves are also written to the given project
    /// directory and archive path.
    /// </summary>
    internal static JsonObject RunToArchive(JsonObject plan,CancellationToken token,string projectDirectory,string archivePath)=>RunCore(plan,token,new(projectDirectory,archivePath));

    private static JsonObject RunCore(JsonObject plan,CancellationToken token,NativeGltmArchive.Target? nativeTarget)
    {
        // The due method is handled entirely by the layer simulation; dnl selects fixed
        // saved-static splitting, and any other value, including none, the dynamic solver.
        if(plan["calculationMethod"]?.ToString()=="due")return WithinDayLayerAkwSimulation_GPT.Run_GPT(plan,token);
        var links=plan["network"]!["links"]!.AsArray();
        double start=plan["startSeconds"]!.GetValue<double>(),end=plan["endSeconds"]!.GetValue<double>();
        _=plan["periodSeconds"]!.GetValue<double>();
        bool dnl=plan["calculationMethod"]?.ToString()=="dnl";
        // DNL step: end plus 1800 s split into about 500 intervals, rounded up to whole minutes,
        // at least 60 s. end=3600 gives 10.8 s, raised to 60 s; end=36000 gives 75.6 s, rounded to
        // 120 s.
        double dnlStep=Math.Max(60,Math.Ceiling((end+1800)/500/60)*60);
        // The DNL clock runs from 0 past end+1800 in equal steps: end=3600 with a 60 s step gives
        // 91 knots and 90 bins. Other methods take their clock from the plan's time profile.
        double[] clock=dnl?Enumerable.Range(0,(int)Math.Ceiling((end+1800)/dnlStep)+1).Select(k=>k*dnlStep).ToArray():WithinDayTimeProfile_GPT.Clock(plan,1800);
        int bins=clock.Length-1;
        WithinDayTimeProfile_GPT.UniformStep(clock);
        // Topology only: arc ids with tail and head node ids.
        var network=new DynamicAssignmentNetwork(links.Select(l=>new DynamicAssignmentArc(l!["id"]!.GetValue<string>(),l["tail"]!.GetValue<string>(),l["head"]!.GetValue<string>())));
        // Backward wave speed is half the free speed but at least 5; the density cap is 1.1 times
        // twice the sum of capacity/speed and capacity/backward wave. Example: speed 20, capacity
        // 0.5 give wave 10 and cap 1.1×(0.05+0.1)=0.165.
        var physical=links.Select(l=>{double speed=l!["sped"]!.GetValue<double>(),capacity=l["capa"]!.GetValue<double>();double jwave=Math.Max(5,speed/2);return new AggregateGltmArc(l["id"]!.GetValue<string>(),l["leng"]!.GetValue<double>(),new FundamentalDiagram{vmax=speed,qmax=capacity,jwav=jwave,kmax=1.1*(2*capacity/speed+2*capacity/jwave),gipo=2,gipe=2,drop=0},default(AggregateLinkPerformance));}).ToArray();
        var releases=new DemandComponentReleases(plan,clock);double total=0;
        var aggregate=new Dictionary<(string Origin,string Destination,int Bin),double>();
        // Outside DNL, each visit's release rate per clock bin is summed by origin, destination
        // and bin; bins without a positive rate are left out. In DNL demands stays empty and the
        // saved routing supplies the flow.
        if(!dnl)foreach(JsonNode? visit in plan["visits"]!.AsArray())for(int k=0;k<bins;k++)
        {
            double rate=releases.Visit(visit,k);if(rate<=0)continue;var key=(visit!["origin"]!.GetValue<string>(),visit["destination"]!.GetValue<string>(),k);aggregate[key]=aggregate.GetValueOrDefault(key)+rate;
        }
        // Sorting by origin, destination and bin makes the demand order independent of visit
        // order.
        var demands=aggregate.OrderBy(p=>p.Key.Origin).ThenBy(p=>p.Key.Destination).ThenBy(p=>p.Key.Bin).Select(p=>new DynamicOdDemand(p.Key.Origin,p.Key.Destination,p.Key.Bin,p.Value)).ToArray();
        // All loaders share this numerical policy; the plain loader is always built, the
        // tail-cached one only for DNL.
        var numericalLoaderPolicy=DynamicAssignment.MultiRate_GPT.FixedGltmClockPolicy_GPT.UniformOneSecond_GPT(network,clock,physical);
        var loader=new DynamicAssignment.MultiRate_GPT.LeanConstantFlowGltmLoader_GPT(network,clock,numericalLoaderPolicy,new Dictionary<string,DynamicAssignment.MultiRate_GPT.FixedSignalGate_GPT>())
        {
            Cancellation_GPT=token
        };
        var fastLoader=dnl?new TailCachedGltmLoader_GPT(network,clock,numericalLoaderPolicy,new Dictionary<string,DynamicAssignment.MultiRate_GPT.FixedSignalGate_GPT>()){Cancellation_GPT=token}:null;
        double freeThreshold=WithinDayConfiguration_GPT.FreeFlowThreshold(plan);
        // Built only when the free-flow threshold is positive; the threshold is a percentage, so
        // 20 becomes a 0.2 capacity fraction. Links with a saved static flow supply the reference
        // maximum flows.
        NativeCurveClockGltmLoader_GPT? adaptive=freeThreshold<=0?null:new NativeCurveClockGltmLoader_GPT(network,clock,numericalLoaderPolicy,new Dictionary<string,DynamicAssignment.MultiRate_GPT.FixedSignalGate_GPT>()){Cancellation_GPT=token,
            FreeFlowCapacityFraction_GPT=freeThreshold/100,
            ReferenceMaximumFlowsVehiclesPerHour_GPT=links.Where(l=>l?["staticVehiclesPerHour"]!=null).ToDictionary(l=>l!["id"]!.GetValue<string>(),l=>l!["staticVehiclesPerHour"]!.GetValue<double>())
        };
        // Counters written by Record on each evaluation and read when the summary is built.
        int simplifiedInitial=0,simplifiedFinal=0,reactivated=0;
        var monitor=SimulationActivity.Current;
        monitor?.SetIntervals(clock);
        int evaluation=0;double physicalSeconds=0;long physicalEvents=0,storedKnots=0;
        bool cohortSources=false;
        long skippedClockUpdates=0,constantFlowBatches=0;
        // Keeps the latest complete loading so a cancelled run can still report and archive a
        // result.
        WithinDayPlaybackCheckpoint checkpoint=new(clock[^1]);
        bool requestedLoadingOnly=plan["physicalLoadingOnly"]?.GetValue<bool>()??false;
        // Progress samples carry the current evaluation number; every loader shares this callback.
        void OnProgress(long events,double seconds)=>monitor?.Update(new SimulationProgressSample("physical",null,evaluation,null,null,null,seconds,clock[^1],events,null,null));
        loader.Progress_GPT=OnProgress;
        if(fastLoader!=null)fastLoader.Progress_GPT=loader.Progress_GPT;
        if(adaptive!=null)adaptive.Progress_GPT=loader.Progress_GPT;
        DynamicAssignment.MultiRate_GPT.LayerTreResult_GPT? solved=null;bool bounded=false;
        var sw=System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // DNL and loading-only modes route once and load once; the checkpoint must then hold
            // that loading, or the run fails.
            if(dnl)
            {
                monitor?.Phase("routing");
                var router=StaticDnlRouting_GPT.Build(plan,network,clock);
                Record(router);
                if(!checkpoint.Available)throw WithinDayStaticSource.Error("Within-day simulation did not conserve the routed boundary demand.");
                bounded=true;
            }
            else if(requestedLoadingOnly)
            {
                monitor?.Phase("routing");
                AggregateDynamicRouting loadingRouting=DynamicAssignment.MultiRate_GPT.LayerTreInitialization_GPT.Create_GPT(network,clock,physical,demands).Item1;
                Record(loadingRouting);
                if(!checkpoint.Available)throw WithinDayStaticSource.Error("Within-day simulation did not conserve the routed boundary demand.");
                bounded=true;
            }
            else
            {
                // The solver calls Record for each physical evaluation and returns the final
                // routing and loading.
                solved=WithinDayLayerGltmSimulation_GPT.Solve_GPT(network,clock,physical,Record,demands,token);
            }
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested&&checkpoint.Available){bounded=true;}
        // Cancellation after at least one captured loading is turned into a bounded result; any
        // other exception, or cancellation before a loading exists, propagates.
        sw.Stop();
        // Loads one routing and captures it. Cohort-queue loading is used only in DNL when
        // DnlProfileLoading asks for it; otherwise the adaptive loader wins when present, then the
        // DNL tail-cached loader, then the plain loader.
        AggregateGltmResult Record(AggregateDynamicRouting routing)
        {
            evaluation++;monitor?.Update(new SimulationProgressSample("physical",null,evaluation,null,null,null,0,clock[^1],null,null,null));
            var watch=System.Diagnostics.Stopwatch.StartNew();
            cohortSources=dnl&&DnlProfileLoading.NeedsCohortQueues(network,routing,bins);
            AggregateGltmResult assessed=cohortSources
                ? DnlProfileLoading.Load(network,clock,physical,routing,token)
                : (adaptive!=null?adaptive.Load_GPT(routing):fastLoader==null
                    ?loader.Load_GPT(routing)
                    :fastLoader.Load_GPT(routing));
            physicalSeconds+=watch.Elapsed.TotalSeconds;
            // Events accumulate across evaluations while stored knots keep the latest value; both
            // follow the same loader preference as the load.
            physicalEvents+=adaptive?.EventCount_GPT??fastLoader?.EventCount_GPT??loader.EventCount_GPT;
            storedKnots=adaptive?.StoredKnots_GPT??fastLoader?.StoredKnots_GPT??loader.StoredKnots_GPT;
            // Road simplification counts describe the latest adaptive load only.
            if(adaptive!=null&&!cohortSources){simplifiedInitial=adaptive.InitialSimplifiedRoadCount_GPT;simplifiedFinal=adaptive.FinalSimplifiedRoadCount_GPT;reactivated=adaptive.ReactivatedRoadCount_GPT;}
            // Clock-update and batch counters are summed only outside DNL.
            if(!dnl){skippedClockUpdates+=adaptive?.SkippedClockUpdates_GPT??loader.SkippedClockUpdates_GPT;constantFlowBatches+=adaptive?.ConstantFlowBatches_GPT??loader.ConstantFlowBatches_GPT;}
            // The label names the routing policy that produced this checkpoint.
            checkpoint.Capture(assessed,routing,evaluation,dnl?"fixed-saved-static-splitting":requestedLoadingOnly?"stationary-initial-physical-loading":"gentile-temporal-layer-dsp-gltm");
            monitor?.Update(new SimulationProgressSample("routing",null,evaluation,null,null,null,null,null,null,null,null));
            return assessed;
        }
        // A time limit shows the latest complete loading as a bounded approximation.
        monitor?.Note(StudioLocalization.Format("GLTM physical loading completed in {0} s",physicalSeconds.ToString("0.0",CultureInfo.CurrentCulture)));
        monitor?.Phase("saving");
        // When not bounded, solved is non-null: both single-load modes set bounded, so only the
        // solver path arrives here with bounded false.
        AggregateGltmResult physicalResult=bounded?checkpoint.Physical:solved!.Physical_GPT;
        AggregateDynamicRouting routingResult=bounded?checkpoint.Routing:solved!.Routing_GPT;
        // DNL has no OD demand list, so the total is the routing's summed origin volumes;
        // otherwise it is the released demand.
        total=dnl
            ? routingResult.OriginVolumes.Values.Sum(p=>p.Sum())
            : demands.Sum(d=>d.Volume);
        // The conservation residual may not exceed 1e-6 of the total, or 1e-6 absolute below a
        // total of 1.
        if(physicalResult.MaximumConservationResidual>1e-6*Math.Max(1,total)) throw WithinDayStaticSource.Error("Within-day simulation did not conserve the routed boundary demand.");
        // Coupling mode returns per-road realised travel times instead of archiving the run.
        if(plan["couplingEvaluationOnly"]?.GetValue<bool>()??false)
        {
            JsonArray costs=new();
            foreach(JsonNode? link in links)
            {
                string arc=link!["id"]!.ToString();var entry=DynamicPerformance.Curve.From(physicalResult.Entries[arc]);var exit=DynamicPerformance.Curve.From(physicalResult.Exits[arc]);
                // entered counts entries inside [start, end]; exited is the cumulative exit at the
                // last knot; the integral of entry minus exit over [start, last knot] is the
                // vehicle-seconds spent on the road.
                double acceptedEntered=entry.Value(end)-entry.Value(start),acceptedExited=exit.Value(clock[^1]),acceptedFreeFlow=physicalResult.FreeRunningTimes[arc],acceptedIntegral=entry.Integral(start,clock[^1])-exit.Integral(start,clock[^1]);
                string sourceTail=link["tail"]!.ToString();
                // When the road's tail node is an origin, origin waiting time is added in
                // proportion to this road's share of that origin's departures over the window.
                if(physicalResult.OriginDepartures.TryGetValue(sourceTail,out var departure)&&physicalResult.OriginAdmissions.TryGetValue(sourceTail,out var admission))
                {
                    var currentDownstream=DynamicPerformance.Curve.From(departure);var queued=DynamicPerformance.Curve.From(admission);
                    double downstreamIntegral=currentDownstream.Value(clock[^1])-currentDownstream.Value(start);
                    if(downstreamIntegral>1e-9)acceptedIntegral+=(currentDownstream.Integral(start,clock[^1])-queued.Integral(start,clock[^1]))*acceptedEntered/downstreamIntegral;
                }
                // Realised time is vehicle-seconds per entered vehicle, never below free flow, and
                // free flow when nothing entered. Example: 100 vehicles and 6000 vehicle-seconds
                // give 60 s, kept over a 45 s free-flow time.
                double realised=acceptedEntered>1e-9?Math.Max(acceptedFreeFlow,acceptedIntegral/acceptedEntered):acceptedFreeFlow;
                costs.Add(new JsonObject{["ordinal"]=link["sourceOrdinal"]!.DeepClone(),["seconds"]=realised,["entered"]=acceptedEntered,["exited"]=acceptedExited});
            }
            return new JsonObject{["costs"]=costs,["physicalResidual"]=physicalResult.MaximumConservationResidual,["totalDemand"]=total,["completedVolume"]=physicalResult.CompletedVolume,["remainingVolume"]=physicalResult.RemainingInNetwork+physicalResult.RemainingAtOrigins,["physicalSeconds"]=physicalSeconds};
        }
        // Lengths come from the arcs the loader actually used: the physical arcs for cohort
        // loading, otherwise the numerical policy arcs.
        var arcLengths=((IReadOnlyList<AggregateGltmArc>)(cohortSources?physical:numericalLoaderPolicy.NumericalArcs_GPT)).ToDictionary(a=>a.ArcId,a=>a.LengthMetres);
        var swStage=System.Diagnostics.Stopwatch.StartNew();
        // A bounded cancelled run writes with CancellationToken.None, because the original token
        // is already cancelled and would stop the write of the checkpoint result.
        JsonObject result=NativeGltmArchive.Write(physicalResult,routingResult,network,clock,arcLengths,nativeTarget,bounded&&token.IsCancellationRequested?CancellationToken.None:token,dnl,links.Select(l=>l!["id"]!.GetValue<string>()).ToArray());
        double archiveSeconds=swStage.Elapsed.TotalSeconds;
        var formulationSummary=solved?.History_GPT.LastOrDefault();
        // Cumulative entries and exits summed over all roads at start and at end; their gaps give
        // vehicles on roads at each instant.
        double entryTotal=physicalResult.Entries.Values.Sum(p=>p.ValueAt(start)),exitTotal=physicalResult.Exits.Values.Sum(p=>p.ValueAt(start));
        double entryFinal=physicalResult.Entries.Values.Sum(p=>p.ValueAt(end)),exitFinal=physicalResult.Exits.Values.Sum(p=>p.ValueAt(end));
        // Fields taken from the solver become null or zero when the run was bounded or did not use
        // the solver.
        var formulation=new
        {
            solver="GLTM",
            userImposedFreeFlowThresholdPercent=freeThreshold,
            sequentialTimeAdvance=adaptive!=null&&!cohortSources,
            simplifiedInitialRoads=simplifiedInitial,
            simplifiedFinalRoads=simplifiedFinal,
            reactivatedRoads=reactivated,
            loader=cohortSources?"SignalGltmNetworkLoader_GPT":(adaptive!=null?"NativeCurveClockGltmLoader_GPT":dnl?"TailCachedGltmLoader_GPT":"LeanConstantFlowGltmLoader_GPT"),
            skippedClockUpdates=dnl?null:(long?)skippedClockUpdates,
            constantFlowBatches=dnl?null:(long?)constantFlowBatches,
            physicalSeconds=physicalSeconds,physicalEvents=cohortSources?null:(long?)physicalEvents,
            storedKnots=cohortSources?null:(long?)storedKnots,
            assignment=dnl?"DNL":"TRE",frequentPhysicalUpdate=dnl?"DNL":"TRE",dynamicMethod=dnl?"dnl":"tre",
            routeSelection=dnl?"selected-saved-static-movements":"dynamic-destination-policy",dnlUsed=dnl,physicalProblemSolved=bounded,gltmUsed=true,
            physicalCapHit=bounded&&!requestedLoadingOnly&&!dnl,certificatePassed=!bounded&&solved!.CertificatePassed_GPT,
            status=dnl?"DynamicNetworkLoadingCompleted":requestedLoadingOnly?"PhysicalLoadingOnly":bounded?"CalculationTimeLimit":solved!.Status_GPT,
            // Undefined before the first complete certificate; never report an absent certificate as exact zero.
            relativeGap=bounded?(double?)null:(formulationSummary is null?null:Finite(formulationSummary.Consistency_GPT.RelativeGap_GPT)),
            relativeTolerance=Finite(Math.Max(physicalResult.MaximumConservationResidual/Math.Max(1,total),formulationSummary is null?0:Math.Max(formulationSummary.Consistency_GPT.MaximumCountDefect_GPT/Math.Max(1,total),formulationSummary.MovementResidual_GPT))),physicalTolerance=1e-4,controlTolerance=1e-6,
            physicalEvaluationCount=bounded?checkpoint.Evaluation:solved!.PhysicalEvaluationCount_GPT,
            entered=total,exited=physicalResult.CompletedVolume,
            remainingAtOrigins=physicalResult.RemainingAtOrigins,remainingInNetwork=physicalResult.RemainingInNetwork,
            unassignedVolume=solved?.Response_GPT.UnassignedVolume??0,
            tailCutVolume=Math.Max(0,entryTotal-exitTotal),incompleteTailCohortVolume=Math.Max(0,entryFinal-exitFinal),
            boundaryBalanceOnExit=entryFinal-entryTotal,boundaryBalanceOnCohortDeparture=exitFinal-exitTotal,
            maximumCountDefect=physicalResult.MaximumConservationResidual,conservationPassed=true,
            policy=dnl?"fixed-saved-static-splitting":"gentile-temporal-layer-dsp-gltm",cohortCertificate=solved?.CertificatePassed_GPT,
            resolutionTransferVehicles=solved?.Return_GPT.Kernel_GPT.ResolutionTransferVehicles_GPT,
            cumulativeCurves=dnl?"fixed-static":"dsp-layer",exitPolicyCost="native-piecewise-affine-curves",
            recordedTravelTimeMeasure="numerical-length/native-FIFO-travel-time-of-entry-cohort; network value weighted by instantaneous road stock",
            clockSeconds=clock,assignmentTimeProfile=dnl?null:plan["assignmentTimeProfile"]?.DeepClone(),clockIntervals=clock.Zip(clock.Skip(1)).Count(p=>p.First<end),
            loadingSeconds=sw.Elapsed.TotalSeconds,
            treeSeconds=solved?.History_GPT.Sum(h=>h.TreeSeconds_GPT),forwardSeconds=solved?.History_GPT.Sum(h=>h.ForwardSeconds_GPT),
            auditSeconds=solved?.History_GPT.Sum(h=>h.AuditSeconds_GPT),updateSeconds=solved?.History_GPT.Sum(h=>h.UpdateSeconds_GPT),
            returnSeconds=solved?.History_GPT.Sum(h=>h.ReturnSeconds_GPT),
            controlOptimizer=dnl?"fixed-splitting":"shared-graph-gradient-projection",movementDirections=dnl?"fixed-policy":"fork-and-join",
            gpUpdates=solved?.GpUpdates_GPT,controlComplexityMeasure=dnl?null:"GradientProjectionGraph_GPT",bellmanDefect=solved?.BellmanDefect_GPT,
            acceptanceInterval="exit-instant-interpolated",backwardInterval="interval-right-endpoint",
            odPairs=demands.Select(d=>(d.OriginNodeId,d.DestinationNodeId)).Distinct().Count(),origins=demands.Select(d=>d.OriginNodeId).Distinct().Count(),destinations=demands.Select(d=>d.DestinationNodeId).Distinct().Count(),
            initializationIterations=solved is null?Enumerable.Empty<object>():solved.History_GPT.Select(h=>new{physicalEvaluation=h.PhysicalEvaluation_GPT,gpUpdates=h.GpUpdates_GPT,relativeGap=Finite(h.Consistency_GPT.RelativeGap_GPT),relativeTolerance=Finite(Math.Max(h.Consistency_GPT.MaximumCountDefect_GPT/Math.Max(1,total),h.MovementResidual_GPT))}),
            diagnostics=Array.Empty<object>(),
            busiestRoads=physicalResult.Entries.Select(p=>new{arc=p.Key,totalEntries=p.Value.ValueAt(end)-p.Value.ValueAt(start)}).OrderByDescending(p=>p.totalEntries).Take(20),
            warnings=bounded&&!requestedLoadingOnly&&!dnl?new[]{"Calculation time limit reached. Playback shows the last complete physical loading; dynamic equilibrium is not certified."}:Array.Empty<string>()
        };
        // sourceRevision must be present in the plan, and the summary object is serialized into
        // the structured result.
        JsonObject structured=JsonSerializer.SerializeToNode(new{sourceRevision=plan["sourceRevision"]!.GetValue<long>(),
            timeSemantics="GLTM",
            simulatedSeconds=new[]{clock[0],clock[^1]},
            summary=formulation,
            startSeconds=start,endSeconds=end,
            intervalMinutes=1800.0},
            JsonSerializerOptions.Default)!.AsObject();
        var kpiWatch=System.Diagnostics.Stopwatch.StartNew();
        SimulationActivity.Current?.Note("Building saved dynamic indicators");
        var performance=DynamicPerformance.Gltm(plan,physicalResult,routingResult,clock);
        var nativeKpi=DynamicPerformance.NativeSnapshot(plan,performance);
        SimulationActivity.Current?.Note("Building departure-cohort OD indicators");
        // OD cohorts come from saved paths in DNL, from the solver policy when a solution exists,
        // and are an empty policy set otherwise, as for loading-only runs or a cancelled solve.
        DynamicOdMetrics.Cohorts routingRows=dnl
            ?DynamicOdMetrics.PathCohorts(plan,performance,clock)
            :solved is null?new("policy",Array.Empty<DynamicOdMetrics.Cohort>())
            :DynamicOdMetrics.PolicyCohorts(plan,clock,solved.Return_GPT.Network_GPT,solved.Return_GPT.Kernel_GPT,
                solved.Response_GPT.CommodityArcEntryVolumes.ToDictionary(p=>p.Key,p=>(IReadOnlyList<double>)p.Value),
                solved.Return_GPT.Demands_GPT,solved.Return_GPT.OriginArcIds_GPT);
        // odIntervalMinutes defaults to 5 when the plan has none.
        structured["summary"]!["odIntervalMinutes"]=plan["odIntervalMinutes"]?.DeepClone()??5;
        DynamicPerformanceStore.Attach(structured,nativeKpi,routingRows);
        double routingCompleted=routingRows.Values.Sum(row=>row.Completed);
        // remainingVolume is the cohort-completed volume minus the volume the indicator snapshot
        // counts as arrived.
        structured["summary"]!["odAttribution"]=JsonSerializer.SerializeToNode(new{routingVariable=dnl?"saved-static-path-FIFO-cohorts":"frozen-destination-policy",releasedVolume=routingRows.Values.Sum(row=>row.Released),
            completedVolume=routingCompleted,arrivedVolume=nativeKpi.Whole.Arrived,remainingVolume=routingCompleted-nativeKpi.Whole.Arrived,
            completionTolerance=dnl?(double?)0.01:null});
        structured["summary"]!["kpiCalculationSeconds"]=kpiWatch.Elapsed.TotalSeconds;
        structured["summary"]!["nativeArchiveSeconds"]=archiveSeconds;
        structured["nativeCurves"]=result;
        // swStage started before the archive write, so this time covers archive, indicators and
        // summary together.
        structured["summary"]!["resultExportSeconds"]=swStage.Elapsed.TotalSeconds;
        if(cohortSources)structured["summary"]!["sourceQueueAdapter"]="original-per-outgoing-source-queues";
        return structured;
    }
    /// <summary>
    /// Maps NaN and infinities to null, since JSON numbers cannot hold them.
    /// </summary>
    internal static double? Finite(double x)=>double.IsFinite(x)?x:null;
}

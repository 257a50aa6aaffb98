/*
 * Runs a within-day dynamic user equilibrium assignment for one plan and returns the outcome as a
 * JSON object. The plan's links become both a routing network and per-arc fundamental diagrams,
 * and its visits are binned into origin–destination demand on a time clock. A temporal gradient
 * solver repeatedly calls back into a layered physical loading model, and the latest evaluation is
 * kept in shared locals. After solving, those locals and the solver's arc entry volumes supply
 * per-arc counts, travel times, commodity arrivals and cumulative totals. Performance indicators
 * and cohort metrics are then attached to the serialized result.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using DynamicAssignment;
using DynamicAssignment.Akw_GPT;
using DynamicAssignment.MultiRate_GPT;
using TransportData;

namespace BrasaRix.Desktop
{
    internal static class WithinDayLayerAkwSimulation_GPT
    {
        /// <summary>
        /// Reads network.links (id, tail, head, sped, capa, leng), startSeconds, endSeconds,
        /// periodSeconds, visits and sourceRevision from the plan. A cancelled token surfaces as an
        /// OperationCanceledException.
        /// </summary>
        internal static JsonObject Run_GPT(JsonObject plan,CancellationToken token)
        {
            // The monitor may be null, and every report goes through ?. so the run works without
            // an activity.
            var monitor=SimulationActivity.Current;
            // Counts physical evaluations; the solver callback raises it with Interlocked, and
            // progress lambdas and the summary read it.
            int evaluation=0;
            var links=plan["network"]!["links"]!.AsArray();
            double start=plan["startSeconds"]!.GetValue<double>();
            double end=plan["endSeconds"]!.GetValue<double>();
            double period=plan["periodSeconds"]!.GetValue<double>();
            // Returns interval boundaries in seconds, so n boundaries give n-1 bins; 1800 is the
            // value later reported as fallbackIntervalSeconds.
            double[] clock=WithinDayTimeProfile_GPT.Clock(plan,1800);
            int bins=clock.Length-1;
            // Nullable; it goes into summary.odIntervalMinutes but is overwritten after
            // serialization.
            double? fixedStep=WithinDayTimeProfile_GPT.UniformStep(clock);
            var network=new DynamicAssignmentNetwork(links.Select(l=>new DynamicAssignmentArc(l!["id"]!.ToString(),l["tail"]!.ToString(),l["head"]!.ToString())));
            // Jam wave speed is half the free speed but at least 5, and jam density adds 10% to
            // the two triangle legs; for sped 60 and capa 1800, od is 30 and kmax is
            // 1.1*(60+120)=198.
            AkwArcParameters_GPT[] akw=links.Select(l=>{double km=l!["sped"]!.GetValue<double>(),lo=l["capa"]!.GetValue<double>(),od=Math.Max(5,km/2);return AkwArcParameters_GPT.FromGentile_GPT(l["id"]!.ToString(),l["leng"]!.GetValue<double>(),new TransportData.FundamentalDiagram(){vmax=km,qmax=lo,jwav=od,kmax=1.1*(2*lo/km+2*lo/od),gipo=2,gipe=2,drop=0},null,null);}).ToArray();
            DemandComponentReleases releases=new DemandComponentReleases(plan,clock);
            var sourceVolumes=new Dictionary<(string,string,int),double>();
            // Repeated visits for the same origin, destination and bin add up in one key, and
            // non-positive releases are dropped.
            foreach(JsonNode? visit in plan["visits"]!.AsArray()){
                for(int k=0;k<bins;k++){
                    double volume=releases.Visit(visit!,k);
                    if(volume<=0){continue;}
                    var key=(visit!["origin"]!.ToString(),visit["destination"]!.ToString(),k);
                    sourceVolumes[key]=sourceVolumes.GetValueOrDefault(key)+volume;
                }
            }
            // Sorting by origin, destination and bin gives the solver the same demand order
            // whatever the dictionary enumeration order.
            DynamicOdDemand[] od=sourceVolumes.OrderBy(p=>p.Key.Item1).ThenBy(p=>p.Key.Item2).ThenBy(p=>p.Key.Item3).Select(p=>new DynamicOdDemand(p.Key.Item1,p.Key.Item2,p.Key.Item3,p.Value)).ToArray();
            LayerAkwPerformance_GPT? provider=null;
            // These hold whichever physical evaluation ran last; the profile callback and all
            // output after Solve_GPT read them.
            var layerPhysical=default(LayerAkwResult_GPT);
            AkwNetworkResult_GPT? physical=null;
            double physicalSeconds=0;
            int currentIteration=0;
            monitor?.SetIntervals(clock);
            provider=new LayerAkwPerformance_GPT(network,clock,akw){Progress_GPT=(done,total)=>monitor?.Update(new("physical",Evaluation:evaluation,Events:done))};
            // The second argument is clamped to 1..4 from the processor count: 8 processors give
            // 4, 2 give 1.
            var settings=new TemporalGradientOptions_GPT(1000,Math.Max(1,Math.Min(4,Environment.ProcessorCount-2)),0.0001,1e-06);
            // The evaluator stores its result before the profile callback reads
            // layerPhysical.Profiles_GPT. Phase names outside the four listed are reported as
            // routing.
            var solver=new TemporalGradientEquilibrium_GPT(network,bins+1,entries=>{token.ThrowIfCancellationRequested();int call=Interlocked.Increment(ref evaluation);monitor?.Update(new("physical",Evaluation:call,Events:0));var clockWatch=Stopwatch.StartNew();layerPhysical=provider.Evaluate_GPT(entries,token);physical=layerPhysical.Physical_GPT;physicalSeconds+=clockWatch.Elapsed.TotalSeconds;return layerPhysical;},()=>layerPhysical.Profiles_GPT,settings){Cancellation_GPT=token,Progress_GPT=(iteration,phase)=>{currentIteration=iteration;string name=phase=="physical-load"?"physical":phase=="dsp-trees"?"trees":phase=="commodity-load"?"destinations":phase=="audit"?"audit":"routing";monitor?.Update(new(name,iteration,Evaluation:evaluation));},
                Destinations_GPT=(done,total)=>monitor?.Update(new("destinations",currentIteration,Evaluation:evaluation,Destinations:done,TotalDestinations:total)),
                Iteration_GPT=point=>monitor?.Update(new("audit",point.Iteration,Evaluation:evaluation,RelativeGap:double.IsFinite(point.RelativeGap)?point.RelativeGap:null))};
            var solveWatch=Stopwatch.StartNew();
            TemporalGradientResult_GPT solved=solver.Solve_GPT(od);
            solveWatch.Stop();
            // Rechecked after solving so a cancelled run never reaches the saving phase.
            token.ThrowIfCancellationRequested();
            monitor?.Phase("saving");
            var resultWatch=Stopwatch.StartNew();
            TemporalGradientIteration_GPT final=solved.FinalDiagnostic;
            // Item1 holds departures per origin and Item2 arrivals per destination; the extra slot
            // at index bins holds volume past the last boundary, later reported as sourceVehicles
            // and zoneSwitchVehicles.
            var commodity=od.SelectMany(d=>new[]{d.OriginNodeId,d.DestinationNodeId}).Distinct().ToDictionary(id=>id,id=>(new double[bins+1],new double[bins+1]));
            foreach(DynamicOdDemand d in od){
                commodity[d.OriginNodeId].Item1[d.DepartureInterval]+=d.Volume;
                // Intrazonal demand enters no arc, so it arrives in its own departure bin.
                if(d.OriginNodeId==d.DestinationNodeId){commodity[d.DestinationNodeId].Item2[d.DepartureInterval]+=d.Volume;}
            }
            foreach(KeyValuePair<(string,string),double[]> pair in solved.CommodityArcEntryVolumes){
                DynamicAssignmentArc arc=network.GetArc(pair.Key.Item2);
                // Key Item1 is the destination and Item2 an arc id; only arcs ending at that
                // destination feed its arrivals.
                if(arc.HeadNodeId!=pair.Key.Item1){continue;}
                for(int k=0;k<=bins;k++){
                    double volume=pair.Value[k];
                    if(volume<=0){continue;}
                    // Each entry volume is spread over exit bins by the kernel's shares; 10
                    // vehicles with shares 0.7 and 0.3 add 7 and 3 to two arrival bins.
                    foreach(ArcExitShare share in solved.Kernel.GetExitShares(arc,k)){commodity[arc.HeadNodeId].Item2[share.ExitInterval]+=volume*share.Share;}
                }
            }
            // Exits per bin are the rise in cumulative exits between the bin's edges, clamped at
            // zero.
            var arcs=links.Select((l,i)=>{string id=l!["id"]!.ToString();AkwArcResult_GPT p=physical!.Arcs[id];double[] count=Enumerable.Range(0,bins).Select(k=>Math.Max(0,p.CountAt_GPT(p.ExitTimesSeconds,clock[k+1])-p.CountAt_GPT(p.ExitTimesSeconds,clock[k]))).ToArray();
// Trapezoid average of the delays of vehicles entering at the two bin edges; boundaries 0 and 300
// with exit times 60 and 420 give (60+120)/2=90 seconds.
double[] pieceTime=Enumerable.Range(0,bins).Select(k=>(p.ExitTimesSeconds[k]-clock[k]+(p.ExitTimesSeconds[k+1]-clock[k+1]))/2).ToArray();
                // Take(bins) drops the slot beyond the last boundary.
                return new{index=i,entryVolumes=solved.ArcEntryVolumes[id].Take(bins).ToArray(),exitVolumes=count,travelTimeSeconds=pieceTime};
            }).ToArray();
            string method="AKW",model=nameof(LayerAkwPerformance_GPT);
            // Property names become JSON keys; several summary values are fixed labels, and the
            // cumulative figures come from the source and loaded local functions.
            var result=new{
                sourceRevision=plan["sourceRevision"]!.GetValue<long>(),method,timeClockSeconds=clock,arcs,
                ods=commodity.Select(p=>new{originNodeId=p.Key,entryVolumes=p.Value.Item1[..bins],exitVolumes=p.Value.Item2[..bins]}),
                demandTotals=commodity.Select(p=>new{zoneId=p.Key,sourceVehicles=p.Value.Item2[bins]}),
                summary=new{method,model,equilibrium="DUE",standard="DUE",computation="due",accuracy=2,temporalResolutionTreatment="exit-instant-interpolated",assignmentResult="shared-graph-gradient-projection",formulation="fork-and-join",optimizer=nameof(GradientProjectionGraph_GPT),iterations=final.GradientUpdates,iterationLimit=settings.MaximumIterations,physicalRuns=physicalSeconds,physicalEvaluations=evaluation,converged=solved.Status==DynamicEquilibriumStatus.Converged,stopReason=solved.StopReason,seconds=solveWatch.Elapsed.TotalSeconds,solveSeconds=solved.History.Sum(h=>h.TreeSeconds),treeSeconds=solved.History.Sum(h=>h.ForwardSeconds),kpiCalculationSeconds=solved.History.Sum(h=>h.AuditSeconds),
                gradientAlgorithm="indexed-split-policy-scc",gapDefinition="coupled-physical-choice-residual",temporalConvention="interval-right-endpoint",originCount=od.Select(d=>(d.OriginNodeId,d.DestinationNodeId)).Distinct().Count(),decisionNodeCount=od.Select(d=>d.OriginNodeId).Distinct().Count(),destinationCount=od.Select(d=>d.DestinationNodeId).Distinct().Count(),spatialZoneCount=od.Length,
                odIntervalMinutes=fixedStep,intervalCount=bins,odClockSeconds=clock,assignmentTimeProfile=plan["assignmentTimeProfile"]?.DeepClone(),assignmentClockIntervalCount=Enumerable.Zip(clock,clock.Skip(1)).Count(p=>p.First<end),warmupExcluded=false,demandWindowClosed=true,bootstrapCycles=false,destinationTreeRootCapacityEnabled=true,equilibriumRelativeGap=finite(final.RelativeGap),equilibriumAbsoluteError=final.PhysicalResidual,relativeGapTolerance=settings.RelativeGapTolerance,absoluteErrorTolerance=settings.PhysicalResidualTolerance,requestedVolume=od.Sum(d=>d.Volume),finalCompletedVolume=final.CompletedVolume,conservationResidualVehicles=final.ConservationResidualVehicles,physicalDefectVehicles=final.PhysicalDefectVehicles,initialCumulativeVarianceVehicles2=Math.Max(0,source(start)-loaded(start)),finalCumulativeVarianceVehicles2=Math.Max(0,source(end)-loaded(end)),demandDepartedVehicles=source(end)-source(start),loadedEntryVehicles=loaded(end)-loaded(start),finalAssignmentClockSeconds=Math.Max(0,source(clock[^1])-loaded(clock[^1])),dynamicSplitMiles=0,residualDemandVolume=solved.Response.UnassignedVolume,destinationChoiceModel="dynamic-destination-policy",selectionModel="gentile-temporal-layer-dsp",treeConstruction="dsp-layer",dspSettledNodesPerScan=solver.DspSettledNodes_GPT,dspScannedArcsPerScan=solver.DspScannedArcs_GPT,dspSplitPoliciesComplete=true,
                allOrNothingInitializationVehicles=solved.ArcEntryVolumes.Values.Sum(v=>v[bins]),currentDemandVehicles=commodity.Values.Sum(v=>v.Item2.Take(bins).Sum()),zoneSwitchVehicles=commodity.Values.Sum(v=>v.Item2[bins]),
                historicalCumulativeGapAvailable=false,
                iterationHistory=solved.History.Select(h=>new{iteration=h.Iteration,gradientUpdates=h.GradientUpdates,relativeGap=finite(h.RelativeGap),absoluteErrorVehicles=h.PhysicalResidual}),
                finalIterationActiveVehiclesPerInterval=Enumerable.Range(0,bins).Where(k=>clock[k+1]>start&&clock[k]<end).Select(k=>new{startSeconds=clock[k],endSeconds=clock[k+1],vehiclesEnteredArcs=arcs.Sum(a=>a.entryVolumes[k]),vehiclesExitedArcs=arcs.Sum(a=>a.exitVolumes[k]),averageActiveVehicles=(double?)null}),
                diagnostics=Array.Empty<object>(),warnings=Array.Empty<string>()},
                startSeconds=start,endSeconds=end,fallbackIntervalSeconds=1800d
            };
            // Serialized first so the fields below can be overwritten in the node tree.
            var json=JsonSerializer.SerializeToNode(result)!.AsObject();
            var kpiWatch=Stopwatch.StartNew();
            DynamicPerformance.Evidence kpi=DynamicPerformance.Akw(plan,physical,clock,commodity);
            // Replaces the uniform step from the clock with the plan's own value, or 5 when
            // absent.
            json["summary"]!["odIntervalMinutes"]=plan["odIntervalMinutes"]?.DeepClone()??5;
            DynamicPerformanceStore.Attach(json,DynamicPerformance.Build(plan,kpi),DynamicOdMetrics.PolicyCohorts(plan,clock,network,solved.Kernel,solved.CommodityArcEntryVolumes.ToDictionary(p=>p.Key,p=>(IReadOnlyList<double>)p.Value),od,null));
            // Replaces the audit-time sum from the history with the measured indicator time.
            json["summary"]!["kpiCalculationSeconds"]=kpiWatch.Elapsed.TotalSeconds;
            json["summary"]!["resultExportSeconds"]=resultWatch.Elapsed.TotalSeconds;
            return json;
            // source sums cumulative entries and loaded cumulative exits over all arcs at t, so
            // source(t)-loaded(t) is the vehicles still inside arcs. Both read physical and need
            // at least one evaluation.
            double loaded(double t)=>physical!.Arcs.Values.Sum(p=>p.CountAt_GPT(p.ExitTimesSeconds,t));double source(double t)=>physical!.Arcs.Values.Sum(p=>p.CountAt_GPT(p.EntryTimesSeconds,t));
        }
        /// <summary>
        /// System.Text.Json rejects NaN and infinity by default, so non-finite gaps are written as
        /// null.
        /// </summary>
        internal static double? finite(double value)=>double.IsFinite(value)?value:null;
    }
}

/*
 * Builds a transit demand reference for one matrix run. It checks the supply file against its
 * recorded SHA-256, builds a directional frequency graph, and turns the daily OD matrix into
 * hourly trips over the service window. It then runs a fixed-cost assignment and verifies flow
 * balance at every stop occurrence of every pattern. Finally it writes a gzip seed file and a JSON
 * reference under project/references/transit and returns the reference path. Both files are
 * written to a temp file and then moved without overwrite, so a run whose files already exist
 * cannot be written again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using StaticMultimodal.Equilibrium_GPT;
using TransportData;

namespace BrasaRix.Desktop;

internal static class NativeTransitDemandReference {
  /// <summary>
  /// daily is origin-major over zones, with entry oi*zones.Length+di; generatedAccess, when given,
  /// replaces the model's own access list.
  /// </summary>
  internal static string Write(
    string project,
    string projectId,
    long revision,
    string matrixRun,
    JsonElement source,
    string[] zones,
    TransitAccess_GPT[]?generatedAccess,
    double[] daily,
    System.Threading.CancellationToken cancellation=default) {
    var sourceFile=source.GetProperty("sourcePath").GetString()!;
    // The same bytes are hashed and then parsed, so the file cannot change between the check and
    // the parse.
    var supply=File.ReadAllBytes(sourceFile);
    var sourceHash=Convert.ToHexString(SHA256.HashData(supply)).ToLowerInvariant();
    // The hex comparison ignores case, so an uppercase recorded hash also matches.
    if(!sourceHash.Equals(source.GetProperty("sha256").GetString(),StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("Transit supply changed before reference assignment.");
    using var document=JsonDocument.Parse(supply);
    var model=document.RootElement.GetProperty("model");
    var provenance=document.RootElement.GetProperty("provenance");
    var serializer=new JsonSerializerOptions(JsonSerializerDefaults.Web);
    // Period bounds are in seconds; for example, 21600 to 79200 gives 16 service hours.
    var serviceHours=(provenance.GetProperty("periodEnd").GetDouble()-provenance.GetProperty("periodStart").GetDouble())/3600.0;
    // `!(serviceHours>0)` also rejects NaN, and the checked square throws OverflowException for
    // huge zone counts.
    if(!(serviceHours>0)||!double.IsFinite(serviceHours)||daily.Length!=checked(zones.Length*zones.Length))
      throw new InvalidDataException("Reference requires matching daily OD axis and a positive service window.");
    var patterns=JsonSerializer.Deserialize<FrequencyPattern_GPT[]>(model.GetProperty("patterns"),serializer);
    var stopIds=model.GetProperty("stops").EnumerateArray().Select(s=>s.GetProperty("id").GetString()!).ToArray();
    var access=generatedAccess??JsonSerializer.Deserialize<TransitAccess_GPT[]>(model.GetProperty("access"),serializer);
    // Walk links are optional; without them the graph gets an empty list.
    var walks=model.TryGetProperty("walks",out var walkArray)
      ?walkArray.EnumerateArray().Select(w=>new TransitWalk_GPT(w.GetProperty("from").GetString()!,w.GetProperty("to").GetString()!,w.GetProperty("seconds").GetDouble())).ToArray()
      :Array.Empty<TransitWalk_GPT>();
    var graph=DirectionalFrequencyGraph_GPT.Build_GPT(stopIds,patterns!,access!,walks,model.GetProperty("transferSeconds").GetDouble(),exactLoadingMetadata:true);
    // Any nonzero alfa or gama entry means the costs are not fixed, and the reference refuses to
    // load.
    if(graph.Graph.alfa.Any(x=>x!=0)||graph.Graph.gama.Any(x=>x!=0)) throw new InvalidDataException("Reference loading requires fixed costs.");
    // Maps each graph zone to its position; a duplicate zone name would make ToDictionary throw.
    var zoneIndex=graph.Zones.Select((z,i)=>(z,i)).ToDictionary(x=>x.z,x=>x.i);
    var trips=new List<StaticTrip_GPT>();
    double total=0,disconnected=0;
    // Cancellation is checked once per origin row.
    for(int oi=0;oi<zones.Length;oi++){
      cancellation.ThrowIfCancellationRequested();
      for(int di=0;di<zones.Length;di++){
        var flow=daily[oi*zones.Length+di];
        if(!double.IsFinite(flow)||flow<0) throw new InvalidDataException("Daily transit demand must be finite and nonnegative.");
        // total includes flow to or from zones missing from the graph, which is also added to
        // disconnected.
        total+=flow;
        if(flow==0)continue;
        // Connected flow becomes an hourly trip: 320 daily passengers over 16 hours gives 20 per
        // hour.
        if(!zoneIndex.TryGetValue(zones[oi],out var o)||!zoneIndex.TryGetValue(zones[di],out var d))disconnected+=flow;
        else trips.Add(new StaticTrip_GPT("reference",graph.Origins[o],graph.Destinations[d],flow/serviceHours));
      }
    }
    // A single user class named "reference" carries all trips.
    var assigned=new FrequencyTransit_GPT(graph,new[]{new TransitUser_GPT("reference",1,1,1)}).Solve_GPT(trips,cancellation:cancellation);
    // The assignment must converge and conserve demand to within 1e-9, or nothing is written.
    if(!assigned.Converged||assigned.ConservationError>1e-9)throw new InvalidDataException("Reference fixed-cost assignment did not conserve passenger demand.");
    // Hourly passenger flow per graph arc for the single user class.
    var flows=assigned.PassengersPerHour[0];
    var occurrences=new List<object>();
    foreach(var pattern in patterns!){
      var od=graph.Runs.Where(r=>r.Pattern==pattern.Id).OrderBy(r=>r.Segment).ToArray();
      // Each consecutive stop pair needs exactly one run, so a 5-stop pattern must yield 4 runs
      // sorted by segment.
      if(od.Length!=pattern.Stops.Length-1)throw new InvalidDataException("Pattern occurrence ledger is incomplete.");
      for(int i=0;i<pattern.Stops.Length;i++){
        // Stop i is the tail of run i, and the final stop is the head of the last run.
        var node=i<od.Length?graph.Graph.tail[od[i].Arc]:graph.Graph.head[od[^1].Arc];
        var boarding=graph.Graph.n_bs[node].Where(a=>graph.Graph.kind[a]==LinkEnum.Bo).Sum(a=>flows[a]);
        var alighting=graph.Graph.n_fs[node].Where(a=>graph.Graph.kind[a]==LinkEnum.Fo).Sum(a=>flows[a]);
        var ride=i<od.Length?flows[od[i].Arc]:0;
        var arrival=i>0?flows[od[i-1].Arc]:0;
        // Inflow and outflow must balance to a relative 1e-7. For example, arrival 30 plus
        // boarding 10 equals alighting 5 plus ride 35, so the check passes.
        if(Math.Abs(arrival+boarding-alighting-ride)>1e-7*Math.Max(1,arrival+boarding)) throw new InvalidDataException("Occurrence boarding/alighting conservation failed.");
        // Hourly quantities are multiplied by serviceHours to report daily figures.
        occurrences.Add(new {pattern=pattern.Id,stop=pattern.Stops[i],stopPosition=i,boardings=boarding*serviceHours,alightings=alighting*serviceHours,rideHour=ride*serviceHours,arrivalHour=arrival*serviceHours,frequencyPerHour=pattern.DeparturesPerHour,departures=pattern.DeparturesPerHour*serviceHours});
      }
    }
    var referencesDirectory=Path.Combine(project,"references","transit");
    Directory.CreateDirectory(referencesDirectory);
    // matrixRun becomes part of a file name, so only letters, digits, '-' and '_' are accepted;
    // the directory is already created by then.
    if(matrixRun.Any(c=>!(char.IsLetterOrDigit(c)||c=='-'||c=='_')))throw new InvalidDataException("Invalid matrix run identity.");
    var referenceSeed=Path.Combine(referencesDirectory,matrixRun+".seed.json.gz");
    // The unique temp name with CreateNew keeps concurrent writers from sharing a partial file.
    var seedTemp=referenceSeed+"."+Guid.NewGuid().ToString("N")+".tmp";
    try{
      using(var stream=new FileStream(seedTemp,FileMode.CreateNew,FileAccess.Write))using(var gzip=new GZipStream(stream,CompressionLevel.Fastest))
        JsonSerializer.Serialize(gzip,new{format="brasarix.transit-campaign-seed/1",id=projectId,revision,run=matrixRun,sourceSha256=sourceHash,sourceRunSha256=provenance.TryGetProperty("sourceSha256",out var producer)?producer.GetString():null,zones,daily,access=access!.Select(a=>new{zone=a.Zone,stop=a.Stop,access=double.IsFinite(a.AccessSeconds)?(double?)a.AccessSeconds:null,egress=double.IsFinite(a.EgressSeconds)?(double?)a.EgressSeconds:null}).ToArray()},serializer);
      // An existing seed for this run makes the move throw, and finally then deletes the temp
      // file.
      File.Move(seedTemp,referenceSeed,overwrite:false);
    }finally{if(File.Exists(seedTemp))File.Delete(seedTemp);}
    // The seed hash is taken from the moved file on disk, so it matches exactly what a reader will
    // find.
    var referenceSeedSha=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(referenceSeed))).ToLowerInvariant();
    var reference=Path.Combine(referencesDirectory,matrixRun+".json");
    // assignedDailyPassengers is total minus disconnected, and seedFile is stored relative to
    // project.
    var value=new{format="brasarix.transit-demand-reference/1",id=projectId,revision,run=matrixRun,sourceSha256=sourceHash,producer=provenance,zones=zones.Length,serviceHours,seedFile=Path.GetRelativePath(project,referenceSeed),seedSha256=referenceSeedSha,parameters="synthetic_theoretical_uncalibrated",model="Research.FrequencyTransit_GPT",exactLoading=true,primaryMetric="daily_passenger_flow",totalDailyPassengers=total,assignedDailyPassengers=total-disconnected,disconnectedDailyPassengers=disconnected,converged=assigned.Converged,conservationError=assigned.ConservationError,flowResidual=assigned.FlowResidual,iterations=assigned.Iterations,occurrences,limitation="requires-completed-native-matrix-and-persisted-project"};
    var temp=reference+"."+Guid.NewGuid().ToString("N")+".tmp";
    // Same temp-then-move sequence as the seed, so an existing reference for the run makes this
    // throw.
    try{File.WriteAllText(temp,JsonSerializer.Serialize(value,serializer));File.Move(temp,reference,overwrite:false);}
    finally{if(File.Exists(temp))File.Delete(temp);}
    return reference;
  }
}

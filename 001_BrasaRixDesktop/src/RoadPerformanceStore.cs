/*
 * Computes road-performance KPIs for a saved assignment run and stores them for reuse. Calculate
 * reads the run's demand rates from ms_assignment_runs, its arc results joined to link attributes,
 * and any signal costs from the method metadata. It writes one metrics JSON row per arc and, when
 * publishing, upserts a network summary keyed by run. ReadOrPublish and AttachArcs read stored
 * results first and compute only when nothing usable is stored. Every call shares the caller's
 * connection and transaction.
 */
using System; using System.IO; using System.Collections.Generic; using System.Linq; using System.Text.Json; using System.Text.Json.Nodes; using Microsoft.Data.Sqlite;
namespace BrasaRix.Desktop;
/// <summary>
/// Stored network rows are read back only when their version equals Version, so raising it makes
/// older rows miss and be recomputed. Query binds $run only when a run id is given.
/// </summary>
static class RoadPerformanceStore{internal const int Version=1; private static SqliteCommand Query(SqliteConnection db,SqliteTransaction tx,string sql,string run=null){var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;if(run!=null)c.Parameters.AddWithValue("$run",run);return c;}
/// <summary>
/// Throws unless the run exists, belongs to the project, and its source_revision is included in the
/// revision set read for the given revision.
/// </summary>
internal static void ValidateRun(SqliteConnection db,SqliteTransaction tx,string project,long revision,string run){using(var q=Query(db,tx,"SELECT project_id,source_revision FROM ms_assignment_runs WHERE run_id=$run",run))using(var r=q.ExecuteReader())if(!r.Read()||r.GetString(0)!=project||!AssignmentRevisions.Read(db,revision,tx).Includes(r.GetInt64(1)))throw new InvalidOperationException("This run is absent or belongs to an older network revision.");}
/// <summary>
/// IF NOT EXISTS makes this safe to repeat, so Publish calls it on every publication.
/// </summary>
static void Schema(SqliteConnection db,SqliteTransaction tx){using(var c=Query(db,tx,"""
CREATE TABLE IF NOT EXISTS ms_assignment_network_kpis(
  run_id TEXT PRIMARY KEY,version INTEGER NOT NULL,computed_utc TEXT NOT NULL,metrics_json TEXT NOT NULL,
  FOREIGN KEY(run_id) REFERENCES ms_assignment_runs(run_id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS ms_assignment_arc_kpis(
  run_id TEXT NOT NULL,link_ordinal INTEGER NOT NULL,metrics_json TEXT NOT NULL,
  PRIMARY KEY(run_id,link_ordinal),
  FOREIGN KEY(run_id) REFERENCES ms_assignment_runs(run_id) ON DELETE CASCADE) WITHOUT ROWID;
"""))c.ExecuteNonQuery();}
/// <summary>
/// On a miss, the archive's Use step runs before Publish recomputes and stores the summary.
/// </summary>
internal static JsonElement ReadOrPublish(SqliteConnection db,SqliteTransaction tx,string run)
{var read=ReadPublished(db,tx,run);if(read is not null)return read.Value;StaticResultArchive.Use(db,tx,run);return Publish(db,tx,run);}
/// <summary>
/// A direct-archive JSON takes precedence over the table. The sqlite_master check returns null on a
/// database that never published instead of failing on a missing table. Clone is needed because the
/// parsed document is disposed on return.
/// </summary>
internal static JsonElement? ReadPublished(SqliteConnection db,SqliteTransaction tx,string run)
{var direct=StaticResultArchive.ReadDirectJson(db,tx,run,"network-kpis");if(direct is not null)return direct;using var q=Query(db,tx,"SELECT 1 FROM sqlite_master WHERE type='table' AND name='ms_assignment_network_kpis'");if(q.ExecuteScalar()==null)return null;using var c=Query(db,tx,"SELECT metrics_json FROM ms_assignment_network_kpis WHERE run_id=$run AND version=$version",run);c.Parameters.AddWithValue("$version",Version);var value=c.ExecuteScalar() as string;if(value is null)return null;using var d=JsonDocument.Parse(value);return d.RootElement.Clone();}
internal static JsonElement Publish(SqliteConnection db,SqliteTransaction tx,string run){Schema(db,tx);return Calculate(db,tx,run,"main",true);}
/// <summary>
/// Computes the summary without writing arc rows or the network row.
/// </summary>
internal static JsonElement CalculateForArchive(SqliteConnection db,SqliteTransaction tx,string run){return Calculate(db,tx,run,null,false);}
/// <summary>
/// The temp table has the same name as the persistent one, and SQLite resolves unqualified names in
/// temp first, so AttachArcs names the schema and reads these rows for direct-archive runs. Existing rows for the run
/// are reused, not recomputed.
/// </summary>
internal static void PrepareDirectArcs(SqliteConnection db,SqliteTransaction tx,string run){if(!StaticResultArchive.IsDirect(db,tx,run))return;StaticResultArchive.Use(db,tx,run);using(var c=Query(db,tx,"CREATE TEMP TABLE IF NOT EXISTS ms_assignment_arc_kpis(\n    run_id TEXT NOT NULL,link_ordinal INTEGER NOT NULL,metrics_json TEXT NOT NULL,\n    PRIMARY KEY(run_id,link_ordinal)) WITHOUT ROWID;"))c.ExecuteNonQuery();using(var q=Query(db,tx,"SELECT 1 FROM temp.ms_assignment_arc_kpis WHERE run_id=$run LIMIT 1",run))if(q.ExecuteScalar()!=null)return;Calculate(db,tx,run,"temp",false);}
/// <summary>
/// arcSchema selects where per-arc rows go ("main", "temp" or none), and persistNetwork controls
/// the summary upsert.
/// </summary>
static JsonElement Calculate(SqliteConnection db,SqliteTransaction tx,string run,string arcSchema,bool persistNetwork)
{
 double period,totalTrips,served,unservedVehicles,intraVehicles;
 using(var q=Query(db,tx,"SELECT period_hours,peak_vehicle_rate,served_vehicle_rate,unserved_vehicle_rate,intrazonal_vehicle_rate FROM ms_assignment_runs WHERE run_id=$run",run))using(var r=q.ExecuteReader()){if(!r.Read())throw new InvalidDataException("Unknown assignment for KPI publication.");period=r.GetDouble(0);totalTrips=r.GetDouble(1);served=r.GetDouble(2);unservedVehicles=r.GetDouble(3);intraVehicles=r.GetDouble(4);}
 // Adding all five values catches any NaN or infinity in one test. After that, only the period
 // must be positive and only served and unserved rates must be non-negative.
 if(!double.IsFinite(period+totalTrips+served+unservedVehicles+intraVehicles)||period<=0||Math.Min(served,unservedVehicles)<0)throw new InvalidDataException("Invalid saved demand accounting.");
 var details=JsonNode.Parse(RoadNetworkPerformance.Compute(db,tx,run).GetRawText()).AsObject();
 var signals=SignalCosts(db,tx,run);
 var arcs=new List<Arc>();
 // The LEFT JOIN keeps arcs with no links row, giving them unknown attributes. Positive turns
 // null, non-finite or non-positive values into null. Reference time is 3.6*length/speed, for
 // example 500 and 50 give 36 seconds. Signalised arcs either pass reference through Aggregate or
 // add per-vehicle rates to time and reference. A lane-group arc with zero flow gets an unknown
 // reference.
 using(var q=Query(db,tx,"""
SELECT a.link_ordinal,a.flow_vehicles_per_hour,a.travel_time_seconds,l.leng,l.sped,l.capa
FROM ms_assignment_arcs a LEFT JOIN links l ON l.ordinal=a.link_ordinal
WHERE a.run_id=$run ORDER BY a.link_ordinal
""",run))using(var row=q.ExecuteReader()){double? Positive(int index)=>row.IsDBNull(index)||!double.IsFinite(row.GetDouble(index))||row.GetDouble(index)<=0?null:row.GetDouble(index);while(row.Read()){int ordinal=row.GetInt32(0);double flow=row.GetDouble(1),time=row.GetDouble(2);if(!double.IsFinite(flow+time)||flow<0||time<0)throw new InvalidDataException("Invalid arc results.");double? length=Positive(3),speed=Positive(4),capacity=Positive(5);double? reference=length is null||speed is null?null:3.6*length/speed;if(signals.TryGetValue(ordinal,out var signal)){if(signal.Aggregate is not null)reference=reference is null?null:signal.Aggregate(reference.Value);else if(flow>0){time+=signal.LoadedRate/flow;reference=reference+(signal.ReferenceRate/flow);}else reference=null;}double? delay=reference is null?null:time-reference;double? referenceSpeed=reference is > 0 && length.HasValue ? 3.6*length/reference:null,ratio=reference is > 0?time/reference:null,volumeCapacity=capacity is > 0?flow/capacity:null;
 // Vehicle-kilometres are flow*period*length/1000, so 600 per hour over 2 hours on 500 gives 600.
 // Delay hours become 0 for an unflowed arc with unknown delay, and null if it carries flow.
 arcs.Add(new(ordinal,flow,time,length,speed,capacity,reference,referenceSpeed,ratio,volumeCapacity,delay,flow*period*length/1000,flow*period*time/3600,delay is null?(flow!=0?null:0):flow*period*delay/3600));}}
 // Deleting the run's rows first makes a rerun replace rather than collide on the primary key. One
 // prepared insert is reused for every arc.
 if(arcSchema!=null){using(var c=Query(db,tx,"DELETE FROM "+arcSchema+".ms_assignment_arc_kpis WHERE run_id=$run",run))c.ExecuteNonQuery();using var add=Query(db,tx,"INSERT INTO "+arcSchema+".ms_assignment_arc_kpis VALUES($run,$ordinal,$json)",run);add.Parameters.Add("$ordinal",SqliteType.Integer);add.Parameters.Add("$json",SqliteType.Text);add.Prepare();foreach(var arc in arcs){add.Parameters["$ordinal"].Value=arc.Ordinal;add.Parameters["$json"].Value=JsonSerializer.Serialize(new{referenceSeconds=arc.Reference,speed=arc.Speed,referenceSpeedKph=arc.ReferenceSpeed,travelTimeSeconds=arc.Time,delaySeconds=arc.Delay,congestionRatio=arc.Ratio,capacityVehiclesPerHour=arc.Capacity,volumeCapacityRatio=arc.VolumeCapacity,vehicleKilometres=arc.VehicleKm,vehicleHours=arc.VehicleHours,delayVehicleHours=arc.DelayHours,overloaded=arc.VolumeCapacity is null?(bool?)null:arc.VolumeCapacity>1,weight=period,scope="physical-road-and-associated-signal-services"});add.ExecuteNonQuery();}}
 // The network total is null if any arc with flow lacks a length. Delay hours come from the two
 // totals in details and are null if either is missing.
 double? network=arcs.All(a=>a.Flow==0||a.Length.HasValue)?arcs.Sum(a=>a.VehicleKm??0):null,vehicleHours=ReadNumber(details,"totalVehicleHours"),zeroFlowHours=ReadNumber(details,"zeroFlowVehicleHours"),delayHours=vehicleHours-zeroFlowHours;
 // A null vehicleHours compares false, so mean speed is null then too.
 details["kpiVersion"]=Version;details["vehicleKilometres"]=JsonValue.Create(network);details["meanSpeedKph"]=JsonValue.Create(vehicleHours>0?network/vehicleHours:null);details["delayVehicleHours"]=JsonValue.Create(delayHours);
 // served*period gives served vehicles, so 100 delay hours with 1000 per hour over 2 hours gives
 // 6000/2000 = 3 minutes.
 details["meanDelayMinutesPerServedUser"]=JsonValue.Create(served>0?delayHours*60/(served*period):null);
 details["servedDemandShare"]=JsonValue.Create(served+unservedVehicles>0?served/(served+unservedVehicles):null);
 // This is zero when served, unserved and intrazonal rates add up to the peak rate.
 details["demandAccountingResidual"]=served+unservedVehicles+intraVehicles-totalTrips;
 // Arcs with unknown volume/capacity compare false and are not counted.
 details["overloadedArcCount"]=arcs.Count(a=>a.VolumeCapacity>1);
 // The value is null if any overloaded arc lacks a length, and 0 when no arc is overloaded.
 details["overloadedLengthKm"]=arcs.Where(a=>a.VolumeCapacity>1).All(a=>a.Length.HasValue)?arcs.Where(a=>a.VolumeCapacity>1).Sum(a=>a.Length!.Value)/1000:null;
 details["capacityKnownArcCount"]=arcs.Count(a=>a.Capacity.HasValue);
 details["distanceMissingPositiveFlowArcCount"]=arcs.Count(a=>a.Flow>0&&!a.Length.HasValue);
 // n bounds give n+1 bins, each open below and closed above.
 details["delayDistribution"]=Distribution(arcs,a=>a.Delay,new double[]{0,10,30,60,120,300},"seconds");
 details["congestionDistribution"]=Distribution(arcs,a=>a.Ratio,new double[]{1,1.25,1.5,2,3},"ratio");
 details["capacityDistribution"]=Distribution(arcs,a=>a.VolumeCapacity,new double[]{0.5,0.75,1,1.25,1.5},"ratio");
 details["distributionWeight"]="physical-road length; vehicle-kilometres within the saved period";
 // Upserts so republishing a run replaces version, timestamp and metrics in place.
 if(persistNetwork){using(var c=Query(db,tx,"INSERT INTO ms_assignment_network_kpis VALUES($run,$version,$utc,$json) ON CONFLICT(run_id) DO UPDATE SET version=excluded.version,computed_utc=excluded.computed_utc,metrics_json=excluded.metrics_json",run)){c.Parameters.AddWithValue("$version",Version);c.Parameters.AddWithValue("$utc",DateTimeOffset.UtcNow.ToString("O"));c.Parameters.AddWithValue("$json",details.ToJsonString());c.ExecuteNonQuery();}}
 return JsonSerializer.SerializeToElement(details);
}
/// <summary>
/// Returns null for a missing, non-numeric or non-finite member.
/// </summary>
static double? ReadNumber(JsonObject value,string name)=>value[name] is JsonValue v&&v.TryGetValue<double>(out var n)&&double.IsFinite(n)?n:null;
/// <summary>
/// With bounds {0,10,…}, a delay of 0 falls in the first bin and a delay of 10 in (0,10]. Arcs
/// whose metric is null appear only in unavailableArcCount.
/// </summary>
static JsonObject Distribution(List<Arc> arcs,System.Func<Arc,double?> metric,double[] bounds,string unit)
{var bins=new JsonArray();for(int i=0;i<=bounds.Length;i++){double? lower=i==0?null:bounds[i-1],upper=i==bounds.Length?null:bounds[i];var part=arcs.Where(a=>metric(a) is double m&&(lower is null||m>lower.Value)&&(upper is null||m<=upper.Value)).ToArray();bins.Add(JsonSerializer.SerializeToNode(new{from=lower,to=upper,arcCount=part.Length,kilometres=part.Sum(a=>a.Length??0)/1000,vehicleKilometres=part.Sum(a=>a.VehicleKm??0)}));}
 return new JsonObject{["unit"]=unit,["bins"]=bins,["unavailableArcCount"]=arcs.Count(a=>metric(a) is null),["missingLengthArcCount"]=arcs.Count(a=>!a.Length.HasValue)};}
sealed record Arc(int Ordinal,double Flow,double Time,double? Length,double? Speed,double? Capacity,double? Reference,double? ReferenceSpeed,double? Ratio,double? VolumeCapacity,double? Delay,double? VehicleKm,double VehicleHours,double? DelayHours);
/// <summary>
/// Either Aggregate maps reference time to a signal-inclusive time, or Aggregate is null and the
/// two flow-weighted second totals are used.
/// </summary>
sealed record Signal(System.Func<double,double> Aggregate,double LoadedRate,double ReferenceRate);
static Dictionary<int,Signal> SignalCosts(SqliteConnection db,SqliteTransaction tx,string run)
{
 var result=new Dictionary<int,Signal>();
 // Returns an empty map when the table, the run's row or signalSupply is absent, which leaves
 // every arc unsignalised.
 using(var exists=Query(db,tx,"SELECT 1 FROM sqlite_master WHERE name='ms_assignment_method_GPT'"))if(exists.ExecuteScalar()==null)return result;using var q=Query(db,tx,"SELECT metadata_json FROM ms_assignment_method_GPT WHERE run_id=$run",run);var metadata=q.ExecuteScalar() as string;if(metadata==null)return result;using var doc=JsonDocument.Parse(metadata);if(!doc.RootElement.TryGetProperty("signalSupply",out var supply))return result;
 var plan=JsonSerializer.Deserialize<SignalAssignment_GPT.SignalPlan_GPT>(supply.GetProperty("plan"),SignalAssignment_GPT.SignalSettings_GPT.Json_GPT)??throw new InvalidDataException("Missing signal plan.");
 foreach(var junction in plan.Intersections)foreach(var approach in junction.Approaches){
  // Builds a cost kernel for the approach at the given time and evaluates it at 0.
  double SeriesDelay(SignalAssignment_GPT.SignalApproach_GPT service,double time)=>new SignalAssignment_GPT.SignalCostKernel_GPT(plan,junction,service,time,double.PositiveInfinity,0,1,0,double.PositiveInfinity).Evaluate_GPT(0);
  // Result.Add throws if two approaches share a link ordinal.
  if(approach.LaneGroups==null){result.Add(approach.LinkOrdinal,new Signal(time=>SeriesDelay(approach,time),0,0));continue;}
  // Single requires exactly one diagnostic per lane group. The loaded total weights each group's
  // running plus signal delay by its flow. The reference total evaluates the approach with the
  // group's saturation flow and stages at time 0.
  double loaded=0,reference=0;foreach(var group in approach.LaneGroups){var diagnostic=supply.GetProperty("diagnostics").EnumerateArray().Single(item=>item.GetProperty("linkOrdinal").GetInt32()==approach.LinkOrdinal&&item.TryGetProperty("groupId",out var value)&&value.GetString()==group.Id);double flow=diagnostic.GetProperty("flow").GetDouble();loaded+=flow*(diagnostic.GetProperty("runningSeconds").GetDouble()+diagnostic.GetProperty("signalDelaySeconds").GetDouble());reference+=flow*SeriesDelay(approach with{SaturationFlow=group.SaturationFlow,StageIds=group.StageIds,LaneGroups=null},0);}result.Add(approach.LinkOrdinal,new Signal(null,loaded,reference));}
 return result;
}
/// <summary>
/// Direct-archive runs read the temp table, which PrepareDirectArcs fills first. Passing the
/// ordinals as one JSON array through json_each avoids a parameter per arc. Each element must carry
/// an integer "ordinal". Arcs with no stored row are left unchanged. DeepClone lets repeated
/// ordinals each get their own node.
/// </summary>
internal static void AttachArcs(SqliteConnection db,SqliteTransaction tx,string run,JsonArray arcs){PrepareDirectArcs(db,tx,run);var schema=StaticResultArchive.IsDirect(db,tx,run)?"temp":"main";var ids=arcs.Select(a=>a["ordinal"]!.GetValue<int>()).ToArray();using var q=Query(db,tx,"SELECT link_ordinal,metrics_json FROM "+schema+".ms_assignment_arc_kpis WHERE run_id=$run AND link_ordinal IN (SELECT CAST(value AS INTEGER) FROM json_each($ids))",run);q.Parameters.AddWithValue("$ids",JsonSerializer.Serialize(ids));var map=new Dictionary<int,JsonNode>();using var r=q.ExecuteReader();while(r.Read())map.Add(r.GetInt32(0),JsonNode.Parse(r.GetString(1))!);foreach(var a in arcs){if(map.TryGetValue(a["ordinal"]!.GetValue<int>(),out var m))a["performance"]=m.DeepClone();}}
}

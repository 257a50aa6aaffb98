/*
 * Projects a transit simulation output into KPI evidence (per-segment loads, stop movements and
 * dwell rows), pages through the origin–destination skim list, and adds platform waiting totals to
 * a report. Cached_GPT reuses evidence from a sibling cache file only when its recorded identity
 * matches the result file and input hash, and otherwise falls back to Read_GPT. Read_GPT joins
 * each reference row to the model's runs or patterns and, by position, to the frequency-physical
 * arrays. The small helpers read leniently, turning absent or mistyped values into null, an empty
 * string or an empty array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace BrasaRix.Desktop;
/// <summary>
/// Missing, non-numeric or non-finite values give null, so later lifted arithmetic carries a gap
/// through as null instead of failing.
/// </summary>
internal static class TransitKpiProjection_GPT{static double? Number(JsonElement item,string key)=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetDouble(out var x)&&double.IsFinite(x)?x:null;
static string Text(JsonElement item,string key)=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()!:"";
static JsonElement[] Rows(JsonElement item,string key)=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Array?v.EnumerateArray().ToArray():Array.Empty<JsonElement>();
/// <summary>
/// An index outside the array, or a non-numeric entry, gives null rather than throwing.
/// </summary>
static double? At(JsonElement item,string key,int index)=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Array&&index>=0&&index<v.GetArrayLength()&&v[index].ValueKind==JsonValueKind.Number&&v[index].TryGetDouble(out var x)&&double.IsFinite(x)?x:null;
/// <summary>
/// The identity combines file size, last-write ticks and the recorded input hash, so a rewritten
/// result or a changed input makes the cached evidence stale. Without a "result" property the cache
/// is skipped and Read_GPT returns an empty object.
/// </summary>
internal static JsonObject Cached_GPT(string resultPath,JsonElement root){if(!root.TryGetProperty("result",out _))return Read_GPT(root);var file=new FileInfo(resultPath);var id=$"{file.Length}|{file.LastWriteTimeUtc.Ticks}|{Text(root,"inputSha256")}";string cachePath=Path.Combine(file.DirectoryName!,"transit-kpis-v2.json");
// The cache read is capped at 256 MiB. I/O, JSON and access errors fall through to a fresh
// projection instead of surfacing.
if(File.Exists(cachePath))try{var blob=ResultBlob.Read(cachePath,256L<<20);if(Text(blob,"sourceIdentity")==id&&blob.TryGetProperty("evidence",out var e))return JsonNode.Parse(e.GetRawText())!.AsObject();}catch(Exception ex)when(ex is IOException or JsonException or UnauthorizedAccessException){}return Read_GPT(root);}
internal static JsonObject Read_GPT(JsonElement root){
if(!root.TryGetProperty("result",out var result)||!root.TryGetProperty("model",out var model))return new JsonObject();
bool schedule=Text(model,"mode")=="schedule";
// ToDictionary throws on duplicate ids. Runs and patterns are both looked up with the reference's
// "run" id.
var patterns=Rows(model,"patterns").ToDictionary(r=>Text(r,"id"),StringComparer.Ordinal);
var runs=Rows(model,"runs").ToDictionary(r=>Text(r,"id"),StringComparer.Ordinal);
var stops=Rows(model,"stops").ToDictionary(r=>Text(r,"id"),r=>Text(r,"name"),StringComparer.Ordinal);
var segments=new JsonArray();var movements=new JsonArray();var seen=new HashSet<(int Arc,string Measure)>();
var frequency=result.TryGetProperty("frequencyPhysical",out var physical)?physical:default;
// segments[i] is the index of a leg's start stop, so adding 1 gives the destination stop index
// that run_flow references carry. For example, segments[3]=2 for pattern P stores (P,3)→3. A
// missing entry gives hop 0, which never matches because stop 0 is skipped before the lookup.
var frequencySegments=new Dictionary<(string Pattern,int Hop),int>();var frequencyPatterns=Rows(frequency,"patterns");for(int index=0;index<frequencyPatterns.Length;index++)frequencySegments[(frequencyPatterns[index].GetString()!,(int)(At(frequency,"segments",index)??-1)+1)]=index;
foreach(var arc in Rows(result,"references")){
int ia=(int)(Number(arc,"arc")??-1),node=(int)(Number(arc,"stop")??-1);string runId=Text(arc,"run"),measure=Text(arc,"measure");
// Only the first reference for each arc and measure pair is kept.
if(!seen.Add((ia,measure)))continue;
// A missing or negative link flow aborts the whole projection, not just this row.
double flow=At(result,"linkFlows",ia) is double linkFlow&&linkFlow>=0?linkFlow:throw new InvalidDataException("The simulation returned no usable results.");
bool hasRun=runs.TryGetValue(runId,out var run);bool hasPattern=patterns.TryGetValue(runId,out var pattern);
var calls=hasRun?Rows(run,"calls"):Array.Empty<JsonElement>();var order=hasRun?calls.Select(call=>Text(call,"stop")).ToArray():hasPattern?Rows(pattern,"stops").Select(stop=>stop.GetString()!).ToArray():Array.Empty<string>();
// Stop indexes outside the resolved stop order are dropped silently.
if(node<0||node>=order.Length)continue;
string stop=order[node];
if(measure is "embark_flow" or "alight_flow" or "fail_flow")movements.Add(JsonSerializer.SerializeToNode(new{run=runId,stop=node,stopName=stops.GetValueOrDefault(stop,stop),direction=measure,value=flow}));
// A segment describes the leg arriving at this stop, so stop 0, which has no previous stop, yields
// none.
if(measure!="run_flow"||node==0)continue;
// Any missing factor makes the hourly capacity null.
double? bus=hasRun?Number(run,"capacity"):Number(pattern,"vehicleCapacity")*Number(pattern,"departuresPerHour");
double? seat=hasPattern?Number(pattern,"seatCapacity")*Number(pattern,"departuresPerHour"):null;
double? capacity=bus,seatCapacity=seat,seatedPassengers=null,standingPassengers=null,seatProbability=null,additionalWaitingSeconds=null;
// A matching frequency segment replaces both capacities and supplies crowding and waiting figures,
// even where its entries are null.
if(frequencySegments.TryGetValue((runId,node),out int segmentIndex)){capacity=At(frequency,"capacityReferences",segmentIndex);seatCapacity=At(frequency,"seatCapacityReferences",segmentIndex);seatedPassengers=At(frequency,"seatedPassengers",segmentIndex);standingPassengers=At(frequency,"standingPassengers",segmentIndex);seatProbability=At(frequency,"seatProbabilities",segmentIndex);additionalWaitingSeconds=At(frequency,"additionalWaitingSeconds",segmentIndex);}
// For a run, the leg is arrival at this call minus departure from the previous call; for a
// pattern, it is the runSeconds entry of the preceding hop.
double? leg=hasRun?Number(calls[node],"arrival")-Number(calls[node-1],"departure"):At(pattern,"runSeconds",node-1);
// Frequency ride time subtracts extra waiting from the leg or link time, so a 300 s link with 45 s
// of waiting gives 255 s. A negative result becomes null.
double? schedule_=schedule?leg:At(result,"linkSeconds",ia),frequencyAdditional=additionalWaitingSeconds??0;double? frequencyRide=schedule_-frequencyAdditional;if(frequencyRide<0)frequencyRide=null;
// capacityHours is flow over capacity (600 over 1200 gives 0.5) and is null unless capacity is
// positive. The cycle is 3600 s divided by departures per hour, so 6 departures give 600 s. The
// variation target defaults to 1 for patterns.
segments.Add(JsonSerializer.SerializeToNode(new{arc=ia,run=runId,fromNode=node,fromStop=order[node-1],toStop=stop,fromStopName=stops.GetValueOrDefault(order[node-1],order[node-1]),toStopName=stops.GetValueOrDefault(stop,stop),value=flow,capacity,seatCapacity,seatedPassengers,standingPassengers,seatProbability,additionalWaitingSeconds,capacityHours=capacity>0?flow/capacity:null,frequencyRideSeconds=frequencyRide,scheduleRideSeconds=leg,scheduleCycleSeconds=hasPattern&&Number(pattern,"departuresPerHour")>0?TimeSpan.FromHours(1).TotalSeconds/Number(pattern,"departuresPerHour"):null,coefficientOfVariationTarget=hasPattern?Number(pattern,"headwayCoefficientOfVariation")??1:(double?)null}));}
var dwells=new JsonArray();
// Keeps the first dwell reference per arc and reads its passengers and seconds without the
// non-negative check applied to segment flows.
foreach(var item in Rows(result,"references").Where(r=>Text(r,"measure")=="dwell_flow").DistinctBy(r=>(int)(Number(r,"arc")??-1))){int arc=(int)(Number(item,"arc")??-1);dwells.Add(JsonSerializer.SerializeToNode(new{run=Text(item,"run"),stop=Number(item,"stop"),passengers=At(result,"linkFlows",arc),seconds=At(result,"linkSeconds",arc)}));}
// boardingAvailable is true only in schedule mode. Component KPIs are copied as they are, or null
// when absent.
return new JsonObject{["schema"]="brasarix-transit-kpis/2",["segments"]=segments,["movements"]=movements,["dwell"]=dwells,["mode"]=schedule?"schedule":"frequency",["components"]=root.TryGetProperty("componentKpis",out var components)?JsonNode.Parse(components.GetRawText()):null,["boardingAvailable"]=schedule};}
/// <summary>
/// A page holds 1 to 1000 rows starting from a non-negative offset.
/// </summary>
internal static JsonObject Page_GPT(JsonElement root,long offset,int count){if(offset<0||count<1||count>1000)throw new InvalidDataException("Check the simulation parameters.");
var matrix=root.GetProperty("result").GetProperty("skims");var originNodes=new Dictionary<int,string>();var destinationNodes=new Dictionary<int,string>();
if(root.TryGetProperty("journeyAxes",out var axes)&&axes.ValueKind==JsonValueKind.Object){
var zones=axes.GetProperty("zones");var origins=axes.GetProperty("origins");var destinations=axes.GetProperty("destinations");
// Zones, origin nodes and destination nodes are parallel arrays, and a duplicate node number makes
// Add throw.
if(zones.GetArrayLength()!=origins.GetArrayLength()||zones.GetArrayLength()!=destinations.GetArrayLength())throw new InvalidDataException("The simulation returned no usable results.");
for(int i=0;i<zones.GetArrayLength();i++){string zone=zones[i].GetString()!;originNodes.Add(origins[i].GetInt32(),zone);destinationNodes.Add(destinations[i].GetInt32(),zone);}}
var rows=new JsonArray();
// An offset past the end yields no rows, while total still reports the full length.
for(long index=offset;index<Math.Min(matrix.GetArrayLength(),offset+count);index++){var item=matrix[(int)index];int origin=item.GetProperty("originNode").GetInt32(),destination=item.GetProperty("destinationNode").GetInt32();
// A node without a zone name falls back to its raw JSON text.
rows.Add(new JsonObject{["origin"]=originNodes.GetValueOrDefault(origin)??item.GetProperty("originNode").ToString(),["destination"]=destinationNodes.GetValueOrDefault(destination)??item.GetProperty("destinationNode").ToString(),["originNode"]=origin,["destinationNode"]=destination,["userClass"]=Text(item,"userClass"),["passengers"]=Number(item,"passengers"),["expectedGeneralizedSeconds"]=Number(item,"expectedGeneralizedSeconds")});}
// nodeIdentifiers is true when no zone mapping was loaded, meaning the labels are raw node
// numbers.
return new JsonObject{["offset"]=offset,["total"]=matrix.GetArrayLength(),["rows"]=rows,["nodeIdentifiers"]=originNodes.Count==0};}
internal static void AddWaiting_GPT(JsonObject report){
// Runs only when evidence exists and platform waiting is flagged as available.
if(report["kpiEvidence"] is not JsonObject evidence||report["platformWaiting"]?["stops"] is not JsonArray waitingSource||report["platformWaiting"]?["available"]?.GetValue<bool>()!=true)return;
var waiting=new JsonArray();var observed=new HashSet<string>(StringComparer.Ordinal);
foreach(var node in waitingSource){double area=0,peak=0;var eventsSource=node!["events"]!.AsArray();
// Each event is [time, count], and the count holds until the next event's time. For example,
// [[0,2],[10,5],[30,0]] gives 2×10+5×20=120 passenger-seconds and a peak of 5. The last event
// affects only the peak, which never drops below 0.
for(int index=0;index<eventsSource.Count;index++){double value=eventsSource[index]![1]!.GetValue<double>();peak=Math.Max(peak,value);if(index+1<eventsSource.Count)area+=value*(eventsSource[index+1]![0]!.GetValue<double>()-eventsSource[index]![0]!.GetValue<double>());}
waiting.Add(new JsonObject{["stopId"]=node!["stopId"]!.DeepClone(),["passengerSeconds"]=area,["peak"]=peak});observed.Add(node["stopId"]!.ToString());}
// Model stops without waiting data get zero rows. Ids already observed are skipped.
foreach(var source in report["model"]?["stops"]?.AsArray()??new JsonArray()){string id=source!["id"]!.ToString();if(observed.Add(id))waiting.Add(new JsonObject{["stopId"]=id,["passengerSeconds"]=0,["peak"]=0});}
evidence["waiting"]=waiting;}}

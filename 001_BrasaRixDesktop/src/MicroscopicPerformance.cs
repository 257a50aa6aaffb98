/*
 * Collects per-minute and per-road traffic measures from a step simulator. Schedule registers each
 * trip's route and free-flow reference time. The constructor hooks Transition into the simulator,
 * so every link change updates the live road stocks and the totals for each (period, road).
 * Observe samples peaks and stopped vehicles after each step. Complete then folds everything into
 * periods, a total and origin-destination cohorts. Each trip must be scheduled before its first
 * transition, because Transition looks it up by id.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using MicroscopicSimulation.HighPerformance;

namespace BrasaRix.Desktop;

// Computes arc mass exactly at time-step boundaries and form arrival, departure, and residence times to the second. It makes no model call.
internal sealed class MicroscopicPerformance
{
 private readonly JsonObject plan;
 private readonly JsonNode[] links;
 private readonly Dictionary<string, Trip> trips = new(StringComparer.Ordinal);
 /// <summary>
 /// Keyed by reporting period and link index; entries are created lazily by Arc.
 /// </summary>
 private readonly Dictionary<(int Period, int Road), ArcTotals> arcs = new();
 private readonly Dictionary<string, int> roadIds = new(StringComparer.Ordinal);
 private readonly double start,end;
 /// <summary>
 /// Indexed by reporting period; each has one slot fewer than clock has edges.
 /// </summary>
 private readonly double[] clock,requested,admitted,arrived,waitingHours,peak,peakTime;
 private readonly int[] stocksNow;
 private readonly HashSet<int> activeRoads=new();
 private readonly Dictionary<int,int> stopped=new();
 private readonly Dictionary<int,double> initialRoadStock=new();
 private CompactVehicleSnapshot[] states=Array.Empty<CompactVehicleSnapshot>();
 private int activeVehicles;
 private bool observedStart;

 internal MicroscopicPerformance(JsonObject plan,CompactTimeStepSimulator simulator)
 {
  this.plan=plan;
  links=plan["network"]!["links"]!.AsArray().Select(v=>v!).ToArray();
  start=plan["startSeconds"]!.GetValue<double>();end=plan["endSeconds"]!.GetValue<double>();
  clock=DynamicPerformance.ReportingClock(plan,end,60);
  requested=new double[clock.Length-1];admitted=new double[requested.Length];arrived=new double[requested.Length];
  waitingHours=new double[requested.Length];peak=new double[requested.Length];peakTime=new double[requested.Length];
  stocksNow=new int[links.Length];
  // Maps the invariant decimal text of each link's position to that position, so route and vehicle
  // link ids must be those numbers.
  for(int a=0;a<links.Length;a++)roadIds[a.ToString(CultureInfo.InvariantCulture)]=a;
  simulator.LinkTransitionObserver_GPT=Transition;
 }

 // Bins split exactly at its native clock edges.
 private int Bin(double time)=>Math.Clamp((int)Math.Floor((time-start)/60),0,requested.Length-1);
 private bool InWindow(double time)=>time>=start-1e-7 && time<=end+1e-7;
 /// <summary>
 /// Any access, even a read, inserts an empty ArcTotals, and Complete relies on this to give every
 /// road a row.
 /// </summary>
 private ArcTotals Arc(int period,int road)=>arcs.TryGetValue((period,road),out ArcTotals? a)?a:arcs[(period,road)]=new ArcTotals();

 //  Store one demand and its fixed route.
 internal void Schedule(string id,double time,IEnumerable<string> route)
 {
  // A route entry that is not an integer throws here, and so does a repeated trip id on the next
  // line.
  int[] ids=route.Select(s=>int.Parse(s,CultureInfo.InvariantCulture)).ToArray();
  // Reference sums free-flow seconds as 3.6 × length / speed; for example, 500 m at 36 km/h gives
  // 50 s. Distance is the route length in km.
  trips.Add(id,new Trip(time,ids,ids.Sum(i=>3.6*links[i]["leng"]!.GetValue<double>()/links[i]["sped"]!.GetValue<double>()),ids.Sum(i=>links[i]["leng"]!.GetValue<double>())/1000));
  if(InWindow(time))requested[Bin(time)]++;
 }

 // Add exactly the vehicle time that fell in each minute.
 private void Residence(int road,double from,double to){for(int i=Bin(Math.Max(from,start));i<clock.Length-1 && clock[i]<Math.Min(to,end);i++){double overlap=Math.Min(to,clock[i+1])-Math.Max(from,clock[i]); if(overlap>0)Arc(i,road).Hours+=overlap/3600;}}
 // Transition times are observed without waiting for a period label.
 private void Transition(string id,string from,string to,double time)
 {Trip t=trips[id]; if(from.Length==0){t.Admission=time; if(InWindow(time))admitted[Bin(time)]++;} else {int p=roadIds[from];stocksNow[p]--;if(stocksNow[p]==0)activeRoads.Remove(p);activeVehicles--;Residence(p,t.Entry,time);if(InWindow(time))Arc(Bin(time),p).Exits++;if(InWindow(t.Entry)){ArcTotals a=Arc(Bin(t.Entry),p);double tt=time-t.Entry,free=3.6*links[p]["leng"]!.GetValue<double>()/links[p]["sped"]!.GetValue<double>();a.Completed++;a.CompletedHours+=tt/3600;a.Km+=links[p]["leng"]!.GetValue<double>()/1000;a.DelayHours+=Math.Max(0,tt-free)/3600;}}
  // When to is null the trip has arrived and Road becomes -1. Otherwise the vehicle joins the new
  // road, and Entry is reset so its next exit measures only this link's traversal.
  t.Road=to is null ?  -1: roadIds[to];t.Entry=time;if(to is not null){stocksNow[t.Road]++;activeRoads.Add(t.Road);activeVehicles++;}if(to is null){t.Arrival=time; if(InWindow(time))arrived[Bin(time)]++;} else if(InWindow(time))Arc(Bin(time),t.Road).Entries++;}

 // Sample the exact advanced state after each step.
 internal void Observe(CompactTimeStepSimulator simulator,double duration)
 {
  // Rounding to 0.1 s keeps step times stable before binning; steps outside the window leave no
  // samples.
  double time=Math.Round(simulator.Time,1); if(!InWindow(time))return;  int period=Bin(time);
  if(!observedStart)
  {
   // Back out the first period's entries and exits to recover each road's stock at the reporting start.
   for(int road=0;road<stocksNow.Length;road++)initialRoadStock[road]=stocksNow[road]-Arc(0,road).Entries+Arc(0,road).Exits;
   observedStart=true;
  }
  // The strict comparison keeps the first time a road reached its highest count in the period.
  foreach(int road in activeRoads){int count=stocksNow[road];if(count==0)continue;ArcTotals a=Arc(period,road);if(count>a.Peak){a.Peak=count;a.PeakTime=time;}}
  if(activeVehicles>peak[period]){peak[period]=activeVehicles;peakTime[period]=time;}
  // Reuse the snapshot buffer instead of allocating a state view at every step.
  if(states.Length<simulator.VehicleCount)states=new CompactVehicleSnapshot[Math.Max(simulator.VehicleCount,states.Length*2+64)];
  int n=simulator.CopyVehicleSnapshots(states);stopped.Clear();
  // Speed × 3.6 converts m/s to km/h, so 0.25 m/s (0.9 km/h) counts as stopped.
  for(int i=0;i<n;i++)if(states[i].Speed*3.6<=1d){int road=roadIds[states[i].LinkId];stopped[road]=stopped.GetValueOrDefault(road)+1;}
  // Queue keeps the largest stopped count seen. QueueHours accumulates stopped vehicle-hours per
  // step, and QueueDuration adds the step length whenever any vehicle on that road was stopped.
  foreach(KeyValuePair<int,int>kv in stopped)
  {ArcTotals a=Arc(period,kv.Key);a.Queue=Math.Max(a.Queue,kv.Value);a.QueueHours+=kv.Value*duration/3600;a.QueueDuration+=duration;}
  // Only the copied slots are cleared; the buffer is kept for the next step.
  Array.Clear(states,0,n);
 }

 /// <summary>
 /// Each call adds the open residences again, so it belongs after the last step. Periods are built
 /// in order because ToPeriod carries road stocks forward.
 /// </summary>
 internal (DynamicPerformance.Snapshot,DynamicOdMetrics.Cohorts) Complete()
 {
  // Vehicles still on a road are charged up to the end. Waiting runs from departure until
  // admission, or until the end if the trip is never admitted. Both are split per minute: a stay
  // from 30 s to 150 s gives 30, 60 and 30 s.
  foreach(Trip t in trips.Values){if(t.Road>=0)Residence(t.Road,t.Entry,end);double attributedEnd=Math.Min(t.Admission??end,end);for(int i=Bin(Math.Max(start,t.Departure));i<clock.Length-1 && clock[i]<attributedEnd;i++)waitingHours[i]+=Math.Max(0,Math.Min(clock[i+1],attributedEnd)-Math.Max(clock[i],t.Departure))/3600;}
  Dictionary<int,double> stocks=new(initialRoadStock);
  var periods=new DynamicPerformance.Period[clock.Length-1];
  // A null Admission or Departure comparison is false, so trips never admitted are left out of the
  // opening balances.
  double samplingPending=trips.Values.Count(t=>t.Admission<start && (t.Arrival??end)>=start);
  double queuedPending=trips.Values.Count(t=>t.Departure<start && (t.Admission??end)>=start);
  for(int k=0;k<periods.Length;k++)
  {
   foreach(int road in stocks.Where(p=>p.Value>0).Select(p=>p.Key).ToArray())Arc(k,road);
   // Every link gets a row in every period, even with no traffic.
   var pa=Enumerable.Range(0,links.Length).Select(road=>ToPeriod(k,road,Arc(k,road))).ToArray();
   // These running balances add each minute's inflow minus its outflow to the opening counts.
   samplingPending+=admitted[k]-arrived[k];queuedPending+=requested[k]-admitted[k];
   double completed=pa.Sum(a=>a.CompletedCohortHours),vehicleKm=pa.Sum(a=>a.VehicleKm);
   // CompletedCohortHours is the divisor, so the mean speed is null when no passage completed.
   periods[k]=new DynamicPerformance.Period(clock[k],clock[k+1],requested[k],admitted[k],arrived[k],samplingPending,queuedPending,peak[k],peakTime[k],pa.Sum(a=>a.VehicleHours),vehicleKm,pa.Sum(a=>a.DelayHours),waitingHours[k],completed>0?vehicleKm/completed:null,0,pa)with{IntervalSeconds=60};
  }
  // Per-period arc rows are regrouped by source ordinal and combined over the whole window.
  var total=DynamicPerformance.Combine(periods,0) with{Arcs=periods.SelectMany(p=>p.Arcs).GroupBy(a=>a.Ordinal).Select(g=>DynamicPerformance.CombineArcs(g.ToArray(),start,end)).ToArray()};
  // Only trips departing inside the window form cohorts, keyed by the first link's tail, the last
  // link's head and the departure minute.
  var cohorts=trips.Values.Where(t=>t.Departure>=start).GroupBy(t=>
  {string origin=links[t.Route[0]]["tail"]!.ToString(),destination=links[t.Route[^1]]["head"]!.ToString();return(origin,destination,Bin(t.Departure));}).Select(g=>{
   double requested=g.Count(),admitted=g.Count(t=>t.Admission is not null),arrived=g.Count(t=>t.Arrival is not null);
   var a=g.Where(t=>t.Arrival is not null);
   // The free-flow reference falls back to all requested trips when none arrived, matching the
   // divisor passed below.
   double reference=arrived>0?a.Sum(t=>t.Reference):g.Sum(t=>t.Reference);
   return new DynamicOdMetrics.Cohort(g.Key.origin,g.Key.destination,g.Key.Item3,clock[g.Key.Item3],clock[g.Key.Item3+1],requested,admitted,arrived,a.Sum(t=>t.Arrival!.Value-t.Departure),reference,arrived>0?arrived:requested,a.Sum(t=>t.Distance),g.Where(t=>t.Admission is not null).Sum(t=>t.Admission!.Value-t.Departure));
  }).ToArray();
  return (new(3,plan["startTimeSeconds"]?.GetValue<double>()??0.0,end,end,null,periods,total,"stopped vehicles at or below 1 km/h; physical-step observations"),new("micro",cohorts));

  DynamicPerformance.Arc ToPeriod(int k,int road,ArcTotals a)
  {
   // Reads the stocks dictionary, which is shared across calls, so each road's stock rolls forward
   // from the previous period.
   JsonNode l=links[road];double duration=clock[k+1]-clock[k],free=3.6*l["leng"]!.GetValue<double>()/l["sped"]!.GetValue<double>();
   // Despite its name, speed holds mean seconds per completed passage; speed - free is therefore
   // mean delay seconds and speed/free a travel-time ratio.
   double? speed=a.Completed<=0?null:a.CompletedHours*3600/a.Completed;
   double stock=stocks.GetValueOrDefault(road)+a.Entries-a.Exits;stocks[road]=stock;
   double km=l["leng"]!.GetValue<double>()/1000,cap=l["capa"]?.GetValue<double>()??0;
   int order=l["sourceOrdinal"]!.GetValue<int>();
   // Rates scale counts to per hour; for example, 5 entries in 60 s give 300. Density is the peak
   // per km, and a missing capacity yields 0 utilisation.
   return new(order,a.Entries,a.Exits,a.Entries*3600/duration,a.Exits*3600/duration,stock,a.Peak,a.PeakTime,km>0?a.Peak/km:0,a.Hours,a.Km,a.DelayHours,speed,speed-free,free,a.Completed,a.CompletedHours,speed/free,a.Queue,a.QueueHours,a.QueueDuration,cap>0?a.Entries*3600/duration/cap:0);
  }
 }

 /// <summary>
 /// Road is -1 while the trip is off the network, and Entry is the time of its latest transition.
 /// </summary>
 private sealed class Trip
 {
  internal readonly double Departure,Reference,Distance;internal readonly int[] Route;internal double? Admission,Arrival;internal int Road;internal double Entry;
  public Trip(double departure,int[] route,double reference,double distance){Departure=departure;Reference=reference;Distance=distance;Route=route;Road=-1;}
 }
 /// <summary>
 /// Totals for one road in one reporting period.
 /// </summary>
 private sealed class ArcTotals
 {internal double Entries,Exits,Hours,Completed,CompletedHours,Km,DelayHours,QueueHours,QueueDuration;internal int Peak,Queue;internal double PeakTime;}
}

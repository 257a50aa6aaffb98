/*
 * Runs an end-to-end acceptance check of the day-to-day calendar against a throwaway synthetic
 * project. It builds a four-node road network, a finished car demand matrix and a hand-seeded
 * static assignment run named "source". It then drives a closure, reopening and demand-growth
 * scenario through CalendarService, CalendarTransitService, ResultsStore and DayToDayPage. Every
 * step checks one expected number or state and throws on the first mismatch. The run also reuses
 * one open SQLite connection to edit the project database directly. Those edits relabel a link and
 * bump the revision, and each edit is undone before later steps depend on it.
 */
namespace BrasaRix.Desktop;

using BrasaRix.Calendar;
using BrasaRix.TransitOperations;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class CalendarIntegrationTests{
 internal static async Task RunAsync(string parent){
  // Each run gets its own folder: the "N" GUID format yields 32 hex digits with no hyphens, so
  // repeated runs under the same parent never collide.
  string root=Path.Combine(Path.GetFullPath(parent),"calendar-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
  // Positions for a, b, c and d. The two routes from a to d are a-b-d and a-c-d; their lengths
  // come from the explicit link lengths below, not from these coordinates.
  var coords=new Dictionary<string,double[]>{["a"]=[13,45],["b"]=[13.01,45],["c"]=[13.01,45.005],["d"]=[13.02,45]};
  // At 36 km/h, or 10 m/s, a 100 m link takes 10 s. This matches the leng/10 travel times seeded
  // into the source run further down.
  object road(string id,string tail,string head,double length)=>new{type="Feature",
   properties=new{id,tail,head,element_id=id,kind="road",leng=length,lanes=1,speed_kmh=36,capacity=1000},
   geometry=new{type="LineString",coordinates=new[]{coords[tail],coords[head]}}};
  // Attaches a zone to a network node through a car connector with zero offset and zero penalty.
  object node(string id,string at)=>new{type="Feature",properties=new{id,node=at,connectors=new{car=new{node=at,offset=0,penalty=0}}},
   geometry=new{type="Point",coordinates=coords[at]}};
  // The demand entry points at a run id of "pending" because the real matrix run id only exists
  // after MatrixStore.BeginAsync. The row is rewritten once the matrix is complete.
  JsonElement zones=ToElement(new{
   nodes=coords.Select(x=>PointFeature(x.Key,x.Value[0],x.Value[1])).ToArray(),
   links=new[]{road("ab","a","b",100),road("bd","b","d",100),road("ac","a","c",200),road("cd","c","d",200)},
   zones=new[]{node("origin","a"),node("destination","d")},
   road_types=new{road=new{lanes=new{default_count=1},speed_kmh=36,capacity_per_lane=1000}},
   volume_delay=new{bpr=new{alpha=0.15,beta=4,offset=0}},
   demand=new{car=new{id="car",matrix=new{run_id="pending",class_id="car"}}}
  });
  string path=Path.Combine(root,"project");
  var project=await BrasaRixProjectStore.CreateAsync(path,"calendar-test","Calendar acceptance · synthetic",zones);
  // Adds the project id and revision captured at creation to every calendar request, so each call
  // is bound to that exact project state.
  Task<JsonElement> dispatch(string command,object? extra=null){
   JsonObject request=JsonSerializer.SerializeToNode(extra??new{},CalendarFiles.Json)!.AsObject();
   request["expectedProjectId"]=project.ProjectId;request["expectedRevision"]=project.Revision;
   return CalendarService.DispatchAsync(path,command,ToElement(request));}
  // Opens a matrix run for the car class with 2000 daily person trips, then appends the single
  // 0-to-1 cell. The rows with destination -1 carry a complete status for origins 0 and 1. The
  // matrix is then finalised with its totals.
  string matrix=await MatrixStore.BeginAsync(path,project.Revision,zones.GetProperty("zones"),ToElement(new[]{new{class_id="car",unit="daily_person_trips",daily=2000}}));
  await MatrixStore.AppendAsync(path,matrix,ToElement(new object[]{new{class_id="car",origin=0,destination=1,value=2000},new{class_id="car",origin=0,destination=-1,status="complete"},new{class_id="car",origin=1,destination=-1,status="complete"}}));
  await MatrixStore.CompleteAsync(path,matrix,ToElement(new{daily_person_trips=new{car=2000},source="Synthetic fixture"}));
  using SqliteConnection db=BrasaRixProjectStore.OpenConnection(project.DatabasePath,SqliteOpenMode.ReadWrite);
  db.Open();
  // The UPDATE has no WHERE clause, so it swaps the placeholder run id for the real matrix id in
  // every odmxs row; the fixture defines only the car class.
  using(SqliteCommand cmd=db.CreateCommand()){cmd.CommandText="UPDATE odmxs SET json=$json";
   cmd.Parameters.AddWithValue("$json",JsonSerializer.Serialize(new{id="car",matrix=new{run_id=matrix,class_id="car"}}));cmd.ExecuteNonQuery();
   cmd.Parameters.Clear();
   // Seeds a finished static assignment named 'source' for the scenario to start from. A daily
   // share of 0.1 over 2 period hours with 1 person per car gives 2000 × 0.1 / 2 = 100 vehicles
   // per hour. All of it is placed on ab and bd, and each arc's time is leng/10: 10, 10, 20 and 20
   // seconds.
   cmd.CommandText="CREATE TABLE ms_assignment_runs(run_id TEXT PRIMARY KEY,project_id TEXT,source_revision INTEGER,matrix_run_id TEXT,\n"+ 
    "  created_utc TEXT,period_start TEXT,period_end TEXT,layer_ids_json TEXT,daily_peak_share REAL,persons_per_car REAL,\n"+
    "  period_hours REAL,daily_person_trips REAL,peak_vehicle_rate REAL,intrazonal_vehicle_rate REAL,\n"+
    "  served_vehicle_rate REAL,unserved_vehicle_rate REAL,relative_gap REAL,iterations INTEGER,elapsed_seconds REAL,\n"+
    "  graph_nodes INTEGER,graph_arcs INTEGER,road_arcs INTEGER);\n"+
    "CREATE TABLE ms_assignment_arcs(run_id TEXT,link_ordinal INTEGER,flow_vehicles_per_hour REAL,travel_time_seconds REAL,PRIMARY KEY(run_id,link_ordinal));\n"+
    "INSERT INTO ms_assignment_runs VALUES('source',$project,$revision,$matrix,'2026-09-29T00:00:00Z','07:00','09:00',"+
    "'[\"car\"]',0.1,1,2,2000,100,0,100,0,0,1,0,4,4,4);\n"+
    "INSERT INTO ms_assignment_arcs SELECT 'source',ordinal,CASE WHEN element_id IN ('ab','bd') THEN 100 ELSE 0 END,leng/10 FROM links;";
   cmd.Parameters.AddWithValue("$project",project.ProjectId);cmd.Parameters.AddWithValue("$revision",project.Revision);cmd.Parameters.AddWithValue("$matrix",matrix);
   cmd.ExecuteNonQuery();
  }
  // The scenario spans start through start+5, six days. The closure covers days 1 and 2, the
  // reopening with bus priority starts on day 3, and demand growth of 1.2 starts on day 4.
  var start=new DateOnly(2028,1,31);
  var scenario=new CalendarScenario("Closure and reopening · synthetic","source",start,start.AddDays(5),.5,0,0,
   [new CalendarEvent("close","Road works",start.AddDays(1),start.AddDays(3),"closure","ab"),
    new CalendarEvent("reopen","Reduced car capacity",start.AddDays(3),null,"bus_priority","ab",.5,.8,"Synthetic operating-time assumption"),
    new CalendarEvent("demand","Demand growth",start.AddDays(4),null,"demand",null,1.2)],null,5000,1e-6,null);
  var preview=await dispatch("calendar_preview",new{scenario});Check(preview.GetProperty("days").GetInt32()==6,"six day preview");
  var start0=await dispatch("calendar_start",new{scenario});string id=start0.GetProperty("runId").GetString()!;
  Task<JsonElement> calendarDay(int d)=>dispatch("calendar_day",new{runId=id,day=d});
  // Polls every 100 ms for at most 45 s. The loop continues only through transient states, and the
  // Check that follows requires "completed".
  const double timeout=45;
  var deadline=DateTime.UtcNow.AddSeconds(timeout);
  JsonElement status;
  string? state;do{await Task.Delay(100);status=await dispatch("calendar_status",new{runId=id});
   if(DateTime.UtcNow>deadline)throw new TimeoutException(status.ToString());
   state=status.GetProperty("status").GetProperty("state").GetString();}
  while(state is "queued" or "preparing" or "equilibrating" or "running");
  Check(state=="completed",status.ToString());
  // Day -1 returns the pre-event equilibrium. Arc 0 is ab, the link at ordinal 0, so its flow
  // should be the seeded 100.
  var day0=await dispatch("calendar_day",new{runId=id,day=-1});
  Check(day0.GetProperty("diagnostics").GetProperty("converged").GetBoolean(),"converged static baseline is persisted");
  Check(day0.GetProperty("arcs")[0].GetProperty("flow").GetDouble()>99.9,"pre-event equilibrium uses open road");
  var series=await dispatch("calendar_series",new{runId=id});
  var points=series.GetProperty("points");Check(points.GetArrayLength()==6,"persisted daily series");
  Check(points[1].GetProperty("forced").GetDouble()>99.9,"closure forces rerouting");
  // From day 4 the 100 vehicles per hour are scaled by 1.2, giving exactly 120.
  Check(points[4].GetProperty("demand").GetDouble()==120,"dated exogenous demand");
  // With offset 0 and limit 2, only two of the four arcs come back, while total still reports all
  // four.
  var page=await dispatch("calendar_day",new{runId=id,day=1,offset=0,limit=2});
  Check(page.GetProperty("arcs").GetArrayLength()==2&&page.GetProperty("total").GetInt32()==4,"bounded day page");
  // The road is closed on days 1 and 2 only; day 3 has bus priority and half capacity.
  Check(page.GetProperty("arcs")[0].GetProperty("closed").GetBoolean()&&page.GetProperty("arcs")[0].GetProperty("flow").GetDouble()==0,"closure map state");
  var dayEnd=await dispatch("calendar_day",new{runId=id,day=3});
  // Event boundaries use half-open dates: day 3 is reopened but has priority on the low-capacity road.
  Check(!dayEnd.GetProperty("arcs")[0].GetProperty("closed").GetBoolean(),"reopening state");
  Check(dayEnd.GetProperty("arcs")[0].GetProperty("capacityFactor").GetDouble()==.5,"post-work supply");
  Check(dayEnd.GetProperty("arcs")[0].GetProperty("busPriority").GetBoolean()&&Math.Abs(dayEnd.GetProperty("arcs")[0].GetProperty("busTimeSeconds").GetDouble()-8.0)<1e-8,"priority lane uses explicit bus time");
  // The single period runs from 420 to 540; read as minutes, that is 07:00 to 09:00, the source
  // run's period. The pattern runs ab then bd with 2 fixed minutes added.
  var plan=new TransitDesignPlan("Calendar TPL","weekday","Synthetic",[new("peak",420,540)],[new("vehicle","Bus",50,5)],[
   new TransitDesignPattern("bus","Test bus",null,["s1","s2"],["segment"],"vehicle",null,null,5,"reviewed","Synthetic alignment",new()
    {["peak"]=2},null,new TransitRoadAlignment(["ab","bd"],2,"Synthetic stop/junction allowance"),null)],
   Array.Empty<string>(),null);
  // Calls the transit timing service with the same project guards, the calendar run and a day, so
  // bus running time is derived from that day's persisted arcs.
  Task<JsonElement> timing(int day,TransitDesignPlan? input=null)=>CalendarTransitService.DispatchAsync("transit_design_calendar_times",
   ToElement(new{projectPath=path,expectedProjectId=project.ProjectId,expectedRevision=project.Revision,runId=id,day,plan=input??plan,patternId="bus"}));
  var calendarTiming=await timing(3);
  // The result of 2.3 minutes matches 8 s on ab under priority plus 10 s on bd. That is 18 s, or
  // 0.3 minutes, plus the 2 fixed minutes.
  Check(Math.Abs(calendarTiming.GetProperty("automaticRunningMinutes").GetDouble()-2.3)<1e-4,"calendar feeds static bus running time including supplied dwell");
  // Forbidding buses on ab must make timing fail with an InvalidDataException whose message
  // contains the quoted text. Any other exception escapes the test.
  bool calendarAccess=false;try{await timing(3,plan with{BusAccess=new() {["ab"]=false}});}
   catch(InvalidDataException exception) when(exception.Message.Contains("non percorribile")){calendarAccess=true;}
  Check(calendarAccess,"calendar respects plan bus access");
  // Relabel only the source alignment arc; the calendar must still resolve the same anonymous road.
  using(var unnamed=db.CreateCommand()){unnamed.CommandText="UPDATE links SET element_id=NULL WHERE ordinal=0";unnamed.ExecuteNonQuery();}
  try{var anonymous=await timing(3,plan with{Patterns=[plan.Patterns[0] with{RoadAlignment=
    new TransitRoadAlignment(["@link-ordinal:0","bd"],2,"Synthetic ordinal alignment")}]});
   Check(Math.Abs(anonymous.GetProperty("automaticRunningMinutes").GetDouble()-2.3)<1e-4,"calendar and map share anonymous-road resolution");}
  finally{using var restore=db.CreateCommand();restore.CommandText="UPDATE links SET element_id='ab' WHERE ordinal=0";restore.ExecuteNonQuery();}
  // The returned pattern carries the computed timing. It must validate as-is, and it must be
  // rejected once its fixed minutes or the plan's period change.
  var pattern=JsonSerializer.Deserialize<TransitDesignPattern>(calendarTiming.GetProperty("pattern"),TransitDesignModel.Options);
  var savedAlignment=plan with{Patterns=[pattern]};TransitDesignModel.ValidateShape(savedAlignment);
  bool staleTiming=false;try{var edited=plan with{Patterns=[pattern with{RoadAlignment=pattern.RoadAlignment with{
   FixedMinutes=3}}]};TransitDesignModel.ValidateShape(edited);}catch(InvalidDataException){staleTiming=true;}
  Check(staleTiming,"edited road assumptions invalidate calendar timing");
  bool staleOperatingPeriod=false;try{var edited=plan with{Patterns=[pattern],
   Periods=[new TransitDesignPeriod("peak",480,600)]};TransitDesignModel.ValidateShape(edited);}
   catch(InvalidDataException){staleOperatingPeriod=true;}
  Check(staleOperatingPeriod,"static service times cannot transfer to another period");
  // Day 1 is closed: bus timing must be absent, not inferred from the persisted arc.
  var closedTiming=await timing(1);
  var closedText=closedTiming.GetProperty("automaticRunningMinutes");
  Check(closedText.ValueKind==JsonValueKind.Null,"road closure leaves bus time unavailable");
  // Listing bd before ab reverses the travel order: bd ends at d while ab starts at a, so the
  // links do not chain head to tail and timing must throw.
  bool wrongDirection=false;try{var edited=plan with{Patterns=[plan.Patterns[0] with{RoadAlignment=
   new TransitRoadAlignment(["bd","ab"],2,"Synthetic")}]};
   await timing(3,edited);}
   catch(InvalidDataException){wrongDirection=true;}
  Check(wrongDirection,"bus alignment must be directed and connected");
  // A closed corridor is not collapsed to zero seconds.
  var closedCorridor=await dispatch("calendar_series",new{runId=id,ordinals=new[]{0,1}});
  Check(closedCorridor.GetProperty("points")[1].GetProperty("corridorSeconds").ValueKind==JsonValueKind.Null,
   "closed corridor is unavailable not zero");
  // None of the calendar operations above may change the project revision the run was started
  // against.
  Check((await BrasaRixProjectStore.InspectAsync(path)).Revision==project.Revision,"source revision preserved");

  // An interrupted run resumes and reproduces the persisted day exactly.
  string archive=CalendarFiles.Folder(path,id);var original=JsonSerializer.Serialize(CalendarResultArchive.ReadDay(CalendarResultArchive.DayPath(archive,5)),CalendarFiles.Json);
  CalendarFiles.Write(Path.Combine(archive,"status.json"),new CalendarProgress("interrupted",6,6,null,null,null,null,null,null,null,null,null));
  await dispatch("calendar_resume",new{runId=id});
  deadline=DateTime.UtcNow.AddSeconds(timeout);
  do{await Task.Delay(100);status=await dispatch("calendar_status",new{runId=id});
   if(DateTime.UtcNow>deadline)throw new TimeoutException(status.ToString());
   state=status.GetProperty("status").GetProperty("state").GetString();}
  while(state is "queued" or "preparing" or "equilibrating" or "running" or "interrupted");
  Check(JsonSerializer.Serialize(CalendarResultArchive.ReadDay(CalendarResultArchive.DayPath(archive,5)),CalendarFiles.Json)==original,"persisted resume exact parity");

  var catalog=await ResultsStore.DispatchAsync(path,"catalog",ToElement(new{}));
  var map=await ResultsStore.DispatchAsync(path,"map",ToElement(new{runId="source"}));
  string fixture=Path.Combine(root,"fixture.json");
  // Collects result, map, catalog, series and all six day payloads into one JSON file. The days
  // are fetched concurrently, and Task.WhenAll keeps them in day order.
  CalendarFiles.Write(fixture,new{resultCatalog=catalog,resultMap=map,sourceCatalog=day0,layers=new{features=Array.Empty<object>()},selection=new{},
   dayToDayCatalog=await dispatch("calendar_catalog"),dayToDaySeries=series,days=await Task.WhenAll(Enumerable.Range(0,6).Select(calendarDay))});
  // A one-day scenario whose closure starts on its first day. The baseline at day -1 must still
  // carry the open-road flow, while day 0 already shows the closure with zero flow.
  var deleteScenario=scenario with{Name="First-day closure",End=start,Events=[scenario.Events[0] with{Start=start}]};
  var delete=await dispatch("calendar_start",new{scenario=deleteScenario});
  var deleted=delete.GetProperty("runId").GetString()!;deadline=DateTime.UtcNow.AddSeconds(timeout);
  do{await Task.Delay(100);status=await dispatch("calendar_status",new{runId=deleted});
   if(DateTime.UtcNow>deadline)throw new TimeoutException(status.ToString());
   state=status.GetProperty("status").GetProperty("state").GetString();}
  while(state is "queued" or "preparing" or "equilibrating" or "running");
  Check(state=="completed",status.ToString());
  var baseline=await dispatch("calendar_day",new{runId=deleted,day=-1});
  Check(baseline.GetProperty("arcs")[0].GetProperty("flow").GetDouble()>99.9,"day-zero closure cannot contaminate pre-event equilibrium");
  var postEvent=await dispatch("calendar_day",new{runId=deleted,day=0});
  Check(postEvent.GetProperty("arcs")[0].GetProperty("flow").GetDouble()==0,"day-zero closure is applied after equilibrium");
  // Bumping the revision makes requests still bound to the old revision fail. The decrement that
  // follows restores it so the Day-To-Day checks can bind to project.Revision again.
  using(var revise=db.CreateCommand()){revise.CommandText="UPDATE project_state SET revision=revision+1";revise.ExecuteNonQuery();}
  bool stale=false;try{await dispatch("calendar_day",new{runId=id,day=0});}
  catch(InvalidOperationException){stale=true;}Check(stale,"stale revision rejected");
  using(var restore=db.CreateCommand()){restore.CommandText="UPDATE project_state SET revision=revision-1";restore.ExecuteNonQuery();}
  var discovered=await DayToDayPage.DispatchAsync(ToElement(new{projectPath=path,operation="catalog",arguments=new{}}));
  Check(discovered.GetProperty("projectId").GetString()==project.ProjectId,"Day-To-Day page discovers exact project");
  var reactSeries=await DayToDayPage.DispatchAsync(ToElement(new{projectPath=path,operation="calendar_series",arguments=new{expectedProjectId=project.ProjectId,
   expectedRevision=project.Revision,runId=id}}));
  Check(reactSeries.GetProperty("points").GetArrayLength()==6,"Day-To-Day page reads original saved days");
  // Passing project.Revision-1 simulates a page bound to an older revision, which must be
  // rejected.
  bool staleReactSeries=false;try{await DayToDayPage.DispatchAsync(ToElement(new{projectPath=path,operation="calendar_series",
   arguments=new{expectedProjectId=project.ProjectId,expectedRevision=project.Revision-1L,runId=id}}));}
  catch(InvalidOperationException){staleReactSeries=true;}
  Check(staleReactSeries,"Day-To-Day rejects stale binding");
  // Requesting an operation outside the page's allowed set must raise InvalidDataException.
  bool frameRejected=false;try{await DayToDayPage.DispatchAsync(ToElement(new{projectPath=path,operation="show_transit_simulation",
   arguments=new{expectedProjectId=project.ProjectId,expectedRevision=project.Revision}}));}catch(InvalidDataException){frameRejected=true;}
  Check(frameRejected,"Day-To-Day restricts frame operations");
  Console.WriteLine("Calendar native integration and four Day-To-Day page checks passed; fixture: "+
   Path.Combine(root,"fixture.json"));
  // The multimodal checks reuse the same project and root folder built and restored above.
  await CalendarMultimodalIntegrationTests.RunAsync(path,root);
 }
 /// <summary>
 /// Throws InvalidOperationException. The stale-revision checks above also catch that type, but
 /// only around their dispatch call, so a failed Check is never swallowed.
 /// </summary>
 static void Check(bool condition,string name){if(!condition)throw new InvalidOperationException("Calendar acceptance failed: "+name);}
 /// <summary>
 /// Serializes anonymous request objects with the calendar's own JSON options, so property names
 /// and formats match what the services parse.
 /// </summary>
 internal static JsonElement ToElement(object value)=>JsonSerializer.SerializeToElement(value,CalendarFiles.Json);
 /// <summary>
 /// Builds a GeoJSON point feature whose properties repeat the id and the x and y coordinates.
 /// </summary>
 internal static object PointFeature(string id,double x,double y)=>new{type="Feature",properties=new{id=id,x=x,y=y},geometry=new{type="Point",coordinates=new[]{x,y}}};
}

/*
 * Runs an end-to-end acceptance check of the Results store against a throwaway project with a
 * three-node, three-link network. Assignment, arc and convergence rows are written straight into
 * the project's SQLite database, then ResultsStore and ResultsNativeCommands are driven through
 * the Dispatch and DispatchNative helpers. Check throws InvalidOperationException when an
 * expectation fails, and Reject requires a request to fail. One open connection and one command
 * object serve the whole run, so later steps can raise the project revision and then restore it.
 * The run ends with simulation-tool checks and two further suites, and returns the project path.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
namespace BrasaRix.Desktop;

internal static class ResultsStoreTests
{
 /// <summary>
 /// Creates a uniquely named folder under parent (a GUID in "N" format, so no hyphens) and leaves
 /// it in place so fixture.json stays available. Order matters: the empty-project catalog and map
 /// checks must run before the fixture tables exist.
 /// </summary>
 internal static async Task<string>RunAsync(string parent)
 {var folder=Path.Combine(Path.GetFullPath(parent),"results-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
  string projectPath=Path.Combine(folder,"project");
  // Closes over projectPath and uses the short store command names ("catalog", "map"), unlike
  // DispatchNative, which takes the "results_*" names and explicit paths.
  Task<JsonElement> Dispatch(string command,object args)=>ResultsStore.DispatchAsync(projectPath,command,JsonSerializer.SerializeToElement(args));
  // Link a's stored geometry runs from node 2's coordinates to node 1's, the opposite of tail 1 to
  // head 2. Link c is its reverse pair (tail 2, head 1) with the same geometry. Only link b is
  // oneway; these choices drive the direction and arrow checks.
  JsonElement facilities=JsonSerializer.SerializeToElement(new{metadata=new{network=new{directed=true}},nodes=new[]{new{properties=new{id="1",lon=14.0,lat=42.0},geometry=new{type="Point",coordinates=new[]{14.0,42.0}}},new{properties=new{id="2",lon=14.01,lat=42.0},geometry=new{type="Point",coordinates=new[]{14.01,42.0}}},new{properties=new{id="3",lon=14.02,lat=42.01},geometry=new{type="Point",coordinates=new[]{14.02,42.01}}}},links=new[]{new{properties=new{id="a",tail=1,head=2,oneway=false,name="First arc",length=1800,lanes=36,capacity=1000},geometry=new{type="LineString",coordinates=new[]{new[]{14.01,42.0},new[]{14.0,42.0}}}},new{properties=new{id="b",tail=2,head=3,oneway=true,name="Second arc",length=1800,lanes=36,capacity=1000},geometry=new{type="LineString",coordinates=new[]{new[]{14.01,42.0},new[]{14.02,42.01}}}},new{properties=new{id="c",tail=2,head=1,oneway=false,name="Reverse arc",length=1800,lanes=36,capacity=1000},geometry=new{type="LineString",coordinates=new[]{new[]{14.01,42.0},new[]{14.0,42.0}}}}}});
  BrasaRixProjectSnapshot project=await BrasaRixProjectStore.CreateAsync(projectPath,"results-test","Results acceptance fixture",facilities);
  // All takes Handles as a method-group predicate, so every listed native name must be claimed.
  Check(new[]{"results_catalog","results_convergence","results_map","results_analysis","results_save_corridor"}.All(ResultsNativeCommands.Handles),"Every plugin Results command must be handled by the desktop bridge.");
  // At this point no assignment tables exist yet, so the catalog must list no runs.
  JsonElement catalog=await Dispatch("catalog",new{});JsonElement runs=catalog.GetProperty("runs");Check(runs.GetArrayLength()==0,"Empty projects must have an empty catalog.");
  JsonElement map=await Dispatch("dynamic_map",new{});JsonElement available=map.GetProperty("available");Check(!available.GetBoolean(),"No GLTM map may be invented for an empty project.");
  using SqliteConnection db=BrasaRixProjectStore.OpenConnection(project.DatabasePath,SqliteOpenMode.ReadWrite);
   db.Open();using var sql=db.CreateCommand();
   // The single run "fixture" is bound to the project's current id and revision, so it starts out
   // as current rather than stale. The arcs give ordinals 0, 1 and 2 flows of 400, 300 and 0, and
   // the three convergence rows make the history length checked later.
   sql.CommandText="""
    CREATE TABLE ms_assignment_runs(run_id TEXT PRIMARY KEY,project_id TEXT,source_revision INTEGER,matrix_run_id TEXT,
      created_utc TEXT,period_start TEXT,period_end TEXT,layer_ids_json TEXT,daily_peak_share REAL,persons_per_car REAL,
      period_hours REAL,daily_person_trips REAL,peak_vehicle_rate REAL,intrazonal_vehicle_rate REAL,
      served_vehicle_rate REAL,unserved_vehicle_rate REAL,relative_gap REAL,iterations INTEGER,elapsed_seconds REAL,
      graph_nodes INTEGER,graph_arcs INTEGER,road_arcs INTEGER);
    CREATE TABLE ms_assignment_arcs(run_id TEXT,link_ordinal INTEGER,flow_vehicles_per_hour REAL,travel_time_seconds REAL,
      PRIMARY KEY(run_id,link_ordinal)) WITHOUT ROWID;
    CREATE TABLE ms_assignment_convergence(run_id TEXT,iteration INTEGER,relative_gap REAL,residual_norm REAL,
      solver_rmse REAL,solution_norm REAL,convergence_rate REAL,elapsed_milliseconds REAL,total_link_cost REAL,
      total_average_cost REAL,total_zero_cost REAL,total_served REAL,total_unserved REAL,traffic_index REAL,
      user_average_cost REAL,PRIMARY KEY(run_id,iteration)) WITHOUT ROWID;
    INSERT INTO ms_assignment_runs VALUES('fixture',$project,$revision,'matrix','2026-09-28T10:00:00Z','07:00','09:00','["car"]',0.1,1.2,2,9600,400,0,400,0,0.001,15,1.25,3,3,3);
    INSERT INTO ms_assignment_arcs VALUES('fixture',0,400,120),('fixture',1,300,200),('fixture',2,0,100);
    INSERT INTO ms_assignment_convergence VALUES
      ('fixture',1,0.18,80,0.25,100,0,10,900,700,0,360,40,1.4,1.75),
      ('fixture',2,0.07,28,0.10,92,0.6,20,840,780,0,390,10,1.2,2.0),
      ('fixture',3,0.001,0.4,0.002,90,0.03,30,820,819.2,0,400,0,1.05,2.048);
    """;
   // Parameters must be bound before executing; the same command is reused for revision updates,
   // which is why its parameters are cleared later.
   sql.Parameters.AddWithValue("$project",project.ProjectId);sql.Parameters.AddWithValue("$revision",project.Revision);sql.ExecuteNonQuery();
   // Runs EXPLAIN QUERY PLAN on the page query with cursor $after=0 and $limit=2, where column 3
   // holds each step's detail text. No step may build a TEMP B-TREE, which would mean sorting the
   // remaining rows. At least one step must search the arc alias with link_ordinal>?, which shows
   // the cursor is a key seek.
   using(SqliteCommand plan=db.CreateCommand()){plan.CommandText="EXPLAIN QUERY PLAN "+ResultsStore.MapPageSql(db,false);plan.Parameters.AddWithValue("$run","fixture");plan.Parameters.AddWithValue("$after",0);plan.Parameters.AddWithValue("$limit",2);using var rows=plan.ExecuteReader();bool indexedSeek=false;while(rows.Read()){string detail=rows.GetString(3);Check(!detail.Contains("TEMP B-TREE",StringComparison.OrdinalIgnoreCase),"Result pagination must not sort the remaining full assignment.");indexedSeek|=detail.Contains("SEARCH arc",StringComparison.OrdinalIgnoreCase)&&detail.Contains("link_ordinal>?",StringComparison.OrdinalIgnoreCase);}Check(indexedSeek,"Result pagination must seek the saved assignment cursor.");}
   // The native form must receive projectPath, the project id and the revision explicitly.
   JsonElement page=await DispatchNative("results_map",new{projectPath,projectId=project.ProjectId,revision=project.Revision,runId="fixture",limit=1});
   // With limit=1, only ordinal 0 is returned, and nextOrdinal is the last ordinal served
   // (0), not a count.
   JsonElement hasMore=page.GetProperty("hasMore");Check(hasMore.GetBoolean()&&page.GetProperty("nextOrdinal").GetInt32()==0,"Pagination must advance by source ordinal.");
   // The first feature on this page is link a at ordinal 0, whose stored geometry runs head to
   // tail.
   JsonElement reversed=page.GetProperty("features")[0];JsonElement reversedProperties=reversed.GetProperty("properties");
   // Link c, a's reverse partner, sits at ordinal 2 and is off this page, yet oneWay must still be
   // false, so the reverse-arc lookup cannot be limited to the rows of the page.
   JsonElement reversedOneWay=reversedProperties.GetProperty("oneWay");Check(!reversedOneWay.GetBoolean(),"A reverse arc outside the current page must suppress one-way arrows.");
   // A first longitude of 14.0 is node 1's position, which shows that a's geometry was flipped to
   // run from tail to head.
   JsonElement reversedKnown=reversed.GetProperty("properties").GetProperty("directionKnown");Check(reversedKnown.GetBoolean()&&reversed.GetProperty("geometry").GetProperty("coordinates")[0][0].GetDouble()==14.0,"Reversed stored geometry must be normalized to tail-to-head.");
   // afterOrdinal=0 acts as an exclusive cursor, so this page holds ordinals 1 and 2 (links b and c) and
   // nothing remains.
   JsonElement twoWayPage=await Dispatch("map",new{runId="fixture",afterOrdinal=0,limit=2});JsonElement oneWay=twoWayPage.GetProperty("features")[0].GetProperty("properties").GetProperty("oneWay");
   Check(oneWay.GetBoolean(),"A genuinely one-way arc must retain its directional glyph.");
   // Link c's flow is read only when no further page remains, because the check that follows needs
   // both conditions.
   JsonElement hasRemaining=twoWayPage.GetProperty("hasMore");JsonElement zero=!hasRemaining.GetBoolean()?twoWayPage.GetProperty("features")[1].GetProperty("properties").GetProperty("flow"):default;
   // Link c's stored flow of 0 must come back as a real 0 rather than a missing value.
   Check(!hasRemaining.GetBoolean()&&zero.GetDouble()==0,"Known zero flow must remain present and distinct from missing geometry.");
   // Members 0 then 1 follow links a and b along tails and heads 1, 2 and 3. Even so, the response
   // must report that turn permissions were not validated.
   JsonElement corridor=await DispatchNative("results_save_corridor",new{projectPath,expectedProjectId=project.ProjectId,expectedRevision=project.Revision,name="Fixture corridor",members=new[]{0,1}});
   Check(!corridor.GetProperty("turnPermissionsValidated").GetBoolean(),"Connectivity must not be presented as legal-turn validation.");
   // A corridor with the single member ordinal 2 is expected to save.
   await Dispatch("save_corridor",new{expectedProjectId=project.ProjectId,expectedRevision=project.Revision,name="Single arc",members=new[]{2}});
   // The same two arcs in reversed order must be refused.
   await Reject(()=>Dispatch("save_corridor",new{expectedProjectId=project.ProjectId,expectedRevision=project.Revision,name="Invalid order",members=new[]{1,0}}));
   // Leaving out expectedProjectId and expectedRevision must be refused.
   await Reject(()=>Dispatch("save_corridor",new{name="Missing provenance",members=new[]{0}}));
   await Reject(()=>Dispatch("map",new{runId="fixture",expectedProjectId="another-project"}));
   // A limit of 10001 must be refused as out of range.
   await Reject(()=>Dispatch("map",new{runId="fixture",limit=10001}));
   // An unknown run id must fail rather than return an empty map.
   await Reject(()=>Dispatch("map",new{runId="missing"}));
   // Adds method metadata for the run: a manoeuvre total of 123 and a diagnostics array with one
   // entry. IF NOT EXISTS keeps the step from failing when the table already exists.
   using(SqliteCommand method=db.CreateCommand()){method.CommandText="""
    CREATE TABLE IF NOT EXISTS ms_assignment_method_GPT(run_id TEXT PRIMARY KEY,metadata_json TEXT);
    INSERT INTO ms_assignment_method_GPT VALUES('fixture',
      '{"algorithm":"luce","maneuverSupply":{"available":true,"maneuverVehicleSecondsPerHour":123,"diagnostics":[{"flow":7}]}}');
    """;method.ExecuteNonQuery();}
   // The catalog summary must keep the 123 total but omit diagnostics. The query that follows
   // confirms the stored JSON still holds the one diagnostic entry, so only the catalog output is
   // trimmed.
   JsonElement full=await DispatchNative("results_catalog",new{projectPath});JsonElement summaryMethod=full.GetProperty("runs")[0].GetProperty("method");
   JsonElement summarySupply=summaryMethod.GetProperty("maneuverSupply");JsonElement seconds=summarySupply.GetProperty("maneuverVehicleSecondsPerHour");
   Check(seconds.GetDouble()==123&&!summarySupply.TryGetProperty("diagnostics",out _),"Catalogues retain totals without loading the complete movement ledger.");
   using(SqliteCommand loaded=db.CreateCommand()){loaded.CommandText="SELECT json_array_length(metadata_json,'$.maneuverSupply.diagnostics') FROM ms_assignment_method_GPT WHERE run_id='fixture'";Check(Convert.ToInt32(loaded.ExecuteScalar())==1,"Catalogue reads preserve the full saved movement ledger.");}
   // Two corridors were saved, "Fixture corridor" and "Single arc", and saving them must not raise
   // the project revision.
   JsonElement corridors=full.GetProperty("corridors");Check(corridors.GetArrayLength()==2&&(await BrasaRixProjectStore.InspectAsync(projectPath)).Revision==project.Revision,"Named corridors must persist without invalidating source result revisions.");
   JsonElement convergence=(await DispatchNative("results_convergence",new{projectPath,runId="fixture",projectId=project.ProjectId,revision=project.Revision}));
   // The three convergence rows inserted earlier must all be returned.
   Check(convergence.GetProperty("available").GetBoolean()&&convergence.GetProperty("iterations").GetArrayLength()==3,"Persisted convergence history must be available to Results Studio.");
   // This map response is kept only for the UI fixture file written further down.
   JsonElement mapFixture=await Dispatch("map",new{runId="fixture"});
   // The live payload carries the current project id and revision, so it is compatible with the
   // stored snapshots.
   JsonElement liveAnalysis=JsonSerializer.SerializeToElement(new{capturedUtc="2026-09-28T10:05:00Z",projectId=project.ProjectId,projectRevision=project.Revision,
    dynamicAssignment=new{state="completed",progressive=true,method="point_queue",module="projected_gradient",solver="projected_gradient",
     relativeGap=8.0e-5,residualNorm=4.0e-7,iterations=34,totalLinkCost=420.0,totalAverageCost=415.0,zeroCost=1e-4,welfare=1e-6,maxIterations=100,
     convergenceHistory=new[]{new{iteration=1,relativeGap=.08,residualNorm=.04,totalAverageCost=360.0,solutionNorm=2.0,marketResidualNorm=.04,solverRootMeanSquareError=.03},new{iteration=2,relativeGap=.012,residualNorm=.004,totalAverageCost=405.0,solutionNorm=.2,marketResidualNorm=.004,solverRootMeanSquareError=.003},new{iteration=3,relativeGap=8.0e-5,residualNorm=4.0e-7,totalAverageCost=415.0,solutionNorm=2e-4,marketResidualNorm=4.0e-7,solverRootMeanSquareError=3e-7}},
     historyCount=3,entryStarved=false,throughputLoss=2.0,maxActivePath=1.0,maxTransposeRatio=2.0,zeroFlowPairs=3,truncated=false,movements=new[]{new{from=0,to=300,demand=120.0,flow=90.0,zeroDrop=42.0},new{from=300,to=600,demand=180.0,flow=170.0,zeroDrop=58.0},new{from=600,to=900,demand=80.0,flow=110.0,zeroDrop=49.0}},arcs=new[]{new{link=0,name="a",flow=180.0,linkFlow=80.0,cost=55.0},new{link=1,name="b",flow=140.0,linkFlow=65.0,cost=72.0}},findings=Array.Empty<string>()},
    vehiclePerson=new{converged=true,failed=true,relativeGap=125.0,iterations=24,unifiedGap=27.4,solverGap=25.1,maxGap=48.2,failures=3,gapHistogram=new[]{new{range="0–5",count=3},new{range="5–15",count=4},new{range="15–30",count=8},new{range="30–50",count=7},new{range="≥ 50",count=2}},modes=new[]{new{name="car",count=18},new{name="freight",count=6}},hotLinks=new[]{new{name="a",count=9},new{name="b",count=7},new{name="c",count=4}}}
   },JsonSerializerOptions.Default);
   // The capture delegate supplies liveAnalysis; capturing the same payload directly next must
   // resolve to the same snapshot id, so equal content is stored once.
   JsonElement analysis=(await DispatchNative("results_analysis",new{projectPath,projectId=project.ProjectId,revision=project.Revision},()=>Task.FromResult(liveAnalysis)));
   JsonElement exact=await ResultsStore.CaptureAnalysisAsync(projectPath,liveAnalysis);
   Check(analysis.GetProperty("storage").GetProperty("snapshotId").GetString()==exact.GetProperty("storage").GetProperty("snapshotId").GetString(),"Equivalent analysis refreshes must reuse one persisted snapshot.");
   // With both analysis sections null, the capture must return the saved snapshot, marked source
   // "saved", with its three-entry history.
   JsonElement empty=await ResultsStore.CaptureAnalysisAsync(projectPath,JsonSerializer.SerializeToElement(new{capturedUtc="2026-09-28T10:06:00Z",projectId=project.ProjectId,projectRevision=project.Revision,dynamicAssignment=(object?)null,vehiclePerson=(object?)null}));
   JsonElement fallback=empty.GetProperty("storage");
   Check(fallback.GetProperty("source").GetString()=="saved"&&empty.GetProperty("dynamicAssignment").GetProperty("convergenceHistory").GetArrayLength()==3,"An empty live capture must fall back to the latest compatible saved snapshot.");
   // A capture claiming revision+1 must be refused instead of falling back.
   await Reject(()=>ResultsStore.CaptureAnalysisAsync(projectPath,JsonSerializer.SerializeToElement(new{projectId=project.ProjectId,projectRevision=project.Revision+1L,dynamicAssignment=(object?)null,vehiclePerson=(object?)null})));
   // The two equivalent captures above must count as a single snapshot.
   catalog=await Dispatch("catalog",new{});Check(catalog.GetProperty("analysisSnapshotCount").GetInt64()==1,"The catalog must count deduplicated snapshots for the current revision.");
   File.WriteAllText(Path.Combine(folder,"fixture.json"),JsonSerializer.Serialize(new{catalog,map=mapFixture,convergence,analysis}));
   // Parameters are cleared because the new SQL binds none. Raising the revision directly makes
   // the fixture run stale without any other edit.
   sql.Parameters.Clear();sql.CommandText="UPDATE project_state SET revision=revision+1";sql.ExecuteNonQuery();
   // Once stale, map reads and corridor saves against the old revision must fail, and the catalog
   // must flag the run.
   await Reject(()=>Dispatch("map",new{runId="fixture"}));
   await Reject(()=>Dispatch("save_corridor",new{expectedProjectId=project.ProjectId,expectedRevision=project.Revision,name="Stale",members=new[]{0}}));
   catalog=await Dispatch("catalog",new{});runs=catalog.GetProperty("runs");Check(runs[0].GetProperty("stale").GetBoolean(),"Old runs must be marked stale after network changes.");
   // Restores the original revision so the suites that follow see the fixture run as current.
   sql.CommandText="UPDATE project_state SET revision=revision-1";sql.ExecuteNonQuery();
   // Each named asset must be readable from the executable's resources with non-empty content.
   string[] assets={"index.html","results.js","traffic-map-style.js","dynamic-particles.js","dynamic-map.js","activity-status.js","results.css","entry.js","d3.min.js"};
   foreach(string file in assets)Check(ResultsResources.Read(file).Length>0,"The standalone window assets must ship in the executable.");
   // The project is re-inspected so the simulation checks use its current identity and revision.
   await SimulationToolsAsync(await BrasaRixProjectStore.InspectAsync(projectPath));
   await ResultsPresentationTests.RunAsync(projectPath,folder);
   await ResponsivenessAuditTests.RunAsync(folder);
   Console.WriteLine("Results store checks passed. UI fixture: "+Path.Combine(folder,"fixture.json"));
   return projectPath;
 }

 /// <summary>
 /// Exercises the simulation tools against the same project: discovery, revision checks, versioned
 /// map-style saves and a named static study.
 /// </summary>
 private static async Task SimulationToolsAsync(BrasaRixProjectIdentity project)
 {
  // Every request carries the expected project id and a revision that defaults to the project's
  // current one; parameters default to an empty object.
  async Task<JsonElement> call(string command,string mode,string action,object?parameters=null,long? revision=null)=>
   await SimulationNativeTools.DispatchAsync(command,JsonSerializer.SerializeToElement(new{projectPath=project.ProjectDirectory,expectedProjectId=project.ProjectId,expectedRevision=revision??project.Revision,mode,action,parameters=parameters??new{}}));
  JsonElement model=await call("simulation_inspect","schedule","options");
  Check(model.GetProperty("operations").EnumerateArray().Any(item=>item.GetProperty("action").GetString()=="run"),"Timetable discovery must expose the same named study run service.");
  await call("simulation_inspect","frequency","catalog");await call("simulation_inspect","static","demand");
  // A revision one ahead of the stored one must be refused.
  await Reject(()=>call("simulation_inspect","map","read",new{layer="frequency"},project.Revision+1));
  // An inspect command must refuse a save action.
  await Reject(()=>call("simulation_inspect","map","save"));
  // The version read here is the token for an optimistic save, which must return version+1;
  // repeating the save with the old version must then fail.
  JsonElement mapDetail=await call("simulation_inspect","map","read",new{layer="frequency"});int version=mapDetail.GetProperty("version").GetInt32();
  JsonElement map=await call("simulation_configure","map","save",new{layer="frequency",version,parameters=new{headway=7,transitDisplay=new{stops=false,lineWidth=4}}});
  Check(map.GetProperty("version").GetInt32()==version+1&&!map.GetProperty("state").GetProperty("transitDisplay").GetProperty("stops").GetBoolean(),"Native map styles must preserve the saved scope and version.");
  await Reject(()=>call("simulation_configure","map","save",new{layer="frequency",version,parameters=new{headway=7,transitDisplay=new{stops=false,lineWidth=4}}}));
  // Saves a named static study whose id and chosen algorithm must then appear in the study
  // catalog.
  JsonElement study=await call("simulation_configure","static","save",new{name="Named static control fixture",data=new{algorithm="rg_diagonal",timeSlot="explicit",types=new[]{"road"},begin="08:00",end="09:30",peakPercent=1.5,maxIterations=400}});
  JsonElement studies=await call("simulation_inspect","static","catalog");
  Check(studies.GetProperty("studies").EnumerateArray().Any(row=>row.GetProperty("id").GetString()==study.GetProperty("id").GetString()&&row.GetProperty("settings").GetProperty("algorithm").GetString()=="rg_diagonal"),"Native study discovery must preserve the selected method and saved controls.");
  // A run whose scope is "stale" must be refused.
  await Reject(()=>call("simulation_configure","static","run",new{studyId=study.GetProperty("id").GetString(),scope="stale"}));
 }

 /// <summary>
 /// Only InvalidOperationException or InvalidDataException count as a rejection; any other
 /// exception propagates, and success throws.
 /// </summary>
 private static async Task Reject(Func<Task<JsonElement>>action)
 {try{await action();}catch(Exception exception)when(exception is InvalidOperationException or InvalidDataException){return;}throw new InvalidOperationException("An invalid request was accepted.");}
 private static void Check(bool ok,string message){if(!ok)throw new InvalidOperationException(message);}
 /// <summary>
 /// When no capture is given, the delegate returns an empty JSON object; internal so other suites
 /// can reuse it.
 /// </summary>
 internal static Task<JsonElement>DispatchNative(string command,object args,Func<Task<JsonElement>>?capture=null)=>ResultsNativeCommands.DispatchAsync(command,JsonSerializer.SerializeToElement(args),capture??(()=>Task.FromResult(JsonSerializer.SerializeToElement(new{}))));
}

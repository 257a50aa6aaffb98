/*
 * Builds a small synthetic road network and stores it as a project. It then drives the transit
 * design commands through TransitDesignService.DispatchAsync and checks each response, throwing
 * InvalidOperationException at the first failed expectation. Every call carries the project path,
 * id and revision captured at creation, so all requests are bound to that revision. Near the end
 * the stored model is saved again, and the same requests are then expected to be refused as stale.
 * The checks run in order: link search, viewport drawing, path adoption and bus access,
 * validation, save and reload, path rejections, repeated-node loops, and finally the revision
 * guard.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class TransitDesignRoadPathTests
{
    internal static async Task RunAsync(string root)
    {
        // Four points 0.01 degrees apart on one latitude. X gets no road, so a pattern that stops
        // at X cannot be matched to any path.
        var points=new Dictionary<string,double[]>{["A"]=new[]{12.45,41.90},["B"]=new[]{12.46,41.90},["C"]=new[]{12.47,41.90},["X"]=new[]{12.48,41.90}};
        // Each id yields both a node feature and a stop feature from the same coordinates; stopId
        // is null in the node copy.
        object node(string id,bool stop)=>new{type="Feature",properties=new{sequence=id,id,stopId=stop?id:null},geometry=new{type="Point",coordinates=points[id]}};
        // Road features default to id tail+head, for example "AB". Reverse stores the
        // coordinates against the tail→head direction.
        object road(string a,string b,string?id=null,bool reverse=false,double length=100,double?bus=null)
            =>new{type="Feature",properties=new{id=id??a+b,tail=a,head=b,name="Road "+(id??a+b),leng=length,tsys=new{bus}},geometry=new{type="LineString",coordinates=reverse?new[]{points[b],points[a]}:new[]{points[a],points[b]}}};
        // Link order matters: the road without an id sits at zero-based position 6, which is
        // the "@link-ordinal:6" reference the search and drawing checks expect.
        object[] links={road("A","B",bus:1),road("B","A"),road("B","C"),road("C","B"),road("A","B","bad-shape",reverse:true),road("A","B","zero",length:0),
            new{type="Feature",properties=new{tail="A",head="B",name="Unnamed source road",leng=100},geometry=new{type="LineString",coordinates=new[]{points["A"],points["B"]}}},
            road("A","B","no-bus",bus:0)};
        // Only AB and BC are listed as traversals, while links holds all eight roads.
        object[] traversals={road("A","B"),road("B","C")};
        // The single turn-evidence entry goes A→B→C, the same route the test pattern follows.
        var model=TransitDesignModel.Json(new{nodes=points.Keys.Select(id=>node(id,false)),stops=points.Keys.Select(id=>node(id,true)),links,traversals,turns=new[]{new{kind="turn-evidence",fromEdge="A",viaNode="B",toEdge="C"}}});
        var project=await BrasaRixProjectStore.CreateAsync(Path.Combine(root,"road-project"),"road-design","Network drawing acceptance",model);
        var reloaded=await BrasaRixProjectStore.LoadAsync(project.ProjectDirectory);
        // Snapshot of the stored model. It is compared at the end to show that no command rewrote
        // the source network, and it is the base for the stale-revision edit.
        var before=reloaded;
        // The pattern starts as "reviewed" with operating values set and stops A,B,C over AB,BC,
        // so adoption can be seen to reset them.
        var pattern=new TransitDesignPattern("road-out","Network service",null,new[]{"A","B","C"},new[]{"AB","BC"},"bus",null,10,2,"reviewed","Synthetic old evidence",new() {["peak"]=2},null,null,null);
        // A one-pattern plan; the with-expressions below swap its Patterns and BusAccess for each
        // validate or save case.
        var plan=new TransitDesignPlan("Network alternative","Synthetic weekday","Test only",new[]{new TransitDesignPeriod("peak",420,540)},new[]{new TransitDesignVehicle("bus","Bus",80,4)},new[]{pattern},Array.Empty<string>(),null);
        // Adds project identity to every request. Because project is never refreshed, its Revision
        // stays the creation revision even after the model is saved.
        async Task<JsonElement> call(string command,object extra)
        {
            var arguments=JsonSerializer.SerializeToNode(extra)!.AsObject();
            arguments["projectPath"]=project.ProjectDirectory;
            arguments["expectedProjectId"]=project.ProjectId;
            arguments["expectedRevision"]=project.Revision;
            return await TransitDesignService.DispatchAsync(command,JsonSerializer.SerializeToElement(arguments));
        }
        // Passes only if road_path throws InvalidDataException or InvalidOperationException whose
        // message contains the fragment, ignoring case. Other exception types propagate, and an
        // accepted request throws.
        async Task rejects(object request,string contains)
        {
            try{await call("transit_design_road_path",request);}catch(Exception exception) when(exception is InvalidDataException or InvalidOperationException)
            {Check(exception.Message.Contains(contains,StringComparison.OrdinalIgnoreCase),exception.Message);return;}
            throw new Exception("Invalid network path accepted: "+contains);
        }

        // Only BA and BC have tail B, so two results are expected; CB starts at C.
        var search=await call("transit_design_search",new{collection="links",tail="B"});
        Check(search.GetProperty("items").GetArrayLength()==2,"Outgoing directed source search");
        search=await call("transit_design_search",new{collection="links",search="Unnamed"});
        // The road without an id is expected to be found by name and reported under its ordinal
        // reference.
        Check(search.GetProperty("items")[0].GetProperty("id").GetString()=="@link-ordinal:6","Search and map use the same anonymous-road reference");

        // These bounds enclose all four points, so all eight links are expected with no
        // truncation.
        var view=await call("transit_design_road_view",new{bounds=new{west=12.44,south=41.89,east=12.48,north=41.91},linkIds=Array.Empty<string>()});
        Check(view.GetProperty("features").GetArrayLength()==8 && !view.GetProperty("truncated").GetBoolean(),"Indexed native road viewport");
        // no-bus has a source bus value of 0, which the view is expected to expose as
        // transitBusAllowed false.
        Check(!view.GetProperty("features").EnumerateArray().Single(feature=>TransitDesignDrawing.Id(feature)=="no-bus").GetProperty("properties").GetProperty("transitBusAllowed").GetBoolean(),"Map retains source bus denial");
        var accepted=await call("transit_design_road_path",new{pattern,linkIds=new[]{"@link-ordinal:6","BC"}});
        Check(accepted.GetProperty("pattern").GetProperty("drawing").GetProperty("segments")[0].GetProperty("properties").GetProperty("roadLinkIds")[0].GetString()=="@link-ordinal:6","Roads without source IDs use revision-bound native ordinals");
        // No point lies in this box, yet the selected AB is still returned, once despite being
        // listed twice.
        view=await call("transit_design_road_view",new{bounds=new{west=0,south=0,east=1,north=1},linkIds=new[]{"AB","AB"}});
        Check(view.GetProperty("features").GetArrayLength()==1 && view.GetProperty("features")[0].GetProperty("properties").GetProperty("id").GetString()=="AB","Selected dependency remains outside viewport without duplicate features");
        accepted=await call("transit_design_road_path",new{pattern,linkIds=new[]{"AB","BC"}});
        var acceptedPattern=JsonSerializer.Deserialize<TransitDesignPattern>(accepted.GetProperty("pattern"),TransitDesignModel.Options)!;
        Check(acceptedPattern.RunningMinutes==null && acceptedPattern.TurnaroundMinutes==null && acceptedPattern.EngineeringStatus=="unknown","Road adoption invalidates operating assumptions");
        // AB carries bus=1 and passes. BC has no bus value, so it is reported as blocked rather
        // than rejected.
        Check(accepted.GetProperty("blocked").Deserialize<string[]>()!.SequenceEqual(new[]{"BC"}),"Source bus coefficient reused; missing bus access remains unknown");
        // A source denial and an explicit scenario denial are both expected to be refused
        // outright.
        await rejects(new{pattern,linkIds=new[]{"no-bus","BC"}},"non percorribile");
        await rejects(new{pattern,linkIds=new[]{"AB","BC"},busAccess=new Dictionary<string,bool>{["AB"]=false}},"non percorribile");
        // Scenario overrides set to true for every link leave nothing blocked.
        var permittedAccess=await call("transit_design_road_path",new{pattern,linkIds=new[]{"no-bus","BC"},busAccess=new Dictionary<string,bool>{["no-bus"]=true,["BC"]=true}});
        Check(permittedAccess.GetProperty("blocked").GetArrayLength()==0,"Explicit scenario access overrides source without changing it");
        var reviewed=acceptedPattern with{EngineeringStatus="reviewed",EngineeringNote="Synthetic review"};
        // Marking the pattern reviewed without any access entry for BC must still fail validation.
        var noEvidence=await call("transit_design_validate",new{plan=plan with{Patterns=new[]{reviewed}}});
        Check(!noEvidence.GetProperty("report").GetProperty("structurallyValid").GetBoolean(),"Unknown road access cannot be certified through engineering status");
        // Supplying BC=true in the plan's own BusAccess is what lets the reviewed pattern be
        // saved.
        var permitted=plan with{Patterns=new[]{reviewed},BusAccess=new Dictionary<string,bool>{["BC"]=true}};
        var saved=await call("transit_design_save",new{plan=permitted});
        var loaded=await call("transit_design_load",new{versionId=saved.GetProperty("document").GetProperty("versionId").GetString()!});
        Check(loaded.GetProperty("document").GetProperty("plan").GetProperty("busAccess").GetProperty("BC").GetBoolean(),"Version-local access persists");
        // The same plan with BC=false must fail validation even though its drawing was accepted
        // earlier.
        Check(!(await call("transit_design_validate",new{plan=permitted with{BusAccess=new Dictionary<string,bool>{["BC"]=false}}}))
            .GetProperty("report").GetProperty("structurallyValid").GetBoolean(),"Saved drawing cannot bypass a denied road");
        var journey=acceptedPattern.Drawing.Segments[0];
        Check(journey.GetProperty("properties").GetProperty("roadLinkIds")[0].GetString()=="AB","Native source-link provenance");
        Check(acceptedPattern.StopIds.SequenceEqual(pattern.StopIds) && acceptedPattern.Drawing.Stops.Length==0,"Physical stop identities retained");
        // AB ends at B but CB starts at C, so the chain breaks.
        await rejects(new{pattern,linkIds=new[]{"AB","CB"}},"Disconnected");
        // bad-shape stores its coordinates B→A against its A→B direction.
        await rejects(new{pattern,linkIds=new[]{"bad-shape","BC"}},"Geometry");
        await rejects(new{pattern,linkIds=new[]{"zero","BC"}},"positive");
        await rejects(new{pattern,linkIds=new[]{"missing"}},"Missing");
        // X lies on no link of A→B→C, so the stop cannot be placed.
        await rejects(new{pattern=pattern with{StopIds=new[]{"A","X","C"}},linkIds=new[]{"AB","BC"}},"candidate");
        // Two stops pinned to node index 0 is expected to be refused.
        await rejects(new{pattern,linkIds=new[]{"AB","BC"},stopNodeIndices=new[]{0,0,2}},"candidate");
        // The path visits A and B twice; without stopNodeIndices the A,B,C stops are expected to
        // be refused.
        await rejects(new{pattern,linkIds=new[]{"AB","BA","AB","BC"}},"candidate");
        // Indices 0,3,4 put A at node 0, B at node 3 and C at node 4. The first segment therefore
        // spans nodes 0–3, giving 4 coordinates, and the four 100 m links give 400.
        var loop=await call("transit_design_road_path",new{pattern,linkIds=new[]{"AB","BA","AB","BC"},stopNodeIndices=new[]{0,3,4}});
        var loopPattern=JsonSerializer.Deserialize<TransitDesignPattern>(loop.GetProperty("pattern"),TransitDesignModel.Options)!;
        Check(loopPattern.Drawing.Segments[0].GetProperty("geometry").GetProperty("coordinates").GetArrayLength()==4,"Loop must not be shortened between repeated nodes");
        Check(loop.GetProperty("lengthMeters").GetDouble()==400,"Repeated-link distance counted per traversal");
        // Five stops at node indices 0–4 yield four segments, one per consecutive pair.
        var ordered=await call("transit_design_road_path",new{pattern=pattern with{StopIds=new[]{"A","B","A","B","C"}},linkIds=new[]{"AB","BA","AB","BC"},stopNodeIndices=new[]{0,1,2,3,4}});
        Check(ordered.GetProperty("pattern").GetProperty("stopIds").GetArrayLength()==5 && ordered.GetProperty("pattern").GetProperty("drawing").GetProperty("segments").GetArrayLength()==4,"Repeated physical stops retain every ordered service call");
        var savedLoop=await call("transit_design_save",new{plan=plan with{Patterns=new[]{loopPattern}}});
        var version=savedLoop.GetProperty("document");
        var reread=await call("transit_design_load",new{versionId=version.GetProperty("versionId").GetString()!});
        // Byte-identical raw JSON shows that saving and reloading changed nothing in the stored
        // version.
        Check(version.GetRawText()==reread.GetProperty("document").GetRawText(),"Network geometry/provenance immutable reload");
        Check((await BrasaRixProjectStore.LoadAsync(project.ProjectDirectory)).Model.GetRawText()==before.Model.GetRawText(),"Source network unchanged");
        // A second project from the same model, plus a fixture file holding its path and the base
        // plan.
        var uiProject=await BrasaRixProjectStore.CreateAsync(Path.Combine(root,"road-ui-project"),"road-design-ui","Network drawing acceptance",model);
        var uiFixture=Path.Combine(root,"road-fixture.json");
        await File.WriteAllTextAsync(uiFixture,TransitDesignModel.Json(new{projectPath=uiProject.ProjectDirectory,plan}).GetRawText(),System.Threading.CancellationToken.None);
        var changed=JsonNode.Parse(before.Model.GetRawText())!;
        // Changing the first link's length from 100 to 101 and saving moves the project past the
        // revision that call still sends.
        changed["links"]![0]!["properties"]!["leng"]=101;
        await BrasaRixProjectStore.SaveModelAsync(project.ProjectDirectory,JsonSerializer.SerializeToElement(changed),project.Revision);
        await rejects(new{pattern,linkIds=new[]{"AB","BC"}},"project changed");
        // Only InvalidOperationException mentioning "project changed" is caught, so an accepted
        // request lets the "Stale road viewport accepted" exception escape.
        try{await call("transit_design_road_view",new{bounds=new{west=0,south=0,east=1,north=1}});throw new Exception("Stale road viewport accepted");}catch(InvalidOperationException exception) when(exception.Message.Contains("project changed")){}
        Console.WriteLine("Directed network drawing: search, geometry, stop occurrences, loops, rejection, provenance, persistence and source/revision checks passed.");
    }
    /// <summary>
    /// Failures surface as InvalidOperationException carrying the check's description.
    /// </summary>
    private static void Check(bool condition,string message) { if(!condition) throw new InvalidOperationException(message); }
}

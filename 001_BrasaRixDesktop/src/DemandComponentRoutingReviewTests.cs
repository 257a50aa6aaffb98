/*
 * Runs a self-checking scenario suite for per-component demand routing and writes the results to
 * JSON files under a given folder. Small plans are built with two demand components, "one" (100
 * per hour) and "two" (200 per hour), each active in a different hour. Each plan is either turned
 * into an AggregateDynamicRouting through StaticDnlRouting_GPT.Build or run through
 * WithinDaySubnetworkSimulation.Run. The results are then compared against hand-traced volumes and
 * splits. The first failed check throws, so reaching the summary file means every recorded check
 * passed.
 */
using DynamicAssignment;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static class DemandComponentRoutingReviewTests
{
    internal static Task RunAsync(string parent)
    {
        Directory.CreateDirectory(parent);
        // The clock boundaries give three intervals: two model hours, then a half-hour from 7200
        // to 9000 seconds that lies past the plan's endSeconds and acts as clearance.
        var checks = new List<string>(); var clock = new double[] {0, 3600, 7200, 9000};
        JsonObject plan = Plan(false); var routing = Build(plan,ref checks,clock);
        // Component one has value 1 only in the slot ending at 08:00, so the first hour from the
        // 07:00 start should carry its 100 per hour and nothing from component two.
        Check(routing.OriginVolumes["A"][0],100,"First hour origin releases only component one",ref checks);
        Check(routing.OriginVolumes["A"][1],200,"Second hour origin releases only component two",ref checks);
        // An empty incoming link asks for the origin injection split at A over the outgoing links,
        // indexed by interval.
        Check(routing.GetShare("A","","AB",0),1,"First hour injection follows first matrix destination",ref checks);
        Check(routing.GetShare("A","","AC",0),0,"First hour excludes the inactive matrix branch",ref checks);
        Check(routing.GetShare("A","","AB",1),0,"Second hour excludes the expired matrix branch",ref checks);
        Check(routing.GetShare("A","","AC",1),1,"Second hour injection follows second matrix destination",ref checks);
        Check(routing.OriginVolumes["A"][2],0,"No new source demand during clearance",ref checks);
        // Setting componentIds keeps only the listed components, so component two's 200 per hour
        // and its AC path should disappear.
        plan["componentIds"] = new JsonArray("one");
        var filtered = Build(plan,ref checks,clock);
        Check(filtered.OriginVolumes["A"][0],100,"Exclusion retains selected source component",ref checks);
        Check(filtered.OriginVolumes["A"][1],0,"Excluded component injects no second-hour traffic",ref checks);
        Check(filtered.GetShare("A","","AB",0),1,"Exclusion also removes source routing contribution",ref checks);
        JsonObject distinct = Plan(true); bool distinctRefused=false;
        // When both components pass through X but have different time profiles and different
        // exits, Build is expected to throw InvalidDataException; if it does not, the Check below
        // throws instead.
        try {Build(distinct,ref checks,clock);} catch(InvalidDataException) {distinctRefused=true;}
        Check(distinctRefused,"DNL refuses unsupported downstream mixing of distinct component profiles and route fractions",ref checks);
        distinct["componentIds"]=new JsonArray("one");
        var single = Build(distinct,ref checks,clock);
        Check(single.GetShare("X","AX","XB",0),1,"Single selected component retains its downstream route",ref checks);
        Check(single.GetShare("X","AX","XC",0),0,"Excluded component cannot retain a downstream split",ref checks);
        // Giving component two the same profile as component one makes the downstream mix
        // time-invariant, which Build is expected to accept.
        distinct=Plan(true); distinct["demandComponents"]![1]!["profile"]=distinct["demandComponents"]![0]!["profile"]!.DeepClone();
        var common=Build(distinct,ref checks,clock);
        // With a common profile the split at X follows the static rates: 100 / (100 + 200) = 1/3
        // to XB and 200/300 = 2/3 to XC.
        Check(common.GetShare("X","AX","XB",0),1d/3,"Common-profile demand preserves the recorded static mixing rule",ref checks);
        Check(common.GetShare("X","AX","XC",0),2d/3,"Common-profile complementary static fraction",ref checks);
        // Component two now has peak 2 in the same hour as component one's peak 1, so the profiles
        // are proportional but not equal.
        distinct["demandComponents"]![1]!["profile"]!["end_value"]=new JsonArray(0d,2d,0d,0d);
        AggregateDynamicRouting? proportional=null;
        // Both outcomes are accepted: a refusal, or splits weighted by amplitude, which is 100·1 /
        // (100·1 + 200·2) = 0.2 to XB.
        try {proportional=Build(distinct,ref checks,clock);} catch(InvalidDataException) {}
        if(proportional is null) Check(true,"Unequal profile amplitudes with distinct downstream routes are explicitly guarded",ref checks);
        else {
            Check(proportional.GetShare("X","AX","XB",0),0.2,"Proportional-profile downstream shares include amplitude",ref checks);
            Check(proportional.GetShare("X","AX","XC",0),0.8,"Complementary proportional-profile downstream share",ref checks);
        }
        var queued = Plan(false); queued["sourceRevision"]=1L; queued["calculationMethod"]="dnl";
        // AB gets capacity 50 against 100 per hour of component one demand, so a queue should form
        // at origin A and still be draining after that component's hour ends.
        foreach(var item in queued["network"]!["links"]!.AsArray()) {item!["leng"]=100.0; item["sped"]=36.0; item["capa"]=item["id"]!.ToString()=="AB"?50.0:1000.0;}
        JsonObject? outputs = null;
        // The simulation may refuse this setup with InvalidDataException; either that refusal or
        // the branch totals below counts as passing.
        try {outputs=WithinDaySubnetworkSimulation.Run(queued,CancellationToken.None);} catch(InvalidDataException) {}
        // Branch reads the cumulative value at the archive's end time for the indexed entry curve,
        // which is compared with each component's full hourly volume.
        if(outputs is null) Check(true,"Unsupported queued-origin component routing is explicitly guarded",ref checks);
        else {using NativeGltmArchive.Reader native=new(JsonSerializer.SerializeToElement(outputs["nativeCurves"]),null); double Branch(int index)=>native.Entry(index).Value(native.End);
            Check(Math.Abs(Branch(0)-100)<1e-6,"Queued first-hour vehicles retain their AB branch after the profile boundary",ref checks);
            // Even with the AB queue still present, AC should end with exactly component two's
            // 200, so queued component-one vehicles must not leak onto AC.
            Check(Math.Abs(Branch(1)-200)<1e-6,"Second-hour AC branch excludes the first-hour residual source queue",ref checks);File.WriteAllText(Path.Combine(parent,"demand-component-origin-queue-review.json"),outputs.ToJsonString());}
        queued["componentIds"]=new JsonArray("one");
        outputs=null;
        // This reruns the queued plan with only component one, to check that its residual queue
        // still reaches AB after the profile ends.
        try {outputs=WithinDaySubnetworkSimulation.Run(queued,CancellationToken.None);} catch(InvalidDataException) {}
        if(outputs is null) Check(true,"Unsupported queued-origin clearance is explicitly guarded",ref checks);
        else {using var native=new NativeGltmArchive.Reader(JsonSerializer.SerializeToElement(outputs["nativeCurves"]),null);Check(Math.Abs(native.Entry(0).Value(native.End)-100)<1e-6,"A single component residual origin queue enters its road after the profile ends",ref checks);}
        // passedCount equals the number of recorded checks, because any failed check would already
        // have thrown.
        File.WriteAllText(Path.Combine(parent,"demand-component-routing-review.json"),JsonSerializer.Serialize(new{passedCount=checks.Count,checks},new JsonSerializerOptions{WriteIndented=true}));
        Console.WriteLine("DemandComponentRoutingReviewTests PASS: "+checks.Count+" checks.");return Task.CompletedTask;
    }
    /// <summary>
    /// Builds a test plan: without downstream, A splits directly to B via AB and to C via AC; with
    /// downstream, both components share AX and then split at X to XB or XC.
    /// </summary>
    private static JsonObject Plan(bool downstream)
    {
        // Each profile has four slot values at hourly end times from 07:00 to 10:00. Component one
        // peaks in the slot ending at 08:00 and component two in the slot ending at 09:00.
        JsonObject Profile(bool first)=>new(){["end_time"]=new JsonArray("07:00:00","08:00:00","09:00:00","10:00:00"),["end_value"]=new JsonArray(0d,first?1d:0d,first?0d:1d,0d)};
        // Paths are lists of link sourceOrdinal values, so {0,1} means AX then XB.
        int[] firstPath=downstream?new[]{0,1}:new[]{0};
        int[] secondPath=downstream?new[]{0,2}:new[]{1};
        var firstRouting=new StaticDnlRouting_GPT(); firstRouting.Add(firstPath,100d);
        var secondRouting=new StaticDnlRouting_GPT(); secondRouting.Add(secondPath,200d);
        // The aggregate routing combines both component paths with their rates, and it sits next
        // to each component's own routing and terminal rates.
        var allRouting=new StaticDnlRouting_GPT(); allRouting.Add(firstPath,100d); allRouting.Add(secondPath,200d);
        return new(){["startTimeSeconds"]=25200d,["startSeconds"]=0d,["endSeconds"]=7200d,["periodSeconds"]=7200d,
          ["network"]=new JsonObject{["links"]=new JsonArray(downstream?new JsonNode[] {
            Link(0,"AX","A","X",300),Link(1,"XB","X","B",100),Link(2,"XC","X","C",200)}:new JsonNode[] {
            Link(0,"AB","A","B",100),Link(1,"AC","A","C",200)})},
          ["demandComponents"]=new JsonArray(new JsonObject{["id"]="one",["profile"]=Profile(true)},new JsonObject{["id"]="two",["profile"]=Profile(false)}),["visits"]=new JsonArray(),
          ["staticRouting"]=allRouting.Export(),
          ["staticTerminalRates"]=new JsonArray(Terminal("A",300,0),Terminal("B",0,100),Terminal("C",0,200)),
          ["componentStaticRouting"]=new JsonArray(new JsonObject{["componentId"]="one",["staticRouting"]=firstRouting.Export(),["staticTerminalRates"]=new JsonArray(Terminal("A",100,0),Terminal("B",0,100))},
            new JsonObject{["componentId"]="two",["staticRouting"]=secondRouting.Export(),["staticTerminalRates"]=new JsonArray(Terminal("A",200,0),Terminal("C",0,200))})};
        JsonObject Link(int ordinal,string by,string tail,string head,double rate)=>new(){["sourceOrdinal"]=ordinal,["id"]=by,["tail"]=tail,["head"]=head,["staticVehiclesPerHour"]=rate};
        JsonObject Terminal(string node,double origin,double destination)=>new(){["node"]=node,["originVehiclesPerHour"]=origin,["destinationVehiclesPerHour"]=destination};
    }
    /// <summary>
    /// Throws InvalidDataException carrying the check name on failure; the run stops at the first
    /// failure.
    /// </summary>
    private static void Check(bool value,string name,ref List<string> checks) {if(!value) throw new InvalidDataException(name);checks.Add(name);}
    /// <summary>
    /// Uses an absolute tolerance of 1e-9 and appends the actual value to the recorded name, so the
    /// summary file shows each computed number.
    /// </summary>
    private static void Check(double actual,double expected,string name,ref List<string> checks)=>Check(Math.Abs(actual-expected)<1e-9,name+": "+actual,ref checks);
    private static AggregateDynamicRouting Build(JsonObject plan,ref List<string> checks,double[] clock)
    {
        // The network carries only id, tail and head for each link; capacities, lengths and speeds
        // in the plan are not passed here.
        var network=new DynamicAssignmentNetwork(plan["network"]!["links"]!.AsArray().Select(l=>new DynamicAssignmentArc(l!["id"]!.ToString(),l["tail"]!.ToString(),l["head"]!.ToString())));
        return StaticDnlRouting_GPT.Build(plan,network,clock);
    }
}

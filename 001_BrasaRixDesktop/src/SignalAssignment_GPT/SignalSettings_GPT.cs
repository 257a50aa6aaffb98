/*
 * Holds the signal-supply settings shared with the cost kernel and checks a whole plan before use.
 * Model_GPT and Green_GPT resolve a junction's delay model and an approach's summed green the same
 * way for validation and for SignalCostKernel_GPT. Validate_GPT walks every intersection in turn:
 * its timing, stages, approaches, lane groups and conflicts. It throws ArgumentException with a
 * message at the first rule broken and returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SignalAssignment_GPT;

public static class SignalSettings_GPT
{
    public const string Version_GPT="2026-10-08.3";
    /// <summary>
    /// The kernel maps these names to codes by string comparison, and bpr_hcm is the one that adds
    /// flow-dependent running time.
    /// </summary>
    public static readonly string[] Models_GPT = { "webster", "hcm", "akcelik", "bpr_hcm" };
    /// <summary>
    /// Web defaults, with unknown JSON properties rejected so a misspelt field fails
    /// deserialization instead of being ignored; output is indented.
    /// </summary>
    public static readonly JsonSerializerOptions Json_GPT=new(JsonSerializerDefaults.Web){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,WriteIndented=true};
    /// <summary>
    /// A junction-level model overrides the plan default, and a null junction model falls back to
    /// it.
    /// </summary>
    public static string Model_GPT(SignalPlan_GPT plan,SignalJunction_GPT junction)=>junction.Model??plan.DefaultModel;
    /// <summary>
    /// Sums GreenSeconds of every stage whose Id appears in the approach's StageIds under ordinal
    /// comparison; an empty list gives zero.
    /// </summary>
    public static double Green_GPT(SignalJunction_GPT junction,SignalApproach_GPT approach)=>junction.Stages.Where(s=>approach.StageIds.Contains(s.Id,StringComparer.Ordinal)).Sum(s=>s.GreenSeconds);
    internal static void Ensure(bool value,string message){if(!value)throw new ArgumentException(message);}
    /// <summary>
    /// Bounds are inclusive, and NaN or infinite values fail through the IsFinite check.
    /// </summary>
    internal static bool InRange(double value,double min,double max)=>double.IsFinite(value)&&value>=min&&value<=max;
    public static void Validate_GPT(SignalPlan_GPT plan)
    {
        Ensure(plan.Version is 1 or 2 && Models_GPT.Contains(plan.DefaultModel),"Unknown signal supply version or default model.");
        Ensure(plan.Intersections!=null&&plan.Intersections.Length<=100000,"Invalid intersections.");
        // Both sets span the whole plan, so node IDs and link ordinals must be unique across all
        // intersections, not only within one.
        var ids=new HashSet<string>(StringComparer.Ordinal);var links=new HashSet<int>();
        foreach(var junction in plan.Intersections)
        {
            Ensure(junction!=null,"Null intersection.");
            Ensure(!string.IsNullOrWhiteSpace(junction.NodeId)&&ids.Add(junction.NodeId),"Intersection node IDs must be present and unique.");
            Ensure(Models_GPT.Contains(Model_GPT(plan,junction)),"Unknown model at "+junction.NodeId+".");
            // Lost time may be at most one second less than the cycle; for example, a 90 s cycle
            // allows 0 to 89 s lost.
            Ensure(InRange(junction.CycleSeconds,10,600)&&InRange(junction.LostSeconds,0,junction.CycleSeconds-1),"Invalid cycle/lost seconds.");
            Ensure(InRange(junction.PeriodHours,1.0/60.0,24),"Queue analysis period must be 1 minute to 24 hours.");
            Ensure(InRange(junction.ProgressionFactor,.01,10)&&InRange(junction.IncrementalFactor,.01,2)&&InRange(junction.FilteringFactor,.01,1),"Invalid fixed HCM factors.");
            Ensure(InRange(junction.AkcelikJ,.001,10)&&InRange(junction.WebsterThreshold,.5,.99),"Invalid Akcelik J or Webster continuation threshold.");
            Ensure(junction.Stages is {Length:>0 and <=32}&&junction.Approaches is {Length:>0 and <=128},"Add stages and controlled approaches.");
            var stages=new HashSet<string>(StringComparer.Ordinal);
            foreach(var s in junction.Stages)Ensure(s!=null&&!string.IsNullOrWhiteSpace(s.Id)&&stages.Add(s.Id)&&InRange(s.GreenSeconds,.1,junction.CycleSeconds),"Invalid/duplicate stage or effective green.");
            // Example: a 90 s cycle with 10 s lost allows at most 80 s of summed green; the 1e-8
            // slack absorbs rounding in the sum.
            Ensure(junction.Stages.Sum(s=>s.GreenSeconds)<=junction.CycleSeconds-junction.LostSeconds+1e-8,"Stage greens exceed the available cycle after lost time.");
            // An offset is allowed only in version 2 and must satisfy 0 ≤ offset < cycle; InRange
            // alone would also admit an offset equal to the cycle.
            Ensure(!junction.OffsetSeconds.HasValue||(plan.Version==2&&InRange(junction.OffsetSeconds.Value,0,junction.CycleSeconds)&&junction.OffsetSeconds.Value<junction.CycleSeconds),"Dynamic cycle offset must lie in [0, cycle).");
            if(junction.Stages.Any(s=>s.StartSeconds.HasValue))
            {
                // Starts are all-or-nothing: once any stage has one, every stage needs one.
                Ensure(plan.Version==2&&junction.Stages.All(s=>s.StartSeconds.HasValue),"Explicit phase starts require version 2 and a start for every stage.");
                double previousEnd=0;
                // Sorted by start, each window must begin at or after the previous one ends and
                // finish within the cycle; a stage at 0 with 30 s green sets previousEnd to 30, so
                // a next start of 25 fails.
                foreach(var stage in junction.Stages.OrderBy(s=>s.StartSeconds))
                {
                    Ensure(InRange(stage.StartSeconds!.Value,previousEnd,junction.CycleSeconds-stage.GreenSeconds),"Effective green windows overlap or exceed the cycle.");
                    previousEnd=stage.StartSeconds.Value+stage.GreenSeconds;
                }
            }
            foreach(var approach in junction.Approaches)
            {
                Ensure(approach!=null&&approach.LinkOrdinal>=0&&links.Add(approach.LinkOrdinal)&&!string.IsNullOrWhiteSpace(approach.LinkId),"Controlled link IDs/ordinals must be present and unique.");
                Ensure(InRange(approach.SaturationFlow,1,100000),"Saturation flow is total vehicles/hour of green for the approach.");
                if(approach.LaneGroups!=null)
                {
                    Ensure(plan.Version==2,"Lane groups require signal plan version 2.");
                    // The {Length:0} pattern also fails on a null StageIds, so lane-group
                    // approaches need an explicitly empty array.
                    Ensure(approach.StageIds is {Length:0},"Lane-group approaches must not also specify aggregate stages.");
                    Ensure(approach.LaneGroups.Length is>0 and<=64,"Add 1-64 lane groups.");
                    var groupIds=new HashSet<string>(StringComparer.Ordinal);var physicalLanes=new HashSet<int>();
                    foreach(var g in approach.LaneGroups)
                    {
                        Ensure(g!=null&&!string.IsNullOrWhiteSpace(g.Id)&&groupIds.Add(g.Id),"Lane group IDs must be unique per approach.");
                        Ensure(g.Control=="protected","Only protected movements with fixed saturation are supported; permissive interactions require another model.");
                        // physicalLanes is per approach, and Add returns false on a repeat, so a
                        // lane listed in two groups, or twice in one, fails.
                        Ensure(g.LaneIds is {Length:>0 and<=64}&&g.LaneIds.All(l=>l>=1&&l<=64&&physicalLanes.Add(l)),"Physical lane IDs must be positive and must not belong to multiple groups.");
                        Ensure(InRange(g.SaturationFlow,1,100000),"Invalid total lane-group saturation flow.");
                        Ensure(g.StageIds is {Length:>0}&&g.StageIds.Distinct(StringComparer.Ordinal).Count()==g.StageIds.Length&&g.StageIds.All(stages.Contains),"Unknown or duplicate lane-group stages.");
                        var effectiveGreen=junction.Stages.Where(s=>g.StageIds.Contains(s.Id)).Sum(s=>s.GreenSeconds);
                        // Each group's own green, from its stages, must leave part of the cycle
                        // red and be nonzero, the same bounds as an aggregate approach.
                        Ensure(effectiveGreen>0&&effectiveGreen<junction.CycleSeconds,"Lane group needs effective green strictly between zero and cycle.");
                        Ensure(g.Movements is {Length:>0 and<=128}&&g.Movements.All(m=>m!=null&&m.LinkOrdinal>=0&&!string.IsNullOrWhiteSpace(m.LinkId))&&g.Movements.Select(m=>m.LinkOrdinal).Distinct().Count()==g.Movements.Length,"Lane group needs distinct outgoing road identities.");
                    }
                }
                else
                {
                    Ensure(approach.StageIds is {Length:>0}&&approach.StageIds.Distinct(StringComparer.Ordinal).Count()==approach.StageIds.Length&&approach.StageIds.All(stages.Contains),"Approach stages must be known, distinct and nonempty.");
                    var g=Green_GPT(junction,approach);Ensure(g>0&&g<junction.CycleSeconds,"A controlled approach requires effective green strictly between zero and cycle length.");
                }
            }
            // Any approach with lane groups requires ConflictReviewConfirmed to be true; null
            // counts as unconfirmed.
            Ensure(!junction.Approaches.Any(a=>a.LaneGroups!=null)||(junction.ConflictReviewConfirmed??false),"Confirm review of lane allocation, protected movements and conflict compatibility.");
            Ensure(plan.Version==2||(junction.LaneGroupConflicts==null&&!junction.ConflictReviewConfirmed.HasValue),"Lane conflict fields require version 2.");
            // Groups are keyed by approach link ordinal and group Id; both are unique from the
            // checks above, so building the dictionary meets no duplicate keys.
            var groups=junction.Approaches.SelectMany(a=>(a.LaneGroups??[]).Select(g=>(Key:(a.LinkOrdinal,g.Id),g))).ToDictionary(x=>x.Key,x=>x.g);
            var conflicts=new HashSet<string>(StringComparer.Ordinal);
            foreach(var conflict in junction.LaneGroupConflicts??[])
            {
                Ensure(conflict!=null&&groups.ContainsKey((conflict.FromLinkOrdinal,conflict.FromGroupId))&&groups.ContainsKey((conflict.ToLinkOrdinal,conflict.ToGroupId)),"Conflict references an unknown lane group.");
                var a=(conflict.FromLinkOrdinal,conflict.FromGroupId);var b=(conflict.ToLinkOrdinal,conflict.ToGroupId);
                Ensure(a!=b,"A group cannot conflict with itself.");
                // Orders the pair's string forms ordinally, so A→B and B→A give the same key and
                // count as duplicates.
                string key=string.CompareOrdinal(a.ToString(),b.ToString())<0?a+"|"+b:b+"|"+a;
                Ensure(conflicts.Add(key),"Duplicate lane-group conflict.");
                // Two conflicting protected groups may not run in any common stage.
                Ensure(!groups[a].StageIds.Intersect(groups[b].StageIds,StringComparer.Ordinal).Any(),"Conflicting protected lane groups cannot share a stage.");
            }
        }
    }
}

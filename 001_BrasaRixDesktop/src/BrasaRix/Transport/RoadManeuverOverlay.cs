/*
 * Derives each road's start and end heading from GeoJSON line geometry and uses them to put a time
 * cost on turns at junctions. Read falls back to a straight segment between the given endpoints,
 * then FromPoints computes both bearings. Compose groups roads by the node they end and start at,
 * measures the signed angle from each entering road to each leaving road, and records a
 * ManeuverCost wherever the policy charges positive seconds. Costed triples join the expanded turn
 * rules with their source delay.
 */
using System.Text.Json;

namespace BrasaRix.Transport;
internal sealed record ManeuverRoad(int SourceOrdinal, string From, string To, double StartBearing, double EndBearing)
{
    internal static ManeuverRoad Read(int ordinal, string from, string to, JsonElement feature,
        (double X,double Y) fromPoint, (double X,double Y) toPoint)
    {
        var points=new List<ManeuverPoint>();
        // Only a LineString geometry is read; any other or missing geometry becomes the two-point
        // straight line in the else branch.
        if(feature.TryGetProperty("geometry",out var geometry)&&geometry.ValueKind==JsonValueKind.Object&&
            geometry.TryGetProperty("type",out var type)&&type.GetString()=="LineString"&&
            geometry.TryGetProperty("coordinates",out var coords)&&coords.ValueKind==JsonValueKind.Array)
        {
            // One bad coordinate rejects the whole road rather than being skipped; each coordinate
            // is a longitude, latitude pair limited to ±180 and ±90.
            foreach(var coordinate in coords.EnumerateArray())if(coordinate.ValueKind!=JsonValueKind.Array||coordinate.GetArrayLength()<2
                ||!coordinate[0].TryGetDouble(out var x)||!coordinate[1].TryGetDouble(out var y)||!double.IsFinite(x+y)||Math.Abs(x)>180||Math.Abs(y)>90)
                throw new InvalidDataException("Invalid road geometry for maneuver classification.");
            else points.Add(new(x,y));
        }
        else {points.Add(new(fromPoint.X,fromPoint.Y));points.Add(new(toPoint.X,toPoint.Y));}
        return FromPoints(ordinal,from,to,points);
    }

    internal static ManeuverRoad FromPoints(int ordinal, string from, string to, IReadOnlyList<ManeuverPoint> points)
    {
        if(points.Count<2)throw new InvalidDataException("A road needs two geometry coordinates for maneuver classification.");
        if(points.Any(p=>!double.IsFinite(p.Lon)||!double.IsFinite(p.Lat)||Math.Abs(p.Lon)>180||Math.Abs(p.Lat)>90))
            throw new InvalidDataException("Invalid road coordinates for maneuver classification.");
        var first=points[0];var last=points[^1];
        // Skips vertices within 1e-12 degrees of an endpoint so repeated points cannot yield a
        // zero-length bearing; for points A, A, B the start bearing runs from A toward B.
        int begin=1;while(begin<points.Count&&Same(first,points[begin]))begin++;
        int final=points.Count-2;while(final>=0&&Same(last,points[final]))final--;
        if(begin>=points.Count||final<0)throw new InvalidDataException("A zero-length road has no maneuver direction.");
        return new(ordinal,from,to,Bearing(first,points[begin],first.Lat),Bearing(points[final],last,last.Lat));
    }
    private static bool Same(ManeuverPoint a,ManeuverPoint b)=>Math.Abs(a.Lon-b.Lon)<1e-12&&Math.Abs(a.Lat-b.Lat)<1e-12;
    /// <summary>
    /// Gives degrees clockwise from north in (-180, 180]; the longitude difference is scaled by
    /// cos(latitude) so east-west spacing is comparable to north-south spacing at that junction.
    /// </summary>
    private static double Bearing(ManeuverPoint a, ManeuverPoint b, double junctionLatitude)
        => Math.Atan2((b.Lon - a.Lon) * Math.Cos(junctionLatitude * Math.PI / 180), b.Lat - a.Lat) * 180 / Math.PI;
}
internal sealed record ManeuverCost(string From, string Via, string To, string Direction,
    double Angle, double AuthoredSeconds, double ManeuverSeconds, int IncomingOrdinal, int OutgoingOrdinal);
internal sealed record RoadManeuverOverlay(RoadManeuverPolicy Policy, RoadTurnRule[] ExpansionTurns,
    ManeuverCost[] Components, RoadTurnRule[] SourceRules)
{
    internal static RoadManeuverOverlay Compose(RoadManeuverPolicy policy, IReadOnlyList<ManeuverRoad> roads, IReadOnlyList<RoadTurnRule> sourceRules)
    {
        sourceRules=new RoadTurnRules(sourceRules).ProjectOnto(roads.Select(road=>(road.From,road.To)));
        var rules=new RoadTurnRules(sourceRules);
        if(!policy.Enabled)return new(policy,sourceRules.ToArray(),[],sourceRules.ToArray());
        var incoming=roads.GroupBy(r=>r.To).ToDictionary(g=>g.Key,g=>g.ToArray(),StringComparer.Ordinal);
        var outgoing=roads.GroupBy(r=>r.From).ToDictionary(g=>g.Key,g=>g.ToArray(),StringComparer.Ordinal);
        var map=rules.Expand(roads.Select(r=>(r.From,r.To))).ToDictionary(r=>(r.From,r.Via,r.To));
        var components=new List<ManeuverCost>();
        foreach(var(via,enteringRoads) in incoming)
        {
            if(!outgoing.TryGetValue(via,out var leavingRoads))continue;
            // A node touching only two distinct neighbouring nodes is a pass-through rather than a
            // junction, so none of its road pairs get a maneuver cost.
            if(enteringRoads.Select(r=>r.From).Concat(leavingRoads.Select(r=>r.To)).Distinct(StringComparer.Ordinal).Count()<=2)continue;
            foreach(var input in enteringRoads)foreach(var output in leavingRoads)
            {
                var sourceDelay=rules.Delay(input.From,via,output.To);
                // A negative delay from the source rules drops this pair, so it gets no cost and
                // no added rule.
                if(sourceDelay<0)continue;
                // Normalises to [-180, 180): arriving northbound (0) and leaving eastbound (90)
                // gives (90+540)%360-180 = 90, a right turn; the +540 keeps the % operand
                // positive.
                double turn=((output.StartBearing-input.EndBearing+540)%360)-180;
                double seconds=policy.Seconds(turn);
                var identity=(input.From,via,output.To);
                if(seconds<=0)continue;
                string direction=Math.Abs(turn)>=160?"uturn":turn>0?"right":"left";
                components.Add(new(input.From,via,output.To,direction,turn,sourceDelay,seconds,input.SourceOrdinal,output.SourceOrdinal));
                // TryAdd keeps any expanded rule already present for this triple instead of
                // overwriting it.
                map.TryAdd(identity,new(input.From,via,output.To,sourceDelay));
            }
        }
        // With no costed turns the projected source rules stand as the expansion turns unchanged.
        return new(policy,components.Count==0?sourceRules.ToArray():map.Values.ToArray(),components.ToArray(),sourceRules.ToArray());
    }
    internal RoadTurnRule[] PermissionTurns()=>ExpansionTurns;
}

/*
 * Tests whether a point lies within 300 m of any polygon ring edge, using a flat metre projection
 * at one reference latitude and a grid of 300 m cells. Highway ways whose nodes all fall in a
 * supplied near set are collected. A later search returns those joined to anchor nodes through
 * chains of shared nodes. All ways go through ObserveExterior before ConnectedTo; the search does
 * not clear the collected ways.
 */
namespace BrasaRix.Desktop;

/// <summary>Keeps national-border seeds local while allowing contiguity beyond them.</summary>
internal sealed class RoadBoundaryFringe
{
    internal const int Metres=300;
    private const double LatScale=111_195;
    private readonly double lonScale;
    private readonly record struct Edge(double X,double Y,double Dx,double Dy);
    private readonly Dictionary<(int,int),List<Edge>> cells=new();
    private readonly List<(long,IReadOnlyDictionary<string,string>,long[])> candidates=new();

    internal RoadBoundaryFringe(IEnumerable<(double X,double Y)[]> rings,double latitude)
    {
        // A degree of longitude shrinks with the cosine of the latitude: at 60° it spans 111,195 ×
        // 0.5 = 55,597.5 m.
        lonScale=LatScale*Math.Cos(latitude*Math.PI/180);
        foreach(var ring in rings)
            for(int v=0;v<ring.Length;++v)
            {
                var a=ring[v];
                var b=ring[(v+1)%ring.Length];
                double x=a.X*lonScale,y=a.Y*LatScale;
                double tx=b.X*lonScale-x,ty=b.Y*LatScale-y;
                var edge=new Edge(x,y,tx,ty);
                // Each piece is at most 300 m, one cell, long on each axis; for example, a 1,000 m
                // edge gives ceil(1000/300) = 4 pieces. Because each piece registers its cell
                // range widened by one cell on every side, any point within 300 m of the edge
                // lands in a cell that lists it.
                int pieces=Math.Max(1,(int)Math.Ceiling(Math.Max(Math.Abs(tx),Math.Abs(ty))/Metres));
                for(int p=0;p<pieces;++p)
                {
                    double sx=x+tx*p/pieces,sy=y+ty*p/pieces,ex=x+tx*(p+1)/pieces,ey=y+ty*(p+1)/pieces;
                    for(int cx=Cell(Math.Min(sx,ex))-1;cx<=Cell(Math.Max(sx,ex))+1;++cx)
                        for(int cy=Cell(Math.Min(sy,ey))-1;cy<=Cell(Math.Max(sy,ey))+1;++cy)
                        {
                            if(!cells.TryGetValue((cx,cy),out var list))cells.Add((cx,cy),list=new());
                            // Adjacent pieces of one edge cover overlapping cells, so the last
                            // entry is compared by record value to avoid storing the same edge
                            // twice in a row.
                            if(list.Count==0||list[^1]!=edge)list.Add(edge);
                        }
                }
            }
    }

    /// <summary>
    /// Floor keeps negative coordinates in the right cell: -1 m maps to cell -1, not 0.
    /// </summary>
    private static int Cell(double metres)=>(int)Math.Floor(metres/Metres);
    internal bool Near(double lon,double lat)
    {
        double x=lon*lonScale,y=lat*LatScale;
        if(!cells.TryGetValue((Cell(x),Cell(y)),out var list))return false;
        foreach(var e in list)
        {
            double px=x-e.X,py=y-e.Y;
            double squared=e.Dx*e.Dx+e.Dy*e.Dy;
            // t is the projection onto the segment, clamped to its ends. A zero-length edge from
            // repeated vertices measures to its start point. Example: edge (0,0)→(1000,0), point
            // (500,200): t = 0.5, residual 200 m, and 40,000 ≤ 90,000 gives true.
            double t=squared==0?0:Math.Clamp((px*e.Dx+py*e.Dy)/squared,0,1);
            px-=t*e.Dx;py-=t*e.Dy;
            if(px*px+py*py<=Metres*Metres)return true;
        }
        return false;
    }

    internal bool Contains((double Longitude,double Latitude) point)=>Near(point.Longitude,point.Latitude);

    internal void ObserveExterior(OsmPbfWay way,long[] refs,HashSet<long> near)
    {
        if(refs.Length<2||!way.Tags.ContainsKey("highway")||way.Tags.GetValueOrDefault("area")=="yes")return;
        // Testing the first node is a cheap rejection before checking every node.
        if(near.Contains(refs[0])&&refs.All(near.Contains))candidates.Add((way.Id,way.Tags,refs));
    }

    internal List<(long Id,IReadOnlyDictionary<string,string> Tags,long[] Refs)> ConnectedTo(HashSet<long> anchors)
    {
        var waiting=new Dictionary<long,List<int>>();
        var reached=new bool[candidates.Count];
        var queue=new Queue<int>();
        for(int c=0;c<candidates.Count;++c)
        {
            foreach(long node in candidates[c].Item3)
            {
                if(!waiting.TryGetValue(node,out var list))waiting.Add(node,list=new());
                list.Add(c);
                // Seeds are candidates touching an anchor node; reached stops a way with several
                // anchor nodes from being queued twice.
                if(!reached[c]&&anchors.Contains(node)){reached[c]=true;queue.Enqueue(c);}
            }
        }
        while(queue.TryDequeue(out int used))
            foreach(long node in candidates[used].Item3)
                if(waiting.Remove(node,out var list))foreach(int c in list)if(!reached[c]){reached[c]=true;queue.Enqueue(c);}
        return candidates.Where((_,i)=>reached[i]).ToList();
    }
}

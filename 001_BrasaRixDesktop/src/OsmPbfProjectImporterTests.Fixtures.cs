using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// The hand-written PBF fixtures that OsmPbfProjectImporterTests imports: roads, regional evidence
/// with multipolygon relations, and turn-restriction cases. Each file is one uncompressed OSMData
/// block with dense nodes, ways and relations in separate groups, granularity 100 nanodegrees.
/// </summary>
internal static partial class OsmPbfProjectImporterTests {
    private sealed record FixtureNode(long Id,double Longitude,double Latitude,Dictionary<string,string>? Tags=null);
    private sealed record FixtureWay(long Id,Dictionary<string,string> Tags,long[] Refs);
    private sealed record FixtureRelation(long Id,Dictionary<string,string> Tags,(string Type,long Ref,string Role)[] Members);

    /// <summary>
    /// Node n lies at longitude 12.3 + n/10, latitude 41.9; node 2 is a traffic signal. Way ids
    /// start at 10 and each way runs 1→2→3, or 1→2→3→2→1 with loop, which gives three segments
    /// that all touch the signal. The way carries a Unicode name with an embedded NUL, a left cycle
    /// lane, a right track, a 5% incline and maxspeed 30 (the speed the import keeps over its road
    /// type's own); extra tags are applied last and win.
    /// </summary>
    private static void WriteFixture(string path,int ways,string highway,string? oneway,bool loop=false,string? junction=null,string? onewayFoot=null,Dictionary<string,string>? extra=null) {
        var nodes=Enumerable.Range(1,3).Select(n=>new FixtureNode(n,12.3+n/10d,41.9,n==2?new() { ["highway"]="traffic_signals" }:null)).ToArray();
        var tags=new Dictionary<string,string> { ["highway"]=highway,["name"]="Karl-Straße ÀÉ\0tail",["cycleway:left"]="lane",["cycleway:right"]="track",["incline"]="5%",["maxspeed"]="30" };
        if(oneway!=null) tags["oneway"]=oneway;
        if(junction!=null) tags["junction"]=junction;
        if(onewayFoot!=null) tags["oneway:foot"]=onewayFoot;
        foreach(var (key,value) in extra??new()) tags[key]=value;
        long[] refs=loop?[1,2,3,2,1]:[1,2,3];
        WritePbf(path,nodes,Enumerable.Range(0,ways).Select(index=>new FixtureWay(10+index,new(tags),refs)).ToArray(),[]);
    }

    /// <summary>
    /// Sixteen nodes around the study box 12.4085–12.4105 × 41.7995–41.8005. Roads 10, 11 and 12 and
    /// footway 36 lie inside; rail 21 and river 22 are zoning separators. Relation 100
    /// (building=yes) has outer way 13, which leaves the box, two node members and inner way 14;
    /// relation 200 (water=lake) has outer parts 31–34 and inner way 35. Member ways carry no tags.
    /// nested adds roots 500–504 selected through child relations 510–514 (502 names the absent
    /// relation 999, 513 points back at 503, 514 uses an unknown role); shared adds relation 700,
    /// which shares outer way 13 with 100 and names the absent ways 9997 and 9998. omitted drops
    /// those ways from the file, and missingNode drops node 8, which outer way 13 still uses.
    /// </summary>
    private static void WriteRegionalEvidenceFixture(string path,bool nested,long[]? omitted,bool shared,bool missingNode) {
        (long Id,double Lon,double Lat)[] points={
            (1,12.4090,41.7998),(2,12.4095,41.7998),(3,12.4100,41.7998),(4,12.4090,41.8002),(5,12.4100,41.8002),
            (6,12.4092,41.8000),(7,12.4120,41.8000),(8,12.4120,41.8010),(9,12.4092,41.8010),
            (10,12.4093,41.8001),(11,12.4094,41.8001),(12,12.4094,41.8002),
            (13,12.4087,41.7996),(14,12.4089,41.7996),(15,12.4089,41.7997),(16,12.4088,41.7997)};
        var nodes=points.Where(point=>!(missingNode&&point.Id==8)).Select(point=>new FixtureNode(point.Id,point.Lon,point.Lat)).ToArray();
        Dictionary<string,string> None()=>new();
        var ways=new List<FixtureWay> {
            new(10,new() { ["highway"]="residential",["name"]="Via Uno" },[1,2]),new(11,new() { ["highway"]="residential",["name"]="Via Uno" },[2,3]),
            new(12,new() { ["highway"]="service" },[3,5]),new(13,None(),[6,7,8,9,6]),new(14,None(),[10,11,12,10]),
            new(21,new() { ["railway"]="rail" },[4,5]),new(22,new() { ["waterway"]="river" },[1,4]),
            new(31,None(),[13,14]),new(32,None(),[14,15]),new(33,None(),[15,16]),new(34,None(),[16,13]),new(35,None(),[13,15,16,13]),
            new(36,new() { ["highway"]="footway" },[2,4])};
        ways.RemoveAll(way=>omitted?.Contains(way.Id)==true);
        var relations=new List<FixtureRelation> {
            new(100,new() { ["type"]="multipolygon",["building"]="yes" },[("way",13,"outer"),("node",6,""),("node",7,""),("way",14,"inner")]),
            new(200,new() { ["type"]="multipolygon",["natural"]="water",["water"]="lake" },[("way",31,"outer"),("way",32,"outer"),("way",33,"outer"),("way",34,"outer"),("way",35,"inner")])};
        if(nested) {
            Dictionary<string,string> Root()=>new() { ["type"]="multipolygon",["building"]="yes" };
            Dictionary<string,string> Child()=>new() { ["type"]="multipolygon" };
            relations.AddRange([
                new(500,Root(),[("relation",510,"outer")]),new(510,Child(),[("way",10,"outer")]),
                new(501,Root(),[("relation",511,"")]),new(511,Child(),[("way",11,"outer")]),
                new(502,Root(),[("relation",999,"outer"),("relation",512,"outer")]),new(512,Child(),[("way",12,"outer")]),
                new(503,Root(),[("relation",513,"outer")]),new(513,Child(),[("relation",503,"outer"),("way",36,"outer")]),
                new(504,Root(),[("relation",514,"outer")]),new(514,Child(),[("way",21,"platform")])]);
        }
        if(shared) relations.Add(new(700,new() { ["type"]="multipolygon",["building"]="yes" },[("way",13,"outer"),("way",9997,"outer"),("way",9998,"inner")]));
        WritePbf(path,nodes,ways.ToArray(),relations.ToArray());
    }

    /// <summary>
    /// A turn case as JSON: "ways" [{id, nodes, tags}], "relations" [{id, tags, members [{type,
    /// ref, role}]}] and optionally "nodes" [{id, lon, lat, tags}]. Nodes the case does not place
    /// are put on a 0.0001° grid inside 12.398–12.402 × 41.798–41.802 by their id.
    /// </summary>
    private static void WriteTurnFixture(string path,JsonElement item) {
        static Dictionary<string,string> Tags(JsonElement value,string name)=>value.TryGetProperty(name,out var tags)&&tags.ValueKind==JsonValueKind.Object
            ?tags.EnumerateObject().ToDictionary(tag=>tag.Name,tag=>tag.Value.ValueKind==JsonValueKind.String?tag.Value.GetString()!:tag.Value.GetRawText()):new();
        static long Id(JsonElement value)=>value.ValueKind==JsonValueKind.String?long.Parse(value.GetString()!,System.Globalization.CultureInfo.InvariantCulture):value.GetInt64();
        var ways=item.GetProperty("ways").EnumerateArray().Select(way=>new FixtureWay(Id(way.GetProperty("id")),Tags(way,"tags"),
            way.GetProperty(way.TryGetProperty("nodes",out _)?"nodes":"refs").EnumerateArray().Select(Id).ToArray())).ToArray();
        var placed=new Dictionary<long,FixtureNode>();
        if(item.TryGetProperty("nodes",out var listed))
            foreach(var node in listed.EnumerateArray()) { long id=Id(node.GetProperty("id"));placed[id]=new(id,node.GetProperty("lon").GetDouble(),node.GetProperty("lat").GetDouble(),Tags(node,"tags")); }
        foreach(long id in ways.SelectMany(way=>way.Refs).Distinct().Where(id=>!placed.ContainsKey(id)))
            placed[id]=new(id,12.399+id%10*0.0001,41.799+id/10%10*0.0001);
        var relations=item.TryGetProperty("relations",out var relationList)?relationList.EnumerateArray().Select(relation=>new FixtureRelation(Id(relation.GetProperty("id")),Tags(relation,"tags"),
            relation.GetProperty("members").EnumerateArray().Select(member=>(member.GetProperty("type").GetString()!,Id(member.GetProperty("ref")),member.TryGetProperty("role",out var role)?role.GetString()??"":"")).ToArray())).ToArray():[];
        WritePbf(path,placed.Values.OrderBy(node=>node.Id).ToArray(),ways,relations);
    }

    private static void WritePbf(string path,FixtureNode[] nodes,FixtureWay[] ways,FixtureRelation[] relations) {
        // Index 0 is the empty string, which dense keys_vals use as the per-node terminator.
        var strings=new List<string> { "" };var index=new Dictionary<string,int>(StringComparer.Ordinal) { [""]=0 };
        ulong S(string value) { if(!index.TryGetValue(value,out int at)) { at=strings.Count;strings.Add(value);index[value]=at; } return (ulong)at; }
        long Scaled(double degrees)=>(long)Math.Round(degrees*1e7);
        byte[] dense=Message(w=>{
            w.PackedSInt64(1,DeltaEncode(nodes.Select(node=>node.Id)));
            w.PackedSInt64(8,DeltaEncode(nodes.Select(node=>Scaled(node.Latitude))));
            w.PackedSInt64(9,DeltaEncode(nodes.Select(node=>Scaled(node.Longitude))));
            w.PackedUInt64(10,nodes.SelectMany(node=>(node.Tags??new()).SelectMany(tag=>new[]{S(tag.Key),S(tag.Value)}).Append(0UL)).ToArray());});
        var groups=new List<byte[]> { Message(w=>w.Bytes(2,dense)) };
        if(ways.Length>0) groups.Add(Message(g=>{foreach(var way in ways) g.Bytes(3,Message(w=>{w.Varint(1,(ulong)way.Id);
            w.PackedUInt64(2,way.Tags.Keys.Select(S).ToArray());w.PackedUInt64(3,way.Tags.Values.Select(S).ToArray());w.PackedSInt64(8,DeltaEncode(way.Refs));}));}));
        if(relations.Length>0) groups.Add(Message(g=>{foreach(var relation in relations) g.Bytes(4,Message(w=>{w.Varint(1,(ulong)relation.Id);
            w.PackedUInt64(2,relation.Tags.Keys.Select(S).ToArray());w.PackedUInt64(3,relation.Tags.Values.Select(S).ToArray());
            w.PackedUInt64(8,relation.Members.Select(member=>S(member.Role)).ToArray());
            w.PackedSInt64(9,DeltaEncode(relation.Members.Select(member=>member.Ref)));
            w.PackedUInt64(10,relation.Members.Select(member=>member.Type switch { "node"=>0UL,"way"=>1UL,_=>2UL }).ToArray());}));}));
        // The string table is written after every string has been interned by the groups above.
        byte[] table=Message(w=>{foreach(string s in strings) w.Bytes(1,Encoding.UTF8.GetBytes(s));});
        byte[] block=Message(w=>{w.Bytes(1,table);foreach(byte[] group in groups) w.Bytes(2,group);w.Varint(17,100);});
        byte[] blob=Message(w=>{w.Bytes(1,block);w.Varint(2,(ulong)block.Length);});
        byte[] header=Message(w=>{w.Bytes(1,Encoding.UTF8.GetBytes("OSMData"));w.Varint(3,(ulong)blob.Length);});
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var output=File.Create(path);Span<byte> length=stackalloc byte[4];BinaryPrimitives.WriteInt32BigEndian(length,header.Length);
        output.Write(length);output.Write(header);output.Write(blob);
    }
}

/*
 * Checks and rewrites route drawings as GeoJSON-style stop Points and segment LineStrings for a
 * transit design pattern. Accept takes an edited drawing, keeps stops whose coordinates exactly
 * match the shared source, and gives the rest pattern-local IDs. Validate and Geometry check IDs,
 * counts and coordinates, and Source rebuilds a pattern's features from its own drawing with the
 * callback as fallback.
 */
namespace BrasaRix.Desktop;
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Text.Json; using TransitOperations;
/// <summary>
/// SeatedCapacity is read from and written to JSON under the "scap" key, not under its property
/// name.
/// </summary>
sealed record TransitDesignPeriod(string Id, int StartMinute, int EndMinute); sealed record TransitDesignVehicle(string Id, string Name, int Capacity, int Available) { [System.Text.Json.Serialization.JsonPropertyName("scap")] public int SeatedCapacity { get; init; } }
static class TransitDesignDrawing {
 internal static string Prefix(TransitDesignPattern pattern)=>$"design:{pattern.Id}:";
 internal static string Id(JsonElement feature)=>feature.GetProperty("properties").GetProperty("id").ToString();
 /// <summary>
 /// A null drawing passes. Stop and segment IDs are checked for duplicates separately, so a stop
 /// and a segment may share an ID. The reference comparison with g.Stops picks Point for stops and
 /// LineString for segments.
 /// </summary>
 internal static void Validate(TransitDesignPattern pattern) { var g=pattern.Drawing; if(g is null)return; if(g.Stops is null||g.Segments is null||g.Stops.Length>2_000||g.Segments.Length>2_000) throw new InvalidDataException("Drawing exceeds the route editor limits."); foreach(var a in new[]{g.Stops,g.Segments}){var seen=new HashSet<string>(StringComparer.Ordinal); foreach(var f in a){var i=Id(f);if(!i.StartsWith(Prefix(pattern),StringComparison.Ordinal)||i.Length>300||!seen.Add(i))throw new InvalidDataException("Drawing features require unique, pattern-local IDs.");Geometry(f,a==g.Stops?"Point":"LineString");}}}
 /// <summary>
 /// A position holds two or three numbers, and only the first two are checked as longitude within
 /// ±180 and latitude within ±90. Segments must have 2–20,000 positions and a finite, non-negative
 /// leng.
 /// </summary>
 static void Geometry(JsonElement f,string type){static void P(JsonElement p){if(p.ValueKind!=JsonValueKind.Array||p.GetArrayLength()<2||p.GetArrayLength()>3||!p[0].TryGetDouble(out var x)||!p[1].TryGetDouble(out var y)||!double.IsFinite(x)||!double.IsFinite(y)||Math.Abs(x)>180||Math.Abs(y)>90)throw new InvalidDataException("Drawing coordinates must be finite longitude/latitude.");}var g=f.GetProperty("geometry");if(g.GetProperty("type").GetString()!=type)throw new InvalidDataException("Unsupported drawing geometry.");var c=g.GetProperty("coordinates");if(type=="Point"){P(c);return;}if(c.ValueKind!=JsonValueKind.Array||c.GetArrayLength()<2||c.GetArrayLength()>20_000)throw new InvalidDataException("Invalid drawn segment.");foreach(var p in c.EnumerateArray())P(p);var leng=f.GetProperty("properties").GetProperty("leng").GetDouble();if(!double.IsFinite(leng)||leng<0)throw new InvalidDataException("Invalid drawn segment length.");}
 internal static JsonElement Source(TransitDesignPattern p,Func<string,string,JsonElement?> source){
  // A route of n stops needs n−1 segments, and an empty route needs none.
  Validate(p); if(p.StopIds==null||p.SegmentIds==null||p.StopIds.Length>2_000||p.SegmentIds.Length!=Math.Max(0,p.StopIds.Length-1))throw new InvalidDataException("Invalid route sequence.");
  // When the ID is not in the drawing, FirstOrDefault returns a default JsonElement whose kind is
  // not Object, so the source callback is used. Any collection name other than "stops" searches
  // the segments.
  JsonElement Find(string collection,string id){var g=collection=="stops"?p.Drawing?.Stops:p.Drawing?.Segments; var f=g?.FirstOrDefault(x=>Id(x)==id); if(f is JsonElement v&&v.ValueKind==JsonValueKind.Object)return v; return source(collection,id) ?? throw new InvalidDataException("Missing drawing source: "+collection+"/"+id);}
   // Repeated stops are emitted once, while segments keep their full order.
   return TransitDesignModel.Json(new{pattern=p,stops=p.StopIds.Distinct().Select(id=>Find("stops",id)),segments=p.SegmentIds.Select(id=>Find("line_segments",id))});
 }
 internal static TransitDesignPattern Accept(TransitDesignPattern p,JsonElement input,Func<string,string,JsonElement?> source){
   var stops=input.GetProperty("stops"); var segments=input.GetProperty("segments"); var declared=input.GetProperty("stopIds"); if(stops.GetArrayLength()>2_000||segments.GetArrayLength()>1_999||declared.GetArrayLength()<2||declared.GetArrayLength()>2_000||segments.GetArrayLength()!=declared.GetArrayLength()-1)throw new InvalidDataException("Draw a route with 2–2,000 stops and one segment per consecutive pair.");
   // A stop whose longitude and latitude exactly equal the source copy keeps its shared ID. Any
   // other stop becomes prefix+"stop:"+k, where k counts all earlier distinct stops. For distinct
   // stops [A,B,C] where only A matches, B becomes "stop:1" and C becomes "stop:2".
   var existing=stops.EnumerateArray().ToDictionary(Id,StringComparer.Ordinal); var translated=new Dictionary<string,string>(StringComparer.Ordinal); var outStops=new List<JsonElement>(); var outSegments=new List<JsonElement>(); var ids=declared.EnumerateArray().Select(x=>x.ToString()).ToArray(); foreach(var id in ids.Distinct()){if(!existing.TryGetValue(id,out var raw))throw new InvalidDataException("Missing drawn stop.");Geometry(raw,"Point");var supplied=source("stops",id); var sc=supplied?.GetProperty("geometry").GetProperty("coordinates"); var rc=raw.GetProperty("geometry").GetProperty("coordinates"); if(sc is JsonElement s&&s[0].GetDouble()==rc[0].GetDouble()&&s[1].GetDouble()==rc[1].GetDouble())translated[id]=id;else{var canonical=Prefix(p)+"stop:"+translated.Count; translated[id]=canonical;outStops.Add(TransitDesignModel.Json(new{type="Feature",properties=new{id=canonical,name=raw.GetProperty("properties").TryGetProperty("name",out var name)?name.ToString():""},geometry=raw.GetProperty("geometry")}));}}
   // Tail and head are checked against the submitted IDs and then written with the translated IDs.
   var global=ids.Select(id=>translated[id]).ToArray(); int i=0; foreach(var raw in segments.EnumerateArray()){Geometry(raw,"LineString");var pr=raw.GetProperty("properties");if(pr.GetProperty("tail").ToString()!=ids[i]||pr.GetProperty("head").ToString()!=ids[i+1])throw new InvalidDataException("Drawn segment direction does not match the stop sequence.");outSegments.Add(TransitDesignModel.Json(new{type="Feature",properties=new{id=Prefix(p)+"segment:"+i,tail=global[i],head=global[i+1],leng=pr.GetProperty("leng").GetDouble()},geometry=raw.GetProperty("geometry")}));i++;}
   // Geometry changes clear the running, turnaround, alignment and calendar data and reset
   // engineering status. Validate is run again to check the rebuilt drawing.
   var result=p with{StopIds=global,SegmentIds=outSegments.Select(Id).ToArray(),Drawing=new TransitDesignGeometry(outStops.ToArray(),outSegments.ToArray()),RunningMinutes=null,TurnaroundMinutes=null,RoadAlignment=null,CalendarTiming=null,EngineeringStatus="unknown",EngineeringNote=""}; Validate(result); return result; }
}

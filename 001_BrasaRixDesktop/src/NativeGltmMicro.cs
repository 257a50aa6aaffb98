/*
 * Builds a small microscopic corridor plan from a saved native run, then serves that plan to the
 * microscopic side. Extract checks a selection of physical roads against the saved input and
 * output. It derives, for each selected road, a cumulative boundary-inflow curve and turn shares
 * limited to the corridor, and returns them as plan JSON. Departures turns those curves into whole
 * vehicle departures. Source reopens the native archive named in the plan and answers travel-time
 * and turn queries in corridor-local road numbers. RegisterDependency writes the archive path and
 * hash beside a saved plan.
 */
using MicroscopicSimulation;
using MicroscopicSimulation.HighPerformance;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class NativeGltmMicro
{
  internal static void RegisterDependency(JsonObject plan, string directory)
  {
    // Nothing is written when the plan has no nativeSource object or no path. DeepClone is needed
    // because a JsonNode can belong to only one parent.
    if (plan["nativeSource"] is not JsonObject s || s["path"] == null) return;
    File.WriteAllText(Path.Combine(directory, "native-source.json"), new JsonObject{
      ["schema"] = "brasarix.native-gltm-dependency/1",
      ["path"] = s["path"]!.DeepClone(),
      ["sha256"] = s["sha256"]!.DeepClone() }.ToJsonString());
  }

  internal static JsonObject Extract(JsonElement input, JsonElement output, int[] members, string project)
  {
    // Logs the specific reason as a trace warning but returns a generic localized exception, so
    // users see one message. Callers throw the returned value.
    static InvalidDataException Invalid(string detail)
    {
      System.Diagnostics.Trace.TraceWarning(detail);
      return new(StudioLocalization.Text("The saved simulation could not be read."));
    }
    // Members are source ordinals. They must be non-empty, distinct and non-negative.
    if (members.Length == 0 || members.Distinct().Count() != members.Length || members.Any(v => v < 0))
      throw Invalid("Select distinct physical roads.");
    if (input.GetProperty("sourceRevision").GetInt64() != output.GetProperty("sourceRevision").GetInt64())
      throw Invalid("The loading revisions differ.");
    var descriptor = output.GetProperty("nativeCurves");
    using var native = new NativeGltmArchive.Reader(descriptor, project);
    var net = input.TryGetProperty("network", out var nn) ? nn : input;
    var links = net.GetProperty("links").EnumerateArray().ToArray();
    var ordinals = input.GetProperty("sourceOrdinals").EnumerateArray().Select(v => v.GetInt32()).ToArray();
    // Maps each non-negative source ordinal to its link index. ToDictionary throws if an ordinal
    // repeats.
    var positions = ordinals.Select((v,i)=>(v,i)).Where(p=>p.v>=0).ToDictionary(p=>p.v,p=>p.i);
    int Index(int v) => positions.TryGetValue(v, out var i) ? i : throw Invalid("Selected road is absent from the saved source.");
    // Sorting fixes the local numbering: a road's local id is its position in sorted order, so
    // members[local] gives its ordinal back. For example, {7,3} becomes [3,7], and the road with
    // ordinal 3 gets local id 0.
    members = members.Order().ToArray();
    var selectedIndices = members.Select(Index).ToArray();
    var selected = selectedIndices.Select((i, j) => (links[i].GetProperty("id").GetString()!, j)).
      ToDictionary(p=>p.Item1,p=>p.Item2,StringComparer.Ordinal);
    var selectedSet = selectedIndices.ToHashSet();
    var byHead = selectedIndices.GroupBy(i=>links[i].GetProperty("head").GetString()!).
      ToDictionary(g=>g.Key,g=>g.ToArray(),StringComparer.Ordinal);
    // Maps each node to every native road index entering it, selected or not.
    var entries = native.Roads.GroupBy(a=>a.GetProperty("head").GetString()!).
      ToDictionary(g=>g.Key,g=>g.Select(a=>a.GetProperty("linkIndex").GetInt32()).ToArray(),StringComparer.Ordinal);
    // Origins are nodes whose admissions curve ends above zero.
    var origins = native.Origins.Where(o=>descriptor.GetProperty("curves")[o.GetProperty("admissions").GetInt32()].
      GetProperty("lastValue").GetDouble()>0).Select(o=>o.GetProperty("node").GetString()!).
      ToHashSet(StringComparer.Ordinal);
    var linkOut = new JsonArray(); var curves = new JsonArray(); var turns = new JsonArray();
    foreach (var i in selectedIndices)
    {
      var l = links[i]; var id = l.GetProperty("id").GetString()!; var local = selected[id];
      // The native road at index i must carry the same id as the saved link, and virtual
      // connectors are rejected.
      if (native.Roads[i].GetProperty("id").GetString() != id ||
          (l.TryGetProperty("sourceKind", out var k) && k.GetString() == "virtual-connector"))
        throw Invalid("Invalid physical native road mapping.");
      var tail = l.GetProperty("tail").GetString()!;
      var entry = native.Entry(i);
      // A road gets boundary demand when its tail is an origin or an unselected road enters the
      // tail. Otherwise its curve stays flat at zero over the native clock.
      var injected = origins.Contains(tail) ||
        (entries.GetValueOrDefault(tail, []).Any(v=>!selectedSet.Contains(v)));
      var raw = injected ? entry.All() : new[]{native.Start,0,native.End,0};
      // These are selected roads ending at this tail that send a positive share here at some turn
      // change. Their flow is internal to the corridor, so it is subtracted from the entry curve.
      var upstream = (injected ? byHead.GetValueOrDefault(tail,[]) : []).
        Select(v=>(Exit: native.Exit(v), Changes: native.Turns[links[v].GetProperty("id").GetString()!])).
        Where(p=>p.Changes.Any(c=>c.GetProperty("choices").EnumerateArray().Any(v=>v.GetProperty("arc").GetString()==id && v.GetProperty("share").GetDouble()>0))).ToArray();
      // The breakpoints are the sorted, distinct union of the entry curve's times, the upstream
      // exit breakpoints and the turn-change times.
      var times = Enumerable.Range(0,raw.Length/2).Select(n=>raw[2*n]).Concat(upstream.SelectMany(p=>Enumerable.Range(0,p.Exit.Count).Select(n=>p.Exit.Time(n)))).
        Concat(upstream.SelectMany(p=>p.Changes).Select(c=>c.GetProperty("time").GetDouble())).Distinct().Order().ToArray();
      var values = new List<double>(); double upstreamAt0 = 0, previous = 0;
      for (var j=0;j<times.Length;j++)
      {
        var t = times[j];
        // Each interval adds upstream exit growth times the share in force at the interval's
        // start. For example, an exit rise of 10 with share 0.3 adds 3.
        if (j>0) foreach (var p in upstream)
        {
          var share=NativeGltmArchive.Reader.Choices(p.Changes,times[j-1]).Where(c=>c.GetProperty("arc").GetString()==id).
            Sum(c=>c.GetProperty("share").GetDouble());
          upstreamAt0+=(p.Exit.Value(t)-p.Exit.Value(times[j-1]))*share;
        }
        var exit = injected ? entry.Value(t) - upstreamAt0 : 0;
        // A dip larger than the tolerance (at least 1e-6, or 1e-7 of the entry value) throws.
        // Smaller dips are clamped, keeping the curve non-negative and non-decreasing, and values
        // below 1e-7 snap to 0.
        var tolerance = Math.Max(1e-6, injected ? entry.Value(t) * 1e-7 : 0);
        if (exit < previous - tolerance) throw Invalid("Native movements do not conserve boundary inflow.");
        exit = Math.Max(previous, Math.Max(0, exit)); if (exit < 1e-7) exit = 0;
        Add(values,t,exit); previous=exit;
      }
      curves.Add(JsonSerializer.SerializeToNode(values));
      var lanes = new JsonArray();
      // Keeps only choices leading to selected roads, renumbered to local ids. Shares to outside
      // roads are dropped, so a movement's shares may total less than 1.
      foreach (var arcs in native.Turns[id])
      {
        var movement = new JsonArray();
        foreach (var arc in arcs.GetProperty("choices").EnumerateArray())
          if (selected.TryGetValue(arc.GetProperty("arc").GetString()!,out var result))
            movement.Add(new JsonObject{["road"]=result,["share"]=arc.GetProperty("share").GetDouble()});
        lanes.Add(movement);
      }
      turns.Add(lanes);
      linkOut.Add(new JsonObject{
        ["id"]=local.ToString(CultureInfo.InvariantCulture),
        ["sourceId"]=id,["sourceOrdinal"]=members[local],
        ["tail"]=l.GetProperty("tail").GetString(),["head"]=l.GetProperty("head").GetString(),
        ["leng"]=l.GetProperty("leng").GetDouble(),["sped"]=l.GetProperty("sped").GetDouble(),["lanes"]=1
      });
    }
    // Each curve's last element is its final cumulative count, so this sum is the total number of
    // boundary vehicles.
    var vehicles=curves.Sum(b=>b!.AsArray()[^1]!.GetValue<double>());
    if (vehicles>50000) throw Invalid("Select a smaller area: at most 50,000 boundary vehicles are supported.");
    // Only nodes touched by selected links are copied, each by reparsing its raw JSON.
    var nodes=linkOut.SelectMany(l=>new[]{l!["tail"]!.GetValue<string>(),l["head"]!.GetValue<string>()}).
      ToHashSet(StringComparer.Ordinal);
    return new JsonObject{
      ["schema"]="brasarix.corridor-micro/3",["sourceRevision"]=input.GetProperty("sourceRevision").GetInt64(),
      ["network"]=new JsonObject {["nodes"]=new JsonArray(net.GetProperty("nodes").EnumerateArray().
        Where(n=>nodes.Contains(n.GetProperty("id").GetString()!)).Select(n=>JsonNode.Parse(n.GetRawText())!).ToArray()),["links"]=linkOut},
      ["sourceOrdinals"]=JsonSerializer.SerializeToNode(members),
      ["nativeSource"]=JsonNode.Parse(descriptor.GetRawText()),
      ["nativeRoadIndices"]=JsonSerializer.SerializeToNode(selectedIndices),
      ["clock"]=new JsonArray(native.Start,native.End),
      ["turns"]=turns,["boundaryCurves"]=curves,
      ["boundaryVehicles"]=vehicles,
      ["assumptions"]="Native cumulative one-way boundary demand; actual saved routing breakpoints; whole physical roads; deterministic global-rank quantization; no exterior dynamic feedback."
    };
  }
  /// <summary>
  /// Appends a time/value pair, but when the new point repeats the last two values or lies exactly
  /// on their line, the last point is moved instead. For example, [0,0,10,5] plus (20,10) gives
  /// 5·10 = 5·10, so the list becomes [0,0,20,10].
  /// </summary>
  static void Add(List<double> p,double time,double value)
  {
    int n=p.Count; if(n>=4 && (p[n-1]==value && p[n-3]==value || (p[n-1]-p[n-3])*(time-p[n-2])==(value-p[n-1])*(p[n-2]-p[n-4]))){p[n-2]=time;p[n-1]=value;return;}
    p.Add(time);p.Add(value);
  }
  /// <summary>
  /// Only curves ending above zero take part. Their sum over [0,end] gives the departure times, and
  /// the total is floored, with a 1e-9 allowance, to a checked integer count. Each departure goes
  /// to the road whose own curve is furthest ahead of its served count; ties go to the lowest
  /// index. Sequence is the running position in the result.
  /// </summary>
  internal static List<(double Time,int Link,int Sequence)> Departures(JsonObject plan,double end)
  {
    var p = plan["boundaryCurves"]!.AsArray().Select((p,j)=>(v:p!.AsArray().Select(v=>v!.GetValue<double>()).ToArray(),j)).
      Where(p=>p.v[^1]>0).ToArray();
    var result = new List<(double,int,int)>();
    if(p.Length==0)return result;
    var curve=NativeGltmResults.Sum(p.Select(p=>p.v).ToArray(),0,end);
    var final=checked((int)Math.Floor(NativeGltmResults.Value(curve,end)+1e-9)); var served=new int[p.Length];
    for(int next=1,i=0;next<=final;next++)
    {
      while(i+5<curve.Length && curve[i+3]<next)i+=2;
      // Interpolates linearly inside the segment. For example, from (0,0) to (10,4), vehicle 1
      // departs at 2.5. A flat segment uses its end time.
      double r=curve[i+3]-curve[i+1],t=r>0?curve[i]+(next-curve[i+1])/r*(curve[i+2]-curve[i]):curve[i+2];
      int choice=0; double best=double.NegativeInfinity;
      for(int j=0;j<p.Length;j++){var d=NativeGltmResults.Value(p[j].v,t)-served[j];if(d>best){best=d;choice=j;}}
      served[choice]++; result.Add((t,p[choice].j,result.Count));
    }
    return result;
  }
  /// <summary>
  /// Owns the archive reader until disposed. roads maps a local index to a native index, and local
  /// maps a native road id back to its local index.
  /// </summary>
  internal sealed class Source : IDisposable
  {
    readonly NativeGltmArchive.Reader reader; readonly int[] roads; readonly Dictionary<string,int> local;
    internal Source(JsonObject plan,string project)
    {
      reader=new(JsonSerializer.SerializeToElement(plan["nativeSource"]),project);
      roads=plan["nativeRoadIndices"]!.AsArray().Select(v=>v!.GetValue<int>()).ToArray();
      local=roads.Select((i,j)=>(reader.Roads[i].GetProperty("id").GetString()!,j)).
        ToDictionary(p=>p.Item1,p=>p.Item2,StringComparer.Ordinal);
    }
    internal double TravelTime(int road,double time)
    {
      // Time is clamped to the archive clock. When the reader returns no value, the road's
      // free-running time is used.
      var v=reader.TravelTime(roads[road],Math.Clamp(time,reader.Start,reader.End));
      return v ?? reader.Roads[roads[road]].GetProperty("freeRunningTimeSeconds").GetDouble();
    }
    /// <summary>
    /// Only choices whose target road is in the corridor are returned, converted to local indices.
    /// </summary>
    internal IEnumerable<(int Road,double Share)> Choices(int road,double time) =>
      reader.Choices(reader.Roads[roads[road]].GetProperty("id").GetString()!,Math.Clamp(time,reader.Start,reader.End)).
        Where(c=>local.ContainsKey(c.GetProperty("arc").GetString()!)).
        Select(c=>(local[c.GetProperty("arc").GetString()!],c.GetProperty("share").GetDouble()));
    public void Dispose() => reader.Dispose();
  }
}

/*
 * Checks the native binary curve archive against reference data, throwing an Exception at the
 * first mismatch. Compare replays a saved native result against a legacy result: per-interval arc
 * volumes, FIFO cohort means and summary fields, then micro extraction, quantization and a
 * 180-second micro run, writing evidence JSON along the way. Run builds a three-arc network with
 * hand-made curves and routing. It then checks archive round trips, reordered models, windows,
 * display cohorts, result registration, micro extraction, tamper rejection and retention cleanup.
 * Both return an anonymous summary object.
 */
using System.Diagnostics; using System.IO.Compression; using System.Text; using System.Text.Json; using System.Text.Json.Nodes; using DynamicAssignment; using DynamicAssignment.FunctionalTime; using DynamicAssignment.MultiRate_GPT;
namespace BrasaRix.Desktop;
/// <summary>Falsifiable scientific/security contract for the native binary results plane.</summary>
internal static class NativeGltmResultTests {
  /// <summary>
  /// Reference volumes come from legacyPath, the curves under test from nativePath, whose curve
  /// files resolve against root; the return value is also serialized to evidence/comparison.json.
  /// </summary>
  internal static object Compare(string nativePath, string legacyPath, string root, string inputPath, string evidence) {
    Directory.CreateDirectory(evidence); using var native = SavedSimulationFiles.Read(nativePath); using var legacy = SavedSimulationFiles.Read(legacyPath);
    // scalars counts every compared value; bad counts volumes that pass the 1e-9 tolerance but
    // differ in bits, so it is reported rather than fatal.
    using var reader = new NativeGltmArchive.Reader(native.RootElement.GetProperty("nativeCurves"), root); var total = Stopwatch.StartNew(); long scalars = 0, bad = 0; double maxError = 0;
    // Boundary i and i+1 bracket reporting interval i, so each volume array needs exactly one
    // fewer element than this array.
    double[] times = legacy.RootElement.GetProperty("intervalBoundariesSeconds").EnumerateArray().Select(v => v.GetDouble()).ToArray();
    foreach (var a in legacy.RootElement.GetProperty("arcResults").EnumerateArray()) {
      int arc = a.GetProperty("linkIndex").GetInt32();
      // Entry and exit curves of every legacy arc are both replayed against their stored volume
      // arrays.
      foreach (var spec in new[] { ("entryVolumes", reader.Entry(arc)), ("exitVolumes", reader.Exit(arc)) }) {
        double[] exact = a.GetProperty(spec.Item1).EnumerateArray().Select(v => v.GetDouble()).ToArray();
        for (int i = 0; i < exact.Length; i++) {
          // The interval volume is the rise of the cumulative curve across the interval, clamped
          // at zero: a curve at 3.0 at 5 s and 4.5 at 10 s gives 1.5, while a falling curve gives
          // 0.
          double produced = Math.Max(0, spec.Item2.Value(times[i + 1]) - spec.Item2.Value(times[i])), error = Math.Abs(produced - exact[i]);
          maxError = Math.Max(maxError, error); scalars++; if (BitConverter.DoubleToInt64Bits(produced) != BitConverter.DoubleToInt64Bits(exact[i])) bad++;
          if (error > 1e-9) throw new Exception("Native curves do not reproduce an original reporting volume.");
        }
      }
    }
    // Checks the ten arcs with the largest total entry volume (all arcs if fewer) plus the first
    // two in file order; Distinct keeps an arc picked by both rules from being checked twice.
    var selectedArcs = legacy.RootElement.GetProperty("arcResults").EnumerateArray().OrderByDescending(a => a.GetProperty("entryVolumes").EnumerateArray().Sum(v => v.GetDouble())).Take(Math.Min(10, legacy.RootElement.GetProperty("arcResults").GetArrayLength())).Concat(legacy.RootElement.GetProperty("arcResults").EnumerateArray().Take(2)).Distinct().ToArray();
    foreach (var a in selectedArcs) {
      int arc = a.GetProperty("linkIndex").GetInt32();
      // Cohort means are computed from the native curves with the same boundaries; the progress
      // callback is deliberately ignored.
      var produced = GltmCohortMetrics_GPT.MeanTravelSeconds_GPT(Profile(reader.Entry(arc)), Profile(reader.Exit(arc)), times, (_, _, _) => { });
      var expected = a.GetProperty("meanTravelTimeSeconds").EnumerateArray().ToArray();
      // A null expected mean marks an interval with no usable cohort, and the native value must
      // then also be null; otherwise it must agree within 1e-8.
      for (int i = 0; i < expected.Length; i++) { scalars++; if (expected[i].ValueKind == JsonValueKind.Null) { if (produced[i].HasValue) throw new Exception("Native FIFO unavailable-cohort evidence changed."); } else if (produced[i] is null || Math.Abs(produced[i]!.Value - expected[i].GetDouble()) > 1e-8) throw new Exception("Native FIFO evidence does not reproduce the original cohort mean."); }
    }
    var ea = legacy.RootElement.GetProperty("summary"); var rs = native.RootElement.GetProperty("summary");
    // These nine physical totals must match bit for bit, not just within tolerance.
    foreach (var f in new[] { "totalDemand", "completedVolume", "remainingAtOrigins", "remainingInNetwork", "physicalResidual", "initialVehicles", "endVehicles", "windowEntryTraversals", "windowExitTraversals" }) { scalars++; if (BitConverter.DoubleToInt64Bits(ea.GetProperty(f).GetDouble()) != BitConverter.DoubleToInt64Bits(rs.GetProperty(f).GetDouble())) throw new Exception("Native export changed a physical summary."); }
    using var input = SavedSimulationFiles.Read(inputPath); var sources = input.RootElement.GetProperty("sourceOrdinals").EnumerateArray().Select(v => v.GetInt32()).ToArray();
    var extraction = Stopwatch.StartNew();
    var micro = NativeGltmMicro.Extract(input.RootElement, native.RootElement, sources, root);
    double extractionSeconds = extraction.Elapsed.TotalSeconds;
    // The reference boundary total sums, over all origins, the last knot count of each origin's
    // admissions curve, that is, its final cumulative admissions.
    double boundary = reader.Origins.Sum(o => reader.Curves[o.GetProperty("admissions").GetInt32()].CountAt(reader.Curves[o.GetProperty("admissions").GetInt32()].Count - 1));
    // Tolerance is relative with a floor of 1: a boundary of 0.5 allows 1e-6, while 2e6 allows 2.
    double vehicles = micro["boundaryVehicles"]!.GetValue<double>(); scalars++; if (Math.Abs(vehicles - boundary) > 1e-6 * Math.Max(1, boundary)) throw new Exception("Native full-city micro boundary conservation failed.");
    var quantization = Stopwatch.StartNew(); var oracleQuantized = NativeGltmMicro.Departures(micro, reader.End); double quantizationSeconds = quantization.Elapsed.TotalSeconds;
    // The 1e-9 nudge keeps a float total such as 3.9999999999 from flooring to 3, so it yields 4
    // departures.
    scalars++; if (oracleQuantized.Count != (int)Math.Floor(vehicles + 1e-9)) throw new Exception("Native full-city micro quantization failed.");
    // The plan is saved before its time window is overwritten, so the evidence holds the extracted
    // input unchanged.
    File.WriteAllText(Path.Combine(evidence, "micro-native-input.json"), micro.ToJsonString());
    // Restricts the micro run to its first 180 seconds to keep the prefix run short.
    micro["startSeconds"] = 0d; micro["endSeconds"] = 180d;
    var prefixExecution = Stopwatch.StartNew(); var result = MicroscopicSubnetworkSimulation.SimulateNative(micro, null, root); double prefixSeconds = prefixExecution.Elapsed.TotalSeconds; scalars++; if (Math.Abs(result["summary"]!["conservationResidual"]!.GetValue<int>()) != 0) throw new Exception("Full-network native-source micro prefix conservation failed.");
    File.WriteAllText(Path.Combine(evidence, "micro-prefix-result.json"), result.ToJsonString());
    // identical is fixed at true because any mismatch has already thrown. receiverDecodes removes
    // the cohort-mean checks, assuming times.Length - 1 per selected arc, and the 12 single
    // checks: nine summary fields, boundary, quantization and prefix.
    var summary = new { identical = true, scientificChecks = scalars, receiverDecodes = scalars - selectedArcs.Length * (times.Length - 1) - 12, bitwiseExceptions = bad, maxAbsoluteError = maxError, arcs = selectedArcs.Length, referenceBoundaryVehicles = boundary, nativeBoundaryVehicles = vehicles, boundaryError = vehicles - boundary, oracleQuantizedVehicles = oracleQuantized.Count, extractionSeconds, quantizationSeconds, prefixSeconds, prefixSummary = result["summary"], wallSeconds = total.Elapsed.TotalSeconds, physicalDigest = reader.PhysicalDigest() }; File.WriteAllText(Path.Combine(evidence, "comparison.json"), JsonSerializer.Serialize(summary)); return summary;
    // All() is read as interleaved time,count pairs, so even indices are knot times and odd
    // indices counts; an odd trailing element would be dropped by the integer halving.
    PiecewiseAffineProfile Profile(NativeGltmArchive.Curve c) { var all = c.All(); return new(Enumerable.Range(0, all.Length / 2).Select(x => all[2 * x]), Enumerable.Range(0, all.Length / 2).Select(z => all[2 * z + 1])); }
  }

  internal static object Run(string parent) {
    // Check throws with the message on failure and otherwise increments checks, so the returned
    // count covers only passed assertions.
    Directory.CreateDirectory(parent); int checks = 0; void Check(bool value, string message) { if (!value) throw new Exception(message); checks++; }
    // Same scales its 1e-11 tolerance by |b|, with a floor of 1, so small values are compared
    // absolutely.
    void Same(double a, double b, string message) => Check(Math.Abs(a - b) <= 1e-11 * Math.Max(1, Math.Abs(b)), message);
    // Arc z joins two nodes that nothing else touches and carries no flow; it later shows that
    // zero-flow sinks do not become demand terminals.
    const double horizon=12.5; var network=new DynamicAssignmentNetwork(new[]{new DynamicAssignmentArc("a","A","B"),new DynamicAssignmentArc("b","B","C"),new DynamicAssignmentArc("z","ordinary","ordinary2")});
    // Two routing intervals, [0,5) and [5,12.5], indexed 0 and 1 below.
    var clock=new[]{0,5,horizon};
    // Cumulative admissions at A rise to 1.75 by 1.75 s, stay flat until 4.5 s and reach the total
    // of 4 at 8 s.
    var a=new PiecewiseAffineProfile(new[]{0,.25,1.75,4.5,8,horizon},new[]{0,.25,1.75,1.75,4,4.0});
    // Delayed shifts every knot by delay, drops shifted knots at or past horizon, adds knots at 0
    // and horizon, and reads p at x - delay: with delay 1.25 the knot at 0.25 moves to 1.5 with
    // value 0.25, and anything before 1.25 is 0.
    PiecewiseAffineProfile Delayed(PiecewiseAffineProfile p, double delay) { var t = p.Times.Select(x => x + delay).Where(x => x < horizon).Append(0).Append(horizon).Distinct().Order().ToArray(); return new PiecewiseAffineProfile(t, t.Select(x => x < delay ? 0 : p.ValueAt(x - delay))); }
    // Writes a routing checkpoint in memory. Each node gets its per-interval demand (only A is
    // nonzero, from the rise of a), then shares for each inbound arc plus "" (origin) × interval ×
    // outbound arc plus "" (sink). A sends everything to a; at B, traffic from a splits half to b
    // and half to the sink in interval 0, and all goes to b in interval 1.
    AggregateDynamicRouting Routing() { using var m=new MemoryStream(); using(var w=new BinaryWriter(m,Encoding.UTF8,true)){w.Write("AggregateRoutingCheckpoint_GPT");w.Write(1);w.Write(2);w.Write(0.0);w.Write(0.0);w.Write(network.Arcs.Count);foreach(var arc in network.Arcs){w.Write(arc.Id);w.Write(arc.TailNodeId);w.Write(arc.HeadNodeId);} foreach(var node in network.Nodes){w.Write(node);for(int s=0;s<2;s++)w.Write(node=="A"?a.ValueAt(clock[s+1])-a.ValueAt(clock[s]):0.0);foreach(var inbound in network.Arcs.Where(r=>r.HeadNodeId==node).Select(r=>r.Id).Append("").ToArray())for(int st=0;st<2;st++)foreach(var outbound in network.GetOutgoingArcs(node).Select(r=>r.Id).Append(""))w.Write(node=="A"?outbound=="a"?1.0:0.0:node=="B"?inbound=="a"?(outbound=="b"?(st==0?.5:1):(st==0?.5:0)):outbound=="b"?1.0:0.0:outbound==""?1.0:0.0);}}
      // The stream is rewound so the checkpoint is read from its start.
      m.Position=0;using var read=new BinaryReader(m);return AggregateDynamicRouting.ReadCheckpoint_GPT(network,read);}
    var arc1=Delayed(a,1.25);
    // Adding the 5 s routing switch as a knot keeps each segment wholly on one side of it.
    var times=arc1.Times.Append(5).Distinct().Order().ToArray(); double area=0; var volumes=new List<double>();
    // l2 integrates arc1's rises times the share sent to b: 0.5 before 5 s, 1 after. For example,
    // arc1 rising 0.25 between 1.25 and 1.5 adds 0.125.
    for(int i=0;i<times.Length;i++){if(i>0)area+=(arc1.ValueAt(times[i])-arc1.ValueAt(times[i-1]))*(times[i-1]<5?.5:1);volumes.Add(area);}
    // l3 is the all-zero curve; q1 is an origin queue that climbs to 0.5 at 1.5 s and drains to 0
    // by 4.25 s, so it is not monotone.
    var l2=new PiecewiseAffineProfile(times,volumes); var arc2=Delayed(l2,.75); var l3=new PiecewiseAffineProfile(new[]{0,horizon},new double[2]);var q1=new PiecewiseAffineProfile(new[]{0,1.5,4.25,horizon},new[]{0.0,.5,0,0});
    var entries=new Dictionary<string,PiecewiseAffineProfile>{["a"]=a,["b"]=l2,["z"]=l3}; var exits=new Dictionary<string,PiecewiseAffineProfile>{["a"]=arc1,["b"]=arc2,["z"]=l3};
    // Departures from A are admissions plus the queue, keeping the three origin curves consistent.
    var origins=new Dictionary<string,PiecewiseAffineProfile>{["A"]=q1,["B"]=l3,["C"]=l3}; var admissions=new Dictionary<string,PiecewiseAffineProfile>{["A"]=a,["B"]=l3,["C"]=l3}; var departures=new Dictionary<string,PiecewiseAffineProfile>{["A"]=a.Add(q1),["B"]=l3,["C"]=l3};
    var speeds=new Dictionary<string,double>{["a"]=1.25,["b"]=.75,["z"]=1};
    var knots=new Dictionary<string,IReadOnlyList<bool>>{["a"]=new[]{true,false,true,false,true},["b"]=new[]{false,true,true,false,true},["z"]=new bool[5]};
    var aggregate=AggregateGltmResultFactory_GPT.Create_GPT(entries,exits,origins,departures,admissions,4,0,0,1e-12,4,speeds,knots);
    var route=Routing(); var lengths=new Dictionary<string,double>{["a"]=12.5,["b"]=7.5,["z"]=10};
    // The same aggregate is encoded once inline and once into native-curves.bin under parent, so
    // the two digests can be compared.
    var inline=NativeGltmArchive.Write(aggregate,route,network,clock,lengths); var file=Path.Combine(parent,"native-curves.bin");
    var artifact=NativeGltmArchive.Write(aggregate,route,network,clock,lengths,new NativeGltmArchive.Target(parent,file));
    Check(artifact["sha256"]!.ToString()==inline["sha256"]!.ToString(),"File and inline encodings have identical scientific bytes");
    // With model order b,a,z, road index 0 is b, so Entry(0) must follow l2 at 126 samples from 0
    // to 12.5 s.
    using(var modelOrder=new NativeGltmArchive.Reader(JsonSerializer.SerializeToElement(NativeGltmArchive.Write(aggregate,route,network,clock,lengths,null!,System.Threading.CancellationToken.None,false,new[]{"b","a","z"})),null)){
      Check(modelOrder.Roads[0].GetProperty("id").GetString()=="b" && modelOrder.Roads[1].GetProperty("id").GetString()=="a","Model order remains distinct from the solver's sorted arc order");
      for(int n=0;n<=125;n++)Same(modelOrder.Entry(0).Value(n*.1),l2.ValueAt(n*.1),"Reordered model reads its own arc curve");
      // Reordering roads must leave the physical digest equal to the default-order inline
      // encoding.
      Check(modelOrder.PhysicalDigest()==new NativeGltmArchive.Reader(JsonSerializer.SerializeToElement(inline),null).PhysicalDigest(),"Model indexing does not change native physical bytes");
    }
    var curveSets=new Dictionary<string,Dictionary<string,PiecewiseAffineProfile>>{["entries"]=entries,["exits"]=exits,["originQueues"]=origins,["originDepartures"]=departures,["originAdmissions"]=admissions};
    // Curve descriptors are listed in the same order as reader.Curves, and each descriptor's kind
    // and id select the source profile it must reproduce.
    foreach(var app in new[]{inline,artifact}){using var reader=new NativeGltmArchive.Reader(JsonSerializer.SerializeToElement(app),parent); int index=0;foreach(var d in app["curves"]!.AsArray()){var p=curveSets[d!["kind"]!.ToString()][d["id"]!.ToString()];var c=reader.Curves[index++];
      Check(c.Count==p.Times.Count,"Native knot count");
      // Knot times and counts must survive bit for bit; midpoints between knots check
      // interpolation, and the slope there must equal the source's right slope.
      for(int i=0;i<c.Count;i++){Check(BitConverter.DoubleToInt64Bits(c.Time(i))==BitConverter.DoubleToInt64Bits(p.Times[i]),"Bitwise native time roundtrip");Check(BitConverter.DoubleToInt64Bits(c.CountAt(i))==BitConverter.DoubleToInt64Bits(p.Values[i]),"Bitwise native count roundtrip");Same(c.Value(p.Times[i]),p.Values[i],"Native knot evaluation");if(i+1<c.Count){var t=(p.Times[i]+p.Times[i+1])/2;Same(c.Value(t),p.ValueAt(t),"Fractional native evaluation");Same(c.Slope(t),p.RightSlopeAt(t),"Native derivative");}}}
    // Each road's stored choices at both interval starts must match the checkpoint share at the
    // road's head node.
    for(int r=0;r<reader.Roads.Length;r++)for(int s=0;s<2;s++)foreach(var c in reader.Choices((string)reader.Roads[r].GetProperty("id").GetString()!,clock[s])) Same(c.GetProperty("share").GetDouble(),route.GetShare(network.Arcs[r].HeadNodeId,network.Arcs[r].Id,(string)c.GetProperty("arc").GetString()!,s),"Routing breakpoint roundtrip");
    // The window spans t-0.125 to t+0.375, clamped to the horizon, and must still contain the
    // knots bracketing t so that evaluation at t equals a(t).
    for(int n=0;n<=50;n++){double t=horizon*n/50;var w=reader.Entry(0).Window(Math.Max(0,t-.125),Math.Min(horizon,t+.375));Same(NativeGltmResults.Value(w,t),a.ValueAt(t),"Window keeps native bracketing supports");}
    // At 1.5 s the origin queue is at its 0.5 peak, which shows a decreasing curve is stored
    // as-is.
    Same(reader.Curves[(int)app["origins"]![0]!["queue"]!]!.Value(1.5),.5,"Nonmonotone queue ledger is preserved");
    }
    // A minimal network with node coordinates, link lengths and speeds matching the archive's
    // arcs, used as the extraction input.
    var oracle=new JsonObject{["sourceRevision"]=2,["sourceOrdinals"]=new JsonArray(10,11,12),["network"]=new JsonObject{["nodes"]=new JsonArray(new JsonObject{["id"]="A",["lon"]=14d,["lat"]=42d},new JsonObject{["id"]="B",["lon"]=14.001,["lat"]=42d},new JsonObject{["id"]="C",["lon"]=14.002,["lat"]=42d}),["links"]=new JsonArray(new JsonObject{["id"]="a",["tail"]="A",["head"]="B",["leng"]=12.5,["sped"]=36d},new JsonObject{["id"]="b",["tail"]="B",["head"]="C",["leng"]=7.5,["sped"]=36d})}};
    var orderResult=new JsonObject{["sourceRevision"]=2,["nativeCurves"]=inline.DeepClone()};
    // Nodes and link z are added so that the input network covers every arc the archive holds.
    oracle["network"]!["nodes"]!.AsArray().Add(new JsonObject{["id"]="ordinary",["lon"]=14.003,["lat"]=42d});
    oracle["network"]!["nodes"]!.AsArray().Add(new JsonObject{["id"]="ordinary2",["lon"]=14.004,["lat"]=42d});
    oracle["network"]!["links"]!.AsArray().Add(new JsonObject{["id"]="z",["tail"]="ordinary",["head"]="ordinary2",["leng"]=10d,["sped"]=36d});
    var identity=new BrasaRixProjectIdentity(parent,Path.Combine(parent,"project.sqlite"),"native-fixture","Native fixture",2,1);
    // The source JsonDocument is disposed before the reader is used, so the reader must keep its
    // own copies of the descriptors.
    NativeGltmArchive.Reader owner;using(var owned=JsonDocument.Parse(inline.ToJsonString()))owner=new NativeGltmArchive.Reader(owned.RootElement,null);
    using(owner){Same(owner.Entry(0).Value(1.25),a.ValueAt(1.25),"Reader owns road descriptors after source document disposal");Check(owner.Choices("a",1.25).Length>0&&owner.Origins.Length>0,"Reader owns routing and origin descriptors after source document disposal");}
    // An early short window is taken first so the full window runs on already-used state. Weights
    // must total the 4 admitted vehicles, ids must be unique, and each leg must start when and
    // where the previous one ended.
    using(var window=new NativeGltmArchive.Reader(JsonSerializer.SerializeToElement(inline),null)){var vehicles=new NativeGltmVehicles(window);vehicles.Window(0,2);var all=vehicles.Window(0,horizon);Same(all.Sum(vehicle=>vehicle.Weight),4,"Connected display cohorts preserve total source admissions");Check(all.Select(vehicle=>vehicle.Id).Distinct().Count()==all.Length,"Connected display identities are unique");Check(all.Any(vehicle=>vehicle.Legs.Length==2),"Display cohorts follow a saved downstream turn");foreach(var vehicle in all)for(int i=1;i<vehicle.Legs.Length;i++){var before=vehicle.Legs[i-1];var after=vehicle.Legs[i];Same(before.End!.Value,after.Start,"Connected display transfer has no temporal gap");Check(window.Roads[before.Road].GetProperty("head").GetString()==window.Roads[after.Road].GetProperty("tail").GetString(),"Connected display transfer has no spatial gap");}
      // A fresh NativeGltmVehicles over the same reader must produce byte-identical serialized
      // cohorts.
      var ids=new NativeGltmVehicles(window).Window(0,horizon);Check(JsonSerializer.Serialize(all.OrderBy(vehicle=>vehicle.Id))==JsonSerializer.Serialize(ids.OrderBy(vehicle=>vehicle.Id)),"Seeking and prefetch preserve connected display identities and choices");
      // Seeking to the last second and back must rebuild exactly the cohorts of the first full
      // window.
      vehicles.Window(horizon-1,horizon);var rebuilt=vehicles.Window(0,horizon);Check(JsonSerializer.Serialize(all.OrderBy(vehicle=>vehicle.Id))==JsonSerializer.Serialize(rebuilt.OrderBy(vehicle=>vehicle.Id)),"Backward seeking rebuilds evicted display cohorts identically");}
    var identityFirst=NativeGltmResults.Register(identity,JsonSerializer.SerializeToElement(inline),JsonSerializer.SerializeToElement(oracle))!;
    // Three variants differ only by an extra retentionFixture field, so each registers as a
    // different result under the same project.
    for(int extra=0;extra<3;extra++){var different=inline.DeepClone().AsObject();different["retentionFixture"]=extra;NativeGltmResults.Register(identity,JsonSerializer.SerializeToElement(different),JsonSerializer.SerializeToElement(oracle));}
    Check(NativeGltmResults.IsRegisteredCurrent(identity,identityFirst["key"]!.GetValue<string>()),"Opening further results retains the first native curves");
    var earlier=NativeGltmResults.Initial(parent,identityFirst["key"]!.GetValue<string>(),1.25);
    // The payload is gzip: an int32 metadata length, UTF-8 JSON metadata, then zero padding to an
    // 8-byte boundary counting the prefix. For size 13, (4+13)%8 = 1, so 7 bytes are skipped.
    using(var initialBytes=new MemoryStream(Convert.FromBase64String(earlier.GetProperty("base64").GetString()!)))using(var z=new GZipStream(initialBytes,CompressionMode.Decompress))using(var br=new BinaryReader(z)){int size=br.ReadInt32();var meta=JsonNode.Parse(br.ReadBytes(size))!.AsObject();br.ReadBytes((8-(4+size)%8)%8);
      // Double arrays follow in metadata order: entry, exit and stops for each road, then admitted
      // and arrived for each terminal, each sized by its matching Length field.
      foreach(var (group,fields) in new[]{("roads",new[]{"entry","exit","stops"}),("terminals",new[]{"admitted","arrived"})})foreach(var item in meta[group]!.AsArray())foreach(var field in fields){int length=item![field+"Length"]!.GetValue<int>();var values=new JsonArray();for(int i=0;i<length;i++)values.Add(br.ReadDouble());item[field]=values;}
      Check(earlier.GetProperty("encoding").GetString()=="brasarix.gltm-native-window/2","Native windows use binary numeric arrays");Check(br.BaseStream.ReadByte()==-1,"Native window payload is completely consumed");
      // Only A, B and C may be terminals. B's arrivals are half of arc1 up to 5 s and stay flat
      // afterwards, because all flow from a turns into b in interval 1.
      using var metadata=JsonDocument.Parse(meta.ToJsonString());var windowRoot=metadata.RootElement;Check(windowRoot.GetProperty("nativeResolution").GetBoolean(),"Native query declares original resolution");var terminals=windowRoot.GetProperty("terminals").EnumerateArray().ToDictionary(t=>t.GetProperty("node").GetString()!);Check(terminals.Count==3&&!terminals.ContainsKey("ordinary")&&!terminals.ContainsKey("ordinary2"),"Zero-flow fallback sinks do not turn road nodes into demand centroids");var centroid=terminals["B"];var centroidValues=centroid.GetProperty("arrived").EnumerateArray().Select(v=>v.GetDouble()).ToArray();for(int n=0;n<=125;n++)Same(NativeGltmResults.Value(centroidValues,n*.1),arc1.ValueAt(Math.Min(5,n*.1))*.5,"Native centroid sinks integrate actual changing shares");
      // C receives everything leaving b, so its arrivals must equal arc2's exit curve.
      var output=terminals["C"];var c=output.GetProperty("arrived").EnumerateArray().Select(v=>v.GetDouble()).ToArray();for(int n=0;n<=125;n++)Same(NativeGltmResults.Value(c,n*.1),arc2.ValueAt(n*.1),"Native sink count matches physical exit curve");}
    var fixture=NativeGltmMicro.Extract(JsonSerializer.SerializeToElement(oracle),JsonSerializer.SerializeToElement(orderResult),new[]{10,11},null);
    // The plan must carry boundary curves rather than binned flow arrays.
    Check(fixture["boundaryVolumes"]==null&&fixture["flows"]==null,"Native micro input has no binned flow tensor");
    Same(fixture["boundaryVehicles"]!.GetValue<double>(),4,"Whole-network native boundary conservation");
    var b=fixture["boundaryCurves"]![0]!.AsArray().Select(v=>v!.GetValue<double>()).ToArray();var f=fixture["boundaryCurves"]![1]!.AsArray().Select(v=>v!.GetValue<double>()).ToArray();
    // Curve 0 must reproduce A's admissions, and curve 1 must stay zero because flow from a into b
    // stays inside the selection.
    for(int n=0;n<=125;n++){double t=n*.1;Same(NativeGltmResults.Value(b,t),a.ValueAt(t),"Native source temporal shape");Same(NativeGltmResults.Value(f,t),0,"Internal flow cancels even across routing changes");}
    // With only 11 selected, the boundary curve must be b's actual entry curve, l2.
    var cut=NativeGltmMicro.Extract(JsonSerializer.SerializeToElement(oracle),JsonSerializer.SerializeToElement(orderResult),new[]{11},null);var y=cut["boundaryCurves"]![0]!.AsArray().Select(v=>v!.GetValue<double>()).ToArray();for(int n=0;n<=125;n++)Same(NativeGltmResults.Value(y,n*.1),l2.ValueAt(n*.1),"Cut uses actual native incoming curve");
    var quantized=NativeGltmMicro.Departures(fixture,horizon);Check(quantized.Count==4,"Shared native rank quantization preserves small demand");
    // The k-th departure is the time at which road 0's entry count reaches k+1, with the third
    // tuple item as k, and every departure must come from stream 0.
    using(var archive=new NativeGltmArchive.Reader(JsonSerializer.SerializeToElement(inline),null))foreach(var (t,stream,road) in quantized){Same(archive.Entry(0).Value(t),road+1,"Departure uses native count inversion");Check(stream==0,"Internal road is never an artificial source");}
    // The full-horizon run must schedule the 4 quantized vehicles and lose none.
    fixture["startSeconds"]=0d;fixture["endSeconds"]=horizon;var microResult=MicroscopicSubnetworkSimulation.SimulateNative(fixture,null,null);Check(microResult["summary"]!["scheduledVehicles"]!.GetValue<int>()==4,"Real micro consumes native source");Check(microResult["summary"]!["conservationResidual"]!.GetValue<int>()==0,"Native-to-micro vehicle conservation");
    // A path leaving parent must be rejected with InvalidDataException; acceptance throws a plain
    // Exception, which this catch lets through.
    var escaped=artifact.DeepClone().AsObject();escaped["path"]="../outside.bin";try{using var once=new NativeGltmArchive.Reader(JsonSerializer.SerializeToElement(escaped),parent);throw new Exception("Escaped archive accepted");}catch(InvalidDataException){checks++;}
    // Inverts every bit of the middle byte of the file written earlier, so the stored sha256 no
    // longer matches.
    using(var output=new FileStream(file,FileMode.Open,FileAccess.ReadWrite)){output.Position=output.Length/2;int flipped=output.ReadByte();output.Position--;output.WriteByte((byte)(flipped^0xff));}
    try{using var once=new NativeGltmArchive.Reader(JsonSerializer.SerializeToElement(artifact),parent);throw new Exception("Changed archive accepted");}catch(InvalidDataException){checks++;}
    string jobId=Guid.NewGuid().ToString("N"),executionId=Guid.NewGuid().ToString("N"),otherJobId=Guid.NewGuid().ToString("N"),resultId=Guid.NewGuid().ToString("N");
    // The placeholder files stand in for a saved execution whose native-curves.bin can be
    // referenced.
    string executionPath=Path.Combine(parent,"reports","within-day-subnetworks",jobId,executionId);Directory.CreateDirectory(executionPath);foreach(var name in new[]{"input.json","result.json","native-curves.bin"})File.WriteAllText(Path.Combine(executionPath,name),"{}");
    string microExecution=Path.Combine(parent,"reports","micro-subnetworks",Guid.NewGuid().ToString("N"),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(microExecution);
    // The micro execution records a relative path to the native curves, which makes that execution
    // a dependency.
    NativeGltmMicro.RegisterDependency(new JsonObject{["nativeSource"]=new JsonObject{["path"]=Path.GetRelativePath(parent,Path.Combine(executionPath,"native-curves.bin")),["sha256"]="fixture"}},microExecution);
    // While the micro execution references it, Replace must keep the native execution and its
    // curve file.
    var retained=SimulationResultRetention.Replace(parent,identity.ProjectId,jobId,otherJobId,resultId);Check(retained["complete"]!.GetValue<bool>()&&retained["retainedNativeSources"]!.GetValue<int>()==1&&File.Exists(Path.Combine(executionPath,"native-curves.bin")),"Saved micro inputs retain their immutable GLTM source");
    // Deleting native-source.json removes the reference, so the next Replace must remove the whole
    // execution directory.
    File.Delete(Path.Combine(microExecution,"native-source.json"));retained=SimulationResultRetention.Replace(parent,identity.ProjectId,jobId,otherJobId,resultId);Check(retained["complete"]!.GetValue<bool>()&&!Directory.Exists(executionPath),"Unreferenced native executions can be reclaimed");
    File.WriteAllText(Path.Combine(parent,"fixture-input.json"),oracle.ToJsonString());File.WriteAllText(Path.Combine(parent,"fixture-result.json"),orderResult.ToJsonString());File.WriteAllText(Path.Combine(parent,"fixture-micro-plan.json"),fixture.ToJsonString());
    // After release the first key must no longer be current.
    NativeGltmResults.ReleaseProject(parent);Check(!NativeGltmResults.IsRegisteredCurrent(identity,identityFirst["key"]!.GetValue<string>()),"Closing results releases native curves");
    // The flags are constants; reaching this line means every check above passed.
    return new{scientificEquivalence=true,checks,inlineFileIdentity=true,metadataOpensWithoutFullDecode=true,sourceOracleImportedWithoutMaterialization=true,checksumFailureDetected=true,opening=true};
  }
}

/*
 * Stores simulated cumulative traffic curves as one binary blob of little-endian float64 (time,
 * value) pairs after an eight-byte header, described by a JSON descriptor that holds byte offsets,
 * counts, a SHA-256 of the raw bytes and turn-share change points. Write builds the blob either
 * inline as base64 or as a gzip file inside the project, and Reader later checks the descriptor,
 * header and hash before exposing Curve views over it. File-backed data is loaded through
 * LoadMemory into paged MemoryData and kept in a one-entry cache shared by all readers.
 * CompressExisting gzips an older uncompressed file in place after checking that it still
 * decompresses to the recorded length and hash.
 */
namespace BrasaRix.Desktop;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Globalization;
using System.IO.Compression;
using DynamicAssignment;
internal static class NativeGltmArchive
{
 /// <summary>
 /// Both Write and Reader compare against this string, so a descriptor written under any other
 /// value is rejected on load.
 /// </summary>
 internal const string Schema="brasarix.gltm-native-curves/1";
 /// <summary>
 /// Guards cachedMemory, which holds only the most recently loaded file; loading a different file
 /// replaces it.
 /// </summary>
 private static readonly object MemoryLock=new();
 private static CachedMemory? cachedMemory;
 /// <summary>
 /// True when the file on disk is either the raw blob of the expected length or a gzip file whose
 /// trailer records that length.
 /// </summary>
 internal static bool StoredLengthMatches(string path,long expected)
 {
  using var stream=File.OpenRead(path);
  if(stream.Length==expected)return true;
  // 18 bytes is the smallest gzip file (10-byte header plus 8-byte trailer); 31 and 139 are the
  // gzip magic bytes.
  if(stream.Length<18||stream.ReadByte()!=31||stream.ReadByte()!=139)return false;
  // The gzip trailer's last four bytes hold the uncompressed size modulo 2^32, which is why only
  // the low 32 bits of expected are compared.
  stream.Seek(-4,SeekOrigin.End);Span<byte> length=stackalloc byte[4];stream.ReadExactly(length);
  return BitConverter.ToUInt32(length)==(uint)expected;
 }
 /// <summary>
 /// Returns cached pages when path, size, both timestamps and hash all still match; otherwise it
 /// reads and hash-checks the whole file while holding the lock, so concurrent loads run one after
 /// another.
 /// </summary>
 private static MemoryData LoadMemory(string path,long length,string hash)
 {
  var info=new FileInfo(path);lock(MemoryLock){if(cachedMemory?.Path==path&&cachedMemory.Length==info.Length&&cachedMemory.Written==info.LastWriteTimeUtc&&cachedMemory.Created==info.CreationTimeUtc&&cachedMemory.Hash==hash)return cachedMemory.Data;
  using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1_048_576,FileOptions.SequentialScan);
  // Plain and gzip files are told apart by their first two bytes, and Position is reset so either
  // stream starts at byte zero.
  bool gzip=file.ReadByte()==31&&file.ReadByte()==139;file.Position=0;using var gz=gzip?new GZipStream(file,CompressionMode.Decompress,true):null;
  // MemoryData throws on a length or hash mismatch, so a failed load never replaces the cache
  // entry.
  var data=new MemoryData(gz??(Stream)file,length,hash);cachedMemory=new(path,info.Length,info.LastWriteTimeUtc,info.CreationTimeUtc,hash,data);return data;}
 }
 /// <summary>
 /// Returns an anonymous object with changed, original and final sizes; a file that already starts
 /// with the gzip magic is reported unchanged without further checks.
 /// </summary>
 internal static object CompressExisting(string path,long expectedLength,string expectedHash)
 {
  var before=new FileInfo(path);var beforeWrite=before.LastWriteTimeUtc;
  using(var probe=File.OpenRead(path))if(probe.ReadByte()==31&&probe.ReadByte()==139)return new{changed=false,original=before.Length,final=before.Length};
  // An uncompressed file must be exactly the recorded byte length before it is compressed.
  if(before.Length!=expectedLength)throw Invalid("Native GLTM file length changed.");
  var temp=path+".compressing-"+Guid.NewGuid().ToString("N");
  try
  {
   // The using block has to end before verification because disposing the GZipStream writes the
   // gzip trailer.
   using(var input=File.OpenRead(path))using(var output=File.Create(temp))using(var gzip=new GZipStream(output,CompressionLevel.Fastest))
   input.CopyTo(gzip,1_048_576);
   // Decompressing the temporary file through MemoryData checks both the exact length and the
   // SHA-256 against the descriptor before the original is replaced.
   using(var verifyInput=File.OpenRead(temp))using(var verify=new GZipStream(verifyInput,CompressionMode.Decompress))
   _=new MemoryData(verify,expectedLength,expectedHash);
   // Refresh re-reads size and write time so that a write to the source during compression aborts
   // the swap.
   before.Refresh();
   if(before.Length!=expectedLength||before.LastWriteTimeUtc!=beforeWrite)
   throw Invalid("Native GLTM archive changed during compression.");
   // The finally block removes the temporary file whenever an exception stops it from being moved
   // over the original.
   var final=new FileInfo(temp).Length;File.Move(temp,path,true);
   return new{changed=true,original=expectedLength,final};
  }finally{if(File.Exists(temp))File.Delete(temp);}
 }
 /// <summary>
 /// The detail only goes to the trace log; callers always receive the same localized generic
 /// message.
 /// </summary>
 private static InvalidDataException Invalid(string detail)
 { System.Diagnostics.Trace.TraceWarning(detail);
  return new InvalidDataException(StudioLocalization.Text("The saved simulation could not be read.")); }
 internal static bool IsNative(JsonElement result)=>result.TryGetProperty("nativeCurves",out var curves)&&
  curves.TryGetProperty("schema",out var s)&&s.GetString()==Schema;
 /// <summary>
 /// With a null target the blob is kept in memory and returned as dataBase64; otherwise it is
 /// gzip-written to a temporary file and moved to target.FilePath. Offsets in the descriptor always
 /// count uncompressed bytes.
 /// </summary>
 internal static JsonObject Write(AggregateGltmResult load,AggregateDynamicRouting routing,
  DynamicAssignmentNetwork network,double[] policyClock,IReadOnlyDictionary<string,double> lengths,Target? target=null,
  CancellationToken token=default,bool fixedTurnShares=false,IReadOnlyList<string>? modelRoadOrder=null)
 {
  var curves=new JsonArray();var roads=new JsonArray();var origins=new JsonArray();
  // Without an explicit order, roads keep the network's arc order, so each linkIndex equals the
  // arc's position.
  var modelOrder=modelRoadOrder??network.Arcs.Select(a=>a.Id).ToArray();
  // ToDictionary throws on a repeated id, and the following check requires the model order to name
  // exactly the network's arcs.
  var modelIndices=modelOrder.Select((id,index)=>(id,index)).ToDictionary(p=>p.id,p=>p.index,StringComparer.Ordinal);
  if(modelIndices.Count!=network.Arcs.Count||network.Arcs.Any(a=>!modelIndices.ContainsKey(a.Id)))
  throw Invalid("Native/model road identities differ.");
  using var memory=target==null?new MemoryStream():null;
  var temporary=target==null?null:target.FilePath+".writing-"+Guid.NewGuid().ToString("N");
  try
  {
   if(target!=null)Directory.CreateDirectory(Path.GetDirectoryName(target.FilePath)!);
   using var file=temporary==null?null:new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,
    FileShare.None,1_048_576,FileOptions.SequentialScan);
   using var gzip=file==null?null:new GZipStream(file,CompressionLevel.Fastest,true);
   // GZipStream cannot report its position, so CountingOutput counts the uncompressed bytes
   // written and supplies the offsets.
   Stream output=gzip!=null?new CountingOutput(gzip):memory!;
   using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
   var monitor=SimulationActivity.Current;
   if(target!=null)monitor?.Note(StudioLocalization.Format("Writing native curves to {0}",target.FilePath));
   var progress=System.Diagnostics.Stopwatch.StartNew();
   // Every byte passes through here so the stored SHA-256 covers exactly the uncompressed blob; a
   // progress note is posted at most once a second.
   Action<ReadOnlySpan<byte>> append=bytes=>
   {
    if(progress.ElapsedMilliseconds>=1_000)
    { monitor?.Note(StudioLocalization.Format("Writing native curves — {0} MB",
      (output.Position/1_048_576d).ToString("0.0",CultureInfo.CurrentCulture)));
     progress.Restart(); }
    output.Write(bytes);hash.AppendData(bytes);
   };
   // Header the Reader requires at offset 0, which is why every curve offset is at least 8.
   append("MSGLTM01"u8);
   var buffer=new double[16_384];
   // Writes a profile as interleaved (time, value) pairs and returns its index in curves, which
   // roads and origins refer to. Profiles with no points fail on Times[0].
   int R(string kind,string id,DynamicAssignment.FunctionalTime.PiecewiseAffineProfile profile)
   {
    token.ThrowIfCancellationRequested();
    var offset=output.Position;
    var count=profile.Times.Count;
    for(int i=0;i<count;)
    {
     token.ThrowIfCancellationRequested();
     // buffer holds 8,192 pairs, so a profile of 20,000 points is written as chunks of 8,192,
     // 8,192 and 3,616 pairs.
     var chunk=Math.Min(buffer.Length/2,count-i);
     for(int j=0;j<chunk;j++){buffer[2*j]=profile.Times[i+j];buffer[2*j+1]=profile.Values[i+j];}
     append(System.Runtime.InteropServices.MemoryMarshal.AsBytes(buffer.AsSpan(0,chunk*2)));
     i+=chunk;
    }
    // Inline results are limited to 16,000,000 bytes, the same limit the Reader enforces on
    // dataBase64.
    if(target==null&&output.Length>16_000_000)throw new InvalidOperationException("Large native GLTM results require a project archive target.");
    int index=curves.Count;
    curves.Add(new JsonObject{["kind"]=kind,["id"]=id,["offset"]=offset,["count"]=count,
     ["firstTime"]=profile.Times[0],["lastTime"]=profile.Times[^1],["firstValue"]=profile.Values[0],["lastValue"]=profile.Values[^1]});
    return index;
   }
   foreach(var road in network.Arcs)
   {
    var entry=R("entries",road.Id,load.Entries[road.Id]);
    var exit=R("exits",road.Id,load.Exits[road.Id]);
    var opportunityOffset=output.Position;
    var opportunities=load.ExitOpportunities.GetValueOrDefault(road.Id)??[];
    // Exit flags are packed eight per byte, least significant bit first: 10 flags need 2 bytes and
    // flag 9 sets bit 1 of byte 1.
    var optionBits=new byte[(opportunities.Count+7)/8];
    for(int i=0;i<opportunities.Count;i++)if(opportunities[i])optionBits[i>>3]|=(byte)(1<<(i&7));
    append(optionBits);
    roads.Add(new JsonObject{["id"]=road.Id,["tail"]=road.TailNodeId,["head"]=road.HeadNodeId,["linkIndex"]=modelIndices[road.Id],
     ["entry"]=entry,["exit"]=exit,["numericalLengthMetres"]=lengths[road.Id],
     ["freeRunningTimeSeconds"]=load.FreeRunningTimes[road.Id],
     ["exitOpportunities"]=new JsonObject{["offset"]=opportunityOffset,["count"]=opportunities.Count}});
   }
   // Origins are written in ordinal id order so the layout does not depend on dictionary order.
   foreach(var node in load.OriginAdmissions.Keys.Order(StringComparer.Ordinal))
    origins.Add(new JsonObject{["node"]=node,["queue"]=R("originQueues",node,load.OriginQueues[node]),
     ["departures"]=R("originDepartures",node,load.OriginDepartures[node]),
     ["admissions"]=R("originAdmissions",node,load.OriginAdmissions[node])});
   var turns=new JsonArray();
   foreach(var arc in network.Arcs)
   {
    turns.Add(new JsonObject{["incoming"]=arc.Id,["changes"]=RoutingCurves(arc.HeadNodeId,arc.Id)});
   }
   var origin=new JsonArray();
   // Only origins that have admitted or departed something by the final time get routing entries.
   foreach(var node in load.OriginAdmissions.Keys.Where(
    n=>load.OriginAdmissions[n].Values[^1]>0||load.OriginDepartures[n].Values[^1]>0)
    .Order(StringComparer.Ordinal))
   {
    origin.Add(new JsonObject{["node"]=node,["changes"]=RoutingCurves(node,"")});
   }
   monitor?.Note(StudioLocalization.Text("Flushing native curves to disk"));
   // Flushing, then disposing gzip (which leaves file open) writes the gzip trailer, so
   // file.Length below is the final compressed size and file.Flush(true) pushes it to disk.
   output.Flush();gzip?.Dispose();file?.Flush(true);
   var bin=new JsonObject{["schema"]=Schema,["encoding"]="float64-le-interleaved/1",["byteLength"]=output.Length,
    ["sha256"]=Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(),["curves"]=curves};
   // Roads are re-sorted by linkIndex because Reader requires each road's linkIndex to equal its
   // array position; DeepClone detaches each node from the roads array.
   bin["roads"]=new JsonArray(roads.OrderBy(a=>a!.AsObject()["linkIndex"]!.GetValue<int>())
    .Select(a=>(JsonNode)a!.DeepClone()).ToArray());
   bin["origins"]=origins;
   bin["routing"]=new JsonObject{["policyClock"]=JsonSerializer.SerializeToNode(policyClock),
    ["turns"]=turns,["origins"]=origin};
   bin["physical"]=JsonSerializer.SerializeToNode(new{load.CompletedVolume,load.RemainingAtOrigins,
    load.RemainingInNetwork,load.MaximumConservationResidual,load.OriginDemand,
    load.SendingRoundoffAdjustmentVehicles},new JsonSerializerOptions(JsonSerializerDefaults.Web));
   bin["startSeconds"]=policyClock[0];bin["endSeconds"]=policyClock[^1];
   bin["derivativeSide"]="right; final horizon uses left segment";
   // For inline data the base64 blob is the only copy of the bytes.
   if(target==null)bin["dataBase64"]=Convert.ToBase64String(memory!.ToArray());
   else
   {
    bin["compression"]="gzip";bin["storedByteLength"]=file!.Length;file.Dispose();
    // The move does not overwrite an existing file; clearing temporary keeps the finally block
    // from deleting the moved file.
    File.Move(temporary!,target.FilePath,false);temporary=null;
    // Stored relative to the project with forward slashes, in the form Reader.Contained resolves
    // against the project directory.
    bin["path"]=Path.GetRelativePath(target.ProjectDirectory,target.FilePath).Replace('\\','/');
    monitor?.Note(StudioLocalization.Format("Native curves saved — {0} MB",
     (bin["byteLength"]!.GetValue<long>()/1_048_576.0).ToString("0.0",CultureInfo.CurrentCulture)));
   }
   return bin;
  }finally{if(temporary!=null&&File.Exists(temporary))File.Delete(temporary);}
  // Records shares only where they change: one row per policy interval, skipping rows equal to the
  // previous one and leaving out zero shares.
  JsonArray RoutingCurves(string node,string incoming)
  {
    // For a road, an extra empty arc id is asked for after the outgoing arcs; origins, called with
    // an empty incoming id, get none.
    var order=network.GetOutgoingArcs(node).Select(a=>a.Id)
     .Concat(incoming.Length==0?Array.Empty<string>():[""]).ToArray();
    JsonArray curves=[];double[]? previous=null;
    // With fixed turn shares only the first interval is read for roads, giving a single change
    // point; origins always scan every interval.
    int last=fixedTurnShares&&incoming.Length>0?1:policyClock.Length-1;
    for(int i=0;i<last;i++)
    {
    token.ThrowIfCancellationRequested();
    var row=order.Select(id=>routing.GetShare(node,incoming,id,i)).ToArray();
    // The first row is always kept because previous starts null, so any scan of at least one
    // interval yields one change point for Choices to use.
    if(previous!=null&&row.SequenceEqual(previous))continue;
    previous=row;
    JsonArray choices=[];
    for(int j=0;j<row.Length;j++)if(row[j]>0)choices.Add(new JsonObject{["arc"]=order[j],["share"]=row[j]});
    curves.Add(new JsonObject{["time"]=policyClock[i],["choices"]=choices});
    }
    return curves;
  }
 }
 internal sealed record Target(string ProjectDirectory,string FilePath);
 /// <summary>
 /// Gives read access to a stored blob from either the inline base64 or the project file, with
 /// descriptor arrays exposed as elements. Road positions are linkIndex values.
 /// </summary>
 internal sealed class Reader:IDisposable
 {
  private readonly byte[]? memory;private readonly MemoryData? data;
  private readonly string? sourcePath;private readonly long sourceLength;private readonly DateTime sourceWritten,sourceCreated;
  /// <summary>
  /// Inline data is always current; file data is current while the file's size and both timestamps
  /// match those seen at load.
  /// </summary>
  internal bool IsCurrent=>sourcePath==null||
   new FileInfo(sourcePath) is{Exists:true}info&&info.Length==sourceLength&&
   info.LastWriteTimeUtc==sourceWritten&&info.CreationTimeUtc==sourceCreated;
  internal JsonElement Descriptor{get;}
  internal Curve[] Curves{get;}internal JsonElement[] Roads{get;}internal JsonElement[] Origins{get;}
  internal Dictionary<string,JsonElement[]> Turns{get;}
  internal double Start=>Descriptor.GetProperty("startSeconds").GetDouble();
  internal double End=>Descriptor.GetProperty("endSeconds").GetDouble();
  internal Reader(JsonElement descriptor,string? projectDirectory=null)
  {
   // Cloning keeps the descriptor usable after the JsonDocument it came from is disposed.
   Descriptor=descriptor.Clone();descriptor=Descriptor;
   if(descriptor.GetProperty("schema").GetString()!=Schema||
    descriptor.GetProperty("encoding").GetString()!="float64-le-interleaved/1")throw Invalid("Unsupported native GLTM archive.");
   var length=descriptor.GetProperty("byteLength").GetInt64();
   if(!BitConverter.IsLittleEndian||length<8)throw Invalid("Invalid native GLTM encoding.");
   if(descriptor.TryGetProperty("dataBase64",out var inline))
   {
    memory=Convert.FromBase64String(inline.GetString()!);
    // ToHexString gives uppercase hex while Write stores lowercase, hence the case-insensitive
    // comparison.
    if(memory.Length>16_000_000||
     memory.Length!=length||!Convert.ToHexString(SHA256.HashData(memory)).Equals(
      descriptor.GetProperty("sha256").GetString(),StringComparison.OrdinalIgnoreCase))
     throw Invalid("Native GLTM checksum changed.");
   }
   else
   {
    if(projectDirectory==null)throw Invalid("A project boundary is required for native GLTM data.");
    // The stored path is resolved only inside projectDirectory.
    var path=Contained(projectDirectory,descriptor.GetProperty("path").GetString()!);
    data=LoadMemory(path,length,descriptor.GetProperty("sha256").GetString()!);
    var source=new FileInfo(path);sourcePath=path;sourceLength=source.Length;
    sourceWritten=source.LastWriteTimeUtc;sourceCreated=source.CreationTimeUtc;
   }
   try
   {
    // File-backed bytes are read back from the paged copy, not the disk, so the header is checked
    // against the hashed data.
    byte[] header=new byte[8];if(memory!=null)memory.AsSpan(0,8).CopyTo(header);else data!.Copy(0,header);
    if(!((ReadOnlySpan<byte>)header).SequenceEqual("MSGLTM01"u8))throw Invalid("Invalid native GLTM header.");
    // Each Curve checks its own offset and count against byteLength as it is built.
    Curves=[.. descriptor.GetProperty("curves").EnumerateArray().Select(c=>new Curve(this,c,length))];
    Roads=[.. descriptor.GetProperty("roads").EnumerateArray()];
    Origins=[.. descriptor.GetProperty("origins").EnumerateArray()];
    Turns=descriptor.GetProperty("routing").GetProperty("turns").EnumerateArray()
     .ToDictionary(t=>t.GetProperty("incoming").GetString()!,
      t=>t.GetProperty("changes").EnumerateArray().ToArray(),StringComparer.Ordinal);
    // Rejects a road whose linkIndex differs from its position or any repeated road id, so Entry
    // and Exit can index Roads directly.
    if(Roads.Where((a,i)=>a.GetProperty("linkIndex").GetInt32()!=i).Any()||
     Roads.Select(a=>a.GetProperty("id").GetString()).Distinct().Count()!=Roads.Length)
     throw Invalid("Invalid native GLTM road index.");
   }catch{Dispose();throw;}
  }
  /// <summary>
  /// Returns the full path of relative under root, rejecting rooted paths, paths that normalize
  /// outside root, and paths through reparse points.
  /// </summary>
  internal static string Contained(string root,string relative)
  {
   // The trailing separator keeps a sibling such as "project2" from passing the prefix test for
   // "project".
   var containing=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+
    Path.DirectorySeparatorChar;
   var full=Path.GetFullPath(Path.Combine(root,relative));
   if(Path.IsPathRooted(relative)||!full.StartsWith(containing,StringComparison.OrdinalIgnoreCase))
    throw Invalid("Native GLTM data must belong to the project.");
   // Walks from the file up through its parent directories while their full names are at least as
   // long as the root prefix.
   for(FileSystemInfo?info=new FileInfo(full);info is not null&&info.FullName.Length>=containing.Length;
     info=info is FileInfo file?file.Directory:((DirectoryInfo)info).Parent)
    if((info.Attributes&FileAttributes.ReparsePoint)!=0)
     throw Invalid("Linked native GLTM paths are unsupported.");
   return full;
  }
  internal double Double(long offset)
  =>memory!=null?BitConverter.ToDouble(memory,checked((int)offset)):
    data!.Double(offset);
  /// <summary>
  /// On the paged path the bytes are copied straight into the result array's memory; inline offsets
  /// must fit in an int or the checked cast throws.
  /// </summary>
  internal double[] Doubles(long offset,int count)
  {
   var result=new double[count];
   if(memory==null)data!.Copy(offset,System.Runtime.InteropServices.MemoryMarshal.AsBytes(result.AsSpan()));
   else System.Runtime.InteropServices.MemoryMarshal.Cast<byte,double>(
    memory.AsSpan(checked((int)offset),checked(count*sizeof(double)))).CopyTo(result);
   return result;
  }
  internal byte[] Bytes(long offset,int count)
  {
   var result=new byte[count];
   if(memory==null)data!.Copy(offset,result);
   else memory.AsSpan(checked((int)offset),count).CopyTo(result);
   return result;
  }
  /// <summary>
  /// Hashes the traffic content in a fixed order, independent of descriptor layout: curves by kind
  /// then ordinal id, exit flags, free-running times and physical totals. Routing shares and the
  /// policy clock are not included.
  /// </summary>
  internal string PhysicalDigest()
  {
   using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
   // Each string is prefixed with its UTF-8 byte length so that "ab","c" and "a","bc" hash
   // differently.
   void Text(string value){var bytes=System.Text.Encoding.UTF8.GetBytes(value);hash.AppendData(BitConverter.GetBytes(bytes.Length));hash.AppendData(bytes);}
   void Number(double value)=>hash.AppendData(BitConverter.GetBytes(value));
   var curves=Descriptor.GetProperty("curves").EnumerateArray().Select((c,i)=>(c,i)).ToArray();
   foreach(var kind in new[]{"entries","exits","originQueues","originDepartures","originAdmissions"})
   {
    foreach(var (descriptor,curveIndex)in curves.Where(r=>r.c.GetProperty("kind").GetString()==kind).
     OrderBy(r=>r.c.GetProperty("id").GetString(),StringComparer.Ordinal))
    {Text(descriptor.GetProperty("id").GetString()!);var curve=Curves[curveIndex];Number(curve.Count);
     // Hashes each curve's raw pairs 4,096 at a time, 64 KiB per read.
     for(int start=0;start<curve.Count;){var chunk=Math.Min(4096,curve.Count-start);hash.AppendData(Bytes(curve.Offset+16L*start,chunk*16));start+=chunk;}}
   }
   foreach(var road in Roads.OrderBy(r=>r.GetProperty("id").GetString(),StringComparer.Ordinal))
   {
    Text(road.GetProperty("id").GetString()!);
    var opportunities=road.GetProperty("exitOpportunities");
    int count=opportunities.GetProperty("count").GetInt32();
    var packed=Bytes(opportunities.GetProperty("offset").GetInt64(),(count+7)/8);
    // Flags are unpacked to one byte each, 0 or 1, in runs of up to 65,536, so the digest does not
    // depend on the bit packing.
    var bits=new byte[Math.Min(65_536,Math.Max(1,count))];
    for(int start=0;start<count;)
    {for(int i=0,n=Math.Min(bits.Length,count-start);i<n;i++)bits[i]=(byte)((packed[(start+i)>>3]&(1<<((start+i)&7)))!=0?1:0);
     hash.AppendData(bits,0,Math.Min(bits.Length,count-start));start+=Math.Min(bits.Length,count-start);}
   }
   foreach(var road in Roads.OrderBy(r=>r.GetProperty("id").GetString(),StringComparer.Ordinal))
   {Text(road.GetProperty("id").GetString()!);Number(road.GetProperty("freeRunningTimeSeconds").GetDouble());}
   var physical=Descriptor.GetProperty("physical");
   foreach(var name in new[]{"completedVolume","remainingAtOrigins","remainingInNetwork",
    "maximumConservationResidual","originDemand","sendingRoundoffAdjustmentVehicles"})Number(physical.GetProperty(name).GetDouble());
   return Convert.ToHexString(hash.GetHashAndReset());
  }
  internal Curve Entry(int road)=>Curves[Roads[road].GetProperty("entry").GetInt32()];
  internal Curve Exit(int road)=>Curves[Roads[road].GetProperty("exit").GetInt32()];
  internal JsonElement[] Choices(string incoming,double time)=>Choices(Turns[incoming],time);
  /// <summary>
  /// Uses the last change whose time is at or before time; a time before the first change uses the
  /// first change.
  /// </summary>
  internal static JsonElement[] Choices(JsonElement[] changes,double time)
  {int index=0;while(index+1<changes.Length&&changes[index+1].GetProperty("time").GetDouble()<=time)index++;
   return changes[index].GetProperty("choices").EnumerateArray().ToArray();}
  /// <summary>
  /// The entry count at time is the rank of the vehicle entering then, and the exit curve's inverse
  /// gives when that rank leaves. Entering at 100 s at rank 50 and leaving at 160 s gives 60 s,
  /// raised to the free-running time if that is larger; null if the exit count never reaches the
  /// rank.
  /// </summary>
  internal double? TravelTime(int road,double time)
  {var end=Entry(road).Value(time);var departure=Exit(road).Inverse(end);
   return double.IsFinite(departure)?Math.Max(Roads[road].GetProperty("freeRunningTimeSeconds").GetDouble(),departure-time):null;}
  public void Dispose(){}
 }
 /// <summary>
 /// A view of one curve's (time, value) pairs in the blob, read through its Reader; times are
 /// assumed nondecreasing, and values too for Inverse.
 /// </summary>
 internal sealed class Curve
 {
  private readonly Reader reader;internal long Offset{get;}internal int Count{get;}
  internal Curve(Reader reader,JsonElement c,long length){this.reader=reader;Offset=c.GetProperty("offset").GetInt64();Count=c.GetProperty("count").GetInt32();
   // At least two points are needed for a segment, and all Count*16 bytes must lie between the
   // header and byteLength.
   if(Count<2||Offset<8||Offset>length-Count*16L)throw Invalid("Invalid native GLTM curve index.");}
  internal double Time(int k)=>reader.Double(Offset+16L*k);
  internal double CountAt(int k)=>reader.Double(Offset+16L*k+8);
  /// <summary>
  /// Binary search for the last point with Time&lt;=t, capped at Count-2 so i+1 exists. Times
  /// [0,10,20] and t=20 give 1, using the left segment at the horizon.
  /// </summary>
  internal int Segment(double t)
  {int lo=0,hi=Count-1;while(lo<hi){int mid=lo+(hi-lo+1)/2;if(Time(mid)<=t)lo=mid;else hi=mid-1;}return Math.Min(Count-2,lo);}
  /// <summary>
  /// Clamps to the end values outside the time range and interpolates linearly inside it.
  /// </summary>
  internal double Value(double t)
  {if(t<=Time(0))return CountAt(0);if(t>=Time(Count-1))return CountAt(Count-1);int i=Segment(t);
   return CountAt(i)+(t-Time(i))/(Time(i+1)-Time(i))*(CountAt(i+1)-CountAt(i));}
  /// <summary>
  /// At a breakpoint Segment picks the segment to the right, so this is the right derivative,
  /// except at the last time where the left segment is used; outside the range it is 0.
  /// </summary>
  internal double Slope(double t){if(t<Time(0)||t>Time(Count-1))return 0;int i=Segment(t);return(CountAt(i+1)-CountAt(i))/(Time(i+1)-Time(i));}
  /// <summary>
  /// Finds the first point whose value reaches rank and interpolates back in time. Values [0,10,30]
  /// at times [0,5,15] and rank 20 give 5+(10/20)*10=10.
  /// </summary>
  internal double Inverse(double rank)
  {if(rank<=CountAt(0))return Time(0);if(rank>CountAt(Count-1))return double.PositiveInfinity;int lo=1,hi=Count-1;
   while(lo<hi){int mid=lo+(hi-lo)/2;if(CountAt(mid)>=rank)hi=mid;else lo=mid+1;}
   return Time(lo-1)+(rank-CountAt(lo-1))/(CountAt(lo)-CountAt(lo-1))*(Time(lo)-Time(lo-1));}
  /// <summary>
  /// Returns the interleaved pairs from the segment holding start through the point after the
  /// segment holding end.
  /// </summary>
  internal double[] Window(double start,double end){int a=Segment(start),b=Math.Min(Count-1,Segment(end)+1);return reader.Doubles(Offset+16L*a,checked((b-a+1)*2));}
  internal double[] All()=>reader.Doubles(Offset,checked(Count*2));
 }
 /// <summary>
 /// Write-only wrapper that counts bytes passed to target; Position and Length report that count
 /// and seeking throws.
 /// </summary>
 private sealed class CountingOutput(Stream target):Stream
 {
  private long written;
  public override bool CanRead=>false;public override bool CanSeek=>false;public override bool CanWrite=>true;
  public override long Length=>written;
  public override long Position{get=>written;set=>throw new NotSupportedException();}
  public override void Flush()=>target.Flush();
  public override void Write(byte[] buffer,int offset,int count){target.Write(buffer,offset,count);written+=count;}
  public override void Write(ReadOnlySpan<byte> buffer){target.Write(buffer);written+=buffer.Length;}
  public override int Read(byte[] buffer,int offset,int count)=>throw new NotSupportedException();
  public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException();
  public override void SetLength(long value)=>throw new NotSupportedException();
 }
 /// <summary>
 /// Holds the uncompressed blob as 16 MiB pages, so no single array has to hold the whole file.
 /// </summary>
 private sealed class MemoryData
 {
  private const int PageSize=16_777_216;private readonly byte[][] pages;
  internal MemoryData(Stream input,long length,string expectedHash)
  {
   // 40,000,000 bytes give three pages of 16,777,216, 16,777,216 and 6,445,568 bytes.
   pages=new byte[checked((int)((length+PageSize-1)/PageSize))][];
   using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var remaining=length;
   for(int i=0;i<pages.Length;i++){var page=new byte[(int)Math.Min(PageSize,remaining)];input.ReadExactly(page);hash.AppendData(page);pages[i]=page;remaining-=page.Length;}
   // The stream must end exactly at length; trailing bytes count as a mismatch, as does a wrong
   // hash.
   if(input.ReadByte()!=-1||!Convert.ToHexString(hash.GetHashAndReset()).Equals(expectedHash,StringComparison.OrdinalIgnoreCase))throw Invalid("Native GLTM checksum changed.");
  }
  internal double Double(long offset)
  {int page=checked((int)(offset/PageSize));int inside=(int)(offset%PageSize);
   // A double lying wholly inside one page is read directly; one spanning a page boundary is
   // assembled through Copy.
   if(inside<=pages[page].Length-8)return BitConverter.ToDouble(pages[page],inside);
   Span<byte> value=stackalloc byte[8];Copy(offset,value);return BitConverter.ToDouble(value);}
  internal void Copy(long offset,Span<byte> target)
  {while(!target.IsEmpty){int page=checked((int)(offset/PageSize));int inside=(int)(offset%PageSize);
    var count=Math.Min(target.Length,pages[page].Length-inside);pages[page].AsSpan(inside,count).CopyTo(target);target=target[count..];offset+=count;}}
 }
 /// <summary>
 /// Cache key for LoadMemory; Data is reused only while every other field matches the file.
 /// </summary>
 private sealed record CachedMemory(string Path,long Length,DateTime Written,DateTime Created,string Hash,MemoryData Data);
}

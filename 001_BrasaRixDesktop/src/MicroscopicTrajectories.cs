/*
 * Writes and reads a gzip-compressed binary record of microscopic simulation samples, with a JSON
 * index beside it. Writer takes one call per sample, in rising time order. It stores each
 * vehicle's state, per-link boundary count deltas and per-link statistics, which it spreads over
 * 64 in-memory partitions. Complete then sorts those statistics into one contiguous history block
 * per link, compresses the stream to the data path and writes the index. Register checks both
 * files against their descriptor digests, decompresses the data into memory and caches it in
 * Sources, guarded by Sync; DispatchAsync later answers frame sampling and per-link chart requests
 * from that copy while the project revision and both file stamps still match.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MicroscopicSimulation.HighPerformance;
using BrasaRix.Desktop;

namespace BrasaRix.Desktop;

internal static class MicroscopicTrajectories
{
internal const string Schema=
"brasarix.microscopic-trajectories/3";
private const string PreviousSchema=
"brasarix.microscopic-trajectories/2";
private static readonly byte[] Magic="MSTRJ003"u8.ToArray();
/// <summary>
/// Each vehicle state takes 28 bytes: vehicle number, link and lane as 32-bit integers at offsets
/// 0, 4 and 8, then position and speed as little-endian doubles at 12 and 20.
/// </summary>
private const int StateBytes=28;
/// <summary>
/// A link history record drops the link number of Statistic and keeps sample, count and speed sum
/// in 4+4+8 bytes; the link is implied by the RoadSeries block the record sits in.
/// </summary>
private const int HistoryBytes=16;
/// <summary>
/// A boundary record is a 32-bit link number followed by two 64-bit deltas, 4+8+8 bytes; the same
/// constant also gives the offset 20 of the speed field in a state record.
/// </summary>
private const int BoundaryBytes=20;
/// <summary>
/// Link statistics are spread over this many buffers by link modulo 64, so Complete can sort one
/// partition at a time.
/// </summary>
private const int Partitions=64;

/// <summary>
/// The index sits beside the data with the extension replaced, e.g. run.bin becomes run.index.json.
/// </summary>
internal static string IndexPath(string path)=>
Path.ChangeExtension(path,".index.json");

/// <summary>
/// Returns the lowercase hexadecimal SHA-256 of the whole file; Register compares these digests
/// with the descriptor.
/// </summary>
internal static string Hash(string path)
{
	using var stream=File.OpenRead(path);
	return Convert.ToHexString(
		SHA256.HashData(stream)).ToLowerInvariant();
}

/// <summary>
/// Builds the descriptor that Register later reads: schema, project-relative paths and digests of
/// both files, so both files must already exist, i.e. Complete has run.
/// </summary>
internal static System.Text.Json.Nodes.JsonObject Describe(
string project,string path)=>new()
{
["schema"]=Schema,
["path"]=Path.GetRelativePath(project,path),
["sha256"]=Hash(path),
["index"]=new JsonObject
{
["path"]=Path.GetRelativePath(
		project,IndexPath(path)),
["sha256"]=Hash(IndexPath(path))
}
};

/// <summary>
/// Produces per-sample network totals. Indexes from Writer carry SpeedSum on every sample;
/// otherwise the sums are rebuilt by adding up each road history block, checking that sample
/// numbers rise and stay inside the clock. Mean speed is 3.6 times sum over count, e.g. 10 vehicles
/// summing 100 give 36; samples with no vehicles get null.
/// </summary>
private static JsonObject NetworkHistory(Stream stream,Index index)
{
	var sums=new double[index.Samples.Length];
	if(index.Samples.All(s=>s.SpeedSum.HasValue))
	{
		for(int n=0;n<sums.Length;n++)
			sums[n]=index.Samples[n].SpeedSum!.Value;
	}
	else
	{
		// leaveOpen is true so disposing the reader leaves the cached memory stream open.
		using var reader=new BinaryReader(stream,Encoding.UTF8,true);
		foreach(var road in index.Roads)
		{
			stream.Position=road.Offset;
			int previousSample=-1;
			for(int n=0;n<road.Count;n++)
			{
				int sample=reader.ReadInt32();
				int roadCount=reader.ReadInt32();
				double roadSpeedSum=reader.ReadDouble();
				if(sample<=previousSample||sample>=sums.Length||
					roadCount<=0||!double.IsFinite(roadSpeedSum))
					throw new InvalidDataException(
						"Invalid microscopic network history.");
				sums[sample]+=roadSpeedSum;
				previousSample=sample;
			}
		}
	}
	return new JsonObject
	{
		["vehicles"]=JsonSerializer.SerializeToNode(
			index.Samples.Select(s=>s.Count)),
		["meanSpeedKph"]=JsonSerializer.SerializeToNode(
			index.Samples.Select((s,i)=>s.Count>0
				?3.6*sums[i]/s.Count:(double?)null)),
		["stoppedVehicles"]=JsonSerializer.SerializeToNode(
			index.Samples.Select(s=>s.StoppedCount))
	};
}

/// <summary>
/// Offset is the byte position of the sample's first state record in the uncompressed stream,
/// counting the magic header; its Count states are followed by BoundaryCount boundary records.
/// </summary>
internal sealed record Observation(
double Time,
long Offset,
int Count,
int BoundaryCount=0,
double? SpeedSum=null,
int? StoppedCount=null);

/// <summary>
/// Offset and Count locate a link's contiguous run of 16-byte history records, one for each sample
/// in which the link had vehicles.
/// </summary>
internal sealed record RoadSeries(int Link,long Offset,int Count);

internal sealed record Index(
string Schema,
long Positions,
Observation[] Samples,
string[] Vehicles,
RoadSeries[] Roads,
bool ExactBoundaryCounts=false);

/// <summary>
/// Intermediate 20-byte partition record; the link is kept so records can be grouped by link before
/// they are copied into their RoadSeries block.
/// </summary>
private readonly record struct Statistic
(int Link,int Sample,int Count,double SpeedSum);

/// <summary>
/// Single-use writer: construct it, call Observe, Append or AppendWithBoundaries once per sample,
/// then call Complete; Dispose releases the buffers whether or not Complete ran.
/// </summary>
internal sealed class Writer:IDisposable
{
private readonly ResultMemoryStream data;
private readonly string path;
private readonly Dictionary<string,int> vehicleIds=
	new(StringComparer.Ordinal);
private readonly List<string> vehicles=[];
private readonly List<Observation> samples=[];
/// <summary>
/// Number of samples each link appeared in; Complete uses it to size each link's history block.
/// </summary>
private readonly Dictionary<int,int> roadCounts=[];
private readonly BinaryWriter[] partitions=
	new BinaryWriter[Partitions];
/// <summary>
/// Staging buffer for up to 4096 state records per write; AppendWithBoundaries also reuses its
/// first 20 bytes for boundary records once the states are flushed.
/// </summary>
private readonly byte[] bytes=new byte[StateBytes*4096];
private CompactVehicleSnapshot[] snapshots=[];
private CompactLaneMeasurement[] measurements=[];
/// <summary>
/// Cumulative arrivals and departures per link at the previous sample, subtracted to get
/// per-interval deltas.
/// </summary>
private Dictionary<int,(long Arrivals,long Departures)>
	previousBoundaries=[];
/// <summary>
/// Cumulative count of Admit calls per link; it is never reset and is added to every later sample's
/// cumulative arrivals.
/// </summary>
private readonly Dictionary<int,long> admissions=[];
/// <summary>
/// Null until the first sample, then fixed by whether that sample had boundary measurements; every
/// later sample must match.
/// </summary>
private bool? exactBoundaryCounts;
private bool completed;

internal long Positions{get;private set;}

internal void Admit(int link)
{
	// A missing link reads as zero, so the first admission stores 1; checked throws
	// OverflowException instead of wrapping.
	admissions.TryGetValue(link,out long admitted);
	admissions[link]=checked(admitted+1);
}

/// <summary>
/// Fails early if either output already exists; data stays in memory until Complete writes both
/// files with create-new semantics.
/// </summary>
internal Writer(string path)
{
	this.path=Path.GetFullPath(path);
	if(File.Exists(IndexPath(path)))
		throw new IOException(
			"Trajectory index already exists.");
	if(File.Exists(path))
		throw new IOException(
			"Trajectory data already exists.");
	data=new ResultMemoryStream();
	data.Write(Magic);
}

internal void Observe(CompactTimeStepSimulator simulator)
{
	// Grows the reusable snapshot buffer to at least the vehicle count, doubling plus 64 to limit
	// reallocations; e.g. an empty buffer and 10 vehicles give Max(10, 0*2+64), which is 64.
	if(snapshots.Length<simulator.VehicleCount)
		snapshots=new CompactVehicleSnapshot[Math.Max(
			simulator.VehicleCount,snapshots.Length*2+Partitions)];
	if(measurements.Length!=simulator.LaneCount)
		measurements=new CompactLaneMeasurement[simulator.LaneCount];
	simulator.CopyLaneMeasurements(measurements);
	int count=simulator.CopyVehicleSnapshots(snapshots);
	// Time is rounded to one decimal place before it enters the clock.
	AppendWithBoundaries(Math.Round(simulator.Time,1),
		snapshots,count,measurements);
	// Clearing the copied entries drops references to old snapshots before the buffer is reused.
	Array.Clear(snapshots,0,count);
}

/// <summary>
/// Appends without boundary data; a writer must use this form for all of its samples or for none of
/// them.
/// </summary>
internal void Append(double time,CompactVehicleSnapshot[] values,
int count)=>AppendWithBoundaries(time,values,count,null);

internal void AppendWithBoundaries(double time,
CompactVehicleSnapshot[] values,int count,
CompactLaneMeasurement[]? boundaries)
{
	// Sample times must strictly rise; the readers' binary search and per-interval rates depend on
	// that order.
	if(completed||!double.IsFinite(time)||count<0||count>values.Length
		||samples.Count>0&&time<=samples[^1].Time)
		throw new InvalidDataException(
			"Invalid microscopic observation order.");
	if(exactBoundaryCounts is {} expected&&
		expected!=(boundaries is not null))
		throw new InvalidDataException(
			"Inconsistent microscopic boundary observations.");
	exactBoundaryCounts=boundaries is not null;
	// The observation is recorded with the current stream position, so the state records written
	// below start exactly at its Offset; the speed and stop totals are filled in afterwards.
	int index=samples.Count;
	samples.Add(new Observation(time,data.Position,count));
	var lanes=new Dictionary<int,(int Count,double SpeedSum)>();
	int filled=0,stopped=0;double speedSum=0;
	for(int n=0;n<count;n++)
	{
		var state=values[n];
		// Link ids must be plain decimal digits (NumberStyles.None rejects signs and spaces),
		// which also keeps link modulo Partitions non-negative.
		if(!int.TryParse(state.LinkId,NumberStyles.None,
			CultureInfo.InvariantCulture,out int link)||link<0||
			state.LaneIndex<0||!double.IsFinite(state.Position)||
			!double.IsFinite(state.Speed)||
			string.IsNullOrEmpty(state.VehicleId))
			throw new InvalidDataException(
				"Invalid microscopic trajectory state.");
		// Vehicle ids are interned: the first appearance gets the next number, records store that
		// number, and the index keeps the id list.
		if(!vehicleIds.TryGetValue(state.VehicleId,out int vehicle))
		{
			vehicle=vehicles.Count;
			vehicles.Add(state.VehicleId);
			vehicleIds.Add(state.VehicleId,vehicle);
		}
		var span=bytes.AsSpan(filled,StateBytes);
		BinaryPrimitives.WriteInt32LittleEndian(span,vehicle);
		BinaryPrimitives.WriteInt32LittleEndian(span[4..],link);
		BinaryPrimitives.WriteInt32LittleEndian(
			span[8..],state.LaneIndex);
		BinaryPrimitives.WriteDoubleLittleEndian(
			span[12..],state.Position);
		BinaryPrimitives.WriteDoubleLittleEndian(
			span[BoundaryBytes..],state.Speed);
		filled+=StateBytes;
		// A full 4096-record buffer is flushed and refilling starts from zero.
		if(filled==bytes.Length)
		{
			data.Write(bytes);
			filled=0;
		}
		lanes.TryGetValue(link,out var lane);
		lanes[link]=(lane.Count+1,lane.SpeedSum+state.Speed);
		speedSum+=state.Speed;
		// A vehicle counts as stopped when speed times 3.6 is at most 1, e.g. 0.25 gives 0.9.
		if(state.Speed*3.6<=1)
			stopped++;
	}
	if(filled>0)
		data.Write(bytes,0,filled);
	Positions=checked(Positions+count);
	// Records are immutable, so the stored observation is replaced with one carrying the totals.
	samples[index]=samples[index] with{SpeedSum=speedSum,
		StoppedCount=stopped};
	if(boundaries is not null)
	{
		// Sums the cumulative counts of each lane into a per-link total, since several
		// measurements can share a link.
		var current=new Dictionary<int,(long Arrivals,long Departures)>();
		foreach(var m in boundaries)
		{
			if(!int.TryParse(m.LinkId,NumberStyles.None,
				    CultureInfo.InvariantCulture,out int linkNumber)||
				    linkNumber<0||m.CumulativeArrivals<0||
				    m.CumulativeDepartures<0)
					throw new InvalidDataException(
						"Invalid microscopic boundary count.");
			current.TryGetValue(linkNumber,out var total);
			current[linkNumber]=checked((
				total.Arrivals+m.CumulativeArrivals,
				total.Departures+m.CumulativeDepartures));
		}
		// Admissions recorded by Admit count as extra arrivals on their link, including links that
		// have no lane measurement.
		foreach(var sourceAdmission in admissions)
		{
			int linkNumber=sourceAdmission.Key;
			long admitted=sourceAdmission.Value;
			current.TryGetValue(linkNumber,out var total);
			current[linkNumber]=(
				checked(total.Arrivals+admitted),
				total.Departures);
		}
		int written=0;
		// Links are written in ascending order; both readers reject a link number that does not
		// rise.
		foreach(var pair in current.OrderBy(p=>p.Key))
		{
				int linkNumber=pair.Key;
				var total=pair.Value;
			var previous=previousBoundaries.GetValueOrDefault(
				    linkNumber);
			// Deltas since the previous sample, e.g. cumulative arrivals of 12 after 9 give 3; any
			// total below the previous one fails.
			long arrivals=total.Arrivals-previous.Arrivals;
			long departures=total.Departures-previous.Departures;
			if(arrivals<0||departures<0)
				throw new InvalidDataException(
					"Decreasing microscopic boundary count.");
			// The first sample only sets the baseline and never gets boundary records; the
			// sampling reader depends on this, because that sample's interval length is zero.
			if(index==0)
				continue;
			// Links with no change in the interval are omitted, and readers treat an absent link
			// as zero.
			if(arrivals==0&&departures==0)
				continue;
			// The state records were already flushed, so the start of the staging buffer is free
			// to reuse.
			var boundarySpan=bytes.AsSpan(0,BoundaryBytes);
			BinaryPrimitives.WriteInt32LittleEndian(
				boundarySpan,linkNumber);
			BinaryPrimitives.WriteInt64LittleEndian(
				boundarySpan[4..],arrivals);
			BinaryPrimitives.WriteInt64LittleEndian(
				boundarySpan[12..],departures);
			data.Write(boundarySpan);
			written++;
		}
		previousBoundaries=current;
		samples[index]=samples[index] with{BoundaryCount=written};
	}
	// Each link's statistics for this sample go to partition link modulo 64 as a 20-byte Statistic
	// record, in sample order; e.g. link 130 lands in partition 2.
	foreach(var (link,lane) in lanes)
	{
		int part=link%Partitions;
		var writer=partitions[part]??=new BinaryWriter(
			new ResultMemoryStream());
		writer.Write(link);writer.Write(index);
		writer.Write(lane.Count);writer.Write(lane.SpeedSum);
		roadCounts.TryGetValue(link,out int roadCount);
		roadCounts[link]=checked(roadCount+1);
	}
}

internal void Complete()
{
// At least two samples are required so the clock spans an interval.
if(completed||samples.Count<2)
	throw new InvalidDataException(
		"Invalid microscopic trajectory clock.");
// Reserves one block per link after the sample data, in ascending link order, sized count times 16
// bytes; e.g. from offset 1000 a link with 3 records gets bytes 1000 to 1047 and the next link
// starts at 1048.
var roads=new List<RoadSeries>();
long offset=data.Position;
foreach(var(link,count)in roadCounts.OrderBy(p=>p.Key))
{
roads.Add(new RoadSeries(link,offset,count));
offset=checked(offset+count*(long)HistoryBytes);
}
// Extending the stream lets the blocks be filled in any order by seeking.
data.SetLength(offset);
data.Flush();
// Write cursor per link, advanced as its records are placed; at the end each cursor must sit
// exactly at its block end.
var offsets=roads.ToDictionary(p=>p.Link,p=>p.Offset);
const int sortEntries=32768;
var sortValues=new Statistic[sortEntries];
var sortBytes=new byte[sortEntries*HistoryBytes];
// Partitions are read in chunks of up to 32768 records, sorted by link then sample and copied into
// each link's block. Records were appended in sample order, so later chunks hold later samples and
// each block stays in rising sample order.
for(int part=0;part<Partitions;part++)
{
var writer=partitions[part];
if(writer is null) continue;
writer.Flush();
writer.BaseStream.Position=0;
using var reader=new BinaryReader(writer.BaseStream,
	Encoding.UTF8,true);
while(reader.BaseStream.Position<reader.BaseStream.Length)
{
int total=0;
while(total<sortValues.Length&&
	reader.BaseStream.Position<reader.BaseStream.Length)
sortValues[total++]=
	new Statistic(reader.ReadInt32(),reader.ReadInt32(),
		reader.ReadInt32(),reader.ReadDouble());
Array.Sort(sortValues,0,total,Comparer<Statistic>.Create(
	(a,b)=>a.Link==b.Link?a.Sample.CompareTo(b.Sample):
		a.Link.CompareTo(b.Link)));
int start=0;
while(start<total)
{
int link=sortValues[start].Link,end=start;
while(end<total&&sortValues[end].Link==link)
{
// Consecutive records of one link are packed contiguously in sortBytes without the link field.
var span=sortBytes.AsSpan((end-start)*HistoryBytes,HistoryBytes);
var value=sortValues[end++];
BinaryPrimitives.WriteInt32LittleEndian(span,value.Sample);
BinaryPrimitives.WriteInt32LittleEndian(span[4..],value.Count);
BinaryPrimitives.WriteDoubleLittleEndian(span[8..],value.SpeedSum);
}
int byteCount=(end-start)*HistoryBytes;
data.Position=offsets[link];
data.Write(sortBytes.AsSpan(0,byteCount));
offsets[link]+=byteCount;
start=end;
}
}
// Each partition buffer is freed once drained.
writer.Dispose();partitions[part]=null;
}
// Every block must be filled exactly, e.g. 3 records from 1000 must end at 1048.
foreach(var road in roads)
if(offsets[road.Link]!=road.Offset+road.Count*(long)HistoryBytes)
throw new InvalidDataException(
	"Incomplete microscopic history index.");
// The compressed data goes to a uniquely named temporary file and is then moved into place without
// overwriting, so a partial file never appears under the final name; finally deletes the temporary
// file if the move did not happen.
string temporary=path+".writing-"+Guid.NewGuid()
.ToString("N");
try{
using(var output=new FileStream(temporary,FileMode
	.CreateNew,FileAccess.Write,FileShare.None))
using(var zip=new GZipStream(output,
	System.IO.Compression.CompressionLevel.Fastest))
{
data.Position=0;data.CopyTo(zip);
}
File.Move(temporary,path,false);
}
finally
{if(File.Exists(temporary))File.Delete(temporary);}
// The index is written only after the data file is in place, with create-new so an existing index
// is not replaced.
using(var indexRaw=new FileStream(IndexPath(path),
	FileMode.CreateNew,FileAccess.Write,FileShare.None))
System.Text.Json.JsonSerializer.Serialize(indexRaw,
	new Index(Schema,Positions,samples.ToArray(),
		vehicles.ToArray(),roads.ToArray(),
		exactBoundaryCounts??false));
// Marks the writer used; any further append or Complete call throws.
completed=true;

}
private void ClosePartitions()
{
	for(int n=0;n<Partitions;n++)
	{
		partitions[n]?.Dispose();
		partitions[n]=null;
	}
}

/// <summary>
/// Disposes any partitions Complete did not already release, then the in-memory data.
/// </summary>
public void Dispose()
{
	ClosePartitions();
	data.Dispose();
}

}
/// <summary>
/// Registers a saved trajectory file for sampling: the data and its index must be the ones the
/// descriptor names (same digests) inside the project. The key folds in project, revision, path and
/// digest; the answer carries the sample clock and the network history.
/// </summary>
internal static JsonObject Register(
BrasaRixProjectIdentity project,JsonElement descriptor,JsonElement input)
{
	// Only the current schema is accepted.
	if(descriptor.GetProperty("schema").GetString()!=Schema)
		throw new InvalidDataException(
			"Unsupported microscopic trajectory data.");
	// Both paths are resolved inside the project directory before any file is opened.
	string path=Contained(project.ProjectDirectory,
		descriptor.GetProperty("path").GetString()!);
	string index=Contained(project.ProjectDirectory,
		descriptor.GetProperty("index").GetProperty("path").GetString()!);
	string hash=descriptor.GetProperty("sha256").GetString()!;
	// The key changes with project, revision, resolved path or digest, so a new revision registers
	// a separate entry.
	string key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
		$"{project.ProjectId}:{project.Revision}:{path}:{hash}"))).ToLowerInvariant();
	Source? source;
	lock(Sync)Sources.TryGetValue(key,out source);
	// A cached source is reused only while both files keep the length and write time captured when
	// it was loaded; otherwise it is rebuilt.
	if(source is null||!source.Data.Current||!source.Metadata.Current)
	{
		// Digests are recomputed over the files on disk and must match the descriptor.
		if(Hash(path)!=hash||Hash(index)!=descriptor.GetProperty("index")
			.GetProperty("sha256").GetString())
			throw new InvalidDataException(
				"Microscopic trajectory checksum changed.");
		var read=JsonSerializer.Deserialize<Index>(File.ReadAllBytes(index))!;
		// An index without samples is rejected, since the clock and sampling need a first time.
		if(read.Schema!=Schema||read.Samples.Length<1)
			throw new InvalidDataException(
				"Invalid microscopic trajectory index.");
		// The whole data file is decompressed into memory, and every later read seeks within this
		// copy using the index offsets.
		var memory=new ResultMemoryStream();
		using(var zip=new GZipStream(File.OpenRead(path),
			CompressionMode.Decompress))
			zip.CopyTo(memory);
		memory.Position=0;
		var magic=new byte[Magic.Length];
		if(memory.Read(magic)!=Magic.Length||!magic.AsSpan().SequenceEqual(Magic))
			throw new InvalidDataException(
				"Invalid microscopic trajectory data.");
		// Lengths come from the input network's links in order, so a link number is a position in
		// that array; readers bound link numbers by its length.
		source=new(project.ProjectId,project.ProjectDirectory,
			project.Revision,Stamp.Read(path),Stamp.Read(index),read,
			[..input.GetProperty("network").GetProperty("links")
				.EnumerateArray().Select(l=>l.GetProperty("leng").GetDouble())],
			NetworkHistory(memory,read),memory);
		// Another thread may have stored the same key in the meantime; the last store wins.
		lock(Sync)Sources[key]=source;
	}
	// The cached history is deep-cloned because a JSON node can have only one parent, and the
	// caller must not alter the cached copy.
	return new(){["key"]=key,
		["clock"]=JsonSerializer.SerializeToNode(
			source.Index.Samples.Select(s=>s.Time)),
		["networkHistory"]=source.NetworkHistory.DeepClone()};
}

/// <summary>
/// Forgets registered microscopic trajectory sources that belong to a project directory.
/// </summary>
/// <param name="project">The project directory whose sources are forgotten.</param>
internal static void ReleaseProject(string project)
{
	// Directories match case-insensitively; matches are copied to an array before removal, since a
	// dictionary cannot change while it is being enumerated.
	lock(Sync)
	foreach(var item in Sources.Where(item=>string.Equals(
		item.Value.ProjectDirectory,project,
		StringComparison.OrdinalIgnoreCase)).ToArray())
		Sources.Remove(item.Key);
}

private sealed record Stamp(string Path,long Length,
DateTime Modified)
{
/// <summary>
/// Captures the length and the last write time in UTC.
/// </summary>
internal static Stamp Read(string path)
{
	var info=new FileInfo(path);
	return new(path,info.Length,info.LastWriteTimeUtc);
}
internal bool Current
{
	get
	{
		// A file is current only if it still exists with the recorded length and UTC write time.
		var info=new FileInfo(Path);
		return info.Exists&&info.Length==Length&&
			info.LastWriteTimeUtc==Modified;
	}
}
}
private sealed record Source(string ProjectId,string ProjectDirectory,
long Revision,Stamp Data,Stamp Metadata,Index Index,double[] Lengths,
JsonObject NetworkHistory,ResultMemoryStream Memory);

/// <summary>
/// Sync guards every access to Sources, which maps registration keys to loaded sources.
/// </summary>
private static readonly object Sync=new();
private static readonly Dictionary<string,Source> Sources=new();

/// <summary>
/// Gets aggregate occupancy for each stored road from its persisted analytical history.
/// </summary>
/// <param name="key">Source trajectory key.</param>
/// <returns>Peak occupied vehicles by link identity.</returns>
/// <exception cref="InvalidDataException">
/// The source is no longer registered or its files changed.
/// </exception>
internal static Dictionary<int,int> ReportPeakOccupancy(string key)
{
	// The source is taken under the lock, but its files are checked and read outside it.
	Source source;
	lock(Sync)
	{
		if(!Sources.TryGetValue(key,out source!))
			throw new InvalidDataException(
				"The microscopic result is no longer registered.");
	}
	if(!source.Data.Current||!source.Metadata.Current)
		throw new InvalidDataException("The microscopic result changed.");
	// Each history record is sample, count and speed sum; only the count is kept, so a link's peak
	// is its largest vehicle count in any sample. Links without a RoadSeries entry are absent from
	// the result.
	using var memory=source.Memory.OpenRead();
	using var reader=new BinaryReader(memory);
	var peaks=new Dictionary<int,int>();
	foreach(var road in source.Index.Roads)
	{
		memory.Position=road.Offset;
		int peak=0;
		for(int n=0;n<road.Count;n++)
		{
			_=reader.ReadInt32();
			peak=Math.Max(peak,reader.ReadInt32());
			_=reader.ReadDouble();
		}
		peaks.Add(road.Link,peak);
	}
	return peaks;
}
/// <summary>
/// Resolves a project-interior trajectory component before opening it.
/// </summary>
/// <param name="project">Absolute project directory.</param>
/// <param name="relative">Project-relative component, possibly containing path escapes.</param>
/// <returns>The validated absolute path.</returns>
/// <exception cref="InvalidDataException">The path leaves the project.</exception>
private static string Contained(string project,string relative)
{
	// The trailing separator on the prefix makes a sibling such as project2 fail against project,
	// and case is ignored; the project directory itself also fails, since it lacks the separator.
	string root=Path.GetFullPath(Path.Combine(project,relative));
	string prefix=Path.GetFullPath(project).TrimEnd(
		Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
	if(!root.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))
		throw new InvalidDataException(
			"Trajectory data must belong to this project.");
	return root;
}

/// <summary>
/// Checks that a registered trajectory source still belongs to the current project revision.
/// </summary>
/// <param name="project">Current project identity.</param>
/// <param name="key">Registered source identifier.</param>
/// <returns><see langword="true"/> only if ownership, containment and both files are current.</returns>
internal static bool IsRegisteredCurrent(
BrasaRixProjectIdentity project,string key)
{
	// Containment round-trips the stored data path through a relative path and requires the same
	// absolute path back.
	lock(Sync)return Sources.TryGetValue(key,out Source? source)&&
		source.ProjectId==project.ProjectId&&
		source.Revision==project.Revision&&
		Contained(project.ProjectDirectory,Path.GetRelativePath(
			project.ProjectDirectory,source.Data.Path))==source.Data.Path&&
		source.Data.Current&&source.Metadata.Current;
}

internal static async Task<System.Text.Json.JsonElement> DispatchAsync(
string path,string command,
System.Text.Json.JsonElement args)
{
	try
	{
		// A key with the legacy: prefix loses those seven characters and is handled by the
		// SQLite-based legacy reader.
		string? sampling=args.GetProperty("samplingKey").GetString();
		if(sampling?.StartsWith("legacy:",
			StringComparison.Ordinal)==true)
		{
			var mapped=System.Text.Json.Nodes.JsonNode.Parse(
				args.GetRawText())!.AsObject();
			mapped["samplingKey"]=sampling[7..];
			return await LegacyMicroscopicSqliteTrajectories.DispatchAsync(
				path,command,System.Text.Json.JsonSerializer.SerializeToElement(
					mapped));
		}
		return await DispatchCoreAsync(path,command,args);
	}
	catch(Exception error)when(error is InvalidDataException or IOException
		or InvalidOperationException or KeyNotFoundException
		or System.Text.Json.JsonException or OverflowException)
	{
		// Expected failures are logged with their detail and replaced by one localized message;
		// other exception types pass through unchanged.
		System.Diagnostics.Trace.TraceWarning(
			"Microscopic trajectory sampling: {0}",error.Message);
		throw new InvalidOperationException(
			StudioLocalization.Text(
				"Saved reference results are missing or incompatible."));
	}
}

private static async Task<System.Text.Json.JsonElement> DispatchCoreAsync(
string path,string command,
System.Text.Json.JsonElement args)
{
	// The caller's expected project id and revision must match the project as it is inspected now.
	var project=await BrasaRixProjectStore.InspectAsync(path);
	if(args.GetProperty("expectedProjectId").GetString()!=project.ProjectId||
		args.GetProperty("expectedRevision").GetInt64()!=project.Revision)
		throw new InvalidDataException("The project changed.");
	Source? source;
	lock(Sync)Sources.TryGetValue(
		args.GetProperty("samplingKey").GetString()!,out source);
	// These are the same checks as IsRegisteredCurrent, applied here against the path argument.
	if(source is null||source.ProjectId!=project.ProjectId||
		source.Revision!=project.Revision||
		Contained(path,Path.GetRelativePath(path,source.Data.Path))!=
			source.Data.Path||!source.Data.Current||
		!source.Metadata.Current)
		throw new InvalidDataException(
			"Microscopic trajectory data changed. Reopen its map.");
	var observations=source.Index.Samples;
	using var file=source.Memory.OpenRead();
	// micro_trajectory_sample returns the frames around a time; any other command falls through to
	// the link chart below.
	if(command=="micro_trajectory_sample")
	{
		double time=args.GetProperty("time").GetDouble();
		if(!double.IsFinite(time))
			throw new InvalidDataException(
				"Invalid microscopic sampling time.");
		// The time is clamped to the clock range, then the binary search finds the last sample at
		// or before it. Rounding the midpoint up keeps low moving; e.g. times 0, 0.5, 1 and time
		// 0.7 give mid 1 (low becomes 1), then mid 2 (high becomes 1), so low ends at 1.
		time=Math.Clamp(time,observations[0].Time,
			observations[^1].Time);
		int low=0,high=observations.Length-1;
		while(low<high)
		{
			int mid=low+(high-low+1)/2;
			if(observations[mid].Time<=time)low=mid;
			else high=mid-1;
		}
		var frames=new JsonArray();
		var read=new byte[4096*StateBytes];
		// Frames are built for that sample and the next one, or for just one sample when it is the
		// last.
		for(int point=low;point<=Math.Min(low+1,observations.Length-1);point++)
		{
				var observation=observations[point];
				file.Position=observation.Offset;
				var vehicles=new List<(string Id,JsonObject Value)>(
					observation.Count);
				for(int offset=0;offset<observation.Count;offset+=4096)
				{
					int chunk=Math.Min(4096,observation.Count-offset);
					file.ReadExactly(read.AsSpan(
						0,chunk*StateBytes));
					for(int n=0;n<chunk;n++)
					{
						var span=read.AsSpan(
							n*StateBytes,StateBytes);
						int vehicle=BinaryPrimitives.ReadInt32LittleEndian(
							span);
						int link=BinaryPrimitives.ReadInt32LittleEndian(
							span[4..]);
						int lane=BinaryPrimitives.ReadInt32LittleEndian(
							span[8..]);
						double position=BinaryPrimitives.ReadDoubleLittleEndian(
							span[12..]);
						double velocity=BinaryPrimitives.ReadDoubleLittleEndian(
							span[BoundaryBytes..]);
						// Vehicle numbers must index the vehicle list, and links must index the
						// network length array.
						if(vehicle<0||vehicle>=source.Index.Vehicles.Length||
							link<0||link>=source.Lengths.Length||lane<0||
							!double.IsFinite(position)||
							!double.IsFinite(velocity))
							throw new InvalidDataException(
								"Invalid microscopic trajectory state.");
						var id=source.Index.Vehicles[vehicle];
						// Every vehicle is reported with the user group car.
						vehicles.Add((id,new JsonObject{
							["vehicleId"]=id,
							["userGroupId"]="car",
							["linkId"]=link.ToString(
								CultureInfo.InvariantCulture),
							["laneIndex"]=lane,
							["position"]=position,
							["speed"]=velocity}));
					}
				}
				// Vehicles are sorted by id with ordinal comparison, so frame order does not
				// depend on storage order.
				var frame=new JsonObject{
					["time"]=observation.Time,
					["vehicles"]=new JsonArray(vehicles
						.OrderBy(v=>v.Id,StringComparer.Ordinal)
						.Select(v=>(JsonNode)v.Value)
						.ToArray())};
				// After the state records, the stream is positioned at this sample's boundary
				// records, so they are read next.
				if(source.Index.ExactBoundaryCounts)
				{
					var boundaryFlows=new JsonObject();
					// seconds is the interval since the previous sample and is zero for the first,
					// which therefore must have no boundary records.
					double seconds=point>0
						?observation.Time-
							observations[point-1].Time
						:0;
					int previousLink=-1;
					for(int n=0;n<observation.BoundaryCount;n++)
					{
						var boundary=read.AsSpan(0,BoundaryBytes);
						file.ReadExactly(boundary);
						int linkNumber=BinaryPrimitives.ReadInt32LittleEndian(
							boundary);
						long arrivals=BinaryPrimitives.ReadInt64LittleEndian(
							boundary[4..]);
						long departures=
							BinaryPrimitives.ReadInt64LittleEndian(
								boundary[12..]);
						if(linkNumber<=previousLink||linkNumber>=
							source.Lengths.Length||arrivals<0||
							departures<0||seconds<=0)
							throw new InvalidDataException(
								"Invalid microscopic boundary interval.");
						// Deltas become hourly rates, e.g. 2 arrivals over 0.5 seconds give 14400.
						boundaryFlows[linkNumber.ToString(
							CultureInfo.InvariantCulture)]=new JsonArray(
								arrivals*3600.0/seconds,
								departures*3600.0/seconds);
						previousLink=linkNumber;
					}
					frame["boundaryFlows"]=boundaryFlows;
				}
				frames.Add(frame);
			}
		return JsonSerializer.SerializeToElement(new JsonObject{
			["frames"]=frames,
			["time"]=time});
	}
	// Builds the link chart: per-sample speed, density and flow for one link, plus boundary series
	// when the file has them.
	int linkIndex=args.GetProperty("linkIndex").GetInt32();
	if(linkIndex<0||linkIndex>=source.Lengths.Length)
		throw new InvalidDataException("Unknown microscopic road.");
	var history=source.Index.Roads.FirstOrDefault(
		r=>r.Link==linkIndex);
	// Samples in which the link had no vehicles keep zero count and zero speed.
	var count=new int[observations.Length];
	var speed=new double[observations.Length];
	if(history is not null)
	{
		file.Position=history.Offset;
		using var reader=new BinaryReader(file,Encoding.UTF8,true);
		int previousSample=-1;
		for(int n=0;n<history.Count;n++)
		{
			int sample=reader.ReadInt32();
			int laneCount=reader.ReadInt32();
			double laneSpeedSum=reader.ReadDouble();
			if(sample<=previousSample||sample>=observations.Length||
				laneCount<=0||!double.IsFinite(laneSpeedSum))
				throw new InvalidDataException(
					"Invalid microscopic road history.");
			count[sample]=laneCount;
			speed[sample]=laneSpeedSum;
			previousSample=sample;
		}
	}
	var speeds=new JsonArray();
	var densities=new JsonArray();
	var flows=new JsonArray();
	for(int point=0;point<observations.Length;point++)
	{
		// Density is count times 1000 over link length, e.g. 5 vehicles on 250 give 20. Mean speed
		// is sum times 3.6 over count, e.g. a sum of 50 for 5 vehicles gives 36, and flow is their
		// product, 720; an empty sample gives null speed and zero flow.
		double density=count[point]*1000.0/
			source.Lengths[linkIndex];
		double kilometersPerHour=count[point]>0
			?speed[point]*3.6/count[point]:0;
		speeds.Add(count[point]>0
			?JsonValue.Create(kilometersPerHour):null);
		densities.Add(density);
		flows.Add(density*kilometersPerHour);
	}
	var chart=new JsonObject{
		["method"]="micro",["kind"]="link",["originSeconds"]=0,
		["clock"]=JsonSerializer.SerializeToNode(
			observations.Select(s=>s.Time)),
		["start"]=observations[0].Time,
		["end"]=observations[^1].Time,["speed"]=speeds,
		["density"]=densities,["flow"]=flows,
		["exactBoundaryCounts"]=
			source.Index.ExactBoundaryCounts};
	if(source.Index.ExactBoundaryCounts)
	{
		var entryRate=new JsonArray();
		var exitRate=new JsonArray();
		// Cumulative series start with 0 at the first sample, so they have one entry per clock
		// time while the rates have one per interval.
		var cumulativeEntries=new JsonArray{(JsonNode)0.0};
		var cumulativeExits=new JsonArray{(JsonNode)0.0};
		double entries=0,exits=0;
		using var boundaryReader=new BinaryReader(file,Encoding.UTF8,true);
		for(int point=1;point<observations.Length;point++)
		{
			var observation=observations[point];
			// Boundary records follow the sample's states; the long cast keeps the offset from
			// overflowing int.
			file.Position=observation.Offset+
				(long)observation.Count*StateBytes;
			long arrivals=0,departures=0;
			int previousLink=-1;
			for(int n=0;n<observation.BoundaryCount;n++)
			{
				int linkNumber=boundaryReader.ReadInt32();
				long start=boundaryReader.ReadInt64();
				long end=boundaryReader.ReadInt64();
				if(linkNumber<=previousLink||linkNumber>=source.Lengths.Length||
					start<0||end<0)
					throw new InvalidDataException(
						"Invalid microscopic boundary history.");
				// Only this link's record is used, though every record is read so its order can be
				// checked; a missing record means zero.
				if(linkNumber==linkIndex)
				{
					arrivals=start;
					departures=end;
				}
				previousLink=linkNumber;
			}
			// dt is positive for files from Writer, whose sample times strictly rise.
			double dt=observation.Time-observations[point-1].Time;
			entryRate.Add(arrivals*3600.0/dt);
			exitRate.Add(departures*3600.0/dt);
			entries+=arrivals;exits+=departures;
			cumulativeEntries.Add(entries);
			cumulativeExits.Add(exits);
		}
		chart["entryRate"]=entryRate;
		chart["exitRate"]=exitRate;
		chart["cumulativeEntries"]=cumulativeEntries;
		chart["cumulativeExits"]=cumulativeExits;
	}
	return JsonSerializer.SerializeToElement(chart);
}

}

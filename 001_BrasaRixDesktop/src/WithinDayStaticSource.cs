/*
 * Turns a saved static assignment run into the input for a Within-day simulation.
 * ReadWithValidation picks a non-stale run from the results catalogue and hashes the project
 * identity, revision, run record, matching route-archive file stamps and a validation key into a
 * cache key. Each key maps to one lazily started ReadCore task, and only the newest key per
 * project is kept. ReadCore pages in the run's map features and joins them with road types from
 * the project database. It turns each usable feature into nodes, links and stream features, adds
 * demand components, and loads at most one matching gzip route archive after checking who owns it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>Materialises a saved static simulation as a Within-day input.</summary>
internal static class WithinDayStaticSource
{
    /// <summary>
    /// OriginSeconds is the period start counted from midnight, so a periodStart of "07:30" gives
    /// 27000. Key is ReadCore's content hash, not the cache key under which the record is stored.
    /// </summary>
    internal sealed record Source(string Id,string Key,int OriginSeconds,double PeriodSeconds,JsonObject Input,JsonArray Features,JsonObject Archive,JsonArray Runs);
    /// <summary>
    /// Holding a Lazy with ExecutionAndPublication means concurrent callers asking for the same key
    /// share one ReadCore task instead of each starting a read.
    /// </summary>
    private static readonly ConcurrentDictionary<string,Lazy<Task<Source>>> Sources=new(StringComparer.Ordinal);
    // The most recent source key for each project, so a superseded source can be released.
    private static readonly ConcurrentDictionary<string,string> LatestKeys=new(StringComparer.Ordinal);
    /// <summary>
    /// Lower-case hexadecimal SHA-256, always 64 characters long.
    /// </summary>
    internal static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    internal static System.Text.Json.JsonElement Element(JsonNode node)=>System.Text.Json.JsonSerializer.SerializeToElement(node);
    internal static InvalidOperationException Error(string text)=>new(StudioLocalization.Text(text));
    /// <summary>
    /// Decides from the start of the file alone, without fully decompressing it. Only top-level
    /// property names are inspected, and assignmentRunId must come before "paths" and within the
    /// first 16 KiB of decompressed JSON, otherwise the result is false.
    /// </summary>
    internal static bool HasPathArchive(string file,string runId)
    {
        using FileStream input=System.IO.File.OpenRead(file);
        using GZipStream gzip=new(input,CompressionMode.Decompress);
        byte[] buffer=new byte[16_384];
        int count=gzip.ReadAtLeast(buffer,buffer.Length,false);
        // The block counts as final only when the whole document fit in the buffer. Otherwise the
        // reader stops at the cut-off point instead of failing on a truncated token.
        System.Text.Json.Utf8JsonReader reader=new(buffer.AsSpan(0,count),isFinalBlock:count<buffer.Length,default);
        while(reader.Read())
            if(reader.TokenType==System.Text.Json.JsonTokenType.PropertyName&&reader.CurrentDepth==1)
            {
                if(reader.ValueTextEquals("paths"))return false;
                // If assignmentRunId is present but not a string, the check fails and scanning
                // continues with later properties.
                if(reader.ValueTextEquals("assignmentRunId")&&reader.Read()&&reader.TokenType==System.Text.Json.JsonTokenType.String)
                    return reader.ValueTextEquals(runId);
            }
        return false;
    }
    /// <summary>
    /// Returns every catalogued run, stale ones included, and adds simulationName wherever a saved
    /// definition names the run. Read, by contrast, only accepts non-stale runs.
    /// </summary>
    internal static async Task<JsonArray> ChoicesAsync(BrasaRixProjectIdentity project)
    {
        System.Text.Json.JsonElement catalogue=await ResultsStore.DispatchLegacyAsync(project.ProjectDirectory,"catalog",Element(new JsonObject()));
        JsonArray runs=JsonNode.Parse(catalogue.GetProperty("runs").GetRawText())!.AsArray();
        Dictionary<string,string> names=StaticSimulationDefinitions.AssignmentNames(
            project.ProjectDirectory,project.ProjectId);
        foreach(JsonNode? node in runs)
            if(names.TryGetValue(node!["runId"]!.ToString(),out string? name))
                node["simulationName"]=name;
        return runs;
    }
    internal static Task<Source> Read(BrasaRixProjectIdentity project,System.Text.Json.JsonElement args)
        =>ReadWithValidation(project,args,null);
    internal static async Task<Source> ReadWithValidation(BrasaRixProjectIdentity project,
        System.Text.Json.JsonElement args,string? validationKey)
    {
        System.Text.Json.JsonElement catalogue=await ResultsStore.DispatchLegacyAsync(project.ProjectDirectory,"catalog",Element(new JsonObject()));
        // Runs marked stale belong to an older project revision and are never chosen. A run record
        // without a "stale" property makes GetProperty throw.
        System.Text.Json.JsonElement[] runs=catalogue.GetProperty("runs").EnumerateArray().Where(r=>!r.GetProperty("stale").GetBoolean()).ToArray();
        // An explicit sourceStaticRunId string wins. Otherwise the first non-stale run is used,
        // and with no runs at all id stays null, the lookup below finds nothing, and the error is
        // thrown.
        string? id=args.TryGetProperty("sourceStaticRunId",out System.Text.Json.JsonElement value)&&value.ValueKind==System.Text.Json.JsonValueKind.String
            ?value.GetString():runs.FirstOrDefault().ValueKind==System.Text.Json.JsonValueKind.Object?runs[0].GetProperty("runId").GetString():null;
        // A requested id that is stale or unknown also yields the default element and therefore
        // the error.
        System.Text.Json.JsonElement run=runs.FirstOrDefault(r=>r.GetProperty("runId").GetString()==id);
        if(run.ValueKind!=System.Text.Json.JsonValueKind.Object)throw Error("Choose a saved static simulation for the current project revision.");
        validationKey??=await MicroscopicReferenceCache.SourceFingerprintAsync(project,id!);
        string root=Path.Combine(project.ProjectDirectory,"reports","automatic-assignment");
        // Lists path:length:ticks for every subdirectory archive that names this run, joined by
        // "|" in sorted directory order. Rewriting or adding an archive therefore changes the key
        // and forces a fresh read.
        string archiveStamp=Directory.Exists(root)
            ?string.Join("|",Directory.EnumerateDirectories(root).Order().Select(directory=>new FileInfo(Path.Combine(directory,"rg-paths.json.gz")))
                .Where(file=>file.Exists&&HasPathArchive(file.FullName,id!))
                .Select(file=>$"{file.FullName}:{file.Length}:{file.LastWriteTimeUtc.Ticks}"))
            :"";
        // Any change in revision, run record, archive stamps or validation key yields a new key
        // and so a new cache entry.
        string key=Hash(Encoding.UTF8.GetBytes(project.ProjectDirectory+"|"+project.ProjectId+"|"+project.Revision.ToString()+"|"+run.GetRawText()+"|"+archiveStamp+"|"+validationKey));
        // Only the latest source of each project stays cached; an earlier one is released.
        string slot=project.ProjectDirectory+"|"+project.ProjectId;
        string? previous=null;
        // On the first call for a project, previous stays null. Later calls receive the key that
        // was replaced.
        LatestKeys.AddOrUpdate(slot,key,(_,old)=>{previous=old;return key;});
        // Tasks already awaiting the removed entry keep their reference and still complete.
        if(previous!=null&&previous!=key)Sources.TryRemove(previous,out _);
        Lazy<Task<Source>> pending=Sources.GetOrAdd(key,_=>new Lazy<Task<Source>>(()=>
            Task.Run(()=>ReadCore(project,run,runs)),LazyThreadSafetyMode.ExecutionAndPublication));
        // A failed read is not cached. The pair overload removes the entry only while it still
        // holds this same Lazy, so a newer entry under the key survives, and the next call
        // retries.
        try{return await pending.Value;}catch{Sources.TryRemove(new KeyValuePair<string,Lazy<Task<Source>>>(key,pending));throw;}
    }
    private static async Task<Source> ReadCore(BrasaRixProjectIdentity project,System.Text.Json.JsonElement run,
        System.Text.Json.JsonElement[] runs)
    {
        string staticId=run.GetProperty("runId").GetString()!;
        // Only a two-digit "hh:mm" form is accepted, for example "07:30" but not "7:30".
        if(!TimeSpan.TryParseExact(run.GetProperty("periodStart").GetString(),"hh\\:mm",
            CultureInfo.InvariantCulture,out TimeSpan start))
            throw Error("The saved static period is incompatible with Within-day.");
        double periodSeconds=run.GetProperty("periodHours").GetDouble()*3600;
        // The period must have positive length and end by midnight: a start of 22:00 (79200 s)
        // with 3 hours (10800 s) reaches 90000, which is over 86400 and rejected.
        if(periodSeconds<=0||start.TotalSeconds+periodSeconds>86_400)
            throw Error("The saved static period is incompatible with Within-day.");
        JsonArray features=new();
        // The cursor starts at -1 and then takes each page's nextOrdinal, fetching up to 10000
        // features per page until hasMore is false.
        int after=-1;
        while(true)
        {
            System.Text.Json.JsonElement page=await ResultsStore.DispatchLegacyAsync(
                project.ProjectDirectory,"map",Element(new JsonObject{["runId"]=staticId,["afterOrdinal"]=after,["limit"]=10_000}));
            foreach(System.Text.Json.JsonElement feature in page.GetProperty("features").EnumerateArray())
                features.Add(JsonNode.Parse(feature.GetRawText())!);
            if(!page.GetProperty("hasMore").GetBoolean())break;
            after=page.GetProperty("nextOrdinal").GetInt32();
        }
        SqliteConnection connection=BrasaRixProjectStore.OpenConnection(project.DatabasePath,SqliteOpenMode.ReadOnly);
        await using(connection.ConfigureAwait(false))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            StaticResultArchive.Use(connection,null,staticId);
            Dictionary<string,string> roadNames=new();
            await using(SqliteCommand command=connection.CreateCommand())
            {
                command.CommandText="SELECT CAST(element_id AS TEXT),name FROM ltyps";
                await using SqliteDataReader reader=await command.ExecuteReaderAsync();
                while(await reader.ReadAsync())
                    roadNames[reader.GetString(0)]=reader.IsDBNull(1)?reader.GetString(0):reader.GetValue(1).ToString()!;
            }
            Dictionary<int,string> roadTypes=new();
            await using(SqliteCommand command=connection.CreateCommand())
            {
                // From schema version 3 the link type is a column. Older schemas read
                // properties.ltyp from the link's entity JSON and fall back to properties.highway.
                string roadType=project.SchemaVersion>=3
                    ?"CAST(link.ltyp AS TEXT)"
                    :$"COALESCE(json_extract({BrasaRixProjectStore.EntityJsonExpression(connection,"link")},'$.properties.ltyp'),json_extract({BrasaRixProjectStore.EntityJsonExpression(connection,"link")},'$.properties.highway'))";
                // Only links that appear among this run's assignment arcs get a road type. Any
                // other feature gets the empty string below.
                command.CommandText="SELECT link.ordinal,"+roadType+" FROM ms_assignment_arcs arc JOIN links link ON link.ordinal=arc.link_ordinal WHERE arc.run_id=$run";
                command.Parameters.AddWithValue("$run",staticId);
                await using SqliteDataReader reader=await command.ExecuteReaderAsync();
                while(await reader.ReadAsync())
                    roadTypes[reader.GetInt32(0)]=reader.IsDBNull(1)?"":reader.GetValue(1).ToString()!;
            }
            JsonArray links=new(),ordinals=new(),streamFeatures=new(),network=new();
            HashSet<string> nodeIds=new();
            foreach(JsonNode feature in features)
            {
                JsonNode properties=feature["properties"]!;
                int ordinal=properties["ordinal"]!.GetValue<int>();
                string roadType=roadTypes.GetValueOrDefault(ordinal,"");
                double length=properties["lengthMetres"]?.GetValue<double>()??0;
                double speed=properties["speedKph"]?.GetValue<double>()??0;
                double capacity=properties["capacity"]?.GetValue<double>()??0;
                // A feature missing length, speed or capacity, or with a value of zero or less, is
                // dropped entirely. It gets no link, ordinal or stream feature, and its end nodes
                // are not added because of it.
                if(length<=0||speed<=0||capacity<=0)continue;
                string tail=properties["tail"]!.GetValue<string>();
                string head=properties["head"]!.GetValue<string>();
                // When no id is stored, ordinal 12 with tail "a b" and head "c" becomes
                // "anonymous-road:12:a%20b:c".
                string id=properties["id"]?.GetValue<string>()??
                    $"anonymous-road:{ordinal}:{Uri.EscapeDataString(tail)}:{Uri.EscapeDataString(head)}";
                JsonArray coordinates=feature["geometry"]!["coordinates"]!.AsArray();
                // Node positions come from the first and last geometry points, read as [lon, lat].
                // The first link touching a node fixes its position, and later links are ignored
                // by the HashSet.
                foreach((string nodeId,JsonNode coordinate) in
                    new[]{(tail,coordinates[0]!),(head,coordinates[coordinates.Count-1]!)})
                    if(nodeIds.Add(nodeId))network.Add(new JsonObject{
                        ["id"]=nodeId,["lon"]=coordinate[0]!.DeepClone(),["lat"]=coordinate[1]!.DeepClone()});
                // Every kept feature must carry flow and timeSeconds, or the null-forgiving access
                // throws.
                links.Add(new JsonObject{["id"]=id,["name"]=properties["name"]?.DeepClone(),
                    ["tail"]=tail,["head"]=head,["leng"]=length,["sped"]=speed,["capa"]=capacity,
                    ["sourceOrdinal"]=ordinal,["geometry"]=feature["geometry"]!.DeepClone(),
                    ["staticVehiclesPerHour"]=properties["flow"]!.DeepClone(),
                    ["staticTravelSeconds"]=properties["timeSeconds"]!.DeepClone()});
                // Ordinals stay in the same order as links, so an index in one matches an index in
                // the other.
                ordinals.Add(ordinal);
                // The road type name falls back to the raw road type code when the code has no
                // entry in ltyps.
                streamFeatures.Add(new JsonObject{["type"]="Feature",["geometry"]=
                    feature["geometry"]!.DeepClone(),["properties"]=new JsonObject{
                    ["ordinal"]=ordinal,["id"]=id,["name"]=properties["name"]?.DeepClone(),
                    ["roadType"]=roadType,["roadTypeName"]=roadNames.GetValueOrDefault(roadType,roadType),
                    ["directionKnown"]=properties["directionKnown"]?.DeepClone()??false,
                    ["oneWay"]=properties["oneWay"]?.DeepClone()??false}});
            }
            JsonObject input=new()
            {
                ["sourceRevision"]=project.Revision,
                ["sourceOrdinals"]=ordinals,
                ["network"]=new JsonObject{["nodes"]=network,["links"]=links}
            };
            // Demand components are only attached when a snapshot exists for this run.
            JsonObject? demand=WithinDayDemandComponents.ReadSnapshot(project,run);
            if(demand!=null)input["demandComponents"]=demand["demandComponents"]!.DeepClone();
            JsonObject? archive=null;
            string archiveDigest="",archiveRoot=Path.Combine(project.ProjectDirectory,"reports","automatic-assignment");
            if(Directory.Exists(archiveRoot))
                foreach(string directory in Directory.EnumerateDirectories(archiveRoot).Order())
                {
                    // Only directories named as a 32-digit GUID ("N" format) are considered, which
                    // the cache key stamp does not require.
                    if(!Guid.TryParseExact(Path.GetFileName(directory),"N",out _))continue;
                    string file=Path.Combine(directory,"rg-paths.json.gz");
                    if(!System.IO.File.Exists(file))continue;
                    string contained=TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory,
                        Path.GetRelativePath(project.ProjectDirectory,file));
                    if(!HasPathArchive(contained,staticId))continue;
                    byte[] bytes=await System.IO.File.ReadAllBytesAsync(contained);
                    // The compressed file is capped at 128,000,000 bytes. The decompressed size is
                    // checked after each 64 KiB chunk against a 256,000,000-byte cap.
                    if(bytes.Length>128_000_000)throw Error("The static route archive is too large.");
                    await using MemoryStream compressed=new(bytes);
                    await using GZipStream gzip=new(compressed,CompressionMode.Decompress);
                    await using MemoryStream decompressed=new();
                    byte[] chunk=new byte[65_536];
                    int read;
                    while((read=await gzip.ReadAsync(chunk))>0)
                    {
                        decompressed.Write(chunk,0,read);
                        if(decompressed.Length>256_000_000)throw Error("The static route archive is too large.");
                    }
                    JsonObject candidate=JsonNode.Parse(decompressed.ToArray())!.AsObject();
                    // This is checked again on the fully parsed document, because the earlier peek
                    // only saw the start of the file.
                    if(candidate["assignmentRunId"]?.GetValue<string>()!=staticId)continue;
                    string? owner=candidate["projectId"]?.GetValue<string>();
                    // Ownership holds when the archive names this project. Failing that,
                    // REFERENCE_PROJECT.json must seed this project from the owner at the current
                    // revision. Failing that too, BASE_MODEL_PROVENANCE.json must link the seed
                    // through its packaging project to the owner at the current revision.
                    bool sameProject=owner==project.ProjectId;
                    string reference=Path.Combine(project.ProjectDirectory,"REFERENCE_PROJECT.json"),
                        baseProvenance=Path.Combine(project.ProjectDirectory,"BASE_MODEL_PROVENANCE.json");
                    if(!sameProject&&System.IO.File.Exists(reference))
                    {
                        JsonNode evidence=JsonNode.Parse(await System.IO.File.ReadAllTextAsync(reference))!;
                        sameProject=evidence["projectId"]?.GetValue<string>()==project.ProjectId&&
                            evidence["seedProjectId"]?.GetValue<string>()==owner&&
                            evidence["seedRevision"]?.GetValue<long>()==project.Revision;
                        if(!sameProject&&System.IO.File.Exists(baseProvenance))
                        {
                            JsonNode provenance=JsonNode.Parse(await System.IO.File.ReadAllTextAsync(baseProvenance))!;
                            sameProject=evidence["projectId"]?.GetValue<string>()==project.ProjectId&&
                                evidence["seedProjectId"]?.GetValue<string>()==provenance["packagingProjectId"]?.GetValue<string>()&&
                                provenance["sourceProjectId"]?.GetValue<string>()==owner&&
                                provenance["sourceRevision"]?.GetValue<long>()==project.Revision;
                        }
                    }
                    // An archive that names this run but fails ownership, schema, revision or
                    // units raises an error instead of being skipped. Its revision is compared
                    // with the run's sourceRevision.
                    if(!sameProject||candidate["schema"]?.GetValue<string>()!="brasarix.explicit-road-paths/1"||
                        candidate["revision"]?.GetValue<long>()!=run.GetProperty("sourceRevision").GetInt64()||
                        candidate["units"]?.GetValue<string>()!="vehicles/hour")
                        throw Error("The saved static route archive belongs to another source.");
                    // Finding a second valid archive is an error, so at most one archive is ever
                    // attached.
                    if(archive!=null)throw Error("More than one route archive matches this static result.");
                    // The digest covers the compressed bytes as read from disk.
                    archive=candidate;archiveDigest=Hash(bytes);
                }
            // Unlike the cache key, this hash is built from the assembled input JSON and the
            // archive digest. Reads that produce the same content therefore share the same Key.
            string inputKey=Hash(Encoding.UTF8.GetBytes(project.ProjectId+":"+project.Revision.ToString()+":"+
                run.GetRawText()+":"+input.ToJsonString()+":"+archiveDigest));
            // The returned catalogue holds only the non-stale runs, named the same way as in
            // ChoicesAsync.
            JsonArray catalogue=JsonNode.Parse(JsonSerializer.Serialize(runs))!.AsArray();
            Dictionary<string,string> names=StaticSimulationDefinitions.AssignmentNames(
                project.ProjectDirectory,project.ProjectId);
            foreach(JsonNode? catalogueRun in catalogue)
                if(names.TryGetValue(catalogueRun!["runId"]!.ToString(),out string? name))
                    catalogueRun["simulationName"]=name;
            return new Source(staticId,inputKey,(int)start.TotalSeconds,periodSeconds,input,streamFeatures,archive,catalogue);
        }
    }
}

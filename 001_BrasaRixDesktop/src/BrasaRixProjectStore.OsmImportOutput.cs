/*
 * Turns an OSM import into a published project database. Road types are read from a settings
 * catalog, merged into the ltyps table and read back as OsmRoadType values. Each way is then cut
 * at split nodes into directed link rows, which go to a writer callback. On the file side,
 * CreateDatabaseSnapshot copies the live database into a candidate file. FinalizeOsmCandidateAsync
 * restores WAL, checkpoints and checks the candidate. PublishOsmCandidateAsync then swaps it in
 * under a revision check, keeping a backup that is restored if the published file fails
 * inspection.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using BaseModelNumerics_GPT;
using DynamicAssignment;
using DynamicAssignment.MultiRate_GPT;
using Microsoft.Data.Sqlite;
using ImplicitAssignment_GPT;
using DemandSupplyEquilibrium_GPT;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Counts split nodes from index 1 onward, which is how many segments WriteOsmWay cuts per
    /// direction: each split node closes one segment, and index 0 can only start one. For example,
    /// four refs with split nodes at indexes 2 and 3 give 2. Nodes after the last split node close
    /// no segment and are not counted.
    /// </summary>
    private static int CountSegments(long[] refs, CompactOsmNodeIndex nodes)
    {
        var count = 0;
        for (var i = 1; i < refs.Length; i++) if (IsSplitNode(nodes.Get(refs[i]))) count++;
        return count;
    }

    /// <summary>
    /// SQLite's online backup copies the read-only source page by page into the candidate, which
    /// ReadWriteCreate lets be created when missing.
    /// </summary>
    private static void CreateDatabaseSnapshot(string sourcePath, string candidatePath)
    {
        using var source=OpenConnection(sourcePath,SqliteOpenMode.ReadOnly);
        using var candidate=OpenConnection(candidatePath,SqliteOpenMode.ReadWriteCreate);
        source.Open();candidate.Open();
        source.BackupDatabase(candidate);
    }

    /// <summary>
    /// Reports progress as (stage, message, null, null) before each step.
    /// </summary>
    private static async Task FinalizeOsmCandidateAsync(string candidatePath, Action<string,string,long?,long?> report, CancellationToken cancellationToken)
    {
        report("journal","Restoring the durable database journal",null,null);
        await using var connection=OpenConnection(candidatePath,SqliteOpenMode.ReadWrite);
        await connection.OpenAsync(cancellationToken);
        var mode=(string?)await ExecuteScalarAsync(connection,"PRAGMA journal_mode=WAL;",cancellationToken);
        if(!string.Equals(mode,"wal",StringComparison.OrdinalIgnoreCase)) throw new IOException("The verified OSM database could not restore the runtime WAL journal.");
        await ExecuteNonQueryAsync(connection,"PRAGMA synchronous=FULL;",cancellationToken);
        report("checkpointing","Finalizing native database files",null,null);
        using(var checkpoint=connection.CreateCommand())
        {
            // wal_checkpoint returns (busy, log frames, checkpointed frames). Success needs busy 0
            // and every frame copied, so the main file holds all data and the WAL is truncated
            // before publication.
            checkpoint.CommandText="PRAGMA wal_checkpoint(TRUNCATE);";
            using var result=await checkpoint.ExecuteReaderAsync(cancellationToken);
            if(!await result.ReadAsync(cancellationToken)||result.GetInt32(0)!=0||result.GetInt64(1)!=result.GetInt64(2))throw new IOException("The private OSM database checkpoint did not complete.");
        }
        report("verifying","Verifying the native database before publication",null,null);
        // quick_check returns the single text "ok" only when it finds no structural problem.
        if((string?)await ExecuteScalarAsync(connection,"PRAGMA quick_check;",cancellationToken)!="ok")throw new InvalidDataException("The private OSM database failed structural verification.");
    }

    /// <summary>
    /// Optimistic publish: the candidate replaces the project file only if the project still has
    /// expectedRevision, and the result must come back with exactly one revision more.
    /// </summary>
    private static async Task<BrasaRixProjectIdentity> PublishOsmCandidateAsync(string databasePath, string projectDirectory, string candidatePath, string backupPath, long expectedRevision, CancellationToken cancellationToken)
    {
        // The connection is scoped to this block so it is closed before the database file is
        // replaced.
        await using(var current=OpenConnection(databasePath,SqliteOpenMode.ReadWrite))
        {
            await current.OpenAsync(cancellationToken);
            var state=await ReadStateAsync(current,cancellationToken);
            if(state.Revision!=expectedRevision)throw new InvalidOperationException($"The project changed from revision {expectedRevision} to {state.Revision}. Reload it before importing.");
            // Checkpointing moves committed WAL content into the main file, so the file moved to
            // backupPath is complete on its own once the sidecars are deleted.
            using(var checkpoint=current.CreateCommand())
            {
                checkpoint.CommandText="PRAGMA wal_checkpoint(TRUNCATE);";
                using var result=await checkpoint.ExecuteReaderAsync(cancellationToken);
                if(!await result.ReadAsync(cancellationToken)||result.GetInt32(0)!=0||result.GetInt64(1)!=result.GetInt64(2))throw new IOException("The project database checkpoint did not complete.");
            }
        }
        // Sidecars of both files are removed so a leftover WAL or shared-memory file cannot be
        // paired with the swapped-in main file.
        DeleteDatabaseSidecars(databasePath);DeleteDatabaseSidecars(candidatePath);
        cancellationToken.ThrowIfCancellationRequested();
        // The candidate becomes databasePath and the previous database moves to backupPath. The
        // final argument ignores metadata merge errors.
        File.Replace(candidatePath,databasePath,backupPath,true);
        try
        {
            // The candidate must already carry revision expectedRevision+1. Any other value, or a
            // failing inspection, triggers the rollback below.
            var updated=await InspectAsync(projectDirectory,cancellationToken);
            if(updated.Revision!=expectedRevision+1)throw new InvalidDataException("The published OSM database has an unexpected revision.");
            File.Delete(backupPath);return updated;
        }
        catch
        {
            // Sidecars created by the failed inspection are removed first. The backup is then
            // swapped back in, parking the rejected file at candidatePath, and the original
            // exception is rethrown.
            DeleteDatabaseSidecars(databasePath);
            if(File.Exists(backupPath))File.Replace(backupPath,databasePath,candidatePath,true);throw;
        }
    }

    private static void DeleteDatabaseSidecars(string databasePath)
    {foreach(var suffix in new[]{"-wal","-shm","-journal"}){var path=databasePath+suffix;if(File.Exists(path))File.Delete(path);}}

    /// <summary>
    /// Builds the road-type catalog keyed by type id. A null root yields an empty catalog, which
    /// makes UpsertOsmRoadTypeCatalog a no-op.
    /// </summary>
    private static Dictionary<string, JsonElement> ReadOsmRoadTypeCatalog(string? evteRiaRoot)
    {
        if(evteRiaRoot==null)return new(StringComparer.Ordinal);
        using var document=JsonDocument.Parse(File.ReadAllText(Path.Combine(evteRiaRoot,"TransportModel","Configuration","settings.json")));
        var roadTypes=document.RootElement.GetProperty("procedure_parameters").GetProperty("import_network").GetProperty("road_types");
        var catalog=new Dictionary<string,JsonElement>(StringComparer.Ordinal);
        foreach(var property in roadTypes.EnumerateObject())
        {
            // Every entry must be an object with a string deck. Entries are cloned because the
            // parsed document is disposed on return.
            if(property.Value.ValueKind!=JsonValueKind.Object||property.Value.TryGetProperty("deck",out var deck)==false||deck.ValueKind!=JsonValueKind.String)throw new InvalidDataException($"OSM road type {property.Name} lacks a map deck.");
            catalog.Add(property.Name,property.Value.Clone());
        }
        // The four secondary and tertiary types must map to these exact decks, or the import is
        // refused.
        foreach(var required in new Dictionary<string,string>{["secondary"]="links_secondary",["secondary_link"]="links_secondary",["tertiary"]="links_collector",["tertiary_link"]="links_collector"})
        {
            if(!catalog.TryGetValue(required.Key,out var road)||road.GetProperty("deck").GetString()!=required.Value)
                throw new InvalidDataException($"OSM road catalog does not define {required.Key} as {required.Value}.");
        }
        // For each listed source type present in the catalog, a functional variant is derived and
        // stored under its TypeId. The element is round-tripped through raw text because
        // DeriveType works on a mutable JsonObject.
        foreach(var sourceType in OsmRoadFunction.SourceTypes)
        {
            if(!catalog.TryGetValue(sourceType,out var sourceRoad))continue;
            var functionalType=OsmRoadFunction.TypeId(sourceType);
            var functionalRoad=OsmRoadFunction.DeriveType((JsonObject)JsonNode.Parse(sourceRoad.GetRawText())!,null,sourceType);
            catalog[functionalType]=JsonSerializer.SerializeToElement(functionalRoad);
        }
        return catalog;
    }

    /// <summary>
    /// Missing or non-numeric fund.sped and fund.capa become 0, and deck is null when absent. car
    /// counts as set unless absent, null or false, and HasFund needs fund to be an object. For
    /// example, {"fund":{"sped":50},"car":1} gives speed 50, capacity 0, no deck, car true, fund
    /// true.
    /// </summary>
    private static OsmRoadType ParseOsmRoadType(JsonElement root) => new(
        root.TryGetProperty("fund",out var fundamentals) && fundamentals.TryGetProperty("sped",out var speed) && speed.TryGetDouble(out var parsedSpeed) ? parsedSpeed : 0,
        root.TryGetProperty("fund",out fundamentals) && fundamentals.TryGetProperty("capa",out var capacity) && capacity.TryGetDouble(out var parsedCapacity) ? parsedCapacity : 0,
        root.TryGetProperty("deck",out var deck) ? deck.GetString() : null,
        root.TryGetProperty("car",out var car)&&car.ValueKind is not JsonValueKind.Null and not JsonValueKind.False,
        root.TryGetProperty("fund",out var coreRoad)&&coreRoad.ValueKind==JsonValueKind.Object);

    private static void UpsertOsmRoadTypeCatalog(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyDictionary<string, JsonElement> catalog)
    {
        if(catalog.Count==0)return;
        // The next ordinal follows the current maximum, so an empty table starts at 0 and new rows
        // are numbered in catalog enumeration order.
        using var ordinalCommand=connection.CreateCommand();ordinalCommand.Transaction=transaction;ordinalCommand.CommandText="SELECT COALESCE(MAX(ordinal), -1) + 1 FROM ltyps;";
        var ordinal=Convert.ToInt64(ordinalCommand.ExecuteScalar(),CultureInfo.InvariantCulture);
        foreach(var (id,road) in catalog)
        {
            using var existing=connection.CreateCommand();existing.Transaction=transaction;existing.CommandText="SELECT 1 FROM ltyps WHERE element_id=$id LIMIT 1;";existing.Parameters.AddWithValue("$id",id);
            if(existing.ExecuteScalar()!=null)
            {
                // Existing osm_secondary_ rows are rewritten wholesale, and entity_revision is
                // bumped only when the stored JSON text differs.
                if(id.StartsWith("osm_secondary_",StringComparison.Ordinal))
                {
                    using var refresh=connection.CreateCommand();refresh.Transaction=transaction;
                    refresh.CommandText="UPDATE ltyps SET json=$json, entity_revision=entity_revision+1 WHERE element_id=$id AND json<>$json;";
                    refresh.Parameters.AddWithValue("$id",id);refresh.Parameters.AddWithValue("$json",road.GetRawText());refresh.ExecuteNonQuery();continue;
                }
                // Of the other existing rows, only the four base types are touched, and then only
                // their deck. IS NOT also matches a NULL deck. All remaining existing rows keep
                // their stored JSON.
                if(id is not ("secondary" or "secondary_link" or "tertiary" or "tertiary_link"))continue;
                using var command=connection.CreateCommand();command.Transaction=transaction;
                command.CommandText="UPDATE ltyps SET json=json_set(json, '$.deck', $deck), entity_revision=entity_revision+1 WHERE element_id=$id AND json_extract(json, '$.deck') IS NOT $deck;";
                command.Parameters.AddWithValue("$id",id);command.Parameters.AddWithValue("$deck",road.GetProperty("deck").GetString());command.ExecuteNonQuery();continue;
            }
            // New rows get a fresh GUID internal id, revision 1, an empty field layout, and search
            // text of the id followed by the name, or an empty name.
            using var insert=connection.CreateCommand();insert.Transaction=transaction;
            insert.CommandText="INSERT INTO ltyps(internal_id,element_id,ordinal,json,entity_revision,field_layout,search_text,name) VALUES($internal,$id,$ordinal,$json,1,'{}',$search,$name);";
            insert.Parameters.AddWithValue("$internal",Guid.NewGuid().ToString("N"));insert.Parameters.AddWithValue("$id",id);insert.Parameters.AddWithValue("$ordinal",ordinal++);insert.Parameters.AddWithValue("$json",road.GetRawText());insert.Parameters.AddWithValue("$search",id+" "+(road.TryGetProperty("name",out var name)?name.GetString():""));insert.Parameters.AddWithValue("$name",(road.TryGetProperty("name",out name)?name.GetString():"")??"");insert.ExecuteNonQuery();
        }
    }

    private static Dictionary<string, OsmRoadType> ReadOsmRoadTypes(SqliteConnection connection, SqliteTransaction transaction)
    {
        var roadTypes=new Dictionary<string,OsmRoadType>(StringComparer.Ordinal);
        using var command=connection.CreateCommand();command.Transaction=transaction;
        // Rows with a null element_id are skipped, and a repeated id keeps the last row read.
        command.CommandText="SELECT element_id,"+EntityJsonExpression(connection,"",true)+" FROM ltyps;";
        using var reader=command.ExecuteReader();
        while(reader.Read())
        {
            var id=reader.IsDBNull(0)?null:reader.GetString(0);
            if(id!=null){using var document=JsonDocument.Parse(reader.GetString(1));roadTypes[id]=ParseOsmRoadType(document.RootElement);}
        }
        return roadTypes;
    }

    private static void WriteOsmWay(long wayId,Dictionary<string,string> tags,long[] refs,CompactOsmNodeIndex nodes,IReadOnlyDictionary<string,OsmRoadType> roadTypes,string studyCountry,Action<string,BrasaRixRowCodec.Row,double,double,double,double> writer)
    {
        // Ways with fewer than two nodes or no highway tag produce no links.
        if(refs.Length<2||!tags.TryGetValue("highway",out var type))return;
        // Unknown highway values fall back to the "osm" catalog entry when present. Without a
        // matching entry, road becomes an all-zero, no-fund type.
        var effective=roadTypes.ContainsKey(type)?type:roadTypes.ContainsKey("osm")?"osm":type;var road=roadTypes.GetValueOrDefault(effective)??new OsmRoadType(0,0,null,false,false);var functionalClass=OsmRoadFunction.Classify(tags,effective,studyCountry);
        // The functional variant is used only when a classification exists and its type id is in
        // the catalog.
        if(functionalClass!=null&&roadTypes.ContainsKey(OsmRoadFunction.TypeId(effective)))effective=OsmRoadFunction.TypeId(effective);
        road=roadTypes.GetValueOrDefault(effective)??road;
        var pedestrianOnly=IsPedestrianOnly(road,effective);
        var twoWay=IsTwoWay(tags,pedestrianOnly);var reversedOnly=IsReverseOnly(tags);
        // A two-way pedestrian-only way is written as one forward link flagged bidirectional, not
        // as two directed links.
        var separateSidewalks=twoWay&&pedestrianOnly;
        var directionalLanes=OsmDirectionalLaneCounts(tags,twoWay&&!separateSidewalks,reversedOnly);
        // nodePath collects (longitude, latitude) pairs from the current segment start up to the
        // node being examined.
        var start=0;var startNode=nodes.Get(refs[0]);var nodePath=new List<(double X,double Y)>{(startNode.Longitude,startNode.Latitude)};
        for(var i=1;i<refs.Length;i++)
        {
            var node=nodes.Get(refs[i]);nodePath.Add((node.Longitude,node.Latitude));
            if(!IsSplitNode(node))continue;
            var from=refs[start];var to=refs[i];var length=PathLengthMeters(nodePath);
            // Catalog types without fund get speed 0. Otherwise a parsed maxspeed tag overrides
            // the catalog speed. Capacity is scaled below by the lane count of each direction.
            var speed=road.HasFund?ParsePhysical(tags.GetValueOrDefault("maxspeed"),"speed")??road.Speed:0;
            // Reverse-only ways produce a single backward link, with tail and head swapped and the
            // geometry reversed.
            if(reversedOnly){WriteLink(writer,wayId,start,i,"backward",to,from,nodePath.AsEnumerable().Reverse().ToArray(),tags,nodes,effective,speed,road.Capacity*directionalLanes.Reverse,directionalLanes.Reverse,length,separateSidewalks,functionalClass,studyCountry,!twoWay);}
            else{WriteLink(writer,wayId,start,i,"forward",from,to,nodePath,tags,nodes,effective,speed,road.Capacity*directionalLanes.Forward,directionalLanes.Forward,length,separateSidewalks,functionalClass,studyCountry,!twoWay);
                if(twoWay&&!separateSidewalks)WriteLink(writer,wayId,start,i,"backward",to,from,nodePath.AsEnumerable().Reverse().ToArray(),tags,nodes,effective,speed,road.Capacity*directionalLanes.Reverse,directionalLanes.Reverse,length,false,functionalClass,studyCountry,false);}
            // The split node becomes the first point of the next segment, so consecutive segments
            // share it.
            start=i;nodePath=[(node.Longitude,node.Latitude)];
        }
    }

    internal static (double Forward, double Reverse) OsmDirectionalLaneCounts(IReadOnlyDictionary<string, string> tags, bool separateDirections, bool reversedOnly)
    {
        // NumberStyles.None accepts only digits after trimming, so signs, decimals and "2;3" are
        // rejected. Zero and non-finite values also become null.
        double? Count(string key)=>double.TryParse(tags.GetValueOrDefault(key)?.Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out var value)&&double.IsFinite(value)&&value>0?value:null;
        var total=Count("lanes");var explicitForward=Count("lanes:forward");var explicitBackward=Count("lanes:backward");
        // remaining is null when lanes is missing, and lanes:both_ways is subtracted from the
        // total.
        var bothWays=Count("lanes:both_ways")??0;var remaining=total-bothWays;
        // With one carried direction, all remaining lanes go to it, with an explicit directional
        // tag preferred and a minimum of 1.
        if(!separateDirections)return reversedOnly?(0,explicitBackward??Math.Max(1,remaining??1)):(explicitForward??Math.Max(1,remaining??1),0);
        // With both directions, an unspecified side gets the total minus the other explicit side,
        // else half the total rounded down, never below 1. For example, lanes=5 with
        // lanes:forward=3 gives (3, 2), lanes=3 gives (1, 1), and no tags give (1, 1).
        var half=Math.Max(1,Math.Floor((remaining??2)/2));
        return (explicitForward??Math.Max(1,(remaining-explicitBackward)??half),explicitBackward??Math.Max(1,(remaining-explicitForward)??half));
    }

    private static void WriteLink(Action<string,BrasaRixRowCodec.Row,double,double,double,double> writer,long wayId,int segmentStart,int segmentEnd,string direction,long tail,long head,IReadOnlyList<(double X,double Y)> path,Dictionary<string,string> tags,CompactOsmNodeIndex nodes,string type,double speed,double capacity,double lanes,double length,bool bidirectional,OsmRoadFunction.Classification functionalClass,string studyCountry,bool oneWay)
    {
        // For example, way 42, segment 0 to 3, backward gives "osm:42:0:3:b".
        var id=$"osm:{wayId}:{segmentStart}:{segmentEnd}:{(direction=="forward"?"f":"b")}";
        var osm=tags.ToDictionary(pair=>pair.Key,pair=>(object?)pair.Value,StringComparer.Ordinal);
        // The raw tags are extended with way id, direction and segment. node_controls lists the
        // tail and head nodes only when they carry tags.
        osm["id"]=wayId.ToString(CultureInfo.InvariantCulture);osm["direction"]=direction;osm["segment"]=$"{wayId}:{segmentStart}:{segmentEnd}";osm["node_controls"]=new[]{tail,head}.Select(id=>new{id=id.ToString(CultureInfo.InvariantCulture),tags=DeserializeTags(nodes.Get(id).TagsJson)}).Where(item=>item.tags.Count>0).ToArray();
        var properties=new Dictionary<string,object?>{["id"]=id,["osm"]=osm,["osm_observation_version"]=1,["oneway"]=oneWay};
        // The functional classification is attached only when the link type is the functional id
        // of this way's own highway value.
        var linkType=tags.GetValueOrDefault("highway")??type;if(type==OsmRoadFunction.TypeId(linkType))properties["osm_functional_classification"]=functionalClass;
        AddActiveMobility(properties,tags,linkType,direction);
        OsmModalPolicy.Apply(properties,tags,new[]{tail,head}.Select(id=>DeserializeTags(nodes.Get(id).TagsJson)),OsmRoadFunction.ResolveCountry(tags,studyCountry),direction);
        if(bidirectional)properties["bidirectional"]=true;
        // sped, capa and nlan come from WriteOsmWay, leng from the segment's path length, and tail
        // and head are OSM node ids as invariant strings.
        var row=new Dictionary<string,object?>{["tail"]=tail.ToString(CultureInfo.InvariantCulture),["head"]=head.ToString(CultureInfo.InvariantCulture),["name"]=tags.GetValueOrDefault("name")??"",["leng"]=length,["ltyp"]=type,["sped"]=speed,["capa"]=capacity,["nlan"]=lanes};
        var feature=new Dictionary<string,object?>{["type"]="Feature",["properties"]=properties};BrasaRixRowCodec.Row linkRow=BrasaRixRowCodec.CreateFeatureRow(JsonSerializer.Serialize(feature),row,BrasaRixRowCodec.EncodeLineStringGeometry(path));
        // The writer receives the target layer name, the row, and the path's bounding box as min
        // X, min Y, max X, max Y in longitude and latitude.
        writer("links",linkRow,path.Min(point=>point.X),path.Min(point=>point.Y),path.Max(point=>point.X),path.Max(point=>point.Y));
    }
}

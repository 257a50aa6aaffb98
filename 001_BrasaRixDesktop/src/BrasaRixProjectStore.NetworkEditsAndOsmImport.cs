/*
 * Validates pending map edits inside a SQLite transaction and imports OSM PBF road networks into a
 * project database. Validation walks each pending mutation and checks its layer, geometry,
 * referenced types and stops. It then normalizes node coordinates and link lengths, writes the
 * rewritten entity back into the list, and blocks structural link changes that saved paths or line
 * segments depend on. Import resolves road types, stages highway ways in a temporary SQLite file,
 * and indexes their nodes in memory before reading coordinates in a second pass over the sources.
 * It then builds, finalizes and publishes a candidate database against an expected revision, and
 * always deletes its temporary files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Stops at the first failing change by throwing InvalidDataException. Accepted upserts are
    /// replaced in the caller's list with their normalized entity, so the caller sees the rewritten
    /// JSON afterwards.
    /// </summary>
    private static async Task ValidateNetworkEditsAsync(SqliteConnection db,SqliteTransaction transaction,List<PendingEntityMutation> changes,CancellationToken token)
    {
        for(int index=0;index<changes.Count;index++)
        {
            PendingEntityMutation change=changes[index];
            if(!EditableMapCollections.Contains(change.Collection,StringComparer.Ordinal))
                throw new InvalidDataException("Choose an editable map layer.");
            // The stored state is read before any upsert checks. It serves both the delete
            // existence test and the later link structure test, where Item2 is matched as the
            // ordinal and Item4 is parsed as the previous entity JSON.
            var before=await ReadMutationTargetAsync(db,transaction,change.Collection,change.ElementId,token);
            if(change.Operation=="delete"&&!before.HasValue) throw new InvalidDataException("The element no longer exists.");
            if(change.Operation=="upsert")
            {
                // Upserts are expected to carry an entity; the null-forgiving access throws if one
                // does not.
                JsonNode entity=JsonNode.Parse(change.Entity!.Value.GetRawText())!;
                // The returned coordinates are used for node normalization below; an embedded
                // shape object is checked under the zones_shape rules.
                var coordinates=RequireEditableGeometry(entity,change.Collection);
                if(entity["shape"] is JsonObject shape) RequireEditableGeometry(shape,"zones_shape");
                if(change.Collection=="transit_routes")
                {
                    string type=entity["properties"]?["ttyp"]?.ToString() ?? "";
                    await using var typeQuery=db.CreateCommand();
                    typeQuery.Transaction=transaction;
                    typeQuery.CommandText="SELECT json FROM project_fields WHERE name='ttyps'";
                    // All transit types live in one JSON object keyed by type id. A missing row
                    // parses as "{}", so every type, including an empty one, is rejected.
                    if(JsonNode.Parse((string?)await typeQuery.ExecuteScalarAsync(token) ?? "{}")?[type] is null)
                        throw new InvalidDataException("Choose an existing public transport type.");
                    foreach(JsonNode? node in entity["properties"]?["stops"] as JsonArray ?? new JsonArray())
                    {
                        string id=node!.ToString();
                        // A stop created earlier or later in the same batch counts as existing,
                        // even though it is not yet in the database.
                        bool pending=changes.Any(item=>item.Collection=="stops"&&item.ElementId==id&&item.Operation=="upsert");
                        if(!pending&&!(await ReadMutationTargetAsync(db,transaction,"stops",id,token)).HasValue)
                            throw new InvalidDataException("A line refers to a missing stop or segment.");
                    }
                }
                if(change.Collection=="nodes")
                {
                    // Node properties mirror the geometry, with index 0 as longitude and 1 as
                    // latitude. DeepClone is needed because a JsonNode cannot have two parents.
                    entity["properties"]!["lon"]=coordinates[0]!.DeepClone();
                    entity["properties"]!["lat"]=coordinates[1]!.DeepClone();
                }
                if(change.Collection=="links")
                {
                    // Length is recomputed from the edited geometry before the road values are
                    // checked.
                    RefreshEditedLinkLength(entity);
                    JsonNode properties=entity["properties"]!;
                    string type=properties["ltyp"]?.ToString() ?? "";
                    var roadType=await ReadMutationTargetAsync(db,transaction,"ltyps",type,token);
                    if(!roadType.HasValue) throw new InvalidDataException("Choose an existing road type.");
                    // Each of sped, capa and nlan must be a finite, non-negative number, and nlan
                    // must also be whole. For example, nlan 2.0 passes, while 2.5, a string or a
                    // missing value throws.
                    foreach(string field in new[]{"sped","capa","nlan"})
                        if(properties[field] is not JsonValue value||
                            !value.TryGetValue(out double number)||!double.IsFinite(number)||number<0||
                            (field=="nlan"&&number!=Math.Truncate(number)))
                            throw new InvalidDataException("Invalid road value for "+field+".");
                }
                // Writes the normalized entity back so that later steps store the rewritten JSON.
                changes[index]=change with{Entity=JsonSerializer.SerializeToElement(entity)};
            }
            // Runs for both updates and deletions of links that already exist.
            if(change.Collection=="links"&&before.HasValue)
            {
                JsonNode previous=JsonNode.Parse(before.Value.Item4)!;
                JsonNode? current=change.Entity.HasValue?JsonNode.Parse(change.Entity.Value.GetRawText()):null;
                // A deletion, or any change to tail or head, counts as structural. Edits to other
                // properties skip the reference checks.
                if(current is null||!JsonNode.DeepEquals(previous["properties"]?["tail"],current["properties"]?["tail"])||
                    !JsonNode.DeepEquals(previous["properties"]?["head"],current["properties"]?["head"]))
                {
                    await using var references=db.CreateCommand();
                    references.Transaction=transaction;
                    // A path can list its links under $.links or $.properties.links, and each
                    // entry may be either the stored ordinal or the element id.
                    references.CommandText="""
                        SELECT 1 FROM paths p,json_each(COALESCE(json_extract(p.json,'$.links'),json_extract(p.json,'$.properties.links'),'[]')) ref
                        WHERE ref.value=$ordinal OR ref.value=$id LIMIT 1
                        """;
                    references.Parameters.AddWithValue("$ordinal",before.Value.Item2);
                    references.Parameters.AddWithValue("$id",change.ElementId);
                    if(await references.ExecuteScalarAsync(token)is not null)
                        throw new InvalidDataException("This road is used by a saved path. Remove or recompute that path before changing its structure.");
                    // json_tree searches the whole supportPath.links structure, so any 'id' key
                    // equal to the element id anywhere inside it blocks the change.
                    references.CommandText="SELECT 1 FROM line_segments p,json_tree(COALESCE(json_extract(p.json,'$.properties.supportPath.links'),json_extract(p.json,'$.supportPath.links'),'[]')) ref WHERE ref.key='id' AND ref.value=$id LIMIT 1";
                    if(await references.ExecuteScalarAsync(token)is not null)
                        throw new InvalidDataException("This road supports public transport. Update its service alignment before changing its structure.");
                }
            }
        }
    }

    /// <summary>
    /// Roads count as compatible when their properties match after dropping identity, topology,
    /// length and bookkeeping fields plus the OSM id, segment and direction. Comparable works on
    /// deep clones, so the inputs stay unchanged; it throws if properties is missing or is not an
    /// object.
    /// </summary>
    private static bool CompatibleRoadProperties(JsonNode first,JsonNode second)
    {
        static JsonObject Comparable(JsonNode road)
        {
            JsonObject value=(JsonObject)road["properties"]!.DeepClone();
            foreach(string field in new[]{"id","tail","head","leng","index","__brasaRixRowKey","merged_source_features"})value.Remove(field);
            if(value["osm"]is JsonObject source)
                foreach(string field in new[]{"id","segment","direction"})source.Remove(field);
            return value;
        }
        return JsonNode.DeepEquals(Comparable(first),Comparable(second));
    }

    internal static async Task<BrasaRixOsmImportResult> ImportOsmPbfRoadsAsync(
        string projectPath,long expectedRevision,IReadOnlyList<string> sourcePaths,
        IProgress<BrasaRixProjectWriteProgress>?progress=null,CancellationToken cancellationToken=default,
        string? evteRiaRoot=null,string? studyCountry=null)
    {
        // An empty source list is rejected before any file or database work starts.
        if(sourcePaths.Count==0)
            throw new ArgumentException("At least one OSM PBF source is required.",nameof(sourcePaths));
        // Paths are made absolute and deduplicated without regard to case, so the same file given
        // twice is parsed only once.
        string[] sources=sourcePaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach(string source in sources)
        {
            if(!File.Exists(source))
                throw new FileNotFoundException("The OSM PBF source was not found.",source);
            // Only the final .pbf extension is checked.
            if(!source.EndsWith(".pbf",StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Native OSM import requires .osm.pbf files.");
        }
        string projectDirectory=ResolveProjectDirectory(projectPath);
        string databasePath=Path.Combine(projectDirectory,DatabaseFileName);
        // The schema is brought up to date before the road type catalog is read from the database.
        await EnsureCurrentSchemaAsync(databasePath,cancellationToken);
        var osmRoadCatalog=ReadOsmRoadTypeCatalog(evteRiaRoot);
        Dictionary<string,OsmRoadType> roadTypes;
        await using(var catalog=OpenConnection(databasePath,SqliteOpenMode.ReadOnly))
        {
            await catalog.OpenAsync(cancellationToken);
            using SqliteTransaction transaction=catalog.BeginTransaction(true);
            roadTypes=ReadOsmRoadTypes(catalog,transaction);
            // For each source type present in ltyps, a derived OSM function type is built, merged
            // with any existing derived row, and placed into the catalog. Types not found in ltyps
            // are skipped.
            foreach(string sourceType in OsmRoadFunction.SourceTypes)
            {
                using SqliteCommand row=catalog.CreateCommand();row.Transaction=transaction;
                row.CommandText="SELECT "+EntityJsonExpression(catalog,"",true)+" FROM ltyps WHERE element_id=$id LIMIT 1;";
                row.Parameters.AddWithValue("$id",sourceType);
                if(row.ExecuteScalar()is not string encodedSource)continue;
                string derivedType=OsmRoadFunction.TypeId(sourceType);
                row.Parameters["$id"].Value=derivedType;
                string? encodedDerived=row.ExecuteScalar()as string;
                JsonObject derived=OsmRoadFunction.DeriveType(
                    (JsonObject)JsonNode.Parse(encodedSource)!,
                    encodedDerived==null?null:(JsonObject)JsonNode.Parse(encodedDerived)!,
                    sourceType);
                osmRoadCatalog[derivedType]=JsonSerializer.SerializeToElement(derived);
            }
        }
        // Road types defined in the project win; catalog entries only fill in missing type ids.
        foreach(var (type,element) in osmRoadCatalog)if(!roadTypes.ContainsKey(type))roadTypes[type]=ParseOsmRoadType(element);
        // The combined byte size of all sources is the denominator for both PBF reading passes.
        long sourceBytes=sources.Sum(source=>new FileInfo(source).Length);
        string operationId=Guid.NewGuid().ToString("N");
        // The random operation id keeps the temporary file names of concurrent imports from
        // colliding.
        string stagePath=Path.Combine(projectDirectory,"cache","osm-import-"+operationId+".sqlite");
        string candidatePath=Path.Combine(projectDirectory,"cache","osm-project-"+operationId+".sqlite");
        string backupPath=Path.Combine(projectDirectory,"cache","osm-backup-"+operationId+".sqlite");
        Directory.CreateDirectory(Path.GetDirectoryName(stagePath)!);
        var clock=Stopwatch.StartNew();
        void Report(string phase,string message,long? completed,long? total)
        {
            progress?.Report(new BrasaRixProjectWriteProgress(phase,message,completed,total,clock.Elapsed.TotalSeconds));
        }
        try
        {
            using StagedOsm staged=await Task.Run(()=>StageOsmSources(stagePath,sources,sourceBytes,roadTypes,Report,cancellationToken),cancellationToken);
            Report("memory","Releasing native OSM parsing buffers; retaining the compact temporary node index",0,staged.Links);
            // A forced, blocking, compacting collection returns parser memory before the database
            // build starts.
            GC.Collect(GC.MaxGeneration,GCCollectionMode.Forced,true,false);
            Report("snapshotting","Creating a private database build",0,staged.Links);
            // The import writes into a snapshot copy, so the live database is untouched until it
            // is published.
            CreateDatabaseSnapshot(databasePath,candidatePath);
            await ImportStreamingOsmPbfCoreAsync(candidatePath,stagePath,staged,osmRoadCatalog,studyCountry,expectedRevision,Report,cancellationToken);
            await FinalizeOsmCandidateAsync(candidatePath,Report,cancellationToken);
            Report("publishing","Publishing the verified native OSM database",staged.Links,staged.Links);
            BrasaRixProjectIdentity identity=await PublishOsmCandidateAsync(databasePath,projectDirectory,candidatePath,backupPath,expectedRevision,cancellationToken);
            Report("completed","Native OSM project database ready",staged.Links,staged.Links);
            return new(identity,sourceBytes,staged.Ways,staged.Nodes,staged.Links,staged.Signals,staged.Stops,
                clock.Elapsed.TotalSeconds,Process.GetCurrentProcess().PeakWorkingSet64);
        }
        finally
        {
            // Removes each temporary database along with its -wal, -shm and -journal sidecars,
            // whether the import succeeds, fails or is cancelled.
            foreach(string path in new[]{stagePath,candidatePath,backupPath}.SelectMany(
                path=>new[]{path,path+"-wal",path+"-shm",path+"-journal"}))
                if(File.Exists(path))File.Delete(path);
        }
    }

    private static StagedOsm StageOsmSources(
        string stagePath,string[] sources,long totalBytes,
        IReadOnlyDictionary<string,OsmRoadType> roadTypes,
        Action<string,string,long?,long?> report,CancellationToken cancellationToken)
    {
        // Makes two passes over each source: the first stores ways and restriction relations, and
        // the second reads coordinates for referenced nodes only.
        using(SqliteConnection stage=OpenConnection(stagePath,SqliteOpenMode.ReadWriteCreate))
        {
            stage.Open();
            using(SqliteCommand pragmas=stage.CreateCommand())
            {
                // Journaling and sync are turned off because the stage file is disposable and
                // deleted after the import.
                pragmas.CommandText="PRAGMA journal_mode=OFF; PRAGMA synchronous=OFF; PRAGMA temp_store=MEMORY; CREATE TABLE ways(id INTEGER PRIMARY KEY,tags TEXT NOT NULL,refs BLOB NOT NULL);";
                pragmas.ExecuteNonQuery();
            }
            long completedBefore=0;var restrictionRelations=new Dictionary<long,OsmPbfRelation>();
            using(SqliteTransaction transaction=stage.BeginTransaction())
            {
                using(SqliteCommand insert=stage.CreateCommand())
                {
                    insert.Transaction=transaction;
                    // INSERT OR REPLACE keeps one row per way id, with the last source winning
                    // when files overlap.
                    insert.CommandText="INSERT OR REPLACE INTO ways(id,tags,refs) VALUES($id,$tags,$refs);";
                    insert.Parameters.Add("$id",SqliteType.Integer);
                    insert.Parameters.Add("$tags",SqliteType.Text);
                    insert.Parameters.Add("$refs",SqliteType.Blob);
                    foreach(string source in sources)
                    {
                        string name=Path.GetFileName(source);
                        // Turn restriction relations are gathered by id, so a duplicate across
                        // files overwrites the earlier one.
                        OsmPbfReader.Read(source,way=>
                        {
                            // Only ways tagged highway that have at least one node reference are
                            // stored.
                            if(!way.Tags.ContainsKey("highway")||way.PackedReferenceDeltas.Length==0)return;
                            insert.Parameters["$id"].Value=way.Id;
                            insert.Parameters["$tags"].Value=JsonSerializer.Serialize(way.Tags);
                            insert.Parameters["$refs"].Value=way.PackedReferenceDeltas;insert.ExecuteNonQuery();
                        },null,null,(completed,_)=>report("pbf-ways",
                            "Reading OSM roads from "+name,completedBefore+completed,totalBytes),cancellationToken,
                            relation=>{if(IsOsmTurnRestriction(relation))restrictionRelations[relation.Id]=relation;});
                        // The offset lets progress rise steadily across files instead of
                        // restarting for each one.
                        completedBefore+=new FileInfo(source).Length;
                    }
                    transaction.Commit();
                }
            }
            long totalWays=ReadLong(stage,"SELECT COUNT(*) FROM ways;");
            report("pbf-indexing","Indexing referenced OSM nodes",0,totalWays);
            var nodeData=new CompactOsmNodeIndex();
            using(SqliteCommand references=stage.CreateCommand())
            {
                references.CommandText="SELECT refs FROM ways ORDER BY id;";
                using SqliteDataReader reader=references.ExecuteReader();
                long ways=0;
                while(reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    long[] deltas=OsmPbfReader.DecodeReferenceDeltas((byte[])reader[0]);
                    // Every occurrence is registered, which builds usage counts. The first and
                    // last nodes of each way are flagged as boundaries.
                    for(int index=0; index<deltas.Length; index++)
                        nodeData.RegisterReference(deltas[index],index==0||index==deltas.Length-1);
                    // Progress is reported every 100,000 ways to limit overhead.
                    if(++ways%100_000==0)report("pbf-indexing","Indexing referenced OSM nodes",ways,totalWays);
                }
            }
            var restrictions=new List<OsmPbfRelation>();
            using(SqliteCommand lookup=stage.CreateCommand())
            {
                lookup.CommandText="SELECT 1 FROM ways WHERE id=$id;";lookup.Parameters.Add("$id",SqliteType.Integer);
                // A restriction is kept only if at least one of its way members was staged.
                // Ordering by id makes the result deterministic.
                foreach(OsmPbfRelation relation in restrictionRelations.Values.OrderBy(r=>r.Id))
                {
                    bool usesOpenedWay=relation.Members.Any(member=>
                    {
                        if(member.Type!="way")return false;lookup.Parameters["$id"].Value=member.Reference;
                        return lookup.ExecuteScalar()!=null;
                    });
                    if(!usesOpenedWay)continue;
                    restrictions.Add(relation);
                    // Via nodes that are already indexed are flagged as boundaries so the
                    // restriction point stays addressable. Via nodes not on any staged way are
                    // ignored.
                    foreach(var member in relation.Members.Where(member=>member.Role=="via"&&member.Type=="node"))
                        if(nodeData.ContainsKey(member.Reference))
                            nodeData.RegisterReference(member.Reference,true);
                }
            }
            report("pbf-indexing","Indexed referenced OSM nodes",totalWays,totalWays);
            completedBefore=0;
            foreach(string source in sources)
            {
                string name=Path.GetFileName(source);
                // ContainsKey is passed as a filter so the reader can skip unreferenced nodes.
                // Tags are kept only when they are non-empty and the node is shared by more than
                // one use, is a control node, or is a bus stop.
                OsmPbfReader.Read(source,null,node=>
                {
                    if(!nodeData.ContainsKey(node.Id))
                        return;
                    bool retain=nodeData.GetUsage(node.Id)>1||OsmModalPolicy.IsControlNode(node.Tags)||
                        node.Tags.GetValueOrDefault("highway")=="bus_stop";
                    nodeData.SetCoordinates(node.Id,node.Longitude,node.Latitude,
                    retain&&node.Tags.Count>0?JsonSerializer.Serialize(node.Tags):null);
                },nodeData.ContainsKey,(completed,_)=>report("pbf-nodes",
                    "Reading referenced OSM nodes from "+name,completedBefore+completed,totalBytes),cancellationToken,null);
                completedBefore+=new FileInfo(source).Length;
            }
            long availableNodes=nodeData.AvailableCount;
            // Output counts are computed here so progress totals are known before the database
            // build.
            var (links,signals,stops)=CountOsmOutput(stage,nodeData,roadTypes,cancellationToken);
            return new(totalWays,availableNodes,links,signals,stops,nodeData,restrictions);
        }
    }

    /// <summary>
    /// Counts the links the import will create without writing them. References with no coordinates
    /// are dropped, and ways left with fewer than two nodes are skipped.
    /// </summary>
    private static (long Links,long Signals,long Stops) CountOsmOutput(
        SqliteConnection stage,CompactOsmNodeIndex nodes,IReadOnlyDictionary<string,OsmRoadType> roadTypes,
        CancellationToken cancellationToken)
    {
        long links=0;
        using(SqliteCommand command=stage.CreateCommand())
        {
            command.CommandText="SELECT tags,refs FROM ways ORDER BY id;";
            using SqliteDataReader ways=command.ExecuteReader();
            while(ways.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var tags=JsonSerializer.Deserialize<Dictionary<string,string>>(ways.GetString(0))!;
                long[] reference=OsmPbfReader.DecodeReferenceDeltas((byte[])ways[1]).Where(nodes.HasCoordinates).ToArray();
                if(reference.Length<2)continue;
                int split=CountSegments(reference,nodes);
                string sourceType=tags.GetValueOrDefault("highway")??"osm";
                // The type falls back in order: the highway tag if known, then "osm" if known,
                // then the raw tag. An unknown raw tag gets a zeroed default OsmRoadType.
                string type=roadTypes.ContainsKey(sourceType)?sourceType:roadTypes.ContainsKey("osm")?"osm":sourceType;
                var country=roadTypes.GetValueOrDefault(type)??new OsmRoadType(0,0,null,false,false);
                bool pedestrianOnly=IsPedestrianOnly(country,type);
                bool twoWay=IsTwoWay(tags,pedestrianOnly);
                bool singleReverse=twoWay&&pedestrianOnly;
                // For example, a way split into 3 segments yields 6 links if it is two-way for
                // cars and 3 if it is one-way. A pedestrian-only way is two-way but still yields 3
                // links, one per segment.
                links+=split*(twoWay&&!singleReverse?2:1);
            }
        }
        long signals=0,stops=0;
        // Signals and stops are counted only among nodes whose tags were retained during the node
        // pass.
        foreach(var(_,data) in nodes.EnumerateAvailable())
        {
            if(data.TagsJson==null)continue;
            var tags=DeserializeTags(data.TagsJson);
            if(tags.GetValueOrDefault("highway")=="traffic_signals")signals++;
            if(tags.GetValueOrDefault("highway")=="bus_stop")stops++;
        }
        return (links,signals,stops);
    }

    /// <summary>
    /// A road is pedestrian-only if it is on the walk deck and has no car access. Cycleways are
    /// always excluded.
    /// </summary>
    private static bool IsPedestrianOnly(OsmRoadType roadType,string type)=>
        roadType.Deck=="links_walk"&&type!="cycleway"&&!roadType.HasCar;

    /// <summary>
    /// An explicit oneway tag wins: only "no", "0" or "false" mean two-way, and any other value,
    /// including "yes" and "-1", means one-way. Without the tag, roundabouts and motorways are
    /// one-way.
    /// </summary>
    private static bool IsTwoWay(IReadOnlyDictionary<string,string> tags,bool pedestrianOnly)
    {
        if(pedestrianOnly)return true;
        if(tags.TryGetValue("oneway",out string? oneway))return oneway is "no" or "0" or "false";
        return tags.GetValueOrDefault("junction")!="roundabout" && tags.GetValueOrDefault("highway")!="motorway";
    }
    /// <summary>
    /// Marks ways whose single allowed direction runs against the order of their node references.
    /// </summary>
    private static bool IsReverseOnly(IReadOnlyDictionary<string,string> tags)=>tags.GetValueOrDefault("oneway")=="-1";
}

/*
 * Samples terrain elevation for a project's model entities through an external worker and stages
 * the results before they are merged. Inside one read-only transaction on the project database, it
 * first collects the endpoints of terrain-flagged links. It then pages through every array
 * collection in ordinal order and sends each batch to the worker's "enrich" method. Entities the
 * worker reports as sampled are stored, with their original and updated JSON, in a separate SQLite
 * file in the run directory. After the scan it writes revision metadata, merges that file through
 * ApplyTerrainChangesAsync, and saves and returns the metrics as JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
    static async Task<JsonElement> AssignTerrainWithWorker(JsonElement args, BrasaRixProjectIdentity project, CancellationToken token, Action<JsonElement> progress)
    {
        var runId = TerrainService.Required(args,"runId"); var runDir=TerrainService.RunPath(project,runId);
        // The 32-hex-digit GUID names both the staging database and the metrics file, and is
        // passed to the merge as the change id, so every run writes new files.
        var token0=Guid.NewGuid().ToString("N"); var samples=Path.Combine(runDir,$"elevation-{token0}.sqlite");
        using(var source=OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly))
        {
            source.Open(); if(!IsStructured(source)) throw new InvalidOperationException("Terrain Z assignment requires a schema-3 project.");
            using var sourceTransaction=source.BeginTransaction();
            // The check runs inside the open transaction, so the rows read afterwards belong to
            // the revision the caller holds; a mismatch stops the run before any worker call.
            if((await ReadStateAsync(source,token,sourceTransaction)).Revision!=project.Revision) throw new InvalidOperationException("The model changed before terrain sampling.");
            using var output=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=samples}.ToString()); output.Open();
            // The (collection, internal_id) primary key allows only one staged change per entity;
            // a second insert for the same entity would fail.
            using(var table=output.CreateCommand()){table.CommandText="CREATE TABLE changes(collection TEXT,internal_id TEXT,original_json TEXT,updated_json TEXT,PRIMARY KEY(collection,internal_id)); CREATE TABLE metadata(key TEXT PRIMARY KEY,value TEXT);";table.ExecuteNonQuery();}
            // LINKS carry the terrain flag. Collect the endpoints of flagged links
            // before scanning Nodes so that every connector endpoint is enriched too.
            var terrainConnectorEndpoints=new HashSet<string>(StringComparer.Ordinal);
            using(var links=source.CreateCommand())
            {
                links.Transaction=sourceTransaction;
                links.CommandText="SELECT "+EntityJsonExpression(source,"",true)+" FROM links";
                using var reader=links.ExecuteReader();
                while(reader.Read())
                {
                    token.ThrowIfCancellationRequested();
                    var stored=JsonNode.Parse(reader.GetString(0))!;
                    if(!IsTerrainStructure(stored)) continue;
                    // Endpoints are read from the "properties" object when there is one, otherwise
                    // from the entity itself, and are stored as strings.
                    var resolved=stored?["properties"] ?? stored;
                    foreach(var endpoint in new[]{"tail","head"}) if(resolved?[endpoint] is {} value) terrainConnectorEndpoints.Add(value.ToString());
                }
            }
            long total=0, sampled=0, missing=0, assigned=0, preserved=0;
            await using var worker=new TerrainWorker("terrain.py");
            foreach(var collection in ModelCollections.Where(x=>x.Value=="array").Select(x=>x.Key))
            {
                // Keyset paging: after holds the last ordinal read. With ordinals 0–299, the pages
                // are 0–255, then 256–299, then an empty page that ends the loop.
                int after=-1;
                while(true)
                {
                    token.ThrowIfCancellationRequested(); var items=new List<(string Id,string Json,bool IsLink)>();
                    // The sampler reads one committed snapshot. Its completed
                    // results are written atomically below.
                    using(var query=source.CreateCommand())
                    {
                        query.Transaction=sourceTransaction;
                        query.CommandText = $"SELECT ordinal,internal_id,element_id,{EntityJsonExpression(source,"",true)} FROM {QuoteIdentifier(collection)} WHERE ordinal>$after ORDER BY ordinal LIMIT 256";
                        query.Parameters.AddWithValue("$after",after); using var reader=query.ExecuteReader();
                        while(reader.Read()){ after=reader.GetInt32(0); var json=reader.GetString(3);
                            // A row is flagged when it is itself a terrain structure, or when it
                            // is a node whose non-null element_id matches a collected link
                            // endpoint.
                            items.Add((reader.GetString(1),json,IsTerrainStructure(JsonNode.Parse(json)!) || collection=="nodes" && !reader.IsDBNull(2) && terrainConnectorEndpoints.Contains(reader.GetString(2))));
                        }
                    }
                    if(items.Count==0) break;
                    // Answers are matched to the batch by index, so the worker must return its
                    // items in request order.
                    var response=await worker.RequestAsync(new{method="enrich",projectDirectory=runDir,links=items.Select(b=>new{entity=JsonSerializer.Deserialize<JsonElement>(b.Json),isLink=b.IsLink})},null,token); var answers=response.GetProperty("items");
                    using var tx=output.BeginTransaction();
                    for(int i=0;i<items.Count;i++)
                    {
                        // Entities with zero sampled points are neither staged nor counted.
                        var result=answers[i]; var changed=result.GetProperty("sampled").GetInt64(); if(changed==0) continue;
                        sampled+=changed; missing+=result.GetProperty("missing").GetInt64(); assigned+=result.GetProperty("assigned").GetInt64(); preserved+=result.GetProperty("preserved").GetInt64();
                        using var cmd=output.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO changes VALUES($collection,$id,$original,$updated)";
                        cmd.Parameters.AddWithValue("$collection",collection);cmd.Parameters.AddWithValue("$id",items[i].Id);cmd.Parameters.AddWithValue("$original",items[i].Json);cmd.Parameters.AddWithValue("$updated",result.GetProperty("feature").GetRawText()); cmd.ExecuteNonQuery(); total++;
                    }
                    // Each page is committed on its own, and progress reports the running totals
                    // after every page.
                    tx.Commit(); progress(TerrainService.Json(new{status="Sampling "+collection,sampledModels=total,sampledNodes=sampled,missing,assigned}));
                }
            }
            // Cancellation is checked again after the snapshot closes, before the metadata is
            // written and the merge starts.
            sourceTransaction.Commit(); token.ThrowIfCancellationRequested();
            // appliedRevision is the next revision in invariant culture; for example, revision 7
            // stores "8".
            using(var finish=output.CreateCommand()){finish.CommandText="INSERT INTO metadata VALUES('appliedRevision',$revision),('projectId',$project)";finish.Parameters.AddWithValue("$revision",(project.Revision+1).ToString(CultureInfo.InvariantCulture));finish.Parameters.AddWithValue("$project",project.ProjectId);finish.ExecuteNonQuery();}
            var mergeTotal=await ApplyTerrainChangesAsync(project,output,false,token0,token);
            // The samples path is stored relative to the project directory.
            var metrics=TerrainService.Json(new{projectId=project.ProjectId,revision=project.Revision,mergeTotal,runId,changeId=token0,total,sampled,missing,assigned,preserved,samples=Path.GetRelativePath(project.ProjectDirectory,samples),applied=true});
            await File.WriteAllTextAsync(Path.Combine(runDir,$"elevation-{token0}.json"),metrics.GetRawText());
            return metrics;
        }
    }
}

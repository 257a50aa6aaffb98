/*
 * Nested helper types for the project store: a bounding box that widens as coordinates are added,
 * records that carry insert bindings, road attributes and staged OSM counts, a writer that times
 * native inserts for one collection, and a batch that applies synchronized asset files with an
 * undo plan kept on disk. The batch keeps backups in its own stage directory, which holds an
 * exclusive lock file. Each Apply records its undo entry before it touches the target. Rollback
 * undoes entries in reverse order down to a savepoint, and Dispose rolls back everything unless
 * Complete was called.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Enumeration;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    private sealed partial record ExistingEntityIds;
    private sealed record ExistingEntity(string InternalId,string Json,long Revision);
    internal sealed class CoordinateBounds
    {
        internal bool HasCoordinate{get;private set;}
        internal double West{get;private set;}
        internal double South{get;private set;}
        internal double East{get;private set;}
        internal double North{get;private set;}

        /// <summary>
        /// The first point sets all four edges to itself, and later points can only widen them:
        /// including (10,50) and then (12,48) gives West 10, East 12, South 48 and North 50.
        /// </summary>
        internal void Include(double longitude,double latitude)
        {
            if(!HasCoordinate)
            {
                West=East=longitude;
                South=North=latitude;
                HasCoordinate=true;
                return;
            }
            West=Math.Min(West,longitude);
            South=Math.Min(South,latitude);
            East=Math.Max(East,longitude);
            North=Math.Max(North,latitude);
        }
    }
    private sealed record PhysicalFormat(int Version);
    private sealed record StructuredInsertBinding(string Collection,SqliteParameter[] Parameters);
    private sealed record OsmRoadType(double Speed,double Capacity,string Deck,bool HasCar,bool HasFund);
    private sealed record StagedOsm(
        long Ways,
        long Nodes,
        long Links,
        long Signals,
        long Stops,
        CompactOsmNodeIndex NodeData,
        IReadOnlyList<OsmPbfRelation> Restrictions
    ) : IDisposable
    {
        /// <summary>
        /// The staged result owns the compact node index, so disposing it releases that index.
        /// </summary>
        public void Dispose()=>NodeData.Dispose();
    }
    private sealed partial class OsmCollectionWriter : IDisposable
    {
        private readonly string collection;
        private readonly OsmNativeInsert nativeInsert;
        /// <summary>
        /// Holds the Stopwatch ticks summed over every Insert, and CombinedSeconds divides them by
        /// Stopwatch.Frequency.
        /// </summary>
        private long combinedTicks;

        internal double DataSeconds=>nativeInsert.DataSeconds;
        internal double SpatialSeconds=>nativeInsert.SpatialSeconds;
        internal double CombinedSeconds=>combinedTicks/(double)Stopwatch.Frequency;
        internal long Count{get;private set;}

        internal OsmCollectionWriter(SqliteConnection connection,string collection)
        {
            this.collection=collection;
            nativeInsert=new OsmNativeInsert(connection,collection);
        }

        internal void Insert(string elementId,BrasaRixRowCodec.Row row,double west,double south,double east,double north)
        {
            // The id is the element id prefixed by the collection, so collection "roads" and
            // element "42" give "roads:42". Count is passed before it is incremented, so the first
            // row gets sequence 0.
            var internalId=$"{collection}:{elementId}";
            var started=Stopwatch.GetTimestamp();
            nativeInsert.Insert(internalId,elementId,Count,row,west,south,east,north);
            combinedTicks+=Stopwatch.GetTimestamp()-started;
            Count++;
        }

        public void Dispose()=>nativeInsert.Dispose();
    }
    private sealed partial class CollaborationFileBatch:IDisposable{
        private readonly string root,stage,id=Guid.NewGuid().ToString("N");
        private readonly FileStream lease;
        private readonly JsonArray undo=new();
        private bool complete;
        internal string Source{get;set;}
        /// <summary>
        /// Links are checked before the stage directory is created. Because the lock file uses
        /// CreateNew with no sharing, a second batch cannot take the same stage.
        /// </summary>
        internal CollaborationFileBatch(string root,string source){this.root=root;Source=source;stage=Path.Combine(NativePeerContract.Root(root),".brasarix-peer","file-transactions",id);NativePeerContract.NoLinks(stage);Directory.CreateDirectory(stage);
            lease=new FileStream(Path.Combine(stage,"active.lock"),FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None);
        }
        /// <summary>
        /// Passing this value to Rollback later undoes only the changes applied after it was read.
        /// </summary>
        internal int Savepoint=>undo.Count;
        /// <summary>
        /// The undo array is deep-cloned because a JsonNode can belong to only one parent.
        /// </summary>
        private void SavePlan()=>NativePeerContract.Atomic(Path.Combine(stage,"plan.json"),Encoding.UTF8.GetBytes(new JsonObject{["id"]=id,["undo"]=undo.DeepClone()}.ToJsonString()),true);
        /// <summary>
        /// The copy is written to a unique temp file and flushed to disk before it replaces the
        /// target, so readers never see a partial file. The finally block removes the temp file if
        /// the move did not happen.
        /// </summary>
        private static void AtomicCopy(string source,string target){Directory.CreateDirectory(Path.GetDirectoryName(target)!);var temp=target+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var input=File.OpenRead(source))using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){input.CopyTo(output);output.Flush(true);}File.Move(temp,target,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
        internal void Apply(JsonObject change,SqliteConnection db,SqliteTransaction tx){
            var relative=change["entity"]!.GetValue<string>();
            if(!CollaborationAssetFilesAllowed(relative)) throw new InvalidDataException("The file is outside synchronized project content.");
            var target=NativePeerContract.Under(root,relative);
            // Each backup is named after its undo index, so the third change in a batch backs up
            // to "2".
            var existed=File.Exists(target);var backup=undo.Count.ToString();
            if(existed)AtomicCopy(target,Path.Combine(stage,backup));
            // The plan is saved before the target changes, so an interrupted batch can still be
            // reversed from disk.
            undo.Add(new JsonObject{["path"]=relative,["existed"]=existed,["backup"]=backup});SavePlan();
            if(change["deleted"]?.GetValue<bool>()==true){if(existed)File.Delete(target);ExecuteCollaboration(db,tx,"DELETE FROM ms_collaboration_files WHERE path=$path",("$path",relative));return;}
            // The object is fetched from the source store only if it is missing locally, and it is
            // hashed again before use. On a mismatch the local copy is deleted and the call
            // throws. The stamp joins the file's length and write ticks with the -wal file's
            // length and ticks, or "0" when there is no -wal file.
            var hash=NativePeerContract.Hash(change["after"]!.GetValue<string>());var source=AssetObject(Source,hash);var local=AssetObject(root,hash);if(!File.Exists(local))AtomicCopy(source,local);string actual;using(var read=File.OpenRead(local))actual=Convert.ToHexString(SHA256.HashData(read)).ToLowerInvariant();if(actual!=hash){File.Delete(local);throw new InvalidDataException("The synchronized file failed its integrity check.");}AtomicCopy(local,target);var main=new FileInfo(target);var wal=new FileInfo(target+"-wal");var stamp=main.Length+":"+main.LastWriteTimeUtc.Ticks+":"+(wal.Exists?wal.Length+":"+wal.LastWriteTimeUtc.Ticks:"0");ExecuteCollaboration(db,tx,"INSERT INTO ms_collaboration_files VALUES($path,$stamp,$hash) ON CONFLICT(path) DO UPDATE SET stamp=excluded.stamp,hash=excluded.hash",("$path",relative),("$stamp",stamp),("$hash",hash));
        }
        /// <summary>
        /// For each undone entry, a file that existed before is restored from its backup, and a
        /// file the batch created is deleted.
        /// </summary>
        internal void Rollback(int count){for(var index=undo.Count-1;index>=count;index--){var item=undo[index]!;var target=NativePeerContract.Under(root,item["path"]!.GetValue<string>());if(item["existed"]!.GetValue<bool>())AtomicCopy(Path.Combine(stage,item["backup"]!.GetValue<string>()),target);else if(File.Exists(target))File.Delete(target);undo.RemoveAt(index);}SavePlan();}
        internal void PrepareCommit(SqliteConnection db,SqliteTransaction tx)=>ExecuteCollaboration(db,tx,"INSERT INTO ms_collaboration_file_commits VALUES($id)",("$id",id));
        internal void Complete()=>complete=true;
        /// <summary>
        /// The lease is released even if rollback throws. The stage directory is deleted only when
        /// its path lies under the root's file-transactions folder.
        /// </summary>
        public void Dispose(){try{if(!complete)Rollback(0);}finally{lease.Dispose();}NativePeerContract.NoLinks(stage);if(stage.StartsWith(Path.Combine(root,".brasarix-peer","file-transactions")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))Directory.Delete(stage,true);}
    }
}

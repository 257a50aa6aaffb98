using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Caching.Memory;

namespace BrasaRix.Desktop;

/// <summary>Immutable Web Mercator paths for every tile up to zoom fourteen of one committed revision.</summary>
internal sealed partial class BrasaRixRenderCache : IDisposable
{
    /// <summary>
    /// MaximumZoom bounds both building and tile requests; FormatVersion is written into new
    /// manifests and file names; from OriginalGeometryMinimumZoom upwards SimplifyLine returns
    /// lines unchanged, below it lines are simplified.
    /// </summary>
    internal const int MaximumZoom=14,FormatVersion=11,OriginalGeometryMinimumZoom=11;
    /// <summary>
    /// Path of this cache's SQLite file; it is also the first part of every key in the shared Tiles
    /// cache, so two open caches never serve each other's entries.
    /// </summary>
    private readonly string databasePath;
    /// <summary>
    /// Set only for incremental caches: the cache of the base revision, opened recursively by the
    /// constructor; tiles missing from this file are read from it, and it is disposed with this
    /// instance.
    /// </summary>
    private readonly BrasaRixRenderCache? baseCache;
    /// <summary>
    /// Held open for the object's whole lifetime; the deletion handle opened in PruneObsoleteCaches
    /// shares only Delete, so it conflicts with this read handle, and that conflict is what keeps a
    /// cache in use from being deleted.
    /// </summary>
    private readonly FileStream readerLease;
    /// <summary>
    /// Process-wide store of the per-tile geometry of records being edited, keyed by (cache path,
    /// collection, joined ids). Because SizeLimit is set, every entry needs a Size; the single Set
    /// call charges an estimate of 16 bytes per point plus 64 per path against the 32 MiB budget.
    /// </summary>
    private static readonly MemoryCache EditingMasks=new(new MemoryCacheOptions{SizeLimit=32L*1024*1024});
    /// <summary>
    /// Source tables in build order; the same list is stored in the manifest and acts as the
    /// allow-list before a collection name is spliced into SQL. Group names in tiles are formed as
    /// "collection:type".
    /// </summary>
    internal static readonly string[] Collections=["links","nodes","stops","transit_routes","line_segments"];
    /// <summary>
    /// Process-wide tile byte cache with a 256 MiB budget, each entry sized by its byte length.
    /// Plain tiles use (path,z,x,y,channel) keys; editing tiles nest the mask key instead of the
    /// path, so the two kinds never collide.
    /// </summary>
    private static readonly MemoryCache Tiles=new(new MemoryCacheOptions{SizeLimit=256L*1024*1024});
    /// <summary>
    /// Thirty-two striped single-entry semaphores shared by the process: PrepareAsync picks one by
    /// project directory, ReadEditingTileAsync by mask key. Unrelated keys that hash to the same
    /// stripe wait for each other.
    /// </summary>
    private static readonly SemaphoreSlim[] PreparationGates=Enumerable.Range(0,32).Select(_=>new SemaphoreSlim(1)).ToArray();
    /// <summary>
    /// Limits each instance to two concurrent SQLite reads in ReadTileAsync and ReadOverviewAsync;
    /// a base cache has its own gate, so reading through a chain never waits on the same semaphore
    /// twice.
    /// </summary>
    private readonly SemaphoreSlim readGate=new(2);
    /// <summary>
    /// Takes the reader lease before opening the base chain, and releases it again if the base
    /// cannot be opened, so a failed construction leaves no file handle behind.
    /// </summary>
    private BrasaRixRenderCache(string path,RenderManifest manifest)
    {
        // Manifest is assigned first because the base revision below is taken from it.
        databasePath=path; Manifest=manifest;
        readerLease=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
        try
        {
            // The cache file lives in <project>/cache/, so two GetDirectoryName calls recover the
            // project directory that Open and CachePath expect. Open recurses through the
            // constructor, so every link in the chain holds its own lease.
            baseCache=manifest.BaseRevision is {} baseRevision?Open(Path.GetDirectoryName(Path.GetDirectoryName(path))!,baseRevision):null;
            // Open returns null when no file exists for the base revision; an overlay without its
            // base cannot answer for unchanged tiles, so construction fails here.
            if(manifest.BaseRevision is not null&&baseCache is null)throw new InvalidDataException("The incremental rendering cache base is missing.");
        }
        catch{readerLease.Dispose();throw;}
    }
    /// <summary>
    /// Serialized as JSON into the single-row manifest table and read back by Open and
    /// PruneObsoleteCaches. OverviewTiles holds [z,x,y] triples; a non-null BaseRevision marks an
    /// overlay that stores only changed tiles. With constructor binding, JSON lacking the optional
    /// members deserializes them to null.
    /// </summary>
    internal sealed record RenderManifest(int Version,long Revision,int MaximumZoom,int OverviewZoom,List<int[]> OverviewTiles,string[] Collections,Dictionary<string,long> LinkTypeCounts,long SourceFeatures,double PreparationSeconds,long? BaseRevision=null,int? OriginalGeometryMinimumZoom=null);
    /// <summary>
    /// One straight piece in longitude and latitude degrees (ToSegment unprojects them); a point is
    /// encoded as a segment whose two ends are equal. Direction carries a SourceDirection code.
    /// </summary>
    internal readonly record struct Segment(double X1,double Y1,double X2,double Y2,byte Direction=0);
    /// <summary>
    /// Glyph position in degrees and its angle in degrees, measured in Mercator space by
    /// PrepareGlyphs.
    /// </summary>
    internal readonly record struct DirectionGlyph(double X,double Y,float Angle);
    /// <summary>
    /// A clipped polyline in one tile. Equality is by direction and the exact point sequence, and
    /// the hash is computed once in the constructor, because paths are compared heavily in HashSets
    /// during merging and masking.
    /// </summary>
    internal sealed class RenderPath:IEquatable<RenderPath>
    {
        /// <summary>
        /// The array is kept, not copied; changing it after construction would leave the cached
        /// hash stale.
        /// </summary>
        internal readonly (double Longitude,double Latitude)[] Points;
        internal readonly byte Direction;
        /// <summary>
        /// Needs more than three points with equal ends, so [(0,0),(1,0),(0,0)] counts as open
        /// while a triangle with its closing point (four points) is closed; EncodePaths stores the
        /// two kinds in separate blocks.
        /// </summary>
        internal bool Closed=>Points.Length>3&&Points[0]==Points[^1];
        private readonly int hash;
        /// <summary>
        /// The hash covers the direction and then every point in order, so a reversed copy of a
        /// path hashes and compares differently; bidirectional links depend on this to keep both
        /// traversals in one set.
        /// </summary>
        internal RenderPath((double,double)[] points,byte direction=0){Points=points;Direction=direction;var hash=new HashCode();hash.Add(direction);foreach(var point in points)hash.Add(point);this.hash=hash.ToHashCode();}
        /// <summary>
        /// Comparing the precomputed hashes first rejects most unequal paths before the
        /// point-by-point comparison.
        /// </summary>
        public bool Equals(RenderPath? other)=>other is not null&&hash==other.hash&&Direction==other.Direction&&Points.AsSpan().SequenceEqual(other.Points);
        public override bool Equals(object? other)=>other is RenderPath path&&Equals(path);
        public override int GetHashCode()=>hash;
    }
    /// <summary>Overlays only entities absent from the immutable base-revision cache.</summary>
    internal static Task<RenderManifest?> PrepareIncrementalAsync(string projectPath,long previousRevision,IReadOnlyList<BrasaRixRenderEntityMutation> changes,IProgress<BrasaRixProjectWriteProgress>? progress=null,CancellationToken cancellationToken=default)=>
        PrepareRevisionAsync(projectPath,previousRevision,changes,progress,cancellationToken);

    /// <summary>Publishes an unchanged-geometry cache. The store's change journal must identify presentation-only work.</summary>
    internal static Task<RenderManifest?> PrepareMetadataRevisionAsync(string projectPath,long previousRevision,CancellationToken cancellationToken=default)=>Task.Run(async()=>
    {
        // The new revision must be exactly one after previousRevision and its change-journal row
        // must be a metadata save; otherwise this throws before any cache file is written.
        var identity=await BrasaRixProjectStore.InspectAsync(projectPath,cancellationToken);
        using var db=BrasaRixProjectStore.OpenConnection(identity.DatabasePath,SqliteOpenMode.ReadOnly);
        db.Open();
        using(var command=db.CreateCommand())
        {
            command.CommandText="SELECT operation FROM change_journal WHERE revision=$revision";
            command.Parameters.AddWithValue("$revision",identity.Revision);
            // Example: with previousRevision 41, a project at revision 42 whose journal row reads
            // save_workspace_metadata passes; revision 43 fails whatever its operation.
            // ExecuteScalar yields null when the journal has no row, which also fails.
            if(identity.Revision!=previousRevision+1||(string?)command.ExecuteScalar()!="save_workspace_metadata")
                throw new InvalidOperationException("Unchanged rendering requires a committed presentation-only revision.");
        }
        // With no changes BuildOverlay finds no affected tiles, so the new file only repeats the
        // previous overlay's tiles, if any, under a manifest for the new revision.
        return await PrepareRevisionAsync(projectPath,previousRevision,Array.Empty<BrasaRixRenderEntityMutation>(),null,cancellationToken);
    },cancellationToken);

    /// <summary>
    /// Shared by both public entry points. Returns null without writing anything when the previous
    /// revision has no cache in the current format; returns the existing manifest when the target
    /// file was already published; otherwise builds to a temporary file and moves it into place.
    /// </summary>
    private static async Task<RenderManifest?> PrepareRevisionAsync(string projectPath,long previousRevision,IReadOnlyList<BrasaRixRenderEntityMutation> changes,IProgress<BrasaRixProjectWriteProgress>? progress,CancellationToken cancellationToken)
    {
        var project=await BrasaRixProjectStore.InspectAsync(projectPath,cancellationToken);
        // Example: previousRevision 41 requires the project to be at 42; any other revision
        // throws.
        if(project.Revision!=previousRevision+1)throw new InvalidOperationException("Incremental rendering requires the immediately preceding project revision.");
        // Kept open for the whole build because BuildOverlay reads every affected tile through it
        // and through its base chain.
        using var previousCache=Open(project.ProjectDirectory,previousRevision);
        // A missing cache gives null, which differs from FormatVersion, so both missing and
        // older-format caches return null here.
        if(previousCache?.Manifest.Version!=FormatVersion)return null;
        var targetPath=CachePath(project.ProjectDirectory,project.Revision);
        // Another preparation already published this revision; Open throws if that file's manifest
        // is incompatible.
        if(File.Exists(targetPath)){using var existing=Open(project.ProjectDirectory,project.Revision);return existing?.Manifest;}
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        // A random suffix keeps concurrent builds of the same revision apart; the suffix also
        // keeps the temporary file out of the name pattern PruneObsoleteCaches accepts.
        var temporaryPath=targetPath+".building-"+Guid.NewGuid().ToString("N");
        var timer=Stopwatch.StartNew();
        try
        {
            // BuildOverlay blocks on synchronous SQLite work and on tile reads, so it runs on a
            // pool thread.
            var manifest=await Task.Run(()=>BuildOverlay(project,previousRevision,previousCache!,temporaryPath,changes,progress,timer,cancellationToken),cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The project is inspected again after the build; if another revision was committed
            // meanwhile, the overlay describes a stale state and is discarded by the finally
            // block.
            if((await BrasaRixProjectStore.InspectAsync(projectPath,cancellationToken)).Revision!=project.Revision)throw new InvalidOperationException("The project changed during incremental rendering preparation.");
            // File.Move without overwrite throws if the target appeared meanwhile; after a
            // successful move the temporary path no longer exists, so the finally block deletes
            // nothing.
            File.Move(temporaryPath,targetPath);return manifest;
        }
        finally{if(File.Exists(temporaryPath))File.Delete(temporaryPath);}
    }
    /// <summary>
    /// Collects old geometry of each change to subtract and a bounding box over old and new
    /// geometry, reads current geometry inside that box, and forms the affected tiles from both. It
    /// then copies a previous overlay's rows, rewrites every affected tile as previous content
    /// minus old plus current, adjusts counts and overview tiles, and writes the manifest in the
    /// same transaction.
    /// </summary>
    private static RenderManifest BuildOverlay(BrasaRixProjectIdentity project,long previousRevision,BrasaRixRenderCache previousCache,string outputPath,IReadOnlyList<BrasaRixRenderEntityMutation> changes,IProgress<BrasaRixProjectWriteProgress>? progress,Stopwatch timer,CancellationToken cancellationToken)
    {
        // Per tile and group, the paths that the changed records contributed before the change.
        var replacements=new Dictionary<(int z,int x,int y),Dictionary<string,HashSet<RenderPath>>>();
        // Grows to cover the spatial bounds of every old and new record version in this batch.
        var boundary=new BrasaRixProjectStore.CoordinateBounds();
        foreach(var change in changes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Old geometry is regenerated through the same ProcessJson and AddLine pipeline used
            // for tiles, so its fragments can be matched by RenderPath equality against stored
            // paths and removed.
            if(change.OldJson is not null){AddJsonFragments(change.Collection,change.OldJson,replacements);IncludeBounds(change.OldJson,boundary);}
            // New versions only widen the box; their geometry is read back from the database by
            // ReadCanonicalFragments rather than from this JSON.
            if(change.NewJson is not null)IncludeBounds(change.NewJson,boundary);
        }
        // The query returns every entity whose indexed box meets the changed area, not only the
        // changed ones; re-adding unchanged neighbours is harmless because merging uses HashSet
        // union.
        Dictionary<(int z,int x,int y),Dictionary<string,HashSet<RenderPath>>> canonicals=boundary.HasCoordinate?ReadCanonicalFragments(project.DatabasePath,boundary,cancellationToken):[];
        // Sorted by z, then x, then y so tiles are written and progress is reported in a
        // repeatable order.
        var affected=replacements.Keys.Concat(canonicals.Keys).Distinct().OrderBy(key=>key.z).ThenBy(key=>key.x).ThenBy(key=>key.y).ToArray();
        using var output=Connect(outputPath,SqliteOpenMode.ReadWriteCreate);
        // The file is published only after commit and move, so the journal and fsyncs are turned
        // off; the schema matches the one written by Build.
        Execute(output,"PRAGMA journal_mode=OFF; PRAGMA synchronous=OFF; CREATE TABLE tiles(z INTEGER,x INTEGER,y INTEGER,data BLOB,points BLOB,glyphs BLOB,PRIMARY KEY(z,x,y)) WITHOUT ROWID; CREATE TABLE manifest(json TEXT NOT NULL);");
        using var transaction=output.BeginTransaction();
        // One prepared insert serves both the copy loop and the affected tiles; INSERT OR REPLACE
        // lets an affected tile overwrite a row copied from the previous overlay.
        using var insert=output.CreateCommand();insert.Transaction=transaction;
        insert.CommandText="INSERT OR REPLACE INTO tiles(z,x,y,data,points,glyphs) VALUES($z,$x,$y,$data,$points,$glyphs);";
        insert.Parameters.Add("$z",SqliteType.Integer);insert.Parameters.Add("$x",SqliteType.Integer);insert.Parameters.Add("$y",SqliteType.Integer);
        insert.Parameters.Add("$data",SqliteType.Blob);insert.Parameters.Add("$points",SqliteType.Blob);insert.Parameters.Add("$glyphs",SqliteType.Blob);
        // When the previous cache is itself an overlay, its rows are copied forward and the new
        // overlay points at the same base (see the manifest below), so chains stay one overlay
        // deep. Example: full r10, overlay r11 with base 10; r12 copies r11's rows and also gets
        // base 10. A full previous cache copies nothing and becomes the base itself.
        if(previousCache.Manifest.BaseRevision is not null)
        {
            using var previousDb=Connect(previousCache.databasePath,SqliteOpenMode.ReadOnly);using var copy=previousDb.CreateCommand();
            copy.CommandText="SELECT z,x,y,data,points,glyphs FROM tiles;";using var original=copy.ExecuteReader();
            while(original.Read()){insert.Parameters["$z"].Value=original.GetInt32(0);insert.Parameters["$x"].Value=original.GetInt32(1);insert.Parameters["$y"].Value=original.GetInt32(2);insert.Parameters["$data"].Value=original.GetFieldValue<byte[]>(3);insert.Parameters["$points"].Value=original.GetFieldValue<byte[]>(4);insert.Parameters["$glyphs"].Value=original.GetFieldValue<byte[]>(5);insert.ExecuteNonQuery();}
        }
        for(var index=0;index<affected.Length;index++)
        {
            cancellationToken.ThrowIfCancellationRequested();var key=affected[index];
            // The "all" channel merges network and point groups; a tile absent from the file and
            // its base comes back as the empty payload. The call blocks, which is acceptable
            // because this method runs on a pool thread.
            var traversalPaths=previousCache.ReadTileAsync(key.z,key.x,key.y,cancellationToken,"all").GetAwaiter().GetResult();
            // Each group becomes a HashSet so that subtraction and union below work by path
            // equality.
            var merged=DecodePaths(traversalPaths).ToDictionary(pair=>pair.Key,pair=>pair.Value.ToHashSet(),StringComparer.Ordinal);
            // Groups left empty are removed so the encoded tile carries no empty group headers.
            if(replacements.TryGetValue(key,out var obsolete))foreach(var(group,paths)in obsolete)if(merged.TryGetValue(group,out var list)){list.ExceptWith(paths);if(list.Count==0)merged.Remove(group);}
            // Current geometry is unioned in, so paths both removed and re-added (an unchanged
            // neighbour) end up present exactly once.
            if(canonicals.TryGetValue(key,out var fresh))foreach(var(group,paths)in fresh){if(!merged.TryGetValue(group,out var list))merged[group]=list=new();list.UnionWith(paths);}
            insert.Parameters["$z"].Value=key.z;insert.Parameters["$x"].Value=key.x;insert.Parameters["$y"].Value=key.y;
            // Line groups go to the network column and node and stop groups to the points column,
            // the same split Consolidate uses.
            insert.Parameters["$data"].Value=EncodePaths(merged.Where(pair=>!IsPointGroup(pair.Key)).ToDictionary(pair=>pair.Key,pair=>pair.Value.ToList(),StringComparer.Ordinal));
            insert.Parameters["$points"].Value=EncodePaths(merged.Where(pair=>IsPointGroup(pair.Key)).ToDictionary(pair=>pair.Key,pair=>pair.Value.ToList(),StringComparer.Ordinal));
            // Direction glyphs are derived only at the deepest zoom; other zooms store an empty
            // glyph payload.
            insert.Parameters["$glyphs"].Value=EncodeDirectionGlyphs(key.z == MaximumZoom ? merged.ToDictionary(pair=>pair.Key,pair=>pair.Value.ToList(),StringComparer.Ordinal) : []);
            // Progress counts affected tiles, one per inserted row.
            insert.ExecuteNonQuery();progress?.Report(new BrasaRixProjectWriteProgress("cache-updating","Updating changed map tiles",index+1,affected.Length,timer.Elapsed.TotalSeconds));
        }
        // Counts start from the previous manifest and are adjusted per change rather than
        // recounted.
        var linkCounts=new Dictionary<string,long>(previousCache.Manifest.LinkTypeCounts,StringComparer.Ordinal);var features=previousCache.Manifest.SourceFeatures;
        // A link change moves one count from its old type to its new type. A creation (no old
        // JSON) adds one feature and a deletion (no new JSON) removes one; an update leaves the
        // total alone.
        foreach(var change in changes){if(change.Collection=="links"){AdjustCount(linkCounts,ReadType(change.OldJson,"ltyp"),-1);AdjustCount(linkCounts,ReadType(change.NewJson,"ltyp"),1);}if(change.OldJson is null)features++;if(change.NewJson is null)features--;}
        var overview=previousCache.Manifest.OverviewTiles.Select(tile=>tile.ToArray()).ToList();
        // Affected tiles at the overview zoom that the previous list lacked are appended; tiles
        // already listed stay.
        foreach(var key in affected.Where(key=>key.z==previousCache.Manifest.OverviewZoom))if(!overview.Any(tile=>tile[1]==key.x&&tile[2]==key.y))overview.Add([key.z,key.x,key.y]);
        // Sorted by x then y, the same order Build reads overview tiles in.
        overview=overview.OrderBy(tile=>tile[1]).ThenBy(tile=>tile[2]).ToList();
        // The with expression keeps the previous format version, overview zoom, collections and
        // original-geometry zoom, and replaces only the fields that depend on this revision.
        var manifest=previousCache.Manifest with{Revision=project.Revision,OverviewTiles=overview,LinkTypeCounts=linkCounts,SourceFeatures=features,PreparationSeconds=timer.Elapsed.TotalSeconds,BaseRevision=previousCache.Manifest.BaseRevision??previousRevision};
        using var metadata=output.CreateCommand();metadata.Transaction=transaction;metadata.CommandText="INSERT INTO manifest(json) VALUES($json);";metadata.Parameters.AddWithValue("$json",JsonSerializer.Serialize(manifest));metadata.ExecuteNonQuery();
        // The manifest row and all tile rows are committed together.
        transaction.Commit();return manifest;
    }
    /// <summary>
    /// Reads current geometry of every collection for entities whose spatial-index box overlaps the
    /// given bounds, running each row through ProcessNative, so every zoom from 0 to 14 receives
    /// its fragments.
    /// </summary>
    private static Dictionary<(int Z,int X,int Y),Dictionary<string,HashSet<RenderPath>>> ReadCanonicalFragments(string databasePath,BrasaRixProjectStore.CoordinateBounds bounds,CancellationToken cancellationToken)
    {
        var result=new Dictionary<(int,int,int),Dictionary<string,HashSet<RenderPath>>>();using var db=BrasaRixProjectStore.OpenConnection(databasePath,SqliteOpenMode.ReadOnly);db.Open();
        foreach(var collection in Collections)
        {
            cancellationToken.ThrowIfCancellationRequested();using var select=db.CreateCommand();
            // Links carry their type in ltyp and every other collection in ttyp.
            var typeColumn=collection=="links"?"ltyp":"ttyp";
            // The collection name is interpolated into SQL; it comes from the fixed Collections
            // list, and the bounding-box overlap uses the four indexed extents.
            select.CommandText=$"""
SELECT entity.geometry,entity.{typeColumn},json_extract(entity.json,'$.properties.bidirectional'),json_extract(entity.json,'$.properties.oneway'),json_extract(entity.json,'$.properties.osm.oneway'),json_extract(entity.json,'$.properties.osm.highway'),json_extract(entity.json,'$.properties.osm.junction')
FROM spatial_index AS spatial
JOIN spatial_entities AS indexed ON indexed.spatial_id=spatial.spatial_id
JOIN {collection} AS entity ON entity.internal_id=indexed.internal_id
WHERE indexed.collection_name=$collection AND spatial.max_x>=$west AND spatial.min_x<=$east
  AND spatial.max_y>=$south AND spatial.min_y<=$north;
""";
            select.Parameters.AddWithValue("$collection",collection);select.Parameters.AddWithValue("$west",bounds.West);select.Parameters.AddWithValue("$east",bounds.East);
            select.Parameters.AddWithValue("$south",bounds.South);select.Parameters.AddWithValue("$north",bounds.North);
            // A fresh empty dictionary absorbs the link-type counts, which are not needed here.
            using var reader=select.ExecuteReader();while(reader.Read())ProcessNative(reader,collection,(z,x,y,group,path)=>AddFragment(result,z,x,y,group,path),[]);
        }
        return result;
    }
    private static void AddJsonFragments(string collection,string json,Dictionary<(int Z,int X,int Y),Dictionary<string,HashSet<RenderPath>>> target)
    {
        // The counts dictionary is discarded; only the fragments reach the target.
        ProcessJson(json,collection,(z,x,y,group,segment)=>AddFragment(target,z,x,y,group,segment),new());
    }
    /// <summary>
    /// Creates the tile and group entries on demand; group dictionaries use ordinal comparison,
    /// matching how groups are sorted when encoded.
    /// </summary>
    private static void AddFragment(Dictionary<(int Z,int X,int Y),Dictionary<string,HashSet<RenderPath>>> target,int z,int x,int y,string group,RenderPath segment)
    {
        // A new tile entry gets ordinal group keys so later lookups by exact group name succeed.
        if(!target.TryGetValue((z,x,y),out var groups))target[(z,x,y)]=groups=new(StringComparer.Ordinal);
        if(!groups.TryGetValue(group,out var paths))groups[group]=paths=[];paths.Add(segment);
    }
    /// <summary>
    /// JSON without readable spatial bounds leaves the box untouched; if no change has bounds,
    /// HasCoordinate stays false and no canonical read happens.
    /// </summary>
    private static void IncludeBounds(string json,BrasaRixProjectStore.CoordinateBounds bounds)
    {
        using var document=JsonDocument.Parse(json);
        if(!BrasaRixProjectStore.TryReadSpatialBounds(document.RootElement,out var spatial))return;
        bounds.Include(spatial.West,spatial.South);bounds.Include(spatial.East,spatial.North);
    }
    /// <summary>
    /// Returns properties.&lt;name&gt; as text, or null when the JSON, the properties object or the
    /// member is missing; JsonElement.ToString gives a string's value and a number's raw text, so 3
    /// becomes "3".
    /// </summary>
    private static string? ReadType(string? json,string name)
    {
        if(json is null)return null;
        using var document=JsonDocument.Parse(json);return document.RootElement.TryGetProperty("properties",out var properties)&&properties.TryGetProperty(name,out var value)?value.ToString():null;
    }
    private static void AdjustCount(Dictionary<string,long> counts,string? type,int delta)
    {if(type is null)return;counts[type]=counts.GetValueOrDefault(type)+delta;if(counts[type]<=0)counts.Remove(type);}
    internal RenderManifest Manifest{get;}
    /// <summary>
    /// Only asks whether this file's tile is in the shared memory cache; it never touches the file.
    /// </summary>
    internal bool IsResident(int z,int x,int y,string channel="all") =>Tiles.TryGetValue((databasePath,z,x,y,channel),out _);
    /// <summary>Returns a tile without the committed geometry of the records being edited.</summary>
    internal async Task<byte[]> ReadEditingTileAsync(string projectPath,string collection,string id,bool paired,int z,int x,int y,CancellationToken token,string channel)
    {
        // Identical id lists in the same order produce the same mask key and share one mask and
        // its cached tiles.
        var ids=await BrasaRixProjectStore.ReadEditingIdsAsync(projectPath,Manifest.Revision,collection,id,paired,token);
        // The tile key nests the mask key, so an editing tile never collides with the plain tile
        // of the same coordinates.
        var maskKey=(databasePath,collection,string.Join('\n',ids));var tileKey=(maskKey,z,x,y,channel);
        // A cached editing tile is returned without building or even looking up the mask.
        if(Tiles.TryGetValue(tileKey,out byte[]? cached))return cached!;
        // Masking with int.MaxValue clears the sign bit so the modulo is never negative; the gate
        // serializes mask construction for keys on the same stripe.
        var gate=PreparationGates[(maskKey.GetHashCode()&int.MaxValue)%PreparationGates.Length];await gate.WaitAsync(token);
        Dictionary<(int Z,int X,int Y),Dictionary<string,HashSet<RenderPath>>> mask;
        try
        {
            // Checked again under the gate, so concurrent requests for one mask build it once and
            // the rest find it cached.
            if(!EditingMasks.TryGetValue(maskKey,out mask!))
            {
                mask=await Task.Run(()=>
                {
                    var fragments=new Dictionary<(int,int,int),Dictionary<string,HashSet<RenderPath>>>();
                    // Editing geometry comes from the project database, not from the cache file,
                    // since the records may differ from the committed tiles.
                    using var db=BrasaRixProjectStore.OpenConnection(Path.Combine(projectPath,"project.sqlite"),SqliteOpenMode.ReadOnly);db.Open();
                    using var select=db.CreateCommand();
                    // The collection name is spliced into the SQL below, so an unknown name is
                    // rejected; with no ids no query runs and the mask stays empty.
                    if(ids.Length>0&&!Collections.Contains(collection))throw new ArgumentException("Unknown rendering collection.",nameof(collection));
                    var typeColumn=collection=="links"?"ltyp":"ttyp";
                    select.CommandText=$"SELECT geometry,{typeColumn},json_extract(json,'$.properties.bidirectional'),json_extract(json,'$.properties.oneway'),json_extract(json,'$.properties.osm.oneway'),json_extract(json,'$.properties.osm.highway'),json_extract(json,'$.properties.osm.junction') FROM {collection} WHERE element_id=$id";select.Parameters.Add("$id",SqliteType.Text);
                    foreach(var candidate in ids)
                    {
                        // Ids with no matching row contribute nothing.
                        token.ThrowIfCancellationRequested();select.Parameters["$id"].Value=candidate;using var reader=select.ExecuteReader();if(!reader.Read())continue;
                        // Fragments come from ProcessNative, the same pipeline that built the
                        // stored tiles, so they can be matched against stored paths by equality.
                        ProcessNative(reader,collection,(fz,fx,fy,group,path)=>AddFragment(fragments,fz,fx,fy,group,path),new Dictionary<string,long>());
                    }
                    return fragments;
                },token);
                // Estimated memory: 16 bytes per point (two doubles) plus 64 per path. Example:
                // one path of 3 points costs 112.
                long cost=mask.Values.Sum(groups=>groups.Values.Sum(paths=>paths.Sum(path=>path.Points.Length*16L+64L)));
                // An empty mask would cost zero, so at least 1 is charged to satisfy the cache's
                // size requirement.
                EditingMasks.Set(maskKey,mask,new MemoryCacheEntryOptions{Size=Math.Max(1L,cost)});
            }
        }
        finally{gate.Release();}
        // Glyphs are derived from network paths, so a glyph request subtracts from the network
        // channel and then recomputes its glyphs.
        var networkChannel=channel=="glyphs"?"network":channel;
        // Read through ReadTileAsync, so the unmasked tile is cached under its plain key as well.
        byte[] original=await ReadTileAsync(z,x,y,token,networkChannel);
        // When no edited record reaches this tile, the stored tile (or stored glyph payload) is
        // returned unchanged and nothing is cached under the editing key.
        if(!mask.TryGetValue((z,x,y),out var removed))
            return channel=="glyphs"?await ReadTileAsync(z,x,y,token,channel):original;
        var result=await Task.Run(()=>
        {
            var groups=DecodePaths(original);
            // RemoveAll with the mask set's Contains drops every stored path equal to an edited
            // record's path; groups left empty are removed.
            foreach(var(group,paths)in removed)if(groups.TryGetValue(group,out var list)){list.RemoveAll(paths.Contains);if(list.Count==0)groups.Remove(group);}
            // Outside the deepest zoom a glyph request gets the empty glyph payload, matching what
            // Build stores there.
            return channel=="glyphs"?EncodeDirectionGlyphs(z==MaximumZoom?groups:[]):EncodePaths(groups);
        },token);
        // The masked result is cached under the editing key with its byte length as size.
        Tiles.Set(tileKey,result,new MemoryCacheEntryOptions{Size=result.Length});return result;
    }
    /// <summary>
    /// Serves one channel of one tile: "network" (lines), "points" (nodes and stops), "glyphs"
    /// (direction arrows) or "all" (network plus points). Lookup goes from the shared memory cache
    /// to this file and then, for overlays, to the base chain.
    /// </summary>
    internal async Task<byte[]> ReadTileAsync(int z,int x,int y,CancellationToken cancellationToken,string channel="all")
    {
        // Any bad coordinate or channel throws, reported against z. Example: at z=3 both x and y
        // must lie in 0..7.
        if(z<0||z>MaximumZoom||x<0||y<0||x>=1<<z||y>=1<<z||channel is not("all" or "network" or "points" or "glyphs"))throw new ArgumentOutOfRangeException(nameof(z),"Invalid rendering tile request.");
        var key=(databasePath,z,x,y,channel);
        if(Tiles.TryGetValue(key,out byte[]? cached))return cached!;
        // For the current format "all" is assembled from the separately cached network and points
        // channels, and the combined bytes are cached too.
        if(channel=="all"&&Manifest.Version>=FormatVersion)
        {
            // These recursive calls take readGate themselves; this branch runs before the gate is
            // acquired, so the calls never wait on a gate held by this same request.
            var network=await ReadTileAsync(z,x,y,cancellationToken,"network");
            var points=await ReadTileAsync(z,x,y,cancellationToken,"points");
            byte[] mergedBytes;
            // An 8-byte payload is the empty encoding (a four-byte tag plus a zero group count),
            // so when one side is empty the other is reused as is. Otherwise both are decoded and
            // merged; their group names cannot clash because line and point groups are stored in
            // different columns.
            if(points.Length==8)mergedBytes=network;
            else if(network.Length==8)mergedBytes=points;
            else{var merged=DecodePaths(network);foreach(var pair in DecodePaths(points))merged.Add(pair.Key,pair.Value);mergedBytes=EncodePaths(merged);}
            Tiles.Set(key,mergedBytes,new MemoryCacheEntryOptions{Size=mergedBytes.Length});return mergedBytes;
        }
        await readGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again after waiting, since another reader may have filled the entry
            // meanwhile.
            if(Tiles.TryGetValue(key,out cached))return cached!;
            return await Task.Run(()=>
            {
                using var db=Connect(databasePath,SqliteOpenMode.ReadOnly);using var select=db.CreateCommand();
                // Older formats kept everything in the data column, so each channel reads data
                // there; in the current format "network" and "all" read data as well.
                var channelColumn=Manifest.Version>=FormatVersion&&channel is "points" or "glyphs"?channel:"data";
                select.CommandText="SELECT "+channelColumn+" FROM tiles WHERE z=$z AND x=$x AND y=$y;";
                select.Parameters.AddWithValue("$z",z);select.Parameters.AddWithValue("$x",x);select.Parameters.AddWithValue("$y",y);
                // A missing row means an empty tile in a full cache, or an unchanged tile in an
                // overlay, which is then read from the base with the same channel. The result is
                // cached with its length as size.
                var data=select.ExecuteScalar() as byte[]??(baseCache is null?EncodePaths(new()):baseCache.ReadTileAsync(z,x,y,cancellationToken,channel).GetAwaiter().GetResult());Tiles.Set(key,data,new MemoryCacheEntryOptions{Size=data.Length});return data;
            },cancellationToken);
        }
        finally{readGate.Release();}
    }
    /// <summary>Serializes the network channel of every overview tile for idle prefetch.</summary>
    internal async Task<byte[]> ReadOverviewAsync(CancellationToken cancellationToken)
    {
        // Builds a single buffer of the network channel of every overview tile. The 512-tile limit
        // matches the tile count Build allows when it picks the overview zoom.
        if(Manifest.OverviewTiles.Count>512)throw new InvalidDataException("The overview tile budget was exceeded.");
        await readGate.WaitAsync(cancellationToken);
        try
        {
            return await Task.Run(()=>
            {
                using var db=Connect(databasePath,SqliteOpenMode.ReadOnly);using var select=db.CreateCommand();
                select.CommandText="SELECT data FROM tiles WHERE z=$z AND x=$x AND y=$y;";
                // One prepared statement is reused with new parameter values for each tile.
                var z=select.Parameters.Add("$z",SqliteType.Integer);var x=select.Parameters.Add("$x",SqliteType.Integer);var y=select.Parameters.Add("$y",SqliteType.Integer);select.Prepare();
                // The buffer is little-endian: an int32 tag, the tile count, then per tile its z,
                // x, y, byte length and bytes.
                using var stream=new MemoryStream();using var writer=new BinaryWriter(stream,Encoding.UTF8,true);writer.Write(0x31564F4D);
                writer.Write(Manifest.OverviewTiles.Count);long encodedBytes=0;
                foreach(var tile in Manifest.OverviewTiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Uses the same key as ReadTileAsync for "network", so tiles fetched here or
                    // there are shared.
                    var key=(databasePath,tile[0],tile[1],tile[2],"network");
                    if(!Tiles.TryGetValue(key,out byte[]? data))
                    {
                        // Rows absent from the file are taken from the base cache for overlays, or
                        // written as an empty payload.
                        z.Value=tile[0];x.Value=tile[1];y.Value=tile[2];data=select.ExecuteScalar() as byte[]??(baseCache is not null
                                 // Unchanged tiles of an incremental cache live only in its base.
                                 ?baseCache.ReadTileAsync(tile[0],tile[1],tile[2],cancellationToken,"network").GetAwaiter().GetResult()
                                 :Encode([]));
                        Tiles.Set(key,data,new MemoryCacheEntryOptions{Size=data.Length});
                    }
                    encodedBytes+=data.Length;
                    // The running total is checked after each tile, so a budget overflow (8 MiB,
                    // the same limit Build uses) fails the whole request rather than truncating
                    // it.
                    if(encodedBytes>8*1024*1024)throw new InvalidDataException("The overview byte budget was exceeded.");
                    writer.Write(tile[0]);writer.Write(tile[1]);writer.Write(tile[2]);writer.Write(data.Length);writer.Write(data);
                }
                writer.Flush();return stream.ToArray();
            },cancellationToken);
        }
        finally{readGate.Release();}
    }
    /// <summary>
    /// Example: revision 42 maps to &lt;directory&gt;/cache/render-v11-r42.sqlite.
    /// </summary>
    internal static string CachePath(string directory,long revision)=>Path.Combine(directory,"cache",$"render-v{FormatVersion}-r{revision}.sqlite");
    /// <summary>
    /// Probes the current-format name, then older names from v10 down to v1 (there is no v8 name),
    /// opens the first existing file and accepts it only if its manifest names the same revision
    /// and a supported version; an incompatible file throws, no file returns null.
    /// </summary>
    internal static BrasaRixRenderCache? Open(string directory,long revision)
    {
        var path=CachePath(directory,revision);if(!File.Exists(path))path=Path.Combine(directory,"cache",$"render-v10-r{revision}.sqlite");if(!File.Exists(path))path=Path.Combine(directory,"cache",$"render-v9-r{revision}.sqlite");if(!File.Exists(path))path=Path.Combine(directory,"cache",$"render-v7-r{revision}.sqlite");if(!File.Exists(path))path=Path.Combine(directory,"cache",$"render-v6-r{revision}.sqlite");if(!File.Exists(path))path=Path.Combine(directory,"cache",$"render-v5-r{revision}.sqlite");if(!File.Exists(path))path=Path.Combine(directory,"cache",$"render-v4-r{revision}.sqlite");if(!File.Exists(path))path=Path.Combine(directory,"cache",$"render-v3-r{revision}.sqlite");if(!File.Exists(path))path=Path.Combine(directory,"cache",$"render-v2-r{revision}.sqlite");if(!File.Exists(path))path=Path.Combine(directory,"cache",$"render-v1-r{revision}.sqlite");if(!File.Exists(path))return null;
        using var db=Connect(path,SqliteOpenMode.ReadOnly);using var select=db.CreateCommand();select.CommandText="SELECT json FROM manifest;";var manifest=JsonSerializer.Deserialize<RenderManifest>((string)select.ExecuteScalar()!);
        // Accepted versions match the probed names, so a file carrying another version or another
        // revision in its manifest is rejected.
        if(manifest is not null&&manifest.Revision==revision&&manifest.Version is 1 or 2 or 3 or 4 or 5 or 6 or 7 or 9 or 10 or 11)return new(path,manifest);
        throw new InvalidDataException("The prepared rendering cache is incompatible.");
    }
    /// <summary>Builds or reuses the complete tile cache of the current revision before the screen becomes interactive.</summary>
    internal static async Task<RenderManifest> PrepareAsync(string projectPath,IProgress<BrasaRixProjectWriteProgress>? progress=null,CancellationToken cancellationToken=default)
    {
        // Preparing a project is serialized per stripe within this process, so two windows on one
        // project never build the same revision at once.
        var identity=await BrasaRixProjectStore.InspectAsync(projectPath,cancellationToken);
        // The unchecked cast to uint keeps the index non-negative; hashing is case-insensitive, so
        // directory spellings that differ only in case share a stripe.
        var stripe=unchecked((uint)StringComparer.OrdinalIgnoreCase.GetHashCode(identity.ProjectDirectory))%(uint)PreparationGates.Length;
        var gate=PreparationGates[stripe];
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Returns the existing current-format cache or builds one; pruning then runs unless
            // the environment variable is set, and its result is not inspected.
            var manifest=await PrepareCoreAsync(projectPath,progress,cancellationToken);
            // Setting BRASARIX_KEEP_RENDER_CACHES to 1 skips pruning.
            if(Environment.GetEnvironmentVariable("BRASARIX_KEEP_RENDER_CACHES")!="1")PruneObsoleteCaches(identity.ProjectDirectory,manifest.Revision);
            // The completion report is sent whether or not pruning deleted anything.
            progress?.Report(new("cache-preparing-completed","Map ready",null,null,0));
            return manifest;
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Only an exact current-format cache is reused; an older-format file for the same revision
    /// triggers a full rebuild into the current name, which Open then prefers.
    /// </summary>
    private static async Task<RenderManifest> PrepareCoreAsync(string projectPath,IProgress<BrasaRixProjectWriteProgress>? progress,CancellationToken cancellationToken)
    {
        var identity=await BrasaRixProjectStore.InspectAsync(projectPath,cancellationToken);
        using var existing=Open(identity.ProjectDirectory,identity.Revision);if(existing?.Manifest.Version is FormatVersion)return existing.Manifest;
        // The random suffix separates concurrent builds and keeps temporary files out of the
        // pruning pattern.
        var path=CachePath(identity.ProjectDirectory,identity.Revision);Directory.CreateDirectory(Path.GetDirectoryName(path)!);var temporaryPath=path+".building-"+Guid.NewGuid().ToString("N");
        try
        {
            progress?.Report(new("cache-preparing","Project data ready; preparing the complete network map",0,null,0));
            // Build is synchronous and long-running, so it runs on a pool thread.
            var manifest=await Task.Run(()=>Build(identity,temporaryPath,progress,cancellationToken),cancellationToken);
            // A revision committed during the build makes this cache stale; it is thrown away by
            // the finally block.
            if((await BrasaRixProjectStore.InspectAsync(projectPath,cancellationToken)).Revision!=identity.Revision)throw new InvalidOperationException("The project changed during rendering preparation. Prepare its new revision.");
            // Moving without overwrite cannot clobber a cache published by a racing preparation.
            try{File.Move(temporaryPath,path);}catch(IOException)when(File.Exists(path)){using var won=Open(identity.ProjectDirectory,identity.Revision);if(won?.Manifest.Version is not FormatVersion)throw;return won.Manifest;}
            // Reached only when this build's own file was moved into place.
            return manifest;
        }
        finally{if(File.Exists(temporaryPath))File.Delete(temporaryPath);}
    }
    /// <summary>
    /// Stage one reads every collection and buffers per-tile fragments, spilling them to a scratch
    /// database every million points. Stage two merges each tile's rows zoom by zoom into the tiles
    /// table. Stage three picks an overview zoom, lists its tiles and writes the manifest. The
    /// scratch file is deleted whether or not the build succeeds.
    /// </summary>
    private static RenderManifest Build(BrasaRixProjectIdentity project,string outputPath,IProgress<BrasaRixProjectWriteProgress>? progress,CancellationToken cancellationToken)
    {
        var timer=Stopwatch.StartNew();var scratchPath=outputPath+".fragments";
        try
        {
        // The row codec is registered on the source connection before any of the queries below run
        // on it.
        using var sourceDb=Connect(project.DatabasePath,SqliteOpenMode.ReadOnly);BrasaRixRowCodec.Register(sourceDb);using var outputDb=Connect(outputPath,SqliteOpenMode.ReadWriteCreate);
        using var scratch=Connect(scratchPath,SqliteOpenMode.ReadWriteCreate);
        // The output is a temporary file published only by a later move, so durability is switched
        // off; temp_store=FILE keeps large sort data on disk instead of in memory.
        Execute(outputDb,"PRAGMA journal_mode=OFF; PRAGMA synchronous=OFF; PRAGMA temp_store=FILE; CREATE TABLE tiles(z INTEGER,x INTEGER,y INTEGER,data BLOB,points BLOB,glyphs BLOB,PRIMARY KEY(z,x,y)) WITHOUT ROWID; CREATE TABLE manifest(json TEXT NOT NULL);");
        // The scratch table has no key: each flush may add another row for the same tile, and
        // Consolidate merges them.
        Execute(scratch,"PRAGMA journal_mode=OFF; PRAGMA synchronous=OFF; PRAGMA temp_store=FILE; CREATE TABLE fragments(z INTEGER,x INTEGER,y INTEGER,data BLOB);");
        // Link rows counted per type, reported in the manifest's LinkTypeCounts.
        var counts=new Dictionary<string,long>(StringComparer.Ordinal);
        var buckets=new Dictionary<(int,int,int),Dictionary<string,List<RenderPath>>>();
        // bufferedSegments counts points, not segments, and features counts source rows, including
        // rows without geometry.
        var bufferedSegments=0L;long features=0;
        // Buffers a fragment under its tile and group; at one million buffered points everything
        // is flushed, which bounds memory. Example: a 10-point path adds 10 toward the threshold.
        void AddSegment(int z,int x,int y,string group,RenderPath segment)
        {
            if(!buckets.TryGetValue((z,x,y),out var tile))buckets[(z,x,y)]=tile=[];
            if(!tile.TryGetValue(group,out var segments))tile[group]=segments=[];segments.Add(segment);bufferedSegments+=segment.Points.Length;
            if(bufferedSegments>=1_000_000)FlushSegments();
        }
        // Writes one scratch row per buffered tile in a single transaction and empties the buffer;
        // EncodePaths removes duplicates only within this batch, and Consolidate removes those
        // across batches.
        void FlushSegments()
        {
            using var transaction=scratch.BeginTransaction();using var insert=scratch.CreateCommand();insert.Transaction=transaction;
            insert.CommandText="INSERT INTO fragments VALUES($z,$x,$y,$data);";insert.Parameters.Add("$z",SqliteType.Integer);insert.Parameters.Add("$x",SqliteType.Integer);insert.Parameters.Add("$y",SqliteType.Integer);insert.Parameters.Add("$data",SqliteType.Blob);
            foreach(var(key,groups)in buckets){insert.Parameters["$z"].Value=key.Item1;insert.Parameters["$x"].Value=key.Item2;insert.Parameters["$y"].Value=key.Item3;insert.Parameters["$data"].Value=EncodePaths(groups);insert.ExecuteNonQuery();}
            transaction.Commit();buckets.Clear();bufferedSegments=0;
        }
        foreach(var collection in Collections)
        {
        cancellationToken.ThrowIfCancellationRequested();using var select=sourceDb.CreateCommand();select.CommandTimeout=0;
        // Structured projects expose native geometry and typed columns; otherwise each row is
        // rebuilt as JSON and parsed by ProcessJson.
        var structured=BrasaRixProjectStore.IsStructured(sourceDb);
        var typeColumn=collection=="links"?"ltyp":"ttyp";
        select.CommandText=structured
            ?$"SELECT geometry,{typeColumn},json_extract(json,'$.properties.bidirectional'),json_extract(json,'$.properties.oneway'),json_extract(json,'$.properties.osm.oneway'),"
             +"json_extract(json,'$.properties.osm.highway'),json_extract(json,'$.properties.osm.junction') FROM "+collection+" ORDER BY ordinal;"
            :$"SELECT {BrasaRixProjectStore.EntityJsonExpression(sourceDb,"",true)} FROM {collection} ORDER BY ordinal;";
        // perCollection drives progress output every 250,000 rows and the per-collection
        // completion report.
        using var reader=select.ExecuteReader();long perCollection=0;
        while(reader.Read()){cancellationToken.ThrowIfCancellationRequested();if(structured)ProcessNative(reader,collection,AddSegment,counts);else ProcessJson(reader.GetString(0),collection,AddSegment,counts);features++;perCollection++;if(perCollection%250_000==0){Console.WriteLine($"Prepare {collection}: {perCollection:N0} features, {timer.Elapsed.TotalSeconds:F1}s");progress?.Report(new("cache-preparing","Preparing map cache: "+collection,perCollection,null,timer.Elapsed.TotalSeconds));}}
        Console.WriteLine($"Prepared source {collection}: {perCollection:N0} features");
        progress?.Report(new("cache-preparing","Prepared map geometry: "+collection,perCollection,perCollection,timer.Elapsed.TotalSeconds));}
        FlushSegments(); // Flush the buffered remainder.
        // The index is built once after all inserts rather than maintained during bulk loading,
        // and it serves the per-zoom queries ordered by x and y that Consolidate needs.
        Execute(scratch,"CREATE INDEX fragment_tiles ON fragments(z,x,y);");
        // Each zoom is consolidated in its own transaction; going from 14 down to 0 only changes
        // the order of progress reports.
        for(var z=MaximumZoom;z>=0;z--)
        {
            cancellationToken.ThrowIfCancellationRequested();using var select=scratch.CreateCommand();
            // Rows for one tile arrive adjacent because of ORDER BY x,y, which Consolidate relies
            // on to merge them.
            select.CommandText="SELECT x,y,data FROM fragments WHERE z=$z ORDER BY x,y;";select.Parameters.AddWithValue("$z",z);using var reader=select.ExecuteReader();Consolidate(reader,outputDb,z);Console.WriteLine($"Prepared zoom {z}, {timer.Elapsed.TotalSeconds:F1}s");
            progress?.Report(new("cache-preparing","Preparing map cache zoom "+z,MaximumZoom-z+1,MaximumZoom+1,timer.Elapsed.TotalSeconds));
        }
        // Stays 0 when neither query finds a qualifying zoom.
        var overviewZoom=0;using(var overview=outputDb.CreateCommand())
        {
            // Prefer the most detailed original-geometry zoom within the overview budget;
            // otherwise fall back to a small simplified zoom.
            overview.CommandText="SELECT z FROM tiles WHERE z >= $original GROUP BY z HAVING SUM(length(data)+length(points)+length(glyphs)) <= 8388608 AND COUNT(*) <= 512 ORDER BY z DESC LIMIT 1;";
            // The first query only considers zooms that keep original geometry (11 and up), where
            // at most 512 tiles and 8 MiB of all three channels are allowed.
            overview.Parameters.AddWithValue("$original",OriginalGeometryMinimumZoom);
            // SQLite integers arrive as long; no row gives null and leads to the fallback.
            if(overview.ExecuteScalar() is long found)overviewZoom=(int)found;
            else
            {
                // The fallback takes the deepest zoom of any level with at most 64 tiles within
                // the same byte limit.
                overview.CommandText="SELECT z FROM tiles GROUP BY z HAVING SUM(length(data)+length(points)+length(glyphs)) <= 8388608 AND COUNT(*) <= 64 ORDER BY z DESC LIMIT 1;";
                if(overview.ExecuteScalar() is long fallback)overviewZoom=(int)fallback;
            }
        }
        // Every written tile at the chosen zoom is listed in x, y order; tiles with no rows are
        // absent.
        var overviewTiles=new List<int[]>();using(var tiles=outputDb.CreateCommand())
        {
            tiles.CommandText="SELECT x,y FROM tiles WHERE z=$z ORDER BY x,y;";tiles.Parameters.AddWithValue("$z",overviewZoom);using var reader=tiles.ExecuteReader();
            while(reader.Read())overviewTiles.Add([overviewZoom,reader.GetInt32(0),reader.GetInt32(1)]);
        }
        // No BaseRevision, so this is a full cache that can serve as the base of later overlays.
        var manifest=new RenderManifest(FormatVersion,project.Revision,MaximumZoom,overviewZoom,overviewTiles,Collections,counts,features,timer.Elapsed.TotalSeconds,OriginalGeometryMinimumZoom:OriginalGeometryMinimumZoom);
        // Written outside a transaction; the file becomes visible only when PrepareCoreAsync moves
        // it.
        using var metadata=outputDb.CreateCommand();metadata.CommandText="INSERT INTO manifest VALUES($json);";metadata.Parameters.AddWithValue("$json",JsonSerializer.Serialize(manifest));metadata.ExecuteNonQuery();
        return manifest;
        }
        finally{if(File.Exists(scratchPath))File.Delete(scratchPath);}
    }
    /// <summary>
    /// Reader columns are geometry blob, type, bidirectional, model oneway, OSM oneway, OSM highway
    /// and OSM junction, in that order. A link's type is counted before the geometry check, so
    /// links without geometry still appear in the counts.
    /// </summary>
    private static void ProcessNative(SqliteDataReader reader,string collection,Action<int,int,int,string,RenderPath> add,Dictionary<string,long> counts)
    {
        // A null type becomes the empty string, giving group names such as "links:".
        var type=reader.IsDBNull(1)?"":Convert.ToString(reader.GetValue(1),CultureInfo.InvariantCulture)??"";
        if(collection=="links")counts[type]=counts.GetValueOrDefault(type)+1;
        if(reader.IsDBNull(0))return;
        static string? value(int n,ref SqliteDataReader reader)=>reader.IsDBNull(n)?null:reader.GetValue(n).ToString();
        var geometry=BrasaRixRowCodec.DecodeRenderGeometry((byte[])reader[0]);
        // json_extract returns a JSON true as the integer 1, so comparing its text with "1"
        // detects bidirectional links.
        var direction=collection=="links"?SourceDirection(value(3,ref reader),value(4,ref reader),value(5,ref reader),value(6,ref reader),value(2,ref reader)=="1"):(byte)0;
        // bidirectional makes AddGeometry also store each clipped path reversed; direction is
        // stamped on every path of the row.
        AddGeometry(geometry.Type,geometry.Point,geometry.Lines,collection,type,add,bidirectional:collection=="links"&&reader.FieldCount>2&&!reader.IsDBNull(2)&&Convert.ToInt64(reader.GetValue(2))==1,direction:direction);
    }
    /// <summary>
    /// ReadPoint already projects coordinates, so projected defaults to true and AddGeometry does
    /// not project them again.
    /// </summary>
    private static void ProcessJson(string json,string collection,Action<int,int,int,string,RenderPath> add,Dictionary<string,long> counts,bool projected=true)
    {
        using var document=JsonDocument.Parse(json);var root=document.RootElement;var type="";
        // Links read properties.ltyp and other collections properties.ttyp; a missing value leaves
        // the empty type.
        if(root.TryGetProperty("properties",out var p)){var name=collection=="links"?"ltyp":"ttyp";if(p.TryGetProperty(name,out var t))type=t.ToString();}
        if(collection=="links")counts[type]=counts.GetValueOrDefault(type)+1;
        // Rows without a geometry object or coordinates are counted but produce no paths.
        if(!root.TryGetProperty("geometry",out var geometry)||geometry.ValueKind!=JsonValueKind.Object||!geometry.TryGetProperty("coordinates",out var coords))return;
        static string? Get(JsonElement value,string key)=>value.ValueKind==JsonValueKind.Object&&value.TryGetProperty(key,out var found)?found.ToString():null;
        // GetProperty throws when the geometry object has coordinates but no type member.
        var geometryType=geometry.GetProperty("type").GetString()??"";
        (double Longitude,double Latitude)? point=geometryType=="Point"?ReadPoint(coords):null;
        // Only LineString and MultiLineString yield lines; other geometry types produce none, and
        // AddGeometry handles points and ignores the rest.
        var lines=geometryType switch
        {
            "LineString"=>new List<(double Longitude,double Latitude)[]>{coords.EnumerateArray().Select(ReadPoint).ToArray()},
            "MultiLineString"=>coords.EnumerateArray().Select(line=>line.EnumerateArray().Select(ReadPoint).ToArray()).ToList(),
            _=>[]
        };JsonElement osm=default;if(p.ValueKind==JsonValueKind.Object)p.TryGetProperty("osm",out osm);
        // JsonElement.ToString renders a JSON true as "True", which is what this comparison
        // matches; Get returns null when osm stayed undefined.
        var direction=collection=="links"?SourceDirection(Get(p,"oneway"),Get(osm,"oneway"),Get(osm,"highway"),Get(osm,"junction"),Get(p,"bidirectional")=="True"):(byte)0;
        AddGeometry(geometryType,point,lines,collection,type,add,projected,
            bidirectional:collection=="links"&&p.ValueKind==JsonValueKind.Object&&p.TryGetProperty("bidirectional",out var ways)&&ways.ValueKind is JsonValueKind.True,direction:direction);
    }
    /// <summary>
    /// Same rules as the string overload for a JsonNode properties object; here bidirectional is
    /// matched case-insensitively against "true", the text JsonNode gives for a JSON true.
    /// </summary>
    internal static byte SourceDirection(JsonNode? properties)
    {
        var osm=properties?["osm"];return SourceDirection(properties?["oneway"]?.ToString(),osm?["oneway"]?.ToString(),osm?["highway"]?.ToString(),
            osm?["junction"]?.ToString(),string.Equals(properties?["bidirectional"]?.ToString(),"true",StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Codes: 3 for travel both ways, 1 for one-way, 0 when unknown. The model's own flag wins over
    /// the OSM flag, and only when both are missing do highway and junction decide. Examples:
    /// oneway "Yes" or "-1" gives 1; "no" gives 3; no flag with highway motorway or a roundabout
    /// gives 1; no flag with highway residential gives 3; an unrecognised flag such as "reversible"
    /// gives 0 whatever the highway.
    /// </summary>
    internal static byte SourceDirection(string? modelFlag,string? osmFlag,string? highway,string? junction,bool both)
    {
        if(both)return 3;
        var flag=(modelFlag??osmFlag)?.ToLowerInvariant();
        return flag switch
        {
            "yes" or "true" or "-1" or "1"=>1,
            "no" or "false" or "0"=>3,
            null when highway=="motorway" || junction=="roundabout"=>1,
            null when highway is not null=>3,
            _=>0
        };
    }
    /// <summary>
    /// Group names are "collection:type". A point is stored once per zoom from 11 (nodes) or 10
    /// (other collections) up to 14, in the tile holding it, converted back to degrees. Lines are
    /// projected when needed and passed to AddLine, whose fragments are re-wrapped with the row's
    /// direction and, for bidirectional rows, added a second time reversed.
    /// </summary>
    private static void AddGeometry(string geometryType,(double Longitude,double Latitude)? point,List<(double Longitude,double Latitude)[]> lines,string collection,string type,Action<int,int,int,string,RenderPath> add,bool projected=false,bool bidirectional=false,byte direction=0)
    {
        var group=$"{collection}:{type}";
        // Example: a point projected to x 0.5 falls in tile 1 at z=1 and tile 8192 at z=14.
        if(geometryType=="Point"&&point is {} p)
        {
            (double X,double Y) value=projected?p:Project(p.Longitude,p.Latitude);for(var z=collection=="nodes"?11:10;z<=MaximumZoom;z++)add(z,TileIndex(value.X,z),TileIndex(value.Y,z),group,new([Unproject(value.X,value.Y)]));return;
        }
        // Any other geometry type contributes nothing.
        if(geometryType is not ("LineString" or "MultiLineString"))return;
        // AddLine reverses and rewrites the array it is given, so the line arrays here must not be
        // reused elsewhere.
        foreach(var line in lines){AddLine(projected?line:line.Select(p=>Project(p.Longitude,p.Latitude)).ToArray(),group,(z,x,y,name,path)=>{add(z,x,y,name,new(path.Points,direction));if(bidirectional)add(z,x,y,name,new(Enumerable.Reverse(path.Points).ToArray(),direction));});}
    }
    /// <summary>
    /// Merges the scratch rows of one zoom, which arrive ordered by x and y, into one tile row per
    /// tile; a HashSet per group removes paths duplicated across flush batches before the row is
    /// encoded.
    /// </summary>
    private static void Consolidate(SqliteDataReader reader,SqliteConnection output,int z)
    {
        (int X,int Y)? current=null;var groups=new Dictionary<string,HashSet<RenderPath>>();
        using var transaction=output.BeginTransaction();using var insert=output.CreateCommand();insert.Transaction=transaction;
        insert.CommandText="INSERT INTO tiles VALUES($z,$x,$y,$data,$points,$glyphs);";
        insert.Parameters.AddWithValue("$z",z);insert.Parameters.Add("$x",SqliteType.Integer);insert.Parameters.Add("$y",SqliteType.Integer);insert.Parameters.Add("$data",SqliteType.Blob);insert.Parameters.Add("$points",SqliteType.Blob);insert.Parameters.Add("$glyphs",SqliteType.Blob);
        // Saves the tile being accumulated; tiles whose groups were all filtered away write no
        // row, and readers then get the empty payload.
        void Save()
        {
            if(current is null||groups.Count==0)return;
            insert.Parameters["$x"].Value=current.Value.X;insert.Parameters["$y"].Value=current.Value.Y;
            insert.Parameters["$data"].Value=EncodePaths(groups.Where(pair=>!IsPointGroup(pair.Key)).ToDictionary(pair=>pair.Key,pair=>pair.Value.ToList(),StringComparer.Ordinal));
            insert.Parameters["$points"].Value=EncodePaths(groups.Where(pair=>IsPointGroup(pair.Key)).ToDictionary(pair=>pair.Key,pair=>pair.Value.ToList(),StringComparer.Ordinal));
            // Only the deepest zoom gets direction glyphs; shallower zooms store the empty glyph
            // encoding.
            insert.Parameters["$glyphs"].Value=EncodeDirectionGlyphs(z == MaximumZoom ? groups.ToDictionary(pair => pair.Key,pair => pair.Value.ToList(),StringComparer.Ordinal) : new Dictionary<string,List<RenderPath>>(StringComparer.Ordinal));
            insert.ExecuteNonQuery();
        }
        while(reader.Read())
        {
            var next=(reader.GetInt32(0),reader.GetInt32(1));
            // A new (x,y) saves the previous tile and starts over; on the first row current is
            // null and Save does nothing.
            if(current!=next){Save();groups.Clear();current=next;}
            foreach(var(group,paths)in DecodePaths((byte[])reader[2]))
            {
                // Node groups start at zoom 11 and stop groups at zoom 10, matching the zooms
                // AddGeometry stores them at.
                var minimumZoom=group.StartsWith("nodes:")?11:group.StartsWith("stops:")?10:0;
                if(z<minimumZoom)continue;
                if(!groups.TryGetValue(group,out var list))groups[group]=list=[];
                // Point groups keep their single-point paths; line groups drop paths with fewer
                // than two points.
                var isPoint=group.StartsWith("nodes:")||group.StartsWith("stops:");foreach(var path in paths)if(isPoint||path.Points.Length>=2)list.Add(path);
            }
        }
        // The last tile has no following row to trigger its save.
        Save();transaction.Commit();
    }
    /// <summary>
    /// Takes projected unit-square coordinates (x from 0 to 1 west to east, y from 0 to 1 north to
    /// south) and, for every zoom from maximumZoom down to minimumZoom, simplifies the line, clips
    /// it at tile borders and emits continuous per-tile fragments in degrees. The input array is
    /// reversed and rewritten in place.
    /// </summary>
    internal static void AddLine((double Longitude,double Latitude)[] original,string group,Action<int,int,int,string,RenderPath> add,int minimumZoom=0,int maximumZoom=MaximumZoom)
    {
        // A single point or an empty array cannot form a line.
        if(original.Length<2)return;
        // Both traversal directions of one line are clipped in a single canonical order,
        // and longitudes are unwrapped monotonically across the antimeridian.
        var reversed=false;
        // Compares the first point with the last, then the second with the second to last, by x
        // and then y, and reverses the array when the start is greater. A line and its reversal
        // therefore clip at identical positions and produce equal fragments. Example:
        // [(0.3,0.5),(0.1,0.5)] is reversed to start at x 0.1; a palindromic line keeps its order.
        for(var positions=0;positions<original.Length/2;positions++)
        {
            var source=original[positions];var paired=original[^(positions+1)];
            var comparison=source.Longitude.CompareTo(paired.Longitude);if(comparison==0)comparison=source.Latitude.CompareTo(paired.Latitude);
            if(comparison==0)continue;
            if(comparison>0){Array.Reverse(original);reversed=true;}
            break;
        }
        for(var source=1;source<original.Length;source++)
        {
            // Shifts each x by the whole number nearest the previous x minus this x, so neighbours
            // differ by at most half a world. Example: 0.99 followed by 0.01 gives round(0.98)=1,
            // so the second point becomes 1.01 and ClipSegment wraps it back into tile range.
            var longitudeStep=original[source].Longitude;longitudeStep+=Math.Round(original[source-1].Longitude-longitudeStep);
            original[source]=(longitudeStep,original[source].Latitude);
        }
        for(var z=maximumZoom;z>=minimumZoom;z--)
        {
            // Each zoom collects its own fragments; nothing carries over between zooms.
            var points=new List<(double Longitude,double Latitude)>();(int X,int Y)? tile=null;
            void Flush()
            {
                if(tile is null||points.Count<2)return;
                var path=points.ToArray();
                // Link fragments are turned back to their source direction so direction glyphs
                // point the right way; other groups keep the canonical order.
                if(reversed&&group.StartsWith("links:",StringComparison.Ordinal))Array.Reverse(path);
                add(z,tile.Value.X,tile.Value.Y,group,new RenderPath(path));points.Clear();
            }
            // Below zoom 11 the line is simplified to the pixel tolerance of that zoom; from 11 up
            // it is used unchanged.
            var simplified=SimplifyLine(original,z);
            for(var index=1;index<simplified.Length;index++)ClipSegment(simplified[index-1],simplified[index],z,group,(tileZ,tileX,tileY,name,segment)=>
            {
                // Redundant endpoints have no SVG stroke or rendered direction.
                if(segment.X1==segment.X2&&segment.Y1==segment.Y2)return;
                // A new fragment starts whenever the path leaves the tile or stops being continuous.
                if(tile!=(tileX,tileY)||points.Count>0&&points[^1]!=(segment.X1,segment.Y1))Flush();
                // The first piece of a fragment contributes both ends, later pieces only their
                // end, so consecutive pieces that share a point do not repeat it.
                tile=(tileX,tileY);if(points.Count==0)points.Add((segment.X1,segment.Y1));points.Add((segment.X2,segment.Y2));
            });
            // Emits the last fragment of this zoom.
            Flush();
        }
    }
    /// <summary>
    /// Iterative Douglas–Peucker with an explicit stack: a point is kept only if it lies farther
    /// than a quarter of a 512-pixel tile pixel from the chord of its span. Example tolerances:
    /// 0.25/512, about 4.9e-4, at z=0 and 0.25/524288, about 4.8e-7, at z=10. Distances are
    /// compared squared. A closed ring reduced to fewer than four points gets a real source
    /// triangle added back.
    /// </summary>
    internal static (double Longitude,double Latitude)[] SimplifyLine((double Longitude,double Latitude)[] source,int z)
    {
        // From zoom 11 up, and for lines under two points, the same array is returned unchanged.
        if(z>=OriginalGeometryMinimumZoom||source.Length<2)return source;
        var tolerance=0.25/(512*Math.Pow(2,z));var keepDistance=tolerance*tolerance;
        var keep=new bool[source.Length];keep[0]=keep[^1]=true;var stack=new Stack<(int Start,int End)>();stack.Push((0,source.Length-1));
        while(stack.TryPop(out var part))
        {
            // A zero-length chord, as with a closed ring whose ends coincide, makes t zero, so
            // distances are measured from the start point.
            var start=source[part.Start];var end=source[part.End];var dx=end.Longitude-start.Longitude;var dy=end.Latitude-start.Latitude;var length=dx*dx+dy*dy;
            // Starting at the tolerance means only points strictly beyond it are kept; when none
            // is, the span needs no further split.
            var furthest=keepDistance;var furthestIndex=-1;
            for(var i=part.Start+1;i<part.End;i++)
            {
                var (x,y)=source[i];
                var t=length==0?0:Math.Clamp(((x-start.Longitude)*dx+(y-start.Latitude)*dy)/length,0,1);
                var ox=x-start.Longitude-t*dx;var oy=y-start.Latitude-t*dy;var d=ox*ox+oy*oy;
                if(d<=furthest)continue;furthest=d;furthestIndex=i;
            }
            if(furthestIndex<0)continue;
            // Both halves are pushed so each is searched again around the kept point.
            keep[furthestIndex]=true;stack.Push((part.Start,furthestIndex));stack.Push((furthestIndex,part.End));
        }
        // A closed loop whose every vertex lies below one screen pixel keeps a real source triangle.
        if(source[0]==source[^1]&&keep.Count(value=>value)is>0and<4)
        {
            // Preserve one real source vertex rather than substituting an arbitrary projected extreme.
            var start=source[0];var withArea=0;var bestArea=0.0;
            // Picks as apex the interior vertex farthest from the start; area here holds that
            // squared distance. withArea stays 0 when every interior point coincides with the
            // start, and no triangle is added.
            for(var i=1;i<source.Length-1;i++)
            {
                var dx=source[i].Longitude-start.Longitude;var dy=source[i].Latitude-start.Latitude;var area=dx*dx+dy*dy;if(area<=bestArea)continue;bestArea=area;withArea=i;
            }
            // The apex and a third vertex, together with the kept start and end, give four points
            // in source order: start, two real vertices, closing point.
            if(withArea>0)
            {
                keep[withArea]=true;
                var third=-1;var triangleArea=-1.0;var apex=source[withArea];
                for(var i=1;i<source.Length-1;i++)
                {
                    if(source[i]==start||source[i]==apex)continue;
                    // The cross product gives twice the triangle area; copies of the start or apex
                    // are skipped, and since the best area starts at -1 even a collinear point is
                    // chosen when nothing better exists.
                    var areaValue=Math.Abs((apex.Longitude-start.Longitude)*(source[i].Latitude-start.Latitude)
                        -(apex.Latitude-start.Latitude)*(source[i].Longitude-start.Longitude));
                    if(areaValue<=triangleArea)continue;triangleArea=areaValue;third=i;
                }
                if(third>=0)keep[third]=true;
            }
        }
        // Kept points stay in source order.
        return source.Where((_,index)=>keep[index]).ToArray();
    }
    /// <summary>
    /// Splits segment a→b, in unwrapped unit-square coordinates, at every tile-grid crossing of
    /// zoom z. Each sub-interval lies in one tile, chosen by its midpoint so points on a border are
    /// unambiguous. The whole-world offset of the midpoint is subtracted so unwrapped longitudes
    /// land in tile range. Example: z=1, a=(0.4,0.2), b=(0.6,0.2) splits at t=0.5 into tiles (0,0)
    /// and (1,0).
    /// </summary>
    private static void ClipSegment((double Longitude,double Latitude)a,(double Longitude,double Latitude)b,int z,string group,Action<int,int,int,string,Segment> add)
    {
        // Divisions are parameters t along the segment; 0 and 1 are always present, and crossings
        // of vertical and horizontal grid lines are added and sorted together.
        var longitudeStep=b.Longitude;var divisions=new List<double>{0,1};AddCrossings(a.Longitude,longitudeStep,divisions,z);AddCrossings(a.Latitude,b.Latitude,divisions,z);divisions.Sort();
        for(var i=1;i<divisions.Count;i++)
        {
            // A vertical and a horizontal crossing at a grid corner give almost equal t values;
            // the resulting near-empty interval is skipped.
            var start=divisions[i-1];var end=divisions[i];if(end-start<1e-12)continue;
            var middleLongitude=a.Longitude+(longitudeStep-a.Longitude)*(start+end)/2;var middleLatitude=a.Latitude+(b.Latitude-a.Latitude)*(start+end)/2;
            var wrap=Math.Floor(middleLongitude);
            // Ends at t=0 and t=1 use the exact input coordinates, so pieces of consecutive
            // segments meet at identical values and AddLine can join them.
            add(z,TileIndex(middleLongitude-wrap,z),TileIndex(middleLatitude,z),group,ToSegment(
                (start==0?a.Longitude:a.Longitude+(longitudeStep-a.Longitude)*start)-wrap,start==0?a.Latitude:a.Latitude+(b.Latitude-a.Latitude)*start,
                (end==1?longitudeStep:a.Longitude+(longitudeStep-a.Longitude)*end)-wrap,end==1?b.Latitude:a.Latitude+(b.Latitude-a.Latitude)*end));
        }
    }
    private static void AddCrossings(double a,double b,List<double>divisions,int z)
    {
        if(a==b)return;var scale=1<<z;
        for(var line=Math.Floor(Math.Min(a,b)*scale)+1;line<Math.Max(a,b)*scale;line++)divisions.Add((line/scale-a)/(b-a));
    }
    /// <summary>
    /// Clamped so a coordinate of exactly 1.0 (the east or south edge) falls in the last tile.
    /// Example: z=2 and value 1.0 give 4, clamped to 3.
    /// </summary>
    private static int TileIndex(double value,int z)=>Math.Clamp((int)Math.Floor(value*(1<<z)),0,(1<<z)-1);
    /// <summary>
    /// GeoJSON positions are longitude first; the result is already projected.
    /// </summary>
    private static (double Longitude,double Latitude) ReadPoint(JsonElement point)=>Project(point[0].GetDouble(),point[1].GetDouble());
    /// <summary>
    /// Maps degrees to the unit square with y growing southwards, clamping latitude to the Web
    /// Mercator limit; longitude is not wrapped, so 190° gives x above 1. Example: (0,0) maps to
    /// (0.5,0.5).
    /// </summary>
    internal static (double X,double Y)Project(double longitude,double latitude)
    {var y=Math.Clamp(latitude,-85.05112878,85.05112878)*Math.PI/180;return((longitude+180)/360,Math.Clamp((1-Math.Asinh(Math.Tan(y))/Math.PI)/2,0,1));}
    /// <summary>
    /// Converts both projected ends back to degrees; the direction stays 0 here and AddGeometry
    /// sets it on the finished path.
    /// </summary>
    private static Segment ToSegment(double x1,double y1,double x2,double y2)
    {var start=Unproject(x1,y1);var end=Unproject(x2,y2);return new(start.Longitude,start.Latitude,end.Longitude,end.Latitude);}
    /// <summary>
    /// Flat segment encoding: an int32 tag and group count, then per group in ordinal order its
    /// UTF-8 name, padding to 8 bytes, the segment count and a zero int32, all start points as
    /// doubles, all end points for line groups, and for link groups one float direction per segment
    /// padded to 8. Padding is computed from the stream start, which is also the blob start.
    /// </summary>
    internal static byte[] Encode(Dictionary<string,List<Segment>> groups)
    {
        using var stream=new MemoryStream();using var writer=new BinaryWriter(stream,Encoding.UTF8);
        writer.Write(0x3454534D);writer.Write(groups.Count);
        foreach(var(group,segments)in groups.OrderBy(pair=>pair.Key,StringComparer.Ordinal))
        {
            var name=Encoding.UTF8.GetBytes(group);writer.Write(name.Length);writer.Write(name);
            while(stream.Position%8!=0)writer.Write((byte)0);
            writer.Write(segments.Count);writer.Write(0);
            foreach(var segment in segments){writer.Write(segment.X1);writer.Write(segment.Y1);}
            if(!IsPointGroup(group))foreach(var segment in segments){writer.Write(segment.X2);writer.Write(segment.Y2);}
            if(group.StartsWith("links:",StringComparison.Ordinal))
            {
                foreach(var segment in segments)writer.Write((float)segment.Direction);
                while(stream.Position%8!=0)writer.Write((byte)0);
            }
        }
        return stream.ToArray();
    }
    /// <summary>
    /// Path encodings are decoded by DecodePaths and flattened into distinct segments; the four
    /// flat tags are read directly. The first flat tag stores four floats per segment, the second
    /// float columns with 4-byte alignment, the last two doubles with 8-byte alignment and a
    /// reserved int32, and only the last carries link directions.
    /// </summary>
    internal static Dictionary<string,List<Segment>> Decode(byte[] data)
    {
        if(data.Length>=4&&BitConverter.ToInt32(data) is 0x3554534D or 0x3654534D)
            return DecodePaths(data).ToDictionary(pair=>pair.Key,pair=>Segments(pair.Value).Distinct().ToList());
        using var stream=new MemoryStream(data);using var reader=new BinaryReader(stream,Encoding.UTF8);
        var magic=reader.ReadInt32();
        if(magic is not(0x3154534D or 0x3254534D or 0x3354534D or 0x3454534D))throw new InvalidDataException("Invalid rendering tile.");
        var doublePrecision=magic>=0x3354534D;
        var count=reader.ReadInt32();var result=new Dictionary<string,List<Segment>>();
        for(var index=0;index<count;index++)
        {
            var name=Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            // Rounds the position up to the next multiple of the format's alignment, mirroring the
            // padding written after each name.
            var alignment=doublePrecision?8:4;stream.Position=(stream.Position+alignment-1)/alignment*alignment;
            var length=reader.ReadInt32();if(doublePrecision)reader.ReadInt32();
            var segments=new List<Segment>(length);
            if(magic==0x3154534D)for(var i=0;i<length;i++)segments.Add(new(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()));
            else
            {
                for(var i=0;i<length;i++){var x=doublePrecision?reader.ReadDouble():reader.ReadSingle();var y=doublePrecision?reader.ReadDouble():reader.ReadSingle();segments.Add(new(x,y,x,y));}
                if(!IsPointGroup(name))for(var i=0;i<length;i++)segments[i]=segments[i] with{X2=doublePrecision?reader.ReadDouble():reader.ReadSingle(),Y2=doublePrecision?reader.ReadDouble():reader.ReadSingle()};
            }
            if(magic==0x3454534D&&name.StartsWith("links:",StringComparison.Ordinal))
            {
                // The checked cast throws OverflowException on a direction outside 0..255 instead
                // of wrapping it.
                for(var i=0;i<length;i++)segments[i]=segments[i] with{Direction=checked((byte)reader.ReadSingle())};
                stream.Position=(stream.Position+7)&~7;
            }
            result[name]=segments;
        }
        return result;
    }
    /// <summary>
    /// Writes the flat section through Encode, where point groups hold their points and line groups
    /// appear with zero segments, followed by two blocks per line group, open paths first and then
    /// closed ones. Each block holds the path count, total points, cumulative offsets starting at
    /// 0, padding, all points as doubles, one float direction per path and padding. The first four
    /// bytes are then rewritten with the path tag.
    /// </summary>
    internal static byte[] EncodePaths(Dictionary<string,List<RenderPath>> groups)
    {
        // Ordered per-group path collections give stable deduplication without storage order flicker.
        var prepared=groups.OrderBy(pair=>pair.Key,StringComparer.Ordinal)
            .Select(pair=>(pair.Key,Paths:pair.Value.Distinct().ToArray())).ToArray();var flat=Encode(prepared.ToDictionary(pair=>pair.Item1,pair=>IsPointGroup(pair.Item1)?Segments(pair.Paths).Distinct().ToList():[]));
        // DecodePaths reads the blocks in the order its group list was filled from the flat
        // section, so both sections must list groups in the same ordinal order, as both sorts here
        // ensure.
        using var stream=new MemoryStream();stream.Write(flat);using var writer=new BinaryWriter(stream,Encoding.UTF8);
        foreach(var (group,paths) in prepared)
        {
            if(IsPointGroup(group))continue;
            foreach(var closed in new[]{false,true})
            {
                // Example: one open three-point path in "links:a" writes 1, 3, offsets 0 and 3,
                // padding, six doubles, one float and padding; the closed block then writes 0, 0,
                // offset 0 and padding.
                var selected=paths.Where(path=>path.Closed==closed).ToArray();var pointCount=selected.Sum(path=>path.Points.Length);
                writer.Write(selected.Length);writer.Write(pointCount);var offset=0;writer.Write(offset);
                foreach(var path in selected){offset+=path.Points.Length;writer.Write(offset);}
                while(stream.Position%8!=0)writer.Write((byte)0);
                foreach(var path in selected)for(var i=0;i<path.Points.Length;i++){writer.Write(path.Points[i].Longitude);writer.Write(path.Points[i].Latitude);}
                // Directions follow the points in path order, one per path, which DecodePaths
                // relies on to pair them.
                foreach(var path in selected)writer.Write((float)path.Direction);
                while(stream.Position%8!=0)writer.Write((byte)0);
            }
        }
        // The tag written by Encode is overwritten so readers know the trailing path blocks exist;
        // an empty dictionary still yields the 8-byte empty payload.
        stream.Position=0;writer.Write(0x3654534D);return stream.ToArray();
    }
    /// <summary>
    /// Node and stop groups hold single points rather than lines, which decides the channel, the
    /// encoding and the minimum zoom.
    /// </summary>
    private static bool IsPointGroup(string name)=>name.StartsWith("nodes:",StringComparison.Ordinal)
        ||name.StartsWith("stops:",StringComparison.Ordinal);
    /// <summary>
    /// Accepts only the two path tags. It walks the flat section to learn group names and read
    /// point groups, skipping the segments of line groups, then reads the open and closed blocks of
    /// each line group, validating counts, offsets, lengths, closure and that every byte is
    /// consumed.
    /// </summary>
    internal static Dictionary<string,List<RenderPath>> DecodePaths(byte[] data)
    {
        using var stream=new MemoryStream(data);using var reader=new BinaryReader(stream,Encoding.UTF8);
        var magic=reader.ReadInt32();if(magic is not(0x3554534D or 0x3654534D))throw new InvalidDataException("Ordered rendering paths require a rebuilt cache.");
        var result=new Dictionary<string,List<RenderPath>>();
        var collections=reader.ReadInt32();for(var collection=0;collection<collections;collection++)
        {
            // Names are followed by padding to 8 bytes, then the segment count and a reserved
            // int32.
            var name=Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));stream.Position=(stream.Position+7)&~7;var segments=reader.ReadInt32();reader.ReadInt32();
            var list=new List<RenderPath>();result.Add(name,list);
            if(IsPointGroup(name))for(var i=0;i<segments;i++)list.Add(new([(reader.ReadDouble(),reader.ReadDouble())]));
            else {stream.Position+=segments*32L;if(name.StartsWith("links:",StringComparison.Ordinal))stream.Position+=(segments+1L)/2*8;}
        }
        // Blocks are read for line groups in the order they were added from the flat section.
        foreach(var (group,list) in result)if(!IsPointGroup(group))foreach(var closed in new[]{false,true})
        {
            var pathCount=reader.ReadInt32();var pointCount=reader.ReadInt32();
            // The path count is bounded by the data length so a corrupt count cannot force an
            // oversized offsets array.
            if(pathCount<0||pointCount<0||pathCount>data.Length/4)throw new InvalidDataException("Invalid path count.");
            var offsets=new int[pathCount+1];for(var i=0;i<=pathCount;i++)offsets[i]=reader.ReadInt32();
            // Offsets must start at 0 and end at the stated total, so each path's length follows
            // from neighbouring offsets.
            if(offsets[0]!=0||offsets[^1]!=pointCount)throw new InvalidDataException("Invalid path offsets.");
            stream.Position=(stream.Position+7)&~7;var paths=new (double Longitude,double Latitude)[pathCount][];
            for(var i=0;i<pathCount;i++)
            {
                // Open paths need at least two points and closed paths at least three; shorter
                // ones mean corrupt data.
                var length=offsets[i+1]-offsets[i];if(length<(closed?3:2))throw new InvalidDataException("Invalid path length.");
                var vertices=paths[i]=new (double Longitude,double Latitude)[length];
                for(var v=0;v<length;v++)vertices[v]=(reader.ReadDouble(),reader.ReadDouble());
                if(closed&&vertices[^1]!=vertices[0])throw new InvalidDataException("Invalid closed path.");
            }
            // Sequential directions are stored in the same ordered path stream as their vertices.
            for(var i=0;i<pathCount;i++)list.Add(new(paths[i],checked((byte)reader.ReadSingle())));
            // Skips the padding after the direction floats so the next block starts 8-byte
            // aligned.
            stream.Position=(stream.Position+7)&~7;
        }
        // Leftover bytes mean the blob and its group list disagree, so it is rejected.
        if(stream.Position!=stream.Length)throw new InvalidDataException("Invalid ordered tile length.");
        return result;
    }
    /// <summary>
    /// Pooling is off, so disposing a connection closes its file; temporary and scratch files can
    /// then be moved or deleted right after use.
    /// </summary>
    private static SqliteConnection Connect(string path,SqliteOpenMode mode)
    {
        var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=mode,Pooling=false,Cache=SqliteCacheMode.Private}.ToString());
        connection.Open();return connection;
    }
    private static void Execute(SqliteConnection connection,string sql)
    {
        // Timeout 0 means no limit, which long index builds need; the text may hold several
        // statements.
        using var command=connection.CreateCommand();command.CommandTimeout=0;command.CommandText=sql;command.ExecuteNonQuery();
    }
    /// <summary>
    /// Releases the base chain, the lease on this file and the read gate; entries already in the
    /// shared static caches remain until evicted.
    /// </summary>
    public void Dispose()
    {
        baseCache?.Dispose();readerLease.Dispose();readGate.Dispose();
    }
    /// <summary>
    /// Uses only one-way (direction 1) paths, split into distinct non-degenerate segments whose
    /// lengths are degree distances scaled by the cosine of mean latitude and by 111195. Segments
    /// are chained through vertices where exactly one successor continues and no other segment
    /// feeds it; each chain then gets a normal glyph set spaced 60 length units apart and centred,
    /// plus a denser set between them.
    /// </summary>
    internal static (DirectionGlyph[] Normal,DirectionGlyph[] Dense) PrepareGlyphs(IEnumerable<RenderPath> paths)
    {
        var segments=Segments(paths.Where(p=>p.Direction==1)).Distinct().Where(s=>s.X1!=s.X2||s.Y1!=s.Y2).ToArray();
        var lengths=segments.Select(s=>111195*Math.Sqrt(Math.Pow((s.X2-s.X1)*Math.Cos((s.Y1+s.Y2)*Math.PI/360),2)+Math.Pow(s.Y2-s.Y1,2))).ToArray();
        var starts=new Dictionary<(double,double),List<int>>();var ends=new Dictionary<(double,double),List<int>>();
        static void Register(Dictionary<(double,double),List<int>> map,(double,double) point,int i){if(!map.TryGetValue(point,out var list))map[point]=list=[];list.Add(i);}
        static string PointKey(double x,double y)=>x.ToString("R",CultureInfo.InvariantCulture)+","+y.ToString("R",CultureInfo.InvariantCulture);
        for(var i=0;i<segments.Length;i++){var segment=segments[i];Register(starts,(segment.X1,segment.Y1),i);Register(ends,(segment.X2,segment.Y2),i);}
        var next=Enumerable.Repeat(-1,segments.Length).ToArray();var hasPrevious=new bool[segments.Length];
        // A segment continues into the only forward successor at its end, provided no other segment also feeds that successor.
        for(var i=0;i<segments.Length;i++)
        {
            // Candidates are segments starting where this one ends; a candidate that just runs
            // back to this segment's start is ignored, so a two-way pair does not count as a
            // branch.
            var segment=segments[i];
            if(!starts.TryGetValue((segment.X2,segment.Y2),out var candidates))continue;
            var chosen=-1;var count=0;
            foreach(var candidate in candidates)if(segments[candidate].X2!=segment.X1||segments[candidate].Y2!=segment.Y1){chosen=candidate;count++;}
            // No candidate or several candidates (a junction) end the chain here.
            if(count!=1)continue;
            var following=segments[chosen];
            // The link is made only if exactly one segment, other than the successor's own
            // reverse, arrives at the joint, so merging streams also break chains.
            if(ends[(segment.X2,segment.Y2)].Count(j=>segments[j].X1!=following.X2||segments[j].Y1!=following.Y2)==1){next[i]=chosen;hasPrevious[chosen]=true;}
        }
        // Sorting by round-trip text of start and end points gives a walk order independent of
        // input order, so identical tiles produce identical glyphs.
        var order=Enumerable.Range(0,segments.Length).OrderBy(i=>PointKey(segments[i].X1,segments[i].Y1),StringComparer.InvariantCulture).ThenBy(i=>PointKey(segments[i].X2,segments[i].Y2),StringComparer.InvariantCulture).ToArray();
        var normal=new List<DirectionGlyph>();var dense=new List<DirectionGlyph>();var used=new bool[segments.Length];
        void Walk(int start)
        {
            if(used[start])return;
            var path=new List<int>();var total=0.0;
            for(var index=start;index>=0&&!used[index];index=next[index]){used[index]=true;path.Add(index);total+=lengths[index];}
            if(!double.IsFinite(total)||total<=0)return;
            // Example: a 150-unit chain gets floor(150/60)=2 glyphs with inset 45, at 45 and 105;
            // the dense set adds 75 between them. A 100-unit chain gets one glyph at 50 and dense
            // glyphs at 25 and 75; a 30-unit chain gets one at 15 and no dense glyph.
            var count=Math.Max(1,(int)Math.Floor(total/60));
            var inset=(total-(count-1)*60)/2;
            void Place(IEnumerable<double> distances,List<DirectionGlyph> result)
            {
                // Distances are increasing, so travel along the chain only moves forward; the
                // segment index stops at the last segment of the chain.
                var position=0;var travelled=0.0;
                foreach(var distance in distances)
                {
                    while(position<path.Count-1&&travelled+lengths[path[position]]<distance)travelled+=lengths[path[position++]];
                    var index=path[position];var segment=segments[index];var t=(distance-travelled)/lengths[index];
                    // The rise is the Mercator y difference (log of the tangent), so the angle is
                    // measured on the projected map in degrees, counter-clockwise from east.
                    var rise=Math.Log(Math.Tan(Math.PI/4+segment.Y2*Math.PI/360))-Math.Log(Math.Tan(Math.PI/4+segment.Y1*Math.PI/360));
                    result.Add(new(segment.X1+(segment.X2-segment.X1)*t,segment.Y1+(segment.Y2-segment.Y1)*t,(float)(Math.Atan2(rise,(segment.X2-segment.X1)*Math.PI/180)*180/Math.PI)));
                }
            }
            Place(Enumerable.Range(0,count).Select(k=>inset+k*60),normal);
            Place(count==1&&total>=60?new[]{total*0.25,total*0.75}:Enumerable.Range(0,count-1).Select(k=>inset+(k+0.5)*60),dense);
        }
        // Chains are walked from their heads first; the second pass picks up closed loops, whose
        // segments all have predecessors, starting from their lowest-sorted segment.
        foreach(var i in order)if(!hasPrevious[i])Walk(i);
        foreach(var i in order)Walk(i);
        return (normal.ToArray(),dense.ToArray());
    }
    /// <summary>
    /// Only link groups that yield at least one glyph are written. The layout is an int32 tag and
    /// group count, then per group its name, padding to 8, and for the normal and then the dense
    /// set: count, a zero int32, X and Y doubles, float angles and padding. An empty input gives an
    /// 8-byte payload.
    /// </summary>
    internal static byte[] EncodeDirectionGlyphs(Dictionary<string,List<RenderPath>> groups)
    {
        var prepared=groups.Where(pair=>pair.Key.StartsWith("links:",StringComparison.Ordinal)).OrderBy(pair=>pair.Key,StringComparer.Ordinal)
            .Select(pair=>(pair.Key,Glyphs:PrepareGlyphs(pair.Value))).Where(pair=>pair.Glyphs.Normal.Length+pair.Glyphs.Dense.Length>0).ToArray();
        using var stream=new MemoryStream();using var writer=new BinaryWriter(stream,Encoding.UTF8);
        writer.Write(0x3141534D);writer.Write(prepared.Length);
        foreach(var(group,glyphs)in prepared)
        {
            var name=Encoding.UTF8.GetBytes(group);writer.Write(name.Length);writer.Write(name);
            while(stream.Position%8!=0)writer.Write((byte)0);
            foreach(var set in new[]{glyphs.Normal,glyphs.Dense})
            {
                writer.Write(set.Length);writer.Write(0);
                foreach(var glyph in set){writer.Write(glyph.X);writer.Write(glyph.Y);}
                foreach(var glyph in set)writer.Write(glyph.Angle);
                while(stream.Position%8!=0)writer.Write((byte)0);
            }
        }
        return stream.ToArray();
    }
    /// <summary>
    /// Inverse of Project: (0.5,0.5) returns to (0,0) degrees.
    /// </summary>
    private static (double Longitude,double Latitude) Unproject(double x,double y)=>(x*360-180,Math.Atan(Math.Sinh(Math.PI*(1-2*y)))*180/Math.PI);
    /// <summary>
    /// A single-point path yields one segment with equal ends; longer paths yield one segment per
    /// consecutive pair, each carrying the path's direction.
    /// </summary>
    private static IEnumerable<Segment> Segments(IEnumerable<RenderPath> paths)
    {
        foreach(var path in paths)
        {
            if(path.Points.Length==1){var point=path.Points[0];yield return new(point.Longitude,point.Latitude,point.Longitude,point.Latitude,path.Direction);}
            for(var i=1;i<path.Points.Length;i++){var start=path.Points[i-1];var end=path.Points[i];yield return new(start.Longitude,start.Latitude,end.Longitude,end.Latitude,path.Direction);}
        }
    }
    /// <summary>
    /// Self-check that writes fixture files to output and throws on the first failed expectation:
    /// path round-trips, vertex-sharing paths kept separate, glyphs from one-way links only,
    /// sub-pixel simplification, tile re-entry fragments and the empty tile.
    /// </summary>
    internal static void TestPreparedPaths(string output)
    {
        Directory.CreateDirectory(output);
        // The third link path has four points with equal ends, so it is closed and goes through
        // the closed block; the second link is two-way (direction 3) and must yield no glyphs.
        var inputs=new Dictionary<string,List<RenderPath>>{["links:road"]=[new RenderPath([(12.49,41.9),(12.491,41.901),(12.492,41.9)],1),new RenderPath([(12.491,41.901),(12.491,41.902)],3),new RenderPath([(12.495,41.9),(12.496,41.901),(12.497,41.9),(12.495,41.9)],1)],
        ["transit_routes:bus"]=[new RenderPath([(12.49,41.9),(12.491,41.901),(12.492,41.9)]),new RenderPath([(12.491,41.901),(12.491,41.902)])],
        ["nodes:normal"]=[new RenderPath([(12.491,41.901)])]};
        var encoded=EncodePaths(inputs);var decoded=DecodePaths(encoded);
        // Set equality is used because encoding sorts and removes duplicates, which can change
        // list order.
        foreach(var(group,expected)in inputs)if(!expected.ToHashSet().SetEquals(decoded[group]))throw new Exception("Path roundtrip changed source order/direction/closure.");
        // Paths sharing the vertex (12.491,41.901) must still come back as separate paths.
        if(decoded["links:road"].Count!=3||decoded["transit_routes:bus"].Count!=2)throw new Exception("Paths must not join at a common source vertex.");
        File.WriteAllBytes(Path.Combine(output,"fixture.mst"),encoded);
        // Glyphs are derived only from one-way links.
        var glyphs=EncodeDirectionGlyphs(inputs);File.WriteAllBytes(Path.Combine(output,"glyphs.mst"),glyphs);
        // Glyphs must appear for the road's one-way paths and disappear when only its non-one-way
        // paths remain.
        if(PrepareGlyphs(inputs["links:road"]).Normal.Length==0||PrepareGlyphs(inputs["links:road"].Where(p=>p.Direction!=1)).Normal.Length!=0)throw new Exception("Glyph payload contains non-road or non-one-way geometry.");
        File.WriteAllBytes(Path.Combine(output,"glyph-source.mst"),Encode(inputs.Where(p=>p.Key.StartsWith("links:")).ToDictionary(p=>p.Key,p=>Segments(p.Value).Distinct().ToList())));
        // The 1001 collinear points span about 1.4e-7 at z=0, far below the 4.9e-4 tolerance, so
        // only the two ends may survive.
        if(SimplifyLine(Enumerable.Range(0,1001).Select(i=>(0.5+i*1e-10,0.5+i*1e-10)).ToArray(),0).Length!=2)throw new Exception("Subpixel open paths retain redundant vertices.");
        // A ring of radius 1e-7 closes on its first point; every vertex lies within tolerance of
        // the start, which triggers the triangle rule and must give four real source points.
        var ring=Enumerable.Range(0,1000).Select(i=>(0.5+1e-7*Math.Cos(i*Math.PI*2/1000),0.5+1e-7*Math.Sin(i*Math.PI*2/1000))).ToList();ring.Add(ring[0]);
        var simplifiedRing=SimplifyLine(ring.ToArray(),0);if(simplifiedRing.Length!=4||simplifiedRing[0]!=simplifiedRing[^1]||simplifiedRing.Any(point=>!ring.Contains(point)))throw new Exception("Subpixel rings must preserve a real source-ordered triangle.");
        var tiles=new Dictionary<(int,int,int),List<RenderPath>>();
        // At z=14 tile 8192 spans x from 0.5 to about 0.500061; the third point at 0.50012 leaves
        // it and the fourth returns. The first fragment is start, second vertex and exit crossing
        // (three points), the second is re-entry crossing and last vertex (two points). The first
        // point is smaller than the last, so no reversal occurs.
        AddLine([(0.50001,0.50001),(0.50003,0.50002),(0.50012,0.50003),(0.50002,0.50004)],"links:test",(z,x,y,_,p)=>{if(!tiles.TryGetValue((z,x,y),out var list))tiles[(z,x,y)]=list=[];list.Add(p);},0,MaximumZoom);
        var z14Tile=tiles[(MaximumZoom,8192,8192)];
        // Tile re-entry starts a separate fragment that keeps the canonical source vertices.
        if(z14Tile.Count!=2||z14Tile[0].Points.Length!=3||z14Tile[1].Points.Length!=2)throw new Exception("Tile re-entry lost source fragment boundaries.");
        // The exact unprojected value of the intermediate vertex must survive clipping.
        if(!z14Tile.SelectMany(p=>p.Points).ToArray().Contains(Unproject(0.50003,0.50002)))throw new Exception("Original intermediate vertex lost.");
        // An empty dictionary must encode and decode back to no groups.
        if(DecodePaths(EncodePaths([])).Count!=0)throw new Exception("Empty tile roundtrip failed.");
        // Writes a summary of the checks; several of its values are fixed literals rather than
        // measured.
        File.WriteAllText(Path.Combine(output,"ordered-paths.json"),JsonSerializer.Serialize(new{roundtrip=true,paths=inputs.Count,tilePaths=z14Tile.Count,segments=1,points=2,duplicateSuppressed=true,adjacentLinksSeparate=true,bytes=encoded.Length}));
    }
    /// <summary>
    /// Deletes nothing if any other process named BrasaRix is running, or if the current cache is
    /// unpublished or its manifest invalid. Otherwise it reads every well-named cache's manifest
    /// and marks as required the current cache, the newest older current-format cache, every newer
    /// revision, any cache that cannot be opened for deletion and, transitively, their bases; only
    /// the rest are deleted.
    /// </summary>
    internal static RetentionResult PruneObsoleteCaches(string projectDirectory,long currentRevision)
    {
        // Another running instance may still be reading older caches.
        foreach(var process in Process.GetProcessesByName("BrasaRix"))using(process)if(process.Id!=Environment.ProcessId)
            return new(0,0,"Another desktop process may own a legacy cache.");
        // Without a published current cache nothing is known to replace the older ones, so pruning
        // is deferred.
        var directory=Path.GetFullPath(Path.Combine(projectDirectory,"cache"));if(!Directory.Exists(directory)||!File.Exists(CachePath(projectDirectory,currentRevision)))return new(0,0,"Current cache is not published.");
        var manifests=new Dictionary<string,RenderManifest>(StringComparer.OrdinalIgnoreCase);
        foreach(var candidate in Directory.EnumerateFiles(directory,"render-v*-r*.sqlite"))
        {
            var path=Path.GetFullPath(candidate);
            // Only files directly inside the cache directory and named exactly
            // render-v<digits>-r<digits>.sqlite are considered; temporary .building files and
            // other files never match.
            if(!string.Equals(Path.GetDirectoryName(path),directory,StringComparison.OrdinalIgnoreCase)||!System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(path),@"^render-v\d+-r\d+\.sqlite$"))continue;
            // A file is trusted only when its name equals the name derived from its own manifest's
            // version and revision; others are ignored and therefore never deleted.
            try{using var db=Connect(path,SqliteOpenMode.ReadOnly);using var select=db.CreateCommand();select.CommandText="SELECT json FROM manifest;";var manifest=JsonSerializer.Deserialize<RenderManifest>((string)select.ExecuteScalar()!);if(manifest is not null&&Path.GetFileName(path)==$"render-v{manifest.Version}-r{manifest.Revision}.sqlite")manifests[path]=manifest;}
            catch(Exception exception)when(exception is IOException or SqliteException or JsonException or UnauthorizedAccessException){} // Authored files and damaged/foreign candidates are not proven incremental caches.
        }
        var currentPath=Path.GetFullPath(CachePath(projectDirectory,currentRevision));
        // The current file must carry the current format and the requested revision, or nothing is
        // pruned.
        if(!manifests.TryGetValue(currentPath,out var current)||current.Version!=FormatVersion||current.Revision!=currentRevision)return new(0,0,"Current cache manifest is not valid.");
        // The active cache, its rollback anchor, newer revisions and their base chains are required.
        var required=new HashSet<string>(StringComparer.OrdinalIgnoreCase){currentPath};
        // The highest current-format revision below the current one; an overlay built from it next
        // would need it.
        var legacyAnchor=manifests.Where(p=>p.Value.Version==FormatVersion&&p.Value.Revision<currentRevision).OrderByDescending(p=>p.Value.Revision).FirstOrDefault();
        if(legacyAnchor.Key is not null)required.Add(legacyAnchor.Key);   // Immediate rollback/base anchor.
        // Caches for revisions above the current one are kept.
        foreach(var value in manifests)if(value.Value.Revision>currentRevision)required.Add(value.Key);     // Do not guess newer futures.
        var deletionHandles=new Dictionary<string,FileStream>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A cache still open in a reader cannot be opened for deletion and is kept.
            foreach(var candidate in manifests.Keys)if(!required.Contains(candidate))
            {
                // The handle stays open until the end; if it cannot be opened, typically because a
                // reader lease holds the file, the file joins the required set and the walk below
                // also protects its bases.
                try{deletionHandles.Add(candidate,new FileStream(candidate,FileMode.Open,FileAccess.ReadWrite,FileShare.Delete));}
                catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){required.Add(candidate);}
            }
            // Handles are taken before this walk so that bases of files found busy are protected
            // too.
            var queue=new Queue<string>(required);
            // The base file name reuses the dependent's version, since an overlay chains to a base
            // of its own format; HashSet.Add returning false stops repeated or cyclic chains.
            while(queue.TryDequeue(out var path))if(manifests.TryGetValue(path,out var manifest)&&manifest.BaseRevision is {} baseRevision)
            {var candidate=Path.Combine(directory,$"render-v{manifest.Version}-r{baseRevision}.sqlite");if(required.Add(candidate))queue.Enqueue(candidate);}
            int deletedFiles=0;long deletedBytes=0;
            foreach(var (path,handle)in deletionHandles)if(!required.Contains(path))
            {
                // Deleting is allowed while this process's own handle is open because that handle
                // shares Delete; the length is read first for the byte total.
                try{var length=handle.Length;File.Delete(path);deletedFiles++;deletedBytes+=length;}
                catch(IOException){}catch(UnauthorizedAccessException){}
            }
            // A null reason means pruning ran, even if zero files were deleted.
            return new(deletedFiles,deletedBytes,null);
        }
        finally{foreach(var handle in deletionHandles.Values)handle.Dispose();}
    }
    /// <summary>
    /// Builds manifest-only cache files in output and checks pruning twice, first with one file
    /// held open like a reader lease, then after releasing it. Throws if any expectation fails.
    /// </summary>
    internal static void TestCacheRetention(string output)
    {
        var project=Path.Combine(output,"retention");Directory.CreateDirectory(Path.Combine(project,"cache"));
        // Creates a file whose name matches its manifest's version and revision, the form pruning
        // accepts.
        string Make(int version,long revision,long? baseRevision){var path=Path.Combine(project,"cache",$"render-v{version}-r{revision}.sqlite");using var db=Connect(path,SqliteOpenMode.ReadWriteCreate);using var command=db.CreateCommand();command.CommandText="CREATE TABLE manifest(json TEXT);INSERT INTO manifest VALUES($json);";command.Parameters.AddWithValue("$json",JsonSerializer.Serialize(new RenderManifest(version,revision,MaximumZoom,0,[],Collections,[],0,0,baseRevision)));command.ExecuteNonQuery();return path;}
        // Current r8 is full, r7 chains to base r4, and r7 is the newest older current-format
        // cache, so r7 and r4 must survive.
        var current=Make(FormatVersion,8,null);var currentBase=Make(FormatVersion,7,4);var currentAnchor=Make(FormatVersion,4,null);
        // r3 (v9) is unreferenced and must go; r2 (v10) with base r1 stays only while r2 is held
        // open; notes.txt never matches the cache pattern.
        var unusedOld=Make(9,3,null);var oldBase=Make(10,2,1);var oldAnchor=Make(10,1,null);var authored=Path.Combine(project,"cache","notes.txt");File.WriteAllText(authored,"Preserve authored evidence.");
        // An open read handle sharing ReadWrite stands in for a reader lease and blocks r2's
        // deletion handle.
        RetentionResult busy;using(new FileStream(oldBase,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
        {
            busy=PruneObsoleteCaches(project,8);
            // A deferral, for example another BrasaRix process running, fails the check because
            // nothing would have been pruned.
            if(busy.Deferred is not null)throw new Exception(busy.Deferred);
            if(File.Exists(unusedOld)||!File.Exists(oldBase)||!File.Exists(oldAnchor)||!File.Exists(current)||!File.Exists(currentBase)||!File.Exists(currentAnchor)||!File.Exists(authored))
                throw new Exception("Retention lost an active reader/dependency or retained an unused cache.");
        }
        var released=PruneObsoleteCaches(project,8);
        // Once released, r2 and its base r1 are the only files deleted, giving a count of 2.
        if(File.Exists(oldBase)||File.Exists(oldAnchor)||released.DeletedFiles!=2)throw new Exception("Released legacy dependencies did not expire.");
        File.WriteAllText(Path.Combine(output,"retention.json"),JsonSerializer.Serialize(new{unusedRemoved=true,dependencyKept=true,releasedDependenciesRemoved=true,authoredKept=true,deleted=busy.DeletedFiles+released.DeletedFiles}));
    }
    /// <summary>
    /// DeletedFiles and DeletedBytes count what was removed; Deferred holds the reason when pruning
    /// was skipped and is null when it ran.
    /// </summary>
    internal sealed record RetentionResult(int DeletedFiles,long DeletedBytes,string? Deferred);
}

/*
 * Provides small helpers for reading GeoJSON-style geometry and source records, plus the session
 * that rewrites a project's SQLite database inside one transaction. BeginAsync checks the
 * revision, snapshots the existing entity ids and original fields and catalog, then deletes the
 * stored rows so the caller can write fields and collection chunks again. Large values can be
 * streamed instead: BeginValueAsync, then AppendValueChunkAsync in sequence, then
 * CompleteValueAsync, which buffers to a temporary file and hands the parsed JSON to
 * WriteFieldAsync or WriteCollectionChunkAsync. A semaphore serializes these stream calls, and any
 * failure disables streaming for the rest of the session.
 */
using System.Buffers;

using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Strategic;
using BrasaRix.Operations;
using BrasaRix.DynamicTraffic;
using BrasaRix.DemandSupply;
using BrasaRix.Land;
using Microsoft.Data.Sqlite;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Invariant culture keeps the text independent of the current locale, so 42 becomes "42" and
    /// -7 becomes "-7".
    /// </summary>
    internal static string FormatId(long id) { return id.ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// For example, id 12 gives "rail:node:12".
    /// </summary>
    internal static string RailNodeEntityId(long id) { return "rail:node:" + FormatId(id); }
    /// <summary>
    /// Recursive walk over nested coordinate arrays. An array with at least two entries whose first
    /// entry is a JsonValue is treated as one position: every entry must be a finite number,
    /// longitude within ±180 and latitude within ±90. Each position adds one to the shared budget,
    /// which fails past 100,000. Any other array must be non-empty and hold only arrays, so a lone
    /// [5] is rejected as invalid coordinates.
    /// </summary>
    private static void CountCoordinateVertices(JsonArray value, ref VertexBudget budget)
    {
        if (value.Count>=2 && value[0] is JsonValue)
        {
            if (value.Any(item=>{ JsonValue d=item as JsonValue; return d==null || !d.TryGetValue<double>(out var e) || !double.IsFinite(e);}) || Math.Abs(value[0].GetValue<double>())>180 || Math.Abs(value[1].GetValue<double>())>90) throw new InvalidDataException("Enter valid longitude/latitude coordinates.");
            if(++budget.vertices>100000) throw new InvalidDataException("The geometry exceeds 100,000 vertices.");return;
        }
        if (value.Count==0) throw new InvalidDataException("The geometry is empty.");
        foreach (var item in value) { if(item is not JsonArray child) throw new InvalidDataException("Invalid geometry coordinates."); CountCoordinateVertices(child,ref budget);}
    }
    /// <summary>
    /// Inverse Web Mercator for a vertical tile fraction: 0.5 gives 0° latitude and 0 gives about
    /// 85.05°, the projection's northern edge.
    /// </summary>
    internal static double MercatorLatitude(double fraction)
    {
        return Math.Atan(Math.Sinh(Math.PI*(1-2*fraction)))*180/Math.PI;
    }
    /// <summary>
    /// A missing "properties" object or field makes the indexer return null, and the ToString call
    /// then throws NullReferenceException.
    /// </summary>
    internal static string RoadProperty(JsonNode road,string field) { return road["properties"]![field]!.ToString(); }
    /// <summary>
    /// Falls back to the element itself, so flat records without a "properties" wrapper are read
    /// the same way.
    /// </summary>
    internal static JsonElement FeatureProperties(JsonElement f) { return f.TryGetProperty("properties",out var v)?v:f; }
    internal static string RequiredSourceText(JsonElement p,string key) { return p.TryGetProperty(key,out var v)?v.ToString():throw new InvalidDataException("Missing source field "+key); }
    /// <summary>
    /// Only a JSON number with a finite value is accepted; the string "5" is rejected.
    /// </summary>
    internal static double RequiredSourceNumber(JsonElement p,string key) { return p.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetDouble(out var x)&&double.IsFinite(x)?x:throw new InvalidDataException("Missing/invalid source number "+key); }
    /// <summary>
    /// A null node gives "null", and text longer than 4000 characters is cut to 4000 followed by an
    /// ellipsis.
    /// </summary>
    internal static string TruncatedJson(JsonNode value) { var s=value?.ToJsonString()??"null"; return s.Length>4000?s[..4000]+'…':s; }
    /// <summary>
    /// Reads only the first row. Column 0 is the id (read as both int and long), column 1 is
    /// nullable text and column 2 is the JSON. The result is cloned because the parsed document is
    /// disposed when the method returns.
    /// </summary>
    private static (int Id, JsonElement Root)? ReadRoadFeature(ref RoadFeatureQuery scope)
    {
        using var reader=scope.command.ExecuteReader();
        if(!reader.Read()) return null;
        using var json=JsonDocument.Parse(reader.GetString(2));
        return(reader.GetInt32(0),RoadFeatureIdentity(json.RootElement,reader.IsDBNull(1)?null:reader.GetString(1),reader.GetInt64(0)).Clone());
    }

    internal static double[] ReadLongitudeLatitude(JsonElement value)
    {
        // Accepts 2 or 3 entries, but only longitude and latitude are returned.
        if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength() is <2 or >3||!value[0].TryGetDouble(out var x)||!value[1].TryGetDouble(out var y)||!double.IsFinite(x)||!double.IsFinite(y)||Math.Abs(x)>180||Math.Abs(y)>90) throw new InvalidDataException("Invalid longitude/latitude in network geometry.");
        return [x,y];
    }
    /// <summary>
    /// Delegates to PathLengthMeters with a two-point path.
    /// </summary>
    internal static double DistanceMeters(double[] from,double[] to) { return PathLengthMeters([(from[0],from[1]),(to[0],to[1])]); }
    internal static JsonElement ToJsonElement(object value) { return TransitDesignModel.Json(value); }
    private static string[] StringArrayProperty(string field,ref PropertiesScope scope)
    {
        // A missing or non-array property yields an empty array, and each element is converted
        // with ToString, so numbers come back as text.
        return scope.properties.TryGetProperty(field,out var v)&&v.ValueKind==JsonValueKind.Array?v.EnumerateArray().Select(x=>x.ToString()).ToArray():[];
    }

    internal sealed partial class BrasaRixProjectReplaceSession : IAsyncDisposable
    {
        private readonly string projectDirectory; private readonly SqliteConnection connection; private readonly SqliteTransaction transaction;
        /// <summary>
        /// The same 1 MiB limit is applied to a chunk's character count and to its UTF-8 byte
        /// count.
        /// </summary>
        internal const int MaximumValueChunkBytes=1024*1024;
        /// <summary>
        /// No BOM, and invalid input such as a lone surrogate throws instead of being replaced, so
        /// the hashed bytes are exactly the encoded text.
        /// </summary>
        private static readonly UTF8Encoding ValueUtf8=new(false,true);
        /// <summary>
        /// Holds the one in-flight streamed value. Sequence is the index of the next expected
        /// chunk, starting at 0, and Bytes is the running byte total.
        /// </summary>
        private sealed class PendingProjectValue
        {
            internal readonly string Path; internal readonly string Kind; internal readonly JsonElement Metadata; internal readonly FileStream Stream;
            internal int Sequence; internal long Bytes;
            public PendingProjectValue(string path,string kind,JsonElement metadata,FileStream stream){Path=path;Kind=kind;Metadata=metadata;Stream=stream;}
        }
        private readonly Dictionary<string,ExistingEntityIds> existingIds; private readonly ProjectState state; private readonly long totalEntities;
        /// <summary>
        /// The originals are captured before BeginAsync deletes them. presentationOnly starts true
        /// and is cleared by the first written field or collection that differs. writtenEntities is
        /// summed with overflow checking.
        /// </summary>
        private readonly Stopwatch clock=Stopwatch.StartNew(); private readonly Dictionary<string,string> originalFields=new(StringComparer.Ordinal); private readonly Dictionary<string,string> originalCollections=new(StringComparer.Ordinal); private readonly HashSet<string> savedFields=new(StringComparer.Ordinal); private readonly HashSet<string> savedCollections=new(StringComparer.Ordinal); private bool completed; private bool presentationOnly=true; private long writtenEntities;
        /// <summary>
        /// Once valueStreamFailed is set, it is never reset, so every later stream call is refused.
        /// </summary>
        private readonly SemaphoreSlim valueStreamGate=new(1,1); private PendingProjectValue pendingValue; private bool valueStreamFailed;
        internal string MaintenanceWarning{get;private set;}
        private BrasaRixProjectReplaceSession(string projectDirectory,SqliteConnection connection,SqliteTransaction transaction,Dictionary<string,ExistingEntityIds> existingIds,ProjectState state,long totalEntities)
        {this.projectDirectory=projectDirectory;this.connection=connection;this.transaction=transaction;this.existingIds=existingIds;this.state=state;this.totalEntities=totalEntities;}
        /// <summary>
        /// Order matters here. The schema is ensured before the connection opens, and foreign keys
        /// are enabled before the transaction starts. The revision is read inside the transaction,
        /// and a null expectedRevision skips that check. Existing ids and original values are read
        /// before the DELETE statements erase them. On any failure the transaction is rolled back
        /// and the connection disposed before rethrowing, so the caller never receives a half-built
        /// session.
        /// </summary>
        internal static async Task<BrasaRixProjectReplaceSession> BeginAsync(string projectPath,long? expectedRevision,long totalEntities,CancellationToken cancellationToken)
        {
            if(totalEntities<0) throw new ArgumentOutOfRangeException(nameof(totalEntities));
            var projectDirectory=ResolveProjectDirectory(projectPath); var databasePath=Path.Combine(projectDirectory,DatabaseFileName);
            await EnsureCurrentSchemaAsync(databasePath,cancellationToken); var connection=OpenConnection(databasePath,SqliteOpenMode.ReadWrite);
            await connection.OpenAsync(cancellationToken); await ExecuteNonQueryAsync(connection,"PRAGMA foreign_keys = ON;",cancellationToken);
            var transaction=connection.BeginTransaction();
            try
            {
                await ProjectReplacePagerBudget.ConfigureAsync(connection,transaction,cancellationToken);
                var state=await ReadStateAsync(connection,cancellationToken,transaction); if(expectedRevision is long expected && expected!=state.Revision) throw new InvalidOperationException($"The project changed from revision {expected} to {state.Revision}. Reload it before saving.");
                // Captures one ExistingEntityIds per model collection, which the later comparisons
                // and writes look up by collection name.
                var existingIds=new Dictionary<string,ExistingEntityIds>(StringComparer.Ordinal); foreach(var collection in ModelCollections.Keys) existingIds[collection]=await ReadExistingEntityIdsAsync(connection,transaction,collection,cancellationToken);
                var session=new BrasaRixProjectReplaceSession(projectDirectory,connection,transaction,existingIds,state,totalEntities);
                // Each tuple pairs a table with the two text columns to read: column 0 is the name
                // key and column 1 is the JSON or value kind.
                foreach(var (table,columns,target) in new[]{("project_fields","name,json",session.originalFields),("collection_catalog","name,value_kind",session.originalCollections)})
                {
                    await using var query=connection.CreateCommand(); query.Transaction=transaction; query.CommandText="SELECT "+columns+" FROM "+table; await using var rows=await query.ExecuteReaderAsync(cancellationToken);
                    while(await rows.ReadAsync(cancellationToken)) target.Add(rows.GetString(0),rows.GetString(1));
                }
                // Derived indexes are dropped only when the database uses the structured layout.
                if(IsStructured(connection)) await DropStructuredDerivedIndexesAsync(connection,transaction,cancellationToken);
                // All deletes run inside the open transaction, so a rollback in DisposeAsync
                // restores the previous contents.
                await ExecuteNonQueryAsync(connection,transaction,"DELETE FROM spatial_index; DELETE FROM spatial_entities; DELETE FROM collection_statistics;",cancellationToken);
                foreach(var collection in ModelCollections.Keys) await ExecuteNonQueryAsync(connection,transaction,"DELETE FROM "+QuoteIdentifier(collection)+";",cancellationToken);
                await ExecuteNonQueryAsync(connection,transaction,"DELETE FROM collection_catalog; DELETE FROM project_fields;",cancellationToken);
                    return session;
            }
            catch { await transaction.RollbackAsync(CancellationToken.None); await transaction.DisposeAsync(); await connection.DisposeAsync(); throw; }
        }
        internal async Task WriteFieldAsync(string name,int ordinal,JsonElement value,CancellationToken cancellationToken = default)
        {
            // A field that was absent before, or that is not PresentationValueEqual to its old
            // JSON, clears presentationOnly. The comparison's third argument is true only for
            // "infos". The field is inserted in either case.
            savedFields.Add(name); if(!originalFields.TryGetValue(name,out var oldJson)||!BrasaRixProjectStore.PresentationValueEqual(oldJson,value,name=="infos")) presentationOnly=false;
            await InsertProjectFieldAsync(connection,transaction,name,ordinal,value,cancellationToken);
        }
        internal async Task<BrasaRixProjectWriteProgress> WriteCollectionChunkAsync(string collection,string valueKind,int propertyOrdinal,int startOrdinal,JsonElement value,bool firstChunk,CancellationToken cancellationToken = default)
        {
            // Both the collection name and its declared value kind must match ModelCollections,
            // and the JSON shape must match that kind.
            if(!ModelCollections.TryGetValue(collection,out var expectedKind)||expectedKind!=valueKind) throw new InvalidDataException($"Unsupported BrasaRix collection '{collection}' ({valueKind}).");
            if((valueKind=="array"&&value.ValueKind!=JsonValueKind.Array)||(valueKind=="object"&&value.ValueKind!=JsonValueKind.Object)) throw new InvalidDataException($"Collection chunk '{collection}' has the wrong JSON shape.");
            savedCollections.Add(collection);if(!originalCollections.TryGetValue(collection,out var originalKind)||originalKind!=valueKind) presentationOnly=false;
            // Runs only while the session still looks presentation-only. Array chunks are compared
            // by position from startOrdinal: with startOrdinal 100, elements are checked against
            // old rows 100, 101, and so on. Object chunks are compared by property name. The loop
            // stops at the first missing or differing row.
            if(presentationOnly){var old=existingIds[collection];var ordinal=startOrdinal;if(valueKind=="array"){foreach(var element in value.EnumerateArray()){if(!old.ByOrdinal.TryGetValue(ordinal++,out var row)||!BrasaRixProjectStore.PresentationValueEqual(row.Json,element,false)){presentationOnly=false;break;}}}else{foreach(var property in value.EnumerateObject()){if(!old.ByElementId.TryGetValue(property.Name,out var row)||!BrasaRixProjectStore.PresentationValueEqual(row.Json,property.Value,false)){presentationOnly=false;break;}}}}
            // The checked addition throws OverflowException rather than wrapping the entity count.
            var written=await BrasaRixProjectStore.WriteCollectionAsync(connection,transaction,collection,valueKind,propertyOrdinal,value,existingIds[collection],null,cancellationToken,startOrdinal,firstChunk);writtenEntities=checked(writtenEntities+written);
            return new BrasaRixProjectWriteProgress("writing","Writing "+collection,writtenEntities,totalEntities,clock.Elapsed.TotalSeconds);
        }
        public async ValueTask DisposeAsync()
        {{await valueStreamGate.WaitAsync();try{CleanupPendingValue();}finally{valueStreamGate.Release();}}if(!completed){try{await transaction.RollbackAsync(CancellationToken.None);}catch(SqliteException){}}await transaction.DisposeAsync();await connection.DisposeAsync();}

        /// <summary>
        /// Starts a streamed value. Only one may be pending, and metadata carrying an inline
        /// "value" is refused. Any exception, including a validation error, marks the stream failed
        /// and drops the pending value, even when the rejection was because a value was already
        /// pending.
        /// </summary>
        internal async Task<object> BeginValueAsync(string kind,JsonElement metadata,CancellationToken cancellationToken = default)
        {
            await valueStreamGate.WaitAsync(cancellationToken);
            try
            {
                if(completed||valueStreamFailed||pendingValue!=null) throw new InvalidOperationException("The project value stream is not available.");
                string requestedKind=kind;
                if(requestedKind is not ("field" or "collection")) throw new InvalidDataException("Unknown project value kind.");
                if(metadata.TryGetProperty("value",out _)) throw new InvalidDataException("The value must be sent in bounded chunks.");
                metadata=NormalizeValueMetadata(kind,metadata);
                if(kind=="field")
                {
                    RequiredValueString(metadata,"name");
                    // GetProperty and GetInt32 throw if the normalized metadata lacks the property
                    // or has the wrong type, which also poisons the stream.
                    var ordinal=metadata.GetProperty("ordinal").GetInt32();
                    if(ordinal<0) throw new InvalidDataException("Invalid field ordinal.");
                }
                else
                {
                    var collection=RequiredValueString(metadata,"collection");
                    var valueKind=RequiredValueString(metadata,"valueKind");
                    if(!ModelCollections.TryGetValue(collection,out var expectedKind)||expectedKind!=valueKind) throw new InvalidDataException("Unsupported project collection.");
                    var propertyOrdinal=metadata.GetProperty("propertyOrdinal").GetInt32();
                    if(propertyOrdinal<0||metadata.GetProperty("startOrdinal").GetInt32()<0) throw new InvalidDataException("Invalid collection ordinal.");
                    // The result is discarded; the call only checks that firstChunk exists and is
                    // a boolean.
                    metadata.GetProperty("firstChunk").GetBoolean();
                }
                // The buffer file gets a random name inside the project directory, confirmed by
                // Contained. CreateNew refuses an existing file, and DeleteOnClose removes the
                // file when the stream is disposed.
                string path=AutomaticZoningService.Contained(projectDirectory,Path.Combine(projectDirectory,".project-value-"+Guid.NewGuid().ToString("N")+".json"));var stream=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,64*1024,FileOptions.DeleteOnClose|FileOptions.Asynchronous);pendingValue=new(path,kind,metadata.Clone(),stream);
                await stream.FlushAsync(cancellationToken);
                return new{ready=true,chunkCharacters=MaximumValueChunkBytes,chunkBytes=MaximumValueChunkBytes};
            }
            catch{valueStreamFailed=true;CleanupPendingValue();throw;}
            finally{valueStreamGate.Release();}
        }
        /// <summary>
        /// Each chunk must carry the next sequence number. It is limited first by character count
        /// and then by UTF-8 bytes. For example, 1,048,576 ASCII characters pass, but 600,000
        /// two-byte characters (1.2 MB) fail the second check.
        /// </summary>
        internal async Task<object> AppendValueChunkAsync(int sequence,string text,string sha256,CancellationToken cancellationToken = default)
        {
            await valueStreamGate.WaitAsync(cancellationToken);
            try
            {
                PendingProjectValue value=pendingValue??throw new InvalidOperationException("No project value stream is active.");
                if(completed||valueStreamFailed||sequence!=value.Sequence) throw new InvalidDataException("Project value chunks must arrive exactly once in sequence.");
                if(text.Length==0||text.Length>MaximumValueChunkBytes) throw new InvalidDataException("Invalid project value chunk size.");
                byte[] bytes=ValueUtf8.GetBytes(text);
                if(bytes.Length>MaximumValueChunkBytes) throw new InvalidDataException("Project value chunk exceeds the UTF-8 limit.");
                // The lowercase hex SHA-256 of the encoded bytes is compared case-insensitively
                // with the sender's hash, then returned so the sender can confirm it.
                string actual=Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                if(!string.Equals(actual,sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Project value chunk hash mismatch.");
                // The containment check is repeated before each write to the buffer file.
                AutomaticZoningService.Contained(projectDirectory,value.Path);
                await value.Stream.WriteAsync(bytes,cancellationToken);
                checked{value.Bytes+=bytes.Length;}
                value.Sequence++;
                return new{ok=true,sequence,nextSequence=value.Sequence,bytes=bytes.Length,totalBytes=value.Bytes,sha256=actual};
            }
            catch{valueStreamFailed=true;CleanupPendingValue();throw;}
            finally{valueStreamGate.Release();}
        }
        /// <summary>
        /// The chunks count must equal the number of chunks appended, and totalBytes their summed
        /// size. An empty stream with zero chunks is rejected.
        /// </summary>
        internal async Task<BrasaRixProjectWriteProgress> CompleteValueAsync(int chunks,long totalBytes,CancellationToken cancellationToken = default)
        {
            await valueStreamGate.WaitAsync(cancellationToken);
            try
            {
                PendingProjectValue value=pendingValue??throw new InvalidOperationException("No project value stream is active.");
                if(completed||valueStreamFailed||chunks!=value.Sequence||totalBytes!=value.Bytes||chunks==0) throw new InvalidDataException("Project value stream is incomplete.");
                AutomaticZoningService.Contained(projectDirectory,value.Path);
                // The buffer is flushed and rewound so the whole file parses as one JSON document.
                await value.Stream.FlushAsync(cancellationToken);
                value.Stream.Position=0;
                using JsonDocument document=await JsonDocument.ParseAsync(value.Stream,cancellationToken:cancellationToken);
                // The metadata saved at BeginValueAsync decides which write method receives the
                // parsed value.
                JsonElement metadata=value.Metadata;
                BrasaRixProjectWriteProgress result;
                if(value.Kind=="field")
                {
                    var name=RequiredValueString(metadata,"name");
                    await WriteFieldAsync(name,metadata.GetProperty("ordinal").GetInt32(),document.RootElement,cancellationToken);
                    // Writing a field does not change writtenEntities, so the progress report
                    // repeats the current count.
                    result=new BrasaRixProjectWriteProgress("writing","Writing "+name,writtenEntities,totalEntities,clock.Elapsed.TotalSeconds);
                }
                else result=await WriteCollectionChunkAsync(RequiredValueString(metadata,"collection"),RequiredValueString(metadata,"valueKind"),metadata.GetProperty("propertyOrdinal").GetInt32(),metadata.GetProperty("startOrdinal").GetInt32(),document.RootElement,metadata.GetProperty("firstChunk").GetBoolean(),cancellationToken);
                // On success the buffer is released, which deletes the file and lets the next
                // BeginValueAsync start.
                CleanupPendingValue();
                return result;
            }
            catch{valueStreamFailed=true;CleanupPendingValue();throw;}
            finally{valueStreamGate.Release();}
        }
        /// <summary>
        /// The field is cleared before the stream is disposed, so repeated calls do nothing.
        /// </summary>
        private void CleanupPendingValue()
        {
            PendingProjectValue value=pendingValue;
            if(value==null) return;
            pendingValue=null;
            value.Stream.Dispose();
        }
        private static string RequiredValueString(JsonElement metadata,string name)
        {
            // A property that is missing, not a string, or empty is rejected.
            if(!metadata.TryGetProperty(name,out var value)||value.ValueKind!=JsonValueKind.String||string.IsNullOrEmpty(value.GetString())) throw new InvalidDataException("Project value "+name+" is required.");
            return value.GetString();
        }
    }
}

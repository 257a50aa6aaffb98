/*
 * Keeps a local vault in a hidden folder under the given folder and moves native project versions
 * in and out of it. The vault holds a control database, content-addressed blocks, one manifest
 * database per checkpoint, partial block files and assembled versions. The control database holds
 * the binding config, checkpoint rows, per-account delivery targets and partial-block progress.
 * Outgoing, Prepare splits the bound source project into blocks and publishes a ready checkpoint,
 * which ManifestPage and ReadBlock then serve. Incoming, BeginIncoming, AppendManifest,
 * SealInventory, Needed, BeginBlock, WriteBlock and Assemble move a checkpoint from inventory to
 * receiving to received, and Adopt then binds it. Initialize must run first, because Binding
 * throws until a config row exists.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>Explicit native SQLite peer vault. The folder argument is never scanned wholesale.</summary>
internal sealed partial class NativePeerStore : IDisposable
{
    /// <summary>
    /// Single-permit gate used by Serial. UpdateSource, the publish step of Prepare and the state
    /// updates in Assemble run their callbacks one at a time through it.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1, 1);
    /// <summary>
    /// Maps a block hash to the length and last-write ticks it had when its content was last hashed
    /// or written here, so HasBlock can skip rehashing. The whole map is cleared once it holds more
    /// than 1024 entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Length, long Ticks)> verified = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by "checkpoint:hash". It holds the session that may write that block and the next
    /// offset it must send. BeginBlock sets an entry, WriteBlock checks and advances it, and a
    /// finished or failed block removes it. The map lives only in memory, so after a restart a
    /// writer must call BeginBlock again, which resumes from the durable offset.
    /// </summary>
    private readonly Dictionary<string, (string Session, long Offset)> writers = new(StringComparer.Ordinal);
    /// <summary>
    /// Lock file opened with FileShare.None and held until Dispose, which keeps other openings of
    /// the same store from sharing it while this instance lives.
    /// </summary>
    private readonly FileStream ownership;
    internal readonly string Folder, Root;
    private readonly string control;
    internal string ControlPath => control;
    /// <summary>
    /// The steps run in a fixed order: resolve the folder, refuse a non-empty peer directory that
    /// has no marker, write a marker if one is missing, check the marker, take the lock, then
    /// create the control schema. For example, a .brasarix-peer directory holding one stray file
    /// and no ownership.json throws, while an empty one gets a fresh marker.
    /// </summary>
    internal NativePeerStore(string folder)
    {
        // The SQLite provider must be initialised before the first SqliteConnection below is
        // opened.
        SQLitePCL.Batteries_V2.Init();
        Folder = NativePeerContract.Root(folder); Directory.CreateDirectory(Folder);
        Root = Path.Combine(Folder, ".brasarix-peer");
        NativePeerContract.NoLinks(Root);
        var marker = Path.Combine(Root, "ownership.json");
        // Refuses to take over a directory that already has contents but was never marked by this
        // store. A missing or empty directory is accepted.
        if (Directory.Exists(Root) && !File.Exists(marker) && Directory.EnumerateFileSystemEntries(Root).Any()) throw new InvalidDataException("The native peer directory has no ownership marker");
        Directory.CreateDirectory(Root); if (!File.Exists(marker)) NativePeerContract.Atomic(marker, JsonSerializer.SerializeToUtf8Bytes(new { format = "brasarix.native-peer-store.v1", id = Guid.NewGuid().ToString("D") }), true);
        // The marker's format string must match exactly. Its id is passed through
        // NativePeerContract.Id, and the result is discarded.
        using (var doc = JsonDocument.Parse(File.ReadAllBytes(marker))) { if (doc.RootElement.GetProperty("format").GetString()!="brasarix.native-peer-store.v1") throw new InvalidDataException("Unknown native peer store"); NativePeerContract.Id(doc.RootElement.GetProperty("id").GetString()); }
        ownership=new FileStream(Path.Combine(Root,".store.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        control=Path.Combine(Root,"control.sqlite");
        // config allows only the row with id 1, which holds the JSON binding. checkpoints records
        // a direction ('in' or 'out') and a state for each checkpoint. targets records a delivery
        // state per checkpoint and account. partials records how many bytes of an incoming block
        // are known to be flushed to disk.
        using var db=Open(control);Execute(db,"PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS config (id INTEGER PRIMARY KEY CHECK(id=1),value TEXT NOT NULL);CREATE TABLE IF NOT EXISTS checkpoints(id TEXT PRIMARY KEY,direction TEXT NOT NULL,header TEXT NOT NULL,state TEXT NOT NULL,sender TEXT,created TEXT NOT NULL);CREATE TABLE IF NOT EXISTS targets(checkpoint TEXT NOT NULL,account TEXT NOT NULL,state TEXT NOT NULL,PRIMARY KEY(checkpoint,account));CREATE TABLE IF NOT EXISTS partials(checkpoint TEXT NOT NULL,hash TEXT NOT NULL,bytes INTEGER NOT NULL,durable INTEGER NOT NULL,PRIMARY KEY(checkpoint,hash));");
    }
    public void Dispose() { ownership.Dispose(); operations.Dispose(); }
    /// <summary>
    /// Each file goes through NoLinks before it is opened. readOnly takes precedence over create.
    /// Pooling is off, so disposing the connection closes the file. A lock is waited on for up to
    /// 10 s, and FULL synchronous mode is set only on writable connections.
    /// </summary>
    internal static SqliteConnection Open(string file, bool readOnly = false, bool create = true)
    {
        NativePeerContract.NoLinks(file);
        var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=file,Pooling=false,Mode=readOnly ? SqliteOpenMode.ReadOnly : create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,DefaultTimeout=10}.ToString());
        connection.Open();Execute(connection,"PRAGMA busy_timeout=10000; PRAGMA cache_size=-2048; PRAGMA trusted_schema=OFF;"+(readOnly?"":"PRAGMA synchronous=FULL;"));return connection;
    }
    /// <summary>
    /// Parameters are named by position: the first value binds to $0, the second to $1, and so on.
    /// A null value is bound as DBNull.
    /// </summary>
    internal static SqliteCommand Command(SqliteConnection db,string sql,params object?[] values) { var c=db.CreateCommand();c.CommandText=sql;for(int i=0;i<values.Length;i++)c.Parameters.AddWithValue("$"+i,values[i]??DBNull.Value);return c; }
    internal static void Execute(SqliteConnection db,string sql,params object?[] values) { using var c=Command(db,sql,values);c.ExecuteNonQuery(); }
    internal static object? Scalar(SqliteConnection db,string sql,params object?[] values) { using var c=Command(db,sql,values);return c.ExecuteScalar(); }
    /// <summary>
    /// Runs the action while holding the single permit and releases the permit even when the action
    /// throws.
    /// </summary>
    internal T Serial<T>(Func<T> action) { operations.Wait(); try { return action(); } finally { operations.Release(); } }
    internal NativePeerBinding Binding()
    {
        // Throws when no config row exists yet. Opening with readOnly true ignores create.
        using var db=Open(control,true,true);var raw=Scalar(db,"SELECT value FROM config WHERE id=1") as string ?? throw new InvalidDataException("Initialize this native peer copy first");
        return JsonSerializer.Deserialize<NativePeerBinding>(raw,NativePeerContract.Json)!;
    }
    private void SaveBinding(SqliteConnection db,NativePeerBinding binding)
        => Execute(db,"INSERT INTO config VALUES(1,$0) ON CONFLICT(id) DO UPDATE SET value=excluded.value",JsonSerializer.Serialize(binding,NativePeerContract.Json));
    internal void UpdateSource(NativePeerBinding binding) => Serial(()=>{using var db=Open(control,false,true);SaveBinding(db,binding);return true;});
    /// <summary>
    /// Repeated calls are idempotent. An existing binding is returned unchanged when the project id
    /// matches and the key is either null or equal. A different project, or a different explicit
    /// key, throws. Only the first call generates and stores a binding.
    /// </summary>
    internal NativePeerBinding Initialize(string projectId,string? key,string? sourcePath,string? nativeId)
    {
        projectId=NativePeerContract.Id(projectId);using var db=Open(control,false,true);var raw=Scalar(db,"SELECT value FROM config WHERE id=1") as string;
        if(raw!=null){var existing=JsonSerializer.Deserialize<NativePeerBinding>(raw,NativePeerContract.Json)!;if(existing.ProjectId!=projectId||(key!=null&&existing.Key!=key))throw new InvalidDataException("This folder belongs to another native peer project");return existing;}
        // A missing key becomes 32 random bytes in Base64. A supplied key must decode to exactly
        // 32 bytes, so a 24-byte key, which is 32 Base64 characters, is rejected.
        key??=Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));if(Convert.FromBase64String(key).Length!=32)throw new InvalidDataException("Invalid native pairing key");
        // When a source path is given, the identity comes from its project.sqlite, and it must
        // equal any nativeId the caller passed.
        if(sourcePath!=null){sourcePath=NativePeerContract.Root(sourcePath);var identity=Inspect(Path.Combine(sourcePath,"project.sqlite"));if(nativeId!=null&&nativeId!=identity.Id)throw new InvalidDataException("Native project identity changed");nativeId=identity.Id;}
        NativePeerBinding result=new("brasarix.native-peer.v1",projectId,key,nativeId,null,sourcePath,null);SaveBinding(db,result);return result;
    }
    /// <summary>
    /// The key may be replaced only while no source path is bound. Once a source is bound, only the
    /// same key is accepted. A null nativeProjectId keeps the stored one.
    /// </summary>
    internal object BootstrapKey(string key,string? nativeProjectId)
    {
        if(Convert.FromBase64String(key).Length!=32)throw new InvalidDataException("Invalid project key.");
        var binding=Binding();if(binding.SourcePath!=null&&binding.Key!=key)throw new InvalidDataException("An existing working copy cannot silently change its key.");
        using var db=Open(control,false,true);SaveBinding(db,binding with{Key=key,NativeProjectId=nativeProjectId??binding.NativeProjectId});return new{ok=true};
    }
    internal NativePeerBinding BindAccount(string account)
    {
        // Switching to a different account is refused while any target row anywhere is still
        // pending. Binding for the first time, or binding the same account again, always passes.
        account=NativePeerContract.Id(account);var binding=Binding();using var db=Open(control,false,true);
        if(binding.AccountId!=null&&binding.AccountId!=account&&Convert.ToInt64(Scalar(db,"SELECT count(*) FROM targets WHERE state='pending'")!)>0)throw new InvalidDataException("Deliver pending native versions before changing account");
        var updated=binding with{AccountId=account};SaveBinding(db,updated);return updated;
    }
    /// <summary>
    /// Reads the singleton row of project_state. schema_version must be 2 or 3, and an empty table
    /// throws as well. Returns the id, name and revision.
    /// </summary>
    internal static (string Id,string Name,long Revision) Inspect(string database)
    {
        if(!File.Exists(database))throw new FileNotFoundException("A native project.sqlite is required");
        using var db=Open(database,true,true);using var c=Command(db,"SELECT project_id,name,revision,schema_version FROM project_state WHERE singleton=1");using var r=c.ExecuteReader();
        if(!r.Read()||r.GetInt32(3) is <2 or >3)throw new InvalidDataException("Unsupported native project identity");return(r.GetString(0),r.GetString(1),r.GetInt64(2));
    }
    /// <summary>
    /// Checkpoint directories are checkpoints/&lt;id&gt; under Root, resolved through
    /// NativePeerContract.Under.
    /// </summary>
    private string Checkpoint(string id)=>NativePeerContract.Under(Root,"checkpoints/"+NativePeerContract.Id(id));
    private string Inventory(string id)=>Path.Combine(Checkpoint(id),"manifest.sqlite");
    /// <summary>
    /// Blocks are fanned out by the first two characters of their hash. For example, hash "ab12…"
    /// is stored at blocks/ab/ab12….
    /// </summary>
    private string Block(string hash)=>NativePeerContract.Under(Root,"blocks/"+NativePeerContract.Hash(hash)[..2]+"/"+hash);
    /// <summary>
    /// An incoming block under construction lives at partials/&lt;checkpoint&gt;/&lt;hash&gt;.part
    /// until it is moved into blocks.
    /// </summary>
    private string Partial(string id,string hash)=>NativePeerContract.Under(Root,"partials/"+NativePeerContract.Id(id)+"/"+NativePeerContract.Hash(hash)+".part");
    /// <summary>
    /// records holds each canonical manifest record by position. paths is keyed by the upper-cased
    /// path, so two paths that differ only in case collide. files is numbered from 0. A row in
    /// blocks shares its position with the record that created it.
    /// </summary>
    private static void CreateInventory(SqliteConnection db)=>Execute(db,"CREATE TABLE IF NOT EXISTS records(position INTEGER PRIMARY KEY,json TEXT NOT NULL);CREATE TABLE IF NOT EXISTS paths(path TEXT NOT NULL,key TEXT PRIMARY KEY,kind TEXT NOT NULL);CREATE TABLE IF NOT EXISTS files(idx INTEGER PRIMARY KEY,path TEXT NOT NULL,bytes INTEGER NOT NULL);CREATE TABLE IF NOT EXISTS blocks(position INTEGER PRIMARY KEY,file INTEGER NOT NULL,offset INTEGER NOT NULL,hash TEXT NOT NULL,bytes INTEGER NOT NULL);CREATE INDEX IF NOT EXISTS blocks_hash ON blocks(hash); CREATE INDEX IF NOT EXISTS blocks_file ON blocks(file,offset);");
    internal NativePeerHeader Header(string id,string? direction=null)
    {
        // A missing checkpoint and a direction mismatch raise the same error.
        using var db=Open(control,true,true);using var c=Command(db,"SELECT header,direction FROM checkpoints WHERE id=$0",NativePeerContract.Id(id));using var r=c.ExecuteReader();
        if(!r.Read()||(direction!=null&&r.GetString(1)!=direction))throw new InvalidDataException("Native version is unavailable");return JsonSerializer.Deserialize<NativePeerHeader>(r.GetString(0),NativePeerContract.Json)!;
    }
    /// <summary>
    /// Returns "missing" when no row exists. The other states written here are inventory, receiving
    /// and received for incoming checkpoints, and ready for outgoing ones.
    /// </summary>
    internal string State(string id) { using var db=Open(control,true,true);return Scalar(db,"SELECT state FROM checkpoints WHERE id=$0",NativePeerContract.Id(id)) as string ?? "missing"; }
    internal object[] Versions()
    {
        // Lists at most the 256 newest checkpoints of either direction. A received version also
        // reports its assembled project path.
        using var db=Open(control,true,true);using var c=Command(db,"SELECT header,state,direction FROM checkpoints ORDER BY created DESC LIMIT 256");using var r=c.ExecuteReader();var rows=new List<object>();while(r.Read()){var h=JsonSerializer.Deserialize<NativePeerHeader>(r.GetString(0),NativePeerContract.Json)!;rows.Add(new{header=h,state=r.GetString(1),direction=r.GetString(2),opensAutomatically=r.GetString(1)=="received"?VersionPath(h.Id):null});}return rows.ToArray();
    }
    internal NativePeerHeader[] Offers(string account,bool latest)
    {
        account=NativePeerContract.Id(account);using var db=Open(control,true,true);
        // Collects ready outgoing checkpoints that are pending for this account, oldest first,
        // with at most 256 of them.
        using var c=Command(db,"SELECT c.header FROM checkpoints c LEFT JOIN targets t ON t.checkpoint=c.id AND t.account=$0 WHERE c.direction='out' AND c.state='ready' AND t.state='pending' ORDER BY c.created LIMIT 256",account);using var r=c.ExecuteReader();var values=new List<NativePeerHeader>();while(r.Read())values.Add(JsonSerializer.Deserialize<NativePeerHeader>(r.GetString(0),NativePeerContract.Json)!);r.Close();
        // With latest set, the newest ready outgoing checkpoint is appended when it is not already
        // in the list, whatever its target state is for this account.
        if(latest){var raw=Scalar(db,"SELECT header FROM checkpoints WHERE direction='out' AND state='ready' ORDER BY created DESC LIMIT 1") as string;if(raw!=null){var h=JsonSerializer.Deserialize<NativePeerHeader>(raw,NativePeerContract.Json)!;if(!values.Any(x=>x.Id==h.Id))values.Add(h);}}return values.ToArray();
    }
    /// <summary>
    /// Header confirms that an outgoing checkpoint exists. INSERT OR IGNORE leaves an existing
    /// row's state as it is, so targeting an account that already stored the checkpoint does not
    /// make it pending again.
    /// </summary>
    internal void Target(string id,string account){Header(id,"out");using var db=Open(control,false,true);Execute(db,"INSERT OR IGNORE INTO targets VALUES($0,$1,'pending')",id,NativePeerContract.Id(account));}
    /// <summary>
    /// The receipt digest must equal the checkpoint's manifest hash. Only an existing target row
    /// changes, so an account that was never targeted stays absent.
    /// </summary>
    internal void Acknowledge(string id,string account,string digest){if(Header(id,"out").ManifestHash!=digest)throw new InvalidDataException("Invalid native receipt");using var db=Open(control,false,true);Execute(db,"UPDATE targets SET state='stored' WHERE checkpoint=$0 AND account=$1",id,NativePeerContract.Id(account));}
    private bool HasBlock(string hash,int bytes,bool quarantine=true)
    {
        // Fast path: a cached entry is trusted only when the file's current length and write time
        // both match it and the length equals the expected size.
        var path=Block(hash);if(!File.Exists(path))return false;var info=new FileInfo(path);if(verified.TryGetValue(hash,out var known)&&known.Length==info.Length&&known.Ticks==info.LastWriteTimeUtc.Ticks&&info.Length==bytes)return true;
        // Otherwise the file is hashed in full. A size and hash match refreshes the cache and
        // returns true.
        using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))if(stream.Length==bytes&&Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()==hash){if(verified.Count>1024)verified.Clear();verified[hash]=(info.Length,info.LastWriteTimeUtc.Ticks);return true;}
        // A damaged block either throws (quarantine false) or is moved to
        // quarantine/<hash>.<guid>. In the second case false is returned so that callers fetch it
        // again. For example, a block truncated to 100 bytes when 1048576 are expected is moved
        // aside.
        if(!quarantine)throw new InvalidDataException("A local native block is damaged");var quarantined=NativePeerContract.Under(Root,"quarantine/"+hash+"."+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(Path.GetDirectoryName(quarantined)!);File.Move(path,quarantined);verified.TryRemove(hash,out _);return false;
    }
    private void PutBlock(ReadOnlySpan<byte> bytes)
    {
        // Content addressing removes duplicates: a block already stored and verified is not
        // written again.
        var hash=NativePeerContract.Digest(bytes);if(HasBlock(hash,bytes.Length))return;var path=Block(hash);NativePeerContract.Space(path,bytes.Length);
        // An IOException is swallowed only when a valid copy with the same hash is present after
        // all. HasBlock with quarantine off throws if that copy is damaged.
        try{NativePeerContract.Atomic(path,bytes,false);}catch(IOException) when(HasBlock(hash,bytes.Length,false)){}
        verified[hash]=(bytes.Length,File.GetLastWriteTimeUtc(path).Ticks);
    }
    internal object ManifestPage(string id,long cursor,int limit=64)
    {
        // limit is clamped to the range 1 to 64.
        Header(id,"out");NativePeerContract.Size(cursor);limit=Math.Clamp(limit,1,64);
        using var db=Open(Inventory(id),true,true);using var c=Command(db,"SELECT position,json FROM records WHERE position >= $0 ORDER BY position LIMIT $1",cursor,limit);using var r=c.ExecuteReader();
        // A page stops before the record that would push its UTF-8 total past 16384 bytes, but it
        // always includes at least one record. For example, with 300-byte records the 55th would
        // reach 16500, so the page holds 54 and nextCursor becomes cursor+54. An empty read leaves
        // the cursor unchanged.
        var rows=new List<JsonElement>();int bytes=0;while(r.Read()){var text=r.GetString(1);if(rows.Count>0&&bytes+Encoding.UTF8.GetByteCount(text)>16384)break;using var document=JsonDocument.Parse(text);rows.Add(document.RootElement.Clone());bytes+=Encoding.UTF8.GetByteCount(text);cursor=r.GetInt64(0)+1;}
        // done is true once the cursor reaches the header's record count.
        return new{records=rows,nextCursor=cursor,done=cursor==Header(id).RecordCount};
    }
    internal object BeginIncoming(NativePeerHeader header,string sender)
    {
        // The header must pass validation against the bound project, and its native identity must
        // match any identity already bound.
        var binding=Binding();NativePeerContract.ValidateHeader(header,binding.ProjectId);sender=NativePeerContract.Id(sender);
        if(binding.NativeProjectId!=null&&binding.NativeProjectId!=header.NativeProjectId)throw new InvalidDataException("The native project identity does not match this pairing");
        // An id that was already seen is accepted only when the stored header JSON, the sender and
        // the 'in' direction are identical. This makes retries of BeginIncoming harmless.
        using var db=Open(control,false,true);using(var c=Command(db,"SELECT header,sender,direction,state FROM checkpoints WHERE id=$0",header.Id)){using var r=c.ExecuteReader();if(r.Read()&&(r.GetString(0)!=JsonSerializer.Serialize(header,NativePeerContract.Json)||r.GetString(1)!=sender||r.GetString(2)!="in"))throw new InvalidDataException("A native checkpoint identifier was reused");}
        Directory.CreateDirectory(Checkpoint(header.Id));using var inventory=Open(Inventory(header.Id),false,true);CreateInventory(inventory);
        // INSERT OR IGNORE keeps the state of a repeated call. The returned recordCount tells the
        // sender which cursor to resume from.
        Execute(db,"INSERT OR IGNORE INTO checkpoints VALUES($0,'in',$1,'inventory',$2,$3)",header.Id,JsonSerializer.Serialize(header,NativePeerContract.Json),sender,header.CreatedAt);
        return new{state=State(header.Id),recordCount=Convert.ToInt64(Scalar(inventory,"SELECT count(*) FROM records")!)};
    }
    internal object AppendManifest(string id,long cursor,JsonElement records)
    {
        // A page holds between 1 and 64 entries, and its raw text is at most 24576 bytes.
        var header=Header(id,"in");if(records.ValueKind!=JsonValueKind.Array||records.GetArrayLength() is < 1 or > 64||Encoding.UTF8.GetByteCount(records.GetRawText())>24576)throw new InvalidDataException("Invalid native inventory page");
        // The whole page runs in one immediate transaction, so any rejected entry rolls back every
        // row the page added.
        using var db=Open(Inventory(id),false,true);using var transaction=new Transaction(db);
        // cursor may point back into records already stored, for a retry, but never past the end.
        // The page may not run beyond the header's record count.
        long count=Convert.ToInt64(Scalar(db,"SELECT count(*) FROM records")!);if(cursor>count||cursor<0||cursor+records.GetArrayLength()>header.RecordCount)throw new InvalidDataException("Native inventory cursor mismatch");
        foreach(var entry in records.EnumerateArray())
        {
            var bytes=NativePeerContract.CanonicalRecord(entry);var text=Encoding.UTF8.GetString(bytes);
            // A replayed entry must produce exactly the canonical text already stored at that
            // position. Otherwise the retry is rejected.
            if(cursor<count){if(!Equals(Scalar(db,"SELECT json FROM records WHERE position=$0",cursor),text))throw new InvalidDataException("Native inventory retry changed");cursor++;continue;}
            // Once the checkpoint is sealed, only exact replays are accepted.
            if(State(id)!="inventory")throw new InvalidDataException("The native inventory is already sealed");
            string kind=entry.GetProperty("kind").GetString()!;
            // A parent must already be a directory. For "a/b/c.txt" the lookup is for the key
            // "A/B". A top-level path has no parent to check.
            if(kind is "file" or "directory"){var path=entry.GetProperty("path").GetString()!;var parent=path.Contains('/') ? path[..path.LastIndexOf('/')] : null;if(parent!=null&&!Equals(Scalar(db,"SELECT kind FROM paths WHERE key=$0",parent.ToUpperInvariant()),"directory"))throw new InvalidDataException("Native inventory parent is missing or is a file");
                // A second path that differs only in case breaks the primary key, and the page
                // rolls back.
                Execute(db,"INSERT INTO paths VALUES($0,$1,$2)",path,path.ToUpperInvariant(),kind);
                // File numbers must run 0, 1, 2… in order. Before a new file starts, the previous
                // file's block sizes must add up to its declared length.
                if(kind=="file"){long file=entry.GetProperty("file").GetInt64();long expected=Convert.ToInt64(Scalar(db,"SELECT count(*) FROM files")!);if(file!=expected)throw new InvalidDataException("Native file sequence mismatch");if(expected>0 && !Equals(Scalar(db,"SELECT bytes FROM files WHERE idx=$0",expected-1),Scalar(db,"SELECT COALESCE(sum(bytes),0) FROM blocks WHERE file=$0",expected-1)))throw new InvalidDataException("The preceding native file is incomplete");Execute(db,"INSERT INTO files VALUES($0,$1,$2)",file,path,entry.GetProperty("bytes").GetInt64());}
            }else
            {
                long file=entry.GetProperty("file").GetInt64(),offset=entry.GetProperty("offset").GetInt64();int chunk=entry.GetProperty("bytes").GetInt32();
                // A block must belong to the newest file and start where that file's blocks end so
                // far. Its size is min(1 MiB, remaining bytes). For example, a 2,500,000-byte file
                // takes blocks of 1048576 at offset 0, 1048576 at offset 1048576 and 402848 at
                // offset 2097152.
                if(file!=Convert.ToInt64(Scalar(db,"SELECT COALESCE(max(idx),-1) FROM files")!)||offset!=Convert.ToInt64(Scalar(db,"SELECT COALESCE(sum(bytes),0) FROM blocks WHERE file=$0",file)!)||chunk!=Math.Min(1048576L,Convert.ToInt64(Scalar(db,"SELECT bytes FROM files WHERE idx=$0",file)!)-offset))throw new InvalidDataException("Native block sequence mismatch");
                // The block row reuses the record position as its key.
                Execute(db,"INSERT INTO blocks VALUES($0,$1,$2,$3,$4)",cursor,file,offset,entry.GetProperty("hash").GetString(),chunk);
            }
            Execute(db,"INSERT INTO records VALUES($0,$1)",cursor,text);cursor++;count++;
        }
        transaction.Commit();return new{nextCursor=cursor};
    }
    internal object SealInventory(string id)
    {
        var header=Header(id,"in");using var db=Open(Inventory(id),true,true);
        // Before sealing, the record count, file count and total bytes must match the header.
        // Every file must be fully covered by its blocks, and exactly one file may be named
        // project.sqlite at the root. No hash may appear with two different sizes.
        if(Convert.ToInt64(Scalar(db,"SELECT count(*) FROM records")!)!=header.RecordCount||Convert.ToInt64(Scalar(db,"SELECT count(*) FROM files")!)!=header.FileCount||Convert.ToInt64(Scalar(db,"SELECT COALESCE(sum(bytes),0) FROM files")!)!=header.TotalBytes||Convert.ToInt64(Scalar(db,"SELECT count(*) FROM files f WHERE f.bytes <> (SELECT COALESCE(sum(bytes),0) FROM blocks b WHERE b.file=f.idx)")!)!=0||Convert.ToInt64(Scalar(db,"SELECT count(*) FROM files WHERE path='project.sqlite'")!)!=1||Convert.ToInt64(Scalar(db,"SELECT count(*) FROM (SELECT hash FROM blocks GROUP BY hash HAVING min(bytes) <> max(bytes))")!)!=0)throw new InvalidDataException("Native inventory totals do not match the checkpoint");
        // The digest is recomputed over the stored canonical records in position order, the same
        // bytes Prepare hashed, and must equal the header's manifest hash.
        using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);using var c=Command(db,"SELECT json FROM records ORDER BY position");using var r=c.ExecuteReader();while(r.Read())NativePeerContract.AddRecord(hash,Encoding.UTF8.GetBytes(r.GetString(0)));if(Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()!=header.ManifestHash)throw new InvalidDataException("Native inventory digest mismatch");
        // The state moves only from inventory to receiving. Sealing a second time changes nothing
        // and still reports sealed.
        using var connection=Open(control);Execute(connection,"UPDATE checkpoints SET state='receiving' WHERE id=$0 AND state='inventory'",id);return new{@sealed=true};
    }
    internal object Needed(string id,string after="")
    {
        Header(id,"in");if(State(id)!="receiving")throw new InvalidDataException("Seal the native inventory before requesting blocks");
        // Scans distinct hashes above `after`, in order, 64 per page.
        using var db=Open(Inventory(id),true,true);using var c=Command(db,"SELECT hash,max(bytes) FROM blocks WHERE hash > $0 GROUP BY hash ORDER BY hash LIMIT 64",after);using var r=c.ExecuteReader();
        // Only blocks that are missing or damaged locally are returned, and damaged ones are
        // quarantined by HasBlock. nextHash is the last hash scanned, even if that block was
        // present, so the next call continues after it.
        var values=new List<object>();int count=0;string last=after;while(r.Read()){count++;last=r.GetString(0);int bytes=r.GetInt32(1);if(!HasBlock(last,bytes))values.Add(new{hash=last,bytes});}
        // A page with fewer than 64 scanned hashes is the last one.
        return new{blocks=values,nextHash=last,done=count<64};
    }
    private int ExpectedBlock(string id,string hash,string direction)
    {
        Header(id,direction);NativePeerContract.Hash(hash);using var db=Open(Inventory(id),true,true);
        // The expected size comes from any row with the hash. SealInventory has checked that all
        // such rows agree for incoming checkpoints. The checked cast throws on a size that does
        // not fit an int.
        return Scalar(db,"SELECT bytes FROM blocks WHERE hash=$0 LIMIT 1",hash) is long bytes?checked((int)bytes):throw new InvalidDataException("The block is not in this native checkpoint");
    }
    internal object ReadBlock(string id,string hash,int offset,int count)
    {
        // A read covers 1 to 24576 bytes and must lie inside the block. The stored block is
        // verified with quarantine off, so a damaged block throws.
        int bytes=ExpectedBlock(id,hash,"out");if(offset<0||count<1||count>24576||offset+count>bytes||!HasBlock(hash,bytes,false))throw new InvalidDataException("Invalid outgoing native block range");
        using var stream=new FileStream(Block(hash),FileMode.Open,FileAccess.Read,FileShare.Read);var buffer=new byte[count];stream.Position=offset;stream.ReadExactly(buffer);return new{bytes=Convert.ToBase64String(buffer)};
    }
    internal object BeginBlock(string id,string hash,string session)
    {
        int bytes=ExpectedBlock(id,hash,"in");session=NativePeerContract.Id(session);if(State(id)!="receiving")throw new InvalidDataException("The native checkpoint is not receiving blocks");
        // A block already stored and valid needs no transfer.
        if(HasBlock(hash,bytes,true))return new{nextOffset=bytes,finished=true};
        var partial=Partial(id,hash);Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        // Resumes from the flushed length recorded in partials. If the file is shorter than that
        // length, it restarts from 0. The file is truncated to the durable length, so bytes past
        // the last flush are dropped. For example, with 524288 durable bytes and a 600000-byte
        // file, writing resumes at 524288.
        using var db=Open(control);long durable=Convert.ToInt64(Scalar(db,"SELECT COALESCE((SELECT durable FROM partials WHERE checkpoint=$0 AND hash=$1),0)",id,hash)!);using(var stream=new FileStream(partial,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){if(stream.Length<durable)durable=0;stream.SetLength(durable);stream.Flush(true);}Execute(db,"INSERT INTO partials VALUES($0,$1,$2,$3) ON CONFLICT(checkpoint,hash) DO UPDATE SET durable=excluded.durable",id,hash,bytes,durable);
        // A partial file that is already complete is hashed again. On a mismatch it is reset to
        // zero length and its durable count is cleared.
        if(durable==bytes){using(var stream=File.OpenRead(partial)){if(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()!=hash){Execute(db,"UPDATE partials SET durable=0 WHERE checkpoint=$0 AND hash=$1",id,hash);using var reset=new FileStream(partial,FileMode.Open,FileAccess.Write,FileShare.None);reset.SetLength(0);reset.Flush(true);durable=0;}}
            // A complete partial that hashes correctly is promoted into the block store at once,
            // and its progress row is deleted.
            if(durable==bytes){var destination=Block(hash);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);File.Move(partial,destination,false);verified[hash]=(bytes,File.GetLastWriteTimeUtc(destination).Ticks);Execute(db,"DELETE FROM partials WHERE checkpoint=$0 AND hash=$1",id,hash);return new{nextOffset=durable,finished=true};}}
        // Registers this session as the only writer of the block, starting at the durable offset.
        writers[id+":"+hash]=(session,durable);return new{nextOffset=durable,finished=false};
    }
    internal object WriteBlock(string id,string hash,string session,int offset,string base64)
    {
        // Only the registered session may write, and only at the exact next offset. 32768 Base64
        // characters is exactly the encoding of the 24576-byte chunk limit.
        int bytes=ExpectedBlock(id,hash,"in");var key=id+":"+hash;if(!writers.TryGetValue(key,out var writer)||writer.Session!=session||writer.Offset!=offset||base64.Length>32768)throw new InvalidDataException("Native block writer or offset changed");
        byte[] data=Convert.FromBase64String(base64);if(data.Length<1||data.Length>24576||offset+data.Length>bytes)throw new InvalidDataException("Invalid native block chunk");
        var partial=Partial(id,hash);NativePeerContract.Space(partial,data.Length);using var db=Open(control);long durable=Convert.ToInt64(Scalar(db,"SELECT durable FROM partials WHERE checkpoint=$0 AND hash=$1",id,hash)!);int next=offset+data.Length;bool finished=next==bytes;
        // Data is flushed and the durable offset recorded at the last chunk, or once 262144 bytes
        // have been written since the last recorded flush. With 24576-byte chunks from offset 0,
        // the first flush comes after 11 chunks, at offset 270336.
        using(var stream=new FileStream(partial,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){stream.Position=offset;stream.Write(data);if(finished||next-durable>=262144){stream.Flush(true);durable=next;Execute(db,"UPDATE partials SET durable=$2 WHERE checkpoint=$0 AND hash=$1",id,hash,durable);}}
        writers[key]=(session,next);
        // A finished block whose hash does not match clears its durable count and its writer, so
        // the next BeginBlock starts over from zero.
        if(finished){using(var stream=File.OpenRead(partial))if(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()!=hash){Execute(db,"UPDATE partials SET durable=0 WHERE checkpoint=$0 AND hash=$1",id,hash);writers.Remove(key);throw new InvalidDataException("Native block digest mismatch; sender copy is still required");}
            // The partial file is moved into the block store unless a valid copy is already there.
            // Then the progress row and the writer entry are removed.
            var destination=Block(hash);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);if(!HasBlock(hash,bytes))File.Move(partial,destination,false);verified[hash]=(bytes,File.GetLastWriteTimeUtc(destination).Ticks);Execute(db,"DELETE FROM partials WHERE checkpoint=$0 AND hash=$1",id,hash);writers.Remove(key);}
        return new{nextOffset=next,durable,finished};
    }
    /// <summary>
    /// An assembled version lives at versions/&lt;id&gt;/project. The folder above it holds
    /// receipt.json.
    /// </summary>
    internal string VersionPath(string id) => NativePeerContract.Under(Root,"versions/"+NativePeerContract.Id(id)+"/project");
    internal object Adopt(string id)
    {
        // Only a fully received version can be adopted, and its project.sqlite must carry the
        // checkpoint's native identity.
        var header=Header(id,"in");if(State(id)!="received")throw new InvalidDataException("The native version is not complete");var path=VersionPath(id);var identity=Inspect(Path.Combine(path,"project.sqlite"));if(identity.Id!=header.NativeProjectId)throw new InvalidDataException("Native version identity mismatch");
        // The received version becomes the bound source. Its manifest hash becomes the HeadDigest
        // that Prepare writes into the next header.
        var binding=Binding();using var db=Open(control,false,true);SaveBinding(db,binding with{SourcePath=path,NativeProjectId=identity.Id,HeadDigest=header.ManifestHash});
        return new{sourcePath=path,nativeProjectId=identity.Id,name=identity.Name,revision=identity.Revision};
    }
    private sealed record Entry(string Relative,string Absolute,bool Directory,bool Database);
    /// <summary>
    /// BEGIN IMMEDIATE takes the write lock at the start. Dispose rolls back unless Commit ran, so
    /// any exception inside the using block undoes the work.
    /// </summary>
    private sealed class Transaction:IDisposable{private readonly SqliteConnection db;private bool committed;internal Transaction(SqliteConnection connection){db=connection;Execute(db,"BEGIN IMMEDIATE;");}internal void Commit(){Execute(db,"COMMIT;");committed=true;}public void Dispose(){if(!committed)Execute(db,"ROLLBACK;");}}
    /// <summary>
    /// A file counts as a database when its first 16 bytes match the SQLite header string, and a
    /// shorter file does not count. The share flags let it read files that others have open for
    /// writing or deletion.
    /// </summary>
    private static bool IsDatabase(string path){using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);Span<byte> header=stackalloc byte[16];return stream.Read(header)==16&&header.SequenceEqual("SQLite format 3\0"u8);}
    /// <summary>
    /// Skips any path whose segment is cache, .brasarix-peer or .git in any case, and the three
    /// pairing or shared JSON file names.
    /// </summary>
    private static bool Excluded(string relative)=>relative.Split('/').Any(part=>part.Equals("cache",StringComparison.OrdinalIgnoreCase)||part.Equals(".brasarix-peer",StringComparison.OrdinalIgnoreCase)||part.Equals(".git",StringComparison.OrdinalIgnoreCase))||Path.GetFileName(relative).Equals("brasarix-shared.json",StringComparison.OrdinalIgnoreCase)||Path.GetFileName(relative).Equals("brasarix-pairing.json",StringComparison.OrdinalIgnoreCase)||Path.GetFileName(relative).Equals("brasarix-native-pairing.json",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Walks the tree breadth-first. Relative paths use forward slashes and pass through
    /// NativePeerContract.Relative, and every entry passes through NoLinks.
    /// </summary>
    private static List<Entry> Enumerate(string root)
    {
        List<Entry> all=new();Queue<string> directories=new();directories.Enqueue(root);
        while(directories.Count>0)foreach(string path in Directory.EnumerateFileSystemEntries(directories.Dequeue()))
        {
            string relative=Path.GetRelativePath(root,path).Replace('\\','/');if(Excluded(relative))continue;NativePeerContract.Relative(relative);NativePeerContract.NoLinks(path);
            // -wal, -shm and -journal files sitting next to a database are skipped, because the
            // database is captured through its backup.
            if(new[]{"-wal","-shm","-journal"}.Any(suffix=>path.EndsWith(suffix,StringComparison.OrdinalIgnoreCase)&&File.Exists(path[..^suffix.Length])&&IsDatabase(path[..^suffix.Length])))continue;
            if(Directory.Exists(path)){all.Add(new Entry(relative,path,true,false));directories.Enqueue(path);}else all.Add(new Entry(relative,path,false,IsDatabase(path)));
        }
        var databases=(all.Where(e=>e.Database).Select(e=>e.Absolute).ToHashSet(StringComparer.OrdinalIgnoreCase));
        // Ordinal sorting puts each directory before its contents, because "a" sorts before
        // anything that starts with "a". AppendManifest on the receiving side needs that order.
        return all.Where(e=>e.Directory||!new[]{"-wal","-shm","-journal"}.Any(suffix=>e.Absolute.EndsWith(suffix,StringComparison.OrdinalIgnoreCase)&&databases.Contains(e.Absolute[..^suffix.Length]))).OrderBy(e=>e.Relative,StringComparer.Ordinal).ToList();
    }
    internal NativePeerHeader Prepare(string expectedNativeId,long expectedRevision,string[] recipients,Action<string,long,long>? progress=null)
    {
        // Requires a binding that has both a source path and an account.
        var binding=Binding();if(binding.SourcePath==null||binding.AccountId==null)throw new InvalidDataException("Bind a native project and account before preparing a version");
        foreach(string account in recipients)NativePeerContract.Id(account);var root=NativePeerContract.Root(binding.SourcePath);var entries=Enumerate(root);
        if(!entries.Any(entry=>entry.Relative=="project.sqlite"&&entry.Database))throw new InvalidDataException("The native project database is missing");
        // Block data is staged through a rented 1 MiB buffer that matches the block size.
        string id=Guid.NewGuid().ToString("D");string staging=Checkpoint(id);Directory.CreateDirectory(staging);var opened=new List<IDisposable>();var sources=new Dictionary<string,FileStream>(StringComparer.Ordinal);var snapshots=new Dictionary<string,SqliteConnection>(StringComparer.Ordinal);byte[] buffer=ArrayPool<byte>.Shared.Rent(1048576);
        try
        {
            progress?.Invoke("locking",0,entries.Count);
            // Each database gets a writable connection that holds a non-deferred transaction, so
            // other writers wait during the capture, plus a read-only connection used as the
            // backup source. Every other file stays open with read-only sharing until the end.
            foreach(var entry in entries.Where(entry=>!entry.Directory))if(entry.Database){var reader=Open(entry.Absolute,false,false);opened.Add(reader);opened.Add(reader.BeginTransaction(deferred:false));var backupSource=Open(entry.Absolute,true,true);opened.Add(backupSource);snapshots[entry.Relative]=backupSource;}else{var stream=new FileStream(entry.Absolute,FileMode.Open,FileAccess.Read,FileShare.Read,1,FileOptions.SequentialScan);opened.Add(stream);sources[entry.Relative]=stream;}
            // Checked after the locks are taken: the project must still have the id and revision
            // the caller expected, and the id already bound if there is one.
            var original=Inspect(Path.Combine(root,"project.sqlite"));if(original.Id!=expectedNativeId||original.Revision!=expectedRevision||(binding.NativeProjectId!=null&&original.Id!=binding.NativeProjectId))throw new InvalidDataException("The native project changed before preparing its shared version");
            using var inventory=Open(Inventory(id),false,true);CreateInventory(inventory);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long position=0,fileIndex=0,totalBytes=0;
            // Records are serialized and canonicalized. The digest is fed the same bytes that are
            // stored, which is what lets SealInventory on the receiver reproduce the hash. A block
            // row takes the current fileIndex.
            void Append(object record)
            {
                using var document=JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(record,NativePeerContract.Json));var bytes=NativePeerContract.CanonicalRecord(document.RootElement);NativePeerContract.AddRecord(hash,bytes);
                Execute(inventory,"INSERT INTO records VALUES($0,$1)",position,Encoding.UTF8.GetString(bytes));
                if(document.RootElement.GetProperty("kind").GetString()=="block")Execute(inventory,"INSERT INTO blocks VALUES($0,$1,$2,$3,$4)",position,fileIndex,document.RootElement.GetProperty("offset").GetInt64(),document.RootElement.GetProperty("hash").GetString(),document.RootElement.GetProperty("bytes").GetInt32());
                position++;
            }
            foreach(var entry in entries)
            {
                // Each directory record is committed in its own transaction.
                if(entry.Directory){using var transaction=new Transaction(inventory);Append(new{kind="directory",path=entry.Relative});transaction.Commit();continue;}
                FileStream? file=null;string? copied=null;
                try
                {
                    Stream input;
                    // Databases are copied with the backup API into capture.sqlite, after a
                    // free-space check for the database plus its WAL size. Switching the copy to
                    // DELETE journal mode leaves a single self-contained file to split.
                    if(entry.Database){progress?.Invoke("snapshot",totalBytes,0);copied=Path.Combine(staging,"capture.sqlite");NativePeerContract.Space(copied,checked(new FileInfo(entry.Absolute).Length+NativePeerFileInfo.LengthOrZero(new FileInfo(entry.Absolute+"-wal"))));using(var target=Open(copied,false,true)){snapshots[entry.Relative].BackupDatabase(target);}using(var prepared=Open(copied,false,true))Execute(prepared,"PRAGMA journal_mode=DELETE;");file=new FileStream(copied,FileMode.Open,FileAccess.Read,FileShare.Read);input=file;}
                    else{input=sources[entry.Relative];input.Position=0;}
                    // One transaction covers a file's row and all of its records. A 0-byte file
                    // gets no blocks. A 1048577-byte file gets blocks of 1048576 and 1 byte.
                    // totalBytes and each length pass through NativePeerContract.Size.
                    using var transaction=new Transaction(inventory);long length=input.Length;NativePeerContract.Size(length);totalBytes=checked(totalBytes+length);NativePeerContract.Size(totalBytes);Execute(inventory,"INSERT INTO files VALUES($0,$1,$2)",fileIndex,entry.Relative,length);Append(new{kind="file",path=entry.Relative,bytes=length,file=fileIndex});long offset=0;while(offset<length){int chunk=checked((int)Math.Min(1048576L,length-offset));input.ReadExactly(buffer,0,chunk);PutBlock(buffer.AsSpan(0,chunk));Append(new{kind="block",file=fileIndex,offset,bytes=chunk,hash=NativePeerContract.Digest(buffer.AsSpan(0,chunk))});offset+=chunk;progress?.Invoke("hashing",offset,length);}transaction.Commit();fileIndex++;
                }finally{file?.Dispose();if(copied!=null&&File.Exists(copied))File.Delete(copied);}
            }
            // The project must have the same names and kinds of entries after the capture as
            // before it, or the version is abandoned.
            if(!entries.Select(e=>(e.Relative,e.Directory)).SequenceEqual(Enumerate(root).Select(e=>(e.Relative,e.Directory))))throw new IOException("The project file inventory changed during snapshot preparation");
            var created=DateTimeOffset.UtcNow.ToString("O");
            var header=new NativePeerHeader("brasarix.native-checkpoint.v1",id,binding.ProjectId,original.Id,original.Name,original.Revision,Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(),totalBytes,position,fileIndex,binding.HeadDigest,created);
            NativePeerContract.ValidateHeader(header,binding.ProjectId);
            // Publishing runs under Serial and only if the account, source and head digest are
            // unchanged since the start. Targets are added for each distinct recipient other than
            // the own account. The binding's HeadDigest then advances to this checkpoint.
            Serial(delegate{var freshBinding=Binding();if(freshBinding.AccountId!=binding.AccountId||freshBinding.SourcePath!=binding.SourcePath||freshBinding.HeadDigest!=binding.HeadDigest)throw new InvalidDataException("The local peer binding changed while preparing its version");
                using var database=Open(control);using var publish=new Transaction(database);Execute(database,"INSERT INTO checkpoints VALUES($0,'out',$1,'ready',NULL,$2)",id,JsonSerializer.Serialize(header,NativePeerContract.Json),created);foreach(string account in recipients.Distinct())if(account!=binding.AccountId)Execute(database,"INSERT INTO targets VALUES($0,$1,'pending')",id,account);SaveBinding(database,freshBinding with{HeadDigest=header.ManifestHash,NativeProjectId=original.Id});publish.Commit();return true;});
            return header;
        }
        finally{ArrayPool<byte>.Shared.Return(buffer);for(int i=opened.Count-1;i>=0;i--)opened[i].Dispose();}
    }
    /// <summary>
    /// Rebuilds the project from stored blocks in a staging folder and moves it into place. Only a
    /// receiving checkpoint is assembled. A received one just returns its path.
    /// </summary>
    internal object Assemble(string id,Action<string,long,long>? progress=null)
    {
        var header=Header(id,"in");
        if(State(id)=="received")return new{header,versionPath=VersionPath(id)};if(State(id)!="receiving")throw new InvalidDataException("The native checkpoint is not ready for assembly");
        // This is versions/<id>, the folder that holds receipt.json and project.
        string? finalDirectory=Path.GetDirectoryName(VersionPath(id));
        // A folder already in place (moved but not yet marked) is accepted only when its receipt
        // digest and its database identity match the header. It is then marked received without
        // being rebuilt.
        if(Directory.Exists(finalDirectory)){using var receipt=JsonDocument.Parse(File.ReadAllBytes(Path.Combine(finalDirectory,"receipt.json")));if(receipt.RootElement.GetProperty("manifestHash").GetString()!=header.ManifestHash)throw new InvalidDataException("An existing native version has a different digest");var activeIdentity=Inspect(Path.Combine(VersionPath(id),"project.sqlite"));if(activeIdentity.Id!=header.NativeProjectId||activeIdentity.Revision!=header.Revision||activeIdentity.Name!=header.Name)throw new InvalidDataException("An existing native version has a different identity");RelocateModuleLinks(VersionPath(id));Serial(()=>{using var db=Open(control);Execute(db,"UPDATE checkpoints SET state='received' WHERE id=$0",id);return true;});return new{header,versionPath=VersionPath(id)};}
        // The build happens in a uniquely named sibling folder, so no partial output ever sits at
        // the final path.
        string staging=NativePeerContract.Under(Root,"versions/"+id+".building-"+Guid.NewGuid().ToString("N"));string project=Path.Combine(staging,"project");Directory.CreateDirectory(project);using var inventory=Open(Inventory(id),true,true);
        byte[] buffer=ArrayPool<byte>.Shared.Rent(1048576);
        try
        {
            // All directories are created first, in manifest order.
            using(var d=Command(inventory,"SELECT json FROM records WHERE json_extract(json,'$.kind')='directory' ORDER BY position"))using(var r=d.ExecuteReader())while(r.Read()){using var parsed=JsonDocument.Parse(r.GetString(0));Directory.CreateDirectory(NativePeerContract.Under(project,parsed.RootElement.GetProperty("path").GetString()!));}
            using(var fc=Command(inventory,"SELECT idx,path,bytes FROM files ORDER BY idx"))using(var fr=fc.ExecuteReader())while(fr.Read()){long idx=fr.GetInt64(0);string relative=fr.GetString(1);long length=fr.GetInt64(2);string output=NativePeerContract.Under(project,relative);Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                // Blocks are written in offset order, and each one is verified (with quarantine)
                // before it is copied. A missing block stops assembly.
                using var destination=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.SequentialScan);using var blocks=Command(inventory,"SELECT hash,bytes FROM blocks WHERE file=$0 ORDER BY offset",idx);using var br=blocks.ExecuteReader();long copied=0;while(br.Read()){string hash=br.GetString(0);int bytes=br.GetInt32(1);if(!HasBlock(hash,bytes))throw new InvalidDataException("A required native block is missing");NativePeerContract.Space(output,bytes);using var source=new FileStream(Block(hash),FileMode.Open,FileAccess.Read,FileShare.Read);source.ReadExactly(buffer,0,bytes);destination.Write(buffer,0,bytes);copied+=bytes;progress?.Invoke("assembling",copied,length);}
                // Each output file must reach exactly its declared length and is flushed to disk.
                if(copied!=length)throw new InvalidDataException("Native file size mismatch");destination.Flush(true);
            }
            void Integrity(string projectRoot)
            {
                // Each received database must pass quick_check, and project.sqlite must match the
                // header's id, revision and name.
                foreach(var candidate in Enumerate(projectRoot).Where(entry=>entry.Database)){progress?.Invoke("validating",0,header.FileCount);using var check=Open(candidate.Absolute,true,true);if(!Equals(Scalar(check,"PRAGMA quick_check(1)"),"ok"))throw new InvalidDataException("A received native database failed validation");}
                var identity=Inspect(Path.Combine(projectRoot,"project.sqlite"));if(identity.Id!=header.NativeProjectId||identity.Revision!=header.Revision||identity.Name!=header.Name)throw new InvalidDataException("Received native database identity mismatch");
                // If another run has already placed the folder, the staging copy is not moved. The
                // existing receipt digest must match instead.
                if(Directory.Exists(finalDirectory)){using var receipt=JsonDocument.Parse(File.ReadAllBytes(Path.Combine(finalDirectory,"receipt.json")));if(receipt.RootElement.GetProperty("manifestHash").GetString()!=header.ManifestHash)throw new InvalidDataException("An existing native version has a different digest");return;}
                // The receipt is written inside the staging folder before the single directory
                // move publishes the whole version.
                NativePeerContract.Atomic(Path.Combine(staging,"receipt.json"),JsonSerializer.SerializeToUtf8Bytes(new{manifestHash=header.ManifestHash,nativeProjectId=identity.Id}),true);Directory.Move(staging,finalDirectory!);
            }
            // Module links are rewritten to local paths before the checkpoint is marked received.
            Integrity(project);RelocateModuleLinks(VersionPath(id));Serial(()=>{using var db=Open(control);Execute(db,"UPDATE checkpoints SET state='received' WHERE id=$0",id);return true;});return new{header,versionPath=VersionPath(id)};
        }
        finally{ArrayPool<byte>.Shared.Return(buffer);if(NativePeerContract.Under(Root,"versions/"+Path.GetFileName(staging))==staging&&Directory.Exists(staging))Directory.Delete(staging,true);}        
    }
    /// <summary>
    /// Maps each project id to the path of the only project.sqlite in the tree that carries it. Ids
    /// found more than once are ignored.
    /// </summary>
    private static void RelocateModuleLinks(string project)
    {
        var ownersById=Enumerate(project).Where(e=>!e.Directory&&Path.GetFileName(e.Absolute)=="project.sqlite").Select(e=>(Id:Inspect(e.Absolute).Id,Path:e.Absolute)).GroupBy(e=>e.Id,StringComparer.Ordinal).Where(group=>group.Count()==1).ToDictionary(group=>group.Key,group=>group.Single().Path,StringComparer.Ordinal);
        foreach(var module in Enumerate(project).Where(e=>!e.Directory&&Path.GetFileName(e.Absolute)=="module.msmodule")){
            // A module file over 1 MiB throws.
            if(new FileInfo(module.Absolute).Length>1024*1024)throw new InvalidDataException("A module identity exceeds its native format bound");
            // Files that do not follow the linked-module contract, or have no links array, are
            // left untouched.
            if(JsonNode.Parse(File.ReadAllText(module.Absolute))is not JsonObject identity||identity["contractVersion"]?.GetValue<string>()!="brasarix.linked-module-project.v1"||identity["links"] is not JsonArray links)continue;
            // A link is repointed to the local project.sqlite when its id resolves to a single
            // owner and its identityFile differs.
            bool changed=false;foreach(var link in links.OfType<JsonObject>()){if(link["projectId"]?.GetValue<string>() is string id&&ownersById.TryGetValue(id,out string? owner)&&link["identityFile"]?.GetValue<string>()!=owner){link["identityFile"]=owner;changed=true;}}
            // Only changed modules are rewritten, atomically.
            if(changed)NativePeerContract.Atomic(module.Absolute,JsonSerializer.SerializeToUtf8Bytes(identity,NativePeerContract.Json),true);
        }
    }
}

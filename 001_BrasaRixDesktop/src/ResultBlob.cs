/*
 * Stores JSON results as a small JSON index plus a content-addressed gzip blob, and reads either
 * form back through a shared LRU cache. Write encodes a JsonElement into tagged binary, names the
 * blob after the SHA-256 of its compressed bytes, and then replaces the index that points at it.
 * Read accepts such an index, which it verifies, decompresses and decodes under a size limit, or
 * any other JSON file, which it returns as parsed. Both paths end in Retain, which bounds the
 * cache by a weighted byte budget.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class ResultBlob
{
    /// <summary>
    /// Bytes is the JSON size, and the budget charges three times this amount per entry.
    /// </summary>
    private sealed record Retained(string Key,JsonElement Value,long Bytes);
    /// <summary>
    /// Gate serializes every access to Cache, Recent and retainedBytes, which must change together.
    /// </summary>
    private static readonly object Gate=new();
    private static readonly Dictionary<string,LinkedListNode<Retained>> Cache=new();
    /// <summary>
    /// Ordered most recently used first, while Cache maps each key to its node so moves and
    /// removals need no search.
    /// </summary>
    private static readonly LinkedList<Retained> Recent=new();
    private static long retainedBytes;
    private const string Schema="brasarix.result-blob/1";
    private const long CacheBudget=512L*1024*1024;
    /// <summary>
    /// A hit still enforces the caller's limit, so a value cached under a larger limit is refused
    /// to a caller that allows less. A hit also moves the entry to the front.
    /// </summary>
    private static bool TryRetained(string key,long limit,out JsonElement value)
    {lock(Gate)if(Cache.TryGetValue(key,out var node)){if(node.Value.Bytes>limit)throw new InvalidDataException("Result exceeds the native read budget.");Recent.Remove(node);Recent.AddFirst(node);value=node.Value.Value;return true;}value=default;return false;}
    /// <summary>
    /// An entry heavier than the whole budget is returned without being cached, for example 171
    /// MiB, which weighs 513 MiB. A key that is already cached returns the existing value.
    /// Otherwise entries are evicted from the tail until the new weight fits.
    /// </summary>
    private static JsonElement Retain(string key,JsonElement value,long bytes)
    {if(bytes*3>CacheBudget)return value;lock(Gate){if(Cache.TryGetValue(key,out var existing))return existing.Value.Value;while(Recent.Last is{}last&&retainedBytes+bytes*3>CacheBudget){retainedBytes-=last.Value.Bytes*3;Cache.Remove(last.Value.Key);Recent.RemoveLast();}Cache.Add(key,Recent.AddFirst(new Retained(key,value,bytes)));retainedBytes+=bytes*3;return value;}}
    /// <summary>
    /// The 256 KiB check short-circuits, so large result files are never parsed here.
    /// </summary>
    internal static bool IsArchive(string path)=>new FileInfo(path).Length<256*1024&&JsonNode.Parse(File.ReadAllBytes(path))?["schema"]?.ToString()==Schema;
    internal static string? AssignmentId(string path)=>JsonNode.Parse(File.ReadAllBytes(path))?["assignmentRunId"]?.ToString();
    internal static void Write(string path,JsonElement value)
    {
        using var payload=new MemoryStream();
        // Gzip leaves payload open and is disposed before ToArray, which flushes its final block
        // after the writer and buffer have flushed into it.
        using(var gzip=new GZipStream(payload,CompressionLevel.Fastest,true))
        using(var buffered=new BufferedStream(gzip,1<<17))
        using(var writer=new BinaryWriter(buffered,Encoding.UTF8,true))
        {writer.Write(Encoding.ASCII.GetBytes("MSJSON01"));WriteValue(writer,value);}
        var bytes=payload.ToArray();
        var hash=Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // For result.json the blob becomes result.<hash>.bin in the same folder. Identical content
        // yields the same name, so an existing blob is reused.
        var file=Path.GetFileNameWithoutExtension(path)+"."+hash+".bin";
        var target=Path.Combine(Path.GetDirectoryName(path)!,file);
        if(!File.Exists(target))Atomic(target,bytes);
        var index=new JsonObject{["schema"]=Schema,["file"]=file,["sha256"]=hash,["bytes"]=bytes.Length};
        if(value.ValueKind==JsonValueKind.Object&&value.TryGetProperty("map",out var map)&&map.TryGetProperty("runId",out var run))index["assignmentRunId"]=run.GetString();
        // The index is written only after its blob exists.
        Atomic(path,JsonSerializer.SerializeToUtf8Bytes(index));
    }
    internal static JsonElement Read(string path,long limit=256L*1024*1024)
    {
        var info=new FileInfo(path);
        if(info.Length>limit)throw new InvalidDataException("Result exceeds the native read budget.");
        // Length and both timestamps are part of the key, so a replaced file misses the cache
        // instead of returning stale content.
        var key=path+"|"+info.Length+"|"+info.LastWriteTimeUtc.Ticks+"|"+info.CreationTimeUtc.Ticks;
        if(TryRetained(key,limit,out var hot))return hot;
        var rawBytes=File.ReadAllBytes(path);
        if(rawBytes.Length>limit)throw new InvalidDataException("Result exceeds the native read budget.");
        using var document=JsonDocument.Parse(rawBytes);var root=document.RootElement;
        // JSON without this schema is cached as it is. Clone is needed because document is
        // disposed on return.
        if(!root.TryGetProperty("schema",out var schema)||schema.GetString()!=Schema)return Retain(key,root.Clone(),rawBytes.Length);
        // A bare file name keeps the blob inside the index's own folder.
        var file=root.GetProperty("file").GetString()!;if(Path.GetFileName(file)!=file)throw new InvalidDataException("Invalid result blob location.");
        var expected=root.GetProperty("sha256").GetString()!;if(!file.EndsWith("."+expected+".bin",StringComparison.Ordinal))throw new InvalidDataException("Result blob index does not match its content identifier.");
        var assignment=Path.Combine(Path.GetDirectoryName(path)!,file);
        var blobInfo=new FileInfo(assignment);
        var blobKey=assignment+"|"+blobInfo.Length+"|"+blobInfo.LastWriteTimeUtc.Ticks+"|"+blobInfo.CreationTimeUtc.Ticks;
        if(TryRetained(blobKey,limit,out var hotBlob))return hotBlob;
        var bytes=File.ReadAllBytes(assignment);
        // The comparison ignores case because ToHexString returns uppercase while Write stores
        // lowercase.
        if(!Convert.ToHexString(SHA256.HashData(bytes)).Equals(expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Result blob checksum mismatch.");
        using var source=new MemoryStream(bytes,false);using var gzip=new GZipStream(source,CompressionMode.Decompress);using var data=new MemoryStream();
        // Decompressed bytes are capped at four times the limit, which is 1 GiB for the default
        // 256 MiB. checked makes an overflowing limit*4 throw.
        var buffer=new byte[1<<17];int count;while((count=gzip.Read(buffer))!=0){if(data.Length+count>checked(limit*4))throw new InvalidDataException("Result exceeds the native read budget.");data.Write(buffer,0,count);}
        data.Position=0;using var reader=new BinaryReader(data,Encoding.UTF8,true);if(Encoding.ASCII.GetString(reader.ReadBytes(8))!="MSJSON01")throw new InvalidDataException("Unsupported numerical result format.");
        using var json=new MemoryStream();using(var writer=new Utf8JsonWriter(json))ReadValue(reader,writer);
        if(json.Length>limit)throw new InvalidDataException("Result exceeds the native read budget.");
        // Bytes left after the root value mean the blob holds more than one value, so it is
        // rejected.
        if(data.Position!=data.Length)throw new InvalidDataException("Unexpected result blob content.");
        using var final=JsonDocument.Parse(json.GetBuffer().AsMemory(0,checked((int)json.Length)));return Retain(blobKey,final.RootElement.Clone(),json.Length);
    }
    /// <summary>
    /// Round-trips through text so the caller gets a mutable tree separate from the cached element.
    /// </summary>
    internal static JsonObject ReadObject(string path,long limit=256L*1024*1024)=>JsonNode.Parse(Read(path,limit).GetRawText())!.AsObject();
    /// <summary>
    /// Each value is a tag byte followed by its payload. For example, [true,5] encodes as 07, the
    /// count 02 00 00 00, 02, then 04 05.
    /// </summary>
    internal static void WriteValue(BinaryWriter writer,JsonElement value)
    {
        switch(value.ValueKind)
        {
            case JsonValueKind.Null:writer.Write((byte)0);break;
            case JsonValueKind.False:writer.Write((byte)1);break;
            case JsonValueKind.True:writer.Write((byte)2);break;
            case JsonValueKind.String:writer.Write((byte)3);writer.Write(value.GetString()!);break;
            case JsonValueKind.Number:
                // Values that fit a long use variable-length tag 4, larger unsigned values use
                // eight-byte tag 5, and all other numbers are stored as doubles.
                if(value.TryGetInt64(out var s)){writer.Write((byte)4);writer.Write7BitEncodedInt64(s);}
                else if(value.TryGetUInt64(out var u)){writer.Write((byte)5);writer.Write(u);}
                else{writer.Write((byte)6);writer.Write(value.GetDouble());}
                break;
            case JsonValueKind.Array:
                writer.Write((byte)7);writer.Write(value.GetArrayLength());
                foreach(var item in value.EnumerateArray())WriteValue(writer,item);
                break;
            case JsonValueKind.Object:
                writer.Write((byte)8);writer.Write(value.EnumerateObject().Count());
                foreach(var item in value.EnumerateObject()){writer.Write(item.Name);WriteValue(writer,item.Value);}
                break;
            default:throw new InvalidDataException("Unsupported result value.");
        }
    }
    /// <summary>
    /// Mirrors WriteValue tag for tag, writing straight into the Utf8JsonWriter. An unknown tag
    /// throws.
    /// </summary>
    internal static void ReadValue(BinaryReader reader,Utf8JsonWriter writer)
    {
        switch(reader.ReadByte())
        {
            case 0:writer.WriteNullValue();break;case 1:writer.WriteBooleanValue(false);break;case 2:writer.WriteBooleanValue(true);break;
            case 3:writer.WriteStringValue(reader.ReadString());break;case 4:writer.WriteNumberValue(reader.Read7BitEncodedInt64());break;
            case 5:writer.WriteNumberValue(reader.ReadUInt64());break;case 6:writer.WriteNumberValue(reader.ReadDouble());break;
            case 7:writer.WriteStartArray();var aCount=ReadCount(reader);for(int i=0;i<aCount;i++)ReadValue(reader,writer);writer.WriteEndArray();break;
            case 8:writer.WriteStartObject();var oCount=ReadCount(reader);for(int i=0;i<oCount;i++){writer.WritePropertyName(reader.ReadString());ReadValue(reader,writer);}writer.WriteEndObject();break;
            default:throw new InvalidDataException("Unsupported result value tag.");
        }
    }
    /// <summary>
    /// Every element takes at least one byte, so a count larger than the bytes left cannot be
    /// valid. Rejecting it stops corrupt data from driving a huge loop, and objects use the same
    /// check.
    /// </summary>
    private static int ReadCount(BinaryReader reader){var count=reader.ReadInt32();if(count<0||count>reader.BaseStream.Length-reader.BaseStream.Position)throw new InvalidDataException("Invalid result array length.");return count;}
    /// <summary>
    /// The move replaces path in one step, so a reader never sees a half-written target. finally
    /// removes the temporary file if the move did not happen.
    /// </summary>
    private static void Atomic(string path,byte[] bytes){var temporary=path+".writing-"+Guid.NewGuid().ToString("N");try{File.WriteAllBytes(temporary,bytes);File.Move(temporary,path,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
}

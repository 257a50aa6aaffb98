using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class NodeJsonPayload
{
  /// <summary>
  /// Soft limit per part file: 4&lt;&lt;20 = 4,194,304 bytes. It is checked before each row, so a
  /// part can exceed it by one row.
  /// </summary>
  private const int ChunkBytes=4<<20;

  internal static Task WriteAsync(string file,JsonObject input,CancellationToken token)
  {
    var direct=new JsonObject();
    var sources=new List<ArraySource>();
    foreach(var property in input)
    {
      // Any other key, or one of these keys whose value is not an object, is copied whole.
      if(property.Key is not("model" or "infrastructureNetwork" or "savedInfrastructureSupport") ||
        property.Value is not JsonObject root) direct[property.Key]=property.Value?.DeepClone();
      else
      {
        var clone=new JsonObject();
        direct[property.Key]=clone;
        foreach(var child in root)
        {
          // Empty arrays stay inline, because only non-empty arrays get part files.
          if(child.Value is not JsonArray arrayValue || arrayValue.Count==0) clone[child.Key]=child.Value?.DeepClone();
          else { clone[child.Key]=new JsonArray(); sources.Add(new ArraySource(property.Key,child.Key,arrayValue)); }
        }
      }
    }
    return WriteStreamedAsync(file,direct,sources,token);
  }

  internal static async Task WriteStreamedAsync(string file,JsonObject root,
    IEnumerable<ArraySource> sources,CancellationToken token)
  {
    // The caller's root must not already hold the manifest key, or the manifest would overwrite
    // it.
    if(root.ContainsKey("__brasaRixJsonChunks"))
      throw new InvalidDataException("Reserved Node payload field.");
    JsonArray arrays=new();
    string folder=file+".chunks";
    int arrayIndex=0;
    foreach(ArraySource source in sources)
    {
      // AsObject throws if the root entry exists but is not an object.
      JsonObject? target=root[source.Root]?.AsObject()
        ?? throw new InvalidDataException("Missing streamed payload root.");
      // Clears the field even when sources come straight from a caller, so rows appear only in
      // part files.
      target[source.Field]=new JsonArray();
      JsonArray parts=new();
      int total=0;
      using IEnumerator<JsonNode?> rows=source.Values.GetEnumerator();
      bool more=rows.MoveNext();
      int part=0;
      // An empty source writes no files but still gets a manifest entry with count 0 and no parts.
      while(more)
      {
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(folder);
        // For example, the second part of the first source is "array-0-1.json". CreateNew throws
        // if a file left by an earlier run exists.
        string path=Path.Combine(folder,$"array-{arrayIndex}-{part++}.json");
        int count=0;
        await using(FileStream stream=new(path,FileMode.CreateNew,FileAccess.Write,
          FileShare.Read,64<<10,true))
        await using(Utf8JsonWriter writer=new(stream))
        {
          writer.WriteStartArray();
          // Because of the count==0 check, each part holds at least one row, even when that row
          // alone exceeds ChunkBytes.
          while(more && (count==0 || writer.BytesCommitted+writer.BytesPending<ChunkBytes))
          {
            token.ThrowIfCancellationRequested();
            JsonNode? value=rows.Current;
            if(value is null) writer.WriteNullValue(); else value.WriteTo(writer);
            count++;
            more=rows.MoveNext();
          }
          writer.WriteEndArray();
          await writer.FlushAsync(token);
        }
        total+=count;
        using FileStream read=File.OpenRead(path);
        byte[] hash=await System.Security.Cryptography.SHA256.HashDataAsync(read,token);
        parts.Add(new JsonObject
        {
          ["file"]=Path.GetRelativePath(Path.GetDirectoryName(file)!,path).Replace('\\','/'),
          ["count"]=count,
          ["bytes"]=read.Length,
          ["sha256"]=Convert.ToHexStringLower(hash)
        });
      }
      arrays.Add(new JsonObject
      {
        ["path"]=new JsonArray(source.Root,source.Field),
        ["count"]=total,
        ["parts"]=parts
      });
      arrayIndex++;
    }
    // The manifest key is added only when at least one source was given.
    if(arrays.Count>0) root["__brasaRixJsonChunks"]=new JsonObject
    {
      ["schema"]="brasarix.node-json-chunks/1",
      ["arrays"]=arrays
    };
    await using FileStream output=new(file,FileMode.CreateNew,FileAccess.Write,
      FileShare.Read,64<<10,true);
    await JsonSerializer.SerializeAsync(output,root,cancellationToken:token);
  }

  internal sealed record ArraySource(string Root,string Field,
    IEnumerable<JsonNode?> Values);
}

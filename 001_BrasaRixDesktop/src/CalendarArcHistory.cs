/*
 * Caches reads from calendar result archives in two size-limited memory caches keyed by path plus
 * the storage file's length and timestamps, so a rewritten file produces a new key. ReadDay caches
 * whole decoded days. Read finds one arc by ordinal, taking it from the decoded day for ".bin"
 * paths and otherwise scanning JSON incrementally, and caches the result, including a null for a
 * missing arc. Entries expire after 15 minutes without access.
 */
using Microsoft.Extensions.Caching.Memory;
using BrasaRix.Calendar;
using System.IO;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class CalendarArcHistory
{
    /// <summary>
    /// Each sample entry is charged size 1, so at most 16,384 ordinal lookups are held.
    /// </summary>
    private static readonly MemoryCache Cache = new(new MemoryCacheOptions { SizeLimit = 16_384 });
    /// <summary>
    /// Day entries are charged an approximate byte size against this 64 MiB limit.
    /// </summary>
    private static readonly MemoryCache Days = new(new MemoryCacheOptions { SizeLimit = 64 * 1_048_576L });
    internal static CalendarResultArchive.Day ReadDay(string path)
    {
        var file = new FileInfo(CalendarResultArchive.StoragePath(path));
        var key = (path, file.Length, file.LastWriteTimeUtc, file.CreationTimeUtc);
        if (Days.TryGetValue(key, out CalendarResultArchive.Day? day) && day is not null) return day;
        day = CalendarResultArchive.ReadDay(path);
        // For example, a day with 100 arcs is charged 4096 + 100 × 80 = 12,096 units.
        _ = Days.Set(key, day, new MemoryCacheEntryOptions { Size = 4096 + day.Arcs.Length * 80L, SlidingExpiration = TimeSpan.FromMinutes(15) });
        return day;
    }

    internal static Sample? Read(string path, int ordinal)
    {
        var file = new FileInfo(CalendarResultArchive.StoragePath(path));
        var key = (path, file.Length, file.LastWriteTimeUtc, file.CreationTimeUtc, ordinal);
        // A cached null records that the ordinal was absent, and TryGetValue still returns true
        // for it, so the file is not scanned again.
        if (Cache.TryGetValue(key, out Sample? cached)) return cached;
        // The extension comparison is case-sensitive; any other extension takes the JSON path.
        if (Path.GetExtension(path) == ".bin")
        {
            CalendarArc? arc = ReadDay(path).Arcs.FirstOrDefault(arc => arc.Ordinal == ordinal);
            Sample? parsedBinary = arc is null ? null : new(arc.Flow, arc.TimeSeconds, arc.Closed);
            _ = Cache.Set(key, parsedBinary, new MemoryCacheEntryOptions { Size = 1, SlidingExpiration = TimeSpan.FromMinutes(15) });
            return parsedBinary;
        }
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan);
        Sample? parsed = Read(stream, ordinal);
        _ = Cache.Set(key, parsed, new MemoryCacheEntryOptions { Size = 1, SlidingExpiration = TimeSpan.FromMinutes(15) });
        return parsed;
    }

    /// <summary>
    /// Returns the first object in the top-level "arcs" array whose ordinal matches, or null if
    /// that array or the stream ends first or the match has no numeric flow.
    /// </summary>
    internal static Sample? Read(Stream stream, int ordinal)
    {
        byte[] buffer = new byte[64 * 1024];
        int valid = 0;
        var reader=new JsonReaderState();
        bool arcs=false;string?name=null;int foundOrdinal=-1;double?flow=null,time=null;bool closed=false;
        while(true)
        {
            // New bytes are appended after the unconsumed tail left by the previous pass; a
            // zero-byte read marks the final block.
            int read=stream.Read(buffer,valid,buffer.Length-valid);valid+=read;bool complete=read==0;
            var utf8=new Utf8JsonReader(new ReadOnlySpan<byte>(buffer,0,valid),complete,reader);
            while(utf8.Read())
            {
                // The name holds the most recent property name at any depth and is matched against
                // values at depth 3.
                if(utf8.TokenType==JsonTokenType.PropertyName)name=utf8.GetString();
                else if(!arcs){if(utf8.TokenType==JsonTokenType.StartArray&&utf8.CurrentDepth==1&&name=="arcs")arcs=true;continue;}
                if(utf8.TokenType==JsonTokenType.EndArray&&utf8.CurrentDepth==1)return null;
                // Per-arc fields reset at each arc object, so values from an earlier arc never
                // leak into the next.
                if(utf8.TokenType==JsonTokenType.StartObject&&utf8.CurrentDepth==2){foundOrdinal=-1;flow=null;time=null;closed=false;}
                if(utf8.CurrentDepth==3)
                {
                    if(name=="ordinal"&&utf8.TokenType==JsonTokenType.Number)foundOrdinal=utf8.GetInt32();
                    if(name=="flow"&&utf8.TokenType==JsonTokenType.Number)flow=utf8.GetDouble();
                    if(name=="timeSeconds"&&utf8.TokenType==JsonTokenType.Number)time=utf8.GetDouble();
                    if(name=="closed"&&(utf8.TokenType is JsonTokenType.True or JsonTokenType.False))closed=utf8.GetBoolean();
                }
                if(utf8.TokenType==JsonTokenType.EndObject&&utf8.CurrentDepth==2&&foundOrdinal==ordinal)
                    return flow is not {} value?null:new(value,time,closed);
            }
            // A token split across reads stays unconsumed, so its bytes move to the front and the
            // reader state is carried over to resume there.
            int consumed=(int)utf8.BytesConsumed;reader=utf8.CurrentState;valid-=consumed;buffer.AsSpan(consumed,valid).CopyTo(buffer);
            // If one token fills the whole buffer, it doubles, for example from 64 KiB to 128 KiB,
            // so the next read has room.
            if(complete)return null;if(valid==buffer.Length)Array.Resize(ref buffer,buffer.Length*2);
        }
    }
    internal sealed record Sample(double Flow,double?TimeSeconds,bool Closed);
}

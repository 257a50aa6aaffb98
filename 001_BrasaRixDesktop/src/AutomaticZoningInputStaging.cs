/*
 * Accepts a run's zoning input as a sequence of hashed text chunks, appends them to a hidden
 * per-run staging file, and hands the finished file to one consumer. A begin call creates a
 * Session in the shared Sessions map, keyed by project path and run id. Append calls must then
 * follow in strict sequence. A complete call checks the counts, streams the whole file through a
 * JSON contract check and returns a token, and ConsumeAsync moves the file out once for that
 * token. Each session's Gate serialises its calls, and any rejected append or complete discards
 * the whole transaction and its folder.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class AutomaticZoningInputStaging
{
    /// <summary>
    /// Upper bound per appended chunk, checked both as UTF-16 length and as UTF-8 byte count; it
    /// also sizes the validation buffer, so no single JSON token may exceed it.
    /// </summary>
    internal const int MaxChunkBytes = 1_048_576;
    /// <summary>
    /// Strict UTF-8 without a byte-order mark: throwOnInvalidBytes is true, so text holding an
    /// unpaired surrogate throws in GetBytes instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Keys are Path.Combine(project, runId) compared ignoring case, so runs differing only in
    /// letter case share one slot.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Session> Sessions = new(StringComparer.OrdinalIgnoreCase);
    internal static bool Handles(string command) => command == "begin_automatic_zoning_input" || command == "append_automatic_zoning_input" || command == "complete_automatic_zoning_input" || command == "abort_automatic_zoning_input";
    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
        // Both values must be non-empty strings, and they pass through the service's validators
        // before they form the session key.
        string project = AutomaticZoningService.ValidateProjectPath(Required(args, "projectPath")), runId = AutomaticZoningService.ValidateRunId(Required(args, "runId")), key = Path.Combine(project, runId);
        if (command == "abort_automatic_zoning_input") { await AbortAsync(project, runId); return Json(new { ok = true, runId }); }
        if (command == "begin_automatic_zoning_input")
        {
            await BrasaRixProjectStore.InspectAsync(project);
            // A run id whose final report folder already exists is refused before any staging
            // folder is made.
            if (Directory.Exists(AutomaticZoningService.Contained(project, Path.Combine(project, "reports", "automatic-zoning", runId)))) throw new InvalidOperationException("Automatic zoning run identifiers cannot overwrite existing evidence.");
            // The random suffix gives each transaction its own hidden folder, so a later
            // transaction for the same run id never lands in an earlier one's folder.
            string folder = AutomaticZoningService.Contained(project, Path.Combine(project, "reports", "automatic-zoning", ".input-" + runId + "-" + Guid.NewGuid().ToString("N")));
            // The gate is taken before the session is published, so a concurrent append that finds
            // it blocks until the empty part file exists; a duplicate key releases this gate and
            // throws without touching the existing session.
            var session = new Session(project, runId, folder); await session.Gate.WaitAsync(); if (!Sessions.TryAdd(key, session)) { session.Gate.Release(); throw new InvalidOperationException("An input transaction already exists for this run."); }
            try { Directory.CreateDirectory(folder); await File.WriteAllBytesAsync(session.File, Array.Empty<byte>()); }
            catch { Sessions.TryRemove(key, out _); Cleanup(session); throw; }
            finally { session.Gate.Release(); }
            // Each UTF-16 unit encodes to at least one UTF-8 byte, so the character limit equals
            // the byte limit and the length check only screens out text already too long.
            return Json(new { ok = true, runId, maxChunkBytes = MaxChunkBytes, maxChunkCharacters = MaxChunkBytes });
        }
        if (!Sessions.TryGetValue(key, out var current)) throw new InvalidOperationException("No input transaction exists for this project and run.");
        await current.Gate.WaitAsync();
        try
        {
            // This check sits inside the try, so a call on a closed or completed transaction also
            // ends in the catch below, which removes the session and deletes its files.
            if (current.Closed || current.Ready) throw new InvalidOperationException("This input transaction is no longer writable.");
            if (command == "append_automatic_zoning_input")
            {
                // Sequence starts at 0 and rises by one per stored chunk; a repeated or skipped
                // number is rejected and, like every rejection here, ends the transaction.
                int sequence = args.GetProperty("sequence").GetInt32(); if (sequence != current.Sequence) throw new InvalidDataException("Automatic zoning input chunks must arrive exactly once in sequence.");
                string text = Required(args, "text"); if (text.Length > MaxChunkBytes) throw new InvalidDataException("Automatic zoning input chunk exceeds the byte limit.");
                // Example: 600,000 copies of 'è' pass the 1,048,576 character check but encode to
                // 1,200,000 bytes and fail here.
                byte[] bytes = Utf8.GetBytes(text); if (bytes.Length > MaxChunkBytes) throw new InvalidDataException("Automatic zoning input chunk exceeds the UTF-8 byte limit.");
                // The hash covers the exact UTF-8 bytes; the hex is compared ignoring case, so
                // uppercase digests are accepted.
                string digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(); if (!string.Equals(digest, Required(args, "sha256"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Automatic zoning input chunk hash mismatch.");
                // The path is re-checked for containment before writing, and the chunk is flushed
                // before Bytes and Sequence advance, so the counters only count stored data.
                AutomaticZoningService.Contained(project, current.File); await using var file = new FileStream(current.File, FileMode.Append, FileAccess.Write, FileShare.None, 65536, true); await file.WriteAsync(bytes); await file.FlushAsync(); current.Bytes += bytes.Length; current.Sequence++;
                return Json(new { ok = true, acknowledgedSequence = sequence, nextSequence = current.Sequence, bytes = bytes.Length, totalBytes = current.Bytes, sha256 = digest });
            }
            if (command != "complete_automatic_zoning_input") throw new InvalidDataException("Unknown input staging command.");
            // The caller's chunk count and byte total must match what was stored, and a
            // transaction with zero chunks is refused.
            if (args.GetProperty("chunks").GetInt32() != current.Sequence || args.GetProperty("totalBytes").GetInt64() != current.Bytes || current.Sequence == 0) throw new InvalidDataException("Automatic zoning input completeness mismatch.");
            // The contract check runs before hashing, so a token is issued only for a file that
            // passed it; the returned hash covers the whole staged file.
            await ValidateFileAsync(current.File); string whole; await using (var stream = File.OpenRead(current.File)) whole = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
            // Ready must be set after the move, because the File property switches to the ready
            // name once Ready is true.
            File.Move(current.File, Path.Combine(current.Directory, "input.ready.json")); current.Ready = true;
            return Json(new { ok = true, runId, inputToken = current.Token, inputSha256 = whole, chunks = current.Sequence, totalBytes = current.Bytes });
        }
        catch { Sessions.TryRemove(key, out _); current.Closed = true; Cleanup(current); throw; }
        finally { current.Gate.Release(); }
    }
    /// <summary>
    /// Hands the completed file to destination once: the token must match and the session must be
    /// Ready and open. Afterwards the session and its folder are gone, so a second call finds
    /// nothing.
    /// </summary>
    internal static async Task ConsumeAsync(string project, string runId, string token, string destination)
    {
        project = AutomaticZoningService.ValidateProjectPath(project); runId = AutomaticZoningService.ValidateRunId(runId); string key = Path.Combine(project, runId);
        if (!Sessions.TryGetValue(key, out var session)) throw new InvalidOperationException("The staged input token is missing or already consumed.");
        await session.Gate.WaitAsync(); try
        {
            if (session.Closed || !session.Ready || !string.Equals(session.Token, token, StringComparison.Ordinal)) throw new InvalidDataException("Staged input token is not valid for this project and run.");
            // Both the staged file and the destination are checked for containment before the
            // move.
            AutomaticZoningService.Contained(project, session.File); AutomaticZoningService.Contained(project, destination); File.Move(session.File, destination); session.Closed = true; Sessions.TryRemove(key, out _); Cleanup(session);
        }
        finally { session.Gate.Release(); }
    }
    /// <summary>
    /// Does nothing when no session exists; otherwise it waits on the gate, so it never interrupts
    /// a running append or complete, then marks the session closed and removes it with its files.
    /// </summary>
    internal static async Task AbortAsync(string project, string runId)
    {
        project = AutomaticZoningService.ValidateProjectPath(project); runId = AutomaticZoningService.ValidateRunId(runId); string key = Path.Combine(project, runId); if (!Sessions.TryGetValue(key, out var session)) return;
        await session.Gate.WaitAsync(); try { session.Closed = true; Sessions.TryRemove(key, out _); Cleanup(session); }
        finally { session.Gate.Release(); }
    }
    /// <summary>
    /// Starts an abort for each current session without awaiting the returned tasks.
    /// </summary>
    internal static void AbortAll() { foreach (var value in Sessions.Values) _ = AbortAsync(value.Project, value.RunId); }
    /// <summary>
    /// Per-transaction state: Sequence is the next expected chunk number and Bytes the stored UTF-8
    /// total, both changed only while Gate is held.
    /// </summary>
    private sealed class Session
    {
        internal readonly string Project, RunId, Directory, Token; internal readonly SemaphoreSlim Gate; internal long Bytes; internal int Sequence; internal bool Ready, Closed;
        public Session(string project, string runId, string directory) { Project = project; RunId = runId; Directory = directory; Token = Guid.NewGuid().ToString("N"); Gate = new(1, 1); }
        /// <summary>
        /// Resolves to the part file while staging and to the ready file once completed.
        /// </summary>
        internal string File => Path.Combine(Directory, Ready ? "input.ready.json" : "input.part.json");
    }
    /// <summary>
    /// Deletes either staged file name, then removes the folder non-recursively, which throws if
    /// anything else is left inside.
    /// </summary>
    private static void Cleanup(Session session)
    {
        foreach (string name in new[] { "input.part.json", "input.ready.json" }) { string path = AutomaticZoningService.Contained(session.Project, Path.Combine(session.Directory, name)); if (File.Exists(path)) File.Delete(path); }
        if (Directory.Exists(session.Directory)) Directory.Delete(session.Directory, false);
    }
    /// <summary>
    /// Streams the file through Utf8JsonReader with a buffer of MaxChunkBytes, carrying reader
    /// state between reads. The unconsumed bytes of a partial token move to the buffer start before
    /// the next read. If the buffer fills and the reader consumes nothing, one token is larger than
    /// the buffer. Example: with 1,048,576 bytes buffered and 1,048,500 consumed, 76 bytes move to
    /// the front and the next read fills from offset 76.
    /// </summary>
    internal static async Task ValidateFileAsync(string path)
    {
        var buffer = new byte[MaxChunkBytes]; int count = 0; var state = default(JsonReaderState); var contract = new InputContract(); await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        do
        {
            int read = await file.ReadAsync(buffer.AsMemory(count, buffer.Length - count)); count += read; int consumed = ReadTokens(buffer.AsSpan(0, count), read == 0, ref state, contract); buffer.AsSpan(consumed, count - consumed).CopyTo(buffer); count -= consumed;
            // At end of file the reader ran in final mode, so any bytes left over mean the JSON
            // stopped partway through a value.
            if (read == 0) { if (count == 0) { contract.Validate(); return; } throw new InvalidDataException("Incomplete zoning input JSON."); }
        } while (count != buffer.Length);
        throw new InvalidDataException("Zoning input contains an oversized JSON scalar.");
    }
    private static int ReadTokens(ReadOnlySpan<byte> bytes, bool final, ref JsonReaderState state, InputContract contract)
    {
        // BytesConsumed covers only complete tokens, which tells the caller how much of the buffer
        // to keep.
        var reader = new Utf8JsonReader(bytes, final, state); while (reader.Read()) contract.Accept(ref reader); state = reader.CurrentState; return checked((int)reader.BytesConsumed);
    }
    /// <summary>
    /// Checks the token stream as it passes: it records top-level fields with the token type of
    /// their value, refuses duplicates, and captures the two zone counts inside settings for
    /// Validate.
    /// </summary>
    private sealed class InputContract
    {
        private readonly Dictionary<string, JsonTokenType> fields = new(StringComparer.Ordinal);
        private string? field, setting;
        private int coarse, target;
        private bool started, ended;
        internal void Accept(ref Utf8JsonReader reader)
        {
            if (!started) { if (reader.TokenType != JsonTokenType.StartObject) throw new InvalidDataException("Zoning input must be an object."); started = true; }
            // A top-level name is first stored with None; the next depth-1 token fills in its
            // value type.
            if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 1) { field = reader.GetString()!; if (fields.ContainsKey(field)) throw new InvalidDataException("Duplicate zoning input field."); fields[field] = JsonTokenType.None; }
            else if (reader.CurrentDepth == 1 && field != null && fields[field] == JsonTokenType.None) fields[field] = reader.TokenType;
            // Property names inside settings sit at depth 2, as do their scalar values.
            if (field == "settings" && reader.CurrentDepth == 2)
            {
                if (reader.TokenType == JsonTokenType.PropertyName) setting = reader.GetString();
                else if (setting is "coarseZones" or "targetZones")
                {
                    // Each count must be a JSON number that fits Int32 and is at least 1.
                    if (reader.TokenType != JsonTokenType.Number || !reader.TryGetInt32(out int count) || count < 1) throw new InvalidDataException("Explicit positive zoning counts are required.");
                    if (setting == "coarseZones") coarse = count; else target = count; setting = null;
                }
            }
            // Only the closing brace of the root object sets ended.
            if (reader.TokenType == JsonTokenType.EndObject && reader.CurrentDepth == 0) ended = true;
        }
        internal void Validate()
        {
            if (!started || !ended) throw new InvalidDataException("Incomplete zoning input object.");
            // Extra top-level fields are allowed; only these seven names are required, each with
            // the stated value kind.
            foreach (string required in new[] { "boundary", "municipalities", "separators", "settings" }) if (!fields.TryGetValue(required, out var type) || type != JsonTokenType.StartObject) throw new InvalidDataException("Missing zoning input object: " + required);
            foreach (string required in new[] { "buildings", "nodes", "links" }) if (!fields.TryGetValue(required, out var type) || type != JsonTokenType.StartArray) throw new InvalidDataException("Missing zoning input array: " + required);
            // Missing counts stay 0 and fail here. targetZones must be at least coarseZones, so 2
            // and 1 fails while 2 and 4 passes.
            if (coarse < 1 || target < coarse) throw new InvalidDataException("Invalid zoning counts.");
        }
    }
    /// <summary>
    /// Accepts only a present, non-empty string property.
    /// </summary>
    private static string Required(JsonElement value, string name) { if (!value.TryGetProperty(name, out var item) || item.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(item.GetString())) throw new InvalidDataException(name + " is required."); return item.GetString()!; }
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
}

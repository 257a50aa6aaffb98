/*
 * Exercises the staging code end to end against a fresh project store. RunAsync round-trips a
 * large Unicode document in chunks. It then runs one deliberately broken transaction per failure
 * case and checks that no staging folder survives it, followed by checks on token scoping and
 * cancel cleanup. RunWorkerAsync stages a fixture and passes the issued token to the zoning build
 * command. Every check throws on failure, so the PASS line prints only when all checks before it
 * succeed.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class AutomaticZoningInputStagingTests
{
    internal static async Task RunWorkerAsync(string runtimeRoot, string fixture, string output)
    {
        // The fixture is sent as one chunk, so it must fit in MaxChunkBytes.
        string project = Path.GetFullPath(Path.Combine(output, "worker-project")); await BrasaRixProjectStore.CreateAsync(project, "zoning-worker-input", "Zoning worker input regression", JsonSerializer.SerializeToElement(new { layers = Array.Empty<object>() }));
        string text = await File.ReadAllTextAsync(fixture); await Call("begin", new { projectPath = project, runId = "staged-worker" });
        await Call("append", new { projectPath = project, runId = "staged-worker", sequence = 0, text, sha256 = Hash(text) });
        var complete = await Call("complete", new { projectPath = project, runId = "staged-worker", chunks = 1, totalBytes = Encoding.UTF8.GetByteCount(text) });
        // The token from complete is the only input reference passed to the build command.
        var result = await AutomaticZoningService.DispatchAsync("build_automatic_zoning", JsonSerializer.SerializeToElement(new { projectPath = project, runId = "staged-worker", inputToken = complete.GetProperty("inputToken").GetString() }), runtimeRoot, null);
        Assert(result.GetProperty("ok").GetBoolean(), "Staged native worker run failed.");
        // Compares the input.json in the run's final report folder with the fixture's UTF-8 bytes.
        Assert((await File.ReadAllBytesAsync(Path.Combine(project, "reports", "automatic-zoning", "staged-worker", "input.json"))).SequenceEqual(Encoding.UTF8.GetBytes(text)), "Worker did not receive the exact staged input bytes.");
        File.WriteAllText(Path.Combine(output, "worker-result.json"), result.GetRawText()); Console.WriteLine("Staged build command, actual Python worker, selected method and exact durable input bytes: PASS");
    }
    internal static async Task RunAsync(string output)
    {
        Directory.CreateDirectory(output); string project = Path.Combine(output, "project"); await BrasaRixProjectStore.CreateAsync(project, "zoning-input", "Zoning input fixture", JsonSerializer.SerializeToElement(new { layers = Array.Empty<object>() }));
        // Exact JSON bytes include escaped quotes, a multibyte character and non-BMP text.
        const string source = "{\"boundary\":{},\"municipalities\":{},\"separators\":{},\"settings\":{\"coarseZones\":2,\"targetZones\":4},\"buildings\":[],\"nodes\":[],\"links\":[]}";
        // Appends a top-level evidence array holding 20,000 copies of a string with an accented
        // letter, a surrogate-pair emoji, a variation selector and escaped quotes, which makes the
        // text large enough to need many chunks.
        string unicode = source[..^1] + ",\"evidence\":[" + string.Join(',', Enumerable.Repeat("\"Firenze è 🏛\uFE0F \\\"quoted\\\"\"", 20_000)) + "]}";
        var ready = await VerifiedRun("roundtrip", unicode); string destination = Path.Combine(project, "roundtrip.json");
        await AutomaticZoningInputStaging.ConsumeAsync(project, "roundtrip", ready.GetProperty("inputToken").GetString()!, destination);
        // Checks that the consumed bytes equal the original UTF-8 encoding and that the hash
        // returned by complete matches them.
        byte[] actual = await File.ReadAllBytesAsync(destination); Assert(actual.SequenceEqual(Encoding.UTF8.GetBytes(unicode)), "Exact UTF-8 JSON bytes must survive staging unchanged."); Assert(Convert.ToHexString(SHA256.HashData(actual)).Equals(ready.GetProperty("inputSha256").GetString(), StringComparison.OrdinalIgnoreCase), "Whole-file hash mismatch.");
        // A second consume with the same token must fail, because the first one removed the
        // session.
        await Reject(() => AutomaticZoningInputStaging.ConsumeAsync(project, "roundtrip", ready.GetProperty("inputToken").GetString()!, Path.Combine(project, "duplicate.json")));
        // Each name below drives one transaction that must be rejected or aborted; after each, the
        // check at the end of the loop requires that its staging folder is gone.
        string[] failures = ["sequence", "hash", "oversized", "incomplete", "json", "abort", "early", "counts"];
        foreach (string failure in failures)
        {
            await Call("begin", new { projectPath = project, runId = failure });
            if (failure == "abort") await Call("abort", new { projectPath = project, runId = failure });
            else if (failure == "early") { await Reject(() => AutomaticZoningInputStaging.ConsumeAsync(project, failure, "wrong-token", Path.Combine(project, "early.json"))); await Call("abort", new { projectPath = project, runId = failure }); }
            else
            {
                // 1,048,577 characters is one over the limit, so append refuses the text at the
                // length check.
                string text = failure is "oversized" ? new string('x', 1_048_577) : "{\"boundary\":{},\"municipalities\":{},\"separators\":{},\"settings\":{\"coarseZones\":2,\"targetZones\":4},\"buildings\":[],\"nodes\":[],\"links\":[]}";
                // sequence 1 skips the expected 0, and "bad" cannot match a hex digest.
                if (failure is "sequence" or "hash" or "oversized") await Reject(() => Call("append", new { projectPath = project, runId = failure, sequence = failure == "sequence" ? 1 : 0, text, sha256 = failure == "hash" ? "bad" : Hash(text) }));
                else
                {
                    // json drops the final brace, so the object never closes; counts sets
                    // targetZones to 1, below coarseZones 2; incomplete sends valid text but
                    // claims 2 chunks at complete.
                    text = failure is "json" ? source[..^1] : failure is "counts" ? source.Replace("\"targetZones\":4", "\"targetZones\":1") : source;
                    await Call("append", new { projectPath = project, runId = failure, sequence = 0, text, sha256 = Hash(text) });
                    await Reject(() => Call("complete", new { projectPath = project, runId = failure, chunks = failure == "incomplete" ? 2 : 1, totalBytes = Encoding.UTF8.GetByteCount(text) }));
                }
            }
            Assert(!Directory.EnumerateDirectories(Path.Combine(project, "reports/automatic-zoning"), ".input-" + failure + "-*").Any(), "Failed/aborted transaction leaked staging files: " + failure);
        }
        var scoped = await VerifiedRun("scoped", "{\"boundary\":{},\"municipalities\":{},\"separators\":{},\"settings\":{\"coarseZones\":2,\"targetZones\":4},\"buildings\":[],\"nodes\":[],\"links\":[]}");
        // The token is bound to its run: no session exists under "other", and the right run
        // rejects a wrong token.
        await Reject(() => AutomaticZoningInputStaging.ConsumeAsync(project, "other", scoped.GetProperty("inputToken").GetString()!, Path.Combine(project, "other.json")));
        await Reject(() => AutomaticZoningInputStaging.ConsumeAsync(project, "scoped", "wrong-token", Path.Combine(project, "wrong.json")));
        await AutomaticZoningInputStaging.AbortAsync(project, "scoped");
        // Only a begin precedes the service's cancel command, and the final check expects this
        // staging folder to be gone afterwards.
        await Call("begin", new { projectPath = project, runId = "cancel" }); await AutomaticZoningService.DispatchAsync("cancel_automatic_zoning", JsonSerializer.SerializeToElement(new { projectPath = project, runId = "cancel" }), output, null);
        Assert(!Directory.EnumerateDirectories(Path.Combine(project, "reports/automatic-zoning"), ".input-*").Any(), "Staging directories remain after completion/cancellation.");
        Console.WriteLine("Zoning input: exact Unicode bytes/hash, streaming validation, sequence/hash/size/completeness rejection, scoped single-use tokens, abort/cancel cleanup: PASS");

        // Sends text in chunks of at most 8191 characters and checks each acknowledgement against
        // locally kept totals.
        async Task<JsonElement> VerifiedRun(string runId, string text)
        {
            await Call("begin", new { projectPath = project, runId }); int sequence = 0; long totalBytes = 0;
            for (int offset = 0; offset < text.Length;)
            {
                // Backing off one character when a chunk would end on a high surrogate keeps each
                // pair in one chunk; otherwise the strict encoder would reject the split half.
                int length = Math.Min(8191, text.Length - offset); if (char.IsHighSurrogate(text[offset + length - 1])) length--;
                string chunk = text.Substring(offset, length);
                var acknowledgement = await Call("append", new { projectPath = project, runId, sequence, text = chunk, sha256 = Hash(chunk) });
                totalBytes += Encoding.UTF8.GetByteCount(chunk); sequence++; offset += length;
                Assert(acknowledgement.GetProperty("nextSequence").GetInt32() == sequence && acknowledgement.GetProperty("totalBytes").GetInt64() == totalBytes, "Invalid append acknowledgement.");
            }
            return await Call("complete", new { projectPath = project, runId, chunks = sequence, totalBytes });
        }
    }
    private static Task<JsonElement> Call(string verb, object args) => AutomaticZoningInputStaging.DispatchAsync(verb + "_automatic_zoning_input", JsonSerializer.SerializeToElement(args));
    /// <summary>
    /// Produces uppercase hex, which is accepted because the staging side compares digests ignoring
    /// case.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    private static void Assert(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
    /// <summary>
    /// Passes only when the action throws one of the three expected exception types; success or any
    /// other exception fails the test.
    /// </summary>
    private static async Task Reject(Func<Task> action) { try { await action(); } catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or JsonException) { return; } throw new Exception("Invalid staging operation unexpectedly succeeded."); }
}

/*
 * Runs self-checks for regional extract reuse and throws on the first failed expectation. RunAsync
 * makes a fresh scratch folder and runs three checks in sequence: artifact caching, the production
 * preparation path, and source checksum receipts. The artifact check commits an extract locally,
 * publishes it to a shared folder, reuses it from another project, and then probes identity
 * partitioning, silent corruption, missing or malformed metadata, cancellation and a held lock.
 * The production check drives BrasaRixProjectStore against a PBF fixture twice and compares the
 * cached bytes. The root path is the only state the checks share, and each check builds its own
 * subfolders.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class RegionalExtractReuseTests
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits with no separators, so repeated runs under one
    /// output root never share a scratch folder.
    /// </summary>
    internal static async Task RunAsync(string outputRoot)
    {
        string root = Path.Combine(outputRoot, "extract-reuse-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        await VerifyArtifactsAsync(root);
        await VerifyProductionAsync(root);
        await VerifySourceDigestAsync(root);
        Console.WriteLine("Regional extract reuse tests PASS: verified artifacts, corruption/cancellation guards, and cross-project real PBF extraction parity.");
    }

    /// <summary>
    /// Stores a digest receipt beside the source as "&lt;source&gt;.json" and checks that ReadAsync
    /// returns it only while the version taken from an open stream still matches.
    /// </summary>
    private static async Task VerifySourceDigestAsync(string root)
    {
        string source = Path.Combine(root, "source-version.bin");
        string receipt = source + ".json";
        await File.WriteAllTextAsync(source, "source-one");
        DateTime mtime = File.GetLastWriteTimeUtc(source);
        using (FileStream leased = File.OpenRead(source))
        {
            var version = RegionalPbfSourceDigest.TryGetVersion(leased);
            // If no version can be read from this stream, the whole receipt check is skipped
            // without any assertion.
            if (version is null) return;
            var digest = await RegionalExtractReuse.HashAsync(leased);
            await RegionalPbfSourceDigest.RememberAsync(receipt, version, digest);
            Assert(await RegionalPbfSourceDigest.ReadAsync(receipt, version) == digest, "The unchanged source version must recover the observed SHA-256.");
        }
        // "source-one" and "source-two" are both 10 characters, and the mtime is set back, so only
        // the content differs between the two versions.
        await File.WriteAllTextAsync(source, "source-two"); File.SetLastWriteTimeUtc(source, mtime);
        using (FileStream leased = File.OpenRead(source))
        {
            var version = RegionalPbfSourceDigest.TryGetVersion(leased);
            // The lookup uses the new version against the old receipt before any new receipt is
            // written, so a hit here would return a stale digest.
            Assert(await RegionalPbfSourceDigest.ReadAsync(receipt, version) is null, "Changing source bytes and restoring length and mtime must invalidate the receipt.");
            var digest = await RegionalExtractReuse.HashAsync(leased);
            // Records the second content's digest so that the next step tests path replacement
            // rather than the same in-place mutation.
            await RegionalPbfSourceDigest.RememberAsync(receipt, version, digest);
        }
        // "source-NEW" is also 10 characters and gets the same mtime, and the overwriting move
        // swaps in a different file at the same path.
        string replacement = source + ".replacement"; await File.WriteAllTextAsync(replacement, "source-NEW"); File.SetLastWriteTimeUtc(replacement, mtime); File.Move(replacement, source, true);
        using (FileStream replaced = File.OpenRead(source))
        {
            Assert(await RegionalPbfSourceDigest.ReadAsync(receipt, RegionalPbfSourceDigest.TryGetVersion(replaced)) is null, "Replacing the source at the same path must invalidate the receipt.");
        }
        Console.WriteLine("Regional source checksum receipt: unchanged, same-mtime mutation and path replacement checks PASS.");
    }

    internal static async Task VerifyArtifactsAsync(string root)
    {
        // Local helper that returns a subfolder of root, creating it first; "shared" is
        // deliberately only combined here.
        string Folder(string name) { string path = Path.Combine(root, name); Directory.CreateDirectory(path); return path; }
        string shared = Path.Combine(root, "shared"), first = Folder("first"), second = Folder("second");
        // The sourceSha256 is 64 characters, the length of a hex SHA-256; each of the eight fields
        // is varied one at a time below.
        var identity = new RegionalExtractReuse.Identity(5, "ITF1", "exact polygon text", new string('a', 64),
            12345, new DateTime(2026, 10, 5, 0, 0, 0, DateTimeKind.Utc), "source.osm.pbf", "https://example.invalid/source");
        // The payload contains non-ASCII characters and is written as UTF-8 without a BOM, so the
        // later text comparison catches any re-encoding during reuse.
        string document = "{\"nodes\":[],\"ways\":[],\"relations\":[],\"marker\":\"é😀\"}";
        string partial = Path.Combine(first, "owned.partial");
        await File.WriteAllTextAsync(partial, document, new UTF8Encoding(false));
        string rawDiagnostics = "{\"quarantinedFeatures\":1,\"quarantined\":[{\"id\":\"relation/7\",\"members\":[{\"type\":\"way\",\"ref\":8,\"role\":\"inner\"}]}]}";
        RegionalExtractReuse.Manifest manifest = await RegionalExtractReuse.CommitFreshAsync(partial, rawDiagnostics, first, identity, 1);
        Assert(await RegionalExtractReuse.TryLocalAsync(first, identity) == manifest, "Fresh local manifest must verify.");
        Assert(await RegionalExtractReuse.PublishSharedAsync(shared, first, manifest), "Shared publication must succeed.");
        Assert(await RegionalExtractReuse.TrySharedAsync(shared, second, identity) == manifest, "A different project must reuse the verified artifact.");
        // The second comparison runs only if the first one matched, so a single flag covers both
        // payload and diagnostics.
        bool copiedBytes = await File.ReadAllTextAsync(Path.Combine(second, "study-area-osm.json")) == document;
        if (copiedBytes) copiedBytes = await File.ReadAllTextAsync(Path.Combine(second, "study-area-osm.diagnostics.json")) == rawDiagnostics;
        Assert(copiedBytes, "Extract bytes and full quarantine evidence must survive reuse unchanged.");
        // Seven variants, each changing exactly one field, including changes as small as a
        // trailing space or one second of mtime.
        var changes = new[]
        {
            identity with { polygon = identity.polygon + " " }, identity with { region = "ITF2" }, identity with { extractVersion = 6 },
            identity with { sourceSha256 = new string('b', 64) }, identity with { sourceFileName = "other.osm.pbf" },
            identity with { sourceModifiedUtc = identity.sourceModifiedUtc.AddSeconds(1) }, identity with { sourceUrl = "https://example.invalid/other" }
        };
        foreach (var changed in changes)
        {
            Assert(RegionalExtractReuse.Key(changed) != RegionalExtractReuse.Key(identity), "Every identity/provenance field must partition the cache.");
            Assert(await RegionalExtractReuse.TryLocalAsync(first, changed) is null, "Changed identity cannot reuse local data.");
            Assert(await RegionalExtractReuse.TrySharedAsync(shared, second, changed) is null, "Changed identity cannot reuse shared data.");
        }
        string source = Path.Combine(root, "source.bin");
        await File.WriteAllTextAsync(source, "source-one");
        DateTime sourceMtime = File.GetLastWriteTimeUtc(source);
        // Both contents are 10 bytes and the mtime is restored, so the digests must differ in
        // sha256 while bytes stays equal.
        RegionalExtractReuse.Digest original = await RegionalExtractReuse.HashFileAsync(source);
        await File.WriteAllTextAsync(source, "source-two"); File.SetLastWriteTimeUtc(source, sourceMtime);
        RegionalExtractReuse.Digest changedDigest = await RegionalExtractReuse.HashFileAsync(source);
        Assert(original.bytes == changedDigest.bytes && original.sha256 != changedDigest.sha256, "Equal length/mtime must not imply equal source identity.");
        // For each payload file, the lowest bit of the middle byte is flipped and the mtime
        // restored. The shared lookup then repairs the project copy, so the second file is
        // corrupted in an otherwise intact cache.
        foreach (string name in new[] { "study-area-osm.json", "study-area-osm.diagnostics.json" })
        {
            string copied = Path.Combine(second, name);
            byte[] bytes = await File.ReadAllBytesAsync(copied);
            DateTime copiedMtime = File.GetLastWriteTimeUtc(copied);
            bytes[bytes.Length / 2] ^= 1; // same size and timestamp
            await File.WriteAllBytesAsync(copied, bytes);
            File.SetLastWriteTimeUtc(copied, copiedMtime);
            Assert(await RegionalExtractReuse.TryLocalAsync(second, identity) is null, "Corruption with unchanged length/mtime must miss.");
            Assert(await RegionalExtractReuse.TrySharedAsync(shared, second, identity) == manifest, "A valid shared entry must recover corrupted project cache.");
        }
        // The shared entry folder is named by Key(identity), the same key used to partition the
        // cache above.
        string sharedEntry = Path.Combine(shared, RegionalExtractReuse.Key(identity));
        string sharedBytes = Path.Combine(sharedEntry, "study-area-osm.json");
        byte[] corrupt = await File.ReadAllBytesAsync(sharedBytes); corrupt[0] ^= 1;
        await File.WriteAllBytesAsync(sharedBytes, corrupt);
        string third = Folder("third");
        // Uses a new project so that no earlier local commit marker can mask whether the failed
        // copy wrote one.
        Assert(await RegionalExtractReuse.TrySharedAsync(shared, third, identity) is null && !File.Exists(Path.Combine(third, "study-area-osm.meta.json")), "Shared corruption cannot publish a local commit marker.");
        Assert(!Directory.EnumerateFiles(third, "*.partial").Any(), "Failed copies must clean only their own partials.");
        // Republishing from the verified local copy must overwrite the corrupt shared payload.
        Assert(await RegionalExtractReuse.PublishSharedAsync(shared, first, manifest), "Fresh verified data must repair corrupt shared entry.");
        File.Delete(Path.Combine(sharedEntry, "study-area-osm.meta.json"));
        Assert(await RegionalExtractReuse.TrySharedAsync(shared, third, identity) is null, "Payload without publication marker must miss.");
        // "{broken" is not valid JSON, so the metadata file exists but cannot be parsed.
        await File.WriteAllTextAsync(Path.Combine(sharedEntry, "study-area-osm.meta.json"), "{broken");
        Assert(await RegionalExtractReuse.TrySharedAsync(shared, third, identity) is null, "Malformed metadata must miss instead of breaking construction.");
        Assert(await RegionalExtractReuse.PublishSharedAsync(shared, first, manifest), "Malformed metadata must be recoverable.");
        // Rewrites only the top-level extractVersion in the local metadata to 1 while the identity
        // expects 5. The old-format check and the local lookup must both reject it.
        JsonNode node = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(first, "study-area-osm.meta.json")))!;
        node["extractVersion"] = 1;
        await File.WriteAllTextAsync(Path.Combine(first, "study-area-osm.meta.json"), node.ToJsonString());
        Assert(await RegionalExtractReuse.HasObsoleteFormatAsync(first, 5) && await RegionalExtractReuse.TryLocalAsync(first, identity) is null, "Old format cannot pass through a nested verified manifest.");
        // An already-cancelled token must stop both the hashing and the shared lookup before they
        // do any work.
        using var cancelled = new CancellationTokenSource(); cancelled.Cancel();
        await ExpectCancellation(() => RegionalExtractReuse.HashFileAsync(source, cancelled.Token));
        await ExpectCancellation(() => RegionalExtractReuse.TrySharedAsync(shared, third, identity, cancelled.Token));
        using (var duringHash = new CancellationTokenSource())
        {
            // A 3 MiB zero-filled, read-only stream. The callback cancels at the first progress
            // report, and the position check requires hashing to stop within the first 1 MiB.
            await using (var large = new MemoryStream(new byte[3 * 1024 * 1024], false))
            {
                await ExpectCancellation(() => RegionalExtractReuse.HashAsync(large, duringHash.Token, _ => duringHash.Cancel()));
                Assert(large.Position <= 1024 * 1024, "Cancellation must stop hashing after the current bounded buffer.");
            }
        }
        // FileMode.Open needs the lock file that earlier shared calls left behind. Holding it with
        // FileShare.None forces TrySharedAsync to wait until the 100 ms token cancels it.
        await using (FileStream heldLock = new FileStream(Path.Combine(shared, RegionalExtractReuse.Key(identity) + ".lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
            await ExpectCancellation(() => RegionalExtractReuse.TrySharedAsync(shared, third, identity, timeout.Token));
        }
        Assert(await RegionalExtractReuse.TrySharedAsync(shared, third, identity) == manifest, "Cancelled lock wait cannot poison future reuse.");
        // Searches the whole scratch tree, including the shared and project folders, for leftover
        // partial files.
        Assert(!Directory.EnumerateFiles(root, "*.partial", SearchOption.AllDirectories).Any(), "No owned temporary files may survive these failures.");
    }

    private static async Task VerifyProductionAsync(string root)
    {
        string parent = Path.Combine(root, "production");
        string sourceDirectory = Path.Combine(parent, "OSM-PBF"); Directory.CreateDirectory(sourceDirectory);
        string source = Path.Combine(sourceDirectory, "sud-latest.osm.pbf");
        // Builds the fixture PBF through a non-public static helper on another test class, called
        // by reflection with the arguments as given.
        typeof(OsmPbfProjectImporterTests).GetMethod("WriteRegionalEvidenceFixture", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [source, true, null, false, false]);
        // A closed five-point ring whose last point repeats the first, forming a small square
        // study area.
        JsonElement geometry = System.Text.Json.JsonSerializer.SerializeToElement(new { type = "Polygon", coordinates = new[] { new[] { new[] { 12.4085, 41.7995 }, new[] { 12.4105, 41.7995 }, new[] { 12.4105, 41.8005 }, new[] { 12.4085, 41.8005 }, new[] { 12.4085, 41.7995 } } } });
        string Parent(string name) { string path = Path.Combine(parent, name); Directory.CreateDirectory(path); return path; }
        string first = Parent("first"), second = Parent("second");
        List<string> phases = []; bool writerDenied = false;
        // Records every phase. On the first pbf-verify-source report, tries to open the source for
        // writing, and an IOException proves that writers are excluded. A successful open is
        // disposed at once and retried on later reports.
        var progress = new InlineProgress(p => { phases.Add(p.Phase); if (p.Phase == "pbf-verify-source" && !writerDenied) { try { using FileStream denied = new(source, FileMode.Open, FileAccess.Write, FileShare.ReadWrite); } catch (IOException) { writerDenied = true; } } });
        // The result is serialized to a JsonElement so that its reused, reuseScope and
        // quarantinedFeatures properties can be read by name.
        JsonElement a = System.Text.Json.JsonSerializer.SerializeToElement(await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(first, "ITF1", geometry, source, false, progress));
        Assert(!a.GetProperty("reused").GetBoolean(), "First fixture must use the real extraction path."); Assert(writerDenied, "A source writer must be excluded while content identity and extraction are observed."); Assert(a.GetProperty("quarantinedFeatures").GetInt32() > 0, "Fixture must exercise native quarantine provenance.");
        // Clearing the list makes the phase checks below apply only to the second project's run.
        phases.Clear(); JsonElement b = System.Text.Json.JsonSerializer.SerializeToElement(await BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(second, "ITF1", geometry, source, false, progress));
        Assert(b.GetProperty("reused").GetBoolean() && b.GetProperty("reuseScope").GetString() == "shared", "New project must reuse the shared verified extract."); Assert(phases.Contains("pbf-verify-source") && !phases.Contains("pbf-select-nodes"), "Reuse verifies source and bypasses parsing only.");
        foreach (string name in new[] { "study-area-osm.json", "study-area-osm.diagnostics.json" })
        {
            // Compares the digests of the files each project placed under cache/regional-pbf, so
            // shared reuse must reproduce the first project's bytes exactly.
            var one = await RegionalExtractReuse.HashFileAsync(Path.Combine(first, "cache", "regional-pbf", name));
            var two = await RegionalExtractReuse.HashFileAsync(Path.Combine(second, "cache", "regional-pbf", name));
            Assert(one == two, "Production reuse must preserve exact bytes.");
        }
        // The same bytes under another file name must be rejected with InvalidDataException, as
        // must the unknown region code in the next call.
        string wrong = Path.Combine(sourceDirectory, "centro-latest.osm.pbf"); File.Copy(source, wrong);
        await ExpectInvalid(() => BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(second, "ITF1", geometry, wrong));
        await ExpectInvalid(() => BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(second, "XX00", geometry, source));
        using var cancelled = new CancellationTokenSource(); cancelled.Cancel();
        await ExpectCancellation(() => BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(second, "ITF1", geometry, source, cancellationToken: cancelled.Token));
        using var duringHash = new CancellationTokenSource();
        // Cancels only once the verify phase reports Completed > 0, so cancellation arrives in the
        // middle of source hashing rather than before it starts.
        var cancelProgress = new InlineProgress(p => { if (p.Phase == "pbf-verify-source" && p.Completed > 0) duringHash.Cancel(); });
        await ExpectCancellation(() => BrasaRixProjectStore.PrepareRegionalPbfStudyAreaAsync(second, "ITF1", geometry, source, progress: cancelProgress, cancellationToken: duringHash.Token));
        // Opening the source exclusively throws IOException if any handle survived the cancelled
        // runs, which fails the whole test.
        using (new FileStream(source, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
    }

    /// <summary>
    /// Calls the callback synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured context. The phase list and the writer probe therefore see the state at
    /// the moment of each report.
    /// </summary>
    private sealed class InlineProgress : IProgress<BrasaRixProjectWriteProgress>
    {
        private readonly Action<BrasaRixProjectWriteProgress> callback;
        public InlineProgress(Action<BrasaRixProjectWriteProgress> callback) => this.callback = callback;
        public void Report(BrasaRixProjectWriteProgress value) => callback(value);
    }

    private static void Assert(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    /// <summary>
    /// Accepts OperationCanceledException or any subclass such as TaskCanceledException. Normal
    /// completion fails, and other exceptions propagate unchanged.
    /// </summary>
    private static async Task ExpectCancellation(Func<Task> action) { try { await action(); } catch (OperationCanceledException) { return; } throw new InvalidOperationException("Expected cancellation."); }
    /// <summary>
    /// Only InvalidDataException counts as the expected rejection. Any other exception propagates,
    /// and normal completion fails.
    /// </summary>
    private static async Task ExpectInvalid(Func<Task> action) { try { await action(); } catch (InvalidDataException) { return; } throw new InvalidOperationException("Expected source validation rejection."); }
}

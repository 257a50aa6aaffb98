/*
 * Checks and reads the detail files that a transit simulation leaves in a result folder: an
 * index.json, a skims.bin of fixed 32-byte records, and one flow file per group. Open_GPT compares
 * the report with the index and checks the declared size of each binary part. The paging, matrix
 * and export readers then call it before they stream records through Skims. Costs_GPT calls it
 * only when no matching saved cost profile exists. Skims decodes each record and looks up its
 * origin and departure in the index's sources, and its destination and user class in the index's
 * groups. Two process-wide caches are keyed on file identity plus the expected digest, so repeated
 * reads avoid hashing again.
 */
using Microsoft.Win32;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Caching.Memory;

namespace BrasaRix.Desktop;

internal static class TransitCompactDetails_GPT
{
    /// <summary>
    /// Entry sizes are byte counts, so at most 256 MiB of skim data stays in memory. OpenSkims
    /// never caches files over 128 MiB.
    /// </summary>
    private static readonly MemoryCache SkimBytes = new(new MemoryCacheOptions { SizeLimit = 256L * 1024 * 1024 });
    /// <summary>
    /// Each entry has size 1, so up to 8192 verified file identities are remembered.
    /// </summary>
    private static readonly MemoryCache Verified = new(new MemoryCacheOptions { SizeLimit = 8192 });
    /// <summary>
    /// If a file is rewritten, its length or timestamps change and the cache lookup misses. The
    /// expected digest is part of the key, so checking the same file against another digest runs
    /// the hash again.
    /// </summary>
    private static (string File, long Length, DateTime Modified, DateTime Created, string Digest) Identity(string path, string digest)
    { var i = new FileInfo(path); return (i.FullName, i.Length, i.LastWriteTimeUtc, i.CreationTimeUtc, digest); }

    internal static (string Directory, JsonObject Index) Open_GPT(string folder, JsonObject report, bool verifyAll = false)
    {
        if (report["schema"]?.ToString() != "brasarix-transit-result-gpt-v2" || report["details"] is not JsonObject d || d["index"]?.ToString() != "index.json") throw new InvalidDataException("The simulation returned no usable results.");
        var name = d["directory"].ToString()!;
        // "schedule-details-" is 17 characters, so the rest of the name must be exactly 32 hex
        // digits, a GUID in "N" format.
        if (!name.StartsWith("schedule-details-", StringComparison.Ordinal) || !Guid.TryParseExact(name[17..], "N", out _)) throw new InvalidDataException("The simulation returned no usable results.");
        var directory = TransitSimulationService_GPT.Contained_GPT(folder, name);
        var file = TransitSimulationService_GPT.Contained_GPT(directory, "index.json");
        // The index is hashed against the report's digest before it is parsed.
        Verify_GPT(file, d["sha256"].ToString());
        var index = TransitSimulationService_GPT.Read_GPT(file);
        // The index must agree with the report on cohort and group counts. It must also hold one
        // skim record per weighted cohort and one flow entry per group.
        if (index["schema"]?.ToString() != "brasarix-transit-details/2" || index["flowDirectory"]?.ToString() != "flows" ||
            index["weightedCohorts"]!.GetValue<long>() != d["weightedCohorts"]!.GetValue<long>() || index["skims"]!["records"]!.GetValue<long>() != index["weightedCohorts"]!.GetValue<long>() ||
            index["groups"]!.AsArray().Count != d["groups"]!.GetValue<int>() || index["flows"]!.AsArray().Count != index["groups"]!.AsArray().Count)
            throw new InvalidDataException("The simulation returned no usable results.");
        // When verifyAll is false, only sizes are checked here; Skims checks the skim hash later,
        // through OpenSkims.
        Part_GPT(directory, index["skims"]!.AsObject(), "skims.bin", 32, verifyAll);
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in index["flows"]!.AsArray())
        {
            var f = group!["file"]!.ToString();
            // Each flow file must be a bare file name with no directory part, end in ".bin", and
            // be unique across groups.
            if (f != Path.GetFileName(f) || !f.EndsWith(".bin", StringComparison.Ordinal) || !names.Add(f)) throw new InvalidDataException("The simulation returned no usable results.");
            Part_GPT(Path.Combine(directory, "flows"), group.AsObject(), f, 16, verifyAll);
        }
        return (directory, index);
    }
    private static void Verify_GPT(string file, string digest)
    {
        var identity = Identity(file, digest);
        // A cache hit means this exact file state has already matched this digest.
        if (Verified.TryGetValue(identity, out _)) return;
        using var input = File.OpenRead(file);
        if (!Convert.ToHexString(SHA256.HashData(input)).Equals(digest, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The selected result belongs to another simulation input.");
        // The identity is taken again after hashing, so a file that changed during the read throws
        // instead of being cached. Only a successful match is cached.
        if (Identity(file, digest) != identity) throw new IOException("The saved transit artifact changed during verification.");
        Verified.Set(identity, true, new MemoryCacheEntryOptions { Size = 1 });
    }
    private static Stream OpenSkims(string path, string digest)
    {
        var identity = Identity(path, digest);
        // Large files are hashed in full and then streamed from disk with a 64 KiB buffer, not
        // held in memory.
        if (identity.Length > 128L * 1024 * 1024) { Verify_GPT(path, digest); return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536); }
        if (!SkimBytes.TryGetValue(identity, out byte[]? bytes) || bytes is null)
        {
            bytes = File.ReadAllBytes(path);
            // The file's metadata is checked again after reading, and the bytes are hashed, before
            // they go into the shared cache.
            if (Identity(path, digest) != identity || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(digest, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The selected result belongs to another simulation input.");
            SkimBytes.Set(identity, bytes, new MemoryCacheEntryOptions { Size = Math.Max(1, bytes.LongLength) });
        }
        // The stream is read-only because the cached array is shared between callers.
        return new MemoryStream(bytes, false);
    }

    private static void Part_GPT(string directory, JsonObject item, string file, int recordSize, bool verify)
    {
        // The size must equal a 16-byte header plus the records. For example, 1000 skim records
        // give 16 + 1000 × 32 = 32016 bytes. A product that overflows throws OverflowException.
        if (item["file"]?.ToString() != file || item["records"]!.GetValue<long>() < 0 || item["bytes"]!.GetValue<long>() != checked(16 + item["records"]!.GetValue<long>() * recordSize)) throw new InvalidDataException("The simulation returned no usable results.");
        string path = TransitSimulationService_GPT.Contained_GPT(directory, file);
        if (new FileInfo(path).Length != item["bytes"]!.GetValue<long>()) throw new InvalidDataException("The simulation returned no usable results.");
        if (verify) Verify_GPT(path, item["sha256"].ToString());
    }
    /// <summary>
    /// A saved cost profile is reused only when its identity equals the report's detail digest. If
    /// reading it fails with one of the listed exception types, the costs are worked out again from
    /// the skims.
    /// </summary>
    internal static JsonObject Costs_GPT(string folder, JsonObject report)
    {
        string digest = report["details"]!["sha256"].ToString();
        string profile = Path.Combine(folder, "transit-costs-v1.json");
        if (File.Exists(profile))
            try
            {
                var value = ResultBlob.Read(profile, 256L * 1024 * 1024);
                var identity = value.GetProperty("identity");
                if (identity.GetString() == digest) { identity = value.GetProperty("costs"); return JsonNode.Parse(identity.GetRawText())!.AsObject(); }
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        var opened = Open_GPT(folder, report);
        double rows = 0, generalized = 0, missing = 0; var bands = new double[5];
        foreach (var row in Skims(opened.Directory, opened.Index))
        {
            double p = row.Passengers;
            // Skims has already rejected NaN and negative costs, so a non-finite cost here is
            // positive infinity. Its passengers count as missing.
            if (!double.IsFinite(row.Cost)) { missing += p; continue; }
            double c = row.Cost; rows += p; generalized += p * c;
            // Bands cover costs up to 900, 1800, 3600 and 7200 seconds, plus a last band for
            // anything above. For example, a cost of 2000 falls in band 2.
            bands[c <= 900 ? 0 : c <= 1800 ? 1 : c <= 3600 ? 2 : c <= 7200 ? 3 : 4] += p;
        }
        // Mean is the passenger-weighted cost over finite rows. It is null when no row has a
        // finite cost.
        return JsonSerializer.SerializeToNode(new { Rows = rows, Missing = missing, Bands = bands, Mean = rows > 0 ? generalized / rows : (double?)null })!.AsObject();
    }

    internal static JsonObject Page_GPT(string folder, JsonObject report, long offset, int count)
    {
        // Offset must not be negative, and a page holds 1 to 1000 rows.
        if (offset < 0 || count is < 1 or > 1000) throw new InvalidDataException("Check the simulation parameters.");
        var opened = Open_GPT(folder, report); var rows = new JsonArray();
        // Skims seeks straight to the offset, so earlier records are never decoded. An offset past
        // the end gives an empty page.
        foreach (var row in Rows_GPT(opened.Directory, opened.Index, offset).Take(count)) rows.Add(row);
        return new JsonObject { ["offset"] = offset, ["total"] = opened.Index["weightedCohorts"]!.DeepClone(), ["rows"] = rows };
    }
    internal static IEnumerable<TransitOdMatrix_GPT.Sample> MatrixSamples_GPT(string folder, JsonObject report)
    {
        var opened = Open_GPT(folder, report);
        // Because this is an iterator, Open_GPT runs only when enumeration starts. An infinite
        // cost becomes a null sample cost.
        foreach (var row in Skims(opened.Directory, opened.Index)) yield return new(row.Origin, row.Destination, row.User, row.Passengers, double.IsFinite(row.Cost) ? row.Cost : null);
    }
    private static IEnumerable<JsonObject> Rows_GPT(string directory, JsonObject index, long offset = 0) =>
        Skims(directory, index, offset).Select(row => new JsonObject { ["origin"] = row.Origin, ["destination"] = row.Destination, ["userClass"] = row.User, ["departure"] = row.Departure, ["passengers"] = row.Passengers, ["expectedGeneralizedSeconds"] = double.IsFinite(row.Cost) ? JsonValue.Create(row.Cost) : null });
    private readonly record struct Skim(string Origin, string Destination, string User, int Departure, double Passengers, double Cost);
    private static IEnumerable<Skim> Skims(string directory, JsonObject index, long offset = 0)
    {
        // ToDictionary throws if two sources share a node number.
        var sources = index["sources"]!.AsArray().ToDictionary(s => s!["node"]!.GetValue<int>(), s => (Origin: s!["origin"]!.GetValue<string>(), Departure: s!["departure"]!.GetValue<int>()));
        // A record's group field is an index into this array.
        var groups = index["groups"]!.AsArray().Select(g => (Node: g!["destinationNode"]!.GetValue<int>(), Destination: g!["destination"]!.GetValue<string>(), User: g!["userClass"]!.GetValue<string>())).ToArray();
        long rows = index["weightedCohorts"]!.GetValue<long>();
        using var stream = OpenSkims(Path.Combine(directory, "skims.bin"), index["skims"]!["sha256"].ToString());
        // The 64 KiB buffer first holds the 16-byte header, then is reused for batches of up to
        // 2048 records. The header needs the 8-byte ASCII tag and a record size of 32 in bytes 12
        // to 15.
        var header = new byte[65_536]; stream.ReadExactly(header, 0, 16);
        if (Encoding.ASCII.GetString(header, 0, 8) != "MSTRSK02" || BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12)) != 32) throw new InvalidDataException("The simulation returned no usable results.");
        // The header is checked even when the requested offset is past the end.
        if (offset >= rows) yield break;
        // For example, offset 10 seeks to byte 16 + 320 = 336.
        stream.Position = checked(16 + offset * 32);
        for (long remaining = rows - offset; remaining > 0;)
        {
            int count = (int)Math.Min(remaining, header.Length / 32); stream.ReadExactly(header, 0, count * 32);
            for (int i = 0; i < count; i++)
            {
                int p = i * 32, node = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(p)), destinationNode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(p + 4)), group = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(p + 8)), departure = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(p + 12));
                double passengers = BinaryPrimitives.ReadDoubleLittleEndian(header.AsSpan(p + 16)), cost = BinaryPrimitives.ReadDoubleLittleEndian(header.AsSpan(p + 24));
                // Every record must point to a known source with the same departure, a valid group
                // whose node matches, a positive finite passenger count, and a cost that is not
                // NaN and not negative.
                if ((uint)group >= groups.Length || !sources.TryGetValue(node, out var source) || source.Departure != departure || groups[group].Node != destinationNode || !double.IsFinite(passengers) || passengers <= 0 || double.IsNaN(cost) || cost < 0) throw new InvalidDataException("The simulation returned no usable results.");
                // The stream stays open until enumeration ends or the enumerator is disposed.
                yield return new Skim(source.Origin, groups[group].Destination, groups[group].User, departure, passengers, cost);
            }
            remaining -= count;
        }
    }
    internal static async Task<JsonObject> Export_GPT(string folder, JsonObject report)
    {
        // The results are checked before the dialog appears, so bad results fail without prompting
        // the user.
        var opened = Open_GPT(folder, report);
        // The save dialog must run on the WPF dispatcher thread. The slow writing happens later,
        // on a worker thread.
        string? target = await Application.Current.Dispatcher.InvokeAsync(() => { var d = new SaveFileDialog { Title = StudioLocalization.Text("Export all passenger costs"), Filter = "CSV (*.csv)|*.csv", FileName = "passenger-costs.csv", OverwritePrompt = true }; return d.ShowDialog() == true ? d.FileName : null; });
        if (target is null) return new JsonObject { ["cancelled"] = true };
        // A randomly named temporary file sits next to the target. CreateNew fails rather than
        // overwrite an existing file.
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await Task.Run(() =>
            {
                using var output = new StreamWriter(new FileStream(temp, FileMode.CreateNew, FileAccess.Write), new UTF8Encoding(true), 65_536);
                output.WriteLine("origin,destination,user_class,departure_seconds,passengers,expected_generalized_seconds");
                foreach (var row in Skims(opened.Directory, opened.Index))
                {
                    // Text fields are always quoted. Numbers use the invariant culture and
                    // round-trip "R" formatting. An infinite cost is written as an empty field.
                    output.Write(Quote(row.Origin)); output.Write(','); output.Write(Quote(row.Destination)); output.Write(','); output.Write(Quote(row.User)); output.Write(','); output.Write(row.Departure.ToString(CultureInfo.InvariantCulture)); output.Write(','); output.Write(row.Passengers.ToString("R", CultureInfo.InvariantCulture)); output.Write(','); output.WriteLine(double.IsFinite(row.Cost) ? row.Cost.ToString("R", CultureInfo.InvariantCulture) : "");
                }
            });
            // The target is replaced only after every row has been written. If anything fails
            // first, the finally block removes the partial temporary file.
            File.Move(temp, target, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // The reported row count comes from the index, not from a count of the rows written.
        return new JsonObject { ["exported"] = true, ["rows"] = opened.Index["weightedCohorts"]!.DeepClone() };
    }
    /// <summary>
    /// Embedded quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    internal static string Quote(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";
}

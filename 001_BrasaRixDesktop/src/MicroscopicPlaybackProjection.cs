/*
 * Rewrites a saved microscopic result JSON file into a smaller JsonDocument for playback. Read
 * loads and optionally checksums the bytes, then walks them with one Utf8JsonReader that each
 * helper advances in turn, copying untouched values as raw byte slices of the same buffer.
 * WriteObject descends through the root and any "result" or "response" objects. WriteCounts
 * accepts a "terminalCounts" object only when its schema and shared clock pass checks, and
 * WriteRow then thins each feature's cumulative admission and arrival series to the samples around
 * changes. Anything that fails a check is written unchanged.
 */
namespace BrasaRix.Desktop;

using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static class MicroscopicPlaybackProjection
{
    internal static JsonDocument Read(string path, string? expectedHash)
    {
        using FileStream stream = SavedSimulationFiles.Open(path);
        // The whole file is held in one array because Copy and WriteRow slice raw bytes out of it
        // by reader offsets; the checked cast throws OverflowException for files longer than
        // int.MaxValue bytes.
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        // expectedHash is compared, in any letter case, with the hex SHA-256 of the exact file
        // bytes, including any byte order mark; null skips the check.
        if (expectedHash is not null && !Convert.ToHexString(SHA256.HashData(bytes))
            .Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Playback source checksum changed.");
        ReadOnlySpan<byte> source = bytes;
        // A UTF-8 byte order mark is dropped before the reader sees the bytes, and every later
        // offset is relative to this trimmed span.
        if (source.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) source = source[3..];
        var reader = new Utf8JsonReader(source);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Invalid microscopic result.");
        using var output = new MemoryStream();
        // Disposing the writer at the end of this block flushes its buffered output into the
        // stream before GetBuffer reads it.
        using (var writer = new Utf8JsonWriter(output))
        {
            WriteObject(writer, ref reader, source);
            // After the root object the reader must be at the end of input, so any further token
            // is rejected.
            if (reader.Read()) throw new JsonException();
        }

        // GetBuffer can be longer than the data written, so only the first Length bytes are
        // parsed.
        return JsonDocument.Parse(output.GetBuffer().AsMemory(0, checked((int)output.Length)));
    }

    /// <summary>
    /// Skip moves the reader to the matching end of an object or array and leaves a scalar where it
    /// is, so TokenStartIndex..BytesConsumed spans exactly the current value in source; true skips
    /// re-validating bytes the reader already parsed.
    /// </summary>
    private static void Copy(Utf8JsonWriter writer, ref Utf8JsonReader reader, ReadOnlySpan<byte> source)
    {
        int start = checked((int)reader.TokenStartIndex);
        reader.Skip();
        writer.WriteRawValue(source[start..checked((int)reader.BytesConsumed)], true);
    }

    /// <summary>
    /// Expects the reader on a StartObject and leaves it on the matching EndObject; names are
    /// written again, and values are transformed or copied.
    /// </summary>
    private static void WriteObject(Utf8JsonWriter writer, ref Utf8JsonReader reader, ReadOnlySpan<byte> source)
    {
        writer.WriteStartObject();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            if (reader.TokenType != JsonTokenType.PropertyName) throw new JsonException();
            string? name = reader.GetString();
            writer.WritePropertyName(name!);
            if (!reader.Read()) throw new JsonException();
            if (name == "terminalCounts" && reader.TokenType == JsonTokenType.StartObject)
                WriteCounts(writer, ref reader, source);
            else if ((name == "result" || name == "response") &&
                     reader.TokenType == JsonTokenType.StartObject)
                WriteObject(writer, ref reader, source);
            else Copy(writer, ref reader, source);
        }
        // Running out of input inside the object leaves the loop on another token type, so
        // truncated JSON throws here.
        if (reader.TokenType != JsonTokenType.EndObject) throw new JsonException();
        writer.WriteEndObject();
    }

    private static void WriteCounts(Utf8JsonWriter writer, ref Utf8JsonReader reader,
        ReadOnlySpan<byte> source)
    {
        // Utf8JsonReader is a struct, so this copy scans ahead for schema and clock without moving
        // the caller's reader, which still sits on the StartObject for the rewrite or for Copy
        // below.
        var peek = reader;
        double[]? clock = null;
        string? schema = null;
        while (peek.Read() && peek.TokenType != JsonTokenType.EndObject)
        {
            string? name = peek.GetString();
            if (!peek.Read()) throw new JsonException();
            if (name == "schema") schema = peek.GetString();
            else if (name == "clock")
                using (JsonDocument document = JsonDocument.ParseValue(ref peek))
                    clock = document.RootElement.EnumerateArray().Select(t => t.GetDouble()).ToArray();
            else peek.Skip();
            // The scan stops once both are found, in either order.
            if (clock is not null && schema is not null) break;
        }
        // The clock needs at least two finite, strictly increasing values; [0, 5, 5] fails because
        // 5 <= 5, and the whole object is then copied unchanged.
        if (schema != "brasarix.micro-terminal-counts/1" || clock is null ||
            clock.Length < 2 ||
            clock.Where((t, i) => !double.IsFinite(t) || i > 0 && t <= clock[i - 1]).Any())
        {
            Copy(writer, ref reader, source);
            return;
        }
        // Rent can return arrays longer than clock.Length; only indices below clock.Length are
        // read, and the same two buffers serve every feature row.
        double[] admissions = ArrayPool<double>.Shared.Rent(clock.Length);
        double[] arrivals = ArrayPool<double>.Shared.Rent(clock.Length);
        try
        {
            writer.WriteStartObject();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                string? name = reader.GetString();
                writer.WritePropertyName(name!);
                if (!reader.Read()) throw new JsonException();
                // Only a "features" array is rewritten element by element; other properties,
                // including schema and clock themselves, are copied as they are.
                if (name == "features" && reader.TokenType == JsonTokenType.StartArray)
                {
                    writer.WriteStartArray();
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                        WriteRow(writer, ref reader, source, clock, admissions, arrivals);
                    writer.WriteEndArray();
                }
                else Copy(writer, ref reader, source);
            }
            if (reader.TokenType != JsonTokenType.EndObject) throw new JsonException();
            writer.WriteEndObject();
        }
        finally
        {
            ArrayPool<double>.Shared.Return(admissions);
            ArrayPool<double>.Shared.Return(arrivals);
        }
    }

    private static void WriteRow(Utf8JsonWriter writer, ref Utf8JsonReader reader,
        ReadOnlySpan<byte> source, double[] clock, double[] admissions, double[] arrivals)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            Copy(writer, ref reader, source);
            return;
        }
        // rowStart lets the whole row be written verbatim after the scan if it fails a check,
        // since the reader cannot rewind.
        int rowStart = checked((int)reader.TokenStartIndex);
        // -1 marks a series that is absent or not an array, which can never equal clock.Length.
        int admissionCount = -1;
        int arrivalCount = -1;
        bool foreign = false;
        var values = new List<(string Name, int Start, int End)>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            string? name = reader.GetString();
            if (!reader.Read()) throw new JsonException();
            int start = checked((int)reader.TokenStartIndex);
            if ((name == "admissionsCumulative" || name == "arrivalsCumulative") &&
                reader.TokenType == JsonTokenType.StartArray)
            {
                double[] destination = name == "admissionsCumulative" ? admissions : arrivals;
                int count = 0;
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    double value = reader.GetDouble();
                    // Values past clock.Length are counted but not stored, so an over-long series
                    // fails the count check instead of writing past the clock's range.
                    if (count < clock.Length) destination[count] = value;
                    count++;
                }
                if (reader.TokenType != JsonTokenType.EndArray) throw new JsonException();
                if (name == "admissionsCumulative") admissionCount = count;
                else arrivalCount = count;
            }
            else
            {
                // A row that already carries its own clock is left unchanged, because the rewrite
                // adds a clock property and would duplicate it.
                foreign |= name == "clock";
                reader.Skip();
                // Other properties are kept as byte ranges and replayed later, so their values are
                // not re-encoded.
                values.Add((name!, start, checked((int)reader.BytesConsumed)));
            }
        }
        if (reader.TokenType != JsonTokenType.EndObject) throw new JsonException();
        // Both series must have exactly one value per clock entry; this also ensures every index
        // read below was filled for this row, not left in the pooled buffers by an earlier row.
        if (foreign || admissionCount != clock.Length || arrivalCount != clock.Length)
        {
            writer.WriteRawValue(source[rowStart..checked((int)reader.BytesConsumed)], true);
            return;
        }
        // Index 0 is always kept, and each index where either series changes is kept with the
        // index before it, so each flat run survives as its first and last sample. With clock
        // [0,10,20,30,40], admissions [0,0,5,5,5] and arrivals all 0, i=2 gives keep [0,1,2], then
        // 4 is added as the last index, writing clock [0,10,20,40] and admissions [0,0,5,5].
        var keep = new List<int> { 0 };
        for (int i = 1; i < clock.Length; i++)
            if (admissions[i] != admissions[i - 1] || arrivals[i] != arrivals[i - 1])
            {
                // i-1 is skipped when it was already kept as the previous change, so keep holds no
                // duplicates.
                if (keep[^1] != i - 1) keep.Add(i - 1);
                keep.Add(i);
            }
        if (keep[^1] != clock.Length - 1) keep.Add(clock.Length - 1);
        writer.WriteStartObject();
        // Output order differs from the input: remembered properties come first, then clock and
        // the two series, each indexed by keep.
        foreach ((string name, int start, int end) in values)
        {
            writer.WritePropertyName(name);
            writer.WriteRawValue(source[start..end], true);
        }
        writer.WritePropertyName("clock");
        writer.WriteStartArray();
        foreach (int i in keep) writer.WriteNumberValue(clock[i]);
        writer.WriteEndArray();
        foreach ((string name, double[] values2) in new[] {
            ("admissionsCumulative", admissions), ("arrivalsCumulative", arrivals) })
        {
            writer.WritePropertyName(name);
            writer.WriteStartArray();
            foreach (int i in keep) writer.WriteNumberValue(values2[i]);
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }
}

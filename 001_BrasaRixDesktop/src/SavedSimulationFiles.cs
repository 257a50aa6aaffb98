/*
 * Opens saved simulation files with a size limit. It hashes them with SHA-256, parses them as JSON
 * with an optional checksum check, and pulls the clock array from the start of the file. Every
 * entry point goes through Open, so every one rejects empty or oversized files.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>Opens retained simulation files within a mathematically supportable playback size.</summary>
internal static class SavedSimulationFiles
{
    internal const long MaximumBytes = 2_000_000_000;

    internal static FileStream Open(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
        // A zero-length file or one over MaximumBytes throws, and the stream is disposed first.
        if (stream.Length is <= 0 or > MaximumBytes) { stream.Dispose(); throw new InvalidDataException("Playback source is missing or exceeds the supported size."); }
        return stream;
    }

    /// <summary>
    /// Produces lowercase hex, which callers compare exactly against recorded hashes.
    /// </summary>
    internal static string Hash(string path) { using var stream = Open(path); return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(); }

    internal static JsonDocument Read(string path, string? expectedHash = null)
    {
        using var stream = Open(path);
        if (expectedHash != null)
        {
            // This comparison ignores case. Hashing consumes the stream, so the position is reset
            // before parsing.
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Playback source checksum changed.");
            stream.Position = 0;
        }
        return JsonDocument.Parse(stream);
    }

    internal static double[] Clock(string path)
    {
        using var stream = Open(path);
        // Reads at most the first 1,048,576 bytes. The reader is marked final only when that
        // prefix is the whole file.
        var prefix = new byte[(int)Math.Min(1_048_576, stream.Length)]; stream.ReadExactly(prefix);
        var reader = new Utf8JsonReader(prefix, stream.Length == prefix.Length, default);
        while (reader.Read())
            if (reader.TokenType == JsonTokenType.PropertyName && (reader.ValueTextEquals("intervalBoundariesSeconds") || reader.ValueTextEquals("timeDomainSeconds")))
            {
                if (reader.Read() && reader.TokenType == JsonTokenType.StartArray) { using var value = JsonDocument.ParseValue(ref reader); return value.RootElement.EnumerateArray().Select(v => v.GetDouble()).ToArray(); }
                // If the matched property is not an array, the search stops and the method throws
                // below.
                break;
            }
        throw new InvalidDataException("Saved loading has no bounded clock header.");
    }
}

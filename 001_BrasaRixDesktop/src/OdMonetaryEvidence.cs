/*
 * Loads a run's monetary OD evidence file from the project's results folder, validates it, and
 * returns mean amounts per origin, destination and user class. Open checks the run id, whether the
 * file exists and its size. It then reuses a cached instance keyed by the file's path, length and
 * timestamps, so an edited file is read again. Bad ids and absent files return null, while a file
 * that exists but is malformed throws InvalidDataException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Caching.Memory;

namespace BrasaRix.Desktop;

// Canonical money estimates per directed Macrozone OD entry and user class for one run.
internal sealed class OdMonetaryEvidence
{
    internal static OdMonetaryEvidence? Open(string project, string run)
    {
        // Run ids are limited to 1 to 128 ASCII letters, digits, '-' or '_', so the id cannot step
        // outside the od-monetary folder.
        if (run.Length is < 1 or > 128) return null;
        if (run.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))) return null;
        string path = Path.Combine(project, "results", "od-monetary", run + ".json");
        FileInfo info = new(path);
        if (!info.Exists) return null;
        if (info.Length > 268_435_456) throw new InvalidDataException("Monetary OD evidence is too large.");
        var key = (info.FullName, info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc);
        if (Cache.TryGetValue(key, out OdMonetaryEvidence? cached)) return cached;
        using FileStream file = File.OpenRead(path);
        Evidence? data = JsonSerializer.Deserialize<Evidence>(file, Json);
        // The schema, the run id, a three-letter uppercase currency, a non-blank source and a rows
        // array must all match before any row is indexed.
        if (data is null || data.Schema != "brasarix-od-monetary/1" || data.RunId != run
            || data.Currency is not { Length: 3 } || data.Currency.Any(static c => !char.IsAsciiLetterUpper(c))
            || string.IsNullOrWhiteSpace(data.Source) || data.Rows is null)
            throw new InvalidDataException("Invalid monetary OD evidence.");
        OdMonetaryEvidence validated = new(data);
        // Each entry's cache size is its row count, at least 1, measured against the cache's
        // SizeLimit.
        Cache.Set(key, validated, new MemoryCacheEntryOptions { Size = Math.Max(1, data.Rows.Length) });
        return validated;
    }

    internal bool HasClass(string userClass) => classes.Contains(userClass);

    // Mean amount for the OD entry and user class; missing entries yield null.
    internal decimal? Amount(string origin, string destination, string userClass)
        => values.TryGetValue((origin, destination, userClass), out decimal value) ? value : null;

    internal string Currency { get; }

    private readonly Dictionary<(string, string, string), decimal> values = new();
    private readonly HashSet<string> classes = new(StringComparer.Ordinal);

    private OdMonetaryEvidence(Evidence data)
    {
        Currency = data.Currency;
        foreach (Item item in data.Rows)
        {
            // A blank key, a negative amount or a repeated origin, destination and class triple
            // rejects the whole file; for example, two rows for A, B, car make TryAdd fail on the
            // second.
            if (string.IsNullOrWhiteSpace(item.Origin) || string.IsNullOrWhiteSpace(item.Destination)
                || string.IsNullOrWhiteSpace(item.UserClass) || item.MeanAmount < 0m
                || !values.TryAdd((item.Origin, item.Destination, item.UserClass), item.MeanAmount))
                throw new InvalidDataException("Invalid monetary OD evidence.");
            classes.Add(item.UserClass);
        }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly MemoryCache Cache = new(new MemoryCacheOptions { SizeLimit = 4_000_000 });
    private sealed record Evidence(
        string Schema, string RunId, string Currency, string Source, Item[] Rows);
    /// <summary>
    /// JsonRequired makes a row without meanAmount fail deserialization instead of defaulting to
    /// zero.
    /// </summary>
    private sealed record Item(
        string Origin, string Destination, string UserClass, [property: JsonRequired] decimal MeanAmount);
}

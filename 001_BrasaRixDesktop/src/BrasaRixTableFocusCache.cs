#nullable enable

using System;
using System.Text.Json;

namespace BrasaRix.Desktop;


/// <summary>Natural-order inverse of bounded table pages for transit goto-object.</summary>
internal sealed class BrasaRixTableFocusCache
{
    internal const int MaximumRows = 1000;

    private readonly object syncRoot = new();
    private string? key;
    private string? anchorKey;
    private (long Ordinal, long Position) anchor;
    private long[] ordinals = Array.Empty<long>();

    /// <summary>
    /// Null unless the order is natural (none, or ascending "index") and no search is set. Start
    /// and length are left out, so every page of the same filter shares one key.
    /// </summary>
    private static string? NaturalKey(
        string projectDirectory, long revision, BrasaRixTableQuery query)
    {
        return ((string.IsNullOrWhiteSpace(query.OrderColumn) ||
                 (query.OrderColumn == "index" &&
                  !query.OrderDescending)) &&
                string.IsNullOrWhiteSpace(query.Search) &&
                !Array.Exists(query.Columns.ToArray(),
                    column => !string.IsNullOrWhiteSpace(column.Search)))
            ? JsonSerializer.Serialize(new
              {
                  projectDirectory, revision, query.Collection,
                  query.FixedFilter
              })
            : null;
    }

    /// <summary>Remembers one natural row as a peer of the inverse position index.
    /// A focused fetch of the existing window uses its real offset; falling back
    /// to the fetch origin could be wrong near the natural end because fetches
    /// clamp. A client-only rowJump carries no anchor and leaves the peer intact.</summary>
    internal void RememberNaturalAnchor(
        string projectDirectory, long revision, BrasaRixTableQuery query,
        long ordinal, long position)
    {
        string? naturalKey = NaturalKey(projectDirectory, revision, query);
        // A non-natural query neither sets nor clears the existing anchor.
        if (naturalKey is null)
            return;
        lock (syncRoot)
        {
            anchorKey = naturalKey;
            anchor = (ordinal, position);
        }
    }

    /// <summary>Returns a true natural offset only for the exact filtered identity.</summary>
    internal bool TryGetNaturalAnchor(
        string projectDirectory, long revision, BrasaRixTableQuery query,
        out long ordinal, out long position)
    {
        string? naturalKey = NaturalKey(projectDirectory, revision, query);
        lock (syncRoot)
        {
            (ordinal, position) = anchor;
            return naturalKey is not null && naturalKey == anchorKey;
        }
    }

    /// <summary>
    /// Start and Length are pinned to 0 and 1, so any page of the same query maps to one key.
    /// </summary>
    private static string Key(string projectDirectory, long revision, BrasaRixTableQuery query) =>
        JsonSerializer.Serialize(
            new
            {
                projectDirectory, revision,
                query = query with { Start = 0, Length = 1 }
            });

    /// <summary>Caches only a bounded, complete, authoritatively ordered slice.</summary>
    internal void Remember(
        string projectDirectory, long revision, BrasaRixTableQuery query,
        long filtered, JsonElement rows)
    {
        // Every focused fetch carries its real page offset. The first row of that
        // page is a strict peer of the inverse map; a later goto-object click uses
        // this O(1) anchor without rebuilding or decoding the 1,000-row window.
        if (rows.GetArrayLength() > 0)
            RememberNaturalAnchor(projectDirectory, revision, query, rows[0].GetProperty("index").GetInt64(), query.Start);
        // Cached only when one page starting at 0 holds every filtered row, at most 1,000, and a
        // search is active; e.g. 1,200 matches are never cached. Unsearched natural order relies
        // on the anchor instead.
        if (query.Start != 0 || filtered > MaximumRows || filtered != rows.GetArrayLength() ||
            (string.IsNullOrWhiteSpace(query.Search) &&
             Array.TrueForAll(query.Columns.ToArray(), column => string.IsNullOrWhiteSpace(column.Search))))
            return;
        string identity = Key(projectDirectory, revision, query);
        long[] values = new long[rows.GetArrayLength()];
        int index = 0;
        foreach (JsonElement row in rows.EnumerateArray())
            values[index++] = row.GetProperty("index").GetInt64();
        // Key and ordinals change together under the lock, so a reader never pairs one query's key
        // with another's ordinals.
        lock (syncRoot)
        {
            key = identity;
            ordinals = values;
        }
    }

    /// <summary>False means the caller must fall back once, warm the cache, and retry.</summary>
    internal bool TryLocate(
        string projectDirectory, long revision, BrasaRixTableQuery query,
        long ordinal, out long? position)
    {
        string identity = Key(projectDirectory, revision, query);
        lock (syncRoot)
        {
            position = null;
            if (key != identity)
                return false;
            // Position is the index in the cached order; e.g. ordinals [7, 3, 12] put 12 at 2.
            // True with a null position means the row is not in the filtered set.
            int index = Array.IndexOf(ordinals, ordinal);
            if (index >= 0)
                position = index;
            return true;
        }
    }
}

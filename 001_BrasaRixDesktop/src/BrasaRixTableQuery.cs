namespace BrasaRix.Desktop;

/// <summary>
/// Server-side query information for DataTables requests.
/// </summary>
internal sealed record BrasaRixTableQuery(
    string Collection,
    int Start,
    int Length,
    string Search,
    IReadOnlyList<BrasaRixTableColumnQuery> Columns,
    string? OrderColumn = null,
    bool OrderDescending = false,
    BrasaRixTableFixedFilter? FixedFilter = null,
    IReadOnlyList<BrasaRixTableValueFilter>? Filters = null)
{
    /// <summary>A plain search over every column, in stored order.</summary>
    internal BrasaRixTableQuery(string Collection, int Start, int Length, string? Search)
        : this(Collection, Start, Length, Search!, Array.Empty<BrasaRixTableColumnQuery>()) { }
}

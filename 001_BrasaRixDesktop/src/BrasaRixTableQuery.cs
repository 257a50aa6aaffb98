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
    string? OrderColumn,
    bool OrderDescending,
    BrasaRixTableFixedFilter FixedFilter,
    IReadOnlyList<BrasaRixTableValueFilter>? Filters = null);

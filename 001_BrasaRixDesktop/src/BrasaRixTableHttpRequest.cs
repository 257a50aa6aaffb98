/*
 * Carries one table query: the collection, start offset and length, draw value, search text,
 * columns, sort column and direction, a fixed filter, and two optional element ids that default to
 * null.
 */
namespace BrasaRix.Desktop;

internal sealed record BrasaRixTableHttpRequest(
    string Collection,
    int Start,
    int Length,
    int Draw,
    string Search,
    IReadOnlyList<BrasaRixTableColumnHttpRequest> Columns,
    string OrderColumn,
    bool OrderDescending,
    BrasaRixTableFixedFilterHttpRequest FixedFilter,
    string? ElementId = null,
    string? LocateElementId = null);

using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// Server-side result payload for DataTables.
/// </summary>
internal sealed record BrasaRixTableResult(
    long Revision,
    int Draw,
    long RecordsTotal,
    long RecordsFiltered,
    JsonElement Data);

using System.Collections.Generic;

namespace BrasaRix.Desktop;

/// <summary>Une page de paires avec le nombre total et le nombre filtré d'enregistrements.</summary>
internal sealed record MatrixStorePairPage(
    long RecordsTotal,
    long RecordsFiltered,
    int Start,
    IReadOnlyList<MatrixStorePair> Rows);

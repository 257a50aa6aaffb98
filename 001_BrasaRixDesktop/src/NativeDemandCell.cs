namespace BrasaRix.Desktop;

/// <summary>Cellule de demande transmise sous le contrat binaire natif.</summary>
internal readonly record struct NativeDemandCell(
    string LayerId,
    int Origin,
    int Destination,
    double? Value,
    string Status);

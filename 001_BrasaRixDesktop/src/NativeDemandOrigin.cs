namespace BrasaRix.Desktop;

/// <summary>Bloc complet d'une origine avant sa voie binaire directe.</summary>
internal readonly record struct NativeDemandOrigin(
    string LayerId,
    int Origin,
    byte[] Payload);

namespace BrasaRix.Desktop;

/// <summary>A zone or layer identity as the native origin checks write it: {"id": ...}.</summary>
internal sealed record IdentityRecord<T>(T id);

/// <summary>A model holding only its zones: {"zones": [...]}.</summary>
internal sealed record ZonesOnlyModel<T>(T zones);

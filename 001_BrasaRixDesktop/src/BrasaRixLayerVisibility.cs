namespace BrasaRix.Desktop;

/// <summary>
/// The layer visibility a project has before it saved any: no layer named, so every layer shows
/// as its own default (the infos "visible" object maps layer ids to Booleans).
/// </summary>
internal sealed record BrasaRixLayerVisibility;

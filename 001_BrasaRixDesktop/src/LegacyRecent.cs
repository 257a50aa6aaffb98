namespace BrasaRix.Desktop;

/// <summary>
/// One entry of the recent-project list as the browser page kept it in local storage under
/// "brasaRix.project-library.v1", before the catalogue moved to recent-projects.json; UpdatedAt
/// stays the page's ISO text.
/// </summary>
internal sealed record LegacyRecent(string Id, string Name, string Location, bool NativeStore, bool Remote,
    string Role, long Revision, string UpdatedAt);

namespace BrasaRix.Desktop;

/// <summary>
/// Marks data-grid columns whose headers follow the studio language; StudioLocalization
/// translates the header of every column that carries it.
/// </summary>
internal interface IStudioLocalizedColumn;

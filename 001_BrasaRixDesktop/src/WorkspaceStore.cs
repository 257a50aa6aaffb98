using System.IO;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// Workspace-wide presentation settings kept outside any project: which static OD result columns
/// the results page shows. The file is BRASARIX_OD_COLUMNS_SETTINGS or, by default,
/// assignment-od-columns.json under the local application data folder.
/// </summary>
internal static class WorkspaceStore
{
    internal sealed record AssignmentPresentations(bool available, string[] columns);

    private static string PresentationsPath => Environment.GetEnvironmentVariable("BRASARIX_OD_COLUMNS_SETTINGS") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Moving Projects", "BrasaRix", "assignment-od-columns.json");

    /// <summary>The columns a static OD presentation can show.</summary>
    internal static AssignmentPresentations? ReadAssignmentPresentations() => new(true, AssignmentOdStore.Columns);

    /// <summary>Saves the shown columns, a subset of the available ones; false when the file cannot be written.</summary>
    internal static bool SaveAssignmentPresentations(string[] available, string[] shown)
    {
        if (shown.Any(column => !available.Contains(column))) return false;
        try
        {
            var path = PresentationsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(new { columns = shown }));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }
}

using System.Text.Json;

namespace BrasaRix.Desktop;

internal sealed partial class MainWindow
{
    /// <summary>create_project, as the study-area workflow calls it on the main window.</summary>
    internal static Task<object> CreateProjectAsync(JsonElement arguments, IProgress<BrasaRixProjectWriteProgress>? progress = null)
        => DesktopProjects.CreateAsync(arguments, progress);
}

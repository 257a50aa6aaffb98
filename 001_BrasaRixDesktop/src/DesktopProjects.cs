using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// The main window's project commands that need no window: creating a project, the local project
/// folders and recent projects, the reference project and the independent module projects.
/// </summary>
internal static class DesktopProjects
{
    /// <summary>
    /// create_project: a new project in the named folder (which must be new or empty), with the
    /// page's initial model; it joins the recent projects at once.
    /// </summary>
    internal static async Task<object> CreateAsync(JsonElement arguments, IProgress<BrasaRixProjectWriteProgress>? progress = null)
    {
        var projectPath = Required(arguments, "projectPath");
        if (!Path.IsPathFullyQualified(projectPath)) throw new InvalidDataException("The project folder must be a full path.");
        var name = Optional(arguments, "name") ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(projectPath));
        var projectId = Optional(arguments, "projectId") ?? Guid.NewGuid().ToString("N");
        if (!arguments.TryGetProperty("model", out var model) || model.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The initial project model must be an object.");
        var created = await BrasaRixProjectStore.CreateAsync(projectPath, projectId, name, model, progress);
        RecentProjectCatalog.ForCurrentUser().Remember(created.ProjectId, created.Name, created.ProjectDirectory, created.Revision);
        return new
        {
            ok = true,
            projectPath = created.ProjectDirectory,
            projectDirectory = created.ProjectDirectory,
            databasePath = created.DatabasePath,
            projectId = created.ProjectId,
            name = created.Name,
            revision = created.Revision,
        };
    }

    internal static string Required(JsonElement arguments, string name)
        => Optional(arguments, name) ?? throw new InvalidDataException(name + " is required.");

    internal static string? Optional(JsonElement arguments, string name)
        => arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString() : null;
}

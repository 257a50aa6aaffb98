/*
 * Holds a lab's session state within a project: paths derived from the project directory and lab
 * id, settable artifact, import and version values, a per-instance token and a gate.
 */
namespace BrasaRix.Desktop;

internal sealed record EvteRiaLab(
    string Id,
    string Name,
    string Scope,
    string Configuration,
    string Initializer);

internal sealed class EvteRiaLabSession
{
    internal required EvteRiaLab Lab { get; init; }

    internal required BrasaRixProjectIdentity Project { get; init; }

    /// <summary>
    /// Recomputed on every read, so lab Id "a1" always gives ProjectDirectory/labs/a1 and a
    /// manifest at ProjectDirectory/labs/a1/lab.json.
    /// </summary>
    internal string Root => Path.Combine(Project.ProjectDirectory, "labs", Lab.Id);

    internal string Manifest => Path.Combine(Root, "lab.json");

    internal string? Artifact { get; set; }

    internal string? ImportPath { get; set; }

    internal string? ManifestVersion { get; set; }

    /// <summary>
    /// Created once per session as 32 hex digits with no dashes.
    /// </summary>
    internal string Token { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Its count of one lets a single holder in at a time.
    /// </summary>
    internal SemaphoreSlim Gate { get; } = new(1, 1);
}

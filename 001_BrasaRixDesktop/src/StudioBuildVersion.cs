using System.Reflection;

namespace BrasaRix.Desktop;

/// <summary>The installed program's version as major.minor.patch, read from its own assembly.</summary>
internal static class StudioBuildVersion
{
    internal static string Version { get; } = Read();

    private static string Read()
    {
        var assembly = typeof(StudioBuildVersion).Assembly;
        // The informational version may carry a "+commit" suffix; only the numeric part counts.
        var text = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+', '-')[0];
        var version = System.Version.TryParse(text, out var parsed) ? parsed : assembly.GetName().Version ?? new System.Version(0, 0, 0);
        return version.ToString(3);
    }
}

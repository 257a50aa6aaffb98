using System.Security.Cryptography;
using System.Text;

namespace BrasaRix.Desktop;

/// <summary>
/// Where the Codex runtime lives. An installed program runs from
/// &lt;installation&gt;\versions\&lt;payload id&gt;; Codex releases are shared by all versions under
/// &lt;installation&gt;\codex\&lt;version&gt;\&lt;content id&gt;, with a "current" file naming the active one.
/// A program run from anywhere else uses the Codex folder beside it.
/// </summary>
internal static class StudioCodexRuntime
{
    /// <summary>The installation folder, or null when the program does not run from an installed version.</summary>
    internal static string? InstallationRoot
    {
        get
        {
            var version = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            return version.Parent is { Name: "versions", Parent: { } installation } ? installation.FullName : null;
        }
    }

    internal static string SharedDirectory(string installation, string version)
        => Path.Combine(Path.GetFullPath(installation), "codex", version);

    /// <summary>The active shared release of this version when one is installed, else the bundled folder.</summary>
    internal static string ActiveDirectory(string version)
    {
        if (InstallationRoot is { } installation)
        {
            var releases = SharedDirectory(installation, version);
            var pointer = Path.Combine(releases, "current");
            if (File.Exists(pointer))
            {
                var current = File.ReadAllText(pointer).Trim();
                if (current.Length == 64 && current.All(char.IsAsciiHexDigitLower) && Directory.Exists(Path.Combine(releases, current)))
                    return Path.Combine(releases, current);
            }
        }
        return Path.Combine(AppContext.BaseDirectory, "Codex");
    }

    /// <summary>
    /// The runtime's identity: SHA-256 over every file's relative path and SHA-256, in ordinal
    /// path order, as 64 lower-case hex characters; null when the folder does not exist.
    /// </summary>
    internal static string? ContentId(string directory)
    {
        if (!Directory.Exists(directory)) return null;
        var root = Path.GetFullPath(directory);
        var manifest = new StringBuilder();
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                     .Select(path => Path.GetRelativePath(root, path).Replace('\\', '/'))
                     .Order(StringComparer.Ordinal))
        {
            using var stream = File.OpenRead(Path.Combine(root, file));
            manifest.Append(file).Append('\n').Append(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(manifest.ToString()))).ToLowerInvariant();
    }
}

namespace BrasaRix.Desktop;

internal static class EvteRiaRootLocator
{
    private const string IndexFileName = "index.html";
    private const string BrasaRixConfiguration = "Configurations/CONFIGURATION_BRASARIX.js";

    /// <summary>
    /// A non-blank explicit path must itself be a root; no search happens and a wrong path throws.
    /// </summary>
    internal static string Find(string? explicitPath)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath)) return Validate(explicitPath);
        // The working folder is searched before the program folder, so a checkout under the
        // working folder wins.
        return Search(Environment.CurrentDirectory, AppContext.BaseDirectory);
    }

    /// <summary>
    /// An installed program's own EvteRiaRoot bundle outranks a checkout found from the caller's
    /// workspace; an explicit path outranks both, and without a bundle the workspace is searched
    /// as before, then the installed folder.
    /// </summary>
    internal static string Find(string? explicitPath, string installed, string workspace)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath)) return Validate(explicitPath);
        var bundled = Path.Combine(installed, "EvteRiaRoot");
        if (IsEvteRiaRoot(bundled)) return Path.GetFullPath(bundled);
        return Search(workspace, installed);
    }

    private static string Search(params string[] starts)
    {
        foreach (var start in starts)
        {
            // Each ancestor up to the drive root is tried as the root itself, then its
            // EvteRiaRoot child, then EvteRia/EvteRiaRoot.
            for (var cursor = new DirectoryInfo(start); cursor is not null; cursor = cursor.Parent)
            {
                if (IsEvteRiaRoot(cursor.FullName)) return cursor.FullName;
                var child = Path.Combine(cursor.FullName, "EvteRiaRoot");
                if (IsEvteRiaRoot(child)) return Path.GetFullPath(child);
                var nestedCheckout = Path.Combine(cursor.FullName, "EvteRia", "EvteRiaRoot");
                if (IsEvteRiaRoot(nestedCheckout)) return Path.GetFullPath(nestedCheckout);
            }
        }
        throw new DirectoryNotFoundException("EvteRiaRoot was not found in this checkout or in a sibling EvteRia repository. Pass --evteria-root with its full path.");
    }

    private static string Validate(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!IsEvteRiaRoot(fullPath)) throw new DirectoryNotFoundException($"The selected directory is not a EvteRiaRoot checkout: {fullPath}");
        return fullPath;
    }

    /// <summary>
    /// Both files must exist; a folder with only index.html does not count.
    /// </summary>
    private static bool IsEvteRiaRoot(string path) =>
        File.Exists(Path.Combine(path, IndexFileName)) &&
        File.Exists(Path.Combine(path, BrasaRixConfiguration.Replace('/', Path.DirectorySeparatorChar)));
}

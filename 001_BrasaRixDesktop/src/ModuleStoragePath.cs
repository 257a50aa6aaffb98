/*
 * Rewrites a path so that none of its existing folders is a link, replacing linked ancestors with
 * their final targets, and throws after 32 redirections.
 */
namespace BrasaRix.Desktop;

// Resolves linked folders in a configured storage path to their final targets.
internal static class ModuleStoragePath
{
    internal static string ResolveConfigured(string path)
    {
        string resolved = Path.GetFullPath(path);
        for (int hops = 0; hops < 32; hops++)
        {
            var roots = new Stack<string>();
            // Popping from this stack visits ancestors from the root downward, so the outermost
            // link is handled first. Example: if folder A links to B, A/Modules/x becomes
            // B/Modules/x, and the scan restarts because B may hold links too.
            for (string? current = resolved; current != null; current = Path.GetDirectoryName(current)) roots.Push(current);
            bool redirected = false;
            while (roots.TryPop(out string? ancestor))
            {
                if (!Directory.Exists(ancestor) || (File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) == 0) continue;
                FileSystemInfo target = new DirectoryInfo(ancestor).ResolveLinkTarget(returnFinalTarget: true)
                    ?? throw new InvalidDataException("The configured module storage target is unavailable.");
                resolved = Path.GetFullPath(Path.Combine(target.FullName, Path.GetRelativePath(ancestor, resolved)));
                redirected = true;
                break;
            }
            if (!redirected) return resolved;
        }
        throw new InvalidDataException("The configured module storage contains too many linked folders.");
    }
}

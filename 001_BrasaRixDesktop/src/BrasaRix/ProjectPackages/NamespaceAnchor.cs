// The program's BrasaRix.ProjectPackages namespace: MapScreenshotService imports it and calls no member of it,
// so this file only declares the namespace.
namespace BrasaRix.ProjectPackages;

internal static class NamespaceAnchor
{
}

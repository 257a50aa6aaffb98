// The program's BrasaRix.MatrixWorkbench namespace: MapScreenshotService imports it and calls no member of it,
// so this file only declares the namespace.
namespace BrasaRix.MatrixWorkbench;

internal static class NamespaceAnchor
{
}

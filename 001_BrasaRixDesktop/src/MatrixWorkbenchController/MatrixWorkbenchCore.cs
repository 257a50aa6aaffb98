// The matrix workbench core that MapScreenshotService names through its MatrixCore alias; no member of it is
// called, so the type declares none.
namespace MatrixWorkbenchController;

internal static class MatrixWorkbenchCore
{
}

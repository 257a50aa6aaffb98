using Microsoft.Web.WebView2.Core;

namespace BrasaRix.Desktop;

// Browser environment options that keep timers and rendering active while the
// test browser is offscreen.
internal static class OffscreenBrowserTestRuntime
{
    /// <summary>
    /// These switches must be in place before the environment is created. They also stop occlusion
    /// detection from pausing the hidden view.
    /// </summary>
    internal static CoreWebView2EnvironmentOptions Options() => new(
        "--disable-background-timer-throttling --disable-renderer-backgrounding "
        + "--disable-features=CalculateNativeWinOcclusion");
}

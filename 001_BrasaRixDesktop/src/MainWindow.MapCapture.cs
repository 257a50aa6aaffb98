using System.Globalization;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>The Home map as the page shows it: its basemap presentation and a PNG of its view.</summary>
internal sealed partial class MainWindow
{
    internal Task<JsonObject> ReadMapPresentationAsync() =>
        MapScreenshotService.CaptureBrowserAsync(browser, "() => brasaRixReadMapPresentation()");

    internal Task<JsonObject> CaptureCurrentMapAsync(double scale) =>
        MapScreenshotService.CaptureBrowserAsync(browser, "() => brasaRixCaptureMap(" + scale.ToString(CultureInfo.InvariantCulture) + ")");
}

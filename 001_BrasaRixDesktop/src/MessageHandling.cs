using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>What a lab window does with a page message it could not carry out.</summary>
internal static class MessageHandling
{
    /// <summary>The page gets the localized error back and the studio's activity log keeps it.</summary>
    internal static Task ReportAsync(WebView2 browser, Exception exception)
    {
        var message = StudioLocalization.Text(exception.Message);
        StudioActivityStatus.Note("browser:message-error", "Page message", message, "error");
        browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "studio-message-error", message }));
        return Task.CompletedTask;
    }
}

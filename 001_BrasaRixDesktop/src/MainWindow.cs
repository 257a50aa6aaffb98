using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;

namespace BrasaRix.Desktop;

/// <summary>
/// The shell window: hosts the EvteRia page served by <see cref="EvteRiaContentHost"/> in
/// WebView2 and answers the page's native messages.
/// </summary>
internal sealed partial class MainWindow : Window
{
    private readonly EvteRiaContentHost host;
    private readonly DesktopOptions options;
    private readonly WebView2 browser = new();
    private bool uiRuntimeReady;
    private Exception? uiRuntimeInitializationError;

    internal MainWindow(EvteRiaContentHost host, DesktopOptions options)
    {
        this.host = host;
        this.options = options;
        Title = "BrasaRix";
        Width = 1440;
        Height = 900;
        Content = browser;
        Loaded += async (_, _) => await InitializeBrowserAsync();
        Closed += (_, _) => browser.Dispose();
    }

    private async Task InitializeBrowserAsync()
    {
        try
        {
            await browser.EnsureCoreWebView2Async();
            browser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            browser.CoreWebView2.Navigate(host.BaseAddress.ToString());
            uiRuntimeReady = true;
        }
        catch (Exception exception)
        {
            uiRuntimeInitializationError = exception;
            MessageBox.Show(this, exception.Message, "BrasaRix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // "desktop-window:<action>" strings come from the caption bridge that the content host
        // injects into the page.
        using var message = JsonDocument.Parse(e.WebMessageAsJson);
        if (message.RootElement.ValueKind != JsonValueKind.String) return;
        switch (message.RootElement.GetString())
        {
            case "desktop-window:minimize": WindowState = WindowState.Minimized; break;
            case "desktop-window:maximize": WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; break;
            case "desktop-window:close": Close(); break;
            case "desktop-window:drag": DragMove(); break;
        }
    }
}

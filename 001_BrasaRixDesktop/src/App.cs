using System.Windows;

namespace BrasaRix.Desktop;

/// <summary>
/// The desktop program's start: parses the command line, serves the EvteRia root on loopback and
/// opens the main window over it.
/// </summary>
internal sealed class App : Application
{
    [STAThread]
    private static int Main(string[] args)
    {
        var options = DesktopOptions.Parse(args);
        var host = EvteRiaContentHost.StartAsync(EvteRiaRootLocator.Find(options.EvteRiaRoot)).GetAwaiter().GetResult();
        try
        {
            var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
            var window = new MainWindow(host, options);
            app.MainWindow = window;
            window.Show();
            return app.Run();
        }
        finally
        {
            host.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}

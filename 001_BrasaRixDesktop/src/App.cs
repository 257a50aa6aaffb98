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
        // --self-test loads the studio off screen and runs its importer check (exit 0 on success).
        if (options.SelfTest) return DesktopWorkerSelfTest.Run(EvteRiaRootLocator.Find(options.EvteRiaRoot));
        if (options.StudyAreaCold is not null) return RunStudyAreaCold(options.StudyAreaCold);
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

    /// <summary>
    /// The new-process cold check that StudyAreaWorkflowRegression starts: project, expected saved
    /// model, evidence file. Exit 0 when the cold open matches, else the error on stderr and 1.
    /// </summary>
    private static int RunStudyAreaCold(IReadOnlyList<string> arguments)
    {
        try
        {
            StudyAreaWorkflowRegression.VerifyColdAsync(arguments[0], arguments[1], arguments[2]).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            return 1;
        }
    }
}

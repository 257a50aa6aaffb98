/*
 * Builds an off-screen WPF window holding the activity status bar, drives one SimulationActivity
 * through assignment, destination, physical, micro and saving phases, and checks the bar's text,
 * progress bar and Details box after each step. Pump runs the dispatcher for a set time so that
 * updates and timers can reach the controls before each check. True counts each check and throws
 * on the first failure. A worker thread floods updates while a heartbeat timer shows whether the
 * UI dispatcher still runs. The bar is saved as monitor-bar.png and a summary as verification.json
 * in the output folder.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Text.Json;
using BrasaRix.SimulationMonitoring;

namespace BrasaRix.Desktop;

/// <summary>Windowed geometric verification for the native status bar.</summary>
internal static class SimulationMonitorTests
{
    /// <summary>
    /// Returns 0 only if every check passes, because any failed check throws out of Run with its
    /// message.
    /// </summary>
    internal static int Run(string output)
    {
        int checks = 0;
        // Declared before the scope so that the worker lambda below can capture it.
        var monitor = null as SimulationActivity;
        Directory.CreateDirectory(output);
        // With OnExplicitShutdown, closing the window does not end the application; Shutdown is
        // called explicitly at the end.
        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // The far negative position and ShowActivated false keep the window off screen and out of
        // focus while it is still laid out and rendered.
        var window = new Window { Width = 1200, Height = 350, Left = -20000, Top = -20000, ShowActivated = false, ShowInTaskbar = false };
        var bar = StudioActivityStatus.CreateBar(window, null, new TextBlock());
        var status = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        status.Children.Add(bar);
        status.Children.Add(new Border { Background = Brushes.White });
        window.Content = status; window.Show();
        // Finds the controls by the bar's tree shape: a Decorator whose DockPanel child holds
        // exactly one DockPanel row; Single throws if that layout changes.
        var row = ((DockPanel)((Decorator)bar).Child).Children.OfType<DockPanel>().Single();
        var text = row.Children.OfType<TextBlock>().Single(); var progress = row.Children.OfType<ProgressBar>().Single();
        var details = row.Children.OfType<System.Windows.Controls.Primitives.ToggleButton>().Single();
        // The copyable Details TextBox sits in the Popup's Border, inside a StackPanel.
        var copy = ((StackPanel)((Border)((DockPanel)((Decorator)bar).Child).Children.OfType<System.Windows.Controls.Primitives.Popup>().Single().Child).Child).Children.OfType<TextBox>().Single();
        using (StudioActivityStatus.EnterScope(window))
        {
            monitor = SimulationActivity.Begin("Private road assignment");
            monitor.Update(new("assignment", 23, null, null, null, null, null, null, null, 0.00001));
            Pump(350);
            checks.True(text.Text.Contains("23") && progress.IsVisible, "Actual iteration must appear in the status bar.");
            var languageImages = new List<object>();
            // Twelve languages are checked, and each must show iteration 23 in its own wording.
            foreach (var language in new[] { "it", "en", "fr", "de", "es", "nl", "pt", "ru", "ja", "zh", "ko", "tr" })
            {
                StudioLocalization.SetLanguage(language, false);
                Pump(10);
                checks.True(text.Text.Contains(StudioLocalization.Format("Iteration {0}", 23)), "Iteration failed language switch: " + language);
                // "Â" is a common trace of mis-decoded UTF-8, and a literal "{0}" means a
                // placeholder was left unfilled.
                checks.True(!text.Text.Contains("Â") && !text.Text.Contains("{0}"), "Unexpanded translation field.");
                languageImages.Add(new { language, text = text.Text });
            }
            StudioLocalization.SetLanguage("it", false);
            monitor.Update(new(Phase: "destinations", Destinations: 170, TotalDestinations: 759));
            Pump(300);
            // 170/759 is about 0.22398, so the bar must be determinate and set to that fraction to
            // within 1e-9.
            checks.True(text.Text.Contains("170/759") && !progress.IsIndeterminate && Math.Abs(progress.Value - (170.0 / 759)) < .000000001, "Destination count/fraction.");
            // Four boundaries give three intervals; at 90 s of 180, one interval (0–60) is
            // complete, so "1/3" is expected, and the 900000 events must not show.
            monitor.SetIntervals([0, 60, 120, 180]);
            monitor.Update(new(Phase: "physical", SimulatedSeconds: 90, HorizonSeconds: 180, Events: 900_000));
            Pump(300);
            checks.True(text.Text.Contains(StudioLocalization.Format("Intervals {0}/{1}", 1, 3)) && !text.Text.Contains("900000"), "Physical progress reports completed intervals rather than engine events.");
            monitor.Update(new(Phase: "micro", SimulatedSeconds: 123.4, HorizonSeconds: 3600, Vehicles: 74));
            Pump(300);
            // 123.4/3600 is about 0.03428, the expected progress value.
            checks.True(text.Text.Contains("123") && text.Text.Contains("3600") && text.Text.Contains("74") && Math.Abs(progress.Value - 123.4 / 3600) < .000000001, "Real micro clock and vehicles.");
            // At 96 DPI one pixel equals one device-independent unit, so the bar's layout bounds
            // can crop the render directly.
            var image = new RenderTargetBitmap((int)status.ActualWidth, (int)status.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            image.Render(status);
            var bounds = bar.TransformToAncestor(status).Transform(new Point(0, 0));
            var cropped = new CroppedBitmap(image, new Int32Rect((int)bounds.X, (int)bounds.Y, (int)bar.ActualWidth, (int)bar.ActualHeight));
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(cropped));
            using (var stream = File.Create(Path.Combine(output, "monitor-bar.png"))) encoder.Save(stream);
            monitor.Phase("saving");
            Pump(300);
            checks.True(progress.IsIndeterminate && !text.Text.Contains("123"), "Phase transitions must clear stale physical counters.");
            var heartbeatCount = 0;
            // Over the worker's two seconds, a 20 ms timer would fire about 100 times on a free
            // dispatcher; requiring at least 20 shows updates did not block it.
            var heartbeat = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            heartbeat.Tick += (_, _) => heartbeatCount++;
            heartbeat.Start();
            var worker = Task.Run(() =>
            {
                var watch = Stopwatch.StartNew();
                long tick = 0;
                while (watch.Elapsed.TotalSeconds < 2)
                    monitor!.Update(new(Phase: "physical", Iteration: 3, SimulatedSeconds: tick++ % 3600, HorizonSeconds: 3600, Events: tick));
            });
            while (!worker.IsCompleted) Pump(25);
            // Rethrows any exception raised inside the worker.
            worker.GetAwaiter().GetResult();
            heartbeat.Stop();
            checks.True(heartbeatCount >= 20, "Worker telemetry starved the UI dispatcher.");
            details.IsChecked = true;
            Pump(100);
            // The language was set back to Italian, so the Details text is checked in Italian.
            checks.True(copy.Text.Contains("Ultimo aggiornamento"), "Full counters and freshness must be available in Details.");
            monitor.Update(new(Phase: "physical", Iteration: 17, SimulatedSeconds: 3600, HorizonSeconds: 3600));
            monitor.Phase("saving"); monitor.Complete("Completed"); monitor.Dispose();
            Pump(100);
            checks.True(!progress.IsVisible, "Completed simulation remains busy.");
            StudioLocalization.SetLanguage("en", false); Pump(30);
            // The same retained details must be shown again in English after the language switch.
            checks.True(copy.Text.Contains("Physical evaluation 17") && copy.Text.Contains("3600") && copy.Text.Contains("Completed"), "Retained counters must switch language.");
            checks.True(SimulationProgressProtocol.TryRead("BRASARIX_PROGRESS {\"Phase\":\"assignment\",\"Iteration\":11}", out var parsed) && parsed?.Iteration == 11, "Worker protocol.");
            // A line without the prefix and a prefixed line with broken JSON must both return
            // false.
            checks.True(!SimulationProgressProtocol.TryRead("arbitrary stderr", out _) && !SimulationProgressProtocol.TryRead("BRASARIX_PROGRESS {bad", out _), "Malformed worker diagnostics must remain harmless.");
            File.WriteAllText(Path.Combine(output, "verification.json"), JsonSerializer.Serialize(new { checks, heartbeats = heartbeatCount, languageImages, height = bar.ActualHeight }));
            window.Close(); application.Shutdown();
        }
        return 0;
    }

    /// <summary>
    /// Counts the check before testing it, so the count includes a failing check.
    /// </summary>
    private static void True(this ref int checks, bool value, string message) { checks++; if (!value) throw new Exception(message); }
    /// <summary>
    /// Blocks the caller while the dispatcher keeps working: a nested frame runs until a one-shot
    /// timer on the same dispatcher ends it after the given milliseconds.
    /// </summary>
    private static void Pump(int milliseconds)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; }; timer.Start();
        Dispatcher.PushFrame(frame);
    }
}

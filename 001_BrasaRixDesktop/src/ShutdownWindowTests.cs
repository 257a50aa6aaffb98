/*
 * Runs a desktop shutdown check and writes its verdict. Run first exercises the close dialog
 * through every button layout and choice. It then opens the real MainWindow against an
 * EvteRiaContentHost, waits by timer for the window's private ready flag, asks it to close once,
 * and records whether it closed without errors. Results go to shutdown.json in the output folder
 * and to standard output, and the exit code is 0 only on a clean close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BrasaRix.Desktop
{
    internal static class ShutdownWindowTests
    {
        /// <summary>
        /// For each layout and choice a dialog is shown modally. The checks run inside its message
        /// loop, and any failure is carried out and rethrown after ShowDialog returns.
        /// </summary>
        private static void CheckDialogs(String output)
        {
            (MessageBoxButton Buttons, MessageBoxResult[] Choices)[] cases =
            {
                (MessageBoxButton.YesNoCancel, new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel, MessageBoxResult.None }),
                (MessageBoxButton.OKCancel, new[] { MessageBoxResult.OK, MessageBoxResult.Cancel }),
                (MessageBoxButton.OK, new[] { MessageBoxResult.OK })
            };

            foreach ((MessageBoxButton buttons, MessageBoxResult[] choices) in cases)
            {
                foreach (MessageBoxResult choice in choices)
                {
                    // The far off-screen position, no activation and no taskbar entry keep the
                    // dialog from taking focus or appearing to the user while it is shown.
                    WorkspaceCloseDialog dialog = new WorkspaceCloseDialog(null, "Message", buttons)
                    {
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        Left = -20000d,
                        Top = -20000d,
                        ShowActivated = false,
                        ShowInTaskbar = false
                    };
                    Exception failure = null;

                    // The callback is queued before ShowDialog, so it runs inside the dialog's
                    // loop. ApplicationIdle priority lets layout run first, so ActualWidth and
                    // ActualHeight are set for the snapshot.
                    dialog.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                    {
                        try
                        {
                            if (dialog.TryFindResource("StudioPaper") == null || dialog.WindowStyle != WindowStyle.None)
                            {
                                throw new Exception("Close dialog lost the BrasaRix theme.");
                            }

                            Button[] actions = dialog.Actions.Children.OfType<Button>().ToArray();
                            if (buttons != MessageBoxButton.OK)
                            {
                                // Every layout except OK must offer a Cancel button that is both
                                // the Escape target and the Enter target.
                                if (!actions.Any(b => b.IsCancel && b.IsDefault && (MessageBoxResult)b.Tag == MessageBoxResult.Cancel))
                                {
                                    throw new Exception("Close dialog must default to Cancel.");
                                }
                            }

                            // Only the Yes choice on YesNoCancel saves a snapshot, written at 96
                            // DPI as close-dialog.png.
                            if (buttons == MessageBoxButton.YesNoCancel && choice == MessageBoxResult.Yes)
                            {
                                RenderTargetBitmap bitmap = new RenderTargetBitmap(
                                    (Int32)Math.Ceiling(dialog.ActualWidth),
                                    (Int32)Math.Ceiling(dialog.ActualHeight),
                                    96d, 96d, PixelFormats.Pbgra32);
                                bitmap.Render(dialog);
                                PngBitmapEncoder encoder = new PngBitmapEncoder();
                                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                                using (FileStream stream = File.Create(Path.Combine(output, "close-dialog.png")))
                                {
                                    encoder.Save(stream);
                                }
                            }

                            // The None choice dismisses the window without pressing a button, and
                            // the dialog is then expected to report Cancel.
                            if (choice == MessageBoxResult.None)
                            {
                                dialog.Close();
                            }
                            else
                            {
                                // A click is simulated by raising ClickEvent on the one button
                                // whose Tag equals the choice; Single throws if none or several
                                // match.
                                actions.Single(b => (MessageBoxResult)b.Tag == choice).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                            }
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                            // Closing here ends ShowDialog, so a failed check does not leave the
                            // modal loop waiting.
                            dialog.Close();
                        }
                    }));

                    dialog.ShowDialog();
                    if (failure != null)
                    {
                        throw failure;
                    }
                    if (dialog.Choice != (choice == MessageBoxResult.None ? MessageBoxResult.Cancel : choice))
                    {
                        throw new Exception("Close dialog returned the wrong choice.");
                    }
                }
            }
        }

        internal static Int32 Run(String root, String output)
        {
            Directory.CreateDirectory(output);
            EvteRiaContentHost host = EvteRiaContentHost.StartAsync(root, CancellationToken.None).GetAwaiter().GetResult();
            // OnExplicitShutdown keeps the dialogs closed in CheckDialogs from ending the
            // application before Run starts. The mode switches to OnMainWindowClose once
            // MainWindow exists.
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            CheckDialogs(output);

            List<String> errors = new List<String>();
            Boolean closed = false;
            MainWindow window = null;

            // Any unhandled UI exception is recorded and marked handled so it does not crash the
            // process, and the run then ends with exit code 1.
            app.DispatcherUnhandledException += (_, e) =>
            {
                errors.Add(e.Exception.ToString());
                e.Handled = true;
                app.Shutdown(1);
            };

            // Polls every 100 ms. After 120 seconds it gives up and records whether a close was
            // requested, along with the window's private initialization error. Until then it waits
            // for the private uiRuntimeReady field to be true and requests Close exactly once.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            DateTime started = DateTime.UtcNow;
            Boolean requested = false;
            timer.Tick += (_, _) =>
            {
                if (DateTime.UtcNow - started > TimeSpan.FromSeconds(120))
                {
                    timer.Stop();
                    // The private fields are read by reflection. A field that cannot be found
                    // yields null, which reads as an empty error here and as not ready in the
                    // readiness check.
                    Object runtimeError = typeof(MainWindow).GetField("uiRuntimeInitializationError", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(window);
                    errors.Add("Timed out waiting for the native window to close. Close requested=" + requested + "; runtime error=" + runtimeError?.ToString());
                    app.Shutdown(1);
                    return;
                }

                if (requested || window == null
                    || !((Boolean?)typeof(MainWindow).GetField("uiRuntimeReady", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(window)).GetValueOrDefault())
                {
                    return;
                }

                requested = true;
                try
                {
                    window.Close();
                }
                catch (Exception ex)
                {
                    errors.Add(ex.ToString());
                    app.Shutdown(1);
                }
            };

            try
            {
                // A new GUID in the pipe name gives each run its own agent pipe name.
                window = new MainWindow(host, DesktopOptions.Parse(new[] { "--evteria-root", root, "--agent-pipe", "shutdown-test-" + Guid.NewGuid().ToString("N") }));
                app.MainWindow = window;
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                window.Closed += (_, _) => closed = true;
                timer.Start();
                app.Run(window);
            }
            catch (Exception ex)
            {
                errors.Add(ex.ToString());
            }
            finally
            {
                // Stopping the timer and disposing the host happen even when window construction
                // throws.
                timer.Stop();
                host.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }

            // passed needs both a raised Closed event and no recorded error, so a window that
            // closed after an error still fails.
            var result = new { passed = closed && errors.Count == 0, closed, errors };
            File.WriteAllText(Path.Combine(output, "shutdown.json"), JsonSerializer.Serialize(result));
            Console.WriteLine(JsonSerializer.Serialize(result));
            return result.passed ? 0 : 1;
        }
    }
}

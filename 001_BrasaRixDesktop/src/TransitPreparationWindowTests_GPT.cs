/*
 * Drives the real preparation window end to end in two passes, first from a GTFS zip and then from
 * a saved plan, and checks the scenario file each pass writes. Run_GPT hosts a WPF Application
 * whose Startup handler opens each window modally. Run starts just before ShowDialog, waits for
 * the window to load and fills its private controls by reflection through Field, Type and Wait.
 * Edit writes each CSV into the project folder, drives the mapping dialog and hands its rows back
 * to the window. The process returns 0 only when both passes publish a scenario that keeps its CSV
 * tables and provenance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace BrasaRix.Desktop;

/// <summary>Real WPF guided-window publication acceptance.</summary>
internal static class TransitPreparationWindowTests_GPT
{
    /// <summary>
    /// Returns the process exit code. It stays 1 unless the Startup handler finishes both passes
    /// without an exception.
    /// </summary>
    internal static int Run_GPT(string path)
    {
        JsonObject config = TransitSimulationService_GPT.Read_GPT(path);
        var project = config["projectPath"]!.GetValue<string>();
        JsonObject configured = config["config"]!.AsObject();
        // The variable is process-wide, so it is set before any window is created.
        Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_NODE",
            config["node"]!.GetValue<string>());
        // OnExplicitShutdown keeps the app alive when each pass's window closes, so the second
        // pass can still open. The finally block below ends it.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        int exit = 1;
        app.Startup += async (_, _) =>
        {
            TransitPreparationWindow_GPT window = null!;
            try
            {
                // The false pass takes the GTFS route and the true pass takes the saved-plan
                // route. Both must succeed for exit to become 0.
                foreach (bool native in new[] { false, true })
                {
                    // The window is placed far off-screen and is not activated, so the run does
                    // not disturb the desktop. Rendering to a bitmap still works.
                    window = new TransitPreparationWindow_GPT(project)
                    {
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        Left = -20_000, Top = -20_000, ShowInTaskbar = false, ShowActivated = false
                    };
                    // Run is started before ShowDialog because ShowDialog blocks in a nested
                    // message loop. Run's awaits continue on that same dispatcher while the modal
                    // is open.
                    Task loaded = Run(window, configured, path, project, native);
                    window.ShowDialog();
                    // ShowDialog has returned, so the window is closed. Awaiting here rethrows any
                    // failure Run recorded.
                    await loaded;
                    if (!File.Exists(Path.Combine(project, window.PreparedPath_GPT!)))
                        throw new Exception("Prepared scenario not persisted");
                    JsonObject scenario = TransitSimulationService_GPT.Read_GPT(
                        Path.Combine(project, window.PreparedPath_GPT!));
                    // A native plan is stored under nativeSource, while a GTFS import is stored
                    // under model.
                    JsonNode source = scenario[native ? "nativeSource" : "model"]!;
                    if (!native)
                    {
                        // The cohorts CSV tags its row with userClass students. That category must
                        // reach both the demand entry and the users list.
                        if (source["demand"]![0]!["userClass"]!.GetValue<string>() != "students"
                            || !source["users"]!.AsArray().Any(u => u!["id"]!.GetValue<string>() == "students"))
                            throw new Exception("Imported category lost during preparation");
                    }

                    if (native)
                    {
                        // Only the native pass imports the dense rates matrix, whose layout must
                        // be recorded in provenance.
                        if (!scenario["provenance"]!["inputSources"]!.AsArray().Any(s =>
                                s!["layout"]?.GetValue<string>() == "origin-row/destination-column"))
                            throw new Exception("Dense matrix provenance lost");
                    }

                    // The expected counts follow from Run's three Edit calls: two access rows (Z01
                    // and Z02), one walk row, and one provenance entry per imported CSV.
                    if (source["access"]!.AsArray().Count != 2 || source["walks"]!.AsArray().Count != 1
                        || scenario["provenance"]!["inputSources"]!.AsArray().Count != 3)
                        throw new Exception("CSV mappings, walking or provenance lost during publication");
                }
                Console.WriteLine("PASS: real WPF guided GTFS and saved-plan selection, modal CSV mapping for demand/access/walks, retained sources and independent scenario publication.");
                exit = 0;
            }
            catch (Exception exception) { Console.Error.WriteLine(exception); }
            finally
            {
                // Closing the window and shutting down the app lets app.Run return, on success and
                // on failure alike.
                window?.Close();
                app.Shutdown();
            }
        };
        app.Run();
        return exit;
    }

    /// <summary>
    /// Reads a private instance field by name from the runtime type. A wrong name gives a null
    /// FieldInfo, so the call throws NullReferenceException.
    /// </summary>
    static T Field<T>(object owner, string name)
    {
        FieldInfo? field = owner.GetType().GetField(name,
            BindingFlags.Instance | BindingFlags.NonPublic);
        return (T)field!.GetValue(owner)!;
    }

    static async Task Wait(TransitPreparationWindow_GPT window, Func<bool> ready, string message)
    {
        // Polls every 80 ms for up to 40 s, about 500 checks. On timeout the window's status text
        // is added to the message.
        DateTime deadline = DateTime.UtcNow.AddSeconds(40);
        while (!ready())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException(message + ": " + Field<TextBlock>(window, "status").Text);
            await Task.Delay(80);
        }
    }

    static void Type(TransitPreparationWindow_GPT window, string field, string value) =>
        Field<TextBox>(window, field).Text = value;

    /// <summary>
    /// Fills one pass's form, imports three CSV tables through Edit, saves a screenshot and presses
    /// save. It returns once a prepared path exists.
    /// </summary>
    static async Task Run(TransitPreparationWindow_GPT window, JsonObject config, string fixturePath,
        string project, bool native)
    {
        HashSet<string> stopIds = null!;
        try
        {
            // The window starts busy, so no input is given until loading has finished.
            await Wait(window, () => window.IsLoaded && !Field<bool>(window, "busy"), "Initial preparation window");
            // Index 1 selects the saved-plan source and index 0 selects a GTFS file.
            Field<ComboBox>(window, "source").SelectedIndex = native ? 1 : 0;
            if (native)
                Field<ComboBox>(window, "versions").SelectedIndex = 0;
            else
                Type(window, "file", config["gtfsZip"]!.GetValue<string>());
            // Raising Click runs the button's handler directly, the same way a user click would.
            Field<Button>(window, "load").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // An enabled save button marks the end of supply reading. The busy flag alone could be
            // false before loading starts.
            await Wait(window, () => !Field<bool>(window, "busy")
                && Field<Button>(window, "save").IsEnabled, "Supply reading");
            if (!Field<DataGrid>(window, "demands").CanUserAddRows)
                throw new Exception("Demand rows cannot be entered");
            Field<CheckBox>(window, "scope").IsChecked = true;
            Field<CheckBox>(window, "waiting").IsChecked = true;
            Type(window, "evidence", "Native UI acceptance: historical supply and explicitly synthetic demand.");

            var demands = Field<System.Collections.ObjectModel.ObservableCollection<
                TransitPreparationWindow_GPT.DemandRow_GPT>>(window, "demandRows");
            if (native)
            {
                // Every timing row is given 600 seconds, so the native supply has a value for each
                // row.
                foreach (var row in Field<System.Collections.ObjectModel.ObservableCollection<
                    TransitPreparationWindow_GPT.TimingRow_GPT>>(window, "timingRows")) row.Seconds = "600";
                demands.Add(new TransitPreparationWindow_GPT.DemandRow_GPT
                { Origin = "A", Destination = "B", Passengers = "50" });
            }
            else
            {
                // The exact yyyy-MM-dd format with the invariant culture keeps the fixture date
                // independent of the machine locale.
                Field<DatePicker>(window, "date").SelectedDate = DateTime.ParseExact(
                    config["serviceDate"]!.GetValue<string>(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                Type(window, "start", config["periodStart"]!.GetValue<string>());
                Type(window, "end", config["periodEnd"]!.GetValue<string>());
                Type(window, "capacity", config["vehicleCapacity"]!.ToString());
                string route = config["routeIds"]![0]!.GetValue<string>();
                ListBox routes = Field<ListBox>(window, "routes");
                routes.SelectedItems.Clear();
                // Single throws unless exactly one route has the configured id, so a missing or
                // duplicated route fails the pass.
                routes.SelectedItem = routes.Items.Cast<TransitPreparationWindow_GPT.Choice_GPT>()
                    .Single(r => r.Id == route);
                JsonNode demand = config["demand"]![0]!;
                demands.Add(new TransitPreparationWindow_GPT.DemandRow_GPT
                {
                    Origin = demand["origin"]!.GetValue<string>(),
                    Destination = demand["destination"]!.GetValue<string>(),
                    Passengers = demand["passengers"]!.ToString(),
                    Departure = demand["departure"]!.GetValue<string>()
                });
            }

            // The loaded stop ids become the allowed endpoints for the access and walk CSVs. Edit
            // also passes them to each dialog.
            stopIds = Field<TransitPreparationWindow_GPT.Choice_GPT[]>(window, "stopChoices")
                .Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
            string from = native ? "A" : config["demand"]![0]!["origin"]!.GetValue<string>();
            string to = native ? "B" : config["demand"]![0]!["destination"]!.GetValue<string>();
            // This maps zone Z01 to the origin stop and Z02 to the destination stop, each with 60
            // s access and 90 s egress.
            await Edit("access", $"Zona;Fermata;Accesso;Egresso\nZ01;{from};60;90\nZ02;{to};60;90\n", stopIds);
            // This adds one walking link from the destination stop back to the origin, taking 1200
            // seconds.
            await Edit("walks", $"Da;A;Secondi\n{to};{from};1200\n", stopIds);
            // Native mode imports a dense matrix in which only Z01 to Z02 carries 50. GTFS mode
            // imports one cohort row of 350 students. Both are checked against the zone ids Z01
            // and Z02.
            await Edit(native ? "rates" : "cohorts", native
                ? "Origine;Z01;Z02\nZ01;0;50\nZ02;0;0\n"
                : "Origine;Destinazione;Passeggeri;Orario;userClass\nZ01;Z02;350;" + config["demand"]![0]!["departure"]!.GetValue<string>() + ";students\n",
                new HashSet<string>(new[] { "Z01", "Z02" }, StringComparer.Ordinal));
            Field<CheckBox>(window, "scope").IsChecked = true;
            // The short delay and the layout pass let the window finish arranging its controls
            // before it is captured.
            await Task.Delay(200); window.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(Path.Combine(Path.GetDirectoryName(fixturePath)!,
                native ? "preparation-native_GPT.png" : "preparation-gtfs_GPT.png"))) encoder.Save(stream);
            Field<Button>(window, "save").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // This also stops waiting once busy clears without a path, so a failed save ends here
            // instead of timing out.
            await Wait(window, () => window.PreparedPath_GPT != null
                || !Field<bool>(window, "busy"), "Prepared input save");
            if (window.PreparedPath_GPT == null) throw new Exception(Field<TextBlock>(window, "status").Text);
        }
        catch
        {
            // Closing the window makes ShowDialog return in Run_GPT, where awaiting this task
            // rethrows the error. Without it the modal would block forever.
            window?.Close();
            throw;
        }

        async Task Edit(string kind, string data, ISet<string> endpoints)
        {
            // A fresh GUID name stops the three imports and the two passes from overwriting each
            // other's files.
            string csv = Path.Combine(project, "ui-" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(csv, data);
            var dialog = new TransitCsvWindow_GPT(project, kind, stopIds, endpoints)
            {
                Owner = window,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20_000,
                Top = -20_000,
                ShowInTaskbar = false,
                ShowActivated = false
            };
            Exception? failure = null;
            // The dialog is driven from its Loaded handler because ShowDialog blocks until the
            // dialog closes.
            dialog.Loaded += async (_, _) =>
            {
                try
                {
                    dialog.Read_GPT(csv);
                    // Reading a path that does not exist must throw FileNotFoundException. Any
                    // other outcome, including success, fails the test.
                    try { dialog.Read_GPT(csv + ".missing"); throw new Exception("Missing CSV accepted"); }
                    catch (FileNotFoundException) { }
                    // After the failed read, the import button must not still offer the rows from
                    // the earlier successful read.
                    if (Field<Button>(dialog, "import").IsEnabled)
                        throw new Exception("Failed CSV read retained a stale import");
                    // The file is read again so the mapping below works on valid rows.
                    dialog.Read_GPT(csv);
                    if (native && kind == "rates")
                    {
                        // For the rates matrix, layout index 1 is chosen and only the origin is
                        // mapped, to column 0. The zone columns form the destinations.
                        Field<ComboBox>(dialog, "layout").SelectedIndex = 1;
                        Field<Dictionary<string, ComboBox>>(dialog, "mapping")["origin"].SelectedIndex = 0;
                    }
                    else
                    {
                        // For other kinds, each field is mapped to the column at the same
                        // position. This relies on Fields_GPT listing fields in the same order as
                        // the CSV headers.
                        int expected = 0;
                        foreach (string field in TransitCsv_GPT.Fields_GPT(kind))
                            Field<Dictionary<string, ComboBox>>(dialog, "mapping")[field].SelectedIndex = expected++;
                    }

                    await Task.Delay(100); dialog.UpdateLayout();
                    if (kind == "cohorts")
                    {
                        var bitmap = new RenderTargetBitmap((int)dialog.ActualWidth, (int)dialog.ActualHeight, 96, 96,
                            System.Windows.Media.PixelFormats.Pbgra32);
                        bitmap.Render(dialog);
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bitmap));
                        using FileStream stream = File.Create(Path.Combine(Path.GetDirectoryName(fixturePath)!,
                            "csv-mapping_GPT.png"));
                        encoder.Save(stream);
                    }

                    Field<Button>(dialog, "import").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    if (dialog.Rows_GPT == null)
                        throw new Exception(Field<TextBlock>(dialog, "status").Text);
                }
                catch (Exception exception) { failure = exception; dialog.Close(); }
            };
            // Only a true result counts as accepted. A closed dialog with no recorded error still
            // fails.
            if (dialog.ShowDialog() != true) throw failure ?? new Exception("CSV modal did not accept input");
            // The imported rows and their provenance go back to the main window. They are the
            // source of the access, walks and inputSources checked later.
            window.ApplyTable_GPT(kind, dialog.Rows_GPT, dialog.Provenance_GPT);
            await Task.Yield();
        }
    }
}

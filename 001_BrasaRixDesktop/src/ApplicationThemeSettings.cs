/*
 * Keeps one application-wide theme name, loads it once from a JSON file, and saves changes by
 * writing a temporary file and then moving it over the settings file. Each successful Set raises
 * Changed. Attach re-colours a WPF window by rewriting its resource brushes and walking its visual
 * tree, and it remembers each property's pre-theme colour so that a later theme switch maps from
 * the source colour again. AttachBrowserAsync gives a WebView2 the stylesheet, a startup script
 * and theme messages after each navigation and on each change. The dialog from CreateDialog saves
 * the chosen theme through Set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BrasaRix.Desktop;

/// <summary>
/// Stores the native application theme in the local application-data
/// directory. The default keeps the application's original palette and
/// substitutes no colours.
/// </summary>
internal static class ApplicationThemeSettings
{
    /// <summary>
    /// Read and Set accept only these names. The dialog lists the same four values in its own
    /// array.
    /// </summary>
    internal static readonly string[] Themes = ["original", "light", "dark", "contrast"];
    /// <summary>
    /// Marks windows that are already attached without keeping them alive. The stored object is
    /// only a placeholder.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> Windows = [];

    /// <summary>
    /// Loaded once when the type initializes. Read falls back to "original", so this always holds a
    /// value from Themes, and only Set changes it afterwards.
    /// </summary>
    internal static string Current { get; private set; } = Read();

    internal sealed record Colours(
        string Paper,
        string Panel,
        string Ink,
        string Muted,
        string Rule,
        string Focus,
        string Caption,
        string CaptionInk,
        string Hover);

    /// <summary>
    /// A set BRASARIX_THEME_SETTINGS value is used as the full file path, with nothing appended.
    /// </summary>
    internal static string SettingsPath =>
        Environment.GetEnvironmentVariable("BRASARIX_THEME_SETTINGS")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Contoso", "BrasaRix", "application-theme.json");

    /// <summary>
    /// "light" has no arm of its own, so it and any unknown name get the default palette. That
    /// palette differs from "original" only in Focus, Caption and Hover.
    /// </summary>
    internal static Colours For(string theme) => theme switch
    {
        "original" => new Colours("#FFFFFF", "#F5F7F8", "#29414D", "#657986", "#DCE4E8", "#C74B16", "#315F78", "#FFFFFF", "#FFF3EA"),
        "dark" => new Colours("#202C31", "#162025", "#E8F1F2", "#AFC2C7", "#53666E", "#96CADB", "#305F73", "#FFFFFF", "#354A54"),
        "contrast" => new Colours("#000000", "#000000", "#FFFFFF", "#FFFFFF", "#FFFFFF", "#FFFF00", "#000000", "#FFFFFF", "#263238"),
        _ => new Colours("#FFFFFF", "#F5F7F8", "#29414D", "#657986", "#DCE4E8", "#305F73", "#305F73", "#FFFFFF", "#E8F1F4")
    };

    /// <summary>
    /// Builds a new record on each access, so it always reflects the Current in effect at that
    /// moment.
    /// </summary>
    internal static Colours Palette => For(Current);
    /// <summary>
    /// Raised by Set after Current changes. Attached windows and browsers subscribe to it.
    /// </summary>
    internal static event Action? Changed;

    private static string Read()
    {
        try
        {
            // The file holds a JSON string such as "dark" in quotes. A JSON null deserializes to
            // null and falls through to the default below.
            string? theme = JsonSerializer.Deserialize<string>(File.ReadAllText(SettingsPath));
            // An unlisted name such as "sepia" gives "original".
            return theme is not null && Themes.Contains(theme) ? theme : "original";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing file or folder raises an IOException subclass, so the first run and a
            // corrupt file both start with "original".
            return "original";
        }
    }

    internal static void Set(string theme, bool persist = true)
    {
        // Validation happens before any disk write, so a rejected name never reaches the file.
        if (!Themes.Contains(theme))
            throw new InvalidDataException("Unsupported application theme.");

        if (persist)
        {
            string path = SettingsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The unique temporary name in the same folder means a failed write leaves the
            // previous settings file as it was.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(theme));
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is gone. After a failure it is
                // removed, and the exception still propagates before Current or Changed are
                // touched.
                if (File.Exists(temp))
                    File.Delete(temp);
            }
        }

        // With persist false the theme changes only in memory, for this process.
        Current = theme;
        Changed?.Invoke();
    }

    /// <summary>
    /// Parses hex strings such as "#305F73" into a brush.
    /// </summary>
    private static System.Windows.Media.Brush Brush(string colour) =>
        (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colour)!;

    /// <summary>
    /// Re-colours the window's own controls. Browsers, canvases, shapes,
    /// images and elements tagged as data visuals retain their source colours.
    /// </summary>
    internal static void Attach(System.Windows.Window window)
    {
        // A second Attach on the same window returns here, so handlers are never registered twice.
        if (Windows.TryGetValue(window, out _))
            return;

        Windows.Add(window, new object());
        // Maps each (element, property) pair to its pre-theme colour and to the colour last
        // applied, in Color.ToString form such as "#FFFFFFFF".
        var original = new Dictionary<(System.Windows.DependencyObject, System.Windows.DependencyProperty), (string Colour, string Applied)>();
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(150)
        };
        // Starts true so the first timer tick repaints.
        bool dirty = true;

        void Paint(System.Windows.DependencyObject node, System.Windows.DependencyProperty property)
        {
            // Data-bound properties and non-solid brushes are left alone.
            if (System.Windows.Data.BindingOperations.IsDataBound(node, property) ||
                node.GetValue(property) is not System.Windows.Media.SolidColorBrush brush)
                return;

            var key = (node, property);
            string colour = brush.Color.ToString();
            // Trace: a white background painted in the dark theme is saved as ("#FFFFFFFF",
            // "#FF202C31"). On a later switch the value still equals Applied, so white is mapped
            // again. If other code has set a different colour, that colour becomes the new source.
            string restoreColour = original.TryGetValue(key, out var saved) && colour == saved.Applied
                ? saved.Colour : colour;
            var palette = Palette;
            // White and black mean different things for text and for surfaces. For example, white
            // text becomes Ink, while a white background becomes Paper.
            bool forText = property == System.Windows.Controls.Control.ForegroundProperty ||
                property == System.Windows.Controls.TextBlock.ForegroundProperty;
            // In "original" the remembered source colour is put back unchanged. Only fully opaque
            // colours in this list are recognised.
            string? canonical = Current == "original" ? restoreColour : restoreColour.ToUpperInvariant() switch
            {
                "#FFFFFFFF" when !forText => palette.Paper,
                "#FFFFFFFF" => palette.Ink,
                "#FF000000" when forText => palette.Ink,
                "#FF000000" => palette.Panel,
                "#FFF7F9FA" => palette.Paper,
                "#FFF5F7F8" or "#FFF8FAFC" or "#FFF1F5F9" or "#FFF6F8FA"
                    or "#FFF3F4F6" or "#FFF9FAFB" or "#FFF0F0F0" => palette.Panel,
                "#FF29414D" or "#FF112235" or "#FF17324D" or "#FF1E293B"
                    or "#FF334155" or "#FF111827" => palette.Ink,
                "#FF657986" or "#FF808080" or "#FF708090" => palette.Muted,
                "#FFDCE4E8" or "#FFD3D3D3" => palette.Rule,
                _ => null
            };
            // Unlisted colours are neither changed nor recorded.
            if (canonical is null)
                return;

            var replacement = (System.Windows.Media.SolidColorBrush)Brush(canonical);
            original[key] = (restoreColour, replacement.Color.ToString());
            // The brush is written only when it differs. SetCurrentValue changes the effective
            // value without replacing the property's existing value source.
            if (colour != replacement.Color.ToString())
                node.SetCurrentValue(property, replacement);
        }

        void Apply(System.Windows.DependencyObject node)
        {
            // Returning before the recursion also skips every descendant of an excluded element.
            if (node is Microsoft.Web.WebView2.Wpf.WebView2 or System.Windows.Controls.Canvas or System.Windows.Shapes.Shape or System.Windows.Controls.Image ||
                (node is System.Windows.FrameworkElement { Tag: "studio-data-visual" }))
                return;

            if (node is System.Windows.Controls.Panel)
                Paint(node, System.Windows.Controls.Panel.BackgroundProperty);
            if (node is System.Windows.Controls.Border)
            {
                Paint(node, System.Windows.Controls.Border.BackgroundProperty);
                Paint(node, System.Windows.Controls.Border.BorderBrushProperty);
            }
            if (node is System.Windows.Controls.Control)
            {
                Paint(node, System.Windows.Controls.Control.BackgroundProperty);
                Paint(node, System.Windows.Controls.Control.ForegroundProperty);
                Paint(node, System.Windows.Controls.Control.BorderBrushProperty);
            }
            if (node is System.Windows.Controls.TextBlock)
                Paint(node, System.Windows.Controls.TextBlock.ForegroundProperty);

            // This is a depth-first walk. Elements that join the visual tree later are reached by
            // later timer ticks.
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
            for (int index = 0; index < count; index++)
                Apply(System.Windows.Media.VisualTreeHelper.GetChild(node, index));
        }

        // Resets the window's resource brushes and then repaints the tree. StudioAccent and
        // StudioCard are chosen here rather than from Colours.
        void Refresh()
        {
            var p = Palette;
            foreach ((string key, string value) in new[]
            {
                ("StudioPaper", p.Paper), ("StudioPanel", p.Panel), ("StudioInk", p.Ink),
                ("StudioRule", p.Rule), ("StudioFocus", p.Focus), ("StudioHover", p.Hover), ("StudioMuted", p.Muted)
            })
            {
                window.Resources[key] = Brush(value);
            }
            window.Resources["StudioAccent"] = Brush(Current is "dark" or "contrast" ? "#FFB077" : "#C74B16");
            window.Resources["StudioCard"] = Brush(Current == "dark" ? "#2B3D45" : Current == "contrast" ? "#162126" : "#EDF3F5");
            window.Background = Brush(p.Panel);
            window.Foreground = Brush(p.Ink);
            // If Surface gives null or something that is not a DependencyObject, the whole window
            // is walked.
            Apply(LabWindow.Surface(window) as System.Windows.DependencyObject ?? window);
        }

        // Layout passes only set a flag. The timer turns any number of them into at most one
        // repaint per tick.
        window.LayoutUpdated += (_, _) => dirty = true;
        timer.Tick += (_, _) =>
        {
            if (!dirty)
                return;
            dirty = false;
            Apply(LabWindow.Surface(window) as System.Windows.DependencyObject ?? window);
        };
        // Loaded refreshes again and only then starts the timer.
        window.Loaded += (_, _) => { Refresh(); timer.Start(); };
        Changed += Refresh;
        // Unsubscribing from the static event on close means Changed stops repainting this window
        // and no longer refers to it.
        window.Closed += (_, _) =>
        {
            Changed -= Refresh;
            timer.Stop();
            original.Clear();
        };
        // Paints at once, before the window has loaded.
        Refresh();
    }

    /// <summary>
    /// Uses browser.CoreWebView2 directly, so the control must already be initialised.
    /// </summary>
    internal static async Task AttachBrowserAsync(Microsoft.Web.WebView2.Wpf.WebView2 browser)
    {
        // Serves the embedded theme stylesheet to pages that request it and
        // injects the theme script into every new document.
        browser.CoreWebView2.AddWebResourceRequestedFilter(
            "*://*/results-studio/application-theme.css",
            Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.Stylesheet);
        browser.CoreWebView2.WebResourceRequested += (_, e) =>
        {
            // The filter matches any host, but only this exact path is answered.
            if (new Uri(e.Request.Uri).AbsolutePath != "/results-studio/application-theme.css")
                return;
            // Each request reads the embedded stylesheet again into a new stream, rewound to
            // position 0 so the response is read from the start.
            using var theme = typeof(ApplicationThemeSettings).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Results.application-theme.css")!;
            MemoryStream stream = new();
            theme.CopyTo(stream);
            stream.Position = 0;
            e.Response = browser.CoreWebView2.Environment.CreateWebResourceResponse(
                stream, 200, "OK", "Content-Type: text/css; charset=utf-8");
        };

        using var script = typeof(ApplicationThemeSettings).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Results.application-theme.js")!;
        using var styleStream = typeof(ApplicationThemeSettings).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Results.application-theme.css")!;
        using var styleReader = new StreamReader(styleStream);
        using var reader = new StreamReader(script);
        // The two JSON-serialised globals come before the script text. For example, "dark" becomes
        // globalThis.brasaRixApplicationTheme="dark".
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            $"globalThis.brasaRixApplicationTheme={JsonSerializer.Serialize(Current)}" +
            $";globalThis.brasaRixEmbeddedThemeCss={JsonSerializer.Serialize(styleReader.ReadToEnd())}" +
            ";" + reader.ReadToEnd());
        // Each completed navigation posts the current theme, for example
        // {"type":"studio-theme","theme":"dark"}.
        browser.CoreWebView2.NavigationCompleted += (_, _) =>
            browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "studio-theme",
                theme = Current
            }));
        // Posts the same message on every theme change. The null-conditional skips it once the
        // core is gone.
        void Broadcast() =>
            browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "studio-theme",
                theme = Current
            }));
        Changed += Broadcast;
        Window? window = LabWindow.Controller(browser);
        // When a controlling window is found, closing it removes Broadcast from Changed.
        if (window is not null) window.Closed += (_, _) => Changed -= Broadcast;
    }

    /// <summary>The current theme, as posted after each navigation.</summary>
    internal static Task SendSnapshotAsync(Microsoft.Web.WebView2.Wpf.WebView2 browser)
    {
        // Does nothing when CoreWebView2 is null and always returns an already completed task.
        browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "studio-theme", theme = Current }));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Holds the single open theme dialog, if any.
    /// </summary>
    private static Window? activeDialog;

    internal static void Show(Window owner)
    {
        // Calling Show again while the modal dialog is open brings that dialog forward instead of
        // opening another.
        if (activeDialog is not null)
        {
            activeDialog.Activate();
            return;
        }

        Window dialog = CreateDialog(owner);
        activeDialog = dialog;
        // The finally block clears the field even if ShowDialog throws, so a later Show can open a
        // new dialog.
        try { dialog.ShowDialog(); }
        finally { activeDialog = null; }
    }

    internal static Window CreateDialog(Window owner)
    {
        Window dialog = new()
        {
            Owner = LabWindow.DialogHost(owner),
            Title = "Application theme · BrasaRix",
            Width = 490,
            Height = 330,
            MinWidth = 420,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        StudioTheme.Apply(dialog);

        StackPanel content = new() { Margin = new Thickness(24) };
        dialog.Content = content;
        content.Children.Add(new TextBlock
        {
            Text = "Application theme",
            FontSize = 24,
            Margin = new Thickness(0, 0, 0, 12)
        });
        content.Children.Add(new TextBlock
        {
            Text = "One theme for all application windows. Map layers and chart colours retain their meaning.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        });

        // With SelectedValuePath set to Tag, SelectedValue is the theme name, so assigning Current
        // selects the matching item.
        ComboBox choices = new() { SelectedValuePath = "Tag" };
        foreach ((string value, string label) in new[]
        {
            ("original", "BrasaRix"), ("light", "Light"), ("dark", "Dark"),
            ("contrast", "High contrast")
        })
        {
            choices.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }
        choices.SelectedValue = Current;
        choices.Tag = "application-theme-choice";
        System.Windows.Automation.AutomationProperties.SetName(choices, "Application theme");
        content.Children.Add(choices);

        TextBlock error = new() { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
        content.Children.Add(error);
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
        content.Children.Add(buttons);
        // IsCancel makes Escape act as Cancel, and IsDefault makes Enter act as Save.
        foreach (string label in new[] { "Cancel", "Save" })
        {
            Button button = new()
            {
                Content = label,
                Tag = label,
                Margin = new Thickness(8, 0, 0, 0),
                IsCancel = label == "Cancel",
                IsDefault = label == "Save"
            };
            button.Click += (_, _) =>
            {
                if (label == "Cancel") { dialog.Close(); return; }
                try
                {
                    // Set persists the choice. If it throws an IOException or
                    // UnauthorizedAccessException, the dialog stays open with the message shown
                    // and Current unchanged.
                    Set((string)choices.SelectedValue!);
                    dialog.Close();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    error.Text = ex.Message;
                }
            };
            buttons.Children.Add(button);
        }
        return dialog;
    }
}

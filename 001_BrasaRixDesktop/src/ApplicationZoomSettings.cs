/*
 * Keeps one application-wide zoom percentage, read from a JSON file when the class is first used
 * and saved through Set, and applies it to WPF windows and WebView2 browsers. Attach scales each
 * window's browser-free subtrees through their LayoutTransform, resizes owned dialogs and scales
 * the WindowChrome caption height. AttachBrowserAsync instead drives the browser's own ZoomFactor
 * and informs the page. Both register on the static Changed event, so each Set call re-applies the
 * new value everywhere. A page can ask for a new value with a prefixed web message, which goes
 * through Set and so is saved and broadcast.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shell;

namespace BrasaRix.Desktop;

internal static class ApplicationZoomSettings
{
    /// <summary>
    /// The environment variable, when set, replaces the default path under local application data.
    /// </summary>
    internal static string SettingsPath =>
        Environment.GetEnvironmentVariable("BRASARIX_ZOOM_SETTINGS") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Moving Projects", "BrasaRix", "application-zoom.json");
    /// <summary>
    /// Weak tables mark windows and browsers as attached, so each is attached once without being
    /// kept alive by this class.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> Windows = [];
    private static readonly ConditionalWeakTable<WebView2, object> Browsers = [];
    /// <summary>
    /// Read falls back to 100 when the file is missing, unreadable, malformed or holds a value
    /// Valid rejects.
    /// </summary>
    internal static int Current { get; private set; } = Read();
    /// <summary>
    /// Accepts 75 to 150 in steps of 5: 110 passes, 112 and 160 do not.
    /// </summary>
    static bool Valid(int percent) => percent is >= 75 and <= 150 && percent % 5 == 0;
    static int Read() { try { var value = JsonSerializer.Deserialize<int>(File.ReadAllText(SettingsPath)); return Valid(value) ? value : 100; } catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return 100; } }
    static event Action? Changed;
    /// <summary>
    /// Remembers an element's transform before scaling, the group this class set, the percent that
    /// group was built for and the window currently holding it.
    /// </summary>
    sealed class ElementScale(Window owner, Transform original)
    {
        internal Window Owner = owner;
        internal Transform Original = original;
        internal Transform? Applied;
        internal int Percent;
    }
    static readonly ConditionalWeakTable<FrameworkElement, ElementScale> Scales = new();
    internal static void Set(int percent, bool persist = true)
    {
        // Rejects before anything is written or changed.
        if (!Valid(percent)) throw new InvalidDataException("Unsupported application zoom.");
        if (persist)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Writing to a unique temporary file and moving it over the target replaces the file
            // in one step; finally removes the temporary file if the move did not happen.
            var temporary = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temporary, JsonSerializer.Serialize(percent)); File.Move(temporary, SettingsPath, true); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // Reached only after a successful save, so a failed write leaves Current and all
        // subscribers unchanged.
        Current = percent;
        Changed?.Invoke();
    }
    /// <summary>
    /// Merges logical and visual children, skipping duplicates because an element often appears in
    /// both trees.
    /// </summary>
    static IEnumerable<DependencyObject> Children(DependencyObject node)
    {
        HashSet<DependencyObject> seen = [];
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) if (seen.Add(child)) yield return child;
        if (node is Visual) for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
        { var child = VisualTreeHelper.GetChild(node, index); if (seen.Add(child)) yield return child; }
    }
    internal static void Attach(Window window)
    {
        if (Windows.TryGetValue(window, out _)) return;
        Windows.Add(window, new());
        var held = new HashSet<FrameworkElement>();
        var applying = false;
        WindowChrome? chrome = null;
        var captionHeight = 0d;
        var dialogWidth = double.NaN;
        var dialogHeight = double.NaN;
        var measuredDialog = false;
        // Restores the original transform only if the element still carries the group this class
        // set; a transform replaced by other code is left in place.
        void Release(FrameworkElement element)
        {
            held.Remove(element);
            if (Scales.TryGetValue(element, out var scale) && scale.Owner == window)
            {
                if (element.LayoutTransform == scale.Applied)
                    element.SetCurrentValue(FrameworkElement.LayoutTransformProperty, scale.Original);
                Scales.Remove(element);
            }
        }
        void Apply()
        {
            // Setting transforms and sizes raises LayoutUpdated, which calls Apply again; this
            // flag stops that re-entry.
            if (applying) return;
            applying = true;
            try
            {
                var targets = new HashSet<FrameworkElement>();
                // At 100 no targets are collected, so every held element is released below and
                // gets its original transform back.
                if (Current != 100 && window.Content is FrameworkElement root)
                {
                    Dictionary<DependencyObject, bool> hasBrowser = [];
                    HashSet<DependencyObject> visited = [];
                    // Memoized; the provisional false stops endless recursion if a node is reached
                    // again while its own answer is pending.
                    bool Browser(DependencyObject node)
                    {
                        if (hasBrowser.TryGetValue(node, out var has)) return has;
                        hasBrowser[node] = false;
                        return hasBrowser[node] = node is WebView2 || Children(node).Any(Browser);
                    }
                    // Descends only through nodes that contain a browser and scales the first
                    // browser-free element as a whole. A root grid holding a toolbar and a
                    // WebView2 is not scaled, the toolbar is, and the WebView2 is skipped because
                    // it zooms through ZoomFactor.
                    void Collect(DependencyObject node)
                    {
                        if (!visited.Add(node) || node is WebView2) return;
                        if (!Browser(node) && node is FrameworkElement element) { targets.Add(element); return; }
                        foreach (var child in Children(node)) Collect(child);
                    }
                    Collect(root);
                }
                foreach (var element in held.Where(element => !targets.Contains(element)).ToArray()) Release(element);
                foreach (var element in targets)
                {
                    // The original transform is captured the first time an element is seen.
                    if (!Scales.TryGetValue(element, out var scale)) { scale = new(window, element.LayoutTransform); Scales.Add(element, scale); }
                    scale.Owner = window;
                    held.Add(element);
                    // Rebuilds only when the percent changed or the element's transform is no
                    // longer the applied group.
                    if (scale.Percent != Current || element.LayoutTransform != scale.Applied)
                    {
                        var group = new TransformGroup();
                        // A non-identity original is kept ahead of the scale inside the group.
                        if (!scale.Original.Value.IsIdentity) group.Children.Add(scale.Original);
                        group.Children.Add(new ScaleTransform(Current / 100d, Current / 100d));
                        scale.Applied = group;
                        scale.Percent = Current;
                        element.SetCurrentValue(FrameworkElement.LayoutTransformProperty, group);
                    }
                }
                // The loaded dialog's size is taken once as a base and scaled from it each time:
                // 400 wide at 125 becomes 500. NaN sizes are left as they are.
                if (window.IsLoaded && window.Owner != null && window is not LabWindow and not MainWindow)
                {
                    if (!measuredDialog) { dialogWidth = window.Width; dialogHeight = window.Height; measuredDialog = true; }
                    if (double.IsFinite(dialogWidth)) window.Width = dialogWidth * Current / 100d;
                    if (double.IsFinite(dialogHeight)) window.Height = dialogHeight * Current / 100d;
                }
                // The base caption height is taken again whenever a different WindowChrome object
                // is set; 32 at 150 becomes 48.
                var currentChrome = WindowChrome.GetWindowChrome(window);
                if (!ReferenceEquals(chrome, currentChrome))
                {
                    chrome = currentChrome;
                    captionHeight = currentChrome?.CaptionHeight ?? 0;
                }
                if (chrome != null && chrome.CaptionHeight != captionHeight * Current / 100d)
                    chrome.CaptionHeight = captionHeight * Current / 100d;
            }
            finally { applying = false; }
        }
        void Content(object? _, EventArgs __) => Apply();
        // LayoutUpdated fires often, so at 100 the tree walk is skipped.
        void Waiting(object? _, EventArgs __) { if (Current != 100) Apply(); }
        var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(Window))!;
        EventHandler contentChanged = Content;
        descriptor.AddValueChanged(window, contentChanged);
        EventHandler layoutChanged = Waiting;
        window.LayoutUpdated += layoutChanged;
        void Loaded(object? _, RoutedEventArgs __) => Apply();
        window.Loaded += Loaded;
        ApplicationZoomSettings.Changed += Apply;
        // On close, stops listening and restores every held element.
        void Unsubscribe(object? _, EventArgs __)
        {
            ApplicationZoomSettings.Changed -= Apply;
            descriptor.RemoveValueChanged(window, contentChanged);
            window.LayoutUpdated -= layoutChanged;
            foreach (var element in held.ToArray()) Release(element);
        }
        window.Closed += Unsubscribe;
        Apply();
    }
    internal static async Task AttachBrowserAsync(WebView2 browser)
    {
        if (Browsers.TryGetValue(browser, out _)) return;
        Browsers.Add(browser, new());
        // CoreWebView2 is used right away, so it must be initialized before this call.
        var core = browser.CoreWebView2;
        // Turning off the built-in zoom controls leaves Current as the only zoom source.
        core.Settings.IsZoomControlEnabled = false;
        browser.ZoomFactor = Current / 100d;
        void Apply()
        {
            try { if (browser.CoreWebView2 == null) return;
            // The tolerance avoids setting an equal factor again; a factor changed from outside
            // raises ZoomChanged, which sets it back to Current.
            if (Math.Abs(browser.ZoomFactor - Current / 100d) > .0001) browser.ZoomFactor = Current / 100d;
            core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "studio-application-zoom", percent = Current }));
            } catch (ObjectDisposedException) { ApplicationZoomSettings.Changed -= Apply; } }
        void ZoomChanged(object? _, EventArgs __) => Apply();
        void Completed(object? _, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs __) => Apply();
        using var stream = typeof(ApplicationZoomSettings).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Results.application-zoom.js")!;
        using var reader = new StreamReader(stream);
        // The percent is fixed when the script is registered; later changes reach the page through
        // the message Apply posts after each navigation.
        await core.AddScriptToExecuteOnDocumentCreatedAsync($"globalThis.brasaRixApplicationZoomPercent={Current.ToString(CultureInfo.InvariantCulture)};{reader.ReadToEnd()}");
        browser.ZoomFactorChanged += ZoomChanged;
        core.NavigationCompleted += Completed;
        ApplicationZoomSettings.Changed += Apply;
        void Receive(object? _, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message;
            try { message = e.TryGetWebMessageAsString(); } catch (ArgumentException) { return; }
            const string prefix = "desktop-application-zoom:";
            // Accepts only the prefix followed by plain digits: "desktop-application-zoom:125"
            // gives 125, while signs, spaces or values Valid rejects are ignored.
            if (!message.StartsWith(prefix, StringComparison.Ordinal) || !int.TryParse(message[prefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var percent) || !Valid(percent)) return;
            // If saving fails, the page gets an error message and Apply sends the current percent
            // again.
            try { Set(percent); } catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "studio-application-zoom-error", error = "Application zoom could not be saved." })); Apply(); }
        }
        core.WebMessageReceived += Receive;
        void Unsubscribe(object? _, EventArgs __)
        {
            ApplicationZoomSettings.Changed -= Apply;
        }
        // Only when Controller returns a window is the subscription removed on close; otherwise
        // Apply stays subscribed until the disposed-browser path removes it.
        var window = LabWindow.Controller(browser);
        if (window != null) window.Closed += Unsubscribe;
    }
}

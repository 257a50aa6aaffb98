/*
 * Shows delayed hover descriptions for command controls in a WPF window, and injects a hover-help
 * script and a numeric-inputs script into WebView2 browsers. A window-wide mouse-move handler
 * finds the nearest button, menu item, tab or combo box under the pointer and starts a two-second
 * timer. When the timer ticks, it opens one shared popup with a shortened description, but only if
 * the pointer is still over the enabled control. The popup, timer and current target are captured
 * locals shared by every handler, and Hide clears them on leave, click, wheel, deactivation or
 * close.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

/// <summary>
/// Delayed, window-styled tooltips for WPF-native study controls. The native Windows
/// ToolTip appears too quickly and uses the system tooltip colors.
/// </summary>
internal static class StudioHoverHelp
{
    /// <summary>
    /// Keys are held weakly, so each browser is registered once without the table keeping it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<WebView2, object> Browsers = new();

    internal static async Task AttachBrowserAsync(WebView2 browser)
    {
        if (Browsers.TryGetValue(browser, out _)) return;
        // The browser is registered before the await, so a second call made while the scripts load
        // returns early instead of adding them twice.
        Browsers.Add(browser, new object());
        using var stream = typeof(StudioHoverHelp).Assembly
            .GetManifestResourceStream("BrasaRix.Desktop.Results.hover-help.js")
            ?? throw new FileNotFoundException("Hover help script missing.");
        using var reader = new StreamReader(stream);
        // CoreWebView2 must already be initialized, and the combined script runs on each document
        // created afterward, not on the page already loaded.
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            reader.ReadToEnd() + "\n" + ResultsResources.Read("numeric-inputs.js"));
    }

    internal static void Attach(Window window)
    {
        var text = new TextBlock
        {
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 328,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
        };
        var popup = new Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            IsHitTestVisible = false,
            Placement = PlacementMode.MousePoint,
            HorizontalOffset = 12,
            VerticalOffset = 12,
            Child = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xC7, 0, 0, 0)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x4D, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Child = text,
            },
        };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        FrameworkElement? target = null;
        MouseEventHandler? leave = null;
        // Unsubscribing the leave handler from the old target keeps handlers from piling up as the
        // pointer moves between controls.
        void Hide(object? _, EventArgs? __)
        {
            timer.Stop();
            popup.IsOpen = false;
            if (target is not null && leave is not null) target.MouseLeave -= leave;
            target = null;
        }
        leave = (_, __) => Hide(null, null);
        timer.Tick += (_, __) =>
        {
            timer.Stop();
            // The control is checked again because the pointer may have left, or the control may
            // have been disabled, during the two-second wait.
            if (target is null || !target.IsMouseOver || !target.IsEnabled) return;
            string description = Preview(Description(target));
            if (description.Length == 0) return;
            text.Text = description;
            popup.PlacementTarget = target;
            popup.IsOpen = true;
        };
        // Passing true makes the handler run even when child controls mark the event handled.
        window.AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler((_, args) =>
        {
            var command = Command(args.OriginalSource as DependencyObject);
            // Moving within the same control keeps the running timer instead of restarting it.
            if (ReferenceEquals(command, target)) return;
            Hide(null, null);
            if (command is null || !command.IsEnabled || Description(command).Length == 0) return;
            target = command;
            target.MouseLeave += leave;
            timer.Start();
        }), true);
        window.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, __) => Hide(null, null)), true);
        window.AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler((_, __) => Hide(null, null)), true);
        window.Deactivated += Hide;
        window.Closed += (_, __) => { Hide(null, null); popup.Child = null; };
    }

    /// <summary>
    /// Keeps the first sentence if it ends between index 8 and 139, e.g. "Save file. Then more"
    /// becomes "Save file." Text longer than 140 is cut at the last space at or before index 137 if
    /// that space is past 70, otherwise at 137, and gets an ellipsis.
    /// </summary>
    internal static string Preview(string? description)
    {
        string text = (description ?? "").Trim().TrimStart('#').Replace('\r', ' ').Replace('\n', ' ');
        if (text.Length == 0) return "";
        int end = text.IndexOfAny(new[] { '.', '!', '?' });
        if (end is >= 8 and < 140) text = text[..(end + 1)];
        if (text.Length <= 140) return text;
        int split = text.LastIndexOf(' ', 137);
        return text[..(split > 70 ? split : 137)].TrimEnd() + "…";
    }

    private static FrameworkElement? Command(DependencyObject? source)
    {
        for (var element = source; element is not null; element = Parent(element))
        {
            // Pointer positions inside a browser get no native popup, since the injected script
            // covers that content.
            if (element is WebView2) return null;
            if (element is FrameworkElement typed && (typed is ButtonBase or MenuItem or TabItem or ComboBox))
                return typed;
        }
        return null;
    }

    private static string Description(FrameworkElement element)
    {
        // A ToolTip object contributes its content, and any other tooltip value contributes its
        // string form.
        string text = element.ToolTip switch { ToolTip tip => tip.Content?.ToString() ?? "", var value => value?.ToString() ?? "" };
        if (!string.IsNullOrWhiteSpace(text)) return text;
        text = AutomationProperties.GetName(element);
        if (string.IsNullOrWhiteSpace(text))
            text = element switch { HeaderedContentControl header => Label(header.Header), ContentControl content => Label(content.Content), _ => null } ?? "";
        // Fallback names are wrapped as "Attiva «name»", while explicit tooltips are returned
        // unchanged.
        return string.IsNullOrWhiteSpace(text) ? "" : "Attiva «" + text.Trim() + "»";
    }

    private static string? Label(object? content) => content switch
    {
        string text => text.Replace("_", ""),
        TextBlock text => text.Text,
        AccessText text => text.Text,
        _ => null,
    };

    /// <summary>
    /// The visual tree is walked for Visual and Visual3D nodes and the logical tree otherwise, so
    /// content elements such as a Run still reach their control.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject node) => node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
        ? System.Windows.Media.VisualTreeHelper.GetParent(node)
        : LogicalTreeHelper.GetParent(node);
}

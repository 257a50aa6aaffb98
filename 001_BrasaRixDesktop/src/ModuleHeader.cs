/*
 * Replaces a window's native frame with a custom caption bar, then wraps the window's existing
 * content in a DockPanel that has a command rail above it and a status bar below it. Attach builds
 * these pieces and records them per window in a weak table. AddCommands and SetProject look that
 * record up later, so Attach must run first: AddCommands throws without it, and SetProject
 * silently does nothing. SetProjectAsync works out a display name through several fallbacks and
 * passes it to SetProject, which updates both the centred project text and the window title.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shell;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace BrasaRix.Desktop;

static class ModuleHeader {
    /// <summary>
    /// Weak keys let a window be collected while it still has an entry. ConditionalWeakTable.Add
    /// throws on a duplicate key, so attaching the same window twice fails at the Shells.Add call.
    /// </summary>
    static readonly ConditionalWeakTable<Window, Shell> Shells = new();
    /// <summary>Values owned by an attached module and the complete command set.</summary>
    internal sealed record Shell(string Module, TextBlock Project, TextBlock Status,
        WrapPanel Commands, Button? Example, Grid Caption);

    /// <summary>
    /// Returns null for any window that Attach never registered.
    /// </summary>
    internal static Shell? Get(Window owner)
        => Shells.TryGetValue(owner, out var shell) ? shell : null;
    /// <summary>
    /// Matching is exact and case-sensitive. Any unlisted key, including null, falls through to
    /// "Results", while the key "results" itself gives "Road Sim".
    /// </summary>
    internal static string Name(string module) => module switch {
        "parking" => "Parking",
        "observatory" => "Transit Manager",
        "signal" => "Signal",
        "choice" => "Behaviour",
        "demand" => "Demand",
        "users" => "Users",
        "profiles" => "Temporal profiles",
        "matrix" => "Matrices",
        "abm" => "Activity",
        "freight" => "Freight Logistics",
        "calendar-multimodal" => "BrasaRix Calendar Multimodal",
        "luti" => "Land Use",
        "transit-design" => "Transit Design",
        "elastic" => "Multimodal",
        "results" => "Road Sim",
        "transit-results" => "Transit Sim",
        "transit-simulation" => "BrasaRix Simulations · Transit",
        "pedestrian" => "Pedestrian Sim",
        "terrain" => "Terrain",
        "externalities" => "Emission Environment",
        "simulation" => "BrasaRix Simulations",
        "worksites" => "Worksite",
        "hydraulic" => "Hydraulic",
        "flood" => "Hydraulic · Allagamenti",
        "accessibility" => "Accessibility",
        "bikes" => "Bikes",
        "road-safety" => "Road Safety",
        _ => "Results",
        };

    /// <summary>
    /// Applies the studio header to a desktop window and, unless the window owns its workspace, extends the
    /// workspace host around the supplied content.
    /// </summary>
    internal static TextBlock Attach(Window owner, string module, Button? action = null,
        string? projectPath = null, bool ownsWorkspace = false) {
        // The content is detached here so it can be re-parented under root later, because a
        // UIElement can have only one parent. If Content is not a UIElement, for example plain
        // text, the cast throws.
        var content = (UIElement)owner.Content; owner.Content = null;
        var root = new DockPanel { Background = owner.Background };
        owner.WindowStyle = WindowStyle.None;
        // With WindowStyle.None the native title bar is gone. This chrome makes the top 40 pixels
        // behave as a draggable caption and keeps a 6-pixel resize border.
        WindowChrome.SetWindowChrome(owner, new() {
            CaptionHeight = 40, ResizeBorderThickness = new(6), GlassFrameThickness = new(0), CornerRadius = new(0),
            UseAeroCaptionButtons = false
        });
        // A borderless WPF window otherwise inherits the physical monitor size.  Keep the platform's
        // work-area bounds while preserving normal, restore and drag semantics.
        LabWindowChrome.Attach(owner);
        MaximizedWindowWorkArea.Attach(owner);
        var bar = new Grid { Height = 42, Tag = "studio-data-visual" };
        var identity = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(12, 0, 12, 0) };
        // Takes the widest frame in the icon, breaking ties by higher bit depth. First throws if
        // the icon has no frames. Freezing the result lets it be shared by the image and the mask
        // brush.
        var icon = System.Windows.Media.Imaging.BitmapDecoder.Create(
            new Uri("pack://application:,,,/BrasaRix;component/Assets/Brand/brasarix.ico"),
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad)
            .Frames.OrderByDescending(frame => frame.PixelWidth).ThenByDescending(frame => frame.Format.BitsPerPixel).First();
        icon.Freeze();
        var badge = new Grid { Width = 26, Height = 26, Margin = new(0, 0, 9, 0), IsHitTestVisible = false };
        RenderOptions.SetBitmapScalingMode(badge, BitmapScalingMode.HighQuality);
        var outline = new Grid();
        var iconMask = new ImageBrush(icon) { Stretch = Stretch.Uniform };
        iconMask.Freeze();
        // Runs for eight offsets, the 3×3 grid minus its centre. Each draws a white copy of the
        // icon's shape shifted by one pixel, which together form a one-pixel halo behind the real
        // icon.
        for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) if (x != 0 || y != 0)
            outline.Children.Add(new System.Windows.Shapes.Rectangle { Fill = Brushes.White, OpacityMask = iconMask,
                RenderTransform = new TranslateTransform(x, y) });
        badge.Children.Add(outline);
        badge.Children.Add(new Image { Source = icon });
        identity.Children.Add(badge);
        var label = new TextBlock { Text = Name(module), TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        identity.Children.Add(label);
        bar.Children.Add(identity);
        var project = new TextBlock {
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center
        };
        bar.Children.Add(project);
        var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        bar.Children.Add(controls);
        // Buttons are appended to controls in call order. Marking them hit-test visible in chrome
        // is what lets them receive clicks; otherwise the caption area would treat presses as
        // window drags.
        Button Caption(string glyph, string tooltip, Action execute) {
            var button = LabWorkspaceTabs.CreateCaptionAction(glyph);
            button.ToolTip = tooltip;
            button.Click += (_, _) => execute();
            controls.Children.Add(button);
            WindowChrome.SetIsHitTestVisibleInChrome(button, true);
            return button;
        }
        // Only LabWindow instances get this extra button, and it does nothing when WorkspaceTabs
        // is null.
        if (owner is LabWindow lab) Caption("\uE73F", "Return to main window", () => lab.WorkspaceTabs?.Dock(lab));
        Caption("\uE921", "Minimize", () => SystemCommands.MinimizeWindow(owner));
        var maximize = Caption("\uE922", "Maximize / Restore", () => {
            if (owner.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(owner);
            else SystemCommands.MaximizeWindow(owner);
        });
        // Keeps the maximise button's glyph in step with the window state, including changes made
        // outside the button, such as a double-click on the caption.
        owner.StateChanged += (_, _) => maximize.Content = owner.WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        var close = Caption("\uE8BB", "Close", () => SystemCommands.CloseWindow(owner));
        // The outline is shown only when the ink resolves to opaque white, so the halo separates
        // the icon from the bar colour. An unparseable colour string makes the converter throw.
        void ApplyLabTheme() {
            bar.Background = (Brush)new BrushConverter().ConvertFromString(LabThemeSettings.Colour(module))!;
            var ink = (Brush)new BrushConverter().ConvertFromString(LabThemeSettings.Ink(LabThemeSettings.Colour(module)))!;
            outline.Visibility = ink.ToString() == "#FFFFFFFF" ? Visibility.Visible : Visibility.Collapsed;
            label.Foreground = ink; project.Foreground = ink;
            foreach (var commandButton in controls.Children.OfType<Button>()) commandButton.Foreground = ink;
        }
        // Applied once immediately, then again on every theme change. The handler is removed on
        // close so the static event does not keep a closed window alive.
        ApplyLabTheme(); LabThemeSettings.Changed += ApplyLabTheme;
        owner.Closed += (_, _) => LabThemeSettings.Changed -= ApplyLabTheme;
        void Fit() {
            // Centering matters more than using every available pixel; a long project
            // path must yield space to identity and command actions instead of being
            // hidden under their full-height caption buttons.
            label.MaxWidth = Math.Max(40, bar.ActualWidth / 2 - 150);
            // Reserves equal space on both sides, sized from the wider of identity plus 24 or
            // controls, so the centred text never overlaps either. With a bar of 1000, identity
            // 200 and controls 180, that gives max(224, 180) + 12 = 236 per side, so the project
            // text gets 1000 − 472 = 528.
            project.MaxWidth = Math.Max(0, bar.ActualWidth - 2 * (Math.Max(identity.ActualWidth + 24, controls.ActualWidth) + 12));
        }
        // Any of these three size changes can shift the available space, so each one re-runs Fit.
        bar.SizeChanged += (_, _) => Fit(); identity.SizeChanged += (_, _) => Fit(); controls.SizeChanged += (_, _) => Fit();

        // DockPanel fills its last child with the remaining space. That is why the bar, the
        // command rail and the status bar are added before the content.
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        var commands = new WrapPanel { Background = Brushes.White };
        DockPanel.SetDock(commands, Dock.Top);
        root.Children.Add(commands);
        // The status text starts collapsed and is the value Attach returns to its caller.
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var statusBar = StudioActivityStatus.CreateBar(owner, null, status);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);
        root.Children.Add(content);
        owner.Content = root;
        // Four modules show their name alone, and names that already start with "BrasaRix "
        // get no suffix. Example: "signal" gives "Signal · BrasaRix".
        owner.Title = module is "externalities" or "hydraulic" or "flood" or "parking"
            ? Name(module) : Name(module).StartsWith("BrasaRix ", StringComparison.Ordinal)
                ? Name(module) : Name(module) + " · BrasaRix";
        // The action button is stored as the shell's example, so AddCommands can tell it apart
        // from the other commands.
        Shells.Add(owner, new(module, project, status, commands, action, bar));
        // Windows that manage their own workspace, and WebView2 content, keep the plain layout.
        if (!ownsWorkspace && content is not Microsoft.Web.WebView2.Wpf.WebView2)
            LabWorkspace.Attach(owner, root, content, commands);
        // This runs after the shell is registered because AddCommands needs Get to find it.
        if (action is not null) AddCommands(owner, action);
        // The name is resolved only once the window has loaded, asynchronously, so the window
        // opens before the project lookup finishes.
        if (!string.IsNullOrWhiteSpace(projectPath)) owner.Loaded += async (_, _) => await SetProjectAsync(owner, module, projectPath);
        return status;
    }

    /// <summary>Moves commands into the shared top rail, with their named example in a dedicated menu.</summary>
    internal static void AddCommands(Window owner, params Button[] buttons) {
        var shell = Get(owner) ?? throw new InvalidOperationException("Attach the workspace shell first.");
        foreach (var button in buttons) {
            // A moved button keeps following its former panel's enabled state, unless IsEnabled
            // was set locally. It must then leave that panel before it can join the rail.
            if (button.Parent is Panel parent) {
                if (button.ReadLocalValue(UIElement.IsEnabledProperty) == DependencyProperty.UnsetValue)
                    button.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled") { Source = parent });
                parent.Children.Remove(button);
            }
            // FindResource throws if no LabCommand style is reachable from the window.
            button.Style = (Style)owner.FindResource("LabCommand");
            button.Margin = new(0);
            button.Padding = new(14, 6, 14, 6);
            button.MinHeight = 38;
            // Resource references, rather than fixed brushes, let these colours follow later
            // resource changes.
            button.SetResourceReference(Control.BackgroundProperty, "StudioPaper");
            button.SetResourceReference(Control.ForegroundProperty, "StudioInk");
            button.BorderThickness = new(0);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            // Only the button passed as action to Attach is flagged as the example.
            LabCommandMenus.Add(owner, shell.Commands, button, button == shell.Example);
        }
    }

    internal static void SetProject(Window owner, string module, string? name) {
        if (Get(owner) is not { } shell) return;
        // A null name shows as empty text, while the tooltip stays null.
        shell.Project.SetBinding(TextBlock.TextProperty, new Binding { Source = name ?? "", Mode = BindingMode.OneWay });
        shell.Project.ToolTip = name;
        // For example, "signal" with the name "Alpha" gives the localised "Signal", then " ·
        // Alpha", then " · BrasaRix". The four listed modules get no suffix.
        owner.Title = StudioLocalization.Text(Name(module)) + (string.IsNullOrWhiteSpace(name) ? "" :
            " · " + name) + (module is "externalities" or "hydraulic" or "flood" or "parking" ? "" : " · BrasaRix");
    }

    /// <summary>Use the project metadata when available; fall back to the manifest name or the folder name.</summary>
    internal static async Task SetProjectAsync(Window owner, string module, string path) {
        // Any exception thrown here goes to the fallback path, whether it comes from InspectAsync
        // or from SetProject.
        try { SetProject(owner, module, (await BrasaRixProjectStore.InspectAsync(path)).Name); }
        catch {
            // The manifest is parsed with web defaults, which means camel-case, case-insensitive
            // property names. When no manifest exists, the folder name is used; trimming the
            // separator makes a path with a trailing separator yield its last folder name rather
            // than an empty string.
            var manifestPath = Path.Combine(path, "module.msmodule");
            string? name;
            try {
                name = File.Exists(manifestPath)
                    ? System.Text.Json.JsonSerializer.Deserialize<ModuleProjectManifest>(
                        File.ReadAllText(manifestPath), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))?.Name
                    : Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            }
            catch { name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path)); }
            // A manifest that deserialises to null, or that has no Name, leaves name null, so the
            // project text is cleared.
            SetProject(owner, module, name);
        }
    }
}

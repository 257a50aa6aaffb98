/*
 * Rebuilds a lab window's content area into a paged workspace and remembers it per window. Attach
 * takes the content out of the header's root panel and wraps it in a left menu, a controls column
 * and a page column whose visual area holds the content. Callers then add menu entries, split the
 * content into pages with SetSections and open side pages. Choosing a menu page closes any side
 * page and switches which children of the content are visible.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace BrasaRix.Desktop;

/// <summary>
/// The workspace a module header builds around a native lab's content: a left menu of pages, a
/// controls column (the command groups), the visual area holding the original content, a row of
/// secondary tabs above it and a side page for information.
/// </summary>
internal sealed class LabWorkspace
{
    /// <summary>
    /// Keyed weakly by window, so an entry does not keep a closed window alive; a second Attach for
    /// the same window replaces the first entry.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, LabWorkspace> Workspaces = [];
    private readonly Window owner;
    private readonly ContentControl sidePageContent = new();
    private readonly TextBlock sidePageTitle = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private Button? primary;

    internal Border MenuFrame { get; } = new() { Width = 190, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(8) };
    internal StackPanel Menu { get; } = new();
    internal Grid Body { get; } = new();
    internal StackPanel Controls { get; } = new() { Margin = new Thickness(12) };
    internal ContentControl Visual { get; } = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    internal WrapPanel Secondary { get; } = new() { Margin = new Thickness(8, 6, 8, 6), Visibility = Visibility.Collapsed };
    internal Border SidePage { get; } = new() { Width = 420, BorderThickness = new Thickness(1, 0, 0, 0), Visibility = Visibility.Collapsed };

    private LabWorkspace(Window owner) => this.owner = owner;

    internal static LabWorkspace? Get(Window owner) => Workspaces.TryGetValue(owner, out var workspace) ? workspace : null;

    /// <summary>Replaces the content, the last child of the header's root, with the workspace around it.</summary>
    internal static LabWorkspace Attach(Window owner, DockPanel root, UIElement content, WrapPanel commands)
    {
        var workspace = new LabWorkspace(owner);
        // The content is detached before it goes into Visual, since a WPF element can have only
        // one parent at a time.
        root.Children.Remove(content);
        // The command groups move to the controls column, so the header's rail stays empty.
        commands.Visibility = Visibility.Collapsed;
        var host = new DockPanel();
        workspace.MenuFrame.SetResourceReference(Border.BackgroundProperty, "StudioPanel");
        workspace.MenuFrame.SetResourceReference(Border.BorderBrushProperty, "StudioRule");
        workspace.MenuFrame.Child = new ScrollViewer { Content = workspace.Menu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The first menu entry leads back to the main window. A lab with a tab host docks itself
        // there as a tab; any other window only brings the application's main window forward.
        var back = workspace.AddMenu("Main window", () =>
        {
            if (owner is LabWindow { WorkspaceTabs: { } tabs } lab) tabs.Dock(lab);
            else Application.Current?.MainWindow?.Activate();
        });
        back.Tag = "lab-back";
        LabNavigation.SetIcon(back, "\uE72B");
        // Docked children are added before the filling ones because a DockPanel gives its last
        // child the remaining space; Body, added last, fills what the 190-wide menu leaves.
        DockPanel.SetDock(workspace.MenuFrame, Dock.Left);
        host.Children.Add(workspace.MenuFrame);

        workspace.Body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) });
        workspace.Body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var controls = new ScrollViewer { Content = workspace.Controls, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        workspace.Body.Children.Add(controls);
        var page = new DockPanel();
        Grid.SetColumn(page, 1);
        // Inside the page, the secondary tabs sit on top and the side page on the right. Both are
        // added before Visual, so the original content fills what is left.
        DockPanel.SetDock(workspace.Secondary, Dock.Top);
        page.Children.Add(workspace.Secondary);
        var sideHeader = new DockPanel { Margin = new Thickness(12, 8, 8, 8) };
        var close = new Button { Content = "\uE8BB", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), Width = 32, ToolTip = "Close" };
        close.Click += (_, _) => workspace.ClosePage();
        DockPanel.SetDock(close, Dock.Right);
        sideHeader.Children.Add(close);
        sideHeader.Children.Add(workspace.sidePageTitle);
        var side = new DockPanel();
        DockPanel.SetDock(sideHeader, Dock.Top);
        side.Children.Add(sideHeader);
        side.Children.Add(new ScrollViewer { Content = workspace.sidePageContent, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        workspace.SidePage.Child = side;
        workspace.SidePage.SetResourceReference(Border.BackgroundProperty, "StudioPaper");
        workspace.SidePage.SetResourceReference(Border.BorderBrushProperty, "StudioRule");
        DockPanel.SetDock(workspace.SidePage, Dock.Right);
        page.Children.Add(workspace.SidePage);
        workspace.Visual.Content = content;
        page.Children.Add(workspace.Visual);
        workspace.Body.Children.Add(page);
        host.Children.Add(workspace.Body);
        root.Children.Add(host);
        Workspaces.AddOrUpdate(owner, workspace);
        return workspace;
    }

    /// <summary>Adds a page entry to the left menu.</summary>
    internal Button AddMenu(string caption, Action select)
    {
        // The caption goes through StudioLocalization, and the colours are resource references, so
        // a later change of the StudioPanel or StudioInk resources restyles the entry. Entries
        // stack in the order they are added.
        var button = new Button
        {
            Content = StudioLocalization.Text(caption),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 0, 0, 4),
            BorderThickness = new Thickness(0),
        };
        button.SetResourceReference(Control.BackgroundProperty, "StudioPanel");
        button.SetResourceReference(Control.ForegroundProperty, "StudioInk");
        button.Click += (_, _) => select();
        Menu.Children.Add(button);
        return button;
    }

    /// <summary>The first page entry, showing the controls and the visual area.</summary>
    internal void EnsurePrimaryPage()
    {
        // Repeated calls add no second entry. The caption is the module's name when the window has
        // a module header, else "Workspace"; choosing it closes any side page and shows the
        // unclaimed content.
        if (primary is not null) return;
        primary = AddMenu(ModuleHeader.Get(owner) is { } shell ? ModuleHeader.Name(shell.Module) : "Workspace", () =>
        {
            ClosePage();
            ShowSection(null);
        });
        LabNavigation.SetIsCurrent(primary, true);
    }

    private readonly List<(Button Entry, UIElement Section)> sections = [];

    /// <summary>
    /// Gives each titled child of the content a page entry of its own; the primary entry (renamed
    /// when a title is given) shows the children that no title claims.
    /// </summary>
    internal void SetSections(Panel content, string? primaryTitle, params string[] titles)
    {
        // Each title is matched as given against the content's direct children. The first child
        // whose subtree holds a TextBlock with exactly that text, or a headered control with that
        // string header, becomes the section, and a title matching no child gets no entry.
        // Sections accumulate across calls, and the closing ShowSection(null) starts on the
        // primary page.
        EnsurePrimaryPage();
        if (primaryTitle is not null) primary!.Content = StudioLocalization.Text(primaryTitle);
        foreach (var title in titles)
        {
            var section = content.Children.OfType<UIElement>().FirstOrDefault(child => Names(child, title));
            if (section is null) continue;
            var entry = AddMenu(title, () => { ClosePage(); ShowSection(section); });
            sections.Add((entry, section));
        }
        ShowSection(null);
    }

    private void ShowSection(UIElement? shown)
    {
        // Only panels that parent a claimed section are touched, so with no sections nothing is
        // hidden. Example: with children A titled "Routes", B untitled and C titled "Stops", the
        // primary page shows only B and the "Routes" page shows only A.
        var claimed = sections.Select(item => item.Section).ToHashSet();
        // The primary page shows what no title claims; a section page shows its section alone.
        foreach (var parent in claimed.Select(LogicalTreeHelper.GetParent).OfType<Panel>().Distinct())
            foreach (UIElement child in parent.Children)
                child.Visibility = (shown is null ? !claimed.Contains(child) : child == shown) ? Visibility.Visible : Visibility.Collapsed;
        // The chosen section's entry is marked current, or the primary entry when shown is null;
        // every other entry is cleared.
        foreach (var (entry, section) in sections) LabNavigation.SetIsCurrent(entry, section == shown);
        if (primary is not null) LabNavigation.SetIsCurrent(primary, shown is null);
    }

    private static bool Names(DependencyObject node, string title)
    {
        // Searches the logical tree depth first and stops at the first match; the string
        // comparison is ordinal and case-sensitive.
        if (node is TextBlock text && text.Text == title) return true;
        if (node is HeaderedContentControl { Header: string header } && header == title) return true;
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            if (Names(child, title)) return true;
        return false;
    }

    /// <summary>Opens a side page over the workspace's right edge.</summary>
    internal void OpenPage(string title, UIElement content)
    {
        sidePageTitle.Text = StudioLocalization.Text(title);
        sidePageContent.Content = content;
        SidePage.Visibility = Visibility.Visible;
    }

    internal void ClosePage()
    {
        SidePage.Visibility = Visibility.Collapsed;
        // Dropping the content releases the element from the side page, so it can be shown again
        // later or placed elsewhere.
        sidePageContent.Content = null;
    }
}

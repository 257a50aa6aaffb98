/*
 * Builds the close dialog in code as a borderless, fixed-size window that sizes to its content
 * between 380 and 560 wide, takes the studio theme, and centres on the owner's dialog host, or on
 * the screen when there is no owner. A dock panel holds a close glyph at the top, a right-aligned
 * wrap panel of action buttons at the bottom, and the translated message in between. The buttons
 * argument decides which actions Add places in that row.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrasaRix.Desktop;

/// <summary>
/// The close dialog's layout: a themed borderless window with the message, the action row and a
/// close glyph. Cancel, where offered, is both the default and the cancel button.
/// </summary>
internal sealed partial class WorkspaceCloseDialog
{
    internal WorkspaceCloseDialog(Window? owner, string message, MessageBoxButton buttons)
    {
        if (owner is not null)
        {
            Owner = LabWindow.DialogHost(owner);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = "BrasaRix";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 380;
        MaxWidth = 560;
        StudioTheme.Apply(this);
        // The action style is stored in the window resources before any Add call below, so it is
        // already in place when the buttons are created.
        var action = new Style(typeof(Button));
        action.Setters.Add(new Setter(PaddingProperty, new Thickness(14, 7, 14, 7)));
        action.Setters.Add(new Setter(MinWidthProperty, 96.0));
        Resources["WorkspaceDialogAction"] = action;

        // The glyph comes from the Segoe MDL2 Assets icon font. The transparent, borderless 40×32
        // button shows it as a bare close mark in the top-right corner.
        var close = new Button { Content = "\uE8BB", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            Width = 40, Height = 32, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += CloseClicked;
        Actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(16, 8, 16, 16) };
        var root = new DockPanel();
        // A DockPanel gives its leftover space to the last child added, so the message is added
        // after the docked close button and action row to fill the middle.
        DockPanel.SetDock(close, Dock.Top);
        root.Children.Add(close);
        DockPanel.SetDock(Actions, Dock.Bottom);
        root.Children.Add(Actions);
        root.Children.Add(new TextBlock { Text = StudioLocalization.Text(message), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 0, 20, 8) });
        Content = root;
        PreviewKeyDown += CloseOnEscape;

        // For example, YesNoCancel enters both branches and gives Yes, No, Cancel; OKCancel gives
        // OK, Cancel; YesNo gives only Yes and No.
        if (buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel)
        {
            Add("Yes", MessageBoxResult.Yes);
            Add("No", MessageBoxResult.No);
        }
        else Add("OK", MessageBoxResult.OK);
        if (buttons is MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel)
        {
            var cancel = Add("Cancel", MessageBoxResult.Cancel);
            cancel.IsCancel = true;
            cancel.IsDefault = true;
        }
    }
}

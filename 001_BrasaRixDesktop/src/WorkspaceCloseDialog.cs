/*
 * Shows a modal dialog whose only outcomes are the action buttons added through Add, and returns
 * the result tied to the button pressed. Each button writes its result into Choice and then closes
 * the window. Show builds the dialog, blocks in ShowDialog and reads Choice afterwards. Closing by
 * the close button or Escape skips that write, so Choice keeps its Cancel default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrasaRix.Desktop;

internal sealed partial class WorkspaceCloseDialog : Window
{
    internal MessageBoxResult Choice { get; private set; } = MessageBoxResult.Cancel;
    internal WrapPanel Actions { get; }
    /// <summary>
    /// Builds a button holding the localized label and a small arrow glyph, stores the result in
    /// Tag, and appends it to Actions. The style comes from the window's resources, so Actions and
    /// that resource must exist before the first call.
    /// </summary>
    private Button Add(string label, MessageBoxResult choice)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = StudioLocalization.Text(label), VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = "▶", FontSize = 9, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = content, Tag = choice, Margin = new Thickness(8, 8, 0, 0), Style = (Style)Resources["WorkspaceDialogAction"] };
        // Choice is set before Close so that it already holds this button's value when ShowDialog
        // returns in Show.
        button.Click += (_, _) => { Choice = choice; Close(); };
        Actions.Children.Add(button);
        return button;
    }
    internal static MessageBoxResult Show(Window? owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult = MessageBoxResult.Cancel)
    {
        var dialog = new WorkspaceCloseDialog(owner, message, buttons);
        dialog.ShowDialog();
        return dialog.Choice;
    }
    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Marking the key handled stops Escape from reaching other handlers once the window is
    /// closing.
    /// </summary>
    private void CloseOnEscape(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { e.Handled = true; Close(); } }
}

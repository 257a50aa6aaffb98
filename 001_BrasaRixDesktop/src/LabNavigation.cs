/*
 * Declares two WPF attached properties that any element can carry: IsCurrent, a bool that defaults
 * to false, and Icon, a string that defaults to empty, with the static Get/Set pair WPF needs for
 * each.
 */
using System.Windows;

namespace BrasaRix.Desktop;

internal static class LabNavigation
{
    /// <summary>
    /// Because LabNavigation is the owner, XAML sets this as LabNavigation.IsCurrent on elements of
    /// any type.
    /// </summary>
    public static readonly DependencyProperty IsCurrentProperty =
        DependencyProperty.RegisterAttached("IsCurrent", typeof(bool), typeof(LabNavigation),
            new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon", typeof(string), typeof(LabNavigation),
            new FrameworkPropertyMetadata(""));

    public static bool GetIsCurrent(DependencyObject target) => (bool)target.GetValue(IsCurrentProperty);
    public static void SetIsCurrent(DependencyObject target, bool value) => target.SetValue(IsCurrentProperty, value);
    public static string GetIcon(DependencyObject target) => (string)target.GetValue(IconProperty);
    public static void SetIcon(DependencyObject target, string value) => target.SetValue(IconProperty, value);
}

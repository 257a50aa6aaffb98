using System.Windows;

namespace BrasaRix.Desktop;

/// <summary>
/// Borderless studio windows: a maximized window extends past the screen by the resize border,
/// so the border is taken back as padding while maximized and dropped again on restore.
/// </summary>
internal static class LabWindowChrome
{
    internal static void Attach(Window owner)
    {
        void Fit()
        {
            var frame = SystemParameters.WindowResizeBorderThickness;
            owner.BorderThickness = owner.WindowState == WindowState.Maximized
                ? new Thickness(frame.Left + 1, frame.Top + 1, frame.Right + 1, frame.Bottom + 1) : new Thickness(0);
        }
        owner.StateChanged += (_, _) => Fit();
        Fit();
    }
}

/// <summary>
/// Keeps a maximized borderless window inside the work area (above the taskbar) instead of the
/// physical monitor size; normal and restored windows keep no limit.
/// </summary>
internal static class MaximizedWindowWorkArea
{
    internal static void Attach(Window owner)
    {
        void Fit()
        {
            var area = SystemParameters.WorkArea;
            var frame = SystemParameters.WindowResizeBorderThickness;
            var maximized = owner.WindowState == WindowState.Maximized;
            owner.MaxWidth = maximized ? area.Width + frame.Left + frame.Right + 2 : double.PositiveInfinity;
            owner.MaxHeight = maximized ? area.Height + frame.Top + frame.Bottom + 2 : double.PositiveInfinity;
        }
        owner.StateChanged += (_, _) => Fit();
        Fit();
    }
}

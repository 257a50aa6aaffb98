/*
 * Prepares a window before it renders by merging the shared control styles, setting layout
 * rounding and the Segoe UI 13 font, and attaching the context-info, hover-help, localization,
 * theme and zoom helpers in that order.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;
using System.Windows.Interop;
using System.Windows.Media;

namespace BrasaRix.Desktop;

/// <summary>Applies control-aware sizing and readability before windows render.</summary>
internal static class StudioTheme
{
    internal static void Apply(Window window)
    {
        window.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/BrasaRix;component/StudioControls.xaml", UriKind.Relative)
        });

        // Snaps layout bounds to whole pixels so borders and text stay sharp.
        window.UseLayoutRounding = true;
        window.FontFamily = new("Segoe UI");
        window.FontSize = 13;
        StudioContextInfo.Attach(window);
        StudioHoverHelp.Attach(window);
        StudioLocalization.Attach(window);
        ApplicationThemeSettings.Attach(window);
        ApplicationZoomSettings.Attach(window);
    }
}

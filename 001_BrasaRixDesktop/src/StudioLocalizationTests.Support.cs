using System.Windows;
using System.Windows.Media;

namespace BrasaRix.Desktop;

internal static partial class StudioLocalizationTests
{
    /// <summary>A bound data row whose Name is user data and must not be translated.</summary>
    private sealed record Row<T>(T Name);

    /// <summary>The first visual descendant of the type that the predicate accepts (any, when null); throws when none.</summary>
    private static T FindDescendant<T>(DependencyObject root, Func<T, bool>? predicate) where T : DependencyObject
    {
        var pending = new Queue<DependencyObject>([root]);
        while (pending.Count > 0)
        {
            var node = pending.Dequeue();
            if (node is T match && (predicate is null || predicate(match))) return match;
            if (node is Visual or System.Windows.Media.Media3D.Visual3D)
                for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++) pending.Enqueue(VisualTreeHelper.GetChild(node, index));
        }
        throw new InvalidOperationException("No " + typeof(T).Name + " was found.");
    }
}

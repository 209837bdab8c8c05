using System.Windows;
using System.Windows.Media;

namespace ElsaNix.Windows.Services;

public static partial class SmoothScroll
{
    /// <summary>
    /// First descendant of <paramref name="root"/> of type <typeparamref name="T"/> in a
    /// depth-first walk of the visual tree, or null when there is none.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T hit) return hit;
            if (FindDescendant<T>(child) is { } deeper) return deeper;
        }
        return null;
    }
}

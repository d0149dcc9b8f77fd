using System.Windows;
using System.Windows.Media;

namespace Visualization.App.View.Helper
{
    /// <summary>
    /// Searches of the WPF visual tree: the first descendant of a type (e.g. the ScrollViewer inside
    /// an ItemsControl's template) and the nearest ancestor of a type.
    /// </summary>
    internal static class VisualTreeHelperExtensions
    {
        /// <summary>
        /// Finds the first descendant of type <typeparamref name="T"/>, depth first in child order.
        /// </summary>
        /// <param name="parent">The element whose descendants are searched.</param>
        /// <param name="includeSelf">true to return <paramref name="parent"/> itself when it is a <typeparamref name="T"/>.</param>
        /// <returns>The element found, or null.</returns>
        public static T? FindVisualChild<T>(this DependencyObject parent, bool includeSelf = true) where T : DependencyObject
        {
            if (parent is null)
            {
                return null;
            }

            if (includeSelf && parent is T self)
            {
                return self;
            }

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                T? found = VisualTreeHelper.GetChild(parent, i).FindVisualChild<T>(true);
                if (found is not null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the nearest ancestor of type <typeparamref name="T"/>; the element itself is not
        /// considered. Elements outside the visual tree (e.g. in a FlowDocument) go up through the
        /// logical tree.
        /// </summary>
        public static T? FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject? parent = GetParent(child);
            while (parent is not null)
            {
                if (parent is T found)
                {
                    return found;
                }

                parent = GetParent(parent);
            }

            return null;
        }

        private static DependencyObject? GetParent(DependencyObject child)
        {
            if (child is Visual || child is System.Windows.Media.Media3D.Visual3D)
            {
                return VisualTreeHelper.GetParent(child) ?? LogicalTreeHelper.GetParent(child);
            }

            return LogicalTreeHelper.GetParent(child);
        }
    }
}

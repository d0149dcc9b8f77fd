using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Visualization.App.View.Helper.DragDrop
{
    /// <summary>
    /// The list and geometry work of <see cref="DragDropHelper"/>: the drag threshold, which half
    /// of an item the pointer is in, the panel orientation, and removing and inserting the dragged
    /// item in an ItemsControl's items or its ItemsSource list.
    /// </summary>
    internal static class Utilities
    {
        /// <summary>Whether the pointer has moved past the system drag distance in either direction.</summary>
        public static bool IsMovementBigEnough(Point initialMousePosition, Point currentPosition)
        {
            return Math.Abs(currentPosition.X - initialMousePosition.X) >= SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(currentPosition.Y - initialMousePosition.Y) >= SystemParameters.MinimumVerticalDragDistance;
        }

        /// <summary>
        /// Whether the panel holding <paramref name="itemContainer"/> stacks its items vertically;
        /// true for panels without an orientation and for a missing container.
        /// </summary>
        public static bool HasVerticalOrientation(FrameworkElement itemContainer)
        {
            if (itemContainer is null)
            {
                return true;
            }

            return VisualTreeHelper.GetParent(itemContainer) switch
            {
                StackPanel stackPanel => stackPanel.Orientation == Orientation.Vertical,
                WrapPanel wrapPanel => wrapPanel.Orientation == Orientation.Vertical,
                VirtualizingStackPanel virtualizingStackPanel => virtualizingStackPanel.Orientation == Orientation.Vertical,
                _ => true
            };
        }

        /// <summary>Whether <paramref name="clickedPoint"/> (relative to the container) lies in its top or left half.</summary>
        public static bool IsInFirstHalf(FrameworkElement container, Point clickedPoint, bool hasVerticalOrientation)
        {
            return hasVerticalOrientation
                ? clickedPoint.Y < container.ActualHeight / 2
                : clickedPoint.X < container.ActualWidth / 2;
        }

        /// <summary>
        /// Removes <paramref name="itemToRemove"/> from the control's ItemsSource list, or from its
        /// Items when it has no ItemsSource.
        /// </summary>
        /// <returns>The index the item had, or -1 when it was not removed.</returns>
        public static int RemoveItemFromItemsControl(ItemsControl itemsControl, object itemToRemove)
        {
            if (itemsControl is null || itemToRemove is null)
            {
                return -1;
            }

            int index = itemsControl.Items.IndexOf(itemToRemove);
            if (index == -1)
            {
                return -1;
            }

            IEnumerable itemsSource = itemsControl.ItemsSource;
            if (itemsSource is null)
            {
                itemsControl.Items.RemoveAt(index);
            }
            else if (itemsSource is IList list)
            {
                list.RemoveAt(index);
            }
            else if (itemsSource.GetType().GetInterface("IList`1") is not null)
            {
                itemsSource.GetType().GetMethod("RemoveAt")!.Invoke(itemsSource, new object[] { index });
            }
            else
            {
                return -1;
            }

            return index;
        }

        /// <summary>
        /// Inserts <paramref name="itemToInsert"/> at <paramref name="insertionIndex"/> in the
        /// control's ItemsSource list, or in its Items when it has no ItemsSource.
        /// </summary>
        public static void InsertItemInItemsControl(ItemsControl itemsControl, object itemToInsert, int insertionIndex)
        {
            if (itemsControl is null || itemToInsert is null)
            {
                return;
            }

            IEnumerable itemsSource = itemsControl.ItemsSource;
            if (itemsSource is null)
            {
                itemsControl.Items.Insert(insertionIndex, itemToInsert);
            }
            else if (itemsSource is IList list)
            {
                list.Insert(insertionIndex, itemToInsert);
            }
            else if (itemsSource.GetType().GetInterface("IList`1") is not null)
            {
                itemsSource.GetType().GetMethod("Insert")!.Invoke(itemsSource, new object[] { insertionIndex, itemToInsert });
            }
        }
    }
}

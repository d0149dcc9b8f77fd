/*
 * TabControl with extra bindable tab-bar settings (height, prefix and suffix content, an
 * active-workspace flag) that this class stores but does not read itself, plus selection and drag
 * behaviour. Every selection change forwards SelectedItem to SelectTabCommand and, when
 * DoScrollToSelectedItem is set, brings the selected tab into view. Turning on
 * DoAutoScrollWhileDragAndDrop attaches a drag-over handler that nudges the inner ScrollViewer
 * horizontally when the pointer nears either edge. After a selection change, the next time the
 * control becomes enabled, the selected tab gets keyboard focus through a deferred dispatcher
 * call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Visualization.App.View.Helper;

namespace Visualization.App.View.Controls
{
    internal class AdvancedTabControl : TabControl
    {
        /// <summary>
        /// Defaults to Auto; as a GridLength it accepts pixel, star and auto sizes.
        /// </summary>
        public static readonly DependencyProperty TabBarHeightProperty =
            DependencyProperty.Register("TabBarHeight", typeof(GridLength), typeof(AdvancedTabControl),
                new PropertyMetadata(GridLength.Auto));

        /// <summary>
        /// A plain double starting at 0.0, separate from TabBarHeight; nothing in this class
        /// computes it, so it holds whatever is set or bound.
        /// </summary>
        public static readonly DependencyProperty ActualTabBarHeightProperty =
            DependencyProperty.Register("ActualTabBarHeight", typeof(double), typeof(AdvancedTabControl),
                new PropertyMetadata(0.0));
        
        public GridLength TabBarHeight
        {
            get => (GridLength)GetValue(TabBarHeightProperty);
            set => SetValue(TabBarHeightProperty, value);
        }

        public double ActualTabBarHeight
        {
            get => (double)GetValue(ActualTabBarHeightProperty);
            set => SetValue(ActualTabBarHeightProperty, value);
        }

        public static readonly DependencyProperty IsActiveWorkspaceProperty =
            DependencyProperty.Register("IsActiveWorkspace", typeof(bool), typeof(AdvancedTabControl),
                new UIPropertyMetadata(false));

        public bool IsActiveWorkspace
        {
            get => (bool)GetValue(IsActiveWorkspaceProperty);
            set => SetValue(IsActiveWorkspaceProperty, value);
        }


        public static readonly DependencyProperty TabBarPrefixContentProperty =
            DependencyProperty.Register("TabBarPrefixContent", typeof(object), typeof(AdvancedTabControl),
                new PropertyMetadata(null));

        public object TabBarPrefixContent
        {
            get => GetValue(TabBarPrefixContentProperty);
            set => SetValue(TabBarPrefixContentProperty, value);
        }

        public static readonly DependencyProperty TabBarSuffixContentProperty =
            DependencyProperty.Register("TabBarSuffixContent", typeof(object), typeof(AdvancedTabControl),
                new PropertyMetadata(null));

        public object TabBarSuffixContent
        {
            get => GetValue(TabBarSuffixContentProperty);
            set => SetValue(TabBarSuffixContentProperty, value);
        }

        /// <summary>
        /// Executed with SelectedItem on every selection change; a null command is skipped.
        /// </summary>
        public static readonly DependencyProperty SelectTabCommandProperty =
            DependencyProperty.Register("SelectTabCommand", typeof(ICommand), typeof(AdvancedTabControl),
                new PropertyMetadata(null));

        public ICommand SelectTabCommand
        {
            get => (ICommand)GetValue(SelectTabCommandProperty);
            set => SetValue(SelectTabCommandProperty, value);
        }


        /// <summary>
        /// Registered as an attached property but also exposed as an instance property; both read
        /// the same value, which OnSelectionChanged checks before bringing the selected tab into
        /// view.
        /// </summary>
        public static readonly DependencyProperty DoScrollToSelectedItemProperty =
            DependencyProperty.RegisterAttached("DoScrollToSelectedItem", typeof(bool), typeof(AdvancedTabControl),
                new PropertyMetadata(false));

        public bool DoScrollToSelectedItem
        {
            get => (bool)GetValue(DoScrollToSelectedItemProperty);
            set => SetValue(DoScrollToSelectedItemProperty, value);
        }

        public static bool GetDoScrollToSelectedItem(DependencyObject obj)
        {
            return (bool)obj.GetValue(DoScrollToSelectedItemProperty);
        }

        public static void SetDoScrollToSelectedItem(DependencyObject obj, bool value)
        {
            obj.SetValue(DoScrollToSelectedItemProperty, value);
        }


        /// <summary>
        /// Changing this value attaches or detaches the drag-over auto-scroll handler; with the
        /// default false, no handler is attached.
        /// </summary>
        public static readonly DependencyProperty DoAutoScrollWhileDragAndDropProperty =
            DependencyProperty.RegisterAttached("DoAutoScrollWhileDragAndDrop", typeof(bool), typeof(AdvancedTabControl),
                new PropertyMetadata(false, OnDoAutoScrollWhileDragAndDropPropertyChanged));

        public bool DoAutoScrollWhileDragAndDrop
        {
            get => (bool)GetValue(DoAutoScrollWhileDragAndDropProperty);
            set => SetValue(DoAutoScrollWhileDragAndDropProperty, value);
        }

        public static bool GetDoAutoScrollWhileDragAndDrop(DependencyObject obj)
        {
            return (bool)obj.GetValue(DoAutoScrollWhileDragAndDropProperty);
        }

        public static void SetDoAutoScrollWhileDragAndDrop(DependencyObject obj, bool value)
        {
            obj.SetValue(DoAutoScrollWhileDragAndDropProperty, value);
        }

        private static void OnDoAutoScrollWhileDragAndDropPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // Only AdvancedTabControl instances get the handler, so setting the attached property
            // on other elements has no effect.
            if (d is not AdvancedTabControl control)
            {
                return;
            }

            // Any value other than true, including null, takes the unsubscribe branch; removing a
            // handler that is not attached does nothing.
            if (e.NewValue is bool vBool && vBool)
            {
                control.PreviewDragOver += TabControlOnPreviewDragOver;
            }
            else
            {
                control.PreviewDragOver -= TabControlOnPreviewDragOver;
            }
        }

        private static void TabControlOnPreviewDragOver(object sender, DragEventArgs e)
        {
            if (sender is not AdvancedTabControl control)
            {
                return;
            }

            // The position is in the control's own coordinates. With ActualWidth 800, an X below
            // 100 scrolls left by 10 units per drag-over event, an X above 700 scrolls right by
            // 10, and anything in between leaves the offset unchanged.
            double mouseX = e.GetPosition(control).X;
            if (mouseX < 100)
            {
                // Mouse is in left border area, do scroll
                ScrollViewer scrollViewer = VisualTreeHelperExtensions.FindVisualChild<ScrollViewer>(control);
                if (scrollViewer is not null)
                {
                    scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - 10);
                }
            }
            else if (mouseX > control.ActualWidth - 100)
            {
                // Mouse is in right border area, do scroll
                ScrollViewer scrollViewer = VisualTreeHelperExtensions.FindVisualChild<ScrollViewer>(control);
                if (scrollViewer is not null)
                {
                    scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + 10);
                }
            }
        }


        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            // Each selection change adds a subscription; the handler removes one when the control
            // next becomes enabled and then focuses the selected tab.
            IsEnabledChanged += OnIsEnabledChanged;

            // Runs before the scroll checks, so the command fires even when no item was added or
            // scrolling is off.
            SelectTabCommand?.Execute(SelectedItem);

            // Only the first added item is considered; an empty AddedItems, as when the selection
            // is cleared, stops here.
            if (e.AddedItems is null || e.AddedItems.Count < 1 || !DoScrollToSelectedItem)
            {
                return;
            }


            object selectedTabItem = e.AddedItems[0];
            // Items can be TabItems themselves or data items. For a data item the generated
            // container is looked up, and if it is not a TabItem (for instance, not yet
            // generated), nothing is scrolled.
            if (selectedTabItem is TabItem control)
            {
                control.BringIntoView();
            }
            else if (selectedTabItem is not null &&
                     ItemContainerGenerator.ContainerFromItem(selectedTabItem) is TabItem tabItem)
            {
                tabItem.BringIntoView();
            }
        }

        private void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reacts only to becoming enabled; disabling keeps the subscription for the next
            // enable.
            if (e.NewValue is not true)
            {
                return;
            }
            
            IsEnabledChanged -= OnIsEnabledChanged;
            // Focus is queued on the dispatcher rather than set inside the change notification,
            // and SelectedItem is read when the queued action runs, not when enabling happened.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    object selectedItem = SelectedItem;

                    if (selectedItem is null)
                    {
                        return;
                    }

                    // Same container rule as in OnSelectionChanged: a TabItem is focused directly,
                    // and a data item is focused through its generated container.
                    if (selectedItem is TabItem tabItem1)
                    {
                        // object is TabItem
                        tabItem1.Focus();
                        return;
                    }

                    // we need to fetch the container
                    if (ItemContainerGenerator.ContainerFromItem(selectedItem) is TabItem tabItem)
                    {
                        tabItem.Focus();
                    }
                }
                catch (Exception)
                {
                    // ignored to avoid app crash
                }

            }), Array.Empty<object>());
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZENROVEX.MVVM.Command;
using Visualization.App.ViewModel.Dialog.Connections;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// Interaction logic for DiscoveredDevicesListBoxControl.xaml
    /// </summary>
    internal partial class DiscoveredDevicesListBoxControl : UserControl
    {
        public static readonly DependencyProperty DiscoveredDevicesProperty =
            DependencyProperty.Register(nameof(DiscoveredDevices), typeof(IList<DiscoveredDeviceEntryViewModel>),
                typeof(DiscoveredDevicesListBoxControl), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty QuickConnectCommandProperty =
            DependencyProperty.Register(nameof(QuickConnectCommand), typeof(IAsyncCommand<IConnectionsListEntryViewModel>),
                typeof(DiscoveredDevicesListBoxControl), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty RefreshCommandProperty =
            DependencyProperty.Register("RefreshCommand", typeof(IAsyncCommand),
                typeof(DiscoveredDevicesListBoxControl), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty IsRefreshingProperty =
            DependencyProperty.Register("IsRefreshing", typeof(bool),
                typeof(DiscoveredDevicesListBoxControl), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Cached system double-click time in milliseconds, shared by all instances; zero or less
        /// means it has not been read yet.
        /// </summary>
        private static int _DoubleClickTime;

        public DiscoveredDevicesListBoxControl()
        {
            InitializeComponent();
        }

        internal IList<DiscoveredDeviceEntryViewModel> DiscoveredDevices
        {
            get => (IList<DiscoveredDeviceEntryViewModel>) GetValue(DiscoveredDevicesProperty);
            set => SetValue(DiscoveredDevicesProperty, value);
        }

        internal IAsyncCommand<IConnectionsListEntryViewModel> QuickConnectCommand
        {
            get => (IAsyncCommand<IConnectionsListEntryViewModel>) GetValue(QuickConnectCommandProperty);
            set => SetValue(QuickConnectCommandProperty, value);
        }

        internal IAsyncCommand RefreshCommand
        {
            get => (IAsyncCommand) GetValue(RefreshCommandProperty);
            set => SetValue(RefreshCommandProperty, value);
        }

        internal bool IsRefreshing
        {
            get => (bool) GetValue(IsRefreshingProperty);
            set => SetValue(IsRefreshingProperty, value);
        }

        /// <summary>
        /// Determines the ListBoxItem the double click originated from and executes
        /// the QuickConnectCommand with the item's data context.
        /// </summary>
        private void OnListBoxMouseDoubleClick(
            object sender, 
            MouseButtonEventArgs e)
        {
            // Ensure command is assigned
            IAsyncCommand<IConnectionsListEntryViewModel> cmd = this.QuickConnectCommand;
            // With no command bound, double clicks are ignored.
            if (cmd == null)
            {
                return;
            }
            
            // Start searching for the ListBoxItem from the event's source
            DependencyObject parent = e.OriginalSource as DependencyObject;
            while (parent != null)
            {
                // Reaching the ListBox before any item means the double click landed outside an
                // item, so nothing connects.
                if (parent is ListBox)
                {
                    return;
                }
                if (parent is ListBoxItem lbi)
                {
                    // find data context for ListBoxItem
                    if (lbi.DataContext is IConnectionsListEntryViewModel data)
                    {
                        // directly invoke execution on connect command
                        TaskUtilities.FireAndForgetSafeAsync(cmd.ExecuteAsync(data), null);
                    }
                    // Stop at the first item even if its data context is not a connection entry.
                    return;
                }
                
                // try higher visual tree level
                try
                {
                    // GetParent throws for elements that are not visuals, such as text content.
                    // That ends the search.
                    parent = VisualTreeHelper.GetParent(parent);
                }
                catch (InvalidOperationException)
                {
                    parent = null;
                }
            }
        }
        
        /// <summary>
        /// Tricky code: The event handler reproduces the 'sensitivity' of a double click.
        /// When the event source is a ListBoxItem which is already selected and the time since
        /// it was selected is not below the double click time, the item is deselected and the
        /// event is marked handled.
        /// </summary>
        private void OnListBoxPreviewLeftMouseButtonDown(
            object sender, 
            MouseButtonEventArgs e)
        {
            // Process ListBoxItem container
            // Start searching for the ListBoxItem from the event's source
            if (e.OriginalSource is not DependencyObject parent)
            {
                return;
            }

            // Search potential list parent
            ListBox? list = null;
            ListBoxItem? item = null;
            bool searching = true;
            while (searching)
            {
                if (parent == null)
                {
                    return;
                }
                
                // avoid handling for buttons
                if (parent is IconButtonBase)
                {
                    return;
                }

                // Parent is list box
                if (parent is ListBox lb)
                {
                    list = lb;
                    searching = false;
                }
                // parent is Item
                else if (parent is ListBoxItem lbi)
                {
                    // item is not selected
                    if (!lbi.IsSelected)
                    {
                        // Tag records when this item was clicked while unselected, which stands in
                        // for its selection time. Other uses of Tag on these items would break the
                        // timing check.
                        lbi.Tag = DateTime.Now;
                        return;
                    }
                    item = lbi;
                }

                // climb to the next level, test whether root is reached, stop anyway
                if (list == null || item == null)
                {
                    try
                    {
                        parent = VisualTreeHelper.GetParent(parent);
                    }
                    catch (InvalidOperationException)
                    {
                        parent = null;
                    }
                }
            }

            // The ListBox was reached through no selected item, so there is nothing to deselect.
            if (item == null)
            {
                return;
            }

            // Deselection applies only to a single selection. Multi-selections are left to the
            // ListBox.
            if (list.SelectedItems.Count != 1)
            {
                return;
            }

            // Read the system value once. Fall back to 500 ms if the call throws or returns a
            // non-positive value.
            if (_DoubleClickTime <= 0)
            {
                try
                {
                    _DoubleClickTime = GetDoubleClickTime();
                }
                catch (Exception)
                {
                    // ignored
                }

                if (_DoubleClickTime <= 0)
                {
                    _DoubleClickTime = 500;
                }
            }
            // Items selected without a mouse click carry no timestamp, so they are never
            // deselected here.
            if (item.Tag is DateTime time)
            {
                // Example with a 500 ms double-click time: a selected item clicked again 300 ms
                // after it was selected stays selected, so the double click can still reach the
                // connect handler. Clicked again 800 ms later, it is deselected. Handling the
                // preview event keeps the ListBox from selecting it again.
                if (DateTime.Now.Subtract(time).TotalMilliseconds >= _DoubleClickTime)
                {
                    item.IsSelected = false;
                    // The next click finds the item unselected and stamps a new time.
                    item.Tag = null;
                    e.Handled = true;
                }
            }
        }


        /// <summary>
        /// Returns the system double-click interval in milliseconds.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int GetDoubleClickTime();
        
    }
}

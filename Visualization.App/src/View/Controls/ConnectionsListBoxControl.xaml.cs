/*
 * Handles clicks on a list of connection entries: a double-click on an item runs the quick-connect
 * command for that item's entry. A click on an item that is already selected deselects it. Both
 * mouse handlers walk up the visual tree from the clicked element to find the enclosing
 * ListBoxItem, and they stop at the ListBox. The deselect handler stores the time of the click
 * that selected an item in that item's Tag. A later click within the system double-click interval
 * is then left alone, so that the double-click can still connect.
 */
using ZENROVEX.MVVM.Command;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Connections;

namespace Visualization.App.View.Controls;

/// <summary>
/// Interaction logic for <see cref="ConnectionsListBoxControl" />.
/// </summary>
internal partial class ConnectionsListBoxControl
{
    #region Fields

    /// <summary>
    /// Cached system double-click interval in milliseconds, shared by all instances; it is zero
    /// until the first click on a selected item loads it.
    /// </summary>
    private static int _DoubleClickTime;

    /// <summary>
    /// The default text comes from the localization manager when the property is registered.
    /// </summary>
    public static readonly DependencyProperty EmptyListTextProperty = DependencyProperty.Register(
        nameof(EmptyListText),
        typeof(string),
        typeof(ConnectionsListBoxControl),
        new FrameworkPropertyMetadata(ViewLocalizationManager.Instance.TXT_DIAG_NO_ENTRIES));

    public static readonly DependencyProperty ConnectionsProperty = DependencyProperty.Register(
        nameof(Connections),
        typeof(System.Collections.Generic.IList<ConnectionEntryViewModel>),
        typeof(ConnectionsListBoxControl),
        new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Runs with the double-clicked entry; when it is null, double-clicks do nothing.
    /// </summary>
    public static readonly DependencyProperty QuickConnectCommandProperty =
        DependencyProperty.Register(
            nameof(QuickConnectCommand),
            typeof(IAsyncCommand<IConnectionsListEntryViewModel>),
            typeof(ConnectionsListBoxControl),
            new FrameworkPropertyMetadata(null));

    #endregion

    #region Methods

    /// <summary>
    /// Win32 call that returns the user's double-click interval in milliseconds.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
    public static extern int GetDoubleClickTime();

    #endregion

    #region Constructors

    public ConnectionsListBoxControl()
    {
        this.InitializeComponent();
    }

    #endregion

    #region Properties

    internal string EmptyListText
    {
        get => (string)this.GetValue(EmptyListTextProperty);
        set => this.SetValue(EmptyListTextProperty, value);
    }

    internal System.Collections.Generic.IList<ConnectionEntryViewModel> Connections
    {
        get => (System.Collections.Generic.IList<ConnectionEntryViewModel>)this.GetValue(ConnectionsProperty);
        set => this.SetValue(ConnectionsProperty, value);
    }

    internal IAsyncCommand<IConnectionsListEntryViewModel> QuickConnectCommand
    {
        get => (IAsyncCommand<IConnectionsListEntryViewModel>)this.GetValue(QuickConnectCommandProperty);
        set => this.SetValue(QuickConnectCommandProperty, value);
    }

    #endregion

    #region Event callback methods

    private void OnListBoxMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var quickConnectCommand = this.QuickConnectCommand;

        if(quickConnectCommand is null)
        {
            return;
        }

        // Climbs from the clicked element to the first ListBoxItem; reaching the ListBox first
        // means the click landed outside any item.
        var element = e.OriginalSource as DependencyObject;

        while(element is not null)
        {
            if(element is ListBox)
            {
                break;
            }

            if(element is ListBoxItem listBoxItem)
            {
                if(listBoxItem.DataContext is IConnectionsListEntryViewModel entryViewModel)
                {
                    // The command's task is started and not awaited, so the handler returns at
                    // once.
                    ZENROVEX.MVVM.Command.TaskUtilities.FireAndForgetSafeAsync(quickConnectCommand.ExecuteAsync(entryViewModel), null);
                }

                break;
            }

            try
            {
                // GetParent throws InvalidOperationException for non-visual elements such as text
                // content elements, so that ends the walk.
                element = VisualTreeHelper.GetParent(element);
            }
            catch(InvalidOperationException)
            {
                element = null;
            }
        }
    }

    private void OnListBoxPreviewLeftMouseButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Preview event, so this runs before the ListBox changes the selection.
        var element = e.OriginalSource as DependencyObject;

        if(element is null)
        {
            return;
        }

        //############################################
        // Find the ListBox and the ListBoxItem
        // -> End loop when the ListBox ist found
        // -> Leave when the ListBoxItem is not selected
        //############################################
        ListBox        listBox              = null;
        ListBoxItem    listBoxItemSelected  = null;
        bool           loop                 = true;

        while(loop)
        {
            // -> Nothing found
            if(element is null)
            {
                return;
            }

            // -> Clicked on an IconButtonBase
            if(element is IconButtonBase)
            {
                // Clicks on icon buttons inside an item are left to the button and never deselect.
                return;
            }

            // -> ListBox found
            if(element is ListBox listBoxElement)
            {
                listBox = listBoxElement;
                loop    = false;
            }

            // -> ListBoxItem found
            else if(element is ListBoxItem listBoxItemElement)
            {
                // Check if ListBoxItem is not selected
                if(listBoxItemElement.IsSelected is false)
                {
                    // For an unselected item, this records when it was clicked and lets the
                    // ListBox select it as usual; that time is later compared against the
                    // double-click interval.
                    listBoxItemElement.Tag = DateTime.Now;
                    return;
                }

                listBoxItemSelected = listBoxItemElement;
            }

            //---------------------------------------------
            // get next parent
            //---------------------------------------------
            if(listBox is null || listBoxItemSelected is null)
            {
                // Keeps climbing past a selected item until the ListBox is found. Once the ListBox
                // is found, the loop ends anyway.
                try
                {
                    element = VisualTreeHelper.GetParent(element);
                }
                catch(InvalidOperationException)
                {
                    element = null;
                }
            }
        }

        // -> No selected ListBoxItem found
        if(listBoxItemSelected is null)
        {
            // Reaching the ListBox without passing a selected item means the click was on no item.
            return;
        }

        // -> Only handle a single selection
        if(listBox.SelectedItems.Count != 1)
        {
            // With several items selected, a click is left to the ListBox's own multi-select
            // handling.
            return;
        }

        if (_DoubleClickTime <= 0)
        {
            try
            {
                _DoubleClickTime = GetDoubleClickTime();
            }
            catch (Exception)
            {
                //ignore
            }

            // Setting to default -> 500 ms
            if (_DoubleClickTime <= 0)
            {
                // Used when the Win32 call fails or returns no positive value.
                _DoubleClickTime = 500;
            }
        }

        // Holds the time of the click that selected the item; it is null after a deselection, so
        // the next click selects again.
        object tagObject = listBoxItemSelected.Tag;

        if(!(tagObject is DateTime timestampOnMouseDown))
        {
            return;
        }

        var now = DateTime.Now;
        var span = now.Subtract(timestampOnMouseDown).TotalMilliseconds;

        // We got a doubleclick
        if(span < _DoubleClickTime)
        {
            // Example with a 500 ms interval: the item is selected at 0 ms and clicked again at
            // 300 ms, so 300 < 500 keeps the selection for the double-click. A click at 800 ms
            // deselects it.
            return;
        }

        // Deselect the selected item and reset the timestamp
        listBoxItemSelected.IsSelected = false;
        listBoxItemSelected.Tag = null;
        // Marks the event handled so the ListBox's own mouse handling does not select the item
        // again.
        e.Handled = true;
    }

    #endregion
}

using System.Windows;
using System.Windows.Controls;
using Visualization.App.ViewModel.Dialog.Connections;

namespace Visualization.App.View.Dialog.Connection;

/// <summary>
/// UserControl that represents the content section of the modal dialog with which connections can be selected and
/// managed.
/// </summary>
public partial class ConnectionMainDialog : UserControl
{
    /// <summary>
    /// Tells if the tab container of the dialog is currently loaded.
    /// </summary>
    private bool _isTabControlLoaded;


    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionMainDialog"/> class.
    /// </summary>
    public ConnectionMainDialog()
    {
        // Builds the XAML element tree; the tab container is created here but not yet loaded.
        InitializeComponent();
    }


    /// <summary>
    /// Called when the tab container of the dialog was loaded.
    /// </summary>
    /// <param name="sender">Data container that has raised this event.</param>
    /// <param name="e">Event argument with additional information about the raised event.</param>
    private void OnTabControlLoaded(object sender, RoutedEventArgs e)
    {
        // Until this flag is set, tab selection events are ignored, so selections raised before
        // the tab container is loaded leave the view model's tab unchanged.
        _isTabControlLoaded = true;
    }

    /// <summary>
    /// Called when the tab container of the dialog was unloaded.
    /// </summary>
    /// <param name="sender">Data container that has raised this event.</param>
    /// <param name="e">Event argument with additional information about the raised event.</param>
    private void OnTabControlUnloaded(object sender, RoutedEventArgs e)
    {
        // Cleared so that tab selection events raised after unloading no longer reach the view
        // model.
        _isTabControlLoaded = false;
    }

    /// <summary>
    /// Called when a tab of the tab container has been selected.
    /// </summary>
    /// <param name="sender">Data container that has raised this event.</param>
    /// <param name="e">Event argument with additional information about the raised event.</param>
    private void OnTabItemSelected(object sender, RoutedEventArgs e)
    {
        // Ignore the selection while the tab container is not loaded or the data context is not a
        // ConnectionsMainDialogViewModel.
        if (!_isTabControlLoaded || DataContext is not ConnectionsMainDialogViewModel viewModel)
        {
            return;
        }
        // Only a TabItem sender provides a tab in Tag; any other sender is ignored.
        if (sender is TabItem tabItem)
        {
            // Tag must hold a ConnectionsMainDialogTab; the explicit cast throws
            // InvalidCastException for any other type.
            viewModel.SelectedTab = (ConnectionsMainDialogTab)tabItem.Tag;
        }
    }
}

/*
 * A dialog UserControl whose code side is only a constructor that builds the XAML-declared
 * content; it adds no state and no event handling.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using Visualization.App.View.Controls;
using Visualization.App.ViewModel.Dialog.TrendSystem;

namespace Visualization.App.View.Dialog.TrendSystem;

/// <summary>
///     Interaction logic
/// </summary>
public partial class TrendlineConfigurationDialog : UserControl
{
    #region c'tor(s)

    /// <inheritdoc cref="TrendlineConfigurationDialog" />
    public TrendlineConfigurationDialog()
    {
        InitializeComponent();
    }

    #endregion
}

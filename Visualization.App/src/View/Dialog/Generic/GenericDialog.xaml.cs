/*
 * A generic dialog UserControl whose code does nothing but build its XAML content; there is no
 * state or event wiring on this side.
 */
using System.Windows;
using System.Windows.Controls;
using Communication.Common;
using MaterialDesignThemes.Wpf;
using Visualization.App.View.Controls;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.View.Dialog.Generic;

/// <summary>
///     Interaction logic
/// </summary>
public partial class GenericDialog : UserControl
{
    #region c'tor(s)

    /// <inheritdoc cref="GenericDialog" />
    public GenericDialog()
    {
        InitializeComponent();
    }

    #endregion
}

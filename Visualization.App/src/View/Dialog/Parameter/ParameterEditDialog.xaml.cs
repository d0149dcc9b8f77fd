/*
 * A parameter edit dialog that focuses and selects the first TimeInputBox once the view loads, but
 * only when its DataContext is a TimeScheduleEditDialogViewModel, and forwards preview key presses
 * to an AbstractParameterEditDialogViewModel context.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Visualization.App.View.Controls;
using Visualization.App.View.Helper;
using Visualization.App.ViewModel.Dialog.Parameter;
using Visualization.App.ViewModel.Dialog.Parameter.TimeSchedule;

namespace Visualization.App.View.Dialog.Parameter
{
    /// <summary>
    ///     Interaction logic for ParameterEditDialog.xaml
    /// </summary>
    internal partial class ParameterEditDialog : UserControl
    {
        #region c'tor(s)

        /// <inheritdoc cref="ParameterEditDialog" />
        public ParameterEditDialog()
        {
            InitializeComponent();
            // The search needs the built visual tree.
            Loaded += OnLoaded;
        }

        #endregion

        #region eventhandling

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Detached at once so re-adding the dialog to the tree does not search and refocus
            // again.
            Loaded -= OnLoaded;

            if( DataContext is TimeScheduleEditDialogViewModel )
            {
                TimeInputBox? firstTimeInputBox = this.FindVisualChild<TimeInputBox>(false);
                if( firstTimeInputBox != null )
                {
                    firstTimeInputBox.FocusAndSelect();
                    // Focus is applied again from the box's own Loaded event, which then detaches
                    // itself so this happens once.
                    firstTimeInputBox.Loaded += FirstTimeInputBox_OnLoaded;
                }
            }
        }

        private void FirstTimeInputBox_OnLoaded(object sender, RoutedEventArgs e)
        {
            if( sender is TimeInputBox firstTimeInputBox )
            {
                firstTimeInputBox.Loaded -= FirstTimeInputBox_OnLoaded;
                firstTimeInputBox.FocusAndSelect();
            }
        }

        private void ParameterEditDialog_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys reach the view model only for AbstractParameterEditDialogViewModel contexts;
            // otherwise the event passes on unhandled here.
            if( DataContext is AbstractParameterEditDialogViewModel dataContext )
            {
                dataContext.OnPreviewKeyDown(sender, e);
            }
        }

        #endregion
    }
}

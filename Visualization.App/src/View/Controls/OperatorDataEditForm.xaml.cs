/*
 * A user control whose layout switches between two modes through the Mode dependency property.
 * Both a change to Mode and control initialization lead to UpdateViewMode. That method shows or
 * hides the service technician controls and moves the customer and manufacture rows.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Controls
{
    public partial class OperatorDataEditForm : UserControl
    {
        public enum ViewMode
        {
            Default,
            ProtocolMetaData
        }

        /// <summary>
        ///     Identifies the <see cref="Mode" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
            nameof(Mode), typeof(ViewMode),
            typeof(OperatorDataEditForm), new PropertyMetadata(default(ViewMode), OnViewModeChanged)
        );

        public OperatorDataEditForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// By this point InitializeComponent has created the named elements. The change callback
        /// does not fire while Mode keeps its default, so this call applies the initial layout.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            UpdateViewMode();
        }

        public ViewMode Mode
        {
            get { return (ViewMode)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }

        private static void OnViewModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not OperatorDataEditForm form)
            {
                return;
            }

            form.UpdateViewMode();
        }

        private void UpdateViewMode()
        {
            switch (Mode)
            {
                // Any value other than ProtocolMetaData, including Default or an undefined enum
                // value, hides the technician controls and puts the customer and manufacture rows
                // at 1 and 2.
                default:
                    ServiceTechnicianLabel.Visibility = Visibility.Collapsed;
                    ServiceTechnicianInput.Visibility = Visibility.Collapsed;
                    Grid.SetRow(CustomerIdLabel, 1);
                    Grid.SetRow(CustomerIdInputGrid, 1);
                    Grid.SetRow(ManufactureIdLabel, 2);
                    Grid.SetRow(ManufactureIdInput, 2);
                    break;
                // Showing the technician controls pushes each following row down one, for example
                // customer from row 1 to 2.
                case ViewMode.ProtocolMetaData:
                    ServiceTechnicianLabel.Visibility = Visibility.Visible;
                    ServiceTechnicianInput.Visibility = Visibility.Visible;
                    Grid.SetRow(CustomerIdLabel, 2);
                    Grid.SetRow(CustomerIdInputGrid, 2);
                    Grid.SetRow(ManufactureIdLabel, 3);
                    Grid.SetRow(ManufactureIdInput, 3);
                    break;
            }
        }
    }
}

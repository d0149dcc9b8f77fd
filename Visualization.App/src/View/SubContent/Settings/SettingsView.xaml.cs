using System.Windows;
using System.Windows.Controls;
using Visualization.App.ViewModel.Settings;

namespace Visualization.App.View.SubContent.Settings
{
    /// <summary>
    /// The settings page: language, directories, trend, mail, tools, OPC UA, connection entries and licences, with save and return (DataContext: SettingsViewModel).
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        // A PasswordBox cannot be bound, so its secure password is handed over on each change.
        private void SmtpPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is SettingsViewModel viewModel)
            {
                viewModel.SmtpPassword = ((PasswordBox)sender).SecurePassword;
            }
        }

        private void OpcUaPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is SettingsViewModel viewModel)
            {
                viewModel.OpcUaServerPassword = ((PasswordBox)sender).SecurePassword;
            }
        }
    }
}

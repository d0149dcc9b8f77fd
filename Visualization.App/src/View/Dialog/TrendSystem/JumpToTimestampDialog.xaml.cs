/*
 * Code-behind for a dialog user control that sets its display language from the configured UI
 * culture before loading its XAML.
 */
using GalaSoft.MvvmLight.Ioc;
using System.Windows.Controls;
using System.Windows.Markup;
using Visualization.App.Model.Settings;

namespace Visualization.App.View.Dialog.TrendSystem;

/// <summary>
/// Interaction logic for JumpToTimestampDialog.xaml
/// </summary>
public partial class JumpToTimestampDialog : UserControl
{
    public JumpToTimestampDialog()
    {
        var settings = SimpleIoc.Default.GetInstance<ISettingsModel>();
        // Setting Language before InitializeComponent makes culture-aware formatting in the XAML
        // use the app's UI culture instead of the WPF default.
        Language = XmlLanguage.GetLanguage(settings.AppSettings.CultureSettings.UiCulture.IetfLanguageTag);

        InitializeComponent();
    }
}

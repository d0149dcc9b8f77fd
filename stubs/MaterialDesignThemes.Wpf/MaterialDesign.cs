// Stand-in for MaterialDesignThemes.Wpf: its XAML namespace, the PackIconKind enum (IconButton.IconKind) and the
// ColorPicker control type (SchemaValueItemSettingsDialog tests a source against it). Plain WPF, no styles.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    ///     The icon names of the Material Design icon set; the views use only its default value.
    /// </summary>
    public enum PackIconKind
    {
    }

    /// <summary>
    ///     A colour picker; the views only test an event source against this type.
    /// </summary>
    public class ColorPicker : Control
    {
    }
}

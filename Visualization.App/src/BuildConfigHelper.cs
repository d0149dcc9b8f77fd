using System.Windows;

namespace Visualization.App;

/// <summary>
/// Provide some helper methods regarding build configuration.
/// </summary>
internal class BuildConfigHelper
{
    /// <summary>
    /// Single shared instance so XAML bindings and code read the same branding flag.
    /// </summary>
    public static BuildConfigHelper Instance { get; } = new BuildConfigHelper();

    /// <summary>
    /// Settable at runtime; IsWithBranding and IsWithBrandingVisibility are derived from it and do
    /// not raise change notifications.
    /// </summary>
    public bool IsWithoutBranding { get; set; }
    public bool IsWithBranding => !IsWithoutBranding;

    /// <summary>
    /// Depending on which branding option is selected, this value will be Visible or Collapsed.
    /// If branding option is set to Branding, this property will return Visible, otherwise it will return Collapsed.
    /// Binding to this property is useful for elements that should only be visible when a certain branding is selected.
    /// </summary>
    public Visibility IsWithBrandingVisibility => IsWithBranding ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Indicates whether the current build configuration is DEBUG.
    /// </summary>
    public bool IsDebug => false;

    /// <summary>
    /// Indicates whether the current build configuration is STAGING.
    /// </summary>
    public bool IsStaging => false;

    /// <summary>
    /// Indicates whether the current build configuration is RELEASE.
    /// </summary>
    public bool IsRelease => true;

    /// <summary>
    /// Returns the current build configuration as a string.
    /// </summary>
    /// <returns>The build configuration as a string.</returns>
    public string GetBuildConfiguration()
    {
        // Debug is checked before staging, so if both were true the label would be "(DEBUG)". A
        // release build yields an empty label.
        if (IsDebug) return "(DEBUG)";
        if (IsStaging) return "(STAGING)";
        return string.Empty;
    }
}

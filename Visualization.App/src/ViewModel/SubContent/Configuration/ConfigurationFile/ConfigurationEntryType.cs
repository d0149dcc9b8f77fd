namespace Visualization.App.ViewModel.SubContent.Configuration.ConfigurationFile;

/// <summary>
/// The kind of entry a <see cref="ConfigurationFileEntryViewModel"/> shows.
/// </summary>
internal enum ConfigurationEntryType
{
    MenuEntry,
    ParameterEntry,
    ValueEntry,
    ConfigurationBitMaskEntry,
    SwitchingTimesEntry,
}

using System.Windows;

// The custom controls' default styles live in this assembly's Themes/Generic.xaml; there are no theme-specific ones.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

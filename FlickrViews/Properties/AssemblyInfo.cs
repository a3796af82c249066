using System.Windows;

// Theme-specific resources: none; generic resources (Themes/Generic.xaml): in this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

// Stand-in for the AvalonDock docking library, which no package registry here serves: only what
// Inverter.UI's CenterDock uses, written from those callers.
using System.Windows.Markup;

// One XAML namespace for all three code namespaces, so CenterDock.xaml names every type through
// its single avalonDock prefix.
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock")]
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock.Layout")]
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock.Controls")]

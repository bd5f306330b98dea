// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

using System.Windows.Markup;

// The App's XAML maps its ui: prefix to this URI.
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

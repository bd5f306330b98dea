// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

namespace Wpf.Ui.Appearance;

/// <summary>Theme of the application's windows and controls.</summary>
public enum ApplicationTheme
{
    Unknown,
    Dark,
    Light,
    HighContrast,
}

// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

namespace Wpf.Ui.Controls;

/// <summary>System backdrop material behind a window.</summary>
public enum WindowBackdropType
{
    None = 0,
    Mica = 2,
}

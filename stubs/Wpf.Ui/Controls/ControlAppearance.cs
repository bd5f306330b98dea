// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

namespace Wpf.Ui.Controls;

/// <summary>Colour scheme of a control.</summary>
public enum ControlAppearance
{
    Primary,
    Secondary,
}

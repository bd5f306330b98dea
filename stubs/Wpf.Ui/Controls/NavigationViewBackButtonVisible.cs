// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

namespace Wpf.Ui.Controls;

/// <summary>Whether a navigation view shows a back button.</summary>
public enum NavigationViewBackButtonVisible
{
    Collapsed,
    Visible,
}

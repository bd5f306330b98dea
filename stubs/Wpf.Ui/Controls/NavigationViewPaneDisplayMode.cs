// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

namespace Wpf.Ui.Controls;

/// <summary>Where a navigation view puts its menu pane.</summary>
public enum NavigationViewPaneDisplayMode
{
    Left,
}

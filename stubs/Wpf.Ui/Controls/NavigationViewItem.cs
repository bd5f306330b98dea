// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>A menu entry of a navigation view; the active one is shown in semibold.</summary>
public class NavigationViewItem : System.Windows.Controls.Button
{
    private bool _isActive;

    public NavigationViewItem()
    {
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Padding = new Thickness(8, 6, 8, 6);
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            _isActive = value;
            FontWeight = value ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }
}

// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>A header line showing the title; the system title bar above it stays.</summary>
public class TitleBar : ContentControl
{
    public TitleBar()
    {
        Margin = new Thickness(12, 8, 12, 8);
    }

    public string? Title
    {
        get => Content as string;
        set => Content = value;
    }
}

// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>
/// A window whose background and text follow the theme that ApplicationThemeManager applies. It
/// keeps the system title bar and draws no backdrop material: both properties are only kept.
/// </summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public WindowBackdropType WindowBackdropType { get; set; }

    public bool ExtendsContentIntoTitleBar { get; set; }
}

// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>Puts the Windows accent colour into the application resources.</summary>
public static class ApplicationAccentColorManager
{
    public static void ApplySystemAccent()
    {
        Color accent = SystemParameters.WindowGlassColor;
        Application.Current.Resources["AccentFillColorDefaultBrush"] =
            new SolidColorBrush(Color.FromRgb(accent.R, accent.G, accent.B));
    }
}

// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>
/// Reads the Windows theme and applies a light, dark or high-contrast brush set to the application
/// resources that FluentWindow uses.
/// </summary>
public static class ApplicationThemeManager
{
    /// <summary>
    /// A high-contrast theme file (hcblack, hc1, hc2) wins; otherwise the apps light/dark setting.
    /// Unknown when that setting cannot be read.
    /// </summary>
    public static SystemTheme GetSystemTheme()
    {
        using RegistryKey? themes = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes");
        switch (Path.GetFileNameWithoutExtension(themes?.GetValue("CurrentTheme") as string)?.ToLowerInvariant())
        {
            case "hcblack":
                return SystemTheme.HCBlack;
            case "hc1":
                return SystemTheme.HC1;
            case "hc2":
                return SystemTheme.HC2;
        }

        using RegistryKey? personalize = themes?.OpenSubKey("Personalize");
        return personalize?.GetValue("AppsUseLightTheme") switch
        {
            0 => SystemTheme.Dark,
            int => SystemTheme.Light,
            _ => SystemTheme.Unknown,
        };
    }

    public static void ApplySystemTheme(bool updateAccent)
    {
        ApplicationTheme theme = GetSystemTheme() switch
        {
            SystemTheme.Dark => ApplicationTheme.Dark,
            SystemTheme.HCBlack or SystemTheme.HC1 or SystemTheme.HC2 => ApplicationTheme.HighContrast,
            _ => ApplicationTheme.Light,
        };
        Apply(theme, WindowBackdropType.Mica, updateAccent);
    }

    /// <summary>The backdrop is not drawn by this stand-in, so <paramref name="backgroundEffect"/> is unused.</summary>
    public static void Apply(
        ApplicationTheme applicationTheme,
        WindowBackdropType backgroundEffect = WindowBackdropType.Mica,
        bool updateAccent = true)
    {
        (Brush background, Brush text) = applicationTheme switch
        {
            ApplicationTheme.Dark => (new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20)), Brushes.White),
            ApplicationTheme.HighContrast => (SystemColors.WindowBrush, SystemColors.WindowTextBrush),
            _ => (new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA)), Brushes.Black),
        };

        ResourceDictionary resources = Application.Current.Resources;
        resources["ApplicationBackgroundBrush"] = background;
        resources["TextFillColorPrimaryBrush"] = text;

        if (updateAccent)
        {
            ApplicationAccentColorManager.ApplySystemAccent();
        }
    }
}

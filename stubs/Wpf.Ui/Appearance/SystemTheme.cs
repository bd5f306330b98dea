// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

namespace Wpf.Ui.Appearance;

/// <summary>Theme Windows is set to.</summary>
public enum SystemTheme
{
    Unknown,
    Light,
    Dark,
    HCBlack,
    HC1,
    HC2,
}

using System;
using SyveTor.Core.Config.Models;

namespace SyveTor.App.Services;

/// <summary>
/// Describes a successful theme transition.
/// </summary>
public sealed class ThemeChangedEventArgs : EventArgs
{
    /// <summary>
    /// ThemeService raises this only when the previous and current themes differ.
    /// </summary>
    public ThemeChangedEventArgs(AppTheme previousTheme, AppTheme currentTheme)
    {
        PreviousTheme = previousTheme;
        CurrentTheme = currentTheme;
    }

    /// <summary>Theme that was active before this change.</summary>
    public AppTheme PreviousTheme { get; }

    /// <summary>Theme that is now active.</summary>
    public AppTheme CurrentTheme { get; }
}

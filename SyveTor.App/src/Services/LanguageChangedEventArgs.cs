using System.Globalization;

namespace SyveTor.App.Services;

/// <summary>
/// Carries the normalized language tags before and after a switch and the culture now in use.
/// </summary>
public sealed class LanguageChangedEventArgs : EventArgs
{
    public LanguageChangedEventArgs(string previousLanguage, string currentLanguage, CultureInfo culture)
    {
        PreviousLanguage = previousLanguage;
        CurrentLanguage = currentLanguage;
        Culture = culture;
    }

    public string PreviousLanguage { get; }

    public string CurrentLanguage { get; }

    public CultureInfo Culture { get; }
}

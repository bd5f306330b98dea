namespace SyveTor.App.Services;

/// <summary>
/// One selectable UI language and the pack URI of its string dictionary.
/// </summary>
public sealed record LanguageOption(string CultureTag, string NativeName, string EnglishName, Uri ResourceUri);

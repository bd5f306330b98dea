using System.IO;
using System.Text.RegularExpressions;

namespace SyveTor.App.Services;

/// <summary>
/// Removes the user's profile folder and account name from paths and log text before they go
/// into a diagnostic bundle. The profile folder becomes <c>%USERPROFILE%</c> (matched with either
/// slash and in any case), the account name <c>&lt;USER&gt;</c>. The overrides stand in for the
/// current user's profile folder and name.
/// </summary>
public static class DiagnosticPathRedactor
{
    private const string UserProfileToken = "%USERPROFILE%";
    private const string UserNameToken = "<USER>";

    /// <summary>
    /// Replaces a leading profile folder. For a file path the file name is masked as well and
    /// only its extension kept, e.g. "C:\Users\ann\logo.png" becomes "%USERPROFILE%\&lt;file&gt;.png".
    /// </summary>
    public static string RedactPath(string path, bool isFilePath = false, string? userProfileOverride = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        var result = path.Trim();
        var profilePattern = BuildProfilePattern(userProfileOverride);
        if (profilePattern is not null)
        {
            result = Regex.Replace(result, "^" + profilePattern, UserProfileToken, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        if (isFilePath)
        {
            var separator = result.LastIndexOfAny(['\\', '/']);
            result = result[..(separator + 1)] + "<file>" + Path.GetExtension(result);
        }

        return result;
    }

    /// <summary>
    /// Replaces every occurrence of the profile folder, then every stand-alone occurrence of the
    /// account name (not when it is part of a longer word).
    /// </summary>
    public static string RedactLogText(string text, string? userProfileOverride = null, string? userNameOverride = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var result = text;
        var profilePattern = BuildProfilePattern(userProfileOverride);
        if (profilePattern is not null)
        {
            result = Regex.Replace(result, profilePattern, UserProfileToken, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        var userName = (userNameOverride ?? Environment.UserName)?.Trim();
        if (!string.IsNullOrEmpty(userName))
        {
            result = Regex.Replace(
                result,
                @"(?<![\p{L}\p{N}_])" + Regex.Escape(userName) + @"(?![\p{L}\p{N}_])",
                UserNameToken,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        return result;
    }

    /// <summary>
    /// The profile folder as a pattern whose separators match both slashes and which does not
    /// match inside a longer folder name; null when there is no profile folder.
    /// </summary>
    private static string? BuildProfilePattern(string? userProfileOverride)
    {
        var profile = (userProfileOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))?.Trim().TrimEnd('\\', '/');
        if (string.IsNullOrEmpty(profile))
        {
            return null;
        }

        var segments = profile.Split('\\', '/').Select(Regex.Escape);
        return string.Join(@"[\\/]", segments) + @"(?![\p{L}\p{N}_.\-])";
    }
}

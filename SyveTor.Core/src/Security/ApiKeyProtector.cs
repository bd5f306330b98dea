using System.Security.Cryptography;
using System.Text;

namespace SyveTor.Core.Security;

/// <summary>
/// Protects stored API keys with DPAPI (current user) on Windows. Protected values carry a prefix so
/// they can be told apart from plain keys; other platforms have no DPAPI and keep keys as plain
/// text.
/// </summary>
public static class ApiKeyProtector
{
    private const string ProtectedPrefix = "dpapi:";

    public static bool IsProtectedFormat(string? value)
        => value is not null && value.StartsWith(ProtectedPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Returns the prefixed, Base64 DPAPI blob on Windows and the trimmed key elsewhere.
    /// </summary>
    public static string Protect(string plainKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(plainKey);
        var trimmed = plainKey.Trim();
        if (!OperatingSystem.IsWindows())
        {
            return trimmed;
        }

        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(trimmed), null, DataProtectionScope.CurrentUser);
        return ProtectedPrefix + Convert.ToBase64String(blob);
    }

    /// <summary>
    /// A plain value comes back trimmed. A protected value is decrypted on Windows; elsewhere, or
    /// when it cannot be decrypted (another user or machine), the result is null.
    /// </summary>
    public static string? Unprotect(string storedValue)
    {
        if (string.IsNullOrWhiteSpace(storedValue))
        {
            return null;
        }

        if (!IsProtectedFormat(storedValue))
        {
            return storedValue.Trim();
        }

        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var blob = Convert.FromBase64String(storedValue[ProtectedPrefix.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Shows only the first and last four characters, e.g. "abcd••••wxyz"; keys of eight characters
    /// or fewer show nothing.
    /// </summary>
    public static string MaskKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        var trimmed = key.Trim();
        return trimmed.Length <= 8 ? "••••" : $"{trimmed[..4]}••••{trimmed[^4..]}";
    }
}

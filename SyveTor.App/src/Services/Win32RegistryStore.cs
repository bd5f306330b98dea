/*
 * Reads, writes and deletes string values under HKEY_CURRENT_USER, opening a key for each call and
 * disposing it before returning.
 */
using Microsoft.Win32;

namespace SyveTor.App.Services;

/// <summary>
/// String values under HKEY_CURRENT_USER through Microsoft.Win32.Registry.
/// </summary>
public sealed class Win32RegistryStore : IWindowsRegistryStore
{
    public static Win32RegistryStore Shared { get; } = new();

    public string? GetCurrentUserString(string subKeyPath, string valueName)
    {
        using var key = Registry.CurrentUser.OpenSubKey(subKeyPath, writable: false);
        // A missing key, a missing value or a value of a non-string kind all give null.
        return key?.GetValue(valueName) as string;
    }

    public void SetCurrentUserString(string subKeyPath, string valueName, string value)
    {
        // CreateSubKey opens the key or creates it along with any missing parent keys, so setting
        // never fails on a missing path.
        using var key = Registry.CurrentUser.CreateSubKey(subKeyPath, writable: true);
        key.SetValue(valueName, value, RegistryValueKind.String);
    }

    /// <summary>
    /// Returns false when the key or value did not exist.
    /// </summary>
    public bool DeleteCurrentUserValue(string subKeyPath, string valueName)
    {
        using var key = Registry.CurrentUser.OpenSubKey(subKeyPath, writable: true);
        if (key?.GetValue(valueName) is null)
        {
            return false;
        }

        // Reached only once the value is known to exist.
        key.DeleteValue(valueName, throwOnMissingValue: false);
        return true;
    }
}

/*
 * Reads, writes and deletes string values under current-user registry subkeys; reads may return
 * null.
 */
namespace SyveTor.App.Services;

public interface IWindowsRegistryStore
{
    string? GetCurrentUserString(string subKeyPath, string valueName);
    void SetCurrentUserString(string subKeyPath, string valueName, string value);
    bool DeleteCurrentUserValue(string subKeyPath, string valueName);
}

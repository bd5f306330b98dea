using System.IO;
using System.Runtime.InteropServices;

namespace SyveTor.App.Services;

/// <summary>
/// Msix when the process has a Windows package identity or runs from a WindowsApps folder, Steam
/// when the Steam API library or steam_appid.txt sits beside the program, otherwise Direct.
/// </summary>
public sealed partial class UpdateChannelDetector : IUpdateChannelDetector
{
    private const int ErrorInsufficientBuffer = 122;

    public UpdateChannel Detect()
    {
        var baseDirectory = AppContext.BaseDirectory;
        if (HasPackageIdentity()
            || baseDirectory.Contains($"{Path.DirectorySeparatorChar}WindowsApps{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
        {
            return UpdateChannel.Msix;
        }

        if (File.Exists(Path.Combine(baseDirectory, "steam_api64.dll"))
            || File.Exists(Path.Combine(baseDirectory, "steam_api.dll"))
            || File.Exists(Path.Combine(baseDirectory, "steam_appid.txt")))
        {
            return UpdateChannel.Steam;
        }

        return UpdateChannel.Direct;
    }

    /// <summary>
    /// An unpackaged process gets APPMODEL_ERROR_NO_PACKAGE; a packaged one is asked for a buffer.
    /// </summary>
    private static bool HasPackageIdentity()
    {
        try
        {
            uint length = 0;
            return GetCurrentPackageFullName(ref length, IntPtr.Zero) == ErrorInsufficientBuffer;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [LibraryImport("kernel32.dll")]
    private static partial int GetCurrentPackageFullName(ref uint packageFullNameLength, IntPtr packageFullName);
}

using System.Diagnostics;

namespace SyveTor.App.Services;

/// <summary>
/// Starts the installer through the shell, so an installer that asks for elevation gets the UAC
/// prompt.
/// </summary>
public sealed class ProcessUpdateInstallerLauncher : IUpdateInstallerLauncher
{
    public bool Launch(string installerPath, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(installerPath, arguments) { UseShellExecute = true });
            return process is not null;
        }
        catch (Exception ex)
        {
            RuntimeLog.Error("Update", "Installer could not be started.", ex);
            return false;
        }
    }
}

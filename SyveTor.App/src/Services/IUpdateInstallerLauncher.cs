/*
 * Starts an update installer with arguments and reports whether launch succeeded.
 */
namespace SyveTor.App.Services;

public interface IUpdateInstallerLauncher
{
    bool Launch(string installerPath, string arguments);
}

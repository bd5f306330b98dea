using System.Windows;
using SyveTor.App.Core;
using SyveTor.App.Services;
using SyveTor.App.ViewModels;
using SyveTor.App.Windows;
using SyveTor.Core.Config;
using SyveTor.Core.Display;

namespace SyveTor.App;

/// <summary>
/// Program start: parses the command line, shows onboarding on the first normal start, then hands
/// the launch mode to <see cref="AppRuntimeHost"/>. Every exit goes through
/// <see cref="AppRuntimeHost.RequestExit"/>.
/// </summary>
public partial class App : Application
{
    private readonly ScreensaverLaunchArguments _launch;
    private AppRuntimeHost? _host;

    private App(ScreensaverLaunchArguments launch)
    {
        _launch = launch;
    }

    [STAThread]
    public static int Main(string[] args)
    {
        var launch = ScreensaverLaunchArguments.Parse(args, Environment.ProcessPath);
        // The host has no preview path, so a Control Panel preview request ends at once.
        if (launch.Mode == AppLaunchMode.Preview)
        {
            return 0;
        }

        var app = new App(launch);
        app.InitializeComponent();
        return app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
            RuntimeLog.Error("App", "Unhandled exception on the UI thread.", args.Exception);

        var configManager = new ConfigManager();
        var screenManager = new ScreenManager();
        if (_launch.Mode == AppLaunchMode.Normal)
        {
            var config = (await configManager.LoadAsync()).Config;
            if (!config.Global.OnboardingCompleted)
            {
                // The host does this in StartAsync; onboarding comes before it.
                LocalizationService.Shared.SetLanguage(config.Global.Language);
                ThemeService.Shared.ApplyTheme(config.Global.Theme);
                screenManager.Refresh();
                new OnboardingWindow(new OnboardingViewModel(
                    configManager,
                    config,
                    screenManager.Screens,
                    LocalizationService.Shared,
                    ThemeService.Shared,
                    null,
                    WindowsIntegrationService.Shared)).ShowDialog();
            }
        }

        // The host loads the config again, so it starts from what onboarding saved.
        _host = new AppRuntimeHost(
            configManager,
            screenManager,
            options: new AppRuntimeHostOptions
            {
                LaunchMode = _launch.Mode,
                PendingProtocolUri = _launch.ProtocolUri,
                UiDispatcher = Dispatcher.Invoke
            });
        await _host.StartAsync();
    }
}

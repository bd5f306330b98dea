using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using SyveTor.App.Audio;
using SyveTor.App.Rendering;
using SyveTor.App.Services;
using SyveTor.App.ViewModels;
using SyveTor.App.Windows;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Licensing;
using SyveTor.Core.Media.Online;
using SyveTor.Core.Styles;
using SyveTor.Core.Updates;
using Wpf.Ui.Controls;

namespace SyveTor.App.Core;

/// <summary>
/// WPF runtime host for the SyveTor photo slideshow / screensaver.
///
/// Owns the per-monitor <see cref="IScreenPipeline"/> set and wires the shared
/// <see cref="AppStateManager"/>, <see cref="HotKeyManager"/> and <see cref="TrayService"/>
/// together. Each screen is registered with the state manager through
/// <see cref="AppStateManager.RegisterScreen"/> / <see cref="AppStateManager.UnregisterScreen"/>.
///
/// Hosts <see cref="IdleScreensaverService"/> when running in
/// <see cref="AppLaunchMode.Normal"/>: the host enters the fullscreen screensaver
/// when the configured idle timeout elapses.
///
/// Device loss recovery is delegated to the shared <see cref="IScreenPipelineFactory"/>;
/// the host handles its device-lost / recovered events and exposes public
/// <see cref="ScheduleDeviceRecovery"/> / <see cref="RecoverFromDeviceLost"/> methods on top of it.
///
/// Thread-safety contract:
/// - <see cref="_lifecycleLock"/> protects <see cref="_pipelines"/> and the <c>_started</c> flag;
///   <c>_exiting</c> / <c>_disposed</c> are interlocked flags.
/// - <see cref="StartAsync"/>, <see cref="Dispose"/> and <see cref="RequestExit"/> are
///   idempotent. <see cref="RequestExit"/> ensures the shutdown path (raise
///   <c>ExitRequested</c>, dispose, shut the application down) runs at most once.
/// </summary>
public sealed class AppRuntimeHost : IDisposable
{
    private readonly Lock _lifecycleLock = new();
    private readonly SyveTor.Core.Config.ConfigManager _configManager;
    private readonly SyveTor.Core.Display.ScreenManager _screenManager;
    private readonly LocalizationService _localization;
    private readonly ThemeService _themeService;
    private readonly AppStateManager _stateManager;
    private readonly HotKeyManager _hotKeyManager;
    private readonly TrayService _trayService;
    private readonly IWindowsIntegrationService _windowsIntegration;
    private readonly IdleScreensaverService _idleScreensaverService;
    private readonly LicenseManager _licenseManager;
    private readonly bool _ownsLicenseManager;
    private readonly BackgroundMusicController _musicController;
    private readonly OnlineGalleryService _onlineGalleryService;
    private readonly bool _ownsOnlineGalleryService;
    private readonly UserStyleStore _userStyleStore;
    private readonly DiagnosticLogBuffer _logBuffer;
    private readonly bool _ownsLogBuffer;
    /// <summary>
    /// Keys differing only in case map to one pipeline. liveByKey in ReconcileScreens uses the same
    /// comparer so lookups agree.
    /// </summary>
    private readonly Dictionary<string, IScreenPipeline> _pipelines = new(StringComparer.OrdinalIgnoreCase);
    private readonly IScreenPipelineFactory _pipelineFactory;
    private readonly AppRuntimeHostOptions _options;
    private readonly bool _ownsPipelineFactory;
    /// <summary>
    /// The timer is created disarmed (infinite due time and period) and only fires after
    /// ScheduleDisplayReconcile arms it.
    /// </summary>
    private readonly Timer _displayChangeDebounceTimer;
    private readonly DiagnosticCollector _diagnosticCollector = new();

    // App-level background update checker (silent auto-check at startup).
    private readonly UpdateCheckerService? _updateChecker;
    private readonly CancellationTokenSource _updateCheckCts = new();

    private ConfigWindow? _configWindow;
    private ConfigWindowViewModel? _configViewModel;
    /// <summary>
    /// This is a default config until StartAsync replaces it with the loaded one.
    /// </summary>
    private AppConfig _config = new();
    private bool _started;
    private bool _systemEventsSubscribed;
    private int _deviceRecoveryScheduled;
    private int _deviceRecoveryCount;
    private int _exiting;
    private int _disposed;

    /// <summary>
    /// Creates a host. Any <see langword="null"/> dependency falls back to a shared
    /// singleton / default-constructed instance from the corresponding core / app
    /// service. <paramref name="pipelineFactory"/> defaults to a
    /// <see cref="WpfD3D11ScreenPipelineFactory"/> that dispatches through the UI thread.
    /// </summary>
    public AppRuntimeHost(
        SyveTor.Core.Config.ConfigManager? configManager = null,
        SyveTor.Core.Display.ScreenManager? screenManager = null,
        LocalizationService? localization = null,
        ThemeService? themeService = null,
        AppStateManager? stateManager = null,
        HotKeyManager? hotKeyManager = null,
        TrayService? trayService = null,
        IScreenPipelineFactory? pipelineFactory = null,
        AppRuntimeHostOptions? options = null)
    {
        _options = options ?? new AppRuntimeHostOptions();

        _configManager = configManager ?? new SyveTor.Core.Config.ConfigManager();
        _screenManager = screenManager ?? new SyveTor.Core.Display.ScreenManager();
        _localization = localization ?? LocalizationService.Shared;
        _themeService = themeService ?? ThemeService.Shared;
        _stateManager = stateManager ?? new AppStateManager();
        _hotKeyManager = hotKeyManager
            ?? new HotKeyManager(HotKeyManager.CreateDefaultBindings().Concat(HotKeyManager.CreateMusicBindings()));
        _trayService = trayService ?? new TrayService(_stateManager, _localization);
        _windowsIntegration = _options.WindowsIntegration
            ?? (_options.EnableLiveUi ? WindowsIntegrationService.Shared : NullWindowsIntegrationService.Instance);
        _idleScreensaverService = new IdleScreensaverService(
            _stateManager,
            _options.UserIdleTimeProvider,
            _windowsIntegration.IsWorkstationLocked,
            _options.IdleMinPollInterval,
            _options.IdleMaxPollInterval,
            _options.EnableLiveUi);
        // Ownership is captured before the fallback, so Dispose disposes only a manager this host
        // created.
        _ownsLicenseManager = _options.LicenseManager is null;
        _licenseManager = _options.LicenseManager ?? new LicenseManager();
        // This is subscribed in the constructor. A license change before start does nothing
        // because no pipelines exist yet.
        _licenseManager.LicenseChanged += OnLicenseChanged;

        // App-level auto-update checker. In tests/headless presentation
        // (EnableLiveUi=false) it is not constructed. A test may pre-build one and
        // inject it via UpdateChecker without touching .NET Application.
        _updateChecker = _options.UpdateChecker
            ?? (_options.EnableLiveUi && _options.LaunchMode == AppLaunchMode.Normal
                ? CreateProductionUpdateChecker()
                : null);
        if (_updateChecker is not null)
        {
            _updateChecker.AvailabilityChanged += OnUpdateAvailabilityChanged;
        }
        _musicController = new BackgroundMusicController(_licenseManager, _options.AudioEngine);
        _musicController.TrackChanged += OnMusicTrackChanged;

        // Online gallery: one shared cache + provider client across all per-screen
        // pipelines. An injected service is not owned.
        if (_options.OnlineGalleryService is not null)
        {
            _onlineGalleryService = _options.OnlineGalleryService;
            _ownsOnlineGalleryService = false;
        }
        else
        {
            _onlineGalleryService = new OnlineGalleryService();
            _ownsOnlineGalleryService = true;
        }
        _stateManager.ModeChanged += OnStateManagerModeChanged;
        _stateManager.MusicToggleMuteRequested += OnMusicToggleMuteRequested;
        _stateManager.MusicNextTrackRequested += OnMusicNextTrackRequested;
        _userStyleStore = _options.UserStyleStore ?? UserStyleStore.Default;
        _userStyleStore.StylesChanged += OnUserStylesChanged;

        // App-level diagnostic ring buffer: a null injection creates a
        // default one and takes ownership; a provided buffer is used as-is and not owned.
        if (_options.LogBuffer is not null)
        {
            _logBuffer = _options.LogBuffer;
            _ownsLogBuffer = false;
        }
        else
        {
            // An explicit non-blank directory wins. Otherwise the default logs directory is used
            // with live UI, and none without it.
            var runtimeLogDirectory = !string.IsNullOrWhiteSpace(_options.PersistentLogDirectory)
                ? _options.PersistentLogDirectory
                : _options.EnableLiveUi
                    ? RuntimeFileLogger.GetDefaultLogsDirectory()
                    : null;
            _logBuffer = new DiagnosticLogBuffer(persistentDirectory: runtimeLogDirectory);
            _ownsLogBuffer = true;
            // RuntimeLog is attached only when a directory was resolved.
            if (!string.IsNullOrWhiteSpace(runtimeLogDirectory))
            {
                RuntimeLog.Attach(_logBuffer);
            }
        }

        // Pipeline factory: a null injection creates and owns a WPF D3D11 factory that
        // dispatches through the UI thread. An injected factory is not owned.
        if (pipelineFactory is not null)
        {
            _pipelineFactory = pipelineFactory;
            _ownsPipelineFactory = false;
        }
        else
        {
            // The resolver reads _config on each call, so it sees the config loaded by StartAsync
            // rather than the default one.
            _pipelineFactory = new WpfD3D11ScreenPipelineFactory(
                InvokeOnUiThread,
                _onlineGalleryService,
                onlineGlobalConfigAccessor: () => _config.Global.OnlineGallery ?? new OnlineGalleryGlobalConfig(),
                licenseManager: _licenseManager);
            _ownsPipelineFactory = true;
        }

        // Always allocated; managed background timer cancellation happens via Dispose.
        _displayChangeDebounceTimer = new Timer(
            OnDisplayChangeDebounceElapsed,
            state: null,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);

        _pipelineFactory.DeviceLost += OnFactoryDeviceLost;
        _pipelineFactory.DeviceRecovered += OnFactoryDeviceRecovered;
    }

    /// <summary>
    /// Raised after <see cref="ReconcileScreens(bool, bool, bool)"/>
    /// applies a screen topology change.
    /// </summary>
    public event EventHandler<SyveTor.Core.Display.ScreenTopologyChangedEventArgs>? ScreensReconciled;

    /// <summary>
    /// Raised after device recovery completes, regardless of success.
    /// </summary>
    public event EventHandler<SyveTor.App.Rendering.GpuDeviceRecoveryEventArgs>? DeviceRecovered;

    /// <summary>
    /// Raised after a diagnostics bundle export request
    /// completes — for any caller (tray menu item, Home-page/Advanced button, test).
    /// Carries the full result, including non-destructive failure cases.
    /// </summary>
    public event EventHandler<DiagnosticExportResult>? DiagnosticsExported;

    /// <summary>Raised when the host starts a synchronous exit hand-off.</summary>
    public event EventHandler? ExitRequested;

    /// <summary>Raised after on-demand playback pipelines start or stop.</summary>
    public event EventHandler? PlaybackStateChanged;

    /// <summary>Useful handle for tests and menus that need direct configuration access.</summary>
    public SyveTor.Core.Config.ConfigManager ConfigManager => _configManager;

    /// <summary>Display topology service backing every per-screen pipeline.</summary>
    public SyveTor.Core.Display.ScreenManager ScreenManager => _screenManager;

    /// <summary>Shared localization seam (runtime language changes route here).</summary>
    public LocalizationService Localization => _localization;

    /// <summary>Shared UI-theme service (applies the persisted global theme on startup).</summary>
    public ThemeService ThemeService => _themeService;

    /// <summary>Shared playback state and HotKey owner.</summary>
    public AppStateManager StateManager => _stateManager;

    /// <summary>HotKey manager attached to the host's message window.</summary>
    public HotKeyManager HotKeyManager => _hotKeyManager;

    /// <summary>Tray icon service; <see cref="TrayService.InitializeIcon"/> is only called
    /// in <see cref="AppLaunchMode.Normal"/> when live UI is enabled.</summary>
    public TrayService TrayService => _trayService;

    /// <summary>System integration seam — Windows startup registration, screensaver
    /// timeout and workstation lock.</summary>
    public IWindowsIntegrationService WindowsIntegration => _windowsIntegration;

    /// <summary>Idle-timeout monitor that enters the screensaver after the configured delay.</summary>
    public IdleScreensaverService IdleScreensaverService => _idleScreensaverService;

    /// <summary>License manager shared by playback and the config window.</summary>
    public LicenseManager LicenseManager => _licenseManager;

    /// <summary>Shared background music controller bound to normal playback state.</summary>
    public BackgroundMusicController MusicController => _musicController;

    /// <summary>Shared online gallery service.</summary>
    public OnlineGalleryService OnlineGalleryService => _onlineGalleryService;

    /// <summary>Local user color style store shared by the config window and playback pipelines.</summary>
    public UserStyleStore UserStyleStore => _userStyleStore;

    /// <summary>Runtime log ring buffer backing diagnostic bundle export (never
    /// persisted to the user config).</summary>
    public DiagnosticLogBuffer LogBuffer => _logBuffer;

    /// <summary>Captured launch mode for the runtime instance.</summary>
    public AppLaunchMode LaunchMode => _options.LaunchMode;

    /// <summary>Latest committed global + screen configuration.</summary>
    public AppConfig Config => _config;

    /// <summary>Whether <see cref="StartAsync"/> has finished initial wiring.</summary>
    public bool IsStarted => _started;

    /// <summary>Whether <see cref="Dispose"/> has already run.</summary>
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>Count of device recovery operations completed so far.</summary>
    public int DeviceRecoveryCount => Volatile.Read(ref _deviceRecoveryCount);

    /// <summary>Probed adapter identity for diagnostics; empty string fields until probed.</summary>
    public GraphicsAdapterInfo GetGraphicsAdapterInfo() => _pipelineFactory.GetGraphicsAdapterInfo();

    /// <summary>Read-only texture cache seam (hit/miss/evict counters + resident state) for diagnostic bundle export.</summary>
    public TextureCacheStats GetTextureCacheStats() => _pipelineFactory.GetTextureCacheStats();

    /// <summary>Number of currently-running per-monitor pipelines.</summary>
    public int ActivePipelineCount
    {
        get
        {
            using (_lifecycleLock.EnterScope())
            {
                return _pipelines.Count;
            }
        }
    }

    /// <summary>Stable DXGI screen keys that currently have an active pipeline.</summary>
    public IReadOnlyCollection<string> ActiveScreenKeys
    {
        get
        {
            using (_lifecycleLock.EnterScope())
            {
                return _pipelines.Keys.ToArray();
            }
        }
    }

    /// <summary>Whether this host currently owns at least one per-screen playback pipeline.</summary>
    public bool IsAnyScreenPlaying => ActivePipelineCount > 0;

    /// <summary>Whether playback for the stable DXGI key is currently active.</summary>
    public bool IsScreenPlaying(string screenKey)
    {
        if (string.IsNullOrWhiteSpace(screenKey))
        {
            return false;
        }

        using (_lifecycleLock.EnterScope())
        {
            return _pipelines.ContainsKey(screenKey);
        }
    }

    /// <summary>
    /// Starts the runtime: loads config and license state, wires tray /
    /// windows / HotKeys for the launch mode, then presents the settings/home window
    /// or the screensaver. Repeated calls after the first are no-ops.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // _started is set under the lock before the first await, so a second concurrent call
        // returns at once even while the first is still loading.
        using (_lifecycleLock.EnterScope())
        {
            if (_started)
            {
                return;
            }

            _started = true;
        }

        // ConfigureAwait(true) keeps the continuation on the caller's context, so the
        // localization, theme, window and tray calls below run on the thread that called
        // StartAsync.
        var loadResult = await _configManager.LoadAsync(cancellationToken).ConfigureAwait(true);
        _config = loadResult.Config;
        LicenseState startupLicense = await _licenseManager.RefreshAsync(cancellationToken).ConfigureAwait(true);
        _logBuffer.Info($"Startup mode={_options.LaunchMode}, config={loadResult.Status}, license={startupLicense.Tier}/{startupLicense.Status}.");
        // Language and theme are applied before any window is created further down.
        _localization.SetLanguage(_config.Global.Language);
        _themeService.ApplyTheme(_config.Global.Theme, WindowBackdropType.Mica);
        _musicController.ApplyConfig(_config.Global.Music);

        // Refresh runs before BindToConfig so the bindings cover the monitors attached right now.
        _screenManager.Refresh();
        _screenManager.BindToConfig(_config);
        _logBuffer.Info(
            $"Detected {_screenManager.Screens.Count} display(s): " +
            string.Join("; ", _screenManager.Screens.Select(s =>
                $"#{s.DisplayIndex} '{s.FriendlyName}' ({s.Bounds.Width}x{s.Bounds.Height} @ {s.DpiX}dpi, primary={s.IsPrimary})")));

        if (_options.LaunchMode == AppLaunchMode.Configure)
        {
            OpenSettingsWindow();
            return;
        }

        if (_options.LaunchMode == AppLaunchMode.ScreensaverFullscreen)
        {
            if (_options.EnableLiveUi)
            {
                _hotKeyManager.AttachOwnedMessageWindow();
                SubscribeSystemEvents();
            }

            _stateManager.AttachHotKeyManager(_hotKeyManager);
            // These are subscribed before the pipelines are created and the screensaver entered,
            // so an immediate exit is still observed.
            _stateManager.CloseFullscreenRequested += OnCloseFullscreenRequested;
            _stateManager.ScreensaverExited += OnScreensaverExited;

            // Screensaver launch mode renders on ALL monitors regardless of per-screen
            // Enabled flags.
            ReconcileScreens(isInitialStartup: true, includeAllMonitorsForScreensaver: true);
            // This runs after the reconcile because hotkeys are only enabled once a pipeline
            // exists.
            SyncGlobalHotKeyState();
            // The screensaver is entered only after the pipelines exist.
            _stateManager.EnterScreensaver();
            return;
        }

        // Normal launch mode: start the on-demand playback runtime with the settings/home
        // window and tray controls in the system notification area.
        //
        // One idle-timeout value drives BOTH the in-app idle screensaver service and the
        // Windows screen-saver timeout, which is only synced when the screensaver is registered.
        _windowsIntegration.SetLaunchAtStartup(_config.Global.LaunchAtStartup);
        _windowsIntegration.SyncScreensaverTimeoutAndSecurityIfRegistered(
            _config.Global.IdleScreensaverMinutes,
            _config.Global.LockWorkstationOnScreensaverExit);

        if (_options.EnableLiveUi)
        {
            _hotKeyManager.AttachOwnedMessageWindow();
        }

        _stateManager.AttachHotKeyManager(_hotKeyManager);
        // In Normal mode no pipeline exists yet, so this leaves hotkeys detached. They are
        // enabled later through NotifyPlaybackStateChanged.
        SyncGlobalHotKeyState();
        _stateManager.CloseFullscreenRequested += OnCloseFullscreenRequested;
        _stateManager.ScreensaverExited += OnScreensaverExited;
        // The handler is attached before Configure and Start so an early threshold is not missed.
        _idleScreensaverService.IdleThresholdReached += OnIdleScreensaverThresholdReached;
        _idleScreensaverService.Configure(
            _config.Global.EnableIdleScreensaver,
            _config.Global.IdleScreensaverMinutes);
        _idleScreensaverService.Start();

        // The tray handlers are wired before InitializeIcon, so the first tray click already has a
        // handler.
        _trayService.PlayPauseRequested += OnTrayPlayPauseRequested;
        _trayService.StartScreensaverRequested += OnTrayStartScreensaverRequested;
        _trayService.ToggleHideAllRequested += OnTrayToggleHideAllRequested;
        _trayService.OpenSettingsRequested += OnTrayOpenSettingsRequested;
        _trayService.ExportDiagnosticsRequested += OnTrayExportDiagnosticsRequested;
        _trayService.ExitRequested += OnTrayExitRequested;

        if (_options.EnableLiveUi)
        {
            _trayService.InitializeIcon();
            SubscribeSystemEvents();
        }

        _logBuffer.Info("Normal startup ready (on-demand playback mode); opening Settings/Home window.");
        OpenSettingsWindow();

        // Silent background update check at startup; skipped while a screensaver session runs.
        ScheduleStartupUpdateCheck();

        // A pending URI is handled last, once the window and tray exist to show its feedback.
        // StartAsync completes only after the activation finishes.
        if (!string.IsNullOrWhiteSpace(_options.PendingProtocolUri))
        {
            await HandleProtocolUriAsync(_options.PendingProtocolUri!, cancellationToken).ConfigureAwait(true);
        }
    }

    private UpdateCheckerService CreateProductionUpdateChecker()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SyveTor-Updater/1.0");
        // GetEntryAssembly can return null, and a version may be missing. Either case falls back
        // to the literal version string.
        var current = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.1.0.0";
        // The persist callback starts a save and returns without awaiting it.
        return new UpdateCheckerService(
            http,
            new UpdateChannelDetector(),
            new ProcessUpdateInstallerLauncher(),
            () => _configManager.Current.Global.Updates,
            () => _ = _configManager.SaveAsync(_configManager.Current),
            current);
    }

    /// <summary>
    /// Fire-and-forget startup update check after the configured delay.
    /// </summary>
    private void ScheduleStartupUpdateCheck()
    {
        // LaunchMode is checked again because an injected checker can exist in any mode.
        if (_updateChecker is null || _options.LaunchMode != AppLaunchMode.Normal)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Dispose cancels this token. The resulting cancellation exception is caught below
                // and logged by type name only.
                await Task.Delay(_options.UpdateCheckStartupDelay, _updateCheckCts.Token).ConfigureAwait(false);
                // The mode is checked once, after the delay. A screensaver entered later does not
                // stop a check already in progress.
                if (_stateManager.Mode == AppPlaybackMode.Screensaver)
                {
                    return;
                }

                await _updateChecker.CheckAsync(manual: false, _updateCheckCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logBuffer.Info("Silent update check skipped: " + ex.GetType().Name);
            }
        });
    }

    /// <summary>
    /// This can be raised from the background check, so the tray update is marshalled to the UI
    /// thread.
    /// </summary>
    private void OnUpdateAvailabilityChanged(object? sender, EventArgs e)
    {
        var manifest = _updateChecker?.Available;
        var version = manifest is null ? null : UpdateManifestValidator.FormatVersion(manifest.Version);
        InvokeOnUiThread(() => _trayService.SetUpdateAvailable(version));
    }

    /// <summary>
    /// Process a decoded <c>syvetor://…</c> protocol URI: strict-validate, then attempt
    /// license activation via <see cref="LicenseManager.ActivateSerialKeyAsync"/>.
    /// On any activation failure the existing license is left untouched so a
    /// Free/trial install is never interrupted by a bad link.
    /// </summary>
    public async Task<ProtocolActivationOutcome> HandleProtocolUriAsync(
        string rawProtocolUri,
        CancellationToken cancellationToken = default)
    {
        if (IsDisposed)
        {
            return new ProtocolActivationOutcome(
                new ActivationUriParseResult(ActivationUriParseStatus.NotProtocolUri, null, "Runtime host is disposed."),
                null);
        }

        var parseResult = ActivationUriProtocol.Parse(rawProtocolUri);
        // A URI that is not a protocol URI returns without logging or UI.
        if (!parseResult.IsProtocolUri)
        {
            return new ProtocolActivationOutcome(parseResult, null);
        }

        // A malformed protocol URI, or one without a key, is logged and shown in the settings
        // window with no activation result.
        if (!parseResult.IsValidActivate || string.IsNullOrWhiteSpace(parseResult.SerialKey))
        {
            _logBuffer.Warn($"Rejected invalid protocol URI (status={parseResult.Status}): {parseResult.ErrorDetail}");
            PresentProtocolActivationOutcome(parseResult, activationResult: null, serialKey: null);
            return new ProtocolActivationOutcome(parseResult, null);
        }

        // Invalid/expired/revoked codes are rejected by validation; the user's existing
        // license state is never replaced or interrupted by a rejected activation.
        LicenseState activationResult = await _licenseManager
            .ActivateSerialKeyAsync(parseResult.SerialKey, cancellationToken: cancellationToken)
            .ConfigureAwait(true);

        // Success needs both a Valid status and a Pro tier. Anything else is logged as not
        // activated.
        if (activationResult.Status == LicenseValidationStatus.Valid && activationResult.IsPro)
        {
            _logBuffer.Info($"Protocol URI activation succeeded (tier={activationResult.Tier}, licenseId={activationResult.LicenseId}).");
        }
        else
        {
            _logBuffer.Warn($"Protocol URI activation did not activate (status={activationResult.Status}). Existing license preserved.");
        }

        PresentProtocolActivationOutcome(parseResult, activationResult, parseResult.SerialKey);
        return new ProtocolActivationOutcome(parseResult, activationResult);
    }

    /// <summary>
    /// Brings the settings window forward on the UI dispatcher,
    /// hands the (already-validated) code to the Activate &amp; Upgrade section, and
    /// shows success/error feedback there.
    /// </summary>
    private void PresentProtocolActivationOutcome(
        ActivationUriParseResult parseResult,
        LicenseState? activationResult,
        string? serialKey)
    {
        if (IsDisposed)
        {
            return;
        }

        InvokeOnUiThread(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            // A protocol invocation while the fullscreen screensaver is up (e.g.
            // clicking an email link) must surface the settings window — leaving the
            // fullscreen surface up would hide the upgrade result. Exit the
            // screensaver first, only when one is actually active.
            if (_stateManager.Mode == AppPlaybackMode.Screensaver)
            {
                _stateManager.ExitScreensaver();
                // An empty set makes DisposeAllPipelines a no-op, so this is harmless if exiting
                // the screensaver already tore the pipelines down.
                DisposeAllPipelines();
            }

            OpenSettingsWindow();
            // The view-model is null without live UI or when an injected settings handler replaced
            // the window. The log entry is then the only record.
            if (_configViewModel is null)
            {
                return;
            }

            // The serial key is forwarded only when validation returned Valid, so a rejected key
            // is not passed on.
            _configViewModel.ApplyProtocolActivationFeedback(
                parseResult,
                activationResult,
                activationResult?.Status == LicenseValidationStatus.Valid ? serialKey : null);
            _configWindow?.NavigateToLicenseSection();
        });
    }

    /// <summary>
    /// Thread-safe read of the live <see cref="SlideSessionController"/>
    /// hosting <paramref name="screenKey"/>'s pipeline. Returns <see langword="null"/>
    /// when no pipeline is currently registered for that screen
    /// (the Config Window then falls back to config-only updates — the next session
    /// for the same key picks up the new values).
    /// </summary>
    public SlideSessionController? TryGetLiveSession(string screenKey)
    {
        if (string.IsNullOrWhiteSpace(screenKey))
        {
            return null;
        }

        using (_lifecycleLock.EnterScope())
        {
            // Null is returned both when no pipeline exists and when the pipeline has no session.
            return _pipelines.TryGetValue(screenKey, out var pipeline) ? pipeline.Session : null;
        }
    }

    /// <summary>Start on-demand playback for one stable DXGI key; no-op if already running.</summary>
    public ScreenPlaybackStartStatus StartScreenPlayback(string screenKey)
    {
        if (IsDisposed)
        {
            return ScreenPlaybackStartStatus.Disposed;
        }

        if (string.IsNullOrWhiteSpace(screenKey))
        {
            return ScreenPlaybackStartStatus.ScreenNotFound;
        }

        var status = ScreenPlaybackStartStatus.ScreenNotFound;
        InvokeOnUiThread(() =>
        {
            // IsDisposed is rechecked inside the dispatched work because the host can be disposed
            // while the call waits for the UI thread.
            if (IsDisposed)
            {
                status = ScreenPlaybackStartStatus.Disposed;
                return;
            }

            // An unknown key triggers one Refresh before giving up, so a newly attached monitor
            // can start without waiting for the debounced reconcile.
            var screen = _screenManager.FindByKey(screenKey);
            if (screen is null)
            {
                _screenManager.Refresh();
                screen = _screenManager.FindByKey(screenKey);
            }

            if (screen is null)
            {
                status = ScreenPlaybackStartStatus.ScreenNotFound;
                return;
            }

            // The lock covers only the lookup. The pipeline itself is created outside it.
            using (_lifecycleLock.EnterScope())
            {
                if (_pipelines.ContainsKey(screenKey))
                {
                    status = ScreenPlaybackStartStatus.AlreadyPlaying;
                    return;
                }
            }

            _screenManager.BindToConfig(_config);
            // The sources of the screen's mode are checked as in ShouldRunPipeline; the Enabled
            // flag is not consulted, so a screen can be played on demand while it is switched off.
            if (!_config.Screens.TryGetValue(screenKey, out var screenConfig)
                || !HasValidSourcesForMode(screenConfig))
            {
                _logBuffer.Info($"StartScreenPlayback('{screenKey}'): skipped because no valid photo sources are configured for its mode.");
                status = ScreenPlaybackStartStatus.NoValidFolders;
                return;
            }

            _logBuffer.Info($"Starting on-demand playback on display #{screen.DisplayIndex} '{screen.FriendlyName}' ({screenKey}).");
            CreateAndRegisterPipeline(screen, screenConfig);
            status = ScreenPlaybackStartStatus.Started;
        });

        // If the dispatcher has already begun shutting down, the work is dropped and the initial
        // ScreenNotFound is returned.
        return status;
    }

    /// <summary>Stop on-demand playback for one stable DXGI key; no-op if not running.</summary>
    public bool StopScreenPlayback(string screenKey)
    {
        if (IsDisposed || string.IsNullOrWhiteSpace(screenKey))
        {
            return false;
        }

        var stopped = false;
        InvokeOnUiThread(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            if (IsScreenPlaying(screenKey))
            {
                _logBuffer.Info($"Stopping on-demand playback on '{screenKey}'.");
                RemoveAndDisposePipeline(screenKey);
                stopped = true;
            }
        });

        return stopped;
    }

    /// <summary>Start on-demand playback on every eligible configured monitor.</summary>
    public int StartAllScreensPlayback()
    {
        if (IsDisposed)
        {
            return 0;
        }

        var startedCount = 0;
        InvokeOnUiThread(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            // Unlike StartScreenPlayback, eligibility here goes through ShouldRunPipeline, so the
            // Enabled flag counts too.
            foreach (var (screen, screenConfig) in _screenManager.BindToConfig(_config))
            {
                if (!ShouldRunPipeline(screenConfig))
                {
                    continue;
                }

                bool alreadyRunning;
                using (_lifecycleLock.EnterScope())
                {
                    alreadyRunning = _pipelines.ContainsKey(screen.ScreenKey);
                }

                if (alreadyRunning)
                {
                    continue;
                }

                CreateAndRegisterPipeline(screen, screenConfig);
                startedCount++;
            }

            // The total includes pipelines that were already running before this call.
            _logBuffer.Info($"StartAllScreensPlayback: started {startedCount} monitor(s), total active={ActivePipelineCount}.");
        });

        return startedCount;
    }

    /// <summary>Stop every active on-demand playback pipeline.</summary>
    public int StopAllScreensPlayback()
    {
        if (IsDisposed)
        {
            return 0;
        }

        var stoppedCount = 0;
        InvokeOnUiThread(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            // The count is read before disposal, so the return value is the number of pipelines
            // that were running.
            stoppedCount = ActivePipelineCount;
            if (stoppedCount > 0)
            {
                _logBuffer.Info($"Stopping all active playback pipelines ({stoppedCount} monitor(s)).");
                DisposeAllPipelines();
            }
        });

        return stoppedCount;
    }

    /// <summary>
    /// Enters the fullscreen screensaver; when nothing is playing yet, pipelines are
    /// first created on every monitor.
    /// </summary>
    public void EnterScreensaver()
    {
        if (IsDisposed)
        {
            return;
        }

        InvokeOnUiThread(() =>
        {
            if (IsDisposed || _stateManager.Mode == AppPlaybackMode.Screensaver)
            {
                return;
            }

            // Existing pipelines are reused as they are. Monitors not already playing get a
            // pipeline only when nothing at all is playing.
            if (ActivePipelineCount == 0)
            {
                ReconcileScreens(includeAllMonitorsForScreensaver: true);
            }

            _stateManager.EnterScreensaver();
        });
    }

    /// <summary>
    /// Opens (or brings forward) the settings/home window. An injected settings handler
    /// replaces the window entirely; without live UI nothing is shown.
    /// </summary>
    public void OpenSettingsWindow()
    {
        if (IsDisposed)
        {
            return;
        }

        InvokeOnUiThread(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            // An injected handler replaces the window path in every mode. In Configure mode no
            // window Closed event is then wired, so nothing here triggers RequestExit.
            if (_options.OpenSettingsHandler is not null)
            {
                _options.OpenSettingsHandler();
                return;
            }

            if (!_options.EnableLiveUi)
            {
                return;
            }

            // In Configure mode closing the window ends the process; otherwise it only hides.
            var hideInsteadOfClose = _options.LaunchMode != AppLaunchMode.Configure;
            if (_configWindow is null)
            {
                var updateViewModel = new UpdateViewModel(_updateChecker, _localization, RequestExit, null);
                _configViewModel = new ConfigWindowViewModel(
                    _configManager,
                    _screenManager.Screens,
                    _localization,
                    _themeService,
                    TryGetLiveSession,
                    null,
                    _windowsIntegration,
                    _licenseManager,
                    _userStyleStore,
                    _musicController,
                    _onlineGalleryService,
                    (path, ct) => ExportDiagnosticsAsync(path, ct),
                    StartScreenPlayback,
                    StopScreenPlayback,
                    StartAllScreensPlayback,
                    StopAllScreensPlayback,
                    IsScreenPlaying,
                    updateViewModel);
                _configViewModel.ScreenConfigChanged += OnConfigScreenChanged;
                _configViewModel.GlobalConfigChanged += OnConfigGlobalChanged;
                _configWindow = new ConfigWindow(_configViewModel) { HideInsteadOfClose = hideInsteadOfClose };
                _configWindow.Closed += OnConfigWindowClosed;
            }
            else
            {
                // A reused window gets HideInsteadOfClose reapplied and its integration and
                // playback views refreshed, since both can change while it is hidden.
                _configWindow.HideInsteadOfClose = hideInsteadOfClose;
                _configViewModel?.RefreshSystemIntegrationState();
                _configViewModel?.RefreshPlaybackStates();
            }

            SingleInstanceGuard.RestoreAndFocusWindow(_configWindow);
        });
    }

    /// <summary>
    /// Debounces a display topology change; the timer later runs <see cref="ReconcileScreens(bool, bool, bool)"/>.
    /// </summary>
    public void ScheduleDisplayReconcile()
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            // Timer.Change throws for any negative span except -1 ms, which means "never fire", so
            // a negative interval is clamped to fire immediately.
            var delay = _options.DisplayChangeDebounceInterval < TimeSpan.Zero
                ? TimeSpan.Zero
                : _options.DisplayChangeDebounceInterval;
            // Each call restarts the one-shot countdown. With a 500 ms interval, three changes 200
            // ms apart yield a single reconcile 500 ms after the last one.
            _displayChangeDebounceTimer.Change(delay, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // The host was disposed concurrently.
        }
    }

    /// <summary>
    /// Reconciles the host's per-monitor pipeline set against the current physical topology.
    ///
    /// In Normal launch mode pipelines only stay running for monitors whose config is
    /// eligible, and new ones are only launched when <paramref name="includeAllMonitorsForScreensaver"/> /
    /// <paramref name="launchEligibleScreens"/> requests it. Monitors that no
    /// longer exist have their pipeline torn down. The optional
    /// <paramref name="isInitialStartup"/> flag suppresses ConfigWindow notifications.
    ///
    /// <paramref name="includeAllMonitorsForScreensaver"/> is the fullscreen screensaver
    /// path's opt-in: every physical monitor gets a pipeline regardless of config Enabled.
    /// <paramref name="launchEligibleScreens"/> opts into config-driven
    /// per-monitor launching; otherwise the process stays in background mode until a
    /// trigger requests playback.
    /// </summary>
    public SyveTor.Core.Display.ScreenTopologyChangedEventArgs ReconcileScreens(
        bool isInitialStartup = false,
        bool includeAllMonitorsForScreensaver = false,
        bool launchEligibleScreens = false)
    {
        ThrowIfDisposed();

        // The fullscreen launch mode always covers every monitor, including reconciles from the
        // debounce timer, which pass no flags. In Normal mode a timer-driven reconcile prunes by
        // config and launches nothing new.
        var coverAllMonitors = includeAllMonitorsForScreensaver || _options.LaunchMode == AppLaunchMode.ScreensaverFullscreen;
        var shouldLaunchNew = coverAllMonitors || launchEligibleScreens;
        SyveTor.Core.Display.ScreenTopologyChangedEventArgs? diffResult = null;

        InvokeOnUiThread(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            var diff = _screenManager.Refresh();
            var bindings = _screenManager.BindToConfig(_config);
            var liveByKey = new Dictionary<string, (SyveTor.Core.Display.ScreenInfo Screen, SyveTor.Core.Config.Models.ScreenConfig Config)>(bindings.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var binding in bindings)
            {
                liveByKey[binding.Screen.ScreenKey] = binding;
            }

            // Tear down pipelines for screens that disappeared or are no longer eligible.
            string[] runningKeys;
            // The keys are snapshotted so RemoveAndDisposePipeline can change the dictionary while
            // the loop runs.
            using (_lifecycleLock.EnterScope())
            {
                runningKeys = _pipelines.Keys.ToArray();
            }

            foreach (var runningKey in runningKeys)
            {
                // A pipeline is dropped when its monitor is gone, or, outside cover-all mode, when
                // its config is no longer eligible.
                if (!liveByKey.TryGetValue(runningKey, out var live)
                    || (!coverAllMonitors && !ShouldRunPipeline(live.Config)))
                {
                    RemoveAndDisposePipeline(runningKey);
                }
            }

            foreach (var (screen, screenConfig) in bindings)
            {
                if (!coverAllMonitors && !ShouldRunPipeline(screenConfig))
                {
                    continue;
                }

                IScreenPipeline? existing;
                using (_lifecycleLock.EnterScope())
                {
                    _pipelines.TryGetValue(screen.ScreenKey, out existing);
                }

                if (existing is null)
                {
                    // New pipelines are only launched when the caller opted in; on-demand
                    // starts go through StartScreenPlayback.
                    if (shouldLaunchNew)
                    {
                        CreateAndRegisterPipeline(screen, screenConfig);
                    }
                    continue;
                }

                // A geometry or DPI change is applied to the running pipeline in place rather than
                // recreating it.
                if (existing.Screen.HasGeometryOrDpiChanged(screen))
                {
                    existing.ApplyScreenBounds(screen);
                }
            }

            if (!isInitialStartup && _configViewModel is not null)
            {
                _configViewModel.UpdateScreens(_screenManager.Screens, canvasWidth: 0, canvasHeight: 0);
            }

            diffResult = diff;
        });

        // If the dispatched work was dropped or the host was disposed meanwhile, callers still get
        // args listing the current screens with empty change lists. ScreensReconciled is raised on
        // the calling thread.
        var result = diffResult ?? new SyveTor.Core.Display.ScreenTopologyChangedEventArgs(
            _screenManager.Screens,
            Array.Empty<SyveTor.Core.Display.ScreenInfo>(),
            Array.Empty<SyveTor.Core.Display.ScreenInfo>(),
            Array.Empty<SyveTor.Core.Display.ScreenInfo>());

        ScreensReconciled?.Invoke(this, result);
        return result;
    }

    /// <summary>Probe whether the shared device is healthy and schedule recovery if needed.</summary>
    public bool CheckGpuHealthAndRecoverIfNeeded()
    {
        if (IsDisposed)
        {
            return false;
        }

        if (_pipelineFactory.CheckDeviceHealth())
        {
            return true;
        }

        ScheduleDeviceRecovery();
        return false;
    }

    /// <summary>
    /// Schedules a non-disruptive background device recovery attempt. Coalesces
    /// concurrent requests onto the existing <see cref="_deviceRecoveryScheduled"/>
    /// slot so only one Task.Run is ever in flight per host.
    /// </summary>
    public void ScheduleDeviceRecovery()
    {
        if (IsDisposed)
        {
            return;
        }

        // CompareExchange 0→1 lets exactly one caller start a recovery task. Every other request
        // made while it runs returns here and is folded into it.
        if (Interlocked.CompareExchange(ref _deviceRecoveryScheduled, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                RecoverFromDeviceLost();
            }
            finally
            {
                // The slot is reset in finally, so a recovery that throws does not block later
                // requests.
                Interlocked.Exchange(ref _deviceRecoveryScheduled, 0);
            }
        });
    }

    /// <summary>Run a recovery cycle synchronously. Returns true on success.</summary>
    public bool RecoverFromDeviceLost()
    {
        if (IsDisposed)
        {
            return false;
        }

        IScreenPipeline[] pipelines;
        using (_lifecycleLock.EnterScope())
        {
            // Pipelines are snapshotted and recovery runs outside the lock, so a long recovery
            // does not block pipeline lookups.
            pipelines = _pipelines.Values.ToArray();
        }

        bool recovered = _pipelineFactory.TryRecoverDevice(pipelines);
        if (recovered)
        {
            // Only successful recoveries are counted.
            Interlocked.Increment(ref _deviceRecoveryCount);
        }

        return recovered;
    }

    /// <summary>
    /// Collects a diagnostic bundle (ZIP) — config + screen topology + adapter
    /// info + cache stats + license snapshot + runtime log buffer — and writes it to
    /// <paramref name="destinationZipPath"/> (or a timestamped default under
    /// <see cref="DiagnosticCollector.GetDefaultExportDirectory"/> when null/empty).
    /// The returned result is the one produced by
    /// <see cref="DiagnosticCollector.ExportAsync"/>. <see cref="DiagnosticsExported"/>
    /// is raised before the returned Task completes.
    /// </summary>
    public async Task<DiagnosticExportResult> ExportDiagnosticsAsync(
        string? destinationZipPath = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        string resolvedDestination = string.IsNullOrWhiteSpace(destinationZipPath)
            ? Path.Combine(
                DiagnosticCollector.GetDefaultExportDirectory(),
                DiagnosticCollector.BuildDefaultFileName())
            : destinationZipPath;

        // Extra logs are read from a "logs" folder beside the config file. There are none when the
        // config path has no directory.
        string? configDirectory = Path.GetDirectoryName(_configManager.ConfigFilePath);
        string? runtimeLogsDirectory = string.IsNullOrWhiteSpace(configDirectory)
            ? null
            : Path.Combine(configDirectory, "logs");

        // The input is a snapshot taken at call time, and ActiveScreenKeys is already a copied
        // array.
        var input = new DiagnosticCollectionInput
        {
            Config = _config,
            Screens = _screenManager.Screens,
            GraphicsAdapter = GetGraphicsAdapterInfo(),
            TextureCacheStats = GetTextureCacheStats(),
            DeviceRecoveryCount = DeviceRecoveryCount,
            PlaybackMode = _stateManager.Mode,
            AreWindowsHidden = _stateManager.AreWindowsHidden,
            ActiveScreenKeys = ActiveScreenKeys,
            LicenseState = _licenseManager.CurrentState,
            RecentLogEntries = _logBuffer.GetSnapshot(),
            AdditionalLogsDirectory = runtimeLogsDirectory
        };

        // With ConfigureAwait(false) the rest of the method, including DiagnosticsExported, may
        // run on a pool thread. UI handlers must marshal.
        DiagnosticExportResult result = await _diagnosticCollector
            .ExportAsync(input, resolvedDestination, cancellationToken)
            .ConfigureAwait(false);

        if (result.Succeeded)
        {
            _logBuffer.Info($"Diagnostic bundle exported ({result.FileSizeBytes} bytes).");
        }
        else
        {
            _logBuffer.Error($"Diagnostic bundle export failed: {result.ErrorMessage}");
        }

        DiagnosticsExported?.Invoke(this, result);
        return result;
    }

    /// <summary>
    /// Triggers the shutdown path exactly once: raises <see cref="ExitRequested"/>,
    /// disposes the host, then calls the injected shutdown handler or
    /// <c>Application.Shutdown</c>.
    /// </summary>
    public void RequestExit()
    {
        if (Interlocked.Exchange(ref _exiting, 1) != 0)
        {
            return;
        }

        // ExitRequested is raised on the caller's thread before Dispose, so handlers still see a
        // live host.
        ExitRequested?.Invoke(this, EventArgs.Empty);
        InvokeOnUiThread(() =>
        {
            // Dispose runs before the shutdown call, so pipelines and the config window are torn
            // down while the dispatcher still runs.
            Dispose();
            if (_options.ShutdownHandler is not null)
            {
                // Embedded host: renderer teardown + callback; no WPF Application in the process.
                _options.ShutdownHandler();
            }
            else if (_options.EnableLiveUi && Application.Current is not null)
            {
                Application.Current.Shutdown(0);
            }
        });
    }

    /// <summary>
    /// Whether this screen should run normal playback.
    /// </summary>
    public static bool ShouldRunPipeline(SyveTor.Core.Config.Models.ScreenConfig screenConfig)
    {
        ArgumentNullException.ThrowIfNull(screenConfig);
        if (!screenConfig.Enabled)
        {
            return false;
        }

        return HasValidSourcesForMode(screenConfig);
    }

    /// <summary>
    /// Whether the screen has the sources its mode plays, whatever its Enabled flag.
    /// </summary>
    public static bool HasValidSourcesForMode(SyveTor.Core.Config.Models.ScreenConfig screenConfig)
    {
        ArgumentNullException.ThrowIfNull(screenConfig);
        // Any mode other than OnlineSingle or Mixed, including the local mode, needs valid folders.
        return screenConfig.SourceMode switch
        {
            ScreenPhotoSourceMode.OnlineSingle => HasValidOnlineSources(screenConfig),
            // Mixed: valid folder(s) OR at least one enabled online source.
            ScreenPhotoSourceMode.Mixed => HasValidPhotoFolders(screenConfig) || HasValidOnlineSources(screenConfig),
            _ => HasValidPhotoFolders(screenConfig)
        };
    }

    public static bool HasValidOnlineSources(SyveTor.Core.Config.Models.ScreenConfig screenConfig)
    {
        ArgumentNullException.ThrowIfNull(screenConfig);
        // A null or empty list returns false, and null entries are ignored.
        return screenConfig.OnlineSources is { Count: > 0 } && screenConfig.OnlineSources.Any(static s => s is { IsEnabled: true });
    }

    public static bool HasValidPhotoFolders(SyveTor.Core.Config.Models.ScreenConfig screenConfig)
    {
        ArgumentNullException.ThrowIfNull(screenConfig);

        foreach (var folder in screenConfig.Folders)
        {
            if (folder is null || !folder.IsEnabled || string.IsNullOrWhiteSpace(folder.Path))
            {
                continue;
            }

            // The first folder that passes path validation is enough to make the screen eligible.
            var validation = PathSecurityValidator.ValidatePhotoFolderPath(folder.Path);
            if (validation.IsValid)
            {
                return true;
            }
        }

        return false;
    }

    private void CreateAndRegisterPipeline(
        SyveTor.Core.Display.ScreenInfo screen,
        SyveTor.Core.Config.Models.ScreenConfig screenConfig)
    {
        var callbacks = new ScreenPipelineCallbacks(
            OnDisplaySettingsChanged: ScheduleDisplayReconcile,
            OnCloseScreenRequested: HandleSingleScreenClosed,
            OnPlayPauseRequested: () => _stateManager.TogglePause(),
            OnScreensaverInputDetected: () => _stateManager.ExitScreensaver(),
            OnDeviceLost: ScheduleDeviceRecovery,
            OnLocalShortcutTriggered: action => _stateManager.HandleHotKeyAsync(action));

        var playbackConfig = BuildEffectivePlaybackConfig(screenConfig);
        // The pipeline is created outside the lock.
        var pipeline = _pipelineFactory.CreatePipeline(screen, playbackConfig, _config.Global, callbacks);

        using (_lifecycleLock.EnterScope())
        {
            // The host may have transitioned to Disposed while we were creating the
            // pipeline (e.g. exit hand-off). Discard the just-created pipeline rather
            // than registering it on a disposed host.
            if (IsDisposed)
            {
                pipeline.Dispose();
                return;
            }

            // The indexer overwrites an existing entry for this key. Callers check ContainsKey
            // first.
            _pipelines[screen.ScreenKey] = pipeline;
        }

        // Registration with the state manager follows the dictionary insert. The notify below then
        // syncs hotkeys, music and the window.
        _stateManager.RegisterScreen(pipeline.PlaybackTarget);
        NotifyPlaybackStateChanged();
    }

    /// <summary>
    /// Applies license entitlement resolution on top of user screen config for
    /// playback rendering. Config Window continues editing the user's desired
    /// settings; the pipeline receives only the active license tier's allowed set.
    /// </summary>
    private ScreenConfig BuildEffectivePlaybackConfig(ScreenConfig source)
    {
        // Every change below is made on a clone, so the user's saved config is never downgraded by
        // the license tier.
        var config = source.Clone();
        config.Osd.ShowProductWatermark = _licenseManager.CurrentState.ShouldShowProductWatermark;
        config.Osd.WatermarkImagePath = _licenseManager.ResolveEffectiveWatermarkPath(config.Osd.WatermarkImagePath);
        config.TransitionType = _licenseManager.ResolveEffectiveTransition(config.TransitionType);
        // Entitlement downgrade/expiry can take effect while playback is underway;
        // long-running screens reapply the resolved tiered config in real time.
        if (!_licenseManager.IsFeatureUnlocked(LicenseFeature.AdvancedMotion))
        {
            config.EnableKenBurnsMotion = false;
        }

        if (!_licenseManager.IsFeatureUnlocked(LicenseFeature.SpatialFrame))
        {
            config.DisplayMode = GalleryDisplayMode.Standard2D;
        }

        // Only BlurredGlass falls back to Black. Other background modes are kept.
        if (!_licenseManager.IsFeatureUnlocked(LicenseFeature.BlurredContainBackground) && config.ContainBackground == ContainBackgroundMode.BlurredGlass)
        {
            config.ContainBackground = ContainBackgroundMode.Black;
        }

        if (!_licenseManager.IsFeatureUnlocked(LicenseFeature.VignetteEffect))
        {
            config.PostEffects.VignetteStrength = 0f;
        }

        if (!_licenseManager.IsFeatureUnlocked(LicenseFeature.FilmGrain))
        {
            config.PostEffects.FilmGrainStrength = 0f;
        }

        if (!_licenseManager.IsFeatureUnlocked(LicenseFeature.AmbientParticles))
        {
            config.PostEffects.ParticleMode = ParticleEffectMode.None;
        }

        // The allowed style is resolved only in this effective config copy — never the
        // Config Window's desired config.
        var (resolvedLut, resolvedStylePresetId) = _licenseManager.ResolveAllowedStyle(
            config.PostEffects.LutPreset,
            config.PostEffects.StylePresetId,
            _userStyleStore);
        config.PostEffects.LutPreset = resolvedLut;
        config.PostEffects.StylePresetId = resolvedStylePresetId;
        // The custom LUT path is cleared unless the resolved preset is still CustomCube, so a
        // downgraded style carries no leftover path.
        if (resolvedLut != ColorLutPreset.CustomCube)
        {
            config.PostEffects.CustomLutPath = null;
        }

        config.SourceMode = _licenseManager.ResolveEffectiveScreenPhotoSourceMode(config.SourceMode);

        // Only enabled, unlocked online providers pass; without mixing rights at most one is kept.
        var includeCustomQuery = _licenseManager.CanUseOnlineCustomQuery;
        // Without mixing rights at most one source survives. For example, with three enabled,
        // unlocked sources only the first in config order is kept. Disabled or locked sources are
        // skipped and do not count toward the limit.
        var maxSources = _licenseManager.CanMixLocalAndOnlineSources ? int.MaxValue : 1;
        var allowedSources = new List<OnlineGallerySourceConfig>();
        foreach (var onlineSource in config.OnlineSources)
        {
            if (onlineSource is not { IsEnabled: true } || !_licenseManager.IsOnlineProviderUnlocked(onlineSource.ProviderKind))
            {
                continue;
            }

            // Each kept source is cloned again before Query is cleared, so the edit stays on this
            // copy.
            var resolvedSource = onlineSource.Clone();
            if (!includeCustomQuery)
            {
                resolvedSource.Query = null;
            }

            allowedSources.Add(resolvedSource);
            if (allowedSources.Count >= maxSources)
            {
                break;
            }
        }

        config.OnlineSources = allowedSources;

        return config;
    }

    private void OnLicenseChanged(object? sender, LicenseState state)
    {
        RefreshActivePipelinePlaybackPolicies();
    }

    private void OnUserStylesChanged(object? sender, EventArgs e)
    {
        RefreshActivePipelinePlaybackPolicies();
    }

    /// <summary>
    /// Reapplies entitlement-resolved playback config to live sessions so expiry /
    /// grace transitions, effect unlocks, and user style CRUD changes take effect
    /// without a save cycle.
    /// </summary>
    private void RefreshActivePipelinePlaybackPolicies()
    {
        if (IsDisposed)
        {
            return;
        }

        InvokeOnUiThread(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            List<(string Key, IScreenPipeline Pipeline)> running;
            using (_lifecycleLock.EnterScope())
            {
                running = _pipelines.Select(kvp => (kvp.Key, kvp.Value)).ToList();
            }

            foreach (var (key, pipeline) in running)
            {
                // A pipeline whose key has no config entry is skipped and keeps its last applied
                // config.
                if (!_config.Screens.TryGetValue(key, out var source))
                {
                    continue;
                }

                // Both change kinds are sent because the watermark settings sit under Osd and the
                // rest under playback.
                pipeline.ApplyConfigChange(
                    BuildEffectivePlaybackConfig(source),
                    ScreenConfigChangeKind.Playback | ScreenConfigChangeKind.Osd);
            }
        });
    }

    private void RemoveAndDisposePipeline(string screenKey)
    {
        IScreenPipeline? pipeline;
        using (_lifecycleLock.EnterScope())
        {
            // Remove returns false once the key is gone, so a second removal (for example a closed
            // callback racing a reconcile) is a no-op.
            if (!_pipelines.Remove(screenKey, out pipeline))
            {
                return;
            }
        }

        // The screen is unregistered before disposal. Dispose exceptions are swallowed so the
        // notification below still runs.
        _stateManager.UnregisterScreen(screenKey);
        try { pipeline.Dispose(); } catch { /* swallow: pipeline plumbing */ }
        NotifyPlaybackStateChanged();
    }

    private void DisposeAllPipelines()
    {
        IScreenPipeline[] pipelines;
        using (_lifecycleLock.EnterScope())
        {
            // Copy and Clear happen under one lock, so no key can be seen in the dictionary after
            // its pipeline is picked for disposal.
            pipelines = _pipelines.Values.ToArray();
            _pipelines.Clear();
        }

        foreach (var pipeline in pipelines)
        {
            _stateManager.UnregisterScreen(pipeline.ScreenKey);
            try { pipeline.Dispose(); } catch { /* swallow */ }
        }

        if (pipelines.Length > 0)
        {
            NotifyPlaybackStateChanged();
        }
    }

    private void NotifyPlaybackStateChanged()
    {
        // During Dispose this returns early, so DisposeAllPipelines at shutdown syncs no hotkeys
        // or music and raises no PlaybackStateChanged.
        if (IsDisposed)
        {
            return;
        }

        SyncGlobalHotKeyState();
        SyncMusicPlaybackState();

        if (_configViewModel is not null)
        {
            InvokeOnUiThread(() => _configViewModel?.RefreshPlaybackStates());
        }

        try
        {
            PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            // A tray/UI listener must not break playback state synchronization.
        }
    }

    private void SyncGlobalHotKeyState()
    {
        if (IsDisposed || _hotKeyManager.IsDisposed)
        {
            return;
        }

        // The fullscreen screensaver launch mode needs global keyboard controls
        // even when the setting is off; with nothing playing they are detached.
        var shouldEnable = IsAnyScreenPlaying
            && (_options.LaunchMode == AppLaunchMode.ScreensaverFullscreen
                || _config.Global.GlobalHotKeysEnabled);
        InvokeOnUiThread(() =>
        {
            if (IsDisposed || _hotKeyManager.IsDisposed)
            {
                return;
            }

            _hotKeyManager.SetEnabled(shouldEnable);
        });
    }

    /// <summary>
    /// Syncs background music with the slideshow state: whether any pipeline runs,
    /// whether playback is paused, and whether a screensaver session is active.
    /// </summary>
    private void SyncMusicPlaybackState()
    {
        if (IsDisposed)
        {
            return;
        }

        var hasActiveSlideshow = IsAnyScreenPlaying;
        var playbackMode = _stateManager.Mode;
        // In the fullscreen launch mode the whole run counts as a screensaver, even before the
        // state manager enters screensaver mode.
        var isScreensaver = playbackMode == AppPlaybackMode.Screensaver
            || _options.LaunchMode == AppLaunchMode.ScreensaverFullscreen;
        var isPaused = playbackMode == AppPlaybackMode.Paused;
        _musicController.SyncWithSlideshowState(hasActiveSlideshow, isPaused, isScreensaver);
    }

    private void OnStateManagerModeChanged(object? sender, AppModeChangedEventArgs e)
    {
        SyncMusicPlaybackState();
    }

    private void OnMusicToggleMuteRequested(object? sender, EventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        // The mute state is written only to the in-memory config and is not saved here.
        _config.Global.Music.Muted = _musicController.ToggleMute();
    }

    private void OnMusicNextTrackRequested(object? sender, EventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        _musicController.NextTrack();
    }

    private void OnMusicTrackChanged(object? sender, SyveTor.Core.Audio.AudioTrack? track)
    {
        if (IsDisposed)
        {
            return;
        }

        // The label is null when overlays are not licensed, turned off, or there is no track, and
        // null is then sent to every session.
        var label = _licenseManager.CanShowMusicTrackOverlay
            && _config.Global.Music.ShowTrackOverlay
            && track is not null
            ? track.DisplayLabel
            : null;

        IScreenPipeline[] pipelines;
        using (_lifecycleLock.EnterScope())
        {
            pipelines = _pipelines.Values.ToArray();
        }

        foreach (var pipeline in pipelines)
        {
            // Failures are swallowed per session so one faulty pipeline does not stop the toast
            // reaching the others.
            try
            {
                pipeline.Session?.ShowMusicTrackToast(label);
            }
            catch
            {
            }
        }
    }

    private void HandleSingleScreenClosed(string screenKey)
    {
        if (IsDisposed)
        {
            return;
        }

        InvokeOnUiThread(() => RemoveAndDisposePipeline(screenKey));
    }

    private void OnCloseFullscreenRequested(object? sender, EventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        InvokeOnUiThread(DisposeAllPipelines);
    }

    private void OnIdleScreensaverThresholdReached(object? sender, EventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        EnterScreensaver();
    }

    private void OnScreensaverExited(object? sender, EventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        if (_config.Global.LockWorkstationOnScreensaverExit
            && !_windowsIntegration.IsWorkstationLocked())
        {
            _windowsIntegration.LockWorkStation();
        }

        if (_options.LaunchMode == AppLaunchMode.ScreensaverFullscreen)
        {
            RequestExit();
        }
    }

    private void OnConfigScreenChanged(object? sender, ScreenConfigChangedEventArgs e)
    {
        ApplyScreenConfigChange(e.ScreenKey, e.Config, e.ChangeKind);
    }

    /// <summary>
    /// Applies a per-screen configuration change at the effective playback layer.
    /// The Config Window saves the user's desired config, then this method immutably
    /// resolves license entitlements (trial Free / expired / grace Pro / active Pro)
    /// before sending the result to the active pipeline. Saved config is never
    /// permanently rewritten by an expiry/grace downgrade.
    /// </summary>
    public void ApplyScreenConfigChange(string screenKey, ScreenConfig screenConfig, ScreenConfigChangeKind changeKind)
    {
        if (IsDisposed || string.IsNullOrWhiteSpace(screenKey))
        {
            return;
        }

        ArgumentNullException.ThrowIfNull(screenConfig);
        InvokeOnUiThread(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            // Eligibility needs both a currently attached monitor and a runnable config.
            bool eligible = _screenManager.FindByKey(screenKey) is not null && ShouldRunPipeline(screenConfig);

            IScreenPipeline? pipeline;
            using (_lifecycleLock.EnterScope())
            {
                _pipelines.TryGetValue(screenKey, out pipeline);
            }

            // A config edit never starts playback. Only a running pipeline is updated or torn
            // down.
            if (pipeline is null)
            {
                return;
            }

            // An edit that just made this screen ineligible tears the pipeline down;
            // the next StartScreenPlayback re-binds from the then-current Config.
            if (!eligible)
            {
                RemoveAndDisposePipeline(screenKey);
                return;
            }

            pipeline.ApplyConfigChange(BuildEffectivePlaybackConfig(screenConfig), changeKind);
        });
    }

    /// <summary>Apply a global config change to every active pipeline (e.g. VRAM budget or hotkey toggle).</summary>
    public void ApplyGlobalConfigChange(SyveTor.Core.Config.Models.GlobalConfig globalConfig)
    {
        if (IsDisposed)
        {
            return;
        }

        ArgumentNullException.ThrowIfNull(globalConfig);
        InvokeOnUiThread(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            // Only hotkey, music and online-gallery settings are copied into _config.Global. The
            // values applied below are read from globalConfig and are not stored.
            _config.Global.GlobalHotKeysEnabled = globalConfig.GlobalHotKeysEnabled;
            _config.Global.Music = globalConfig.Music ?? new SyveTor.Core.Config.Models.BackgroundMusicConfig();
            _config.Global.OnlineGallery = globalConfig.OnlineGallery ?? new SyveTor.Core.Config.Models.OnlineGalleryGlobalConfig();
            // The cache budget is resolved against the license tier and enforced right away.
            var onlineCacheLimit = _licenseManager.ResolveEffectiveOnlineCacheLimitBytes(_config.Global.OnlineGallery.MaxCacheSizeBytes);
            _onlineGalleryService.DiskCache.EnforceBudget(onlineCacheLimit);
            _musicController.ApplyConfig(_config.Global.Music);
            SyncMusicPlaybackState();
            SyncGlobalHotKeyState();

            _pipelineFactory.UpdateVramBudgetMb(globalConfig.VramBudgetMb);
            _windowsIntegration.SetLaunchAtStartup(globalConfig.LaunchAtStartup);
            _windowsIntegration.SyncScreensaverTimeoutAndSecurityIfRegistered(
                globalConfig.IdleScreensaverMinutes,
                globalConfig.LockWorkstationOnScreensaverExit);
            // The idle service is configured only in Normal mode, the one mode where StartAsync
            // starts it.
            if (_options.LaunchMode == AppLaunchMode.Normal && !_idleScreensaverService.IsDisposed)
            {
                _idleScreensaverService.Configure(
                    globalConfig.EnableIdleScreensaver,
                    globalConfig.IdleScreensaverMinutes);
            }

            IScreenPipeline[] pipelines;
            using (_lifecycleLock.EnterScope())
            {
                pipelines = _pipelines.Values.ToArray();
            }

            var showOnlineAttribution = _config.Global.OnlineGallery?.ShowAttributionOverlay ?? true;
            foreach (var pipeline in pipelines)
            {
                pipeline.ApplyGlobalPerformance(globalConfig.MaxDecodeDimension);
                pipeline.ApplyOnlineAttributionVisibility(showOnlineAttribution);
            }
        });
    }

    private void OnConfigGlobalChanged(object? sender, SyveTor.Core.Config.Models.GlobalConfig globalConfig)
    {
        ApplyGlobalConfigChange(globalConfig);
    }

    private void OnConfigWindowClosed(object? sender, EventArgs e)
    {
        // Both fields are captured and cleared first, so a later OpenSettingsWindow builds a fresh
        // window and view-model instead of reusing the closed pair.
        var closedWindow = _configWindow;
        var closedViewModel = _configViewModel;
        _configWindow = null;
        _configViewModel = null;

        if (closedWindow is not null)
        {
            closedWindow.Closed -= OnConfigWindowClosed;
        }

        if (closedViewModel is not null)
        {
            closedViewModel.ScreenConfigChanged -= OnConfigScreenChanged;
            closedViewModel.GlobalConfigChanged -= OnConfigGlobalChanged;
            closedViewModel.Dispose();
        }

        // The IsDisposed check keeps the Close() issued from Dispose from re-entering RequestExit.
        // Only a real close in Configure mode ends the process.
        if (_options.LaunchMode == AppLaunchMode.Configure && !IsDisposed)
        {
            RequestExit();
        }
    }

    private void OnTrayPlayPauseRequested(object? sender, EventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        InvokeOnUiThread(() =>
        {
            // With nothing playing the tray starts every eligible screen. If none qualifies,
            // settings open instead so the user can configure folders.
            if (ActivePipelineCount == 0)
            {
                if (StartAllScreensPlayback() == 0)
                {
                    OpenSettingsWindow();
                }
            }
            else
            {
                _stateManager.TogglePause();
            }
        });
    }

    private void OnTrayStartScreensaverRequested(object? sender, EventArgs e)
    {
        EnterScreensaver();
    }

    private void OnTrayToggleHideAllRequested(object? sender, EventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        InvokeOnUiThread(() => _stateManager.ToggleBossKeyHide());
    }

    private void OnTrayOpenSettingsRequested(object? sender, EventArgs e)
    {
        OpenSettingsWindow();
    }

    private void OnTrayExportDiagnosticsRequested(object? sender, EventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        InvokeOnUiThread(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            string? chosenPath = null;
            // An injected resolver wins. Live UI shows a save dialog, and headless runs use the
            // default path. A cancelled dialog leaves the path null and ends here.
            if (_options.ExportDiagnosticsPathResolver is not null)
            {
                chosenPath = _options.ExportDiagnosticsPathResolver();
            }
            else if (_options.EnableLiveUi)
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = _localization.GetString("Loc.Config.General.ExportDiagnostics"),
                    Filter = "ZIP Archive (*.zip)|*.zip",
                    FileName = DiagnosticCollector.BuildDefaultFileName(),
                    InitialDirectory = DiagnosticCollector.GetDefaultExportDirectory(),
                    AddExtension = true,
                    DefaultExt = ".zip"
                };

                if (dialog.ShowDialog() == true)
                {
                    chosenPath = dialog.FileName;
                }
            }
            else
            {
                chosenPath = Path.Combine(
                    DiagnosticCollector.GetDefaultExportDirectory(),
                    DiagnosticCollector.BuildDefaultFileName());
            }

            if (string.IsNullOrWhiteSpace(chosenPath))
            {
                return;
            }

            // Collection happens off the UI thread; the user already confirmed a path.
            // Failure is non-destructive and logged — never a crash.
            _ = Task.Run(async () =>
            {
                try
                {
                    // An ObjectDisposedException from a host disposed meanwhile is caught here as
                    // well.
                    await ExportDiagnosticsAsync(chosenPath).ConfigureAwait(false);
                }
                catch
                {
                    // Swallow: the result/log buffer already records the outcome.
                }
            });
        });
    }

    private void OnTrayExitRequested(object? sender, EventArgs e)
    {
        RequestExit();
    }

    private void SubscribeSystemEvents()
    {
        if (_systemEventsSubscribed)
        {
            return;
        }

        // SystemEvents is static. Dispose removes these handlers, or the static event would keep
        // the host reachable.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnSystemDisplaySettingsChanged;
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnSystemPowerModeChanged;
        _systemEventsSubscribed = true;
    }

    private void OnSystemDisplaySettingsChanged(object? sender, EventArgs e)
    {
        ScheduleDisplayReconcile();
    }

    private void OnSystemPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Only a resume from sleep triggers a health probe.
        if (IsDisposed || e.Mode != Microsoft.Win32.PowerModes.Resume)
        {
            return;
        }

        // The health probe and any recovery run off the thread that raised the power event.
        _ = Task.Run(() =>
        {
            try
            {
                CheckGpuHealthAndRecoverIfNeeded();
            }
            catch
            {
            }
        });
    }

    private void OnFactoryDeviceLost(object? sender, SyveTor.App.Rendering.DeviceLostEventArgs e)
    {
        // X8 pads the code to eight hex digits, e.g. 31 prints as 0x0000001F.
        _logBuffer.Warn($"GPU device lost detected (HRESULT=0x{e.Reason.Code:X8}); scheduling recovery.");
        ScheduleDeviceRecovery();
    }

    private void OnFactoryDeviceRecovered(object? sender, SyveTor.App.Rendering.GpuDeviceRecoveryEventArgs e)
    {
        _logBuffer.Info(
            $"GPU recovery finished: succeeded={e.Succeeded}, targets={e.RecoveredTargetCount}, attempts={e.AttemptsUsed}, generation={e.DeviceGeneration}.");
        DeviceRecovered?.Invoke(this, e);
    }

    private void OnDisplayChangeDebounceElapsed(object? state)
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            // This runs on a timer thread. ReconcileScreens marshals its own work to the UI
            // thread.
            ReconcileScreens();
        }
        catch
        {
            // Timer-thread plumbing failures must never kill the long-lived pipelines.
        }
    }

    private void InvokeOnUiThread(Action action)
    {
        static bool DispatcherAcceptsWork(Dispatcher d) =>
            !d.HasShutdownStarted && !d.HasShutdownFinished;

        // An injected dispatcher is used unconditionally. Whether the work has finished on return
        // depends on that delegate.
        if (_options.UiDispatcher is not null)
        {
            // Embedded host injected its own UI dispatch delegate.
            _options.UiDispatcher(action);
            return;
        }

        // Without live UI there is no dispatcher, and the action runs inline on the calling
        // thread.
        Dispatcher? dispatcher = _options.EnableLiveUi ? Application.Current?.Dispatcher : null;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // Tests and shutdown can run off-thread after the WPF dispatcher has
        // been stopped; the work is dropped then.
        if (DispatcherAcceptsWork(dispatcher))
        {
            // Invoke is synchronous, so values captured by the lambda (status, counts) are set
            // when it returns.
            dispatcher.Invoke(action);
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // _disposed is set before any teardown, so every IsDisposed guard in handlers and
        // dispatched lambdas goes quiet for the rest of Dispose.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The timer is disposed first so no new reconcile starts. ScheduleDisplayReconcile catches
        // the ObjectDisposedException that follows.
        _displayChangeDebounceTimer.Dispose();
        _updateCheckCts.Cancel();
        if (_updateChecker is not null)
        {
            _updateChecker.AvailabilityChanged -= OnUpdateAvailabilityChanged;
        }
        _licenseManager.LicenseChanged -= OnLicenseChanged;
        if (_ownsLicenseManager)
        {
            _licenseManager.Dispose();
        }

        _userStyleStore.StylesChanged -= OnUserStylesChanged;

        _idleScreensaverService.IdleThresholdReached -= OnIdleScreensaverThresholdReached;
        _idleScreensaverService.Dispose();

        if (_systemEventsSubscribed)
        {
            _systemEventsSubscribed = false;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnSystemDisplaySettingsChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnSystemPowerModeChanged;
        }

        _pipelineFactory.DeviceLost -= OnFactoryDeviceLost;
        _pipelineFactory.DeviceRecovered -= OnFactoryDeviceRecovered;

        _stateManager.CloseFullscreenRequested -= OnCloseFullscreenRequested;
        _stateManager.ScreensaverExited -= OnScreensaverExited;
        _stateManager.ModeChanged -= OnStateManagerModeChanged;
        _stateManager.MusicToggleMuteRequested -= OnMusicToggleMuteRequested;
        _stateManager.MusicNextTrackRequested -= OnMusicNextTrackRequested;
        _musicController.TrackChanged -= OnMusicTrackChanged;
        _musicController.Dispose();

        _trayService.PlayPauseRequested -= OnTrayPlayPauseRequested;
        _trayService.StartScreensaverRequested -= OnTrayStartScreensaverRequested;
        _trayService.ToggleHideAllRequested -= OnTrayToggleHideAllRequested;
        _trayService.OpenSettingsRequested -= OnTrayOpenSettingsRequested;
        _trayService.ExportDiagnosticsRequested -= OnTrayExportDiagnosticsRequested;
        _trayService.ExitRequested -= OnTrayExitRequested;

        // Dispose all pipeline sessions BEFORE closing the config window, while the
        // dispatcher is still running.
        DisposeAllPipelines();

        // Flush any pending config change before window teardown so a last edit
        // made just before closing still persists.
        if (_configViewModel is not null)
        {
            try
            {
                var saveVm = _configViewModel;
                // SaveNowAsync is started through Task.Run so its awaits do not need the thread
                // that Wait is blocking. After 3 seconds shutdown continues without waiting
                // further.
                if (!Task.Run(() => saveVm.SaveNowAsync())
                        .Wait(TimeSpan.FromSeconds(3)))
                {
                    RuntimeLog.Warn("Runtime", "Final config flush timed out after 3s during shutdown.");
                }
            }
            catch (Exception ex)
            {
                RuntimeLog.Warn("Runtime", $"Final config flush failed during shutdown: {ex.Message}");
            }
        }

        // Close the config window BEFORE disposing the view-model. The window normally
        // hides instead of closing, so HideInsteadOfClose is forced off before the
        // explicit Close(); otherwise the window stays open after the tray is disposed.
        if (_configWindow is not null)
        {
            var windowToClose = _configWindow;
            windowToClose.HideInsteadOfClose = false;
            try { windowToClose.Close(); } catch { /* dispatcher shutting down */ }
        }

        // Closing the window above normally raises Closed, whose handler already unsubscribes,
        // disposes the view-model and clears this field, so this branch runs only when that did
        // not happen.
        if (_configViewModel is not null)
        {
            _configViewModel.ScreenConfigChanged -= OnConfigScreenChanged;
            _configViewModel.GlobalConfigChanged -= OnConfigGlobalChanged;
            _configViewModel.Dispose();
            _configViewModel = null;
        }

        // Only a host-owned pipeline factory is disposed here. Injected factories
        // are left for their owner to dispose.
        if (_ownsPipelineFactory)
        {
            _pipelineFactory.Dispose();
        }

        if (_ownsOnlineGalleryService)
        {
            _onlineGalleryService.Dispose();
        }

        // These three are disposed whether they were injected or created here.
        _hotKeyManager.Dispose();
        _trayService.Dispose();
        _stateManager.Dispose();

        if (_ownsLogBuffer)
        {
            // The buffer is detached from RuntimeLog before disposal, so the global log stops
            // writing to it first.
            RuntimeLog.Detach(_logBuffer);
            _logBuffer.Dispose();
        }
    }
}

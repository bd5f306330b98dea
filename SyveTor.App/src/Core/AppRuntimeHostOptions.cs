using System;
using System.Collections.Generic;
using SyveTor.App.Audio;
using SyveTor.App.Services;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Licensing;
using SyveTor.Core.Media.Online;
using SyveTor.Core.Styles;

namespace SyveTor.App.Core;

#nullable enable

/// <summary>
/// Options that control the behaviour of <see cref="AppRuntimeHost"/>.
/// Passed at construction time; all fields are optional (null = use defaults or skip feature).
/// </summary>
public sealed record AppRuntimeHostOptions
{
    /// <summary>
    /// Default interval for the near-time display configuration reconcile debounce.
    /// Keep brief: rapid monitor changes should converge quickly but not burn CPU.
    /// </summary>
    public static readonly TimeSpan DefaultDisplayChangeDebounce = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Launch mode, typically parsed from command-line args.
    /// </summary>
    public AppLaunchMode LaunchMode { get; init; } = AppLaunchMode.Normal;

    /// <summary>
    /// Raw <c>syvetor://</c> URI passed via command line (if any).
    /// </summary>
    public string? PendingProtocolUri { get; init; }

    /// <summary>
    /// Optional callback to show the onboarding flow for the current displays.
    /// </summary>
    public Func<AppConfig, IReadOnlyList<ScreenInfo>, bool>? ShowOnboardingHandler { get; init; }

    /// <summary>
    /// Optional callback to open the desktop settings window.
    /// </summary>
    public Action? OpenSettingsHandler { get; init; }

    /// <summary>
    /// Optional callback to fully shut the application down.
    /// </summary>
    public Action? ShutdownHandler { get; init; }

    /// <summary>
    /// Update checker service for silent startup checks.
    /// </summary>
    public UpdateCheckerService? UpdateChecker { get; init; }

    /// <summary>
    /// Delay before running the silent startup update check.
    /// </summary>
    public TimeSpan UpdateCheckStartupDelay { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether to attempt rendering overlays and other live UI.
    /// Set to false for headless test mode.
    /// </summary>
    public bool EnableLiveUi { get; init; } = true;

    /// <summary>
    /// Optional override for Windows integration service (for test isolation).
    /// </summary>
    public IWindowsIntegrationService? WindowsIntegration { get; init; }

    /// <summary>
    /// Optional native idle-time provider shared with the screensaver controller.
    /// </summary>
    public IUserIdleTimeProvider? UserIdleTimeProvider { get; init; }

    /// <summary>
    /// Optional override for the idle screensaver polling interval lower bound.
    /// </summary>
    public TimeSpan? IdleMinPollInterval { get; init; }

    /// <summary>
    /// Optional override for the idle screensaver polling interval upper bound.
    /// </summary>
    public TimeSpan? IdleMaxPollInterval { get; init; }

    /// <summary>
    /// Optional global pre-started license manager. When null a new manager
    /// is created internally and its lifecycle is owned by the host.
    /// </summary>
    public LicenseManager? LicenseManager { get; init; }

    /// <summary>
    /// Debounce interval for near-time display configuration reconcile.
    /// Default is <see cref="DefaultDisplayChangeDebounce"/> (400 ms).
    /// Use a higher value only in specialized test scenarios.
    /// </summary>
    public TimeSpan DisplayChangeDebounceInterval { get; init; } = DefaultDisplayChangeDebounce;

    /// <summary>
    /// Optional background audio engine. Null when audio support is unavailable;
    /// playlists with <c>muteAudio=false</c> still work (video only) but the
    /// audio path is a no-op. Owned by the host when injected externally.
    /// </summary>
    public IBackgroundAudioEngine? AudioEngine { get; init; }

    /// <summary>
    /// Optional online wallpaper gallery service built once per host. Null
    /// means online features are disabled (the service surface area still
    /// exposes IsAvailable=false in that case).
    /// </summary>
    public OnlineGalleryService? OnlineGalleryService { get; init; }

    /// <summary>
    /// Optional user style store. When null, the runtime lazily creates and
    /// owns a store backed by the user styles directory.
    /// </summary>
    public UserStyleStore? UserStyleStore { get; init; }

    /// <summary>
    /// Optional path provider for the "Export Diagnostics ZIP" command.
    /// When null, a default <see cref="DiagnosticCollector"/> is constructed.
    /// </summary>
    public Func<string>? ExportDiagnosticsPathResolver { get; init; }

    /// <summary>
    /// Optional dispatcher token. The view layer supplies a Dispatcher-backed
    /// invoker; headless callers (tests) leave it null.
    /// </summary>
    public Action<Action>? UiDispatcher { get; init; }

    /// <summary>
    /// Optional diagnostic log buffer. When null, the host creates and owns
    /// a default 1000-entry buffer for log viewer support.
    /// </summary>
    public DiagnosticLogBuffer? LogBuffer { get; init; }

    /// <summary>
    /// Optional directory for local diagnostic log files. Null disables
    /// persistent disk logging while keeping the in-memory log viewer buffer.
    /// </summary>
    public string? PersistentLogDirectory { get; init; }
}

/*
 * Drives a three-step first-run wizard. It seeds its choices from an existing AppConfig, lets the
 * user page between steps, collects validated photo folders and picks display, language, startup
 * and screensaver options, then writes them back to that same config object. There are three
 * finishing paths, each guarded by IsBusy: CompleteAsync copies the choices onto screen entries
 * and applies startup and screensaver settings, SkipAsync stores only the language and the
 * completion flag, and ApplyPrivateMuseumModeAsync overwrites screens with a fixed online-gallery
 * setup. The shared localization service is both read and written here, and its LanguageChanged
 * event re-labels options and re-raises text properties until Dispose unsubscribes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using SyveTor.App.Services;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;

namespace SyveTor.App.ViewModels;

public sealed class OnboardingViewModel : INotifyPropertyChanged, IDisposable
{
    public const int TotalSteps = 3;

    private readonly ConfigManager _configManager;
    private readonly AppConfig _appConfig;
    private readonly IReadOnlyList<ScreenInfo> _connectedScreens;
    private readonly LocalizationService _localization;
    private readonly ThemeService _themeService;
    /// <summary>
    /// Called on each read of CanQuickAddPicturesFolder and on each quick-add, not once, so a
    /// changed or missing Pictures folder is picked up; any exception it throws is swallowed by
    /// ResolveValidPicturesFolder.
    /// </summary>
    private readonly Func<string> _picturesFolderResolver;
    private readonly IWindowsIntegrationService _windowsIntegration;
    /// <summary>
    /// Registration state is captured once at construction; CompleteAsync uses it to unregister
    /// only a screensaver that was registered before the wizard opened and is now unchecked.
    /// </summary>
    private readonly bool _initialScreensaverRegistered;

    /// <summary>
    /// Steps are 1-based and run from 1 to TotalSteps.
    /// </summary>
    private int _currentStep = 1;
    /// <summary>
    /// Holds either null or the localized invalid-path text; OnLanguageChanged relies on this when
    /// it re-reads the text.
    /// </summary>
    private string? _validationMessage;
    private OrientationMatchMode _selectedOrientationMatch;
    private ScaleMode _selectedScaleMode;
    private ContainBackgroundMode _selectedContainBackground;
    private string _selectedLanguage;
    private bool _launchAtStartup;
    private bool _enableIdleScreensaver;
    private int _idleScreensaverMinutes;
    private bool _registerSystemScreensaver;
    private bool _isBusy;
    private bool _completed;
    private bool _wasSkipped;
    private bool _museumModeApplied;
    private bool _disposed;

    public event PropertyChangedEventHandler? PropertyChanged;

    public OnboardingViewModel(
        ConfigManager configManager,
        AppConfig appConfig,
        IReadOnlyList<ScreenInfo> connectedScreens,
        LocalizationService? localization = null,
        ThemeService? themeService = null,
        Func<string>? picturesFolderResolver = null,
        IWindowsIntegrationService? windowsIntegration = null)
    {
        ArgumentNullException.ThrowIfNull(configManager);
        ArgumentNullException.ThrowIfNull(appConfig);
        ArgumentNullException.ThrowIfNull(connectedScreens);

        _configManager = configManager;
        _appConfig = appConfig;
        _connectedScreens = connectedScreens;
        // Omitted services fall back to the shared localization and theme instances and a no-op
        // Windows integration.
        _localization = localization ?? LocalizationService.Shared;
        _themeService = themeService ?? ThemeService.Shared;
        _picturesFolderResolver = picturesFolderResolver ?? (() => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        _windowsIntegration = windowsIntegration ?? NullWindowsIntegrationService.Instance;
        // The checkbox starts out matching the system's current registration state.
        _initialScreensaverRegistered = _windowsIntegration.IsScreensaverRegistered();
        _registerSystemScreensaver = _initialScreensaverRegistered;

        OrientationMatchOptions =
        [
            new LocalizedEnumOption<OrientationMatchMode>(OrientationMatchMode.AutoMatch, "Loc.Config.Playback.OrientationMatch.AutoMatch", _localization),
            new LocalizedEnumOption<OrientationMatchMode>(OrientationMatchMode.Any, "Loc.Config.Playback.OrientationMatch.Any", _localization)
        ];

        ScaleModeOptions =
        [
            new LocalizedEnumOption<ScaleMode>(ScaleMode.Cover, "Loc.Config.Playback.ScaleMode.Cover", _localization),
            new LocalizedEnumOption<ScaleMode>(ScaleMode.Contain, "Loc.Config.Playback.ScaleMode.Contain", _localization)
        ];

        ContainBackgroundOptions =
        [
            new LocalizedEnumOption<ContainBackgroundMode>(ContainBackgroundMode.Black, "Loc.Config.Playback.ContainBg.Black", _localization),
            new LocalizedEnumOption<ContainBackgroundMode>(ContainBackgroundMode.BlurredGlass, "Loc.Config.Playback.ContainBg.BlurredGlass", _localization)
        ];

        // Only the first screen entry seeds the three display choices; with no screens they keep
        // their enum defaults, and CompleteAsync later writes the same values to every target
        // screen.
        ScreenConfig? firstScreen = _appConfig.Screens.Values.FirstOrDefault();
        if (firstScreen is not null)
        {
            _selectedOrientationMatch = firstScreen.OrientationMatch;
            _selectedScaleMode = firstScreen.ScaleMode;
            _selectedContainBackground = firstScreen.ContainBackground;
        }

        // Folders from all screens are merged into one list: blank paths and paths that fail
        // validation are dropped, and duplicates are detected on the normalized form ignoring
        // case, so a folder listed on two screens appears once.
        HashSet<string> uniquePaths = new(StringComparer.OrdinalIgnoreCase);
        foreach (ScreenConfig screen in _appConfig.Screens.Values)
        {
            foreach (FolderSource folder in screen.Folders)
            {
                if (string.IsNullOrWhiteSpace(folder.Path))
                {
                    continue;
                }

                PathValidationResult validation = PathSecurityValidator.ValidatePhotoFolderPath(folder.Path);
                if (!validation.IsValid || !uniquePaths.Add(validation.NormalizedPath))
                {
                    continue;
                }

                SelectedFolders.Add(validation.NormalizedPath);
            }
        }

        _selectedLanguage = _localization.NormalizeLanguageTag(_appConfig.Global.Language);
        _launchAtStartup = _appConfig.Global.LaunchAtStartup;
        _enableIdleScreensaver = _appConfig.Global.EnableIdleScreensaver;
        // Clamped to the GlobalConfig bounds so an out-of-range stored value is never shown; the
        // setter applies the same clamp later.
        _idleScreensaverMinutes = Math.Clamp(_appConfig.Global.IdleScreensaverMinutes, GlobalConfig.MinIdleScreensaverMinutes, GlobalConfig.MaxIdleScreensaverMinutes);

        // The handler stays attached to the shared service until Dispose is called.
        _localization.LanguageChanged += OnLanguageChanged;
    }

    public ObservableCollection<string> SelectedFolders { get; } = new();

    public ThemeService ThemeService => _themeService;

    public LocalizationService Localization => _localization;

    public AppConfig AppConfig => _appConfig;

    public IReadOnlyList<LocalizedEnumOption<OrientationMatchMode>> OrientationMatchOptions { get; }

    public IReadOnlyList<LocalizedEnumOption<ScaleMode>> ScaleModeOptions { get; }

    public IReadOnlyList<LocalizedEnumOption<ContainBackgroundMode>> ContainBackgroundOptions { get; }

    public IReadOnlyList<LanguageOption> SupportedLanguages => _localization.SupportedLanguages;

    public int CurrentStep
    {
        get => _currentStep;
        private set
        {
            // The clamp keeps the step within 1..TotalSteps; an unchanged value raises no
            // notifications.
            var normalized = Math.Clamp(value, 1, TotalSteps);
            if (_currentStep == normalized)
            {
                return;
            }

            _currentStep = normalized;
            RaiseStepPropertiesChanged();
        }
    }

    public bool IsStep1 => _currentStep == 1;

    public bool IsStep2 => _currentStep == 2;

    public bool IsStep3 => _currentStep == 3;

    public bool CanGoBack => _currentStep > 1;

    public bool CanGoNext => _currentStep < TotalSteps;

    public bool IsFinalStep => _currentStep == TotalSteps;

    /// <summary>
    /// Step 1 of 3 gives 33.3, step 2 gives 66.7 and step 3 gives 100.
    /// </summary>
    public double ProgressPercent => (_currentStep * 100d) / TotalSteps;

    public string StepIndicatorText =>
        _localization.Format("Loc.Onboarding.StepIndicator", _currentStep, TotalSteps);

    /// <summary>
    /// Any step other than 1 or 2 uses the step 3 text; the clamp in the CurrentStep setter keeps
    /// the step within 1..3.
    /// </summary>
    public string CurrentStepTitle => _currentStep switch
    {
        1 => _localization.GetString("Loc.Onboarding.Step1.Title"),
        2 => _localization.GetString("Loc.Onboarding.Step2.Title"),
        _ => _localization.GetString("Loc.Onboarding.Step3.Title")
    };

    public string CurrentStepDescription => _currentStep switch
    {
        1 => _localization.GetString("Loc.Onboarding.Step1.Description"),
        2 => _localization.GetString("Loc.Onboarding.Step2.Description"),
        _ => _localization.GetString("Loc.Onboarding.Step3.Description")
    };

    public bool HasFolders => SelectedFolders.Count > 0;

    public bool HasNoFolders => SelectedFolders.Count == 0;

    public int ConnectedScreenCount => _connectedScreens.Count;

    /// <summary>
    /// With no connected screens the note still shows a count of 1.
    /// </summary>
    public string ScreenApplyNote =>
        _localization.Format("Loc.Onboarding.Step1.ScreenApplyNote", Math.Max(1, _connectedScreens.Count));

    public string? ValidationMessage
    {
        get => _validationMessage;
        private set
        {
            if (SetField(ref _validationMessage, value))
            {
                OnPropertyChanged(nameof(HasValidationMessage));
            }
        }
    }

    public bool HasValidationMessage => !string.IsNullOrWhiteSpace(_validationMessage);

    /// <summary>
    /// Evaluated on every read, so each binding refresh calls the resolver and checks the file
    /// system. It is false when the Pictures folder can't be resolved, is missing, fails
    /// validation, or is already selected (compared ignoring case).
    /// </summary>
    public bool CanQuickAddPicturesFolder
    {
        get
        {
            string? picturesPath = ResolveValidPicturesFolder();
            if (picturesPath is null)
            {
                return false;
            }

            return !SelectedFolders.Any(f => string.Equals(f, picturesPath, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Setters that feed a derived flag raise the flag's change only when SetField reports a real
    /// change.
    /// </summary>
    public OrientationMatchMode SelectedOrientationMatch
    {
        get => _selectedOrientationMatch;
        set
        {
            if (SetField(ref _selectedOrientationMatch, value))
            {
                OnPropertyChanged(nameof(IsAutoMatchSelected));
            }
        }
    }

    public bool IsAutoMatchSelected => _selectedOrientationMatch == OrientationMatchMode.AutoMatch;

    public ScaleMode SelectedScaleMode
    {
        get => _selectedScaleMode;
        set
        {
            if (SetField(ref _selectedScaleMode, value))
            {
                OnPropertyChanged(nameof(IsContainScaleMode));
            }
        }
    }

    public bool IsContainScaleMode => _selectedScaleMode == ScaleMode.Contain;

    public ContainBackgroundMode SelectedContainBackground
    {
        get => _selectedContainBackground;
        set => SetField(ref _selectedContainBackground, value);
    }

    /// <summary>
    /// Blank input is ignored, and the tag is normalized before the equality check, so SetLanguage
    /// runs only when the normalized tag differs. If the service then raises LanguageChanged,
    /// OnLanguageChanged finds the field already equal (ignoring case) and does not raise
    /// SelectedLanguage again.
    /// </summary>
    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var normalized = _localization.NormalizeLanguageTag(value);
            if (!SetField(ref _selectedLanguage, normalized))
            {
                return;
            }

            _localization.SetLanguage(normalized);
        }
    }

    public bool LaunchAtStartup
    {
        get => _launchAtStartup;
        set => SetField(ref _launchAtStartup, value);
    }

    public bool RegisterSystemScreensaver
    {
        get => _registerSystemScreensaver;
        set => SetField(ref _registerSystemScreensaver, value);
    }

    public bool EnableIdleScreensaver
    {
        get => _enableIdleScreensaver;
        set => SetField(ref _enableIdleScreensaver, value);
    }

    public int IdleScreensaverMinutes
    {
        get => _idleScreensaverMinutes;
        set
        {
            // Out-of-range input is pulled to the nearest GlobalConfig bound, and that bound is
            // what gets stored and notified; IdleMinutesDisplay is re-raised because its text
            // embeds the minutes.
            var normalized = Math.Clamp(value, GlobalConfig.MinIdleScreensaverMinutes, GlobalConfig.MaxIdleScreensaverMinutes);
            if (SetField(ref _idleScreensaverMinutes, normalized))
            {
                OnPropertyChanged(nameof(IdleMinutesDisplay));
            }
        }
    }

    public string IdleMinutesDisplay =>
        _localization.Format("Loc.Common.MinutesUnit", _idleScreensaverMinutes);

    /// <summary>
    /// True while any finishing method runs; a second finishing call made during that time returns
    /// at once and does nothing.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    public bool Completed
    {
        get => _completed;
        private set => SetField(ref _completed, value);
    }

    public bool WasSkipped
    {
        get => _wasSkipped;
        private set => SetField(ref _wasSkipped, value);
    }

    public bool MuseumModeApplied
    {
        get => _museumModeApplied;
        private set => SetField(ref _museumModeApplied, value);
    }

    /// <summary>
    /// Returns false without changing anything on the last step; a successful move clears any
    /// folder validation message.
    /// </summary>
    public bool NextStep()
    {
        if (!CanGoNext)
        {
            return false;
        }

        ValidationMessage = null;
        CurrentStep++;
        return true;
    }

    public bool PreviousStep()
    {
        if (!CanGoBack)
        {
            return false;
        }

        ValidationMessage = null;
        CurrentStep--;
        return true;
    }

    /// <summary>
    /// Rejects out-of-range steps and the current step, so the return value tells whether the step
    /// changed. Unlike the clamp in CurrentStep, invalid input is refused rather than adjusted.
    /// </summary>
    public bool GoToStep(int step)
    {
        if (step < 1 || step > TotalSteps || step == _currentStep)
        {
            return false;
        }

        ValidationMessage = null;
        CurrentStep = step;
        return true;
    }

    /// <summary>
    /// A validation failure sets the localized invalid-path message and returns false. A valid path
    /// clears the message first, so a duplicate returns false with no message shown. Only a real
    /// addition stores the normalized path and raises the folder flags.
    /// </summary>
    public bool TryAddFolder(string? rawPath)
    {
        var validation = PathSecurityValidator.ValidatePhotoFolderPath(rawPath);
        if (!validation.IsValid)
        {
            ValidationMessage = _localization.GetString("Loc.Config.Folders.InvalidPath");
            return false;
        }

        ValidationMessage = null;

        if (SelectedFolders.Any(f => string.Equals(f, validation.NormalizedPath, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        SelectedFolders.Add(validation.NormalizedPath);
        RaiseFolderPropertiesChanged();
        return true;
    }

    /// <summary>
    /// Blanks and paths that are not existing directories are skipped silently. A directory that
    /// fails validation sets hadInvalidPath and keeps the message from TryAddFolder, while a valid
    /// duplicate does not set it. Returns the number actually added; for example, dropping two new
    /// folders and one already listed returns 2.
    /// </summary>
    public int AddDroppedFolders(IEnumerable<string?> droppedPaths)
    {
        ArgumentNullException.ThrowIfNull(droppedPaths);

        var added = 0;
        var hadInvalidPath = false;

        foreach (var raw in droppedPaths)
        {
            if (string.IsNullOrWhiteSpace(raw) || !Directory.Exists(raw))
            {
                continue;
            }

            if (TryAddFolder(raw))
            {
                added++;
            }
            else if (!PathSecurityValidator.ValidatePhotoFolderPath(raw).IsValid)
            {
                hadInvalidPath = true;
            }
        }

        // The message is cleared only when something was added and no dropped directory failed
        // validation.
        if (added > 0 && !hadInvalidPath)
        {
            ValidationMessage = null;
        }

        return added;
    }

    /// <summary>
    /// The folder is resolved and validated first, so a missing or invalid Pictures folder returns
    /// false without showing the invalid-path message that TryAddFolder would set.
    /// </summary>
    public bool TryAddPicturesFolder()
    {
        var picturesPath = ResolveValidPicturesFolder();
        if (picturesPath is null)
        {
            return false;
        }

        return TryAddFolder(picturesPath);
    }

    /// <summary>
    /// The raw argument is compared, without normalization, against the stored normalized paths
    /// ignoring case, so a match needs the same text as a SelectedFolders entry apart from case. A
    /// removal also clears any validation message.
    /// </summary>
    public bool RemoveFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var existing = SelectedFolders.FirstOrDefault(
            f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));

        if (existing is null)
        {
            return false;
        }

        SelectedFolders.Remove(existing);
        ValidationMessage = null;
        RaiseFolderPropertiesChanged();
        return true;
    }

    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // The language is taken from the service, not from SelectedLanguage, so a language
            // applied elsewhere is what gets saved.
            _appConfig.Global.Language = _localization.CurrentLanguage;
            _appConfig.Global.LaunchAtStartup = LaunchAtStartup;
            _appConfig.Global.EnableIdleScreensaver = EnableIdleScreensaver;
            _appConfig.Global.IdleScreensaverMinutes = IdleScreensaverMinutes;
            _appConfig.Global.OnboardingCompleted = true;

            // Targets are chosen in this order: every connected screen (created if absent), else
            // every existing screen entry, else a "DEFAULT" entry, but only when folders were
            // chosen. With no screens and no folders, no screen entry is written.
            if (_connectedScreens.Count > 0)
            {
                foreach (var screen in _connectedScreens)
                {
                    var screenConfig = GetOrCreateScreenConfig(screen.ScreenKey, screen.FriendlyName);
                    ApplyScreenSelections(screenConfig);
                }
            }
            else if (_appConfig.Screens.Count > 0)
            {
                foreach (var screenConfig in _appConfig.Screens.Values)
                {
                    ApplyScreenSelections(screenConfig);
                }
            }
            else if (SelectedFolders.Count > 0)
            {
                var fallback = GetOrCreateScreenConfig("DEFAULT", "Primary Display");
                ApplyScreenSelections(fallback);
            }

            // The config is saved before the system integration steps, so a failed or cancelled
            // save throws before startup or screensaver settings change and leaves Completed
            // false; finally still resets IsBusy.
            await _configManager.SaveAsync(_appConfig, cancellationToken).ConfigureAwait(false);

            _windowsIntegration.SetLaunchAtStartup(LaunchAtStartup);

            // Unchecking unregisters only when a registration existed at construction; unchecking
            // with no prior registration leaves the system as it was.
            if (RegisterSystemScreensaver)
            {
                _windowsIntegration.RegisterScreensaver(IdleScreensaverMinutes, _appConfig.Global.LockWorkstationOnScreensaverExit);
            }
            else if (_initialScreensaverRegistered)
            {
                _windowsIntegration.UnregisterScreensaver();
            }

            WasSkipped = false;
            Completed = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Saves only the language and the completion flag; the screens, folders, startup and
    /// screensaver settings chosen in the wizard are not written.
    /// </summary>
    public async Task SkipAsync(CancellationToken cancellationToken = default)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;

        try
        {
            _appConfig.Global.Language = _localization.CurrentLanguage;
            _appConfig.Global.OnboardingCompleted = true;

            await _configManager.SaveAsync(_appConfig, cancellationToken).ConfigureAwait(false);

            WasSkipped = true;
            Completed = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Unlike CompleteAsync, this always writes to at least one screen and creates the "DEFAULT"
    /// entry when none exist. It ignores the selected folders and display choices and makes no
    /// startup or screensaver changes.
    /// </summary>
    public async Task ApplyPrivateMuseumModeAsync(CancellationToken cancellationToken = default)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;

        try
        {
            _appConfig.Global.Language = _localization.CurrentLanguage;
            _appConfig.Global.OnboardingCompleted = true;

            if (_connectedScreens.Count > 0)
            {
                foreach (var screen in _connectedScreens)
                {
                    var screenConfig = GetOrCreateScreenConfig(screen.ScreenKey, screen.FriendlyName);
                    ApplyPrivateMuseumToScreen(screenConfig);
                }
            }
            else if (_appConfig.Screens.Count > 0)
            {
                foreach (var screenConfig in _appConfig.Screens.Values)
                {
                    ApplyPrivateMuseumToScreen(screenConfig);
                }
            }
            else
            {
                ApplyPrivateMuseumToScreen(GetOrCreateScreenConfig("DEFAULT", "Primary Display"));
            }

            await _configManager.SaveAsync(_appConfig, cancellationToken).ConfigureAwait(false);

            MuseumModeApplied = true;
            WasSkipped = false;
            Completed = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Safe to call twice; unsubscribing stops the shared localization service from calling into
    /// this instance.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _localization.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// An existing entry keeps its own friendly name unless that name is blank; a new entry is
    /// enabled and stored in Screens under the given key.
    /// </summary>
    private ScreenConfig GetOrCreateScreenConfig(string screenKey, string friendlyName)
    {
        if (_appConfig.Screens.TryGetValue(screenKey, out var existing))
        {
            if (string.IsNullOrWhiteSpace(existing.FriendlyName))
            {
                existing.FriendlyName = friendlyName;
            }

            return existing;
        }

        var created = new ScreenConfig
        {
            ScreenKey = screenKey,
            FriendlyName = friendlyName,
            Enabled = true
        };

        _appConfig.Screens[screenKey] = created;
        return created;
    }

    /// <summary>
    /// Overwrites the three display settings but only appends folders. Folders already on the
    /// screen (matched ignoring case) are kept as they are, so nothing is removed; new ones include
    /// subdirectories and start enabled.
    /// </summary>
    private void ApplyScreenSelections(ScreenConfig screenConfig)
    {
        screenConfig.OrientationMatch = SelectedOrientationMatch;
        screenConfig.ScaleMode = SelectedScaleMode;
        screenConfig.ContainBackground = SelectedContainBackground;

        foreach (var folderPath in SelectedFolders)
        {
            if (screenConfig.Folders.Any(f => string.Equals(f.Path, folderPath, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            screenConfig.Folders.Add(new FolderSource
            {
                Path = folderPath,
                IncludeSubdirectories = true,
                IsEnabled = true
            });
        }
    }

    /// <summary>
    /// Sets a fixed presentation for one screen: online single-source mode, cover scaling, blurred
    /// background, cross-fade and linear easing. Folders on the screen are left untouched.
    /// </summary>
    private static void ApplyPrivateMuseumToScreen(ScreenConfig screenConfig)
    {
        screenConfig.Enabled = true;
        screenConfig.SourceMode = ScreenPhotoSourceMode.OnlineSingle;
        screenConfig.OrientationMatch = OrientationMatchMode.AutoMatch;
        screenConfig.ScaleMode = ScaleMode.Cover;
        screenConfig.ContainBackground = ContainBackgroundMode.BlurredGlass;
        screenConfig.TransitionType = TransitionType.CrossFade;
        screenConfig.EasingType = EasingType.Linear;

        // The first Metropolitan Museum source is reused with its query cleared. Every other
        // source is disabled but kept. If no such source exists, a new Metropolitan Museum source
        // with 30 items per refresh is added.
        OnlineGallerySourceConfig? primarySource = null;
        foreach (var source in screenConfig.OnlineSources)
        {
            var isMetMuseum = source.ProviderKind is OnlineGalleryProviderKind.MetropolitanMuseum;
            if (isMetMuseum && primarySource is null)
            {
                primarySource = source;
                source.IsEnabled = true;
                source.Query = null;
            }
            else
            {
                source.IsEnabled = false;
            }
        }

        if (primarySource is null)
        {
            screenConfig.OnlineSources.Add(new OnlineGallerySourceConfig
            {
                ProviderKind = OnlineGalleryProviderKind.MetropolitanMuseum,
                IsEnabled = true,
                Query = null,
                Category = null,
                MaxItemsPerRefresh = OnlineGallerySourceConfig.DefaultMaxItemsPerRefresh
            });
        }

        // The preset id is always stored; intensity, vignette and grain are copied from the
        // built-in catalog only when it contains that id, otherwise the screen keeps its previous
        // values.
        screenConfig.PostEffects.LutPreset = ColorLutPreset.WarmVintage;
        screenConfig.PostEffects.StylePresetId = "warm-vintage";
        if (SyveTor.Core.Styles.BuiltInStyleCatalog.TryGetById("warm-vintage", out var style))
        {
            screenConfig.PostEffects.LutIntensity = style.Effects.DefaultIntensity;
            screenConfig.PostEffects.VignetteStrength = style.Effects.RecommendedVignette;
            screenConfig.PostEffects.FilmGrainStrength = style.Effects.RecommendedFilmGrain;
        }

        screenConfig.Osd.ShowDate = true;
        screenConfig.Osd.ShowProgressBar = true;
    }

    /// <summary>
    /// Returns null on any exception from the resolver, a blank result or a missing directory.
    /// Otherwise it returns the validator's normalized path, or null if validation fails.
    /// </summary>
    private string? ResolveValidPicturesFolder()
    {
        string? raw;
        try
        {
            raw = _picturesFolderResolver();
        }
        catch
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(raw) || !Directory.Exists(raw))
        {
            return null;
        }

        var validation = PathSecurityValidator.ValidatePhotoFolderPath(raw);
        return validation.IsValid ? validation.NormalizedPath : null;
    }

    /// <summary>
    /// Option labels are refreshed in place, so bound lists keep their items; after that, every
    /// property whose text comes from the localization service is re-raised.
    /// </summary>
    private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e)
    {
        foreach (var option in OrientationMatchOptions)
        {
            option.Refresh(_localization);
        }

        foreach (var option in ScaleModeOptions)
        {
            option.Refresh(_localization);
        }

        foreach (var option in ContainBackgroundOptions)
        {
            option.Refresh(_localization);
        }

        // Keeps SelectedLanguage in step when the language changes elsewhere; the case-insensitive
        // comparison avoids a repeat notification after the setter's own change.
        if (!string.Equals(_selectedLanguage, e.CurrentLanguage, StringComparison.OrdinalIgnoreCase))
        {
            _selectedLanguage = e.CurrentLanguage;
            OnPropertyChanged(nameof(SelectedLanguage));
        }

        OnPropertyChanged(nameof(StepIndicatorText));
        OnPropertyChanged(nameof(CurrentStepTitle));
        OnPropertyChanged(nameof(CurrentStepDescription));
        OnPropertyChanged(nameof(ScreenApplyNote));
        OnPropertyChanged(nameof(IdleMinutesDisplay));

        // The only message ever set is the invalid-path text, so a message that is showing is
        // re-read in the new language.
        if (HasValidationMessage)
        {
            ValidationMessage = _localization.GetString("Loc.Config.Folders.InvalidPath");
        }
    }

    /// <summary>
    /// Lists every property derived from the current step; a new step-dependent property needs a
    /// line here, or its bindings will show stale values.
    /// </summary>
    private void RaiseStepPropertiesChanged()
    {
        OnPropertyChanged(nameof(CurrentStep));
        OnPropertyChanged(nameof(IsStep1));
        OnPropertyChanged(nameof(IsStep2));
        OnPropertyChanged(nameof(IsStep3));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(IsFinalStep));
        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(StepIndicatorText));
        OnPropertyChanged(nameof(CurrentStepTitle));
        OnPropertyChanged(nameof(CurrentStepDescription));
    }

    /// <summary>
    /// CanQuickAddPicturesFolder is included because adding or removing the Pictures folder changes
    /// its value.
    /// </summary>
    private void RaiseFolderPropertiesChanged()
    {
        OnPropertyChanged(nameof(HasFolders));
        OnPropertyChanged(nameof(HasNoFolders));
        OnPropertyChanged(nameof(CanQuickAddPicturesFolder));
    }

    /// <summary>
    /// Uses the default equality comparer and returns true only on a real change, so setters can
    /// notify dependent properties.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

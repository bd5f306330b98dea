/*
 * Backs the configuration window: the constructor takes the config manager and the connected
 * screens, and fills in defaults for any optional service that was not passed. It then builds the
 * localized option lists and the style preset cards, subscribes to language, license, user-style
 * and music events, and lays out the screen topology. Most per-screen settings follow one pattern.
 * A setter exits when no screen is selected, when the value is unchanged or undefined, or when the
 * needed capability is missing. Otherwise it writes into the selected ScreenConfig, raises
 * PropertyChanged for itself and for any derived property, and reports the change through
 * NotifyScreenConfigModified with a change kind.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.App.Core;
using SyveTor.App.Audio;
using SyveTor.App.Rendering;
using SyveTor.App.Services;
using SyveTor.Core.Audio;
using SyveTor.Core.Licensing;
using SyveTor.Core.Media.Online;
using SyveTor.Core.Styles;
using Microsoft.Win32;
using LicenseManager = SyveTor.Core.Licensing.LicenseManager;

#nullable enable

namespace SyveTor.App.ViewModels
{
    /// <summary>View model for the configuration workspace.</summary>
    public sealed partial class ConfigWindowViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly ConfigManager _configManager;
        private readonly LocalizationService _localization;
        private readonly ThemeService _themeService;
        private readonly IWindowsIntegrationService _windowsIntegration;
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// True only when no LicenseManager was passed in and this instance created its own. It is
        /// recorded so the code can tell an owned manager from one shared by the caller.
        /// </summary>
        private readonly bool _ownsLicenseManager;
        private readonly UserStyleStore _userStyleStore;
        private readonly BackgroundMusicController? _musicController;
        private readonly OnlineGalleryService? _onlineGalleryService;
        /// <summary>
        /// The delegates below are optional hooks into the host. Each stays null when the caller
        /// did not supply it.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<DiagnosticExportResult>>? _exportDiagnosticsHandler;
        private readonly Func<string, SlideSessionController>? _sessionResolver;
        private readonly Func<string, ScreenPlaybackStartStatus>? _startScreenPlaybackHandler;
        private readonly Func<string, bool>? _stopScreenPlaybackHandler;
        private readonly Func<int>? _startAllScreensPlaybackHandler;
        private readonly Func<int>? _stopAllScreensPlaybackHandler;
        private readonly Func<string, bool>? _isScreenPlayingQuery;
        /// <summary>
        /// Set from the constructor argument, or DefaultSaveDebounceInterval when that argument is
        /// null.
        /// </summary>
        private readonly TimeSpan _saveDebounceInterval;
        private readonly Lock _saveLock = new();
        /// <summary>
        /// Created stopped in the constructor, with infinite due time and period, so it fires
        /// OnSaveDebounceElapsed only after it has been rearmed.
        /// </summary>
        private readonly Timer _saveDebounceTimer;
        /// <summary>
        /// Starts as the config manager's Current instance, so per-screen edits made through this
        /// view model write into that object.
        /// </summary>
        private AppConfig _config;
        /// <summary>
        /// Starts as an empty array so the field is never null before the constructor calls
        /// UpdateScreens.
        /// </summary>
        private IReadOnlyList<ScreenInfo> _connectedScreens = Array.Empty<ScreenInfo>();
        private ScreenTopologyItemViewModel? _selectedScreenItem;
        private ScreenConfig? _selectedScreenConfig;
        /// <summary>
        /// The canvas size starts at 640 by 256, and the constructor passes these values to the
        /// first UpdateScreens call.
        /// </summary>
        private double _topologyCanvasWidth = 640d;
        private double _topologyCanvasHeight = 256d;
        private bool _suppressNotifications;
        private bool _hasPendingSave;
        /// <summary>
        /// Starts as an already completed task, so awaiting it before any save has run returns at
        /// once.
        /// </summary>
        private Task _activeSaveTask = Task.CompletedTask;
        private CancellationTokenSource? _previewPhotoScanCts;
        private int _previewPhotoScanVersion;
        private int _disposed;
        private List<StylePresetCardItem> _allStylePresets;
        /// <summary>
        /// The style filter starts on the "All" category key, and the constructor's first
        /// RebuildFilteredStylePresets call uses this key.
        /// </summary>
        private string _selectedStyleCategoryKey = "All";
        private string? _lastUpsellStyleId;
        private StylePresetCardItem? _teaserStyleCard;

        public ConfigWindowViewModel(
            ConfigManager configManager,
            IReadOnlyList<ScreenInfo> connectedScreens,
            LocalizationService? localization = null,
            ThemeService? themeService = null,
            Func<string, SlideSessionController>? sessionResolver = null,
            TimeSpan? saveDebounceInterval = null,
            IWindowsIntegrationService? windowsIntegration = null,
            LicenseManager? licenseManager = null,
            UserStyleStore? userStyleStore = null,
            BackgroundMusicController? musicController = null,
            OnlineGalleryService? onlineGalleryService = null,
            Func<string, CancellationToken, Task<DiagnosticExportResult>>? exportDiagnosticsHandler = null,
            Func<string, ScreenPlaybackStartStatus>? startScreenPlaybackHandler = null,
            Func<string, bool>? stopScreenPlaybackHandler = null,
            Func<int>? startAllScreensPlaybackHandler = null,
            Func<int>? stopAllScreensPlaybackHandler = null,
            Func<string, bool>? isScreenPlayingQuery = null,
            UpdateViewModel? updateViewModel = null)
        {
            // Both required arguments are checked before any field is assigned. A null config
            // manager or screen list throws here, and no event subscription is made.
            ArgumentNullException.ThrowIfNull(configManager);
            ArgumentNullException.ThrowIfNull(connectedScreens);

            _configManager = configManager;
            // This must run before Update is created on the next line, because the fallback
            // UpdateViewModel receives _localization.
            _localization = localization ?? LocalizationService.Shared;
            Update = updateViewModel ?? new UpdateViewModel(null, _localization);
            AppProductName = AppAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? AppAssembly.GetName().Name ?? string.Empty;
            AppVersionNumber = ResolveAssemblyVersion(AppAssembly);
            AppDeveloperName = AppAssembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;
            AppCopyrightText = AppAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;
            _themeService = themeService ?? ThemeService.Shared;
            _windowsIntegration = windowsIntegration ?? NullWindowsIntegrationService.Instance;
            // Ownership is decided before the next line replaces a null argument with a new
            // LicenseManager. Reversing the two lines would make the flag false in every case.
            _ownsLicenseManager = licenseManager is null;
            _licenseManager = licenseManager ?? new LicenseManager();
            _userStyleStore = userStyleStore ?? UserStyleStore.Default;
            _musicController = musicController;
            _onlineGalleryService = onlineGalleryService;
            _exportDiagnosticsHandler = exportDiagnosticsHandler;
            _sessionResolver = sessionResolver;
            _startScreenPlaybackHandler = startScreenPlaybackHandler;
            _stopScreenPlaybackHandler = stopScreenPlaybackHandler;
            _startAllScreensPlaybackHandler = startAllScreensPlaybackHandler;
            _stopAllScreensPlaybackHandler = stopAllScreensPlaybackHandler;
            _isScreenPlayingQuery = isScreenPlayingQuery;
            // A null argument selects DefaultSaveDebounceInterval. An explicit TimeSpan, including
            // zero, is used as given.
            _saveDebounceInterval = saveDebounceInterval ?? DefaultSaveDebounceInterval;
            _config = _configManager.Current;
            // The registration state is read once here. Later changes are not seen unless
            // something else updates the field.
            _isSystemScreensaverRegistered = _windowsIntegration.IsScreensaverRegistered();
            // A Timeout.InfiniteTimeSpan due time creates the timer disabled, so no save callback
            // can run during construction.
            _saveDebounceTimer = new Timer(
                OnSaveDebounceElapsed,
                null,
                Timeout.InfiniteTimeSpan,
                Timeout.InfiniteTimeSpan);

            PlayOrderOptions = BuildPlayOrderOptions();
            MusicPlayOrderOptions = BuildMusicPlayOrderOptions();
            MusicScreensaverBehaviorOptions = BuildMusicScreensaverBehaviorOptions();
            DisplayModeOptions = BuildDisplayModeOptions();
            ScaleModeOptions = BuildScaleModeOptions();
            ContainBackgroundOptions = BuildContainBackgroundOptions();
            OrientationMatchOptions = BuildOrientationMatchOptions();
            KenBurnsModeOptions = BuildKenBurnsModeOptions();
            TransitionOptions = BuildTransitionOptions();
            EasingOptions = BuildEasingOptions();
            ExifEntranceEffectOptions = BuildExifEntranceEffectOptions();
            WatermarkPositionOptions = BuildWatermarkPositionOptions();
            LutPresetOptions = BuildLutPresetOptions();
            // The category filters and the full preset list must exist before the rebuild two
            // lines below, which fills FilteredStylePresets from _allStylePresets using
            // _selectedStyleCategoryKey.
            StyleCategoryFilters = BuildStyleCategoryFilters();
            _allStylePresets = BuildStylePresetCards();
            // The collection is created once and then kept. Rebuilds change its contents rather
            // than the instance, so bindings to it stay valid.
            FilteredStylePresets = new ObservableCollection<StylePresetCardItem>();
            RebuildFilteredStylePresets();
            ParticleModeOptions = BuildParticleModeOptions();
            ThemeOptions = BuildThemeOptions();

            // Subscriptions are added only after every option list is built, so a handler raised
            // from here on finds the lists in place.
            _localization.LanguageChanged += OnLanguageChanged;
            _licenseManager.LicenseChanged += OnLicenseChanged;
            _userStyleStore.StylesChanged += OnUserStylesChanged;
            // The music controller is optional. Track and state events are subscribed only when a
            // controller was passed in.
            if (_musicController is not null)
            {
                _musicController.TrackChanged += OnMusicControllerTrackChanged;
                _musicController.StateChanged += OnMusicControllerStateChanged;
            }

            // The screen layout is built last, after the options, presets and subscriptions, using
            // the default canvas size held in the fields above.
            RebuildMusicFoldersCollection();
            UpdateScreens(connectedScreens, _topologyCanvasWidth, _topologyCanvasHeight);
        }

        /// <summary>Raised after any notifiable property value changes.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>Raised when selected per-screen configuration is mutated.</summary>
        public event EventHandler<ScreenConfigChangedEventArgs>? ScreenConfigChanged;
        /// <summary>Raised when global configuration changes.</summary>
        public event EventHandler<GlobalConfig>? GlobalConfigChanged;
        /// <summary>Raised when visual screen flashing is requested.</summary>
        public event EventHandler<IReadOnlyList<ScreenInfo>>? IdentifyScreensRequested;
        /// <summary>Raised after a save attempt finishes.</summary>
        public event EventHandler<Exception?>? SaveCompleted;
        /// <summary>Raised when the configuration window should be minimised.</summary>
        public event EventHandler? MinimizeRequested;

        /// <summary>Raised when the user requests navigation to a specific screen's settings.</summary>
        public event EventHandler<string>? NavigateToDisplayRequested;

        /// <summary>
        /// Both values are computed again on each read from the IsPlaying flags of the topology
        /// items. Nothing is cached.
        /// </summary>
        public bool IsAnyScreenPlaying => TopologyScreens.Any((ScreenTopologyItemViewModel s) => s.IsPlaying);

        public int PlayingScreenCount => TopologyScreens.Count((ScreenTopologyItemViewModel s) => s.IsPlaying);

        /// <summary>
        /// Chooses between three texts. With no screens it shows the no-screens string. If any
        /// screen is playing it shows the playing summary with both counts, for example 2 and 3
        /// when two of three screens play. Otherwise it shows the idle summary with the total
        /// count.
        /// </summary>
        public string HomeStatusSummary
        {
            get
            {
                if (TopologyScreens.Count == 0)
                {
                    return _localization.GetString("Loc.Config.Topology.NoScreens");
                }

                int playing = PlayingScreenCount;
                if (playing > 0)
                {
                    return FormatLocalized("Loc.Home.Summary.Playing", playing, TopologyScreens.Count);
                }

                return FormatLocalized("Loc.Home.Summary.Idle", TopologyScreens.Count);
            }
        }

        /// <summary>
        /// The notice setter also raises HasHomeNotice, because that flag is derived from the same
        /// field and the view would not refresh it otherwise.
        /// </summary>
        private string _homeNoticeMessage = string.Empty;
        public string HomeNoticeMessage
        {
            get => _homeNoticeMessage;
            private set
            {
                if (!string.Equals(_homeNoticeMessage, value, StringComparison.Ordinal))
                {
                    _homeNoticeMessage = value;
                    OnPropertyChanged(nameof(HomeNoticeMessage));
                    OnPropertyChanged(nameof(HasHomeNotice));
                }
            }
        }

        public bool HasHomeNotice => !string.IsNullOrEmpty(_homeNoticeMessage);

        private string? _homeNoticeScreenKey;
        public string? HomeNoticeScreenKey
        {
            get => _homeNoticeScreenKey;
            private set
            {
                // An ordinal comparison, so only an exact change of the key raises the
                // notification. Null to null counts as unchanged.
                if (!string.Equals(_homeNoticeScreenKey, value, StringComparison.Ordinal))
                {
                    _homeNoticeScreenKey = value;
                    OnPropertyChanged(nameof(HomeNoticeScreenKey));
                }
            }
        }

        /// <summary>
        /// Backing fields for feedback and input properties. Their notifying properties are
        /// declared elsewhere in this partial class.
        /// </summary>
        private bool _isSystemScreensaverRegistered;
        private string _systemScreensaverFeedbackMessage = string.Empty;
        private bool _isSystemScreensaverFeedbackError;
        private string _licenseFeedbackMessage = string.Empty;
        private string _serialKeyInput = string.Empty;
        private string _musicFeedbackMessage = string.Empty;
        private string _onlineGalleryFeedbackMessage = string.Empty;
        private string _diagnosticFeedbackMessage = string.Empty;
        public AppConfig Config => _config;
        public LocalizationService Localization => _localization;
        public ThemeService ThemeService => _themeService;
        /// <summary>
        /// Each collection is created once with the instance and mutated in place, so views can
        /// bind to it once.
        /// </summary>
        public ObservableCollection<ScreenTopologyItemViewModel> TopologyScreens { get; } = new ObservableCollection<ScreenTopologyItemViewModel>();
        public ObservableCollection<FolderSourceItemViewModel> SelectedFolders { get; } = new ObservableCollection<FolderSourceItemViewModel>();
        public ObservableCollection<string> SelectedExcludedFolders { get; } = new ObservableCollection<string>();
        public IReadOnlyList<LocalizedEnumOption<PlayOrder>> PlayOrderOptions { get; }
        public IReadOnlyList<LocalizedEnumOption<MusicPlayOrder>> MusicPlayOrderOptions { get; }
        public IReadOnlyList<LocalizedEnumOption<MusicScreensaverBehavior>> MusicScreensaverBehaviorOptions { get; }
        public ObservableCollection<FolderSourceItemViewModel> MusicFolders { get; } = new ObservableCollection<FolderSourceItemViewModel>();
        public IReadOnlyList<LocalizedEnumOption<GalleryDisplayMode>> DisplayModeOptions { get; }
        public IReadOnlyList<LocalizedEnumOption<ScaleMode>> ScaleModeOptions { get; }
        public IReadOnlyList<LocalizedEnumOption<ContainBackgroundMode>> ContainBackgroundOptions { get; }
        public IReadOnlyList<LocalizedEnumOption<OrientationMatchMode>> OrientationMatchOptions { get; }
        public IReadOnlyList<LocalizedEnumOption<KenBurnsMotionMode>> KenBurnsModeOptions { get; }
        public IReadOnlyList<LocalizedEnumOption<TransitionType>> TransitionOptions { get; }
        public IReadOnlyList<LocalizedEnumOption<EasingType>> EasingOptions { get; }
        public IReadOnlyList<LocalizedEnumOption<ExifEntranceEffect>> ExifEntranceEffectOptions { get; }
        public IReadOnlyList<LocalizedEnumOption<WatermarkPosition>> WatermarkPositionOptions { get; }
        public UserStyleStore UserStyleStore => _userStyleStore;
        public LicenseManager LicenseManager => _licenseManager;
        public IReadOnlyList<LocalizedEnumOption<ColorLutPreset>> LutPresetOptions { get; }
        public IReadOnlyList<StyleCategoryFilterOption> StyleCategoryFilters { get; }
        public ObservableCollection<StylePresetCardItem> FilteredStylePresets { get; }
        public IReadOnlyList<StylePresetCardItem> AllStylePresets => _allStylePresets;
        public string SelectedStyleCategoryKey => _selectedStyleCategoryKey;

        /// <summary>
        /// Both flags are evaluated on each read and are not cached. Bindings see a new value only
        /// when a PropertyChanged event names them.
        /// </summary>
        public bool CanExportActiveStyle => ResolveActiveExportableRecipe() is not null;
        public bool CanDeleteSelectedUserStyle => IsSelectedStyleUserCustom();
        private string _styleTransferFeedbackMessage = string.Empty;
        public string StyleTransferFeedbackMessage
        {
            get => _styleTransferFeedbackMessage;
            private set
            {
                // A plain string equality check, so setting the same message twice raises no
                // events. HasStyleTransferFeedbackMessage is raised together with the message
                // because it is derived from it.
                if (_styleTransferFeedbackMessage == value) return;
                _styleTransferFeedbackMessage = value;
                OnPropertyChanged(nameof(StyleTransferFeedbackMessage));
                OnPropertyChanged(nameof(HasStyleTransferFeedbackMessage));
            }
        }
        /// <summary>
        /// Treats a message made only of whitespace as no message.
        /// </summary>
        public bool HasStyleTransferFeedbackMessage => !string.IsNullOrWhiteSpace(_styleTransferFeedbackMessage);

        private bool _isStyleTransferFeedbackError;
        public bool IsStyleTransferFeedbackError
        {
            get => _isStyleTransferFeedbackError;
            private set
            {
                if (_isStyleTransferFeedbackError == value) return;
                _isStyleTransferFeedbackError = value;
                OnPropertyChanged(nameof(IsStyleTransferFeedbackError));
            }
        }
        private string _proStyleUpsellMessage = string.Empty;
        public string ProStyleUpsellMessage
        {
            get => _proStyleUpsellMessage;
            private set
            {
                // Repeated assignments of the same upsell text raise nothing. A real change raises
                // both the message and HasProStyleUpsellMessage.
                if (_proStyleUpsellMessage == value)
                {
                    return;
                }

                _proStyleUpsellMessage = value;
                OnPropertyChanged(nameof(ProStyleUpsellMessage));
                OnPropertyChanged(nameof(HasProStyleUpsellMessage));
            }
        }

        public bool HasProStyleUpsellMessage => !string.IsNullOrWhiteSpace(_proStyleUpsellMessage);
        public IReadOnlyList<LocalizedEnumOption<ParticleEffectMode>> ParticleModeOptions { get; }
        public IReadOnlyList<LocalizedEnumOption<AppTheme>> ThemeOptions { get; }
        public IReadOnlyList<LanguageOption> SupportedLanguages => _localization.SupportedLanguages;
        public bool HasScreens => TopologyScreens.Count > 0;
        /// <summary>
        /// Needs both the config and the item, since selecting a screen sets both.
        /// </summary>
        public bool HasSelectedScreen => _selectedScreenConfig is not null && _selectedScreenItem is not null;
        public ScreenTopologyItemViewModel? SelectedScreenItem
        {
            get => _selectedScreenItem;
            set
            {
                // A reference check only. Assigning the same item again is ignored, while a
                // different item, or null, goes through SelectScreenCore.
                if (!ReferenceEquals(_selectedScreenItem, value))
                {
                    SelectScreenCore(value);
                }
            }
        }
        public ScreenConfig? SelectedScreenConfig => _selectedScreenConfig;
        /// <summary>
        /// For example, item 2 produces "#2 · " followed by its friendly name and its resolution
        /// text in parentheses. With no selection it falls back to the no-screens string.
        /// </summary>
        public string SelectedScreenHeader => _selectedScreenItem is null
            ? _localization.GetString("Loc.Config.Topology.NoScreens")
            : $"#{_selectedScreenItem.DisplayIndex} · {_selectedScreenItem.FriendlyName} ({_selectedScreenItem.ResolutionText})";
        /// <summary>
        /// Falls back to 16:9 when no screen is selected or when either bound is zero or negative.
        /// Otherwise the ratio is clamped to 0.25–4: a 5760×1080 span (5.33) reads as 4, and
        /// 1080×1920 stays 0.5625.
        /// </summary>
        public double SelectedScreenAspectRatio
        {
            get
            {
                if (_selectedScreenItem is null)
                {
                    return 16d / 9d;
                }

                int width = _selectedScreenItem.Screen.Bounds.Width;
                int height = _selectedScreenItem.Screen.Bounds.Height;
                if (width <= 0 || height <= 0)
                {
                    return 16d / 9d;
                }

                return Math.Clamp(width / (double)height, 0.25d, 4d);
            }
        }
        /// <summary>
        /// Empty with no selection, so the view can bind to it without a null check.
        /// </summary>
        public string SelectedScreenPreviewBadge => _selectedScreenItem is null
            ? string.Empty
            : _selectedScreenItem.ResolutionText + " · " + _selectedScreenItem.OrientationLabel;
        private string? _previewPhotoAPath;
        public string? PreviewPhotoAPath
        {
            get => _previewPhotoAPath;
            private set
            {
                if (!string.Equals(_previewPhotoAPath, value, StringComparison.Ordinal))
                {
                    _previewPhotoAPath = value;
                    OnPropertyChanged(nameof(PreviewPhotoAPath));
                }
            }
        }

        private string? _previewPhotoBPath;
        public string? PreviewPhotoBPath
        {
            get => _previewPhotoBPath;
            private set
            {
                if (!string.Equals(_previewPhotoBPath, value, StringComparison.Ordinal))
                {
                    _previewPhotoBPath = value;
                    OnPropertyChanged(nameof(PreviewPhotoBPath));
                }
            }
        }

        private IReadOnlyList<string> _previewPhotoPaths = Array.Empty<string>();
        public IReadOnlyList<string> PreviewPhotoPaths
        {
            get => _previewPhotoPaths;
            private set
            {
                // The incoming sequence is copied into a read-only array before the comparison, so
                // later changes to the caller's list cannot alter the stored value. The comparison
                // ignores case, so a list that differs only by letter case raises no event.
                var snapshot = Array.AsReadOnly(value.ToArray());
                if (!_previewPhotoPaths.SequenceEqual(snapshot, StringComparer.OrdinalIgnoreCase))
                {
                    _previewPhotoPaths = snapshot;
                    OnPropertyChanged(nameof(PreviewPhotoPaths));
                }
            }
        }

        /// <summary>Non-empty when the selected display uses an online gallery source.</summary>
        public string PreviewOnlineSourceNotice =>
            SelectedScreenSourceMode != ScreenPhotoSourceMode.LocalOnly
                ? _localization.GetString("Loc.Config.Preview.OnlineNetworkNotice")
                : string.Empty;

        private bool _isPreviewPhotoLoading;
        public bool IsPreviewPhotoLoading
        {
            get => _isPreviewPhotoLoading;
            private set
            {
                // Raises a notification only on a real true/false change, so toggling the loading
                // state repeatedly is cheap.
                if (_isPreviewPhotoLoading != value)
                {
                    _isPreviewPhotoLoading = value;
                    OnPropertyChanged(nameof(IsPreviewPhotoLoading));
                }
            }
        }

        private string _folderValidationMessage = string.Empty;
        public string FolderValidationMessage
        {
            get => _folderValidationMessage;
            private set
            {
                // Each validation message raises its Has… companion with it, because that flag is
                // computed from the same field.
                if (!string.Equals(_folderValidationMessage, value, StringComparison.Ordinal))
                {
                    _folderValidationMessage = value;
                    OnPropertyChanged(nameof(FolderValidationMessage));
                    OnPropertyChanged(nameof(HasFolderValidationMessage));
                }
            }
        }

        public bool HasFolderValidationMessage => !string.IsNullOrEmpty(_folderValidationMessage);

        private string _watermarkValidationMessage = string.Empty;
        public string WatermarkValidationMessage
        {
            get => _watermarkValidationMessage;
            private set
            {
                if (!string.Equals(_watermarkValidationMessage, value, StringComparison.Ordinal))
                {
                    _watermarkValidationMessage = value;
                    OnPropertyChanged(nameof(WatermarkValidationMessage));
                    OnPropertyChanged(nameof(HasWatermarkValidationMessage));
                }
            }
        }

        public bool HasWatermarkValidationMessage => !string.IsNullOrEmpty(_watermarkValidationMessage);

        private string _lutValidationMessage = string.Empty;
        public string LutValidationMessage
        {
            get => _lutValidationMessage;
            private set
            {
                if (!string.Equals(_lutValidationMessage, value, StringComparison.Ordinal))
                {
                    _lutValidationMessage = value;
                    OnPropertyChanged(nameof(LutValidationMessage));
                    OnPropertyChanged(nameof(HasLutValidationMessage));
                }
            }
        }

        public bool HasLutValidationMessage => !string.IsNullOrEmpty(_lutValidationMessage);

        /// <summary>
        /// Reads false when no screen is selected. The setter does nothing in that case.
        /// </summary>
        public bool SelectedScreenEnabled
        {
            get => _selectedScreenConfig?.Enabled ?? false;
            set
            {
                if (_selectedScreenConfig is null || _selectedScreenConfig.Enabled == value)
                {
                    return;
                }

                _selectedScreenConfig.Enabled = value;
                // The topology item's IsEnabled flag is updated too, so the tile on the canvas
                // agrees with the stored config without waiting for a rebuild.
                if (_selectedScreenItem is not null)
                {
                    _selectedScreenItem.IsEnabled = value;
                }

                OnPropertyChanged(nameof(SelectedScreenEnabled));
                NotifyScreenConfigModified(ScreenConfigChangeKind.Enabled);
            }
        }

        public PlayOrder SelectedPlayOrder
        {
            get => _selectedScreenConfig?.PlayOrder ?? PlayOrder.Sequential;
            set
            {
                // Enum.IsDefined rejects numeric values with no named member, for example
                // (PlayOrder)99 arriving from a binding. Such a value is dropped instead of being
                // stored.
                if (_selectedScreenConfig is null || _selectedScreenConfig.PlayOrder == value || !Enum.IsDefined(value))
                {
                    return;
                }

                _selectedScreenConfig.PlayOrder = value;
                OnPropertyChanged(nameof(SelectedPlayOrder));
                NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
            }
        }

        public GalleryDisplayMode SelectedDisplayMode
        {
            // Without the spatial-gallery capability this always reports Standard2D, whatever is
            // stored. The stored mode is left untouched and shows again once the capability is
            // present.
            get => _selectedScreenConfig is not null && CanUseProSpatialGallery
                ? _selectedScreenConfig.DisplayMode
                : GalleryDisplayMode.Standard2D;
            // The setter also refuses when the capability is missing. Otherwise a write could
            // change the stored mode while the getter still masks it as Standard2D.
            set
            {
                if (_selectedScreenConfig is null || !CanUseProSpatialGallery || _selectedScreenConfig.DisplayMode == value || !Enum.IsDefined(value))
                {
                    return;
                }

                // Display mode feeds IsBackdropSelectorVisible and, through it,
                // IsBlurredGlassTuningVisible. All three are raised so the backdrop controls
                // refresh.
                _selectedScreenConfig.DisplayMode = value;
                OnPropertyChanged(nameof(SelectedDisplayMode));
                OnPropertyChanged(nameof(IsBackdropSelectorVisible));
                OnPropertyChanged(nameof(IsBlurredGlassTuningVisible));
                NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
            }
        }

        public ScaleMode SelectedScaleMode
        {
            // Reads Cover when no screen is selected.
            get => _selectedScreenConfig?.ScaleMode ?? ScaleMode.Cover;
            set
            {
                if (_selectedScreenConfig is null || _selectedScreenConfig.ScaleMode == value || !Enum.IsDefined(value))
                {
                    return;
                }

                // Scale mode changes IsContainScaleMode and the two visibility flags derived from
                // it, so each one is raised before the change is reported.
                _selectedScreenConfig.ScaleMode = value;
                OnPropertyChanged(nameof(SelectedScaleMode));
                OnPropertyChanged(nameof(IsContainScaleMode));
                OnPropertyChanged(nameof(IsBackdropSelectorVisible));
                OnPropertyChanged(nameof(IsBlurredGlassTuningVisible));
                NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
            }
        }

        public bool IsContainScaleMode => SelectedScaleMode == ScaleMode.Contain;
        /// <summary>
        /// SelectedDisplayMode already reads Standard2D without the capability, so in that case only
        /// Contain scaling shows the backdrop selector.
        /// </summary>
        public bool IsBackdropSelectorVisible => IsContainScaleMode || SelectedDisplayMode != GalleryDisplayMode.Standard2D;

        /// <summary>
        /// Visible only when the backdrop selector is shown and the effective background is
        /// BlurredGlass. Without the blurred-background capability, SelectedContainBackground reads
        /// Black, so this is false.
        /// </summary>
        public bool IsBlurredGlassTuningVisible =>
            IsBackdropSelectorVisible
            && SelectedContainBackground == ContainBackgroundMode.BlurredGlass;

        public ContainBackgroundMode SelectedContainBackground
        {
            // Without the blurred-background capability this reports Black. The stored choice
            // is kept as it is.
            get => _selectedScreenConfig is not null && CanUseProBlurredContainBackground
                ? _selectedScreenConfig.ContainBackground
                : ContainBackgroundMode.Black;
            // Like the display-mode setter, this refuses without the capability. The stored
            // background therefore cannot change while the getter reports Black.
            set
            {
                if (_selectedScreenConfig is null || !CanUseProBlurredContainBackground || _selectedScreenConfig.ContainBackground == value || !Enum.IsDefined(value))
                {
                    return;
                }

                // Changing the background can turn the glass tuning on or off, so
                // IsBlurredGlassTuningVisible is raised with it.
                _selectedScreenConfig.ContainBackground = value;
                OnPropertyChanged(nameof(SelectedContainBackground));
                OnPropertyChanged(nameof(IsBlurredGlassTuningVisible));
                NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
            }
        }

        /// <summary>
        /// The getter rounds to two decimals and uses PostEffectConfig's default when no screen is
        /// selected.
        /// </summary>
        public double BlurStrength
        {
            get => Math.Round(_selectedScreenConfig?.PostEffects.BlurStrength ?? PostEffectConfig.DefaultBlurStrength, 2);
            set
            {
                if (_selectedScreenConfig is null || !CanUseProBlurredContainBackground || !double.IsFinite(value))
                {
                    return;
                }

                // The value is clamped to the PostEffectConfig limits and rounded to two decimals.
                // NaN and infinity were already rejected above.
                var normalized = (float)Math.Round(Math.Clamp(value, PostEffectConfig.MinBlurStrength, PostEffectConfig.MaxBlurStrength), 2);
                // A change smaller than 0.005 is treated as no change. For example, with 0.50
                // stored, setting 0.503 rounds to 0.50 and writes nothing.
                if (Math.Abs(_selectedScreenConfig.PostEffects.BlurStrength - normalized) < 0.005f)
                {
                    return;
                }

                _selectedScreenConfig.PostEffects.BlurStrength = normalized;
                OnPropertyChanged(nameof(BlurStrength));
                NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
            }
        }

        public double BlurBrightnessPercent
        {
            // Shown as a whole percentage. A stored 0.754 reads as 75, and with no selection the
            // default brightness is used.
            get => Math.Round((_selectedScreenConfig?.PostEffects.BlurBrightness ?? PostEffectConfig.DefaultBlurBrightness) * 100d);
            set
            {
                if (_selectedScreenConfig is null || !CanUseProBlurredContainBackground || !double.IsFinite(value))
                {
                    return;
                }

                // The percent is divided by 100 and clamped to the brightness limits, so 75 stores
                // 0.75. Unlike blur strength it is not rounded, but any change below 0.005 (half a
                // percent) is still ignored by the check that follows.
                var normalized = (float)Math.Clamp(value / 100d, PostEffectConfig.MinBlurBrightness, PostEffectConfig.MaxBlurBrightness);
                if (Math.Abs(_selectedScreenConfig.PostEffects.BlurBrightness - normalized) < 0.005f)
                {
                    return;
                }

                _selectedScreenConfig.PostEffects.BlurBrightness = normalized;
                OnPropertyChanged(nameof(BlurBrightnessPercent));
                NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
            }
        }
    }
}

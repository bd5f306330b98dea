/*
 * Describes one screen's slideshow: local folders and exclusions, online gallery sources, display
 * and scaling options, stay timing, Ken Burns motion, transition settings with per-type tuning
 * profiles, and nested OSD and post-effect settings. Clone makes a deep copy through the nested
 * lists and configs. Sanitize repairs an instance in place, passing the caller's optional
 * validators on to the nested Sanitize calls of TransitionTuningProfile,
 * OnlineGallerySourceConfig, OsdConfig and PostEffectConfig. When a screen has no transition
 * profiles, Sanitize seeds one per concrete transition type, carrying over the screen-wide
 * duration and easing when they differ from the defaults. ClampFinite is public so that
 * TransitionTuningProfile can reuse the same NaN-safe clamping.
 */
namespace SyveTor.Core.Config.Models;

public sealed class ScreenConfig
{
    /// <summary>
    /// An earlier default duration. A stored duration within 0.005 of it is treated like the
    /// current 2 s default, so it is not carried into seeded profiles.
    /// </summary>
    private const double PreviousDefaultTransitionDurationSeconds = 1.2;

    public const double MinStayDurationSeconds = 2.0;
    public const double MaxStayDurationSeconds = 60.0;
    public const double DefaultStayDurationSeconds = 3.0;

    public const double MinKenBurnsIntensity = 0.02;
    public const double MaxKenBurnsIntensity = 0.12;
    public const double DefaultKenBurnsIntensity = 0.06;

    public const double MinTransitionDurationSeconds = 0.30;
    public const double MaxTransitionDurationSeconds = 10.0;
    public const double DefaultTransitionDurationSeconds = 2.0;
    public const EasingType DefaultEasingType = EasingType.OutCubic;

    public const double MinSquareAspectTolerance = 0.0;
    public const double MaxSquareAspectTolerance = 0.25;
    public const double DefaultSquareAspectTolerance = 0.05;

    public string ScreenKey { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public List<FolderSource> Folders { get; set; } = [];
    public List<string> ExcludedFolders { get; set; } = [];
    public ScreenPhotoSourceMode SourceMode { get; set; }
    public List<OnlineGallerySourceConfig> OnlineSources { get; set; } = [];
    public PlayOrder PlayOrder { get; set; } = PlayOrder.Shuffle;
    public GalleryDisplayMode DisplayMode { get; set; }
    public ScaleMode ScaleMode { get; set; }
    public ContainBackgroundMode ContainBackground { get; set; }
    public OrientationMatchMode OrientationMatch { get; set; }
    public double SquareAspectTolerance { get; set; } = DefaultSquareAspectTolerance;
    public bool UseRandomStayDuration { get; set; }
    public bool EnableKenBurnsMotion { get; set; } = true;
    public KenBurnsMotionMode KenBurnsMode { get; set; }
    public double KenBurnsIntensity { get; set; } = DefaultKenBurnsIntensity;
    public double StayDurationSeconds { get; set; } = DefaultStayDurationSeconds;
    /// <summary>
    /// Default bounds of the stay-duration pair; Sanitize uses the same literal 8 and 20 seconds as
    /// fallbacks for non-finite values and guarantees min ≤ max.
    /// </summary>
    public double StayDurationMinSeconds { get; set; } = 8.0;
    public double StayDurationMaxSeconds { get; set; } = 20.0;
    public TransitionType TransitionType { get; set; }
    public double TransitionDurationSeconds { get; set; } = DefaultTransitionDurationSeconds;
    /// <summary>
    /// Keyed by transition type; after Sanitize every concrete type has a non-null entry and the
    /// four random types have none.
    /// </summary>
    public Dictionary<TransitionType, TransitionTuningProfile> TransitionProfiles { get; set; } = [];
    public EasingType EasingType { get; set; } = EasingType.OutCubic;
    public OsdConfig Osd { get; set; } = new();
    public PostEffectConfig PostEffects { get; set; } = new();

    /// <summary>
    /// Lists and nested configs are rebuilt rather than shared, so sanitizing or editing the clone
    /// does not change the original.
    /// </summary>
    public ScreenConfig Clone()
    {
        // Folders are copied with their Path, IncludeSubdirectories and IsEnabled values. Null
        // online sources are dropped and each remaining source is cloned. A null profile map
        // becomes empty, and a null profile value, Osd or PostEffects becomes a fresh default
        // instance.
        return new ScreenConfig
        {
            ScreenKey = ScreenKey,
            FriendlyName = FriendlyName,
            Enabled = Enabled,
            Folders = Folders.Select(f => new FolderSource
            {
                Path = f.Path,
                IncludeSubdirectories = f.IncludeSubdirectories,
                IsEnabled = f.IsEnabled
            }).ToList(),
            ExcludedFolders = [.. ExcludedFolders],
            SourceMode = SourceMode,
            OnlineSources = OnlineSources.Where(s => s is not null).Select(s => s.Clone()).ToList(),
            PlayOrder = PlayOrder,
            DisplayMode = DisplayMode,
            ScaleMode = ScaleMode,
            ContainBackground = ContainBackground,
            OrientationMatch = OrientationMatch,
            SquareAspectTolerance = SquareAspectTolerance,
            UseRandomStayDuration = UseRandomStayDuration,
            EnableKenBurnsMotion = EnableKenBurnsMotion,
            KenBurnsMode = KenBurnsMode,
            KenBurnsIntensity = KenBurnsIntensity,
            StayDurationSeconds = StayDurationSeconds,
            StayDurationMinSeconds = StayDurationMinSeconds,
            StayDurationMaxSeconds = StayDurationMaxSeconds,
            TransitionType = TransitionType,
            TransitionDurationSeconds = TransitionDurationSeconds,
            TransitionProfiles = TransitionProfiles?.ToDictionary(
                pair => pair.Key,
                pair => pair.Value?.Clone() ?? new TransitionTuningProfile()) ?? [],
            EasingType = EasingType,
            Osd = Osd?.Clone() ?? new OsdConfig(),
            PostEffects = PostEffects?.Clone() ?? new PostEffectConfig()
        };
    }

    /// <summary>
    /// folderPathValidator returns whether a path is allowed and the normalized form to store; it
    /// is applied to both Folders and ExcludedFolders. The two file validators are passed straight
    /// to Osd.Sanitize and PostEffects.Sanitize.
    /// </summary>
    public void Sanitize(
        Func<string, (bool Allowed, string Value)>? folderPathValidator = null,
        Func<string, bool>? watermarkFileValidator = null,
        Func<string, bool>? lutFileValidator = null)
    {
        // A null key or name becomes an empty string rather than staying null.
        ScreenKey = ScreenKey?.Trim() ?? string.Empty;
        FriendlyName = FriendlyName?.Trim() ?? string.Empty;

        // Each undefined enum value is reset to a fixed fallback, independent of the property's
        // initializer.
        if (!Enum.IsDefined(PlayOrder))
        {
            PlayOrder = PlayOrder.Shuffle;
        }

        if (!Enum.IsDefined(DisplayMode))
        {
            DisplayMode = GalleryDisplayMode.Standard2D;
        }

        if (!Enum.IsDefined(ScaleMode))
        {
            ScaleMode = ScaleMode.Cover;
        }

        if (!Enum.IsDefined(ContainBackground))
        {
            ContainBackground = ContainBackgroundMode.Black;
        }

        if (!Enum.IsDefined(OrientationMatch))
        {
            OrientationMatch = OrientationMatchMode.AutoMatch;
        }

        if (!Enum.IsDefined(TransitionType))
        {
            TransitionType = TransitionType.CrossFade;
        }

        if (!Enum.IsDefined(EasingType))
        {
            EasingType = EasingType.OutCubic;
        }

        SquareAspectTolerance = ClampFinite(
            SquareAspectTolerance,
            MinSquareAspectTolerance,
            MaxSquareAspectTolerance,
            DefaultSquareAspectTolerance);
        // Example: a stay of 0.5 s becomes 2, 90 s becomes 60, and NaN becomes 3.
        StayDurationSeconds = ClampFinite(StayDurationSeconds, MinStayDurationSeconds, MaxStayDurationSeconds, DefaultStayDurationSeconds);
        StayDurationMinSeconds = ClampFinite(StayDurationMinSeconds, MinStayDurationSeconds, MaxStayDurationSeconds, 8.0);
        StayDurationMaxSeconds = ClampFinite(StayDurationMaxSeconds, MinStayDurationSeconds, MaxStayDurationSeconds, 20.0);
        // The bounds are clamped individually, so they may cross; they are swapped instead of
        // reset. For example, min 30 and max 10 become min 10 and max 30.
        if (StayDurationMinSeconds > StayDurationMaxSeconds)
        {
            (StayDurationMinSeconds, StayDurationMaxSeconds) = (StayDurationMaxSeconds, StayDurationMinSeconds);
        }

        if (!Enum.IsDefined(KenBurnsMode))
        {
            KenBurnsMode = KenBurnsMotionMode.ZoomIn;
        }

        KenBurnsIntensity = ClampFinite(KenBurnsIntensity, MinKenBurnsIntensity, MaxKenBurnsIntensity, DefaultKenBurnsIntensity);
        // The duration is clamped before the legacy check below, so migration only ever carries a
        // value in the 0.30..10 s range.
        TransitionDurationSeconds = ClampFinite(
            TransitionDurationSeconds,
            MinTransitionDurationSeconds,
            MaxTransitionDurationSeconds,
            DefaultTransitionDurationSeconds);

        if (TransitionProfiles is null)
        {
            TransitionProfiles = new Dictionary<TransitionType, TransitionTuningProfile>();
        }

        // Migration for screens with no profiles. For example, a stored 3.5 s duration with
        // OutCubic easing seeds every concrete type with 3.5 s and OutCubic. A stored 1.2 s or 2.0
        // s duration seeds them with the 2 s default instead.
        if (TransitionProfiles.Count == 0)
        {
            var legacyDuration = HasLegacyTransitionDurationOverride(TransitionDurationSeconds)
                ? TransitionDurationSeconds
                : (double?)null;
            // Only a non-default easing counts as an override; OutCubic is passed as null and
            // CreateRecommended then supplies OutCubic again.
            var legacyEasing = EasingType != EasingType.OutCubic ? EasingType : (EasingType?)null;
            TransitionProfiles = CreateDefaultTransitionProfiles(legacyDuration, legacyEasing);
        }
        else
        {
            // Entries with a null value or an undefined key are removed, as are the four random
            // types, which never get profiles of their own.
            var invalidTransitionKeys = TransitionProfiles
                .Where(pair => pair.Value is null || !Enum.IsDefined(pair.Key) || pair.Key is
                    TransitionType.PushRandom or
                    TransitionType.OverRandom or
                    TransitionType.WipeRandom or
                    TransitionType.Random)
                .Select(pair => pair.Key)
                .ToArray();
            // The keys are collected into an array first, so the dictionary is not modified while
            // the query over it is still being enumerated.
            foreach (var key in invalidTransitionKeys)
            {
                TransitionProfiles.Remove(key);
            }

            foreach (var pair in TransitionProfiles)
            {
                pair.Value?.Sanitize();
            }

            // TryAdd fills only missing concrete types with recommended profiles and never
            // overwrites a profile that survived sanitizing.
            foreach (var type in GetConcreteTransitionTypes())
            {
                TransitionProfiles.TryAdd(
                    type,
                    TransitionTuningProfile.CreateRecommended(type));
            }
        }

        if (Folders is null)
        {
            Folders = [];
        }

        // Duplicates are detected case-insensitively on the normalized path. The first occurrence
        // wins, keeping its IncludeSubdirectories and IsEnabled flags.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cleanedFolders = new List<FolderSource>(Folders.Count);
        foreach (var f in Folders)
        {
            if (f is null || string.IsNullOrWhiteSpace(f.Path))
            {
                continue;
            }

            var trimmedPath = f.Path.Trim();

            if (folderPathValidator is not null)
            {
                // The validator may rewrite the path, and the rewritten value is what gets
                // deduplicated and stored.
                var (allowed, normalized) = folderPathValidator(trimmedPath);
                if (!allowed)
                {
                    continue;
                }

                trimmedPath = normalized;
            }

            if (seenPaths.Add(trimmedPath))
            {
                // A new FolderSource is stored instead of the input object, so the input list's
                // entries are never mutated.
                cleanedFolders.Add(new FolderSource
                {
                    Path = trimmedPath,
                    IncludeSubdirectories = f.IncludeSubdirectories,
                    IsEnabled = f.IsEnabled
                });
            }
        }

        Folders = cleanedFolders;

        // 排除目录:按屏幕独立,与 Folders 相同的校验方式,大小写不敏感去重
        if (ExcludedFolders is null)
        {
            ExcludedFolders = [];
        }

        var seenExcludedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cleanedExcluded = new List<string>(ExcludedFolders.Count);
        foreach (var raw in ExcludedFolders)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var trimmed = raw.Trim();
            if (folderPathValidator is not null)
            {
                var (allowed, normalized) = folderPathValidator(trimmed);
                if (!allowed)
                {
                    continue;
                }

                trimmed = normalized;
            }

            // Entries are kept in the order they first appear, using the normalized string.
            if (seenExcludedPaths.Add(trimmed))
            {
                cleanedExcluded.Add(trimmed);
            }
        }

        ExcludedFolders = cleanedExcluded;

        // 在线相册配置按屏幕独立保存,同一屏幕同一提供器仅保留一份配置。
        if (!Enum.IsDefined(SourceMode))
        {
            SourceMode = ScreenPhotoSourceMode.LocalOnly;
        }

        if (OnlineSources is null)
        {
            OnlineSources = [];
        }

        var seenProviders = new HashSet<OnlineGalleryProviderKind>();
        var cleanedOnlineSources = new List<OnlineGallerySourceConfig>(OnlineSources.Count);
        foreach (var sourceConfig in OnlineSources)
        {
            if (sourceConfig is null)
            {
                continue;
            }

            // Each source is sanitized as a clone, leaving the original list's objects untouched.
            var sanitized = sourceConfig.Clone();
            sanitized.Sanitize();
            // ProviderKind is read after Sanitize. Later sources with a kind already seen are
            // dropped, so the first one in list order is kept.
            if (seenProviders.Add(sanitized.ProviderKind))
            {
                cleanedOnlineSources.Add(sanitized);
            }
        }

        OnlineSources = cleanedOnlineSources;

        Osd ??= new OsdConfig();
        // A missing Osd is replaced before sanitizing, so Osd is never null afterwards.
        Osd.Sanitize(watermarkFileValidator);

        PostEffects ??= new PostEffectConfig();
        // PostEffects is sanitized in place, unlike online sources; see PostEffectConfig.Sanitize
        // for the LUT and preset rules.
        PostEffects.Sanitize(lutFileValidator);
    }

    /// <summary>
    /// True only when the duration differs by more than 0.005 from both 2.0 and 1.2. For example,
    /// 2.004 gives false, 1.2 gives false and 1.5 gives true.
    /// </summary>
    public static bool HasLegacyTransitionDurationOverride(double durationSeconds)
    {
        return Math.Abs(durationSeconds - DefaultTransitionDurationSeconds) > 0.005 &&
               Math.Abs(durationSeconds - PreviousDefaultTransitionDurationSeconds) > 0.005;
    }

    /// <summary>
    /// Builds one profile per concrete transition type, each with the same duration and easing;
    /// null arguments fall back to 2 s and OutCubic inside CreateRecommended.
    /// </summary>
    public static Dictionary<TransitionType, TransitionTuningProfile> CreateDefaultTransitionProfiles(
        double? legacyDurationSeconds = null,
        EasingType? legacyEasingType = null)
    {
        return GetConcreteTransitionTypes().ToDictionary(
            type => type,
            type => TransitionTuningProfile.CreateRecommended(type, legacyDurationSeconds, legacyEasingType));
    }

    /// <summary>
    /// Every TransitionType value except PushRandom, OverRandom, WipeRandom and Random; these are
    /// exactly the keys that TransitionProfiles holds after Sanitize.
    /// </summary>
    private static IEnumerable<TransitionType> GetConcreteTransitionTypes()
    {
        return Enum.GetValues<TransitionType>().Where(type => type is not
            TransitionType.PushRandom and not
            TransitionType.OverRandom and not
            TransitionType.WipeRandom and not
            TransitionType.Random);
    }

    /// <summary>
    /// NaN and both infinities return the fallback rather than a bound; finite values are clamped
    /// with Math.Clamp, which expects min ≤ max.
    /// </summary>
    public static double ClampFinite(double value, double min, double max, double fallback)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return fallback;
        }

        return Math.Clamp(value, min, max);
    }
}

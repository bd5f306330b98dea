/*
 * Part of the configuration window's view model that keeps localized text and license-gated
 * options in step with two events. A language change re-reads the labels of every option list,
 * style filter and preset, then raises notifications for text-bearing properties. A license change
 * updates preset lock states and clears the Pro teaser state once Pro is active, marshalling onto
 * the WPF dispatcher when needed, then raises notifications for license-dependent properties. The
 * builder methods create the fixed option lists, each entry a LocalizedEnumOption pairing an enum
 * value with a resource key, some with a lock lambda that reads license state each time it runs.
 * Helpers format localized strings without failing, compose the edition banner text and compute
 * each screen card's status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using SyveTor.App.Services;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Licensing;

namespace SyveTor.App.ViewModels;

public sealed partial class ConfigWindowViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Refreshes each option list in place rather than rebuilding it, so bound selections keep the
    /// same option instances. It then raises notifications for computed text properties so bindings
    /// re-query them in the new language. A new localized list or computed text property has to be
    /// added here, or it keeps the previous language until something else refreshes it.
    /// </summary>
    private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e)
    {
        foreach (var option in PlayOrderOptions)
        {
            option.Refresh(_localization);
        }

        foreach (var option in MusicPlayOrderOptions)
        {
            option.Refresh(_localization);
        }

        foreach (var option in MusicScreensaverBehaviorOptions)
        {
            option.Refresh(_localization);
        }

        OnPropertyChanged(nameof(WatermarkTierHint));

        foreach (var option in DisplayModeOptions)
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

        foreach (var option in OrientationMatchOptions)
        {
            option.Refresh(_localization);
        }

        foreach (var option in KenBurnsModeOptions)
        {
            option.Refresh(_localization);
        }

        foreach (var option in WatermarkPositionOptions)
        {
            option.Refresh(_localization);
        }

        foreach (var option in TransitionOptions)
        {
            option.Refresh(_localization);
        }

        foreach (var option in EasingOptions)
        {
            option.Refresh(_localization);
        }

        foreach (var option in LutPresetOptions)
        {
            option.Refresh(_localization);
        }

        foreach (var filter in StyleCategoryFilters)
        {
            filter.Refresh(_localization);
        }

        foreach (var preset in _allStylePresets)
        {
            preset.RefreshLocalization(_localization);
        }

        RefreshUpsellMessageLocalization();

        foreach (var option in ParticleModeOptions)
        {
            option.Refresh(_localization);
        }

        foreach (var option in ThemeOptions)
        {
            option.Refresh(_localization);
        }

        // The badge text is looked up once and shared by every screen, while the orientation label
        // is recomputed per screen because it depends on that screen's orientation.
        var primaryBadgeText = _localization.GetString("Loc.Config.Topology.PrimaryBadge");
        foreach (var screen in TopologyScreens)
        {
            screen.PrimaryBadgeText = primaryBadgeText;
            screen.OrientationLabel = GetOrientationLabel(screen.Screen.Orientation);
        }

        RefreshPlaybackStates();
        OnPropertyChanged(nameof(SelectedScreenHeader));
        OnPropertyChanged(nameof(SelectedScreenPreviewBadge));
        OnPropertyChanged(nameof(SelectedLanguage));
        OnPropertyChanged(nameof(ProVisualSettingsGuideText));
        OnPropertyChanged(nameof(SystemScreensaverStatusText));
        OnPropertyChanged(nameof(SystemScreensaverToggleButtonText));
        OnPropertyChanged(nameof(LicenseTierDisplayText));
        RaiseMusicStatusPropertiesChanged();
        // The provider list for the selected screen is rebuilt, not only re-notified, and its
        // notifications are raised right after so bindings read the rebuilt list.
        RebuildOnlineGalleryProvidersForSelectedScreen();
        RaiseOnlineGalleryPropertiesChanged();
        OnPropertyChanged(nameof(EditionBadgeText));
        OnPropertyChanged(nameof(EditionBannerTitle));
        OnPropertyChanged(nameof(EditionBannerDescription));
        OnPropertyChanged(nameof(VersionAndEditionCaption));
        OnPropertyChanged(nameof(TrialStatusBannerText));
        OnPropertyChanged(nameof(CommercialEntityTitle));
        OnPropertyChanged(nameof(HasAuthorizedEntity));
        OnPropertyChanged(nameof(AuthorizedEntityDisplayText));
        RaisePreviewStylePropertiesChanged();
    }

    /// <summary>
    /// Builds a card's status from two inputs: whether the screen is playing, and how many usable
    /// sources its saved config has. A playing screen shows the playing text whatever the count. A
    /// stopped screen with a count above zero shows the Ready format with the count filled in, so a
    /// count of 3 puts 3 into that text; a count of zero shows the no-folders text.
    /// </summary>
    private void UpdateScreenCardStatus(ScreenTopologyItemViewModel item)
    {
        // With no query delegate set, the screen is treated as stopped.
        var isPlaying = _isScreenPlayingQuery?.Invoke(item.ScreenKey) ?? false;
        // A screen key missing from the saved config counts as zero sources.
        int folderCount = _config.Screens.TryGetValue(item.ScreenKey, out var screenConfig)
            ? CountValidFolders(screenConfig)
            : 0;

        item.IsPlaying = isPlaying;
        item.ValidFolderCount = folderCount;
        item.StatusText = isPlaying
            ? _localization.GetString("Loc.Home.Status.Playing")
            : folderCount > 0
                ? FormatLocalized("Loc.Home.Status.Ready", folderCount)
                : _localization.GetString("Loc.Home.Status.NoFolders");
        // DisplayIndex is filled into the quick play or stop format, so the button names the
        // screen by its display number rather than its key.
        item.QuickPlayButtonText = isPlaying
            ? FormatLocalized("Loc.Home.QuickStopScreen", item.DisplayIndex)
            : FormatLocalized("Loc.Home.QuickPlayScreen", item.DisplayIndex);
        item.CardPlayButtonText = _localization.GetString(isPlaying ? "Loc.Home.Stop" : "Loc.Home.Play");
    }

    /// <summary>
    /// Counts usable sources for the card. OnlineSingle skips local folders, LocalOnly skips online
    /// sources, and any other mode counts both. For example, two enabled valid folders plus one
    /// enabled online source in a mixed mode gives 3.
    /// </summary>
    private static int CountValidFolders(ScreenConfig screenConfig)
    {
        var count = 0;
        if (screenConfig.SourceMode != ScreenPhotoSourceMode.OnlineSingle)
        {
            // The blank-path check runs before the validator, so the validator is only called with
            // non-blank paths; a folder must also be non-null and enabled to count.
            count += screenConfig.Folders.Count(folder
                => folder is not null
                   && folder.IsEnabled
                   && !string.IsNullOrWhiteSpace(folder.Path)
                   && PathSecurityValidator.ValidatePhotoFolderPath(folder.Path).IsValid);
        }

        if (screenConfig.SourceMode != ScreenPhotoSourceMode.LocalOnly)
        {
            var onlineSources = screenConfig.OnlineSources;
            // A null or empty online source list adds nothing; otherwise each enabled, non-null
            // source adds one.
            if (onlineSources is not null && onlineSources.Count > 0)
            {
                count += screenConfig.OnlineSources.Count(source => source is not null && source.IsEnabled);
            }
        }

        return count;
    }

    /// <summary>
    /// Looks up the format string and fills in the arguments. If a translation's placeholders don't
    /// fit the arguments, for example "{1}" with only one argument, string.Format throws
    /// FormatException and the raw translated text is returned instead of letting the exception
    /// reach the UI.
    /// </summary>
    private string FormatLocalized(string key, params object[] args)
    {
        var format = _localization.GetString(key);
        try
        {
            return string.Format(format, args);
        }
        catch (FormatException)
        {
            return format;
        }
    }

    /// <summary>
    /// The event may be raised off the UI thread. With no application dispatcher, or when already
    /// on the dispatcher thread, notifications are raised directly. Otherwise they are queued with
    /// BeginInvoke, which does not block the caller, and nothing is queued once the dispatcher has
    /// started or finished shutting down. The event argument is unused; the state is read back
    /// through the view model's own properties.
    /// </summary>
    private void OnLicenseChanged(object? sender, LicenseState e)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            RaiseLicensePropertiesChanged();
            return;
        }

        if (!dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
        {
            dispatcher.BeginInvoke(RaiseLicensePropertiesChanged);
        }
    }

    private void RaiseLicensePropertiesChanged()
    {
        // Read once, so every preset in this pass gets the same value.
        var isProLicensed = IsProLicensed;
        foreach (var preset in _allStylePresets)
        {
            preset.RefreshLockState(isProLicensed);
        }

        // O upgrade ativou: foi aqui que o Pro entrou — o teaser some e o
        // recipe em uso vai ao ar.
        if (isProLicensed)
        {
            // Dropping the teaser card ends the preview teaser; the teaser-related properties are
            // re-raised at the end through RaisePreviewStylePropertiesChanged.
            _teaserStyleCard = null;

            if (HasProStyleUpsellMessage)
            {
                // The remembered style id and the message are reset together, so no upsell for the
                // old style remains once Pro is active.
                _lastUpsellStyleId = null;
                ProStyleUpsellMessage = string.Empty;
            }
        }

        // These two lists are the ones built with license-based lock lambdas (transitions read
        // IsProLicensed, RepeatOne reads IsFreeMusicTier), so they are refreshed here as well as
        // on a language change.
        foreach (var option in TransitionOptions)
        {
            option.Refresh(_localization);
        }

        foreach (var option in MusicPlayOrderOptions)
        {
            option.Refresh(_localization);
        }

        // Each property derived from license state is listed here. A new license-dependent
        // property must be added, or bound controls keep showing values from the previous tier.
        OnPropertyChanged(nameof(CurrentLicenseState));
        OnPropertyChanged(nameof(IsProLicensed));
        OnPropertyChanged(nameof(IsPaidProLicensed));
        OnPropertyChanged(nameof(IsCommercialLicensed));
        OnPropertyChanged(nameof(IsPaidPersonalProLicensed));
        OnPropertyChanged(nameof(HasUnrestrictedCommercialWatermark));
        OnPropertyChanged(nameof(WatermarkTierHint));
        OnPropertyChanged(nameof(EffectiveWatermarkImagePath));
        OnPropertyChanged(nameof(ShowCommercialInquiryAction));
        OnPropertyChanged(nameof(IsProTrialActive));
        OnPropertyChanged(nameof(IsProTrialExpiringSoon));
        OnPropertyChanged(nameof(IsProTrialEnded));
        OnPropertyChanged(nameof(CanStartProTrial));
        OnPropertyChanged(nameof(ShowUpgradeOrTrialCard));
        OnPropertyChanged(nameof(HasTrialStatusBanner));
        OnPropertyChanged(nameof(IsFreeEdition));
        OnPropertyChanged(nameof(CanUseProKenBurnsMotion));
        OnPropertyChanged(nameof(CanUseProSpatialGallery));
        OnPropertyChanged(nameof(CanUseProBlurredContainBackground));
        OnPropertyChanged(nameof(CanUseProVignette));
        OnPropertyChanged(nameof(CanUseProFilmGrain));
        OnPropertyChanged(nameof(CanUseProAmbientParticles));
        OnPropertyChanged(nameof(ShowProVisualSettingsGuide));
        OnPropertyChanged(nameof(ShowProOptionsAction));
        OnPropertyChanged(nameof(ProVisualSettingsGuideText));
        OnPropertyChanged(nameof(SelectedDisplayMode));
        OnPropertyChanged(nameof(SelectedContainBackground));
        OnPropertyChanged(nameof(EnableKenBurnsMotion));
        OnPropertyChanged(nameof(VignetteStrengthPercent));
        OnPropertyChanged(nameof(FilmGrainStrengthPercent));
        OnPropertyChanged(nameof(SelectedParticleMode));
        OnPropertyChanged(nameof(IsParticleActive));
        OnPropertyChanged(nameof(CanRemoveOfflineLicense));
        OnPropertyChanged(nameof(LicenseTierDisplayText));
        RaiseMusicStatusPropertiesChanged();
        RebuildOnlineGalleryProvidersForSelectedScreen();
        RaiseOnlineGalleryPropertiesChanged();
        OnPropertyChanged(nameof(EditionBadgeText));
        OnPropertyChanged(nameof(EditionBannerTitle));
        OnPropertyChanged(nameof(EditionBannerDescription));
        OnPropertyChanged(nameof(VersionAndEditionCaption));
        OnPropertyChanged(nameof(TrialStatusBannerText));
        OnPropertyChanged(nameof(CommercialEntityTitle));
        OnPropertyChanged(nameof(HasAuthorizedEntity));
        OnPropertyChanged(nameof(AuthorizedEntityDisplayText));
        RaisePreviewStylePropertiesChanged();
    }

    /// <summary>
    /// Called after both language and license changes, because the teaser overlay and the effective
    /// preview values depend on teaser state as well as on localized text.
    /// </summary>
    private void RaisePreviewStylePropertiesChanged()
    {
        OnPropertyChanged(nameof(IsTeaserStyleActive));
        OnPropertyChanged(nameof(TeaserStylePresetId));
        OnPropertyChanged(nameof(EffectivePreviewStyleRecipe));
        OnPropertyChanged(nameof(EffectivePreviewLutIntensity));
        OnPropertyChanged(nameof(EffectivePreviewVignetteStrength));
        OnPropertyChanged(nameof(EffectivePreviewFilmGrainStrength));
        OnPropertyChanged(nameof(IsTeaserTransitionActive));
        OnPropertyChanged(nameof(TransitionTeaserMessage));
        OnPropertyChanged(nameof(IsPreviewTeaserOverlayVisible));
        OnPropertyChanged(nameof(PreviewTeaserOverlayText));
    }

    /// <summary>
    /// Looks up the transition's option and returns its localized name. A type with no entry in
    /// TransitionOptions falls back to the enum identifier, untranslated.
    /// </summary>
    private string ResolveTransitionBaseDisplayName(TransitionType transitionType)
    {
        var option = TransitionOptions.FirstOrDefault(o => o.Value == transitionType);
        if (option is null)
        {
            return transitionType.ToString();
        }

        return _localization.GetString(option.ResourceKey);
    }

    /// <summary>
    /// Prefers the informational version with any build metadata after '+' removed, so
    /// "1.4.2+abc123" gives "1.4.2". If that is missing or blank, it uses the assembly version as
    /// major.minor.build. If neither exists, a fixed default string is returned.
    /// </summary>
    private static string ResolveAssemblyVersion(Assembly assembly)
    {
        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            var metadataIndex = informationalVersion.IndexOf('+');
            // The test is greater than zero, not at least zero, so a '+' in the first position
            // leaves the whole string in place instead of producing an empty result.
            var normalizedInformationalVersion = metadataIndex > 0
                ? informationalVersion[..metadataIndex]
                : informationalVersion;
            if (!string.IsNullOrWhiteSpace(normalizedInformationalVersion))
            {
                return normalizedInformationalVersion.Trim();
            }
        }

        var assemblyVersion = assembly.GetName().Version;
        if (assemblyVersion is not null)
        {
            // System.Version reports an unset build as -1, so Math.Max turns a version of 2.3 into
            // "2.3.0" rather than "2.3.-1".
            return $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{Math.Max(0, assemblyVersion.Build)}";
        }

        return "0.1.0";
    }

    /// <summary>
    /// Chooses the text by state in priority order. An active trial comes first. A non-Pro state
    /// shows the trial banner text if the trial ended and the free description otherwise. A Pro
    /// state joins its parts with " · ": a commercial or Pro description, the organization, the
    /// holder, a seat count and the expiry. For example, holder "ACME" with organization "acme"
    /// shows only the organization part, because the comparison ignores case.
    /// </summary>
    private string BuildEditionBannerDescription()
    {
        var state = _licenseManager.CurrentState;

        if (state.IsTrialActive)
        {
            var trialParts = new List<string>
            {
                _localization.GetString("Loc.Config.Help.EditionProTrialDescription")
            };
            if (state.ExpiresAtUtc is { } trialExpiresAt)
            {
                // The trial expiry is converted to local time and shown with the full date/time
                // "f" pattern in the UI culture; without an expiry only the description is shown.
                trialParts.Add(FormatLocalized(
                    "Loc.Config.Help.TrialExpiresFormat",
                    trialExpiresAt.ToLocalTime().ToString("f", _localization.CurrentCulture)));
            }

            return string.Join(" · ", trialParts);
        }

        if (!state.IsPro)
        {
            if (state.IsTrialEnded)
            {
                return TrialStatusBannerText;
            }

            return _localization.GetString("Loc.Config.Help.EditionFreeDescription");
        }

        var parts = new List<string>
        {
            _localization.GetString(state.IsPaidCommercial
                ? "Loc.Config.Help.EditionCommercialDescription"
                : "Loc.Config.Help.EditionProDescription")
        };

        if (!string.IsNullOrWhiteSpace(state.Organization))
        {
            parts.Add(FormatLocalized("Loc.Config.Help.CommercialEntityFormat", state.Organization));
        }

        if (!string.IsNullOrWhiteSpace(state.Holder)
            && !string.Equals(state.Holder, state.Organization, StringComparison.OrdinalIgnoreCase))
        {
            parts.Add(FormatLocalized("Loc.Config.Help.LicenseeFormat", state.Holder));
        }

        // A null or non-positive seat count is left out entirely.
        if (state.MaxDevices is { } maxDevices && maxDevices > 0)
        {
            parts.Add(FormatLocalized("Loc.Config.Help.CommercialSeatsFormat", maxDevices));
        }

        if (state.ExpiresAtUtc is { } expiresAt)
        {
            // Paid licenses show their expiry with the shorter general "g" pattern, unlike the
            // trial's "f" pattern.
            parts.Add(FormatLocalized(
                "Loc.Config.Help.ExpiresFormat",
                expiresAt.ToLocalTime().ToString("g", _localization.CurrentCulture)));
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Any orientation other than Landscape gets the Portrait label.
    /// </summary>
    private string GetOrientationLabel(DisplayOrientation orientation)
    {
        return _localization.GetString(orientation == DisplayOrientation.Landscape
            ? "Loc.Config.Topology.Landscape"
            : "Loc.Config.Topology.Portrait");
    }

    /// <summary>
    /// Options without a lock lambda have no license gating at this level; the array order is the
    /// order the entries are enumerated in.
    /// </summary>
    private IReadOnlyList<LocalizedEnumOption<PlayOrder>> BuildPlayOrderOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<PlayOrder>(PlayOrder.Shuffle, "Loc.Config.Playback.Order.Shuffle", _localization),
            new LocalizedEnumOption<PlayOrder>(PlayOrder.Sequential, "Loc.Config.Playback.Order.Sequential", _localization),
            new LocalizedEnumOption<PlayOrder>(PlayOrder.Reverse, "Loc.Config.Playback.Order.Reverse", _localization)
        };
    }

    /// <summary>
    /// The lambda reads IsFreeMusicTier each time it is evaluated rather than once at build time,
    /// which is why a license change refreshes this list; only RepeatOne carries such a check.
    /// </summary>
    private IReadOnlyList<LocalizedEnumOption<MusicPlayOrder>> BuildMusicPlayOrderOptions()
    {
        // "Repetir uma" é exclusivo do Pro: fica visível, mas sinalizado (cadeado)
        // e desabilitado para quem está no FREE — igual às transições Pro.
        return new[]
        {
            new LocalizedEnumOption<MusicPlayOrder>(MusicPlayOrder.Shuffle, "Loc.Config.Music.Order.Shuffle", _localization),
            new LocalizedEnumOption<MusicPlayOrder>(MusicPlayOrder.Sequential, "Loc.Config.Music.Order.Sequential", _localization),
            new LocalizedEnumOption<MusicPlayOrder>(
                MusicPlayOrder.RepeatOne,
                "Loc.Config.Music.Order.RepeatOne",
                _localization,
                () => IsFreeMusicTier)
        };
    }

    private IReadOnlyList<LocalizedEnumOption<MusicScreensaverBehavior>> BuildMusicScreensaverBehaviorOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<MusicScreensaverBehavior>(MusicScreensaverBehavior.Mute, "Loc.Config.Music.Screensaver.Mute", _localization),
            new LocalizedEnumOption<MusicScreensaverBehavior>(MusicScreensaverBehavior.Pause, "Loc.Config.Music.Screensaver.Pause", _localization),
            new LocalizedEnumOption<MusicScreensaverBehavior>(MusicScreensaverBehavior.Continue, "Loc.Config.Music.Screensaver.Continue", _localization)
        };
    }

    private IReadOnlyList<LocalizedEnumOption<GalleryDisplayMode>> BuildDisplayModeOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<GalleryDisplayMode>(GalleryDisplayMode.Standard2D, "Loc.Config.Playback.DisplayMode.Standard2D", _localization),
            new LocalizedEnumOption<GalleryDisplayMode>(GalleryDisplayMode.CoverFlow3D, "Loc.Config.Playback.DisplayMode.CoverFlow3D", _localization),
            new LocalizedEnumOption<GalleryDisplayMode>(GalleryDisplayMode.PhotoWall3D, "Loc.Config.Playback.DisplayMode.PhotoWall3D", _localization)
        };
    }

    private IReadOnlyList<LocalizedEnumOption<ScaleMode>> BuildScaleModeOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<ScaleMode>(ScaleMode.Cover, "Loc.Config.Playback.ScaleMode.Cover", _localization),
            new LocalizedEnumOption<ScaleMode>(ScaleMode.Contain, "Loc.Config.Playback.ScaleMode.Contain", _localization)
        };
    }

    private IReadOnlyList<LocalizedEnumOption<ContainBackgroundMode>> BuildContainBackgroundOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<ContainBackgroundMode>(ContainBackgroundMode.Black, "Loc.Config.Playback.ContainBg.Black", _localization),
            new LocalizedEnumOption<ContainBackgroundMode>(ContainBackgroundMode.BlurredGlass, "Loc.Config.Playback.ContainBg.BlurredGlass", _localization)
        };
    }

    private IReadOnlyList<LocalizedEnumOption<OrientationMatchMode>> BuildOrientationMatchOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<OrientationMatchMode>(OrientationMatchMode.AutoMatch, "Loc.Config.Playback.OrientationMatch.AutoMatch", _localization),
            new LocalizedEnumOption<OrientationMatchMode>(OrientationMatchMode.Any, "Loc.Config.Playback.OrientationMatch.Any", _localization)
        };
    }

    private IReadOnlyList<LocalizedEnumOption<KenBurnsMotionMode>> BuildKenBurnsModeOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<KenBurnsMotionMode>(KenBurnsMotionMode.ZoomIn, "Loc.Config.Playback.KenBurnsMode.ZoomIn", _localization),
            new LocalizedEnumOption<KenBurnsMotionMode>(KenBurnsMotionMode.ZoomOut, "Loc.Config.Playback.KenBurnsMode.ZoomOut", _localization),
            new LocalizedEnumOption<KenBurnsMotionMode>(KenBurnsMotionMode.Random, "Loc.Config.Playback.KenBurnsMode.Random", _localization)
        };
    }

    /// <summary>
    /// The nine positions run row by row, top to bottom and left to right within each row, covering
    /// a 3×3 grid.
    /// </summary>
    private IReadOnlyList<LocalizedEnumOption<WatermarkPosition>> BuildWatermarkPositionOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<WatermarkPosition>(WatermarkPosition.TopLeft, "Loc.Config.Osd.WatermarkPosition.TopLeft", _localization),
            new LocalizedEnumOption<WatermarkPosition>(WatermarkPosition.TopCenter, "Loc.Config.Osd.WatermarkPosition.TopCenter", _localization),
            new LocalizedEnumOption<WatermarkPosition>(WatermarkPosition.TopRight, "Loc.Config.Osd.WatermarkPosition.TopRight", _localization),
            new LocalizedEnumOption<WatermarkPosition>(WatermarkPosition.MiddleLeft, "Loc.Config.Osd.WatermarkPosition.MiddleLeft", _localization),
            new LocalizedEnumOption<WatermarkPosition>(WatermarkPosition.Center, "Loc.Config.Osd.WatermarkPosition.Center", _localization),
            new LocalizedEnumOption<WatermarkPosition>(WatermarkPosition.MiddleRight, "Loc.Config.Osd.WatermarkPosition.MiddleRight", _localization),
            new LocalizedEnumOption<WatermarkPosition>(WatermarkPosition.BottomLeft, "Loc.Config.Osd.WatermarkPosition.BottomLeft", _localization),
            new LocalizedEnumOption<WatermarkPosition>(WatermarkPosition.BottomCenter, "Loc.Config.Osd.WatermarkPosition.BottomCenter", _localization),
            new LocalizedEnumOption<WatermarkPosition>(WatermarkPosition.BottomRight, "Loc.Config.Osd.WatermarkPosition.BottomRight", _localization)
        };
    }

    /// <summary>
    /// An entry is locked only when the license is not Pro and the license manager has not unlocked
    /// that particular type, so single transitions can be unlocked without Pro. Both checks run
    /// each time the lambda is evaluated.
    /// </summary>
    private IReadOnlyList<LocalizedEnumOption<TransitionType>> BuildTransitionOptions()
    {
        // The local function takes the type as a parameter, so each lambda captures its own value
        // and tests only that transition.
        LocalizedEnumOption<TransitionType> CreateOption(TransitionType type, string key)
        {
            return new LocalizedEnumOption<TransitionType>(
                type,
                key,
                _localization,
                () => !IsProLicensed && !_licenseManager.IsTransitionUnlocked(type));
        }

        return new[]
        {
            // Modern
            CreateOption(TransitionType.CrossFade, "Loc.Transition.CrossFade"),
            CreateOption(TransitionType.PushUp, "Loc.Transition.PushUp"),
            CreateOption(TransitionType.PushDown, "Loc.Transition.PushDown"),
            CreateOption(TransitionType.PushLeft, "Loc.Transition.PushLeft"),
            CreateOption(TransitionType.PushRight, "Loc.Transition.PushRight"),
            CreateOption(TransitionType.PushRandom, "Loc.Transition.PushRandom"),
            CreateOption(TransitionType.OverUp, "Loc.Transition.OverUp"),
            CreateOption(TransitionType.OverDown, "Loc.Transition.OverDown"),
            CreateOption(TransitionType.OverLeft, "Loc.Transition.OverLeft"),
            CreateOption(TransitionType.OverRight, "Loc.Transition.OverRight"),
            CreateOption(TransitionType.OverRandom, "Loc.Transition.OverRandom"),
            CreateOption(TransitionType.ZoomIn, "Loc.Transition.ZoomIn"),
            CreateOption(TransitionType.ZoomOut, "Loc.Transition.ZoomOut"),
            CreateOption(TransitionType.WipeUp, "Loc.Transition.WipeUp"),
            CreateOption(TransitionType.WipeDown, "Loc.Transition.WipeDown"),
            CreateOption(TransitionType.WipeLeft, "Loc.Transition.WipeLeft"),
            CreateOption(TransitionType.WipeRight, "Loc.Transition.WipeRight"),
            CreateOption(TransitionType.WipeRandom, "Loc.Transition.WipeRandom"),
            CreateOption(TransitionType.FilmBurn, "Loc.Transition.FilmBurn"),
            CreateOption(TransitionType.LightLeak, "Loc.Transition.LightLeak"),
            CreateOption(TransitionType.CameraShutter, "Loc.Transition.CameraShutter"),
            CreateOption(TransitionType.WhipPan, "Loc.Transition.WhipPan"),
            CreateOption(TransitionType.OpticalZoom, "Loc.Transition.OpticalZoom"),
            CreateOption(TransitionType.Ripple, "Loc.Transition.Ripple"),
            CreateOption(TransitionType.PixelDissolve, "Loc.Transition.PixelDissolve"),
            CreateOption(TransitionType.GlassRefraction, "Loc.Transition.GlassRefraction"),
            CreateOption(TransitionType.Glitch, "Loc.Transition.Glitch"),
            // 3D
            CreateOption(TransitionType.Flip3D, "Loc.Transition.Flip3D"),
            CreateOption(TransitionType.Cube3D, "Loc.Transition.Cube3D"),
            // Random
            CreateOption(TransitionType.Random, "Loc.Transition.Random")
        };
    }
}

/*
 * Exposes the selected screen's colour style, static effects, particles, orientation matching,
 * stay duration and transition tuning as bindable view-model properties over
 * `_selectedScreenConfig`. Most setters follow one pattern. They return early when no screen is
 * selected or the input is non-finite or an undefined enum value. Otherwise they convert slider
 * percentages into stored fractions, clamp them, and skip writes too small to matter. They then
 * store the value, raise change notifications for the property and every property derived from it,
 * and finish with `NotifyScreenConfigModified(ScreenConfigChangeKind.Playback)`. Pro-gated
 * properties read as zero or None when their `CanUsePro…` flag is false, and ignore writes in that
 * state. Teaser and preview properties combine `IsProLicensed`, `_teaserStyleCard` and
 * `_licenseManager` to decide what the preview shows. Transition tuning reads and writes the
 * profile for the selected transition type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SyveTor.App.Services;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using SyveTor.App.Rendering;
using SyveTor.Core.Styles;

namespace SyveTor.App.ViewModels;

public sealed partial class ConfigWindowViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Reads as None when no screen is selected. The setter also rejects values outside the enum,
    /// such as an arbitrary integer cast to `ColorLutPreset`, so only named presets ever reach the
    /// config.
    /// </summary>
    public ColorLutPreset SelectedLutPreset
    {
        get => _selectedScreenConfig?.PostEffects.LutPreset ?? ColorLutPreset.None;
        set
        {
            if (_selectedScreenConfig is null
                || _selectedScreenConfig.PostEffects.LutPreset == value
                || !Enum.IsDefined(value))
            {
                return;
            }

            _selectedScreenConfig.PostEffects.LutPreset = value;
            // None and CustomCube clear the style id because neither maps to a style card. Every
            // other preset takes its id from `ResolveLegacyPresetId`; when that returns null, the
            // previously stored `StylePresetId` is kept rather than cleared.
            _selectedScreenConfig.PostEffects.StylePresetId = value is ColorLutPreset.None or ColorLutPreset.CustomCube
                ? null
                : BuiltInStyleCatalog.ResolveLegacyPresetId(value) ?? _selectedScreenConfig.PostEffects.StylePresetId;
            // The validation message is cleared on any switch away from CustomCube. Switching to
            // CustomCube leaves it in place, and reselecting the same preset never gets here
            // because of the equality check above.
            if (value != ColorLutPreset.CustomCube)
            {
                LutValidationMessage = string.Empty;
            }

            // Card state is synced before any notification is raised, so handlers reacting to the
            // events below read the already-synced state.
            SyncSelectedStyleCardState();
            OnPropertyChanged();
            // These three properties are computed from the preset rather than stored, so they must
            // be raised by hand or their bindings would keep showing the old preset.
            OnPropertyChanged(nameof(SelectedStylePresetId));
            OnPropertyChanged(nameof(IsLutActive));
            OnPropertyChanged(nameof(IsCustomCubeLutSelected));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    /// <summary>
    /// Has no backing field; every read asks `ResolveActiveStyleCardId`. Its change event comes
    /// from the `SelectedLutPreset` setter.
    /// </summary>
    public string? SelectedStylePresetId => ResolveActiveStyleCardId();

    public bool ApplyStyleRecommendedEffects
    {
        // With no screen selected the toggle reads as on.
        get => _selectedScreenConfig?.PostEffects.ApplyStyleRecommendedEffects ?? true;
        set
        {
            if (_selectedScreenConfig is null
                || _selectedScreenConfig.PostEffects.ApplyStyleRecommendedEffects == value)
            {
                return;
            }

            _selectedScreenConfig.PostEffects.ApplyStyleRecommendedEffects = value;
            OnPropertyChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    /// <summary>
    /// Convenience read-only projection of <see cref="SelectedLutPreset"/>: <c>true</c> when
    /// any preset other than <see cref="ColorLutPreset.None"/> is selected.
    /// </summary>
    public bool IsLutActive => SelectedLutPreset != ColorLutPreset.None;
    /// <summary>
    /// Drives the custom `.cube` file controls; like `IsLutActive`, it is refreshed by the
    /// `SelectedLutPreset` setter.
    /// </summary>
    public bool IsCustomCubeLutSelected => SelectedLutPreset == ColorLutPreset.CustomCube;

    /// <summary>
    /// Absolute path to the user-selected <c>.cube</c> file, or empty when none has
    /// been chosen.
    /// </summary>
    public string CustomLutPath => _selectedScreenConfig?.PostEffects.CustomLutPath ?? string.Empty;

    /// <summary>
    /// Convenience read-only mirror of <see cref="CustomLutPath"/>: <c>true</c> when the
    /// user has already picked a file.
    /// </summary>
    public bool HasCustomLutPath => !string.IsNullOrWhiteSpace(CustomLutPath);

    /// <summary>
    /// Output strength of whichever LUT is active, expressed as the 0..100 integer the
    /// intensity slider binds to. Backed by <see cref="PostEffectConfig.LutIntensity"/>
    /// (clamped 0..1); the getter rounds to whole percent so the label doesn't shimmer
    /// when the config holds a value like <c>0.099999994f</c>, while the setter accepts
    /// any double and clamps into the supported range.
    /// </summary>
    public double LutIntensityPercent
    {
        // Worked example: a stored 0.099999994f gives 9.9999994, which rounds to 10. Without a
        // screen, `DefaultLutIntensity` is shown instead.
        get => Math.Round((_selectedScreenConfig?.PostEffects.LutIntensity ?? PostEffectConfig.DefaultLutIntensity) * 100d);
        set
        {
            if (_selectedScreenConfig is null || !double.IsFinite(value))
            {
                return;
            }

            // The percent becomes a 0..1 fraction. For example, 37.2 becomes 0.372, 150 clamps to
            // 1 and -5 clamps to 0.
            var clamped = (float)Math.Clamp(value / 100, 0, 1);
            // Changes under half a percent are dropped. For example, a stored 0.372 displays as
            // 37; the slider writing back 37 gives 0.37, a difference of 0.002, so the config is
            // not rewritten or marked modified.
            if (Math.Abs(_selectedScreenConfig.PostEffects.LutIntensity - clamped) < 0.005f)
            {
                return;
            }

            _selectedScreenConfig.PostEffects.LutIntensity = clamped;
            OnPropertyChanged();
            // The preview intensity reads `LutIntensity` directly, so it must be refreshed along
            // with the slider value.
            OnPropertyChanged(nameof(EffectivePreviewLutIntensity));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    /// <summary>Vignette strength expressed as a 0–100 percent for the static-effects slider.</summary>
    public double VignetteStrengthPercent
    {
        // Without the Pro vignette this reads 0 whatever is stored. The stored strength itself is
        // left untouched and reappears when the flag becomes true.
        get => CanUseProVignette
            ? Math.Round((_selectedScreenConfig?.PostEffects.VignetteStrength ?? 0f) * 100d)
            : 0;
        set
        {
            // Writes are ignored entirely while the Pro vignette is unavailable, so a locked
            // slider cannot alter the stored value.
            if (_selectedScreenConfig is null || !CanUseProVignette || !double.IsFinite(value))
            {
                return;
            }

            var clamped = (float)Math.Clamp(value / 100, 0, 1);
            if (Math.Abs(_selectedScreenConfig.PostEffects.VignetteStrength - clamped) < 0.005f)
            {
                return;
            }

            _selectedScreenConfig.PostEffects.VignetteStrength = clamped;
            OnPropertyChanged();
            // Refreshes the preview mirror, which also reads `VignetteStrength`.
            OnPropertyChanged(nameof(EffectivePreviewVignetteStrength));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    /// <summary>Subtle film-grain amount expressed as a 0–100 percent for the slider.</summary>
    public double FilmGrainStrengthPercent
    {
        // Same gating and rounding as the vignette: 0 while the Pro film grain is unavailable.
        get => CanUseProFilmGrain
            ? Math.Round((_selectedScreenConfig?.PostEffects.FilmGrainStrength ?? 0f) * 100d)
            : 0;
        set
        {
            if (_selectedScreenConfig is null || !CanUseProFilmGrain || !double.IsFinite(value))
            {
                return;
            }

            // Same half-percent tolerance as the other percent sliders, so echoes of the rounded
            // display value are not written back.
            var clamped = (float)Math.Clamp(value / 100, 0, 1);
            if (Math.Abs(_selectedScreenConfig.PostEffects.FilmGrainStrength - clamped) < 0.005f)
            {
                return;
            }

            _selectedScreenConfig.PostEffects.FilmGrainStrength = clamped;
            OnPropertyChanged();
            OnPropertyChanged(nameof(EffectivePreviewFilmGrainStrength));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    /// <summary>
    /// Reads None whenever ambient particles are not available, even if a mode is stored. The
    /// particle count and maximum derive from this value.
    /// </summary>
    public ParticleEffectMode SelectedParticleMode
    {
        get => CanUseProAmbientParticles
            ? _selectedScreenConfig?.PostEffects.ParticleMode ?? ParticleEffectMode.None
            : ParticleEffectMode.None;
        set
        {
            if (_selectedScreenConfig is null
                || !CanUseProAmbientParticles
                || _selectedScreenConfig.PostEffects.ParticleMode == value
                || !Enum.IsDefined(value))
            {
                return;
            }

            _selectedScreenConfig.PostEffects.ParticleMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsParticleActive));
            // The count and its maximum both depend on the mode, so changing the mode can change
            // both slider bounds and the displayed value.
            OnPropertyChanged(nameof(ParticleCount));
            OnPropertyChanged(nameof(ParticleCountMaximum));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    public bool IsParticleActive => SelectedParticleMode != ParticleEffectMode.None;

    public double ParticleSizePercent
    {
        // Displayed as a whole percent of the size scale, defaulting to `DefaultParticleSizeScale`
        // when no screen is selected.
        get => Math.Round((_selectedScreenConfig?.PostEffects.ParticleSizeScale ?? PostEffectConfig.DefaultParticleSizeScale) * 100d);
        set
        {
            if (_selectedScreenConfig is null || !double.IsFinite(value))
            {
                return;
            }

            // The fraction is clamped to the size-scale range in `PostEffectConfig`, not to 0..1
            // like the strength sliders.
            var clamped = (float)Math.Clamp(value / 100, PostEffectConfig.MinParticleSizeScale, PostEffectConfig.MaxParticleSizeScale);
            if (Math.Abs(_selectedScreenConfig.PostEffects.ParticleSizeScale - clamped) < 0.005f)
            {
                return;
            }

            _selectedScreenConfig.PostEffects.ParticleSizeScale = clamped;
            OnPropertyChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    /// <summary>
    /// The slider shows the effective count from `ComputeParticleCount`, which combines mode,
    /// density and the stored count, rather than the raw stored `ParticleCount`.
    /// </summary>
    public double ParticleCount
    {
        get
        {
            var postEffects = _selectedScreenConfig?.PostEffects;
            if (postEffects is null)
            {
                return PostEffectConfig.MinParticleCount;
            }

            var effectiveCount = SyveTor.App.Rendering.Particles.AmbientParticleRenderer.ComputeParticleCount(
                SelectedParticleMode,
                postEffects.ParticleDensity,
                postEffects.ParticleCount);
            // Never shows less than `MinParticleCount`. A zero or negative computed count, or a
            // missing screen, falls back to it.
            return effectiveCount > 0 ? effectiveCount : PostEffectConfig.MinParticleCount;
        }
        set
        {
            var postEffects = _selectedScreenConfig?.PostEffects;
            if (postEffects is null || !double.IsFinite(value))
            {
                return;
            }

            // The upper bound depends on the current mode; a non-positive maximum means the count
            // cannot be set for that mode, so the write is dropped.
            var maximum = SyveTor.App.Rendering.Particles.AmbientParticleRenderer.GetMaxParticleCountForMode(SelectedParticleMode);
            if (maximum <= 0)
            {
                return;
            }

            // Rounded to a whole count and clamped. For example, 12.6 becomes 13, and a value
            // above the mode's maximum becomes that maximum.
            var clamped = (int)Math.Clamp(
                Math.Round(value),
                PostEffectConfig.MinParticleCount,
                maximum);
            // The comparison is against the effective count the getter displays, so a slider
            // echoing the shown value does not overwrite the stored count.
            var effectiveCount = SyveTor.App.Rendering.Particles.AmbientParticleRenderer.ComputeParticleCount(
                SelectedParticleMode,
                postEffects.ParticleDensity,
                postEffects.ParticleCount);
            if (effectiveCount == clamped)
            {
                return;
            }

            postEffects.ParticleCount = clamped;
            OnPropertyChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    /// <summary>
    /// Kept at or above `MinParticleCount` so the slider's maximum never falls below its minimum,
    /// even when the mode reports zero.
    /// </summary>
    public double ParticleCountMaximum =>
        Math.Max(
            PostEffectConfig.MinParticleCount,
            SyveTor.App.Rendering.Particles.AmbientParticleRenderer.GetMaxParticleCountForMode(SelectedParticleMode));

    public double ParticleOpacityPercent
    {
        // Defaults to `DefaultParticleOpacity` as a whole percent when no screen is selected.
        get => Math.Round((_selectedScreenConfig?.PostEffects.ParticleOpacity ?? PostEffectConfig.DefaultParticleOpacity) * 100d);
        set
        {
            if (_selectedScreenConfig is null || !double.IsFinite(value))
            {
                return;
            }

            // The fraction is clamped to the opacity range defined in `PostEffectConfig`.
            var clamped = (float)Math.Clamp(
                value / 100,
                PostEffectConfig.MinParticleOpacity,
                PostEffectConfig.MaxParticleOpacity);
            if (Math.Abs(_selectedScreenConfig.PostEffects.ParticleOpacity - clamped) < 0.005f)
            {
                return;
            }

            _selectedScreenConfig.PostEffects.ParticleOpacity = clamped;
            OnPropertyChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    public OrientationMatchMode SelectedOrientationMatch
    {
        // Without a screen this reads AutoMatch, which also makes `IsAutoMatchOrientation` true.
        get => _selectedScreenConfig?.OrientationMatch ?? OrientationMatchMode.AutoMatch;
        set
        {
            if (_selectedScreenConfig is null || _selectedScreenConfig.OrientationMatch == value || !Enum.IsDefined(value))
            {
                return;
            }

            _selectedScreenConfig.OrientationMatch = value;
            OnPropertyChanged();
            // `IsAutoMatchOrientation` is derived from this value and would otherwise keep its old
            // state.
            OnPropertyChanged(nameof(IsAutoMatchOrientation));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    public bool IsAutoMatchOrientation => SelectedOrientationMatch == OrientationMatchMode.AutoMatch;

    public double SquareAspectTolerancePercent
    {
        // Shown to one decimal of a percent. For example, a stored 0.0537 gives 5.37, which
        // displays as 5.4.
        get => Math.Round((_selectedScreenConfig?.SquareAspectTolerance ?? ScreenConfig.DefaultSquareAspectTolerance) * 100, 1);
        set
        {
            if (_selectedScreenConfig is null || !double.IsFinite(value))
            {
                return;
            }

            // Unlike the float effect sliders, this stays a double. It is clamped to the tolerance
            // range in `ScreenConfig` without further rounding.
            var clamped = Math.Clamp(value / 100, ScreenConfig.MinSquareAspectTolerance, ScreenConfig.MaxSquareAspectTolerance);
            // The 0.0001 tolerance equals 0.01 percent, so a round-tripped display value (at most
            // 0.05 percent off) can still be written.
            if (Math.Abs(_selectedScreenConfig.SquareAspectTolerance - clamped) < 0.0001)
            {
                return;
            }

            _selectedScreenConfig.SquareAspectTolerance = clamped;
            OnPropertyChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    public bool UseRandomStayDuration
    {
        get => _selectedScreenConfig?.UseRandomStayDuration ?? false;
        set
        {
            if (_selectedScreenConfig is null || _selectedScreenConfig.UseRandomStayDuration == value)
            {
                return;
            }

            // Besides the fixed-duration inverse, the Ken Burns toggle and intensity are also
            // refreshed when this flag flips.
            _selectedScreenConfig.UseRandomStayDuration = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(UseFixedStayDuration));
            OnPropertyChanged(nameof(EnableKenBurnsMotion));
            OnPropertyChanged(nameof(KenBurnsIntensityPercent));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    /// <summary>
    /// Exact inverse of the random flag; it has no storage of its own.
    /// </summary>
    public bool UseFixedStayDuration => !UseRandomStayDuration;

    public bool EnableKenBurnsMotion
    {
        // Reads false without the Pro Ken Burns feature even when the stored flag is true.
        get => CanUseProKenBurnsMotion && (_selectedScreenConfig?.EnableKenBurnsMotion ?? false);
        set
        {
            if (_selectedScreenConfig is null
                || !CanUseProKenBurnsMotion
                || _selectedScreenConfig.EnableKenBurnsMotion == value)
            {
                return;
            }

            _selectedScreenConfig.EnableKenBurnsMotion = value;
            OnPropertyChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    public KenBurnsMotionMode SelectedKenBurnsMode
    {
        // Unlike its setter, the getter is not Pro-gated, so the stored or default ZoomIn mode is
        // shown regardless of license.
        get => _selectedScreenConfig?.KenBurnsMode ?? KenBurnsMotionMode.ZoomIn;
        set
        {
            if (_selectedScreenConfig is null
                || !CanUseProKenBurnsMotion
                || _selectedScreenConfig.KenBurnsMode == value
                || !Enum.IsDefined(value))
            {
                return;
            }

            _selectedScreenConfig.KenBurnsMode = value;
            OnPropertyChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    public double KenBurnsIntensityPercent
    {
        // The getter is not Pro-gated either; only writes require `CanUseProKenBurnsMotion`.
        get => Math.Round((_selectedScreenConfig?.KenBurnsIntensity ?? ScreenConfig.DefaultKenBurnsIntensity) * 100);
        set
        {
            if (_selectedScreenConfig is null || !CanUseProKenBurnsMotion || !double.IsFinite(value))
            {
                return;
            }

            // The percent is rounded to a whole number before conversion. For example, 33.7
            // becomes 34, then 0.34, then is clamped to the Ken Burns range.
            var clamped = Math.Clamp(Math.Round(value) / 100, ScreenConfig.MinKenBurnsIntensity, ScreenConfig.MaxKenBurnsIntensity);
            // A 0.0005 tolerance is enough here because the value is always a whole percent, so
            // any real slider step (0.01) is written.
            if (Math.Abs(_selectedScreenConfig.KenBurnsIntensity - clamped) < 0.0005)
            {
                return;
            }

            _selectedScreenConfig.KenBurnsIntensity = clamped;
            OnPropertyChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    public double StayDurationSeconds
    {
        get => _selectedScreenConfig?.StayDurationSeconds ?? ScreenConfig.DefaultStayDurationSeconds;
        set
        {
            if (_selectedScreenConfig is null || !double.IsFinite(value))
            {
                return;
            }

            // Clamped first, then rounded to a tenth of a second. For example, 7.46 becomes 7.5.
            var clamped = Math.Round(Math.Clamp(value, ScreenConfig.MinStayDurationSeconds, ScreenConfig.MaxStayDurationSeconds), 1);
            if (Math.Abs(_selectedScreenConfig.StayDurationSeconds - clamped) < 0.01)
            {
                return;
            }

            _selectedScreenConfig.StayDurationSeconds = clamped;
            OnPropertyChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    public double StayDurationMinSeconds
    {
        // Without a screen the random range reads as 8 to 20 seconds.
        get => _selectedScreenConfig?.StayDurationMinSeconds ?? 8;
        set
        {
            if (_selectedScreenConfig is null || !double.IsFinite(value))
            {
                return;
            }

            // Uses the same bounds and tenth-second rounding as the fixed stay duration.
            var clamped = Math.Round(Math.Clamp(value, ScreenConfig.MinStayDurationSeconds, ScreenConfig.MaxStayDurationSeconds), 1);
            if (Math.Abs(_selectedScreenConfig.StayDurationMinSeconds - clamped) < 0.01)
            {
                return;
            }

            _selectedScreenConfig.StayDurationMinSeconds = clamped;
            // Keeps min ≤ max by pushing the maximum up. For example, setting the minimum to 25
            // while the maximum is 20 also sets the maximum to 25 and notifies its binding.
            if (_selectedScreenConfig.StayDurationMaxSeconds < clamped)
            {
                _selectedScreenConfig.StayDurationMaxSeconds = clamped;
                OnPropertyChanged(nameof(StayDurationMaxSeconds));
            }

            OnPropertyChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    public double StayDurationMaxSeconds
    {
        get => _selectedScreenConfig?.StayDurationMaxSeconds ?? 20;
        set
        {
            if (_selectedScreenConfig is null || !double.IsFinite(value))
            {
                return;
            }

            var clamped = Math.Round(Math.Clamp(value, ScreenConfig.MinStayDurationSeconds, ScreenConfig.MaxStayDurationSeconds), 1);
            if (Math.Abs(_selectedScreenConfig.StayDurationMaxSeconds - clamped) < 0.01)
            {
                return;
            }

            _selectedScreenConfig.StayDurationMaxSeconds = clamped;
            // Mirror of the minimum's rule: lowering the maximum below the minimum drags the
            // minimum down to the same value.
            if (_selectedScreenConfig.StayDurationMinSeconds > clamped)
            {
                _selectedScreenConfig.StayDurationMinSeconds = clamped;
                OnPropertyChanged(nameof(StayDurationMinSeconds));
            }

            OnPropertyChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    public TransitionType SelectedTransitionType
    {
        get => _selectedScreenConfig?.TransitionType ?? TransitionType.CrossFade;
        set
        {
            // Undefined enum values are rejected so only known transition types are stored.
            if (_selectedScreenConfig is null || _selectedScreenConfig.TransitionType == value || !Enum.IsDefined(value))
            {
                return;
            }

            _selectedScreenConfig.TransitionType = value;
            OnPropertyChanged();
            // All teaser properties depend on the selected transition through
            // `IsTeaserTransitionActive`, so they are refreshed here.
            OnPropertyChanged(nameof(IsTeaserTransitionActive));
            OnPropertyChanged(nameof(TransitionTeaserMessage));
            OnPropertyChanged(nameof(IsPreviewTeaserOverlayVisible));
            OnPropertyChanged(nameof(PreviewTeaserOverlayText));
            RaiseTransitionProfilePropertiesChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    /// <summary>
    /// Active only when a teaser card is set and the user lacks the Pro license; a Pro user never
    /// sees teasers.
    /// </summary>
    public bool IsTeaserStyleActive => _teaserStyleCard is not null && !IsProLicensed;

    /// <summary>
    /// The `!` relies on `IsTeaserStyleActive` having already checked `_teaserStyleCard` for null.
    /// </summary>
    public string? TeaserStylePresetId => IsTeaserStyleActive ? _teaserStyleCard!.Id : null;

    /// <summary>True when the selected transition is Pro-only and the user is not licensed for it.</summary>
    public bool IsTeaserTransitionActive => !IsProLicensed && !_licenseManager.IsTransitionUnlocked(SelectedTransitionType);

    /// <summary>True while Free-tier preview teasers are active (style and/or transition).</summary>
    public bool IsPreviewTeaserOverlayVisible => IsTeaserStyleActive || IsTeaserTransitionActive;

    /// <summary>Preview badge mirroring the Free teaser policy.</summary>
    public string PreviewTeaserOverlayText
    {
        get
        {
            // The combined case is checked first because the single-style branch below would
            // otherwise hide the transition part.
            if (IsTeaserStyleActive && IsTeaserTransitionActive)
            {
                return FormatLocalized(
                    "Loc.Config.Preview.ProTeaserStyleAndTransition",
                    _teaserStyleCard!.DisplayName);
            }

            if (IsTeaserStyleActive)
            {
                return FormatLocalized(
                    "Loc.Config.Preview.ProTeaserStyleBadge",
                    _teaserStyleCard!.DisplayName);
            }

            if (IsTeaserTransitionActive)
            {
                return _localization.GetString("Loc.Config.Preview.ProTeaserTransitionBadge");
            }

            // No active teaser means no badge text.
            return string.Empty;
        }
    }

    /// <summary>
    /// Inline teaser line shown when Free users pick a Pro-only transition.
    /// Empty when the selection is unlocked.
    /// </summary>
    public string TransitionTeaserMessage
    {
        get
        {
            // Unlocked selections produce no message, so the inline line collapses.
            if (!IsTeaserTransitionActive)
            {
                return string.Empty;
            }

            var name = ResolveTransitionBaseDisplayName(SelectedTransitionType);
            return FormatLocalized("Loc.Config.Playback.ProTransitionTeaserMessage", name);
        }
    }

    /// <summary>
    /// Color-style recipe driving the preview, or <c>null</c> for a neutral channel.
    /// Looks up the user style store first and falls back to the built-in catalog by the
    /// persisted id, then to the legacy preset mapping.
    /// </summary>
    public ColorStyleRecipe? EffectivePreviewStyleRecipe
    {
        get
        {
            // Pro-locked selection shown as a Free teaser: preview intent, not the channel's stored grade.
            if (IsTeaserStyleActive && _teaserStyleCard?.Recipe is { } teaserRecipe)
            {
                return teaserRecipe;
            }

            if (_selectedScreenConfig is null)
            {
                return null;
            }

            var postEffects = _selectedScreenConfig.PostEffects;
            // None has no grade to preview, and a custom cube is a file rather than a recipe, so
            // neither yields a recipe.
            if (postEffects.LutPreset is ColorLutPreset.None or ColorLutPreset.CustomCube)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(postEffects.StylePresetId))
            {
                // The user store is queried first, so a user style whose id matches a built-in one
                // takes precedence.
                if (_userStyleStore.TryGetById(postEffects.StylePresetId, out var savedRecipe)
                    || BuiltInStyleCatalog.TryGetById(postEffects.StylePresetId, out savedRecipe))
                {
                    return savedRecipe;
                }
            }

            // Reached when the style id is blank or found in neither store; the preset's mapped id
            // is tried last, and an unmapped preset previews neutral.
            var legacyStyleId = BuiltInStyleCatalog.ResolveLegacyPresetId(postEffects.LutPreset);
            return !string.IsNullOrWhiteSpace(legacyStyleId)
                   && BuiltInStyleCatalog.TryGetById(legacyStyleId, out var recipe)
                ? recipe
                : null;
        }
    }

    /// <summary>
    /// The selector's split-preview mirror: stored intensity, but only when there's a style to show.
    /// </summary>
    public double EffectivePreviewLutIntensity
    {
        get
        {
            // Free users only ever see the Pro teaser grade while a teaser is active.
            if ((!IsTeaserStyleActive || _teaserStyleCard?.Recipe is null)
                && _selectedScreenConfig?.PostEffects.LutPreset is ColorLutPreset.None or ColorLutPreset.CustomCube)
            {
                return 0d;
            }

            // A teaser previews at the recipe's `DefaultIntensity`, not the user's stored
            // intensity.
            return IsTeaserStyleActive && _teaserStyleCard?.Recipe is { } teaserRecipe
                ? teaserRecipe.Effects.DefaultIntensity
                : _selectedScreenConfig?.PostEffects.LutIntensity ?? PostEffectConfig.DefaultLutIntensity;
        }
    }

    /// <summary>
    /// The preview's mirror of the vignette: the teaser style's recommended value while a teaser is
    /// active, otherwise the stored strength. <c>0</c> when the Pro vignette is unavailable.
    /// </summary>
    public double EffectivePreviewVignetteStrength
    {
        get
        {
            // The Pro check runs first, so even a teaser recipe's recommended vignette is hidden
            // when the vignette is unavailable.
            if (!CanUseProVignette)
            {
                return 0d;
            }

            // Stored strength is a float widened to double; no screen gives 0.
            return IsTeaserStyleActive && _teaserStyleCard?.Recipe is { } teaserRecipe
                ? teaserRecipe.Effects.RecommendedVignette
                : _selectedScreenConfig?.PostEffects.VignetteStrength ?? 0d;
        }
    }

    /// <summary>Preview mirror of the film grain, following the same rules as the vignette.</summary>
    public double EffectivePreviewFilmGrainStrength
    {
        get
        {
            // Same ordering as the vignette: the Pro gate is checked before the teaser recipe.
            if (!CanUseProFilmGrain)
            {
                return 0d;
            }

            return IsTeaserStyleActive && _teaserStyleCard?.Recipe is { } teaserRecipe
                ? teaserRecipe.Effects.RecommendedFilmGrain
                : _selectedScreenConfig?.PostEffects.FilmGrainStrength ?? 0d;
        }
    }

    /// <summary>
    /// Each read builds a new dictionary. Without stored profiles, defaults come from the legacy
    /// scalars. The legacy duration counts only when HasLegacyTransitionDurationOverride accepts
    /// it, and OutCubic passes no easing override.
    /// </summary>
    public IReadOnlyDictionary<TransitionType, TransitionTuningProfile> TransitionProfiles
    {
        get
        {
            if (_selectedScreenConfig is null)
            {
                // No screen yields the shared empty collection rather than a new dictionary.
                return EmptyTransitionProfiles;
            }

            var storedProfiles = _selectedScreenConfig.TransitionProfiles;
            // A null stored collection takes the default branch, the same as an empty one.
            var source = storedProfiles is { Count: > 0 }
                ? storedProfiles
                : ScreenConfig.CreateDefaultTransitionProfiles(
                    ScreenConfig.HasLegacyTransitionDurationOverride(_selectedScreenConfig.TransitionDurationSeconds)
                        ? _selectedScreenConfig.TransitionDurationSeconds
                        : null,
                    _selectedScreenConfig.EasingType == EasingType.OutCubic
                        ? null
                        : _selectedScreenConfig.EasingType);
            // Each value passes through `Clone()`, and a null entry becomes a fresh
            // `TransitionTuningProfile`, so the dictionary never holds null values.
            return source.ToDictionary(
                pair => pair.Key,
                pair => pair.Value?.Clone() ?? new TransitionTuningProfile());
        }
    }

    /// <summary>
    /// Exactly the negation of `IsRandomTransitionSelected`; random meta types have no single
    /// profile to edit.
    /// </summary>
    public bool IsSelectedTransitionProfileEditable =>
        !SyveTor.App.Rendering.Transitions.TransitionRegistry.IsRandomMetaType(SelectedTransitionType);

    public bool IsRandomTransitionSelected =>
        SyveTor.App.Rendering.Transitions.TransitionRegistry.IsRandomMetaType(SelectedTransitionType);

    public bool IsRippleTransitionSelected => SelectedTransitionType == TransitionType.Ripple;
    public bool IsGlassRefractionSelected => SelectedTransitionType == TransitionType.GlassRefraction;
    public bool IsWhipPanSelected => SelectedTransitionType == TransitionType.WhipPan;
    public bool IsOpticalZoomSelected => SelectedTransitionType == TransitionType.OpticalZoom;
    public bool IsPixelDissolveSelected => SelectedTransitionType == TransitionType.PixelDissolve;
    public bool IsGlitchSelected => SelectedTransitionType == TransitionType.Glitch;

    /// <summary>
    /// True for any directional wipe — Left / Right / Top / Bottom — so a single
    /// <see cref="Visibility"/> trigger can cover all four wipe variants.
    /// </summary>
    public bool IsWipeTransitionSelected
    {
        get
        {
            // Covers all four directional wipe types.
            return SelectedTransitionType is TransitionType.WipeLeft or TransitionType.WipeRight or TransitionType.WipeUp or TransitionType.WipeDown;
        }
    }

    public double TransitionDurationSeconds
    {
        get
        {
            // Falls back from the selected profile, to the screen's scalar duration, to the
            // `ScreenConfig` default.
            var profile = GetSelectedTransitionProfile();
            return profile?.DurationSeconds ?? _selectedScreenConfig?.TransitionDurationSeconds ?? ScreenConfig.DefaultTransitionDurationSeconds;
        }
        set
        {
            // Random meta types have no profile of their own, so duration edits are ignored while
            // one is selected.
            if (_selectedScreenConfig is null
                || !double.IsFinite(value)
                || IsRandomTransitionSelected)
            {
                return;
            }

            // A null result means no profile could be obtained, and nothing is written.
            var profile = GetOrCreateSelectedTransitionProfile();
            if (profile is null)
            {
                return;
            }

            // Clamped, then rounded to hundredths of a second. For example, 0.456 becomes 0.46.
            var clamped = Math.Round(Math.Clamp(
                value,
                ScreenConfig.MinTransitionDurationSeconds,
                ScreenConfig.MaxTransitionDurationSeconds), 2);
            if (Math.Abs(profile.DurationSeconds - clamped) < 0.005)
            {
                return;
            }

            profile.DurationSeconds = clamped;
            // The value goes into both the profile and the screen's scalar duration, keeping the
            // scalar fallback in step with the selected type.
            _selectedScreenConfig.TransitionDurationSeconds = clamped;
            OnPropertyChanged();
            // `TransitionProfiles` builds a new dictionary on every read, so it is raised to make
            // bindings re-read it.
            OnPropertyChanged(nameof(TransitionProfiles));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    public EasingType SelectedEasingType
    {
        get
        {
            var profile = GetSelectedTransitionProfile();
            // Same fallback chain as the duration: profile, then the screen scalar, then the
            // default.
            return profile?.EasingType ?? _selectedScreenConfig?.EasingType ?? ScreenConfig.DefaultEasingType;
        }
        set
        {
            // There is no screen check up front. A null profile from
            // `GetOrCreateSelectedTransitionProfile` ends the write, and the scalar update below
            // is skipped when no screen is selected.
            if (!Enum.IsDefined(value)
                || IsRandomTransitionSelected)
            {
                return;
            }

            var profile = GetOrCreateSelectedTransitionProfile();
            if (profile is null || profile.EasingType == value)
            {
                return;
            }

            profile.EasingType = value;
            if (_selectedScreenConfig is not null)
            {
                _selectedScreenConfig.EasingType = value;
            }

            OnPropertyChanged();
            OnPropertyChanged(nameof(TransitionProfiles));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }

    public double RippleAmplitudePercent
    {
        // Without a profile this reads 3 percent (0.03 × 100).
        get => (GetSelectedTransitionProfile()?.RippleAmplitude ?? 0.03) * 100;
        // The helper receives the fraction, not the percent, with bounds 0 and 0.1, which is 0 to
        // 10 percent on the slider.
        set => SetSelectedTransitionProfileValue(
            nameof(RippleAmplitudePercent),
            profile => profile.RippleAmplitude,
            (profile, amount) => profile.RippleAmplitude = amount,
            value / 100,
            0,
            0.1);
    }

    public double RippleWaveCount
    {
        // Without a profile this reads 4 waves. Writes pass the raw value with bounds 1 and 8.
        get => GetSelectedTransitionProfile()?.RippleWaveCount ?? 4;
        set => SetSelectedTransitionProfileValue(
            nameof(RippleWaveCount),
            profile => profile.RippleWaveCount,
            (profile, amount) => profile.RippleWaveCount = amount,
            value,
            1,
            8);
    }

    public double GlassRefractionIntensityPercent
    {
        // Without a profile this reads 100 percent. Writes pass the fraction with bounds 0 and 2,
        // which is 0 to 200 percent.
        get => (GetSelectedTransitionProfile()?.GlassRefractionIntensity ?? 1) * 100;
        set => SetSelectedTransitionProfileValue(
            nameof(GlassRefractionIntensityPercent),
            profile => profile.GlassRefractionIntensity,
            (profile, amount) => profile.GlassRefractionIntensity = amount,
            value / 100,
            0,
            2);
    }
}

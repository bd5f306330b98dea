/*
 * Exposes the selected screen's transition tuning and OSD/watermark options, the global app
 * settings, About text, license and trial state, and background-music settings as bindable
 * properties of the configuration window view model. Most setters follow one path: return early
 * when no screen is selected or the value is unchanged or undefined, write into the shared config
 * object, raise PropertyChanged for the property and any display property derived from it, then
 * call NotifyScreenConfigModified with a change kind or NotifyGlobalConfigModified. Screen-level
 * getters read _selectedScreenConfig and fall back to fixed defaults when it is null. Global
 * getters read _config.Global. License-derived getters query _licenseManager on every read and
 * cache nothing here. Some setters also push the new value to a service (localization, theme,
 * startup, screensaver sync, music controller) before notifying.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using SyveTor.App.Audio;
using SyveTor.App.Services;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using System.Threading;
using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace SyveTor.App.ViewModels;

public sealed partial class ConfigWindowViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Band width is stored in percent units as given, unlike the fraction-backed properties below.
    /// The last two arguments (2 and 20) are the range handed to the shared profile setter in
    /// stored units.
    /// </summary>
    public double GlassBandWidthPercent
    {
        // With no selected transition profile, the slider reads 9.0 rather than zero.
        get => GetSelectedTransitionProfile()?.GlassBandWidthPercent ?? 9.0;
        set => SetSelectedTransitionProfileValue(nameof(GlassBandWidthPercent), p => p.GlassBandWidthPercent, (p, v) => p.GlassBandWidthPercent = v, value, 2, 20);
    }

    public double GlassAngleDegrees
    {
        get => GetSelectedTransitionProfile()?.GlassAngleDegrees ?? 0.0;
        set => SetSelectedTransitionProfileValue(nameof(GlassAngleDegrees), p => p.GlassAngleDegrees, (p, v) => p.GlassAngleDegrees = v, value, 0, 359);
    }

    /// <summary>
    /// The stored strength is a fraction while the UI works in percent. The getter multiplies by
    /// 100 and the setter divides by 100, so the 0 to 0.30 range means 0 to 30 on the slider. For
    /// example, 15 is passed as 0.15, and a missing profile reads 0.12 × 100 = 12.
    /// </summary>
    public double WhipPanBlurStrengthPercent
    {
        get => (GetSelectedTransitionProfile()?.WhipPanBlurStrength ?? 0.12) * 100.0;
        set => SetSelectedTransitionProfileValue(nameof(WhipPanBlurStrengthPercent), p => p.WhipPanBlurStrength, (p, v) => p.WhipPanBlurStrength = v, value / 100.0, 0, 0.30);
    }

    /// <summary>
    /// Angle defaults to 180 when no profile exists, and its range 0 to 359 is passed unscaled.
    /// </summary>
    public double WhipPanAngleDegrees
    {
        get => GetSelectedTransitionProfile()?.WhipPanAngleDegrees ?? 180.0;
        set => SetSelectedTransitionProfileValue(nameof(WhipPanAngleDegrees), p => p.WhipPanAngleDegrees, (p, v) => p.WhipPanAngleDegrees = v, value, 0, 359);
    }

    /// <summary>
    /// Stored as a fraction. The 0.20 to 1.50 range corresponds to 20 to 150 in the UI, and the
    /// fallback 0.9 reads as 90.
    /// </summary>
    public double OpticalZoomAmountPercent
    {
        get => (GetSelectedTransitionProfile()?.OpticalZoomAmount ?? 0.9) * 100.0;
        set => SetSelectedTransitionProfileValue(nameof(OpticalZoomAmountPercent), p => p.OpticalZoomAmount, (p, v) => p.OpticalZoomAmount = v, value / 100.0, 0.20, 1.50);
    }

    /// <summary>
    /// The block count is kept as a double so it binds to a slider like the others. The 16 to 128
    /// range is passed without scaling.
    /// </summary>
    public double PixelDissolveBlockCount
    {
        get => GetSelectedTransitionProfile()?.PixelDissolveBlockCount ?? 56.0;
        set => SetSelectedTransitionProfileValue(nameof(PixelDissolveBlockCount), p => p.PixelDissolveBlockCount, (p, v) => p.PixelDissolveBlockCount = v, value, 16, 128);
    }

    /// <summary>
    /// Stored intensity 0 to 2 maps to 0 to 200 percent. A missing profile reads 1.0 × 100 = 100.
    /// </summary>
    public double GlitchIntensityPercent
    {
        get => (GetSelectedTransitionProfile()?.GlitchIntensity ?? 1.0) * 100.0;
        set => SetSelectedTransitionProfileValue(nameof(GlitchIntensityPercent), p => p.GlitchIntensity, (p, v) => p.GlitchIntensity = v, value / 100.0, 0, 2);
    }

    /// <summary>
    /// The feather range 0.005 to 0.20 is the stored fraction, so the UI allows 0.5 to 20 percent.
    /// The fallback 0.08 reads as 8.
    /// </summary>
    public double WipeFeatherPercent
    {
        get => (GetSelectedTransitionProfile()?.WipeFeather ?? 0.08) * 100.0;
        set => SetSelectedTransitionProfileValue(nameof(WipeFeatherPercent), p => p.WipeFeather, (p, v) => p.WipeFeather = v, value / 100.0, 0.005, 0.20);
    }

    /// <summary>
    /// Replaces the tuning for the currently selected transition type with the recommended profile
    /// for that type.
    /// </summary>
    public void ResetSelectedTransitionProfile()
    {
        // Random has no single transition type to reset, so it is a no-op here, as is having no
        // screen selected.
        if (_selectedScreenConfig == null || IsRandomTransitionSelected)
            return;

        // TransitionProfiles can be null in a loaded config. Creating it first keeps the indexer
        // assignment below from throwing.
        _selectedScreenConfig.TransitionProfiles ??= new Dictionary<TransitionType, TransitionTuningProfile>();
        // Overwrites any existing profile for this type, discarding every tuned value for it.
        _selectedScreenConfig.TransitionProfiles[SelectedTransitionType] = TransitionTuningProfile.CreateRecommended(SelectedTransitionType);
        // Every profile-backed property changes at once, so all of them must be re-raised for the
        // sliders to re-read the recommended values.
        RaiseTransitionProfilePropertiesChanged();
        NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
    }

    /// <summary>
    /// Each OSD flag falls back to its own default when no screen is selected: date, progress bar,
    /// glass and shadow read true, while GPS and file name read false.
    /// </summary>
    public bool OsdShowDate
    {
        get => _selectedScreenConfig?.Osd.ShowDate ?? true;
        set
        {
            // The equality check keeps a binding that writes back the same value from marking the
            // screen config as modified.
            if (_selectedScreenConfig is null || _selectedScreenConfig.Osd.ShowDate == value)
                return;

            _selectedScreenConfig.Osd.ShowDate = value;
            OnPropertyChanged(nameof(OsdShowDate));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Osd);
        }
    }

    /// <summary>
    /// GPS display is off by default, so an unselected screen shows the toggle cleared.
    /// </summary>
    public bool OsdShowGps
    {
        get => _selectedScreenConfig?.Osd.ShowGps ?? false;
        set
        {
            if (_selectedScreenConfig is null || _selectedScreenConfig.Osd.ShowGps == value)
                return;

            _selectedScreenConfig.Osd.ShowGps = value;
            OnPropertyChanged(nameof(OsdShowGps));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Osd);
        }
    }

    public bool OsdShowFileName
    {
        get => _selectedScreenConfig?.Osd.ShowFileName ?? false;
        set
        {
            if (_selectedScreenConfig is null || _selectedScreenConfig.Osd.ShowFileName == value)
                return;

            _selectedScreenConfig.Osd.ShowFileName = value;
            OnPropertyChanged(nameof(OsdShowFileName));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Osd);
        }
    }

    public bool OsdShowProgressBar
    {
        get => _selectedScreenConfig?.Osd.ShowProgressBar ?? true;
        set
        {
            if (_selectedScreenConfig is null || _selectedScreenConfig.Osd.ShowProgressBar == value)
                return;

            _selectedScreenConfig.Osd.ShowProgressBar = value;
            OnPropertyChanged(nameof(OsdShowProgressBar));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Osd);
        }
    }

    /// <summary>
    /// The glass effect toggle follows the same pattern as the other OSD flags.
    /// </summary>
    public bool OsdEnableGlassEffect
    {
        get => _selectedScreenConfig?.Osd.EnableGlassEffect ?? true;
        set
        {
            if (_selectedScreenConfig is null || _selectedScreenConfig.Osd.EnableGlassEffect == value)
                return;

            _selectedScreenConfig.Osd.EnableGlassEffect = value;
            OnPropertyChanged(nameof(OsdEnableGlassEffect));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Osd);
        }
    }

    public bool OsdEnableDropShadow
    {
        get => _selectedScreenConfig?.Osd.EnableDropShadow ?? true;
        set
        {
            if (_selectedScreenConfig is null || _selectedScreenConfig.Osd.EnableDropShadow == value)
                return;

            _selectedScreenConfig.Osd.EnableDropShadow = value;
            OnPropertyChanged(nameof(OsdEnableDropShadow));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Osd);
        }
    }

    /// <summary>
    /// With no selected screen, the entrance effect reads None.
    /// </summary>
    public ExifEntranceEffect SelectedExifEntranceEffect
    {
        get => _selectedScreenConfig?.Osd.ExifEntranceEffect ?? ExifEntranceEffect.None;
        set
        {
            // Enum.IsDefined rejects integers cast to the enum that have no named member, so only
            // named effects reach the config.
            if (_selectedScreenConfig is null || _selectedScreenConfig.Osd.ExifEntranceEffect == value
                || !Enum.IsDefined(value))
                return;

            _selectedScreenConfig.Osd.ExifEntranceEffect = value;
            OnPropertyChanged(nameof(SelectedExifEntranceEffect));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Osd);
        }
    }

    /// <summary>
    /// Raw <see cref="ScreenConfig.Osd"/>.<see cref="OsdConfig.WatermarkImagePath"/> for the config store (null/empty when unset).
    /// </summary>
    public string WatermarkImagePath => _selectedScreenConfig?.Osd.WatermarkImagePath ?? string.Empty;

    /// <summary>
    /// Full resolved path of the saved image for UI display and exists checks.
    /// Empty when none or missing.
    /// </summary>
    public string EffectiveWatermarkImagePath
        => _licenseManager.ResolveEffectiveWatermarkPath(WatermarkImagePath) ?? string.Empty;

    /// <summary>
    /// Tests only the stored path, so this can be true while EffectiveWatermarkImagePath is empty
    /// because the path does not resolve.
    /// </summary>
    public bool HasWatermarkImage => !string.IsNullOrWhiteSpace(WatermarkImagePath);

    /// <summary>
    /// BottomRight is shown when no screen is selected.
    /// </summary>
    public WatermarkPosition SelectedWatermarkPosition
    {
        get => _selectedScreenConfig?.Osd.WatermarkPosition ?? WatermarkPosition.BottomRight;
        set
        {
            // The undefined-value check runs before the equality check. Either failing leaves the
            // config untouched and raises nothing.
            if (_selectedScreenConfig is null || !Enum.IsDefined(value) || _selectedScreenConfig.Osd.WatermarkPosition == value)
                return;

            _selectedScreenConfig.Osd.WatermarkPosition = value;
            OnPropertyChanged(nameof(SelectedWatermarkPosition));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Osd);
        }
    }

    /// <summary>Watermark bitmap size ×, as integer percent (10–200).</summary>
    public double WatermarkSizePercent
    {
        // The stored scale is a float multiplier, and the UI shows it rounded to a whole percent.
        // For example, 0.756 reads as 76.
        get => Math.Round((_selectedScreenConfig?.Osd.WatermarkSizeScale ?? OsdConfig.DefaultWatermarkSizeScale) * 100.0);
        set
        {
            // Comparisons with NaN are false, so a clamp would pass NaN through. Non-finite input
            // is therefore dropped before clamping.
            if (_selectedScreenConfig is null || !double.IsFinite(value))
                return;

            // Input is converted to a multiplier and forced into the OsdConfig min/max scale
            // bounds. A value past the maximum is stored as the maximum.
            var s = (float)Math.Clamp(value / 100.0, OsdConfig.MinWatermarkSizeScale, OsdConfig.MaxWatermarkSizeScale);
            // The 0.005 tolerance is half a percent. For example, stored 0.600 and input 60.3 give
            // 0.603, a difference of 0.003, so nothing is written or notified.
            if (MathF.Abs(_selectedScreenConfig.Osd.WatermarkSizeScale - s) < 0.005f)
                return;

            _selectedScreenConfig.Osd.WatermarkSizeScale = s;
            OnPropertyChanged(nameof(WatermarkSizePercent));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Osd);
        }
    }

    /// <summary>Watermark opacity, as integer percent (0–100; 100 = fully opaque).</summary>
    public double WatermarkOpacityPercent
    {
        // A missing screen reads the fallback opacity 0.6 as 60.
        get => Math.Round((_selectedScreenConfig?.Osd.WatermarkOpacity ?? 0.6f) * 100.0);
        set
        {
            if (_selectedScreenConfig is null || !double.IsFinite(value))
                return;

            // Opacity is clamped to 0 to 1, so 150 stores 1.0 and −20 stores 0.
            var o = (float)Math.Clamp(value / 100.0, 0.0, 1.0);
            // This uses the same half-percent tolerance as the size scale, which ignores tiny
            // slider jitter.
            if (MathF.Abs(_selectedScreenConfig.Osd.WatermarkOpacity - o) < 0.005f)
                return;

            _selectedScreenConfig.Osd.WatermarkOpacity = o;
            OnPropertyChanged(nameof(WatermarkOpacityPercent));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Osd);
        }
    }

    /// <summary>
    /// The getter normalizes on every read, so the UI sees the canonical tag even if the stored
    /// string is in another form.
    /// </summary>
    public string SelectedLanguage
    {
        get => _localization.NormalizeLanguageTag(_config.Global.Language);
        set
        {
            var normalized = _localization.NormalizeLanguageTag(value);
            // The stored raw value is compared with the normalized input ignoring case. Choosing a
            // tag that differs only in case from the saved one therefore does nothing.
            if (string.Equals(_config.Global.Language, normalized, StringComparison.OrdinalIgnoreCase))
                return;

            _config.Global.Language = normalized;
            // The localization service switches before PropertyChanged is raised, so handlers that
            // fetch strings during notification get the new language.
            _localization.SetLanguage(normalized);
            OnPropertyChanged(nameof(SelectedLanguage));
            NotifyGlobalConfigModified();
        }
    }

    public AppTheme SelectedTheme
    {
        get => _config.Global.Theme;
        set
        {
            // Unchanged or undefined themes are ignored before any theme is applied.
            if (_config.Global.Theme == value || !Enum.IsDefined(value))
                return;

            _config.Global.Theme = value;
            // Each accepted change re-applies the theme with the Mica backdrop immediately, not
            // only when the config is saved.
            _themeService.ApplyTheme(value, WindowBackdropType.Mica);
            OnPropertyChanged(nameof(SelectedTheme));
            NotifyGlobalConfigModified();
        }
    }

    public bool LaunchAtStartup
    {
        get => _config.Global.LaunchAtStartup;
        set
        {
            if (_config.Global.LaunchAtStartup == value)
                return;

            _config.Global.LaunchAtStartup = value;
            // The startup setting is pushed to the Windows integration at once, alongside updating
            // the config.
            _windowsIntegration.SetLaunchAtStartup(value);
            OnPropertyChanged(nameof(LaunchAtStartup));
            NotifyGlobalConfigModified();
        }
    }

    /// <summary>
    /// This only updates config and notifies, with no service call.
    /// </summary>
    public bool MinimizeToTrayOnClose
    {
        get => _config.Global.MinimizeToTrayOnClose;
        set
        {
            if (_config.Global.MinimizeToTrayOnClose == value)
                return;

            _config.Global.MinimizeToTrayOnClose = value;
            OnPropertyChanged(nameof(MinimizeToTrayOnClose));
            NotifyGlobalConfigModified();
        }
    }

    public bool GlobalHotKeysEnabled
    {
        get => _config.Global.GlobalHotKeysEnabled;
        set
        {
            if (_config.Global.GlobalHotKeysEnabled == value)
                return;

            _config.Global.GlobalHotKeysEnabled = value;
            OnPropertyChanged(nameof(GlobalHotKeysEnabled));
            NotifyGlobalConfigModified();
        }
    }

    /// <summary>
    /// Enabling the idle screensaver changes config only. The timeout and lock settings below are
    /// the ones synced to the system.
    /// </summary>
    public bool EnableIdleScreensaver
    {
        get => _config.Global.EnableIdleScreensaver;
        set
        {
            if (_config.Global.EnableIdleScreensaver == value)
                return;

            _config.Global.EnableIdleScreensaver = value;
            OnPropertyChanged(nameof(EnableIdleScreensaver));
            NotifyGlobalConfigModified();
        }
    }

    public int IdleScreensaverMinutes
    {
        get => _config.Global.IdleScreensaverMinutes;
        set
        {
            // Clamping happens before the comparison. If the stored value is already the maximum
            // and a larger number is entered, the clamped result equals it and nothing changes.
            var normalized = Math.Clamp(value, GlobalConfig.MinIdleScreensaverMinutes, GlobalConfig.MaxIdleScreensaverMinutes);
            if (_config.Global.IdleScreensaverMinutes == normalized)
                return;

            _config.Global.IdleScreensaverMinutes = normalized;
            // Both the new timeout and the current lock flag are passed, so a single call keeps
            // the system setting consistent with both values.
            _windowsIntegration.SyncScreensaverTimeoutAndSecurityIfRegistered(
                normalized,
                _config.Global.LockWorkstationOnScreensaverExit);
            OnPropertyChanged(nameof(IdleScreensaverMinutes));
            NotifyGlobalConfigModified();
        }
    }

    public bool LockWorkstationOnScreensaverExit
    {
        get => _config.Global.LockWorkstationOnScreensaverExit;
        set
        {
            if (_config.Global.LockWorkstationOnScreensaverExit == value)
                return;

            _config.Global.LockWorkstationOnScreensaverExit = value;
            // Mirrors the timeout setter: the new lock flag is sent together with the stored
            // timeout.
            _windowsIntegration.SyncScreensaverTimeoutAndSecurityIfRegistered(
                _config.Global.IdleScreensaverMinutes,
                value);
            OnPropertyChanged(nameof(LockWorkstationOnScreensaverExit));
            NotifyGlobalConfigModified();
        }
    }

    /// <summary>
    /// The setter is private, so only this view model updates the registration state.
    /// </summary>
    public bool IsSystemScreensaverRegistered
    {
        get => _isSystemScreensaverRegistered;
        private set
        {
            if (_isSystemScreensaverRegistered == value)
                return;

            _isSystemScreensaverRegistered = value;
            OnPropertyChanged(nameof(IsSystemScreensaverRegistered));
            // Status and button text are computed from the same field and would show stale strings
            // unless they are raised too.
            OnPropertyChanged(nameof(SystemScreensaverStatusText));
            OnPropertyChanged(nameof(SystemScreensaverToggleButtonText));
        }
    }

    /// <summary>
    /// The localization key is chosen from the registration flag and looked up on every read, so a
    /// language change is picked up when the property is re-raised.
    /// </summary>
    public string SystemScreensaverStatusText => _localization.GetString(_isSystemScreensaverRegistered
        ? "Loc.Config.General.SystemScreensaverStatusRegistered"
        : "Loc.Config.General.SystemScreensaverStatusNotRegistered");

    public string SystemScreensaverToggleButtonText => _localization.GetString(_isSystemScreensaverRegistered
        ? "Loc.Config.General.UnregisterScreensaver"
        : "Loc.Config.General.RegisterScreensaver");

    /// <summary>
    /// An ordinal comparison means a message differing only in case still counts as a change.
    /// </summary>
    public string SystemScreensaverFeedbackMessage
    {
        get => _systemScreensaverFeedbackMessage;
        private set
        {
            if (string.Equals(_systemScreensaverFeedbackMessage, value, StringComparison.Ordinal))
                return;

            _systemScreensaverFeedbackMessage = value;
            OnPropertyChanged(nameof(SystemScreensaverFeedbackMessage));
            // HasSystemScreensaverFeedback is derived from this field, so it is raised alongside
            // the message.
            OnPropertyChanged(nameof(HasSystemScreensaverFeedback));
        }
    }

    /// <summary>
    /// A null or empty message counts as no feedback. A whitespace-only message would still count.
    /// </summary>
    public bool HasSystemScreensaverFeedback => !string.IsNullOrEmpty(_systemScreensaverFeedbackMessage);

    public bool IsSystemScreensaverFeedbackError
    {
        get => _isSystemScreensaverFeedbackError;
        private set
        {
            if (_isSystemScreensaverFeedbackError == value)
                return;

            _isSystemScreensaverFeedbackError = value;
            OnPropertyChanged(nameof(IsSystemScreensaverFeedbackError));
        }
    }

    // ── About ──

    /// <summary>Product name shown in the About tab (assembly AssemblyProduct / RootNamespace fallback).</summary>
    public string AppProductName { get; }

    /// <summary>
    /// Semantic version (three parts only, no assembly revision): major.minor.patch.
    /// </summary>
    public string AppVersionNumber { get; }

    /// <summary>
    /// The update sub-view model is exposed as-is for the About tab bindings.
    /// </summary>
    public UpdateViewModel Update { get; }

    /// <summary>Version string exposed on the About tab footer (e.g. v1.0.0).</summary>
    public string AppVersionText => "v" + AppVersionNumber;

    /// <summary>Developer name shown at the bottom of the About tab (assembly Company).</summary>
    public string AppDeveloperName { get; }

    /// <summary>Copyright line for the About tab (assembly Copyright).</summary>
    public string AppCopyrightText { get; }

    // ── Pro / 高级版状态与授权 ──

    /// <summary>完整授权快照（供 StatusLabel 等模板绑定）。</summary>
    public SyveTor.Core.Licensing.LicenseState CurrentLicenseState => _licenseManager.CurrentState;

    /// <summary>
    /// Each license flag re-reads CurrentState on every get, so it reflects the manager's snapshot
    /// whenever bindings refresh.
    /// </summary>
    public bool IsProLicensed => _licenseManager.CurrentState.IsPro;

    public bool IsPaidProLicensed => _licenseManager.CurrentState.IsPaidPro;

    public bool IsCommercialLicensed => _licenseManager.CurrentState.IsPaidCommercial;

    /// <summary>已授权个人 Pro（排除体验试用与商用授权）。</summary>
    public bool IsPaidPersonalProLicensed => IsPaidProLicensed && !IsCommercialLicensed;

    /// <summary>
    /// Read straight from the manager rather than derived from the state flags above.
    /// </summary>
    public bool HasUnrestrictedCommercialWatermark => _licenseManager.HasUnrestrictedCommercialWatermark;

    /// <summary>水印层级说明：商用 / 个人 Pro / 免费。</summary>
    public string WatermarkTierHint
    {
        get
        {
            // Commercial is checked before Pro, so it wins whenever both flags are true.
            if (IsCommercialLicensed)
            {
                return _localization.GetString("Loc.Config.Osd.WatermarkTierHintCommercial");
            }

            if (IsProLicensed)
            {
                return _localization.GetString("Loc.Config.Osd.WatermarkTierHintPro");
            }

            return _localization.GetString("Loc.Config.Osd.WatermarkTierHintFree");
        }
    }

    /// <summary>显示商用授权咨询入口：未授权商用时始终可见。</summary>
    public bool ShowCommercialInquiryAction => !IsCommercialLicensed;

    /// <summary>授权中的商用主体名；无则为空。</summary>
    public string CommercialEntityTitle => CurrentLicenseState.EffectiveCommercialTitle ?? string.Empty;

    /// <summary>
    /// Builds the whole display string to decide visibility, so it is false whenever that string
    /// would be empty, including every unpaid state.
    /// </summary>
    public bool HasAuthorizedEntity => !string.IsNullOrWhiteSpace(AuthorizedEntityDisplayText);

    /// <summary>单行展示：商用主体 · 版本标签 · N 设备。</summary>
    public string AuthorizedEntityDisplayText
    {
        get
        {
            // Free and trial users get an empty string, which also hides the entity row through
            // HasAuthorizedEntity.
            if (!IsPaidProLicensed)
            {
                return string.Empty;
            }

            var state = CurrentLicenseState;
            var segments = new List<string>(capacity: 3);
            // The commercial title takes priority. Without one, a commercial license falls back to
            // the localized commercial badge.
            var entity = state.EffectiveCommercialTitle;
            if (!string.IsNullOrWhiteSpace(entity))
            {
                segments.Add(entity);
            }
            else if (state.IsPaidCommercial)
            {
                segments.Add(_localization.GetString("Loc.Config.Edition.BadgeCommercial"));
            }

            // The edition label is skipped when blank or when it matches the entity ignoring case.
            // Entity "Studio" with label "studio" therefore yields one segment, not two.
            if (!string.IsNullOrWhiteSpace(state.EditionLabel)
                && !string.Equals(state.EditionLabel, entity, StringComparison.OrdinalIgnoreCase))
            {
                segments.Add(state.EditionLabel!);
            }

            // The `is > 0` pattern requires a non-null positive count. Null or zero adds no seats
            // segment.
            if (state.MaxDevices is > 0)
            {
                segments.Add(FormatLocalized("Loc.Config.Help.CommercialSeatsFormat", state.MaxDevices.Value));
            }

            // With entity "X", label "Pro" and 3 devices, this yields "X · Pro · " followed by the
            // formatted seats text. An empty list yields an empty string.
            return string.Join(" · ", segments);
        }
    }

    /// <summary>免费版体验高级版（Trial）激活中。</summary>
    public bool IsProTrialActive => _licenseManager.CurrentState.IsTrialActive;

    /// <summary>免费版体验激活中且即将到期。</summary>
    public bool IsProTrialExpiringSoon => _licenseManager.CurrentState.IsTrialActive && _licenseManager.CurrentState.IsTrialExpiringSoon;

    /// <summary>免费版体验已结束。</summary>
    public bool IsProTrialEnded => _licenseManager.CurrentState.IsTrialEnded;

    /// <summary>是否可开始免费版体验。</summary>
    public bool CanStartProTrial => _licenseManager.CanStartProTrial;

    /// <summary>
    /// 未拥有付费授权：显示「升级获取授权 / 体验高级功能」区域。
    /// </summary>
    public bool ShowUpgradeOrTrialCard => !IsPaidProLicensed;

    /// <summary>体验即将到期或已结束：顶部横幅提示体验状态。</summary>
    public bool HasTrialStatusBanner => IsProTrialExpiringSoon || IsProTrialEnded;

    /// <summary>体验状态横幅文案。</summary>
    public string TrialStatusBannerText
    {
        get
        {
            // Expiring-soon outranks clock tampering, which in turn outranks the plain expired
            // message. An unmatched state returns an empty string.
            if (IsProTrialExpiringSoon)
            {
                return _localization.GetString("Loc.Config.Edition.TrialExpiringSoonBanner");
            }

            // This status is checked on its own, without requiring the trial flags.
            if (CurrentLicenseState.Status == LicenseValidationStatus.ClockTampered)
            {
                return _localization.GetString("Loc.Config.Edition.TrialClockTamperedBanner");
            }

            if (IsProTrialEnded)
            {
                return _localization.GetString("Loc.Config.Edition.TrialExpiredBanner");
            }

            return string.Empty;
        }
    }

    /// <summary>绑定状态标签「免费版」。</summary>
    public bool IsFreeEdition => !IsProLicensed;

    /// <summary>
    /// Each visual feature gate asks the manager about its own LicenseFeature, so features can be
    /// unlocked independently.
    /// </summary>
    public bool CanUseProKenBurnsMotion => _licenseManager.IsFeatureUnlocked(LicenseFeature.AdvancedMotion);

    public bool CanUseProSpatialGallery => _licenseManager.IsFeatureUnlocked(LicenseFeature.SpatialFrame);

    public bool CanUseProBlurredContainBackground => _licenseManager.IsFeatureUnlocked(LicenseFeature.BlurredContainBackground);

    public bool CanUseProVignette => _licenseManager.IsFeatureUnlocked(LicenseFeature.VignetteEffect);

    public bool CanUseProFilmGrain => _licenseManager.IsFeatureUnlocked(LicenseFeature.FilmGrain);

    public bool CanUseProAmbientParticles => _licenseManager.IsFeatureUnlocked(LicenseFeature.AmbientParticles);

    /// <summary>
    /// The visual settings guide shows for anyone without a Pro state, which includes the free
    /// tier.
    /// </summary>
    public bool ShowProVisualSettingsGuide => !IsProLicensed;

    /// <summary>
    /// The options action shows only to non-Pro users who can no longer start a trial. Those who
    /// can start one see the trial hint instead.
    /// </summary>
    public bool ShowProOptionsAction => ShowProVisualSettingsGuide && !CanStartProTrial;

    /// <summary>
    /// Uses the same CanStartProTrial test as ShowProOptionsAction, so the hint and the action
    /// button stay consistent.
    /// </summary>
    public string ProVisualSettingsGuideText => _localization.GetString(
        CanStartProTrial
            ? "Loc.Config.Edition.ProVisualFeatureTrialHint"
            : "Loc.Config.Edition.ProVisualFeatureUnavailableHint");

    /// <summary>
    /// Only licenses loaded from an offline or embedded file can be removed. Every other source
    /// reports false.
    /// </summary>
    public bool CanRemoveOfflineLicense
    {
        get
        {
            var src = _licenseManager.CurrentState.Source;
            return src is LicenseSource.OfflineFile or LicenseSource.EmbeddedFile;
        }
    }

    /// <summary>当前设备 ID。</summary>
    public string CurrentDeviceId => _licenseManager.CurrentDeviceId;

    /// <summary>授权码输入框。</summary>
    public string SerialKeyInput
    {
        get => _serialKeyInput;
        set
        {
            // A null value becomes empty, so the field never holds null and the ordinal comparison
            // is well defined.
            var normalized = value ?? string.Empty;
            if (!string.Equals(_serialKeyInput, normalized, StringComparison.Ordinal))
            {
                _serialKeyInput = normalized;
                OnPropertyChanged();
                // CanActivateSerialKey is derived from the input, so it is raised on every real
                // change to re-evaluate the activate button.
                OnPropertyChanged(nameof(CanActivateSerialKey));
            }
        }
    }

    /// <summary>
    /// Input made only of whitespace cannot be activated.
    /// </summary>
    public bool CanActivateSerialKey => !string.IsNullOrWhiteSpace(_serialKeyInput);

    public void NotifyDeviceIdCopied()
    {
        // The device ID is inserted into the localized confirmation text, which appears through
        // the license feedback message.
        LicenseFeedbackMessage = FormatLocalized("Loc.Config.General.DeviceIdCopied", CurrentDeviceId);
    }

    // ── Music / 背景音乐 ──

    public bool IsProMusicUnlocked => _licenseManager.IsFeatureUnlocked(LicenseFeature.ProBackgroundMusic);

    /// <summary>Free 层级：显示文件夹锁角标与限制提示（不隐藏文件夹）。</summary>
    public bool IsFreeMusicTier => !IsProMusicUnlocked;

    /// <summary>按已启用的音乐文件夹数量判断是否可再添加。</summary>
    public bool CanAddMusicFolder => _licenseManager.CanAddMusicFolder(
        MusicFolders.Count(f => f.IsEnabled));

    /// <summary>
    /// Counts every folder, including disabled ones. CanAddMusicFolder counts only enabled folders
    /// when checking the tier limit.
    /// </summary>
    public bool HasMusicFolders => MusicFolders.Count > 0;

    public bool MusicEnabled
    {
        get => _config.Global.Music.Enabled;
        set
        {
            if (_config.Global.Music.Enabled != value)
            {
                _config.Global.Music.Enabled = value;
                OnPropertyChanged();
                NotifyGlobalConfigModified();
                // Status properties that depend on Enabled are refreshed after the config is
                // marked modified.
                RaiseMusicStatusPropertiesChanged();
            }
        }
    }

    public MusicPlayOrder MusicPlayOrder
    {
        get => _config.Global.Music.PlayOrder;
        set
        {
            // RepeatOne is refused on the free tier. Raising the change without storing anything
            // makes the bound selector read back the saved order, so it snaps back.
            if (value == MusicPlayOrder.RepeatOne && !IsProMusicUnlocked)
            {
                // Setting the feedback message tells the user why the selection was refused.
                MusicFeedbackMessage = _localization.GetString("Loc.Config.Music.ProFeatureLocked");
                OnPropertyChanged();
                return;
            }

            // Only a real change to the play order is stored and marks the global config modified.
            if (_config.Global.Music.PlayOrder != value)
            {
                _config.Global.Music.PlayOrder = value;
                OnPropertyChanged();
                NotifyGlobalConfigModified();
            }
        }
    }

    /// <summary>
    /// 音量 0–100（%），内部以 0–1 保存；变更后同步到播放器。
    /// </summary>
    public double MusicVolumePercent
    {
        // Volume is stored as a 0 to 1 float. For example, 0.456 reads as 46.
        get => Math.Round(_config.Global.Music.Volume * 100.0, 0);
        set
        {
            // Input is clamped to 0 to 1 after dividing, so 150 stores 1.0. NaN stays NaN through
            // the clamp, but the comparison below is then false, so NaN is ignored.
            var v = (float)Math.Clamp(value / 100.0, 0.0, 1.0);
            // The tolerance of 0.001 in stored units is a tenth of a percent.
            if (Math.Abs(_config.Global.Music.Volume - v) > 0.001f)
            {
                _config.Global.Music.Volume = v;
                // The music controller may be null. When present, the new volume is applied to
                // playback immediately.
                _musicController?.SetVolume(v);
                OnPropertyChanged();
                // The label formats the same stored volume, so it is raised together with the
                // percent.
                OnPropertyChanged(nameof(MusicVolumeLabel));
                NotifyGlobalConfigModified();
            }
        }
    }

    /// <summary>
    /// The label shows a whole-number percent, for example 0.456 becomes "46%".
    /// </summary>
    public string MusicVolumeLabel => $"{Math.Round(_config.Global.Music.Volume * 100.0, 0):0}%";

    public bool MusicMuted
    {
        get => _config.Global.Music.Muted;
        set
        {
            if (_config.Global.Music.Muted != value)
            {
                _config.Global.Music.Muted = value;
                OnPropertyChanged();
                // The mute button caption depends on Muted and must be raised with it.
                OnPropertyChanged(nameof(MusicMuteButtonText));
                NotifyGlobalConfigModified();
            }
        }
    }

    public string MusicMuteButtonText => _localization.GetString(MusicMuted
        ? "Loc.Config.Music.Unmute"
        : "Loc.Config.Music.Mute");

    /// <summary>音间淡化时间（秒，0–5）。</summary>
    public double MusicCrossfadeSeconds
    {
        get => _config.Global.Music.CrossfadeSeconds;
        set
        {
            // Free tier refuses every crossfade change. The change is still raised so the bound
            // slider reads back the stored seconds, as RepeatOne does above.
            if (!IsProMusicUnlocked)
            {
                MusicFeedbackMessage = _localization.GetString("Loc.Config.Music.ProFeatureLocked");
                OnPropertyChanged();
                return;
            }

            // The value is clamped to 0 to MaxCrossfadeSeconds, then rounded to one decimal. For
            // example, 2.34 becomes 2.3, and anything above the maximum becomes the maximum.
            var v = Math.Round(Math.Clamp(value, 0.0, BackgroundMusicConfig.MaxCrossfadeSeconds), 1);
            // After rounding, values move in 0.1 steps, so the 0.01 tolerance only filters out
            // unchanged values.
            if (Math.Abs(_config.Global.Music.CrossfadeSeconds - v) > 0.01)
            {
                _config.Global.Music.CrossfadeSeconds = v;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MusicCrossfadeLabel));
                NotifyGlobalConfigModified();
            }
        }
    }

    public string MusicCrossfadeLabel
    {
        get
        {
            // On the free tier, the disabled notice replaces the seconds whatever the stored value
            // is.
            if (!IsProMusicUnlocked)
            {
                return _localization.GetString("Loc.Config.Music.CrossfadeFreeDisabled");
            }

            // Shows one decimal, for example "2.5 s".
            return $"{_config.Global.Music.CrossfadeSeconds:0.0} s";
        }
    }

    public MusicScreensaverBehavior MusicScreensaverBehavior
    {
        get => _config.Global.Music.ScreensaverBehavior;
        set
        {
            // Screensaver behavior is locked on the free tier the same way as crossfade: a
            // feedback message plus a re-raise that restores the stored choice.
            if (!IsProMusicUnlocked)
            {
                MusicFeedbackMessage = _localization.GetString("Loc.Config.Music.ProFeatureLocked");
                OnPropertyChanged();
                return;
            }

            if (_config.Global.Music.ScreensaverBehavior != value)
            {
                _config.Global.Music.ScreensaverBehavior = value;
                OnPropertyChanged();
                NotifyGlobalConfigModified();
            }
        }
    }
}

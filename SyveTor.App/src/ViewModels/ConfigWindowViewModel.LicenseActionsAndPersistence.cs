/*
 * Handles the config window's actions for Windows screensaver registration, licensing, diagnostics
 * export, screen selection and transition-profile editing, and saves settings after edits. Most
 * license actions hand off to _licenseManager, call RaiseLicensePropertiesChanged, and then turn
 * the resulting status into a localized LicenseFeedbackMessage. Edits go through
 * NotifyScreenConfigModified or NotifyGlobalConfigModified, which push changes to a live session
 * or raise events and then call ScheduleDebouncedSave. That arms a one-shot timer whose callback
 * starts PersistSnapshotAsync. SaveNowAsync stops the timer and waits for any save in flight
 * before it writes. _saveLock guards the pending flag, the timer and the active save task, and
 * _disposed stops all saving once Dispose has run.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using SyveTor.App.Rendering;
using SyveTor.App.Services;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Licensing;

namespace SyveTor.App.ViewModels;

public sealed partial class ConfigWindowViewModel : INotifyPropertyChanged, IDisposable
{
    public void RefreshSystemIntegrationState()
    {
        // Queries the integration service again instead of trusting the cached flag, so the bound
        // property matches the system's current state.
        IsSystemScreensaverRegistered = _windowsIntegration.IsScreensaverRegistered();
    }

    public ScreensaverRegistrationResult ToggleSystemScreensaverRegistration()
    {
        // The direction of the toggle comes from a live query, not from
        // IsSystemScreensaverRegistered, so a stale cached flag cannot lead to registering twice.
        // Registering passes the current idle minutes and the lock-on-exit setting.
        var wasRegistered = _windowsIntegration.IsScreensaverRegistered();
        var result = wasRegistered ? _windowsIntegration.UnregisterScreensaver() : _windowsIntegration.RegisterScreensaver(IdleScreensaverMinutes, LockWorkstationOnScreensaverExit);
        // The flag follows result.IsRegistered even when the action fails, so the UI shows
        // whatever state the service reports after the attempt.
        IsSystemScreensaverRegistered = result.IsRegistered;

        if (result.Succeeded)
        {
            IsSystemScreensaverFeedbackError = false;
            SystemScreensaverFeedbackMessage = _localization.GetString(result.IsRegistered ? "Loc.Config.General.ScreensaverRegisterSuccess" : "Loc.Config.General.ScreensaverUnregisterSuccess");
        }
        else
        {
            IsSystemScreensaverFeedbackError = true;
            // A null ErrorMessage falls back to the literal "Unknown error", so the format string
            // always gets an argument.
            SystemScreensaverFeedbackMessage = _localization.Format("Loc.Config.General.ScreensaverActionFailed", result.ErrorMessage ?? "Unknown error");
        }

        return result;
    }

    public bool OpenWindowsScreensaverSettings()
    {
        return _windowsIntegration.OpenWindowsScreensaverSettings();
    }

    public LicenseState StartProTrial()
    {
        // Captured before the trial starts so that the teaser style card the user was looking at
        // can be applied once the license no longer locks it. IsLocked is read only after
        // RaiseLicensePropertiesChanged has run.
        var reselectTeaserStyleAfterTrial = _teaserStyleCard;
        var result = _licenseManager.StartProTrial();
        RaiseLicensePropertiesChanged();
        if (result.IsPro && reselectTeaserStyleAfterTrial is { IsLocked: false })
        {
            SelectStylePreset(reselectTeaserStyleAfterTrial);
        }

        // The order of checks matters: an active trial is reported before paid Pro. An already
        // paid license reuses the import-success text, and any other state counts as trial
        // unavailable.
        if (result.IsTrialActive)
        {
            LicenseFeedbackMessage = _localization.GetString("Loc.Config.General.TrialStartedSuccess");
        }
        else if (result.IsPaidPro)
        {
            LicenseFeedbackMessage = _localization.GetString("Loc.Config.General.LicenseImportSuccess");
        }
        else
        {
            LicenseFeedbackMessage = _localization.GetString("Loc.Config.General.TrialUnavailable");
        }

        return result;
    }

    public async Task<LicenseState> RefreshLicenseStatusAsync(CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(true) resumes on the caller's synchronization context before any
        // property-change notifications are raised. The other async actions below use
        // ConfigureAwait(false), so their notifications can run on a thread-pool thread.
        var state = await _licenseManager.RefreshAsync(cancellationToken).ConfigureAwait(true);
        RaiseLicensePropertiesChanged();
        return state;
    }

    public async Task<LicenseState> ActivateSerialKeyAsync(
        bool replaceExisting = false,
        CancellationToken cancellationToken = default)
    {
        // Activates whatever is in the bound serial field (_serialKeyInput) at call time.
        // replaceExisting is passed through to the license manager unchanged.
        var result = await _licenseManager.ActivateSerialKeyAsync(_serialKeyInput, replaceExisting, cancellationToken).ConfigureAwait(false);
        RaiseLicensePropertiesChanged();

        // Success requires both a Valid status and Pro. The input box is cleared and the message
        // picks a variant. For example, MaxDevices 3 gives the seat format with 3, while
        // MaxDevices 1 or null gives the commercial or the plain serial text.
        if (result.Status == LicenseValidationStatus.Valid && result.IsPro)
        {
            SerialKeyInput = string.Empty;
            LicenseFeedbackMessage = result.MaxDevices is > 1
                ? _localization.Format(
                    "Loc.Config.General.SeatActivateSuccessFormat",
                    result.MaxDevices.Value)
                : _localization.GetString(result.IsCommercial ? "Loc.Config.General.CommercialActivateSuccess" : "Loc.Config.General.SerialActivateSuccess");
        }
        else
        {
            // Known failure statuses map to their own strings. Any other status, including Valid
            // without Pro, falls to the generic import-failed text, which shows the enum name.
            LicenseFeedbackMessage = result.Status switch
            {
                LicenseValidationStatus.SerialMachineMismatch => _localization.GetString("Loc.Config.General.SerialMachineMismatch"),
                LicenseValidationStatus.SerialDeviceBindingRequired => _localization.GetString("Loc.Config.General.SerialDeviceBindingRequired"),
                LicenseValidationStatus.SerialAlreadyActivated => _localization.GetString("Loc.Config.General.SerialAlreadyActivated"),
                LicenseValidationStatus.SerialInvalidFormat => _localization.GetString("Loc.Config.General.SerialInvalidFormat"),
                LicenseValidationStatus.ActivationLimitReached => _localization.GetString("Loc.Config.General.DeviceSeatLimitReached"),
                LicenseValidationStatus.ActivationServiceUnavailable => _localization.GetString("Loc.Config.General.ActivationServiceUnavailable"),
                LicenseValidationStatus.OnlineVerificationRequired => _localization.GetString("Loc.Config.General.OnlineActivationRequired"),
                LicenseValidationStatus.SerialExpired => _localization.GetString("Loc.Config.General.SerialExpired"),
                _ => _localization.Format("Loc.Config.General.LicenseImportFailed", result.Status.ToString())
            };
        }

        return result;
    }

    public void ApplyProtocolActivationFeedback(
        ActivationUriParseResult parseResult,
        LicenseState? activationResult = null,
        string? serialKeyForManualConfirm = null)
    {
        // Reports the outcome of an activation that arrived by URI. The activation itself is done
        // by the caller, and this method only refreshes license bindings and the feedback text.
        ArgumentNullException.ThrowIfNull(parseResult);
        // Raised before any early return, so the license bindings refresh on every path, including
        // an invalid URI.
        RaiseLicensePropertiesChanged();

        if (!parseResult.IsValidActivate)
        {
            LicenseFeedbackMessage = _localization.GetString("Loc.Config.General.ProtocolInvalidUri");
            return;
        }

        // A URI that parsed as valid but has no activation result is reported with the same
        // invalid-URI message as a malformed one.
        if (activationResult is null)
        {
            LicenseFeedbackMessage = _localization.GetString("Loc.Config.General.ProtocolInvalidUri");
            return;
        }

        if (activationResult.Status == LicenseValidationStatus.Valid && activationResult.IsPro)
        {
            SerialKeyInput = string.Empty;
            LicenseFeedbackMessage = activationResult.MaxDevices is > 1
                ? _localization.Format(
                    "Loc.Config.General.SeatActivateSuccessFormat",
                    activationResult.MaxDevices.Value)
                : _localization.GetString(activationResult.IsCommercial
                    ? "Loc.Config.General.ProtocolCommercialActivateSuccess"
                    : "Loc.Config.General.ProtocolActivateSuccess");
            return;
        }

        // An already-activated key is not shown as an error. If the key from the URI is not blank,
        // it is put into SerialKeyInput and a hint is shown instead.
        if (activationResult.Status == LicenseValidationStatus.SerialAlreadyActivated)
        {
            if (!string.IsNullOrWhiteSpace(serialKeyForManualConfirm))
            {
                SerialKeyInput = serialKeyForManualConfirm;
            }

            LicenseFeedbackMessage = _localization.GetString("Loc.Config.General.ProtocolAlreadyActivatedHint");
            return;
        }

        // This mapping matches the one in ActivateSerialKeyAsync except for
        // SerialAlreadyActivated, which is handled above.
        LicenseFeedbackMessage = activationResult.Status switch
        {
            LicenseValidationStatus.SerialMachineMismatch => _localization.GetString("Loc.Config.General.SerialMachineMismatch"),
            LicenseValidationStatus.SerialDeviceBindingRequired => _localization.GetString("Loc.Config.General.SerialDeviceBindingRequired"),
            LicenseValidationStatus.SerialInvalidFormat => _localization.GetString("Loc.Config.General.SerialInvalidFormat"),
            LicenseValidationStatus.ActivationLimitReached => _localization.GetString("Loc.Config.General.DeviceSeatLimitReached"),
            LicenseValidationStatus.ActivationServiceUnavailable => _localization.GetString("Loc.Config.General.ActivationServiceUnavailable"),
            LicenseValidationStatus.OnlineVerificationRequired => _localization.GetString("Loc.Config.General.OnlineActivationRequired"),
            LicenseValidationStatus.SerialExpired => _localization.GetString("Loc.Config.General.SerialExpired"),
            _ => _localization.Format("Loc.Config.General.LicenseImportFailed", activationResult.Status.ToString())
        };
    }

    public async Task<bool> DeactivateLicenseAsync(CancellationToken cancellationToken = default)
    {
        // The returned flag is the only signal of success. A failure is worded as a seat-release
        // failure, and the license bindings are refreshed either way.
        var success = await _licenseManager.DeactivateLicenseAsync(cancellationToken).ConfigureAwait(false);
        RaiseLicensePropertiesChanged();
        LicenseFeedbackMessage = _localization.GetString(success
            ? "Loc.Config.General.LicenseRemoved"
            : "Loc.Config.General.SeatReleaseFailed");
        return success;
    }

    public async Task<LicenseState> ImportLicenseAsync(string sourceFilePath, CancellationToken cancellationToken = default)
    {
        var state = await _licenseManager.ImportLicenseFileAsync(sourceFilePath, cancellationToken).ConfigureAwait(false);
        RaiseLicensePropertiesChanged();
        // An import counts as successful only with a Valid status and Pro. Any other result shows
        // the status name through the import-failed format.
        LicenseFeedbackMessage = state.Status == LicenseValidationStatus.Valid && state.IsPro
            ? _localization.GetString(state.IsCommercial
                ? "Loc.Config.General.CommercialActivateSuccess"
                : "Loc.Config.General.LicenseImportSuccess")
            : _localization.Format("Loc.Config.General.LicenseImportFailed", state.Status.ToString());
        return state;
    }

    public bool RemoveLicense()
    {
        // The "removed" message is shown whatever RemoveLicenseFile returns, so callers that need
        // to know the outcome must check the returned bool.
        var removed = _licenseManager.RemoveLicenseFile();
        RaiseLicensePropertiesChanged();
        LicenseFeedbackMessage = _localization.GetString("Loc.Config.General.LicenseRemoved");
        return removed;
    }

    public async Task<DiagnosticExportResult> ExportDiagnosticsAsync(string destinationZipPath, CancellationToken cancellationToken = default)
    {
        DiagnosticExportResult result;
        // An injected handler, when one is set, replaces the built-in collector completely.
        // Otherwise a new DiagnosticCollector gets the live config, the connected screens and the
        // current license state.
        if (_exportDiagnosticsHandler is not null)
        {
            result = await _exportDiagnosticsHandler(destinationZipPath, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var collector = new DiagnosticCollector();
            var input = new DiagnosticCollectionInput
            {
                Config = _config,
                Screens = _connectedScreens,
                LicenseState = _licenseManager.CurrentState
            };
            result = await collector.ExportAsync(input, destinationZipPath, cancellationToken).ConfigureAwait(false);
        }

        // On success the message prefers the path the collector reports and falls back to the
        // requested destination when that is null.
        DiagnosticFeedbackMessage = result.Succeeded
            ? _localization.Format("Loc.Config.General.ExportDiagnosticsSuccess", result.OutputZipPath ?? destinationZipPath)
            : _localization.Format("Loc.Config.General.ExportDiagnosticsFailed", result.ErrorMessage ?? "Unknown error");

        return result;
    }

    public async Task SaveNowAsync(CancellationToken cancellationToken = default)
    {
        // After Dispose this returns without saving, which matches the guard in
        // ScheduleDebouncedSave.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        Task? pendingSaveTask;
        // Under the lock the timer is stopped and the pending flag cleared, so
        // OnSaveDebounceElapsed cannot start another save. The in-flight task is captured here and
        // awaited outside the lock.
        lock (_saveLock)
        {
            _saveDebounceTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _hasPendingSave = false;
            pendingSaveTask = _activeSaveTask;
        }

        // Waits for the debounced save already running so the two writes do not overlap and this
        // full save finishes last.
        if (pendingSaveTask is not null && !pendingSaveTask.IsCompleted)
        {
            try
            {
                await pendingSaveTask.ConfigureAwait(false);
            }
            catch
            {
                // A failed earlier save must not prevent the user-initiated final save.
            }
        }

        // Writes the whole _config with the caller's token. Unlike PersistSnapshotAsync,
        // exceptions here reach the caller.
        await _configManager.SaveAsync(_config, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Interlocked.Exchange lets only the first caller continue, so repeated or concurrent
        // Dispose calls do nothing. The flag is set first, so the save paths stop at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _localization.LanguageChanged -= OnLanguageChanged;
        Update.Dispose();
        _licenseManager.LicenseChanged -= OnLicenseChanged;
        // The license manager is disposed only when this view model owns it. Otherwise the handler
        // is only detached.
        if (_ownsLicenseManager)
        {
            _licenseManager.Dispose();
        }

        _userStyleStore.StylesChanged -= OnUserStylesChanged;

        if (_musicController is not null)
        {
            _musicController.TrackChanged -= OnMusicControllerTrackChanged;
            _musicController.StateChanged -= OnMusicControllerStateChanged;
        }

        // A timer tick that is already queued still finds _disposed set in OnSaveDebounceElapsed
        // and returns without saving.
        _saveDebounceTimer.Dispose();

        // Swapping the field to null takes sole ownership of the source, so a concurrent
        // RefreshPreviewPhotosAsync cannot cancel or dispose the same instance.
        var photoScanCts = Interlocked.Exchange(ref _previewPhotoScanCts, null);
        if (photoScanCts is not null)
        {
            try
            {
                photoScanCts.Cancel();
            }
            catch
            {
                // disposed
            }

            photoScanCts.Dispose();
        }
    }

    private ScreenConfig GetOrCreateScreenConfig(ScreenInfo screen)
    {
        // On first use a ScreenConfig is created and stored in _config.Screens under ScreenKey. An
        // existing entry with a blank FriendlyName takes the screen's name.
        if (!_config.Screens.TryGetValue(screen.ScreenKey, out var screenConfig))
        {
            screenConfig = new ScreenConfig
            {
                ScreenKey = screen.ScreenKey,
                FriendlyName = screen.FriendlyName
            };
            _config.Screens[screen.ScreenKey] = screenConfig;
        }
        else if (string.IsNullOrWhiteSpace(screenConfig.FriendlyName))
        {
            screenConfig.FriendlyName = screen.FriendlyName;
        }

        // Osd is guaranteed non-null on return, so callers such as NotifyScreenConfigModified can
        // pass screenConfig.Osd without a check.
        screenConfig.Osd ??= new OsdConfig();
        return screenConfig;
    }

    private void SelectScreenCore(ScreenTopologyItemViewModel? item)
    {
        // Notifications stay suppressed while the selection and folder lists are rebuilt, so
        // callbacks fired during the rebuild neither push to a session nor schedule a save.
        _suppressNotifications = true;
        try
        {
            foreach (var screenItem in TopologyScreens)
            {
                // Matching is by reference, so exactly the passed item is selected. Passing null
                // deselects every item.
                screenItem.IsSelected = ReferenceEquals(screenItem, item);
            }

            _selectedScreenItem = item;
            // Selecting a screen with no stored entry adds one to _config through
            // GetOrCreateScreenConfig without scheduling a save.
            _selectedScreenConfig = item is null ? null : GetOrCreateScreenConfig(item.Screen);
            // Teaser and upsell state is cleared so a Pro teaser from the previous screen is not
            // carried over or reselected after a trial starts.
            _teaserStyleCard = null;
            _lastUpsellStyleId = null;
            ProStyleUpsellMessage = string.Empty;
            SelectedFolders.Clear();
            SelectedExcludedFolders.Clear();
            FolderValidationMessage = string.Empty;
            WatermarkValidationMessage = string.Empty;
            LutValidationMessage = string.Empty;

            if (_selectedScreenConfig is not null)
            {
                foreach (var folder in _selectedScreenConfig.Folders)
                {
                    // Each folder item reports later edits as a Folders change, which saves the
                    // config and rescans preview photos.
                    SelectedFolders.Add(new FolderSourceItemViewModel(folder, () => NotifyScreenConfigModified(ScreenConfigChangeKind.Folders)));
                }

                foreach (var path in _selectedScreenConfig.ExcludedFolders)
                {
                    SelectedExcludedFolders.Add(path);
                }
            }
        }
        finally
        {
            _suppressNotifications = false;
        }

        // These run after the flag is cleared so their notifications reach the view. The preview
        // scan is started without awaiting, and its errors are caught inside.
        RebuildOnlineGalleryProvidersForSelectedScreen();
        RaiseAllSelectedScreenPropertiesChanged();
        RaiseOnlineGalleryPropertiesChanged();
        _ = RefreshPreviewPhotosAsync();
    }

    private void RaiseAllSelectedScreenPropertiesChanged()
    {
        // Every selected-screen binding is raised so the view re-reads all values after a screen
        // switch. SyncSelectedStyleCardState runs partway through, before the style and LUT
        // notifications.
        OnPropertyChanged(nameof(SelectedScreenItem));
        OnPropertyChanged(nameof(SelectedScreenConfig));
        OnPropertyChanged(nameof(HasSelectedScreen));
        OnPropertyChanged(nameof(SelectedScreenHeader));
        OnPropertyChanged(nameof(SelectedScreenAspectRatio));
        OnPropertyChanged(nameof(SelectedScreenPreviewBadge));
        OnPropertyChanged(nameof(SelectedScreenEnabled));
        OnPropertyChanged(nameof(SelectedPlayOrder));
        OnPropertyChanged(nameof(SelectedDisplayMode));
        OnPropertyChanged(nameof(SelectedScaleMode));
        OnPropertyChanged(nameof(IsContainScaleMode));
        OnPropertyChanged(nameof(IsBackdropSelectorVisible));
        OnPropertyChanged(nameof(IsBlurredGlassTuningVisible));
        OnPropertyChanged(nameof(SelectedContainBackground));
        OnPropertyChanged(nameof(BlurStrength));
        OnPropertyChanged(nameof(BlurBrightnessPercent));
        SyncSelectedStyleCardState();
        OnPropertyChanged(nameof(SelectedLutPreset));
        OnPropertyChanged(nameof(SelectedStylePresetId));
        OnPropertyChanged(nameof(ApplyStyleRecommendedEffects));
        OnPropertyChanged(nameof(IsLutActive));
        OnPropertyChanged(nameof(IsCustomCubeLutSelected));
        OnPropertyChanged(nameof(CustomLutPath));
        OnPropertyChanged(nameof(HasCustomLutPath));
        OnPropertyChanged(nameof(LutIntensityPercent));
        OnPropertyChanged(nameof(VignetteStrengthPercent));
        OnPropertyChanged(nameof(FilmGrainStrengthPercent));
        OnPropertyChanged(nameof(SelectedParticleMode));
        OnPropertyChanged(nameof(IsParticleActive));
        OnPropertyChanged(nameof(ParticleSizePercent));
        OnPropertyChanged(nameof(ParticleCount));
        OnPropertyChanged(nameof(ParticleCountMaximum));
        OnPropertyChanged(nameof(ParticleOpacityPercent));
        OnPropertyChanged(nameof(SelectedOrientationMatch));
        OnPropertyChanged(nameof(IsAutoMatchOrientation));
        OnPropertyChanged(nameof(SquareAspectTolerancePercent));
        OnPropertyChanged(nameof(UseRandomStayDuration));
        OnPropertyChanged(nameof(UseFixedStayDuration));
        OnPropertyChanged(nameof(EnableKenBurnsMotion));
        OnPropertyChanged(nameof(SelectedKenBurnsMode));
        OnPropertyChanged(nameof(KenBurnsIntensityPercent));
        OnPropertyChanged(nameof(StayDurationSeconds));
        OnPropertyChanged(nameof(StayDurationMinSeconds));
        OnPropertyChanged(nameof(StayDurationMaxSeconds));
        OnPropertyChanged(nameof(SelectedTransitionType));
        RaiseTransitionProfilePropertiesChanged();
        RaisePreviewStylePropertiesChanged();
        OnPropertyChanged(nameof(OsdShowDate));
        OnPropertyChanged(nameof(OsdShowGps));
        OnPropertyChanged(nameof(OsdShowFileName));
        OnPropertyChanged(nameof(OsdShowProgressBar));
        OnPropertyChanged(nameof(OsdEnableGlassEffect));
        OnPropertyChanged(nameof(OsdEnableDropShadow));
        OnPropertyChanged(nameof(SelectedExifEntranceEffect));
        OnPropertyChanged(nameof(WatermarkImagePath));
        OnPropertyChanged(nameof(EffectiveWatermarkImagePath));
        OnPropertyChanged(nameof(HasWatermarkImage));
        OnPropertyChanged(nameof(SelectedWatermarkPosition));
        OnPropertyChanged(nameof(WatermarkSizePercent));
        OnPropertyChanged(nameof(WatermarkOpacityPercent));
    }

    private TransitionTuningProfile? GetSelectedTransitionProfile()
    {
        // A read-only lookup that returns null when no screen is selected or the random transition
        // is chosen, since there is no single profile to show then.
        if (_selectedScreenConfig is null || IsRandomTransitionSelected)
        {
            return null;
        }

        // A stored profile wins. Otherwise a recommended one is built for display only and never
        // written back. EasingType.OutCubic counts as no easing override.
        if (_selectedScreenConfig.TransitionProfiles?.TryGetValue(SelectedTransitionType, out var stored) == true
            && stored is not null)
        {
            return stored;
        }

        return TransitionTuningProfile.CreateRecommended(
            SelectedTransitionType,
            ScreenConfig.HasLegacyTransitionDurationOverride(_selectedScreenConfig.TransitionDurationSeconds)
                ? _selectedScreenConfig.TransitionDurationSeconds
                : null,
            _selectedScreenConfig.EasingType == EasingType.OutCubic
                ? null
                : _selectedScreenConfig.EasingType);
    }

    private TransitionTuningProfile? GetOrCreateSelectedTransitionProfile()
    {
        if (_selectedScreenConfig is null || IsRandomTransitionSelected)
        {
            return null;
        }

        // The write path. A null or empty dictionary is seeded from the legacy duration and
        // easing, with OutCubic treated as no override, so the first edit keeps the old per-screen
        // values.
        _selectedScreenConfig.TransitionProfiles ??= new Dictionary<TransitionType, TransitionTuningProfile>();
        if (_selectedScreenConfig.TransitionProfiles.Count == 0)
        {
            _selectedScreenConfig.TransitionProfiles = ScreenConfig.CreateDefaultTransitionProfiles(
                ScreenConfig.HasLegacyTransitionDurationOverride(_selectedScreenConfig.TransitionDurationSeconds)
                    ? _selectedScreenConfig.TransitionDurationSeconds
                    : null,
                _selectedScreenConfig.EasingType == EasingType.OutCubic
                    ? null
                    : _selectedScreenConfig.EasingType);
        }

        if (!_selectedScreenConfig.TransitionProfiles.TryGetValue(SelectedTransitionType, out var profile)
            || profile is null)
        {
            // A missing entry after seeding gets a plain recommended profile without the legacy
            // overrides and is stored, so the edit has somewhere to persist.
            profile = TransitionTuningProfile.CreateRecommended(SelectedTransitionType);
            _selectedScreenConfig.TransitionProfiles[SelectedTransitionType] = profile;
        }

        return profile;
    }

    private void SetSelectedTransitionProfileValue(
        string propertyName,
        Func<TransitionTuningProfile, double> getter,
        Action<TransitionTuningProfile, double> setter,
        double value,
        double minimum,
        double maximum)
    {
        // Shared setter for the numeric transition sliders. NaN or infinite input, or the random
        // transition, is ignored without side effects.
        if (!double.IsFinite(value) || IsRandomTransitionSelected)
        {
            return;
        }

        var profile = GetOrCreateSelectedTransitionProfile();
        if (profile is null)
        {
            return;
        }

        // Clamped to the range, then rounded to three decimals. For example, 1.23456 in [0.2, 3]
        // becomes 1.235. A value within 0.0005 of the stored one is treated as unchanged and
        // returns before any notification or save.
        var nextValue = Math.Round(Math.Clamp(value, minimum, maximum), 3);
        if (Math.Abs(getter(profile) - nextValue) < 0.0005)
        {
            return;
        }

        setter(profile, nextValue);
        // Sanitize runs after the write and before the notifications, so bindings read back the
        // profile as sanitized.
        profile.Sanitize();
        OnPropertyChanged(propertyName);
        OnPropertyChanged(nameof(TransitionProfiles));
        NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
    }


    private void RaiseTransitionProfilePropertiesChanged()
    {
        OnPropertyChanged(nameof(TransitionProfiles));
        OnPropertyChanged(nameof(IsSelectedTransitionProfileEditable));
        OnPropertyChanged(nameof(IsRandomTransitionSelected));
        OnPropertyChanged(nameof(IsRippleTransitionSelected));
        OnPropertyChanged(nameof(IsGlassRefractionSelected));
        OnPropertyChanged(nameof(IsWhipPanSelected));
        OnPropertyChanged(nameof(IsOpticalZoomSelected));
        OnPropertyChanged(nameof(IsPixelDissolveSelected));
        OnPropertyChanged(nameof(IsGlitchSelected));
        OnPropertyChanged(nameof(IsWipeTransitionSelected));
        OnPropertyChanged(nameof(TransitionDurationSeconds));
        OnPropertyChanged(nameof(SelectedEasingType));
        OnPropertyChanged(nameof(RippleAmplitudePercent));
        OnPropertyChanged(nameof(RippleWaveCount));
        OnPropertyChanged(nameof(GlassRefractionIntensityPercent));
        OnPropertyChanged(nameof(GlassBandWidthPercent));
        OnPropertyChanged(nameof(GlassAngleDegrees));
        OnPropertyChanged(nameof(WhipPanBlurStrengthPercent));
        OnPropertyChanged(nameof(WhipPanAngleDegrees));
        OnPropertyChanged(nameof(OpticalZoomAmountPercent));
        OnPropertyChanged(nameof(PixelDissolveBlockCount));
        OnPropertyChanged(nameof(GlitchIntensityPercent));
        OnPropertyChanged(nameof(WipeFeatherPercent));
    }

    private void NotifyScreenConfigModified(ScreenConfigChangeKind changeKind)
    {
        // Changes made while notifications are suppressed or with no selected screen are dropped
        // entirely, with no live update, event or save.
        if (_suppressNotifications || _selectedScreenConfig is null || _selectedScreenItem is null)
        {
            return;
        }

        var screenKey = _selectedScreenItem.ScreenKey;
        var screenConfig = _selectedScreenConfig;
        // The optional resolver finds the running session for this screen. A missing or disposed
        // session only skips the live update, and the event and save still happen.
        var session = _sessionResolver?.Invoke(screenKey);

        if (session is not null && !session.IsDisposed)
        {
            // The change kind is a flag set, so one call can carry several kinds, and each is
            // checked on its own.
            if (changeKind.HasFlag(ScreenConfigChangeKind.Playback))
            {
                session.UpdateOptions(SyveTor.App.Rendering.TransitionOptions.FromScreenConfig(screenConfig));
            }

            if (changeKind.HasFlag(ScreenConfigChangeKind.Osd))
            {
                session.UpdateOsdConfig(screenConfig.Osd);
            }
        }

        // Folder or enable changes refresh the screen card. The home notice is dismissed when this
        // screen now has valid folders and the notice is either not tied to a screen or tied to
        // this one, comparing keys case-insensitively.
        if (changeKind.HasFlag(ScreenConfigChangeKind.Folders) || changeKind.HasFlag(ScreenConfigChangeKind.Enabled))
        {
            UpdateScreenCardStatus(_selectedScreenItem);
            if (_selectedScreenItem.HasValidFolders
                && (string.IsNullOrEmpty(HomeNoticeScreenKey)
                    || string.Equals(HomeNoticeScreenKey, screenKey, StringComparison.OrdinalIgnoreCase)))
            {
                DismissHomeNotice();
            }

            OnPropertyChanged(nameof(HomeStatusSummary));
        }

        if (changeKind.HasFlag(ScreenConfigChangeKind.Folders))
        {
            _ = RefreshPreviewPhotosAsync();
        }

        // Raised for every change that passes the guard, before the save is scheduled.
        ScreenConfigChanged?.Invoke(this, new ScreenConfigChangedEventArgs(screenKey, screenConfig, changeKind));
        ScheduleDebouncedSave();
    }

    private void NotifyGlobalConfigModified()
    {
        if (_suppressNotifications)
        {
            return;
        }

        // Passes _config.Global itself to handlers, not a copy, and then schedules the same
        // debounced save as screen edits.
        GlobalConfigChanged?.Invoke(this, _config.Global);
        ScheduleDebouncedSave();
    }

    private void ScheduleDebouncedSave()
    {
        // After Dispose the timer is disposed, so changing it would fail. This guard returns
        // before that can happen.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        lock (_saveLock)
        {
            _hasPendingSave = true;
            // Each call restarts the one-shot timer with an infinite period, so a burst of edits
            // gives a single save _saveDebounceInterval after the last one.
            _saveDebounceTimer.Change(_saveDebounceInterval, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnSaveDebounceElapsed(object? state)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        lock (_saveLock)
        {
            // The flag is checked again under the lock because SaveNowAsync may have cleared it
            // after the timer fired.
            if (!_hasPendingSave)
            {
                return;
            }

            _hasPendingSave = false;
            // The task is stored so SaveNowAsync can await it. It is started inside the lock, so a
            // save is recorded before another tick or SaveNowAsync can read the field.
            _activeSaveTask = PersistSnapshotAsync();
        }
    }

    /// <summary>
    /// Runs with no cancellation token, and exceptions never escape. SaveCompleted reports null on
    /// success or the caught exception on failure.
    /// </summary>
    private async Task PersistSnapshotAsync()
    {
        try
        {
            await _configManager.SaveAsync(_config).ConfigureAwait(false);
            SaveCompleted?.Invoke(this, null);
        }
        catch (Exception exception)
        {
            SaveCompleted?.Invoke(this, exception);
        }
    }

    /// <summary>
    /// Samples two preview photos from the selected screen's folders off the UI thread. A newer
    /// request cancels this one, and a result is applied only while its version is still the
    /// latest. Errors leave the previous photos in place.
    /// </summary>
    private async Task RefreshPreviewPhotosAsync()
    {
        var scanCts = new CancellationTokenSource();
        // The new source replaces the old one atomically. The previous scan is cancelled and its
        // source disposed, so only the latest request keeps running.
        var previousCts = Interlocked.Exchange(ref _previewPhotoScanCts, scanCts);
        if (previousCts is not null)
        {
            previousCts.Cancel();
            previousCts.Dispose();
        }

        // Each call takes the next version number. For example, if call A gets 5 and a later call
        // B gets 6, A compares 5 with 6 when it finishes and discards its photos.
        var version = Interlocked.Increment(ref _previewPhotoScanVersion);
        // A copy taken here: the UI thread may edit the live folder lists while the scan runs.
        var screenConfig = _selectedScreenConfig?.Clone();
        IsPreviewPhotoLoading = true;
        try
        {
            var token = scanCts.Token;
            var sampled = screenConfig is null
                ? Array.Empty<string>()
                : await Task.Run(() => PreviewPhotoSampler.SampleRandomPhotos(screenConfig, cancellationToken: token), token);
            if (version != Volatile.Read(ref _previewPhotoScanVersion))
            {
                return;
            }

            // Paths are ordered by the screen's play order, with Shuffle when no screen is
            // selected. With one photo, B repeats A. With none, both are null and the list is
            // empty.
            var ordered = PreviewPhotoSequence.OrderPaths(sampled, screenConfig?.PlayOrder ?? PlayOrder.Shuffle);
            PreviewPhotoPaths = ordered;
            PreviewPhotoAPath = ordered.Count > 0 ? ordered[0] : null;
            PreviewPhotoBPath = ordered.Count > 1 ? ordered[1] : PreviewPhotoAPath;
        }
        catch
        {
            // Cancelled or failed scans keep the current preview photos.
        }
        finally
        {
            // Only the newest request clears the loading state, so an older scan finishing late
            // does not end the loading shown for a newer one.
            if (version == Volatile.Read(ref _previewPhotoScanVersion))
            {
                IsPreviewPhotoLoading = false;
            }
        }
    }
}

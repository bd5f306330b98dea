/*
 * Turns user actions on the configuration window into changes on the shared config and on
 * observable collections, then raises property-change notifications so bound views refresh. Engine
 * limits write straight to the global config. Screen operations rebuild or re-lay out the topology
 * items from the connected screens and delegate play and stop to injected handlers. Folder,
 * watermark, LUT and style operations act only on the selected screen's config and report each
 * change through NotifyScreenConfigModified with a change kind. Style selection, licensing upsells
 * and import or export share the upsell message, the last upsell id and the teaser card, so each
 * action resets or sets them together.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using SyveTor.App.Core;
using SyveTor.App.Services;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Media;
using SyveTor.Core.Styles;
using Wpf.Ui.Appearance;

namespace SyveTor.App.ViewModels;

/// <summary>
/// Backs <c>ConfigWindow.xaml</c>. Splits work into three contexts:
///
/// 1. <b>Global engine context</b> &#8212; VRAM budget + max decode dim bound to
///    the global config.
/// 2. <b>HOME topology context</b> &#8212; live display snapshot
///    (<see cref="UpdateScreens"/>), selection, play/stop and configure navigation.
/// 3. <b>DISPLAY settings</b> &#8212; per-display binding to
///    <see cref="ScreenConfig"/> for the currently selected monitor.
/// </summary>
public sealed partial class ConfigWindowViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Non-blocking feedback for config page actions.
    /// </summary>
    public string DiagnosticFeedbackMessage
    {
        get => _diagnosticFeedbackMessage;
        private set
        {
            // Ordinal comparison skips redundant notifications, so setting the same text twice
            // raises nothing.
            if (string.Equals(_diagnosticFeedbackMessage, value, StringComparison.Ordinal))
            {
                return;
            }

            _diagnosticFeedbackMessage = value;
            // HasDiagnosticFeedback is derived from the same field, so it is raised alongside to
            // keep bindings in step.
            OnPropertyChanged(nameof(DiagnosticFeedbackMessage));
            OnPropertyChanged(nameof(HasDiagnosticFeedback));
        }
    }

    public bool HasDiagnosticFeedback => !string.IsNullOrEmpty(_diagnosticFeedbackMessage);

    public int VramBudgetMb
    {
        get => _config.Global.VramBudgetMb;
        set
        {
            // The comparison below runs on the clamped value, so an out-of-range input that clamps
            // to the stored budget raises no notification and marks nothing modified.
            var clamped = Math.Clamp(value, GlobalConfig.MinVramBudgetMb, GlobalConfig.MaxVramBudgetMb);
            if (_config.Global.VramBudgetMb == clamped)
            {
                return;
            }

            _config.Global.VramBudgetMb = clamped;
            OnPropertyChanged(nameof(VramBudgetMb));
            // Separate from the property notification: this flags the global section of the config
            // as changed.
            NotifyGlobalConfigModified();
        }
    }

    public int MaxDecodeDimension
    {
        get => _config.Global.MaxDecodeDimension;
        set
        {
            // Clamped to the allowed range before comparing, in the same way as VramBudgetMb.
            var clamped = Math.Clamp(
                value,
                GlobalConfig.MinAllowedDecodeDimension,
                GlobalConfig.MaxAllowedDecodeDimension);
            if (_config.Global.MaxDecodeDimension == clamped)
            {
                return;
            }

            _config.Global.MaxDecodeDimension = clamped;
            OnPropertyChanged(nameof(MaxDecodeDimension));
            NotifyGlobalConfigModified();
        }
    }

    /// <summary>
    /// Refreshes the topology snapshot from the given screens.
    /// </summary>
    public void UpdateScreens(IReadOnlyList<ScreenInfo> screens, double canvasWidth, double canvasHeight)
    {
        ArgumentNullException.ThrowIfNull(screens);

        // Copied to an array so later layout passes and identify requests use this snapshot, not
        // the caller's list.
        _connectedScreens = screens.ToArray();
        // Each canvas dimension is kept only when positive, so a zero or negative size reuses the
        // last known value for that axis.
        if (canvasWidth > 0)
        {
            _topologyCanvasWidth = canvasWidth;
        }

        if (canvasHeight > 0)
        {
            _topologyCanvasHeight = canvasHeight;
        }

        // The key is captured before the items are rebuilt so the same monitor can be reselected
        // after the refresh.
        var previousSelectedKey = _selectedScreenItem?.ScreenKey;
        var layout = DisplayTopologyLayout.ComputeLayout(
            _connectedScreens,
            _topologyCanvasWidth,
            _topologyCanvasHeight);

        TopologyScreens.Clear();
        foreach (var slot in layout)
        {
            // New screens get a config entry here, and the card shows that config's Enabled flag.
            var config = GetOrCreateScreenConfig(slot.Screen);
            var item = new ScreenTopologyItemViewModel(slot.Screen, config.Enabled)
            {
                Left = slot.Left,
                Top = slot.Top,
                Width = slot.Width,
                Height = slot.Height,
                PrimaryBadgeText = _localization.GetString("Loc.Config.Topology.PrimaryBadge"),
                OrientationLabel = GetOrientationLabel(slot.Screen.Orientation),
            };

            TopologyScreens.Add(item);
        }

        // Selection fallback order: the previously selected key (case-insensitive), then the
        // primary screen, then the first card. With no screens, null is passed.
        var preferredSelection = TopologyScreens.FirstOrDefault(
                                     s => string.Equals(s.ScreenKey, previousSelectedKey, StringComparison.OrdinalIgnoreCase)) ??
                                 TopologyScreens.FirstOrDefault(s => s.IsPrimary) ??
                                 TopologyScreens.FirstOrDefault();

        SelectScreenCore(preferredSelection);
        // Status must be refreshed after rebuilding because the new cards start without the
        // playback state.
        RefreshPlaybackStates();
        OnPropertyChanged(nameof(HasScreens));
    }

    public void RefreshPlaybackStates()
    {
        // Updates each card's status, then raises the aggregate properties computed from all
        // cards.
        foreach (var item in TopologyScreens)
        {
            UpdateScreenCardStatus(item);
        }

        OnPropertyChanged(nameof(IsAnyScreenPlaying));
        OnPropertyChanged(nameof(PlayingScreenCount));
        OnPropertyChanged(nameof(HomeStatusSummary));
    }

    /// <summary>
    /// Returns true only when playback ends up running for the screen. Stopping a playing screen
    /// returns false.
    /// </summary>
    public bool ToggleScreenPlayback(string screenKey, bool minimizeOnStart = true)
    {
        if (string.IsNullOrWhiteSpace(screenKey))
        {
            return false;
        }

        var screen = TopologyScreens.FirstOrDefault(
            s => string.Equals(s.ScreenKey, screenKey, StringComparison.OrdinalIgnoreCase));
        // An injected query takes precedence. Without it, the card's own IsPlaying is used, and an
        // unknown key counts as not playing.
        var playing = _isScreenPlayingQuery?.Invoke(screenKey) ?? screen?.IsPlaying == true;

        if (playing)
        {
            _stopScreenPlaybackHandler?.Invoke(screenKey);
            DismissHomeNotice();
            RefreshPlaybackStates();
            return false;
        }

        if (_startScreenPlaybackHandler is null)
        {
            return false;
        }

        // Without a start handler, the method returns false above without changing state.
        // Otherwise the returned status decides the notice and the minimize request.
        var status = _startScreenPlaybackHandler(screenKey);
        RefreshPlaybackStates();

        // AlreadyPlaying counts as success, so a second start still minimizes and clears the
        // notice.
        if (status is ScreenPlaybackStartStatus.Started or ScreenPlaybackStartStatus.AlreadyPlaying)
        {
            DismissHomeNotice();
            if (minimizeOnStart)
            {
                MinimizeRequested?.Invoke(this, EventArgs.Empty);
            }

            return true;
        }

        if (status == ScreenPlaybackStartStatus.NoValidFolders)
        {
            // When the key has no card, the notice falls back to display number 1.
            var displayIndex = screen?.DisplayIndex ?? 1;
            HomeNoticeScreenKey = screenKey;
            HomeNoticeMessage = FormatLocalized("Loc.Home.Notice.NoFoldersSingle", displayIndex);
        }

        // Statuses other than NoValidFolders fail silently, leaving any existing notice unchanged.
        return false;
    }

    public bool PlayAllScreens(bool minimizeOnSuccess = true)
    {
        return StartAllScreensPlayback(minimizeOnSuccess);
    }

    private bool StartAllScreensPlayback(bool minimizeOnSuccess)
    {
        if (_startAllScreensPlaybackHandler is null)
        {
            return false;
        }

        var startedCount = _startAllScreensPlaybackHandler();
        RefreshPlaybackStates();

        // Success also covers the case where nothing new started but some screen was already
        // playing.
        if (startedCount > 0 || IsAnyScreenPlaying)
        {
            DismissHomeNotice();
            if (minimizeOnSuccess)
            {
                MinimizeRequested?.Invoke(this, EventArgs.Empty);
            }

            return true;
        }

        // The notice points at the first screen without valid folders, or at the first screen when
        // all have them, so NavigateToNoticeScreen has a target.
        var noticeScreen = TopologyScreens.FirstOrDefault(s => !s.HasValidFolders) ?? TopologyScreens.FirstOrDefault();
        HomeNoticeScreenKey = noticeScreen?.ScreenKey;
        HomeNoticeMessage = _localization.GetString("Loc.Home.Notice.NoFoldersAll");
        return false;
    }

    public void StopAllScreens()
    {
        // The stop-all handler is optional, but the notice and card states are reset either way.
        _stopAllScreensPlaybackHandler?.Invoke();
        DismissHomeNotice();
        RefreshPlaybackStates();
    }

    public void RequestConfigureScreen(string screenKey)
    {
        if (string.IsNullOrWhiteSpace(screenKey))
        {
            return;
        }

        DismissHomeNotice();
        // Selection happens before raising the navigation event so the display page binds to this
        // screen's config. An unknown key leaves the selection unchanged but still navigates.
        SelectScreenByKey(screenKey);
        NavigateToDisplayRequested?.Invoke(this, screenKey);
    }

    public void NavigateToNoticeScreen()
    {
        // Without a stored notice key, this navigates to the first card. With no cards, it does
        // nothing.
        var screenKey = HomeNoticeScreenKey
                        ?? TopologyScreens.FirstOrDefault()?.ScreenKey;
        if (!string.IsNullOrWhiteSpace(screenKey))
        {
            RequestConfigureScreen(screenKey);
        }
    }

    public void DismissHomeNotice()
    {
        HomeNoticeMessage = string.Empty;
        HomeNoticeScreenKey = null;
    }

    /// <summary>
    /// Re-applies the relative topology layout for the given canvas dimensions.
    /// </summary>
    public void UpdateTopologyCanvasSize(double canvasWidth, double canvasHeight)
    {
        // Unlike UpdateScreens, a non-positive width or height ignores the whole call.
        if (canvasWidth <= 0 || canvasHeight <= 0)
        {
            return;
        }

        _topologyCanvasWidth = canvasWidth;
        _topologyCanvasHeight = canvasHeight;

        // Cards are updated in place by index. This relies on ComputeLayout returning slots in the
        // same order as when TopologyScreens was built from the same screens.
        var layout = DisplayTopologyLayout.ComputeLayout(_connectedScreens, canvasWidth, canvasHeight);
        // The loop stops at the shorter of the two lists if the counts differ.
        for (var i = 0; i < layout.Count && i < TopologyScreens.Count; i++)
        {
            TopologyScreens[i].Left = layout[i].Left;
            TopologyScreens[i].Top = layout[i].Top;
            TopologyScreens[i].Width = layout[i].Width;
            TopologyScreens[i].Height = layout[i].Height;
        }
    }

    /// <summary>
    /// Selects a topology item when the given screen key is present in the current layout.
    /// </summary>
    public bool SelectScreenByKey(string screenKey)
    {
        var candidate = TopologyScreens.FirstOrDefault(
            s => string.Equals(s.ScreenKey, screenKey, StringComparison.OrdinalIgnoreCase));
        if (candidate is null)
        {
            return false;
        }

        SelectScreenCore(candidate);
        return true;
    }

    /// <summary>
    /// Raises <see cref="IdentifyScreensRequested"/> with the connected screens.
    /// </summary>
    public void RequestIdentifyScreens()
    {
        // The event is not raised when no screens are connected.
        if (_connectedScreens.Count > 0)
        {
            IdentifyScreensRequested?.Invoke(this, _connectedScreens);
        }
    }

    /// <summary>
    /// Validates and adds a folder to the currently selected display's source list.
    /// Returns true on success, false when the path is rejected by security validation
    /// or duplicates an existing entry.
    /// </summary>
    public bool TryAddFolder(string rawPath, bool includeSubdirectories = true)
    {
        if (_selectedScreenConfig is null)
        {
            return false;
        }

        // Only the normalized path from the validator is stored or compared, so the same folder
        // written in different forms is detected as a duplicate.
        var validation = PathSecurityValidator.ValidatePhotoFolderPath(rawPath);
        if (!validation.IsValid)
        {
            FolderValidationMessage = _localization.GetString("Loc.Config.Folders.InvalidPath");
            return false;
        }

        // A duplicate clears the message and returns false: it is not shown as an error, just
        // ignored.
        if (_selectedScreenConfig.Folders.Any(f =>
                string.Equals(f.Path, validation.NormalizedPath, StringComparison.OrdinalIgnoreCase)))
        {
            FolderValidationMessage = string.Empty;
            return false;
        }

        var source = new FolderSource
        {
            Path = validation.NormalizedPath,
            IncludeSubdirectories = includeSubdirectories,
            IsEnabled = true,
        };

        _selectedScreenConfig.Folders.Add(source);
        // The item view model receives a callback so later edits on the item, such as toggling it,
        // also mark the folders as modified.
        SelectedFolders.Add(new FolderSourceItemViewModel(source,
            () => NotifyScreenConfigModified(ScreenConfigChangeKind.Folders)));

        FolderValidationMessage = string.Empty;
        // Model and view collection are both updated before notifying, so they stay in the same
        // order.
        NotifyScreenConfigModified(ScreenConfigChangeKind.Folders);
        return true;
    }

    /// <summary>
    /// Each dropped path is counted as accepted, rejected, or neither. For example, three drops of
    /// one new folder, one duplicate and one missing directory give (1, 1): the duplicate counts in
    /// neither.
    /// </summary>
    public (int Accepted, int Rejected) AddDroppedFolders(
        IEnumerable<string> droppedPaths,
        bool requireExistingDirectory = true)
    {
        ArgumentNullException.ThrowIfNull(droppedPaths);

        var accepted = 0;
        var rejected = 0;
        foreach (var droppedPath in droppedPaths)
        {
            if (string.IsNullOrWhiteSpace(droppedPath))
            {
                rejected++;
                continue;
            }

            // The existence check is skipped when the caller passes false, leaving only the
            // validator's rules.
            if (requireExistingDirectory && !Directory.Exists(droppedPath))
            {
                rejected++;
                continue;
            }

            if (TryAddFolder(droppedPath))
            {
                accepted++;
            }
            else if (!PathSecurityValidator.ValidatePhotoFolderPath(droppedPath).IsValid)
            {
                rejected++;
            }
        }

        // Any rejection shows the invalid-path message, overriding messages set by the individual
        // TryAddFolder calls. With no accepted and no rejected paths, the message is left as it
        // is.
        if (accepted > 0 && rejected == 0)
        {
            FolderValidationMessage = string.Empty;
        }
        else if (rejected > 0)
        {
            FolderValidationMessage = _localization.GetString("Loc.Config.Folders.InvalidPath");
        }

        return (accepted, rejected);
    }

    public bool RemoveFolder(FolderSourceItemViewModel item)
    {
        if (_selectedScreenConfig is null || item is null)
        {
            return false;
        }

        // The view collection is checked first, so an item not shown for the selected screen
        // leaves the model untouched.
        if (!SelectedFolders.Remove(item))
        {
            return false;
        }

        // The model is removed by reference through the item's Model, not by path.
        _selectedScreenConfig.Folders.Remove(item.Model);
        FolderValidationMessage = string.Empty;
        NotifyScreenConfigModified(ScreenConfigChangeKind.Folders);
        return true;
    }

    public bool ClearFolders()
    {
        // Returns false when there is nothing to clear, so no modification is signaled.
        if (_selectedScreenConfig is null || SelectedFolders.Count == 0)
        {
            return false;
        }

        _selectedScreenConfig.Folders.Clear();
        SelectedFolders.Clear();
        FolderValidationMessage = string.Empty;
        NotifyScreenConfigModified(ScreenConfigChangeKind.Folders);
        return true;
    }

    /// <summary>
    /// Adds an excluded folder path to the currently selected display.
    /// Validates the path using the same security rules as photo folders.
    /// </summary>
    public bool TryAddExcludedFolder(string rawPath)
    {
        if (_selectedScreenConfig is null)
        {
            return false;
        }

        var validation = PathSecurityValidator.ValidatePhotoFolderPath(rawPath);
        if (!validation.IsValid)
        {
            FolderValidationMessage = _localization.GetString("Loc.Config.Folders.InvalidPath");
            return false;
        }

        // Duplicates are matched case-insensitively against the normalized path, and the
        // normalized form is stored in both lists.
        if (_selectedScreenConfig.ExcludedFolders.Any(p =>
                string.Equals(p, validation.NormalizedPath, StringComparison.OrdinalIgnoreCase)))
        {
            FolderValidationMessage = string.Empty;
            return false;
        }

        _selectedScreenConfig.ExcludedFolders.Add(validation.NormalizedPath);
        SelectedExcludedFolders.Add(validation.NormalizedPath);

        FolderValidationMessage = string.Empty;
        NotifyScreenConfigModified(ScreenConfigChangeKind.Folders);
        return true;
    }

    /// <summary>
    /// Removes an excluded folder path from the currently selected display.
    /// </summary>
    public bool RemoveExcludedFolder(string folderPath)
    {
        if (_selectedScreenConfig is null || string.IsNullOrWhiteSpace(folderPath))
        {
            return false;
        }

        // The model entry is located case-insensitively. The view list removal below uses the
        // given string as passed.
        var idx = _selectedScreenConfig.ExcludedFolders.FindIndex(p =>
            string.Equals(p, folderPath, StringComparison.OrdinalIgnoreCase));
        if (idx < 0)
        {
            return false;
        }

        _selectedScreenConfig.ExcludedFolders.RemoveAt(idx);
        SelectedExcludedFolders.Remove(folderPath);
        FolderValidationMessage = string.Empty;
        NotifyScreenConfigModified(ScreenConfigChangeKind.Folders);
        return true;
    }

    /// <summary>
    /// Validates and applies a watermark PNG path to the currently selected screen, or clears
    /// the overlay when <paramref name="rawPath"/> is null or whitespace. Rejects any path that
    /// fails the file-path security validation.
    /// </summary>
    public bool TrySetWatermarkPath(string rawPath)
    {
        if (_selectedScreenConfig is null)
        {
            return false;
        }

        // A blank path is treated as a request to clear the watermark and reports success.
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            ClearWatermark();
            return true;
        }

        var validation = PathSecurityValidator.ValidateWatermarkFilePath(rawPath);
        if (!validation.IsValid)
        {
            WatermarkValidationMessage = _localization.GetString("Loc.Config.Osd.InvalidWatermark");
            return false;
        }

        // The path is stored in its normalized form, and the three dependent properties are raised
        // together because they all read this value.
        _selectedScreenConfig.Osd.WatermarkImagePath = validation.NormalizedPath;
        WatermarkValidationMessage = string.Empty;
        OnPropertyChanged(nameof(WatermarkImagePath));
        OnPropertyChanged(nameof(EffectiveWatermarkImagePath));
        OnPropertyChanged(nameof(HasWatermarkImage));
        NotifyScreenConfigModified(ScreenConfigChangeKind.Osd);
        return true;
    }

    public void ClearWatermark()
    {
        if (_selectedScreenConfig is null)
        {
            return;
        }

        // Notifications and the modification flag are raised only when a path was actually set.
        // The validation message is cleared in every case.
        var hadPath = !string.IsNullOrEmpty(_selectedScreenConfig.Osd.WatermarkImagePath);
        _selectedScreenConfig.Osd.WatermarkImagePath = null;
        WatermarkValidationMessage = string.Empty;
        if (hadPath)
        {
            OnPropertyChanged(nameof(WatermarkImagePath));
            OnPropertyChanged(nameof(EffectiveWatermarkImagePath));
            OnPropertyChanged(nameof(HasWatermarkImage));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Osd);
        }
    }

    /// <summary>
    /// Validates a custom LUT (.cube) path—or clears it when blank—then applies it to the
    /// selected display's post-effect settings.
    /// </summary>
    public bool TrySetCustomLutPath(string rawPath)
    {
        if (_selectedScreenConfig is null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(rawPath))
        {
            ClearCustomLut();
            return true;
        }

        var validation = PathSecurityValidator.ValidateLutFilePath(rawPath);
        if (!validation.IsValid)
        {
            LutValidationMessage = _localization.GetString("Loc.Config.Effects.InvalidLut");
            return false;
        }

        // A custom cube replaces any catalog style: the preset switches to CustomCube and the
        // style id is nulled, so export and delete do not treat it as a catalog style.
        _selectedScreenConfig.PostEffects.CustomLutPath = validation.NormalizedPath;
        _selectedScreenConfig.PostEffects.LutPreset = ColorLutPreset.CustomCube;
        _selectedScreenConfig.PostEffects.StylePresetId = null;
        LutValidationMessage = string.Empty;
        // Any pending upsell is dismissed, since a cube path was accepted.
        ProStyleUpsellMessage = string.Empty;
        _lastUpsellStyleId = null;
        SyncSelectedStyleCardState();
        OnPropertyChanged(nameof(CustomLutPath));
        OnPropertyChanged(nameof(HasCustomLutPath));
        OnPropertyChanged(nameof(SelectedLutPreset));
        OnPropertyChanged(nameof(SelectedStylePresetId));
        OnPropertyChanged(nameof(IsLutActive));
        OnPropertyChanged(nameof(IsCustomCubeLutSelected));
        // LUT changes are reported as Playback changes, not Osd.
        NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        return true;
    }

    /// <summary>
    /// Switches the visible preset category tab.
    /// </summary>
    public void SelectStyleCategory(string categoryKey)
    {
        // A blank key, the already-selected key (case-insensitive) or a key with no matching
        // filter leaves the selection as it is.
        if (string.IsNullOrWhiteSpace(categoryKey) ||
            string.Equals(_selectedStyleCategoryKey, categoryKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var target = StyleCategoryFilters.FirstOrDefault(
            f => string.Equals(f.Key, categoryKey, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            return;
        }

        // The filter's own key is stored, so casing follows the filter list rather than the
        // caller.
        _selectedStyleCategoryKey = target.Key;
        foreach (var filter in StyleCategoryFilters)
        {
            // Reference comparison ensures exactly one filter is marked selected.
            filter.IsSelected = ReferenceEquals(filter, target);
        }

        RebuildFilteredStylePresets();
        OnPropertyChanged(nameof(SelectedStyleCategoryKey));
    }

    /// <summary>
    /// Selects a style from the gallery. Locked styles show an upsell message instead;
    /// when recommended effects are enabled, the style's recipe defaults are applied.
    /// </summary>
    public bool SelectStylePreset(StylePresetCardItem? item)
    {
        // Returns true only when the style was applied. A locked card returns false and leaves the
        // screen config unchanged.
        if (_selectedScreenConfig is null || item is null)
        {
            return false;
        }

        if (item.IsLocked)
        {
            _lastUpsellStyleId = item.Id;
            // Only locked catalog styles with a recipe become the teaser card that the preview
            // shows. Locked custom-cube cards and recipe-less cards only get a message.
            if (!item.IsCustomCube && item.Recipe is not null)
            {
                _teaserStyleCard = item;
                ProStyleUpsellMessage = FormatLocalized("Loc.Config.Effects.ProStyleTeaserUpsell", item.DisplayName);
            }
            else
            {
                _teaserStyleCard = null;
                ProStyleUpsellMessage = item.IsCustomCube
                    ? _localization.GetString("Loc.Config.Effects.ProCustomCubeUpsell")
                    : FormatLocalized("Loc.Config.Effects.ProStyleUpsell", item.DisplayName);
            }

            RaisePreviewStylePropertiesChanged();
            return false;
        }

        _teaserStyleCard = null;

        _lastUpsellStyleId = null;
        ProStyleUpsellMessage = string.Empty;

        _selectedScreenConfig.PostEffects.LutPreset = item.LutPreset;
        // None and CustomCube store no style id. Any other preset stores the card id, which
        // ResolveActiveExportableRecipe later reads.
        _selectedScreenConfig.PostEffects.StylePresetId = item.LutPreset == ColorLutPreset.None
                                                            || item.LutPreset == ColorLutPreset.CustomCube
            ? null
            : item.Id;

        // A custom-cube card keeps any LUT validation message, since its path may still be
        // invalid.
        if (!item.IsCustomCube)
        {
            LutValidationMessage = string.Empty;
        }

        // Recipe defaults overwrite intensity, vignette and grain only when this per-screen option
        // is on. Picking None with it on zeroes vignette and grain but keeps the intensity.
        if (_selectedScreenConfig.PostEffects.ApplyStyleRecommendedEffects)
        {
            if (item.Recipe is not null)
            {
                _selectedScreenConfig.PostEffects.LutIntensity = item.Recipe.Effects.DefaultIntensity;
                _selectedScreenConfig.PostEffects.VignetteStrength = item.Recipe.Effects.RecommendedVignette;
                _selectedScreenConfig.PostEffects.FilmGrainStrength = item.Recipe.Effects.RecommendedFilmGrain;
            }
            else if (item.LutPreset == ColorLutPreset.None)
            {
                _selectedScreenConfig.PostEffects.VignetteStrength = 0f;
                _selectedScreenConfig.PostEffects.FilmGrainStrength = 0f;
            }

            OnPropertyChanged(nameof(LutIntensityPercent));
            OnPropertyChanged(nameof(VignetteStrengthPercent));
            OnPropertyChanged(nameof(FilmGrainStrengthPercent));
        }

        SyncSelectedStyleCardState();
        OnPropertyChanged(nameof(SelectedLutPreset));
        OnPropertyChanged(nameof(SelectedStylePresetId));
        OnPropertyChanged(nameof(IsLutActive));
        OnPropertyChanged(nameof(IsCustomCubeLutSelected));
        RaisePreviewStylePropertiesChanged();
        NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        return true;
    }

    public void ClearStyleTeaser()
    {
        // Does nothing when neither a teaser nor an upsell message is showing, which avoids a
        // redundant preview refresh.
        if (_teaserStyleCard is null && string.IsNullOrEmpty(ProStyleUpsellMessage))
        {
            return;
        }

        _teaserStyleCard = null;
        _lastUpsellStyleId = null;
        ProStyleUpsellMessage = string.Empty;
        RaisePreviewStylePropertiesChanged();
    }

    public void NotifyCustomCubeRequiresPro()
    {
        // The fixed markers here record the upsell reason in the same field that otherwise holds a
        // style id.
        _lastUpsellStyleId = "custom-cube";
        ProStyleUpsellMessage = _localization.GetString("Loc.Config.Effects.ProCustomCubeUpsell");
    }

    public void NotifyStyleImportExportRequiresPro()
    {
        _lastUpsellStyleId = "import-export";
        ProStyleUpsellMessage = _localization.GetString("Loc.Config.Effects.ProImportExportUpsell");
    }

    public void DismissProStyleUpsell()
    {
        _lastUpsellStyleId = null;
        ProStyleUpsellMessage = string.Empty;
    }

    /// <summary>
    /// Applies a preset by stable id.
    /// </summary>
    public bool TrySelectStyleById(string styleId)
    {
        if (string.IsNullOrWhiteSpace(styleId))
        {
            return false;
        }

        // The cards are rebuilt before the lookup so styles added since the last build can be
        // found. The id is trimmed and compared case-insensitively.
        _allStylePresets = BuildStylePresetCards();
        RebuildFilteredStylePresets();
        var target = _allStylePresets.FirstOrDefault(
            p => string.Equals(p.Id, styleId.Trim(), StringComparison.OrdinalIgnoreCase));
        // A locked match returns false through SelectStylePreset, which shows the upsell.
        return target is not null && SelectStylePreset(target);
    }

    public bool TryImportStylesFromJsonFile(string filePath)
    {
        // The license is checked before the path, so a user without the license always sees the
        // upsell, even with an empty path.
        if (!_licenseManager.CanImportExportStyles)
        {
            NotifyStyleImportExportRequiresPro();
            return false;
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var result = _userStyleStore.ImportFromJsonFile(filePath);
        // An import that succeeds with zero styles is reported as a failure. A missing error text
        // falls back to a fixed string.
        if (!result.Succeeded || result.ImportedStyles.Count == 0)
        {
            IsStyleTransferFeedbackError = true;
            StyleTransferFeedbackMessage = FormatLocalized(
                "Loc.Config.Effects.StyleImportFailed",
                result.ErrorMessage ?? "Invalid JSON");
            return false;
        }

        ProStyleUpsellMessage = string.Empty;
        _lastUpsellStyleId = null;
        IsStyleTransferFeedbackError = false;
        StyleTransferFeedbackMessage = FormatLocalized(
            "Loc.Config.Effects.StyleImportSuccess",
            result.ImportedStyles.Count);

        // The first imported style is selected only if the current card list already contains its
        // id. Otherwise, the import still returns true.
        var firstImported = _allStylePresets.FirstOrDefault(
            c => string.Equals(c.Id, result.ImportedStyles[0].Id, StringComparison.OrdinalIgnoreCase));
        if (firstImported is not null)
        {
            SelectStylePreset(firstImported);
        }

        return true;
    }

    public bool TryExportSelectedStyleToJsonFile(string destinationPath)
    {
        if (!_licenseManager.CanImportExportStyles)
        {
            NotifyStyleImportExportRequiresPro();
            return false;
        }

        // There is nothing to export when no preset or a custom cube is active. The licensing
        // check runs first.
        var recipe = ResolveActiveExportableRecipe();
        if (recipe is null || string.IsNullOrWhiteSpace(destinationPath))
        {
            return false;
        }

        // Export errors are caught and shown as feedback text instead of propagating.
        try
        {
            UserStyleStore.ExportStyleToJsonFile(recipe, destinationPath);
            ProStyleUpsellMessage = string.Empty;
            _lastUpsellStyleId = null;
            IsStyleTransferFeedbackError = false;
            StyleTransferFeedbackMessage = FormatLocalized(
                "Loc.Config.Effects.StyleExportSuccess",
                Path.GetFileName(destinationPath));
            return true;
        }
        catch (Exception ex)
        {
            IsStyleTransferFeedbackError = true;
            StyleTransferFeedbackMessage = FormatLocalized("Loc.Config.Effects.StyleExportFailed", ex.Message);
            return false;
        }
    }

    public bool TryExportSelectedStyleToCubeFile(string destinationPath)
    {
        if (!_licenseManager.CanImportExportStyles)
        {
            NotifyStyleImportExportRequiresPro();
            return false;
        }

        var recipe = ResolveActiveExportableRecipe();
        if (recipe is null || string.IsNullOrWhiteSpace(destinationPath))
        {
            return false;
        }

        try
        {
            // Same flow as the JSON export, writing the recipe as a cube file.
            UserStyleStore.ExportStyleToCubeFile(recipe, destinationPath);
            ProStyleUpsellMessage = string.Empty;
            _lastUpsellStyleId = null;
            IsStyleTransferFeedbackError = false;
            StyleTransferFeedbackMessage = FormatLocalized(
                "Loc.Config.Effects.StyleExportSuccess",
                Path.GetFileName(destinationPath));
            return true;
        }
        catch (Exception ex)
        {
            IsStyleTransferFeedbackError = true;
            StyleTransferFeedbackMessage = FormatLocalized("Loc.Config.Effects.StyleExportFailed", ex.Message);
            return false;
        }
    }

    public bool DeleteSelectedUserStyle()
    {
        if (_selectedScreenConfig is null)
        {
            return false;
        }

        var id = ResolveActiveStyleCardId();
        // Only styles held in the user store can be deleted, so built-in styles return false here.
        // The recipe is read first to keep its name for the message.
        if (!_userStyleStore.TryGetById(id, out var recipe))
        {
            return false;
        }

        if (!_userStyleStore.DeleteStyle(id))
        {
            return false;
        }

        // After deletion, the screen falls back to no LUT, because its stored id would no longer
        // resolve.
        _selectedScreenConfig.PostEffects.LutPreset = ColorLutPreset.None;
        _selectedScreenConfig.PostEffects.StylePresetId = null;
        SyncSelectedStyleCardState();
        IsStyleTransferFeedbackError = false;
        StyleTransferFeedbackMessage = FormatLocalized("Loc.Config.Effects.StyleDeleted", recipe.Name);

        OnPropertyChanged(nameof(SelectedLutPreset));
        OnPropertyChanged(nameof(SelectedStylePresetId));
        OnPropertyChanged(nameof(IsLutActive));
        OnPropertyChanged(nameof(IsCustomCubeLutSelected));
        OnPropertyChanged(nameof(CanExportActiveStyle));
        OnPropertyChanged(nameof(CanDeleteSelectedUserStyle));
        NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        return true;
    }

    public ColorStyleRecipe? ResolveActiveExportableRecipe()
    {
        if (_selectedScreenConfig is null)
        {
            return null;
        }

        var postFx = _selectedScreenConfig.PostEffects;
        if (postFx.LutPreset is ColorLutPreset.None or ColorLutPreset.CustomCube)
        {
            return null;
        }

        // A stored style id wins. Otherwise, the preset enum is mapped to its catalog id for
        // configs that only hold the preset.
        var styleId = !string.IsNullOrWhiteSpace(postFx.StylePresetId)
            ? postFx.StylePresetId.Trim()
            : BuiltInStyleCatalog.ResolveLegacyPresetId(postFx.LutPreset);
        return UserStyleStore.TryResolveAny(styleId, out var recipe, _userStyleStore) ? recipe : null;
    }

    private bool IsSelectedStyleUserCustom()
    {
        if (_selectedScreenConfig is null)
        {
            return false;
        }

        // True only when the active card id belongs to the user store.
        var id = ResolveActiveStyleCardId();
        return _userStyleStore.TryGetById(id, out _);
    }

    public void ClearCustomLut()
    {
        if (_selectedScreenConfig is null)
        {
            return;
        }

        // Both flags are captured before mutating, because the notifications depend on what
        // changed.
        var hadPath = !string.IsNullOrEmpty(_selectedScreenConfig.PostEffects.CustomLutPath);
        var wasActive = _selectedScreenConfig.PostEffects.LutPreset == ColorLutPreset.CustomCube;

        _selectedScreenConfig.PostEffects.CustomLutPath = null;
        // The preset is reset only when the custom cube was the active LUT. Clearing the path
        // while a catalog style is active leaves that style selected.
        if (wasActive)
        {
            _selectedScreenConfig.PostEffects.LutPreset = ColorLutPreset.None;
        }

        LutValidationMessage = string.Empty;
        // Notifications and the modification flag fire only when a path existed or the cube was
        // active. The validation message is cleared in every case.
        if (hadPath || wasActive)
        {
            if (wasActive)
            {
                _selectedScreenConfig.PostEffects.StylePresetId = null;
            }

            SyncSelectedStyleCardState();
            OnPropertyChanged(nameof(CustomLutPath));
            OnPropertyChanged(nameof(HasCustomLutPath));
            OnPropertyChanged(nameof(SelectedLutPreset));
            OnPropertyChanged(nameof(SelectedStylePresetId));
            OnPropertyChanged(nameof(IsLutActive));
            OnPropertyChanged(nameof(IsCustomCubeLutSelected));
            NotifyScreenConfigModified(ScreenConfigChangeKind.Playback);
        }
    }
}

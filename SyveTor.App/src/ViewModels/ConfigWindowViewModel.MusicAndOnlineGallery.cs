/*
 * Backs the music and online-gallery panels of the configuration window and the license tier
 * captions by reading and writing the shared _config object. Changes are reported through
 * NotifyGlobalConfigModified or NotifyScreenConfigModified. Music folder edits keep
 * _config.Global.Music.Folders and the MusicFolders wrapper collection in step. Playback commands
 * forward to an optional music controller, then a single helper re-raises the derived status
 * properties. Online source edits flow from the per-provider item view models back through a
 * callback that rebuilds the selected screen's OnlineSources list. License checks gate Pro
 * toggles, cache and refresh ranges, mixed mode and provider access, and rejected changes leave
 * the model untouched while setting a feedback message.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using SyveTor.App.Audio;
using SyveTor.App.Services;
using SyveTor.Core.Audio;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using SyveTor.Core.Media.Online;
using SyveTor.Core.Security;

namespace SyveTor.App.ViewModels;

/// <summary>
/// 配置窗口的视图模型，负责暴露当前配置与编辑所需的集合数据。
/// </summary>
public sealed partial class ConfigWindowViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// 获取或设置是否显示音乐曲名悬浮层。
    /// </summary>
    public bool MusicShowTrackOverlay
    {
        get => _config.Global.Music.ShowTrackOverlay;
        set
        {
            // When music Pro features are locked, the value is dropped. The change notification
            // makes a bound toggle read the unchanged config back, so the checkbox reverts instead
            // of showing a state that was never saved.
            if (!IsProMusicUnlocked)
            {
                MusicFeedbackMessage = _localization.GetString("Loc.Config.Music.ProFeatureLocked");
                OnPropertyChanged();
                return;
            }

            // Only a real change marks the global config as modified, so rebinding the same value
            // does not flag unsaved edits.
            if (_config.Global.Music.ShowTrackOverlay != value)
            {
                _config.Global.Music.ShowTrackOverlay = value;
                OnPropertyChanged();
                NotifyGlobalConfigModified();
            }
        }
    }

    /// <summary>
    /// 背景音乐面板反馈消息。
    /// </summary>
    public string MusicFeedbackMessage
    {
        get => _musicFeedbackMessage;
        private set
        {
            // The comparison is ordinal, so any change in text, including letter case, raises
            // notifications. HasMusicFeedback is raised alongside because it derives from the same
            // field.
            if (!string.Equals(_musicFeedbackMessage, value, StringComparison.Ordinal))
            {
                _musicFeedbackMessage = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasMusicFeedback));
            }
        }
    }

    /// <summary>
    /// 是否存在背景音乐反馈消息。
    /// </summary>
    public bool HasMusicFeedback => !string.IsNullOrEmpty(_musicFeedbackMessage);

    /// <summary>
    /// 当前曲目摘要。
    /// </summary>
    public string MusicCurrentTrackText
    {
        get
        {
            // The controller may be absent, in which case this falls back to the localized
            // no-track text, just as when nothing is loaded.
            var track = _musicController?.CurrentTrack;
            return track is not null
                ? $"♪ {track.DisplayLabel}"
                : _localization.GetString("Loc.Config.Music.NoTrackPlaying");
        }
    }

    /// <summary>
    /// 是否正在播放。
    /// </summary>
    public bool IsMusicPlaying => _musicController?.PlaybackState == MusicPlaybackState.Playing;

    /// <summary>
    /// 播放/暂停按钮文案。
    /// </summary>
    public string MusicPlayPauseButtonText => _localization.GetString(IsMusicPlaying ? "Loc.Config.Music.Pause" : "Loc.Config.Music.Play");

    /// <summary>
    /// 音乐库统计摘要。
    /// </summary>
    public string MusicLibrarySummaryText
    {
        get
        {
            // Both counts default to zero without a controller. The skipped-Pro count is shown
            // only on the free tier: with 12 tracks and 3 skipped Pro-format files the longer
            // format gets (12, 3), while an unlocked license uses the short format with just 12.
            var count = _musicController?.TrackCount ?? 0;
            var skipped = _musicController?.LastScanResult.SkippedProFormatCount ?? 0;
            if (skipped > 0 && !IsProMusicUnlocked)
            {
                return FormatLocalized("Loc.Config.Music.LibrarySummaryWithSkippedPro", count, skipped);
            }

            return FormatLocalized("Loc.Config.Music.LibrarySummary", count);
        }
    }

    /// <summary>
    /// 验证并添加背景音乐独立收藏夹。
    /// </summary>
    public bool TryAddMusicFolder(string folderPath)
    {
        // Checks run in a fixed order: path validation, duplicate, then license limit. The first
        // failure sets MusicFeedbackMessage and returns false without touching the config. The
        // photo-folder validator is reused here, and its normalized path is what gets compared and
        // stored.
        var validation = PathSecurityValidator.ValidatePhotoFolderPath(folderPath);
        if (!validation.IsValid)
        {
            MusicFeedbackMessage = validation.RejectionReason ?? _localization.GetString("Loc.Config.Folders.InvalidPath");
            return false;
        }

        // Duplicates are detected case-insensitively against the normalized path, so the same
        // folder typed with different letter case is rejected.
        if (_config.Global.Music.Folders.Any(f => string.Equals(f.Path, validation.NormalizedPath, StringComparison.OrdinalIgnoreCase)))
        {
            MusicFeedbackMessage = _localization.GetString("Loc.Config.Music.FolderDuplicate");
            return false;
        }

        // Only enabled folders count toward the license limit, so disabled entries stay in the
        // list without using up the allowance.
        var enabledFolderCount = _config.Global.Music.Folders.Count(f => f.IsEnabled);
        if (!_licenseManager.CanAddMusicFolder(enabledFolderCount))
        {
            MusicFeedbackMessage = _localization.GetString("Loc.Config.Music.FreeFolderLimitReached");
            return false;
        }

        // New folders always start enabled and include subdirectories.
        var folderSource = new FolderSource
        {
            Path = validation.NormalizedPath,
            IncludeSubdirectories = true,
            IsEnabled = true
        };

        // The model list and the wrapper collection are appended together so they stay in the same
        // order. The wrapper gets OnMusicFolderItemChanged so that later toggles flow back into
        // change tracking.
        _config.Global.Music.Folders.Add(folderSource);
        MusicFolders.Add(new FolderSourceItemViewModel(folderSource, OnMusicFolderItemChanged));
        MusicFeedbackMessage = string.Empty;
        OnPropertyChanged(nameof(HasMusicFolders));
        OnPropertyChanged(nameof(CanAddMusicFolder));
        NotifyGlobalConfigModified();
        RaiseMusicStatusPropertiesChanged();
        return true;
    }

    /// <summary>
    /// 移除指定的背景音乐收藏夹。
    /// </summary>
    public bool RemoveMusicFolder(FolderSourceItemViewModel item)
    {
        // A null item is ignored and reports false.
        if (item is null)
        {
            return false;
        }

        // The wrapper is removed from the visible list even when the model was not found in the
        // config. Notifications and the modified flag follow only a successful config removal,
        // which is also what the method returns.
        var removed = _config.Global.Music.Folders.Remove(item.Model);
        MusicFolders.Remove(item);

        if (removed)
        {
            MusicFeedbackMessage = string.Empty;
            OnPropertyChanged(nameof(HasMusicFolders));
            OnPropertyChanged(nameof(CanAddMusicFolder));
            NotifyGlobalConfigModified();
            RaiseMusicStatusPropertiesChanged();
        }

        return removed;
    }

    /// <summary>
    /// 播放音乐。
    /// </summary>
    public void PlayMusic()
    {
        // Each playback command does nothing without a controller, yet the status properties are
        // still re-raised so bindings re-read the current state.
        _musicController?.Play();
        RaiseMusicStatusPropertiesChanged();
    }

    /// <summary>
    /// 暂停音乐。
    /// </summary>
    public void PauseMusic()
    {
        _musicController?.Pause();
        RaiseMusicStatusPropertiesChanged();
    }

    /// <summary>
    /// 停止音乐。
    /// </summary>
    public void StopMusic()
    {
        _musicController?.Stop();
        RaiseMusicStatusPropertiesChanged();
    }

    /// <summary>
    /// 切换播放/暂停。
    /// </summary>
    public void ToggleMusicPlayPause()
    {
        _musicController?.TogglePlayPause();
        RaiseMusicStatusPropertiesChanged();
    }

    /// <summary>
    /// 下一首。
    /// </summary>
    public void NextMusicTrack()
    {
        _musicController?.NextTrack();
        RaiseMusicStatusPropertiesChanged();
    }

    /// <summary>
    /// 上一首。
    /// </summary>
    public void PreviousMusicTrack()
    {
        _musicController?.PreviousTrack();
        RaiseMusicStatusPropertiesChanged();
    }

    /// <summary>
    /// 切换静音。
    /// </summary>
    public void ToggleMusicMute()
    {
        // Flips the current value through the MusicMuted property, so that property's setter does
        // the actual work.
        MusicMuted = !MusicMuted;
    }

    private void RebuildMusicFoldersCollection()
    {
        // Rebuilds the wrappers from scratch out of the config list and discards the earlier
        // wrapper instances. Each new wrapper is wired to OnMusicFolderItemChanged, like those
        // added in TryAddMusicFolder.
        MusicFolders.Clear();
        foreach (var folder in _config.Global.Music.Folders)
        {
            MusicFolders.Add(new FolderSourceItemViewModel(folder, OnMusicFolderItemChanged));
        }

        OnPropertyChanged(nameof(HasMusicFolders));
        OnPropertyChanged(nameof(CanAddMusicFolder));
    }

    private void OnMusicFolderItemChanged()
    {
        // Turning a folder on or off changes the enabled count used for the license limit, so
        // CanAddMusicFolder is re-evaluated before the config is flagged.
        OnPropertyChanged(nameof(CanAddMusicFolder));
        NotifyGlobalConfigModified();
        RaiseMusicStatusPropertiesChanged();
    }

    private void OnMusicControllerTrackChanged(object sender, AudioTrack track)
    {
        // The event arguments are unused. The status properties read the controller directly when
        // bindings re-query them.
        RaiseMusicStatusPropertiesChanged();
    }

    private void OnMusicControllerStateChanged(object sender, MusicPlaybackState state)
    {
        RaiseMusicStatusPropertiesChanged();
    }

    private void RaiseMusicStatusPropertiesChanged()
    {
        // The listed properties are computed on read from the controller, license and config
        // rather than cached, so raising them is all that is needed to refresh the panel. A new
        // property that depends on playback or license state has to be listed here to refresh with
        // the rest.
        OnPropertyChanged(nameof(MusicCurrentTrackText));
        OnPropertyChanged(nameof(IsMusicPlaying));
        OnPropertyChanged(nameof(MusicPlayPauseButtonText));
        OnPropertyChanged(nameof(MusicLibrarySummaryText));
        OnPropertyChanged(nameof(MusicMuteButtonText));
        OnPropertyChanged(nameof(IsProMusicUnlocked));
        OnPropertyChanged(nameof(IsFreeMusicTier));
        OnPropertyChanged(nameof(CanAddMusicFolder));
        OnPropertyChanged(nameof(MusicCrossfadeLabel));
    }

    /// <summary>
    /// 获取在线图源的收藏夹视图模型集合，供配置窗口可视化展示。
    /// </summary>
    public ObservableCollection<OnlineGalleryProviderItemViewModel> OnlineGalleryProviders { get; } = new();

    /// <summary>
    /// 获取是否已解锁在线图源 Pro 功能。
    /// </summary>
    public bool IsProOnlineUnlocked => _licenseManager.IsFeatureUnlocked(LicenseFeature.OnlineGalleryCloudSync);

    /// <summary>
    /// 是否为免费档（展示升级提示）。
    /// </summary>
    public bool IsFreeOnlineTier => !IsProOnlineUnlocked;

    /// <summary>
    /// 是否允许选择混合模式（仅 Pro）。
    /// </summary>
    public bool CanSelectMixedSourceMode => _licenseManager.CanMixLocalAndOnlineSources;

    /// <summary>
    /// 当前所选屏幕的照片来源模式。
    /// </summary>
    public ScreenPhotoSourceMode SelectedScreenSourceMode
    {
        // Without a selected screen, the getter reports LocalOnly and the setter does nothing.
        get => _selectedScreenConfig?.SourceMode ?? ScreenPhotoSourceMode.LocalOnly;
        set
        {
            if (_selectedScreenConfig is null)
            {
                return;
            }

            // A rejected Mixed choice leaves SourceMode unchanged. Re-raising the three
            // radio-button properties makes the UI read the old mode back, so the Mixed button
            // does not stay checked.
            if (value == ScreenPhotoSourceMode.Mixed && !CanSelectMixedSourceMode)
            {
                OnlineGalleryFeedbackMessage = _localization.GetString("Loc.Config.Online.MixedRequiresPro");
                OnPropertyChanged(nameof(IsSourceModeLocalOnly));
                OnPropertyChanged(nameof(IsSourceModeOnlineSingle));
                OnPropertyChanged(nameof(IsSourceModeMixed));
                return;
            }

            if (_selectedScreenConfig.SourceMode == value)
            {
                return;
            }

            // Switching to OnlineSingle trims the screen's stored sources to one enabled entry
            // before the provider list is rebuilt, so the rebuilt rows show that single choice.
            _selectedScreenConfig.SourceMode = value;
            if (value == ScreenPhotoSourceMode.OnlineSingle)
            {
                EnsureSingleEnabledOnlineSource(_selectedScreenConfig);
            }

            // The order matters: rows are rebuilt from the updated config first, then the
            // dependent properties are raised, then the screen change is reported.
            OnlineGalleryFeedbackMessage = string.Empty;
            RebuildOnlineGalleryProvidersForSelectedScreen();
            RaiseOnlineGalleryPropertiesChanged();
            NotifyScreenConfigModified(ScreenConfigChangeKind.Folders);
        }
    }

    /// <summary>
    /// 是否为「仅本地图库」来源模式。
    /// </summary>
    public bool IsSourceModeLocalOnly
    {
        get => SelectedScreenSourceMode == ScreenPhotoSourceMode.LocalOnly;
        set
        {
            // Radio buttons push false to the option being deselected. Only true acts, so the
            // false from the deselected button does not undo the new choice.
            if (value)
            {
                SelectedScreenSourceMode = ScreenPhotoSourceMode.LocalOnly;
            }
        }
    }

    /// <summary>
    /// 是否为「仅单一在线图源」来源模式。
    /// </summary>
    public bool IsSourceModeOnlineSingle
    {
        get => SelectedScreenSourceMode == ScreenPhotoSourceMode.OnlineSingle;
        set
        {
            if (value)
            {
                SelectedScreenSourceMode = ScreenPhotoSourceMode.OnlineSingle;
            }
        }
    }

    /// <summary>
    /// 是否为 Pro 混合轮播模式。
    /// </summary>
    public bool IsSourceModeMixed
    {
        get => SelectedScreenSourceMode == ScreenPhotoSourceMode.Mixed;
        set
        {
            if (value)
            {
                SelectedScreenSourceMode = ScreenPhotoSourceMode.Mixed;
            }
        }
    }

    /// <summary>
    /// 在线图源设置区域是否可用（非纯本地模式）。
    /// </summary>
    public bool IsOnlineProvidersSectionVisible =>
        SelectedScreenSourceMode != ScreenPhotoSourceMode.LocalOnly;

    /// <summary>
    /// 获取或设置全局在线图源归属标签是否默认展示。
    /// </summary>
    public bool OnlineShowAttributionOverlay
    {
        get => _config.Global.OnlineGallery.ShowAttributionOverlay;
        set
        {
            if (_config.Global.OnlineGallery.ShowAttributionOverlay != value)
            {
                _config.Global.OnlineGallery.ShowAttributionOverlay = value;
                OnPropertyChanged();
                NotifyGlobalConfigModified();
            }
        }
    }

    /// <summary>
    /// 磁盘缓存上限滑块的最大值（MB）。
    /// </summary>
    public int OnlineMaxCacheLimitMb => IsProOnlineUnlocked ? 4096 : 256;

    /// <summary>
    /// 获取或设置磁盘缓存上限（MB）。
    /// </summary>
    public int OnlineCacheLimitMb
    {
        get
        {
            // The stored byte count is passed through the license manager, converted at 1048576
            // bytes per MB, and clamped to 64..256 on the free tier or 64..4096 with Pro. For
            // example, a resolved 32 MB reads as 64, and a resolved 1 GB on the free tier reads as
            // 256.
            var stored = _config.Global.OnlineGallery.MaxCacheSizeBytes;
            var effective = _licenseManager.ResolveEffectiveOnlineCacheLimitBytes(stored);
            return (int)Math.Clamp(effective / 1048576L, 64L, OnlineMaxCacheLimitMb);
        }
        set
        {
            // The input is clamped to the same range before it is stored as bytes. On the free
            // tier, a request for 300 is stored as 256 × 1048576 = 268435456 bytes. The label is
            // raised too because it derives from this value.
            var mb = Math.Clamp(value, 64, OnlineMaxCacheLimitMb);
            var bytes = mb * 1048576L;
            if (_config.Global.OnlineGallery.MaxCacheSizeBytes != bytes)
            {
                _config.Global.OnlineGallery.MaxCacheSizeBytes = bytes;
                OnPropertyChanged();
                OnPropertyChanged(nameof(OnlineCacheLimitLabel));
                NotifyGlobalConfigModified();
            }
        }
    }

    /// <summary>
    /// 磁盘缓存上限的文字标签。
    /// </summary>
    public string OnlineCacheLimitLabel
    {
        get
        {
            var mb = OnlineCacheLimitMb;
            // Values of 1024 MB and above show in GB with one decimal, so 1536 becomes 1.5 GB
            // while 512 stays 512 MB.
            return mb >= 1024 ? $"{mb / 1024.0:F1} GB" : $"{mb} MB";
        }
    }

    /// <summary>
    /// 刷新间隔下限（分钟）。
    /// </summary>
    public int OnlineMinRefreshIntervalMinutes =>
        IsProOnlineUnlocked ? 15 : 120;

    /// <summary>
    /// 获取或设置轮播刷新间隔（分钟）。
    /// </summary>
    public int OnlineRefreshIntervalMinutes
    {
        // The getter reports the license manager's effective value for the stored interval, while
        // the setter writes the stored value itself.
        get => _licenseManager.ResolveEffectiveOnlineRefreshIntervalMinutes(_config.Global.OnlineGallery.RefreshIntervalMinutes);
        set
        {
            // The free tier has a floor of 120 minutes and Pro a floor of 15, so setting 30 on the
            // free tier stores 120. The upper bound comes from
            // OnlineGalleryGlobalConfig.MaxRefreshIntervalMinutes.
            var min = OnlineMinRefreshIntervalMinutes;
            var clamped = Math.Clamp(value, min, OnlineGalleryGlobalConfig.MaxRefreshIntervalMinutes);
            if (_config.Global.OnlineGallery.RefreshIntervalMinutes != clamped)
            {
                _config.Global.OnlineGallery.RefreshIntervalMinutes = clamped;
                OnPropertyChanged();
                OnPropertyChanged(nameof(OnlineRefreshIntervalLabel));
                NotifyGlobalConfigModified();
            }
        }
    }

    /// <summary>
    /// 刷新间隔的文字标签。
    /// </summary>
    public string OnlineRefreshIntervalLabel =>
        FormatLocalized("Loc.Config.Online.RefreshIntervalValue", OnlineRefreshIntervalMinutes);

    /// <summary>
    /// 当前磁盘缓存占用摘要。
    /// </summary>
    public string OnlineCacheUsageSummary
    {
        get
        {
            // Without the online gallery service the stats take their default value, so the
            // summary shows zero entries and 0.0 MB. Bytes are divided by 1048576 and shown with
            // one decimal.
            var stats = _onlineGalleryService?.DiskCache.GetStats() ?? default;
            var mb = stats.TotalBytes / 1048576.0;
            return FormatLocalized("Loc.Config.Online.CacheUsageFormat", stats.EntryCount, $"{mb:F1} MB");
        }
    }

    /// <summary>
    /// 应用内 Unsplash Key 脱敏状态文本。
    /// </summary>
    public string UnsplashApiKeyStatus => BuildApiKeyStatusText(OnlineGalleryProviderKind.Unsplash);

    /// <summary>
    /// 应用内 Pexels Key 脱敏状态文本。
    /// </summary>
    public string PexelsApiKeyStatus => BuildApiKeyStatusText(OnlineGalleryProviderKind.Pexels);

    /// <summary>
    /// 在线图源操作反馈消息。
    /// </summary>
    public string OnlineGalleryFeedbackMessage
    {
        get => _onlineGalleryFeedbackMessage;
        private set
        {
            // This uses the same ordinal change check as the music message. A whitespace-only
            // message counts as no message for HasOnlineGalleryFeedbackMessage.
            if (!string.Equals(_onlineGalleryFeedbackMessage, value, StringComparison.Ordinal))
            {
                _onlineGalleryFeedbackMessage = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasOnlineGalleryFeedbackMessage));
            }
        }
    }

    /// <summary>
    /// 是否存在在线图源反馈消息。
    /// </summary>
    public bool HasOnlineGalleryFeedbackMessage => !string.IsNullOrWhiteSpace(_onlineGalleryFeedbackMessage);

    /// <summary>
    /// 应用内保存图源 API Key（仅持久化密文）。
    /// </summary>
    /// <returns>保存是否成功。</returns>
    public bool SaveOnlineApiKey(OnlineGalleryProviderKind provider, string plainKey)
    {
        // Empty or whitespace-only input is refused before anything is written.
        if (string.IsNullOrWhiteSpace(plainKey))
        {
            OnlineGalleryFeedbackMessage = _localization.GetString("Loc.Config.Online.ApiKeyEmpty");
            return false;
        }

        try
        {
            // On Windows the key goes through ApiKeyProtector.Protect as given; on other platforms
            // the trimmed plain text is stored. Either way, the dictionary entry named after the
            // provider enum is overwritten. Any exception raised here lands in the catch and its
            // message becomes the feedback text.
            var protectedValue = OperatingSystem.IsWindows()
                ? ApiKeyProtector.Protect(plainKey)
                : plainKey.Trim();

            _config.Global.OnlineGallery.ProtectedApiKeys[provider.ToString()] = protectedValue;
            // The confirmation passes the key through ApiKeyProtector.MaskKey rather than showing
            // it directly.
            OnlineGalleryFeedbackMessage = FormatLocalized(
                "Loc.Config.Online.ApiKeySaved",
                GetOnlineProviderDisplayName(provider),
                ApiKeyProtector.MaskKey(plainKey));
            RaiseOnlineApiKeyStatusChanged();
            NotifyGlobalConfigModified();
            return true;
        }
        catch (Exception ex)
        {
            OnlineGalleryFeedbackMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 清除应用内保存的图源 Key 密文。
    /// </summary>
    public void ClearOnlineApiKey(OnlineGalleryProviderKind provider)
    {
        // Nothing happens, not even feedback, when no key was stored for this provider.
        if (_config.Global.OnlineGallery.ProtectedApiKeys.Remove(provider.ToString()))
        {
            OnlineGalleryFeedbackMessage = FormatLocalized(
                "Loc.Config.Online.ApiKeyCleared",
                GetOnlineProviderDisplayName(provider));
            RaiseOnlineApiKeyStatusChanged();
            NotifyGlobalConfigModified();
        }
    }

    /// <summary>
    /// 测试在线图源连通性（优先使用当前输入框 Key，不落盘）。
    /// </summary>
    public async System.Threading.Tasks.Task<(bool Success, string Message)> TestOnlineProviderConnectionAsync(
        OnlineGalleryProviderKind provider,
        string rawInputKey = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The unavailable-service message is returned as is and leaves
        // OnlineGalleryFeedbackMessage untouched.
        if (_onlineGalleryService is null)
        {
            return (false, "Online gallery service unavailable.");
        }

        // A non-blank key from the input box wins and is trimmed; otherwise the configured key is
        // resolved. Nothing is written to the config either way.
        var resolvedKey = !string.IsNullOrWhiteSpace(rawInputKey)
            ? rawInputKey.Trim()
            : OnlineGalleryService.ResolveConfiguredApiKey(_config.Global.OnlineGallery, provider);

        var (success, message) = await _onlineGalleryService
            .TestConnectionAsync(provider, resolvedKey, cancellationToken)
            .ConfigureAwait(false);

        var displayMessage = $"{GetOnlineProviderDisplayName(provider)}: {message}";
        OnlineGalleryFeedbackMessage = displayMessage;

        // Only the matching provider row gets the status text, and only if that row is in the
        // current list.
        var item = OnlineGalleryProviders.FirstOrDefault(p => p.ProviderKind == provider);
        if (item is not null)
        {
            item.TestStatusText = success ? "✓ OK" : "✗ Error";
        }

        return (success, displayMessage);
    }

    /// <summary>
    /// 清空所有在线图源的磁盘缓存。
    /// </summary>
    public void ClearOnlineDiskCache()
    {
        // The summary is raised right after clearing so the usage figure reads the emptied cache.
        _onlineGalleryService?.DiskCache.ClearAll();
        OnPropertyChanged(nameof(OnlineCacheUsageSummary));
        OnlineGalleryFeedbackMessage = _localization.GetString("Loc.Config.Online.CacheCleared");
    }

    private string BuildApiKeyStatusText(OnlineGalleryProviderKind provider)
    {
        // Resolves the key the same way the connection test does when no key is typed, and shows
        // it through ApiKeyProtector.MaskKey.
        var key = OnlineGalleryService.ResolveConfiguredApiKey(_config.Global.OnlineGallery, provider);
        if (!string.IsNullOrWhiteSpace(key))
        {
            return FormatLocalized(
                "Loc.Config.Online.ApiKeyConfigured",
                ApiKeyProtector.MaskKey(key));
        }

        return _localization.GetString("Loc.Config.Online.ApiKeyNotConfigured");
    }

    private void RaiseOnlineApiKeyStatusChanged()
    {
        OnPropertyChanged(nameof(UnsplashApiKeyStatus));
        OnPropertyChanged(nameof(PexelsApiKeyStatus));
    }

    private void RebuildOnlineGalleryProvidersForSelectedScreen()
    {
        // The list is cleared even without a selected screen, which leaves the section empty in
        // that case.
        OnlineGalleryProviders.Clear();

        if (_selectedScreenConfig is null)
        {
            return;
        }

        // The four providers always appear in this fixed order, whether or not the screen has a
        // stored entry for them.
        var providerOrder = new[]
        {
            OnlineGalleryProviderKind.MetropolitanMuseum,
            OnlineGalleryProviderKind.ClevelandMuseumOfArt,
            OnlineGalleryProviderKind.Unsplash,
            OnlineGalleryProviderKind.Pexels
        };

        foreach (var kind in providerOrder)
        {
            // A missing config entry yields an unchecked row with an empty query. If several
            // entries share a provider, only the first one is used.
            var sourceConfig = _selectedScreenConfig.OnlineSources
                .FirstOrDefault(s => s.ProviderKind == kind);

            var isUnlocked = _licenseManager.IsOnlineProviderUnlocked(kind);
            // The first flag is true for every kind except the two museum providers, and the
            // second only for Unsplash and Pexels; with these four kinds both pick the same two.
            // Custom queries need both the license permission and an unlocked provider.
            var viewModel = new OnlineGalleryProviderItemViewModel(
                kind,
                GetOnlineProviderDisplayName(kind),
                GetOnlineProviderDescription(kind),
                kind is not (OnlineGalleryProviderKind.MetropolitanMuseum or OnlineGalleryProviderKind.ClevelandMuseumOfArt),
                kind is OnlineGalleryProviderKind.Unsplash or OnlineGalleryProviderKind.Pexels,
                isUnlocked,
                _licenseManager.CanUseOnlineCustomQuery && isUnlocked,
                sourceConfig?.IsEnabled ?? false,
                sourceConfig?.Query ?? string.Empty,
                OnOnlineProviderItemChanged);

            OnlineGalleryProviders.Add(viewModel);
        }
    }

    private void OnOnlineProviderItemChanged(OnlineGalleryProviderItemViewModel changedItem, bool enabledChanged)
    {
        // While _suppressNotifications is set, item changes are not written back. Without a
        // selected screen there is nowhere to write them.
        if (_suppressNotifications || _selectedScreenConfig is null)
        {
            return;
        }

        // Enabling a locked provider is reverted through SetIsEnabledSilent, and the handler
        // returns before the config is rebuilt.
        if (changedItem.IsEnabled && !changedItem.IsUnlocked)
        {
            changedItem.SetIsEnabledSilent(false);
            OnlineGalleryFeedbackMessage = _localization.GetString("Loc.Config.Online.ProviderRequiresPro");
            return;
        }

        // Only one provider may stay enabled in OnlineSingle mode. The same limit applies in any
        // mode when the license does not allow mixing.
        var enforceMutex = _selectedScreenConfig.SourceMode == ScreenPhotoSourceMode.OnlineSingle
            || !CanSelectMixedSourceMode;

        // Mutual exclusion applies only when this change turned a provider on. Editing a query or
        // turning a provider off leaves the others alone. The other rows are switched off through
        // SetIsEnabledSilent, the same call used for the locked-provider revert.
        if (enabledChanged && changedItem.IsEnabled && enforceMutex)
        {
            foreach (var item in OnlineGalleryProviders)
            {
                if (item.ProviderKind != changedItem.ProviderKind && item.IsEnabled)
                {
                    item.SetIsEnabledSilent(false);
                }
            }
        }

        // The screen's source list is rebuilt from every row rather than patched. A row is kept if
        // it is enabled or has a query, so a disabled Unsplash row with query "cats" is stored
        // disabled with that query, while a disabled row with a blank query is dropped. Queries
        // are trimmed, and blank ones become null.
        var configSources = new System.Collections.Generic.List<OnlineGallerySourceConfig>();
        foreach (var item in OnlineGalleryProviders)
        {
            if (item.IsEnabled || !string.IsNullOrWhiteSpace(item.Query))
            {
                configSources.Add(new OnlineGallerySourceConfig
                {
                    ProviderKind = item.ProviderKind,
                    IsEnabled = item.IsEnabled,
                    Query = string.IsNullOrWhiteSpace(item.Query) ? null : item.Query.Trim()
                });
            }
        }

        // The whole list is replaced, so only the providers shown as rows survive in the screen
        // config.
        _selectedScreenConfig.OnlineSources = configSources;
        OnlineGalleryFeedbackMessage = string.Empty;
        NotifyScreenConfigModified(ScreenConfigChangeKind.Folders);
    }

    private void EnsureSingleEnabledOnlineSource(ScreenConfig screenConfig)
    {
        // Keeps the first enabled source whose provider is unlocked. If there is none, MetropolitanMuseum
        // is enabled, and added if it is missing. Null entries are skipped throughout.
        var enabled = screenConfig.OnlineSources.FirstOrDefault(s => s is not null && s.IsEnabled && _licenseManager.IsOnlineProviderUnlocked(s.ProviderKind));
        if (enabled is null)
        {
            var fallback = screenConfig.OnlineSources.FirstOrDefault(s => s is not null && s.ProviderKind == OnlineGalleryProviderKind.MetropolitanMuseum);
            if (fallback is null)
            {
                fallback = new OnlineGallerySourceConfig { ProviderKind = OnlineGalleryProviderKind.MetropolitanMuseum, IsEnabled = true };
                screenConfig.OnlineSources.Add(fallback);
            }
            else
            {
                fallback.IsEnabled = true;
            }

            enabled = fallback;
        }

        // Every non-null entry is disabled except the chosen instance, compared by reference. This
        // means two entries for the same provider cannot both stay enabled.
        foreach (var source in screenConfig.OnlineSources)
        {
            if (source is not null)
            {
                source.IsEnabled = ReferenceEquals(source, enabled);
            }
        }
    }

    private string GetOnlineProviderDisplayName(OnlineGalleryProviderKind kind)
    {
        // Unknown kinds fall back to the enum name here and to an empty description in
        // GetOnlineProviderDescription.
        return kind switch
        {
            OnlineGalleryProviderKind.MetropolitanMuseum => _localization.GetString("Loc.Config.Online.Provider.MetName"),
            OnlineGalleryProviderKind.ClevelandMuseumOfArt => _localization.GetString("Loc.Config.Online.Provider.ClevelandName"),
            OnlineGalleryProviderKind.Unsplash => _localization.GetString("Loc.Config.Online.Provider.UnsplashName"),
            OnlineGalleryProviderKind.Pexels => _localization.GetString("Loc.Config.Online.Provider.PexelsName"),
            _ => kind.ToString()
        };
    }

    private string GetOnlineProviderDescription(OnlineGalleryProviderKind kind)
    {
        return kind switch
        {
            OnlineGalleryProviderKind.MetropolitanMuseum => _localization.GetString("Loc.Config.Online.Provider.MetDesc"),
            OnlineGalleryProviderKind.ClevelandMuseumOfArt => _localization.GetString("Loc.Config.Online.Provider.ClevelandDesc"),
            OnlineGalleryProviderKind.Unsplash => _localization.GetString("Loc.Config.Online.Provider.UnsplashDesc"),
            OnlineGalleryProviderKind.Pexels => _localization.GetString("Loc.Config.Online.Provider.PexelsDesc"),
            _ => string.Empty
        };
    }

    private void RaiseOnlineGalleryPropertiesChanged()
    {
        // Raised after a source-mode change. It covers the derived online properties, including
        // the license-dependent ranges, the cache usage and both key statuses.
        OnPropertyChanged(nameof(IsProOnlineUnlocked));
        OnPropertyChanged(nameof(IsFreeOnlineTier));
        OnPropertyChanged(nameof(CanSelectMixedSourceMode));
        OnPropertyChanged(nameof(SelectedScreenSourceMode));
        OnPropertyChanged(nameof(PreviewOnlineSourceNotice));
        OnPropertyChanged(nameof(IsSourceModeLocalOnly));
        OnPropertyChanged(nameof(IsSourceModeOnlineSingle));
        OnPropertyChanged(nameof(IsSourceModeMixed));
        OnPropertyChanged(nameof(IsOnlineProvidersSectionVisible));
        OnPropertyChanged(nameof(OnlineShowAttributionOverlay));
        OnPropertyChanged(nameof(OnlineMaxCacheLimitMb));
        OnPropertyChanged(nameof(OnlineCacheLimitMb));
        OnPropertyChanged(nameof(OnlineCacheLimitLabel));
        OnPropertyChanged(nameof(OnlineMinRefreshIntervalMinutes));
        OnPropertyChanged(nameof(OnlineRefreshIntervalMinutes));
        OnPropertyChanged(nameof(OnlineRefreshIntervalLabel));
        OnPropertyChanged(nameof(OnlineCacheUsageSummary));
        RaiseOnlineApiKeyStatusChanged();
    }

    /// <summary>
    /// 授权档位主显示文案（Free / Pro / Pro 试用中）。
    /// </summary>
    public string LicenseTierDisplayText
    {
        get
        {
            // Checks run from the highest tier down, so a commercial license wins over paid Pro,
            // and an expiring trial is checked before a plain active trial. EditionBadgeText and
            // EditionBannerTitle use the same order.
            if (IsCommercialLicensed)
            {
                var entity = AuthorizedEntityDisplayText;
                return string.IsNullOrWhiteSpace(entity)
                    ? _localization.GetString("Loc.Config.General.LicenseTierCommercial")
                    : FormatLocalized("Loc.Config.General.LicenseTierCommercialWithEntity", entity);
            }

            if (IsPaidProLicensed)
            {
                return _localization.GetString("Loc.Config.General.LicenseTierPro");
            }

            if (IsProTrialExpiringSoon)
            {
                return _localization.GetString("Loc.Config.General.LicenseTierProTrialExpiring");
            }

            if (IsProTrialActive)
            {
                // Math.Max keeps the displayed day count at 1 or more, so an active trial that
                // reports 0 remaining days shows 1.
                return FormatLocalized("Loc.Config.General.LicenseTierProTrial", Math.Max(1, CurrentLicenseState.TrialDaysRemaining));
            }

            return _localization.GetString("Loc.Config.General.LicenseTierFree");
        }
    }

    /// <summary>
    /// 版本/版次角标。
    /// </summary>
    public string EditionBadgeText
    {
        get
        {
            if (IsCommercialLicensed)
            {
                // A non-blank edition label from the license state replaces the generic commercial
                // badge.
                return string.IsNullOrWhiteSpace(CurrentLicenseState.EditionLabel)
                    ? _localization.GetString("Loc.Config.Edition.BadgeCommercial")
                    : CurrentLicenseState.EditionLabel!;
            }

            if (IsPaidProLicensed)
            {
                return _localization.GetString("Loc.Config.Edition.BadgePro");
            }

            if (IsProTrialExpiringSoon)
            {
                return _localization.GetString("Loc.Config.Edition.BadgeProTrialExpiring");
            }

            if (IsProTrialActive)
            {
                // The same minimum of one day applies to the badge as to the tier text.
                return FormatLocalized("Loc.Config.Edition.BadgeProTrial", Math.Max(1, CurrentLicenseState.TrialDaysRemaining));
            }

            return _localization.GetString("Loc.Config.Edition.BadgeFree");
        }
    }

    /// <summary>
    /// 帮助页顶部大标题（题名）。
    /// </summary>
    public string EditionBannerTitle
    {
        get
        {
            if (IsCommercialLicensed)
            {
                return _localization.GetString("Loc.Config.Help.EditionCommercialTitle");
            }

            if (IsPaidProLicensed)
            {
                return _localization.GetString("Loc.Config.Help.EditionProTitle");
            }

            if (IsProTrialExpiringSoon)
            {
                return _localization.GetString("Loc.Config.Help.EditionProTrialExpiringTitle");
            }

            if (IsProTrialActive)
            {
                return FormatLocalized("Loc.Config.Help.EditionProTrialTitle", Math.Max(1, CurrentLicenseState.TrialDaysRemaining));
            }

            return _localization.GetString("Loc.Config.Help.EditionFreeTitle");
        }
    }

    /// <summary>
    /// 帮助页副标题（状态释义）。
    /// </summary>
    public string EditionBannerDescription => BuildEditionBannerDescription();

    /// <summary>
    /// 左下角：版本号与版次标签合并一行（中间分隔符）。
    /// </summary>
    public string VersionAndEditionCaption => AppVersionText + " · " + EditionBadgeText;

    /// <summary>
    /// 授权导入等操作反馈消息。
    /// </summary>
    public string LicenseFeedbackMessage
    {
        get => _licenseFeedbackMessage;
        private set
        {
            // This uses the same ordinal change check as the other feedback messages, and
            // HasLicenseFeedback is raised with it.
            if (!string.Equals(_licenseFeedbackMessage, value, StringComparison.Ordinal))
            {
                _licenseFeedbackMessage = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasLicenseFeedback));
            }
        }
    }

    /// <summary>
    /// 是否存在可展示的授权反馈消息。
    /// </summary>
    public bool HasLicenseFeedback => !string.IsNullOrEmpty(_licenseFeedbackMessage);
}

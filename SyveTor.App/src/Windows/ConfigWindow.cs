/*
 * Code-behind for a sectioned settings window. It turns clicks, drags and file dialogs into calls
 * on ConfigWindowViewModel and keeps only view concerns for itself. SelectSection is the single
 * place that decides which section panels, navigation items, quick-control bar and topology card
 * are shown, and every navigation path here ends in it. Events raised by the view model are
 * marshalled onto the UI dispatcher before any control is touched. The constructor subscribes to
 * those events and OnClosed unsubscribes them; a close that is turned into a hide skips OnClosed
 * and leaves the subscriptions in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SyveTor.App.ViewModels;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Styles;
using Wpf.Ui.Controls;

namespace SyveTor.App.Windows;

/// <summary>
/// Configuration window. Business logic stays thin and delegates to the
/// persisted configuration view model.
/// </summary>
public sealed partial class ConfigWindow : FluentWindow
{
    /// <summary>
    /// The view model is the window's DataContext and the target of nearly every handler; it is
    /// fixed for the window's lifetime.
    /// </summary>
    private readonly ConfigWindowViewModel _viewModel;
    /// <summary>
    /// Taken from the view model once, so that OnClosed detaches from the same service instance the
    /// constructor attached to.
    /// </summary>
    private readonly Services.ThemeService _themeService;
    /// <summary>
    /// Last tag applied by SelectSection, stored after the Playback-to-Transition mapping, so it
    /// never holds "Playback" once a section has been selected.
    /// </summary>
    private string _activeSectionTag = "Home";

    /// <summary>
    /// Order matters here. InitializeComponent must run before SelectSection, because SelectSection
    /// reads the named elements it creates. The view-model events are subscribed before the first
    /// section is shown. A null view model is rejected before any field is set.
    /// </summary>
    public ConfigWindow(ConfigWindowViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        _viewModel = viewModel;
        _themeService = viewModel.ThemeService;

        InitializeComponent();
        DataContext = _viewModel;
        // Applies the Mica backdrop through the shared theme service; DetachWindow in OnClosed is
        // the matching release.
        _themeService.AttachWindow(this, WindowBackdropType.Mica);
        // These three subscriptions are removed in OnClosed, and any new view-model event handled
        // here needs the same pairing.
        _viewModel.IdentifyScreensRequested += OnIdentifyScreensRequested;
        _viewModel.MinimizeRequested += OnMinimizeRequested;
        _viewModel.NavigateToDisplayRequested += OnNavigateToDisplayRequested;
        SelectSection("Home");
    }

    public ConfigWindowViewModel ViewModel => _viewModel;

    /// <summary>
    /// A close becomes a hide only when this flag and the view model's MinimizeToTrayOnClose are
    /// both true; if either is false, the window closes normally.
    /// </summary>
    public bool HideInsteadOfClose { get; set; }

    /// <summary>
    /// Shows the one section panel whose tag matches, marks the matching navigation item active,
    /// then runs section-specific follow-up work. Tags are compared case-sensitively. An unknown
    /// tag collapses every section panel, shows the quick-control bar and topology card, and still
    /// queues a canvas size sync. Example: "Playback" becomes "Transition", so TransitionSection
    /// and TransitionNavItem are turned on, QuickControlsBar and TopologyCard are visible, and
    /// TopologyCanvasHost is measured.
    /// </summary>
    public void SelectSection(string sectionTag)
    {
        // Playback is merged into the Transition section; accept either tag.
        if (sectionTag == "Playback")
        {
            sectionTag = "Transition";
        }

        _activeSectionTag = sectionTag;

        HomeSection.Visibility = sectionTag == "Home" ? Visibility.Visible : Visibility.Collapsed;
        DisplaysSection.Visibility = sectionTag == "Displays" ? Visibility.Visible : Visibility.Collapsed;
        TransitionSection.Visibility = sectionTag == "Transition" ? Visibility.Visible : Visibility.Collapsed;
        ColorGradingSection.Visibility = sectionTag == "ColorGrading" ? Visibility.Visible : Visibility.Collapsed;
        OverlaySection.Visibility = sectionTag == "Overlay" ? Visibility.Visible : Visibility.Collapsed;
        CustomBrandSection.Visibility = sectionTag == "CustomBrand" ? Visibility.Visible : Visibility.Collapsed;
        MusicSection.Visibility = sectionTag == "Music" ? Visibility.Visible : Visibility.Collapsed;
        OnlineSection.Visibility = sectionTag == "Online" ? Visibility.Visible : Visibility.Collapsed;
        GeneralSection.Visibility = sectionTag == "General" ? Visibility.Visible : Visibility.Collapsed;
        HelpSection.Visibility = sectionTag == "Help" ? Visibility.Visible : Visibility.Collapsed;
        AboutSection.Visibility = sectionTag == "About" ? Visibility.Visible : Visibility.Collapsed;

        // Home has its own layout, so the quick-control bar shows on every other tag, including
        // unrecognised ones.
        QuickControlsBar.Visibility = sectionTag == "Home" ? Visibility.Collapsed : Visibility.Visible;
        // Music/General/Help/About provide their own content layout patterns.
        TopologyCard.Visibility = sectionTag == "Home" || sectionTag == "Music" || sectionTag == "General"
            || sectionTag == "Help" || sectionTag == "About"
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Keep NavigationView in sync with Tag.
        HomeNavItem.IsActive = sectionTag == "Home";
        DisplaysNavItem.IsActive = sectionTag == "Displays";
        TransitionNavItem.IsActive = sectionTag == "Transition";
        ColorGradingNavItem.IsActive = sectionTag == "ColorGrading";
        OverlayNavItem.IsActive = sectionTag == "Overlay";
        CustomBrandNavItem.IsActive = sectionTag == "CustomBrand";
        MusicNavItem.IsActive = sectionTag == "Music";
        OnlineNavItem.IsActive = sectionTag == "Online";
        GeneralNavItem.IsActive = sectionTag == "General";
        HelpNavItem.IsActive = sectionTag == "Help";
        AboutNavItem.IsActive = sectionTag == "About";

        // Home re-reads playback states on entry and sizes its own canvas host, while the other
        // topology sections share TopologyCanvasHost.
        if (sectionTag == "Home")
        {
            _viewModel.RefreshPlaybackStates();
            // Queued on the dispatcher rather than measured now, because the host may have just
            // become visible. SyncVisibleTopologyCanvasSize skips a host that still reports zero
            // size, and OnTopologyCanvasSizeChanged reports the size once layout produces one.
            _ = Dispatcher.BeginInvoke(() => SyncVisibleTopologyCanvasSize(HomeTopologyCanvasHost));
        }
        else if (sectionTag == "Help")
        {
            HelpSection.ScrollToTop();
        }
        else if (sectionTag == "About")
        {
            AboutSection.ScrollToTop();
        }
        else if (sectionTag is not ("General" or "Music"))
        {
            _ = Dispatcher.BeginInvoke(() => SyncVisibleTopologyCanvasSize(TopologyCanvasHost));
        }
    }

    /// <summary>
    /// Runs on each activation, so license status is re-read whenever the user returns to the
    /// window. The task is discarded, so activation is not held up waiting for it.
    /// </summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        _ = RefreshLicenseOnActivateAsync();
    }

    /// <summary>
    /// Every exception from the refresh is swallowed here, which keeps a failing check from
    /// surfacing through the discarded task.
    /// </summary>
    private async Task RefreshLicenseOnActivateAsync()
    {
        try
        {
            await _viewModel.RefreshLicenseStatusAsync();
        }
        catch
        {
            // Activation refresh is best-effort and must not surface UI failures.
        }
    }

    /// <summary>
    /// The save is requested before the hide-or-close decision, so it happens in both outcomes.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        _viewModel.SaveNowAsync();

        if (HideInsteadOfClose && _viewModel.MinimizeToTrayOnClose)
        {
            // Cancelling the close keeps the window object alive. OnClosed then does not run, and
            // the subscriptions and theme attachment stay in place for the next Show.
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Runs only for a real close. Unsubscribing drops the view model's references to this window's
    /// handlers, any open screen-identify overlays are closed, and the theme service stops tracking
    /// the window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _viewModel.IdentifyScreensRequested -= OnIdentifyScreensRequested;
        _viewModel.MinimizeRequested -= OnMinimizeRequested;
        _viewModel.NavigateToDisplayRequested -= OnNavigateToDisplayRequested;
        ScreenIdentifyOverlayWindow.CloseAllActive();
        _themeService.DetachWindow(this);

        base.OnClosed(e);
    }

    /// <summary>
    /// Pushes the host's size to the view model only when the host is visible and has a positive
    /// width and height. This stops a collapsed or not-yet-measured host from overwriting the last
    /// good canvas size with zero.
    /// </summary>
    private void SyncVisibleTopologyCanvasSize(FrameworkElement host)
    {
        if (host.IsVisible && host.ActualWidth > 0 && host.ActualHeight > 0)
        {
            _viewModel.UpdateTopologyCanvasSize(host.ActualWidth, host.ActualHeight);
        }
    }

    /// <summary>
    /// Acts only on items whose Tag is a string, and that string is the section key passed to
    /// SelectSection.
    /// </summary>
    private void OnNavigationSelectionChanged(NavigationView sender, RoutedEventArgs args)
    {
        if (sender.SelectedItem is NavigationViewItem item && item.Tag is string navTag)
        {
            SelectSection(navTag);
        }
    }

    /// <summary>
    /// Same routing as the selection change, for direct item clicks. Clicking the already active
    /// section re-runs SelectSection, which repeats its follow-up work, such as refreshing Home
    /// playback states.
    /// </summary>
    private void OnNavItemClick(object sender, RoutedEventArgs e)
    {
        if (sender is NavigationViewItem item && item.Tag is string navTag)
        {
            SelectSection(navTag);
        }
    }

    /// <summary>
    /// Only a visible host reports its size, so the hidden one of the two topology canvases never
    /// overwrites the value set by the visible one.
    /// </summary>
    private void OnTopologyCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is FrameworkElement element && element.IsVisible)
        {
            // Ignore zero-size intermediate layout passes so the last valid canvas size remains stable.
            if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                _viewModel.UpdateTopologyCanvasSize(e.NewSize.Width, e.NewSize.Height);
            }
        }
    }

    /// <summary>
    /// The clicked element's Tag carries the screen item, and assigning SelectedScreenItem leaves
    /// the selection logic to the view model.
    /// </summary>
    private void OnTopologyScreenClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element
            && element.Tag is ScreenTopologyItemViewModel item)
        {
            _viewModel.SelectedScreenItem = item;
        }
    }

    /// <summary>
    /// A double-click opens configuration for that screen, and marking the event handled keeps it
    /// from routing further up the element tree.
    /// </summary>
    private void OnTopologyScreenDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ScreenTopologyItemViewModel item })
        {
            _viewModel.RequestConfigureScreen(item.ScreenKey);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Plays every screen with the flag set to true, while the header toggle passes false; what the
    /// flag means is decided inside PlayAllScreens.
    /// </summary>
    private void OnPlayAllScreensClick(object sender, RoutedEventArgs e)
    {
        _viewModel.PlayAllScreens(true);
    }

    private void OnStopAllScreensClick(object sender, RoutedEventArgs e)
    {
        _viewModel.StopAllScreens();
    }

    // Header "Play / Stop" control: play every display when nothing is playing,
    // otherwise stop everything.
    private void OnToggleAllScreensPlaybackClick(object sender, RoutedEventArgs e)
    {
        // IsAnyScreenPlaying picks the branch, so a single playing screen out of several makes
        // this button stop all of them.
        if (_viewModel.IsAnyScreenPlaying)
        {
            _viewModel.StopAllScreens();
        }
        else
        {
            _viewModel.PlayAllScreens(false);
        }
    }

    /// <summary>
    /// Sidebar entries carry a plain screen key string as Tag and pass false. Topology tiles carry
    /// the item view model and pass true.
    /// </summary>
    private void OnSidebarScreenPlaybackClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string screenKey })
        {
            _viewModel.ToggleScreenPlayback(screenKey, false);
        }
    }

    private void OnToggleScreenPlaybackClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ScreenTopologyItemViewModel item })
        {
            _viewModel.ToggleScreenPlayback(item.ScreenKey, true);
        }
    }

    private void OnConfigureScreenClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ScreenTopologyItemViewModel item })
        {
            _viewModel.RequestConfigureScreen(item.ScreenKey);
        }
    }

    private void OnHomeNoticeActionClick(object sender, RoutedEventArgs e)
    {
        _viewModel.NavigateToNoticeScreen();
    }

    private void OnDismissHomeNoticeClick(object sender, RoutedEventArgs e)
    {
        _viewModel.DismissHomeNotice();
    }

    /// <summary>
    /// View-model events may be raised off the UI thread. CheckAccess applies the change inline on
    /// the UI thread and otherwise queues it on the dispatcher.
    /// </summary>
    private void OnMinimizeRequested(object? sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess())
        {
            WindowState = WindowState.Minimized;
        }
        else
        {
            _ = Dispatcher.BeginInvoke(() => WindowState = WindowState.Minimized);
        }
    }

    /// <summary>
    /// The screen is selected before switching to Displays, so the section opens with that screen
    /// already chosen; both branches keep this order.
    /// </summary>
    private void OnNavigateToDisplayRequested(object? sender, string screenKey)
    {
        if (Dispatcher.CheckAccess())
        {
            _viewModel.SelectScreenByKey(screenKey);
            SelectSection("Displays");
            return;
        }

        _ = Dispatcher.BeginInvoke(() =>
        {
            _viewModel.SelectScreenByKey(screenKey);
            SelectSection("Displays");
        });
    }

    private void OnIdentifyScreensClick(object sender, RoutedEventArgs e)
    {
        _viewModel.RequestIdentifyScreens();
    }

    /// <summary>
    /// Overlays are opened on the UI thread whichever thread raised the event, and OnClosed closes
    /// any that are still showing.
    /// </summary>
    private void OnIdentifyScreensRequested(object? sender, IReadOnlyList<ScreenInfo> screens)
    {
        if (Dispatcher.CheckAccess())
        {
            ScreenIdentifyOverlayWindow.ShowForScreens(screens, null);
        }
        else
        {
            _ = Dispatcher.BeginInvoke(() => ScreenIdentifyOverlayWindow.ShowForScreens(screens, null));
        }
    }

    /// <summary>
    /// Each chosen folder is offered to TryAddFolder separately, so one rejected path does not stop
    /// the rest of the selection. A cancelled dialog adds nothing.
    /// </summary>
    private void OnAddFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = _viewModel.Localization.GetString("Loc.Config.Folders.AddFolder"),
            Multiselect = true
        };

        if (dialog.ShowDialog(this) == true)
        {
            foreach (var folderName in dialog.FolderNames)
            {
                _viewModel.TryAddFolder(folderName, true);
            }
        }
    }

    private void OnRemoveFolderClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: FolderSourceItemViewModel item })
        {
            _viewModel.RemoveFolder(item);
        }
    }

    /// <summary>
    /// An empty list returns before asking, so no confirmation appears when there is nothing to
    /// clear; only an explicit Yes clears the folders.
    /// </summary>
    private void OnClearFoldersClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedFolders.Count == 0)
        {
            return;
        }

        var result = System.Windows.MessageBox.Show(
            this,
            _viewModel.Localization.GetString("Loc.Config.Folders.ClearAllConfirmBody"),
            _viewModel.Localization.GetString("Loc.Config.Folders.ClearAllConfirmTitle"),
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result == System.Windows.MessageBoxResult.Yes)
        {
            _viewModel.ClearFolders();
        }
    }

    /// <summary>
    /// Uses the same per-folder loop as image folders, but music folders go through
    /// TryAddMusicFolder without the extra flag.
    /// </summary>
    private void OnAddMusicFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = _viewModel.Localization.GetString("Loc.Config.Music.AddFolder"),
            Multiselect = true
        };

        if (dialog.ShowDialog(this) == true)
        {
            foreach (var folderName in dialog.FolderNames)
            {
                _viewModel.TryAddMusicFolder(folderName);
            }
        }
    }

    private void OnRemoveMusicFolderClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: FolderSourceItemViewModel item })
        {
            _viewModel.RemoveMusicFolder(item);
        }
    }

    private void OnMusicPreviousClick(object sender, RoutedEventArgs e)
    {
        _viewModel.PreviousMusicTrack();
    }

    private void OnMusicPlayClick(object sender, RoutedEventArgs e)
    {
        _viewModel.PlayMusic();
    }

    private void OnMusicPauseClick(object sender, RoutedEventArgs e)
    {
        _viewModel.PauseMusic();
    }

    private void OnMusicStopClick(object sender, RoutedEventArgs e)
    {
        _viewModel.StopMusic();
    }

    private void OnMusicPlayPauseClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ToggleMusicPlayPause();
    }

    private void OnMusicNextClick(object sender, RoutedEventArgs e)
    {
        _viewModel.NextMusicTrack();
    }

    private void OnMusicToggleMuteClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ToggleMusicMute();
    }

    /// <summary>
    /// An async void event handler, so every exception is caught and logged here instead of being
    /// rethrown on the dispatcher.
    /// </summary>
    private async void OnTestOnlineProviderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The button's Tag names the provider. The key is read straight from the matching
            // password box, because PasswordBox.Password is not a bindable property; any other
            // provider passes null.
            if (sender is FrameworkElement { Tag: OnlineGalleryProviderKind provider })
            {
                var passwordInput = provider switch
                {
                    OnlineGalleryProviderKind.Unsplash => UnsplashApiKeyBox.Password,
                    OnlineGalleryProviderKind.Pexels => PexelsApiKeyBox.Password,
                    _ => null
                };

                await _viewModel.TestOnlineProviderConnectionAsync(provider, passwordInput);
            }
        }
        catch (Exception ex)
        {
            Services.RuntimeLog.Error("ConfigWindow", "Online provider connection test failed unexpectedly.", ex);
        }
    }

    /// <summary>
    /// The box is cleared only when the save reports success, so a rejected key stays in place for
    /// correction.
    /// </summary>
    private void OnSaveUnsplashApiKeyClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SaveOnlineApiKey(OnlineGalleryProviderKind.Unsplash, UnsplashApiKeyBox.Password))
        {
            UnsplashApiKeyBox.Clear();
        }
    }

    /// <summary>
    /// Empties the input box first, then removes the stored key, whether or not a key had been
    /// saved.
    /// </summary>
    private void OnClearUnsplashApiKeyClick(object sender, RoutedEventArgs e)
    {
        UnsplashApiKeyBox.Clear();
        _viewModel.ClearOnlineApiKey(OnlineGalleryProviderKind.Unsplash);
    }

    private void OnSavePexelsApiKeyClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SaveOnlineApiKey(OnlineGalleryProviderKind.Pexels, PexelsApiKeyBox.Password))
        {
            PexelsApiKeyBox.Clear();
        }
    }

    private void OnClearPexelsApiKeyClick(object sender, RoutedEventArgs e)
    {
        PexelsApiKeyBox.Clear();
        _viewModel.ClearOnlineApiKey(OnlineGalleryProviderKind.Pexels);
    }

    private void OnClearOnlineCacheClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ClearOnlineDiskCache();
    }

    /// <summary>
    /// Excluded folders use the same multi-select loop, with one TryAddExcludedFolder call per
    /// path.
    /// </summary>
    private void OnAddExcludedFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = _viewModel.Localization.GetString("Loc.Config.Folders.AddExcluded"),
            Multiselect = true
        };

        if (dialog.ShowDialog(this) == true)
        {
            foreach (var folderName in dialog.FolderNames)
            {
                _viewModel.TryAddExcludedFolder(folderName);
            }
        }
    }

    /// <summary>
    /// Excluded entries carry their raw path string as Tag, unlike included folders, which carry a
    /// FolderSourceItemViewModel.
    /// </summary>
    private void OnRemoveExcludedFolderClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string folderPath })
        {
            _viewModel.RemoveExcludedFolder(folderPath);
        }
    }

    // Folder drop zone: accept any drag that contains a directory.
    private void OnFolderDragEnter(object sender, DragEventArgs e)
    {
        HandleFolderDragOver(e);
    }

    private void OnFolderDragOver(object sender, DragEventArgs e)
    {
        HandleFolderDragOver(e);
    }

    private void OnFolderDragLeave(object sender, DragEventArgs e)
    {
        ResetDropZoneHighlight();
    }

    /// <summary>
    /// The highlight is reset first, so it clears even when the drop carries no file list. The
    /// event is marked handled only when file-drop data is present.
    /// </summary>
    private void OnFolderDrop(object sender, DragEventArgs e)
    {
        ResetDropZoneHighlight();

        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is string[] items)
        {
            _viewModel.AddDroppedFolders(items, true);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Accepts the drag as a copy when at least one dragged path is an existing directory. Example:
    /// a file and an existing folder together are accepted and highlighted, while a lone file gives
    /// DragDropEffects.None and no highlight. The event is handled in both cases.
    /// </summary>
    private void HandleFolderDragOver(DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] items
            && items.Any(Directory.Exists))
        {
            e.Effects = DragDropEffects.Copy;
            // The border uses the theme's accent brush when that resource resolves to a Brush, and
            // falls back to a fixed blue otherwise.
            FolderDropZone.BorderBrush = TryFindResource("SystemAccentColorPrimaryBrush") as System.Windows.Media.Brush
                                         ?? System.Windows.Media.Brushes.DodgerBlue;
        }
        else
        {
            e.Effects = DragDropEffects.None;
            ResetDropZoneHighlight();
        }

        e.Handled = true;
    }

    /// <summary>
    /// ClearValue removes the locally set brush, so the border returns to whatever its style or
    /// template supplies instead of being pinned to a colour.
    /// </summary>
    private void ResetDropZoneHighlight()
    {
        FolderDropZone.ClearValue(Border.BorderBrushProperty);
    }

    private void OnResetTransitionProfileClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ResetSelectedTransitionProfile();
    }

    /// <summary>
    /// Asks for confirmation first. On failure, the exception message fills the first placeholder
    /// of the localized format string and is shown as an error dialog.
    /// </summary>
    private async void OnResetAllSettingsClick(object sender, RoutedEventArgs e)
    {
        var result = System.Windows.MessageBox.Show(
            this,
            _viewModel.Localization.GetString("Loc.Config.General.ResetAllConfirmBody"),
            _viewModel.Localization.GetString("Loc.Config.General.ResetAllConfirmTitle"),
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _viewModel.ResetSettingsAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                this,
                string.Format(_viewModel.Localization.GetString("Loc.Config.General.ResetAllFailed"), ex.Message),
                _viewModel.Localization.GetString("Loc.Config.General.ResetAllTitle"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    private void OnReplayOsdPreviewClick(object sender, RoutedEventArgs e)
    {
        OsdPreview.ReplayTransition();
    }

    private void OnReplayBrandPreviewClick(object sender, RoutedEventArgs e)
    {
        BrandPreview.ReplayTransition();
    }

    /// <summary>
    /// CheckFileExists makes the dialog refuse names that do not exist, so only an existing image
    /// path reaches TrySetWatermarkPath.
    /// </summary>
    private void OnBrowseWatermarkClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = _viewModel.Localization.GetString("Loc.Config.Osd.WatermarkPath"),
            Filter = "Images (*.png;*.webp;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.webp;*.jpg;*.jpeg;*.bmp;*.gif",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.TrySetWatermarkPath(dialog.FileName);
        }
    }

    private void OnClearWatermarkClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ClearWatermark();
    }

    private void OnStyleCategoryClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string categoryTag })
        {
            _viewModel.SelectStyleCategory(categoryTag);
        }
    }

    private void OnStylePresetCardClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: StylePresetCardItem preset })
        {
            _viewModel.SelectStylePreset(preset);
        }
    }

    private void OnClearStyleTeaserClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ClearStyleTeaser();
    }

    /// <summary>
    /// Public entry point for other code to open the license settings, which live in the General
    /// section.
    /// </summary>
    public void NavigateToLicenseSection()
    {
        SelectSection("General");
    }

    private void OnGoToLicenseClick(object sender, RoutedEventArgs e)
    {
        NavigateToLicenseSection();
    }

    /// <summary>
    /// The window is owned by this one and shown modally, so this window is blocked until it
    /// closes.
    /// </summary>
    private void OnViewLicenseAndDisclaimerClick(object sender, RoutedEventArgs e)
    {
        var window = new LicenseWindow { Owner = this };
        window.ShowDialog();
    }

    private void OnGoToUpgradeClick(object sender, RoutedEventArgs e)
    {
        SelectSection("Help");
    }

    /// <summary>
    /// Opens the style studio modally, seeded with the currently exportable recipe. Both studio
    /// events are marshalled in case they arrive off the UI thread. A saved style is selected here
    /// by its Id, and an upgrade request switches to Help, like OnGoToUpgradeClick. The lambdas
    /// attach to a studio view model created for this opening only.
    /// </summary>
    private void OnOpenStyleStudioClick(object sender, RoutedEventArgs e)
    {
        var initialRecipe = _viewModel.ResolveActiveExportableRecipe();
        var studioViewModel = new StyleStudioViewModel(
            _viewModel.UserStyleStore,
            _viewModel.LicenseManager,
            _viewModel.Localization,
            initialRecipe,
            true);

        studioViewModel.StyleSaved += (_, savedRecipe) =>
        {
            if (Dispatcher.CheckAccess())
            {
                _viewModel.TrySelectStyleById(savedRecipe.Id);
            }
            else
            {
                _ = Dispatcher.BeginInvoke(() => _viewModel.TrySelectStyleById(savedRecipe.Id));
            }
        };

        studioViewModel.UpgradeToProRequested += (_, _) =>
        {
            if (Dispatcher.CheckAccess())
            {
                SelectSection("Help");
            }
            else
            {
                _ = Dispatcher.BeginInvoke(() => SelectSection("Help"));
            }
        };

        Window window = new StyleStudioWindow(studioViewModel)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Style import, JSON export and .cube export are all gated on CanImportExportStyles before any
    /// dialog opens. When the flag is false, the view model raises its notice and no file is
    /// touched.
    /// </summary>
    private void OnImportStyleJsonClick(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.LicenseManager.CanImportExportStyles)
        {
            _viewModel.NotifyStyleImportExportRequiresPro();
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = _viewModel.Localization.GetString("Loc.Config.Effects.ImportStyleJson"),
            Filter = "SyveTor Style (*.lfstyle.json;*.json)|*.lfstyle.json;*.json",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.TryImportStylesFromJsonFile(dialog.FileName);
        }
    }

    private void OnExportStyleJsonClick(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.LicenseManager.CanImportExportStyles)
        {
            _viewModel.NotifyStyleImportExportRequiresPro();
            return;
        }

        // With no exportable recipe there is nothing to write, so the handler returns without a
        // dialog or a message.
        var exportable = _viewModel.ResolveActiveExportableRecipe();
        if (exportable is null)
        {
            return;
        }

        // The suggested name is the recipe Id plus the compound extension; for example, an Id of
        // "warm" gives "warm.lfstyle.json". DefaultExt supplies the extension when the user types
        // a bare name.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = _viewModel.Localization.GetString("Loc.Config.Effects.ExportStyleJson"),
            Filter = "SyveTor Style (*.lfstyle.json)|*.lfstyle.json|JSON (*.json)|*.json",
            FileName = exportable.Id + ".lfstyle.json",
            AddExtension = true,
            DefaultExt = ".lfstyle.json"
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.TryExportSelectedStyleToJsonFile(dialog.FileName);
        }
    }

    private void OnExportStyleCubeClick(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.LicenseManager.CanImportExportStyles)
        {
            _viewModel.NotifyStyleImportExportRequiresPro();
            return;
        }

        var exportable = _viewModel.ResolveActiveExportableRecipe();
        if (exportable is null)
        {
            return;
        }

        // Same gating and empty-recipe check as JSON export, with the Id plus ".cube" as the
        // suggested name.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = _viewModel.Localization.GetString("Loc.Config.Effects.ExportStyleCube"),
            Filter = "3D LUT (*.cube)|*.cube",
            FileName = exportable.Id + ".cube",
            AddExtension = true,
            DefaultExt = ".cube"
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.TryExportSelectedStyleToCubeFile(dialog.FileName);
        }
    }

    private void OnDeleteUserStyleClick(object sender, RoutedEventArgs e)
    {
        _viewModel.DeleteSelectedUserStyle();
    }

    /// <summary>
    /// Uses the same license flag as style import and export but a different notice,
    /// NotifyCustomCubeRequiresPro.
    /// </summary>
    private void OnBrowseCustomLutClick(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.LicenseManager.CanImportExportStyles)
        {
            _viewModel.NotifyCustomCubeRequiresPro();
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = _viewModel.Localization.GetString("Loc.Config.Effects.CustomLutPath"),
            Filter = "3D LUT (*.cube)|*.cube",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.TrySetCustomLutPath(dialog.FileName);
        }
    }

    private void OnClearCustomLutClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ClearCustomLut();
    }

    private void OnToggleSystemScreensaverClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ToggleSystemScreensaverRegistration();
    }

    private void OnOpenWindowsScreensaverSettingsClick(object sender, RoutedEventArgs e)
    {
        _viewModel.OpenWindowsScreensaverSettings();
    }

    private void OnCopyDeviceIdClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The copied notice follows SetText, so it appears only when the clipboard write did
            // not throw.
            System.Windows.Clipboard.SetText(_viewModel.CurrentDeviceId);
            _viewModel.NotifyDeviceIdCopied();
        }
        catch
        {
            // Clipboard can be unavailable in some remote-session scenarios.
        }
    }

    private void OnStartProTrialClick(object sender, RoutedEventArgs e)
    {
        _viewModel.StartProTrial();
    }

    /// <summary>
    /// Activation is a two-step exchange. When the first attempt reports
    /// ReplacementConfirmationRequired, the user is asked, and only Yes repeats the call with the
    /// confirmation flag set. Any other first status ends here, and the second attempt's result is
    /// not inspected.
    /// </summary>
    private async void OnActivateSerialKeyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var firstAttempt = await _viewModel.ActivateSerialKeyAsync();
            if (firstAttempt.Status == SyveTor.Core.Licensing.LicenseValidationStatus.ReplacementConfirmationRequired)
            {
                var answer = System.Windows.MessageBox.Show(
                    this,
                    _viewModel.Localization.GetString("Loc.Config.General.SerialReplaceConfirmBody"),
                    _viewModel.Localization.GetString("Loc.Config.General.SerialReplaceConfirmTitle"),
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);

                if (answer == System.Windows.MessageBoxResult.Yes)
                {
                    await _viewModel.ActivateSerialKeyAsync(true);
                }
            }
        }
        catch (Exception ex)
        {
            Services.RuntimeLog.Error("ConfigWindow", "Serial key activation failed unexpectedly.", ex);
        }
    }

    /// <summary>
    /// The dialog is built inside the try, so failures while creating or showing it are logged just
    /// like import failures.
    /// </summary>
    private async void OnImportLicenseClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = _viewModel.Localization.GetString("Loc.Config.General.ImportLicense"),
                Filter = "SyveTor License (*.dat;*.json)|*.dat;*.json|All Files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog(this) == true)
            {
                await _viewModel.ImportLicenseAsync(dialog.FileName);
            }
        }
        catch (Exception ex)
        {
            Services.RuntimeLog.Error("ConfigWindow", "License import failed unexpectedly.", ex);
        }
    }

    /// <summary>
    /// RemoveLicense runs synchronously, and its exceptions are logged rather than shown to the
    /// user.
    /// </summary>
    private void OnRemoveLicenseClick(object sender, RoutedEventArgs e)
    {
        try
        {
            _viewModel.RemoveLicense();
        }
        catch (Exception ex)
        {
            Services.RuntimeLog.Error("ConfigWindow", "License removal failed unexpectedly.", ex);
        }
    }

    private void OnUpdateBadgeClick(object sender, RoutedEventArgs e)
    {
        SelectSection("General");
    }

    /// <summary>
    /// Update actions go through the view model's Update object. Check and install are awaited in
    /// async void handlers, so their exceptions must be caught here.
    /// </summary>
    private async void OnUpdateCheckClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.Update.CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            Services.RuntimeLog.Error("ConfigWindow", "Manual update check failed unexpectedly.", ex);
        }
    }

    private async void OnUpdateInstallClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.Update.InstallUpdateAsync();
        }
        catch (Exception ex)
        {
            Services.RuntimeLog.Error("ConfigWindow", "Update install failed unexpectedly.", ex);
        }
    }

    private void OnUpdateSkipClick(object sender, RoutedEventArgs e)
    {
        _viewModel.Update.SkipThisVersion();
    }

    /// <summary>
    /// The default name and starting folder come from DiagnosticCollector. The export runs only
    /// after a path is confirmed, and failures are logged, not shown.
    /// </summary>
    private async void OnExportDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = _viewModel.Localization.GetString("Loc.Config.General.ExportDiagnostics"),
                Filter = "ZIP Archive (*.zip)|*.zip",
                FileName = Services.DiagnosticCollector.BuildDefaultFileName(),
                InitialDirectory = Services.DiagnosticCollector.GetDefaultExportDirectory(),
                AddExtension = true,
                DefaultExt = ".zip"
            };

            if (dialog.ShowDialog(this) == true)
            {
                await _viewModel.ExportDiagnosticsAsync(dialog.FileName);
            }
        }
        catch (Exception ex)
        {
            Services.RuntimeLog.Error("ConfigWindow", "Diagnostics export failed unexpectedly.", ex);
        }
    }
}

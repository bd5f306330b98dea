/*
 * Resets settings to defaults while keeping the onboarding flag and one entry per known screen.
 * Screen keys and names are collected first from the stored config and then from the connected
 * screens. The global section is then replaced by a fresh default, and screen entries are rebuilt
 * from that collection. Language, theme and Windows integration are re-applied, feedback text and
 * bindings are refreshed, and the save is awaited last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;

namespace SyveTor.App.ViewModels
{
    public sealed partial class ConfigWindowViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Aligns in-memory settings with defaults except <see cref="GlobalConfig.OnboardingCompleted"/>,
        /// keeps the known screens, and persists.
        /// </summary>
        public async Task ResetSettingsAsync(CancellationToken cancellationToken = default)
        {
            // A non-zero flag means the view model is disposed, so the reset does nothing.
            if (Volatile.Read(ref _disposed) != 0)
                return;

            // Keys are trimmed and compared case-insensitively, so entries that differ only in
            // case or surrounding spaces collapse into one, and the last one read sets the name;
            // blank keys are dropped.
            var validScreenSnapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, ScreenConfig> kvp in _config.Screens)
            {
                string id = (kvp.Key ?? string.Empty).Trim();
                ScreenConfig? cfg = kvp.Value;
                if (id.Length == 0)
                    continue;
                validScreenSnapshot[id] = (cfg?.FriendlyName ?? string.Empty).Trim();
            }

            foreach (ScreenInfo screen in _connectedScreens)
            {
                string screenKey = (screen.ScreenKey ?? string.Empty).Trim();
                if (screenKey.Length == 0)
                    continue;
                // Connected screens only add a missing screen or fill in a blank name, so a stored
                // non-blank name wins. Example: stored "DISPLAY1" with name "" and connected
                // "display1" named "Left" give one entry keyed "DISPLAY1" named "Left".
                if (!validScreenSnapshot.TryGetValue(screenKey, out string? existingName) ||
                    string.IsNullOrWhiteSpace(existingName))
                {
                    validScreenSnapshot[screenKey] = (screen.FriendlyName ?? string.Empty).Trim();
                }
            }

            bool keepOnboarding = _config.Global.OnboardingCompleted;

            AppConfig defaults = AppConfig.CreateDefault();
            // The onboarding flag is the only global value carried over from the old settings.
            defaults.Global.OnboardingCompleted = keepOnboarding;

            _config.ConfigVersion = defaults.ConfigVersion;
            _config.Global = defaults.Global;
            // Each rebuilt entry sets only its key and friendly name, so every other per-screen
            // field takes the value a new ScreenConfig starts with.
            _config.Screens.Clear();
            foreach (var kv in validScreenSnapshot)
            {
                string screenKey = kv.Key;
                string friendlyName = kv.Value;
                _config.Screens[screenKey] = new ScreenConfig
                {
                    ScreenKey = screenKey,
                    FriendlyName = friendlyName
                };
            }

            _localization.SetLanguage(_config.Global.Language);
            _themeService.ApplyTheme(_config.Global.Theme, Wpf.Ui.Controls.WindowBackdropType.Mica);
            _windowsIntegration.SetLaunchAtStartup(_config.Global.LaunchAtStartup);
            _windowsIntegration.SyncScreensaverTimeoutAndSecurityIfRegistered(
                _config.Global.IdleScreensaverMinutes,
                _config.Global.LockWorkstationOnScreensaverExit);

            Update.NotifySettingsReset();

            FolderValidationMessage = string.Empty;
            WatermarkValidationMessage = string.Empty;
            LutValidationMessage = string.Empty;
            StyleTransferFeedbackMessage = string.Empty;
            MusicFeedbackMessage = string.Empty;
            OnlineGalleryFeedbackMessage = string.Empty;
            DismissHomeNotice();
            RebuildMusicFoldersCollection();
            UpdateScreens(_connectedScreens, _topologyCanvasWidth, _topologyCanvasHeight);
            // An empty property name tells bindings that every property may have changed.
            OnPropertyChanged(string.Empty);

            foreach (KeyValuePair<string, ScreenConfig> kvp in _config.Screens)
            {
                string screenKey = kvp.Key;
                ScreenConfig? cfg = kvp.Value;
                ScreenConfigChanged?.Invoke(
                    this,
                    new ScreenConfigChangedEventArgs(screenKey, cfg, ScreenConfigChangeKind.All));
            }

            NotifyGlobalConfigModified();

            await SaveNowAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}

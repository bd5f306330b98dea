using System.ComponentModel;
using System.Runtime.CompilerServices;
using SyveTor.App.Services;
using SyveTor.Core.Updates;

namespace SyveTor.App.ViewModels;

/// <summary>
/// Update part of the settings window: manual check, install and skip over the
/// <see cref="UpdateCheckerService"/>. Without a checker (the updater only exists in the normal
/// launch mode) the actions do nothing and no update is offered.
/// </summary>
public sealed class UpdateViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly UpdateCheckerService? _checker;
    private readonly LocalizationService _localization;
    private readonly Action? _requestExit;
    private readonly SynchronizationContext? _synchronizationContext;
    private bool _isBusy;
    private string? _resultKey;
    private int _disposed;

    /// <param name="checker">The update service, or null when updates are off.</param>
    /// <param name="localization">Source of the status texts.</param>
    /// <param name="requestExit">Called after the installer was started, so it can replace the running files.</param>
    /// <param name="synchronizationContext">
    /// Where availability changes, which the service raises off the UI thread, are announced;
    /// null takes the context current at construction.
    /// </param>
    public UpdateViewModel(
        UpdateCheckerService? checker,
        LocalizationService localization,
        Action? requestExit = null,
        SynchronizationContext? synchronizationContext = null)
    {
        ArgumentNullException.ThrowIfNull(localization);

        _checker = checker;
        _localization = localization;
        _requestExit = requestExit;
        _synchronizationContext = synchronizationContext ?? SynchronizationContext.Current;
        if (_checker is not null)
        {
            _checker.AvailabilityChanged += OnAvailabilityChanged;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The outcome of the last check or install that needs telling, else "Update available: 1.2.0"
    /// while an update is offered, otherwise empty.
    /// </summary>
    public string StatusText => _resultKey is not null
        ? _localization.GetString(_resultKey)
        : _checker?.Available is { } manifest
            ? _localization.Format("Loc.Update.TrayHint", UpdateManifestValidator.FormatVersion(manifest.Version) ?? manifest.Version)
            : string.Empty;

    /// <summary>True while a check or an install runs; a second request meanwhile is ignored.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy != value)
            {
                _isBusy = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Manual check: also offers a version the user skipped before.
    /// </summary>
    public async Task CheckForUpdatesAsync()
    {
        if (_checker is null || IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var status = await _checker.CheckAsync(manual: true);
            SetResult(status switch
            {
                UpdateCheckStatus.UpToDate => "Loc.Update.Status.UpToDate",
                UpdateCheckStatus.Skipped => "Loc.Update.Status.NoFeed",
                UpdateCheckStatus.Failed => "Loc.Update.Status.CheckFailed",
                _ => null,
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Downloads, verifies and starts the offered installer; once it runs, asks the app to exit.
    /// </summary>
    public async Task InstallUpdateAsync()
    {
        if (_checker is null || IsBusy || _checker.Available is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var status = await _checker.InstallAsync();
            SetResult(status switch
            {
                UpdateInstallStatus.DownloadFailed => "Loc.Update.Status.DownloadFailed",
                UpdateInstallStatus.HashMismatch => "Loc.Update.Status.HashMismatch",
                UpdateInstallStatus.LaunchFailed => "Loc.Update.Status.LaunchFailed",
                _ => null,
            });
            if (status == UpdateInstallStatus.Launched)
            {
                _requestExit?.Invoke();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Skips the offered version; automatic checks no longer offer it.</summary>
    public void SkipThisVersion()
    {
        _checker?.SkipAvailableVersion();
        SetResult(null);
    }

    /// <summary>
    /// Called after all settings were reset (skipped version included): the bindings re-read.
    /// </summary>
    public void NotifySettingsReset()
    {
        OnPropertyChanged(string.Empty);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        if (_checker is not null)
        {
            _checker.AvailabilityChanged -= OnAvailabilityChanged;
        }
    }

    private void OnAvailabilityChanged(object? sender, EventArgs e)
    {
        if (_synchronizationContext is null || _synchronizationContext == SynchronizationContext.Current)
        {
            RaiseAvailabilityChanged();
            return;
        }

        _synchronizationContext.Post(_ => RaiseAvailabilityChanged(), null);
    }

    private void RaiseAvailabilityChanged()
    {
        if (_checker?.Available is not null)
        {
            _resultKey = null;
        }

        OnPropertyChanged(nameof(StatusText));
    }

    private void SetResult(string? resultKey)
    {
        _resultKey = resultKey;
        OnPropertyChanged(nameof(StatusText));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

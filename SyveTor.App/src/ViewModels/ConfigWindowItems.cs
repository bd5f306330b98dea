/*
 * Holds the item view models and event data behind the configuration window: a change notice
 * carrying a screen key, its config and the kind of change; an enum choice whose label is rebuilt
 * from a localization key and can carry a Pro marker; a per-screen layout card; and a folder entry
 * that writes straight into its model. Each item raises PropertyChanged only when a value really
 * changes. Derived properties are announced alongside the property they depend on. The folder
 * entry also calls back to its owner after every real edit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using SyveTor.App.Services;
using SyveTor.App.Windows;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using Wpf.Ui.Controls;

namespace SyveTor.App.ViewModels;

/// <summary>
/// All three values are fixed at construction and exposed read-only, so a handler sees the exact
/// config that was passed when the event was created.
/// </summary>
public sealed class ScreenConfigChangedEventArgs : EventArgs
{
    public ScreenConfigChangedEventArgs(string screenKey, ScreenConfig config, ScreenConfigChangeKind changeKind)
    {
        ScreenKey = screenKey;
        Config = config;
        ChangeKind = changeKind;
    }

    public string ScreenKey { get; }

    public ScreenConfig Config { get; }

    public ScreenConfigChangeKind ChangeKind { get; }
}

public sealed class LocalizedEnumOption<T> : INotifyPropertyChanged
    where T : struct, Enum
{
    /// <summary>
    /// The callback is evaluated on every Refresh, so a change in its answer shows up only after
    /// Refresh is called again.
    /// </summary>
    private readonly Func<bool>? _showProBadge;
    private string _displayName = string.Empty;

    public LocalizedEnumOption(T value, string resourceKey, LocalizationService localization, Func<bool>? showProBadge = null)
    {
        Value = value;
        ResourceKey = resourceKey;
        _showProBadge = showProBadge;
        // The constructor fills DisplayName through Refresh, so the label is already set before
        // any binding attaches; no listener exists yet to receive that first change notice.
        Refresh(localization);
    }

    public T Value { get; }

    public string ResourceKey { get; }

    public string DisplayName
    {
        get => _displayName;
        private set
        {
            // The ordinal comparison keeps repeated Refresh calls that produce the same text from
            // raising PropertyChanged.
            if (!string.Equals(_displayName, value, StringComparison.Ordinal))
            {
                _displayName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Refresh(LocalizationService localization)
    {
        var label = localization.GetString(ResourceKey);
        // A null callback or a false result gives the bare label; with a true result, a label "X"
        // becomes "X [Pro]".
        DisplayName = _showProBadge?.Invoke() == true ? $"{label} [Pro]" : label;
    }
}

/// <summary>
/// Properties read through Screen are recomputed on each get and never raise PropertyChanged; only
/// the settable layout and status fields notify.
/// </summary>
public sealed class ScreenTopologyItemViewModel : INotifyPropertyChanged
{
    private double _left;
    private double _top;
    private double _width;
    private double _height;
    private bool _isSelected;
    private bool _isEnabled;
    private bool _isPlaying;
    private int _validFolderCount;
    private string _primaryBadgeText = string.Empty;
    private string _orientationLabel = string.Empty;
    private string _statusText = string.Empty;
    private string _quickPlayButtonText = string.Empty;
    private string _cardPlayButtonText = string.Empty;

    public ScreenTopologyItemViewModel(ScreenInfo screen, bool isEnabled)
    {
        Screen = screen;
        _isEnabled = isEnabled;
    }

    public ScreenInfo Screen { get; }

    public string ScreenKey => Screen.ScreenKey;

    public int DisplayIndex => Screen.DisplayIndex;

    public string FriendlyName => Screen.FriendlyName;

    public bool IsPrimary => Screen.IsPrimary;

    /// <summary>
    /// For bounds of 1920 by 1080 this yields "1920 × 1080".
    /// </summary>
    public string ResolutionText => $"{Screen.Bounds.Width} × {Screen.Bounds.Height}";

    /// <summary>
    /// An empty orientation label leaves just the resolution; otherwise the result is, for example,
    /// "1920 × 1080 · " followed by the label.
    /// </summary>
    public string HardwareSummaryText => string.IsNullOrEmpty(_orientationLabel)
        ? ResolutionText
        : $"{ResolutionText} · {_orientationLabel}";

    public double Left
    {
        get => _left;
        set => SetField(ref _left, value);
    }

    public double Top
    {
        get => _top;
        set => SetField(ref _top, value);
    }

    public double Width
    {
        get => _width;
        set => SetField(ref _width, value);
    }

    public double Height
    {
        get => _height;
        set => SetField(ref _height, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        set => SetField(ref _isPlaying, value);
    }

    public int ValidFolderCount
    {
        get => _validFolderCount;
        set
        {
            // HasValidFolders has no field of its own, so it is announced whenever the count
            // changes. Going from 0 to 3 raises both names, and 3 to 5 also raises HasValidFolders
            // even though it stays true.
            if (SetField(ref _validFolderCount, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasValidFolders)));
            }
        }
    }

    public bool HasValidFolders => _validFolderCount > 0;

    public string PrimaryBadgeText
    {
        get => _primaryBadgeText;
        set => SetField(ref _primaryBadgeText, value);
    }

    public string OrientationLabel
    {
        get => _orientationLabel;
        set
        {
            // HardwareSummaryText is built from the orientation label, so bindings to it are
            // refreshed here.
            if (SetField(ref _orientationLabel, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HardwareSummaryText)));
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    public string QuickPlayButtonText
    {
        get => _quickPlayButtonText;
        set => SetField(ref _quickPlayButtonText, value);
    }

    public string CardPlayButtonText
    {
        get => _cardPlayButtonText;
        set => SetField(ref _cardPlayButtonText, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns true only when the stored value changed, which lets setters chain extra
    /// notifications. CallerMemberName supplies the calling property's name.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}

/// <summary>
/// Keeps no copies of its own: every getter and setter goes straight to Model, so edits change the
/// FolderSource instance the caller passed in.
/// </summary>
public sealed class FolderSourceItemViewModel : INotifyPropertyChanged
{
    private readonly Action _onChanged;

    public FolderSourceItemViewModel(FolderSource model, Action onChanged)
    {
        Model = model;
        _onChanged = onChanged;
    }

    public FolderSource Model { get; }

    /// <summary>
    /// Path is read-only here and raises no change notice.
    /// </summary>
    public string Path => Model.Path;

    public bool IncludeSubdirectories
    {
        get => Model.IncludeSubdirectories;
        set
        {
            // Setting the current value returns early, so neither PropertyChanged nor the owner
            // callback fires for a no-op.
            if (Model.IncludeSubdirectories == value)
            {
                return;
            }

            Model.IncludeSubdirectories = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IncludeSubdirectories)));
            // The owner is told only after the model and the bindings have been updated.
            _onChanged();
        }
    }

    public bool IsEnabled
    {
        get => Model.IsEnabled;
        set
        {
            if (Model.IsEnabled == value)
            {
                return;
            }

            Model.IsEnabled = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            _onChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

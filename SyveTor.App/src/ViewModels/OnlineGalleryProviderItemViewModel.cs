/*
 * Holds one online gallery provider row, with descriptive flags fixed by the constructor plus an
 * editable enable state, query and test status. Changes to IsEnabled and Query raise
 * PropertyChanged and then call the owner's callback, passing true for an enable change and false
 * for a query change. TestStatusText only notifies bindings, and SetIsEnabledSilent changes the
 * enable state without the callback.
 */
using System;
using System.ComponentModel;
using SyveTor.Core.Config.Models;

namespace SyveTor.App.ViewModels;

/// <summary>One row in the Settings Gallery list (<see cref="OnlineGalleryProviderKind"/>, <see cref="ItemsControl"/> binding).</summary>
public sealed class OnlineGalleryProviderItemViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Called only after a real change to IsEnabled or Query, once the new value is stored and
    /// bindings are notified.
    /// </summary>
    private readonly Action<OnlineGalleryProviderItemViewModel, bool> _onChanged;
    private bool _isEnabled;
    private string _query;
    private string _testStatusText = string.Empty;

    public OnlineGalleryProviderItemViewModel(
        OnlineGalleryProviderKind providerKind,
        string displayName,
        string description,
        bool isProOnly,
        bool requiresApiKey,
        bool isUnlocked,
        bool canEditQuery,
        bool isEnabled,
        string query,
        Action<OnlineGalleryProviderItemViewModel, bool> onChanged)
    {
        ProviderKind = providerKind;
        DisplayName = displayName;
        Description = description;
        IsProOnly = isProOnly;
        RequiresApiKey = requiresApiKey;
        IsUnlocked = isUnlocked;
        CanEditQuery = canEditQuery;
        _isEnabled = isEnabled;
        // A null query is stored as empty, so Query is not null after construction.
        _query = query ?? string.Empty;
        _onChanged = onChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public OnlineGalleryProviderKind ProviderKind { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public bool IsProOnly { get; }

    public bool RequiresApiKey { get; }

    public bool IsUnlocked { get; }

    /// <summary>Pro-gated entry shown to unlicensed users (grayed).</summary>
    public bool ShowProBadge => IsProOnly && !IsUnlocked;

    public bool CanEditQuery { get; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Writing the current value returns early, so the owner gets no callback for no-op
            // writes.
            if (_isEnabled == value)
                return;
            _isEnabled = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            _onChanged(this, true);
        }
    }

    public string Query
    {
        get => _query;
        set
        {
            // Null counts as empty before the comparison, so writing null over an empty query
            // raises nothing.
            var next = value ?? string.Empty;
            if (string.Equals(_query, next, StringComparison.Ordinal))
                return;
            _query = next;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Query)));
            _onChanged(this, false);
        }
    }

    public string TestStatusText
    {
        get => _testStatusText;
        set
        {
            if (string.Equals(_testStatusText, value, StringComparison.Ordinal))
                return;
            _testStatusText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TestStatusText)));
            // HasTestStatus is computed from the text, so it needs its own notification;
            // whitespace-only text counts as no status.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasTestStatus)));
        }
    }

    public bool HasTestStatus => !string.IsNullOrWhiteSpace(_testStatusText);

    /// <summary>Rollback helper — avoids re-entrancy from <see cref="IsEnabled"/> setter.</summary>
    internal void SetIsEnabledSilent(bool value)
    {
        if (_isEnabled == value)
            return;
        // Stores and notifies like the IsEnabled setter but skips _onChanged, so a value can be
        // reverted without a callback.
        _isEnabled = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
    }
}

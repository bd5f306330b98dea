/*
 * Holds one selectable style-category filter whose display name is looked up from a resource key
 * and can be re-read after a language change, notifying bindings when the name or the selection
 * changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SyveTor.App.Services;
using SyveTor.Core.Styles;

namespace SyveTor.App.ViewModels;

public sealed class StyleCategoryFilterOption : INotifyPropertyChanged
{
    private string _displayName;
    private bool _isSelected;

    public StyleCategoryFilterOption(string key, ColorStyleCategory? category, string resourceKey, LocalizationService localization)
    {
        Key = key;
        Category = category;
        ResourceKey = resourceKey;
        // The name is resolved once here, so it keeps the old text after a language switch until
        // Refresh is called.
        _displayName = localization.GetString(resourceKey);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Key { get; }

    public ColorStyleCategory? Category { get; }

    public string ResourceKey { get; }

    public string DisplayName
    {
        get => _displayName;
        private set
        {
            if (_displayName == value)
            {
                return;
            }

            _displayName = value;
            OnPropertyChanged();
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Re-reads the name through the given service; the DisplayName setter raises PropertyChanged
    /// only when the text actually differs.
    /// </summary>
    public void Refresh(LocalizationService localization)
    {
        DisplayName = localization.GetString(ResourceKey);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

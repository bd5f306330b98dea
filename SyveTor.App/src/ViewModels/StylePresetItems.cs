/*
 * View-model items for color styles: preset cards for built-in and user styles, flat entries for a
 * base-style dropdown, and selectable HSL band options. Cards are built through FromBuiltInRecipe
 * or FromUserRecipe, which compute mood swatches from the recipe and choose the LUT preset,
 * category and Pro flag. The constructor then resolves the display text and the initial lock
 * state. Afterwards, callers invoke RefreshLocalization when the language changes and
 * RefreshLockState when the license changes; setters raise PropertyChanged only when a value
 * differs.
 */
using SyveTor.App.Services;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using SyveTor.Core.Styles;
using System.ComponentModel;

namespace SyveTor.App.ViewModels;

/// <summary>
/// Bindable card for one style; identity, swatches and recipe are fixed at construction, while
/// text, selection and lock state can change.
/// </summary>
public sealed class StylePresetCardItem : INotifyPropertyChanged
{
    private string _displayName;

    private string _description;

    private bool _isSelected;

    private bool _isLocked;

    public StylePresetCardItem(
        string id,
        ColorLutPreset lutPreset,
        ColorStyleCategory category,
        bool isPro,
        bool isCustomCube,
        string nameResourceKey,
        string descriptionResourceKey,
        StyleMoodSwatches swatches,
        ColorStyleRecipe? recipe,
        LocalizationService localization,
        bool isProLicensed,
        bool isUserStyle = false)
    {
        Id = id;
        LutPreset = lutPreset;
        Category = category;
        IsPro = isPro;
        IsCustomCube = isCustomCube;
        IsUserStyle = isUserStyle;
        NameResourceKey = nameResourceKey;
        DescriptionResourceKey = descriptionResourceKey;
        ShadowSwatchHex = swatches.ShadowHex;
        MidtoneSwatchHex = swatches.MidtoneHex;
        HighlightSwatchHex = swatches.HighlightHex;
        Recipe = recipe;
        // User styles never use resource keys: they show the recipe name, or the id when there is
        // no recipe. Built-in styles try the name key first and fall back to recipe name, then id.
        _displayName = isUserStyle ? recipe?.Name ?? id : ResolveText(localization, nameResourceKey, recipe?.Name ?? id);
        // A user style with a blank or whitespace description gets the shared default description
        // text instead.
        _description = isUserStyle
            ? (!string.IsNullOrWhiteSpace(recipe?.Description)
                ? recipe.Description
                : localization.GetString("Loc.Style.UserCustom.DefaultDesc"))
            : ResolveText(localization, descriptionResourceKey, recipe?.Description ?? string.Empty);
        // Locked only for Pro styles without a Pro license; for example, isPro true with
        // isProLicensed false gives true, and any non-Pro style is never locked.
        _isLocked = isPro && !isProLicensed;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; }

    public ColorLutPreset LutPreset { get; }

    public ColorStyleCategory Category { get; }

    public bool IsPro { get; }

    public bool IsCustomCube { get; }

    public bool IsUserStyle { get; }

    public string NameResourceKey { get; }

    public string DescriptionResourceKey { get; }

    public string ShadowSwatchHex { get; }

    public string MidtoneSwatchHex { get; }

    public string HighlightSwatchHex { get; }

    public ColorStyleRecipe? Recipe { get; }

    /// <summary>
    /// Follows IsPro rather than IsLocked, so the badge stays visible after a license unlocks the
    /// card.
    /// </summary>
    public bool ShowProBadge => IsPro;

    public string DisplayName
    {
        get => _displayName;
        private set
        {
            // Skipping equal values avoids raising change events that would make bindings refresh
            // for nothing.
            if (_displayName == value)
            {
                return;
            }

            _displayName = value;
            OnPropertyChanged();
        }
    }

    public string Description
    {
        get => _description;
        private set
        {
            if (_description == value)
            {
                return;
            }

            _description = value;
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
    /// Public setter, but RefreshLockState recomputes and overwrites any value set here.
    /// </summary>
    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            if (_isLocked == value)
            {
                return;
            }

            _isLocked = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Repeats the constructor's text rules, so any change to one must be made in both places to
    /// keep them the same.
    /// </summary>
    public void RefreshLocalization(LocalizationService localization)
    {
        if (IsUserStyle)
        {
            DisplayName = Recipe?.Name ?? Id;
            Description = !string.IsNullOrWhiteSpace(Recipe?.Description)
                ? Recipe.Description
                : localization.GetString("Loc.Style.UserCustom.DefaultDesc");
            return;
        }

        DisplayName = ResolveText(localization, NameResourceKey, Recipe?.Name ?? Id);
        Description = ResolveText(localization, DescriptionResourceKey, Recipe?.Description ?? string.Empty);
    }

    public void RefreshLockState(bool isProLicensed)
    {
        IsLocked = IsPro && !isProLicensed;
    }

    public static StylePresetCardItem FromBuiltInRecipe(
        ColorStyleRecipe recipe,
        LocalizationService localization,
        bool isProLicensed)
    {
        var swatches = StyleLutBaker.ComputeMoodSwatches(recipe);
        // Without a LocalizationKey, a recipe with Id "warm" uses "Loc.Style.warm", giving keys
        // "Loc.Style.warm.Name" and "Loc.Style.warm.Desc".
        var locKey = recipe.LocalizationKey ?? $"Loc.Style.{recipe.Id}";
        return new StylePresetCardItem(
            recipe.Id,
            BuiltInStyleCatalog.ResolveLutPresetForStyleId(recipe.Id),
            recipe.Category,
            recipe.RequiredTier == LicenseTier.Pro,
            false,
            $"{locKey}.Name",
            $"{locKey}.Desc",
            swatches,
            recipe,
            localization,
            isProLicensed);
    }

    public static StylePresetCardItem FromUserRecipe(
        ColorStyleRecipe recipe,
        LocalizationService localization,
        bool isProLicensed,
        bool isWithinFreeQuota)
    {
        var swatches = StyleLutBaker.ComputeMoodSwatches(recipe);
        // User styles are marked Pro only when they fall outside the free quota, so such a style
        // locks unless Pro is licensed. The keys are empty because the user-style branch never
        // reads them.
        return new StylePresetCardItem(
            recipe.Id,
            ColorLutPreset.CustomCube,
            ColorStyleCategory.Custom,
            !isWithinFreeQuota,
            false,
            string.Empty,
            string.Empty,
            swatches,
            recipe,
            localization,
            isProLicensed,
            isUserStyle: true);
    }

    private static string ResolveText(LocalizationService localization, string resourceKey, string fallback)
    {
        var text = localization.GetString(resourceKey);
        // A result equal to the key under ordinal comparison is treated as a missing resource and
        // replaced by the fallback.
        return string.Equals(text, resourceKey, StringComparison.Ordinal) ? fallback : text;
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters pass no argument.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>Flat entry for studio Base dropdown: built-in presets + saved user styles.</summary>
public sealed class StyleStudioStarterItem
{
    public StyleStudioStarterItem(string id, string displayName, ColorStyleRecipe? recipe, bool isProBuiltIn, bool isUserStyle)
    {
        Id = id;
        DisplayName = displayName;
        Recipe = recipe;
        IsProBuiltIn = isProBuiltIn;
        IsUserStyle = isUserStyle;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public ColorStyleRecipe? Recipe { get; }

    public bool IsProBuiltIn { get; }

    public bool IsUserStyle { get; }

    /// <summary>
    /// Only Pro built-in entries get the suffix; for example "Noir" becomes "Noir [PRO]".
    /// </summary>
    public string Label => IsProBuiltIn ? $"{DisplayName} [PRO]" : DisplayName;
}

/// <summary>
/// Selectable HSL band entry with a key, label and swatch color; only its selection state changes
/// after construction.
/// </summary>
public sealed class HslBandOption : INotifyPropertyChanged
{
    private bool _isSelected;

    public HslBandOption(string key, string displayName, string swatchHex)
    {
        Key = key;
        DisplayName = displayName;
        SwatchHex = swatchHex;
    }

    public string Key { get; }

    public string DisplayName { get; }

    public string SwatchHex { get; }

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
            // Unlike the card item, this class raises the event directly with the property name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

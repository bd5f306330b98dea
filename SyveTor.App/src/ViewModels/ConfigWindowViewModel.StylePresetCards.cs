/*
 * Builds the localized option lists for this configuration window's dropdowns, and manages the
 * style preset cards. A card list is assembled from a fixed "none" card, the built-in style
 * catalog, the user's saved styles and a final custom-cube card. That list is narrowed by the
 * selected category filter into FilteredStylePresets. The card whose id matches the selected
 * screen's post-effect settings is then marked as selected. When user styles change, the full
 * list, the filtered list and the selection are rebuilt in that order, and bound properties are
 * re-announced. The Pro upsell message is re-rendered from the id of the last style that triggered
 * it.
 */
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SyveTor.App.Services;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Media;
using SyveTor.Core.Media.Online;
using SyveTor.Core.Styles;

namespace SyveTor.App.ViewModels;

/// <summary>
/// Main ViewModel for configuration window.
/// </summary>
public sealed partial class ConfigWindowViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Default debounce interval for save.
    /// </summary>
    public static readonly TimeSpan DefaultSaveDebounceInterval = TimeSpan.FromMilliseconds(300);

    private static readonly IReadOnlyDictionary<TransitionType, TransitionTuningProfile> EmptyTransitionProfiles =
        new Dictionary<TransitionType, TransitionTuningProfile>();
    private static readonly Assembly AppAssembly = typeof(ConfigWindowViewModel).Assembly;

    /// <summary>
    /// Each option keeps its enum value together with a localization key resolved through
    /// _localization, and the array order is the order offered to the user.
    /// </summary>
    private IReadOnlyList<LocalizedEnumOption<ExifEntranceEffect>> BuildExifEntranceEffectOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<ExifEntranceEffect>(ExifEntranceEffect.None, "Loc.Config.Osd.EntranceEffect.None", _localization),
            new LocalizedEnumOption<ExifEntranceEffect>(ExifEntranceEffect.BlurReveal, "Loc.Config.Osd.EntranceEffect.BlurReveal", _localization),
            new LocalizedEnumOption<ExifEntranceEffect>(ExifEntranceEffect.DecodeReveal, "Loc.Config.Osd.EntranceEffect.DecodeReveal", _localization)
        };
    }

    /// <summary>
    /// CustomCube is listed with the other LUT presets here, while the style cards give it its own
    /// dedicated card with the fixed id "custom-cube".
    /// </summary>
    private IReadOnlyList<LocalizedEnumOption<ColorLutPreset>> BuildLutPresetOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<ColorLutPreset>(ColorLutPreset.None, "Loc.Config.Effects.Lut.None", _localization),
            new LocalizedEnumOption<ColorLutPreset>(ColorLutPreset.CinematicTealOrange, "Loc.Config.Effects.Lut.CinematicTealOrange", _localization),
            new LocalizedEnumOption<ColorLutPreset>(ColorLutPreset.WarmVintage, "Loc.Config.Effects.Lut.WarmVintage", _localization),
            new LocalizedEnumOption<ColorLutPreset>(ColorLutPreset.SoftMatte, "Loc.Config.Effects.Lut.SoftMatte", _localization),
            new LocalizedEnumOption<ColorLutPreset>(ColorLutPreset.NoirMono, "Loc.Config.Effects.Lut.NoirMono", _localization),
            new LocalizedEnumOption<ColorLutPreset>(ColorLutPreset.CustomCube, "Loc.Config.Effects.Lut.CustomCube", _localization)
        };
    }

    /// <summary>
    /// The "All" entry carries a null category, which RebuildFilteredStylePresets reads as "no
    /// filtering"; every other entry maps its key to one ColorStyleCategory.
    /// </summary>
    private IReadOnlyList<StyleCategoryFilterOption> BuildStyleCategoryFilters()
    {
        var filters = new List<StyleCategoryFilterOption>
        {
            new("All", null, "Loc.Style.Category.All", _localization),
            new("Film", ColorStyleCategory.Film, "Loc.Style.Category.Film", _localization),
            new("Cinematic", ColorStyleCategory.Cinematic, "Loc.Style.Category.Cinematic", _localization),
            new("Editorial", ColorStyleCategory.Editorial, "Loc.Style.Category.Editorial", _localization),
            new("Monochrome", ColorStyleCategory.Monochrome, "Loc.Style.Category.Monochrome", _localization),
            new("Moody", ColorStyleCategory.Moody, "Loc.Style.Category.Moody", _localization),
            new("Custom", ColorStyleCategory.Custom, "Loc.Style.Category.Custom", _localization)
        };

        // The first entry, "All", starts selected, so the initial card view is unfiltered.
        filters[0].IsSelected = true;
        return filters;
    }

    /// <summary>
    /// Card order is fixed: "none" first, then built-in recipes in catalog order, then user recipes
    /// in store order, and "custom-cube" last.
    /// </summary>
    private List<StylePresetCardItem> BuildStylePresetCards()
    {
        // The licence flag is read once, so every card built in this pass gets the same value.
        var isProLicensed = IsProLicensed;
        var presets = new List<StylePresetCardItem>
        {
            new(
                "none",
                ColorLutPreset.None,
                ColorStyleCategory.Disabled,
                isPro: false,
                isCustomCube: false,
                "Loc.Style.None.Name",
                "Loc.Style.None.Desc",
                new StyleMoodSwatches("#2B313B", "#7C8594", "#DCE2EC"),
                null,
                _localization,
                isProLicensed)
        };

        foreach (var recipe in BuiltInStyleCatalog.All)
        {
            presets.Add(StylePresetCardItem.FromBuiltInRecipe(recipe, _localization, isProLicensed));
        }

        foreach (var recipe in _userStyleStore.GetAll())
        {
            // The free-quota check is made per recipe id and handed to the card, so user styles
            // inside and outside the quota can be shown differently.
            var isWithinQuota = _userStyleStore.IsWithinFreeQuota(recipe.Id);
            presets.Add(StylePresetCardItem.FromUserRecipe(recipe, _localization, isProLicensed, isWithinQuota));
        }

        presets.Add(new StylePresetCardItem(
            "custom-cube",
            ColorLutPreset.CustomCube,
            ColorStyleCategory.Custom,
            isPro: true,
            isCustomCube: true,
            "Loc.Style.CustomCube.Name",
            "Loc.Style.CustomCube.Desc",
            new StyleMoodSwatches("#283593", "#00897B", "#FFB300"),
            null,
            _localization,
            isProLicensed));
        return presets;
    }

    /// <summary>
    /// The order matters: the filtered list is copied from the freshly built _allStylePresets, and
    /// the selection must then be re-applied because the cards are new objects.
    /// </summary>
    private void OnUserStylesChanged(object? sender, EventArgs e)
    {
        _allStylePresets = BuildStylePresetCards();
        RebuildFilteredStylePresets();
        SyncSelectedStyleCardState();
        OnPropertyChanged(nameof(AllStylePresets));
        OnPropertyChanged(nameof(CanExportActiveStyle));
        OnPropertyChanged(nameof(CanDeleteSelectedUserStyle));
    }

    /// <summary>
    /// The filter key is matched case-insensitively. If no filter matches, the lookup yields null
    /// and every card is shown. For example, key "film" selects the Film filter, so only Film cards
    /// remain; the "none" card (category Disabled) then appears only under "All".
    /// </summary>
    private void RebuildFilteredStylePresets()
    {
        var targetCategory = StyleCategoryFilters
            .FirstOrDefault(f => string.Equals(f.Key, _selectedStyleCategoryKey, StringComparison.OrdinalIgnoreCase))?.Category;

        // The collection is cleared and refilled in place rather than replaced, keeping the same
        // instance that bindings hold.
        FilteredStylePresets.Clear();
        foreach (var preset in _allStylePresets)
        {
            if (!targetCategory.HasValue || preset.Category == targetCategory.Value)
            {
                FilteredStylePresets.Add(preset);
            }
        }
    }

    /// <summary>
    /// Resolution order is: no screen selected, then LUT None, then CustomCube, then an explicit
    /// StylePresetId, then the legacy mapping.
    /// </summary>
    private string ResolveActiveStyleCardId()
    {
        if (_selectedScreenConfig is null)
        {
            return "none";
        }

        var pe = _selectedScreenConfig.PostEffects;
        if (pe.LutPreset == ColorLutPreset.None)
        {
            return "none";
        }

        if (pe.LutPreset == ColorLutPreset.CustomCube)
        {
            return "custom-cube";
        }

        // An explicit id wins over the LUT enum and is trimmed, so " warm-01 " resolves to
        // "warm-01".
        if (!string.IsNullOrWhiteSpace(pe.StylePresetId))
        {
            return pe.StylePresetId.Trim();
        }

        // For example, LutPreset WarmVintage with a blank StylePresetId goes through the legacy
        // mapping; if that returns null, the card id falls back to "none".
        return BuiltInStyleCatalog.ResolveLegacyPresetId(pe.LutPreset) ?? "none";
    }

    /// <summary>
    /// Comparison ignores case. If the resolved id matches no card, every card ends up unselected.
    /// </summary>
    private void SyncSelectedStyleCardState()
    {
        var targetId = ResolveActiveStyleCardId();
        foreach (var preset in _allStylePresets)
        {
            preset.IsSelected = string.Equals(preset.Id, targetId, StringComparison.OrdinalIgnoreCase);
        }

        // Export and delete availability depend on which card is selected, so both are
        // re-announced after each sync.
        OnPropertyChanged(nameof(CanExportActiveStyle));
        OnPropertyChanged(nameof(CanDeleteSelectedUserStyle));
    }

    /// <summary>
    /// This re-renders the existing upsell text, for example after a language change; when no
    /// upsell has been shown yet, it does nothing.
    /// </summary>
    private void RefreshUpsellMessageLocalization()
    {
        if (string.IsNullOrWhiteSpace(_lastUpsellStyleId))
        {
            return;
        }

        // Two reserved ids map straight to fixed messages, and "import-export" is not a card id in
        // the list built above.
        if (string.Equals(_lastUpsellStyleId, "custom-cube", StringComparison.OrdinalIgnoreCase))
        {
            ProStyleUpsellMessage = _localization.GetString("Loc.Config.Effects.ProCustomCubeUpsell");
            return;
        }

        if (string.Equals(_lastUpsellStyleId, "import-export", StringComparison.OrdinalIgnoreCase))
        {
            ProStyleUpsellMessage = _localization.GetString("Loc.Config.Effects.ProImportExportUpsell");
            return;
        }

        // Any other id is looked up among the current cards. If none matches, for example because
        // the user style was deleted, the previous message is left as it is.
        var match = _allStylePresets.FirstOrDefault(c =>
            string.Equals(c.Id, _lastUpsellStyleId, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            // The teaser wording is used while a teaser style is active; either message is
            // formatted with the card's display name.
            var key = IsTeaserStyleActive ? "Loc.Config.Effects.ProStyleTeaserUpsell" : "Loc.Config.Effects.ProStyleUpsell";
            ProStyleUpsellMessage = FormatLocalized(key, match.DisplayName);
        }
    }

    /// <summary>
    /// Same pattern as the other builders: one localized option per particle mode, in display
    /// order.
    /// </summary>
    private IReadOnlyList<LocalizedEnumOption<ParticleEffectMode>> BuildParticleModeOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<ParticleEffectMode>(ParticleEffectMode.None, "Loc.Config.Effects.Particle.None", _localization),
            new LocalizedEnumOption<ParticleEffectMode>(ParticleEffectMode.DustMotes, "Loc.Config.Effects.Particle.DustMotes", _localization),
            new LocalizedEnumOption<ParticleEffectMode>(ParticleEffectMode.BokehOrbs, "Loc.Config.Effects.Particle.BokehOrbs", _localization),
            new LocalizedEnumOption<ParticleEffectMode>(ParticleEffectMode.Snowfall, "Loc.Config.Effects.Particle.Snowfall", _localization)
        };
    }

    /// <summary>
    /// These easing options are offered in this order, starting from Linear.
    /// </summary>
    private IReadOnlyList<LocalizedEnumOption<EasingType>> BuildEasingOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<EasingType>(EasingType.Linear, "Loc.Easing.Linear", _localization),
            new LocalizedEnumOption<EasingType>(EasingType.OutQuad, "Loc.Easing.OutQuad", _localization),
            new LocalizedEnumOption<EasingType>(EasingType.OutCubic, "Loc.Easing.OutCubic", _localization),
            new LocalizedEnumOption<EasingType>(EasingType.OutExpo, "Loc.Easing.OutExpo", _localization),
            new LocalizedEnumOption<EasingType>(EasingType.OutBack, "Loc.Easing.OutBack", _localization),
            new LocalizedEnumOption<EasingType>(EasingType.OutElastic, "Loc.Easing.OutElastic", _localization)
        };
    }

    /// <summary>
    /// System appears first among the theme options, ahead of the explicit Light and Dark themes.
    /// </summary>
    private IReadOnlyList<LocalizedEnumOption<AppTheme>> BuildThemeOptions()
    {
        return new[]
        {
            new LocalizedEnumOption<AppTheme>(AppTheme.System, "Loc.Config.General.Theme.System", _localization),
            new LocalizedEnumOption<AppTheme>(AppTheme.Light, "Loc.Config.General.Theme.Light", _localization),
            new LocalizedEnumOption<AppTheme>(AppTheme.Dark, "Loc.Config.General.Theme.Dark", _localization)
        };
    }

    /// <summary>
    /// When called without an argument from a property setter, the compiler fills in the caller's
    /// name; calls made elsewhere in this file pass the name explicitly through nameof.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

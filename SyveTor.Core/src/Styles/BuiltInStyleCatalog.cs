/*
 * Holds fifteen built-in colour style recipes and answers lookups against them; five are on the
 * Free tier and ten on Pro. BuildCatalog creates and sanitizes every recipe once, during static
 * initialization. The resulting list backs both All and a case-insensitive Id dictionary that
 * TryGetById reads. Two switch methods translate in both directions between four ColorLutPreset
 * values and their style ids, so a stored preset can be turned into a recipe id and a style id
 * back into a preset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;

namespace SyveTor.Core.Styles;

/// <summary>
/// Built-in Color Style catalogue.
/// </summary>
public static class BuiltInStyleCatalog
{
    /// <summary>
    /// Ids are all lowercase, which ResolveLutPresetForStyleId relies on because it lowercases its
    /// input before matching. They must also stay distinct when case is ignored: ById is built with
    /// ToDictionary, which throws on a duplicate key, and that would fail type initialization so
    /// the class could not be used at all.
    /// </summary>
    public const string NaturalCrispId = "natural-crisp";
    /// <summary>
    /// The four ids from cinematic-teal-orange through noir-mono are the only ones with a
    /// ColorLutPreset counterpart; both switch methods below list exactly these four.
    /// </summary>
    public const string CinematicTealOrangeId = "cinematic-teal-orange";
    public const string WarmVintageId = "warm-vintage";
    public const string SoftMatteId = "soft-matte";
    public const string NoirMonoId = "noir-mono";
    /// <summary>
    /// The ids from classic-chrome down belong to the ten catalog entries that require
    /// LicenseTier.Pro.
    /// </summary>
    public const string ClassicChromeId = "classic-chrome";
    public const string Golden400Id = "golden-400";
    public const string KyotoMintId = "kyoto-mint";
    public const string GoldenHourId = "golden-hour";
    public const string NordicSlateId = "nordic-slate";
    public const string SilverGelatinId = "silver-gelatin";
    public const string DarkGalleryId = "dark-gallery";
    public const string ParisianPastelId = "parisian-pastel";
    public const string NeonNightId = "neon-night";
    public const string AutumnAmberId = "autumn-amber";

    /// <summary>
    /// Static fields initialize in textual order, so Catalog is built before ById reads it;
    /// declaring ById above Catalog would hand ToDictionary a null source and throw during type
    /// initialization.
    /// </summary>
    private static readonly IReadOnlyList<ColorStyleRecipe> Catalog = BuildCatalog();
    /// <summary>
    /// Keys are compared OrdinalIgnoreCase, so "Noir-Mono" finds noir-mono; trimming of the lookup
    /// key is done by TryGetById.
    /// </summary>
    private static readonly Dictionary<string, ColorStyleRecipe> ById =
        Catalog.ToDictionary(r => r.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the same list instance on every call, in the order BuildCatalog adds entries. The
    /// recipes inside are mutable objects shared by every caller, so code that wants to edit one
    /// should work on recipe.Clone().
    /// </summary>
    public static IReadOnlyList<ColorStyleRecipe> All => Catalog;

    /// <summary>
    /// Returns false with a null recipe for null, empty or whitespace ids and for ids not in the
    /// catalog. Otherwise the id is trimmed first, so " warm-vintage " succeeds. The recipe handed
    /// back is the shared catalog instance, not a copy.
    /// </summary>
    public static bool TryGetById(string id, out ColorStyleRecipe recipe)
    {
        if (!string.IsNullOrWhiteSpace(id) && ById.TryGetValue(id.Trim(), out var found))
        {
            recipe = found;
            return true;
        }
        recipe = null;
        return false;
    }

    /// <summary>
    /// Maps the four preset values that have a built-in counterpart to their ids. Every other
    /// value, such as None or StyleRecipe, yields null, so callers must check for null before
    /// looking the id up. The four mapped ids round-trip through ResolveLutPresetForStyleId.
    /// </summary>
    public static string ResolveLegacyPresetId(ColorLutPreset preset)
        => preset switch
        {
            ColorLutPreset.CinematicTealOrange => CinematicTealOrangeId,
            ColorLutPreset.WarmVintage => WarmVintageId,
            ColorLutPreset.SoftMatte => SoftMatteId,
            ColorLutPreset.NoirMono => NoirMonoId,
            _ => null,
        };

    /// <summary>
    /// Inverse of ResolveLegacyPresetId. For example, " Soft-Matte " is trimmed and lowercased to
    /// soft-matte and returns SoftMatte. Both kyoto-mint and an id found in no catalog fall to the
    /// default arm and return StyleRecipe, so this method does not check that the id exists.
    /// </summary>
    public static ColorLutPreset ResolveLutPresetForStyleId(string? styleId)
    {
        // A null, empty or whitespace id means no style, so None is returned rather than
        // StyleRecipe.
        if (string.IsNullOrWhiteSpace(styleId))
            return ColorLutPreset.None;

        // The case arms are the lowercase const ids, so lowercasing the input is what makes this
        // match case-insensitive; it does not use ById's comparer.
        return styleId.Trim().ToLowerInvariant() switch
        {
            CinematicTealOrangeId => ColorLutPreset.CinematicTealOrange,
            WarmVintageId => ColorLutPreset.WarmVintage,
            SoftMatteId => ColorLutPreset.SoftMatte,
            NoirMonoId => ColorLutPreset.NoirMono,
            _ => ColorLutPreset.StyleRecipe,
        };
    }

    /// <summary>
    /// Creates all fifteen recipes, five in the collection initializer and ten through Add; the
    /// order of creation is the order All exposes. Every field a recipe does not set keeps the
    /// default from ColorStyleRecipe and its group classes, for example Fade 0, WhiteClip 1, and
    /// zero hue and strength in SplitToning.
    /// </summary>
    private static IReadOnlyList<ColorStyleRecipe> BuildCatalog()
    {
        // The first five entries are the Free-tier styles. Four of them carry the ids that the
        // legacy ColorLutPreset values map to; natural-crisp has no preset and resolves to
        // StyleRecipe.
        var list = new List<ColorStyleRecipe>
        {
            new()
            {
                // Natural Crisp sets no SplitToning or Hsl, so those groups keep the instances
                // created by ColorStyleRecipe's property initializers. Its Temperature 0.04 and
                // Saturation 0.03 lie well inside the [-1, 1] range that ColorAdjustments.Sanitize
                // enforces.
                Id = NaturalCrispId,
                Name = "Crisp Natural",
                Description = "Clean everyday polish with lifted micro-contrast and natural vibrance.",
                LocalizationKey = "Loc.Style.NaturalCrisp",
                Category = ColorStyleCategory.Editorial,
                RequiredTier = LicenseTier.Free,
                IsBuiltIn = true,
                Tone = new ToneAdjustments { Exposure = 0.08f, Contrast = 0.14f, Highlights = -0.10f, Shadows = 0.14f },
                Color = new ColorAdjustments { Temperature = 0.04f, Vibrance = 0.18f, Saturation = 0.03f },
                Effects = new StyleEffectDefaults { DefaultIntensity = 0.8f, RecommendedVignette = 0.05f, RecommendedFilmGrain = 0f },
            },
            new()
            {
                Id = CinematicTealOrangeId,
                Name = "Cinematic Teal & Orange",
                Description = "Classic theatrical teal shadows balanced with warm amber highlights.",
                LocalizationKey = "Loc.Style.CinematicTealOrange",
                Category = ColorStyleCategory.Cinematic,
                RequiredTier = LicenseTier.Free,
                IsBuiltIn = true,
                Tone = new ToneAdjustments { Contrast = 0.28f, Highlights = -0.06f, Shadows = -0.04f },
                Color = new ColorAdjustments { Vibrance = 0.1f, Saturation = -0.04f },
                SplitToning = new SplitToningAdjustments
                {
                    ShadowHue = 196f,
                    ShadowStrength = 0.44f,
                    HighlightHue = 34f,
                    HighlightStrength = 0.36f,
                },
                Hsl = new HslAdjustments
                {
                    Orange = new HslBandAdjustment { Saturation = 0.12f, Luminance = 0.06f },
                    Cyan = new HslBandAdjustment { HueShift = -6f, Saturation = 0.14f },
                },
                Effects = new StyleEffectDefaults { DefaultIntensity = 0.85f, RecommendedVignette = 0.18f, RecommendedFilmGrain = 0.06f },
            },
            new()
            {
                Id = WarmVintageId,
                Name = "Warm Vintage",
                Description = "Nostalgic golden film warmth with softly faded blacks.",
                LocalizationKey = "Loc.Style.WarmVintage",
                Category = ColorStyleCategory.Film,
                RequiredTier = LicenseTier.Free,
                IsBuiltIn = true,
                Tone = new ToneAdjustments { Contrast = 0.08f, Shadows = 0.12f, Fade = 0.045f, WhiteClip = 0.96f },
                Color = new ColorAdjustments { Temperature = 0.26f, Tint = 0.04f, Saturation = -0.14f },
                SplitToning = new SplitToningAdjustments
                {
                    ShadowHue = 44f,
                    ShadowStrength = 0.16f,
                    MidtoneHue = 38f,
                    MidtoneStrength = 0.18f,
                    HighlightHue = 48f,
                    HighlightStrength = 0.16f,
                },
                Effects = new StyleEffectDefaults { DefaultIntensity = 0.85f, RecommendedVignette = 0.16f, RecommendedFilmGrain = 0.12f },
            },
            new()
            {
                Id = SoftMatteId,
                Name = "Soft Matte",
                Description = "Airy low-contrast editorial look with lifted matte blacks.",
                LocalizationKey = "Loc.Style.SoftMatte",
                Category = ColorStyleCategory.Editorial,
                RequiredTier = LicenseTier.Free,
                IsBuiltIn = true,
                Tone = new ToneAdjustments
                {
                    Exposure = 0.06f,
                    Contrast = -0.16f,
                    Highlights = -0.12f,
                    Shadows = 0.18f,
                    Fade = 0.068f,
                    WhiteClip = 0.94f,
                },
                Color = new ColorAdjustments { Temperature = -0.04f, Saturation = -0.12f },
                SplitToning = new SplitToningAdjustments
                {
                    ShadowHue = 215f,
                    ShadowStrength = 0.12f,
                    HighlightHue = 36f,
                    HighlightStrength = 0.08f,
                },
                Effects = new StyleEffectDefaults { DefaultIntensity = 0.85f, RecommendedVignette = 0.08f, RecommendedFilmGrain = 0.05f },
            },
            new()
            {
                Id = NoirMonoId,
                Name = "Noir Mono",
                Description = "Bold high-contrast monochrome with a subtle cool silver tone.",
                LocalizationKey = "Loc.Style.NoirMono",
                Category = ColorStyleCategory.Monochrome,
                RequiredTier = LicenseTier.Free,
                IsBuiltIn = true,
                Tone = new ToneAdjustments { Contrast = 0.56f, Highlights = 0.08f, Shadows = -0.14f },
                Color = new ColorAdjustments { Saturation = -1f },
                SplitToning = new SplitToningAdjustments
                {
                    ShadowHue = 218f,
                    ShadowStrength = 0.1f,
                    HighlightHue = 210f,
                    HighlightStrength = 0.06f,
                },
                Effects = new StyleEffectDefaults { DefaultIntensity = 0.95f, RecommendedVignette = 0.22f, RecommendedFilmGrain = 0.14f },
            },
        };

        // Classic Chrome is the first Pro entry. Its Hsl block sets only the Red, Orange, Green
        // and Blue bands; the other bands stay at whatever HslAdjustments starts with.
        list.Add(new ColorStyleRecipe
        {
            Id = ClassicChromeId,
            Name = "Classic Chrome",
            Description = "Documentary film aesthetic with restrained emerald greens, rich shadow depth, and crisp highlights.",
            LocalizationKey = "Loc.Style.ClassicChrome",
            Category = ColorStyleCategory.Film,
            RequiredTier = LicenseTier.Pro,
            IsBuiltIn = true,
            Tone = new ToneAdjustments { Contrast = 0.24f, Highlights = -0.18f, Shadows = -0.1f, Fade = 0.03f, WhiteClip = 0.96f },
            Color = new ColorAdjustments { Temperature = 0.08f, Tint = -0.04f, Vibrance = -0.06f, Saturation = -0.16f },
            SplitToning = new SplitToningAdjustments
            {
                ShadowHue = 192f,
                ShadowStrength = 0.18f,
                HighlightHue = 44f,
                HighlightStrength = 0.14f,
            },
            Hsl = new HslAdjustments
            {
                Red = new HslBandAdjustment { HueShift = 4f, Saturation = -0.14f, Luminance = -0.06f },
                Orange = new HslBandAdjustment { Saturation = -0.08f, Luminance = 0.06f },
                Green = new HslBandAdjustment { HueShift = 18f, Saturation = -0.28f, Luminance = -0.12f },
                Blue = new HslBandAdjustment { HueShift = -12f, Saturation = -0.18f, Luminance = -0.08f },
            },
            Effects = new StyleEffectDefaults { DefaultIntensity = 0.9f, RecommendedVignette = 0.14f, RecommendedFilmGrain = 0.15f },
        });

        // Golden 400 is one of four recipes that set a midtone split tone, with Warm Vintage,
        // Golden Hour and Silver Gelatin; the rest leave MidtoneHue and MidtoneStrength at 0.
        list.Add(new ColorStyleRecipe
        {
            Id = Golden400Id,
            Name = "Golden 400",
            Description = "Sun-drenched analog roll with flattering warm skin tones and sunlit golden midtones.",
            LocalizationKey = "Loc.Style.Golden400",
            Category = ColorStyleCategory.Film,
            RequiredTier = LicenseTier.Pro,
            IsBuiltIn = true,
            Tone = new ToneAdjustments { Exposure = 0.12f, Contrast = 0.14f, Highlights = -0.14f, Shadows = 0.16f, Fade = 0.035f, WhiteClip = 0.97f },
            Color = new ColorAdjustments { Temperature = 0.24f, Tint = 0.05f, Vibrance = 0.14f, Saturation = -0.04f },
            SplitToning = new SplitToningAdjustments
            {
                ShadowHue = 165f,
                ShadowStrength = 0.1f,
                MidtoneHue = 38f,
                MidtoneStrength = 0.2f,
                HighlightHue = 46f,
                HighlightStrength = 0.22f,
            },
            Hsl = new HslAdjustments
            {
                Orange = new HslBandAdjustment { HueShift = -3f, Saturation = 0.1f, Luminance = 0.1f },
                Yellow = new HslBandAdjustment { HueShift = -8f, Saturation = 0.14f },
                Green = new HslBandAdjustment { HueShift = -10f, Saturation = -0.14f },
            },
            Effects = new StyleEffectDefaults { DefaultIntensity = 0.88f, RecommendedVignette = 0.12f, RecommendedFilmGrain = 0.18f },
        });

        // Kyoto Mint has the largest Exposure in the catalog, 0.22, still far inside Sanitize's
        // [-2, 2] range. It also has the highest explicit WhiteClip, 0.98.
        list.Add(new ColorStyleRecipe
        {
            Id = KyotoMintId,
            Name = "Kyoto Mint",
            Description = "Japanese airy palette with cool cerulean shadows, luminous highlights, and minty foliage.",
            LocalizationKey = "Loc.Style.KyotoMint",
            Category = ColorStyleCategory.Editorial,
            RequiredTier = LicenseTier.Pro,
            IsBuiltIn = true,
            Tone = new ToneAdjustments { Exposure = 0.22f, Contrast = -0.08f, Highlights = -0.18f, Shadows = 0.24f, Fade = 0.04f, WhiteClip = 0.98f },
            Color = new ColorAdjustments { Temperature = -0.16f, Tint = -0.05f, Vibrance = 0.12f, Saturation = -0.1f },
            SplitToning = new SplitToningAdjustments
            {
                ShadowHue = 198f,
                ShadowStrength = 0.24f,
                HighlightHue = 52f,
                HighlightStrength = 0.08f,
            },
            Hsl = new HslAdjustments
            {
                Orange = new HslBandAdjustment { Saturation = -0.06f, Luminance = 0.12f },
                Green = new HslBandAdjustment { HueShift = 22f, Saturation = -0.16f, Luminance = 0.08f },
                Cyan = new HslBandAdjustment { HueShift = -6f, Saturation = 0.16f, Luminance = 0.08f },
                Blue = new HslBandAdjustment { HueShift = -14f, Saturation = 0.08f, Luminance = 0.1f },
            },
            Effects = new StyleEffectDefaults { DefaultIntensity = 0.85f, RecommendedVignette = 0.06f, RecommendedFilmGrain = 0.08f },
        });

        // Golden Hour has the highest Temperature in the catalog, 0.36. It uses all three
        // split-tone zones: a 265° shadow hue against 30° midtones and 42° highlights.
        list.Add(new ColorStyleRecipe
        {
            Id = GoldenHourId,
            Name = "Golden Hour",
            Description = "Sunset amber radiance with silky highlight roll-off and romantic warm depth.",
            LocalizationKey = "Loc.Style.GoldenHour",
            Category = ColorStyleCategory.Cinematic,
            RequiredTier = LicenseTier.Pro,
            IsBuiltIn = true,
            Tone = new ToneAdjustments { Exposure = 0.1f, Contrast = 0.18f, Highlights = -0.16f, Shadows = 0.08f, Fade = 0.025f, WhiteClip = 0.96f },
            Color = new ColorAdjustments { Temperature = 0.36f, Tint = 0.08f, Vibrance = 0.16f, Saturation = 0.04f },
            SplitToning = new SplitToningAdjustments
            {
                ShadowHue = 265f,
                ShadowStrength = 0.12f,
                MidtoneHue = 30f,
                MidtoneStrength = 0.24f,
                HighlightHue = 42f,
                HighlightStrength = 0.34f,
            },
            Hsl = new HslAdjustments
            {
                Orange = new HslBandAdjustment { HueShift = -4f, Saturation = 0.18f, Luminance = 0.08f },
                Yellow = new HslBandAdjustment { HueShift = -14f, Saturation = 0.16f },
            },
            Effects = new StyleEffectDefaults { DefaultIntensity = 0.88f, RecommendedVignette = 0.2f, RecommendedFilmGrain = 0.08f },
        });

        // Nordic Slate has the lowest Temperature, -0.22, and the lowest Saturation of the
        // non-monochrome recipes, -0.34. Its shadow and highlight hues, 212 and 205, sit within 7°
        // of each other.
        list.Add(new ColorStyleRecipe
        {
            Id = NordicSlateId,
            Name = "Nordic Slate",
            Description = "Minimalist Scandinavian steel-grey palette crafted for architecture and overcast moods.",
            LocalizationKey = "Loc.Style.NordicSlate",
            Category = ColorStyleCategory.Moody,
            RequiredTier = LicenseTier.Pro,
            IsBuiltIn = true,
            Tone = new ToneAdjustments { Exposure = -0.06f, Contrast = 0.22f, Highlights = -0.16f, Shadows = -0.06f, Fade = 0.04f, WhiteClip = 0.94f },
            Color = new ColorAdjustments { Temperature = -0.22f, Tint = -0.02f, Vibrance = -0.12f, Saturation = -0.34f },
            SplitToning = new SplitToningAdjustments
            {
                ShadowHue = 212f,
                ShadowStrength = 0.28f,
                HighlightHue = 205f,
                HighlightStrength = 0.1f,
            },
            Hsl = new HslAdjustments
            {
                Green = new HslBandAdjustment { HueShift = 14f, Saturation = -0.4f, Luminance = -0.1f },
                Blue = new HslBandAdjustment { Saturation = -0.15f, Luminance = -0.06f },
            },
            Effects = new StyleEffectDefaults { DefaultIntensity = 0.9f, RecommendedVignette = 0.22f, RecommendedFilmGrain = 0.1f },
        });

        // Silver Gelatin, like Noir Mono, sets Saturation -1, the lowest value
        // ColorAdjustments.Sanitize allows, and defines no Hsl bands. Its split tone still carries
        // hues of 32°, 40° and 48°, and its film grain of 0.22 is the largest in the catalog.
        list.Add(new ColorStyleRecipe
        {
            Id = SilverGelatinId,
            Name = "Silver Gelatin",
            Description = "Fine-art darkroom monochrome with rich tonal gradation, warm selenium shadows, and analog grain.",
            LocalizationKey = "Loc.Style.SilverGelatin",
            Category = ColorStyleCategory.Monochrome,
            RequiredTier = LicenseTier.Pro,
            IsBuiltIn = true,
            Tone = new ToneAdjustments { Exposure = 0.04f, Contrast = 0.34f, Highlights = -0.1f, Shadows = 0.08f, Fade = 0.032f, WhiteClip = 0.95f },
            Color = new ColorAdjustments { Saturation = -1f },
            SplitToning = new SplitToningAdjustments
            {
                ShadowHue = 32f,
                ShadowStrength = 0.14f,
                MidtoneHue = 40f,
                MidtoneStrength = 0.06f,
                HighlightHue = 48f,
                HighlightStrength = 0.08f,
            },
            Effects = new StyleEffectDefaults { DefaultIntensity = 0.95f, RecommendedVignette = 0.24f, RecommendedFilmGrain = 0.22f },
        });

        // Dark Gallery has the lowest Exposure, -0.18, the lowest Shadows, -0.22, and the
        // strongest recommended vignette, 0.32, of any recipe here.
        list.Add(new ColorStyleRecipe
        {
            Id = DarkGalleryId,
            Name = "Dark Gallery",
            Description = "Moody museum-grade contrast with deep charcoal shadows and preserved luminous subjects.",
            LocalizationKey = "Loc.Style.DarkGallery",
            Category = ColorStyleCategory.Moody,
            RequiredTier = LicenseTier.Pro,
            IsBuiltIn = true,
            Tone = new ToneAdjustments { Exposure = -0.18f, Contrast = 0.34f, Highlights = -0.12f, Shadows = -0.22f, Fade = 0.02f, WhiteClip = 0.94f },
            Color = new ColorAdjustments { Temperature = 0.06f, Vibrance = -0.08f, Saturation = -0.2f },
            SplitToning = new SplitToningAdjustments
            {
                ShadowHue = 208f,
                ShadowStrength = 0.2f,
                HighlightHue = 36f,
                HighlightStrength = 0.14f,
            },
            Hsl = new HslAdjustments
            {
                Orange = new HslBandAdjustment { Saturation = 0.08f, Luminance = 0.1f },
                Green = new HslBandAdjustment { Saturation = -0.45f, Luminance = -0.18f },
                Blue = new HslBandAdjustment { Saturation = -0.3f, Luminance = -0.14f },
            },
            Effects = new StyleEffectDefaults { DefaultIntensity = 0.9f, RecommendedVignette = 0.32f, RecommendedFilmGrain = 0.12f },
        });

        // Parisian Pastel's HighlightHue of 345 is already within the wrap range, so NormalizeHue
        // leaves it unchanged; writing -15 instead would normalize to the same 345. Its
        // DefaultIntensity of 0.82 is the lowest in the catalog after Natural Crisp's 0.8.
        list.Add(new ColorStyleRecipe
        {
            Id = ParisianPastelId,
            Name = "Parisian Pastel",
            Description = "Delicate rose-ivory highlights and dreamy pastel tones for soft lifestyle galleries.",
            LocalizationKey = "Loc.Style.ParisianPastel",
            Category = ColorStyleCategory.Editorial,
            RequiredTier = LicenseTier.Pro,
            IsBuiltIn = true,
            Tone = new ToneAdjustments { Exposure = 0.18f, Contrast = -0.14f, Highlights = -0.14f, Shadows = 0.22f, Fade = 0.055f, WhiteClip = 0.97f },
            Color = new ColorAdjustments { Temperature = 0.12f, Tint = 0.14f, Vibrance = 0.08f, Saturation = -0.14f },
            SplitToning = new SplitToningAdjustments
            {
                ShadowHue = 260f,
                ShadowStrength = 0.12f,
                HighlightHue = 345f,
                HighlightStrength = 0.18f,
            },
            Hsl = new HslAdjustments
            {
                Red = new HslBandAdjustment { HueShift = -6f, Saturation = -0.1f, Luminance = 0.08f },
                Green = new HslBandAdjustment { HueShift = 10f, Saturation = -0.24f, Luminance = 0.06f },
            },
            Effects = new StyleEffectDefaults { DefaultIntensity = 0.82f, RecommendedVignette = 0.1f, RecommendedFilmGrain = 0.08f },
        });

        // Neon Night sets no Fade or WhiteClip, so it keeps Fade 0 and WhiteClip 1. Its
        // ShadowStrength of 0.48 is the strongest split-tone value in the catalog.
        list.Add(new ColorStyleRecipe
        {
            Id = NeonNightId,
            Name = "Neon Night",
            Description = "Electric cyberpunk contrast pairing deep cyan-blue shadows with vivid magenta highlights.",
            LocalizationKey = "Loc.Style.NeonNight",
            Category = ColorStyleCategory.Cinematic,
            RequiredTier = LicenseTier.Pro,
            IsBuiltIn = true,
            Tone = new ToneAdjustments { Exposure = -0.04f, Contrast = 0.36f, Highlights = 0.06f, Shadows = -0.12f },
            Color = new ColorAdjustments { Temperature = -0.14f, Tint = 0.16f, Vibrance = 0.24f, Saturation = 0.08f },
            SplitToning = new SplitToningAdjustments
            {
                ShadowHue = 205f,
                ShadowStrength = 0.48f,
                HighlightHue = 318f,
                HighlightStrength = 0.36f,
            },
            Hsl = new HslAdjustments
            {
                Cyan = new HslBandAdjustment { Saturation = 0.28f, Luminance = 0.08f },
                Blue = new HslBandAdjustment { HueShift = -10f, Saturation = 0.2f },
                Magenta = new HslBandAdjustment { Saturation = 0.28f, Luminance = 0.06f },
            },
            Effects = new StyleEffectDefaults { DefaultIntensity = 0.88f, RecommendedVignette = 0.26f, RecommendedFilmGrain = 0.1f },
        });

        // Autumn Amber's Green HueShift of -32 is the largest hue shift of any band in the
        // catalog. It sets no Exposure, which therefore stays 0.
        list.Add(new ColorStyleRecipe
        {
            Id = AutumnAmberId,
            Name = "Autumn Amber",
            Description = "Rich crimson and burnt-amber foliage with subdued cool greens and cozy shadow warmth.",
            LocalizationKey = "Loc.Style.AutumnAmber",
            Category = ColorStyleCategory.Film,
            RequiredTier = LicenseTier.Pro,
            IsBuiltIn = true,
            Tone = new ToneAdjustments { Contrast = 0.2f, Highlights = -0.12f, Shadows = 0.04f, Fade = 0.03f, WhiteClip = 0.96f },
            Color = new ColorAdjustments { Temperature = 0.22f, Tint = 0.04f, Vibrance = 0.12f, Saturation = -0.06f },
            SplitToning = new SplitToningAdjustments
            {
                ShadowHue = 22f,
                ShadowStrength = 0.18f,
                HighlightHue = 38f,
                HighlightStrength = 0.2f,
            },
            Hsl = new HslAdjustments
            {
                Red = new HslBandAdjustment { HueShift = 8f, Saturation = 0.18f, Luminance = -0.04f },
                Orange = new HslBandAdjustment { HueShift = -6f, Saturation = 0.24f, Luminance = 0.04f },
                Yellow = new HslBandAdjustment { HueShift = -24f, Saturation = 0.18f, Luminance = -0.04f },
                Green = new HslBandAdjustment { HueShift = -32f, Saturation = -0.32f, Luminance = -0.12f },
            },
            Effects = new StyleEffectDefaults { DefaultIntensity = 0.88f, RecommendedVignette = 0.2f, RecommendedFilmGrain = 0.14f },
        });

        // Sanitize runs on every built-in entry, so the catalog obeys the same ranges as any other
        // recipe. A value written out of range here, such as Contrast 1.2, would be silently
        // clamped to 1 rather than rejected. Ids are also trimmed here, before ById is built from
        // them.
        foreach (var recipe in list)
            recipe.Sanitize();

        return list;
    }
}

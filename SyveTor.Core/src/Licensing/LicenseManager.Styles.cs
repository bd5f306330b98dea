using SyveTor.Core.Config.Models;
using SyveTor.Core.Styles;

namespace SyveTor.Core.Licensing;

public sealed partial class LicenseManager
{
    /// <summary>
    /// Pro keeps the chosen style. Free keeps the Free built-in styles and the user style inside
    /// the free quota; a custom .cube, a Pro built-in, a user style beyond the quota or an unknown
    /// id falls back to no style.
    /// </summary>
    public (ColorLutPreset, string?) ResolveAllowedStyle(
        ColorLutPreset lutPreset,
        string? stylePresetId,
        UserStyleStore userStyleStore)
    {
        if (_currentState.IsPro || lutPreset == ColorLutPreset.None)
        {
            return (lutPreset, stylePresetId);
        }

        // A legacy preset saved without an id stands for its built-in style.
        var styleId = string.IsNullOrWhiteSpace(stylePresetId)
            ? BuiltInStyleCatalog.ResolveLegacyPresetId(lutPreset)
            : stylePresetId;
        if (lutPreset != ColorLutPreset.CustomCube && !string.IsNullOrWhiteSpace(styleId))
        {
            if (BuiltInStyleCatalog.TryGetById(styleId, out var builtIn))
            {
                if (builtIn.RequiredTier == LicenseTier.Free)
                {
                    return (lutPreset, stylePresetId);
                }
            }
            else if (userStyleStore.TryGetById(styleId, out _) && userStyleStore.IsWithinFreeQuota(styleId))
            {
                return (lutPreset, stylePresetId);
            }
        }

        return (ColorLutPreset.None, null);
    }
}

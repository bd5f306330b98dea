/*
 * Holds the on-screen display toggles and watermark settings. Clone copies every property,
 * including the JSON-excluded ShowProductWatermark. Sanitize repairs the watermark position, size
 * scale, opacity and image path after loading.
 */
using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// On-screen display and overlay visual toggles.
/// </summary>
public sealed class OsdConfig
{
    public bool ShowDate { get; set; } = true;

    public bool ShowGps { get; set; }

    public bool ShowFileName { get; set; }

    public bool ShowProgressBar { get; set; } = true;

    public string? WatermarkImagePath { get; set; }

    /// <summary>
    /// This property is neither written to nor read from the config file, so its value lasts only
    /// for the in-memory object and the clones made from it.
    /// </summary>
    [JsonIgnore]
    public bool ShowProductWatermark { get; set; }

    public WatermarkPosition WatermarkPosition { get; set; } = WatermarkPosition.BottomRight;

    public const float MinWatermarkSizeScale = 0.1f;
    public const float MaxWatermarkSizeScale = 2.0f;
    public const float DefaultWatermarkSizeScale = 1.0f;

    public float WatermarkSizeScale { get; set; } = DefaultWatermarkSizeScale;

    public float WatermarkOpacity { get; set; } = 0.6f;

    public bool EnableGlassEffect { get; set; } = true;

    public bool EnableDropShadow { get; set; } = true;

    public ExifEntranceEffect ExifEntranceEffect { get; set; }

    public OsdConfig Clone() => new()
    {
        ShowDate = ShowDate,
        ShowGps = ShowGps,
        ShowFileName = ShowFileName,
        ShowProgressBar = ShowProgressBar,
        WatermarkImagePath = WatermarkImagePath,
        ShowProductWatermark = ShowProductWatermark,
        WatermarkPosition = WatermarkPosition,
        WatermarkSizeScale = WatermarkSizeScale,
        WatermarkOpacity = WatermarkOpacity,
        EnableGlassEffect = EnableGlassEffect,
        EnableDropShadow = EnableDropShadow,
        ExifEntranceEffect = ExifEntranceEffect,
    };

    public void Sanitize(Func<string, bool>? isWatermarkFileAllowed = null)
    {
        if (!Enum.IsDefined(WatermarkPosition))
        {
            WatermarkPosition = WatermarkPosition.BottomRight;
        }

        // A non-finite scale falls back to 1.0, and a finite one is clamped, so 3.5 becomes 2.0
        // and 0 becomes 0.1. Opacity follows the same pattern, with a fallback of 0.6 and a range
        // of 0 to 1.
        WatermarkSizeScale = float.IsFinite(WatermarkSizeScale)
            ? Math.Clamp(WatermarkSizeScale, MinWatermarkSizeScale, MaxWatermarkSizeScale)
            : DefaultWatermarkSizeScale;
        WatermarkOpacity = float.IsNaN(WatermarkOpacity) || float.IsInfinity(WatermarkOpacity)
            ? 0.6f
            : Math.Clamp(WatermarkOpacity, 0f, 1f);

        // The numeric checks come before this early return so they still run when no watermark
        // image is set. Any check added below it is skipped for a blank path.
        if (string.IsNullOrWhiteSpace(WatermarkImagePath))
        {
            WatermarkImagePath = null;
            return;
        }

        WatermarkImagePath = WatermarkImagePath.Trim();

        // The callback only accepts or rejects the path. A kept path is therefore the trimmed user
        // text, not any normalized form the callback may have computed.
        if (isWatermarkFileAllowed is not null && !isWatermarkFileAllowed(WatermarkImagePath))
        {
            WatermarkImagePath = null;
        }
    }
}

/*
 * Holds the duration, easing and effect-specific parameters for one transition type; ScreenConfig
 * stores one of these per concrete type in TransitionProfiles. Sanitize clamps each number into a
 * fixed range, resetting NaN or infinite values to the same defaults the property initializers
 * use, and wraps angles into [0, 360). CreateRecommended builds the seed profile that ScreenConfig
 * uses when filling in missing types, and Clone gives an independent copy.
 */
namespace SyveTor.Core.Config.Models;

public sealed class TransitionTuningProfile
{
    public double DurationSeconds { get; set; } = 2.0;
    public EasingType EasingType { get; set; } = EasingType.OutCubic;

    // 水波动感
    public double RippleAmplitude { get; set; } = 0.03;
    public double RippleWaveCount { get; set; } = 4.0;

    // 玻璃折射
    public double GlassRefractionIntensity { get; set; } = 1.0;
    public double GlassBandWidthPercent { get; set; } = 9.0;
    public double GlassAngleDegrees { get; set; }

    // 快速甩动
    public double WhipPanBlurStrength { get; set; } = 0.12;
    public double WhipPanAngleDegrees { get; set; } = 180.0;

    // 镜头变焦
    public double OpticalZoomAmount { get; set; } = 0.90;

    // 像素化消散
    public double PixelDissolveBlockCount { get; set; } = 56.0;

    // 数字故障
    public double GlitchIntensity { get; set; } = 1.0;

    // 边缘羽化擦除
    public double WipeFeather { get; set; } = 0.08;

    /// <summary>
    /// All members are doubles or an enum, so this memberwise copy shares no state with the source.
    /// </summary>
    public TransitionTuningProfile Clone()
    {
        return new TransitionTuningProfile
        {
            DurationSeconds = DurationSeconds,
            EasingType = EasingType,
            RippleAmplitude = RippleAmplitude,
            RippleWaveCount = RippleWaveCount,
            GlassRefractionIntensity = GlassRefractionIntensity,
            GlassBandWidthPercent = GlassBandWidthPercent,
            GlassAngleDegrees = GlassAngleDegrees,
            WhipPanBlurStrength = WhipPanBlurStrength,
            WhipPanAngleDegrees = WhipPanAngleDegrees,
            OpticalZoomAmount = OpticalZoomAmount,
            PixelDissolveBlockCount = PixelDissolveBlockCount,
            GlitchIntensity = GlitchIntensity,
            WipeFeather = WipeFeather
        };
    }

    public void Sanitize()
    {
        // Same 0.30..10 s range and 2 s default as the screen-wide transition duration.
        DurationSeconds = ScreenConfig.ClampFinite(
            DurationSeconds,
            ScreenConfig.MinTransitionDurationSeconds,
            ScreenConfig.MaxTransitionDurationSeconds,
            ScreenConfig.DefaultTransitionDurationSeconds);
        if (!Enum.IsDefined(EasingType))
        {
            EasingType = EasingType.OutCubic;
        }

        // Each fallback equals the property's initializer, so a non-finite value resets to the
        // default rather than to a range edge.
        RippleAmplitude = ScreenConfig.ClampFinite(RippleAmplitude, 0.0, 0.10, 0.03);
        RippleWaveCount = ScreenConfig.ClampFinite(RippleWaveCount, 1.0, 8.0, 4.0);

        GlassRefractionIntensity = ScreenConfig.ClampFinite(GlassRefractionIntensity, 0.0, 2.0, 1.0);
        GlassBandWidthPercent = ScreenConfig.ClampFinite(GlassBandWidthPercent, 2.0, 20.0, 9.0);
        // Angles are wrapped rather than clamped, so 540 and 180 end up the same.
        GlassAngleDegrees = NormalizeDegrees(GlassAngleDegrees);

        WhipPanBlurStrength = ScreenConfig.ClampFinite(WhipPanBlurStrength, 0.0, 0.30, 0.12);
        WhipPanAngleDegrees = NormalizeDegrees(WhipPanAngleDegrees);

        OpticalZoomAmount = ScreenConfig.ClampFinite(OpticalZoomAmount, 0.20, 1.50, 0.90);

        // The block count is kept as a double, and Sanitize does not round it to a whole number.
        PixelDissolveBlockCount = ScreenConfig.ClampFinite(PixelDissolveBlockCount, 16.0, 128.0, 56.0);

        GlitchIntensity = ScreenConfig.ClampFinite(GlitchIntensity, 0.0, 2.0, 1.0);

        WipeFeather = ScreenConfig.ClampFinite(WipeFeather, 0.005, 0.20, 0.08);
    }

    /// <summary>
    /// Sets only the duration and easing, leaving every effect parameter at its initializer
    /// default. No clamping happens here; ScreenConfig.Sanitize passes an already clamped duration.
    /// </summary>
    public static TransitionTuningProfile CreateRecommended(
        TransitionType type,
        double? legacyDurationSeconds = null,
        EasingType? legacyEasingType = null)
    {
        var duration = legacyDurationSeconds ?? ScreenConfig.DefaultTransitionDurationSeconds;
        var easing = legacyEasingType ?? EasingType.OutCubic;
        _ = type;
        return new TransitionTuningProfile
        {
            DurationSeconds = duration,
            EasingType = easing
        };
    }

    /// <summary>
    /// Non-finite input becomes 0. Because C# % keeps the dividend's sign, negative results are
    /// shifted up: -90 gives -90 % 360 = -90, plus 360 = 270, and 725 gives 5.
    /// </summary>
    private static double NormalizeDegrees(double degrees)
    {
        if (!double.IsFinite(degrees))
        {
            return 0.0;
        }

        var normalized = degrees % 360.0;
        return normalized < 0.0 ? normalized + 360.0 : normalized;
    }
}

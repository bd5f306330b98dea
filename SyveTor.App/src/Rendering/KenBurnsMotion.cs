/*
 * Turns a zoom intensity and a progress value into a zoom factor, then shrinks the X and Y
 * components of a UV transform by that factor so that a smaller source region is sampled.
 */
namespace SyveTor.App.Rendering;

using System.Numerics;

using SyveTor.Core.Config.Models;

public static class KenBurnsMotion
{
    public const float MinIntensity = 0.02f;

    public const float MaxIntensity = 0.12f;

    public const float DefaultIntensity = 0.06f;

    public static KenBurnsState Compute(
        float intensity,
        float progress,
        KenBurnsMotionMode mode = KenBurnsMotionMode.ZoomIn)
    {
        // A non-finite intensity falls back to the default instead of being clamped. A finite
        // value such as 0.5 clamps to 0.12.
        float validatedIntensity = float.IsFinite(intensity)
            ? Math.Clamp(intensity, MinIntensity, MaxIntensity)
            : DefaultIntensity;
        float validatedProgress = float.IsFinite(progress)
            ? Math.Clamp(progress, 0f, 1f)
            : 0f;
        // ZoomOut runs the same ramp backwards. With intensity 0.06 at progress 0.25, zoom is 1 +
        // 0.06 × 0.75 = 1.045.
        float alpha = mode == KenBurnsMotionMode.ZoomOut
            ? 1f - validatedProgress
            : validatedProgress;

        return new KenBurnsState(1f + validatedIntensity * alpha);
    }

    public static Vector4 ApplyToUv(Vector4 uvTransform, KenBurnsState state)
    {
        if (state.IsIdentity)
        {
            return uvTransform;
        }

        // A zoom of 1.06 gives a span of about 0.943. Z and W pass through unchanged.
        float sourceSpan = 1f / state.Zoom;
        return new Vector4(
            uvTransform.X * sourceSpan,
            uvTransform.Y * sourceSpan,
            uvTransform.Z,
            uvTransform.W);
    }
}

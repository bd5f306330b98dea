// Zoom in / zoom out: the previous slide scales away while the current slide scales into place
// and fades in. Param0 = +1 for zoom in, -1 for zoom out. Progress may overshoot, which makes the
// incoming scale bounce past 1 and settle.
// Common.hlsl is prepended before compiling.

// Samples a slide scaled by scale about the screen centre.
float2 ScaleAboutCentre(float2 uv, float scale)
{
    return (uv - 0.5) / max(scale, 0.05) + 0.5;
}

float4 PSZoom(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float zoomSign = DirectionAndParams.z >= 0.0 ? 1.0 : -1.0;

    // Zoom in: the previous slide grows to 1.35 while the current one grows from 0.75 to 1.
    // Zoom out: the previous slide shrinks to 0.65 while the current one shrinks from 1.25 to 1.
    float previousScale = 1.0 + zoomSign * 0.35 * Progress;
    float currentScale = 1.0 - zoomSign * 0.25 * (1.0 - Progress);

    float4 previous = SamplePrevious(ScaleAboutCentre(uv, previousScale));
    float4 current = SampleCurrent(ScaleAboutCentre(uv, currentScale));

    float blend = smoothstep(0.0, 1.0, saturate(Progress));
    float4 mixed = lerp(previous, current, blend);
    return OverBackdrop(mixed, uv);
}

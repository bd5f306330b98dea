// Film burn: the previous frame burns through in an irregular, glowing hole that spreads from a
// hot spot, with a warm over-exposure flash, and the current slide shows through the hole.
// Common.hlsl is prepended before compiling.

float4 PSFilmBurn(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float aspect = ScreenAspect(uv);
    float progress = saturate(Progress);

    // Burn field in [0, ~1]: low values burn first. Noise gives the ragged edge, the distance
    // from the hot spot the overall spread.
    float2 p = float2(uv.x * aspect, uv.y);
    float2 hotSpot = float2(0.32 * aspect, 0.58);
    float spread = length(p - hotSpot) / max(length(float2(0.68 * aspect, 0.58)), 1e-3);
    float field = 0.45 * Fbm(p * 3.5 + float2(3.1, 7.7)) + 0.55 * saturate(spread);

    // The burn front runs past both ends of the field, so progress 0 and 1 give the pure slides.
    float front = lerp(-0.12, 1.14, progress);
    float reveal = 1.0 - smoothstep(front - 0.06, front + 0.02, field);

    float4 previous = SamplePrevious(uv);
    float4 current = SampleCurrent(uv);
    float4 result = OverBackdrop(lerp(previous, current, reveal), uv);

    // Glow hugging the front, hottest (white) at the centre of the band and orange outside it.
    float envelope = sin(progress * Pi);
    float band = exp(-abs(field - front) * 28.0) * envelope;
    float3 burnColor = float3(1.0, 0.48, 0.12) * band * 1.6 + float3(1.0, 0.92, 0.75) * band * band * band;

    // Warm flash over the whole frame, strongest mid-way.
    float flash = envelope * envelope * 0.28;
    float3 exposed = result.rgb + burnColor + float3(1.0, 0.72, 0.42) * flash;
    return float4(saturate(exposed), 1.0);
}

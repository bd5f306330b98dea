// Wipe: a soft edge sweeps across the screen along the direction and reveals the current slide
// behind it. Param0 = feather width of the edge (uv units).
// Common.hlsl is prepended before compiling.

float4 PSWipe(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float2 direction = DirectionAndParams.xy;
    float feather = max(DirectionAndParams.z, 1e-3);

    // Position along the direction, 0 where the wipe starts and 1 where it ends.
    float lowest = min(direction.x, 0.0) + min(direction.y, 0.0);
    float along = dot(uv, direction) - lowest;

    // The edge runs from -feather to 1 + feather, so the screen is all previous at 0 and all
    // current at 1.
    float progress = saturate(Progress);
    float edge = progress * (1.0 + 2.0 * feather) - feather;
    float reveal = 1.0 - smoothstep(edge - feather, edge + feather, along);

    float4 previous = SamplePrevious(uv);
    float4 current = SampleCurrent(uv);
    float4 mixed = lerp(previous, current, reveal);
    return OverBackdrop(mixed, uv);
}

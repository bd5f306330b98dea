// Over: the current slide slides in over the previous one, which moves back more slowly
// (parallax) and darkens under the incoming edge's shadow.
// Param0 = parallax factor of the previous slide, Param1 = edge shadow width (uv units).
// Common.hlsl is prepended before compiling.

float4 PSOver(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float2 direction = DirectionAndParams.xy;
    float parallax = DirectionAndParams.z;
    float shadowWidth = max(DirectionAndParams.w, 1e-4);

    float4 previous = SamplePrevious(uv - direction * (Progress * parallax));
    float4 current = SampleCurrent(uv - direction * (Progress - 1.0));

    // Position along the direction; the screen spans [lowest, lowest + 1]. The current slide's
    // leading edge sits at lowest + Progress, and the previous slide ahead of it gets a shadow
    // that fades over shadowWidth.
    float along = dot(uv, direction);
    float lowest = min(direction.x, 0.0) + min(direction.y, 0.0);
    float distanceAhead = along - (lowest + Progress);
    float shadow = (1.0 - smoothstep(0.0, shadowWidth, distanceAhead)) * step(0.0, distanceAhead);
    float fadeOut = 1.0 - smoothstep(0.85, 1.0, Progress);
    previous.rgb *= 1.0 - 0.45 * shadow * fadeOut;

    float4 mixed = current + previous * (1.0 - current.a);
    return OverBackdrop(mixed, uv);
}

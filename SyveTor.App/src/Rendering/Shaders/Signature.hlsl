// Signature transitions: light leak, camera shutter, whip pan, optical zoom and ripple.
// Each entry point is compiled on its own with Common.hlsl prepended.
// DirectionAndParams (TransitionRegistry.GetDescriptor, TransitionTuningProfile):
//   WhipPan:     xy = pan direction, z = blur strength (0..0.3)
//   OpticalZoom: z = zoom amount (0.2..1.5)
//   Ripple:      z = amplitude (0..0.1), w = wave count (1..8)

// ---------------------------------------------------------------------------------------------
// Light leak: warm light floods in from the frame edges, the slides cross over under the
// brightest moment, and the light drains away.
// ---------------------------------------------------------------------------------------------

float4 PSLightLeak(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float aspect = ScreenAspect(uv);
    float progress = saturate(Progress);
    float envelope = sin(progress * Pi);

    // Two soft blobs drifting diagonally across the frame plus a glow from the top-left corner.
    float2 p = float2(uv.x * aspect, uv.y);
    float2 blobA = float2(lerp(-0.2, 0.9, progress) * aspect, lerp(0.15, 0.45, progress));
    float2 blobB = float2(lerp(1.1, 0.35, progress) * aspect, lerp(0.9, 0.55, progress));
    float lightA = exp(-dot(p - blobA, p - blobA) * 3.5);
    float lightB = exp(-dot(p - blobB, p - blobB) * 5.0);
    float cornerGlow = exp(-length(uv) * 2.2);
    float streak = Fbm(float2(p.x * 1.5 - progress * 2.0, p.y * 0.6)) * 0.35;

    float3 leak = float3(1.0, 0.55, 0.22) * lightA
                + float3(1.0, 0.32, 0.38) * lightB
                + float3(1.0, 0.78, 0.45) * (cornerGlow + streak);
    leak *= envelope * 1.15;

    // Brighter places switch to the current slide a little earlier.
    float switchPoint = 0.5 - 0.15 * saturate(Luminance(leak));
    float blend = smoothstep(switchPoint - 0.18, switchPoint + 0.18, progress);

    float4 previous = SamplePrevious(uv);
    float4 current = SampleCurrent(uv);
    float4 result = OverBackdrop(lerp(previous, current, blend), uv);

    // Screen blend: light brightens without clipping hard.
    float3 lit = 1.0 - (1.0 - result.rgb) * (1.0 - saturate(leak));
    return float4(lit, 1.0);
}

// ---------------------------------------------------------------------------------------------
// Camera shutter: a six-bladed iris closes over the previous slide and opens on the current one.
// ---------------------------------------------------------------------------------------------

float4 PSCameraShutter(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float aspect = ScreenAspect(uv);
    float progress = saturate(Progress);

    // Aspect-corrected position around the centre; the open iris must reach the corners.
    float2 v = float2((uv.x - 0.5) * aspect, uv.y - 0.5);
    float openRadius = length(float2(0.5 * aspect, 0.5)) * 1.2;

    // Closed at progress 0.5; the blades turn a little as they move.
    float closing = smoothstep(0.0, 0.5, progress);
    float opening = smoothstep(0.5, 1.0, progress);
    float aperture = progress < 0.5 ? 1.0 - closing : opening;
    float radius = openRadius * aperture;
    float rotation = (closing + opening) * 0.6;

    // Distance to a regular hexagon: the polar distance scaled by the cosine to the nearest
    // blade edge's normal.
    const float sector = TwoPi / 6.0;
    float angle = atan2(v.y, v.x) + rotation;
    float edgeAngle = angle - sector * floor(angle / sector) - sector * 0.5;
    float polygonDistance = length(v) * cos(edgeAngle) / cos(sector * 0.5);

    float edgeSoftness = 0.004;
    float open = 1.0 - smoothstep(radius - edgeSoftness, radius + edgeSoftness, polygonDistance);

    float4 previous = SamplePrevious(uv);
    float4 current = SampleCurrent(uv);
    float4 scene = OverBackdrop(progress < 0.5 ? previous : current, uv);

    // Dark metal blades with a faint sheen that varies per blade, and a thin lit rim at the iris.
    float bladeIndex = floor((angle + Pi) / sector);
    float sheen = 0.05 + 0.04 * frac(bladeIndex * 0.618) + 0.03 * saturate(1.0 - length(v) / openRadius);
    float3 blade = float3(sheen, sheen, sheen * 1.1);
    float rim = exp(-abs(polygonDistance - radius) * 180.0) * sin(progress * Pi) * 0.35;

    float3 rgb = lerp(blade, scene.rgb, open) + rim;
    return float4(saturate(rgb), 1.0);
}

// ---------------------------------------------------------------------------------------------
// Whip pan: the camera whips along the direction; the previous slide accelerates out under a
// growing motion blur, the cut happens under the strongest blur, and the current slide brakes
// into place.
// ---------------------------------------------------------------------------------------------

static const int WhipPanTaps = 16;

float4 PSWhipPan(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float2 direction = DirectionAndParams.xy;
    float blurStrength = DirectionAndParams.z;
    float progress = saturate(Progress);

    // Travel: ease in over the first half, ease out over the second; each slide covers half a
    // frame, the rest is hidden by the blur.
    float outPhase = saturate(progress * 2.0);
    float inPhase = saturate(progress * 2.0 - 1.0);
    float2 previousOffset = direction * (0.5 * outPhase * outPhase);
    float2 currentOffset = -direction * (0.5 * (1.0 - inPhase) * (1.0 - inPhase));

    // Blur length follows the speed: zero at the ends, blurStrength at the cut.
    float envelope = sin(progress * Pi);
    float2 blurVector = direction * (blurStrength * envelope * envelope);

    float4 previousSum = float4(0.0, 0.0, 0.0, 0.0);
    float4 currentSum = float4(0.0, 0.0, 0.0, 0.0);
    [unroll]
    for (int tap = 0; tap < WhipPanTaps; tap++)
    {
        float t = float(tap) / float(WhipPanTaps - 1) - 0.5;
        float2 offset = blurVector * t;
        previousSum += SamplePreviousClamped(uv - previousOffset + offset);
        currentSum += SampleCurrentClamped(uv - currentOffset + offset);
    }

    previousSum /= float(WhipPanTaps);
    currentSum /= float(WhipPanTaps);

    // A short cross-over around the cut hides the switch.
    float blend = smoothstep(0.42, 0.58, progress);
    float4 mixed = lerp(previousSum, currentSum, blend);
    return OverBackdrop(mixed, uv);
}

// ---------------------------------------------------------------------------------------------
// Optical zoom: the lens zooms hard into the previous slide with a radial blur, cuts, and zooms
// back out of the current slide. Param0 sets how far the lens zooms.
// ---------------------------------------------------------------------------------------------

static const int OpticalZoomTaps = 12;

float4 PSOpticalZoom(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float zoomAmount = max(DirectionAndParams.z, 0.0);
    float progress = saturate(Progress);

    float outPhase = saturate(progress * 2.0);
    float inPhase = saturate(progress * 2.0 - 1.0);
    float previousScale = 1.0 + zoomAmount * outPhase * outPhase;
    float currentScale = 1.0 + zoomAmount * (1.0 - inPhase) * (1.0 - inPhase);

    // Radial blur along the ray from the centre, strongest at the cut.
    float envelope = sin(progress * Pi);
    float blurAmount = 0.12 * zoomAmount * envelope * envelope;
    float2 fromCentre = uv - 0.5;

    float4 previousSum = float4(0.0, 0.0, 0.0, 0.0);
    float4 currentSum = float4(0.0, 0.0, 0.0, 0.0);
    [unroll]
    for (int tap = 0; tap < OpticalZoomTaps; tap++)
    {
        float t = float(tap) / float(OpticalZoomTaps - 1);
        float2 sampleUv = 0.5 + fromCentre * (1.0 - blurAmount * t);
        previousSum += SamplePrevious((sampleUv - 0.5) / previousScale + 0.5);
        currentSum += SampleCurrent((sampleUv - 0.5) / currentScale + 0.5);
    }

    previousSum /= float(OpticalZoomTaps);
    currentSum /= float(OpticalZoomTaps);

    float blend = smoothstep(0.44, 0.56, progress);
    float4 result = OverBackdrop(lerp(previousSum, currentSum, blend), uv);

    // The lens darkens the edges while it moves.
    float vignette = 1.0 - 0.35 * envelope * smoothstep(0.2, 0.75, length(fromCentre));
    return float4(result.rgb * vignette, 1.0);
}

// ---------------------------------------------------------------------------------------------
// Ripple: concentric waves run out from the centre and carry the current slide outwards behind
// the wave front. Param0 = amplitude, Param1 = number of waves across the radius.
// ---------------------------------------------------------------------------------------------

float4 PSRipple(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float aspect = ScreenAspect(uv);
    float amplitude = DirectionAndParams.z;
    float waveCount = max(DirectionAndParams.w, 1.0);
    float progress = saturate(Progress);

    // Distance from the centre, aspect-corrected and normalised so the corners are at 1.
    float2 v = float2((uv.x - 0.5) * aspect, uv.y - 0.5);
    float radius = length(v) / max(length(float2(0.5 * aspect, 0.5)), 1e-3);
    float2 radial = v / max(length(v), 1e-4);

    // The waves travel outwards and die away at both ends of the transition.
    float envelope = sin(progress * Pi);
    float wave = sin((radius * waveCount - progress * 3.0) * TwoPi);
    float2 displacement = radial * (amplitude * envelope * wave);
    float2 displaced = uv + float2(displacement.x / max(aspect, 1e-3), displacement.y);

    // The wave front carries the current slide from the centre to the corners.
    float front = lerp(-0.15, 1.2, progress);
    float blend = 1.0 - smoothstep(front - 0.15, front, radius);

    float4 previous = SamplePreviousClamped(displaced);
    float4 current = SampleCurrentClamped(displaced);
    float4 result = OverBackdrop(lerp(previous, current, blend), uv);

    // Light catches the wave crests.
    float highlight = saturate(wave) * envelope * saturate(amplitude * 8.0) * 0.08;
    return float4(saturate(result.rgb + highlight), 1.0);
}

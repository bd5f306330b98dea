// Stylized transitions: pixel dissolve, glass refraction and glitch.
// Each entry point is compiled on its own with Common.hlsl prepended.
// DirectionAndParams (TransitionRegistry.GetDescriptor, TransitionTuningProfile):
//   PixelDissolve:   z = block count across the width (16..128)
//   GlassRefraction: xy = sweep direction, z = refraction intensity (0..2), w = band half-width
//                    (uv units, 0.01..0.1); GlassParams.x = 1 when the blurred backdrop is bound
//   Glitch:          z = intensity (0..2)

// ---------------------------------------------------------------------------------------------
// Pixel dissolve: the previous slide breaks into square blocks, the blocks flip to the current
// slide in random order, and the current slide sharpens back.
// ---------------------------------------------------------------------------------------------

float4 PSPixelDissolve(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float aspect = ScreenAspect(uv);
    float screenWidth = 1.0 / max(abs(ddx(uv.x)), 1e-6);
    float progress = saturate(Progress);

    // Square blocks: blockCount across the width, blockCount / aspect down the height.
    float blockCount = clamp(DirectionAndParams.z, 2.0, 512.0);
    float2 blockGrid = float2(blockCount, max(blockCount / max(aspect, 1e-3), 1.0));
    float2 block = floor(uv * blockGrid);

    // Each block switches over its own short window, starting at a random time.
    float order = Hash12(block + float2(13.0, 71.0));
    float blend = saturate((progress - order * 0.8) / 0.2);

    // Pixelation grows towards the middle: from one cell per pixel to the block grid.
    float coarseness = smoothstep(0.0, 0.35, progress) * (1.0 - smoothstep(0.65, 1.0, progress));
    float cellsAcross = lerp(screenWidth, blockCount, coarseness);
    float2 cellGrid = float2(cellsAcross, max(cellsAcross / max(aspect, 1e-3), 1.0));
    float2 cellUv = (floor(uv * cellGrid) + 0.5) / cellGrid;
    float2 sampleUv = coarseness > 0.001 ? cellUv : uv;

    float4 previous = SamplePrevious(sampleUv);
    float4 current = SampleCurrent(sampleUv);
    return OverBackdrop(lerp(previous, current, blend), uv);
}

// ---------------------------------------------------------------------------------------------
// Glass refraction: a bar of glass sweeps across the screen along the direction. Ahead of it the
// previous slide, behind it the current one; inside the bar the image is bent and split into
// colours, frosted with the blurred backdrop when one is bound, with a specular streak.
// ---------------------------------------------------------------------------------------------

float4 SampleAcrossGlass(float2 uv, float behind)
{
    float4 previous = SamplePreviousClamped(uv);
    float4 current = SampleCurrentClamped(uv);
    return lerp(previous, current, behind);
}

float4 PSGlassRefraction(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float2 direction = DirectionAndParams.xy;
    float intensity = DirectionAndParams.z;
    float halfWidth = max(DirectionAndParams.w, 1e-3);
    float progress = saturate(Progress);

    // Position along the direction, 0..1 over the screen for any angle.
    float extent = max(abs(direction.x) + abs(direction.y), 1e-3);
    float along = dot(uv - 0.5, direction) / extent + 0.5;

    // The bar starts fully before the screen and ends fully past it.
    float centre = lerp(-halfWidth, 1.0 + halfWidth, progress);
    float x = (along - centre) / halfWidth;
    float inside = 1.0 - smoothstep(0.92, 1.0, abs(x));
    float behind = 1.0 - smoothstep(-0.05, 0.05, x);

    // Convex profile: the bend is strongest near the bar's edges, none at its centre.
    float thickness = sqrt(saturate(1.0 - x * x));
    float bend = x * thickness * inside;
    float2 shift = direction * (bend * halfWidth * 0.9 * intensity);
    float2 dispersion = direction * (0.006 * intensity * inside);

    float red = SampleAcrossGlass(uv - shift + dispersion, behind).r;
    float4 green = SampleAcrossGlass(uv - shift, behind);
    float blue = SampleAcrossGlass(uv - shift - dispersion, behind).b;
    float4 refracted = float4(red, green.g, blue, green.a);
    float4 result = OverBackdrop(refracted, uv);

    // Frosting from the blurred backdrop inside the bar.
    float3 frost = BlurredBackdrop.SampleLevel(LinearClampSampler, uv - shift, 0.0).rgb;
    float frostAmount = GlassParams.x > 0.5 ? 0.3 * inside : 0.0;
    float3 rgb = lerp(result.rgb, frost, frostAmount);

    // Slight glass tint, a specular streak on the leading side and bright bar edges.
    rgb *= lerp(float3(1.0, 1.0, 1.0), float3(0.94, 0.98, 1.04), inside);
    float specular = exp(-abs(x - 0.45) * 9.0) * inside * 0.22 * saturate(intensity);
    float edgeLine = exp(-abs(abs(x) - 0.96) * 60.0) * 0.18;
    rgb += specular + edgeLine;
    return float4(saturate(rgb), 1.0);
}

// ---------------------------------------------------------------------------------------------
// Glitch: horizontal slices jump sideways, colour channels split, bands flip to the current
// slide in random order, with scan lines and noise. Param0 scales the disturbance.
// ---------------------------------------------------------------------------------------------

float4 PSGlitch(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float intensity = max(DirectionAndParams.z, 0.0);
    float progress = saturate(Progress);

    // Disturbance peaks mid-way and is zero at both ends; it steps 24 times over the transition.
    float envelope = 1.0 - abs(progress * 2.0 - 1.0);
    float amount = intensity * envelope;
    float timeStep = floor(RawProgress * 24.0);

    // Slices of two sizes; some of them jump sideways in each time step.
    float coarseBand = floor(uv.y * 14.0);
    float fineBand = floor(uv.y * 56.0);
    float jumpChance = Hash12(float2(coarseBand, timeStep));
    float jump = (Hash12(float2(fineBand, timeStep + 31.0)) - 0.5) * 0.22 * amount;
    float jumps = step(1.0 - 0.45 * saturate(amount), jumpChance);
    float2 glitchUv = float2(uv.x + jump * jumps, uv.y);

    // Bands switch to the current slide in random order; a few switch back and forth while the
    // disturbance is strong.
    float switchOrder = Hash12(float2(coarseBand, 7.0));
    float flicker = (Hash12(float2(coarseBand, timeStep + 101.0)) - 0.5) * 0.3 * saturate(amount);
    float blend = step(switchOrder, progress + flicker);
    blend = progress >= 1.0 ? 1.0 : (progress <= 0.0 ? 0.0 : blend);

    // Colour channels pulled apart horizontally.
    float split = 0.012 * amount;
    float4 centreSample = lerp(SamplePreviousClamped(glitchUv), SampleCurrentClamped(glitchUv), blend);
    float4 leftSample = lerp(
        SamplePreviousClamped(glitchUv + float2(split, 0.0)),
        SampleCurrentClamped(glitchUv + float2(split, 0.0)),
        blend);
    float4 rightSample = lerp(
        SamplePreviousClamped(glitchUv - float2(split, 0.0)),
        SampleCurrentClamped(glitchUv - float2(split, 0.0)),
        blend);
    float4 mixed = float4(leftSample.r, centreSample.g, rightSample.b, centreSample.a);
    float4 result = OverBackdrop(mixed, uv);

    // Scan lines and block noise, only while disturbed.
    float scan = 0.5 + 0.5 * sin(uv.y * 900.0);
    float blockNoise = Hash12(floor(uv * float2(48.0, 27.0)) + timeStep);
    float3 rgb = result.rgb * (1.0 - 0.12 * saturate(amount) * scan);
    rgb += (blockNoise - 0.5) * 0.12 * saturate(amount);
    return float4(saturate(rgb), 1.0);
}

// Pass 2 with post effects (PostEffectPipeline.TryExecutePass2Locked): the pass-1 scene graded
// through an optional 3D LUT, then vignette and film grain.
// Bindings: b0 = PostProcessConstants, t0 = pass-1 scene, t1 = 3D LUT (unbound when the LUT is
// off), s0 = linear clamp sampler. The vertex shader is Common.hlsl's VSMain, whose output
// matches VSOutput below.

// Field order matches PostEffectPipeline.PostProcessConstants (32 bytes).
cbuffer PostProcessConstants : register(b0)
{
    float4 EffectParams;  // x = LUT intensity (0 = off), y = LUT size per axis, z = vignette, w = grain
    float4 FrameParams;   // x = 1 / width, y = 1 / height, z = grain seed, w = width / height
};

Texture2D SceneTexture : register(t0);
Texture3D LutTexture : register(t1);
SamplerState LinearClampSampler : register(s0);

struct VSOutput
{
    float4 Position : SV_Position;
    float2 TexCoord : TEXCOORD0;
};

float GrainHash(float2 p)
{
    float3 p3 = frac(float3(p.x, p.y, p.x) * 0.1031);
    p3 += dot(p3, p3.yzx + 33.33);
    return frac((p3.x + p3.y) * p3.z);
}

float4 PSPostProcess(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float3 color = SceneTexture.SampleLevel(LinearClampSampler, uv, 0.0).rgb;

    float lutIntensity = EffectParams.x;
    float lutSize = EffectParams.y;
    if (lutIntensity > 0.0005 && lutSize >= 2.0)
    {
        // The LUT's x axis is red, y green, z blue (rows red-fastest); texel centres sit half a
        // texel in from each edge.
        float3 lutUvw = saturate(color) * ((lutSize - 1.0) / lutSize) + 0.5 / lutSize;
        float3 graded = LutTexture.SampleLevel(LinearClampSampler, lutUvw, 0.0).rgb;
        color = lerp(color, graded, saturate(lutIntensity));
    }

    float vignette = EffectParams.z;
    if (vignette > 0.0005)
    {
        // Aspect-corrected distance from the centre, 1 at the corners.
        float aspect = max(FrameParams.w, 1e-3);
        float2 v = float2((uv.x - 0.5) * aspect, uv.y - 0.5);
        float distance01 = length(v) / length(float2(0.5 * aspect, 0.5));
        float falloff = smoothstep(0.35, 1.05, distance01);
        color *= 1.0 - vignette * 0.75 * falloff * falloff;
    }

    float grain = EffectParams.w;
    if (grain > 0.0005)
    {
        // Per-pixel noise that changes with the seed; strongest in the mid-tones.
        float2 pixel = floor(uv / max(FrameParams.xy, float2(1e-6, 1e-6)));
        float seed = FrameParams.z;
        float2 seedOffset = float2(frac(seed * 0.61803399) * 1021.0, frac(seed * 0.41421356) * 947.0);
        float noiseValue = GrainHash(pixel + seedOffset) + GrainHash(pixel * 1.37 + seedOffset.yx) - 1.0;
        float luma = dot(saturate(color), float3(0.2126, 0.7152, 0.0722));
        float midtones = 0.35 + 0.65 * (4.0 * luma * (1.0 - luma));
        color += noiseValue * grain * 0.14 * midtones;
    }

    return float4(saturate(color), 1.0);
}

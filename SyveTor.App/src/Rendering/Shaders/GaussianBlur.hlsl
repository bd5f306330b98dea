// Blurred backdrop (PostEffectPipeline, pass 1): PSBlurBackdropPrep draws the cover-fit blend of
// the previous and current slides into a quarter-size target, then PSGaussianBlur runs twice
// (horizontal, then vertical with the colour grade) over it.
// Bindings: b0 = BlurBackdropPrepConstants, b1 = GaussianBlurConstants, t0 = previous slide (the
// blur source in PSGaussianBlur), t1 = current slide, s0 = linear clamp sampler. The vertex
// shader is Common.hlsl's VSMain, whose output matches VSOutput below.

// Field order matches PostEffectPipeline.BlurBackdropPrepConstants (64 bytes).
cbuffer BlurBackdropPrepConstants : register(b0)
{
    float4 PrevCoverUvTransform;
    float4 CurrCoverUvTransform;
    float4 BackdropClearColor;
    float BlendProgress;
    float HasPrevTex;
    float HasCurrTex;
    float ReservedPrep;
};

// Field order matches PostEffectPipeline.GaussianBlurConstants (16 bytes).
cbuffer GaussianBlurConstants : register(b1)
{
    float2 TexelStep;       // one tap step in uv units, along the blur axis
    float BrightnessScale;  // 1 = unchanged
    float SaturationBoost;  // 1 = unchanged
};

Texture2D SourceTexture : register(t0);
Texture2D SecondTexture : register(t1);
SamplerState LinearClampSampler : register(s0);

struct VSOutput
{
    float4 Position : SV_Position;
    float2 TexCoord : TEXCOORD0;
};

float3 SampleCover(Texture2D slotTexture, float4 uvTransform, float2 uv)
{
    float2 st = saturate((uv - 0.5) * uvTransform.xy + uvTransform.zw);
    return slotTexture.SampleLevel(LinearClampSampler, st, 0.0).rgb;
}

float4 PSBlurBackdropPrep(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float hasPrevious = step(0.5, HasPrevTex);
    float hasCurrent = step(0.5, HasCurrTex);

    float3 previous = lerp(BackdropClearColor.rgb, SampleCover(SourceTexture, PrevCoverUvTransform, uv), hasPrevious);
    float3 current = lerp(BackdropClearColor.rgb, SampleCover(SecondTexture, CurrCoverUvTransform, uv), hasCurrent);

    // With both slides the blend follows the transition; with one, that one is used alone.
    float weight = hasPrevious * hasCurrent > 0.5 ? saturate(BlendProgress) : hasCurrent;
    return float4(lerp(previous, current, weight), 1.0);
}

// 17-tap binomial (Gaussian) kernel folded into 9 bilinear fetches: offsets in taps, weights
// sum to 1.
static const float BlurOffsets[4] = { 1.41176471, 3.29411765, 5.17647059, 7.05882353 };
static const float BlurWeights[4] = { 0.29675293, 0.09442139, 0.01037598, 0.00025940 };
static const float BlurCentreWeight = 0.19638062;

float4 PSGaussianBlur(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float3 sum = SourceTexture.SampleLevel(LinearClampSampler, uv, 0.0).rgb * BlurCentreWeight;

    [unroll]
    for (int tap = 0; tap < 4; tap++)
    {
        float2 offset = TexelStep * BlurOffsets[tap];
        sum += SourceTexture.SampleLevel(LinearClampSampler, uv + offset, 0.0).rgb * BlurWeights[tap];
        sum += SourceTexture.SampleLevel(LinearClampSampler, uv - offset, 0.0).rgb * BlurWeights[tap];
    }

    float luma = dot(sum, float3(0.2126, 0.7152, 0.0722));
    float3 graded = lerp(float3(luma, luma, luma), sum, SaturationBoost) * BrightnessScale;
    return float4(saturate(graded), 1.0);
}

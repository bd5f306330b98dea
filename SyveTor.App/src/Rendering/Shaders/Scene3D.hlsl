// 3D gallery stage (Scene3DRenderer): a fullscreen backdrop, then perspective card quads for the
// Flip3D/Cube3D transitions, cover flow (with reflections) and the photo wall.
// Bindings: b0 = Card3DConstants (vertex and pixel shader), t0 = card texture, t1 = blurred
// backdrop (backdrop draw only), s0 = linear clamp sampler.

// Field order matches Scene3DRenderer.Card3DConstants (128 bytes). The matrix is a
// System.Numerics Matrix4x4 uploaded as is (row-major, row vectors), so it is declared row_major
// and applied as mul(vector, matrix).
cbuffer Card3DConstants : register(b0)
{
    row_major float4x4 WorldViewProj;
    float4 UvTransform;     // (scaleX, scaleY, centreU, centreV) of the card image
    float4 TintAndFade;     // card: x = brightness, y = opacity, z = reflection fade power,
                            // w = 1 with a texture; backdrop: x = brightness, y = contrast,
                            // w = 1 with the blurred backdrop bound
    float4 BorderAndFlags;  // card: x = border width (uv), y = border brightness, z = 1 for a
                            // reflection; backdrop: w = stage lift
    float4 FallbackColor;   // colour where there is no image
};

Texture2D CardTexture : register(t0);
Texture2D StageBackdrop : register(t1);
SamplerState LinearClampSampler : register(s0);

struct StagePixelInput
{
    float4 Position : SV_Position;
    float2 TexCoord : TEXCOORD0;
};

struct CardVertexInput
{
    float3 Position : POSITION;
    float2 TexCoord : TEXCOORD0;
};

struct CardPixelInput
{
    float4 Position : SV_Position;
    float2 TexCoord : TEXCOORD0;
};

// ---------------------------------------------------------------------------------------------
// Backdrop: one fullscreen triangle from the vertex id, no vertex buffer.
// ---------------------------------------------------------------------------------------------

StagePixelInput VSStageBg(uint vertexId : SV_VertexID)
{
    StagePixelInput output;
    float2 uv = float2(float((vertexId << 1u) & 2u), float(vertexId & 2u));
    output.Position = float4(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);
    output.TexCoord = uv;
    return output;
}

float4 PSStageBg(StagePixelInput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float stageLift = BorderAndFlags.w;
    float3 color = FallbackColor.rgb;

    if (TintAndFade.w > 0.5)
    {
        // The shared blurred backdrop, with a contrast boost, darkened towards the top corners
        // (a tilt-shift haze stronger than the 2D vignette).
        float3 blurred = StageBackdrop.SampleLevel(LinearClampSampler, uv, 0.0).rgb;
        float contrast = TintAndFade.y * 1.08;
        color = ((blurred - 0.5) * contrast + 0.5) * TintAndFade.x;
        float2 fromFocus = float2((uv.x - 0.5) * 1.2, (uv.y - 0.62) * 1.45);
        float haze = smoothstep(0.35, 1.05, length(fromFocus));
        color *= 1.0 - 0.5 * haze;
    }
    else
    {
        // No backdrop: the clear colour with an inverse-exponential radial vignette.
        float2 fromCentre = float2((uv.x - 0.5) * 1.3, uv.y - 0.55);
        float glow = exp(-dot(fromCentre, fromCentre) * 3.0);
        color = FallbackColor.rgb * (0.55 + 0.45 * glow);
        color += glow * 0.05 * stageLift;
    }

    // Stage lift: a faint floor glow under the cards for cover flow and the photo wall.
    float floorGlow = smoothstep(0.55, 1.0, uv.y) * (1.0 - abs(uv.x - 0.5) * 1.4);
    color += saturate(floorGlow) * 0.06 * stageLift;
    return float4(saturate(color), 1.0);
}

// ---------------------------------------------------------------------------------------------
// Cards: the unit quad transformed by WorldViewProj, UV (0,0) at the top left.
// ---------------------------------------------------------------------------------------------

CardPixelInput VSCard3D(CardVertexInput input)
{
    CardPixelInput output;
    output.Position = mul(float4(input.Position, 1.0), WorldViewProj);
    output.TexCoord = input.TexCoord;
    return output;
}

float4 PSCard3D(CardPixelInput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float isReflection = step(0.5, BorderAndFlags.z);

    // A reflection is the card mirrored vertically: its top edge shows the card's bottom edge
    // and it fades out downwards.
    float2 cardUv = float2(uv.x, lerp(uv.y, 1.0 - uv.y, isReflection));
    float reflectionFade = lerp(1.0, exp2(max(TintAndFade.z, 0.0) * log2(max(1.0 - uv.y, 1e-4))), isReflection);

    // The image spans the card per UvTransform; where it does not cover the card (Contain), the
    // fallback colour shows.
    float2 st = (cardUv - 0.5) * UvTransform.xy + UvTransform.zw;
    float2 insideAxes = step(float2(0.0, 0.0), st) * step(st, float2(1.0, 1.0));
    float covered = insideAxes.x * insideAxes.y * step(0.5, TintAndFade.w);
    float3 image = CardTexture.SampleLevel(LinearClampSampler, saturate(st), 0.0).rgb;
    float3 color = lerp(FallbackColor.rgb, image, covered) * TintAndFade.x;

    // Border frame of the given width, lit to the border brightness.
    float borderWidth = BorderAndFlags.x;
    float edgeDistance = min(min(uv.x, 1.0 - uv.x), min(uv.y, 1.0 - uv.y));
    float border = borderWidth > 0.0 ? 1.0 - smoothstep(borderWidth * 0.6, borderWidth, edgeDistance) : 0.0;
    float borderLevel = BorderAndFlags.y;
    color = lerp(color, float3(borderLevel, borderLevel, borderLevel), border);

    return float4(saturate(color), saturate(TintAndFade.y * reflectionFade));
}

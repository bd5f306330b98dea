// Shared header for the 2D slide pipeline.
//
// Compiled alone for VSMain (the fullscreen triangle used by every fullscreen pass) and
// PSComposite (pass 2 without post effects), and prepended to every transition source, so the
// transition files use the declarations below without repeating them.
//
// Bindings (D3D11SlideRenderer): b0 = TransitionConstants, t0 = previous slide (the pass-1 scene
// in PSComposite), t1 = current slide, t2 = blurred backdrop, s0 = linear clamp sampler.

// Field order and packing match D3D11SlideRenderer.TransitionConstants (96 bytes).
cbuffer TransitionConstants : register(b0)
{
    float4 PrevUvTransform;     // (scaleX, scaleY, centreU, centreV) for the previous slide
    float4 CurrUvTransform;     // same for the current slide
    float4 BackgroundColor;     // frame clear colour
    float4 DirectionAndParams;  // xy = direction (y down), z = Param0, w = Param1
    float Progress;             // eased progress; [-0.25, 1.25] for overshooting kinds
    float RawProgress;          // linear progress in [0, 1]
    float HasPrev;              // 1 when t0 holds a real image
    float HasCurr;              // 1 when t1 holds a real image
    float4 GlassParams;         // x = 1 when t2 holds the blurred backdrop
};

Texture2D PreviousTexture : register(t0);
Texture2D CurrentTexture : register(t1);
Texture2D BlurredBackdrop : register(t2);
SamplerState LinearClampSampler : register(s0);

static const float Pi = 3.14159265;
static const float TwoPi = 6.28318531;

struct VSOutput
{
    float4 Position : SV_Position;
    float2 TexCoord : TEXCOORD0;
};

// One triangle that covers the whole target: ids 0, 1, 2 give uv (0,0), (2,0), (0,2), so the
// visible part spans uv 0..1 with v growing downwards. No vertex buffer is bound.
VSOutput VSMain(uint vertexId : SV_VertexID)
{
    VSOutput output;
    float2 uv = float2(float((vertexId << 1u) & 2u), float(vertexId & 2u));
    output.Position = float4(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);
    output.TexCoord = uv;
    return output;
}

// Pass 2 without post effects: copies the pass-1 scene (bound at t0) to the final target.
float4 PSComposite(VSOutput input) : SV_Target
{
    float4 scene = PreviousTexture.SampleLevel(LinearClampSampler, input.TexCoord, 0.0);
    return float4(scene.rgb, 1.0);
}

// ---------------------------------------------------------------------------------------------
// Helpers for the transition shaders.
// ---------------------------------------------------------------------------------------------

// Width / height of the render target, from the screen-space derivatives of the uv. Call it
// outside loops and branches.
float ScreenAspect(float2 uv)
{
    float du = abs(ddx(uv.x));
    float dv = abs(ddy(uv.y));
    return dv / max(du, 1e-6);
}

// Maps a screen uv to the slide's texture coordinate: the transform spans xy of the texture
// around zw (ComputeUvTransform plus Ken Burns zoom).
float2 ApplyUvTransform(float2 uv, float4 uvTransform)
{
    return (uv - 0.5) * uvTransform.xy + uvTransform.zw;
}

// 1 inside [0,1]^2, else 0.
float InsideUnitSquare(float2 p)
{
    float2 inside = step(float2(0.0, 0.0), p) * step(p, float2(1.0, 1.0));
    return inside.x * inside.y;
}

// A slide sample as premultiplied colour: alpha is 1 where the slide covers the pixel and 0 where
// the uv leaves the slide's frame, the image leaves the texture (Contain letterbox) or the slot
// holds no image. frameUv is the uv in the slide's own frame (the screen for a still slide).
float4 SampleSlot(Texture2D slotTexture, float4 uvTransform, float present, float2 frameUv)
{
    float2 st = ApplyUvTransform(frameUv, uvTransform);
    float coverage = InsideUnitSquare(frameUv) * InsideUnitSquare(st) * step(0.5, present);
    float3 rgb = slotTexture.SampleLevel(LinearClampSampler, saturate(st), 0.0).rgb;
    return float4(rgb * coverage, coverage);
}

float4 SamplePrevious(float2 frameUv)
{
    return SampleSlot(PreviousTexture, PrevUvTransform, HasPrev, frameUv);
}

float4 SampleCurrent(float2 frameUv)
{
    return SampleSlot(CurrentTexture, CurrUvTransform, HasCurr, frameUv);
}

// Same as SamplePrevious/SampleCurrent, but a frame uv that leaves the screen is clamped to its
// edge, so a moving slide smears its border instead of opening a gap.
float4 SamplePreviousClamped(float2 frameUv)
{
    return SamplePrevious(saturate(frameUv));
}

float4 SampleCurrentClamped(float2 frameUv)
{
    return SampleCurrent(saturate(frameUv));
}

// What shows where no slide covers the pixel: the blurred backdrop when one is bound, else the
// clear colour.
float3 BackdropColor(float2 uv)
{
    float3 blurred = BlurredBackdrop.SampleLevel(LinearClampSampler, uv, 0.0).rgb;
    return GlassParams.x > 0.5 ? blurred : BackgroundColor.rgb;
}

// Puts a premultiplied slide colour over the backdrop; the result is opaque.
float4 OverBackdrop(float4 premultiplied, float2 uv)
{
    float3 rgb = premultiplied.rgb + BackdropColor(uv) * (1.0 - premultiplied.a);
    return float4(rgb, 1.0);
}

float Luminance(float3 rgb)
{
    return dot(rgb, float3(0.2126, 0.7152, 0.0722));
}

// Hash without sine: stable across GPUs, result in [0, 1).
float Hash12(float2 p)
{
    float3 p3 = frac(float3(p.x, p.y, p.x) * 0.1031);
    p3 += dot(p3, p3.yzx + 33.33);
    return frac((p3.x + p3.y) * p3.z);
}

// Smooth value noise in [0, 1).
float ValueNoise(float2 p)
{
    float2 cell = floor(p);
    float2 f = frac(p);
    float2 w = f * f * (3.0 - 2.0 * f);
    float a = Hash12(cell);
    float b = Hash12(cell + float2(1.0, 0.0));
    float c = Hash12(cell + float2(0.0, 1.0));
    float d = Hash12(cell + float2(1.0, 1.0));
    return lerp(lerp(a, b, w.x), lerp(c, d, w.x), w.y);
}

// Four octaves of value noise, normalised to [0, 1).
float Fbm(float2 p)
{
    float sum = 0.0;
    float amplitude = 0.5;
    float2 q = p;
    [unroll]
    for (int octave = 0; octave < 4; octave++)
    {
        sum += amplitude * ValueNoise(q);
        q = q * 2.03 + float2(17.1, 9.7);
        amplitude *= 0.5;
    }

    return sum / 0.9375;
}

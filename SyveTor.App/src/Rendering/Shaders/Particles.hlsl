// Ambient particles (AmbientParticleRenderer): one instanced quad per particle, drawn into the
// pass-1 target with non-premultiplied alpha blending.
// Bindings: b0 = ParticleConstants (vertex shader only), slot 0 = quad corners, slot 1 =
// per-instance data.

// Field order matches AmbientParticleRenderer.ParticleConstants (16 bytes).
cbuffer ParticleConstants : register(b0)
{
    float4 ViewportParams;  // x = height / width, y = opacity, zw unused
};

struct ParticleVertexInput
{
    float2 Corner : POSITION;               // quad corner in [-1, 1]
    float4 CenterAndMeta : INSTANCE_POS;    // xy = centre (clip space), z = size, w = type
    float4 ColorAndAlpha : INSTANCE_COLOR;  // rgb = tint, a = faded brightness
};

struct ParticlePixelInput
{
    float4 Position : SV_Position;
    float2 Local : TEXCOORD0;                  // corner position, 0 at the centre
    float4 Color : COLOR0;                     // rgb = tint, a = brightness times opacity
    nointerpolation float Kind : TEXCOORD1;    // 0 fireflies, 1 dust motes, 2 snow
};

ParticlePixelInput VSParticles(ParticleVertexInput input)
{
    ParticlePixelInput output;
    float aspect = ViewportParams.x;
    float opacity = ViewportParams.y;
    float size = input.CenterAndMeta.z;

    // The size is measured in clip-space height; x is scaled by height / width so every particle
    // is round on screen.
    float2 offset = input.Corner * size * float2(aspect, 1.0);
    output.Position = float4(input.CenterAndMeta.xy + offset, 0.0, 1.0);
    output.Local = input.Corner;
    output.Color = float4(input.ColorAndAlpha.rgb, saturate(input.ColorAndAlpha.a * opacity));
    output.Kind = input.CenterAndMeta.w;
    return output;
}

float4 PSParticles(ParticlePixelInput input) : SV_Target
{
    float r = length(input.Local);
    float r2 = r * r;
    float edge = 1.0 - smoothstep(0.8, 1.0, r);
    float3 rgb = input.Color.rgb;
    float mask = 0.0;

    if (input.Kind < 0.5)
    {
        // Firefly: a hot core inside a wide glow; the core tends towards white.
        float core = exp(-r2 * 22.0);
        float glow = exp(-r2 * 4.5) * 0.45;
        mask = saturate(core + glow) * edge;
        rgb = lerp(rgb, float3(1.0, 1.0, 1.0), core * 0.5);
    }
    else if (input.Kind < 1.5)
    {
        // Dust mote: a soft out-of-focus disc with a faint brighter rim.
        float disc = 1.0 - smoothstep(0.55, 1.0, r);
        float rim = exp(-abs(r - 0.78) * 14.0) * 0.18;
        mask = saturate(disc * 0.55 + rim) * edge;
    }
    else
    {
        // Snowflake: a crisp disc with a soft edge.
        mask = (1.0 - smoothstep(0.45, 0.95, r)) * edge;
    }

    return float4(rgb, mask * input.Color.a);
}

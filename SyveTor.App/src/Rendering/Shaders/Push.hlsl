// Push: both slides move together along the direction; the current slide pushes the previous
// one out of the frame. Progress may overshoot to [-0.25, 1.25] for a springy settle.
// Common.hlsl is prepended before compiling.

float4 PSPush(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float2 direction = DirectionAndParams.xy;

    // A slide moved by offset along the direction is sampled at uv - offset. The previous slide
    // travels from 0 to 1 frame, the current one from -1 to 0.
    float4 previous = SamplePrevious(uv - direction * Progress);
    float4 current = SampleCurrent(uv - direction * (Progress - 1.0));

    // The two frames never overlap; where one has moved off, the other one shows.
    float4 mixed = current + previous * (1.0 - current.a);
    return OverBackdrop(mixed, uv);
}

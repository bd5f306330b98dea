// Fade: the current slide fades in over the previous one. Also the fallback for every kind when
// there is no previous slide, which fades the current slide in over the backdrop.
// Common.hlsl is prepended before compiling.

float4 PSCrossFade(VSOutput input) : SV_Target
{
    float2 uv = input.TexCoord;
    float4 previous = SamplePrevious(uv);
    float4 current = SampleCurrent(uv);
    float4 mixed = lerp(previous, current, saturate(Progress));
    return OverBackdrop(mixed, uv);
}

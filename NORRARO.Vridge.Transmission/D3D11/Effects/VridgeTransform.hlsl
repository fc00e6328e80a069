// Shaders of VridgeTransformEffect. The frame is drawn with a gamma curve into the rescale target,
// split from there into the NV12 planes (Y at full size, interleaved UV at half size, BT.601 video
// range), or redrawn per eye from a cropped source rectangle.

Texture2D SourceTexture;
SamplerState LinearSampler;

cbuffer TransformParams
{
    // Source rectangle in texture space: x, y of its top-left corner, then its width and height.
    float4 ViewportRect;
    float Gamma;
    bool InvertY;
};

struct PixelIn
{
    float4 Pos : SV_POSITION;
    float2 Tex : TEXCOORD0;
};

struct VertexIn
{
    float4 Pos : SV_POSITION;
    float2 Tex : TEXCOORD0;
};

// Three vertices and no vertex buffer: one triangle that covers the whole viewport.
PixelIn VSFullscreen(uint id : SV_VertexID)
{
    PixelIn o;
    o.Tex = float2((id << 1) & 2, id & 2);
    o.Pos = float4(o.Tex * float2(2, -2) + float2(-1, 1), 0, 1);
    if (InvertY) o.Tex.y = 1 - o.Tex.y;
    return o;
}

// A quad from the vertex buffer; its texture coordinates 0..1 map into ViewportRect.
PixelIn VSRedraw(VertexIn i)
{
    PixelIn o;
    o.Pos = i.Pos;
    float2 tex = i.Tex;
    if (InvertY) tex.y = 1 - tex.y;
    o.Tex = ViewportRect.xy + tex * ViewportRect.zw;
    return o;
}

float4 PSGamma(PixelIn i) : SV_TARGET
{
    float3 rgb = SourceTexture.Sample(LinearSampler, i.Tex).rgb;
    return float4(pow(abs(rgb), 1.0 / Gamma), 1);
}

float PSCalculateY(PixelIn i) : SV_TARGET
{
    float3 rgb = SourceTexture.SampleLevel(LinearSampler, i.Tex, 0).rgb;
    return dot(rgb, float3(0.257, 0.504, 0.098)) + 16.0 / 255.0;
}

// Drawn into the half-size UV plane: mip level 1 of the rescaled frame averages each 2x2 block.
float2 PSCalculateUV(PixelIn i) : SV_TARGET
{
    float3 rgb = SourceTexture.SampleLevel(LinearSampler, i.Tex, 1).rgb;
    return float2(dot(rgb, float3(-0.148, -0.291, 0.439)), dot(rgb, float3(0.439, -0.368, -0.071))) + 128.0 / 255.0;
}

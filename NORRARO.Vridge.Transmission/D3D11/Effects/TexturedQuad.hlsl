// Shaders of TexturedQuadEffect: a quad from the vertex buffer drawn with its texture, alpha kept
// for blending over the target.

Texture2D QuadTexture;
SamplerState LinearSampler;

struct VertexIn
{
    float4 Pos : SV_POSITION;
    float2 Tex : TEXCOORD0;
};

struct PixelIn
{
    float4 Pos : SV_POSITION;
    float2 Tex : TEXCOORD0;
};

PixelIn VSQuad(VertexIn i)
{
    PixelIn o;
    o.Pos = i.Pos;
    o.Tex = i.Tex;
    return o;
}

float4 PSQuad(PixelIn i) : SV_TARGET
{
    return QuadTexture.Sample(LinearSampler, i.Tex);
}

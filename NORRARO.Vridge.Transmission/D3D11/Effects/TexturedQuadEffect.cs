using SharpDX.Direct3D11;

namespace NORRARO.Vridge.Transmission.D3D11.Effects
{
    /// <summary>
    /// Draws a textured quad blended over the target by the texture's alpha. One instance serves
    /// every quad on the GPU context's device; shaders come from TexturedQuad.hlsl.
    /// </summary>
    internal class TexturedQuadEffect
    {
        private static TexturedQuadEffect instance;

        public static TexturedQuadEffect Instance => instance ?? (instance = new TexturedQuadEffect(GPUContext.Instance.Device));

        public EffectTechnique Tech { get; }
        public EffectShaderResourceVariable TextureBinding { get; }

        private TexturedQuadEffect(Device device)
        {
            var source = EffectSource.Load("TexturedQuad.hlsl");
            var blendDescription = BlendStateDescription.Default();
            blendDescription.RenderTarget[0].IsBlendEnabled = true;
            blendDescription.RenderTarget[0].SourceBlend = BlendOption.SourceAlpha;
            blendDescription.RenderTarget[0].DestinationBlend = BlendOption.InverseSourceAlpha;

            var effect = new Effect(device);
            Tech = effect.AddTechnique("Quad", EffectSource.Compile(source, "VSQuad", "vs_4_0"),
                EffectSource.Compile(source, "PSQuad", "ps_4_0"), new BlendState(device, blendDescription));
            TextureBinding = effect.GetVariableByName("QuadTexture").AsShaderResource();
        }
    }
}

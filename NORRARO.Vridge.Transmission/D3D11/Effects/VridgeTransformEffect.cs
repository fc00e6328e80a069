using System;
using System.IO;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;

namespace NORRARO.Vridge.Transmission.D3D11.Effects
{
    /// <summary>
    /// The frame transforms on the GPU: DistortAndRescale (the source drawn with gamma over the
    /// whole target), CalculateY and CalculateUV (the NV12 planes of the rescaled frame) and Redraw
    /// (a cropped source rectangle onto a quad). Shaders come from VridgeTransform.hlsl, compiled
    /// when the effect is made.
    /// </summary>
    internal class VridgeTransformEffect : IDisposable
    {
        private readonly Effect effect;

        public EffectTechnique TechDistortAndRescale { get; }
        public EffectTechnique TechCalculateY { get; }
        public EffectTechnique TechCalculateUV { get; }
        public EffectTechnique TechRedraw { get; }

        public EffectShaderResourceVariable SourceTexture { get; }
        public EffectScalarVariable InvertY { get; }
        public EffectScalarVariable Gamma { get; }
        public EffectVectorVariable ViewportRect { get; }

        public VridgeTransformEffect(Device device)
        {
            var source = EffectSource.Load("VridgeTransform.hlsl");
            var vsFullscreen = EffectSource.Compile(source, "VSFullscreen", "vs_4_0");

            effect = new Effect(device);
            TechDistortAndRescale = effect.AddTechnique("DistortAndRescale", vsFullscreen, EffectSource.Compile(source, "PSGamma", "ps_4_0"));
            TechCalculateY = effect.AddTechnique("CalculateY", vsFullscreen, EffectSource.Compile(source, "PSCalculateY", "ps_4_0"));
            TechCalculateUV = effect.AddTechnique("CalculateUV", vsFullscreen, EffectSource.Compile(source, "PSCalculateUV", "ps_4_0"));
            TechRedraw = effect.AddTechnique("Redraw", EffectSource.Compile(source, "VSRedraw", "vs_4_0"), EffectSource.Compile(source, "PSGamma", "ps_4_0"));

            SourceTexture = effect.GetVariableByName("SourceTexture").AsShaderResource();
            InvertY = effect.GetVariableByName("InvertY").AsScalar();
            Gamma = effect.GetVariableByName("Gamma").AsScalar();
            ViewportRect = effect.GetVariableByName("ViewportRect").AsVector();
        }

        public void Dispose()
        {
            effect.Dispose();
        }
    }

    /// <summary>HLSL files held in this assembly, compiled at run time.</summary>
    internal static class EffectSource
    {
        public static string Load(string fileName)
        {
            using (var stream = typeof(EffectSource).Assembly.GetManifestResourceStream(fileName))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        public static ShaderBytecode Compile(string source, string entryPoint, string profile)
        {
            // A compile error throws CompilationException with the compiler's message.
            using (var result = ShaderBytecode.Compile(source, entryPoint, profile, ShaderFlags.OptimizationLevel3))
                return new ShaderBytecode(result.Bytecode.Data);
        }
    }
}

// Stand-in for SharpDX's Effects11 (the SharpDX.Direct3D11.Effects package over the native
// Effects11 library), which is not served. It does an effect's work over plain D3D11 shaders:
// each technique is one pass of a compiled vertex and pixel shader; the effect's variables are set
// by name, and a pass's Apply writes them into the shaders' constant buffers and resource slots,
// found by shader reflection. Samplers are linear with clamped addressing. Only what the
// project's effects use is here.
using System;
using System.Collections.Generic;
using SharpDX.D3DCompiler;

namespace SharpDX.Direct3D11
{
    public class Effect : IDisposable
    {
        readonly Device device;
        readonly Dictionary<string, EffectTechnique> techniques = new Dictionary<string, EffectTechnique>();
        internal readonly Dictionary<string, byte[]> Constants = new Dictionary<string, byte[]>();
        internal readonly Dictionary<string, ShaderResourceView> Resources = new Dictionary<string, ShaderResourceView>();
        internal readonly SamplerState Sampler;

        /// <summary>
        /// Unlike SharpDX's Effect, which is built from compiled effect bytes, this stub starts
        /// with no techniques and gets them only through AddTechnique.
        /// </summary>
        public Effect(Device device)
        {
            this.device = device;
            Sampler = new SamplerState(device, new SamplerStateDescription
            {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp,
                ComparisonFunction = Comparison.Never,
                MaximumLod = float.MaxValue
            });
        }

        /// <summary>Adds a technique of one pass; a blend state given is set when the pass applies.</summary>
        public EffectTechnique AddTechnique(string name, ShaderBytecode vertexShader, ShaderBytecode pixelShader,
            BlendState blendState = null)
        {
            var technique = new EffectTechnique(new EffectPass(this, device, vertexShader, pixelShader, blendState));
            techniques.Add(name, technique);
            return technique;
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException here, where Effects11 returns a technique
        /// whose IsValid is false.
        /// </summary>
        public EffectTechnique GetTechniqueByName(string name) => techniques[name];

        /// <summary>
        /// Any name gives a variable here, whether or not a shader declares it. A value set for an
        /// undeclared name is stored but never copied into a buffer, where Effects11 would return
        /// an invalid variable.
        /// </summary>
        public EffectVariable GetVariableByName(string name) => new EffectVariable(this, name);

        public void Dispose()
        {
            foreach (var technique in techniques.Values) technique.Pass.Dispose();
            Sampler.Dispose();
        }
    }

    public class EffectTechnique
    {
        internal readonly EffectPass Pass;

        internal EffectTechnique(EffectPass pass) { Pass = pass; }

        /// <summary>
        /// Only index 0 exists and any other index throws, where Effects11 returns an invalid pass.
        /// </summary>
        public EffectPass GetPassByIndex(int index) =>
            index == 0 ? Pass : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public struct EffectPassDescription
    {
        /// <summary>The vertex shader, whose input signature input layouts are checked against.</summary>
        public ShaderBytecode Signature;
    }

    public class EffectPass : IDisposable
    {
        readonly Effect effect;
        readonly VertexShader vertexShader;
        readonly PixelShader pixelShader;
        readonly BlendState blendState;
        readonly StageBindings vertexBindings, pixelBindings;

        public EffectPassDescription Description { get; }

        internal EffectPass(Effect effect, Device device, ShaderBytecode vs, ShaderBytecode ps, BlendState blendState)
        {
            this.effect = effect;
            this.blendState = blendState;
            vertexShader = new VertexShader(device, vs);
            pixelShader = new PixelShader(device, ps);
            vertexBindings = new StageBindings(device, vs);
            pixelBindings = new StageBindings(device, ps);
            Description = new EffectPassDescription { Signature = vs };
        }

        public void Apply(DeviceContext context)
        {
            context.VertexShader.Set(vertexShader);
            context.PixelShader.Set(pixelShader);
            vertexBindings.Bind(context, context.VertexShader, effect);
            pixelBindings.Bind(context, context.PixelShader, effect);
            if (blendState != null) context.OutputMerger.BlendState = blendState;
        }

        public void Dispose()
        {
            vertexShader.Dispose();
            pixelShader.Dispose();
            vertexBindings.Dispose();
            pixelBindings.Dispose();
        }
    }

    /// <summary>What one shader reads: its constant buffers (variables by offset), textures and samplers.</summary>
    class StageBindings : IDisposable
    {
        class ConstantBufferSlot
        {
            public int Slot;
            public byte[] Data;
            public Buffer Buffer;
            public List<(string Name, int Offset, int Size)> Variables = new List<(string, int, int)>();
        }

        readonly List<ConstantBufferSlot> constantBuffers = new List<ConstantBufferSlot>();
        readonly List<(string Name, int Slot)> textures = new List<(string, int)>();
        readonly List<int> samplers = new List<int>();

        public StageBindings(Device device, ShaderBytecode bytecode)
        {
            using (var reflection = new ShaderReflection(bytecode))
            {
                for (int i = 0; i < reflection.Description.BoundResources; i++)
                {
                    var binding = reflection.GetResourceBindingDescription(i);
                    switch (binding.Type)
                    {
                        case ShaderInputType.ConstantBuffer:
                            var buffer = reflection.GetConstantBuffer(binding.Name);
                            var slot = new ConstantBufferSlot { Slot = binding.BindPoint, Data = new byte[buffer.Description.Size] };
                            for (int v = 0; v < buffer.Description.VariableCount; v++)
                            {
                                var variable = buffer.GetVariable(v).Description;
                                slot.Variables.Add((variable.Name, variable.StartOffset, variable.Size));
                            }
                            slot.Buffer = new Buffer(device, slot.Data.Length, ResourceUsage.Default, BindFlags.ConstantBuffer,
                                CpuAccessFlags.None, ResourceOptionFlags.None, 0);
                            constantBuffers.Add(slot);
                            break;
                        case ShaderInputType.Texture:
                            textures.Add((binding.Name, binding.BindPoint));
                            break;
                        case ShaderInputType.Sampler:
                            samplers.Add(binding.BindPoint);
                            break;
                    }
                }
            }
        }

        public void Bind<T>(DeviceContext context, CommonShaderStage<T> stage, Effect effect) where T : DeviceChild
        {
            foreach (var cb in constantBuffers)
            {
                foreach (var (name, offset, size) in cb.Variables)
                {
                    if (effect.Constants.TryGetValue(name, out var value))
                        System.Buffer.BlockCopy(value, 0, cb.Data, offset, Math.Min(size, value.Length));
                }
                context.UpdateSubresource(cb.Data, cb.Buffer);
                stage.SetConstantBuffer(cb.Slot, cb.Buffer);
            }
            foreach (var (name, slot) in textures)
            {
                effect.Resources.TryGetValue(name, out var view);
                stage.SetShaderResource(slot, view);
            }
            // Every sampler slot gets the one linear, clamped sampler, whatever the shader names.
            // Effects11 binds the sampler states the effect declares.
            foreach (var slot in samplers) stage.SetSampler(slot, effect.Sampler);
        }

        public void Dispose()
        {
            foreach (var cb in constantBuffers) cb.Buffer.Dispose();
        }
    }

    public class EffectVariable
    {
        protected readonly Effect Effect;
        protected readonly string Name;

        internal EffectVariable(Effect effect, string name) { Effect = effect; Name = name; }

        public EffectShaderResourceVariable AsShaderResource() => new EffectShaderResourceVariable(Effect, Name);
        public EffectScalarVariable AsScalar() => new EffectScalarVariable(Effect, Name);
        public EffectVectorVariable AsVector() => new EffectVectorVariable(Effect, Name);

        protected void SetBytes<T>(T value) where T : struct
        {
            var bytes = new byte[Utilities.SizeOf<T>()];
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { Utilities.Write(handle.AddrOfPinnedObject(), ref value); }
            finally { handle.Free(); }
            Effect.Constants[Name] = bytes;
        }
    }

    public class EffectShaderResourceVariable : EffectVariable
    {
        internal EffectShaderResourceVariable(Effect effect, string name) : base(effect, name) { }

        public void SetResource(ShaderResourceView view) => Effect.Resources[Name] = view;
    }

    public class EffectScalarVariable : EffectVariable
    {
        internal EffectScalarVariable(Effect effect, string name) : base(effect, name) { }

        /// <summary>An HLSL bool takes four bytes.</summary>
        public void Set(bool value) => SetBytes(value ? 1 : 0);

        public void Set(float value) => SetBytes(value);
    }

    public class EffectVectorVariable : EffectVariable
    {
        internal EffectVectorVariable(Effect effect, string name) : base(effect, name) { }

        public void Set<T>(T value) where T : struct => SetBytes(value);
    }
}

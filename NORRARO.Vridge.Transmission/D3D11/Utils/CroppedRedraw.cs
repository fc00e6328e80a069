/*
 * Draws a cropped stereo source into a render target, one eye per half. Each Redraw sets the
 * effect's texture, flip and gamma once. Then, for each eye, it passes that eye's texture bounds
 * to the effect, rewrites a six-vertex buffer with the eye's quad corners, and draws into the left
 * or right half-width viewport. UpdateSize must run before Redraw, as the viewports are otherwise
 * empty.
 */
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.Transmission.D3D11.Effects;
using NORRARO.Vridge.Transmission.IO.Capture.Sources.Desktop;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace NORRARO.Vridge.Transmission.D3D11.Utils
{
    class CroppedRedraw
    {
        private readonly VridgeTransformEffect transformEffect;

        private RawViewportF vpLeftFull;
        private RawViewportF vpRightFull;

        private readonly Buffer distortVertexBuffer;
        private VertexPosTex[] distortVertexBufferData;
        private readonly VertexBufferBinding distortVertexBufferBinding;
        /// <summary>
        /// This field is static, so every construction replaces the layout that all instances then
        /// bind.
        /// </summary>
        private static InputLayout VertexInputLayout;

        public unsafe CroppedRedraw()
        {
            transformEffect = new VridgeTransformEffect(GPUContext.Instance.Device);
            distortVertexBufferData = new VertexPosTex[6];
            distortVertexBuffer = Buffer.Create(GPUContext.Instance.Device, BindFlags.VertexBuffer,
                distortVertexBufferData,
                distortVertexBufferData.Length * sizeof(VertexPosTex), ResourceUsage.Dynamic, CpuAccessFlags.Write);
            distortVertexBufferBinding =
                new VertexBufferBinding(distortVertexBuffer, sizeof(VertexPosTex), 0);

            // The layout is checked against the input signature of the redraw pass that Redraw
            // applies.
            VertexInputLayout =
                new InputLayout(GPUContext.Instance.Device, transformEffect.TechRedraw.GetPassByIndex(0).Description.Signature, new[]
                {
                    new InputElement("SV_POSITION", 0, Format.R32G32B32A32_Float, 0),
                    new InputElement("TEXCOORD", 0, Format.R32G32_Float, 0),
                    new InputElement("COLOR", 0, Format.R32G32_Float, 0)
                });
        }
        
        public void UpdateSize(uint width, uint height)
        {
            // For a width of 3840, each eye gets a 1920-wide viewport at full height, the left one
            // at X 0 and the right one at X 1920.
            vpLeftFull = new RawViewportF
            {
                Width = width / 2f, Height = height, X = 0f, Y = 0f, MinDepth = 0f, MaxDepth = 1f
            };
            vpRightFull = new RawViewportF
            {
                Width = width / 2f, Height = height, X = width / 2f, Y = 0f, MinDepth = 0f, MaxDepth = 1f
            };
        }

        public void Redraw(CroppedShaderResourceView source, RenderTargetView target)
        {
            DeviceContext context = GPUContext.Instance.Device.ImmediateContext;

            context.InputAssembler.PrimitiveTopology = SharpDX.Direct3D.PrimitiveTopology.TriangleList;
            context.InputAssembler.InputLayout = VertexInputLayout;
            context.OutputMerger.SetRenderTargets(target);
            context.ClearRenderTargetView(target, Color.Black);
            
            transformEffect.SourceTexture.SetResource(source);
            transformEffect.InvertY.Set(false);
            transformEffect.Gamma.Set(VridgeSettings.Current.Gamma);

            for (int eyeIndex = 0; eyeIndex < 2; eyeIndex++)
            {
                // The eye's bounds are set before Apply, because applying the pass is what carries
                // the effect's values into the context.
                transformEffect.ViewportRect.Set(source.TexBounds[eyeIndex]);
                transformEffect.TechRedraw.GetPassByIndex(0).Apply(context);
                
                // The vertices are rewritten for each eye. FitVertices maps with WriteDiscard, so
                // the left eye's queued draw keeps its own vertex data.
                FitVertices(source.QuadBounds[eyeIndex]);
                context.Rasterizer.SetViewport(eyeIndex == 0 ? vpLeftFull : vpRightFull);

                context.InputAssembler.SetVertexBuffers(0, distortVertexBufferBinding);
                context.Draw(6, 0);
            }
        }
        
        private  void FitVertices(ViewportBounds bounds)
        {
            SharpDX.Direct3D11.Device device = GPUContext.Instance.Device;

            // WriteDiscard hands back fresh memory and leaves untouched the contents the GPU may
            // still be reading for an earlier draw.
            device.ImmediateContext.MapSubresource(
                distortVertexBuffer,
                MapMode.WriteDiscard,
                MapFlags.None,
                out DataStream stream
            );

            VertexPosTex v1 = new VertexPosTex(bounds.TopLeft, 0.0f, 0.0f),
                v2 = new VertexPosTex(bounds.TopRight, 1.0f, 0.0f),
                v3 = new VertexPosTex(bounds.BotLeft, 0.0f, 1.0f),
                v4 = new VertexPosTex(bounds.BotRight, 1.0f, 1.0f);

            // Same order as TexturedQuad: top-left, top-right, bottom-left, then bottom-left,
            // top-right, bottom-right, giving two triangles over the quad.
            stream.Write(v1);
            stream.Write(v2);
            stream.Write(v3);
            stream.Write(v3);
            stream.Write(v2);
            stream.Write(v4);

            device.ImmediateContext.UnmapSubresource(distortVertexBuffer, 0);
        }
    }
}

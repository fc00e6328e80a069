/*
 * Owns a GPU render target built from the description a caller passes in, and draws source frames
 * into it at the aligned output resolution. ApplyRescale sends cropped sources to CroppedRedraw
 * and draws all others with the effect's distort-and-rescale pass and the current gamma.
 * TransformScalingOnly wraps that draw in the texture's keyed mutex, when there is one, and
 * returns the texture's shared handle. Subclasses reuse the device, effect, full viewport and the
 * view of the rescaled texture.
 */
using System;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.D3D11.Effects;
using NORRARO.Vridge.Transmission.D3D11.Utils;
using NORRARO.Vridge.Transmission.IO.Capture.Sources.Desktop;
using NORRARO.Vridge.Transmission.IO.Capture.Sources.Vr;
using NORRARO.Vridge.Transmission.Packets.Stream;
using Device = SharpDX.Direct3D11.Device;

namespace NORRARO.Vridge.Transmission.D3D11.Transform
{
    class ScalingTransformer : IDisposable
    {
        protected readonly Device Device;

        /// <summary>
        /// Shader view of the rescaled texture, for subclasses that read the result on the GPU.
        /// </summary>
        protected readonly ShaderResourceView SRVDistortAndRescale;
        protected readonly RawViewportF VpFull;
        protected readonly VridgeTransformEffect Shader;

        /// <summary>
        /// Clear colour: opaque black, with alpha 1.
        /// </summary>
        protected static readonly RawColor4 Black = new RawColor4(0.0f, 0.0f, 0.0f, 1.0f);

        private readonly Texture2D texDistortAndRescale;
        private readonly KeyedMutex lockTexDistortAndRescale;

        private readonly RenderTargetView rtvDistortAndRescale;

        private readonly CroppedRedraw croppedRedraw;

        public ScalingTransformer(Texture2DDescription scalingTexDesc, VridgeSettings settings)
        {
            SharedLogger.Info("Initializing transform resources.");

            Device = GPUContext.Instance.Device;

            texDistortAndRescale = new Texture2D(Device, scalingTexDesc);

            rtvDistortAndRescale = new RenderTargetView(Device, texDistortAndRescale);
            SRVDistortAndRescale = new ShaderResourceView(Device, texDistortAndRescale);
            
            // A keyed mutex exists only when the description asks for one. Otherwise
            // lockTexDistortAndRescale stays null and the ?. calls below skip locking.
            if ((scalingTexDesc.OptionFlags & ResourceOptionFlags.SharedKeyedmutex)!=0)
            {
                lockTexDistortAndRescale = texDistortAndRescale.QueryInterface<KeyedMutex>();
            }
            
            // The cropped path needs its per-eye viewports sized before the first Redraw.
            croppedRedraw = new CroppedRedraw();
            croppedRedraw.UpdateSize((uint)settings.ResolutionAligned.Width,
                (uint)settings.ResolutionAligned.Height);

            VpFull = new RawViewportF
            {
                Width = settings.ResolutionAligned.Width, Height = settings.ResolutionAligned.Height, X = 0f, Y = 0f,
                MinDepth = 0f, MaxDepth = 1f
            };

            Shader = new VridgeTransformEffect(Device);
        }

        // Applies a transform filter (rescale and distort) on the source view,
        // and returns a TextureHandle to the transformed texture.
        public (IntPtr texPtr, TimeWarpFrameData TimeWarpFrameData) TransformScalingOnly(ShaderResourceView srvSource)
        {
            // Waits up to 1000 ms for key 0 (a texture without keyed mutex is drawn at once). On
            // failure the error is logged and drawing still goes ahead.
            Result result = lockTexDistortAndRescale?.Acquire(0, 1000) ?? Result.Ok;
            if (result != Result.Ok)
            {
                SharedLogger.Error("Managed code can't access distort tex: " + result.Code);
                SharedUtils.Diagnostic.Exceptionless.DiagnosticHelper.HandleException(
                    new Exception("Can't managed-lock on distort texture."));
            }

            ApplyRescale(srvSource);

            // Releasing with key 1 after acquiring key 0 hands the texture to whoever next
            // acquires key 1, so the frame is passed on only after it is drawn.
            lockTexDistortAndRescale?.Release(1);
            Device.ImmediateContext.OutputMerger.SetRenderTargets(null as RenderTargetView);
            // TimeWarpFrameData is null unless the source is a WarpableShaderResourceView.
            var timeWarpFrameData = (srvSource as WarpableShaderResourceView)?.TimeWarpFrameData;
            // SharedHandle is read through the DXGI resource interface. That interface is disposed
            // after the read, while the texture itself stays alive in this object.
            using (var resource = texDistortAndRescale.QueryInterface<SharpDX.DXGI.Resource>())
                return (resource.SharedHandle, timeWarpFrameData);
        }
        



        public virtual void Dispose()
        {
            texDistortAndRescale.Dispose();
            SRVDistortAndRescale.Dispose();
            rtvDistortAndRescale.Dispose();
            lockTexDistortAndRescale?.Dispose();
            Shader.Dispose();
        }

        /// <summary>
        /// Cropped views return early, because CroppedRedraw clears and draws the target itself,
        /// using its own effect and vertex buffer.
        /// </summary>
        protected void ApplyRescale(ShaderResourceView srv)
        {
            if (srv is CroppedShaderResourceView croppedSRV)
            {
                croppedRedraw.Redraw(croppedSRV, rtvDistortAndRescale);
                return;
            }

            // The render target stays bound when this method returns; TransformScalingOnly and
            // PixelFormatTransformer unbind it themselves.
            DeviceContext context = Device.ImmediateContext;

            context.ClearRenderTargetView(rtvDistortAndRescale, Black);
            context.InputAssembler.PrimitiveTopology = SharpDX.Direct3D.PrimitiveTopology.TriangleList;
            Shader.SourceTexture.SetResource(srv);
            Shader.InvertY.Set(false);
            // Gamma is read from the current settings on every call, so a change applies from the
            // next frame.
            Shader.Gamma.Set(VridgeSettings.Current.Gamma);
            context.OutputMerger.SetRenderTargets(rtvDistortAndRescale);
            Shader.TechDistortAndRescale.GetPassByIndex(0).Apply(context);
            context.Rasterizer.SetViewport(VpFull);
            context.Draw(3, 0);
            
        }
        
    }
    
}

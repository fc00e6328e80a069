/*
 * Converts a captured frame into NV12 bytes on the GPU. The base class first rescales the source
 * into an RGBA render target with two mip levels. Two effect passes then render the luma plane at
 * full size and the interleaved chroma plane at half width and height. The planes are copied into
 * CPU-readable staging textures and mapped, and each public method copies their rows into one
 * contiguous frame before unmapping. The staging textures stay mapped between TransformToNV12 and
 * that unmap, so calls must not overlap; the static BufferManager is shared by every instance.
 */
using MediaFoundation;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceModel.Channels;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.Packets.Stream;
using NORRARO.Vridge.Transmission.Utils;
using Buffer = SharpDX.Direct3D11.Buffer;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using ObjectDisposedException = System.ObjectDisposedException;

namespace NORRARO.Vridge.Transmission.D3D11.Transform
{
    class PixelFormatTransformer : ScalingTransformer
    {
        #region DLLimports

        /// <summary>
        /// Native block copy that moves rows from the mapped textures into a Media Foundation
        /// buffer's locked memory.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CopyMemory")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

        #endregion
        
        /// <summary>
        /// Pool of frame-sized byte arrays handed out by TransformToNV12AsByteArr. It is static, so
        /// each new instance replaces it and any Dispose clears it for all.
        /// </summary>
        public static BufferManager BufferManager;
        
        // NV12
        private readonly Texture2D texPlaneY;
        private readonly Texture2D texPlaneUV;
        
        /// <summary>
        /// Staging copies of the two planes, the only resources here that the CPU may map for
        /// reading.
        /// </summary>
        private readonly Texture2D texPlaneYStaging;
        private readonly Texture2D texPlaneUVStaging;

        private readonly RenderTargetView rtvPlaneY;
        private readonly RenderTargetView rtvPlaneUV;

        /// <summary>
        /// Half-size viewport matching the UV plane, which has one R8G8 texel per 2 × 2 block of
        /// pixels.
        /// </summary>
        private readonly RawViewportF vpHalf;

        private readonly int bufSizeY;
        private readonly int bufSizeUV;
        private readonly int bufSizeTotal;
        /// <summary>Bytes in a row of either plane: the Y plane's width, or half as many UV pairs.</summary>
        private readonly int rowBytes;

        public PixelFormatTransformer(VridgeSettings settings) : base(new Texture2DDescription
        {
            // RT texture
            Format = Format.R8G8B8A8_UNorm,
            ArraySize = 1,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            CpuAccessFlags = CpuAccessFlags.None,
            Height = settings.ResolutionAligned.Height,
            Width = settings.ResolutionAligned.Width,
            MipLevels = 2,
            OptionFlags = ResourceOptionFlags.GenerateMipMaps,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default
        }, settings)
        {
            const Format planeFormatY = Format.R8_UNorm;
            const Format planeFormatUV = Format.R8G8_UNorm;

            // NV12 plane Y description
            Texture2DDescription texPlaneYDesc = new Texture2DDescription
            {
                Format = planeFormatY,
                ArraySize = 1,
                BindFlags = BindFlags.RenderTarget,
                CpuAccessFlags = CpuAccessFlags.None,
                Height = settings.ResolutionAligned.Height,
                Width = settings.ResolutionAligned.Width,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            };

            // NV12 plane UV description
            Texture2DDescription texPlaneUVDesc = new Texture2DDescription
            {
                Format = planeFormatUV,
                ArraySize = 1,
                BindFlags = BindFlags.RenderTarget,
                CpuAccessFlags = CpuAccessFlags.None,
                Height = settings.ResolutionAligned.Height / 2,
                Width = settings.ResolutionAligned.Width / 2,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            };

            Texture2DDescription texPlaneYStagingDesc = new Texture2DDescription
            {
                Format = planeFormatY,
                ArraySize = 1,
                BindFlags = BindFlags.None,
                CpuAccessFlags = CpuAccessFlags.Read,
                Height = settings.ResolutionAligned.Height,
                Width = settings.ResolutionAligned.Width,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging
            };
            Texture2DDescription texPlaneUVStagingDesc = new Texture2DDescription
            {
                Format = planeFormatUV,
                ArraySize = 1,
                BindFlags = BindFlags.None,
                CpuAccessFlags = CpuAccessFlags.Read,
                Height = settings.ResolutionAligned.Height / 2,
                Width = settings.ResolutionAligned.Width / 2,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging
            };
            
            // Create all resources
            texPlaneY = new Texture2D(Device, texPlaneYDesc);
            texPlaneUV = new Texture2D(Device, texPlaneUVDesc);

            texPlaneYStaging = new Texture2D(Device, texPlaneYStagingDesc);
            texPlaneUVStaging = new Texture2D(Device, texPlaneUVStagingDesc);

            rtvPlaneY = new RenderTargetView(Device, texPlaneY);
            rtvPlaneUV = new RenderTargetView(Device, texPlaneUV);
            
            vpHalf = new RawViewportF
            {
                Width = (float) settings.ResolutionAligned.Width / 2,
                Height = (float) settings.ResolutionAligned.Height / 2,
                X = 0f,
                Y = 0f,
                MinDepth = 0f,
                MaxDepth = 1f
            };

            int frameArea = settings.ResolutionAligned.Width * settings.ResolutionAligned.Height;

            bufSizeY = frameArea;
            // Each UV row holds width/2 pairs of two bytes, over height/2 rows. For 1920 × 1080, Y
            // is 2073600 bytes and UV is 1036800, so the planes span 1080 and 540 rows of 1920
            // bytes.
            bufSizeUV = frameArea * 2 / 4; 
            bufSizeTotal = bufSizeY + bufSizeUV; // 4k == 12441600
            rowBytes = settings.ResolutionAligned.Width;
            
            // Buffer manager manages total size crop. NV12 stream
            BufferManager = BufferManager.CreateBufferManager(bufSizeTotal * 20L, bufSizeTotal);

            Diagnostic.Logger.Info("Transform resources ready.");
        }

        /// <summary>
        /// Count of transformed frames and their total conversion time; Stopwatch Start and Stop
        /// accumulate across calls.
        /// </summary>
        private int preprocessCounter = 0;
        private readonly Stopwatch preprocessClock = new Stopwatch();

        public (IMFMediaBuffer buffer, TimeWarpFrameData timeWarpFrameData) TransformToNV12AsIMFMediaBuffer(ShaderResourceView srvSource)
        {
            preprocessClock.Start();
            
            var context = Device.ImmediateContext;

            var box = TransformToNV12(srvSource);
            
            // When Media Foundation returns no buffer, the copy is skipped, but the planes are
            // still unmapped and a null buffer is returned.
            MFExtern.MFCreateMemoryBuffer(bufSizeTotal, out IMFMediaBuffer pBuffer);
            if (pBuffer != null)
            {
                IntPtr bufferPtr = pBuffer.LockPointerOnly();
                
                // Rows are copied one by one, as the mapped row pitch may exceed the plane width.
                for (int row = 0; row < bufSizeY / rowBytes; row++)
                    CopyMemory(bufferPtr + row * rowBytes, box.Item1.DataPointer + row * box.Item1.RowPitch, (uint) rowBytes);
                for (int row = 0; row < bufSizeUV / rowBytes; row++)
                    CopyMemory(bufferPtr + bufSizeY + row * rowBytes, box.Item2.DataPointer + row * box.Item2.RowPitch, (uint) rowBytes);
                    
                pBuffer.Unlock();
                // Marks all bufSizeTotal bytes as valid data: the Y plane first, followed by the
                // UV plane.
                pBuffer.SetCurrentLength(bufSizeTotal);
            }
            
            // These calls release the read mappings opened by TransformToNV12, which the next
            // frame's copy into the staging textures needs.
            context.UnmapSubresource(texPlaneYStaging, 0);
            context.UnmapSubresource(texPlaneUVStaging, 0);

            preprocessClock.Stop();
            preprocessCounter += 1;
            
            Diagnostic.Counters.FramesTransformedPerSec.Hit();

            // Time-warp data is only available when the source is a WarpableShaderResourceView;
            // otherwise null is returned with the frame.
            TimeWarpFrameData td = (srvSource as IO.Capture.Sources.Vr.WarpableShaderResourceView)?.TimeWarpFrameData;
           
            return (pBuffer, td);
        }
        public (byte[] bitmap, TimeWarpFrameData timeWarpFrameData) TransformToNV12AsByteArr(ShaderResourceView srvSource)
        {
            var context = Device.ImmediateContext;

            preprocessClock.Start();

            (DataBox yPlane, DataBox uvPlane) = TransformToNV12(srvSource);

            // instead of allocating a new buffer, obtain the buffer pool
            byte[] buffer = BufferManager.TakeBuffer(bufSizeTotal);
            // TakeBuffer may return an array longer than requested. Only its first bufSizeTotal
            // bytes hold the frame, in the same Y-then-UV layout as the media buffer.
            for (int row = 0; row < bufSizeY / rowBytes; row++)
                Marshal.Copy(yPlane.DataPointer + row * yPlane.RowPitch, buffer, row * rowBytes, rowBytes);
            for (int row = 0; row < bufSizeUV / rowBytes; row++)
                Marshal.Copy(uvPlane.DataPointer + row * uvPlane.RowPitch, buffer, bufSizeY + row * rowBytes, rowBytes);
            
            context.UnmapSubresource(texPlaneYStaging, 0);
            context.UnmapSubresource(texPlaneUVStaging, 0);

            preprocessClock.Stop();
            preprocessCounter += 1;
            
            Diagnostic.Counters.FramesTransformedPerSec.Hit();

            TimeWarpFrameData td = (srvSource as IO.Capture.Sources.Vr.WarpableShaderResourceView)?.TimeWarpFrameData;
            return (buffer, td);
        }

        /// <summary>
        /// Runs the GPU passes and returns both staging planes still mapped for reading. Each
        /// caller must unmap texPlaneYStaging and texPlaneUVStaging once it has copied them.
        /// </summary>
        private (DataBox, DataBox) TransformToNV12(ShaderResourceView srvSource)
        {
            var context = Device.ImmediateContext;
            
            context.ClearRenderTargetView(rtvPlaneY, Black);
            context.ClearRenderTargetView(rtvPlaneUV, Black);
            
            // ApplyRescale leaves the rescaled frame in the base class's render target, which the
            // two plane passes then read.
            ApplyRescale(srvSource);

            context.Rasterizer.SetViewport(VpFull);
            // GenerateMips fills the second, half-size level of that texture, the only other level
            // its description allows.
            context.GenerateMips(SRVDistortAndRescale);

            // The texture must be unbound as a render target before it is bound as a shader input,
            // since Direct3D 11 will not hold one resource in both roles.
            context.OutputMerger.SetRenderTargets(null as RenderTargetView);
            
            Shader.SourceTexture.SetResource(SRVDistortAndRescale);
            context.OutputMerger.SetRenderTargets(rtvPlaneY);
            Shader.TechCalculateY.GetPassByIndex(0).Apply(context);
            context.Draw(3, 0);

            // VpFull, set before GenerateMips, still covers the Y pass; the UV plane needs the
            // half-size viewport.
            context.Rasterizer.SetViewport(vpHalf);
            context.OutputMerger.SetRenderTargets(rtvPlaneUV);
            Shader.TechCalculateUV.GetPassByIndex(0).Apply(context);
            context.Draw(3, 0);

            // Setting the source to null only reaches the context when a pass is applied. Both
            // passes are therefore reapplied to unbind the texture before it is next used as a
            // render target.
            Shader.SourceTexture.SetResource(null as ShaderResourceView);
            Shader.TechCalculateY.GetPassByIndex(0).Apply(context);
            Shader.TechCalculateUV.GetPassByIndex(0).Apply(context);

            context.CopyResource(texPlaneY, texPlaneYStaging);
            context.CopyResource(texPlaneUV, texPlaneUVStaging);
            
            // Mapping with Read waits until the GPU copies have finished, so the returned boxes
            // hold this frame's planes with their own row pitch.
            DataBox yPlane = context.MapSubresource(texPlaneYStaging, 0, MapMode.Read, MapFlags.None);
            DataBox uvPlane = context.MapSubresource(texPlaneUVStaging, 0, MapMode.Read, MapFlags.None);

            return (yPlane, uvPlane);
        }
        public override void Dispose()
        {
            texPlaneY.Dispose();
            texPlaneUV.Dispose();
            texPlaneYStaging.Dispose();
            texPlaneUVStaging.Dispose();
            rtvPlaneUV.Dispose();
            rtvPlaneY.Dispose();
            // Clears the static pool, which every instance shares.
            BufferManager.Clear();
            base.Dispose();
        }
    }
}

/*
 * Serves frames to a window renderer through shared textures that the renderer names by handle.
 * RequestNewFrame opens and caches the texture and a render target view for a new handle, records
 * it as the next destination, and blocks until OnFrameReady has drawn a frame into it under its
 * keyed mutex and set the event. After the router changes capture source, the next request returns
 * the texture specs instead of waiting, so the renderer can recreate its textures. Dispose unhooks
 * the router event and frees cached views and textures.
 */
using System;
using System.Collections.Generic;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;
using NORRARO.Vridge.Transmission.D3D11;
using NORRARO.Vridge.Transmission.D3D11.Utils;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.Transmission.IO.Capture.Sources;
using NORRARO.Vridge.Transmission.IO.Capture.Sources.Desktop;

namespace NORRARO.Vridge.Transmission.IO.VideoOutput.Window;

internal class WindowOutput : IWindowOutput
{
    private Texture2D nextDestination;
    private IntPtr nextDestinationPtr;

    /// <summary>
    /// Keyed by shared handle; entries stay until Dispose, so each handle is opened only once.
    /// </summary>
    private readonly Dictionary<IntPtr, Texture2D> cachedDestination;
    private readonly Dictionary<IntPtr, RenderTargetView> cachedRTVs;
    private readonly CroppedRedraw redraw;
    /// <summary>
    /// Set when the capture source changes and cleared by the next RequestNewFrame, which then
    /// returns specs instead of a frame.
    /// </summary>
    private bool newTextureSpecsAvailable;
    /// <summary>
    /// Auto-reset: one Set releases one waiting request and clears itself.
    /// </summary>
    private readonly System.Threading.AutoResetEvent waitHandleFrame = new System.Threading.AutoResetEvent(false);

    public WindowOutput()
    {
        cachedDestination = new Dictionary<IntPtr, Texture2D>();
        cachedRTVs = new Dictionary<IntPtr, RenderTargetView>();
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) redraw = new CroppedRedraw(); // no D3D11 off Windows: frames never come there
        Router.Instance.CaptureSourceChanged += OnCaptureSourceChanged;
    }

    public void OnFrameReady(ShaderResourceView frameSRV)
    {
        // Frames that arrive before any destination is requested, or for a handle not cached, are
        // dropped and nothing is signalled.
        if (nextDestinationPtr == IntPtr.Zero || !cachedDestination.ContainsKey(nextDestinationPtr))
        {
            return;
        }

        nextDestination = cachedDestination[nextDestinationPtr];
        using (var mutex = nextDestination.QueryInterface<KeyedMutex>())
        {
            // Key 0 with no time limit: this waits as long as the renderer holds the texture.
            mutex.Acquire(0, int.MaxValue);
            var sourceTex = frameSRV.ResourceAs<Texture2D>();
            // Cropped views are redrawn through the destination's render target view; other views
            // are copied whole, which needs the source and destination to match in size and
            // format.
            if (frameSRV is CroppedShaderResourceView)
            {
                redraw.Redraw(frameSRV as CroppedShaderResourceView, cachedRTVs[nextDestinationPtr]);
            }
            else
            {
                GPUContext.Instance.Device.ImmediateContext.CopyResource(sourceTex, nextDestination);
            }
            // Releases the texture reference taken from the view, not the view itself.
            sourceTex.Dispose();

            mutex.Release(0);
        }


        waitHandleFrame.Set();
    }

    public WindowOutputResponse RequestNewFrame(IntPtr aNextDestinationPtr)
    {
        if (newTextureSpecsAvailable)
        {
            newTextureSpecsAvailable = false;
            Logger.Info("Window renderer needs new texture specs. Sending.");
            return TextureSpecs;
        }


        nextDestinationPtr = aNextDestinationPtr;
        if (!cachedDestination.ContainsKey(aNextDestinationPtr))
        {
            var tex = GPUContext.Instance.Device.OpenSharedResource<Texture2D>(aNextDestinationPtr);
            cachedDestination.Add(aNextDestinationPtr, tex);
            cachedRTVs.Add(aNextDestinationPtr, new RenderTargetView(GPUContext.Instance.Device, tex));
            Logger.Info("Opening Vridge View destination: " + aNextDestinationPtr);
            redraw.UpdateSize(TextureSpecs.Width, TextureSpecs.Height);
        }

        // Clearing first stops a Set left over from an earlier frame from releasing this request
        // at once, so it returns only after a frame delivered from here on.
        waitHandleFrame.Reset();
        waitHandleFrame.WaitOne();

        return new WindowOutputResponse(true);
    }

    public WindowOutputResponse TextureSpecs
    {
        get
        {
            // Before any capture source exists, the renderer gets a not-available code instead of
            // sizes.
            if (Router.Instance.CaptureSource == null)
                return new WindowOutputResponse(WindowOutputResponseCode.TextureSpecsNotAvailableYet);

            var width = (uint)Router.Instance.CaptureSource.Width;
            var height = (uint)Router.Instance.CaptureSource.Height;
            var format = (Format)Router.Instance.CaptureSource.TexFormat;

            Logger.Info($"Sending texture specs: {width}x{height} @ {format}");
            return new WindowOutputResponse(width, height, (uint)format);
        }
    }

    public void Dispose()
    {
        Router.Instance.CaptureSourceChanged -= OnCaptureSourceChanged;
        foreach (var rtv in cachedRTVs.Values) rtv.Dispose();
        foreach (var tex in cachedDestination.Values) tex.Dispose();
    }

    public void OnCaptureSourceChanged(object sender, CaptureSource e)
    {
        newTextureSpecsAvailable = true;
    }
}

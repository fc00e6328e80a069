/*
 * Opens two GPU textures shared by another process, using the handles in FrameInfo, and hands them
 * out in turn as capture frames. AcquireNextFrame picks a texture by currentTexture and waits on
 * its keyed mutex when both textures have one. It then attaches time-warp data read from a
 * memory-mapped file and returns the texture's view. ReleaseLastFrame uses the currentGPUMutex and
 * wasFrameAcquired left by the latest AcquireNextFrame, and moves to the other texture only after
 * a successful acquire. If acquisitions keep failing for more than 3000 ms, the source stops
 * working and reports a crash to the router.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.D3D11;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.Transmission.IO.Capture.Sources;
using NORRARO.Vridge.Transmission.IO.Capture.Sources.Vr;
using NORRARO.Vridge.Transmission.Packets.old_Payloads;
using NORRARO.Vridge.Transmission.Packets.Stream;
using NORRARO.Vridge.Transmission.Utils;

namespace NORRARO.Vridge.Transmission.IO.CaptureInput.Sources;

internal class VRSource : CaptureSource
{
    private readonly KeyedMutex gpuMutex0;
    private readonly KeyedMutex gpuMutex1;
    private readonly WarpableShaderResourceView srvSource0;
    private readonly WarpableShaderResourceView srvSource1;
    /// <summary>
    /// Index (0 or 1) of the texture to read next; it moves only after a successful acquire.
    /// </summary>
    private int currentTexture;

    private KeyedMutex currentGPUMutex;
    private Texture2D tex0;
    private Texture2D tex1;
    private bool wasFrameAcquired;
    private MMFReader mmfReader;
    /// <summary>
    /// Code of the most recent failed acquire, or 0 after a success; it is logged when the timeout
    /// hits.
    /// </summary>
    private int lastMutexError;
    /// <summary>
    /// Measures how long acquisitions have been failing in a row; a success resets it.
    /// </summary>
    private readonly Stopwatch timeouter = new Stopwatch();

    public VRSource(FrameInfo frameInfo)
    {
        var device = GPUContext.Instance.Device;

        try
        {
            // TexHandle1 becomes tex0 and TexHandle2 becomes tex1; the code treats the two the
            // same from here on.
            tex0 = device.OpenSharedResource<Texture2D>(new IntPtr(frameInfo.TexHandle1));
            tex1 = device.OpenSharedResource<Texture2D>(new IntPtr(frameInfo.TexHandle2));
        }
        catch (SharpDXException e)
        {
            Logger.Error("Texture access error: " + e);
            if (MessageBox.Show(
                    "Game surface couldn't be accessed. Click yes to open troubleshooting with potential fix.\n\nhttps://support.vendor.example/hc/en-us/articles/black-screen-headset-not-detected",
                    "Video card error", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                Process.Start("cmd",
                    "/C start https://support.vendor.example/hc/en-us/articles/black-screen-headset-not-detected");
                System.Threading.Thread.Sleep(1000);
            }

            // The process ends here whatever the dialog answer, so the rest of the constructor
            // never runs without textures.
            Environment.Exit(-56549);
        }

        mmfReader = new MMFReader(frameInfo.MutexName);
        srvSource0 = new WarpableShaderResourceView(device, tex0);
        srvSource1 = new WarpableShaderResourceView(device, tex1);

        // Keyed mutexes are used only if both textures allow them; otherwise both stay null and
        // frames are read without GPU synchronization.
        if (tex0.Description.OptionFlags.HasFlag(ResourceOptionFlags.SharedKeyedmutex) &&
            tex1.Description.OptionFlags.HasFlag(ResourceOptionFlags.SharedKeyedmutex))
        {
            gpuMutex0 = tex0.QueryInterface<KeyedMutex>();
            gpuMutex1 = tex1.QueryInterface<KeyedMutex>();
        }

        // Dispose also runs on program exit; any exception there is swallowed so shutdown goes on.
        Program.Exiting += () =>
        {
            try
            {
                SharedLogger.Debug("Disposing GPU resources.");
                Dispose();
            }
            catch (Exception)
            {
            }
        };

        StartCapture();
    }

    public override int Width => tex0.Description.Width;


    public override int Height => tex0.Description.Height;

    public override int TexFormat => (int)tex0.Description.Format;

    public override ShaderResourceView AcquireNextFrame()
    {
        currentGPUMutex = currentTexture == 0 ? gpuMutex0 : gpuMutex1;
        // Without keyed mutexes every frame counts as acquired.
        wasFrameAcquired = true;
        if (currentGPUMutex != null)
        {
            // The timeout is one frame interval plus 100 ms, with the fraction cut off: at 60 FPS,
            // 1000/60 = 16.67 becomes 16, so the wait is 116 ms. Acquire and release both use key
            // 0.
            var acquireResult = currentGPUMutex
                .Acquire(0, (int)(1000f * (1f / VridgeSettings.Current.FPS)) + 100);
            wasFrameAcquired = acquireResult == Result.Ok;
            if (!wasFrameAcquired)
            {
                lastMutexError = acquireResult.Code;
                // A failed acquire leaves currentTexture unchanged, so the next call retries the
                // same texture.
                return null;
            }

            lastMutexError = 0;
        }

        var colorSource = currentTexture == 0 ? srvSource0 : srvSource1;
        // The offset is 0 for texture 0 and 64 for texture 1, so each texture has its own slot in
        // the shared memory.
        var frameData = mmfReader.GetArray(currentTexture * 64);
        colorSource.TimeWarpFrameData = new TimeWarpFrameData(frameData);

        Counters.VrFramesCaptured.Hit();
        return colorSource;
    }


    protected override void ReleaseLastFrame()
    {
        if (wasFrameAcquired)
        {
            currentGPUMutex?.Release(0);
            // Alternates 0 → 1 → 0.
            currentTexture = ++currentTexture % 2;
            // Reset stops the stopwatch and sets it to zero, so the timeout counts only failures
            // in a row.
            timeouter.Reset();
        }
        else if (!timeouter.IsRunning)
        {
            timeouter.Start();
        }

        // Checked on every release; after a success the elapsed time is 0, so only an unbroken run
        // of failures longer than 3000 ms gets through.
        if (timeouter.ElapsedMilliseconds > 3000)
        {
            IsWorking = false;
            Logger.Info("Exceeded timeout threshold in VR source. Crashing.");
            if (lastMutexError != 0) Logger.Error($"Most recent frame acquisition error: {lastMutexError}");
            Router.Instance.NotifyCaptureSourceHasCrashed(this);
        }
    }

    public override void Dispose()
    {
        Logger.Info("Closing VR source.");
        // Views are disposed before the textures they were made from; the mutexes, queried from
        // those textures, go last.
        base.Dispose();
        srvSource0.Dispose();
        srvSource1.Dispose();
        tex0.Dispose();
        tex1.Dispose();
        gpuMutex0?.Dispose();
        gpuMutex1?.Dispose();
    }
}

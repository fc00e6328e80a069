using System;
using System.Threading;
using SharpDX.Direct3D11;

namespace NORRARO.Vridge.Transmission.IO.Capture.Sources;

/// <summary>
/// A source of frames on the GPU. StartCapture runs the capture loop on its own thread: each
/// frame is acquired, handed to FrameCaptured (null when none came in time) and released, for as
/// long as the source is working.
/// </summary>
internal abstract class CaptureSource : IDisposable
{
    private Thread captureThread;
    private volatile bool isWorking;

    public event EventHandler<ShaderResourceView> FrameCaptured;

    public abstract int Width { get; }

    public abstract int Height { get; }

    /// <summary>DXGI format of the frames.</summary>
    public abstract int TexFormat { get; }

    public abstract ShaderResourceView AcquireNextFrame();

    protected abstract void ReleaseLastFrame();

    protected bool IsWorking
    {
        get => isWorking;
        set => isWorking = value;
    }

    protected void StartCapture()
    {
        IsWorking = true;
        captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "VRidge-Capture" };
        captureThread.Start();
    }

    private void CaptureLoop()
    {
        while (IsWorking)
        {
            var frame = AcquireNextFrame();
            FrameCaptured?.Invoke(this, frame);
            ReleaseLastFrame();
        }
    }

    /// <summary>
    /// Stops the loop and waits for its last frame, so that the source's textures can be freed
    /// after. A source that reports its own crash is disposed from its loop, which does not wait
    /// for itself.
    /// </summary>
    public virtual void Dispose()
    {
        IsWorking = false;
        if (captureThread != null && captureThread != Thread.CurrentThread)
            captureThread.Join();
        FrameCaptured = null;
    }
}

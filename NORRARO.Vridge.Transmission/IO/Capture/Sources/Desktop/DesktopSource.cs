using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.Transmission.D3D11;
using NORRARO.Vridge.Transmission.D3D11.Renderables;
using NORRARO.Vridge.Transmission.Diagnostic;
using Device = SharpDX.Direct3D11.Device;

namespace NORRARO.Vridge.Transmission.IO.Capture.Sources.Desktop;

/// <summary>
/// GameWarp's source: one output of the GPU in use, taken through DXGI desktop duplication, with
/// the mouse pointer drawn over it. Each frame is shown to both eyes as a flat screen, placed by
/// the Gamewarp scale and aspect-ratio settings.
/// </summary>
internal class DesktopSource : CaptureSource
{
    private readonly Device device;
    private readonly OutputDuplication duplication;
    private readonly Texture2D frameTexture;
    private readonly CroppedShaderResourceView frameView;
    private readonly RenderTargetView frameTarget;
    private bool wasFrameAcquired;

    private TexturedQuad pointer;
    private int pointerWidth, pointerHeight;
    private OutputDuplicatePointerPosition pointerPosition;

    /// <summary>
    /// Throws SharpDXException when the GPU in use has no such output, e.g. when the desktop is on
    /// another adapter; the router then tries the next one.
    /// </summary>
    public DesktopSource(int outputIndex)
    {
        device = GPUContext.Instance.Device;
        using (var dxgiDevice = device.QueryInterface<SharpDX.DXGI.Device>())
        using (var adapter = dxgiDevice.Adapter)
        using (var output = adapter.GetOutput(outputIndex))
        using (var output1 = output.QueryInterface<Output1>())
        {
            duplication = output1.DuplicateOutput(device);
        }

        var mode = duplication.Description.ModeDescription;
        frameTexture = new Texture2D(device, new Texture2DDescription
        {
            Width = mode.Width,
            Height = mode.Height,
            Format = Format.B8G8R8A8_UNorm,
            ArraySize = 1,
            MipLevels = 1,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            CpuAccessFlags = CpuAccessFlags.None,
            OptionFlags = ResourceOptionFlags.None,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default
        });
        frameView = new CroppedShaderResourceView(device, frameTexture);
        frameTarget = new RenderTargetView(device, frameTexture);

        StartCapture();
    }

    public override int Width => frameTexture.Description.Width;

    public override int Height => frameTexture.Description.Height;

    public override int TexFormat => (int)frameTexture.Description.Format;

    /// <summary>
    /// Null when the desktop did not change within a frame's time. A lost duplication (mode change,
    /// secure desktop) stops the source and reports it to the router.
    /// </summary>
    public override ShaderResourceView AcquireNextFrame()
    {
        var result = duplication.TryAcquireNextFrame(1000 / VridgeSettings.Current.FPS, out var info, out var resource);
        wasFrameAcquired = result.Success;
        if (!wasFrameAcquired)
        {
            if (result.Code != SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code)
            {
                IsWorking = false;
                Logger.Info("Desktop duplication lost: " + result);
                Router.Instance.NotifyCaptureSourceHasCrashed(this);
            }
            return null;
        }

        using (resource)
        using (var desktop = resource.QueryInterface<Texture2D>())
        {
            device.ImmediateContext.CopyResource(desktop, frameTexture);
        }
        DrawPointer(info);

        PlaceScreen(VridgeSettings.Current.GamewarpSettings.WarpScale, VridgeSettings.Current.GamewarpSettings.WarpAspectRatio,
            VridgeSettings.Current.ResolutionAligned.Width / 2f / VridgeSettings.Current.ResolutionAligned.Height);
        Counters.GamewarpFramesCaptured.Hit();
        return frameView;
    }

    /// <summary>
    /// The duplicated image holds no mouse pointer. Its shape comes with the frames that change
    /// it (monochrome AND/XOR masks, or colour), its place with the frames that move it.
    /// </summary>
    private void DrawPointer(OutputDuplicateFrameInformation info)
    {
        if (info.PointerShapeBufferSize > 0)
        {
            var shapeBuffer = new byte[info.PointerShapeBufferSize];
            var pin = GCHandle.Alloc(shapeBuffer, GCHandleType.Pinned);
            duplication.GetFramePointerShape(shapeBuffer.Length, pin.AddrOfPinnedObject(), out var shapeSize, out var shape);
            pin.Free();

            pointer?.Dispose();
            pointer = shape.Type == (int)OutputDuplicatePointerShapeType.Monochrome
                ? new MonoMaskedPointer(device, shapeBuffer, shape.Width, shape.Height, shapeSize)
                : new ColorPointer(device, shapeBuffer, shape.Width, shape.Height, shapeSize);
            pointerWidth = shape.Width;
            pointerHeight = shape.Height;
        }

        if (info.LastMouseUpdateTime != 0)
            pointerPosition = info.PointerPosition;

        if (pointer == null || !pointerPosition.Visible) return;
        pointer.Move(new Rectangle(pointerPosition.Position.X, pointerPosition.Position.Y, pointerWidth, pointerHeight));
        pointer.Draw(device.ImmediateContext, frameTarget);
    }

    protected override void ReleaseLastFrame()
    {
        if (wasFrameAcquired)
            duplication.ReleaseFrame();
    }

    /// <summary>
    /// The screen's half size in each eye is the warp scale. Stretch fills it with the whole
    /// desktop, PreserveFit narrows it to the desktop's aspect, PreserveFill crops the desktop to
    /// the eye's aspect.
    /// </summary>
    private void PlaceScreen(float scale, AspectRatio aspectRatio, float eyeAspect)
    {
        float desktopAspect = (float)Width / Height;
        float quadX = scale, quadY = scale;
        var texBounds = new Vector4(0, 0, 1, 1);

        if (aspectRatio == AspectRatio.PreserveFit)
        {
            if (desktopAspect > eyeAspect) quadY *= eyeAspect / desktopAspect;
            else quadX *= desktopAspect / eyeAspect;
        }
        else if (aspectRatio == AspectRatio.PreserveFill)
        {
            if (desktopAspect > eyeAspect)
            {
                float width = eyeAspect / desktopAspect;
                texBounds = new Vector4((1 - width) / 2, 0, width, 1);
            }
            else
            {
                float height = desktopAspect / eyeAspect;
                texBounds = new Vector4(0, (1 - height) / 2, 1, height);
            }
        }

        var quad = new ViewportBounds
        {
            TopLeft = new Vector2(-quadX, quadY),
            TopRight = new Vector2(quadX, quadY),
            BotLeft = new Vector2(-quadX, -quadY),
            BotRight = new Vector2(quadX, -quadY)
        };
        for (int eye = 0; eye < 2; eye++)
        {
            frameView.TexBounds[eye] = texBounds;
            frameView.QuadBounds[eye] = quad;
        }
    }

    public override void Dispose()
    {
        Logger.Info("Closing desktop source.");
        base.Dispose();
        pointer?.Dispose();
        frameView.Dispose();
        frameTarget.Dispose();
        frameTexture.Dispose();
        duplication.Dispose();
    }
}

using SharpDX.Direct3D11;
using NORRARO.Vridge.Transmission.Packets.Stream;

namespace NORRARO.Vridge.Transmission.IO.Capture.Sources.Vr;

/// <summary>
/// A view of one of the driver's frame textures with the pose that frame was rendered at, which
/// the encoders send along with the frame for time warp.
/// </summary>
internal class WarpableShaderResourceView : ShaderResourceView
{
    public WarpableShaderResourceView(Device device, Texture2D texture) : base(device, texture)
    {
    }

    public TimeWarpFrameData TimeWarpFrameData { get; set; }
}

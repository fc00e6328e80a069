using SharpDX;
using SharpDX.Direct3D11;
using NORRARO.Vridge.SharedUtils.Settings.Partials;

namespace NORRARO.Vridge.Transmission.IO.Capture.Sources.Desktop;

/// <summary>
/// A view of a frame that is drawn per eye from a part of it: for each eye (0 left, 1 right) the
/// source rectangle in texture space and the quad it is drawn onto in the eye's viewport.
/// </summary>
internal class CroppedShaderResourceView : ShaderResourceView
{
    public CroppedShaderResourceView(Device device, Texture2D texture) : base(device, texture)
    {
    }

    /// <summary>Per eye: x, y of the rectangle's top-left corner, then its width and height (0..1).</summary>
    public Vector4[] TexBounds { get; } = new Vector4[2];

    /// <summary>Per eye: the quad's corners in the eye's viewport (-1..1).</summary>
    public ViewportBounds[] QuadBounds { get; } = new ViewportBounds[2];
}

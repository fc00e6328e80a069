/*
 * A 32-byte vertex of clip-space position and texture coordinate, with a layout describing it to
 * the input assembler.
 */
using SharpDX;
using SharpDX.Direct3D11;

namespace NORRARO.Vridge.Transmission.D3D11
{
	public struct VertexPosTex
	{
		/// <summary>
		/// Offsets are appended in field order (0, 16, 24); the COLOR element maps the Pad field.
		/// </summary>
		public static InputElement[] Layout = new[]
		{
			new InputElement("SV_POSITION", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 0),
			new InputElement("TEXCOORD", 0, SharpDX.DXGI.Format.R32G32_Float, 0),
			new InputElement("COLOR", 0, SharpDX.DXGI.Format.R32G32_Float, 0)
		};

		public Vector4 Pos;
		public Vector2 Tex;
		public Vector2 Pad;

		/// <summary>A vertex at a point of the viewport (-1..1) with its texture coordinate.</summary>
		public VertexPosTex(Vector2 pos, float u, float v)
		{
			Pos = new Vector4(pos.X, pos.Y, 0f, 1f);
			Tex = new Vector2(u, v);
			Pad = Vector2.Zero;
		}
	}
}

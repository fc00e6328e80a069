/*
 * Decodes images with WIC into 32-bit premultiplied RGBA bitmap sources and uploads pixel data
 * into immutable Direct3D 11 textures with one mip level, bound only as shader resources. Both
 * loaders share one WIC factory, created lazily and recreated once disposed. LoadBitmap output
 * feeds CreateTexture2DFromBitmap, whose 4-byte stride and R8G8B8A8 format match that pixel
 * layout.
 */
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.WIC;
using System.IO;

using Device = SharpDX.Direct3D11.Device;
using Matrix = SharpDX.Matrix;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;

namespace NORRARO.Vridge.Transmission.D3D11
{
    public class TextureLoader
    {
	    private static ImagingFactory2 factoryInstance;

	    private static ImagingFactory2 Factory
	    {
		    get
		    {
			    // Recreates the factory if it was disposed elsewhere, so a disposed instance isn't
			    // handed out.
			    if (factoryInstance == null || factoryInstance.IsDisposed)
			    {
				    factoryInstance = new ImagingFactory2();
			    }

			    return factoryInstance;
		    }
	    }

		/// <summary>
		/// The returned converter still reads from the decoder and stream, so the stream is left
		/// open for it. CacheOnDemand means pixels are decoded later, on use.
		/// </summary>
		public static BitmapSource LoadBitmap(byte[] bmpPixels)
		{
			var stream = new MemoryStream(bmpPixels);
			var bitmapDecoder = new BitmapDecoder(Factory, stream, DecodeOptions.CacheOnDemand);
			var formatConverter = new FormatConverter(Factory);

			formatConverter.Initialize(
				bitmapDecoder.GetFrame(0),
				PixelFormat.Format32bppPRGBA,
				BitmapDitherType.None,
				null,
				0.0,
				BitmapPaletteType.Custom
			);
			return formatConverter;
		}

        public static BitmapSource LoadBitmap(string filename)
        {
			// Same as the byte-array overload, but the decoder opens the file itself; both use
			// only the first frame.
			var bitmapDecoder = new BitmapDecoder(Factory, filename, DecodeOptions.CacheOnDemand);
			var formatConverter = new FormatConverter(Factory);

			formatConverter.Initialize(
				bitmapDecoder.GetFrame(0),
				PixelFormat.Format32bppPRGBA,
				BitmapDitherType.None,
				null,
				0.0,
				BitmapPaletteType.Custom
			);
			return formatConverter;
        }

		public static Texture2D CreateTexture2DFromByteArray(Device gpu, byte[] pixelData, Format pixelFormat, int bytesPerPixel, int height, int width)
		{
			// Rows are tightly packed: e.g. width 1920 at 4 bytes per pixel gives a 7680-byte row
			// pitch and, at height 1080, 8,294,400 bytes; pixelData must hold at least byteCount
			// bytes.
			var pixelByteCount = width * bytesPerPixel;
			var byteCount = pixelByteCount * height;

			using (var stream = new DataStream(byteCount, true, true))
			{
				stream.WriteRange(pixelData, 0, byteCount);

				var desc = new Texture2DDescription
				{
					Width = width,
					Height = height,
					ArraySize = 1,
					BindFlags = BindFlags.ShaderResource,
					Usage = ResourceUsage.Immutable,
					CpuAccessFlags = CpuAccessFlags.None,
					Format = pixelFormat,
					MipLevels = 1,
					OptionFlags = ResourceOptionFlags.None,
					SampleDescription = new SampleDescription(1, 0),
				};

				// Immutable textures need their data at creation; Direct3D copies it then, so the
				// stream can be disposed as soon as the texture is built.
				var box = new DataRectangle(stream.DataPointer, pixelByteCount);
				return new Texture2D(gpu, desc, box);
			}
		}

		public static Texture2D CreateTexture2DFromBitmap(Device device, BitmapSource bitmapSource)
        {
	        // 4 bytes per pixel matches the 32bpp format LoadBitmap converts to; other sources
	        // would need a different stride.
	        int stride = bitmapSource.Size.Width * 4;

	        using (var buffer = new DataStream(bitmapSource.Size.Height * stride, true, true))
	        {
		        bitmapSource.CopyPixels(stride, buffer);

		        var textureDesc = new Texture2DDescription
		        {
			        Width = bitmapSource.Size.Width,
			        Height = bitmapSource.Size.Height,
			        ArraySize = 1,
			        BindFlags = BindFlags.ShaderResource,
			        Usage = ResourceUsage.Immutable,
			        CpuAccessFlags = CpuAccessFlags.None,
			        Format = Format.R8G8B8A8_UNorm,
			        MipLevels = 1,
			        OptionFlags = ResourceOptionFlags.None,
			        SampleDescription = new SampleDescription(1, 0)
		        };

		        return new Texture2D(device, textureDesc, new[] {new DataRectangle(buffer.DataPointer, stride)});
	        }
        }
    }
}

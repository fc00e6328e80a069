/*
 * Builds a pointer image texture from raw 32-bit pixel bytes, uploads it as B8G8R8A8 and draws it
 * through the inherited quad.
 */
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace NORRARO.Vridge.Transmission.D3D11.Renderables
{
    class ColorPointer : TexturedQuad
    {
        public ColorPointer(SharpDX.Direct3D11.Device gpu, byte[] pixelDataArgb, int width, int height, int dataLength)
        {
            if (texture != null)
            {
                texture.Dispose();
                textureSRV.Dispose();
            }
            
            // Only the first dataLength bytes are uploaded. With 100 bytes and a dataLength of 64,
            // a 64-byte copy is made; otherwise the array is used unchanged.
            var trimmedData = pixelDataArgb;
            if (dataLength<pixelDataArgb.Length)
            {
                trimmedData = new byte[dataLength];
                System.Buffer.BlockCopy(pixelDataArgb,0,trimmedData,0,dataLength);
            }
            
            texture = TextureLoader.CreateTexture2DFromByteArray(gpu, trimmedData, Format.B8G8R8A8_UNorm, 4, height, width);
            textureSRV = new ShaderResourceView(gpu, texture);
        }
    }
}

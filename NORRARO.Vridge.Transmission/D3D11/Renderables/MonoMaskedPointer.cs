/*
 * Turns a monochrome pointer's packed AND and XOR bit masks, stored one above the other, into an
 * RGBA texture for the inherited quad. Each byte's bits are reversed, both masks are read bit by
 * bit, and each AND/XOR pair becomes black, white, transparent or translucent grey. Move then
 * halves the box height to match the single bitmap.
 */
using System;
using System.Collections;
using System.Linq;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace NORRARO.Vridge.Transmission.D3D11.Renderables
{
    class MonoMaskedPointer : TexturedQuad
    {
        public MonoMaskedPointer(SharpDX.Direct3D11.Device gpu, byte[] packedBits, int width, int height, int dataLength)
        {
            // Convert into bits
            packedBits = packedBits.Select(b =>
            {
                // Swapping nibbles, then bit pairs, then single bits reverses each byte, so 0x01
                // becomes 0x80. BitArray numbers bits from the least significant one, so after the
                // reversal it reads the original bytes most-significant bit first.
                b = (byte) (((b & 0xF0) >> 4) | ((b & 0x0F) << 4));
                b = (byte) (((b & 0xCC) >> 2) | ((b & 0x33) << 2));
                b = (byte) (((b & 0xAA) >> 1) | ((b & 0x55) << 1));
                return b;
            }).ToArray();

            // Split bitmaps
            height /= 2;
            // The given height covers both masks, so after halving each mask holds width × height
            // bits. With width 32 and a given height of 64, bmpLength is 1024 and the XOR bit for
            // pixel i sits at i + 1024.
            var bmpLength = width * height;

            if (texture != null)
            {
                texture.Dispose();
                textureSRV.Dispose();
            }

            // Copy pixels with alpha
            byte[] pixels = new byte[(width * height) * 4];
            var bits = new BitArray(packedBits);
            for (int i = 0, iTarget = 0; i < bmpLength; i ++)
            {
                //  Andmask  Xormask Result
                //  0	     0           Black
                //  0	     1           White
                //  1	     0           Transparent
                //  1	     1           Reverse color (*)
                var andBit = bits[i];
                var xorBit = bits[i + bmpLength];
                if (andBit)
                {
                    // Make it to be half transparent
                    pixels[iTarget] = 0x91;   // R
                    pixels[iTarget + 1] = 0x91;   // G
                    pixels[iTarget + 2] = 0x91;   // B
                    // Reverse color is approximated as grey at alpha 0xC8, while AND 1 with XOR 0
                    // gets alpha 0 and does not show.
                    if (xorBit)
                    {
                        pixels[iTarget + 3] = 0xC8;   // A
                    }
                    else
                    {
                        pixels[iTarget + 3] = 0x00;   // A
                    }
                }
                else
                {
                    // And 0, Xor 1 = white
                    // And 0, Xor 0 = black
                    pixels[iTarget + 3] = 0xFF;   // A
                    if (xorBit)
                    {
                        pixels[iTarget] = 0xFF;   // R
                        pixels[iTarget + 1] = 0xFF;   // G
                        pixels[iTarget + 2] = 0xFF;   // B
                    }
                    else
                    {
                        pixels[iTarget] = 0x00;   // R
                        pixels[iTarget + 1] = 0x00;   // G
                        pixels[iTarget + 2] = 0x00;   // B
                    }
                }
                
                iTarget += 4;
            }

            texture = TextureLoader.CreateTexture2DFromByteArray(gpu, pixels, Format.R8G8B8A8_UNorm, 4, height, width);
            textureSRV = new ShaderResourceView(gpu, texture);
        }

        /// <summary>
        /// Halves the box height, mirroring the halved height the texture was built with.
        /// </summary>
        public override void Move(Rectangle box)
        {
            base.Move(new Rectangle(box.X, box.Y, box.Width, box.Height / 2));
        }
    }
}

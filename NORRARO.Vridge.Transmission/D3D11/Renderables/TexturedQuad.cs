/*
 * Draws a texture onto a rectangle of a render target as two triangles filling a viewport. The
 * constructor sets up the shared quad effect, the input layout and a fixed six-vertex buffer. A
 * subclass constructor or one of the SetPixels methods then fills texture and textureSRV, Move
 * picks the target rectangle, and Draw binds everything, draws and unbinds the target. Every
 * texture setter disposes the previous texture and view before replacing them.
 */
using System.IO;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.Direct3D;
using SharpDX.DXGI;
using SharpDX.WIC;
using NORRARO.Vridge.Transmission.D3D11.Effects;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace NORRARO.Vridge.Transmission.D3D11.Renderables
{
    class TexturedQuad
    {
        #region Members
        protected Texture2D texture;
        protected ShaderResourceView textureSRV;

        protected TexturedQuadEffect effect;

        private InputLayout inputLayout;
        private Buffer vertexBuffer;
        private VertexBufferBinding vertexBufferBinding;

        private Viewport viewport;
        #endregion
        
        public unsafe TexturedQuad()
        {
            var gpu = GPUContext.Instance.Device;
            
            effect = TexturedQuadEffect.Instance;
            // The layout is checked against the input signature of the effect's first pass, the
            // same pass Draw applies.
            inputLayout = new InputLayout(gpu, effect.Tech.GetPassByIndex(0).Description.Signature, VertexPosTex.Layout);

            // Corners span clip space from -1 to 1, with texture coordinate (0,0) at the top left,
            // so the whole texture fills whatever viewport is set.
            VertexPosTex[] vertices = new[]
            {
                new VertexPosTex(new Vector2(-1.0f, 1.0f), 0.0f, 0.0f),
                new VertexPosTex(new Vector2(1.0f, 1.0f), 1.0f, 0.0f),
                new VertexPosTex(new Vector2(-1.0f, -1.0f), 0.0f, 1.0f),
                new VertexPosTex(new Vector2(1.0f, -1.0f), 1.0f, 1.0f)
            };

            // Triangles TL-TR-BL and BL-TR-BR both wind clockwise, the winding Direct3D treats as
            // front-facing by default, and together they cover the quad.
            VertexPosTex[] verticesAligned = new VertexPosTex[6];
            verticesAligned[0] = vertices[0]; 
            verticesAligned[1] = vertices[1];
            verticesAligned[2] = vertices[2];
            verticesAligned[3] = vertices[2];
            verticesAligned[4] = vertices[1];
            verticesAligned[5] = vertices[3];

            vertexBuffer = Buffer.Create(gpu, BindFlags.VertexBuffer, verticesAligned, verticesAligned.Length * sizeof(VertexPosTex),
                ResourceUsage.Dynamic, CpuAccessFlags.Write);
            vertexBufferBinding = new VertexBufferBinding(vertexBuffer, sizeof(VertexPosTex), 0);

            // Until Move is called, the quad draws into a 10 × 10 pixel area at the target's top
            // left.
            viewport = new Viewport(0, 0, 10, 10);
        }

        // Debugging
        public void SetPixelsBitmap(string bmpFile)
        {
            var gpu = GPUContext.Instance.Device;

            if (texture != null)
            {
                texture.Dispose();
                textureSRV.Dispose();
            }
            
            BitmapSource bmp = TextureLoader.LoadBitmap(bmpFile);

            texture = TextureLoader.CreateTexture2DFromBitmap(gpu, bmp);
            textureSRV = new ShaderResourceView(gpu, texture);
        }

        public void SetPixelsBitmap(byte[] bmpData)
        {
            var gpu = GPUContext.Instance.Device;

            if (texture != null)
            {
                texture.Dispose();
                textureSRV.Dispose();
            }

            BitmapSource bmp = TextureLoader.LoadBitmap(bmpData);
            texture = TextureLoader.CreateTexture2DFromBitmap(gpu, bmp);
            textureSRV = new ShaderResourceView(gpu, texture);
        }

        // Debugging
        public void SetPixelsRandom()
        {
            var gpu = GPUContext.Instance.Device;
            
            if (texture != null)
            {
                texture.Dispose();
                textureSRV.Dispose();
            }

            using (var stream = new MemoryStream())
            {
                var rand = new System.Random();
                // 4096 pixels of 4 bytes give 16384 bytes per texture: three random colour bytes
                // from 0 to 254 and an opaque alpha.
                for (int i = 0; i < 64 * 64; i++)
                {
                    stream.WriteByte((byte) rand.Next(255));
                    stream.WriteByte((byte) rand.Next(255));
                    stream.WriteByte((byte) rand.Next(255));
                    stream.WriteByte(0xff);
                }

                texture = TextureLoader.CreateTexture2DFromByteArray(gpu, stream.ToArray(), Format.R8G8B8A8_UNorm, 4, 64,
                    64);
                textureSRV = new ShaderResourceView(gpu, texture);
            }
        }

        public virtual void Move(Rectangle placementBox)
        {
            // Only the viewport changes and the vertices stay fixed, so the rectangle alone sets
            // where the quad appears and how large it is.
            viewport = new Viewport(placementBox);
        }

        public void Draw(DeviceContext ctx, RenderTargetView target)
        {
            ctx.InputAssembler.InputLayout = this.inputLayout;
            ctx.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            ctx.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);

            effect.TextureBinding.SetResource(textureSRV);
            effect.Tech.GetPassByIndex(0).Apply(ctx);
            ctx.Rasterizer.SetViewport(viewport);
            ctx.OutputMerger.SetRenderTargets(target);

            // Six vertices make the two triangles built in the constructor.
            ctx.Draw(6, 0);

            // The target is unbound after drawing so it is not left attached to the context's
            // output.
            ctx.OutputMerger.SetRenderTargets(null as RenderTargetView);
                
            /// POINT
            /// Use default blending state
            ctx.OutputMerger.BlendState = null as BlendState;
        }
        
        /// <summary>
        /// The effect is not disposed because it is the shared TexturedQuadEffect.Instance.
        /// </summary>
        public void Dispose()
        {
            texture?.Dispose();
            textureSRV?.Dispose();
            vertexBuffer?.Dispose();
            inputLayout?.Dispose();
        }
    }
}

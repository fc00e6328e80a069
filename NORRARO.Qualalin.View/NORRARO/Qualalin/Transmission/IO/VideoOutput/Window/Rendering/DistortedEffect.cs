/*
 * Loads the distortion vertex and pixel shaders from embedded resources and keeps a pixel-shader
 * constant buffer built from the stream view's DistortSettings. The renderer calls
 * UpdateShaderSettingsFromCfg to load the settings and build the buffer, then OnFrame each frame
 * to bind it. In config mode, HandleKeyEvent edits the settings in memory and rebuilds the buffer,
 * and SaveConfigChanges writes them back to the stored settings.
 */
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Qualalin.View.Properties;
using NORRARO.Qualalin.View.Rendering;
using Device = SharpDX.Direct3D11.Device;

namespace NORRARO.Qualalin.Transmission.IO.VideoOutput.Window.Rendering
{
    /// <summary>
    /// No original idea here, see NVIDIA's or Valve's presentations for distorted rendering.
    /// </summary>
    class DistortedEffect : IDisposable
    {
        private DistortSettings currentSettings;

        public VertexShader VShader { get; private set; }

        public PixelShader PShader { get; private set; }

        public InputLayout InputLayout { get; private set; }

        private SharpDX.Direct3D11.Buffer cBufferPerFrame;

        public DistortedEffect(Device device)
        {
            PShader = new PixelShader(device, Resources.distortedPS);

            VShader = new VertexShader(device, Resources.distortedVS);
            ShaderSignature vsSign = ShaderSignature.GetInputSignature(Resources.distortedVS);
            // Both elements read vertex slot 0: three position floats at byte 0, then three normal
            // floats at byte 12, right after the 12-byte position.
            InputLayout = new InputLayout(device, vsSign, new[]
            {
                new InputElement("POSITION", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("NORMAL", 0, Format.R32G32B32_Float, 12 , 0),
            });
        }

        /// <summary>
        /// Binds to pixel shader slot 0; the buffer exists only after ApplySettings has run, so
        /// UpdateShaderSettingsFromCfg must come first.
        /// </summary>
        public void OnFrame(Renderer renderer)
        {
            renderer.Device11.ImmediateContext.PixelShader.SetConstantBuffer(0, cBufferPerFrame);
        }

        public void SaveConfigChanges()
        {
            VridgeSettings.Current.StreamViewDistort = currentSettings;
            VridgeSettings.Save();
        }

        public void UpdateShaderSettingsFromCfg(Renderer renderer)
        {
            currentSettings = VridgeSettings.Current.StreamViewDistort;
            ApplySettings(renderer);
        }

        /// <summary>
        /// Edits reach the GPU at once but persist only through SaveConfigChanges. Scale changes by
        /// 1% per press, so two plus presses take 1.0 to 1.0201 and a minus press undoes one step;
        /// IPD moves by 0.003, and warp terms 1 and 2 move together by 0.005.
        /// </summary>
        public void HandleKeyEvent(Renderer renderer, KeyEventArgs e)
        {
            bool hadAction = false;

            switch (e.KeyCode)
            {
                case Keys.Oemplus:
                    currentSettings.Scale *= 1.01f;
                    hadAction = true;
                    break;
                case Keys.OemMinus:
                    currentSettings.Scale /= 1.01f;
                    hadAction = true;
                    break;
                case Keys.OemOpenBrackets:
                    currentSettings.IPD += 0.003f;
                    hadAction = true;
                    break;
                case Keys.OemCloseBrackets:
                    currentSettings.IPD -= 0.003f;
                    hadAction = true;
                    break;
                case Keys.OemSemicolon:
                    currentSettings.Warp[1] += 0.005f;
                    currentSettings.Warp[2] += 0.005f;
                    hadAction = true;
                    break;
                case Keys.OemQuotes:
                    currentSettings.Warp[1] -= 0.005f;
                    currentSettings.Warp[2] -= 0.005f;
                    hadAction = true;
                    break;
                case Keys.R:
                    // Restores the default settings, undoing every value changed by the other
                    // keys.
                    currentSettings = DistortSettings.Default;
                    hadAction = true;
                    break;
            }

            if (hadAction)
            {
                ApplySettings(renderer);
            } 
        }

        public void Dispose()
        {
            VShader?.Dispose();
            PShader?.Dispose();
            InputLayout?.Dispose();
        }

        private void ApplySettings(Renderer renderer)
        {
            // Config mode gets an opaque dark green background (RGBA 0, 0.5, 0, 1); otherwise the
            // colour comes from the stored settings, not from the edited values.
            float[] col = renderer.InConfigMode ? new float[] { 0f, 0.5f, 0f,  1f} : VridgeSettings.Current.StreamViewDistort.BackgroundColor;

            // The buffer has no CPU access, so each change disposes it and creates a new one from
            // the current bytes.
            cBufferPerFrame?.Dispose();

            var copy = currentSettings;
            copy.BackgroundColor = col;
            // The shader receives the reciprocal of the scale, so a Scale of 1.25 is written as
            // 0.8.
            copy.Scale = 1f / currentSettings.Scale;

            cBufferPerFrame = SharpDX.Direct3D11.Buffer.Create(renderer.Device11, BindFlags.ConstantBuffer, StructureToByteArray(copy), 80, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        private byte[] StructureToByteArray(object obj)
        {
            // Marshals the structure into unmanaged memory of its marshalled size, copies those
            // bytes into a managed array and frees the unmanaged block before returning.
            int len = Marshal.SizeOf(obj);
            byte[] arr = new byte[len];
            IntPtr ptr = Marshal.AllocHGlobal(len);
            Marshal.StructureToPtr(obj, ptr, false);
            Marshal.Copy(ptr, arr, 0, len);
            Marshal.FreeHGlobal(ptr);
            return arr;
        }
    }
}

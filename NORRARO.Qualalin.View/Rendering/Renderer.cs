/*
 * Shows frames from the capture side in a borderless, topmost window, drawn through the distortion
 * effect with Direct3D 11. UpdateComponents builds the device, swap chain and two keyed-mutex
 * staging textures the size of the capture, whose shared handles go to the capture side.
 * RenderFrame records which texture was filled and signals TextureLock. A separate render thread
 * waits on that event, rebinds pipeline state when it is marked dirty, draws the chosen texture
 * and presents it. Hotkeys, invoked on the window thread, switch between transparent click-through
 * preview, solid and windowed modes, and a config mode in which keys adjust the distortion.
 */
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Windows;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NORRARO.Shared.Config;
using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using VridgeSettingsWatcher = NORRARO.Vridge.SharedUtils.Settings.Helpers.VridgeSettingsWatcher;
using NORRARO.Qualalin.Transmission.IO.VideoOutput.Window.Rendering;
using Device = SharpDX.Direct3D11.Device;

namespace NORRARO.Qualalin.View.Rendering
{
    class Renderer
    {
        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

        /// <summary>
        /// Set when the device or window mode changes; the render thread then rebinds shaders,
        /// states and the constant buffer before its next draw.
        /// </summary>
        private bool isRenderingStateDirty = true;
        /// <summary>
        /// Written on the window thread and read on the render thread, hence volatile.
        /// </summary>
        private volatile bool isEffectReloadPending;
        private readonly SharpDX.Windows.RenderForm renderWindow;
        private readonly IntPtr renderWindowHandle;
        /// <summary>
        /// Cleared by Stop; the render loop checks it at least once a second because its wait times
        /// out.
        /// </summary>
        private bool isActive = true;
        private bool isInPreviewMode = false;
        private bool isInConfigMode = false;
        private bool isInFullscreenMode = true;
        private int currentScreen = 0;

        private Device device;
        private DeviceContext context;
        private SwapChain swapChain;
        private DistortedEffect effect;

        RenderTargetView renderView;
        Texture2D renderBuffer;
        Texture2D depthBuffer;
        Texture2D stagingBuffer0, stagingBuffer1;
        ShaderResourceView stagingSRV0, stagingSRV1;
        /// <summary>
        /// Buffer id from the latest RenderFrame call, read by the render thread after TextureLock
        /// is signalled.
        /// </summary>
        private int nextTexId;
        /// <summary>
        /// Extended window style as first read, restored when click-through is turned off.
        /// </summary>
        private int initialWindowStyle;

        /// <summary>
        /// Either of these surfaces can be used by the capture agent. Swapping happens externally.
        /// No READWRITE as we do not need it in the destination.
        /// </summary>
        public Texture2D StagingBuffer0 => stagingBuffer0;
        public Texture2D StagingBuffer1 => stagingBuffer1;

        public Device Device11 => device;

        public RenderForm RenderWindow => renderWindow;

        /// <summary>
        /// Auto-reset, so several frames signalled before the render thread wakes release a single
        /// wait, and only the last recorded buffer id is drawn.
        /// </summary>
        public AutoResetEvent TextureLock { get; } = new AutoResetEvent(false);

        public bool InConfigMode => isInConfigMode;

        public Renderer(WindowOutputResponse specs)
        {
            Logger.Debug("Starting render window.");

            // Width and height come from the specs, but the form starts maximized and borderless,
            // covering the screen.
            renderWindow = new RenderForm("QualaLin VR View")
            {
                Width = (int)specs.Width,
                Height = (int)specs.Height,
                AllowUserResizing = false,
                TopMost = true,
                WindowState = FormWindowState.Maximized,
                FormBorderStyle = FormBorderStyle.None,
            };
            // Taken before Show and reused as the swap chain's output window on every rebuild.
            renderWindowHandle = renderWindow.Handle;
            renderWindow.Show();
            UpdateComponents(specs);

            // The render loop runs on its own thread, not marked as background, and waits for the
            // first frame signal before drawing.
            new Thread(new ThreadStart(GameLoop)).Start();
            RegisterHotkeys();

            // Index -20 reads the extended window style, which SetClickthrough later extends with
            // the layered and transparent flags.
            initialWindowStyle = GetWindowLong(RenderWindow.Handle, -20);
            // After half a second the window enters preview mode; the change is invoked on the
            // window's own thread because form and window calls belong to it.
            Task.Run(() =>
           {
               Thread.Sleep(500);
               isInPreviewMode = true;
               RenderWindow.Invoke(new Action<TransparencyMode>(SetTransparency), TransparencyMode.TransparentClickthrough);
           });

            VridgeSettingsWatcher.SettingsChanged += (s, e) =>
            {
                // In config mode the in-memory edits take precedence, so a reloaded settings file
                // does not overwrite them.
                if (isInConfigMode)
                {
                    return;
                }

                SharedLogger.Info("Reloading shader vars because new config was loaded.");
                this.effect.UpdateShaderSettingsFromCfg(this);
            };

            RenderWindow.KeyDown += (sender, args) =>
            {
                if (InConfigMode)
                {
                    this.effect.HandleKeyEvent(this, args);
                }
            };
        }

        /// <summary>
        /// Called by the connector for each delivered frame with buffer id 0 or 1; it only records
        /// the id and wakes the render thread.
        /// </summary>
        public void RenderFrame(int texId)
        {
            nextTexId = texId;
            TextureLock.Set();
        }

        private void SetClickthrough(bool isClickthrough)
        {
            // Transparent lets mouse input pass to the windows beneath, and Layered is needed for
            // the alpha set through SetLayeredWindowAttributes.
            int windowStyle = isClickthrough ? (initialWindowStyle | (int)WS_EX.Layered | (int)WS_EX.Transparent) : initialWindowStyle;
            SetWindowLong(RenderWindow.Handle, -20, windowStyle);
        }

        public void Stop()
        {
            this.isActive = false;
        }

        public void ReloadFx()
        {
            // The render thread swaps the effect before its next frame, so none is disposed while it draws.
            isEffectReloadPending = true;
            isRenderingStateDirty = true;
        }

        /// <summary>
        /// Disposes the previous resources and recreates them all for the new size and format. The
        /// effect is recreated on the new device, and the dirty flag makes the render thread rebind
        /// it before drawing.
        /// </summary>
        public void UpdateComponents(WindowOutputResponse specs)
        {
            Utilities.Dispose(ref renderBuffer);
            Utilities.Dispose(ref stagingBuffer0);
            Utilities.Dispose(ref stagingBuffer1);
            Utilities.Dispose(ref stagingSRV0);
            Utilities.Dispose(ref stagingSRV1);
            Utilities.Dispose(ref renderView);
            Utilities.Dispose(ref device);
            Utilities.Dispose(ref swapChain);

            var screen = new System.Drawing.Point((int)specs.Width, (int)specs.Height);

            // Two buffers, windowed, no multisampling; the mode has a 60/1 refresh rate and uses
            // the capture's texture format cast to a DXGI format.
            SwapChainDescription swapChainDescription = new SwapChainDescription
            {
                BufferCount = 2,
                ModeDescription = new ModeDescription(screen.X, screen.Y, new Rational(60, 1), (Format)specs.TexFormat),
                IsWindowed = true,
                OutputHandle = renderWindowHandle,
                SampleDescription = new SampleDescription(1, 0),
                SwapEffect = SwapEffect.Discard,
                Usage = Usage.RenderTargetOutput
            };
            Device.CreateWithSwapChain(DriverType.Hardware, DeviceCreationFlags.None, swapChainDescription, out device, out swapChain);
            context = Device11.ImmediateContext;

            effect = new DistortedEffect(Device11);

            // Format.Unknown keeps the existing format while setting two buffers at the specs'
            // size.
            swapChain.ResizeBuffers(2, (int)specs.Width, (int)specs.Height, Format.Unknown, SwapChainFlags.None);
            renderBuffer = SharpDX.Direct3D11.Resource.FromSwapChain<Texture2D>(swapChain, 0);
            renderView = new RenderTargetView(Device11, renderBuffer);

            // Copying the back buffer description gives both staging textures its size and format;
            // the keyed-mutex flag lets the capture side open them through their shared handles,
            // with each access guarded by the mutex.
            var stagingDescription = renderBuffer.Description;
            stagingDescription.OptionFlags = ResourceOptionFlags.SharedKeyedmutex;
            stagingDescription.BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget;
            stagingBuffer0 = new Texture2D(device, stagingDescription);
            stagingBuffer1 = new Texture2D(device, stagingDescription);
            stagingSRV0 = new ShaderResourceView(Device11, stagingBuffer0);
            stagingSRV1 = new ShaderResourceView(Device11, stagingBuffer1);

            context.Rasterizer.SetViewport(new Viewport(0, 0, (int)specs.Width, (int)specs.Height));

            // No depth buffer is bound; the back buffer is the only target.
            context.OutputMerger.SetTargets((DepthStencilView)null, renderView);
            context.Flush();

            isRenderingStateDirty = true;
        }

        private void GameLoop()
        {
            while (isActive)
            {
                // Waits at most a second so the loop notices isActive being cleared even when no
                // frames arrive.
                bool hasFrame = TextureLock.WaitOne(1000);
                if (!hasFrame)
                {
                    continue;
                }

                if (isRenderingStateDirty)
                {
                    // The effect is replaced here on the render thread, not where ReloadFx is
                    // called.
                    if (isEffectReloadPending)
                    {
                        isEffectReloadPending = false;
                        effect?.Dispose();
                        effect = new DistortedEffect(device);
                    }
                    context.InputAssembler.InputLayout = effect.InputLayout;
                    context.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
                    context.VertexShader.Set(effect.VShader);
                    context.PixelShader.Set(effect.PShader);
                    // Depth testing always passes and nothing is written, as no depth target is
                    // bound.
                    context.OutputMerger.DepthStencilState = new DepthStencilState(Device11, new DepthStencilStateDescription()
                    {
                        DepthComparison = Comparison.Always,
                        DepthWriteMask = DepthWriteMask.Zero
                    });

                    // Rebuilds the constant buffer, which also picks up the config-mode background
                    // colour.
                    effect.UpdateShaderSettingsFromCfg(this);
                    isRenderingStateDirty = false;
                }

                try
                {
                    // Any id other than 0 selects buffer 1.
                    Texture2D stagingBuffer = nextTexId == 0 ? stagingBuffer0 : stagingBuffer1;
                    ShaderResourceView shaderResource = nextTexId == 0 ? stagingSRV0 : stagingSRV1;
                    using (var mutex = stagingBuffer.QueryInterface<KeyedMutex>())
                    {
                        effect.OnFrame(this);

                        // Key 0 with a 10-second timeout; a timeout throws, and the catch below
                        // skips the frame.
                        mutex.Acquire(0, 10000);
                        context.PixelShader.SetShaderResource(0, shaderResource);
                        // Draws one triangle of three vertices, with the staging texture bound to
                        // pixel shader slot 0.
                        context.Draw(3, 0);
                        mutex.Release(0);
                    }
                }
                catch (System.Exception e)
                {
                    // A failed frame (a mutex timeout, a rebuilt device) is not presented; the next one is drawn.
                    SharedLogger.Periodic("Frame not drawn: " + e.Message);
                    continue;
                }
                // Sync interval 0 presents without waiting for vertical blank.
                swapChain.Present(0, 0);
            }
        }

        /// <summary>
        /// Leaving config mode saves the edited settings before SetTransparency reloads the effect,
        /// so the reload reads the saved values; entering it focuses the window so KeyDown reaches
        /// the effect.
        /// </summary>
        private void ToggleConfig()
        {
            isInConfigMode = !isInConfigMode;

            if (!isInConfigMode)
            {
                effect.SaveConfigChanges();
            }
            else
            {
                RenderWindow.Focus();
            }

            if (isInConfigMode)
            {
                if (!isInFullscreenMode)
                {
                    // Avoiding relying heavily on explorer.exe staying up.
                    SetFullscreen(true);
                }

                // On config mode, keep it solid and always on top & window size.
                SetTransparency(TransparencyMode.SolidClickable);
            }
            else
            {
                SetTransparency(TransparencyMode.TransparentClickthrough);
            }
        }

        private void RegisterHotkeys()
        {
            // Exit runs directly; the other actions change window state, so they are invoked on
            // the window thread.
            HotKeyManager.RegisterListener(VridgeHotkeys.MoonlightExit, () => System.Environment.Exit(0));
            HotKeyManager.RegisterListener(VridgeHotkeys.MoonlightSwitchScreen, () => RenderWindow.Invoke(new MethodInvoker(SwitchScreen)));
            HotKeyManager.RegisterListener(VridgeHotkeys.MoonlightTogglePreview, () => RenderWindow.Invoke(new MethodInvoker(TogglePreview)));
            HotKeyManager.RegisterListener(VridgeHotkeys.MoonlightToggleFullscreen, () => RenderWindow.Invoke(new MethodInvoker(ToggleFullscreen)));
            HotKeyManager.RegisterListener(VridgeHotkeys.MoonlightToggleConfig, () => RenderWindow.Invoke(new MethodInvoker(ToggleConfig)));
        }

        private void TogglePreview()
        {
            // Works only in fullscreen outside config mode; it flips between transparent and
            // solid, and both stay click-through.
            if (!isInFullscreenMode || isInConfigMode)
            {
                return;
            }
            isInPreviewMode = !isInPreviewMode;
            SetTransparency(isInPreviewMode ? TransparencyMode.TransparentClickthrough : TransparencyMode.SolidClickthrough);
        }

        private void SetTransparency(TransparencyMode mode)
        {
            SharedLogger.Info("Transparency: " + mode.ToString());
            // Both click-through modes let input pass through; only SolidClickable takes mouse
            // input.
            if (mode == TransparencyMode.TransparentClickthrough || mode == TransparencyMode.SolidClickthrough)
            {
                SetClickthrough(true);
            }
            else
            {
                SetClickthrough(false);
            }

            if (mode == TransparencyMode.TransparentClickthrough)
            {
                // With LWA.Alpha, 80 out of 255 makes the window partly see-through and 255 makes
                // it opaque; the colour key argument is ignored under this flag.
                SetLayeredWindowAttributes(RenderWindow.Handle, 0, 80, (uint)LWA.Alpha);
            }
            else
            {
                SetLayeredWindowAttributes(RenderWindow.Handle, 0, 255, (uint)LWA.Alpha);
            }

            // This is necessary because windows may do Dispatcher.path threading magic.
            ReloadFx();
        }

        private void ToggleFullscreen()
        {
            if (isInConfigMode)
            {
                return;
            }

            isInFullscreenMode = !isInFullscreenMode;
            SetFullscreen(isInFullscreenMode);
        }

        /// <summary>
        /// Fullscreen is borderless, maximized, topmost and transparent click-through; windowed is
        /// sizable, normal, not topmost and solid clickable.
        /// </summary>
        private void SetFullscreen(bool isFullscreen)
        {
            if (isFullscreen)
            {
                RenderWindow.AllowUserResizing = false;
                RenderWindow.TopMost = true;
                RenderWindow.WindowState = FormWindowState.Maximized;
                RenderWindow.FormBorderStyle = FormBorderStyle.None;
                SetTransparency(TransparencyMode.TransparentClickthrough);
            }
            else
            {
                RenderWindow.AllowUserResizing = true;
                RenderWindow.TopMost = false;
                RenderWindow.WindowState = FormWindowState.Normal;
                RenderWindow.FormBorderStyle = FormBorderStyle.Sizable;
                SetTransparency(TransparencyMode.SolidClickable);
            }

            SharedLogger.Info("Fullscreen mode: " + isInFullscreenMode.ToString());
        }

        /// <summary>
        /// The window is restored before moving, so it can be maximized again on the target
        /// screen's working area.
        /// </summary>
        private void SwitchScreen()
        {
            renderWindow.WindowState = FormWindowState.Normal;

            var allScreens = Screen.AllScreens;

            // Pre-increment, then modulo: with two screens, a counter at 0 moves to screen 1, then
            // 2 % 2 returns to screen 0.
            var nextScreen = (++this.currentScreen) % allScreens.Length;
            renderWindow.Location = allScreens[nextScreen].WorkingArea.Location;
            renderWindow.WindowState = FormWindowState.Maximized;
        }

        [Obsolete("Might be used in the future if we need to restore last screen from stored settings.")]
        private void RestoreLastWindowPosition()
        {
            // Looks for the screen whose device name matches the stored monitor; when none
            // matches, the member access throws, and the empty catch leaves the window where it
            // is.
            if (!string.IsNullOrWhiteSpace(VridgeSettings.Current.MonitorOutput))
            {
                try
                {
                    var desiredScreenLocation = Screen.AllScreens.FirstOrDefault(x => x.DeviceName == VridgeSettings.Current.MonitorOutput).WorkingArea.Location;
                    renderWindow.WindowState = FormWindowState.Normal;
                    renderWindow.Location = desiredScreenLocation;
                    renderWindow.WindowState = FormWindowState.Maximized;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Win32 extended window style flags.
        /// </summary>
        private enum WS_EX
        {
            Transparent = 0x20,
            Layered = 0x00080000
        }

        /// <summary>
        /// Flags for SetLayeredWindowAttributes; only Alpha is passed here.
        /// </summary>
        private enum LWA
        {
            ColorKey = 0x1,
            Alpha = 0x2
        }

        /// <summary>
        /// Solid or transparent drawing, combined with whether the window takes mouse input.
        /// </summary>
        private enum TransparencyMode
        {
            SolidClickable = 0,
            SolidClickthrough = 1,
            TransparentClickthrough = 2
        }
    }
}

/*
 * Starts the view application: it waits until the capture side reports texture specs, builds the
 * renderer window for them and runs it as the message loop. CreateGraphics links the renderer and
 * the connector. It hands the connector the shared handles of the two staging textures, and routes
 * later spec changes back to itself so the textures are rebuilt and the new handles passed on.
 */
using System;
using System.Windows.Forms;
using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Qualalin.View.IPC;
using NORRARO.Qualalin.View.Properties;
using NORRARO.Qualalin.View.Rendering;

namespace NORRARO.Qualalin.View
{
    static class Program
    {
        private static QualalinConnector qualalin;
        private static Renderer renderer;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            StartupCommon.Init(AppType.View, false);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            qualalin = new QualalinConnector();

            // Polls every two seconds until specs are available; closing the window ends the
            // process through the Closed handler instead of returning here.
            while (true)
            {
                WindowOutputResponse info = qualalin.GetTextureSpecs();
                if (info.Code == WindowOutputResponseCode.TextureSpecsNotAvailableYet)
                {
                    SharedLogger.Info("Capture source not ready yet, waiting...");
                    System.Threading.Thread.Sleep(2000);
                    continue;
                }
                CreateGraphics(info);

                renderer.RenderWindow.Closed += (sender, args) =>
                {
                    System.Environment.Exit(0);
                };

                Application.Run(renderer.RenderWindow);
            }
        }

        private static void CreateGraphics(WindowOutputResponse specs)
        {
            if (renderer == null)
            {
                renderer = new Renderer(specs);
            }
            else
            {
                renderer.UpdateComponents(specs);
            }

            // All of this needs to be done on windows form dispatcher thread.
            var handle0 = renderer.StagingBuffer0.QueryInterface<SharpDX.DXGI.Resource>().SharedHandle;
            var handle1 = renderer.StagingBuffer1.QueryInterface<SharpDX.DXGI.Resource>().SharedHandle;
            // An entry's position is the buffer id the connector reports, so handle 0 must belong
            // to StagingBuffer0 for RenderFrame to pick the texture that was written.
            var handles = new[] { handle0, handle1 };
            if (!qualalin.IsRunning)
            {
                // The connector gets this method as its specs callback, so a new-source reply
                // rebuilds the renderer's components and sends the new handles.
                qualalin.StartRenderingComms(handles, renderer.RenderFrame, CreateGraphics);
            }
            else
            {
                qualalin.UpdateRenderingComms(handles);
            }
        }
    }
}

/*
 * Runs a background loop that asks a local TCP window-output endpoint for frames, alternating
 * between two shared texture handles supplied by the caller. A reply reporting a new frame
 * forwards the buffer index it was written to to the frame callback. A reply carrying texture
 * specs goes to the specs callback, so the caller can rebuild its textures and pass fresh handles
 * through UpdateRenderingComms. Polling begins only once StartRenderingComms has run.
 */
using System;
using System.Threading;
using NORRARO.Shared.Config;
using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses;

using NORRARO.Vridge.API.ClientInternal.Proxy.WindowOutput;

namespace NORRARO.Qualalin.View.IPC
{
    internal class QualalinConnector
    {
        private readonly WindowOutputProxy proxy;

        private readonly Thread commsThread;

        /// <summary>
        /// Indexed by buffer id 0 and 1, so it needs at least two entries; UpdateRenderingComms
        /// replaces it as a whole, and the loop reads it afresh on each request.
        /// </summary>
        private IntPtr[] stagingTextureHandles;
        private bool doubleBufferSwitch;
        private Action<Int32> onFrameReady;
        private Action<WindowOutputResponse> onNewTextureSpecs;
        private bool isWorking = true;

        public QualalinConnector()
        {
            this.proxy = new WindowOutputProxy("tcp://localhost:" + Endpoints.APIWindowOut, true);
            this.commsThread = new Thread(CommsLoop)
            {
                IsBackground = true
            };
        }

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Callbacks are stored before the thread starts so the first reply finds them; a thread
        /// can be started only once, which is why callers check IsRunning.
        /// </summary>
        public void StartRenderingComms(IntPtr[] handles, Action<Int32> onFrameReadyCallback, Action<WindowOutputResponse> onNewTextureSpecsCallback)
        {
            this.onFrameReady = onFrameReadyCallback;
            this.onNewTextureSpecs = onNewTextureSpecsCallback;

            this.stagingTextureHandles = handles;
            this.commsThread.Start();

            this.IsRunning = true;
        }

        public void UpdateRenderingComms(IntPtr[] handles)
        {
            Logger.Debug("Updating staging handles.");
            this.stagingTextureHandles = handles;
        }

        public WindowOutputResponse GetTextureSpecs()
        {
            return this.proxy.RequestTextureSpecs();
        }

        private void CommsLoop()
        {
            while (this.isWorking)
            {
                // Only TimeoutException is caught below; any other exception leaves the loop.
                try
                {
                    // The switch starts false, so the first request uses buffer 1, then 0, 1, 0; a
                    // timeout skips the flip and retries the same buffer.
                    int currentBufferId = doubleBufferSwitch ? 0 : 1;
                    WindowOutputResponse response = this.proxy.RequestFrame(this.stagingTextureHandles[currentBufferId]);

                    if (response.Code == WindowOutputResponseCode.SendingNewFrame)
                    {
                        this.onFrameReady?.Invoke(currentBufferId);
                    }
                    else if (response.Code == WindowOutputResponseCode.SendingTextureSpecs)
                    {
                        Logger.Debug("New source. Switching resources.");
                        this.onNewTextureSpecs?.Invoke(response);
                    }
                    else
                    {
                        Logger.Debug("Error!");
                    }

                    this.doubleBufferSwitch = !this.doubleBufferSwitch;
                }
                catch (TimeoutException)
                {
                    Logger.Debug("Timeout encountered. Waiting one second.");
                    Thread.Sleep(1000);
                }
            }
        }
    }
}

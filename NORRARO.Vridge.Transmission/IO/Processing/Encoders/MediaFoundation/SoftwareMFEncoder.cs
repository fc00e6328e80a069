/*
 * Drives a Media Foundation transform synchronously on its own thread, keeping at most one sample
 * waiting. EnqueueSample stores the newest sample under the input lock, drops any unconsumed one,
 * and signals the wait event. BeginStreaming starts EncodingLoop, which feeds input and then reads
 * output while IsStreaming is set. ProcessOutput supplies an output sample sized from the stream
 * info, copies the encoded bytes into a managed array and passes them to OnFrameEncoded.
 * StopStreaming clears the flag, so the loop ends after its current pass or wait.
 */
using MediaFoundation;
using MediaFoundation.Misc;
using MediaFoundation.Transform;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.Transmission.Packets.Stream;
using NORRARO.Vridge.Transmission.Utils;
using NORRARO.Vridge.Transmission.Utils.Benchmarking;

namespace NORRARO.Vridge.Transmission.IO.Processing.Encoders.MediaFoundation
{
    internal class SoftwareMFEncoder : MFEncoder
    {
        public IMFTransform MFT { get; }

        // Backup polling sleep delay.
        private const int WAIT_FOR_POSSIBLE_SAMPLE_MS = 5;

        /// <summary>
        /// Auto-reset, so each Set releases one wait and the event closes again without further
        /// code.
        /// </summary>
        private AutoResetEvent sampleWait = new AutoResetEvent(false);

        /// <summary>
        /// Written on each enqueue, so output is tagged with the data of the sample enqueued most
        /// recently when ProcessOutput runs.
        /// </summary>
        private TimeWarpFrameData mostRecentTimewarpData;

        public SoftwareMFEncoder(VridgeSettings settings, IMFTransform mft) : base(
            settings, mft)
        {
            this.MFT = mft;
        }

        public override void BeginStreaming()
        {
            base.IsStreaming = true;
            MFT.ProcessMessage(MFTMessageType.NotifyStartOfStream, IntPtr.Zero);

            // A foreground thread, so it keeps the process alive until StopStreaming clears
            // IsStreaming. Each call starts a new thread.
            new Thread(EncodingLoop) { IsBackground = false }.Start();
        }

        public override void StopStreaming()
        {
            IsStreaming = false;

            // The loop sees the cleared flag on its next check, which comes at most about 5 ms
            // later when it is idle.
            MFT.ProcessMessage(MFTMessageType.NotifyEndOfStream, IntPtr.Zero);
        }

        protected override void EnqueueSample(IMFSample sample, int transformNumber)
        {
            lock (this.LockInputProcessing)
            {
                // If there's already an enqueued sample, the encoder can't keep up.
                if (CurrentlyEnqueuedSample != null)
                {
                    // The older sample is counted as skipped and deleted before being replaced, so
                    // only the newest frame is encoded.
                    Counters.CounterTexturesSkipped.Hit();
                    CurrentlyEnqueuedSample.Delete(true);
                }

                this.CurrentlyEnqueuedSample = sample;
                this.mostRecentTimewarpData = GetTimewarpData(sample);

                sampleWait.Set();
            }
        }

        private void EncodingLoop()
        {
            while (IsStreaming)
            {
                if (this.CurrentlyEnqueuedSample != null)
                {
                    // Input is fed before output is read, so each pass tries to pull one encoded
                    // frame for the sample just supplied.
                    ProcessInput();
                    ProcessOutput();
                }
                else
                {
                    // If nothing is enqueued, sleep for a while, but wake up the thread
                    // when a sample gets enqueued to avoid waiting up to 5 ms for it.
                    sampleWait.WaitOne(WAIT_FOR_POSSIBLE_SAMPLE_MS);
                }
            }
        }

        protected override void ProcessOutput()
        {
            IMFMediaBuffer retBuffer = null;
            IMFSample outSample = null;

            // cbSize is the buffer size the transform needs for stream 0; the memory buffer below
            // is allocated with it.
            MFT.GetOutputStreamInfo(0, out MFTOutputStreamInfo info);

            // Provide an output buffer for the MFT.
            Helpers.ThrowOnHResultError(() => MFExtern.MFCreateMemoryBuffer(info.cbSize, out retBuffer));
            Helpers.ThrowOnHResultError(() => MFExtern.MFCreateSample(out outSample));
            Helpers.ThrowOnHResultError(() => outSample.AddBuffer(retBuffer));

            MFTOutputDataBuffer[] outputDataBuffer = new MFTOutputDataBuffer[1];
            // GetIUnknownForObject adds a COM reference, which is released on both the error and
            // success paths.
            outputDataBuffer[0].pSample = Marshal.GetIUnknownForObject(outSample);
            outputDataBuffer[0].dwStreamID = 0;

            // Read output.
            int hr = MFT.ProcessOutput(MFTProcessOutputFlags.None, 1,
                outputDataBuffer, out ProcessOutputStatus status);

            // A non-zero result, including when the MFT needs more input, just drops this pass;
            // the sample and its reference are freed and nothing is emitted.
            if (hr != 0)
            {
                Logger.Info($"Output error ({hr}): \n {MFError.GetErrorText(hr)}");
                outSample.Delete(true);
                Marshal.Release(outputDataBuffer[0].pSample);
                return;
            }

            if (outputDataBuffer.Length != 1 && Debugger.IsAttached)
                Debugger.Break();

            int bufLength;
            Helpers.ThrowOnHResultError(() => retBuffer.GetCurrentLength(out bufLength));

            // Copy the data into a managed byte buffer
            retBuffer.Lock(out IntPtr internalBuffer, out _, out int retBufferLength);
            // The copy uses the length reported by Lock. The native pointer is only valid until
            // Unlock, so the copy must come first.
            var bytes = new byte[retBufferLength];
            Marshal.Copy(internalBuffer, bytes, 0, retBufferLength);
            retBuffer.Unlock();

            int extraStatusFlags = 0;
            outSample.Delete(true);

            Marshal.Release(outputDataBuffer[0].pSample);

            // Emitted with the defaults: mustBeDelivered false and no slice offsets.
            OnFrameEncoded(bytes, this.mostRecentTimewarpData);
            TextureBenchmarkController.Instance.MarkTextureEndTime(extraStatusFlags);
        }
    }
}

/*
 * Drives a hardware Media Foundation encoder transform through its asynchronous events. Each
 * incoming texture is converted to an NV12 media buffer and wrapped in a sample that carries a
 * timestamp and a 64-byte pose blob. The sample is parked in a single slot, where a newer sample
 * replaces an older one. A need-input event feeds the slot to the transform, or records the demand
 * when the slot is empty. A have-output event copies one encoded frame out of native memory and
 * passes it on with its pose data. Load must run before frames arrive, because it sets up the
 * codec API and the clock and starts streaming. LockInputProcessing guards the slot and the demand
 * count, which are shared by EnqueueSRV and the event handler.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SharpDX.Direct3D11;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.Transmission.D3D11.Transform;
using NORRARO.Vridge.Transmission.Model.External;
using static NORRARO.Vridge.Transmission.Packets.FrameData;
using NORRARO.Vridge.Transmission.Packets.Stream;
using NORRARO.Vridge.Transmission.Utils;
using Process = System.Diagnostics.Process;
using MediaFoundation;
using MediaFoundation.Misc;
using MediaFoundation.Transform;

namespace NORRARO.Vridge.Transmission.IO.Processing.Encoders.MediaFoundation
{
    /// <summary>
    /// Features hardware MF encoder worker. More or less experimental.
    /// </summary>
    internal class MFEncoder : MFEventProcessor, IDoNotReflow
    {
        #region Properties

        /// <summary>
        /// The encoder transform this instance drives. Dispose shuts it down.
        /// </summary>
        protected IMFTransform mft;

        /// <summary>
        /// The same COM object as mft, cast in Load. Only keyframe requests go through it.
        /// </summary>
        protected ICodecAPI Codec;

        /// <summary>
        /// Single slot for the newest sample not yet handed to the transform. It is null once the
        /// transform has accepted it.
        /// </summary>
        protected IMFSample CurrentlyEnqueuedSample;
        protected bool IsStreaming;

        protected readonly object LockInputProcessing = new object();
        protected readonly object LockKeyframeRequest = new object();
        /// <summary>
        /// Hijacks a random unused AMF guid to be used as a 64 byte blob which we can use to store timewarp matrices.
        /// No use for it, but not including it as a setting for the time being.
        /// </summary>
        protected Guid PoseKeyGuid = new Guid("1d480ecc-4e7d-4a96-a800-d366cd4e486f");
        /// <summary>
        /// Static, so every instance shares one count of ProcessInput failures in a row. Any
        /// success resets it to 0.
        /// </summary>
        private static int consecutiveFailures;
        /// <summary>
        /// Counts need-input events that found the slot empty. While it is above 0, EnqueueSample
        /// feeds a new sample at once instead of waiting for the next event.
        /// </summary>
        private int inputRequestsPending;
        /// <summary>
        /// Source of sample times. Load restarts it, so times count from when streaming begins.
        /// </summary>
        private Stopwatch clock = new Stopwatch();
        private readonly PixelFormatTransformer transformer;
        private readonly VridgeSettings settings;

        #endregion

        #region Construction

        protected MFEncoder(VridgeSettings settings, IMFTransform mft) : base(settings)
        {
            this.mft = mft;
            this.transformer = new PixelFormatTransformer(settings);
            this.settings = settings;
        }

        /// <summary>
        /// Creates the default HW encoder if available.
        /// </summary>
        /// <returns>A Hardware backed Mediafoundation Encoder (MFT Encoder)</returns>
        public static BaseEncoderImpl CreateMFEncoder(VridgeSettings settings)
        {
            // The controller chooses the transform. Its IsSoftware flag selects which encoder
            // class wraps it.
            var mfController = new MFController(settings);

            if(mfController.IsSoftware == false)
                return new MFEncoder(settings, mfController.MFT);

            return  new SoftwareMFEncoder(settings, mfController.MFT);
        }

        public override void Load()
        {
            this.Codec = (ICodecAPI) this.mft;
            if (this.Codec == null)
                throw new NotSupportedException("Codec API not found on MFT.");

            // Restarted here so the first sample time is close to zero.
            this.clock = Stopwatch.StartNew();

            BeginStreaming();
        }

        #endregion

        public override void EnqueueSRV(ShaderResourceView source)
        {
            // Converts the texture to NV12, wraps it in a timestamped sample and attaches the
            // pose, then hands the sample to the slot logic.
            var frame = this.transformer.TransformToNV12AsIMFMediaBuffer(source);
            var sample = this.CreateSampleFromBuffer(frame.buffer);
            this.StoreTimewarpData(sample, frame.timeWarpFrameData);
            EnqueueSample(sample, 0);
        }

        public override void Dispose()
        {
            // Streaming stops first, which detaches the event handler. Only then are the transform
            // and Media Foundation shut down.
            this.StopStreaming();
            this.transformer.Dispose();
            base.Dispose();

            (this.mft as IMFShutdown)?.Shutdown();
            Helpers.ThrowOnHResultError(() => MFExtern.MFShutdown());

            // A sample the transform never consumed is released last.
            this.CurrentlyEnqueuedSample?.Delete();
            Logger.Info("Stopping MF encoder.");
        }

        public override void NotifyFramesDropped(int firstFrameIdx, int lastFrameIdx)
        {
            // Any reported drop leads to a keyframe request, whatever the frame range.
            this.RequestKeyframe();
        }

        protected virtual void EnqueueSample(IMFSample sample, int transformNumber)
        {
            lock (this.LockInputProcessing)
            {
                // An older sample still waiting is counted as skipped and freed, so only the
                // newest frame gets encoded.
                if (this.CurrentlyEnqueuedSample != null)
                {
                    Counters.CounterTexturesSkipped.Hit();
                    this.CurrentlyEnqueuedSample.Delete();
                }
                this.CurrentlyEnqueuedSample = sample;

                // A need-input event already found the slot empty, so feed now. The lock is
                // re-entrant, so ProcessInput can take it again on this thread.
                if (this.inputRequestsPending > 0)
                {
                    this.ProcessInput();
                }
            }
        }

        protected void ProcessInput(IMFSample sampleDirectOverride = null)
        {
            // This path bypasses the slot, the lock and the demand count. The sample is deleted
            // after the call whatever the result, and a failure is only logged.
            if (sampleDirectOverride != null)
            {
                var result= this.mft.ProcessInput(0, sampleDirectOverride, 0);
                sampleDirectOverride?.Delete();
                if(result != 0)
                    Logger.Info($"{result} {MFError.GetErrorText(result)}");
                return;
            }

            lock (this.LockInputProcessing)
            {
                try
                {
                    // With nothing to encode, the demand is recorded so the next EnqueueSample
                    // feeds immediately.
                    if (this.CurrentlyEnqueuedSample == null)
                    {
                        this.inputRequestsPending++;
                        Counters.CounterMissedSamples.Hit();
                        return;
                    }

                    // The keyframe request is applied through the codec API just before the sample
                    // it should affect.
                    if (this.IsKeyFrameRequested)
                    {
                        this.Codec.RequestKeyframe();
                        this.IsKeyFrameRequested = false;
                    }

                    Helpers.ThrowOnHResultError(() => this.mft.ProcessInput(0, this.CurrentlyEnqueuedSample, 0));
                    
                    consecutiveFailures=0;
                    this.CurrentlyEnqueuedSample.Delete();
                    this.CurrentlyEnqueuedSample = null;
                    
                    // One recorded demand is consumed. The clamp is needed because an event that
                    // found a sample waiting never incremented the count, so it would otherwise go
                    // negative.
                    this.inputRequestsPending--;
                    if (this.inputRequestsPending < 0) this.inputRequestsPending = 0;
                    
                }
                catch (Exception ex)
                {
                    Counters.CounterEncoderFull.Hit();
                    Logger.Error($"Processing error, code: {ex.HResult:X}: \n" + ex);

                    // The check uses the value before the increment. Failures 1 to 6 see 0 to 5
                    // and carry on; the 7th sees 6 and is reported as fatal. On any failure the
                    // sample stays in the slot for the next attempt.
                    if (consecutiveFailures++ > 5)
                    {
                        Logger.Fatal("Can't recover from invalid encoder state. Crashing.");
                        DiagnosticHelper.HandleException(ex, ProblemSeverity.FatalControlled);
                    }

                    if (ex.HResult == unchecked((int)0xC00D6D76))
                    {
                        Logger.Info("Attempting to recover from encoder error, consecutive errors: " + consecutiveFailures);
                        // The second argument grows by 500 per failure in a row. After the third
                        // failure it is 2000 + 3 × 500 = 3500.
                        Router.Instance.UseEncoder(true, 2000 + (consecutiveFailures * 500));
                    }
                }
            }
        }
        protected virtual void ProcessOutput()
        {
            IMFSample mfSample;
            IMFMediaBuffer outBuffer;
            var outputDataBuffer = new MFTOutputDataBuffer[1];

            // Asks for one output buffer on stream 0 without supplying a sample, so the sample
            // pointer in the returned struct comes from the transform.
            var res = this.mft.ProcessOutput(0, 1, outputDataBuffer, out var status);

            if (res != 0)
            {
                Logger.Info($"Output error ({res}): \n {MFError.GetErrorText(res)}");
                // On this result code the output type is renegotiated: the first available type is
                // set, and no frame is read this round.
                if (res == unchecked((int)0xC00D6D61))
                {
                    mft.GetOutputAvailableType(0, 0, out IMFMediaType type);
                    mft.SetOutputType(0, type, 0);
                    Logger.Info("Reconfiguring encoder to new output type.");
                }
                return;
            }
            
            //Copy this data out of the native space/mem
            if (outputDataBuffer.Length != 1 && Debugger.IsAttached)
            {
                Debugger.Break();
            }

            var outputData = outputDataBuffer[0];

            // The sample pointer is wrapped as a managed object. The wrapper is deleted and the
            // native pointer released separately below.
            mfSample = Marshal.GetUniqueObjectForIUnknown(outputData.pSample) as IMFSample;
            mfSample.GetBufferByIndex(0, out outBuffer);
            
            int bufLength = 0;
            Helpers.ThrowOnHResultError(()=> outBuffer.GetCurrentLength(out bufLength));

            // The copy length is the current length reported by Lock, and the buffer is unlocked
            // right after the copy.
            outBuffer.Lock(out IntPtr bufferStart, out int max, out int cur);
            var data=new byte[cur];
            Marshal.Copy(bufferStart, data, 0, cur);
            outBuffer.Unlock();
            
            // The pose blob is read before the sample is freed.
            var twData = this.GetTimewarpData(mfSample);
            
            mfSample.Delete();

            Marshal.Release(outputData.pSample);
            this.OnFrameEncoded(data, twData);
        }

        protected IMFSample CreateSampleFromBuffer(IMFMediaBuffer buffer)
        {
            IMFSample pSample = null;
            // Milliseconds times 10,000 gives 100 ns units, so 1,500 ms becomes 15,000,000.
            // Resolution is whole milliseconds.
            var sampleTime = this.clock.ElapsedMilliseconds * 10_000L;
            Helpers.ThrowOnHResultError(() => MFExtern.MFCreateSample(out pSample));
            Helpers.ThrowOnHResultError(() => pSample.AddBuffer(buffer));
            Helpers.ThrowOnHResultError(() => pSample.SetSampleTime(sampleTime));
            // One frame's time in the same 100 ns units; at 60 FPS it is 166,666.
            Helpers.ThrowOnHResultError(() => pSample.SetSampleDuration(10_000_000L / settings.FPS));
            return pSample;
        }

        protected TimeWarpFrameData GetTimewarpData(IMFSample sample)
        {
            // Sixteen floats, 64 bytes, a 4x4 matrix. Returns null when the sample carries no blob
            // under the key, or reading it fails.
            var buf = new byte[sizeof(float) * 16];
            if (sample.GetBlob(PoseKeyGuid, buf, buf.Length, out int size) != 0)
            {
                return null;
            }

            return new TimeWarpFrameData(buf);
        }
        protected void StoreTimewarpData(IMFSample sample, TimeWarpFrameData twData)
        {
            // Without pose data no blob is set, so GetTimewarpData returns null for that frame's
            // output.
            if (twData == null) return;
            var buf = new byte[sizeof(float) * 16];
            // Copies 64 bytes from PoseMatrix, which therefore must hold at least 16 floats.
            System.Buffer.BlockCopy(twData.PoseMatrix, 0, buf, 0, buf.Length);
            sample.SetBlob(PoseKeyGuid, buf, buf.Length);
        }

        #region Event processor implementation

        public virtual void BeginStreaming()
        {
            // The handler is attached before the listener starts, so the need-input events that
            // follow the start of stream find it.
            this.EventRaised += MFEncoder_EventRaised;
            this.mft.ProcessMessage(MFTMessageType.NotifyStartOfStream, IntPtr.Zero);
            this.StartListeningToEvents(this.mft);
            this.IsStreaming = true;
        }

        public virtual void StopStreaming()
        {
            // Undoes BeginStreaming in reverse: the handler is detached and the listener stopped
            // before end of stream is signalled.
            this.EventRaised -= MFEncoder_EventRaised;
            this.StopListeningToEvents();

            this.mft.ProcessMessage(MFTMessageType.NotifyEndOfStream, IntPtr.Zero);
            this.IsStreaming = false;
        }
        #endregion
        
        private void MFEncoder_EventRaised(object sender, MFEventArgs e)
        {
            // A need-input event feeds the slot and a have-output event drains one frame. Errors
            // are only logged, and other event types are ignored.
            switch (e.Type)
            {
                case MediaEventType.METransformNeedInput:
                    this.ProcessInput();
                    break;
                case MediaEventType.METransformHaveOutput:
                    this.ProcessOutput();
                    break;
                case MediaEventType.MEError:
                    Logger.Error("Error: " + MFError.GetErrorText(e.StatusCode));
                    break;
            }
        }
    }
}

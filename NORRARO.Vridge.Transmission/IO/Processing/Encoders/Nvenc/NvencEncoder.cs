/*
 * Two encoders that call native NVENC libraries through P/Invoke. NvencEncoder encodes
 * synchronously inside EnqueueSRV. Under nativeLock it scales the source into a shared BGRA
 * texture at the aligned resolution, encodes it by handle, and copies the bitstream and slice
 * offsets out of native memory. It then frees that memory and reports the frame with its keyframe
 * flag. Keyframes come from a countdown counter plus frame-loss notices sent to the native side.
 * LegacyNvencEncoder converts frames to NV12 byte arrays on the caller's thread. It hands them
 * through a single slot guarded by frameSwapLock to a dedicated background thread that encodes.
 * Dispose wakes and joins that thread before calling native Stop.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using SharpDX.DXGI;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.Transmission.D3D11;
using NORRARO.Vridge.Transmission.D3D11.Transform;
using NORRARO.Vridge.Transmission.Model.External;
using static NORRARO.Vridge.Transmission.Packets.FrameData;
using NORRARO.Vridge.Transmission.Packets.Stream;
using NORRARO.Vridge.Transmission.Utils;
using Process = System.Diagnostics.Process;
using SharpDX.Direct3D11;
using NORRARO.Vridge.Transmission.IO.Capture.Sources.Vr;
using SharpDX.Mathematics.Interop;
using BindFlags = SharpDX.Direct3D11.BindFlags;
using CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags;
using ResourceOptionFlags = SharpDX.Direct3D11.ResourceOptionFlags;
using ResourceUsage = SharpDX.Direct3D11.ResourceUsage;

namespace NORRARO.Vridge.Transmission.IO.Processing.Encoders.Nvenc
{
    internal class NvencEncoder : BaseEncoderImpl, IDoNotReflow
    {
        #region Types

        /// <summary>
        /// Signature of the native log callback, which is marshalled as a function pointer.
        /// </summary>
        private delegate void LogCallback(string msg);

        #endregion

        #region Properties

        private const string ImportPath = "lib/x64/NORRARO.Vridge.Encoders.Nvenc2020.dll";
        /// <summary>
        /// Held in a static field so the delegate passed as a function pointer is not collected
        /// while native code may still call it.
        /// </summary>
        private static readonly LogCallback nvEncLogger = Logger.NVWriteLine;

        private readonly VridgeSettings settings;



        private readonly ScalingTransformer transformer;
        /// <summary>
        /// Decremented after each frame that produces output. A frame is requested as a keyframe
        /// while the counter is positive and a multiple of 60. After RequestKeyframe sets it to
        /// 300, that happens at 300, 240, 180, 120 and 60, which is five requests over the next 300
        /// frames.
        /// </summary>
        private int keyframeRequestedCounter = 10;
        private readonly CodecType codec;


        /// <summary>
        /// Serializes every call into the native library made by Load, Dispose, EnqueueSRV,
        /// RequestKeyframe and NotifyFramesDropped.
        /// </summary>
        private readonly object nativeLock = new object();

        #endregion

        public NvencEncoder(VridgeSettings settings) : base(settings)
        {
            this.settings = settings;
            // Target of the scaling pass. It is BGRA at the aligned resolution and created with a
            // shared keyed mutex, so the native side can open it from the handle passed as
            // texSharedHandle.
            transformer = new ScalingTransformer(new Texture2DDescription()
            {
                Format = Format.B8G8R8A8_UNorm,
                ArraySize = 1,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                Height = settings.ResolutionAligned.Height,
                Width = settings.ResolutionAligned.Width,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.SharedKeyedmutex,
                SampleDescription = new SampleDescription(1,0),
                Usage = ResourceUsage.Default
            }, settings);
        }

        public override void Load()
        {
            try
            {
                lock (nativeLock)
                {
                    // The HEVC flag comes from the codec setting, and the adapter id is that of
                    // the GPU context in use.
                    NativeStart(settings.ResolutionAligned.Width, settings.ResolutionAligned.Height,
                        settings.BitrateMbps,
                        settings.FPS, nvEncLogger,
                        settings.VideoNvencIntraRefreshPeriod,
                        settings.VideoNvencIntraRefreshDuration,
                        settings.Codec == SharedUtils.Settings.Enums.EncoderCodec.HEVC, 
                        GPUContext.Instance.UsedAdapterId);
                }
                Logger.Info("NVENC init successful.");
            }
            catch
            {
                // Any exception is replaced by a NativeException carrying the buffered native log
                // lines.
                throw new NativeException("NVENC init error", Logger.NvencLogBuffer.ToList());
            }
        }

        public override void Dispose()
        {
            lock (nativeLock)
            {
                // Called under the lock, so stopping cannot overlap an encode or a loss notice.
                NativeStop();
            }
            base.Dispose();
            transformer.Dispose();
        }
        
        [DllImport(ImportPath, CallingConvention = CallingConvention.Cdecl, PreserveSig = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int NativeStart(int width, int height, int bitrateMbps, int fps, [MarshalAs(UnmanagedType.FunctionPtr)] LogCallback func, int intraRefreshPeriod, int intraRefreshDuration, bool useHEVC, long adapterId);

        [DllImport(ImportPath, CallingConvention = CallingConvention.Cdecl, PreserveSig = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int NativeStop();

        /// <summary>
        /// The native side returns the bitstream and the slice offset array in memory that
        /// EnqueueSRV frees with Marshal.FreeHGlobal after copying.
        /// </summary>
        [DllImport(ImportPath, CallingConvention = CallingConvention.Cdecl, PreserveSig = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int NativeEncodeFrameRgb(IntPtr texSharedHandle, int frameIndex, bool isSpsRequested, ref IntPtr frameH264Bytes, out int frameH264BytesCount, ref IntPtr sliceOffsets, out int sliceCount);




        public override void EnqueueSRV(ShaderResourceView source)
        {         
            var clk = Stopwatch.StartNew();
            lock (nativeLock)
            {
                try
                {
                    // Pose data travels only with warpable sources; otherwise it is null.
                    TimeWarpFrameData twData = (source as WarpableShaderResourceView)?.TimeWarpFrameData;
                    var frame = transformer.TransformScalingOnly(source);
                    IntPtr pBufH264Frame = IntPtr.Zero;
                    IntPtr sliceOffsets = IntPtr.Zero;

                    var isRequestInsertKeyFrame = ((keyframeRequestedCounter > 0) && (keyframeRequestedCounter % 60) == 0);
                    byte[] encoded = null;
                    NativeEncodeFrameRgb(frame.texPtr, 0, isRequestInsertKeyFrame, ref pBufH264Frame,
                        out var frameSize, ref sliceOffsets, out var sliceCount);
                    // A zero-size result emits nothing and leaves the counter unchanged, so the
                    // next frame gets the same keyframe decision.
                    if (frameSize == 0) return;
                        
                    // Slice offsets are copied as ints. The array is null when the encoder reports
                    // no slices.
                    var slices = sliceCount == 0 ? null : new int[sliceCount];
                    if (sliceCount != 0)
                    {
                        Marshal.Copy(sliceOffsets, slices, 0, sliceCount);
                        Marshal.FreeHGlobal(sliceOffsets);
                    }
                    keyframeRequestedCounter--;
                    encoded = new byte[frameSize];
                    Marshal.Copy(pBufH264Frame, encoded, 0, encoded.Length);
                    Marshal.FreeHGlobal(pBufH264Frame);
                    // The keyframe flag and the slice offsets are passed on with the bytes.
                    OnFrameEncoded(encoded, twData, isRequestInsertKeyFrame, slices);

                    clk.Stop();
                }
                catch (System.Runtime.InteropServices.SEHException exSeh)
                {
                    // A structured exception from native code is rethrown with the buffered native
                    // log.
                    throw new NativeException("Nvenc frame error", Logger.NvencLogBuffer.ToList());
                }
            }
        }

        public override void RequestKeyframe()
        {
            // Restarts the countdown. Once past frame 25, the native side is also told the last 20
            // frames were lost: at frame 100 that is 80 to 100.
            keyframeRequestedCounter = 300;
            if (this.CurrentFrameIdx > 25)
            {
                lock (nativeLock)
                {
                    NativeNotifyFrameLoss(this.CurrentFrameIdx - 20, this.CurrentFrameIdx);
                }
            }
        }

        public override void NotifyFramesDropped(int firstFrameIdx, int lastFrameIdx)
        {
            //Don't allow sending the first frame as a anchor. This is a safeguard from buggy calls.
            if (firstFrameIdx > lastFrameIdx)
                firstFrameIdx = 0;

            //By setting it to 300, and encoding we can make sure we get a keyframe out
            if (firstFrameIdx > CurrentFrameIdx || firstFrameIdx < (CurrentFrameIdx - 16) || lastFrameIdx - firstFrameIdx > 16)
            {
                RequestKeyframe();
                return;
            }
            
            lock (nativeLock)
            {
                NativeNotifyFrameLoss(firstFrameIdx, lastFrameIdx);
            }
        }
        

        [DllImport(ImportPath, CallingConvention = CallingConvention.Cdecl, PreserveSig = true)]
        [SuppressUnmanagedCodeSecurity]
        static extern int NativeNotifyFrameLoss(int firstFrameIdx, int lastFrameIdx);
    }

    /// <summary>
    /// Legacy nVidia NVENC encoder. Deprecated in favour of sdk 9.1.
    /// </summary>
    internal class LegacyNvencEncoder : BaseEncoderImpl, IDoNotReflow
    {
        #region Types

        private delegate void LogCallback(string msg);

        #endregion

        #region Properties

        /// <summary>
        /// Describes whether the encoder is running, if false the encoder is shutting down.
        /// </summary>
        private bool isRunning;

        /// <summary>
        /// Set by Dispose, so an exception raised by the loop during shutdown is logged instead of
        /// rethrown.
        /// </summary>
        private bool isDisposing;
        private int inputRequestsPending;
        /// <summary>
        /// Single slot holding the newest NV12 buffer and its pose. It is null when nothing is
        /// waiting.
        /// </summary>
        private (byte[] bitmap, TimeWarpFrameData twData)? awaitingFrame;

        /// <summary>
        /// Needed since nvEnc requires the same thread for init and uninit, so aync methods won't cut it.
        /// </summary>
        private Thread encodingThread;

        /// <summary>
        /// Abuse this so we can reject only the current frames, but if we never enter will will just process frames indefinitely.
        /// </summary>
        private AutoResetEvent newFrameReadyForEncoding = new AutoResetEvent(false);

        private readonly VridgeSettings settings;
        private bool skipFlag = true;
        /// <summary>
        /// SpinWait would slam our CPU too hard for too long, we need some middle ground though, since we can't afford the thread switching
        /// for locks most of the time.
        /// </summary>        
        private readonly object frameSwapLock = new object();
        private Stopwatch sw = new Stopwatch();

        /// <summary>
        /// Produces NV12 byte arrays taken from a shared buffer pool. Each must go back to
        /// BufferManager after use.
        /// </summary>
        private readonly PixelFormatTransformer transformer;

        private const string importPath = "lib/x64/NORRARO.Vridge.Encoders.Nvenc.dll";
        private static readonly LogCallback nvEncLogger = Logger.NVWriteLine;

        #endregion

        public LegacyNvencEncoder(VridgeSettings settings) : base(settings)
        {
            this.settings = settings;
            this.transformer = new PixelFormatTransformer(settings);
        }

        public override void Load()
        {
            // A background thread does not keep the process alive. It starts only after Init
            // succeeds and isRunning is set, since the loop exits as soon as the flag is false.
            encodingThread = new Thread(EncodingLoop) {IsBackground = true};
            try
            {
                Init(settings.ResolutionAligned.Width, settings.ResolutionAligned.Height, settings.BitrateMbps,
                    settings.FPS, nvEncLogger);
                isRunning = true;
                encodingThread.Start();
                Logger.Info("NVENC init successful.");
            }
            catch(Exception ex)
            {
                Logger.Error("NVENC INIT ERR" + ex);
                throw;
            }
        }

        /// <summary>
        /// Destroy the thread when it terminates
        /// </summary>
        ~LegacyNvencEncoder()
        {
            // Only clears the flag. A loop blocked in WaitOne notices it after its next wake-up.
            isRunning = false;
        }

        [DllImport(importPath, CallingConvention = CallingConvention.Cdecl, PreserveSig = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern void Init(int width, int height, int bitrateMbps, int fps, [MarshalAs(UnmanagedType.FunctionPtr)] LogCallback func);


        [DllImport(importPath, CallingConvention = CallingConvention.Cdecl, PreserveSig = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int EncodeFrameNV12(IntPtr frameData, ref IntPtr pOutH264Frame, out int pOutH264FrameSize);

        [DllImport(importPath, CallingConvention = CallingConvention.Cdecl, PreserveSig = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int ForceKeyFrame();

        [DllImport(importPath, CallingConvention = CallingConvention.Cdecl, PreserveSig = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int Stop();

        /// <summary>
        /// Make a thread, this makes sure we use the same thread for encoding,
        /// an inherent requirement of NVENC, this also abstracts all calls to NVENC
        /// so we can be shure no other thread can accidentally call into NVENC
        /// </summary>
        private unsafe void EncodingLoop()
        {
            Logger.Info("Using NVENC");
            try
            {
                while (isRunning)
                {
                    // Blocks until EnqueueSRV or Dispose signals. Several signals before the wait
                    // collapse into one wake-up, which is fine because the slot holds only the
                    // newest frame.
                    newFrameReadyForEncoding.WaitOne();

                    if (isRunning == false)
                        break; //Break out right away if we are no longer running, we could still be disposing the queue when this happens

                    // The slot is emptied under the lock, so EnqueueSRV can refill it while this
                    // frame is encoding.
                    Monitor.Enter(frameSwapLock);
                    var lastAwaitingFrame = awaitingFrame;
                    awaitingFrame = null;
                    Monitor.Exit(frameSwapLock);

                    if (lastAwaitingFrame != null)
                    {
                        // The keyframe is forced before the encode call so it applies to this
                        // frame.
                        if (IsKeyFrameRequested)
                        {
                            ForceKeyFrame();
                            IsKeyFrameRequested = false;
                        }
                        
                        int frameSize = 0;
                        IntPtr pBuffH264Frame = IntPtr.Zero;
                        var res = 0;
                        
                        // Pins the array so its address can be passed to native code. The buffer
                        // goes back to the pool right after the call.
                        fixed (byte* texMemPtr = lastAwaitingFrame.Value.bitmap)
                        {
                            res = EncodeFrameNV12((IntPtr) texMemPtr, ref pBuffH264Frame, out frameSize);
                            //texMemPtr can now be og/c'ed
                            PixelFormatTransformer.BufferManager.ReturnBuffer(lastAwaitingFrame.Value.bitmap);
                            if (res != 0)
                            {
                                DiagnosticHelper.HandleException(new Exception("NVENC failed with error: " + res), ProblemSeverity.FatalControlled);
                                // No output was written: the frame is dropped.
                                continue;
                            }
                        }
                        
                        // A byte has size 1, so the array length equals frameSize.
                        var encoded = new byte[frameSize / Marshal.SizeOf(typeof(byte))];
                        Marshal.Copy(pBuffH264Frame, encoded, 0, encoded.Length);

                        // Native output memory is freed once copied.
                        Marshal.FreeHGlobal(pBuffH264Frame);
                        OnFrameEncoded(encoded, lastAwaitingFrame.Value.twData);
                        sw.Stop();
                        sw.Reset();
                    }
                }
            }
            catch (Exception e)
            {
                // Outside disposal the exception is rethrown, which ends the encoding thread.
                if (isDisposing)
                    Logger.Error("Encountered encoder exception but was already disposing: " + e);
                else throw;
            }
        }


        public override void EnqueueSRV(ShaderResourceView source)
        {
            sw.Start();
            // NV12 conversion runs on the caller's thread outside the lock, so only the slot swap
            // is locked.
            var frame = this.transformer.TransformToNV12AsByteArr(source);
            lock (frameSwapLock)
            {
                // A frame not yet taken by the loop is dropped: its buffer returns to the pool and
                // it is counted as skipped.
                if (awaitingFrame != null)
                {
                    Counters.CounterTexturesSkipped.Hit();
                    PixelFormatTransformer.BufferManager.ReturnBuffer(awaitingFrame.Value.bitmap);
                }
                this.awaitingFrame = (frame.bitmap, frame.timeWarpFrameData);
            }

            // Signalled after the lock is released, so the loop can take the slot without waiting.
            newFrameReadyForEncoding.Set();
        }

        public override void NotifyFramesDropped(int firstFrameIdx, int lastFrameIdx)
        {
            // Every reported drop leads to a keyframe request, which the loop applies before its
            // next encode.
            RequestKeyframe();
        }

        public override void Dispose()
        {
            // The loop is woken and waited for, so native Stop runs on the calling thread once no
            // frame is being encoded and none can be after.
            isRunning = false;
            isDisposing = true;
            newFrameReadyForEncoding.Set();
            if (encodingThread != null && encodingThread.IsAlive) encodingThread.Join();
            Stop();
            transformer.Dispose();
            base.Dispose();
        }
    }
}

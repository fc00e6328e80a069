/*
 * Base class for video encoder implementations. It keeps the settings, the running frame index, a
 * pending-keyframe flag and the callback that receives finished frames. Subclasses load
 * themselves, take textures through EnqueueSRV and report encoded bytes through OnFrameEncoded.
 * OnFrameEncoded wraps the bytes in a FrameData and hands it to the callback set by
 * SetOnEncodeCallback. RequestKeyframe only sets the flag, at most once per second.
 */
using SharpDX.Direct3D11;
using System;
using System.Buffers;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.Transmission.Packets;
using NORRARO.Vridge.Transmission.Packets.Stream;

namespace NORRARO.Vridge.Transmission.IO.Processing.Encoders
{
    internal abstract class BaseEncoderImpl : IDisposable
    {
        protected bool IsKeyFrameRequested;

        protected int CurrentFrameIdx;

        private readonly VridgeSettings initSettings;

        private VideoEncoder.FrameProcessedArgs onFrameReady;

        // throttle - Counters.KeyframesRequestedPerSec
        private DateTime lastKeyframeRequested = DateTime.Now;

        protected BaseEncoderImpl(VridgeSettings settings)
        {
            this.initSettings = settings;
        }

        public virtual void Dispose()
        {
            onFrameReady = null;
        }
        public abstract void EnqueueSRV(ShaderResourceView source);

        /// <summary> Prepares encoder. </summary>
        public abstract void Load();

        /// <summary> Mark frames as dropped immediately. If not supported than do nothing. </summary>
        public abstract void NotifyFramesDropped(int firstFrameIdx, int lastFrameIdx);

        public void SetOnEncodeCallback(VideoEncoder.FrameProcessedArgs callback)
        {
            this.onFrameReady = callback;
        }

        /// <summary> Generate keyframe (full image not based on previous frame). </summary>
        public virtual void RequestKeyframe()
        {
            // The request is ignored while one is still pending or within one second of the last
            // one. For example, with the last request at 10:00:00.0, a call at 10:00:00.8 gives
            // 10:00:01.0 >= now and returns. Since the timestamp starts at construction, requests
            // in the first second are ignored too.
            if (IsKeyFrameRequested || lastKeyframeRequested.AddSeconds(1) >= DateTime.Now)
                return;
            
            IsKeyFrameRequested = true;
            lastKeyframeRequested = DateTime.Now;
            Counters.KeyframesRequestedPerSec.Hit();
        }

        protected void OnFrameEncoded(byte[] frameBuffer, TimeWarpFrameData timeWarpFrameData,
            bool mustBeDelivered = false, int[] frameSliceOffsets = null)
        {
            // Any codec other than H264 is reported as H265.
            var codec = this.initSettings.Codec != EncoderCodec.H264
                ? FrameData.CodecType.H265
                : FrameData.CodecType.H264;

            var frame = FrameData.CreateAsVideoFrame(frameBuffer, codec, this.initSettings.ResolutionAligned.Width,
                this.initSettings.ResolutionAligned.Height, mustBeDelivered);

            frame.TimeWarpFrameData = timeWarpFrameData;
            // Post-increment, so frames are numbered 0, 1, 2 and so on unless a subclass changes
            // the counter. NotifyFramesDropped ranges refer to these numbers.
            frame.FrameIndex = CurrentFrameIdx++;
            frame.SliceOffsets = frameSliceOffsets;

            // Before SetOnEncodeCallback, or after Dispose, the callback is null and the frame is
            // silently discarded.
            this.onFrameReady?.Invoke(frame);
        }
    }
}

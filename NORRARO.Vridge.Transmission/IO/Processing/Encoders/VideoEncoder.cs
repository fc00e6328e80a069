/*
 * Owns one encoder implementation at a time and forwards textures to it. The constructor loads the
 * preferred encoder. LoadEncoder disposes the current one, adjusts a settings snapshot, builds an
 * implementation by type and retries with fallbacks from the compatibility handler.
 * EnqueueProcessing switches between direct and legacy Nvidia encoders as the adapter state
 * changes. Encoded frames flow from the implementation's callback to OnFrameEncoded and out
 * through the FrameEncoded event. Client frame statistics turn into keyframe requests or drop
 * notifications.
 */
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Threading;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.Transmission.D3D11;
using NORRARO.Vridge.Transmission.IO.Processing.Encoders.MediaFoundation;
using NORRARO.Vridge.Transmission.IO.Processing.Encoders.Nvenc;
using NORRARO.Vridge.Transmission.Packets;
using NORRARO.Vridge.Transmission.Packets.Stream;

namespace NORRARO.Vridge.Transmission.IO.Processing.Encoders
{
    internal class VideoEncoder
    {
        internal delegate void FrameProcessedArgs(FrameData frame);

        /// <summary>
        /// The retry loop rethrows once retryCount passes 10, that is, on the eleventh failed load.
        /// </summary>
        private const int MAX_CRASH_RETRIES = 10;

        private BaseEncoderImpl encoderImpl;

        /// <summary>
        /// False while an encoder is loading and after Dispose. It gates textures and keyframe
        /// requests, but not OnFrameStatsDelivered.
        /// </summary>
        private bool isAcceptingInput;

        private EncoderCompatibilityHandler compatibilityHandler;

        public event FrameProcessedArgs FrameEncoded;

        public VideoEncoder()
        {
            compatibilityHandler = new EncoderCompatibilityHandler();
            LoadEncoder(VridgeSettings.Current.PrefEncoder);
        }

        public void Dispose()
        {
            isAcceptingInput = false;

            // Try to prevent crashes from textures/frames being handed to disposed encoders.
            FrameEncoded = null;
            Thread.Sleep(100);
            encoderImpl.Dispose();
        }

        public void EnqueueProcessing(ShaderResourceView source)
        {
            if (!isAcceptingInput)
                return;
            
            // Dynamically change between direct and indirect if first adapter breaks.
            if (encoderImpl is NvencEncoder && !GPUContext.Instance.NvidiaAdapterInUse)
            {
                SharedLogger.Debug("Switching to indirect Nvidia encoder.");
                LoadEncoder(EncoderType.LegacyNVENC);
                SharedLogger.Debug("Switch complete.");
            }
            
            // Switches back to direct only if the user did not choose LegacyNVENC and NVENC is not
            // banned. Both switches run on the caller's thread, and a failed LoadEncoder throws
            // out of this call.
            if (encoderImpl is LegacyNvencEncoder
                && GPUContext.Instance.NvidiaAdapterInUse
                && VridgeSettings.Current.PrefEncoder != EncoderType.LegacyNVENC
                && !compatibilityHandler.IsBanned(EncoderType.NVENC))
            {
                SharedLogger.Debug("Switching to direct Nvidia encoder.");
                LoadEncoder(EncoderType.NVENC);
                SharedLogger.Debug("Switch complete.");
            }

            encoderImpl.EnqueueSRV(source);
        }

        public void RequestKeyframe()
        {
            if (!isAcceptingInput)
                return;

            encoderImpl.RequestKeyframe();
        }

        public void OnFrameStatsDelivered(FrameClientStats data)
        {
            // Frames the client received need no action.
            if (data.WasReceived)
                return;

            // A first index of -1 gives no frame range, so a full keyframe is requested instead.
            // Otherwise the range is reported only when frame invalidation is enabled.
            if (data.FirstFrameIdx == -1)
            {
                encoderImpl.RequestKeyframe();
            }
            else if (VridgeSettings.Current.VideoNvencFrameInvalidation)
            {
                encoderImpl.NotifyFramesDropped(data.FirstFrameIdx, data.LastFrameIdx);
            }
        }

        private void LoadEncoder(EncoderType type)
        {
            isAcceptingInput = false;
            encoderImpl?.Dispose();

            // The adjustments below are made on this snapshot. FixEncoderSettings later changes
            // PrefEncoder on the same object.
            var settings = VridgeSettings.Snapshot();

            // VS30 Hack
            if (settings.MostRecentDevice != null && settings.MostRecentDevice.Type == DeviceType.VSXL)
            {
                settings.Codec = EncoderCodec.H264;
            }

            // Enforce legacy Nvidia on Windows 7
            if (settings.PrefEncoder == EncoderType.NVENC && HardwareInfo.IsWin7)
            {
                SharedLogger.Info("Legacy OS detected (Windows 7). Switching NVENC->LegacyNVENC.");
                settings.PrefEncoder = EncoderType.LegacyNVENC;
                // type is updated as well, because a caller can pass a type that differs from
                // settings.PrefEncoder.
                type = EncoderType.LegacyNVENC;
            }

            SharedLogger.Info("Encoder starting with " + settings);
            int retryCount = 0;
            while (true)
            {
                switch (type)
                {
                    // NVENC without an Nvidia adapter in use falls through to the legacy
                    // implementation. Every other type goes to the Media Foundation factory.
                    case EncoderType.NVENC when GPUContext.Instance.NvidiaAdapterInUse:
                        encoderImpl = new NvencEncoder(settings);
                        break;
                    case EncoderType.NVENC:
                    case EncoderType.LegacyNVENC:
                        encoderImpl = new LegacyNvencEncoder(settings);
                        break;
                    default:
                        encoderImpl = MFEncoder.CreateMFEncoder(settings);
                        break;
                }

                try
                {
                    encoderImpl.Load();
                    // The callback is attached only after Load succeeds, and input is accepted
                    // only after both steps.
                    encoderImpl.SetOnEncodeCallback(OnFrameEncoded);
                    isAcceptingInput = true;
                }
                catch (Exception ex)
                {
                    try { encoderImpl.Dispose(); }
                    catch (Exception cleanupEx) { SharedLogger.Warn($"Cascading error during cleanup: {cleanupEx}"); }

                    retryCount++;

                    // The crash is recorded under settings.PrefEncoder, not type. For example,
                    // when EnqueueProcessing requests LegacyNVENC while the preference is NVENC,
                    // the first failure is logged against NVENC.
                    compatibilityHandler.LogCrash(settings.PrefEncoder, ex);

                    var hasWorkingEncoder = compatibilityHandler.FixEncoderSettings(settings);
                    // The next attempt uses whatever fallback FixEncoderSettings chose.
                    type = settings.PrefEncoder;

                    // The rethrow leaves encoderImpl disposed and isAcceptingInput false, so later
                    // textures and keyframe requests are ignored.
                    if (!hasWorkingEncoder || retryCount > MAX_CRASH_RETRIES)
                        throw;

                    continue;
                }

                break;
            }
        }

        private void OnFrameEncoded(FrameData frame)
        {
            this.FrameEncoded?.Invoke(frame);
        }
    }
}

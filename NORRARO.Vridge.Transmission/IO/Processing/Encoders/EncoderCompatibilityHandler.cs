/*
 * Keeps a per-instance record of encoder crashes and bans any encoder that crashes too often.
 * FixEncoderSettings moves the settings' preferred encoder one step down a fallback chain when the
 * current one is banned. VideoEncoder.LoadEncoder calls LogCrash and then FixEncoderSettings after
 * each failed load. The ban set only grows, so a ban lasts as long as the handler instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;

namespace NORRARO.Vridge.Transmission.IO.Processing.Encoders
{
    /// <summary> Prevents encoders from crashing. </summary>
    public class EncoderCompatibilityHandler
    {
        /// <summary>
        /// An encoder is banned once it has 4 crashes within 30 seconds among the 10 most recent
        /// entries in the crash list.
        /// </summary>
        private const int maxCrashesPerTime = 4;

        /// <summary>
        /// Newest first, capped at 20 entries.
        /// </summary>
        private readonly List<(EncoderType encoderType, DateTime time)> recentCrashes =
            new List<(EncoderType encoderType, DateTime time)>();

        private readonly HashSet<EncoderType> bannedEncoders = new HashSet<EncoderType>();

        public EncoderCompatibilityHandler()
        {
            // There's no default optix support for legacy machines.
            if (HardwareInfo.IsWin7)
                bannedEncoders.Add(EncoderType.NVENC);
        }

        /// <summary> Will either return true and switch <see cref="VridgeSettings.PrefEncoder"/> to something that works. Otherwise false. </summary>
        public bool FixEncoderSettings(VridgeSettings cfg)
        {
            // An unbanned preferred encoder is left unchanged.
            if (!IsBanned(cfg.PrefEncoder))
                return true;

            // Intentional fallthrough
            if (cfg.Codec == EncoderCodec.H264)
            {
                // Windows 7 doesn't support direct nvidia, legacy fallback.
                if (cfg.PrefEncoder == EncoderType.NVENC)
                {
                    LogDegradation(cfg.PrefEncoder, EncoderType.LegacyNVENC);
                    cfg.PrefEncoder = EncoderType.LegacyNVENC;
                    return true;
                }

                // Past this point, any encoder other than NVENC has no fallback off Windows 10.
                if (!HardwareInfo.IsWin10)
                {
                    // This is the last fallback possible on Win7.
                    return false;
                }

                // Only applies to Windows 10+ only from here.
                if (cfg.PrefEncoder == EncoderType.LegacyNVENC)
                {
                    LogDegradation(cfg.PrefEncoder, EncoderType.MFQuickSync);
                    cfg.PrefEncoder = EncoderType.MFQuickSync;

                    return true;
                }

                if (cfg.PrefEncoder == EncoderType.MFQuickSync)
                {
                    if (HardwareInfo.IsIntelHDWithQS)
                    {
                        LogDegradation(cfg.PrefEncoder, EncoderType.IntelSW);
                        cfg.PrefEncoder = EncoderType.IntelSW;
                    }
                    else
                    {
                        LogDegradation(cfg.PrefEncoder, EncoderType.MFSoftware);
                        cfg.PrefEncoder = EncoderType.MFSoftware;
                    }

                    return true;
                }

                if (cfg.PrefEncoder == EncoderType.IntelSW)
                {
                    LogDegradation(cfg.PrefEncoder, EncoderType.MFSoftware);
                    cfg.PrefEncoder = EncoderType.MFSoftware;

                    return true;
                }
            }

            // Only reached when PrefEncoder was banned and not changed, so this returns false.
            return !IsBanned(cfg.PrefEncoder);
        }

        public void LogCrash(EncoderType encoderType, Exception ex)
        {
            SharedLogger.Error($"Encoder {encoderType} is crashing.\n{ex}");

            // Inserting at index 0 keeps the list newest first, so Take(10) below sees the ten
            // latest crashes.
            recentCrashes.Insert(0, (encoderType, DateTime.Now));

            // Clean up a bit.
            while (recentCrashes.Count > 20)
                recentCrashes.RemoveAt(recentCrashes.Count - 1);

            // Example: MFQuickSync crashes at 0, 5, 10 and 15 seconds, so at 15 s four matching
            // entries fall within 30 s and it is banned. Crashes of other encoders take up slots
            // among the ten, so they can push older matches out. Once the count is reached, every
            // later crash of the same encoder repeats the ban, the report and the one-second
            // sleep.
            if (recentCrashes.Take(10).Count(crash =>
                        crash.encoderType == encoderType && crash.time.AddSeconds(30) > DateTime.Now) >=
                    maxCrashesPerTime)
            {
                SharedLogger.Warn($"{maxCrashesPerTime} crashes in less than {30} seconds. " +
                                  $"Banning {encoderType} until next session.");

                bannedEncoders.Add(encoderType);

                DiagnosticHelper.Insights.OnEncoderFailure(encoderType.ToString(), ex);

                // Stall to prevent further out-of-order packets.
                Thread.Sleep(1000);
            }
        }

        public bool IsBanned(EncoderType encoderType)
        {
            return bannedEncoders.Contains(encoderType);
        }

        /// <summary>
        /// Logs a fallback step. It does not change any settings.
        /// </summary>
        private static void LogDegradation(EncoderType crashingEncoder, EncoderType fallbackEncoder)
        {
            SharedLogger.Warn($"{crashingEncoder} seems to be faulty. Falling back to {fallbackEncoder}");
        }
    }
}

/*
 * Helpers the launcher calls as extension methods: localized strings, debounced actions, trial
 * time units, the updater's channel names and the mappings between the launcher's enums and the
 * stream settings' (010) ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NORRARO.Shared.Config.Updater;
using NORRARO.Vridge.Launcher.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using WPFLocalizeExtension.Engine;
using EncoderType = NORRARO.Vridge.Launcher.Enums.EncoderType;
using VridgeEncoderType = NORRARO.Vridge.SharedUtils.Settings.Enums.EncoderType;

namespace NORRARO.Vridge.Launcher.Utilities
{
    public static class Extensions
    {
        private static readonly Dictionary<Delegate, CancellationTokenSource> pendingActions = new Dictionary<Delegate, CancellationTokenSource>();

        /// <summary>The key's text in the current language; the key itself where no resource holds it.</summary>
        public static string Localized(this string key)
        {
            return LocalizeDictionary.Instance.GetLocalizedObject(key, null, LocalizeDictionary.Instance.Culture)?.ToString() ?? key;
        }

        /// <summary>
        /// Runs the action on a worker thread once no call of an equal action (the same method on
        /// the same object) has come for the given time; each call puts the earlier one off.
        /// </summary>
        public static Action<T> Debounce<T>(this Action<T> action, int milliseconds)
        {
            return arg =>
            {
                var cancel = new CancellationTokenSource();
                lock (pendingActions)
                {
                    if (pendingActions.TryGetValue(action, out var earlier))
                        earlier.Cancel();
                    pendingActions[action] = cancel;
                }
                Task.Delay(milliseconds, cancel.Token).ContinueWith(_ =>
                {
                    lock (pendingActions)
                        if (pendingActions.TryGetValue(action, out var latest) && latest == cancel)
                            pendingActions.Remove(action);
                    action(arg);
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
            };
        }

        public static int MsToMin(this int milliseconds) => milliseconds / 60000;

        /// <summary>The channel's name in the updater's config (004).</summary>
        public static string AsUpdaterString(this UpdateChannel channel)
        {
            switch (channel)
            {
                case UpdateChannel.ChannelStable: return UpdaterConfigModel.StableChannelNameV2;
                case UpdateChannel.ChannelBeta: return UpdaterConfigModel.BetaChannelNameV2;
                case UpdateChannel.ChannelPreviousStable: return UpdaterConfigModel.StableChannelNameV1;
                default: return UpdaterConfigModel.CustomChannelName;
            }
        }

        /// <summary>Both enums list the same three sources in the same order.</summary>
        public static TrackingSource ToLauncherEnum(this FreeTrackMode mode) => (TrackingSource)mode;

        public static FreeTrackMode ToVridgeEnum(this TrackingSource source) => (FreeTrackMode)source;

        public static EncoderType ToLauncherEnum(this VridgeEncoderType type)
        {
            switch (type)
            {
                case VridgeEncoderType.MFAnyGPU: return EncoderType.EncoderTypeMediaFoundation;
                case VridgeEncoderType.NVENC:
                case VridgeEncoderType.LegacyNVENC: return EncoderType.EncoderTypeNVENC;
                case VridgeEncoderType.MFQuickSync: return EncoderType.EncoderTypeQuickSync;
                case VridgeEncoderType.MFSoftware:
                case VridgeEncoderType.IntelSW:
                case VridgeEncoderType.FFmpeg: return EncoderType.EncoderTypeSoftware;
                default: return EncoderType.EncoderTypeAny;
            }
        }

        public static VridgeEncoderType ToVridgeEnum(this EncoderType type)
        {
            switch (type)
            {
                case EncoderType.EncoderTypeMediaFoundation: return VridgeEncoderType.MFAnyGPU;
                case EncoderType.EncoderTypeNVENC: return VridgeEncoderType.NVENC;
                case EncoderType.EncoderTypeQuickSync: return VridgeEncoderType.MFQuickSync;
                case EncoderType.EncoderTypeSoftware: return VridgeEncoderType.MFSoftware;
                default: return VridgeEncoderType.Any;
            }
        }
    }
}

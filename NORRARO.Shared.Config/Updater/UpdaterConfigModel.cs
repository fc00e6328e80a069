/*
 * Holds the updater's saved settings (the chosen release channel, a custom update value and the
 * last manifest URL), along with the list of channel names the updater recognises. GetDefault
 * builds a fresh configuration on the current stable channel.
 */
using System;
using System.Collections.Generic;

namespace NORRARO.Shared.Config.Updater
{
    public class UpdaterConfigModel
    {
        #region Type Specifications

        public enum MobileOS
        {
            Android,
            GearVR,
            IOS
        }

        public enum MobileType
        {
            GenericStable,
            GenericBeta,
            GenericAlpha,
            Custom
        }

        #endregion /Type Specifications/

        #region Fields

        /// <summary>
        /// Lists both the legacy V1 names and the current V2 names, so a stored Channel from either
        /// scheme matches. It can use the constants declared below because const values are fixed
        /// at compile time.
        /// </summary>
        public static List<String> KnownChannels = new List<String>()
        {
            StableChannelNameV1,
            StableChannelNameV2,
            BetaChannelNameV1,
            BetaChannelNameV2,
            CustomChannelName
        };

        public const String StableChannelNameV2 = "STABLE2";
        public const String BetaChannelNameV2 = "BETA2";
        public const String CustomChannelName = "CUSTOM";

        // Legacy values
        public const String StableChannelNameV1 = "STABLE";
        public const String BetaChannelNameV1 = "BETA";

        #endregion /Fields/

        #region Properties

        public String Channel { get; set; }
        public String CustomUpdate { get; set; }
        public String LastManifestURL { get; set; }

        #endregion /Properties/

        #region Public Interface

        public static UpdaterConfigModel GetDefault()
        {
            // The default uses the V2 stable name, not a legacy one; CustomUpdate is left null
            // while LastManifestURL starts as an empty string.
            return new UpdaterConfigModel()
            {
                Channel = StableChannelNameV2,
                CustomUpdate = null,
                LastManifestURL = String.Empty
            };
        }

        #endregion /Public Interface/
    }
}

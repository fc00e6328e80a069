namespace NORRARO.Shared.Config.Updater
{
    public class UpdaterConfig
    {
        public string Channel { get; set; }
        public string CustomUpdate { get; set; }
        public string LastManifestURL { get; set; }

        public static readonly string StableChannelName = "STABLE";
        public static readonly string BetaChannelName = "BETA";
        public static readonly string CustomChannelName = "CUSTOM";

        public enum MobileType
        {
            GenericStable,
            GenericBeta,
            GenericAlpha,
            Custom,
        }

        public enum MobileOS
        {
            Android,
            GearVR,
            IOS
        }
    }
}

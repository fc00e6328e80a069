namespace NORRARO.Shared.Config
{
    public static class Endpoints
    {
        public static int VridgeStreamingDataPort = 18481;
        public static int CyvovexClientServerPort = 38216;
        public static int CyvovexClientBroadcastPort = 38217;
        // UDP port of phone discovery (beacons out, answers in), and the discovery protocol
        // version this PC speaks; phones below 3 can never pair.
        public static int VridgeDiscoveryPort = 18482;
        public static int VridgeDiscoveryBroadcastVersion = 3;



        public static int APIStatusPort = 38218;
        public static int APIControlPort = 38219;
        public static int APIHeadTrack = 38220;
        public static int APIControllers = 38221;
        public static int APIBroadcast = 38222;
        public static int APIWindowOut = 38223;
        public static int APIMessenger = 38224;
        public static int APICyvovexVridgeInterop = 38225;
        public static int APIHeadTrackInternal = 38226;
    }
}

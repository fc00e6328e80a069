/*
 * State of the link to the SteamVR driver: pinged true on each packet written to it, false when
 * its pipe closes. A change is logged.
 */
using NORRARO.Vridge.Transmission.Diagnostic;

namespace NORRARO.Vridge.Transmission.Status
{
    internal static class VridgeStatus
    {
        private static bool isVrConnected;

        public static void PingVrConnectionState(bool isConnected)
        {
            if (isVrConnected == isConnected) return;
            isVrConnected = isConnected;
            Logger.Info(isConnected ? "SteamVR driver link is up." : "SteamVR driver link is down.");
        }
    }
}

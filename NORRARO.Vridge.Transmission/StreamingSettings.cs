/*
 * Builds the listen and remote IP endpoints from two address strings, both on the same streaming
 * data port; the public fields stay null until SetEndpoints runs, and an unparsable address
 * throws.
 */
using System.Net;
using NORRARO.Shared.Config;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;

namespace NORRARO.Vridge.Transmission
{
    public static class StreamingSettings
    {
        public static void SetEndpoints(string local, string remote)
        {
            ListenEndPoint = new IPEndPoint(IPAddress.Parse(local), Endpoints.VridgeStreamingDataPort);
            RemoteEndPoint = new IPEndPoint(IPAddress.Parse(remote), Endpoints.VridgeStreamingDataPort);
        }

        public static IPEndPoint ListenEndPoint, RemoteEndPoint;
    }
}

using NORRARO.Tests._013;
using NORRARO.Vridge.API.Server;

// The API server's endpoints hold fixed ports and VridgeAPIServer.Instance names the latest server made:
// the tests use the one the streaming server's Router starts, once per test process.
internal static class ApiServerHost
{
    public static VridgeAPIServer Server => StreamingServer.Router.VridgeAPI;
}

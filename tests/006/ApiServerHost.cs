using NORRARO.Tests._013;
using NORRARO.Vridge.API.Server;

// The API server's endpoints hold fixed ports and the streaming server opens them at its start, so
// the tests share the streaming server's own API server (one per test process).
internal static class ApiServerHost
{
    // A host with no phone, no driver and no tracking input, for tests that put it behind the server.
    public static readonly ControlServiceTests.NoRouter Router = new ControlServiceTests.NoRouter();

    public static VridgeAPIServer Server => StreamingServer.Router.VridgeAPI;
}

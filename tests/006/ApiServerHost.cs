using System;
using NORRARO.Vridge.API.Server;

// The API server's endpoints hold fixed ports, so the tests that need a running server share one.
internal static class ApiServerHost
{
    public static readonly ControlServiceTests.NoRouter Router = new ControlServiceTests.NoRouter();

    private static readonly Lazy<VridgeAPIServer> server = new Lazy<VridgeAPIServer>(() =>
    {
        var s = new VridgeAPIServer(new ControlServiceTests.NoLog(), Router);
        s.Start();
        return s;
    });

    public static VridgeAPIServer Server => server.Value;
}

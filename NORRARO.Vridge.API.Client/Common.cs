using NetMQ;
using Newtonsoft.Json;

namespace NORRARO.Vridge.API.Client
{
    /// <summary>Endpoint names a client asks the control endpoint for.</summary>
    public static class EndpointNames
    {
        public const string HeadTracking = "HeadTracking";
        public const string Controller = "Controller";
        public const string Broadcast = "Broadcast";
    }

    /// <summary>Topics of the internal messaging publisher.</summary>
    public enum VridgeAPIMessage
    {
        StringEvent
    }
}

namespace NORRARO.Vridge.API.Client.Helpers
{
    public static class SocketJsonExtensions
    {
        public static void SendAsJson(this IOutgoingSocket socket, object message)
        {
            socket.SendFrame(JsonConvert.SerializeObject(message));
        }
    }
}

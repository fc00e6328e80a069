/*
 * Publishes server-wide events to API clients over TCP. On construction it marks itself Available
 * and starts publishing on the broadcast port at localhost. Each haptic call packs a pulse into a
 * message, serializes it with the ProtoBuf scheme, and sends it under the "haptic" topic.
 */
using NetMQ.Sockets;
using NORRARO.Shared.Config;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Messages.v3.Broadcast;
using NORRARO.Vridge.API.Server.Services.Base;
using NORRARO.Vridge.API.Server.Services.Interfaces;

namespace NORRARO.Vridge.API.Server.Services.v3
{
    internal class BroadcastService : TcpPublisherService, IBroadcastService
    {
        /// <summary>
        /// Passed to the base service and reported to clients as this endpoint's timeout.
        /// </summary>
        public const int TimeoutSecConst = 31536000;

        public string LocalAddress { get; }
        public int TimeoutSec => TimeoutSecConst;
        public int Port => Endpoints.APIBroadcast;
        public int Version => 3;
        protected override SerializationScheme SerializationScheme => SerializationScheme.ProtoBuf;

        public BroadcastService(VridgeAPIServer server, string requestingAppName) : base(server, TimeoutSecConst, requestingAppName)
        {
            LocalAddress = $"tcp://localhost:{Port}";
            Status = new NORRARO.Vridge.API.Client.Messages.Control.Responses.EndpointStatus(EndpointNames.Broadcast) { Code = NORRARO.Vridge.API.Client.Messages.BasicTypes.ResponseCode.Available};
            StartTCP(LocalAddress, true);
        }
        
        public void HapticBroadcast(int controllerId,
            uint lengthUs, uint timestamp)
        {
            var hapticPulse = new HapticPulse
            {
                ControllerId = controllerId,
                LengthUs = lengthUs,
                TimestampUs = timestamp,
            };
            // The topic string is what subscribers match on; the payload is serialized with the
            // ProtoBuf scheme chosen above.
            Send("haptic", Serialize(hapticPulse));
        }
    }
}

/*
 * Publishes haptic pulse events to drivers that subscribe to its socket. The constructor builds a
 * localhost address from Port and calls StartTCP without remotelyAvailable. That argument defaults
 * to true, so "localhost" is replaced with the wildcard and the socket binds on all interfaces.
 * HapticBroadcast serializes one pulse per call and publishes it under the "haptic" topic.
 */
using NetMQ;
using NetMQ.Sockets;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.Server.Services.Base;
using NORRARO.Vridge.API.Server.Services.Interfaces;
using NORRARO.VridgeAPI.Client.PreviousVersions.Messages.v2.Broadcast;
using ServicesConfig = NORRARO.Shared.Config.Endpoints;

namespace NORRARO.Vridge.API.Server.Services.v2
{
    /// <summary>
    /// Real TCP broadcast service for all drivers. Can broadcast events.
    /// </summary>
    internal class BroadcastService : TcpPublisherService, IBroadcastService
    {
        #region Constants
        /// <summary>
        /// Returned as TimeoutSec, and also passed to the base constructor.
        /// </summary>
        public const int TimeoutSecConst = 31536000; // 1 year
        #endregion

        #region Public Properties
        public string LocalAddress { get; }

        public int TimeoutSec => TimeoutSecConst;

        public int Port => ServicesConfig.APIBroadcast;

        public int Version => 2;
        #endregion

        #region Construction
        /// <summary>
        /// Basic constructor. Starts listener thread and initializes status for this service.
        /// </summary>
        public BroadcastService(VridgeAPIServer server) : base(server, TimeoutSecConst, null)
        {
            LocalAddress = "tcp://localhost:" + Port;
            Status = new EndpointStatus(EndpointNames.Broadcast) {Code = 0}; // Waiting
            StartTCP(LocalAddress);
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// The timestamp parameter is stored unchanged in TimestampUs, so callers pass it in
        /// microseconds, like lengthUs.
        /// </summary>
        public void HapticBroadcast(int controllerId, uint lengthUs, uint timestamp)
        {
            var response = new HapticPulse
            {
                ControllerId = controllerId,
                LengthUs = lengthUs,
                TimestampUs = timestamp
            };
            var frame = Serialize(response);
            // Subscribers must filter on this exact topic string to receive pulses.
            Send("haptic", frame);
        }
        #endregion
    }
}

using NetMQ;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.Server.Services.Base;
using ServicesConfig =  NORRARO.Shared.Config.Endpoints;

namespace NORRARO.Vridge.API.Server.Services.Internal
{
    /// <summary>
    /// Used to broadcast special messages to all external APIs. Useful for events that are not specific to a single client like fast recenter.
    /// </summary>
    public class MessagingService : TcpPublisherService
    {
        #region Constants
        public const int TimeoutSecConst = 31536000; // 1 year
        #endregion

        #region Public Properties
        public int TimeoutSec => TimeoutSecConst;

        public int Port => ServicesConfig.APIMessenger;

        public int Version => 1000;

        public string LocalAddress { get; }

        protected override SerializationScheme SerializationScheme => SerializationScheme.ProtoBuf; // Latest serialization scheme for this version.
        #endregion

        #region Construction
        /// <summary>
        /// Basic constructor. Starts listener thread and initializes status for this service.
        /// </summary>
        public MessagingService(VridgeAPIServer server, string requestingAppName) : base(server, TimeoutSecConst, requestingAppName)
        {
            LocalAddress = "tcp://localhost:" + Port;
            Status = new EndpointStatus("InternalMessenger"){ Code = ResponseCode.InUse };
            StartTCP(LocalAddress, false);
        }
        #endregion

        #region Public Functions

        public void PostStringMessage(string msg)
        {
            Socket.SendMoreFrame(nameof(VridgeAPIMessage.StringEvent));
            Socket.SendFrame(msg);
        }
        #endregion
    }
}

using System.Net.Sockets;
using NetMQ.Sockets;
using NORRARO.Shared.Config;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Converters;
using NORRARO.Vridge.API.Client.Helpers;
using NORRARO.Vridge.API.Client.Messages;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;
using NORRARO.Vridge.API.Client.Messages.v3.Controller.Requests;
using NORRARO.Vridge.API.Client.Messages.v3.Controller.Responses;
using NORRARO.Vridge.API.Server.Services.Base;
using NORRARO.Vridge.API.Server.Services.Interfaces;

namespace NORRARO.Vridge.API.Server.Services.v3
{
    internal class ControllerService : TcpResponderService, IControllerService
    {
        protected byte[] OkResponse;
        public override int TimeoutSec => 15;
        public virtual int CurrentVersion => 3;
        public override int Port => Endpoints.APIControllers;
        public string EndpointAddress { get; }
        public override int Version => 3;
        protected override SerializationScheme SerializationScheme => SerializationScheme.ProtoBuf;

        public ControllerService(VridgeAPIServer server,
            string requestingAppName) : base(server, requestingAppName)
        {
            EndpointAddress = $"tcp://localhost:{Port}";
            Status = new NORRARO.Vridge.API.Client.Messages.Control.Responses.EndpointStatus(EndpointNames.Controller) { Code = NORRARO.Vridge.API.Client.Messages.BasicTypes.ResponseCode.InUse };
            StartTCP(EndpointAddress);
            OkResponse = Serialize(new ControllerStateResponse
            {
                Version = 3,
                ReplyCode = RequestCode.RequestController
            });
        }

        /// <summary>
        /// An End request marks the service killed and replies with ShutdownAPI, without remapping.
        /// </summary>
        protected override byte[] GetResponseForRequest(byte[] frame)
        {
            var req = Deserialize<ControllerStateRequest>(frame);

            if (req.TaskType == RequestTypes.End )
            {
                this.isKilled = true;
                return Serialize(new ControllerStateResponse {Version = CurrentVersion, ReplyCode = RequestCode.ShutdownAPI});
            }

            // The right hand is treated as the leading controller, so only right-hand frames move
            // the shared body rotation.
            Server.Vridge.DofRemapper.Remap3To6Dof(req.ControllerState.OrientationMatrix, req.ControllerState.SuggestedHand, req.ControllerState.SuggestedHand == HandType.HandRight);

            // The orientation matrix passed here is the same array that the remapper changed in
            // place. It now carries the computed position.
            Server.Vridge.Controller.UpdateControllerData(req.ControllerState.ControllerId, req.ControllerState.Status,
                    req.ControllerState.OrientationMatrix, req.ControllerState.ButtonState, req.ControllerState.Velocity, req.ControllerState.Acceleration,
                    null);
            return OkResponse;
        }

    }
}

/*
 * Answers controller requests in protobuf on the controllers port. The constructor marks the
 * endpoint InUse, builds one OK reply, and starts listening. Each request is deserialized. An End
 * request marks the service killed, and any other request hands its controller sample to the
 * router's controller tracking and gets the shared OK reply.
 */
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
        /// <summary>
        /// Serialized once and returned as the same bytes for every accepted sample.
        /// </summary>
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
            // The OK reply carries RequestController as its reply code and a literal Version 3.
            // The shutdown reply uses CurrentVersion instead.
            OkResponse = Serialize(new ControllerStateResponse
            {
                Version = 3,
                ReplyCode = RequestCode.RequestController
            });
            // Started last, so Status and OkResponse exist before the first request can be
            // answered.
            StartTCP(EndpointAddress);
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

            // Through the controller router, as the phone's controllers go: a sample with an orientation
            // but no position gets the arm model there.
            var c = req.ControllerState;
            // A sample with Orientation goes out with its Position, velocity and acceleration.
            // Otherwise OrientationMatrix is used. The client's SetControllerState fills both, so
            // it takes the first branch.
            if (c.Orientation != null)
                Server.Vridge.Router.Tracking.Controllers.UpdateControllerData(c.ControllerId, c.Status, c.Orientation, c.Position,
                    c.ButtonState, c.Velocity, c.Acceleration, c.HeadRelation, c.SuggestedHand);
            else
                Server.Vridge.Router.Tracking.Controllers.UpdateControllerData(c.ControllerId, c.Status,
                    c.OrientationMatrix, c.ButtonState, c.Velocity, c.Acceleration, c.HeadRelation, c.SuggestedHand);
            return OkResponse;
        }

    }
}

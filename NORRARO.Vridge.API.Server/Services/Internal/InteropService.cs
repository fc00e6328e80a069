/*
 * Answers interop requests on a fixed local port. Each request frame is decoded with ProtoBuf and
 * dispatched on its Code to a call on Server.Vridge.Router, and the result is serialized back as
 * the reply. The constructor sets the status, marks the endpoint non-public and binds at once, so
 * the service takes requests as soon as it is built. Any code without a case gets
 * InteropReply(false).
 */
using System;
using NetMQ;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.ClientInternal;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Requests;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;
using NORRARO.Vridge.API.Server.Services.Base;
using NORRARO.Vridge.API.Server.Services.Interfaces;
using ServicesConfig =  NORRARO.Shared.Config.Endpoints;

namespace NORRARO.Vridge.API.Server.Services.Internal
{
    /// <summary>
    /// Real TCP responder service V3 for Cyvovex Vridge Interop service. Is not exposed to provide maximum control to anything ipc communications.
    /// </summary>
    internal class InteropService : TcpResponderService, IInteropService
    {
        #region Constants
        /// <summary>
        /// TimeoutSec returns this, the largest int value.
        /// </summary>
        public const int TimeoutSecConst = int.MaxValue;
        #endregion

        #region Overridable Properties
        public override int TimeoutSec => TimeoutSecConst;

        public override int Port => ServicesConfig.APICyvovexVridgeInterop;

        public override int Version => 1000; // forces inclusion of versions in responses

        /// <summary>
        /// Function of <see cref="IHasTCPEndpoint"/> interface.
        /// </summary>
        public string EndpointAddress { get; }

        protected override SerializationScheme SerializationScheme => SerializationScheme.ProtoBuf; // Latest serialization scheme for this version.
        #endregion

        #region Construction
        /// <summary>
        /// Basic constructor. Starts listener thread and initializes status for this service.
        /// </summary>
        public InteropService(VridgeAPIServer server, string requestingAppName) : base(server, requestingAppName)
        {
            EndpointAddress = "tcp://localhost:" + ServicesConfig.APICyvovexVridgeInterop;
            Status = new EndpointStatus(EndpointNamesInternal.Interop){ Code = ResponseCode.InUse };
            IsPublic = false;
            // Binding comes last, so the address, status and IsPublic are already set when the
            // first request can arrive.
            StartTCP(EndpointAddress);
        }
        #endregion

        #region Overrides
        protected override byte[] GetResponseForRequest(byte[] frame)
        {
            // Deserialized as the base InteropRequest. The LegacyGameStart case casts the result
            // to LegacyGameStartReq, so for that code the deserializer has to produce the subtype,
            // or the cast throws.
            var request = Deserialize<InteropRequest>(frame);
            switch (request.Code)
            {
                case InteropReqCode.SetOutputSettings:
                    return Serialize(Server.Vridge.Router.SetOutputSettings(request.OutputSettings));
                case InteropReqCode.CheckStatus:
                    InteropReply response;
                    // The checks run in a fixed order, so the most specific state wins. A router
                    // that is streaming while its mobile link is alive reports StatusStreaming.
                    // StatusAlive is sent only when neither flag is set.
                    if (Server.Vridge.Router.IsStreaming)
                    {
                        response = new InteropReply(InteropRepCode.StatusStreaming);
                    }
                    else if (Server.Vridge.Router.IsMobileLinkAlive)
                    {
                        response = new InteropReply(InteropRepCode.StatusMobileConnected);
                    }
                    else
                    {
                        response = new InteropReply(InteropRepCode.StatusAlive);
                    }
                    return Serialize(response);
                case InteropReqCode.ConnectionScan:
                    return Serialize(new ConnectionScanRep(Server.Vridge.Router.ConnectableMobileDevices));
                case InteropReqCode.LegacyGameStart:
                    // The cast relies on the deserializer yielding the subtype for this code. The
                    // path is passed on unchecked.
                    LegacyGameStartReq req = (LegacyGameStartReq) request;
                    var status = Server.Vridge.Router.StartLegacyGame(req.Path);
                    return Serialize(new LegacyGameStartRep(status));
                case InteropReqCode.SetMoonlight:
                    // These replies report true once the router call returns, whatever it did.
                    // Only StartGamewarp passes its own result back.
                    Server.Vridge.Router.MoonlightHandler.SetMoonlight(request.BoolParam);
                    return Serialize(new InteropReply(true));
                case InteropReqCode.StartSteamvr:
                    Server.Vridge.Router.StartSteamvr();
                    return Serialize(new InteropReply(true));
                case InteropReqCode.StartGamewarp:
                    return Serialize(new InteropReply(Server.Vridge.Router.StartGamewarp()));
                case InteropReqCode.StopStreaming:
                    Server.Vridge.Router.StopStreaming();
                    return Serialize(new InteropReply(true));
                default:
                    // Unrecognised codes still get a reply rather than an exception.
                    return Serialize(new InteropReply(false));
            }
        }
        #endregion
    }
}

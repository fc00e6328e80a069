using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;
using NORRARO.Vridge.API.Server.Services.Base;
using NORRARO.Vridge.API.Server.Services.Interfaces;
using NORRARO.VridgeAPI.Client.PreviousVersions.Messages.v1.Controller.Requests;
using NORRARO.VridgeAPI.Client.PreviousVersions.Messages.v1.Controller.Responses;
using ServicesConfig =  NORRARO.Shared.Config.Endpoints;

namespace NORRARO.Vridge.API.Server.Services.v1
{
    /// <summary>
    /// Real TCP responder service for controller status. Can handle responses and requests.
    /// </summary>
    internal class ControllerService : TcpResponderService, IControllerService
    {
        #region Properties
        protected byte[] OkResponse;
        #endregion

        #region Public Properties
        public string EndpointAddress { get; }
        #endregion

        #region Overridable Properties
        public override int TimeoutSec => 15;

        public override int Port => ServicesConfig.APIControllers;

        public override int Version => 1;
        #endregion

        #region Overridable Properties
        public virtual int CurrentVersion => 1;
        #endregion

        #region Construction
        /// <summary>
        /// Basic constructor. Starts listener thread and initializes status for this service.
        /// </summary>
        public ControllerService(VridgeAPIServer server) : base(server, null)
        {
            LocalAddress = EndpointAddress = "tcp://localhost:" + Port;
            Status = new EndpointStatus(EndpointNames.Controller) {Code = ResponseCode.InUse};

            OkResponse = Serialize(new ControllerStateResponse
            {
                Version = CurrentVersion,
                ReplyCode = 0
            });

            StartTCP(EndpointAddress);
        }
        #endregion

        #region Overrides
        protected override byte[] GetResponseForRequest(byte[] frame)
        {
            var request = Deserialize<ControllerRequest>(frame);
            if (request.TaskType == 255)
            {
                // Third party asked us to kill off the controller service. This immediately cuts the supply of controller data for DirectMode
                // and forces the output device back to the backup source or to whatever source SteamVR wants to use. We don't set NeverStream = true on TrackPresenter
                // any more, because a third party might want to reconnect at a later time. Their new connection will then be visible to SteamVR as a redetection of
                // the driver and the driver's RuntimeReset() will be called. We can do things in there if we ever want to refresh the supply or something else!
                isKilled = true;
                return Serialize(new ControllerStateResponse
                {
                    Version = CurrentVersion,
                    ReplyCode = 255
                });
            }

            Server.Vridge.Router.Tracking.Controllers.UpdateControllerData(
                request.ControllerState.ControllerId,
                request.ControllerState.Status,
                request.ControllerState.OrientationMatrix,
                request.ControllerState.ButtonState, null, null, HeadRelation.Unrelated, default);
            return OkResponse;
        }
        #endregion
    }
}

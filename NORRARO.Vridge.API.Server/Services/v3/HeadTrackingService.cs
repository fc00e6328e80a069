using System;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Requests;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Responses;
using NORRARO.Vridge.API.Server.Services.Base;
using NORRARO.Vridge.API.Server.Services.Interfaces;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;
using ServicesConfig =  NORRARO.Shared.Config.Endpoints;

namespace NORRARO.Vridge.API.Server.Services.v3
{
    /// <summary>
    /// Real TCP responder service for head tracking messages.
    /// </summary>
    internal class HeadTrackingService : TcpResponderService, IHeadTrackingService
    {
        #region Public Properties
        public override int TimeoutSec => 15;

        public override int Port => ServicesConfig.APIHeadTrack;

        public override int Version => 3;

        /// <summary>
        /// Function of <see cref="IHasTCPEndpoint"/> interface.
        /// </summary>
        public string EndpointAddress { get; }
        #endregion

        #region Protected Properties
        protected virtual int CurrentVersion => 1; // 1 for v3 and higher until a protobuf change

        protected override SerializationScheme SerializationScheme => SerializationScheme.ProtoBuf; // Latest serialization scheme for this version.

        protected virtual TrackingSampleSource TrackingSource => TrackingSampleSource.APIExternal;
        #endregion

        #region Construction
        /// <summary>
        /// Basic constructor. Initializes status for this service.
        /// </summary>
        public HeadTrackingService(VridgeAPIServer server, string requestingAppName) : base(server, requestingAppName)
        {
            EndpointAddress = "tcp://localhost:" + Port;
            Status = new EndpointStatus(EndpointNames.HeadTracking) { Code = ResponseCode.InUse };
            StartTCP(EndpointAddress);
        }
        #endregion

        #region Public Functions
        public override void Kill()
        {
            base.Kill();
            Server.Vridge.Router.Tracking.Head.DisconnectExternalAPI();
        }
        #endregion

        #region Protected Functions
        protected override byte[] GetResponseForRequest(byte[] frame)
        {
            // Convert the message into its serialized form, depending on what the header in bytes 1+2 (short) says we have
            var request = Deserialize<HeadTrackingRequest>(frame);
            if (request.TaskType == 255) // kill all
            {
                // Third party asked us to kill off the head tracking service. This immediately cuts the supply of tracking data for DirectMode
                // and forces the output device back to the backup source or to whatever source SteamVR wants to use. We don't set NeverStream = true on TrackPresenter
                // any more, because a third party might want to reconnect at a later time. Their new connection will then be visible to SteamVR as a redetection of
                // the driver and the driver's RuntimeReset() will be called. We can do things in there if we ever want to refresh the supply or something else!
                if (TrackingSource != TrackingSampleSource.APIInternal)
                {
                    isKilled = true;
                }

                return BuildHeadTrackingResponse(HeadTrackingResponse.Response.RequestedKillService);
            }
            else if (request.TaskType == 100) // blocking request for rotation
            {
                Server.Vridge.Router.Tracking.Head.NotifySyncRequestReceived();
                float[] data = Server.Vridge.Router.Tracking.Head.WaitForLatestRotation(3);
                if (data != null)
                {
                    return BuildHeadTrackingResponse(HeadTrackingResponse.Response.SendingData, data);
                }

                // no head tracking data available. Inform the driver.
                return BuildHeadTrackingResponse(HeadTrackingResponse.Response.HeadTrackingDataRequestedButNotYetAvailable);
            }
            else if (request.TaskType == 200) // blocking request for matrix
            { 
                float[] data = Server.Vridge.Router.Tracking.Head.LatestOffsetPose;
                if (data != null)
                {
                    return BuildHeadTrackingResponse(HeadTrackingResponse.Response.SendingData, data);
                }

                // no head tracking data available. Inform the driver.
                return BuildHeadTrackingResponse(HeadTrackingResponse.Response.HeadTrackingDataRequestedButNotYetAvailable);
            }
            else if (request.TaskType == 201) // Async offset applied
            {
                Server.Vridge.Router.Tracking.SetYawApiOffset(request.Data);
                return BuildHeadTrackingResponse(HeadTrackingResponse.Response.OK);
            }
            else if (request.TaskType == 210) // Async offset reset
            {
                Server.Vridge.Router.Tracking.ResetYawApiOffset();
                return BuildHeadTrackingResponse(HeadTrackingResponse.Response.OK);
            }
            else if (request.TaskType == 50) // Recenter head tracking data
            {
                Server.Vridge.Router.Tracking.Recenter();
                return BuildHeadTrackingResponse(HeadTrackingResponse.Response.OK);
            }
            else if (request.TaskType == 254) // Change state
            {
                Server.Vridge.Router.Tracking.Head.ChangeState(request.Data[0]);
                return BuildHeadTrackingResponse(HeadTrackingResponse.Response.OK);
            }
            else if (request.TaskType < 20) // Update tracking data for tasks 0-19
            {

                // Update head tracking data
                Server.Vridge.Router.Tracking.Head.SubmitHeadTrackingData(request.TaskType, request.Data, TrackingSource);
                return BuildHeadTrackingResponse(HeadTrackingResponse.Response.OK);
            }
            else
            {
                return BuildHeadTrackingResponse(HeadTrackingResponse.Response.InvalidRequestCode);
            }
        }

        private byte[] BuildHeadTrackingResponse(HeadTrackingResponse.Response code, float[] data = null)
        {
            if (code == HeadTrackingResponse.Response.SendingData)
            {
                var response = new HeadTrackingResponse
                {
                    ReplyCode = (byte)code,
                    Version = CurrentVersion,
                    Data = data,
                };
                return Serialize(response);
            }

            // We don't send back or deserialize any data for this tracking service.
            {
                var response = new HeadTrackingResponse
                {
                    ReplyCode = (byte)code,
                    Version = CurrentVersion,
                    Data = null
                };

                return Serialize(response);
            }
        }
        #endregion
    }
}

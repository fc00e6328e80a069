using System;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.ClientInternal;
using NORRARO.Vridge.API.Server.Services.Base;
using NORRARO.Vridge.API.Server.Services.Interfaces;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;
using NORRARO.Vridge.API.Server.Services.v3;
using ServicesConfig = NORRARO.Shared.Config.Endpoints;

namespace NORRARO.Vridge.API.Server.Services.Internal
{
    /// <summary>
    /// Fakes basic head tracking but ignores incoming messages. Used by Vridge to avoid head tracking corruption through vridge plugins trying to take over.
    /// </summary>
    internal class HeadTrackingServiceInternal : HeadTrackingService, IHeadTrackingService
    {
        /// <summary>
        /// This dummy service should never die as long as Vridge is alive!
        /// </summary>
        public override int TimeoutSec => int.MaxValue;

        public override int Port => ServicesConfig.APIHeadTrackInternal;

        public override int Version => 1000;

        protected override TrackingSampleSource TrackingSource => TrackingSampleSource.APIInternal;

        // We always restart, even if a dumb monitoring app switches off our internal services. That would make Vridge basically unusable.
        protected override bool RestartOnFailure => true;


        /// <summary>
        /// Basic constructor. Starts listener thread and initializes status for this service.
        /// </summary>
        public HeadTrackingServiceInternal(VridgeAPIServer server, string requestingAppName) : base(server, requestingAppName)
        {
            // This is always available. The external one isn't since it's routed through the upper context and its client env vars.
            Status = new EndpointStatus(EndpointNamesInternal.HeadTrackingInternal){ Code = ResponseCode.InUse };
        }
    }
}

using System;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.ClientInternal;
using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Requests;
using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses;
using NORRARO.Vridge.API.Server.Services.Base;
using NORRARO.Vridge.API.Server.Services.Interfaces;
using ServicesConfig =  NORRARO.Shared.Config.Endpoints;

namespace NORRARO.Vridge.API.Server.Services.Internal
{
    /// <summary>
    /// Real TCP responder service V3 for Cyvovex window output services. This service is only run in legacy mode for games that only have a
    /// built in window mode, which can't be faked by the driver.
    /// </summary>
    internal class WindowOutputService : TcpResponderService, IWindowOutputService
    {
        #region Constants
        public const int TimeoutSecConst = int.MaxValue;
        #endregion
        
        #region Overridable Properties
        public override int TimeoutSec => TimeoutSecConst;

        public override int Port => ServicesConfig.APIWindowOut;

        public override int Version => 1000;

        /// <summary>
        /// Function of <see cref="IHasTCPEndpoint"/> interface.
        /// </summary>
        public string EndpointAddress { get; }

        protected override SerializationScheme SerializationScheme => SerializationScheme.ProtoBuf; // This is an internal message only. 
        #endregion

        #region Construction
        /// <summary>
        /// Basic constructor. Starts listener thread and initializes status for this service.
        /// </summary>
        public WindowOutputService(VridgeAPIServer server, string requestingAppName) : base(server, requestingAppName)
        {
            EndpointAddress = "tcp://localhost:" + ServicesConfig.APIWindowOut;
            Status = new EndpointStatus(EndpointNamesInternal.WindowOutput){ Code = ResponseCode.InUse };
            IsPublic = false;
            StartTCP(EndpointAddress);
        }
        #endregion

        #region Protected 
        protected override byte[] GetResponseForRequest(byte[] frame)
        {
            var request = Deserialize<WindowOutputRequest>(frame);
            switch (request.Code)
            {
                case WindowOutputRequestCode.RequestNewFrame:
                    {
                        return Serialize(WaitForNextFrame((IntPtr) request.Handle));
                    }
                case WindowOutputRequestCode.RequestTextureSpecs:
                    {
                        return GetTextureSpecs();
                    }
                default:
                {
                    return Serialize(new WindowOutputResponse(false));
                }
            }
        }

        private byte[] GetTextureSpecs()
        {
            var specs = Server.Vridge.WindowOutput.GetTextureSpecs();
            return Serialize(specs);
        }

        private WindowOutputResponse WaitForNextFrame(IntPtr handle)
        {
            return Server.Vridge.WindowOutput.RequestNewFrame(handle);
        }

        #endregion
    }
}

/*
 * A version 2 controller responder that keeps the v1 request handling and changes only the
 * reported version and response type.
 */
using NORRARO.VridgeAPI.Client.PreviousVersions.Messages.v2.Controller.Responses;
using NORRARO.VridgeAPI.Client.PreviousVersions.Messages.v2.Controller.Requests;

namespace NORRARO.Vridge.API.Server.Services.v2
{
    internal class ControllerService : v1.ControllerService
    {
        public override int CurrentVersion => 2;

        public override int Version => CurrentVersion;

        public ControllerService(VridgeAPIServer server) : base(server)
        {
            // This replaces the OkResponse built by the base constructor with the v2 response
            // type.
            OkResponse = Serialize(new ControllerStateResponse
            {
                Version = 2,
                ReplyCode = 0
            });
        }
    }
}

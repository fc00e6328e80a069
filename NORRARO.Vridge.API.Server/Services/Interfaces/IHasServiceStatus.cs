/*
 * Exposes an EndpointStatus; TcpResponderService unloads itself by its Name.
 */
using NORRARO.Vridge.API.Client.Messages.Control.Responses;

namespace NORRARO.Vridge.API.Server.Services.Interfaces
{
    public interface IHasServiceStatus
    {
        EndpointStatus Status { get; }
    }
}

/*
 * Service contract adding a haptic broadcast to status and TCP endpoint members.
 */
namespace NORRARO.Vridge.API.Server.Services.Interfaces
{
    public interface IBroadcastService : IHasServiceStatus, IHasTCPEndpoint
    {
        void HapticBroadcast(int controllerId, uint lengthUs, uint timestamp);
    }
}

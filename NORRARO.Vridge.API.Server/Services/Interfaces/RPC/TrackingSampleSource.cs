/*
 * Labels where a tracking sample came from, grouped by origin.
 */
namespace NORRARO.Vridge.API.Server.Services.Interfaces.RPC
{
    public enum TrackingSampleSource
    {
        APIInternal,
        APIExternal,
        FreeTrack,
        // the phone's own tracking
        Internal
    }
}

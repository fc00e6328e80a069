/*
 * Lists the request codes carried in InteropRequest.Code. The explicit values are what gets
 * serialized, so existing numbers must stay unchanged.
 */
namespace NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Requests
{
    public enum InteropReqCode
    {
        CheckStatus = 0,
        SetOutputSettings = 1,
        ConnectionScan = 2,
        LegacyGameStart = 3,
        SetMoonlight = 4,
        StartSteamvr = 5,
        StopStreaming = 6,
        StartGamewarp = 7
    }
}

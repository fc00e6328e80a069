namespace NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses
{
    public enum InteropRepCode
    {
        // Simple message response
        Ok = 0,
        Failure = -1,

        // Status reply
        StatusUnreachable = 1000,
        StatusAlive = 1001,  // Alive, but not connected to mobile
        StatusMobileConnected = 2000,  // Alive and connected to mobile
        StatusStreaming = 3000,
    }
}

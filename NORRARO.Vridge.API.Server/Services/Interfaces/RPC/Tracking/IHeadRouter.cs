/*
 * Contract for taking head tracking data in a numbered format from a source and exposing the
 * latest pose, offset and absolute forms, and yaw.
 */
namespace NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking; 

public interface IHeadRouter
{
    void SubmitHeadTrackingData(int dataFormat, byte[] data, TrackingSampleSource source);

    IPosePair LatestPose { get; }
    float[] LatestOffsetPose { get; }
    float[] LatestAbsolutePose { get; }

    float CurrentAbsoluteYaw { get; }

    void DisconnectExternalAPI();

    void NotifySyncRequestReceived();
    /// <summary>
    /// Blocks up to the given timeout for the latest rotation.
    /// </summary>
    float[] WaitForLatestRotation(int timeout);
    void ChangeState(byte isTracked);
}

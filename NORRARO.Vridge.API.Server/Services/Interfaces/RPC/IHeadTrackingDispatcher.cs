/*
 * Contract for taking in tracking packets and passing them on to the VR source. It also keeps the
 * most recent pose as a float array, set through UpdateLatestPose and read through
 * LatestDispatchedPoseMatrix.
 */
using SharpDX.Mathematics.Interop;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Requests;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;
using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses;

namespace NORRARO.Vridge.API.Server.Services.Interfaces.RPC
{
    public interface IHeadTrackingDispatcher
    {
        void UpdateTracking(Packet trackingData);
        void DispatchTrackingToVRSource();

        float[] LatestDispatchedPoseMatrix { get; }

        void UpdateLatestPose(float[] pose);

    }
}

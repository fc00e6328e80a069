/*
 * Interop record for one controller: id, status, time, a 16-float orientation matrix, button
 * state, acceleration, velocity, role, pose time offset and type.
 */
using System.Runtime.InteropServices;
using NORRARO.Vridge.API.Client.Messages.OpenVR;

namespace NORRARO.Vridge.API.Server.VridgeInterop.OpenVR
{
    /// <summary>
    /// The two ints put Timestamp at offset 8 and the matrix at 16 to 79; Pack = 4 aligns later
    /// doubles to 4 bytes, and Size sets 204 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, Size = 204)]
    public struct VRController
    {
        public int ControllerId;
        public int Status;
        public double Timestamp;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public float[] OrientationMatrix;

        public VRControllerState_t ButtonState;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] Acceleration;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] Velocity;

        // 1 = left hand
        public int Role;
        public double PoseTimeOffset;
        public int ControllerType;
    }
}

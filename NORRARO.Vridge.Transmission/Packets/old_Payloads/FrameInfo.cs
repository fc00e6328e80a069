/*
 * Mirrors an unmanaged frame descriptor with sequential 4-byte packing: process id, two texture
 * handles, a fixed 60-character mutex name and a one-byte Y-inversion flag.
 */
using System.Runtime.InteropServices;

namespace NORRARO.Vridge.Transmission.Packets.old_Payloads
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct FrameInfo
    {
        [MarshalAs(UnmanagedType.I4)] public readonly int ProcessId;
        [MarshalAs(UnmanagedType.I4)] public readonly int TexHandle1;
        [MarshalAs(UnmanagedType.I4)] public readonly int TexHandle2;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 60)] public readonly string MutexName;
        [MarshalAs(UnmanagedType.I1)] public readonly bool YInverted;

        /// <summary>
        /// Compares the flag, the mutex name and both handles; ProcessId plays no part, so
        /// descriptors from different processes can compare equal.
        /// </summary>
        public static bool operator ==(FrameInfo f1, FrameInfo f2) => f1.YInverted == f2.YInverted && f1.MutexName == f2.MutexName && f1.TexHandle1 == f2.TexHandle1 && f1.TexHandle2 == f2.TexHandle2;

        public static bool operator !=(FrameInfo f1, FrameInfo f2) => !(f1 == f2);
    }
}

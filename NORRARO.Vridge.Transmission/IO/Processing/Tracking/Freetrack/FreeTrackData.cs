/*
 * Sequential-layout structs that mirror a native block of head-tracking data, so the block
 * marshals field by field in declaration order, with the tracking record first and fixed-size byte
 * buffers after it.
 */
using System;
using System.Runtime.InteropServices;


namespace NORRARO.Vridge.Transmission.IO.Processing.Tracking.Freetrack
{
    [StructLayout(LayoutKind.Sequential)]
    struct FreeTrackData
    {
        public Int32 dataid;
        public Int32 camwidth;
        public Int32 camheight;
        public Single Yaw, Pitch, Roll, X, Y, Z;
        public Single RawYaw, RawPitch, RawRoll, RawX, RawY, RawZ;
        public Single x1, y1, x2, y2, x3, y3, x4, y4;
    };

    [StructLayout(LayoutKind.Sequential)]
    struct FTMemMap
    {
        public FreeTrackData data;
        /// <summary>
        /// IntPtr is pointer-sized, so the offsets of every field after it differ between 32-bit
        /// and 64-bit processes.
        /// </summary>
        public IntPtr handle;
        /// <summary>
        /// ByValArray with SizeConst stores each byte array inline as a fixed run of that many
        /// bytes rather than as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public byte[] ProgramName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public byte[] GameID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public byte[] FTNID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public byte[] FTNVERSION;
    };

}

/*
 * Memory layouts for FreeTrack shared data. TFreeTrackData holds a frame id, camera size, a
 * filtered and a raw pose, and four 2D points. FTMemMap wraps that data with a handle and
 * fixed-size byte fields for names and ids.
 */
using System;
using System.Runtime.InteropServices;

namespace NORRARO.Vridge.API.Server
{
    /// <summary>
    /// C# structs default to sequential layout, so field order is the memory layout; reordering or
    /// inserting a field shifts every later value.
    /// </summary>
    internal struct TFreeTrackData
    {
        public int dataid;
        public int camwidth;

        public int camheight;
        public float Yaw;
        public float Pitch;
        public float Roll;

        public float X;
        public float Y;
        public float Z;
        public float RawYaw;
        public float RawPitch;
        public float RawRoll;

        public float RawX;
        public float RawY;
        public float RawZ;
        public float x1;
        public float y1;
        public float x2;
        public float y2;
        public float x3;
        public float y3;
        public float x4;
        public float y4;
    }

    internal struct FTMemMap
    {
        public TFreeTrackData data;
        /// <summary>
        /// IntPtr is 4 bytes in a 32-bit process and 8 in a 64-bit one, which moves the offsets of
        /// the byte fields after it.
        /// </summary>
        public IntPtr handle;

        /// <summary>
        /// ByValArray with SizeConst embeds these 100 bytes inline when marshalled, rather than a
        /// pointer to them.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=100)]
        public byte[] ProgramName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst=10)]
        public byte[] GameID;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst=30)]
        public byte[] FTNID;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst=10)]
        public byte[] FTNVERSION;
    }
}

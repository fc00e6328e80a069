/*
 * The head pose a frame was rendered with (a 4x4 float matrix from the driver's 64-byte slot),
 * sent with the frame so the phone can re-project it.
 */
using System;
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets.Stream
{
    [ProtoContract]
    public class TimeWarpFrameData
    {
        [ProtoMember(1, IsPacked = true)]
        public float[] PoseMatrix { get; set; }

        public TimeWarpFrameData()
        {
        }

        /// <summary>
        /// Reads 16 floats from the first 64 bytes.
        /// </summary>
        public TimeWarpFrameData(byte[] poseMatrix)
        {
            PoseMatrix = new float[16];
            Buffer.BlockCopy(poseMatrix, 0, PoseMatrix, 0, sizeof(float) * 16);
        }
    }
}

/*
 * Describes one video frame: codec, size, flags, index, time-warp data, slice offsets and encoded
 * bytes, serialized by protobuf-net field number.
 */
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets
{
    [ProtoContract]
    public class FrameData : ProtoPacket
    {
        [ProtoMember(2)]
        public CodecType Codec;

        [ProtoMember(3)]
        public ushort Width;
        [ProtoMember(4)]
        public ushort Height;
        [ProtoMember(5)]
        public bool? IsKeyframe;
        [ProtoMember(6)]
        public byte FrameFlags;
        [ProtoMember(7)]
        public int FrameIndex;

        [ProtoMember(10)]
        public Stream.TimeWarpFrameData TimeWarpFrameData;

        [ProtoMember(11)]
        public int[] SliceOffsets;

        [ProtoMember(15)]
        public byte[] Data;

        /// <summary>
        /// Leaves FrameIndex, SliceOffsets and TimeWarpFrameData unset and IsKeyframe null.
        /// mustBeDelivered sets flag bit 2, so flags are 2 or 0. Width and height are cast to 16
        /// bits, so 70000 would wrap to 4464.
        /// </summary>
        public static FrameData CreateAsVideoFrame(byte[] frame, CodecType codec, int width, int height, bool mustBeDelivered = false)
        {
            return new FrameData
            {
                Data = frame,
                Width = (ushort)width,
                Height = (ushort)height,
                FrameFlags = (byte)(mustBeDelivered ? Encoding.Encoders.FrameFlags.MustBeDelivered : Encoding.Encoders.FrameFlags.None),
                IsKeyframe = null,
                Codec = codec
                };
        }

        public enum CodecType : byte
        {
            H264,
            H265,
        }

        public FrameData()
        {
            Type = ProtoPacketType.TFrameData;
        }
    }
}

/*
 * Looks at the NAL unit that starts at an offset of Annex-B coded video (a 00 00 01 or
 * 00 00 00 01 start code, then the NAL header) and tells its kind. Without a start code at the
 * offset the answer is false.
 */
namespace NORRARO.Vridge.Transmission.Packets
{
    public static class FrameUtils
    {
        private const int H264Idr = 5;
        private const int H264Sps = 7;
        // IRAP pictures (BLA, IDR, CRA): a decoder can start at any of them.
        private const int H265FirstIrap = 16;
        private const int H265LastIrap = 21;
        private const int H265Vps = 32;

        public static bool IsH264Keyframe(byte[] data, int offset) => H264NalType(data, offset) == H264Idr;

        public static bool IsH264Sps(byte[] data, int offset) => H264NalType(data, offset) == H264Sps;

        public static bool IsH265Keyframe(byte[] data, int offset)
        {
            var type = H265NalType(data, offset);
            return type >= H265FirstIrap && type <= H265LastIrap;
        }

        public static bool IsH265Vps(byte[] data, int offset) => H265NalType(data, offset) == H265Vps;

        private static int H264NalType(byte[] data, int offset)
        {
            var header = NalHeaderIndex(data, offset);
            return header < 0 ? -1 : data[header] & 0x1F;
        }

        private static int H265NalType(byte[] data, int offset)
        {
            var header = NalHeaderIndex(data, offset);
            return header < 0 ? -1 : (data[header] >> 1) & 0x3F;
        }

        /// <summary>
        /// Index of the NAL header after the start code at offset, or -1.
        /// </summary>
        private static int NalHeaderIndex(byte[] data, int offset)
        {
            if (data == null || offset < 0 || data.Length - offset < 4 || data[offset] != 0 || data[offset + 1] != 0)
                return -1;
            if (data[offset + 2] == 1)
                return offset + 3;
            if (data[offset + 2] == 0 && data.Length - offset > 4 && data[offset + 3] == 1)
                return offset + 4;
            return -1;
        }
    }
}

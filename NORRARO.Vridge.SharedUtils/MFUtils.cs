/*
 * Holds two helpers. One asks Media Foundation for video encoder transforms that output H.264 and
 * returns their friendly names in upper case. The other turns a quaternion into three Euler
 * angles, for the yxz sequence only.
 */
using System;
using System.Collections.Generic;
using MediaFoundation;
using MediaFoundation.Transform;
using SharpDX;

namespace NORRARO.Vridge.SharedUtils
{
    /// <summary>
    /// Lists the H.264 encoder MFTs that Media Foundation offers, by name in upper case (as
    /// HardwareInfo matches them).
    /// </summary>
    public static class MFUtils
    {
        public static List<string> GetAvailableH264MFTs(bool hardwareOnly)
        {
            var output = new MFTRegisterTypeInfo { guidMajorType = MFMediaType.Video, guidSubtype = MFMediaType.H264 };
            // With hardwareOnly, the enumeration is limited to hardware encoders that Media
            // Foundation sorts and filters; otherwise every kind is listed.
            var flags = hardwareOnly ? MFT_EnumFlag.Hardware | MFT_EnumFlag.SortAndFilter : MFT_EnumFlag.All;
            MFExtern.MFTEnumEx(MFTransformCategory.MFT_CATEGORY_VIDEO_ENCODER, flags, null, output, out IMFActivate[] mfts, out int count);

            var names = new List<string>();
            for (int i = 0; i < count; i++)
            {
                mfts[i].GetAllocatedString(MFAttributesClsid.MFT_FRIENDLY_NAME_Attribute, out string name, out _);
                names.Add(name.ToUpperInvariant());
            }
            return names;
        }
    }

    public static class QuaternionHelper
    {
        public enum RotSeq { zyx, zxy, yxz, yzx, xyz, xzy }

        /// <summary>Euler angles (radians) of q for the rotation sequence given.</summary>
        public static double[] QuaternionToEuler(Quaternion q, RotSeq seq)
        {
            double w = q.W, x = q.X, y = q.Y, z = q.Z;
            switch (seq)
            {
                case RotSeq.yxz:
                    return ThreeAxisRot(2 * (x * z + w * y), w * w - x * x - y * y + z * z, -2 * (y * z - w * x),
                        2 * (x * y + w * z), w * w - x * x + y * y - z * z);
                default:
                    // Every sequence except yxz throws.
                    throw new NotSupportedException(seq.ToString());
            }
        }

        /// <summary>
        /// The sine of the middle angle is clamped to [-1, 1], so rounding cannot make Asin return
        /// NaN. For the identity quaternion (w = 1) the inputs are 0, 1, 0, 0, 1 and all three
        /// angles come out as 0.
        /// </summary>
        static double[] ThreeAxisRot(double r11, double r12, double r21, double r31, double r32) =>
            new[] { Math.Atan2(r11, r12), Math.Asin(Math.Max(-1, Math.Min(1, r21))), Math.Atan2(r31, r32) };
    }
}

/*
 * Holds lens distortion values in a fixed 80-byte layout with explicit offsets, so the struct
 * marshals to the same byte positions every time. Newtonsoft.Json builds it through the annotated
 * constructor, and Default supplies starting values. Equality compares the five scalars and the
 * chromatic and warp arrays, and ignores the background colour and padding.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials
{
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 80)]
    public struct DistortSettings
    {
        /// <summary>
        /// When marshalled by value, each four-float array takes 16 bytes, which is why the next
        /// field starts at offset 16.
        /// </summary>
        [FieldOffset(0)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] ChromaticAbberation;

        [FieldOffset(16)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] Warp;

        [FieldOffset(32)]
        public float Scale;
        [FieldOffset(36)]
        public float IPD;
        [FieldOffset(40)]
        public float Distort;
        [FieldOffset(44)]
        public float AspectRatio;
        /// <summary>
        /// VerticalOffset ends at byte 52, so bytes 52 to 55 lie unused before BackgroundColor at
        /// 56.
        /// </summary>
        [FieldOffset(48)]
        public float VerticalOffset;

        [FieldOffset(56)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] BackgroundColor;

        [FieldOffset(72)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public float[] Padding;

        /// <summary>
        /// The parameter names match the field names so Newtonsoft.Json can bind JSON properties to
        /// them. Padding is never read from JSON and is always created here.
        /// </summary>
        [JsonConstructor]
        public DistortSettings(float[] ChromaticAbberation, float[] Warp, float Scale, float IPD, float Distort, float AspectRatio, float[] BackgroundColor, float VerticalOffset)
        {
            this.ChromaticAbberation = ChromaticAbberation;
            this.Warp = Warp;
            this.Scale = Scale;
            this.IPD = IPD;
            this.Distort = Distort;
            this.AspectRatio = AspectRatio;
            this.BackgroundColor = BackgroundColor;
            this.VerticalOffset = VerticalOffset;
            this.Padding = new float[3];
        }

        public static DistortSettings Default { 
            get {
                return new DistortSettings(
                    new[] { 1.0f, 0.0f, 1.0f, 0.0f },
                    new[] { 1.0f, 0.23f, 0.23f, 0.0f },
                    1.0f, 0.0f, 0.65f, 0.8899f, new float[4], 0.0f
                );
            }
        }

        /// <summary>
        /// Scalars are compared against float.Epsilon, the smallest positive float, so in practice
        /// only identical values pass. The arrays are compared element by element, and
        /// SequenceEqual throws if either array is null, as in default(DistortSettings).
        /// </summary>
        public static bool operator ==(DistortSettings a, DistortSettings b)
        {
            if (Math.Abs(a.Scale - b.Scale) > float.Epsilon) return false;
            if (Math.Abs(a.IPD - b.IPD) > float.Epsilon) return false;
            if (Math.Abs(a.Distort - b.Distort) > float.Epsilon) return false;
            if (Math.Abs(a.AspectRatio - b.AspectRatio) > float.Epsilon) return false;
            if (Math.Abs(a.VerticalOffset - b.VerticalOffset) > float.Epsilon) return false;
            if (!a.ChromaticAbberation.SequenceEqual(b.ChromaticAbberation)) return false;
            if (!a.Warp.SequenceEqual(b.Warp)) return false;

            return true;
        }

        public static bool operator !=(DistortSettings a, DistortSettings b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            if (obj is DistortSettings)
                return ((DistortSettings)obj) == this;

            return false;
        }

        /// <summary>
        /// Truncates the product of the five scalars to int before multiplying by 10000, then XORs
        /// in the scaled products of each array. With Default, IPD and VerticalOffset are 0 and
        /// each array contains a 0, so every term is 0 and the hash is 0.
        /// </summary>
        public override int GetHashCode()
        {
            var chromatic = (int)(ChromaticAbberation[0] * ChromaticAbberation[1] * ChromaticAbberation[2] * ChromaticAbberation[3] * 100000.0f);
            var warp = (int)(Warp[0] * Warp[1] * Warp[2] * Warp[3] * 100000.0f);

            return (int)(Scale*IPD*Distort*AspectRatio*VerticalOffset)*10000 ^ 
                chromatic  ^
                warp;
        }
    }
}

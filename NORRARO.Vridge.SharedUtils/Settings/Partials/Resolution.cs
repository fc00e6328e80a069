/*
 * A width and height pair, serialized with protobuf and JSON, whose text form "W x H" is what
 * Parse reads back. GetAligned pads or trims the size to a width multiple of 256 and a height
 * multiple of 16. DefaultAlignment picks the alignment mode from hardware flags.
 */
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using Newtonsoft.Json;
using System;
using ProtoBuf;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials
{
    [ProtoContract]
    public struct Resolution
    {
        [ProtoMember(1)]
        public readonly int Width;
        [ProtoMember(2)]
        public readonly int Height;

        [JsonConstructor]
        public Resolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public static bool operator ==(Resolution a, Resolution b)
        {
            return a.Width == b.Width && a.Height == b.Height;
        }

        public static bool operator !=(Resolution a, Resolution b)
        {
            return !(a == b);
        }

        /// <summary>
        /// The Vega-or-Navi flag is checked first, so if both flags are true, WidthUp wins over
        /// WidthDown.
        /// </summary>
        public static ResolutionAlignment DefaultAlignment
        {
            get
            {
                if (HardwareInfo.IsAmdVegaOrNavi)
                    return ResolutionAlignment.WidthUp;

                if (HardwareInfo.IsAMD)
                    return ResolutionAlignment.WidthDown;

                return ResolutionAlignment.None;
            }
        }

        /// <summary>
        /// Splits on the exact " x " separator that ToString writes. Input without that separator
        /// throws an index error, non-numeric parts throw from int.Parse, and any size below 192 by
        /// 108 is rejected.
        /// </summary>
        public static Resolution Parse(string s)
        {
            var splitS = s.Split(new[] { " x " }, StringSplitOptions.RemoveEmptyEntries);
            var width = int.Parse(splitS[0]);
            var height = int.Parse(splitS[1]);

            if(width < 192 || height < 108)
            {
                throw new ArgumentException("Resolution is invalid: " + s);
            }

            return new Resolution(width, height);
        }

        public override string ToString()
        {
            return Width + " x " + Height;
        }

        public bool Equals(Resolution other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (obj is Resolution resolution)
                return Equals(resolution);

            return false;
        }

        public override int GetHashCode()
        {
            return Width * 397 ^ Height;
        }

        /// <summary>
        /// WidthUp and WidthDown align width and height independently. AllUp and AllDown move the
        /// width to a multiple of 256, change the height by that amount scaled by the
        /// height-to-width ratio, then trim the height down to a multiple of 16. For 1920 x 1080,
        /// WidthUp gives 2048 x 1088, WidthDown 1792 x 1072, AllUp 2048 x 1152 and AllDown 1792 x
        /// 1008.
        /// </summary>
        public Resolution GetAligned(ResolutionAlignment resolutionAlignment)
        {
            var aspectFactor = (float)Height / Width;

            int paddingX, paddingY;

            switch (resolutionAlignment)
            {
                case ResolutionAlignment.WidthUp:
                    // The outer modulo leaves an already aligned width unchanged: for 2048, 2048 %
                    // 256 is 0, so the padding is (256 - 0) % 256 = 0 rather than 256.
                    paddingX = (256 - (Width % 256)) % 256;
                    paddingY = (16 - (Height % 16)) % 16;
                    return new Resolution(Width + paddingX, Height + paddingY);

                case ResolutionAlignment.WidthDown:
                    paddingX = Width % 256;
                    paddingY = Height % 16;
                    return new Resolution(Width - paddingX, Height - paddingY);

                case ResolutionAlignment.AllUp:
                    paddingX = (256 - (Width % 256)) % 256;
                    // The scaled height is truncated to int first, and the remainder then rounds
                    // it down to a multiple of 16.
                    var newHeightBottom = (int)(Height + (paddingX * aspectFactor));
                    paddingY = newHeightBottom % 16;

                    return new Resolution(Width + paddingX, newHeightBottom - paddingY);

                case ResolutionAlignment.AllDown:
                    paddingX = Width % 256;
                    var newHeightTop = (int)(Height - (paddingX * aspectFactor));
                    paddingY = newHeightTop % 16;

                    return new Resolution(Width - paddingX, newHeightTop - paddingY);

                default:
                    return this;
            }
        }
    }
}

/*
 * Describes stream width, height and bitrate in Mbps as a request with the SetOutputSettings code.
 * It compares two instances and reports which groups of values differ as Settings flags.
 */
using System;
using ProtoBuf;

namespace NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Requests
{
    [ProtoContract]
    public class OutputSettings : InteropRequest
    {
        [Flags]
        public enum Settings
        {
            None = 0,
            Resolution = 1 << 0,
            Bitrate = 1 << 1,
            /// <summary>
            /// ~0 sets every bit, so All is -1 and contains Resolution, Bitrate and any flag added
            /// later.
            /// </summary>
            All = ~0
        }

        [ProtoMember(2)] public int Width;

        [ProtoMember(3)] public int Height;

        [ProtoMember(4)] public int BitrateMbps;

        public OutputSettings(int width, int height, int bitrate, string outputUri) : base(InteropReqCode.SetOutputSettings)
        {
            Width = width;
            Height = height;
            BitrateMbps = bitrate;
        }

        /// <summary>
        /// Width and Height stay 0, so comparing with any sized settings reports Resolution.
        /// </summary>
        public OutputSettings(int bitrate) : base(InteropReqCode.SetOutputSettings)
        {
            BitrateMbps = bitrate;
        }

        /// <summary>
        /// For example, 1920x1080 at 10 versus 1280x720 at 10 gives Resolution. If the bitrate also
        /// differs, the result is Resolution | Bitrate, which is 3. A null argument throws
        /// NullReferenceException.
        /// </summary>
        public Settings GetDifferencesVs(OutputSettings otherSettings)
        {
            Settings retVal = Settings.None;

            if (otherSettings.Width != Width || otherSettings.Height != Height)
            {
                retVal |= Settings.Resolution;
            }

            if (otherSettings.BitrateMbps != BitrateMbps)
            {
                retVal |= Settings.Bitrate;
            }

            return retVal;
        }

        private OutputSettings() : base(InteropReqCode.SetOutputSettings)
        {
        } // Serialization only
    }
}

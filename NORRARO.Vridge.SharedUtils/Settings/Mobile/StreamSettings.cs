/*
 * Holds the video stream options sent to the headset, with a factory for starting values. Value
 * equality covers all three options, so equal options give equal hashes. Protobuf-net serializes
 * them by tags 1 to 3.
 */
using System;
using ProtoBuf;

namespace NORRARO.Vridge.SharedUtils.Settings.Mobile
{
    [ProtoContract]
    public class StreamSettings
    {
        [ProtoMember(1)]
        public int TrackingPredictionMs { get; set; }
        [ProtoMember(2)]
        public float Scale { get; set; }
        [ProtoMember(3)]
        public float IPD { get; set; }

        /// <summary>
        /// Returns a new instance on each read, with prediction starting at 60 and scale at 1.0.
        /// </summary>
        public static StreamSettings Default
        {
            get
            {
                return new StreamSettings()
                {
                    TrackingPredictionMs = 60,
                    Scale = 1.0f,
                    IPD = 0.0f
                };
            }
        }

        protected bool Equals(StreamSettings other)
        {
            // Uses float.Equals rather than ==, so a NaN Scale or IPD still equals itself and an
            // instance always equals itself.
            return TrackingPredictionMs == other.TrackingPredictionMs && Scale.Equals(other.Scale) && IPD.Equals(other.IPD);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((StreamSettings) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Starts from the integer itself; with the defaults the first step gives 60 * 397
                // = 23820 before the Scale hash is XORed in.
                var hashCode = TrackingPredictionMs;
                hashCode = (hashCode * 397) ^ Scale.GetHashCode();
                hashCode = (hashCode * 397) ^ IPD.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(StreamSettings left, StreamSettings right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(StreamSettings left, StreamSettings right)
        {
            return !Equals(left, right);
        }
    }
}

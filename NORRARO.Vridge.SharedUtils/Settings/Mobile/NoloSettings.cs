/*
 * Holds the add-on motion-controller options sent to the headset. A factory supplies starting
 * values. Value equality covers all six options, so two instances with the same options compare
 * equal and hash alike. Protobuf-net serializes the properties by the numeric tags in their
 * attributes.
 */
using ProtoBuf;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Mobile;

namespace NORRARO.Vridge.SharedUtils.Settings.Mobile
{
    [ProtoContract]
    public class NoloSettings
    {
        /// <summary>
        /// Tag 5 rather than 1: protobuf identifies fields by tag number, not declaration order, so
        /// an existing tag must not be renumbered or reused while the other side reads this format.
        /// </summary>
        [ProtoMember(5)]
        public bool IsEnabled { get; set; }

        [ProtoMember(1)]
        public NoloThrowMode ThrowMode { get; set; }

        [ProtoMember(2)]
        public int NoloFilterWindowSizeInFrames { get; set; }

        [ProtoMember(3)]
        public bool IsHapticEnabled { get; set; }

        [ProtoMember(4)]
        public bool IsInTopdownMode { get; set; }

        [ProtoMember(6)]
        public bool UseNoloRotationalTracking { get; set; }

        /// <summary>
        /// Builds a fresh instance on every read, so a caller may change the result without
        /// altering anyone else's defaults.
        /// </summary>
        public static NoloSettings Default
        {
            get
            {
                return new NoloSettings()
                {
                    IsEnabled = false,
                    IsHapticEnabled = true,
                    IsInTopdownMode = false,
                    ThrowMode = NoloThrowMode.WhenHeld,
                    NoloFilterWindowSizeInFrames = 2,
                    UseNoloRotationalTracking = false
                };
            }
        }

        protected bool Equals(NoloSettings other)
        {
            return IsEnabled == other.IsEnabled &&
                   ThrowMode == other.ThrowMode &&
                   NoloFilterWindowSizeInFrames == other.NoloFilterWindowSizeInFrames &&
                   IsHapticEnabled == other.IsHapticEnabled &&
                   IsInTopdownMode == other.IsInTopdownMode &&
                   UseNoloRotationalTracking == other.UseNoloRotationalTracking;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The types must match exactly, so a derived-type instance never equals a base
            // instance even when every option matches.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((NoloSettings) obj);
        }

        /// <summary>
        /// Folds each option in with a multiply by 397 and an XOR, and unchecked lets the multiply
        /// wrap instead of throwing. The hash reads mutable properties, so changing an instance
        /// while it is a dictionary key or set member puts it under a different hash.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = IsEnabled.GetHashCode();
                hashCode = (hashCode * 397) ^ (int) ThrowMode;
                hashCode = (hashCode * 397) ^ NoloFilterWindowSizeInFrames;
                hashCode = (hashCode * 397) ^ IsHapticEnabled.GetHashCode();
                hashCode = (hashCode * 397) ^ IsInTopdownMode.GetHashCode();
                hashCode = (hashCode * 397) ^ UseNoloRotationalTracking.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Calls static object.Equals: two nulls are equal, one null is not, and otherwise the
        /// overridden Equals decides.
        /// </summary>
        public static bool operator ==(NoloSettings left, NoloSettings right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(NoloSettings left, NoloSettings right)
        {
            return !Equals(left, right);
        }
    }
}

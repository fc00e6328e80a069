/*
 * Bundles the stream and controller settings into one protobuf-net message under tags 1 and 2. Two
 * bundles compare by the values of both parts, not by reference.
 */
using ProtoBuf;

namespace NORRARO.Vridge.SharedUtils.Settings.Mobile
{
    [ProtoContract]
    public class RemoteSettings
    {
        /// <summary>
        /// These are public fields, not properties, and either may be null; equality and hashing
        /// both accept that.
        /// </summary>
        [ProtoMember(1)]
        public StreamSettings StreamSettings;

        [ProtoMember(2)]
        public NoloSettings NoloSettings;

        public static RemoteSettings Default
        {
            get
            {
                return new RemoteSettings()
                {
                    StreamSettings = StreamSettings.Default,
                    NoloSettings = NoloSettings.Default
                };
            }
        }

        protected bool Equals(RemoteSettings other)
        {
            // Uses the nested types' == operators, so two null parts match and a null part never
            // matches a filled one.
            return StreamSettings == other.StreamSettings && NoloSettings == other.NoloSettings;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((RemoteSettings) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null part contributes 0, so a bundle with both parts null hashes to 0.
                return ((StreamSettings != null ? StreamSettings.GetHashCode() : 0) * 397) ^ (NoloSettings != null ? NoloSettings.GetHashCode() : 0);
            }
        }

        public static bool operator ==(RemoteSettings left, RemoteSettings right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(RemoteSettings left, RemoteSettings right)
        {
            return !Equals(left, right);
        }
    }
}

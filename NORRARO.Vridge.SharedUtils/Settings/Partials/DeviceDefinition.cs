/*
 * Describes a connected headset device as a protobuf-serializable record: its address, name,
 * screen resolution, refresh rate, platform API level, reprojection support, type, version and
 * left-eye field of view. Equality and hashing use the address, name, resolution, reprojection
 * flag, refresh rate, API level and field of view. Type, Version and VersionCode therefore never
 * affect whether two definitions match. The == and != operators go through object.Equals, which
 * deals with nulls before the typed comparison runs.
 */
using System;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using ProtoBuf;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials
{
    [ProtoContract]
    public class DeviceDefinition
    {
        /// <summary>
        /// The ProtoMember numbers identify each field in serialized data, so renumbering or
        /// reusing one changes how existing data is read.
        /// </summary>
        [ProtoMember(1)]
        public string IpAddress { get; set; }

        [ProtoMember(2)]
        public string Name { get; set; }
        
        [ProtoMember(3)]
        public Resolution DisplayResolution { get; set; }

        [ProtoMember(4)]
        public bool SupportsReprojection { get; set; }

        [ProtoMember(5)]
        public int RefreshRateHz { get; set; }

        [ProtoMember(6)]
        public int AndroidApiVersion { get; set; }

        [ProtoMember(7)]
        public DeviceType Type { get; set; }

        [ProtoMember(8)]
        public string Version { get; set; }

        [ProtoMember(9)]
        public FieldOfView LeftEyeFov { get; set; }

        [ProtoMember(10)]
        public int VersionCode { get; set; }

        public override string ToString()
        {
            return $"{Name} ({DisplayResolution} @ {RefreshRateHz} Hz, API {AndroidApiVersion}, R: {SupportsReprojection}, V: {Type}-{Version}, FOV: {LeftEyeFov})";
        }

        /// <summary>
        /// This is reached only from Equals(object) after the null and exact-type checks, so other
        /// is never null here. LeftEyeFov is compared with the FieldOfView operator, which treats
        /// two nulls as equal.
        /// </summary>
        protected bool Equals(DeviceDefinition other)
        {
            return string.Equals(IpAddress, other.IpAddress) && string.Equals(Name, other.Name) 
                && DisplayResolution.Equals(other.DisplayResolution) 
                && SupportsReprojection == other.SupportsReprojection
                && RefreshRateHz == other.RefreshRateHz && AndroidApiVersion == other.AndroidApiVersion
                && LeftEyeFov == other.LeftEyeFov;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((DeviceDefinition) obj);
        }

        /// <summary>
        /// Hashes the same fields that Equals compares, multiplying the running value by 397 and
        /// XOR-ing in each field. A null IpAddress or Name adds 0, but LeftEyeFov must be non-null
        /// because its GetHashCode is called directly.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (IpAddress != null ? IpAddress.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ DisplayResolution.GetHashCode();
                hashCode = (hashCode * 397) ^ SupportsReprojection.GetHashCode();
                hashCode = (hashCode * 397) ^ RefreshRateHz;
                hashCode = (hashCode * 397) ^ AndroidApiVersion;
                hashCode = (hashCode * 397) ^ LeftEyeFov.GetHashCode();

                return hashCode;
            }
        }

        public static bool operator ==(DeviceDefinition left, DeviceDefinition right)
        {
            return object.Equals(left, right);
        }

        public static bool operator !=(DeviceDefinition left, DeviceDefinition right)
        {
            return !object.Equals(left, right);
        }
    }
}

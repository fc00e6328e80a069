using ProtoBuf;
using NORRARO.Vridge.SharedUtils.Settings.Enums;

namespace NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop
{
    [ProtoContract]
    public class PhoneDefinition
    {
        [ProtoMember(1)]
        public string Ip { get; set; }

        [ProtoMember(2)]
        public string DisplayName { get; set; }

        [ProtoMember(3)]
        public ConnectionType ConnectionType { get; set; }

        [ProtoMember(4)]
        public long LastSeenUnixSec { get; set; }

        /// <summary>
        /// The API version of the companion app
        /// </summary>
        [ProtoMember(5)]
        public int ProtocolVersion { get; set; }

        /// <summary>
        /// The API version of the companion app did NOT match ours
        /// </summary>
        [ProtoMember(6)]
        public bool ProtocolMismatch { get; set; }


        public long IgnoredUntilUnixSec { get; set; }
        public string UniqueKey => $"{DisplayName}-{Ip}";


        public PhoneDefinition() { }
    }
}

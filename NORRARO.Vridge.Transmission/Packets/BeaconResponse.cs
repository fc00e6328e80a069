/*
 * A phone's answer to a discovery beacon: the echoed beacon timestamp, the phone's name, its app
 * version as "name (code)" and the discovery protocol version it speaks.
 */
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets
{
    [ProtoContract]
    public class BeaconResponse : ProtoPacket
    {
        [ProtoMember(1)]
        public ulong Timestamp { get; set; }

        [ProtoMember(2)]
        public string PhoneName { get; set; }

        [ProtoMember(3)]
        public string VersionReadable { get; set; }

        [ProtoMember(4)]
        public uint ProtocolVersion { get; set; }

        public BeaconResponse()
        {
            Type = ProtoPacketType.TBeaconResponse;
        }
    }
}

/*
 * Carries a source and a destination timestamp used for clock synchronization.
 */
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets
{
    [ProtoContract]
    public class SyncPacket : ProtoPacket
    {
        [ProtoMember(1)]
        public long SourceTimestmap;

        [ProtoMember(2)]
        public long DestinationTimestamp;

        public SyncPacket()
        {
            Type = ProtoPacketType.TSync;
        }
       
    }
}
